/*
 * Raw interpolation modes valued from HalfSize (0) through Ahd (4).
 */
namespace CalneDor.Core.Pictures
{
	public enum RawInterpolationMode
	{
		HalfSize = 0,
		Bilinear = 1,
		Vng = 2,
		Ppg = 3,
		Ahd = 4
	}
}
