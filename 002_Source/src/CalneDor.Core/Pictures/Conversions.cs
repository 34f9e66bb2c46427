using System.Drawing;

namespace CalneDor.Core.Pictures
{
	/// <summary>
	/// Size and print-resolution conversions of the codecs.
	/// </summary>
	internal static class Conversions
	{
		/// <summary>
		/// Scales a size to fit into the bounds, keeping its aspect ratio.
		/// </summary>
		/// <param name="enlarge">Whether a size smaller than the bounds is enlarged to them.</param>
		/// <param name="fill">Whether the result covers the bounds instead of fitting into them.</param>
		public static Size ToIsotropicSize(Size size, Size bounds, bool enlarge, bool fill)
		{
			Checks.CheckSize(size, "size");
			Checks.CheckSize(bounds, "bounds");
			// For example, a 400x200 size in 100x100 bounds gives scaleX 0.25 and scaleY 0.5.
			// Fitting takes 0.25 and yields 100x50; filling takes 0.5 and yields 200x100.
			double scaleX = bounds.Width / (double)size.Width;
			double scaleY = bounds.Height / (double)size.Height;
			double scale = fill ? System.Math.Max(scaleX, scaleY) : System.Math.Min(scaleX, scaleY);
			if (!enlarge)
				scale = System.Math.Min(scale, 1d);
			// Each side is kept at least 1, so a 1000x1 strip fitted into 100x100 becomes 100x1
			// instead of 100x0.
			return new Size(System.Math.Max(1, (int)System.Math.Round(size.Width * scale)),
				System.Math.Max(1, (int)System.Math.Round(size.Height * scale)));
		}

		public static double ConvertPrintResolution(double resolution, ResolutionUnit from, ResolutionUnit to)
		{
			// For example, 72 dots per inch becomes 72 / 0.0254, about 2834.6 dots per meter. The
			// reverse, 2835 * 0.0254, gives about 72.0.
			return resolution / GetDotsPerMeter(from) * GetDotsPerMeter(to);
		}

		/// <summary>
		/// Gets how many of the unit's dots make a dot per meter.
		/// </summary>
		private static double GetDotsPerMeter(ResolutionUnit unit)
		{
			switch (unit)
			{
				case ResolutionUnit.DotsPerInch: return 0.0254;
				case ResolutionUnit.DotsPerCentimeter: return 0.01;
				case ResolutionUnit.DotsPerMillimeter: return 0.001;
				case ResolutionUnit.DotsPerMicrometer: return 0.000001;
				// DotsPerMeter and any unit not listed use a factor of 1.
				default: return 1d;
			}
		}
	}
}
