/*
 * Metadata tag groups numbered in sequence from File (0) to UserNotes (7), not as bit flags.
 */
using System;

namespace CalneDor.Core.Imaging.Metadata
{
	public enum MetadataTagGroup
	{
		File,
		Print,
		Publishing,
		DateTime,
		Image,
		Photo,
		RawImage,
		UserNotes
	}
}
