/*
 * Bit flags for an entry's internal attributes, stored as a short.
 */
namespace FreeZip
{
	[System.Flags]
	public enum ZipInternalFileAttributes : short
	{
		None									= 0x0000,
		Text									= 0x0001,
		ControlField							= 0x0002,
    }
}
