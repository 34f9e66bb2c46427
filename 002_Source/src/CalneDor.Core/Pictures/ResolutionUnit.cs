/*
 * Resolution units per length; DotsPerInch is zero and so is the default value.
 */
namespace CalneDor.Core.Pictures
{
	public enum ResolutionUnit
	{
		DotsPerInch,
		DotsPerCentimeter,
		DotsPerMillimeter,
		DotsPerMicrometer,
		DotsPerMeter
	}
}
