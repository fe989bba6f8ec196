/*
 * Archives a folder with an optional password and split size, prints the archive's summary, then
 * reopens it with the same password to list every entry and extract it, overwriting files that
 * already exist.
 */
using System;
using System.IO;
using FreeZip;

// Usage: ZipFolder <folder> <archive.zip> <extract-to> [password] [split size in bytes]
string password = args.Length > 3 && args[3].Length > 0 ? args[3] : null;
int splitSize = args.Length > 4 ? int.Parse(args[4]) : 0;

ZipWriter writer = new ZipWriter(args[1], password, splitSize);
writer.Progress += (sender, e) => Console.WriteLine("Writing: {0}%", e.Progress);
// The folder is passed as its own base, so the folder itself gets no entry and every entry is
// named relative to it.
writer.AddDirectory(args[0], args[0]);
writer.Write();

ZipArchiveInfo info = ZipReader.GetArchiveInfo(args[1]);
Console.WriteLine("{0}: {1} files, {2} folders, {3} disk(s), {4} -> {5} bytes", info.Filename, info.NumberOfFiles,
	info.NumberOfDirectories, info.NumberOfDisks, info.UncompressedSize, info.CompressedSize);

ZipReader reader = new ZipReader(args[1], password);
foreach (ZipReaderFile file in reader.Files)
{
	Console.WriteLine("{0,-40} {1,10} {2,10} {3:yyyy-MM-dd HH:mm:ss}", Path.Combine(file.Directory, file.Filename),
		file.UncompressedSize, file.CompressedSize, file.FileDateTime);
	file.ExtractTo(args[2], true);
}
