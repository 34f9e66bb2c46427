/*
 * Signature for callbacks that map an image's original System.Drawing Size to a PreviewSize.
 */
using System.Drawing;

namespace CalneDor.Core.Imaging.Commands
{
	public delegate PreviewSize GetPreviewSizeDelegate(Size originalSize);
}
