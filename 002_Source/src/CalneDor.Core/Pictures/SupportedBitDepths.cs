/*
 * Supported bit depth flags with the same bit values as BitDepth; Bpp8 | Bpp16 is 3.
 */
using System;

namespace CalneDor.Core.Pictures
{
	[Flags]
	public enum SupportedBitDepths
	{
		None = 0,
		Bpp8 = 1 << 0,
		Bpp16 = 1 << 1,
		Bpp32 = 1 << 2,
		Bpp64Floating = 1 << 3
	}
}
