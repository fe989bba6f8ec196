/*
 * Tells whether an entry being written is a directory or a file.
 */
namespace FreeZip
{
	public enum ZipWriterFileType
	{
		Directory								= 0,
		File									= 1,
    }
}
