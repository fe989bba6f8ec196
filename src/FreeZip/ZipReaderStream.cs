/*
 * Presents a set of disk files as one read-only stream whose positions run across all of them,
 * with an optional per-byte decryption step. Read keeps calling InternalRead, which finds the disk
 * holding the current position, opens that disk's file if it is not the one already open, and
 * reads from it until the request is met or the data ends. SetDecrypting reads the 12-byte
 * encryption header through the owning reader. From then on, every byte that Read returns passes
 * through the reader's DecryptByte.
 */
using System;
using System.IO;

namespace FreeZip
{
	/// <summary>
	/// Class for reading "virtual" stream within a ZIP file that internally may be spread across multiple disks.
	/// </summary>
	public class ZipReaderStream : Stream
	{
		private ZipReaderDisk[] _disks;
		private ZipReaderDisk _currentDisk;
		private Stream _currentStream;

		private long _position;
		/// <summary>
		/// Sum of all disk lengths, fixed at construction.
		/// </summary>
		private long _length;

		ZipReader _reader;
		bool _decrypting;

		internal ZipReaderStream(ZipReader reader, ZipReaderDisk[] disks)
		{
			_disks = disks;
			_reader = reader;
			foreach (ZipReaderDisk disk in disks)
			{
				_length += disk.Length;
			}
		}

		public void SetDecrypting(int crc)
		{
			byte[] head = new byte[12];
			// The header is read while _decrypting is still false, so it reaches InitializeKeys
			// undecrypted.
			_reader.Stream.Read(head, 0, 12);
			_reader.InitializeKeys(head, crc);
			_decrypting = true;
		}

		public override bool CanRead { get { return true; } }
		public override bool CanWrite { get { return false; } }
		public override bool CanSeek { get { return false; } }
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override long Length { get { return _length; } }
		/// <summary>
		/// Callers move through the data by setting Position, since Seek throws.
		/// </summary>
		public override long Position { get { return _position; } set { _position = value; } }
		
		public override int Read(byte[] buffer, int offset, int count)
		{
			int byteCount = 1;
			int bytesTotal = 0;
			while (byteCount > 0)
			{
				// Loops until InternalRead returns 0, crossing disk boundaries: asking for 100
				// bytes with 60 left on one disk reads 60, then 40 from the next, then 0 because
				// nothing remains to read.
				byteCount = InternalRead(buffer, offset + bytesTotal, count - bytesTotal, Position);
				Position += byteCount;
				bytesTotal += byteCount;
			}

			if (_decrypting)
			{
				for (int byteOffset = 0; byteOffset < bytesTotal; byteOffset++)
				{
					buffer[offset + byteOffset] = _reader.DecryptByte(buffer[offset + byteOffset]);
				}
			}

			return bytesTotal;
		}

		public Int32 InternalRead(byte[] buffer, Int32 offset, Int32 count, Int64 position)
		{
			ZipReaderDisk disk = null;
			// Searches from the last disk back; a position past every disk leaves disk null, which
			// closes any open file and returns 0.
			for (int diskIndex = _disks.Length - 1; diskIndex >= 0; diskIndex--)
			{
				if ((position >= _disks[diskIndex].Offset) && (position < _disks[diskIndex].Offset + _disks[diskIndex].Length))
				{
					disk = _disks[diskIndex];
					break;
				}
			}
			if (_currentDisk != disk)
			{
				if (_currentStream != null)
				{
					_currentStream.Dispose();
					_currentStream = null;
					_currentDisk = null;
				}
				if (disk != null)
				{
					_currentDisk = disk;
					_currentStream = File.OpenRead(disk.Filename);
				}
			}

			if (_currentStream != null)
			{
				_currentStream.Position = position - disk.Offset;
				int length = (int)Math.Min(count, _currentStream.Length - _currentStream.Position);
				return _currentStream.Read(buffer, offset, length);
			}

			return 0;
		}

		public override int ReadByte() { byte[] buffer = new byte[1]; return this.Read(buffer, 0, 1) == 1 ? buffer[0] : -1; }
		public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
		public override void WriteByte(byte value) { throw new NotSupportedException(); }

		public override void SetLength(long value) { throw new NotSupportedException(); }
		public override void Close() { if (_currentStream != null) { _currentStream.Dispose(); } }
	}
}
