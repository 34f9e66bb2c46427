/*
 * Blends one source image into the canvas over their overlap. The image, the canvas and a binary
 * weight mask are each split into pyramids with DecompositionJob. The per-level differences are
 * then summed, each weighted by the matching level of the weight pyramid. BlendImage copies the
 * overlap into temporary pictures and runs the three decompositions in order. It reports progress
 * and returns on a failed job, then writes the merged pixels back into the image render array.
 * Level limits come from the MultibandBlenderData in EventArgs.Data.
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

internal sealed class PyramidBlender : Blender
{
	private const double SigmaExpansionFactor = 4d;

	public PyramidBlender(int nodeIndex, Picture imageCanvas, Picture imageSource, Picture imageWeight,
		Canvas canvas, ReprojectionData reprojectionData, Projection projection, Size size, Rectangle boundsCanvas, Rectangle boundsImage) :
		base(nodeIndex, imageCanvas, imageSource, imageWeight, canvas, reprojectionData, projection, size, boundsCanvas, boundsImage) { }

	protected override void BlendImage(ushort[,,] dataImageRender, ushort[,,] dataImageWeight, ushort[,,] dataImageLabel,
		ushort[,,] dataCanvasRender, ushort[,,] dataCanvasWeight, ushort[,,] dataCanvasLabel,
		Rectangle boundsOverlapCanvas, Rectangle boundsOverlapImage)
	{
		Checks.CheckNotNull(EventArgs, nameof(EventArgs));
		Checks.CheckType(EventArgs.Data, typeof(MultibandBlenderData), nameof(EventArgs.Data));

		var data = (MultibandBlenderData)EventArgs.Data;
		var sigmaExpansionFactor = SigmaExpansionFactor;

		var width = boundsOverlapCanvas.Width;
		var height = boundsOverlapCanvas.Height;

		var pictureImage = new Picture(ColorSpace.Rgb, BitDepth.Bpp16, width, height);
		var pictureCanvas = new Picture(ColorSpace.Rgb, BitDepth.Bpp16, width, height);
		var pictureWeight = new Picture(ColorSpace.Gray, BitDepth.Bpp16, width, height);

		var dataPictureImage = pictureImage.Data16;
		var dataPictureCanvas = pictureCanvas.Data16;
		var dataPictureWeight = pictureWeight.Data16;

		// Here (x, y) index the canvas, (xx, yy) the image and (xi, yi) the temporary pictures.
		// The merge loop below swaps the meaning of the last two names, so check which set is used
		// before editing either loop.
		for (int y = boundsOverlapCanvas.Top, yy = boundsOverlapImage.Top, yi = 0; y < boundsOverlapCanvas.Bottom; y++, yy++, yi++)
			for (int x = boundsOverlapCanvas.Left, xx = boundsOverlapImage.Left, xi = 0; x < boundsOverlapCanvas.Right; x++, xx++, xi++)
			{
				dataPictureImage[0, yi, xi] = dataImageRender[0, yy, xx];
				dataPictureImage[1, yi, xi] = dataImageRender[1, yy, xx];
				dataPictureImage[2, yi, xi] = dataImageRender[2, yy, xx];

				dataPictureCanvas[0, yi, xi] = dataCanvasRender[0, y, x];
				dataPictureCanvas[1, yi, xi] = dataCanvasRender[1, y, x];
				dataPictureCanvas[2, yi, xi] = dataCanvasRender[2, y, x];

				// The mask is 65535 where the image weight strictly exceeds the canvas weight and
				// 0 otherwise. Pixels with image label 65535 are not written and are skipped in
				// the merge.
				if (dataImageLabel[0, yy, xx] != 65535)
					dataPictureWeight[0, yi, xi] = dataImageWeight[0, yy, xx] > dataCanvasWeight[0, y, x] ? (ushort)65535 : (ushort)0;
			}

		EventArgs.Covered = 0;
		// Progress runs in four equal steps: one per decomposition and one for the merge.
		EventArgs.Total = 4;
		PerformShowProgress();

		// GetMaximumLevels gives the deepest pyramid for this overlap size. With AutoBandCount one
		// level is dropped, keeping at least 1, and the result is then capped by MaximumBandCount.
		// If GetMaximumLevels returns 5, auto mode gives 4, and a MaximumBandCount of 3 then gives
		// 3.
		var maximumLevels =
			data.AutoBandCount ?
				Math.Max(DecompositionJob.GetMaximumLevels(width, height, sigmaExpansionFactor) - 1, 1) :
				DecompositionJob.GetMaximumLevels(width, height, sigmaExpansionFactor);
		maximumLevels = Math.Min(maximumLevels, data.MaximumBandCount);

		PictureItemCollection decompositionPyramidImage = null;
		PictureItemCollection decompositionPyramidCanvas = null;
		PictureItemCollection decompositionPyramidWeight = null;

		var dataDecompositionJobData = new DecompositionJobData() { Levels = maximumLevels, SigmaExpansionFactor = sigmaExpansionFactor };

		try
		{
			var functionDecompositionJob = new DecompositionJob() { InputItems = new ReadOnlyPictureItemCollection(new[] { new PictureItem(pictureImage) }) };
			// Subscribing CheckStopEventHandler lets the job poll for a stop request while it
			// runs. The handler is removed right after each run, so the reused job does not keep
			// it between runs.
			functionDecompositionJob.CheckStopEvent += CheckStopEventHandler;
			var functionJobResult = functionDecompositionJob.Start(dataDecompositionJobData);
			functionDecompositionJob.CheckStopEvent -= CheckStopEventHandler;

			// Any result other than Succeeded is passed to the caller through EventArgs.Result,
			// and the method returns before touching the image render array.
			if (functionJobResult.Type != JobResultType.Succeeded)
			{
				EventArgs.Result = functionJobResult;
				functionDecompositionJob.Dispose();

				return;
			}

			// Index 0 of each pyramid is the full-resolution picture itself, followed by the job
			// outputs, so levels k and k + 1 can be subtracted in the merge.
			decompositionPyramidImage = new PictureItemCollection(functionDecompositionJob.OutputItems);
			decompositionPyramidImage.Insert(0, new PictureItem(pictureImage));
			// Input and output lists are cleared with false before the same job runs on the next
			// picture; the pyramid collections built here are disposed in the finally block.
			functionDecompositionJob.ClearInputItems(false);
			functionDecompositionJob.ClearOutputItems(false);

			if (DebugUtils.DebugLevel > DebugLevel.Normal)
				DebugSaveImages("Preview{1:000}-images-f2-p3.png", decompositionPyramidImage);

			EventArgs.Covered += 1;
			PerformShowProgress();

			functionDecompositionJob.InputItems = new ReadOnlyPictureItemCollection(new[] { new PictureItem(pictureCanvas) });
			functionDecompositionJob.CheckStopEvent += CheckStopEventHandler;
			functionJobResult = functionDecompositionJob.Start(dataDecompositionJobData);
			functionDecompositionJob.CheckStopEvent -= CheckStopEventHandler;

			if (functionJobResult.Type != JobResultType.Succeeded)
			{
				EventArgs.Result = functionJobResult;
				functionDecompositionJob.Dispose();

				return;
			}

			decompositionPyramidCanvas = new PictureItemCollection(functionDecompositionJob.OutputItems);
			decompositionPyramidCanvas.Insert(0, new PictureItem(pictureCanvas));
			functionDecompositionJob.ClearInputItems(false);
			functionDecompositionJob.ClearOutputItems(false);

			if (DebugUtils.DebugLevel > DebugLevel.Normal)
				DebugSaveImages("Preview{1:000}-images-f1-p4.png", decompositionPyramidCanvas);

			EventArgs.Covered += 1;
			PerformShowProgress();

			functionDecompositionJob.InputItems = new ReadOnlyPictureItemCollection(new[] { new PictureItem(pictureWeight) });
			functionDecompositionJob.CheckStopEvent += CheckStopEventHandler;
			functionJobResult = functionDecompositionJob.Start(dataDecompositionJobData);
			functionDecompositionJob.CheckStopEvent -= CheckStopEventHandler;

			if (functionJobResult.Type != JobResultType.Succeeded)
			{
				EventArgs.Result = functionJobResult;
				functionDecompositionJob.Dispose();

				return;
			}

			decompositionPyramidWeight = new PictureItemCollection(functionDecompositionJob.OutputItems);
			decompositionPyramidWeight.Insert(0, new PictureItem(pictureWeight));
			functionDecompositionJob.ClearInputItems(false);
			functionDecompositionJob.ClearOutputItems(false);

			if (DebugUtils.DebugLevel > DebugLevel.Normal)
				DebugSaveImages("Preview{1:000}-images-f1-p3.png", decompositionPyramidWeight);

			EventArgs.Covered += 1;
			PerformShowProgress();

			// maxLevel comes from the image pyramid but also indexes the canvas and weight
			// pyramids, so all three must have the same count. Every level is read at local [yy,
			// xx], so every level must be at least width by height.
			var maxLevel = decompositionPyramidImage.Count - 1;

			// вычисления (слияние)
			for (int yy = 0, y = boundsOverlapCanvas.Top, yi = boundsOverlapImage.Top; yy < height; yy++, y++, yi++)
				for (int xx = 0, x = boundsOverlapCanvas.Left, xi = boundsOverlapImage.Left; xx < width; xx++, x++, xi++)
				{
					if (dataImageLabel[0, yi, xi] == 65535 || dataCanvasLabel[0, y, x] == 65535)
						continue;

					long sumR = 0;
					long sumG = 0;
					long sumB = 0;

					// Each band is level k minus level k + 1, mixed by weight level k; the last
					// level is added whole below, so the bands telescope. With weight 65535 at
					// every level, the sum is 65535 * (I0 - Ilast) + 65535 * Ilast. After division
					// that gives back the image pixel I0.
					for (int k = 0; k < maxLevel; k++)
					{
						var dataDecompositionPyramidImage = decompositionPyramidImage[k].Picture.Data16;
						var dataDecompositionPyramidCanvas = decompositionPyramidCanvas[k].Picture.Data16;

						var dataDecompositionPyramidImageNext = decompositionPyramidImage[k + 1].Picture.Data16;
						var dataDecompositionPyramidCanvasNext = decompositionPyramidCanvas[k + 1].Picture.Data16;

						var dataDecompositionPyramidWeight = decompositionPyramidWeight[k].Picture.Data16;

						long valueW1 = dataDecompositionPyramidWeight[0, yy, xx];
						var valueW2 = 65535 - valueW1;

						sumR += ((long)dataDecompositionPyramidImage[0, yy, xx] - dataDecompositionPyramidImageNext[0, yy, xx]) * valueW1 +
							((long)dataDecompositionPyramidCanvas[0, yy, xx] - dataDecompositionPyramidCanvasNext[0, yy, xx]) * valueW2;
						sumG += ((long)dataDecompositionPyramidImage[1, yy, xx] - dataDecompositionPyramidImageNext[1, yy, xx]) * valueW1 +
							((long)dataDecompositionPyramidCanvas[1, yy, xx] - dataDecompositionPyramidCanvasNext[1, yy, xx]) * valueW2;
						sumB += ((long)dataDecompositionPyramidImage[2, yy, xx] - dataDecompositionPyramidImageNext[2, yy, xx]) * valueW1 +
							((long)dataDecompositionPyramidCanvas[2, yy, xx] - dataDecompositionPyramidCanvasNext[2, yy, xx]) * valueW2;
					}

					var dataDecompositionPyramidImageLast = decompositionPyramidImage[maxLevel].Picture.Data16;
					var dataDecompositionPyramidCanvasLast = decompositionPyramidCanvas[maxLevel].Picture.Data16;

					var dataDecompositionPyramidWeightLast = decompositionPyramidWeight[maxLevel].Picture.Data16;

					long valueW1Last = dataDecompositionPyramidWeightLast[0, yy, xx];
					var valueW2Last = 65535 - valueW1Last;

					sumR += (long)dataDecompositionPyramidImageLast[0, yy, xx] * valueW1Last + (long)dataDecompositionPyramidCanvasLast[0, yy, xx] * valueW2Last;
					sumG += (long)dataDecompositionPyramidImageLast[1, yy, xx] * valueW1Last + (long)dataDecompositionPyramidCanvasLast[1, yy, xx] * valueW2Last;
					sumB += (long)dataDecompositionPyramidImageLast[2, yy, xx] * valueW1Last + (long)dataDecompositionPyramidCanvasLast[2, yy, xx] * valueW2Last;

					// The band differences can be negative, so each channel sum is divided by
					// 65535 and clamped to 0..65535 before the cast.
					dataImageRender[0, yi, xi] = (ushort)Math.Min(Math.Max(sumR / 65535, 0), 65535);
					dataImageRender[1, yi, xi] = (ushort)Math.Min(Math.Max(sumG / 65535, 0), 65535);
					dataImageRender[2, yi, xi] = (ushort)Math.Min(Math.Max(sumB / 65535, 0), 65535);
				}
			// вычисления (слияние)

			EventArgs.Covered += 1;
			PerformShowProgress();

			// Success is reported only after every pixel of the overlap has been processed.
			EventArgs.Result = new JobResult(JobResultType.Succeeded);
		}
		finally
		{
			if (decompositionPyramidImage != null)
				decompositionPyramidImage.Dispose();
			if (decompositionPyramidCanvas != null)
				decompositionPyramidCanvas.Dispose();
			if (decompositionPyramidWeight != null)
				decompositionPyramidWeight.Dispose();
		}
	}

	/// <summary>
	/// Adapts CheckStop to the bool-returning signature of the job's CheckStopEvent.
	/// </summary>
	private bool CheckStopEventHandler()
	{
		return CheckStop();
	}

	/// <summary>
	/// Saves every level of a pyramid as an 8-bit PNG. The format string receives null at index 0,
	/// NodeIndexNew at index 1 and the level index at index 2.
	/// </summary>
	private void DebugSaveImages(string format, PictureItemCollection decompositionPyramid)
	{
		for (int k = 0; k < decompositionPyramid.Count; k++)
		{
			var functionPicture = decompositionPyramid[k].Picture;
			var saveFormat = SupportedImageFormat.Png;
			var functionBitDepth = BitDepth.Bpp8;

			functionPicture.SaveImage(
				System.IO.Path.Combine(((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path, string.Format(format, null, NodeIndexNew, k)),
				saveFormat, functionBitDepth);
		}
	}
}
