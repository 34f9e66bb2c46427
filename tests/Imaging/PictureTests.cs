/*
 * Checks picture files and pixel operations: saving and reloading in each supported format,
 * bounded loading and metadata, errors on bad files, interpolation, a colour-space round trip and
 * the watermark. Gradient builds the shared test picture, and each instance works in its own
 * temporary folder created by the constructor and deleted by Dispose.
 */
using System;
using System.Drawing;
using System.IO;
using CalneDor.Core.Common;
using CalneDor.Core.Imaging.Metadata;
using CalneDor.Core.Pictures;
using CalneDor.Core.Pictures.ColorManagement;
using Xunit;

public class PictureTests : IDisposable
{
	private readonly string folder = Path.Combine(Path.GetTempPath(), "picture-tests-" + Guid.NewGuid().ToString("N"));

	public PictureTests()
	{
		Directory.CreateDirectory(folder);
	}

	public void Dispose()
	{
		Directory.Delete(folder, true);
	}

	/// <summary>
	/// A smooth 16-bit gradient with a different ramp in each channel.
	/// </summary>
	internal static Picture Gradient(int width, int height)
	{
		Picture picture = new Picture(ColorSpace.Rgb, BitDepth.Bpp16, width, height);
		for (int y = 0; y < height; y++)
			for (int x = 0; x < width; x++)
			{
				// Each ramp runs from 0 to 65535: at width 40, x = 39 gives 65535. Width and
				// height must be at least 2, since they divide here.
				picture.Data16[0, y, x] = (ushort)(x * 65535 / (width - 1));
				picture.Data16[1, y, x] = (ushort)(y * 65535 / (height - 1));
				picture.Data16[2, y, x] = (ushort)((x + y) * 65535 / (width + height - 2));
			}
		return picture;
	}

	[Theory]
	[InlineData("bmp", SupportedImageFormat.Bmp, BitDepth.Bpp8, TiffCompression.Default, 0)]
	[InlineData("jpg", SupportedImageFormat.Jpeg, BitDepth.Bpp8, TiffCompression.Default, 1500)]
	[InlineData("png", SupportedImageFormat.Png, BitDepth.Bpp8, TiffCompression.Default, 0)]
	[InlineData("png", SupportedImageFormat.Png, BitDepth.Bpp16, TiffCompression.Default, 0)]
	[InlineData("tif", SupportedImageFormat.Tiff, BitDepth.Bpp8, TiffCompression.Lzw, 0)]
	[InlineData("tif", SupportedImageFormat.Tiff, BitDepth.Bpp16, TiffCompression.Lzw, 0)]
	[InlineData("hdr", SupportedImageFormat.Hdr, BitDepth.Bpp32, TiffCompression.Default, 80000)]
	[InlineData("exr", SupportedImageFormat.Exr, BitDepth.Bpp32, TiffCompression.Default, 4000)]
	public void APictureSavedAndLoadedBackKeepsItsSizeAndPixels(string extension, SupportedImageFormat format, BitDepth bitDepth,
		TiffCompression compression, int tolerance)
	{
		Picture picture = Gradient(40, 30);
		string path = Path.Combine(folder, "picture." + extension);
		// HDR and EXR hold only floating-point data: the format picks the bit depth
		if (bitDepth == BitDepth.Bpp32)
			picture.SaveImage(path, format);
		else
			picture.SaveImage(path, format, bitDepth, new PictureSaveOptions { JpegQuality = 95, TiffCompression = compression });

		// Undefined bit depth keeps the file's own depth, which must match what was written.
		Picture loaded = Picture.FromFile(path, BitDepth.Undefined, Size.Empty);

		Assert.Equal(new Size(40, 30), loaded.Size);
		Assert.Equal(bitDepth, loaded.BitDepth);
		loaded.ChangeBitDepth(BitDepth.Bpp16);
		// 8-bit files keep the high byte of each sample
		int step = bitDepth == BitDepth.Bpp8 ? 257 : 1;
		// tolerance is a percentage of step: JPEG at 8 bits allows 257 + 1500 × 257 / 100 = 4112,
		// EXR 1 + 4000 / 100 = 41.
		for (int p = 0; p < 3; p++)
			for (int y = 0; y < 30; y++)
				for (int x = 0; x < 40; x++)
					Assert.InRange(loaded.Data16[p, y, x] - picture.Data16[p, y, x], -step - tolerance * step / 100, step + tolerance * step / 100);
	}

