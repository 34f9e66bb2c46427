/*
 * Convolution method choices: Spatial1D (zero, the default) or Spatial2D (one).
 */
namespace CalneDor.Core.Imaging.Jobs
{
	public enum ConvolutionMethod
	{
		Spatial1D, Spatial2D
	}
}
