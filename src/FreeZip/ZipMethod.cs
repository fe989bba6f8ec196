/*
 * Compression method codes stored as a short; these are plain values, not flags, and the numbering
 * has gaps.
 */
namespace FreeZip
{
	public enum ZipMethod : short
	{
		Stored									= 0,
		Shrunk									= 1,
		ReducedFactor1							= 2,
		ReducedFactor2							= 3,
		ReducedFactor3							= 4,
		ReducedFactor4							= 5,
		Imploded								= 6,
		Tokenize								= 7,
		Deflate									= 8,
		Deflate64								= 9,
		DCLImplode								= 10,
		BZip2									= 12,
		LZMA                                    = 14,
		IBMTerse                                = 18,
		IBMLZ77                                 = 19,
		WavPack									= 97,
		PPMd									= 98,
    }
}