	[Fact]
	public void FromFileScalesToTheBoundingSizeAndMetadataGivesTheFileSize()
	{
		string path = Path.Combine(folder, "large.png");
		Gradient(200, 100).SaveImage(path, SupportedImageFormat.Png, BitDepth.Bpp8);

		// A 200 by 100 picture fitted into 50 by 50 keeps its aspect ratio: 50 by 25.
		Assert.Equal(new Size(50, 25), Picture.FromFile(path, BitDepth.Bpp8, new Size(50, 50)).Size);

		MetadataCollection metadata = new MetadataCollection();
		MetadataService.LoadMetadata(path, ref metadata);
		// Metadata reports the stored size, 200 by 100, as long values, not the scaled one.
		Assert.Equal(200L, metadata.GetTagValue(TagKey.ImageWidth));
		Assert.Equal(100L, metadata.GetTagValue(TagKey.ImageHeight));
	}

	[Fact]
	public void AMissingOrUnreadableFileRaisesPictureException()
	{
		// A missing file and a file that is not a picture both surface as PictureException.
		Assert.Throws<PictureException>(() => Picture.FromFile(Path.Combine(folder, "missing.png"), BitDepth.Bpp8, Size.Empty));
		string path = Path.Combine(folder, "text.png");
		File.WriteAllText(path, "not a picture");
		Assert.Throws<PictureException>(() => Picture.FromFile(path, BitDepth.Bpp8, Size.Empty));
	}

	[Fact]
	public void BilinearInterpolationWeighsTheFourPixelsAround()
	{
		byte[,,] data = new byte[1, 2, 2] { { { 0, 100 }, { 200, 40 } } };
		Interpolator bilinear = Interpolator.FromType(InterpolatorType.Bilinear);

		// Coordinates are x then y into the [plane, y, x] array: halfway along row 0 gives (0 +
		// 100) / 2 = 50.
		Assert.Equal(50, bilinear.GetValue8(data, 0, 0.5, 0, 2, 2));
		// At the centre all four pixels weigh a quarter: (0 + 100 + 200 + 40) / 4 = 85.
		Assert.Equal(85, bilinear.GetValue8(data, 0, 0.5, 0.5, 2, 2));
		// Outside the picture the nearest edge pixel is used, here the corner 40.
		Assert.Equal(40, bilinear.GetValue8(data, 0, 3, 3, 2, 2));
		// Nearest neighbour rounds 0.6 to x = 1 and 0.4 to y = 0, picking 100.
		Assert.Equal(100, Interpolator.FromType(InterpolatorType.NearestNeighbor).GetValue8(data, 0, 0.6, 0.4, 2, 2));
	}

	[Fact]
	public void RgbToYCbCrAndBackIsTheSameColor()
	{
		ColorSpaceTransformDelegate16 toIntermediate, toYCbCr, fromYCbCr, toRgb;
		// Each direction is split into two delegates through an intermediate buffer, applied in
		// order.
		ColorSpaceTransform.CreateTransformDelegates16(ColorSpace.Rgb, ColorSpace.YCbCr, out toIntermediate, out toYCbCr);
		ColorSpaceTransform.CreateTransformDelegates16(ColorSpace.YCbCr, ColorSpace.Rgb, out fromYCbCr, out toRgb);
		ColorVector16 rgb = new ColorVector16 { V1 = 60000, V2 = 1000, V3 = 30000 };
		ColorVector16 buffer = new ColorVector16(), ycbcr = new ColorVector16(), back = new ColorVector16();

		toIntermediate(rgb, ref buffer);
		toYCbCr(buffer, ref ycbcr);
		// Y weights the channels 0.299, 0.587 and 0.114: 17940 + 587 + 3420 = 21947.
		Assert.Equal((int)Math.Round(0.299 * 60000 + 0.587 * 1000 + 0.114 * 30000), ycbcr.V1);
		fromYCbCr(ycbcr, ref buffer);
		toRgb(buffer, ref back);

		// The round trip comes back within 2 on each channel.
		Assert.InRange(back.V1, 59998, 60002);
		Assert.InRange(back.V2, 998, 1002);
		Assert.InRange(back.V3, 29998, 30002);
	}

	[Fact]
	public void TheWatermarkBrightensThePixelsItCoversAndNoOthers()
	{
		Picture picture = new Picture(ColorSpace.Rgb, BitDepth.Bpp16, 300, 200);

		WatermarkPainter.AddWatermark(picture, "SharpStitch");

		int covered = 0;
		// Counts nonzero samples across all three planes of the black picture.
		foreach (ushort value in picture.Data16)
			if (value != 0)
				covered++;
		// At least 300 samples are lit and at most three quarters of the 180000; the top-left
		// corner stays black.
		Assert.InRange(covered, 300, 300 * 200 * 3 / 4);
		Assert.Equal(0, picture.Data16[0, 0, 0]);
	}
}
