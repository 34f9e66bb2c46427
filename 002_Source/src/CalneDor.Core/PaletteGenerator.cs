/*
 * Builds palettes of evenly spaced hues. The floating routine walks the hue angle of an Lch color
 * with fixed lightness and chroma and converts each color through XYZ to sRGB values from 0 to 1.
 * Every other routine calls it and scales those values to its channel range. The RGB stage clips
 * each channel, so all scaled values stay inside their target range. A colorCount of zero yields
 * empty arrays.
 */
using System;
using System.Drawing;
using CalneDor.Core.Pictures;
using CalneDor.Core.Pictures.ColorManagement;

namespace CalneDor.Core
{
	/// <summary>
	/// Generates by HCV.
	/// </summary>
	public static class PaletteGenerator
	{
		#region GeneratePalette

		/// <summary>
		/// Generates by HCV.
		/// </summary>
		public static Color[] GeneratePalette(Int32 colorCount)
		{
			ColorVector64Floating[] vectors = GeneratePalette64Floating(colorCount);

			Color[] colors = new Color[colorCount];

			for (Int32 i = 0; i < colorCount; i++)
			{
				ColorVector64Floating vector = vectors[i];
				// Components lie in 0 to 1, so scaling by 255 and rounding always fits a byte; a
				// component of 0.5 gives 127.5, which Math.Round rounds to the even 128.
				colors[i] = Color.FromArgb((Byte)System.Math.Round(vector.V1 * 255),
					(Byte)System.Math.Round(vector.V2 * 255),
					(Byte)System.Math.Round(vector.V3 * 255));
			}

			return colors;
		}
		/// <summary>
		/// Generates by HCV.
		/// </summary>
		public static ColorVector8[] GeneratePalette8(Int32 colorCount)
		{
			ColorVector64Floating[] initial = GeneratePalette64Floating(colorCount);

			ColorVector8[] final = new ColorVector8[colorCount];

			for (Int32 i = 0; i < colorCount; i++)
			{
				final[i] = new ColorVector8();
				final[i].V1 = (Int16)System.Math.Round(initial[i].V1 * 255);
				final[i].V2 = (Int16)System.Math.Round(initial[i].V2 * 255);
				final[i].V3 = (Int16)System.Math.Round(initial[i].V3 * 255);
			}

			return final;
		}
		/// <summary>
		/// Generates by HCV.
		/// </summary>
		public static ColorVector16[] GeneratePalette16(Int32 colorCount)
		{
			ColorVector64Floating[] initial = GeneratePalette64Floating(colorCount);

			ColorVector16[] final = new ColorVector16[colorCount];

			for (Int32 i = 0; i < colorCount; i++)
			{
				final[i] = new ColorVector16();
				// Scaled by 65535, the full 16-bit channel range, and stored in the wider int
				// fields.
				final[i].V1 = (Int32)System.Math.Round(initial[i].V1 * 65535);
				final[i].V2 = (Int32)System.Math.Round(initial[i].V2 * 65535);
				final[i].V3 = (Int32)System.Math.Round(initial[i].V3 * 65535);
			}

			return final;
		}
		/// <summary>
		/// Generates by HCV.
		/// </summary>
		public static ColorVector32[] GeneratePalette32(Int32 colorCount)
		{
			ColorVector64Floating[] initial = GeneratePalette64Floating(colorCount);

			ColorVector32[] final = new ColorVector32[colorCount];

			for (Int32 i = 0; i < colorCount; i++)
			{
				final[i] = new ColorVector32();
				// Scaled by UInt32.MaxValue; a long holds the result, which an int could not.
				final[i].V1 = (Int64)System.Math.Round(initial[i].V1 * UInt32.MaxValue);
				final[i].V2 = (Int64)System.Math.Round(initial[i].V2 * UInt32.MaxValue);
				final[i].V3 = (Int64)System.Math.Round(initial[i].V3 * UInt32.MaxValue);
			}

			return final;
		}
		/// <summary>
		/// Generates by HCV.
		/// </summary>
		public static ColorVector64Floating[] GeneratePalette64Floating(Int32 colorCount)
		{
			ColorVector64Floating[] colors = new ColorVector64Floating[colorCount];

			ColorSpaceTransformDelegate64Floating transformationH, transformationV;

			ColorVector64Floating initial = new ColorVector64Floating();
			ColorVector64Floating intermediate = new ColorVector64Floating();
			ColorVector64Floating final = new ColorVector64Floating();

			ColorSpaceTransform.CreateTransformDelegates64Floating(ColorSpace.Lch, ColorSpace.Rgb,
				out transformationH, out transformationV);

			for (Int32 i = 0; i < colorCount; i++)
			{
				// Sequential flowing color (actually we can begin from 0).

				initial.V1 = 0.75;
				// Fixed lightness 75 and chroma 50 on the Lch scale of 100.
				initial.V2 = 0.5;
				// The hue is i out of colorCount of a full turn, so hues never repeat: with 4
				// colors they are 0, 90, 180 and 270 degrees, and the last stays short of a full
				// turn back to the first.
				initial.V3 = i / (Double)colorCount;
				transformationH(initial, ref intermediate);
				transformationV(intermediate, ref final);
				// A fresh vector is stored because intermediate and final are reused on every
				// pass; storing final itself would leave every entry pointing at one object
				// holding the last color.
				ColorVector64Floating temp = new ColorVector64Floating();
				temp.V1 = final.V1;
				temp.V2 = final.V2;
				temp.V3 = final.V3;
				colors[i] = temp;
			}

			return colors;
		}

		#endregion
	}
}
