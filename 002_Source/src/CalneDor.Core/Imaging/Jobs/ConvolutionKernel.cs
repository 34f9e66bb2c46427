using System;

namespace CalneDor.Core.Imaging.Jobs
{
	/// <summary>
	/// A convolution kernel indexed <c>[x, y]</c> (a 1-D kernel is <c>[Width, 1]</c>), as floating weights
	/// and as integer weights that sum to 2^<see cref="KernelIntegerShift"/>.
	/// </summary>
	public sealed class ConvolutionKernel
	{
		/// <summary>
		/// Integer weights are scaled by 2^14, so that a 16-bit sample times the weights still fits in an Int32.
		/// </summary>
		private const int IntegerShift = 14;

		private readonly int hRadius;
		private readonly int vRadius;
		private readonly double[,] kernelFloating;
		private readonly int[,] kernelInteger;

		public int HRadius
		{
			get { return hRadius; }
		}

		public int VRadius
		{
			get { return vRadius; }
		}

		public int Width
		{
			get { return 2 * hRadius + 1; }
		}

		public int Height
		{
			get { return 2 * vRadius + 1; }
		}

		public double[,] KernelFloating
		{
			get { return kernelFloating; }
		}

		public int[,] KernelInteger
		{
			get { return kernelInteger; }
		}

		public int KernelIntegerShift
		{
			get { return IntegerShift; }
		}

		/// <summary>
		/// Expects odd sides, 2r + 1 long, which is all Create builds. The array is kept as given,
		/// not copied.
		/// </summary>
		private ConvolutionKernel(double[,] kernelFloating)
		{
			this.kernelFloating = kernelFloating;
			hRadius = kernelFloating.GetLength(0) / 2;
			vRadius = kernelFloating.GetLength(1) / 2;
			kernelInteger = new int[Width, Height];
			long sum = 0;
			for (int x = 0; x < Width; x++)
				for (int y = 0; y < Height; y++)
				{
					kernelInteger[x, y] = (int)System.Math.Round(kernelFloating[x, y] * (1 << IntegerShift));
					sum += kernelInteger[x, y];
				}
			// let the integer weights keep the sum of the floating ones exactly
			kernelInteger[hRadius, vRadius] += (int)System.Math.Round(SumOf(kernelFloating) * (1 << IntegerShift)) - (int)sum;
		}

		private static double SumOf(double[,] weights)
		{
			double sum = 0;
			foreach (double weight in weights)
				sum += weight;
			return sum;
		}

		/// <summary>
		/// Gets the radius that holds a Gaussian of the sigma: three sigmas.
		/// </summary>
		public static double GetRadius(double sigma)
		{
			Checks.CheckDouble(sigma, "sigma");
			Checks.CheckTrue(sigma > 0, "The sigma must be positive.");
			// Example: a sigma of 1.2 gives 3.6, rounded up to 4.
			return System.Math.Ceiling(3 * sigma);
		}

		/// <summary>
		/// Creates a kernel of the radius; the Gaussian ones have a sigma of a third of it.
		/// </summary>
		public static ConvolutionKernel Create(ConvolutionKernelType type, double radius)
		{
			Checks.CheckDouble(radius, "radius");
			Checks.CheckTrue(radius > 0, "The radius must be positive.");
			// The taps span the rounded-up radius, but sigma keeps the exact one: a radius of 2.5
			// gives 7 taps and a sigma of about 0.83.
			int r = (int)System.Math.Ceiling(radius);
			double sigma = radius / 3;
			double[,] weights;
			switch (type)
			{
				case ConvolutionKernelType.Gaussian1D:
					weights = new double[2 * r + 1, 1];
					for (int x = -r; x <= r; x++)
						weights[x + r, 0] = System.Math.Exp(-x * x / (2 * sigma * sigma));
					// Scaled to sum 1, so a flat area keeps its value.
					Scale(weights, 1d / SumOf(weights));
					break;
				case ConvolutionKernelType.Gaussian2D:
					weights = new double[2 * r + 1, 2 * r + 1];
					for (int x = -r; x <= r; x++)
						for (int y = -r; y <= r; y++)
							weights[x + r, y + r] = System.Math.Exp(-(x * x + y * y) / (2 * sigma * sigma));
					Scale(weights, 1d / SumOf(weights));
					break;
				case ConvolutionKernelType.LaplacianOfGaussian2D:
					weights = new double[2 * r + 1, 2 * r + 1];
					for (int x = -r; x <= r; x++)
						for (int y = -r; y <= r; y++)
						{
							// q is the squared distance over 2 sigma^2. The weight is the
							// Laplacian of a Gaussian, negative at the centre and scaled by 1 /
							// (pi sigma^4).
							double q = (x * x + y * y) / (2 * sigma * sigma);
							weights[x + r, y + r] = -(1 - q) * System.Math.Exp(-q) / (System.Math.PI * sigma * sigma * sigma * sigma);
						}
					// a Laplacian answers nothing on a flat area: its weights sum to zero
					double mean = SumOf(weights) / weights.Length;
					for (int x = 0; x <= 2 * r; x++)
						for (int y = 0; y <= 2 * r; y++)
							weights[x, y] -= mean;
					break;
				default:
					throw new ArgumentException(string.Format("Unknown kernel type '{0}'.", type), "type");
			}
			return new ConvolutionKernel(weights);
		}

		private static void Scale(double[,] weights, double factor)
		{
			for (int x = 0; x < weights.GetLength(0); x++)
				for (int y = 0; y < weights.GetLength(1); y++)
					weights[x, y] *= factor;
		}
	}
}
