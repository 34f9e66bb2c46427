/*
 * Raw highlight modes valued from Clip (0) through RebuildHigh (5).
 */
namespace CalneDor.Core.Pictures
{
	public enum RawHighlightMode
	{
		Clip = 0,
		Unclip = 1,
		Blend = 2,
		RebuildLow = 3,
		RebuildMedium = 4,
		RebuildHigh = 5
	}
}
