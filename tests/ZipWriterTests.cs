/*
 * Writes archives with ZipWriter and reads them back with both ZipArchive and ZipReader, comparing
 * names, dates and bytes with the source tree. It also checks progress events, the disk size limit
 * of split archives and that an archive whose length equals the split size stays on one disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using FreeZip;
using Xunit;

namespace FreeZip.Tests
{
	public class ZipWriterTests : ZipTestBase
	{
		[Fact]
		public void WritesFolderThatReaderAndZipArchiveReadBack()
		{
			string source = MakeTree(5000);
			string zip = InRoot("out.zip");
			ZipWriter writer = new ZipWriter(zip);
			List<int> progress = new List<int>();
			writer.Progress += (sender, e) => progress.Add(e.Progress);
			writer.AddDirectory(source, source);
			// Entries can still be changed after AddDirectory, as long as that happens before
			// Write.
			writer.Files.Single(file => file.Filename == "a.txt").Method = ZipMethod.Stored;
			writer.Write();
			// Writing twice deletes and rewrites the archive; each pass raises one event per
			// entry, and the last event is n·100/n = 100.
			writer.Write();
			Assert.Equal(2 * writer.Files.Count, progress.Count);
			Assert.Equal(100, progress.Last());

			string[] files = Directory.GetFiles(source, "*", SearchOption.AllDirectories).Select(file => Path.GetRelativePath(source, file)).ToArray();
			using (ZipArchive archive = ZipFile.OpenRead(zip))
			{
				// Folders appear as "sub/" and "sub/deeper/" with a trailing slash, and the source
				// folder has no entry.
				Assert.Equal(files.Concat(new[] { "sub/", "sub/deeper/" }).OrderBy(name => name), archive.Entries.Select(entry => entry.FullName).OrderBy(name => name));
				foreach (string file in files)
				{
					ZipArchiveEntry entry = archive.GetEntry(file);
					Assert.Equal(Date, entry.LastWriteTime.DateTime);
					using (MemoryStream data = new MemoryStream())
					{
						entry.Open().CopyTo(data);
						Assert.Equal(File.ReadAllBytes(Path.Combine(source, file)), data.ToArray());
					}
				}
			}
			// An empty Filename marks a directory entry, which has no data to compare.
			foreach (ZipReaderFile file in new ZipReader(zip).Files.Where(file => file.Filename.Length > 0))
			{
				Assert.Equal(Date, file.FileDateTime);
				Assert.Equal(File.ReadAllBytes(Path.Combine(source, EntryName(file))), file.ExtractBytes());
			}
		}

		[Fact]
		public void SplitsIntoDisksThatReadBackWhole()
		{
			string source = MakeTree(0);
			Random random = new Random(2);
			// 200 files of 50 to 249 bytes give many small records, so headers often fall near the
			// end of a disk.
			for (int index = 0; index < 200; index++)
			{
				byte[] data = new byte[50 + index];
				random.NextBytes(data);
				File.WriteAllBytes(Path.Combine(source, "sub", index + ".bin"), data);
			}
			string zip = WriteArchive(source, "split.zip", "secret", 4096);
			long[] disks = Directory.GetFiles(Root, "split.z*").Select(disk => new FileInfo(disk).Length).ToArray();
			// No disk may exceed the 4096-byte split size, even while every entry is encrypted.
			Assert.All(disks, length => Assert.True(length <= 4096));
			// Headers that would not fit start the next disk early
			Assert.True(disks.Count(length => length < 4096) > 1);
			foreach (ZipReaderFile file in new ZipReader(zip, "secret").Files.Where(file => file.Filename.Length > 0))
			{
				Assert.Equal(File.ReadAllBytes(Path.Combine(source, EntryName(file))), file.ExtractBytes());
			}

			// A split size that the whole archive fills exactly gives one disk
			int whole = (int)new FileInfo(WriteArchive(source, "whole.zip", null, 0)).Length;
			// 205 entries: the 200 .bin files, a.txt, empty.txt, data.bin, and the sub and
			// sub/deeper folders.
			Assert.Equal(205, new ZipReader(WriteArchive(source, "exact.zip", null, whole)).Files.Count(file => file.Test()));
		}
	}
}
