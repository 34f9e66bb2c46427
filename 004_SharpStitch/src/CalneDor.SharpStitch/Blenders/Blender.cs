using System;
using System.Collections.Generic;
using System.Drawing;
using ComponentOwl.Core;
using ComponentOwl.Core.Jobs;
using CalneDor.Core.Pictures;

namespace CalneDor.SharpStitch
{
  /// <summary>
  /// Defines a blender.
  /// </summary>
  /// <remarks>
  /// Implementation notes:
  /// Every blender should report its progress via the
  /// <see cref="EventArgs"/> property like it is done in
  /// <see cref="AverageBlender"/> for instance. Remember to set
  /// <see cref="ShowProgressEventArgs.Total"/> to a decent value.
  /// Do not forget to declare the blender in <see cref="BlenderType"/> as well.
  /// </remarks>
  public abstract class Blender : Job
  {
    private readonly int nodeIndexNew;
    private readonly Picture pictureImageRender;
    private readonly Picture pictureImageWeight;
    private readonly Picture pictureImageLabel;
    private readonly Canvas canvas;
    private readonly ReprojectionData reprojectionData;
    private readonly Projection projection;
    private readonly Size sizeImage;
    private readonly Rectangle boundsOverlapCanvas;
    private readonly Rectangle boundsOverlapImage;
    /// <summary>
    /// A set, so adding the same node index twice keeps one entry.
    /// </summary>
    private readonly ICollection<ushort> nodeIndicesUpdated = new HashSet<ushort>();

    #region Construction

    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    /// <param name="nodeIndexNew">
    /// The index of the node.
    /// </param>
    /// <param name="pictureImageRender">
    /// The pictureImage that should be added to <see cref="Canvas"/>.
    /// </param>
    /// <param name="pictureImageWeight">
    /// The pictureImageWeight used for feathering.
    /// </param>
    /// <param name="pictureImageLabel">
    /// The pictureImageLabel.
    /// </param>
    /// <param name="canvas">
    /// The <see cref="Canvas"/>.
    /// </param>
    /// <param name="reprojectionData">
    /// The reprojection data that is used for stitching
    /// <paramref name="pictureImageRender"/> to
    /// <paramref name="canvas"/>.
    /// </param>
    /// <param name="projection">
    /// The expected projection of <paramref name="canvas"/> and the blended
    /// output.
    /// </param>
    /// <param name="imageSize">
    /// The size of the images within the node file.
    /// </param>
    /// <param name="boundsOverlapCanvas">
    /// The bounds of the overlap on <see cref="Canvas"/>.
    /// </param>
    /// <param name="boundsOverlapImage">
    /// The bounds of the overlap within <paramref name="pictureImageRender"/>.
    /// </param>
    protected Blender(int nodeIndexNew,
      Picture pictureImageRender, Picture pictureImageWeight,
      Picture pictureImageLabel, Canvas canvas,
      ReprojectionData reprojectionData, Projection projection, Size imageSize,
      Rectangle boundsOverlapCanvas, Rectangle boundsOverlapImage)
    {
      // The arguments are stored unchecked. Validation happens only in FromType, so a subclass
      // constructed directly bypasses it.
      this.nodeIndexNew = nodeIndexNew;
      this.pictureImageRender = pictureImageRender;
      this.pictureImageWeight = pictureImageWeight;
      this.pictureImageLabel = pictureImageLabel;
      this.canvas = canvas;
      this.reprojectionData = reprojectionData;
      this.projection = projection;
      this.sizeImage = imageSize;
      this.boundsOverlapCanvas = boundsOverlapCanvas;
      this.boundsOverlapImage = boundsOverlapImage;
    }

    #endregion

    #region Functions

