using ComponentOwl.Core.Jobs;
using CalneDor.Core.Imaging.Commands;
using CalneDor.Core.Pictures;

namespace CalneDor.Core.Imaging.Jobs
{
	/// <summary>
	/// The levels of a <see cref="DecompositionJob"/> and the factor by which the sigma grows from level to level.
	/// </summary>
	public sealed class DecompositionJobData : IJobData
	{
		private int levels = 1;
		private double sigmaExpansionFactor = 2;

		public int Levels
		{
			get { return levels; }
			set
			{
				Checks.CheckTrue(value > 0, "There must be at least one level.");
				levels = value;
			}
		}

		public double SigmaExpansionFactor
		{
			get { return sigmaExpansionFactor; }
			set
			{
				Checks.CheckDouble(value, "value");
				Checks.CheckTrue(value > 1, "The sigma expansion factor must be greater than 1.");
				sigmaExpansionFactor = value;
			}
		}

		public object Tag { get; set; }

		public object Clone()
		{
			return MemberwiseClone();
		}
	}

	/// <summary>
	/// Decomposes the first input picture into a Gaussian stack: output k (from 0) is the picture, of the
	/// same size, blurred with a sigma of the expansion factor to the power k + 1. The unblurred picture
	/// itself is not among the outputs.
	/// </summary>
	public sealed class DecompositionJob : PictureJob
	{
		/// <summary>
		/// Gets how many levels a picture of the size can have before the blur outgrows half its smaller side.
		/// </summary>
		public static int GetMaximumLevels(int width, int height, double sigmaExpansionFactor)
		{
			// Example: 100 by 60 with a factor of 2 counts sigmas 2, 4, 8 and 16, which stay
			// within 30, so 4. A picture too small for even one level still gets 1.
			Checks.CheckTrue(width > 0 && height > 0, "The size must be positive.");
			Checks.CheckTrue(sigmaExpansionFactor > 1, "The sigma expansion factor must be greater than 1.");
			int levels = 0;
			for (double sigma = sigmaExpansionFactor; sigma <= System.Math.Min(width, height) / 2d; sigma *= sigmaExpansionFactor)
				levels++;
			return System.Math.Max(levels, 1);
		}

		protected override void RunProcessing()
		{
			Checks.CheckType(EventArgs.Data, typeof(DecompositionJobData), "EventArgs.Data");
			Checks.CheckCollection(InputItems, "InputItems");
			DecompositionJobData data = (DecompositionJobData)EventArgs.Data;
			Picture input = InputItems[0].Picture;
			Checks.CheckNotNull(input, "InputItems[0].Picture");
			// Every level blurs the original input with its own total sigma, not the previous
			// level, so the blurs do not compound.
			FastBlurJob blur = new FastBlurJob { InputItems = InputItems };
			// Stopping this job stops the blur running inside it.
			blur.CheckStopEvent += CheckStop;
			double sigma = 1;
			for (int level = 0; level < data.Levels; level++)
			{
				// Raised before the first blur, so level 0 already uses the factor, not 1.
				sigma *= data.SigmaExpansionFactor;
				blur.Start(new FastBlurJobData { Sigma = sigma });
				// No output means the blur was stopped; the levels made so far stay in
				// OutputItems.
				if (blur.OutputItems.Count == 0)
					return;
				OutputItems.Add(blur.OutputItems[0]);
				blur.ClearOutputItems(false);
				EventArgs.Covered = level + 1;
				EventArgs.Total = data.Levels;
				PerformShowProgress();
			}
		}
	}
}
