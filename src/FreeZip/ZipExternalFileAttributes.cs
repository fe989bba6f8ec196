/*
 * Bit flags for an entry's external attributes; they combine, with None as zero.
 */
namespace FreeZip
{
    [System.Flags]
    public enum ZipExternalFileAttributes : int
    {
        None = 0x0000,
        ReadOnly = 0x0001,
        Hidden = 0x0002,
        System = 0x0004,
        VolumeLabel = 0x0008,
        Directory = 0x0010,
        Archive = 0x0020,
    }
}