    /// <summary>
    /// Initializes a new instance of type <see cref="Blender"/>.
    /// </summary>
    /// <param name="type">
    /// The <see cref="BlenderType"/> of the instance to create.
    /// </param>
    /// <param name="nodeIndexNew">
    /// The index of the node.
    /// </param>
    /// <param name="pictureImageRender">
    /// The pictureImage that should be added to <see cref="Canvas"/>.
    /// </param>
    /// <param name="pictureImageWeight">
    /// The pictureImageWeight used for feathering.
    /// </param>
    /// <param name="pictureImageLabel">
    /// The pictureImageLabel.
    /// </param>
    /// <param name="canvas">
    /// The <see cref="Canvas"/>.
    /// </param>
    /// <param name="reprojectionData">
    /// The reprojection data that is used for stitching
    /// <paramref name="pictureImageRender"/> to
    /// <paramref name="canvas"/>.
    /// </param>
    /// <param name="projection">
    /// The expected projection of <paramref name="canvas"/> and the blended
    /// output.
    /// </param>
    /// <param name="imageSize">
    /// The size of the images within the node file.
    /// </param>
    /// <param name="boundsOverlapCanvas">
    /// The bounds of the overlap on <see cref="Canvas"/>.
    /// </param>
    /// <param name="boundsOverlapImage">
    /// The bounds of the overlap within <paramref name="pictureImageRender"/>.
    /// </param>
    /// <returns>
    /// The new blender, or null if <paramref name="type"/> equals
    /// <see cref="BlenderType.None"/>.
    /// </returns>
    /// <exception cref="ArgumentException">
    /// <para>
    /// <paramref name="nodeIndexNew"/> is less than zero.
    /// </para>
    /// <para>
    /// - or -
    /// </para>
    /// <para>
    /// <paramref name="boundsOverlapCanvas"/> is not completely within the
    /// bounds of the <paramref name="canvas"/>.
    /// </para>
    /// <para>
    /// - or -
    /// </para>
    /// <para>
    /// <paramref name="boundsOverlapImage"/> is not completely within the
    /// area of the image.
    /// </para>
    /// </exception>
    /// <exception cref="ArgumentEqualityException">
    /// The size of <paramref name="boundsOverlapCanvas"/> is not equal to the
    /// size of <paramref name="boundsOverlapImage"/>.
    /// </exception>
    /// <exception cref="ApplicationException">
    /// <paramref name="type"/> is invalid.
    /// </exception>
    /// <exception cref="ArgumentNullException">
    /// <para>
    /// <paramref name="pictureImageRender"/> is null.
    /// </para>
    /// <para>
    /// - or -
    /// </para>
    /// <para>
    /// <paramref name="pictureImageWeight"/> is null.
    /// </para>
    /// <para>
    /// - or -
    /// </para>
    /// <para>
    /// <paramref name="pictureImageLabel"/> is null.
    /// </para>
    /// <para>
    /// - or -
    /// </para>
    /// <para>
    /// <paramref name="canvas"/> is null.
    /// </para>
    /// <para>
    /// - or -
    /// </para>
    /// <para>
    /// <paramref name="reprojectionData"/> is null.
    /// </para>
    /// <para>
    /// - or -
    /// </para>
    /// <para>
    /// <paramref name="projection"/> is null.
    /// </para>
    /// </exception>
    /// <exception cref="ArgumentSizeException">
    /// <para>
    /// <paramref name="imageSize"/> contains at least one zero dimension.
    /// </para>
    /// <para>
    /// - or -
    /// </para>
    /// <para>
    /// <paramref name="boundsOverlapCanvas"/> is an empty rectangle.
    /// </para>
    /// <para>
    /// - or -
    /// </para>
    /// <para>
    /// <paramref name="boundsOverlapImage"/> is an empty rectangle.
    /// </para>
    /// </exception>
    public static Blender FromType(BlenderType type, int nodeIndexNew,
      Picture pictureImageRender, Picture pictureImageWeight,
      Picture pictureImageLabel, Canvas canvas,
      ReprojectionData reprojectionData, Projection projection,
      Size imageSize, Rectangle boundsOverlapCanvas,
      Rectangle boundsOverlapImage)
    {
      // All arguments are validated before the type is looked at, so even BlenderType.None throws
      // on bad input.
      Checks.CheckTrue(nodeIndexNew >= 0, "nodeIndexNew");
      Checks.CheckNotNull(pictureImageRender, "pictureImageRender");
      Checks.CheckNotNull(pictureImageWeight, "pictureImageWeight");
      Checks.CheckNotNull(pictureImageLabel, "pictureImageLabel");
      Checks.CheckNotNull(canvas, "canvas");
      // The null check on canvas must run before this line, which reads its Width and Height.
      // Contains requires the overlap to lie wholly inside the canvas; Right is exclusive, so an
      // overlap at X 90 with width 10 fits a canvas 100 wide.
      Checks.CheckTrue(
        new Rectangle(0, 0, canvas.Width, canvas.Height).
          Contains(boundsOverlapCanvas),
        "boundsOverlapCanvas");
      // The overlap is checked against the render picture's own dimensions, not imageSize. This
      // also relies on the null check on pictureImageRender above.
      Checks.CheckTrue(
        new Rectangle(0, 0, pictureImageRender.Width, pictureImageRender.Height).
          Contains(boundsOverlapImage),
        "boundsOverlapImage");
      Checks.CheckNotNull(reprojectionData, "reprojectionData");
      Checks.CheckNotNull(projection, "projection");
      Checks.CheckSize(imageSize, "imageSize");
      Checks.CheckRectangle(boundsOverlapCanvas, "boundsOverlapCanvas");
      Checks.CheckRectangle(boundsOverlapImage, "boundsOverlapImage");
      // The sizes must match because blenders walk both rectangles pixel by pixel in step.
      Checks.CheckEqual(boundsOverlapCanvas.Size, boundsOverlapImage.Size,
        "boundsOverlapCanvas", "boundsOverlapImage");

      switch (type)
      {
        case BlenderType.None:
          // Callers must be ready for a null result when no blending is requested.
          return null;

        case BlenderType.Average:
          return new AverageBlender(nodeIndexNew, pictureImageRender,
            pictureImageWeight, pictureImageLabel, canvas, reprojectionData,
            projection, imageSize, boundsOverlapCanvas, boundsOverlapImage);

        // TwoBand is served by FastBlurBlender and Multiband by PyramidBlender.
        case BlenderType.TwoBand:
          return new FastBlurBlender(nodeIndexNew, pictureImageRender,
            pictureImageWeight, pictureImageLabel, canvas, reprojectionData,
            projection, imageSize, boundsOverlapCanvas, boundsOverlapImage);

        case BlenderType.Multiband:
          return new PyramidBlender(nodeIndexNew, pictureImageRender,
            pictureImageWeight, pictureImageLabel, canvas, reprojectionData,
            projection, imageSize, boundsOverlapCanvas, boundsOverlapImage);

        // Any value without a case, such as an integer cast to BlenderType, ends up here.
        default:
          throw new ApplicationException(string.Format(SharpStitchMessages.BlenderUnknown, type));
      }
    }

