/*
 * Blends the overlap of a new image with the canvas by writing a per-pixel weighted average of the
 * three render channels back into the image's render data, while the canvas arrays are only read.
 * The base Blender.Run supplies the image and canvas arrays and the two overlap rectangles, which
 * FromType has checked to be the same size, so one step advances both index pairs. Pixels whose
 * label is UInt16.MaxValue in either image or canvas keep their image value. Progress advances per
 * pixel, and stopping is polled at intervals.
 */
using System;
using System.Drawing;
using ComponentOwl.Core.Jobs;
using CalneDor.Core.Pictures;
using CalneDor.SharpStitch;

/// <summary>
/// Implements a weighted average blending process.
/// </summary>
internal sealed class AverageBlender : Blender
{
  #region Construction

  public AverageBlender(int nodeIndexNew,
    Picture pictureImageRender, Picture pictureImageWeight,
    Picture pictureImageLabel, Canvas canvas,
    ReprojectionData reprojectionData, Projection projection, Size imageSize,
    Rectangle boundsOverlapCanvas, Rectangle boundsOverlapImage) :
    base(nodeIndexNew, pictureImageRender, pictureImageWeight,
      pictureImageLabel, canvas, reprojectionData, projection, imageSize,
      boundsOverlapCanvas, boundsOverlapImage) { }

  #endregion

  #region Overrides

  protected override void BlendImage(ushort[,,] dataImageRender,
    ushort[,,] dataImageWeight, ushort[,,] dataImageLabel,
    ushort[,,] dataCanvasRender, ushort[,,] dataCanvasWeight,
    ushort[,,] dataCanvasLabel, Rectangle boundsOverlapCanvas,
    Rectangle boundsOverlapImage)
  {
    ShowProgressEventArgs e = this.EventArgs;
    e.Covered = 0;
    e.Total = boundsOverlapCanvas.Width * boundsOverlapCanvas.Height;
    // The interval is a tenth of the pixel count, but at least 1, so CheckStop runs about ten
    // times; a 5x3 overlap gives Total 15 and interval 1, checking every pixel.
    long interval = Math.Max(this.EventArgs.Total / 10L, 1L);

    for (int indexYCanvas = boundsOverlapCanvas.Top, indexYImage = boundsOverlapImage.Top;
      indexYCanvas < boundsOverlapCanvas.Bottom; indexYCanvas++, indexYImage++)
    {
      for (int indexXCanvas = boundsOverlapCanvas.Left, indexXImage = boundsOverlapImage.Left;
        indexXCanvas < boundsOverlapCanvas.Right;
        indexXCanvas++, indexXImage++)
      {
        // every pixel counts, the skipped ones too
        if (this.EventArgs.Covered % interval == 0)
        {
          if (CheckStop())
            // stop
            return;
        }

        // Counted before the label test, so skipped pixels still advance progress.
        this.EventArgs.Covered++;

        // Skip the pixel if the image point or the canvas point is invalid.
        if (dataImageLabel[0, indexYImage, indexXImage] == UInt16.MaxValue
          || dataCanvasLabel[0, indexYCanvas, indexXCanvas] == UInt16.MaxValue)
          continue;

        // Weights are widened to long so a product such as 65535 * 65535 cannot overflow.
        long weightImage = dataImageWeight[0, indexYImage, indexXImage];
        long weightCanvas = dataCanvasWeight[0, indexYCanvas, indexXCanvas];
        long weightTotal;

        // Fall back to the plain average if both weights are zero.
        if (weightImage == 0L && weightCanvas == 0L)
        {
          weightImage = 1L;
          weightCanvas = 1L;
          weightTotal = 2L;
        }
        else
          weightTotal = weightImage + weightCanvas;

        // Example: image 1000 with weight 3 and canvas 2000 with weight 1 give (3000 + 2000) / 4 =
        // 1250, and integer division truncates.
        dataImageRender[0, indexYImage, indexXImage] =
          (ushort)((dataImageRender[0, indexYImage, indexXImage] * weightImage
            + dataCanvasRender[0, indexYCanvas, indexXCanvas] * weightCanvas) / weightTotal);

        dataImageRender[1, indexYImage, indexXImage] =
          (ushort)((dataImageRender[1, indexYImage, indexXImage] * weightImage
            + dataCanvasRender[1, indexYCanvas, indexXCanvas] * weightCanvas) / weightTotal);

        dataImageRender[2, indexYImage, indexXImage] =
          (ushort)((dataImageRender[2, indexYImage, indexXImage] * weightImage
            + dataCanvasRender[2, indexYCanvas, indexXCanvas] * weightCanvas) / weightTotal);
      }
    }
  }

  #endregion
}
