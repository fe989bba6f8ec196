/*
 * General-purpose bit flags for an entry, stored as a short.
 */
namespace FreeZip
{
	[System.Flags]
	public enum ZipFlags : short
	{
		None								    = 0x0000,
		Encrypted                               = 0x0001,
		/// <summary>
		/// NormalCompression equals None, and SuperFastCompression sets both the Maximum and Fast
		/// bits, so these options form a two-bit value rather than single flags.
		/// </summary>
		NormalCompression                       = 0x0000,
		MaximumCompression                      = 0x0002,
		FastCompression                         = 0x0004,
		SuperFastCompression                    = 0x0006,
		UseDataDescriptor                       = 0x0008,
		Patch                                   = 0x0020,
		StrongEncryption                        = 0x0040,
		UseUTF8                                 = 0x0800,
		MaskCD                                  = 0x2000,
    }
}
