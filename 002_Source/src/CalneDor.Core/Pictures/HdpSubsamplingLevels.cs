/*
 * Chroma subsampling levels numbered from ChromaDiscarded (0) through ChromaPreserved (3).
 */
namespace CalneDor.Core.Pictures
{
	public enum HdpSubsamplingLevels
	{
		ChromaDiscarded = 0,
		QuarterChroma = 1,
		HalfChroma = 2,
		ChromaPreserved = 3
	}
}
