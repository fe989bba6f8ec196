/*
 * Represents one entry of a ZIP archive's directory and extracts its data to a folder, a stream, a
 * byte array or text, or checks it against its stored CRC-32. Every extraction path ends in
 * ExtractStoredTo or ExtractDeflateTo, which reach the entry's local header through the owning
 * ZipReader, skip that header, optionally start decryption and copy UncompressedSize bytes out.
 * Folder extraction first checks that the target path stays under the destination and creates
 * missing folders. It then restores the entry's timestamp and its Archive, Hidden, ReadOnly and
 * System flags. Only stored and deflated entries are supported; other methods throw, or make Test
 * return false.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace FreeZip
{
	/// <summary>
	/// Source file within the ZIP file directory.
	/// </summary>
	public class ZipReaderFile
	{
		/// <summary>
		/// Owning reader; every extraction moves the position of its shared Stream between a
		/// BeginDiskRead and EndDiskRead pair.
		/// </summary>
		private ZipReader Reader;

		public Int32				Signature;
		/// <summary>App Version used to create file</summary>
		public Version				VersionMade;
		/// <summary>App Version required to extract file</summary>
		public Version				VersionExtract;
		/// <summary>Bit compression flags</summary>
		public ZipFlags				Flags;
		/// <summary>Compression method used for file</summary>
		public ZipMethod			Method;
		/// <summary>Windows DateTime of the file</summary>
		public DateTime				FileDateTime;
		/// <summary>CRC32 checksum of file</summary>
		public Int32				Crc32;
		/// <summary>Compressed size of file</summary>
		public Int32				CompressedSize;
		/// <summary>Uncompressed size of file</summary>
		public Int32				UncompressedSize;
		/// <summary>Name of file</summary>
		public String				Filename;
		/// <summary>Directory of file in archive</summary>
		public String				Directory;
		/// <summary>Extra field info</summary>
		public Byte[]				ExtraField;
		/// <summary>Comments</summary>
		public String				Comments;
		/// <summary>Starting disk number of file</summary>
		public Int32				DiskNumber;
		/// <summary>Internal file attributes</summary>
		public ZipInternalFileAttributes InternalFileAttributes;
		/// <summary>External file attributes</summary>
		public ZipExternalFileAttributes ExternalFileAttributes;
		/// <summary>Zero-based position of local header within disk</summary>
		public Int64				LocalOffset;

		internal ZipReaderFile(ZipReader reader)
		{
			Reader = reader;
		}

		/// <summary>
		/// Extracts the file to its destination folder
		/// </summary>
		/// <param name="directory">Destination folder to extract file to</param>
		/// <param name="overwrite">Overwrite existing files at destination path?</param>
		public void ExtractTo(string directory, bool overwrite)
		{
			// Directory entries carry no data, so only the folder named by Directory is created
			// under the destination.
			if ((ExternalFileAttributes & ZipExternalFileAttributes.Directory) == ZipExternalFileAttributes.Directory)
			{
				// Throws before anything is created if Directory resolves outside the destination,
				// e.g. "out" combined with "../x".
				directory = EnsureWithinDirectory(directory, Path.Combine(directory, Directory));
				EnsureDirectoryExists(directory);
				System.IO.Directory.CreateDirectory(directory);
			}
			else if (Method == ZipMethod.Stored)
			{
				string filename = Path.Combine(directory, Directory);
				// The target is Directory then Filename under the destination, and the combined
				// path is rejected if it leaves the destination.
				filename = EnsureWithinDirectory(directory, Path.Combine(filename, Filename));
				EnsureDirectoryExists(Path.GetDirectoryName(filename));
				// An existing file is kept and the entry skipped silently unless overwrite is set.
				if (File.Exists(filename))
				{
					if (!overwrite)
					{
						return;
					}
					// Resetting attributes first lets a read-only file be deleted.
					File.SetAttributes(filename, FileAttributes.Normal);
					File.Delete(filename);
				}
				using (Stream output = File.Create(filename))
				{
					// The file is closed before its times are set, so the write can't override the
					// LastWriteTime set below.
					ExtractStoredTo(output);
				}
				FileInfo fileInfo = new FileInfo(filename);
				// Windows file times can't be earlier than 1601, so an earlier date, such as an
				// unset DateTime in year 1, falls back to the current time.
				fileInfo.LastWriteTime = (FileDateTime.Year >= 1601 ? FileDateTime : DateTime.Now);
				fileInfo.CreationTime = (FileDateTime.Year >= 1601 ? FileDateTime : DateTime.Now);
				SetFileAttributes(fileInfo, ExternalFileAttributes);
			}
			else if (Method == ZipMethod.Deflate)
			{
				// Same steps as the stored branch; only the copy differs, inflating instead of
				// copying bytes.
				string filename = Path.Combine(directory, Directory);
				filename = EnsureWithinDirectory(directory, Path.Combine(filename, Filename));
				EnsureDirectoryExists(Path.GetDirectoryName(filename));
				if (File.Exists(filename))
				{
					if (!overwrite)
					{
						return;
					}
					File.SetAttributes(filename, FileAttributes.Normal);
					File.Delete(filename);
				}
				using (Stream output = File.Create(filename))
				{
					ExtractDeflateTo(output);
				}
				FileInfo fileInfo = new FileInfo(filename);
				fileInfo.LastWriteTime = (FileDateTime.Year >= 1601 ? FileDateTime : DateTime.Now);
				fileInfo.CreationTime = (FileDateTime.Year >= 1601 ? FileDateTime : DateTime.Now);
				SetFileAttributes(fileInfo, ExternalFileAttributes);
			}
			else
			{
				throw new InvalidOperationException("Unsupported compression method in ZIP archive.");
			}
		}

		/// <summary>
		/// Extracts the specified file into a stream.
		/// </summary>
		/// <param name="outputStream">Stream to which the file will be extracted</param>
		public void ExtractTo(Stream outputStream)
		{
			// Directory entries write nothing to the stream and return without error.
			if ((ExternalFileAttributes & ZipExternalFileAttributes.Directory) == ZipExternalFileAttributes.Directory)
			{
				return;
			}
			if (Method == ZipMethod.Stored)
			{
				ExtractStoredTo(outputStream);
			}
			else if (Method == ZipMethod.Deflate)
			{
				ExtractDeflateTo(outputStream);
			}
			else
			{
				throw new InvalidOperationException("Unsupported compression method in ZIP archive.");
			}
		}

		/// <summary>
		/// Tests this extraction.
		/// </summary>
		public Boolean Test()
		{
			bool returnValue = true;

			try
			{
				// Directories have no data to verify and always pass.
				if ((ExternalFileAttributes & ZipExternalFileAttributes.Directory) == ZipExternalFileAttributes.Directory)
				{
					return true;
				}

				// The entry is fully extracted into memory and its CRC-32 compared with Crc32; a
				// mismatch, an exception from a bad header or from decryption, or an unsupported
				// method all give false.
				if (Method == ZipMethod.Stored)
				{
					using (MemoryStream output = new MemoryStream())
					{
						ExtractStoredTo(output);
						returnValue = ZipCrypto.Crc(output.ToArray()) == Crc32;
					}
				}
				else if (Method == ZipMethod.Deflate)
				{
					using (MemoryStream output = new MemoryStream())
					{
						ExtractDeflateTo(output);
						returnValue = ZipCrypto.Crc(output.ToArray()) == Crc32;
					}
				}
				else
				{
					returnValue = false;
				}
			}
			catch
			{
				returnValue = false;
			}

			return returnValue;
		}
		
		/// <summary>
		/// Extracts the specified file into an array of bytes.
		/// </summary>
		/// <returns>An array of bytes with the extracted data.</returns>
		public Byte[] ExtractBytes()
		{
			// Returns null rather than an empty array for directory entries.
			if ((ExternalFileAttributes & ZipExternalFileAttributes.Directory) == ZipExternalFileAttributes.Directory)
			{
				return null;
			}
			if (Method == ZipMethod.Stored)
			{
				using (MemoryStream stream = new MemoryStream())
				{
					ExtractStoredTo(stream);
					return stream.ToArray();
				}
			}
			else if (Method == ZipMethod.Deflate)
			{
				using (MemoryStream stream = new MemoryStream())
				{
					ExtractDeflateTo(stream);
					return stream.ToArray();
				}
			}
			throw new InvalidOperationException("Unsupported compression method in ZIP archive.");
		}

		/// <summary>
		/// Extracts the specified file and decodes it into a string.
		/// </summary>
		/// <param name="encoding">Encoding value used to decode file bytes</param>
		/// <returns>A string with the decoded text contents of the file</returns>
		public String ExtractText(Encoding encoding)
		{
			// The whole entry is held in memory twice here, once as bytes and once as the decoded
			// string.
			return encoding.GetString(ExtractBytes());
		}
		
		/// <summary>
		/// Copies stored, uncompressed data byte for byte; a null stream still reads through the
		/// data without writing it.
		/// </summary>
		private void ExtractStoredTo(Stream stream)
		{
			// The finally keeps BeginDiskRead and EndDiskRead paired even when the header is
			// invalid or a read throws.
			Reader.BeginDiskRead(LocalOffset);
			try
			{
				byte[] bytes = new byte[4];
				Reader.Stream.Read(bytes, 0, 4);
				int signature = BitConverter.ToInt32(bytes, 0);
				// Only the ZIP local file header signature is accepted; anything else throws
				// ArgumentException.
				if (signature == 0x04034B50)
				{
					// Skips from offset 4 to offset 26 of the 30-byte fixed local header, where
					// the file name and extra field lengths sit; these lengths come from the local
					// header itself.
					Reader.Stream.Position += 22;
					Reader.Stream.Read(bytes, 0, 2);
					int filenameLength = BitConverter.ToInt16(bytes, 0);
					Reader.Stream.Read(bytes, 0, 2);
					int extraLength = BitConverter.ToInt16(bytes, 0);
					// Absolute seek to the data: LocalOffset + 30 + both lengths, e.g. 42 bytes
					// past LocalOffset for an 8-byte name and a 4-byte extra field.
					Reader.Stream.Position = LocalOffset + 30 + filenameLength + extraLength;

					if ((Flags & ZipFlags.Encrypted) == ZipFlags.Encrypted)
					{
						// SetDecrypting consumes the 12-byte encryption header; with a data
						// descriptor the value passed puts the hour in bits 27-31 and the minute
						// in bits 21-26, where a DOS time sits in the upper half of a 32-bit word,
						// otherwise Crc32 is passed.
						Reader.Stream.SetDecrypting((Flags & ZipFlags.UseDataDescriptor) == ZipFlags.UseDataDescriptor ? FileDateTime.Hour << 27 | FileDateTime.Minute << 21 : Crc32);
					}

					Int32 currentPosition = 0;
					bytes = new byte[0x10000];
					// Copies exactly UncompressedSize bytes in 64 KiB chunks; for 150000 bytes the
					// reads are 65536, 65536 and 18928.
					while (currentPosition < UncompressedSize)
					{
						Int32 readLength = Math.Min(0x10000, UncompressedSize - currentPosition);
						Reader.Stream.Read(bytes, 0, readLength);
						if (stream != null)
						{
							stream.Write(bytes, 0, readLength);
						}
						currentPosition += readLength;
					}
				}
				else
				{ 
					throw new ArgumentException("Invalid ZIP Archive.");
				}
			}
			finally
			{
				Reader.EndDiskRead();
			}
		}

		/// <summary>
		/// Inflates deflate data that begins after the entry's local header into stream, or
		/// discards it when stream is null.
		/// </summary>
		private void ExtractDeflateTo(Stream stream)
		{
			Reader.BeginDiskRead(LocalOffset);
			try
			{
				byte[] bytes = new byte[4];
				Reader.Stream.Read(bytes, 0, 4);
				int signature = BitConverter.ToInt32(bytes, 0);
				if (signature == 0x04034B50)
				{
					Reader.Stream.Position += 22;
					Reader.Stream.Read(bytes, 0, 2);
					int filenameLength = BitConverter.ToInt16(bytes, 0);
					Reader.Stream.Read(bytes, 0, 2);
					int extraLength = BitConverter.ToInt16(bytes, 0);
					// Relative skip past the name and extra field; after the 30 header bytes
					// already read, this reaches the same data start as the absolute seek in
					// ExtractStoredTo.
					Reader.Stream.Position += filenameLength + extraLength;

					if ((Flags & ZipFlags.Encrypted) == ZipFlags.Encrypted)
					{
						Reader.Stream.SetDecrypting((Flags & ZipFlags.UseDataDescriptor) == ZipFlags.UseDataDescriptor ? FileDateTime.Hour << 27 | FileDateTime.Minute << 21 : Crc32);
					}

					// DeflateStream reads raw deflate data straight from Reader.Stream, which
					// applies decryption in its own Read once SetDecrypting has run.
					using (DeflateStream deflateStream = new DeflateStream(Reader.Stream, CompressionMode.Decompress))
					{
						Int32 currentPosition = 0;
						bytes = new byte[0x10000];
						while (currentPosition < UncompressedSize)
						{
							Int32 readLength = deflateStream.Read(bytes, 0, Math.Min(0x10000, UncompressedSize - currentPosition));
							// Stops early when the inflater yields no more data, so output can be
							// shorter than UncompressedSize; Test's CRC comparison is what reports
							// that.
							if (readLength <= 0)
							{
								break;
							}
							if (stream != null)
							{
								stream.Write(bytes, 0, readLength);
							}
							currentPosition += readLength;
						}
					}
				}
				else
				{
					throw new ArgumentException("Invalid ZIP Archive.");
				}
			}
			finally
			{
				Reader.EndDiskRead();
			}
		}

		/// <summary>
		/// Resolves both paths to full form and throws unless path is the base itself or lies under
		/// it; returns path as given, not its full form.
		/// </summary>
		private static string EnsureWithinDirectory(string baseDirectory, string path)
		{
			string basePath = Path.GetFullPath(String.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
			// The trailing separator keeps a base of "/out" from matching "/outside/x" as a
			// prefix.
			if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) && !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
			{
				basePath += Path.DirectorySeparatorChar;
			}
			string fullPath = Path.GetFullPath(path);
			// The second test accepts a path equal to the base, as when an entry's Directory is
			// empty.
			if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)
				&& !String.Equals(fullPath + Path.DirectorySeparatorChar, basePath, StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException("ZIP entry path lies outside the destination folder.");
			}
			return path;
		}

		/// <summary>
		/// Creates missing parents first by recursing upward until an existing ancestor is found.
		/// </summary>
		private void EnsureDirectoryExists(string directory)
		{
			if (!System.IO.Directory.Exists(directory))
			{
				EnsureDirectoryExists(Path.GetDirectoryName(directory));
				System.IO.Directory.CreateDirectory(directory);
			}
		}

		/// <summary>
		/// Sets or clears each of the four flags so the file mirrors the entry, whatever attributes
		/// it was created with.
		/// </summary>
		private void SetFileAttributes(FileInfo fileInfo, ZipExternalFileAttributes attributes)
		{
			if ((attributes & ZipExternalFileAttributes.Archive) == ZipExternalFileAttributes.Archive)
			{
				fileInfo.Attributes |= FileAttributes.Archive;
			}
			else
			{
				fileInfo.Attributes &= ~FileAttributes.Archive;
			}
			if ((attributes & ZipExternalFileAttributes.Hidden) == ZipExternalFileAttributes.Hidden)
			{
				fileInfo.Attributes |= FileAttributes.Hidden;
			}
			else
			{
				fileInfo.Attributes &= ~FileAttributes.Hidden;
			}
			if ((attributes & ZipExternalFileAttributes.ReadOnly) == ZipExternalFileAttributes.ReadOnly)
			{
				fileInfo.Attributes |= FileAttributes.ReadOnly;
			}
			else
			{
				fileInfo.Attributes &= ~FileAttributes.ReadOnly;
			}
			if ((attributes & ZipExternalFileAttributes.System) == ZipExternalFileAttributes.System)
			{
				fileInfo.Attributes |= FileAttributes.System;
			}
			else
			{
				fileInfo.Attributes &= ~FileAttributes.System;
			}
		}
	}
}
