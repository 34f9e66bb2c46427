/*
 * Convolution kernel choices; Gaussian1D is zero and hence the default value.
 */
namespace CalneDor.Core.Imaging.Jobs
{
	public enum ConvolutionKernelType
	{
		Gaussian1D, Gaussian2D, LaplacianOfGaussian2D
	}
}
