/*
 * Tag value types; Undefined is zero, so an unset TagType reads as Undefined.
 */
namespace CalneDor.Core.Imaging.Metadata
{
	public enum TagType
	{
		Undefined,
		Integer,
		Real,
		Text,
		Boolean,
		Blob,
		DateTime
	}
}
