/*
 * Codec types with explicit values Gdi 0, Wic 1 and FreeImage 3; no member has 2.
 */
namespace CalneDor.Core.Pictures
{
	public enum CodecType
	{
		Gdi = 0,
		Wic = 1,
		FreeImage = 3
	}
}
