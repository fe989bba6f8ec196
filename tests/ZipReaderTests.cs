/*
 * Checks ZipReader against archives made by System.IO.Compression, against copies with
 * hand-patched bytes, and against ZipWriter output with and without a password, and checks that
 * GetArchiveInfo counts entries, disks and sizes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using FreeZip;
using Xunit;

namespace FreeZip.Tests
{
	public class ZipReaderTests : ZipTestBase
	{
		[Fact]
		public void ReadsAndExtractsArchiveMadeByZipArchive()
		{
			string source = MakeTree(5000);
			string zip = InRoot("net.zip");
			using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
			{
				// Added first, so Files[0] is a directory entry: the name "sub/" splits at its
				// last slash into Directory "sub" and an empty Filename.
				archive.CreateEntry("sub/");
				foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
				{
					// The .bin file is stored uncompressed, so the archive holds both methods that
					// the assertion below expects.
					archive.CreateEntryFromFile(file, Path.GetRelativePath(source, file), file.EndsWith(".bin") ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
				}
			}

			ZipReader reader = new ZipReader(zip);
			using (ZipArchive archive = ZipFile.OpenRead(zip))
			{
				Assert.Equal(archive.Entries.Select(entry => entry.FullName), reader.Files.Select(EntryName));
				for (int index = 0; index < reader.Files.Count; index++)
				{
					Assert.Equal(archive.Entries[index].Length, reader.Files[index].UncompressedSize);
					Assert.Equal(archive.Entries[index].CompressedLength, reader.Files[index].CompressedSize);
					Assert.Equal(archive.Entries[index].Crc32, (uint)reader.Files[index].Crc32);
					Assert.Equal(archive.Entries[index].LastWriteTime.DateTime, reader.Files[index].FileDateTime);
				}
			}
			Assert.Equal(new[] { ZipMethod.Stored, ZipMethod.Deflate }, reader.Files.Select(file => file.Method).Distinct().OrderBy(method => method));
			Assert.Equal("sub", reader.Files[0].Directory);

			string target = InRoot("out");
			foreach (ZipReaderFile file in reader.Files)
			{
				Assert.True(file.Test());
				file.ExtractTo(target, false);
			}
			// An existing file is kept unless overwrite is set
			foreach (ZipReaderFile file in reader.Files.Where(file => file.UncompressedSize > 0))
			{
				// Entries of size zero are skipped, which excludes empty.txt and the directory
				// entry, since a directory path cannot take text.
				File.WriteAllText(Path.Combine(target, EntryName(file)), "mine");
				file.ExtractTo(target, false);
				Assert.Equal("mine", File.ReadAllText(Path.Combine(target, EntryName(file))));
				// Overwriting restores the real content before the byte comparison that follows.
				file.ExtractTo(target, true);
			}
			foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
			{
				Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(target, Path.GetRelativePath(source, file))));
			}
			ZipReaderFile text = reader.Files.Single(file => file.Filename == "a.txt");
			Assert.Equal("hello", text.ExtractText(Encoding.UTF8));
			Assert.Equal(Encoding.UTF8.GetBytes("hello"), text.ExtractBytes());
		}

		[Fact]
		public void RefusesUnsupportedBrokenAndEscapingEntries()
		{
			string zip = InRoot("bad.zip");
			using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
			{
				foreach (string name in new[] { "odd.txt", "broken.txt", "../evil.txt", "damaged.txt" })
				{
					using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name, name == "damaged.txt" ? CompressionLevel.NoCompression : CompressionLevel.Optimal).Open()))
					{
						writer.Write("data");
					}
				}
			}
			byte[] bytes = File.ReadAllBytes(zip);
			// With no archive comment, the end record is the last 22 bytes and the directory
			// offset sits 6 bytes from the end; the method field lies 10 bytes into a central
			// record (signature 4, two versions 2 each, flags 2), so odd.txt now claims BZip2.
			bytes[BitConverter.ToInt32(bytes, bytes.Length - 6) + 10] = (byte)ZipMethod.BZip2;
			// Clearing the first signature byte of broken.txt's local header makes Test fail; on a
			// single disk LocalOffset is the plain file offset.
			bytes[new ZipReader(zip).Files[1].LocalOffset] = 0;
			ZipReaderFile damaged = new ZipReader(zip).Files[3];
			// File data starts after the 30 fixed header bytes, the name and the extra field whose
			// length is at offset 28; flipping that byte of the stored damaged.txt breaks its CRC.
			bytes[damaged.LocalOffset + 30 + damaged.Filename.Length + BitConverter.ToInt16(bytes, (int)damaged.LocalOffset + 28)] ^= 0xFF;
			File.WriteAllBytes(zip, bytes);

			ZipReader reader = new ZipReader(zip);
			Assert.Equal("Unsupported compression method in ZIP archive.", Assert.Throws<InvalidOperationException>(() => reader.Files[0].ExtractBytes()).Message);
			Assert.False(reader.Files[1].Test());
			// The escaping name has intact data, so only ExtractTo refuses it, and the check below
			// shows nothing reached the parent of "out".
			Assert.True(reader.Files[2].Test());
			Assert.False(reader.Files[3].Test());
			Assert.Equal("ZIP entry path lies outside the destination folder.", Assert.Throws<InvalidOperationException>(() => reader.Files[2].ExtractTo(InRoot("out"), true)).Message);
			Assert.False(File.Exists(InRoot("evil.txt")));
		}

		[Fact]
		public void ReadsEncryptedEntriesOnlyWithTheirPassword()
		{
			string zip = WriteArchive(MakeTree(5000), "secret.zip", "secret", 0);
			Assert.Equal("hello", new ZipReader(zip, "secret").Files.Single(file => file.Filename == "a.txt").ExtractText(Encoding.UTF8));

			// Made by Info-ZIP's zip -P: a data descriptor entry, its header checked against the DOS time
			ZipReaderFile note = new ZipReader(Path.Combine("Data", "zip-p.zip"), "secret").Files[0];
			Assert.Equal("made by zip -P\n", note.ExtractText(Encoding.ASCII));
			Assert.Throws<InvalidOperationException>(() => new ZipReader(Path.Combine("Data", "zip-p.zip"), "wrong").Files[0].ExtractBytes());
		}

		[Fact]
		public void DescribesPlainEncryptedSplitAndNonZipFiles()
		{
			string source = MakeTree(200000);
			ZipArchiveInfo plain = ZipReader.GetArchiveInfo(WriteArchive(source, "plain.zip", null, 0));
			Assert.True(plain.IsZipFile);
			Assert.False(plain.IsEncrypted || plain.IsSplitArchive);
			// Three files (a.txt, empty.txt, data.bin), two folders (sub, sub/deeper) and 5 + 0 +
			// 200000 = 200005 uncompressed bytes.
			Assert.Equal(new[] { 1, 3, 2, 200005 }, new[] { plain.NumberOfDisks, plain.NumberOfFiles, plain.NumberOfDirectories, plain.UncompressedSize });
			Assert.Equal(new ZipReader(InRoot("plain.zip")).Files.Sum(file => file.CompressedSize), plain.CompressedSize);

			ZipArchiveInfo split = ZipReader.GetArchiveInfo(WriteArchive(source, "split.zip", "secret", 65536));
			Assert.True(split.IsEncrypted && split.IsSplitArchive);
			// data.bin's 200000 bytes span several 65536-byte disks, and the largest disk is
			// expected to be filled exactly to the limit.
			Assert.Equal(65536, split.SplitArchiveSize);
			// The pattern matches split.zip as well as split.z01 and the rest, so the count covers
			// every disk.
			Assert.Equal(Directory.GetFiles(Root, "split.z*").Length, split.NumberOfDisks);

			// A 5-byte file leaves the signature search starting at 5 − 22 = −17, so the
			// constructor throws ArgumentException, which GetArchiveInfo turns into IsZipFile
			// false.
			Assert.False(ZipReader.GetArchiveInfo(Path.Combine(source, "a.txt")).IsZipFile);
		}
	}
}
