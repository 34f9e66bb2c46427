using ComponentOwl.Core.Jobs;
using CalneDor.Core.Imaging.Commands;
using CalneDor.Core.Pictures;

namespace CalneDor.Core.Imaging.Jobs
{
	/// <summary>
	/// The sigma of a <see cref="FastBlurJob"/>.
	/// </summary>
	public sealed class FastBlurJobData : IJobData
	{
		private double sigma = 1;

		public double Sigma
		{
			get { return sigma; }
			set
			{
				Checks.CheckDouble(value, "value");
				Checks.CheckTrue(value > 0, "The sigma must be positive.");
				sigma = value;
			}
		}

		public object Tag { get; set; }

		public object Clone()
		{
			return MemberwiseClone();
		}
	}

	/// <summary>
	/// Blurs the first input picture into one new output picture, approximating a Gaussian of the sigma
	/// by three box blurs, whose cost does not grow with the sigma.
	/// </summary>
	public sealed class FastBlurJob : PictureJob
	{
		/// <summary>
		/// The radius formula below depends on this count of passes.
		/// </summary>
		private const int Passes = 3;

		protected override void RunProcessing()
		{
			Checks.CheckType(EventArgs.Data, typeof(FastBlurJobData), "EventArgs.Data");
			Checks.CheckCollection(InputItems, "InputItems");
			Picture input = InputItems[0].Picture;
			Checks.CheckNotNull(input, "InputItems[0].Picture");
			Picture output = new Picture(input.ColorSpace, input.BitDepth, input.Width, input.Height, input.Resolution, input.Format);
			if (Blur(input, output, ((FastBlurJobData)EventArgs.Data).Sigma))
				OutputItems.Add(new PictureItem(output));
			else
				output.Dispose();
		}

		/// <summary>
		/// Blurs the input into the output, a picture of the same kind; returns <c>false</c> when the job was stopped.
		/// </summary>
		internal bool Blur(Picture input, Picture output, double sigma)
		{
			int width = input.Width, height = input.Height;
			// the box whose three passes have the variance of the Gaussian: n (w^2 - 1) / 12 = sigma^2
			int radius = System.Math.Max(0, (int)System.Math.Round((System.Math.Sqrt(12 * sigma * sigma / Passes + 1) - 1) / 2));
			// Sized for the longer side, so the same arrays serve both rows and columns.
			double[] line = new double[System.Math.Max(width, height)];
			double[] blurred = new double[line.Length];
			// The horizontal result stays in doubles, so nothing is rounded to the sample type
			// between the two directions.
			double[,] plane = new double[height, width];
			EventArgs.Covered = 0;
			EventArgs.Total = input.Planes;
			for (int p = 0; p < input.Planes; p++)
			{
				for (int y = 0; y < height; y++)
					for (int x = 0; x < width; x++)
						plane[y, x] = input.GetSample(p, y, x);
				for (int y = 0; y < height; y++)
				{
					for (int x = 0; x < width; x++)
						line[x] = plane[y, x];
					for (int pass = 0; pass < Passes; pass++)
						BoxBlur(line, blurred, width, radius);
					for (int x = 0; x < width; x++)
						plane[y, x] = line[x];
				}
				// A stop here or below makes RunProcessing dispose the half-done output.
				if (CheckStop())
					return false;
				for (int x = 0; x < width; x++)
				{
					for (int y = 0; y < height; y++)
						line[y] = plane[y, x];
					for (int pass = 0; pass < Passes; pass++)
						BoxBlur(line, blurred, height, radius);
					for (int y = 0; y < height; y++)
						output.SetSample(p, y, x, line[y]);
				}
				EventArgs.Covered++;
				PerformShowProgress();
				if (CheckStop())
					return false;
			}
			return true;
		}

		/// <summary>
		/// Averages each value with its neighbours within the radius; beyond the ends the end values repeat.
		/// </summary>
		private static void BoxBlur(double[] line, double[] buffer, int count, int radius)
		{
			double sum = 0;
			// Primes the sum with the window around index -1. The first step then adds i + radius
			// and drops i - radius - 1, which yields the window around 0.
			for (int i = -radius - 1; i < radius; i++)
				sum += line[Interpolator.Clamp(i, count)];
			for (int i = 0; i < count; i++)
			{
				sum += line[Interpolator.Clamp(i + radius, count)] - line[Interpolator.Clamp(i - radius - 1, count)];
				// Results go to the buffer first because later steps still read the original
				// values behind them.
				buffer[i] = sum / (2 * radius + 1);
			}
			System.Array.Copy(buffer, line, count);
		}
	}
}
