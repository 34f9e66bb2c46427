using System;
using System.Collections.Generic;

namespace CalneDor.SharpStitch
{
	/// <summary>
	/// A horizontal and vertical angle of view (radians), and the camera helpers of a pinhole camera of
	/// focal length f: K = diag(f, f, 1) maps a unit-camera ray to centred pixel coordinates.
	/// </summary>
	public sealed class FieldOfView
	{
		private readonly double horizontal;
		private readonly double vertical;

		public double Horizontal
		{
			get { return horizontal; }
		}

		public double Vertical
		{
			get { return vertical; }
		}

		public FieldOfView(double horizontal, double vertical)
		{
			Checks.CheckDouble(horizontal, "horizontal");
			Checks.CheckDouble(vertical, "vertical");
			this.horizontal = horizontal;
			this.vertical = vertical;
		}

		public static bool IsValidFocalLength(double focalLength)
		{
			return !double.IsNaN(focalLength) && !double.IsInfinity(focalLength) && focalLength > 0;
		}

		/// <summary>K⁻¹·p.</summary>
		public static Point MultiplyLeftInverse(Point point, double focalLength)
		{
			return new Point(point.X / focalLength, point.Y / focalLength, point.W);
		}

		/// <summary>K⁻¹·M.</summary>
		public static Matrix MultiplyLeftInverse(Matrix matrix, double focalLength)
		{
			return Scale(1 / focalLength, 1).Multiply(matrix);
		}

		/// <summary>K·M.</summary>
		public static Matrix MultiplyLeftForward(Matrix matrix, double focalLength)
		{
			return Scale(focalLength, 1).Multiply(matrix);
		}

		/// <summary>M·K⁻¹.</summary>
		public static Matrix MultiplyRightInverse(Matrix matrix, double focalLength)
		{
			return matrix.Multiply(Scale(1 / focalLength, 1));
		}

		/// <summary>K·M·K⁻¹.</summary>
		public static Matrix MultiplyLeftRight(Matrix matrix, double focalLength)
		{
			return MultiplyRightInverse(MultiplyLeftForward(matrix, focalLength), focalLength);
		}

		/// <summary>dK/df·M = diag(1, 1, 0)·M.</summary>
		public static Matrix MultiplyLeftDerivative(Matrix matrix)
		{
			return Scale(1, 0).Multiply(matrix);
		}

		/// <summary>M·dK⁻¹/df = M·diag(-1/f², -1/f², 0).</summary>
		public static Matrix MultiplyRightDerivativeInverse(Matrix matrix, double focalLength)
		{
			return matrix.Multiply(Scale(-1 / (focalLength * focalLength), 0));
		}

		private static Matrix Scale(double xy, double w)
		{
			return new Matrix(xy, 0, 0, 0, xy, 0, 0, 0, w);
		}

		/// <summary>
		/// Estimates the focal length from homographies between views that share it and differ by a rotation
		/// (Szeliski and Shum): each homography gives the focal lengths of its two views where its entries allow.
		/// </summary>
		/// <returns><c>false</c> when no homography gives an estimate.</returns>
		public static bool Estimate(List<Matrix> homographies, out double focalLength)
		{
			Checks.CheckNotNull(homographies, "homographies");
			List<double> estimates = new List<double>();
			foreach (Matrix h in homographies)
			{
				double f0, f1;
				bool ok0 = EstimateFocal(-h.M13 * h.M23, h.M11 * h.M21 + h.M12 * h.M22,
					h.M23 * h.M23 - h.M13 * h.M13, h.M11 * h.M11 + h.M12 * h.M12 - h.M21 * h.M21 - h.M22 * h.M22, out f0);
				bool ok1 = EstimateFocal(-(h.M11 * h.M12 + h.M21 * h.M22), h.M31 * h.M32,
					h.M11 * h.M11 + h.M21 * h.M21 - h.M12 * h.M12 - h.M22 * h.M22, (h.M32 - h.M31) * (h.M32 + h.M31), out f1);
				if (ok0 && ok1)
					estimates.Add(System.Math.Sqrt(f0 * f1));
				else if (ok0)
					estimates.Add(f0);
				else if (ok1)
					estimates.Add(f1);
			}
			focalLength = estimates.Count > 0 ? Combine(estimates) : double.NaN;
			return estimates.Count > 0;
		}

		/// <summary>
		/// Takes the better conditioned of the two ratios n1/d1 and n2/d2 that both give f².
		/// </summary>
		private static bool EstimateFocal(double n1, double d1, double n2, double d2, out double focalLength)
		{
			double v1 = d1 != 0 ? n1 / d1 : double.NaN;
			double v2 = d2 != 0 ? n2 / d2 : double.NaN;
			double squared = v1 > 0 && v2 > 0 ? (System.Math.Abs(d1) > System.Math.Abs(d2) ? v1 : v2) : (v1 > 0 ? v1 : v2);
			focalLength = squared > 0 ? System.Math.Sqrt(squared) : double.NaN;
			return IsValidFocalLength(focalLength);
		}

		/// <summary>
		/// Combines estimates of the focal length into one: their median.
		/// </summary>
		public static double Combine(List<double> estimates)
		{
			Checks.CheckCollection(estimates, "estimates");
			List<double> sorted = new List<double>(estimates);
			sorted.Sort();
			int middle = sorted.Count / 2;
			return sorted.Count % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
		}
	}
}
