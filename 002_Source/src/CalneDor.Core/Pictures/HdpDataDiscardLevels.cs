/*
 * Data discard levels numbered from NoData (0) through HighPassLowPass (3).
 */
namespace CalneDor.Core.Pictures
{
	public enum HdpDataDiscardLevels
	{
		NoData = 0,
		FlexBits = 1,
		HighPass = 2,
		HighPassLowPass = 3
	}
}
