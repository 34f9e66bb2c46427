/*
 * Supported color space flags whose bits equal ColorSpace's Gray, Rgb and Lab values.
 */
using System;

namespace CalneDor.Core.Pictures
{
	[Flags]
	public enum SupportedColorSpaces
	{
		None = 0,
		Gray = 1 << 0,
		Rgb = 1 << 1,
		Lab = 1 << 2
	}
}
