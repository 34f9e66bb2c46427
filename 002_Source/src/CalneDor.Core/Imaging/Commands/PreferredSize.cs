/*
 * Size preference choices; First is zero and therefore default(PreferredSize).
 */
namespace CalneDor.Core.Imaging.Commands
{
	public enum PreferredSize
	{
		First,
		Smallest,
		Largest
	}
}
