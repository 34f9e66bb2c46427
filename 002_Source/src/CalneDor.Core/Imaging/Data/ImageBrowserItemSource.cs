/*
 * Each member is its own bit, so Filesystem | Database (3) marks both sources and None (0) marks
 * neither.
 */
using System;

namespace CalneDor.Core.Imaging.Data
{
	[Flags]
	public enum ImageBrowserItemSource
	{
		None = 0,
		Filesystem = 1 << 0,
		Database = 1 << 1
	}
}
