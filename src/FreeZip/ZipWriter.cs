using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace FreeZip
{
	/// <summary>
	/// Creates a ZIP archive from files and folders, optionally encrypted and split into disks (name.z01, name.z02 … name.zip).
	/// </summary>
	public class ZipWriter
	{
		/// <summary>Entries to write, in order</summary>
		public readonly List<ZipWriterFile> Files = new List<ZipWriterFile>();

		/// <summary>Raised as the entries are written, with the percentage done</summary>
		public event EventHandler<ZipProgressEventArgs> Progress;

		private string _filename;
		private string _password;
		private int _splitSize;
		private ZipCrypto _crypto;

		/// <param name="filename">Name of the .zip file to create</param>
		/// <param name="password">Password to encrypt every file with, or null</param>
		/// <param name="splitSize">Largest size of a disk in bytes, or 0 for a single file</param>
		public ZipWriter(string filename, string password = null, int splitSize = 0)
		{
			_filename = filename;
			_password = password;
			_splitSize = splitSize;
		}

		/// <summary>
		/// Adds a file, named in the archive by its path relative to the base folder.
		/// </summary>
		public void AddFile(string path, string baseDirectory)
		{
			Files.Add(new ZipWriterFile(this, path, baseDirectory, ZipWriterFileType.File));
		}

		/// <summary>
		/// Adds a folder and everything beneath it, named in the archive by their paths relative to the base folder.
		/// </summary>
		public void AddDirectory(string path, string baseDirectory)
		{
			// The base folder itself gets no entry, so AddDirectory("a", "a") adds only what lies
			// beneath it.
			if (path.TrimEnd('\\', '/').Length > baseDirectory.TrimEnd('\\', '/').Length)
			{
				Files.Add(new ZipWriterFile(this, path, baseDirectory, ZipWriterFileType.Directory));
			}
			foreach (string directory in Directory.GetDirectories(path))
			{
				AddDirectory(directory, baseDirectory);
			}
			foreach (string file in Directory.GetFiles(path))
			{
				AddFile(file, baseDirectory);
			}
		}

		/// <summary>
		/// Writes the archive, replacing one of the same name and its disks.
		/// </summary>
		public void Write()
		{
			File.Delete(_filename);
			// Old disks are deleted from .z01 upward, stopping at the first missing number.
			for (int disk = 1; File.Exists(Path.ChangeExtension(_filename, "z" + disk.ToString().PadLeft(2, '0'))); disk++)
			{
				File.Delete(Path.ChangeExtension(_filename, "z" + disk.ToString().PadLeft(2, '0')));
			}

			ZipWriterStream stream = new ZipWriterStream(this, _filename, _splitSize);
			for (int index = 0; index < Files.Count; index++)
			{
				WriteLocalFile(stream, Files[index]);
				if (Progress != null)
				{
					// Progress is given in whole percentages: with 3 entries, 33, 66 and 100. An
					// empty list never reaches the division.
					Progress(this, new ZipProgressEventArgs((index + 1) * 100 / Files.Count));
				}
			}

			// Central directory: no record spans two disks
			ZipWriterContext context = new ZipWriterContext();
			int directoryDisk = 0;
			long directoryDiskOffset = 0;
			int recordDisk = -1;
			int recordsOnDisk = 0;
			foreach (ZipWriterFile file in Files)
			{
				Encoding encoding = GetEncoding(file);
				byte[] comment = encoding.GetBytes(file.Comments ?? "");
				MemoryStream record = new MemoryStream();
				BinaryWriter writer = new BinaryWriter(record);
				writer.Write(0x02014B50);
				writer.Write(GetVersion(file.VersionMade));
				byte[] name = WriteHeader(writer, file);
				writer.Write((short)comment.Length);
				writer.Write((short)file.DiskNumber);
				writer.Write((short)file.InternalFileAttributes);
				writer.Write((int)file.ExternalFileAttributes);
				writer.Write((int)file.LocalOffset);
				writer.Write(name);
				writer.Write(file.ExtraField ?? new byte[0]);
				writer.Write(comment);

				BeginRecord(stream, record.Length);
				// The directory's disk and offset are read after BeginRecord, since the first
				// record may move to a new disk.
				if (file == Files[0])
				{
					directoryDisk = stream.DiskNumber;
					directoryDiskOffset = stream.DiskPosition;
					context.DirectoryOffset = stream.Position;
				}
				// Counts the records on the disk of the latest one; the end record reports this
				// count only if that disk is the last.
				recordsOnDisk = stream.DiskNumber == recordDisk ? recordsOnDisk + 1 : 1;
				recordDisk = stream.DiskNumber;
				stream.Write(record.ToArray(), 0, (int)record.Length);
			}
			context.DirectoryEndOffset = stream.Position;

			// End of central directory record, whole on the last disk
			BeginRecord(stream, 22);
			context.MaxDiskNumber = stream.DiskNumber;
			MemoryStream end = new MemoryStream();
			BinaryWriter endWriter = new BinaryWriter(end);
			endWriter.Write(0x06054B50);
			endWriter.Write((short)context.MaxDiskNumber);
			endWriter.Write((short)directoryDisk);
			endWriter.Write((short)(recordDisk == context.MaxDiskNumber ? recordsOnDisk : 0));
			endWriter.Write((short)Files.Count);
			// The directory's size in joined positions, from its first record to the end record.
			endWriter.Write((int)(context.DirectoryEndOffset - context.DirectoryOffset));
			endWriter.Write((int)directoryDiskOffset);
			endWriter.Write((short)0);
			stream.Write(end.ToArray(), 0, (int)end.Length);
			stream.Close();
		}

		private void WriteLocalFile(ZipWriterStream stream, ZipWriterFile file)
		{
			byte[] data = new byte[0];
			// Folders are never encrypted, and a null password leaves every entry plain.
			bool encrypted = _password != null && file.FileType == ZipWriterFileType.File;
			if (file.FileType == ZipWriterFileType.File)
			{
				data = File.ReadAllBytes(file.Path);
				file.Crc32 = ZipCrypto.Crc(data);
				file.UncompressedSize = data.Length;
				// Empty files are not deflated.
				if (file.Method == ZipMethod.Deflate && data.Length > 0)
				{
					MemoryStream compressed = new MemoryStream();
					using (DeflateStream deflateStream = new DeflateStream(compressed, CompressionMode.Compress, true))
					{
						deflateStream.Write(data, 0, data.Length);
					}
					data = compressed.ToArray();
				}
				if (encrypted)
				{
					file.Flags |= ZipFlags.Encrypted;
				}
				// The 12-byte encryption header counts towards the compressed size.
				file.CompressedSize = data.Length + (encrypted ? 12 : 0);
			}
			if (file.UncompressedSize == 0)
			{
				// Tools refuse an empty Deflate entry without a Deflate block
				file.Method = ZipMethod.Stored;
			}

			MemoryStream header = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(header);
			writer.Write(0x04034B50);
			// WriteHeader writes the shared fields, and the name it returns follows them.
			writer.Write(WriteHeader(writer, file));
			writer.Write(file.ExtraField ?? new byte[0]);

			BeginRecord(stream, header.Length);
			// Both are taken after BeginRecord, so they name where the header actually lands; the
			// offset is within the disk, as the reader expects.
			file.DiskNumber = stream.DiskNumber;
			file.LocalOffset = stream.DiskPosition;
			stream.Write(header.ToArray(), 0, (int)header.Length);
			// Only the data is encrypted; encryption is switched off again before the next header.
			stream.SetEncrypting(encrypted, (uint)file.Crc32);
			stream.Write(data, 0, data.Length);
			stream.SetEncrypting(false, 0);
		}

		/// <summary>
		/// Writes the fields that the local header and the central directory record share, from the version needed to the extra field's length, and returns the entry's name.
		/// </summary>
		private static byte[] WriteHeader(BinaryWriter writer, ZipWriterFile file)
		{
			string name = file.FileType == ZipWriterFileType.Directory ? file.RelativePath + "/" : file.RelativePath;
			byte[] nameBytes = GetEncoding(file).GetBytes(name);
			writer.Write(GetVersion(file.VersionExtract));
			writer.Write((short)file.Flags);
			writer.Write((short)file.Method);
			// DOS time keeps seconds in two-second units: 14:30:15 becomes 14 << 11 | 30 << 5 | 7
			// = 29639.
			writer.Write((short)(file.FileDateTime.Hour << 11 | file.FileDateTime.Minute << 5 | file.FileDateTime.Second / 2));
			writer.Write((short)((file.FileDateTime.Year - 1980) << 9 | file.FileDateTime.Month << 5 | file.FileDateTime.Day));
			writer.Write(file.Crc32);
			writer.Write((int)file.CompressedSize);
			writer.Write((int)file.UncompressedSize);
			writer.Write((short)nameBytes.Length);
			writer.Write((short)(file.ExtraField ?? new byte[0]).Length);
			return nameBytes;
		}

		private static Encoding GetEncoding(ZipWriterFile file)
		{
			return (file.Flags & ZipFlags.UseUTF8) == ZipFlags.UseUTF8 ? Encoding.UTF8 : Encoding.Default;
		}

		private static short GetVersion(Version version)
		{
			// Version 2.0 is written as 20.
			return (short)(version.Major * 10 + version.Minor);
		}

		/// <summary>
		/// Starts the next disk where a record would not fit in what is left of this one.
		/// </summary>
		private static void BeginRecord(ZipWriterStream stream, long length)
		{
			// Records stay whole on one disk; only file data, written directly, may cross a disk
			// boundary.
			if (stream.DiskLength - stream.DiskPosition < length)
			{
				stream.Break();
			}
		}

		/// <summary>
		/// Makes the keys from the password and encrypts the 12-byte header in place, its last byte the CRC's high byte.
		/// </summary>
		internal void InitializeKeys(byte[] random, uint crc)
		{
			// The keys restart from the password for every entry.
			_crypto = new ZipCrypto(_password);
			// The last header byte becomes the CRC's high byte before encryption, for the reader's
			// password check.
			random[11] = (byte)(crc >> 24);
			for (int index = 0; index < random.Length; index++)
			{
				random[index] = _crypto.Encrypt(random[index]);
			}
		}

		internal byte EncryptByte(byte value)
		{
			return _crypto.Encrypt(value);
		}
	}
}
