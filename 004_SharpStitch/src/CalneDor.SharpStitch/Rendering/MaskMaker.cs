/*
 * Builds per-pixel blending weights for a projected image as a runnable job. CreateMaskMaker
 * validates every argument and picks a subclass, or returns null for None. Each subclass's Run
 * writes weights and then calls the base Run. In full debug mode, the base Run saves the reference
 * picture and a normalized copy of the weights. CanvasMaskMaker sets each labelled pixel's weight
 * to its distance from the edge of its region. It does this for the reference image and for every
 * listed neighbour on the shared canvas. ImageMaskMaker instead weights each covered pixel by how
 * near it maps to the centre of its source image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using ComponentOwl.Core;
using ComponentOwl.Core.Jobs;
using CalneDor.Core.Math;
using CalneDor.Core.Pictures;
using CalneDor.SharpStitch;

using Point = CalneDor.SharpStitch.Point;

abstract class MaskMaker : Job {
  private readonly int _indexReference;

  /// <summary>
  /// Indices of other images whose weights CanvasMaskMaker recomputes on the shared canvas; the
  /// reference index must not be among them.
  /// </summary>
  private readonly ICollection<ushort> _labels;

  private readonly Picture _pictureReference;

  private readonly Picture _pictureWeight;

  private readonly Picture _pictureLabel;

  private readonly Canvas _canvas;

  private readonly ReprojectionData _reprojectionData;

  private readonly Projection _projection;

  private readonly Rectangle _projectionBounds;

  private readonly Size _projectionSize;

  private readonly double _projectionScaling;


  protected int ImageIndex {
    get {
      return _indexReference;
    }
  }

  protected ICollection<ushort> Indices {
    get {
      return _labels;
    }
  }

  protected Picture SourcePicture {
    get {
      return _pictureReference;
    }
  }

  protected Picture WeightPicture {
    get {
      return _pictureWeight;
    }
  }

  protected Picture LabelPicture {
    get {
      return _pictureLabel;
    }
  }

  protected Canvas MosaicCanvas {
    get {
      return _canvas;
    }
  }

  protected ReprojectionData ReprojectionParams {
    get {
      return _reprojectionData;
    }
  }

  protected Projection ProjectionModel {
    get {
      return _projection;
    }
  }

  protected Rectangle Bounds {
    get {
      return _projectionBounds;
    }
  }

  protected Size CanvasSize {
    get {
      return _projectionSize;
    }
  }

  protected double Scale {
    get {
      return _projectionScaling;
    }
  }


  protected MaskMaker(int indexReference,
                      ICollection<ushort> labels,
                      Picture pictureReference,
                      Picture pictureWeight,
                      Picture pictureLabel,
                      Canvas canvas,
                      ReprojectionData reprojectionData,
                      Projection projection,
                      Rectangle projectionBounds,
                      Size projectionSize,
                      double projectionScaling) {
    _indexReference = indexReference;
    _labels = labels;
    _pictureReference = pictureReference;
    _pictureWeight = pictureWeight;
    _pictureLabel = pictureLabel;
    _canvas = canvas;
    _reprojectionData = reprojectionData;
    _projection = projection;
    _projectionBounds = projectionBounds;
    _projectionSize = projectionSize;
    _projectionScaling = projectionScaling;
  }

  public static MaskMaker CreateMaskMaker(MaskMakerType type,
                                          int indexReference,
                                          ICollection<ushort> labels,
                                          Picture pictureReference,
                                          Picture pictureWeight,
                                          Picture pictureLabel,
                                          Canvas canvas,
                                          ReprojectionData reprojectionData,
                                          Projection projection,
                                          Rectangle projectionBounds,
                                          Size projectionSize,
                                          double projectionScaling) {
    // Default must be resolved to a concrete type before this call.
    Checks.CheckNotEqual(type, MaskMakerType.Default, Resources.MaskMakerType, Resources.DefaultMaskMakerTypeMessage);
    Checks.CheckTrue(indexReference >= 0, Resources.IndexReferenceArgument);
    Checks.CheckNotNull(labels, Resources.LabelsArgument);
    // The reference index is rejected if it appears among the labels.
    Checks.CheckFalse(labels.Contains((ushort)indexReference), Resources.LabelsArgument);
    foreach (int label in labels) {
      Checks.CheckTrue(label >= 0, Resources.LabelArgument);
      Checks.CheckNotEqual(label, indexReference, Resources.LabelArgument, Resources.LabelIndexReferenceMessage);
    }
    Checks.CheckNotNull(pictureReference, Resources.PictureReferenceArgument);
    Checks.CheckNotNull(pictureWeight, Resources.PictureWeightArgument);
    Checks.CheckNotNull(canvas, Resources.CanvasArgument);
    Checks.CheckNotNull(reprojectionData, Resources.ReprojectionDataArgument);
    Checks.CheckNotNull(projection, Resources.ProjectionArgument);
    Checks.CheckRectangle(projectionBounds, Resources.ProjectionBoundsArgument);
    Checks.CheckSize(projectionSize, Resources.ProjectionSizeArgument);
    Checks.CheckDouble(projectionScaling, Resources.ProjectionScalingArgument);
    // Scaling must lie in (0, 1], so 0.25 is accepted while 0 and 1.5 are not.
    Checks.CheckTrue(projectionScaling > 0 && projectionScaling <= 1.0, Resources.ProjectionScalingMessage);

    switch (type) {
      case MaskMakerType.None:
        // None yields no mask maker, so callers must handle a null result.
        return null;

      case MaskMakerType.Image:
        return new ImageMaskMaker(indexReference, labels, pictureReference, pictureWeight, pictureLabel, canvas, reprojectionData, projection, projectionBounds, projectionSize, projectionScaling);

      case MaskMakerType.Canvas:
        return new CanvasMaskMaker(indexReference, labels, pictureReference, pictureWeight, pictureLabel, canvas, reprojectionData, projection, projectionBounds, projectionSize, projectionScaling);

      default:
        throw new ApplicationException(string.Format(Resources.UnsupportedMaskMakerTypeExceptionMessage, type));
    }
  }

  protected override void Run() {
    if (DebugUtils.DebugLevel >= DebugLevel.Full) {
      string path = ((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path;
      _pictureReference.SaveImage(String.Format(Resources.DebugPictureLabel, path, _indexReference), SupportedImageFormat.Tiff, BitDepth.Bpp16);

      ushort[,,] dataLabel = _pictureLabel.Data16;
      // The weights are cloned so that the normalization below changes only the debug copy.
      Picture pictureWeight = (Picture)_pictureWeight.Clone();
      ushort[,,] dataWeight = pictureWeight.Data16;

      ushort max = 0;
      for (int y = 0; y < _projectionBounds.Height; y++) {
        for (int x = 0; x < _projectionBounds.Width; x++) {
          // Label UInt16.MaxValue marks pixels the image does not cover, and these are left out of
          // the maximum.
          if (dataLabel[0, y, x] == UInt16.MaxValue) continue;
          ushort weight = dataWeight[0, y, x];
          if (weight > max) max = weight;
        }
      }

      // Stretching 0..max over the full range makes small weights visible in the saved image.
      pictureWeight.Normalize(0, max);
      pictureWeight.SaveImage(String.Format(Resources.DebugPictureName, path, _indexReference), SupportedImageFormat.Tiff, BitDepth.Bpp16);
      pictureWeight.Dispose();
    }
  }

  protected abstract void UpdateWeight(ushort[,,] dataWeight, ushort[,,] dataLabel, Rectangle bounds, ushort label);
}

sealed class CanvasMaskMaker : MaskMaker {
  public CanvasMaskMaker(int indexReference, ICollection<ushort> labels, Picture pictureReference, Picture pictureWeight, Picture pictureLabel, Canvas canvas, ReprojectionData reprojectionData, Projection projection, Rectangle projectionBounds, Size projectionSize, double projectionScaling) : base(indexReference, labels, pictureReference, pictureWeight, pictureLabel, canvas, reprojectionData, projection, projectionBounds, projectionSize, projectionScaling) {
  }

  protected override void Run() {
    ushort[,,] data = WeightPicture.Data16;
    ushort[,,] data2 = LabelPicture.Data16;
    // The reference image's own weight and label pictures are local, so their rectangle starts at
    // the origin with the size of Bounds.
    UpdateWeight(data, data2, new Rectangle(0, 0, Bounds.Width, Bounds.Height), (ushort)ImageIndex);
    foreach (ushort label in Indices) {
      Rectangle bounds = MosaicCanvas.ImageBounds[label];
      // Neighbours are updated in place on the canvas's shared weight and label pictures, inside
      // each neighbour's own image bounds.
      UpdateWeight(MosaicCanvas.PictureWeight.Data16, MosaicCanvas.PictureLabel.Data16, bounds, label);
    }
    base.Run();
  }

  protected override void UpdateWeight(ushort[,,] dataWeight, ushort[,,] dataLabel, Rectangle bounds, ushort label) {
    int width = bounds.Width;
    int height = bounds.Height;
    // Any squared distance inside the rectangle is less than width² + height², so this works as an
    // "infinite" start value for label pixels, e.g. 3×4 gives 25.
    float value = width * width + height * height;

    // row pass
    float[] input = new float[width + 2];
    float[] output = new float[width + 2];
    DistanceTransform dt = new DistanceTransform(width + 2);
    // Holds squared distances in 32-bit form between the two passes, in row-major order despite
    // its name.
    Picture pictureTranspose = new Picture(ColorSpace.Gray, BitDepth.Bpp32, width, height);
    uint[,,] dataTranspose = pictureTranspose.Data32;

    for (int jj = 0, y = bounds.Top; jj < height; jj++, y++) {
      input[0] = 0;
      for (int ii = 0, x = bounds.Left; ii < width; ii++, x++) {
        // Pixels with this label start high and all others start at zero, so distances are
        // measured to the nearest non-label pixel.
        input[ii + 1] = dataLabel[0, y, x] == label ? value : 0;
      }
      input[width + 1] = 0;

      // The row pass runs first, and the column pass below then runs over its output, which makes
      // the distance transform separable in two dimensions.
      dt.Transform(input, ref output);
      for (int ii = 0; ii < width; ii++) {
        dataTranspose[0, jj, ii] = (uint)output[ii + 1];
      }
    }

    // column pass
    input = new float[height + 2];
    output = new float[height + 2];
    dt = new DistanceTransform(height + 2);

    for (int ii = 0; ii < width; ii++) {
      input[0] = 0;
      for (int jj = 0; jj < height; jj++) {
        input[jj + 1] = dataTranspose[0, jj, ii];
      }
      input[height + 1] = 0;

      dt.Transform(input, ref output);
      for (int jj = 0; jj < height; jj++) {
        dataTranspose[0, jj, ii] = (uint)output[jj + 1];
      }
    }

    for (int jj = 0, y = bounds.Top; jj < height; jj++, y++) {
      for (int ii = 0, x = bounds.Left; ii < width; ii++, x++) {
        // Only pixels of this label receive new weights, and other pixels in the rectangle keep
        // theirs.
        if (dataLabel[0, y, x] != label) continue;
        // The stored values are squared distances, so a value of 25 becomes a weight of 5.
        dataWeight[0, y, x] = (ushort)Math.Round(Math.Sqrt(dataTranspose[0, jj, ii]));
      }
    }

    pictureTranspose.Dispose();
  }
}

sealed class ImageMaskMaker : MaskMaker {
  public ImageMaskMaker(int indexReference, ICollection<ushort> labels, Picture pictureReference, Picture pictureWeight, Picture pictureLabel, Canvas canvas, ReprojectionData reprojectionData, Projection projection, Rectangle projectionBounds, Size projectionSize, double projectionScaling) : base(indexReference, labels, pictureReference, pictureWeight, pictureLabel, canvas, reprojectionData, projection, projectionBounds, projectionSize, projectionScaling) {
  }

  protected override void Run() {
    ushort[,,] dataWeight = WeightPicture.Data16;
    ushort[,,] dataLabel = LabelPicture.Data16;
    // Bounds positions the image on the canvas, while the weight and label arrays are indexed from
    // zero.
    UpdateWeight(dataWeight, dataLabel, Bounds, (ushort)ImageIndex);
    base.Run();
  }

  protected override void UpdateWeight(ushort[,,] dataWeight, ushort[,,] dataLabel, Rectangle bounds, ushort label) {
    ReprojectionData reprojectionData = ReprojectionParams;
    Projection projection = ProjectionModel;
    double projectionScaling = Scale;

    // Distances are measured against projectionSize, compared with the scaled source coordinates.
    int width = CanvasSize.Width;
    int height = CanvasSize.Height;
    double offsetX = width / 2.0;
    double offsetY = height / 2.0;

    // top and left walk canvas coordinates, while y and x index the local arrays.
    for (int top = bounds.Top, y = 0; top < bounds.Bottom; top++, y++) {
      for (int left = bounds.Left, x = 0; left < bounds.Right; left++, x++) {
        if (dataLabel[0, y, x] == UInt16.MaxValue) continue;

        Point point = new Point(left, top, 1);
        // Maps the canvas pixel back into the source image's coordinate system before scaling.
        Point reprojectedPoint = projection.ReprojectInverse(point, reprojectionData);

        // scaling
        reprojectedPoint = new Point(reprojectedPoint.X * projectionScaling, reprojectedPoint.Y * projectionScaling, 1);

        // This is the distance to the nearest left or right edge as a fraction of half the width.
        // With width 200 and x = 50, it gives min(50, 150) / 100 = 0.5.
        double xDist = Math.Min(reprojectedPoint.X, width - reprojectedPoint.X) / offsetX;
        double yDist = Math.Min(reprojectedPoint.Y, height - reprojectedPoint.Y) / offsetY;

        // The weight is 1 at the centre and falls to 0 at the border, so 0.5 is stored as
        // Math.Round(32767.5) = 32768.
        double weight = Math.Min(xDist, yDist);
        dataWeight[0, y, x] = (ushort)Math.Round(weight * UInt16.MaxValue);
      }
    }
  }
}
