using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FreeZip
{
	/// <summary>
	/// Reads a ZIP archive, which may be split into disks (name.z01, name.z02 … name.zip).
	/// </summary>
	public class ZipReader
	{
		/// <summary>Entries of the central directory</summary>
		public readonly List<ZipReaderFile> Files = new List<ZipReaderFile>();

		internal ZipReaderStream Stream;

		private ZipReaderDisk[] _disks;
		private string _password;
		private ZipCrypto _crypto;

		/// <summary>
		/// Opens the archive by the name of its .zip file and reads its central directory.
		/// </summary>
		/// <param name="filename">Name of the .zip file, the last disk of a split archive</param>
		/// <param name="password">Password of encrypted entries</param>
		public ZipReader(string filename, string password = null)
		{
			_password = password;
			byte[] end;
			using (FileStream file = File.OpenRead(filename))
			{
				// The end record is 22 bytes plus a comment of at most 0xFFFF bytes, so only that
				// tail can hold it; a shorter file is read whole.
				end = new byte[Math.Min(file.Length, 22 + 0xFFFF)];
				file.Position = file.Length - end.Length;
				file.ReadExactly(end, 0, end.Length);
			}
			// The scan runs backwards from the last place a whole record fits, so the match
			// nearest the end wins; a file under 22 bytes starts below zero and is rejected.
			int position = end.Length - 22;
			while (position >= 0 && BitConverter.ToInt32(end, position) != 0x06054B50)
			{
				position--;
			}
			if (position < 0)
			{
				throw new ArgumentException("Invalid ZIP Archive.");
			}

			// This field is the number of the disk holding the end record, which is the last disk,
			// so the count is one more.
			_disks = new ZipReaderDisk[BitConverter.ToUInt16(end, position + 4) + 1];
			long offset = 0;
			for (int diskNumber = 0; diskNumber < _disks.Length; diskNumber++)
			{
				// Earlier disks are named by number: disk 0 of "a.zip" is "a.z01". Offsets add up
				// to one joined position space; disks of 100 and 50 bytes start at 0 and 100.
				string diskFilename = diskNumber == _disks.Length - 1 ? filename
					: Path.ChangeExtension(filename, "z" + (diskNumber + 1).ToString().PadLeft(2, '0'));
				_disks[diskNumber] = new ZipReaderDisk(diskNumber, diskFilename, offset, new FileInfo(diskFilename).Length);
				offset += _disks[diskNumber].Length;
			}

			// The directory's start is given as its disk plus an offset within that disk.
			BeginDiskRead(_disks[BitConverter.ToUInt16(end, position + 6)].Offset + BitConverter.ToUInt32(end, position + 16));
			try
			{
				BinaryReader reader = new BinaryReader(Stream);
				for (int entry = BitConverter.ToUInt16(end, position + 10); entry > 0; entry--)
				{
					Files.Add(ReadDirectoryEntry(reader));
				}
			}
			finally
			{
				EndDiskRead();
			}
		}

		/// <summary>
		/// Describes an archive without extracting anything.
		/// </summary>
		/// <param name="filename">Name of the file to describe</param>
		/// <returns>The archive information; IsZipFile is false for a file that is not a ZIP archive</returns>
		public static ZipArchiveInfo GetArchiveInfo(string filename)
		{
			ZipArchiveInfo info = new ZipArchiveInfo();
			info.Filename = filename;
			ZipReader reader;
			try
			{
				// Only an ArgumentException marks a file as not a ZIP archive; I/O errors
				// propagate.
				reader = new ZipReader(filename);
			}
			catch (ArgumentException)
			{
				return info;
			}

			info.IsZipFile = true;
			info.NumberOfDisks = reader._disks.Length;
			info.IsSplitArchive = info.NumberOfDisks > 1;
			for (int disk = 0; info.IsSplitArchive && disk < reader._disks.Length; disk++)
			{
				info.SplitArchiveSize = (int)Math.Max(info.SplitArchiveSize, reader._disks[disk].Length);
			}
			foreach (ZipReaderFile file in reader.Files)
			{
				if ((file.ExternalFileAttributes & ZipExternalFileAttributes.Directory) == ZipExternalFileAttributes.Directory)
				{
					info.NumberOfDirectories++;
				}
				else
				{
					info.NumberOfFiles++;
				}
				info.IsEncrypted |= (file.Flags & ZipFlags.Encrypted) == ZipFlags.Encrypted;
				info.CompressedSize += file.CompressedSize;
				info.UncompressedSize += file.UncompressedSize;
			}
			return info;
		}

		private ZipReaderFile ReadDirectoryEntry(BinaryReader reader)
		{
			ZipReaderFile file = new ZipReaderFile(this);
			file.Signature = reader.ReadInt32();
			if (file.Signature != 0x02014B50)
			{
				throw new ArgumentException("Invalid ZIP Archive.");
			}
			file.VersionMade = ReadVersion(reader);
			file.VersionExtract = ReadVersion(reader);
			file.Flags = (ZipFlags)reader.ReadInt16();
			file.Method = (ZipMethod)reader.ReadInt16();
			int time = reader.ReadUInt16();
			int date = reader.ReadUInt16();
			try
			{
				// DOS date and time: years since 1980, month and day; hours, minutes and
				// two-second units. An impossible value such as month 0 gives DateTime.MinValue.
				file.FileDateTime = new DateTime(1980 + (date >> 9), (date >> 5) & 0x0F, date & 0x1F, time >> 11, (time >> 5) & 0x3F, (time & 0x1F) * 2);
			}
			catch (ArgumentOutOfRangeException)
			{
				file.FileDateTime = DateTime.MinValue;
			}
			file.Crc32 = reader.ReadInt32();
			file.CompressedSize = reader.ReadInt32();
			file.UncompressedSize = reader.ReadInt32();
			int filenameLength = reader.ReadUInt16();
			int extraLength = reader.ReadUInt16();
			int commentLength = reader.ReadUInt16();
			file.DiskNumber = reader.ReadUInt16();
			file.InternalFileAttributes = (ZipInternalFileAttributes)reader.ReadInt16();
			file.ExternalFileAttributes = (ZipExternalFileAttributes)reader.ReadInt32();
			// The stored offset is relative to the entry's own disk.
			file.LocalOffset = _disks[file.DiskNumber].Offset + reader.ReadUInt32();

			Encoding encoding = (file.Flags & ZipFlags.UseUTF8) == ZipFlags.UseUTF8 ? Encoding.UTF8 : Encoding.Default;
			string name = encoding.GetString(reader.ReadBytes(filenameLength));
			file.ExtraField = reader.ReadBytes(extraLength);
			file.Comments = encoding.GetString(reader.ReadBytes(commentLength));
			if (name.EndsWith("/"))
			{
				file.ExternalFileAttributes |= ZipExternalFileAttributes.Directory;
			}
			// For "a/b/c.txt", Directory is "a/b" and Filename is "c.txt"; a folder entry "a/b/"
			// leaves Filename empty.
			int slash = name.LastIndexOf('/');
			file.Directory = slash < 0 ? "" : name.Substring(0, slash);
			file.Filename = name.Substring(slash + 1);
			return file;
		}

		private static Version ReadVersion(BinaryReader reader)
		{
			// Only the low byte holds the version, e.g. 20 for 2.0; the high byte names the host
			// system.
			int version = reader.ReadUInt16() & 0xFF;
			return new Version(version / 10, version % 10);
		}

		/// <summary>
		/// Opens a fresh stream over the disks at the given position of the joined archive.
		/// </summary>
		internal void BeginDiskRead(long offset)
		{
			// Each read gets a stream of its own, and EndDiskRead must follow; callers do this in
			// finally.
			Stream = new ZipReaderStream(this, _disks);
			Stream.Position = offset;
		}

		internal void EndDiskRead()
		{
			Stream.Close();
			Stream = null;
		}

		/// <summary>
		/// Makes the keys from the password and decrypts the 12-byte encryption header, whose last byte must match the check value's high byte.
		/// </summary>
		internal void InitializeKeys(byte[] head, int crc)
		{
			_crypto = new ZipCrypto(_password);
			for (int index = 0; index < head.Length; index++)
			{
				head[index] = _crypto.Decrypt(head[index]);
			}
			// With a single check byte, a wrong password still passes about once in 256 tries.
			if (head[11] != (byte)(crc >> 24))
			{
				throw new InvalidOperationException("Wrong password for encrypted ZIP entry.");
			}
		}

		internal byte DecryptByte(byte value)
		{
			return _crypto.Decrypt(value);
		}
	}
}
