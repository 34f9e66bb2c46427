/*
 * Converts colors between spaces as two delegates run one after the other. The integer factories
 * route RGB and YCbCr through RGB, while the floating factory supports only Lch to RGB, going
 * through XYZ. Callers keep a vector for the middle result and pass it from the first delegate
 * into the second. Pairs that a factory does not handle throw NotSupportedException.
 */
using System;

namespace CalneDor.Core.Pictures.ColorManagement
{
	/// <summary>
	/// Color-space conversions. A transform runs in two stages through an intermediate space: RGB for
	/// RGB and YCbCr (full-range YCbCr as in JPEG), XYZ (D65) for Lch to RGB. 8-, 16- and 32-bit vectors
	/// hold channel values, floating ones values from 0 to 1 (Lch: L and C of 100, h of a full turn).
	/// </summary>
	public static class ColorSpaceTransform
	{
		/// <summary>
		/// Luma weights of BT.601, used by both YCbCr directions.
		/// </summary>
		private const double Kr = 0.299, Kg = 0.587, Kb = 0.114;
		/// <summary>
		/// Scale each axis of the Lab-to-XYZ result.
		/// </summary>
		private const double WhiteX = 0.95047, WhiteY = 1.0, WhiteZ = 1.08883;

		public static ColorComponents GetColorComponents(ColorSpace colorSpace)
		{
			return (ColorComponents)Picture.GetPlanes(colorSpace);
		}

		public static void CreateTransformDelegates8(ColorSpace from, ColorSpace to,
			out ColorSpaceTransformDelegate8 first, out ColorSpaceTransformDelegate8 second)
		{
			ColorSpaceTransformDelegate8 copy = (ColorVector8 s, ref ColorVector8 t) => { t.V1 = s.V1; t.V2 = s.V2; t.V3 = s.V3; };
			// The chroma offset 128 is half the 8-bit range, so zero chroma sits mid-scale;
			// results are rounded but not clamped, so they may leave 0 to 255.
			GetStages(from, to, copy,
				(ColorVector8 s, ref ColorVector8 t) => { double y, cb, cr; ToYCbCr(s.V1, s.V2, s.V3, 128, out y, out cb, out cr); t.V1 = (short)y; t.V2 = (short)cb; t.V3 = (short)cr; },
				(ColorVector8 s, ref ColorVector8 t) => { double r, g, b; FromYCbCr(s.V1, s.V2, s.V3, 128, out r, out g, out b); t.V1 = (short)r; t.V2 = (short)g; t.V3 = (short)b; },
				out first, out second);
		}

		public static void CreateTransformDelegates16(ColorSpace from, ColorSpace to,
			out ColorSpaceTransformDelegate16 first, out ColorSpaceTransformDelegate16 second)
		{
			ColorSpaceTransformDelegate16 copy = (ColorVector16 s, ref ColorVector16 t) => { t.V1 = s.V1; t.V2 = s.V2; t.V3 = s.V3; };
			GetStages(from, to, copy,
				(ColorVector16 s, ref ColorVector16 t) => { double y, cb, cr; ToYCbCr(s.V1, s.V2, s.V3, 32768, out y, out cb, out cr); t.V1 = (int)y; t.V2 = (int)cb; t.V3 = (int)cr; },
				(ColorVector16 s, ref ColorVector16 t) => { double r, g, b; FromYCbCr(s.V1, s.V2, s.V3, 32768, out r, out g, out b); t.V1 = (int)r; t.V2 = (int)g; t.V3 = (int)b; },
				out first, out second);
		}

		public static void CreateTransformDelegates64Floating(ColorSpace from, ColorSpace to,
			out ColorSpaceTransformDelegate64Floating first, out ColorSpaceTransformDelegate64Floating second)
		{
			if (from == ColorSpace.Lch && to == ColorSpace.Rgb)
			{
				first = ConvertLchToXyz64Floating;
				second = ConvertRgbFromXyz64Floating;
				return;
			}
			throw new NotSupportedException(string.Format("The conversion from {0} to {1} is not supported.", from, to));
		}

