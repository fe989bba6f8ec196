/*
 * A write-only stream that spreads output over numbered volume files and can encrypt bytes through
 * the owning writer. One logical position is mapped to a disk number and an offset within that
 * disk by walking the disk sizes. Break shortens a disk so that the next byte starts a new volume.
 * Each Write opens the current volume, seeks, writes up to that disk's end, then closes it, and
 * loops until every byte is written. Close renames the last volume to the requested filename.
 */
#region using

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

#endregion

namespace FreeZip
{
    public class ZipWriterStream : Stream
    {
        public ZipWriterStream(ZipWriter writer, string filename, int splitSize)
        {
            _random = RandomNumberGenerator.Create();
            _filename = filename;
            // A split size of 0 means no splitting: long.MaxValue keeps DiskNumber at 0 and lets
            // Write pass whole counts through.
            _diskLength = splitSize == 0 ? long.MaxValue : splitSize;
            _writer = writer;
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override void Flush()
        {
        }

        public void SetEncrypting(bool encrypting, uint crc)
        {
            if (encrypting)
            {
                // These 12 bytes go to InitializeKeys with crc and are then written. The flag is
                // set afterward, so they pass through Write under the encrypting state already in
                // effect.
                byte[] random = new byte[12];
                _random.GetBytes(random);

                _writer.InitializeKeys(random, crc);
                Write(random, 0, 12);
            }
            _encrypting = encrypting;
        }

        public override long Length { get { return 0; } }

        public override long Position
        {
            get { return _position; }
            set { _position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override void SetLength(long value)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Cuts the current disk at its current offset so the next byte starts a new volume. For
        /// example, with 100-byte disks at DiskPosition 40, the disk records an adjustment of 60
        /// and holds 40 bytes. Does nothing when unsplit.
        /// </summary>
        public void Break()
        {
            if (_diskLength != long.MaxValue)
                _diskAdjustments.Add(DiskNumber, (int)(_diskLength - DiskPosition));
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Encryption works in place, so the caller's buffer holds the encrypted bytes
            // afterward.
            if (_encrypting)
                for (int i = 0; i < count; i++)
                    buffer[i + offset] = _writer.EncryptByte(buffer[i + offset]);

			while (count > 0) {
				BeginStream();
				_maxDiskNumber = Math.Max(_maxDiskNumber, DiskNumber);
				int writeMax;
				if (DiskLength == long.MaxValue)
					writeMax = count;
				else writeMax = Math.Min(count, (int)(DiskLength - DiskPosition));
				_stream.Write(buffer, offset, writeMax);
				count -= writeMax;
				offset += writeMax;
				_position += writeMax;
				EndStream();
			}
        }

        public int DiskNumber
        {
            get
            {
                if (_diskLength == long.MaxValue)
                    return 0;

                long pos = _position;
                int diskNumber = 0;

                // Walks the disks from 0, subtracting each disk's effective size. For example,
                // with 100-byte disks where disk 0 is cut by 30, position 75 passes 70 and leaves
                // 5 on disk 1.
                while (pos >= _diskLength - (_diskAdjustments.ContainsKey(diskNumber) ? _diskAdjustments[diskNumber] : 0))
                {
                    if (_diskAdjustments.ContainsKey(diskNumber))
                        pos -= _diskLength - _diskAdjustments[diskNumber];
                    else
                        pos -= _diskLength;

                    diskNumber++;
                }

                return diskNumber;
            }
        }

        public long DiskPosition
        {
            get
            {
                long pos = _position;
                int diskNumber = 0;

                // Same walk as DiskNumber, but returns the offset left within the disk it reaches.
                while (pos >= _diskLength - (_diskAdjustments.ContainsKey(diskNumber) ? _diskAdjustments[diskNumber] : 0))
                {
                    if (_diskAdjustments.ContainsKey(diskNumber))
                        pos -= _diskLength - _diskAdjustments[diskNumber];
                    else
                        pos -= _diskLength;

                    diskNumber++;
                }

                return pos;
            }
        }

        public long DiskLength
        {
            get
            {
                if (_diskAdjustments.ContainsKey(DiskNumber))
                    return _diskLength - _diskAdjustments[DiskNumber];

                return _diskLength;
            }
        }

        public long MaxDiskNumber { get { return _maxDiskNumber; } }

        /// <summary>
        /// Names a volume by changing the extension to z plus the one-based disk number padded to
        /// two digits, so disk 0 becomes .z01.
        /// </summary>
        private string DiskFilename
        {
            get
            {
                if (_diskLength == 0)
                    return _filename;
                return Path.ChangeExtension(_filename, "z" + (DiskNumber + 1).ToString().PadLeft(2, '0'));
            }
        }

        private void BeginStream()
        {
            // OpenWrite keeps existing bytes, so a volume reopened by a later Write is continued
            // at DiskPosition rather than truncated.
            if (File.Exists(DiskFilename))
                _stream = File.OpenWrite(DiskFilename);
            else
                _stream = File.Create(DiskFilename);
            _stream.Position = DiskPosition;
        }

        private void EndStream()
        {
            _stream.Flush();
            _stream.Dispose();
            _stream = null;
        }

        public override void Close()
        {
            // The last volume written takes the requested name; unsplit output only ever uses the
            // .z01 volume.
            if (DiskLength < long.MaxValue)
                File.Move(Path.ChangeExtension(_filename, "z" + (_maxDiskNumber + 1).ToString().PadLeft(2, '0')), _filename);
            else
                File.Move(Path.ChangeExtension(_filename, "z01"), _filename);
        }

        private long _diskLength;
        private long _position;
        private string _filename;
        private Stream _stream;
        private int _maxDiskNumber;
        private ZipWriter _writer;
        /// <summary>
        /// Maps a disk number to the bytes trimmed from its end by Break.
        /// </summary>
        private Dictionary<int, int> _diskAdjustments = new Dictionary<int, int>();
        private RandomNumberGenerator _random;
        private bool _encrypting;
    }
}
