/*
 * Blends one source image into the canvas over their overlap using two bands. Coarse detail is
 * mixed through a blurred binary mask, and fine detail through the sharp mask. BlendImage copies
 * the overlap from the image and canvas render arrays into temporary pictures and builds the mask
 * from the two weight arrays. It then blurs all three with one FastBlurJob and writes the mixed
 * pixels back into the image render array only. The blur size comes from the FastBlurBlenderData
 * in EventArgs.Data, and CheckStop is polled after each blur.
 */
using System;
using System.Drawing;
using System.Diagnostics.CodeAnalysis;

using MathNet.Numerics.LinearAlgebra.Double;

using ComponentOwl.Core;
using ComponentOwl.Core.Jobs;
using ComponentOwl.Core.Presets;

using CalneDor.Core.Pictures;
using CalneDor.Core.Imaging.Commands;
using CalneDor.Core.Imaging.Jobs;
using CalneDor.SharpStitch;

internal sealed class FastBlurBlender : Blender
{
	public FastBlurBlender(int nodeIndex, Picture imageCanvas, Picture imageSource, Picture imageWeight,
		Canvas canvas, ReprojectionData reprojectionData, Projection projection, Size size, Rectangle boundsCanvas, Rectangle boundsImage) :
		base(nodeIndex, imageCanvas, imageSource, imageWeight, canvas, reprojectionData, projection, size, boundsCanvas, boundsImage) { }

