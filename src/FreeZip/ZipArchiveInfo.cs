/*
 * Plain data holder with public fields for archive flags, sizes and counts of disks, files and
 * directories; nothing here sets them.
 */
namespace FreeZip
{
	public class ZipArchiveInfo
	{
		public string Filename;
		public bool IsZipFile;
		public bool IsEncrypted;
		public bool IsSplitArchive;
		public int SplitArchiveSize;

		public int UncompressedSize;
		public int CompressedSize;

		public int NumberOfDisks;
		public int NumberOfFiles;
		public int NumberOfDirectories;
	}
}
