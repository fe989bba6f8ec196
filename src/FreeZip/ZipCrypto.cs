/*
 * Holds the three rolling keys of the traditional ZIP cipher, seeded from the UTF-8 bytes of the
 * password, and the CRC-32 that both the key schedule and entry checksums use. The keys change
 * after every byte, so each entry needs a fresh instance fed its bytes in order, starting with the
 * 12-byte header.
 */
using System.Text;

namespace FreeZip
{
	/// <summary>
	/// Traditional PKWARE encryption keys, shared by ZipReader and ZipWriter, and the CRC-32 table they rest on.
	/// </summary>
	internal class ZipCrypto
	{
		private static readonly uint[] CrcTable = CreateCrcTable();

		private uint _key0 = 0x12345678;
		private uint _key1 = 0x23456789;
		private uint _key2 = 0x34567890;

		internal ZipCrypto(string password)
		{
			foreach (byte value in Encoding.UTF8.GetBytes(password ?? ""))
			{
				UpdateKeys(value);
			}
		}

		internal static int Crc(byte[] data)
		{
			uint crc = 0xFFFFFFFF;
			foreach (byte value in data)
			{
				crc = UpdateCrc(crc, value);
			}
			// The final inversion gives the usual CRC-32 bit pattern, returned as a signed int.
			return (int)~crc;
		}

		private static uint UpdateCrc(uint crc, byte value)
		{
			return CrcTable[(crc ^ value) & 0xFF] ^ (crc >> 8);
		}

		internal byte Encrypt(byte value)
		{
			byte encrypted = (byte)(value ^ KeyByte());
			UpdateKeys(value);
			return encrypted;
		}

		internal byte Decrypt(byte value)
		{
			byte decrypted = (byte)(value ^ KeyByte());
			// Keys advance on the plain byte in both directions, so here that is the result, while
			// in Encrypt it is the input.
			UpdateKeys(decrypted);
			return decrypted;
		}

		private byte KeyByte()
		{
			uint temp = _key2 | 2;
			return (byte)((temp * (temp ^ 1)) >> 8);
		}

		private void UpdateKeys(byte value)
		{
			_key0 = UpdateCrc(_key0, value);
			_key1 = (_key1 + (_key0 & 0xFF)) * 134775813 + 1;
			_key2 = UpdateCrc(_key2, (byte)(_key1 >> 24));
		}

		private static uint[] CreateCrcTable()
		{
			uint[] table = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint crc = n;
				for (int bit = 0; bit < 8; bit++)
				{
					crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
				}
				table[n] = crc;
			}
			return table;
		}
	}
}