	protected override void BlendImage(ushort[,,] dataImageRender, ushort[,,] dataImageWeight, ushort[,,] dataImageLabel,
		ushort[,,] dataCanvasRender, ushort[,,] dataCanvasWeight, ushort[,,] dataCanvasLabel,
		Rectangle boundsOverlapCanvas, Rectangle boundsOverlapImage)
	{
		Checks.CheckNotNull(EventArgs, nameof(EventArgs));
		Checks.CheckType(EventArgs.Data, typeof(FastBlurBlenderData), nameof(EventArgs.Data));

		var data = (FastBlurBlenderData)EventArgs.Data;

		var width = boundsOverlapCanvas.Width;
		var height = boundsOverlapCanvas.Height;

		var pictureImage = new Picture(ColorSpace.Rgb, BitDepth.Bpp16, width, height);
		var pictureCanvas = new Picture(ColorSpace.Rgb, BitDepth.Bpp16, width, height);
		var pictureWeight = new Picture(ColorSpace.Gray, BitDepth.Bpp16, width, height);

		Picture pictureImageBlurred = null;
		Picture pictureCanvasBlurred = null;
		Picture pictureWeightBlurred = null;

		var dataPictureImage = pictureImage.Data16;
		var dataPictureCanvas = pictureCanvas.Data16;
		var dataPictureWeight = pictureWeight.Data16;

		// The three index sets advance together: (x, y) address the canvas arrays, (xx, yy) the
		// image arrays and (xi, yi) the temporary pictures from zero. The loop length comes from
		// boundsOverlapCanvas, so boundsOverlapImage must be at least as large.
		for (int y = boundsOverlapCanvas.Top, yy = boundsOverlapImage.Top, yi = 0; y < boundsOverlapCanvas.Bottom; y++, yy++, yi++)
			for (int x = boundsOverlapCanvas.Left, xx = boundsOverlapImage.Left, xi = 0; x < boundsOverlapCanvas.Right; x++, xx++, xi++)
			{
				dataPictureImage[0, yi, xi] = dataImageRender[0, yy, xx];
				dataPictureImage[1, yi, xi] = dataImageRender[1, yy, xx];
				dataPictureImage[2, yi, xi] = dataImageRender[2, yy, xx];

				dataPictureCanvas[0, yi, xi] = dataCanvasRender[0, y, x];
				dataPictureCanvas[1, yi, xi] = dataCanvasRender[1, y, x];
				dataPictureCanvas[2, yi, xi] = dataCanvasRender[2, y, x];

				// The mask is hard: 65535 where the image weight strictly exceeds the canvas
				// weight and 0 otherwise, so ties go to the canvas. Pixels whose image label is
				// 65535 are not written here and are skipped by the merge loop.
				if (dataImageLabel[0, yy, xx] != 65535)
					dataPictureWeight[0, yi, xi] = dataImageWeight[0, yy, xx] > dataCanvasWeight[0, y, x] ? (ushort)65535 : (ushort)0;
			}

		// Sigma scales with the shorter overlap side and never drops below 2. A 400 by 300 overlap
		// with SigmaRelative 0.03125 gives 300 * 0.03125 = 9.375, while 40 by 30 gives 0.9375 and
		// is raised to 2.
		var dataFastBlurJobData = new FastBlurJobData() { Sigma = Math.Max(Math.Min(width, height) * data.SigmaRelative, 2d) };

		try
		{
			// One job instance and one job data object serve all three blurs, so every picture
			// gets the same sigma. Each output list is cleared with false, and the picture taken
			// from it is disposed in the finally block.
			var functionFastBlurJob = new FastBlurJob() { InputItems = new ReadOnlyPictureItemCollection(new[] { pictureImage }) };
			functionFastBlurJob.Start(dataFastBlurJobData);
			pictureImageBlurred = functionFastBlurJob.OutputItems[0].Picture;
			functionFastBlurJob.ClearOutputItems(false);

			// A stop request returns here with the image render array still unchanged; the finally
			// block disposes whatever has been created so far.
			if (CheckStop())
				return;

			functionFastBlurJob.InputItems = new ReadOnlyPictureItemCollection(new[] { pictureCanvas });
			functionFastBlurJob.Start(dataFastBlurJobData);
			pictureCanvasBlurred = functionFastBlurJob.OutputItems[0].Picture;
			functionFastBlurJob.ClearOutputItems(false);

			if (CheckStop())
				return;

			functionFastBlurJob.InputItems = new ReadOnlyPictureItemCollection(new[] { pictureWeight });
			functionFastBlurJob.Start(dataFastBlurJobData);
			pictureWeightBlurred = functionFastBlurJob.OutputItems[0].Picture;
			functionFastBlurJob.ClearOutputItems(false);

			if (CheckStop())
				return;

			var dataPictureImageBlurred = pictureImageBlurred.Data16;
			var dataPictureCanvasBlurred = pictureCanvasBlurred.Data16;
			var dataPictureWeightBlurred = pictureWeightBlurred.Data16;

			for (int c = 0; c < 3; c++)
				for (int y = boundsOverlapCanvas.Top, yy = boundsOverlapImage.Top, yi = 0; y < boundsOverlapCanvas.Bottom; y++, yy++, yi++)
					for (int x = boundsOverlapCanvas.Left, xx = boundsOverlapImage.Left, xi = 0; x < boundsOverlapCanvas.Right; x++, xx++, xi++)
					{
						if (dataImageLabel[0, yy, xx] == 65535 || dataCanvasLabel[0, y, x] == 65535)
							continue;

						int valueImage = dataPictureImage[c, yi, xi];
						int valueCanvas = dataPictureCanvas[c, yi, xi];
						int valueWeight = dataPictureWeight[0, yi, xi];

						long valueImageBlurred = dataPictureImageBlurred[c, yi, xi];
						long valueCanvasBlurred = dataPictureCanvasBlurred[c, yi, xi];
						long valueWeightBlurred = dataPictureWeightBlurred[0, yi, xi];

						// Low frequencies are the blurred pictures mixed by the blurred mask; high
						// frequencies (value minus blurred) are mixed by the sharp mask, all
						// scaled by 65535. With sharp weight 65535 and blurred weight 32768, this
						// is (32768 * imageBlurred + 32767 * canvasBlurred + 65535 * (image -
						// imageBlurred)) / 65535. That is the image detail laid over a near-even
						// mix of both bases. Long arithmetic keeps the products from overflowing.
						var value = (valueWeightBlurred * valueImageBlurred + (65535 - valueWeightBlurred) * valueCanvasBlurred +
							valueWeight * (valueImage - valueImageBlurred) + (65535 - valueWeight) * (valueCanvas - valueCanvasBlurred)) / 65535;

						// The detail terms can be negative or push past the range, so the result
						// is clamped to 0..65535 before the cast.
						dataImageRender[c, yy, xx] = (ushort)Math.Min(Math.Max(value, 0), 65535);
					}

			// Above the Normal debug level, the six pictures are saved as 16-bit PNGs into the
			// debug folder; NodeIndexNew 7 gives names such as Preview007-image.png.
			if (DebugUtils.DebugLevel > DebugLevel.Normal)
			{
				pictureImage.SaveImage(System.IO.Path.Combine(((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path, string.Format("Preview{0:000}-image.png", NodeIndexNew)), SupportedImageFormat.Png, BitDepth.Bpp16);
				pictureCanvas.SaveImage(System.IO.Path.Combine(((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path, string.Format("Preview{0:000}-canvas.png", NodeIndexNew)), SupportedImageFormat.Png, BitDepth.Bpp16);
				pictureWeight.SaveImage(System.IO.Path.Combine(((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path, string.Format("Preview{0:000}-weight.png", NodeIndexNew)), SupportedImageFormat.Png, BitDepth.Bpp16);
				pictureImageBlurred.SaveImage(System.IO.Path.Combine(((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path, string.Format("Preview{0:000}-image-blurred.png", NodeIndexNew)), SupportedImageFormat.Png, BitDepth.Bpp16);
				pictureCanvasBlurred.SaveImage(System.IO.Path.Combine(((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path, string.Format("Preview{0:000}-canvas-blurred.png", NodeIndexNew)), SupportedImageFormat.Png, BitDepth.Bpp16);
				pictureWeightBlurred.SaveImage(System.IO.Path.Combine(((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path, string.Format("Preview{0:000}-weight-blurred.png", NodeIndexNew)), SupportedImageFormat.Png, BitDepth.Bpp16);
			}
		}
		finally
		{
			pictureImage.Dispose();
			pictureCanvas.Dispose();
			pictureWeight.Dispose();

			if (pictureImageBlurred != null)
				pictureImageBlurred.Dispose();
			if (pictureCanvasBlurred != null)
				pictureCanvasBlurred.Dispose();
			if (pictureWeightBlurred != null)
				pictureWeightBlurred.Dispose();
		}
	}
}
