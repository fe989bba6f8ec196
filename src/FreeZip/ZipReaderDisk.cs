/*
 * Pairs a disk number and file name, fixed at construction, with an offset and length that remain
 * writable afterwards.
 */
namespace FreeZip
{
	public class ZipReaderDisk
	{
		public readonly int DiskNumber;
		public readonly string Filename;
		public long Length;
		public long Offset;

		public ZipReaderDisk(int diskNumber, string filename, long offset, long length)
		{
			DiskNumber = diskNumber;
			Filename = filename;
			Offset = offset;
			Length = length;
		}
	}
}
