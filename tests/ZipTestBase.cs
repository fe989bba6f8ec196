/*
 * Gives each test its own temporary folder, deleted on Dispose, and helpers that build a fixed
 * source tree, archive it with ZipWriter and rebuild entry names. Every source file gets the same
 * write time, so tests can compare entry dates with Date.
 */
using System;
using System.IO;
using FreeZip;

namespace FreeZip.Tests
{
	/// <summary>
	/// A temporary folder per test, with a small tree of files to archive.
	/// </summary>
	public abstract class ZipTestBase : IDisposable
	{
		/// <summary>
		/// An even second count survives the two-second resolution of DOS times in entries.
		/// </summary>
		protected static readonly DateTime Date = new DateTime(2024, 5, 6, 7, 8, 10);
		protected readonly string Root = Directory.CreateTempSubdirectory("freezip").FullName;

		public void Dispose()
		{
			Directory.Delete(Root, true);
		}

		protected string InRoot(string name)
		{
			return Path.Combine(Root, name);
		}

		/// <summary>src/a.txt ("hello"), src/empty.txt and src/sub/deeper/data.bin of random bytes.</summary>
		protected string MakeTree(int dataLength)
		{
			string source = InRoot("src");
			Directory.CreateDirectory(Path.Combine(source, "sub", "deeper"));
			byte[] data = new byte[dataLength];
			// A fixed seed makes data.bin the same on every run.
			new Random(1).NextBytes(data);
			File.WriteAllText(Path.Combine(source, "a.txt"), "hello");
			File.WriteAllBytes(Path.Combine(source, "empty.txt"), new byte[0]);
			File.WriteAllBytes(Path.Combine(source, "sub", "deeper", "data.bin"), data);
			foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
			{
				// Only files get the fixed time; folder times are left as they are.
				File.SetLastWriteTime(file, Date);
			}
			return source;
		}

		protected string WriteArchive(string source, string name, string password, int splitSize)
		{
			ZipWriter writer = new ZipWriter(InRoot(name), password, splitSize);
			// Base equal to the folder keeps src itself out of the archive.
			writer.AddDirectory(source, source);
			writer.Write();
			return InRoot(name);
		}

		protected static string EntryName(ZipReaderFile file)
		{
			// Joins with a forward slash; the directory entry with Directory "sub" and an empty
			// Filename comes back as "sub/".
			return (file.Directory.Length > 0 ? file.Directory + "/" : "") + file.Filename;
		}
	}
}