    /// <summary>
    /// Runs blending process.
    /// </summary>
    /// <inheritdoc/>
    protected override void Run()
    {
      // Debug dumps are written only above the Timing level and are named by node index. The dumps
      // before and after come from the same picture, so any in-place changes BlendImage makes to
      // the render data show in the second file.
      if (DebugUtils.DebugLevel > DebugLevel.Timing)
      {
        pictureImageRender.SaveImage(
          String.Format(SharpStitchMessages.DebugPathBlender,
            ((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path, nodeIndexNew),
          SupportedImageFormat.Ppm,
          BitDepth.Bpp16);
      }

      // The raw 16-bit arrays are passed, so BlendImage works on the picture and canvas data
      // directly rather than on copies.
      BlendImage(
        this.pictureImageRender.Data16, this.pictureImageWeight.Data16,
        this.pictureImageLabel.Data16, this.canvas.PictureRender.Data16,
        this.canvas.PictureWeight.Data16, this.canvas.PictureLabel.Data16,
        this.boundsOverlapCanvas,
        this.boundsOverlapImage);

      if (DebugUtils.DebugLevel > DebugLevel.Timing)
      {
        pictureImageRender.SaveImage(
          String.Format(SharpStitchMessages.DebugPathBlended,
            ((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path, nodeIndexNew),
          SupportedImageFormat.Ppm,
          BitDepth.Bpp16);
      }
    }

    /// <summary>
    /// Blends an image into a canvas.
    /// </summary>
    /// <param name="dataImageRender">
    /// The render data of the image to add.
    /// </param>
    /// <param name="dataImageWeight">
    /// The weight data of the image to add.
    /// </param>
    /// <param name="dataImageLabel">
    /// The label data of the image to add.
    /// </param>
    /// <param name="dataCanvasRender">
    /// The render data of the canvas to add the image to.
    /// </param>
    /// <param name="dataCanvasWeight">
    /// The weight data of the canvas to add the image to.
    /// </param>
    /// <param name="dataCanvasLabel">
    /// The label data of the canvas to add the image to.
    /// </param>
    /// <param name="boundsOverlapCanvas">
    /// The bounds of the overlap on the canvas.
    /// </param>
    /// <param name="boundsOverlapImage">
    /// The bounds of the overlap on the image.
    /// </param>
    protected abstract void BlendImage(ushort[,,] dataImageRender,
      ushort[,,] dataImageWeight, ushort[,,] dataImageLabel,
      ushort[,,] dataCanvasRender, ushort[,,] dataCanvasWeight,
      ushort[,,] dataCanvasLabel, Rectangle boundsOverlapCanvas,
      Rectangle boundsOverlapImage);

    #endregion

    #region Properties

    /// <summary>
    /// Gets the collection of indices of the nodes that are updated by
    /// <see cref="BlendImage"/>.
    /// </summary>
    public ICollection<ushort> NodeIndicesUpdated
    {
      // The live set is returned, so changes made by callers affect this blender's set.
      get { return nodeIndicesUpdated; }
    }

    /// <summary>
    /// Gets the index of the node.
    /// </summary>
    protected int NodeIndexNew
    {
      get { return nodeIndexNew; }
    }

    /// <summary>
    /// Gets the <see cref="ReprojectionData"/>.
    /// </summary>
    protected ReprojectionData ReprojectionData
    {
      get { return reprojectionData; }
    }

    /// <summary>
    /// Gets the expected projection of <see cref="Canvas"/> and the blended
    /// output.
    /// </summary>
    protected Projection Projection
    {
      get { return projection; }
    }

    /// <summary>
    /// Gets the size of the images within the node file.
    /// </summary>
    protected Size ImageSize
    {
      get { return sizeImage; }
    }

    #endregion
  }
}
