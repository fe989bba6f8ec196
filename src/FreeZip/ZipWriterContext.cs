/*
 * Mutable holder for two long offsets and a highest disk number, with no logic.
 */
namespace FreeZip
{
	public class ZipWriterContext
	{
		public long DirectoryOffset;
		public long DirectoryEndOffset;

		public long MaxDiskNumber;
	}
}
