/*
 * Builds one archive entry's metadata from a file or directory on disk. The constructor turns the
 * path into a forward-slash path relative to a base directory. It copies the timestamp, size and
 * attributes from FileInfo or DirectoryInfo and fixes the versions, the UTF-8 flag and the Deflate
 * method. GetExternalFileAttributes maps the platform attribute bits it checks into the entry's
 * attribute flags. CompressedSize starts as the raw file length and Crc32 stays unset here.
 */
using System;
using System.IO;

namespace FreeZip
{
	public class ZipWriterFile
	{
		private ZipWriter Writer;

		// Directory Descriptor
		public int Signature;

		public Version VersionMade;
		public Version VersionExtract;

		public ZipFlags Flags;
		public ZipMethod Method;

		public DateTime FileDateTime;
		public int Crc32;
		public long CompressedSize;
		public long UncompressedSize;
		public string Filename; // ie. TEST.TXT or TEST.DIR
		public string Directory; // ie. "sub directory"

		public byte[] ExtraField;
		public string Comments;

		public int DiskNumber;

		public ZipInternalFileAttributes InternalFileAttributes;
		public ZipExternalFileAttributes ExternalFileAttributes;

		public long LocalOffset;

		public ZipWriterFileType FileType;

		public string Path;
		public string RelativePath;

		internal ZipWriterFile(ZipWriter writer, string path, string baseDirectory, ZipWriterFileType fileType)
		{
			Writer = writer;
			Path = path;
			FileType = fileType;

			if (fileType == ZipWriterFileType.Directory)
			{
				// It's a directory
				baseDirectory = baseDirectory.TrimEnd(new char[] { '\\', '/' });
				// The path must begin with the base directory plus one separator, or the relative
				// path comes out wrong; a shorter path makes Substring throw. Directory entries
				// leave Filename null.
				RelativePath = path.Substring(baseDirectory.Length + 1).Replace('\\', '/');
				Directory = path.Substring(baseDirectory.Length + 1).Replace('\\', '/');
				DirectoryInfo dirInfo = new DirectoryInfo(path);
				VersionMade = new Version(0, 0);
				VersionExtract = new Version(2, 0);
				Flags = ZipFlags.UseUTF8;
				Method = ZipMethod.Deflate;
				FileDateTime = dirInfo.LastWriteTime;
				DiskNumber = 0;
				ExternalFileAttributes = GetExternalFileAttributes(dirInfo.Attributes);
				// The Directory flag is added on top of whatever attributes were copied.
				ExternalFileAttributes |= ZipExternalFileAttributes.Directory;
			}
			else if (fileType == ZipWriterFileType.File)
			{
				// It's a file
				baseDirectory = baseDirectory.TrimEnd(new char[] { '\\', '/' });
				RelativePath = path.Substring(baseDirectory.Length + 1).Replace('\\', '/');
				Filename = System.IO.Path.GetFileName(path);
				// For C:\data\a\b.txt under C:\data this gives a/b.txt, and the next line reduces
				// it to its parent, a; a top-level file gives an empty string.
				Directory = Path.Substring(baseDirectory.Length + 1).Replace('\\', '/');
				Directory = System.IO.Path.GetDirectoryName(Directory);
				FileInfo fileInfo = new FileInfo(path);
				VersionMade = new Version(0, 0);
				VersionExtract = new Version(2, 0);
				Flags = ZipFlags.UseUTF8;
				Method = ZipMethod.Deflate;
				FileDateTime = fileInfo.LastWriteTime;
				// Both sizes start as the on-disk length, since nothing is compressed at this
				// point.
				CompressedSize = fileInfo.Length;
				UncompressedSize = fileInfo.Length;
				DiskNumber = 0;
				ExternalFileAttributes = GetExternalFileAttributes(fileInfo.Attributes);
			}
		}

		/// <summary>
		/// Only Archive, Hidden, ReadOnly and System carry over, and every other bit is dropped:
		/// Hidden|Temporary gives Hidden alone.
		/// </summary>
		private ZipExternalFileAttributes GetExternalFileAttributes(FileAttributes attributes)
		{
			ZipExternalFileAttributes attr = ZipExternalFileAttributes.None;
			if ((attributes & FileAttributes.Archive) != 0)
			{
				attr |= ZipExternalFileAttributes.Archive;
			}
			if ((attributes & FileAttributes.Hidden) != 0)
			{
				attr |= ZipExternalFileAttributes.Hidden;
			}
			if ((attributes & FileAttributes.ReadOnly) != 0)
			{
				attr |= ZipExternalFileAttributes.ReadOnly;
			}
			if ((attributes & FileAttributes.System) != 0)
			{
				attr |= ZipExternalFileAttributes.System;
			}

			return attr;
		}

		/// <summary>
		/// Recursively works down directories until it finds one that exists, and then starts creating. 
		/// </summary>
		private void EnsureDirectoryExists(string directory)
		{
			// Recursion stops at the first ancestor that exists, then creates each missing level
			// while unwinding, parents before children.
			if (!System.IO.Directory.Exists(directory))
			{
				EnsureDirectoryExists(System.IO.Path.GetDirectoryName(directory));
				System.IO.Directory.CreateDirectory(directory);
			}
		}
	}
}
