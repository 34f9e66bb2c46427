/*
 * TIFF compression choices; Cmyk is zero, so default(TiffCompression) is Cmyk, not Default (9).
 */
namespace CalneDor.Core.Pictures
{
	public enum TiffCompression
	{
		Cmyk,
		Packbits,
		Deflate,
		AdobeDeflate,
		None,
		CcittFax3,
		CcittFax4,
		Lzw,
		Jpeg,
		Default
	}
}
