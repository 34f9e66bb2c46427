/*
 * Exposes a read-only caption string and the PictureCommand associated with a control.
 */
namespace CalneDor.Core.Imaging.Commands
{
	public interface IPictureCommandControl
	{
		string Caption { get; }
		PictureCommand Command { get; }
	}
}
