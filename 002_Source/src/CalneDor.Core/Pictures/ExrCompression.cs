/*
 * EXR compression codes valued 0 to 8; Float is 0, so default(ExrCompression) is Float, not
 * Default (8).
 */
namespace CalneDor.Core.Pictures
{
	public enum ExrCompression
	{
		Float = 0,
		None = 1,
		Zip = 2,
		Piz = 3,
		Pxr24 = 4,
		B44 = 5,
		LC = 6,
		B44_LC = 7,
		Default = 8
	}
}
