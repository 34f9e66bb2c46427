using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using CalneDor.Core.Imaging.Commands;
using CalneDor.Core.Imaging.Data;
using CalneDor.Core.Imaging.Metadata;
using CalneDor.Core.Pictures;

/// <summary>
/// Pictures of one textured scene: overlapping crops, and pinhole views of a plane from a turning camera.
/// </summary>
internal static class Scenes
{
	/// <summary>
	/// A texture of coloured squares and discs on grey.
	/// </summary>
	private static Bitmap Texture(int width, int height)
	{
		// A fixed seed draws the same texture on every run, so crops and views always show the
		// same scene.
		Random random = new Random(11);
		Bitmap texture = new Bitmap(width, height);
		using (Graphics graphics = Graphics.FromImage(texture))
		{
			graphics.Clear(Color.FromArgb(80, 80, 80));
			// One shape per 700 pixels: 1371 shapes on a 1600 by 600 texture.
			for (int i = 0; i < width * height / 700; i++)
			{
				int size = random.Next(4, 22), x = random.Next(width), y = random.Next(height);
				using (Brush brush = new SolidBrush(Color.FromArgb(random.Next(256), random.Next(256), random.Next(256))))
					if (random.Next(2) == 0)
						graphics.FillRectangle(brush, x, y, size, size);
					else
						graphics.FillEllipse(brush, x, y, size, size);
			}
		}
		return texture;
	}

	private static string Save(string folder, string name, Bitmap bitmap)
	{
		string path = Path.Combine(folder, name);
		Picture.FromBitmap(bitmap, BitDepth.Bpp8, 72, SupportedImageFormat.Png).SaveImage(path, SupportedImageFormat.Png, BitDepth.Bpp8);
		return path;
	}

	/// <summary>
	/// Crops of one texture, each <paramref name="step"/> pixels right of the one before.
	/// </summary>
	public static List<string> Crops(string folder, int count, int width, int height, int step)
	{
		List<string> paths = new List<string>();
		// Wide enough for the last crop: three crops of 320 stepped by 120 need 560 columns.
		using (Bitmap texture = Texture(width + step * (count - 1), height))
			for (int i = 0; i < count; i++)
				using (Bitmap crop = texture.Clone(new Rectangle(i * step, 0, width, height), texture.PixelFormat))
					paths.Add(Save(folder, "crop" + i + ".png", crop));
		return paths;
	}

	/// <summary>
	/// Views of a textured plane at distance 1 from a camera of focal length <paramref name="focal"/> turned by the yaws (degrees).
	/// </summary>
	public static List<string> Views(string folder, double[] yaws, int width, int height, double focal)
	{
		List<string> paths = new List<string>();
		using (Bitmap texture = Texture(1600, 600))
			for (int i = 0; i < yaws.Length; i++)
			{
				double yaw = yaws[i] * Math.PI / 180, cos = Math.Cos(yaw), sin = Math.Sin(yaw);
				using (Bitmap view = new Bitmap(width, height))
				{
					for (int v = 0; v < height; v++)
						for (int u = 0; u < width; u++)
						{
							// The pixel as a ray at depth 1, measured from the picture centre in
							// units of the focal length.
							double x = (u - width / 2d) / focal, y = (v - height / 2d) / focal;
							// The ray turned about the vertical axis by the yaw.
							double dx = cos * x + sin, dz = -sin * x + cos;
							// Where the ray meets the plane at distance 1, at 400 texture pixels a
							// unit around the texture centre (800, 300).
							int tx = (int)(800 + 400 * dx / dz), ty = (int)(300 + 400 * y / dz);
							// Rays that land off the texture are black.
							view.SetPixel(u, v, tx >= 0 && tx < 1600 && ty >= 0 && ty < 600 ? texture.GetPixel(tx, ty) : Color.Black);
						}
					paths.Add(Save(folder, "view" + i + ".png", view));
				}
			}
		return paths;
	}

	/// <summary>
	/// The input items of a stitching job, as the console program makes them.
	/// </summary>
	public static ReadOnlyPictureItemCollection Items(IEnumerable<string> paths)
	{
		List<PictureItem> items = new List<PictureItem>();
		foreach (string path in paths)
		{
			MetadataCollection metadata = new MetadataCollection();
			MetadataService.LoadMetadata(path, ref metadata);
			items.Add(new PictureItem(new ImageBrowserItem(path, metadata)));
		}
		return new ReadOnlyPictureItemCollection(items);
	}
}
