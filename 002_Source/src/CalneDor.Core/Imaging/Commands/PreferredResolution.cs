/*
 * Resolution preference choices; First is zero and therefore default(PreferredResolution).
 */
namespace CalneDor.Core.Imaging.Commands
{
	public enum PreferredResolution
	{
		First,
		Lowest,
		Highest
	}
}
