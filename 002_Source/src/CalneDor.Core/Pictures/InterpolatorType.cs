/*
 * Interpolator choices; NearestNeighbor is zero and therefore the default value.
 */
namespace CalneDor.Core.Pictures
{
	public enum InterpolatorType
	{
		NearestNeighbor,
		Bilinear,
		Bicubic
	}
}
