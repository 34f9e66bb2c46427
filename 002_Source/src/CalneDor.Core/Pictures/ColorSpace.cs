/*
 * Color spaces as powers of two from Gray (1) to YCbCr (64); Undefined is 0.
 */
namespace CalneDor.Core.Pictures
{
	public enum ColorSpace
	{
		Undefined = 0,
		Gray = 1 << 0,
		Rgb = 1 << 1,
		Lab = 1 << 2,
		Lch = 1 << 3,
		Yxy = 1 << 4,
		Xyz = 1 << 5,
		YCbCr = 1 << 6
	}
}
