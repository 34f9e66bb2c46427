/*
 * Overlap processing levels whose values 0, 1 and 2 match the level counts in their names.
 */
namespace CalneDor.Core.Pictures
{
	public enum HdpOverlapProcessingLevels
	{
		NoOverlapProcessing = 0,
		OneLevelProcessing = 1,
		TwoLevelProcessing = 2
	}
}
