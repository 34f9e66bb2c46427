/*
 * Assembly-internal metadata handler choice; FreeImage is zero and is the default.
 */
namespace CalneDor.Core.Imaging.Metadata
{
	internal enum MetadataHandlerType
	{
		FreeImage,
		Exiftool
	}
}
