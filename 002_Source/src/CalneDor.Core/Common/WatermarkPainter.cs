using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using CalneDor.Core.Pictures;

namespace CalneDor.Core.Common
{
	/// <summary>
	/// Paints a text over the middle of a picture, half transparent, at the picture's own bit depth.
	/// </summary>
	public static class WatermarkPainter
	{
		private const double Opacity = 0.5;

		public static void AddWatermark(Picture picture, string text)
		{
			Checks.CheckNotNull(picture, "picture");
			Checks.CheckString(text, "text");
			// The mask has the picture's size, so mask pixel (x, y) maps onto picture sample (y,
			// x).
			int width = picture.Width, height = picture.Height;
			// the text is drawn white on black into a mask, whose brightness then says how much of it covers each pixel
			using (Bitmap mask = new Bitmap(width, height, PixelFormat.Format24bppRgb))
			{
				using (Graphics graphics = Graphics.FromImage(mask))
				using (Font font = new Font(FontFamily.GenericSansSerif, System.Math.Max(8f, System.Math.Min(width, height) / 10f), FontStyle.Bold, GraphicsUnit.Pixel))
				using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
				{
					graphics.Clear(Color.Black);
					graphics.SmoothingMode = SmoothingMode.AntiAlias;
					graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
					graphics.DrawString(text, font, Brushes.White, new RectangleF(0, 0, width, height), format);
				}
				BitmapData bits = mask.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
				// The row buffer is sized to the stride, which can be wider than width * 3 because
				// of padding.
				byte[] row = new byte[bits.Stride];
				for (int y = 0; y < height; y++)
				{
					System.Runtime.InteropServices.Marshal.Copy(bits.Scan0 + y * bits.Stride, row, 0, row.Length);
					for (int x = 0; x < width; x++)
					{
						// The text is white, so one channel gives the coverage. A fully covered
						// pixel gets cover 0.5 and moves a sample of 0.2 to 0.2 * 0.5 + 0.5 = 0.6.
						double cover = row[x * 3] / 255d * Opacity;
						// Pixels the text does not touch keep their samples unchanged.
						if (cover <= 0)
							continue;
						for (int p = 0; p < picture.Planes; p++)
							picture.SetSample(p, y, x, picture.GetSample(p, y, x) * (1 - cover) + cover);
					}
				}
				mask.UnlockBits(bits);
			}
		}
	}
}
