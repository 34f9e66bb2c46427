using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace CalneDor.Panosphere
{
	public static class Convert
	{
		public static BitmapSource ToBitmapSource(System.Drawing.Bitmap source)
		{
			IntPtr hBitmap = source.GetHbitmap();

			BitmapSource result = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
				hBitmap,
				IntPtr.Zero,
				Int32Rect.Empty,
				BitmapSizeOptions.FromEmptyOptions());

			return result;
		}

		public static System.Drawing.Bitmap BitmapSourceToBitmap2(BitmapSource srs)
		{
			System.Drawing.Bitmap bitmap = null;

			int width = srs.PixelWidth;
			int height = srs.PixelHeight;
			int stride = width * ((srs.Format.BitsPerPixel + 7) / 8);

			IntPtr pixels = Marshal.AllocHGlobal(height * stride);
			srs.CopyPixels(new Int32Rect(0, 0, width, height), pixels, height * stride, stride);

			bitmap = new System.Drawing.Bitmap(width, height, stride, System.Drawing.Imaging.PixelFormat.Format1bppIndexed, pixels);
			return bitmap;
		}

		public static BitmapImage ToBitmapImage(this System.Drawing.Image image)
		{
			MemoryStream stream = new MemoryStream();
			image.Save(stream, image.RawFormat);

			BitmapImage bitmapImage = new BitmapImage();
			bitmapImage.BeginInit();
			bitmapImage.StreamSource = stream;
			bitmapImage.EndInit();

			return bitmapImage;
		}
	}
}
