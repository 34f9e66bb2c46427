/*
 * Pixel units; Pixel is zero, so the default is Pixel rather than Undefined (3).
 */
namespace CalneDor.Core.Pictures
{
	public enum PixelUnit
	{
		Pixel,
		Percent,
		Relative,
		Undefined
	}
}
