/*
 * Preview contract with a writable preview-mode switch and read-only minimum and maximum preview
 * sizes, both doubles.
 */
namespace CalneDor.Core.Imaging.Commands
{
	public interface IPictureCommandPreview
	{
		bool PreviewMode { get; set; }
		double MinimumPreviewSize { get; }
		double MaximumPreviewSize { get; }
	}
}