		/// <summary>
		/// Picks the stages of an RGB-YCbCr conversion: into RGB, then out of it.
		/// </summary>
		private static void GetStages<T>(ColorSpace from, ColorSpace to, T copy, T toYCbCr, T fromYCbCr, out T first, out T second)
		{
			if ((from != ColorSpace.Rgb && from != ColorSpace.YCbCr) || (to != ColorSpace.Rgb && to != ColorSpace.YCbCr))
				throw new NotSupportedException(string.Format("The conversion from {0} to {1} is not supported.", from, to));
			// The first stage yields RGB (decoding YCbCr, copying RGB) and the second turns RGB
			// into the target, so RGB to RGB is two plain copies.
			first = from == ColorSpace.YCbCr ? fromYCbCr : copy;
			second = to == ColorSpace.YCbCr ? toYCbCr : copy;
		}

		private static void ToYCbCr(double r, double g, double b, double offset, out double y, out double cb, out double cr)
		{
			y = System.Math.Round(Kr * r + Kg * g + Kb * b);
			// Chroma is built from the unrounded luma; for white, r = g = b = 255, luma is 255 and
			// both chroma terms are zero, giving 255, 128, 128.
			cb = System.Math.Round(offset + (b - (Kr * r + Kg * g + Kb * b)) / (2 * (1 - Kb)));
			cr = System.Math.Round(offset + (r - (Kr * r + Kg * g + Kb * b)) / (2 * (1 - Kr)));
		}

		private static void FromYCbCr(double y, double cb, double cr, double offset, out double r, out double g, out double b)
		{
			r = System.Math.Round(y + 2 * (1 - Kr) * (cr - offset));
			b = System.Math.Round(y + 2 * (1 - Kb) * (cb - offset));
			// Green is solved from the luma equation using red and blue before rounding; (255,
			// 128, 128) gives back 255, 255, 255.
			g = System.Math.Round((y - Kr * (y + 2 * (1 - Kr) * (cr - offset)) - Kb * (y + 2 * (1 - Kb) * (cb - offset))) / Kg);
		}

		/// <summary>
		/// Converts Lch (through Lab) to XYZ.
		/// </summary>
		public static void ConvertLchToXyz64Floating(ColorVector64Floating source, ref ColorVector64Floating target)
		{
			// Example: 0.75, 0.5, 0 gives L 75, C 50, h 0, so a is 50 and b is 0; fy is about
			// 0.785, fx about 0.885 and fz equals fy.
			double l = source.V1 * 100, c = source.V2 * 100, h = source.V3 * 2 * System.Math.PI;
			double a = c * System.Math.Cos(h), b = c * System.Math.Sin(h);
			double fy = (l + 16) / 116, fx = fy + a / 500, fz = fy - b / 200;
			target.V1 = WhiteX * LabInverse(fx);
			target.V2 = WhiteY * LabInverse(fy);
			target.V3 = WhiteZ * LabInverse(fz);
		}

		/// <summary>
		/// Converts XYZ to sRGB, clipped to 0 to 1.
		/// </summary>
		public static void ConvertRgbFromXyz64Floating(ColorVector64Floating source, ref ColorVector64Floating target)
		{
			double x = source.V1, y = source.V2, z = source.V3;
			// The linear-sRGB matrix; colors outside the gamut give values below 0 or above 1
			// here, which Gamma clips per channel.
			target.V1 = Gamma(3.2404542 * x - 1.5371385 * y - 0.4985314 * z);
			target.V2 = Gamma(-0.9692660 * x + 1.8760108 * y + 0.0415560 * z);
			target.V3 = Gamma(0.0556434 * x - 0.2040259 * y + 1.0572252 * z);
		}

		private static double LabInverse(double t)
		{
			// Above 6/29 the cube inverts the Lab function, below it the linear segment applies;
			// in the example fy 0.785 cubes to about 0.483, the Y value.
			return t > 6d / 29 ? t * t * t : 3 * (6d / 29) * (6d / 29) * (t - 4d / 29);
		}

		private static double Gamma(double linear)
		{
			linear = System.Math.Min(System.Math.Max(linear, 0d), 1d);
			// Clamping first keeps Pow away from negative bases; the sRGB curve is then linear up
			// to 0.0031308 and a 1/2.4 power above.
			return linear <= 0.0031308 ? 12.92 * linear : 1.055 * System.Math.Pow(linear, 1 / 2.4) - 0.055;
		}
	}
}
