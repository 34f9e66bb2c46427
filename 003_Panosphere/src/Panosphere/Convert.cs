/*
 * Converts images between System.Drawing bitmaps and WPF bitmap sources. Each conversion copies
 * the pixels into a new object, and any GDI handle or native buffer made along the way is freed in
 * a finally block.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace CalneDor.Panosphere
{
	public static class Convert
	{
		[DllImport("gdi32.dll")]
		private static extern bool DeleteObject(IntPtr hObject);

		public static BitmapSource ToBitmapSource(System.Drawing.Bitmap source)
		{
			// GetHbitmap creates a new GDI bitmap that the caller must free. DeleteObject in the
			// finally releases it even if the WPF conversion throws.
			IntPtr hBitmap = source.GetHbitmap();

			BitmapSource result;
			try
			{
				result = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
					hBitmap,
					IntPtr.Zero,
					Int32Rect.Empty,
					BitmapSizeOptions.FromEmptyOptions());
			}
			finally
			{
				DeleteObject(hBitmap);
			}

			return result;
		}

		public static System.Drawing.Bitmap ToBitmap(BitmapSource source)
		{
			System.Drawing.Bitmap bitmap = null;

			int width = source.PixelWidth;
			int height = source.PixelHeight;
			// Bytes per row, with bits per pixel rounded up to whole bytes. A 100-pixel-wide
			// 32-bit image gives 100 * ((32 + 7) / 8) = 400 bytes, so the buffer holds 400 times
			// the height.
			int stride = width * ((source.Format.BitsPerPixel + 7) / 8);

			IntPtr pixels = Marshal.AllocHGlobal(height * stride);
			try
			{
				source.CopyPixels(new Int32Rect(0, 0, width, height), pixels, height * stride, stride);

				// the bitmap only points at the pixels: copied before they are freed
				using (System.Drawing.Bitmap view = new System.Drawing.Bitmap(width, height, stride, System.Drawing.Imaging.PixelFormat.Format32bppArgb, pixels))
					bitmap = new System.Drawing.Bitmap(view);
			}
			finally
			{
				Marshal.FreeHGlobal(pixels);
			}
			return bitmap;
		}

		public static BitmapImage ToBitmapImage(this System.Drawing.Image image)
		{
			MemoryStream stream = new MemoryStream();
			image.Save(stream, image.RawFormat);
			// Save leaves the stream at its end; rewinding it lets the BitmapImage decode from the
			// first byte.
			stream.Position = 0;

			BitmapImage bitmapImage = new BitmapImage();
			bitmapImage.BeginInit();
			bitmapImage.StreamSource = stream;
			bitmapImage.EndInit();

			return bitmapImage;
		}
	}
}
