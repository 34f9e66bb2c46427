/*
 * Two raw tag groups: ExifInteropIfd (0, the default) and ExifIfd (1).
 */
namespace CalneDor.Core.Imaging.Metadata
{
	public enum RawTagGroup
	{
		ExifInteropIfd,
		ExifIfd
	}
}
