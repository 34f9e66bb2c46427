/*
 * Output image disposal choices; Keep is zero, so an unset value reads as Keep.
 */
namespace CalneDor.Core.Imaging.Commands
{
	public enum OutputImageDisposing
	{
		Keep,
		DisposeDifferent,
		DisposeSame
	}
}
