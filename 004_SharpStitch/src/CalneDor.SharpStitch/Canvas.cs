/*
 * Lays out the shared canvas for stitching a set of images. Measure projects each image on the
 * path into canvas space, with a spherical or a planar mapping depending on its transform, and
 * takes the union of those extents. Create then scales that union to fit a mosaic size, converts
 * each image's extent to clipped pixel bounds, and can allocate 16-bit render, weight and label
 * pictures of the scaled size. Measure's out values have the types Create takes as its first two
 * arguments. Crop later trims all three pictures to one rectangle. Dispose releases them and sets
 * them to null, and the picture properties then throw.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;

using ComponentOwl.Core;
using ComponentOwl.Core.Collections;

using CalneDor.Core.Pictures;

namespace CalneDor.SharpStitch
{
    /// <summary>
    /// Owns up to three pictures of equal size plus the per-image pixel bounds and the transform
    /// from output pixels to canvas coordinates; a canvas created without image data holds only the
    /// bounds and the transform.
    /// </summary>
    public sealed class Canvas : IDisposable
    {
        #region Private fields

        /// <summary>
        /// Three-plane RGB picture, 16 bits per sample; null when the canvas was created without
        /// image data or after Dispose.
        /// </summary>
        private Picture render;
        /// <summary>
        /// Single-plane gray picture of the same size as render.
        /// </summary>
        private Picture weight;
        /// <summary>
        /// Single-plane gray picture of the same size as render; the constructor fills every sample
        /// with UInt16.MaxValue.
        /// </summary>
        private Picture label;

        /// <summary>
        /// Keyed by the image index taken from the path; holds only images whose bounds overlap the
        /// scaled canvas with non-zero width and height, in output pixel coordinates.
        /// </summary>
        private readonly ReadOnlyDictionary<int, Rectangle> imageBounds;
        /// <summary>
        /// Maps output pixels back to the unscaled canvas coordinates that Measure produced: it
        /// divides by the scale and adds the canvas origin.
        /// </summary>
        private readonly AffineTransform imageCanvasTransform;

        /// <summary>
        /// Matches the value the constructor writes into every label sample, so a label pixel equal
        /// to this constant has not been written since construction.
        /// </summary>
        public const UInt16 LabelBackground = UInt16.MaxValue;

        #endregion Private fields

        #region Public properties

        public Picture PictureRender 
        { 
            // Throws ObjectDisposedException both after Dispose and when the canvas was created
            // with createImageData false, because both leave the field null.
            get 
            { 
                if (this.render is null) 
                    throw new ObjectDisposedException(GetType().Name);
                return this.render; 
            } 
        }

        public Picture PictureWeight 
        { 
            get 
            { 
                if (this.weight is null)
                    throw new ObjectDisposedException(GetType().Name);
                return this.weight; 
            } 
        }

        public Picture PictureLabel
        { 
            get
            {
                if (this.label is null)
                    throw new ObjectDisposedException(GetType().Name);
                return this.label;
            } 
        }

        public ReadOnlyDictionary<int, Rectangle> ImageBounds { get { return this.imageBounds; } }

        public AffineTransform TransformImageCanvas { get { return this.imageCanvasTransform; } }

        public int Width 
        { 
            // Unlike the picture properties, throws InvalidOperationException when render is null,
            // so a canvas without image data has no readable size.
            get 
            { 
                if (this.render is null) 
                    throw new InvalidOperationException(nameof(this.render));
                return this.render.Width; 
            } 
        }

        public int Height 
        { 
            get 
            { 
                if (this.render is null) 
                    throw new InvalidOperationException(nameof(this.render));
                return this.render.Height; 
            } 
        }

        public bool HasImageData { get { return this.render is not null; } }

        /// <summary>
        /// Trims the rendered, weight and label pictures to the bounds, after rendering.
        /// </summary>
        internal void Crop(Rectangle bounds)
        {
            // Each call disposes the picture it replaces, so any Picture previously read from the
            // properties must not be used afterwards; all three pictures must exist.
            this.render = Crop(this.render, bounds);
            this.weight = Crop(this.weight, bounds);
            this.label = Crop(this.label, bounds);
        }

        /// <summary>
        /// Copies a sub-rectangle into a new picture of the same color space and bit depth; bounds
        /// must lie inside the source, or the index into Data16 goes out of range.
        /// </summary>
        private static Picture Crop(Picture picture, Rectangle bounds)
        {
            Picture cropped = new Picture(picture.ColorSpace, picture.BitDepth, bounds.Width, bounds.Height);
            // Walks every plane and row of the target; with bounds (10, 5, 100, 50), target (p, 0,
            // 0) receives source (p, 5, 10) and target (p, 49, 99) receives source (p, 54, 109).
            for (int p = 0; p < picture.Planes; p++)
                for (int y = 0; y < bounds.Height; y++)
                    for (int x = 0; x < bounds.Width; x++)
                        cropped.Data16[p, y, x] = picture.Data16[p, bounds.Top + y, bounds.Left + x];
            picture.Dispose();
            return cropped;
        }

        #endregion Public properties

        #region Construction

        /// <summary>
        /// Private; instances come only from Create, which supplies the scaled pixel size, the
        /// clipped bounds and the pixel-to-canvas transform.
        /// </summary>
        private Canvas(int imageWidth, int imageHeight, ReadOnlyDictionary<int, Rectangle> imageBounds, AffineTransform imageCanvasTransform, bool createImageData)
        {
            if (createImageData)
            {
                this.render = new Picture(ColorSpace.Rgb, BitDepth.Bpp16, imageWidth, imageHeight);
                this.weight = new Picture(ColorSpace.Gray, BitDepth.Bpp16, imageWidth, imageHeight);
                this.label = new Picture(ColorSpace.Gray, BitDepth.Bpp16, imageWidth, imageHeight);
                label.Fill(UInt16.MaxValue);
            }
            this.imageBounds = imageBounds;
            this.imageCanvasTransform = imageCanvasTransform;
        }

        #endregion Construction

        #region Disposal

        public void Dispose()
        {
            // The render null check makes a second Dispose, or a Dispose on a canvas without image
            // data, return without touching the other fields.
            if (this.render is null)
                return;
            this.render.Dispose();
            this.weight.Dispose();
            this.label.Dispose();
            this.render = null;
            this.weight = null;
            this.label = null;
        }

        #endregion Disposal

        #region Measure

        /// <summary>
        /// Measures each path image's extent in unscaled canvas coordinates and returns both the
        /// per-image extents and their integer bounding rectangle.
        /// </summary>
        public static void Measure(ReadOnlyCollection<GraphNode> nodes, ReadOnlyCollection<PathNode> path, ReadOnlyDictionary<int, Transform> transforms,
            double focalLength, ProjectionSettings projectionSettings,
            out Rectangle canvasBounds, out ReadOnlyDictionary<int, RectangleF> imageBoundsCanvas)
        {
            Checks.CheckCollection(nodes, nameof(nodes));
            Checks.CheckCollection(path, nameof(path));
            Checks.CheckCollection(transforms, nameof(transforms));
            Checks.CheckTrue(FieldOfView.IsValidFocalLength(focalLength), nameof(focalLength));
            Checks.CheckNotNull(projectionSettings, nameof(projectionSettings));
            
            Dictionary<Int32, RectangleF> imageBoundsCanvasDict = new Dictionary<Int32, RectangleF>();
            // Only images listed in the path are measured, even when transforms holds more
            // entries; a path that repeats an index makes Dictionary.Add throw.
            foreach (PathNode pathNode in path)
            {
                Int32 index = pathNode.IndexCurrent;
                GraphNode node = nodes[index];
                Transform transform = transforms[index];
                // A Rotation transform places the image on a sphere that is then projected, so its
                // extent depends on the focal length and projection settings; every other
                // transform type maps points in the plane.
                RectangleF imageBoundsC = (transform.Type == TransformType.Rotation ?
                    MeasureImageExtentCanvasSpherical(focalLength, node, transform, projectionSettings) : 
                    MeasureImageExtentCanvasPlanar(node, transform));
                imageBoundsCanvasDict.Add(index, imageBoundsC);
            }

            Single minY = Single.MaxValue;
            Single maxY = Single.MinValue;
            Single minX = Single.MaxValue;
            Single maxX = Single.MinValue;

            foreach (RectangleF bounds in imageBoundsCanvasDict.Values)
            {
                minY = Math.Min(minY, bounds.Top);
                maxY = Math.Max(maxY, bounds.Bottom);
                minX = Math.Min(minX, bounds.Left);
                maxX = Math.Max(maxX, bounds.Right);
            }
            Single width = maxX - minX;
            Single height = maxY - minY;
            // Left and top are floored and width and height rounded up; for minX -10.4 and maxX
            // 200.2 the width 210.6 gives X -11 and Width 211.
            canvasBounds = new Rectangle((Int32)Math.Floor(minX), (Int32)Math.Floor(minY), (Int32)Math.Ceiling(width), (Int32)Math.Ceiling(height));
            imageBoundsCanvas = new ReadOnlyDictionary<Int32, RectangleF>(imageBoundsCanvasDict);
        }

        #endregion Measure

        #region Create

        /// <summary>
        /// Turns Measure's unscaled results into a canvas whose pixel size fits the mosaic size
        /// while keeping the aspect ratio.
        /// </summary>
        public static Canvas Create(Rectangle canvasBounds, ReadOnlyDictionary<int, RectangleF> imageBoundsCanvas, MosaicSize mosaicSize,
            ReadOnlyCollection<GraphNode> nodes, ReadOnlyCollection<PathNode> path, ReadOnlyDictionary<int, Transform> transforms,
            Double focalLength, ProjectionSettings projectionSettings, 
            Boolean createImageData)
        {
            Checks.CheckFalse(canvasBounds.IsEmpty, nameof(canvasBounds));
            Checks.CheckCollection(imageBoundsCanvas, nameof(imageBoundsCanvas));

            Checks.CheckCollection(nodes, nameof(nodes));
            Checks.CheckCollection(path, nameof(path));
            Checks.CheckCollection(transforms, nameof(transforms));
            Checks.CheckTrue(FieldOfView.IsValidFocalLength(focalLength), nameof(focalLength));
            Checks.CheckNotNull(projectionSettings, nameof(projectionSettings));

            // A relative size multiplies the measured extent and an absolute one is taken as
            // pixels; for a 2000 by 1000 canvas, width relative 0.5 and height absolute 800 give
            // limits 1000 and 800, scale min(0.5, 0.8) = 0.5 and a 1000 by 500 canvas.
            Single maxCanvasWidth = mosaicSize.IsWidthRelative ? (canvasBounds.Width * mosaicSize.Width) : mosaicSize.Width;
            Single maxCanvasHeight = mosaicSize.IsHeightRelative ? (canvasBounds.Height * mosaicSize.Height) : mosaicSize.Height;
            Double scale = Math.Min((Double)maxCanvasWidth / canvasBounds.Width, (Double)maxCanvasHeight / canvasBounds.Height);
            
            Double canvasWidth = canvasBounds.Width * scale;
            Double canvasHeight = canvasBounds.Height * scale;

            // Stored on the canvas and used by the debug output; with A11 and A22 as scale and Tx,
            // Ty as offset it undoes canvasImageTransform below.
            AffineTransform imageCanvasTransform = new()
            {
                A11 = 1 / scale,
                A22 = 1 / scale,
                Tx = canvasBounds.Left,
                Ty = canvasBounds.Top
            };
            // Used only inside this method, to move each image's extent from canvas coordinates
            // into output pixels: subtract the canvas origin, then scale.
            AffineTransform canvasImageTransform = new()
            {
                A11 = scale,
                A22 = scale,
                Tx = -canvasBounds.Left * scale,
                Ty = -canvasBounds.Top * scale
            };

            Dictionary<int, Rectangle> imageBoundsDict = new();

            foreach (KeyValuePair<Int32, RectangleF> pair in imageBoundsCanvas)
            {
                Int32 index = pair.Key;
                RectangleF baseBounds = pair.Value;
                // W is 1 so the point is homogeneous and picks up the translation of the
                // transform.
                Point basePoint00 = new(baseBounds.Left, baseBounds.Top, 1);
                Point canvasPoint00 = canvasImageTransform.TransformPoint(basePoint00);
                // An image whose top-left corner lies at or past the right or bottom edge cannot
                // overlap the canvas and gets no entry.
                if (canvasPoint00.X >= canvasWidth || canvasPoint00.Y >= canvasHeight) // Bottom-Right
                    continue;
                Point basePoint11 = new(baseBounds.Right, baseBounds.Bottom, 1);
                Point canvasPoint11 = canvasImageTransform.TransformPoint(basePoint11);
                // Likewise an image whose bottom-right corner lies at or before the left or top
                // edge is dropped.
                if (canvasPoint11.X <= 0 || canvasPoint11.Y <= 0) // Top-Left
                    continue;
                // The remaining images are clamped to the canvas so their pixel bounds never reach
                // outside the pictures.
                canvasPoint00.X = Math.Max(canvasPoint00.X, 0);
                canvasPoint00.Y = Math.Max(canvasPoint00.Y, 0);
                canvasPoint11.X = Math.Min(canvasPoint11.X, canvasWidth);
                canvasPoint11.Y = Math.Min(canvasPoint11.Y, canvasHeight);
                // Floors the corner and rounds the size up; corners (3.6, 2.2) and (10.1, 8.0)
                // give Rectangle(3, 2, 7, 6).
                Rectangle imageBoundsC = new((Int32)Math.Floor(canvasPoint00.X), (Int32)Math.Floor(canvasPoint00.Y),
                    (Int32)Math.Ceiling(canvasPoint11.X - canvasPoint00.X), (Int32)Math.Ceiling(canvasPoint11.Y - canvasPoint00.Y));
                // Rounding can still give zero width or height; such images are dropped, so
                // ImageBounds may have fewer entries than imageBoundsCanvas.
                if (imageBoundsC.Width == 0 || imageBoundsC.Height == 0)
                    continue;
                imageBoundsDict.Add(index, imageBoundsC);
            }

            Canvas canvas = new((Int32)Math.Ceiling(canvasWidth), (Int32)Math.Ceiling(canvasHeight), 
                new ReadOnlyDictionary<Int32, Rectangle>(imageBoundsDict), imageCanvasTransform, createImageData);
            // Debug images are written only for canvases with pictures and when the debug level is
            // above Timing.
            if (DebugUtils.DebugLevel > DebugLevel.Timing && createImageData)
                WriteDebugData(canvas.Width, canvas.Height, focalLength, canvas.ImageBounds, canvas.TransformImageCanvas,
                    nodes, path, transforms, projectionSettings);
            return canvas;
        }

        #endregion Create

        #region Measure extent

        /// <summary>
        /// Maps the four corner pixels of every image with a transform onto the sphere, applies the
        /// given rotation, and returns the horizontal and vertical angle ranges they span.
        /// </summary>
        public static FieldOfView MeasureFovExtent(ReadOnlyCollection<GraphNode> nodes, ReadOnlyCollection<PathNode> path, ReadOnlyDictionary<Int32, Transform> transforms,
            double focalLength, Rotation rotation)
        {
            Checks.CheckCollection(nodes, nameof(nodes));
            Checks.CheckCollection(path, nameof(path));
            Checks.CheckCollection(transforms, nameof(transforms));
            Checks.CheckTrue(FieldOfView.IsValidFocalLength(focalLength), nameof(focalLength));

            // The ranges start at zero, so the result always includes angle zero even when all
            // corners lie on one side of it.
            Double minHAngle = 0, maxHAngle = 0;
            Double minVAngle = 0, maxVAngle = 0;
            Point[] corners = new Point[4];
            Point cornerSphereR = Point.Empty;
            Point cornerSphereL = Point.Empty;

            // Iterates transforms rather than a path, so every key must be a valid index into
            // nodes.
            foreach (KeyValuePair<Int32, Transform> transformPair in transforms)
            {
                Int32 index = transformPair.Key;
                Transform canvasTransform = transformPair.Value;
                GraphNode node = nodes[index];
                corners[0] = new Point(0, 0, 1);
                corners[1] = new Point(node.PictureWidthCurrent - 1, 0, 1);
                corners[2] = new Point(0, node.PictureHeightCurrent - 1, 1);
                corners[3] = new Point(node.PictureWidthCurrent - 1, node.PictureHeightCurrent - 1, 1);
                foreach (Point corner in corners)
                {
                    cornerSphereR = node.TransformImageCanvas.TransformPoint(corner);
                    cornerSphereL = FieldOfView.MultiplyLeftInverse(cornerSphereR, focalLength);
                    cornerSphereL = canvasTransform.TransformPoint(cornerSphereL);
                    cornerSphereL = Rotation.GetRotation3ExponentialMatrix(rotation.Yaw, rotation.Pitch, rotation.Roll).Multiply(cornerSphereL);
                    Projection.ToSphericalCoordinates(cornerSphereL, out Double hAngle, out Double vAngle);
                    minHAngle = Math.Min(minHAngle, hAngle);
                    maxHAngle = Math.Max(maxHAngle, hAngle);
                    minVAngle = Math.Min(minVAngle, vAngle);
                    maxVAngle = Math.Max(maxVAngle, vAngle);
                }
            }
            
            return new FieldOfView(maxHAngle - minHAngle, maxVAngle - minVAngle);
        }

        /// <summary>
        /// Takes the bounding box of an image's border pixels after the image-to-canvas transform
        /// and the image's own transform, then normalizes the homogeneous coordinate.
        /// </summary>
        private static RectangleF MeasureImageExtentCanvasPlanar(GraphNode node, Transform transform)
        {
            Point pointImage = Point.Empty;
            Point pointCanvas = Point.Empty;

            AffineTransform imageCanvasTransform = node.TransformImageCanvas;

            Int32 maxX = (node.PictureWidthCurrent - 1);
            Int32 maxY = (node.PictureHeightCurrent - 1);
            Point imageMin = new Point(Double.MaxValue, Double.MaxValue, 0);
            Point imageMax = new Point(Double.MinValue, Double.MinValue, 0);
            for (Int32 y = 0; y <= maxY; y++)
            {
                for (Int32 x = 0; x <= maxX; x++)
                {
                    // Interior pixels are skipped; a 640 by 480 image contributes 2 × 640 + 2 ×
                    // 478 = 2236 border points.
                    Boolean isInside = (x != 0 && y != 0 && x != maxX && y != maxY);
                    if (isInside)
                        continue;
                    pointImage.X = x;
                    pointImage.Y = y;
                    pointImage.W = 1;
                    pointCanvas = imageCanvasTransform.TransformPoint(pointImage);
                    pointCanvas = transform.TransformPoint(pointCanvas);
                    pointCanvas = pointCanvas.NormalizeHomogenous();
                    imageMin.X = Math.Min(imageMin.X, pointCanvas.X);
                    imageMax.X = Math.Max(imageMax.X, pointCanvas.X);
                    imageMin.Y = Math.Min(imageMin.Y, pointCanvas.Y);
                    imageMax.Y = Math.Max(imageMax.Y, pointCanvas.Y);
                }
            }
            // Adding 1 turns the span between the outermost pixel positions into a pixel count, so
            // a single-pixel image still has width 1.
            return new RectangleF((Single)imageMin.X, (Single)imageMin.Y, (Single)(imageMax.X - imageMin.X + 1), (Single)(imageMax.Y - imageMin.Y + 1));
        }

        /// <summary>
        /// Like the planar case, but each border pixel is lifted onto the sphere with the focal
        /// length, moved by the image transform, rotated by the projection rotation, and projected
        /// forward only if its angles fall inside the projection's maximum field of view.
        /// </summary>
        private static RectangleF MeasureImageExtentCanvasSpherical(Double focalLength, GraphNode node, Transform transform, ProjectionSettings projectionSettings)
        {
            Point pointImage = Point.Empty;
            Point pointCanvasIn = Point.Empty;
            Point pointCanvasOut = Point.Empty;

            AffineTransform imageCanvasTransform = node.TransformImageCanvas;

            Int32 maxX = (node.PictureWidthCurrent - 1);
            Int32 maxY = (node.PictureHeightCurrent - 1);

            Projection projection = Projection.FromType(projectionSettings.ProjectionType);

            Matrix invRotation = Rotation.GetRotation3EulerMatrix(projectionSettings.Rotation.Yaw, projectionSettings.Rotation.Pitch, projectionSettings.Rotation.Roll);

            FieldOfView fov = projection.GetMaximumFov(projectionSettings.DeformationFactor);
            // Half the maximum field of view on each side of zero, so a horizontal limit of 360
            // degrees accepts angles from -180 to 180.
            Double hArcOffset = fov.Horizontal * .5;
            Double vArcOffset = fov.Vertical * .5;

            Double xMin = Double.MaxValue;
            Double xMax = Double.MinValue;
            Double yMin = Double.MaxValue;
            Double yMax = Double.MinValue;

            for (Int32 y = 0; y <= maxY; y++)
            {
                for (Int32 x = 0; x <= maxX; x++)
                {
                    Boolean isInside = (x != 0 && y != 0 && x != maxX && y != maxY);
                    if (isInside)
                        continue;
                    pointImage.X = x;
                    pointImage.Y = y;
                    pointImage.W = 1;

                    pointCanvasIn = imageCanvasTransform.TransformPoint(pointImage);
                    pointCanvasOut = FieldOfView.MultiplyLeftInverse(pointCanvasIn, focalLength);
                    pointCanvasOut = transform.TransformPoint(pointCanvasOut);
                    pointCanvasOut = invRotation.Multiply(pointCanvasOut);
                    Projection.ToSphericalCoordinates(pointCanvasOut, out Double hAngle, out Double vAngle);
                    isInside = (hAngle >= -hArcOffset) && (hAngle <= hArcOffset) && (vAngle >= -vArcOffset) && (vAngle <= vArcOffset);
                    if (!isInside)
                        continue;
                    pointCanvasOut = projection.ProjectPointForward(pointCanvasOut, focalLength);
                    xMin = Math.Min(xMin, pointCanvasOut.X);
                    xMax = Math.Max(xMax, pointCanvasOut.X);
                    yMin = Math.Min(yMin, pointCanvasOut.Y);
                    yMax = Math.Max(yMax, pointCanvasOut.Y);
                }
            }
            // When no border point survives the field-of-view test the sentinels remain, and these
            // resets yield a 1 by 1 rectangle at the origin instead of an overflowing one.
            if (xMin.Equals(Double.MaxValue))
                xMin = 0;
            if (xMax.Equals(Double.MinValue))
                xMax = 0;
            if (yMin.Equals(Double.MaxValue))
                yMin = 0;
            if (yMax.Equals(Double.MinValue))
                yMax = 0;
            return new RectangleF((Single)xMin, (Single)yMin, (Single)(xMax - xMin + 1), (Single)(yMax - yMin + 1));
        }

        /// <summary>
        /// Clears the render picture to the given color and the weight picture; the label picture
        /// keeps its contents.
        /// </summary>
        public void Clear(Color color)
        {
            Checks.CheckFalse(color.IsEmpty, nameof(color));
            if (this.PictureRender is not null)
                this.PictureRender.Clear(color);
            this.PictureWeight.Clear();
        }

        #endregion Measure extent

        #region Debug

        /// <summary>
        /// Writes two PNG files named from the debug path prefix: one with the clipped bounds of
        /// each image as translucent rectangles, one with each image's outline reprojected onto the
        /// canvas.
        /// </summary>
        private static void WriteDebugData(Int32 width, Int32 height, Double focalLength, ReadOnlyDictionary<Int32, Rectangle> imageBounds, AffineTransform transformImageCanvas,
            ReadOnlyCollection<GraphNode> nodes, IEnumerable<PathNode> path, ReadOnlyDictionary<Int32, Transform> transforms,
            ProjectionSettings projectionSettings)
        {
            String prefix = ((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path;

            Bitmap bitmap = new(width, height, PixelFormat.Format32bppArgb);
            Graphics graphics = Graphics.FromImage(bitmap);
            graphics.SmoothingMode =  System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            graphics.Clear(Color.Black);
            // The axes mark where the canvas origin falls in output pixels, found through the
            // inverse of the pixel-to-canvas transform.
            DrawCoordinateSystem(graphics, width, height, (AffineTransform)transformImageCanvas.GetInverse());
            Brush boundsBrush = new SolidBrush(Color.FromArgb(32, Color.DarkGray));
            // Images that Create dropped have no bounds entry and are left out of both drawings.
            foreach (PathNode pathNode in path)
            {
                Int32 index = pathNode.IndexCurrent;
                if (!imageBounds.TryGetValue(index, out Rectangle bounds))
                    continue;
                graphics.FillRectangle(boundsBrush, bounds);
            }
            boundsBrush.Dispose();
            bitmap.Save(prefix + ".bounds.png", ImageFormat.Png);

            graphics.Clear(Color.Black);
            DrawCoordinateSystem(graphics, width, height, (AffineTransform)transformImageCanvas.GetInverse());
            Brush fovBrush = new SolidBrush(Color.FromArgb(64, Color.Gray));
            Pen fovPen = new Pen(Color.FromArgb(128, Color.Gray), 2);
            foreach (PathNode pathNode in path)
            {
                Int32 index = pathNode.IndexCurrent;
                if (!imageBounds.TryGetValue(index, out Rectangle bounds))
                    continue;
                GraphNode node = nodes[index];
                AffineTransform imageCanvasTransform = node.TransformImageCanvas;
                Transform canvasTransform = transforms[index];
                Int32 imageWidth = node.PictureWidthCurrent;
                Int32 imageHeight = node.PictureHeightCurrent;

                List<PointF> points = new();
                // The four loops trace the border clockwise (top, right, bottom, left), each
                // leaving out its last pixel so every corner appears once; a 4 by 3 image gives 3
                // + 2 + 3 + 2 = 10 points.
                for (Int32 x = 0; x < imageWidth - 1; x++)
                    points.Add(new PointF(x, 0));
                for (Int32 y = 0; y < imageHeight - 1; y++)
                    points.Add(new PointF(imageWidth - 1, y));
                for (Int32 x = 0; x < imageWidth - 1; x++)
                    points.Add(new PointF(imageWidth - 1 - x, imageHeight - 1));
                for (Int32 y = 0; y < imageHeight - 1; y++)
                    points.Add(new PointF(0, imageHeight - 1 - y));
                // Combines the image's transforms with the canvas transform and rotation so each
                // border point goes from image pixels to output pixels in one call per point.
                ReprojectionData reprojectionData = Projection.BuildReprojection(focalLength, imageCanvasTransform, transformImageCanvas, canvasTransform, projectionSettings.Rotation);
                Projection projection = Projection.FromType(projectionSettings.ProjectionType);
                for (Int32 i = 0; i < points.Count; i++)
                {
                    PointF point = points[i];
                    Point out00 = new Point(point.X, point.Y, 1);
                    Point out01 = projection.ReprojectForward(out00, reprojectionData);
                    points[i] = new PointF((Single)out01.X, (Single)out01.Y);
                }
                PointF[] fovPoints = points.ToArray();
                graphics.FillPolygon(fovBrush, fovPoints);
                graphics.DrawPolygon(fovPen, fovPoints);
            }
            fovBrush.Dispose();
            fovPen.Dispose();
            bitmap.Save(prefix + ".fov.png", ImageFormat.Png);

            graphics.Dispose();
            bitmap.Dispose();
        }

        /// <summary>
        /// Draws a full-width horizontal and a full-height vertical line through the point the
        /// transform maps the canvas origin to.
        /// </summary>
        private static void DrawCoordinateSystem(Graphics graphics, Int32 width, Int32 height, AffineTransform transform)
        {
            Pen pen = new Pen(Color.WhiteSmoke, 1.5f);
            Double x = 0;
            Double y = 0;
            Double z = 1;
            Point point = transform.TransformPoint(new Point(x, y, z));
            graphics.DrawLine(pen, 0, (Single)point.Y, width, (Single)point.Y);
            graphics.DrawLine(pen, (Single)point.X, 0, (Single)point.X, height);
            pen.Dispose();
        }

        #endregion
    }
}
