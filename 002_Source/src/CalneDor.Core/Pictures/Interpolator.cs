using System;

namespace CalneDor.Core.Pictures
{
	/// <summary>
	/// Samples a plane of a picture between its pixels; positions outside take the nearest border pixels.
	/// </summary>
	public abstract class Interpolator
	{
		/// <summary>
		/// Returns a new instance on every call; any value outside the three known types throws
		/// ArgumentException.
		/// </summary>
		public static Interpolator FromType(InterpolatorType type)
		{
			switch (type)
			{
				case InterpolatorType.NearestNeighbor: return new NearestNeighborInterpolator();
				case InterpolatorType.Bilinear: return new BilinearInterpolator();
				case InterpolatorType.Bicubic: return new BicubicInterpolator();
				default: throw new ArgumentException(string.Format("Unknown interpolator '{0}'.", type), "type");
			}
		}

		/// <summary>
		/// Gets the index inside [0, <paramref name="count"/> - 1] nearest to <paramref name="index"/>.
		/// </summary>
		public static int Clamp(int index, int count)
		{
			// count must be at least 1. With count 10, -3 gives 0, 12 gives 9 and 4 stays 4.
			return index < 0 ? 0 : (index >= count ? count - 1 : index);
		}

		/// <summary>
		/// The samples of one plane, read at indices clamped to the plane; a value, so that sampling allocates nothing.
		/// </summary>
		protected struct Samples
		{
			private readonly byte[,,] data8;
			private readonly ushort[,,] data16;
			private readonly int plane, width, height;

			public Samples(byte[,,] data8, ushort[,,] data16, int plane, int width, int height)
			{
				this.data8 = data8;
				this.data16 = data16;
				this.plane = plane;
				this.width = width;
				this.height = height;
			}

			public double this[int i, int j]
			{
				// data8 is read whenever it is set. The arrays are [plane, row, column], so j is
				// clamped to height and i to width.
				get { return data8 != null ? data8[plane, Clamp(j, height), Clamp(i, width)] : data16[plane, Clamp(j, height), Clamp(i, width)]; }
			}
		}

		/// <summary>
		/// Gets the value at the position from the samples around it.
		/// </summary>
		protected abstract double Interpolate(Samples sample, double x, double y);

		public byte GetValue8(byte[,,] data, int plane, double x, double y, int width, int height)
		{
			double value = Interpolate(new Samples(data, null, plane, width, height), x, y);
			// Bicubic can overshoot the sample range, so the value is clamped before the cast:
			// -3.2 becomes 0 and 260.7 becomes 255.
			return (byte)System.Math.Round(System.Math.Min(System.Math.Max(value, 0d), byte.MaxValue));
		}

		public ushort GetValue16(ushort[,,] data, int plane, double x, double y, int width, int height)
		{
			double value = Interpolate(new Samples(null, data, plane, width, height), x, y);
			return (ushort)System.Math.Round(System.Math.Min(System.Math.Max(value, 0d), ushort.MaxValue));
		}

		private sealed class NearestNeighborInterpolator : Interpolator
		{
			protected override double Interpolate(Samples sample, double x, double y)
			{
				// Math.Round rounds halves to even, so x = 2.5 picks column 2 and x = 3.5 picks
				// column 4.
				return sample[(int)System.Math.Round(x), (int)System.Math.Round(y)];
			}
		}

		private sealed class BilinearInterpolator : Interpolator
		{
			protected override double Interpolate(Samples sample, double x, double y)
			{
				int i = (int)System.Math.Floor(x), j = (int)System.Math.Floor(y);
				// u and v lie in [0, 1). For x = 3.25, i = 3 and u = 0.25, so column 3 weighs 0.75
				// and column 4 weighs 0.25.
				double u = x - i, v = y - j;
				return (1 - v) * ((1 - u) * sample[i, j] + u * sample[i + 1, j]) +
					v * ((1 - u) * sample[i, j + 1] + u * sample[i + 1, j + 1]);
			}
		}

		/// <summary>
		/// Catmull-Rom cubic convolution over the 4 x 4 pixels around the position.
		/// </summary>
		private sealed class BicubicInterpolator : Interpolator
		{
			protected override double Interpolate(Samples sample, double x, double y)
			{
				int i = (int)System.Math.Floor(x), j = (int)System.Math.Floor(y);
				double u = x - i, v = y - j, value = 0;
				// The taps run from i - 1 to i + 2 and from j - 1 to j + 2; positions past the
				// edge read the border pixel through Samples.
				for (int n = -1; n <= 2; n++)
				{
					double row = 0;
					for (int m = -1; m <= 2; m++)
						row += Weight(m - u) * sample[i + m, j + n];
					value += Weight(n - v) * row;
				}
				return value;
			}

			/// <summary>
			/// Weight(0) = 1 and Weight(1) = Weight(2) = 0, so whole positions return the pixel
			/// itself. At u = 0.5 the four taps weigh -0.0625, 0.5625, 0.5625 and -0.0625, which
			/// sum to 1; the negative taps are what can overshoot.
			/// </summary>
			private static double Weight(double t)
			{
				t = System.Math.Abs(t);
				if (t < 1)
					return 1.5 * t * t * t - 2.5 * t * t + 1;
				if (t < 2)
					return -0.5 * t * t * t + 2.5 * t * t - 4 * t + 2;
				return 0;
			}
		}
	}
}
