/*
 * Codec capability flags, one bit each; for example, Read | Write is 3 and None is 0.
 */
using System;

namespace CalneDor.Core.Pictures
{
	[Flags]
	public enum CodecSupport
	{
		None = 0,
		Read = 1 << 0,
		Write = 1 << 1,
		WriteIndexed = 1 << 2,
		Optimize = 1 << 3,
		Web = 1 << 4
	}
}
