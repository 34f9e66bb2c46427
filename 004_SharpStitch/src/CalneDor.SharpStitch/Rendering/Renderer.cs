/*
 * Renders a set of reprojected pictures into a canvas's 16-bit render, weight and label layers,
 * then optionally draws picture borders and keypoint circles over the result. Run checks the
 * RendererData options and first walks the path nodes in order. For each selected node it
 * reprojects every canvas pixel of the node's image bounds back into the node's picture and
 * samples it. It then lets a mask maker and a blender adjust the result, and merges it into the
 * canvas so that each pixel keeps the node with the highest weight. Nodes that lose pixels are
 * flagged with UpdateMask, and Finish can crop the canvas to the fully covered rectangle of the
 * label layer.
 */
namespace CalneDor.SharpStitch
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using ComponentOwl.Core;
    using ComponentOwl.Core.Collections;
    using ComponentOwl.Core.Jobs;
    using CalneDor.Core;
    using CalneDor.Core.Math;
    using CalneDor.Core.Pictures;
    using CalneDor.Core.Pictures.ColorManagement;

    /// <summary>
    /// A Job that works on one canvas and one mosaic, both fixed at construction; the canvas layers
    /// are changed in place by Run and Finish.
    /// </summary>
    public sealed class Renderer : Job
    {
        /// <summary>
        /// Target whose PictureRender, PictureWeight and PictureLabel layers Run reads and
        /// overwrites, and whose ImageBounds gives the canvas box of each node.
        /// </summary>
        private readonly Canvas canvas;
        private readonly Mosaic mosaic;

        /// <summary>
        /// Rejects a null canvas or mosaic and a mosaic whose nodes, keypoints, edges, path or
        /// transforms collection is empty.
        /// </summary>
        public Renderer(Canvas canvas, Mosaic mosaic)
        {
            Checks.CheckNotNull(canvas, "canvas");
            Checks.CheckNotNull(mosaic, "mosaic");
            Checks.CheckTrue(mosaic.Nodes.Count > 0, "P is empty");
            Checks.CheckTrue(mosaic.Keypoints.Count > 0, "K is empty");
            Checks.CheckTrue(mosaic.Edges.Count > 0, "C is empty");
            Checks.CheckTrue(mosaic.Path.Count > 0, "O is empty");
            Checks.CheckTrue(mosaic.Transforms.Count > 0, "T is empty");

            this.canvas = canvas;
            this.mosaic = mosaic;
        }

        protected override void Run()
        {
            // EventArgs.Data must hold a RendererData; every option used below comes from it.
            Checks.CheckNotNull(EventArgs, "EventArgs");
            Checks.CheckType(EventArgs.Data, typeof(RendererData), "Data");
            RendererData m = (RendererData)EventArgs.Data;
            AffineTransform tImgCvsC = canvas.TransformImageCanvas;

            ushort[,,] rdata = canvas.PictureRender.Data16;
            ushort[,,] wdata = canvas.PictureWeight.Data16;
            ushort[,,] ldata = canvas.PictureLabel.Data16;

            ReadOnlyCollection<GraphNode> N = mosaic.Nodes;
            ReadOnlyDictionary<int, ReadOnlyCollection<Keypoint>> K = mosaic.Keypoints;
            var C = mosaic.Edges;
            ReadOnlyCollection<PathNode> O = mosaic.Path;
            ReadOnlyDictionary<int, Transform> T = mosaic.Transforms;

            Rotation rot = m.ProjectionSettings.Rotation;
            Projection f = Projection.FromType(m.ProjectionSettings.ProjectionType);
            Interpolator interp = Interpolator.FromType(m.InterpolatorType);

            // Maps a node's IndexCurrent to its position in O, so a label read from the canvas can
            // be turned back into its PathNode; Dictionary.Add throws if two path nodes share an
            // IndexCurrent.
            Dictionary<int, int> idxToOCanvasIndex = new Dictionary<int, int>();
            for (int k = 0; k < O.Count; k++)
            {
                idxToOCanvasIndex.Add(O[k].IndexCurrent, k);
            }

            // True when borders or keypoints are requested; it adds one progress step for the
            // overlay pass, and when false Run returns right after the mosaic pass.
            bool NoNodes = (m.RenderingOptions & (RenderingOptions.Borders | RenderingOptions.Keypoints)) != 0;

            // setting total count of the job
            EventArgs.Covered = 0;
            // Progress counts one step per path node plus the overlay step, and the loop below
            // subtracts the nodes the mosaic pass will skip, so Covered and Total meet at the end.
            EventArgs.Total = NoNodes ? (O.Count + 1) : (O.Count);

            foreach (PathNode node in O)
            {
                // Since && binds before ||, a node is skipped when it is not marked Render, or
                // when NodeIndices is non-empty and leaves it out; e.g. NodeIndices {2, 5} skips
                // node 3 even if Render is set.
                if (!node.Render || m.NodeIndices.Count != 0 && !m.NodeIndices.Contains(node.IndexCurrent))
                {
                    EventArgs.Total--;
                }
            }

            // image rendering
            if (m.BackgroundColor != Color.Black)
            {
                // A black background leaves the render layer as it is; any other colour fills it
                // first.
                canvas.PictureRender.Clear(m.BackgroundColor);
            }

            if ((m.RenderingOptions & RenderingOptions.Mosaic) == RenderingOptions.Mosaic)
            {
                // Nodes are drawn in path order, and later nodes only replace pixels where their
                // weight is strictly higher, so the order decides ties.
                for (int l = 0; l < O.Count; l++)
                {
                    PathNode oNode = O[l];

                    if (!oNode.Render)
                    {
                        continue;
                    }

                    int nodeInd = oNode.IndexCurrent;
                    // An empty NodeIndices set means every renderable node is drawn.
                    if (m.NodeIndices.Count != 0 && !m.NodeIndices.Contains(nodeInd))
                    {
                        continue;
                    }

                    Rectangle imageBound = Rectangle.Empty;
                    double scale = 0;
                    Point pointCanvas = Point.Empty;
                    Point pointImage = Point.Empty;

                    Rectangle mosaicBounds = Rectangle.Empty;
                    Rectangle mosaicBoundsOffset = Rectangle.Empty;

                    // A node with no entry in canvas.ImageBounds draws nothing but still counts as
                    // a finished progress step.
                    if (canvas.ImageBounds.TryGetValue(nodeInd, out imageBound))
                    {
                        GraphNode node = N[nodeInd];
                        AffineTransform tImgCvsN = node.TransformImageCanvas;
                        Transform transform = T[nodeInd];

                        // Bundles focal length, node and canvas transforms, node transform and the
                        // view rotation; the same data drives the per-pixel inverse reprojection
                        // and is handed to the mask maker and the blender.
                        ReprojectionData data = Projection.BuildReprojection(
                            mosaic.FocalLength, tImgCvsN, tImgCvsC, transform, rot);

                        bool shouldDisposePicture = false;

                        // A picture that is not yet loaded is loaded here at the reciprocal of the
                        // canvas transform's A11 and unloaded again once this node is done; a
                        // picture loaded before Run stays loaded.
                        if (!node.IsPictureLoaded)
                        {
                            node.LoadPicture(1 / canvas.TransformImageCanvas.A11, BitDepth.Bpp16);
                            shouldDisposePicture = true;
                        }
                        scale = node.Scale;

                        int imgW = node.Picture.Width;
                        int imgH = node.Picture.Height;
                        ushort[,,] imgData = node.Picture.Data16;

                        // Gain compensation needs both the option flag and calibration parameters;
                        // it changes the node's picture data before any sampling.
                        if ((m.RenderingOptions & RenderingOptions.ApplyGainCompensation) != 0 && mosaic.CalibrationParameters != null)
                            Calibrator.CalibratePicture(
                                node.Index, node.Picture, mosaic.CalibrationParameters);

                        // Three work pictures sized to the image bounds, indexed with xP = x -
                        // Left and yP = y - Top: colour, weight (fromPic) and the source label of
                        // each pixel (toPic).
                        Picture pic = new Picture(ColorSpace.Rgb, BitDepth.Bpp16, imageBound.Width, imageBound.Height);
                        Picture fromPic = new Picture(ColorSpace.Gray, BitDepth.Bpp16, imageBound.Width, imageBound.Height);
                        Picture toPic = new Picture(ColorSpace.Gray, BitDepth.Bpp16, imageBound.Width, imageBound.Height);

                        ushort[,,] pdata = pic.Data16;
                        ushort[,,] frompdata = fromPic.Data16;
                        ushort[,,] topdata = toPic.Data16;

                        // wbounds, top, bottom, left and right gather the canvas box of already
                        // labelled pixels, and wp gathers the labels of nodes drawn earlier that
                        // appear inside this node's bounds.
                        bool wbounds = false;
                        HashSet<ushort> wp = new HashSet<ushort>();
                        ushort lasti = ushort.MaxValue;

                        int top       = Int32.MaxValue;
                        int bottom    = Int32.MinValue;
                        int left      = Int32.MaxValue;
                        int right     = Int32.MinValue;

                        for (int y = imageBound.Top, yP = 0; y < imageBound.Bottom; y++, yP++)
                        {
                            for (int x = imageBound.Left, xP = 0; x < imageBound.Right; x++, xP++)
                            {
                                pointCanvas.X = x;
                                pointCanvas.Y = y;
                                pointCanvas.W = 1;

                                // An empty result means the canvas pixel has no source point in
                                // this picture; such pixels keep the current canvas colour with
                                // weight 0 and no label.
                                pointImage = f.ReprojectInverse(pointCanvas, data);

                                if (!pointImage.IsEmpty)
                                {
                                    // The reprojected point is scaled by node.Scale to address the
                                    // loaded picture, whose size may differ from the original.
                                    pointImage = new Point(
                                        pointImage.X * scale, pointImage.Y * scale, 1);
                                    // Only points strictly inside the picture are sampled, with
                                    // each of the three channels interpolated separately; e.g.
                                    // with imgW 800, X = 0 or X = 800 falls back to the canvas
                                    // colour.
                                    if (pointImage.X > 0 && pointImage.Y > 0 && pointImage.X < imgW && pointImage.Y < imgH)
                                    {
                                        ushort valr = interp.GetValue16(imgData, 0, pointImage.X, pointImage.Y, imgW, imgH);
                                        ushort valg = interp.GetValue16(imgData, 1, pointImage.X, pointImage.Y, imgW, imgH);
                                        ushort valb = interp.GetValue16(imgData, 2, pointImage.X, pointImage.Y, imgW, imgH);
                                        pdata[0, yP, xP] = valr;
                                        pdata[1, yP, xP] = valg;
                                        pdata[2, yP, xP] = valb;
                                        frompdata[0, yP, xP] = ushort.MaxValue;
                                        topdata[0, yP, xP] = (ushort)nodeInd;
                                    }
                                    else
                                    {
                                        pdata[0, yP, xP] = rdata[0, y, x];
                                        pdata[1, yP, xP] = rdata[1, y, x];
                                        pdata[2, yP, xP] = rdata[2, y, x];
                                        frompdata[0, yP, xP] = 0;
                                        topdata[0, yP, xP] = ushort.MaxValue;
                                    }

                                    // ushort.MaxValue in the label layer marks a pixel no node has
                                    // claimed; any other value is the index of the node that owns
                                    // it.
                                    if (ldata[0, y, x] != ushort.MaxValue)
                                    {
                                        if (wbounds)
                                        {
                                            top = Math.Min(top, y);
                                            bottom = Math.Max(bottom, y);
                                            left = Math.Min(left, x);
                                            right = Math.Max(right, x);
                                        }
                                        else
                                        {
                                            wbounds = true;
                                            top = y;
                                            bottom = y;
                                            left = x;
                                            right = x;
                                        }

                                        ushort indi = ldata[0, y, x];
                                        // lasti only skips a label equal to the one just added;
                                        // the HashSet removes all other repeats.
                                        if (!(indi == ushort.MaxValue || indi == lasti))
                                        {
                                            wp.Add(indi);
                                            lasti = indi;
                                        }
                                    }
                                }
                                else
                                {
                                    pdata[0, yP, xP] = rdata[0, y, x];
                                    pdata[1, yP, xP] = rdata[1, y, x];
                                    pdata[2, yP, xP] = rdata[2, y, x];
                                    frompdata[0, yP, xP] = 0;
                                    topdata[0, yP, xP] = ushort.MaxValue;
                                }
                            }
                        }
                        if (wbounds)
                        {
                            // Right and bottom are inclusive, hence the +1; e.g. labelled x from
                            // 120 to 139 gives width 20, and with imageBound.Left 100 the offset
                            // rectangle starts at x 20.
                            int width = right - left + 1;
                            int height = bottom - top + 1;

                            mosaicBounds = new Rectangle(left, top, width, height);
                            mosaicBoundsOffset = new Rectangle(left - imageBound.Left, top - imageBound.Top, width, height);
                        }
                        else
                        {
                            mosaicBounds = Rectangle.Empty;
                            mosaicBoundsOffset = Rectangle.Empty;
                        }

                        if (m.MaskMakerType != MaskMakerType.None)
                        {
                            // The mask maker receives the work pictures, the overlapping labels
                            // and the reprojection, and may rewrite the weights and labels of this
                            // node's pixels before they are merged.
                            MaskMaker maskMaker = MaskMaker.CreateMaskMaker(m.MaskMakerType, nodeInd, wp, pic, fromPic, toPic, this.canvas, data, f, imageBound, new Size(imgW, imgH), scale);
                            JobResult res = maskMaker.Start(null);

                            // A failed mask maker ends Run with its result, leaving later nodes
                            // undrawn and the canvas holding only the nodes merged so far.
                            if (res.Type != JobResultType.Succeeded)
                            {
                                this.EventArgs.Result = res;
                                pic.Dispose();
                                fromPic.Dispose();
                                return;
                            }

                            // linearize: stretch this picture's weights over the full range
                            if ((m.RenderingOptions & RenderingOptions.ApplyMaskLinearization) != 0)
                                fromPic.Normalize();
                        }

                        // Blending runs only when some pixel in the bounds already carries a
                        // label, since mosaicBounds is empty otherwise.
                        if (wbounds && m.BlenderType != BlenderType.None)
                        {
                            Blender blender = Blender.FromType(m.BlenderType, nodeInd, pic, fromPic, toPic, this.canvas, data, f, new Size(imgW, imgH), mosaicBounds, mosaicBoundsOffset);
                            JobResult res = blender.Start(m.BlenderData);
                            if (res.Type != JobResultType.Succeeded)
                            {
                                this.EventArgs.Result = res;
                                pic.Dispose();
                                fromPic.Dispose();
                                return;
                            }
                        }

                        // Collects the nodes that lose at least one pixel to this node, so their
                        // masks can be rebuilt later.
                        HashSet<ushort> wpi = new HashSet<ushort>();
                        // Labels are stored as ushort, so node indices must stay below
                        // ushort.MaxValue, which marks unclaimed pixels.
                        ushort index = (ushort)nodeInd;

                        lasti = ushort.MaxValue;

                        // Copies the whole work colour picture back, then merges weight and label
                        // only where toPic, as left by mask maker and blender, names a source.
                        for (int y = imageBound.Top, yP = 0; y < imageBound.Bottom; y++, yP++)
                        {
                            for (int x = imageBound.Left, xP = 0; x < imageBound.Right; x++, xP++)
                            {
                                rdata[0, y, x] = pdata[0, yP, xP];
                                rdata[1, y, x] = pdata[1, yP, xP];
                                rdata[2, y, x] = pdata[2, yP, xP];
                                if (topdata[0, yP, xP] != ushort.MaxValue)
                                {
                                    ushort wval = frompdata[0, yP, xP];
                                    // An unclaimed pixel is taken regardless of weight, even a
                                    // weight of 0.
                                    if (ldata[0, y, x] == ushort.MaxValue)
                                    {
                                        wdata[0, y, x] = wval;
                                        ldata[0, y, x] = index;
                                    }
                                    else
                                    {
                                        ushort wcurr = wdata[0, y, x];
                                        // Only a strictly higher weight takes over; e.g. existing
                                        // weight 20000 for node 3 against 30000 for node 5 gives
                                        // the pixel to 5 and flags 3, while equal weights keep
                                        // node 3.
                                        if (wval > wcurr)
                                        {
                                            wdata[0, y, x] = wval;
                                            ushort indi = ldata[0, y, x];
                                            if (!(indi == ushort.MaxValue || indi == lasti))
                                            {
                                                wpi.Add(indi);
                                                lasti = indi;
                                            }
                                            ldata[0, y, x] = index;
                                        }
                                    }
                                }
                            }
                        }

                        // Every label in wpi must be the IndexCurrent of some path node, or the
                        // lookup throws.
                        foreach (ushort ni in wpi)
                        {
                            PathNode oNodeNoMask = O[idxToOCanvasIndex[ni]];
                            oNodeNoMask.UpdateMask = true;
                        }

                        // At full debug level the render, a weight copy and the label layer are
                        // saved after each node, with the loop position in the file names.
                        if (DebugUtils.DebugLevel >= DebugLevel.Full)
                        {
                            canvas.PictureRender.SaveImage(
                                System.IO.Path.Combine(
                                    ((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path,
                                    "current.png"), SupportedImageFormat.Png, BitDepth.Bpp8);

                            Picture currw = (Picture)canvas.PictureWeight.Clone();
                            ushort[,,] cm = currw.Data16;
                            // mx is the largest weight among labelled pixels and is given to
                            // Normalize as the upper end, so the saved weight image uses the range
                            // actually in use.
                            ushort mx = 0;
                            for (int y = 0; y < canvas.Height; y++)
                            {
                                for (int x = 0; x < canvas.Width; x++)
                                {
                                    if (ldata[0, y, x] == ushort.MaxValue)
                                    {
                                        continue;
                                    }
                                    ushort v = cm[0, y, x];
                                    if (v > mx)
                                    {
                                        mx = v;
                                    }
                                }
                            }
                            currw.Normalize(0, mx);
                            currw.SaveImage(
                                System.IO.Path.Combine(
                                    ((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path,
                                    String.Format(@"weights-{0}.png", l)), SupportedImageFormat.Png, BitDepth.Bpp8);
                            currw.Dispose();

                            canvas.PictureLabel.SaveImage(
                                System.IO.Path.Combine(
                                    ((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path,
                                    String.Format(@"labels-{0}.png", l)), SupportedImageFormat.Png, BitDepth.Bpp8);
                        }

                        pic.Dispose();
                        fromPic.Dispose();

                        if (shouldDisposePicture)
                        {
                            node.UnloadPicture();
                        }
                    }

                    // A stop request ends Run before this node's progress step is counted and
                    // before the overlay pass.
                    if (CheckStop())
                    {
                        return;
                    }

                    EventArgs.Covered += 1;
                    base.PerformShowProgress();
                }
            }

            if (!NoNodes)
            {
                return;
            }
            // The overlay is drawn on a Bitmap copy of the render layer with GDI+ and copied back
            // at the end.
            Bitmap bmp = canvas.PictureRender.ToBitmap();
            Graphics grfx = Graphics.FromImage(bmp);
            grfx.SmoothingMode = SmoothingMode.HighQuality;

            // image borders
            if ((m.RenderingOptions & RenderingOptions.Borders) == RenderingOptions.Borders)
            {
                // Borders are drawn for every path node, without checking Render or NodeIndices.
                for (int i = 0; i < O.Count; i++)
                {
                    PathNode oNode = O[i];
                    int nodeInd = oNode.IndexCurrent;
                    DrawBorder(grfx, mosaic.FocalLength, N[nodeInd], tImgCvsC, T[nodeInd], m.ProjectionSettings);
                }
            }

            // image keypoints
            if ((m.RenderingOptions & RenderingOptions.Keypoints) == RenderingOptions.Keypoints)
            {
                // Each edge entry links a source node to its targets; both ends need a transform,
                // else the pair is skipped.
                foreach (var arcPair in C)
                {
                    int sourceIndex = arcPair.Key;
                    ReadOnlyDictionary<int, GraphEdge> arcC = arcPair.Value;
                    if (!T.ContainsKey(sourceIndex))
                    {
                        continue;
                    }
                    foreach (KeyValuePair<int, GraphEdge> arcR in arcC)
                    {
                        int targetIndex = arcR.Key;
                        GraphEdge arc = arcR.Value;
                        if (!T.ContainsKey(targetIndex))
                        {
                            continue;
                        }

                        // Only ends that are in the path and marked Render get circles, picked
                        // through the edge's correspondences; an edge stored in both directions
                        // draws its keypoints twice.
                        bool sourceEnabled = Contains(sourceIndex, O);
                        if (sourceEnabled)
                        {
                            ReadOnlyCollection<Keypoint> sourceKeypoints = K[sourceIndex];
                            List<Keypoint> localSourceKeypoints = new List<Keypoint>();
                            foreach (Correspondence match in arc.Correspondences)
                            {
                                localSourceKeypoints.Add(sourceKeypoints[match.IndexKeypointSource]);
                            }

                            GraphNode sourceNode = N[sourceIndex];
                            DrawKeypoints(
                                grfx, localSourceKeypoints.AsReadOnly(), sourceNode.TransformImageCanvas,
                                tImgCvsC, mosaic.FocalLength, T[sourceIndex], m.ProjectionSettings, GetIndexColor(sourceIndex, O.Count));
                        }

                        bool targetEnabled = Contains(targetIndex, O);
                        if (targetEnabled)
                        {
                            ReadOnlyCollection<Keypoint> targetKeypoints = K[targetIndex];
                            List<Keypoint> localTargetKeypoints = new List<Keypoint>();
                            foreach (Correspondence match in arc.Correspondences)
                            {
                                localTargetKeypoints.Add(targetKeypoints[match.IndexKeypointTarget]);
                            }

                            GraphNode targetNode = N[targetIndex];
                            DrawKeypoints(
                                grfx, localTargetKeypoints.AsReadOnly(), targetNode.TransformImageCanvas,
                                tImgCvsC, mosaic.FocalLength, T[targetIndex], m.ProjectionSettings, GetIndexColor(targetIndex, O.Count));
                        }
                    }
                }
            }

            // Writes the drawn bitmap back into the render layer and counts the overlay step added
            // when Total was set.
            canvas.PictureRender.FromBitmap(bmp);
            EventArgs.Covered += 1;
            PerformShowProgress();
        }

        /// <summary>
        /// Crops the rendered mosaic to the area the pictures cover, when the rendering options ask for it.
        /// </summary>
        protected override void Finish()
        {
            RendererData m = EventArgs.Data as RendererData;
            // The as cast gives null for other data types; cropping also needs a succeeded result
            // and the AutoCrop flag.
            if (m == null || EventArgs.Result.Type != JobResultType.Succeeded || (m.RenderingOptions & RenderingOptions.AutoCrop) == 0)
                return;
            Rectangle covered = GetCoveredBounds(canvas.PictureLabel.Data16, canvas.Width, canvas.Height);
            // An empty rectangle, when no fully covered area exists, leaves the canvas uncropped.
            if (!covered.IsEmpty)
                canvas.Crop(covered);
        }

        /// <summary>
        /// Gets the largest rectangle that the pictures cover whole: starting from the bounds of all covered
        /// pixels, the side with the largest share of uncovered pixels goes, until none is left.
        /// </summary>
        private static Rectangle GetCoveredBounds(ushort[,,] labels, int width, int height)
        {
            // Starts with an inverted box, so a label layer without any labelled pixel skips the
            // loop and returns Rectangle.Empty.
            int left = width, top = height, right = -1, bottom = -1;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    if (labels[0, y, x] != ushort.MaxValue)
                    {
                        left = Math.Min(left, x); right = Math.Max(right, x);
                        top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                    }
            // Each round counts unclaimed pixels on the four edges and compares the worst row
            // share with the worst column share; e.g. in a 10 by 5 box, 3 open pixels in the top
            // row (0.3) against 1 in the left column (0.2) removes the top row.
            while (left <= right && top <= bottom)
            {
                int rowTop = 0, rowBottom = 0, columnLeft = 0, columnRight = 0;
                for (int x = left; x <= right; x++)
                {
                    if (labels[0, top, x] == ushort.MaxValue) rowTop++;
                    if (labels[0, bottom, x] == ushort.MaxValue) rowBottom++;
                }
                for (int y = top; y <= bottom; y++)
                {
                    if (labels[0, y, left] == ushort.MaxValue) columnLeft++;
                    if (labels[0, y, right] == ushort.MaxValue) columnRight++;
                }
                double rows = Math.Max(rowTop, rowBottom) / (double)(right - left + 1);
                double columns = Math.Max(columnLeft, columnRight) / (double)(bottom - top + 1);
                if (rows == 0 && columns == 0)
                    return Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
                // Ties favour removing a row over a column, the top row over the bottom and the
                // left column over the right.
                if (rows >= columns)
                {
                    if (rowTop >= rowBottom) top++; else bottom--;
                }
                else if (columnLeft >= columnRight) left++;
                else right--;
            }
            return Rectangle.Empty;
        }

        /// <summary>
        /// Returns the Render flag of the first path node with the given IndexCurrent, or false
        /// when no path node has it.
        /// </summary>
        private static bool Contains(int index, ReadOnlyCollection<PathNode> list)
        {
            foreach (PathNode e in list)
            {
                if (e.IndexCurrent == index)
                {
                    return e.Render;
                }
            }
            return false;
        }

        /// <summary>
        /// Draws a black band between insets 0 and 12 and then a white band between insets 4 and 8,
        /// in original picture pixels, giving a white line inside a black frame.
        /// </summary>
        public void DrawBorder(
            Graphics grfx, double focalLength, GraphNode graphNode,
            AffineTransform transformImageCanvasCanvas, Transform transform, ProjectionSettings projectionSettings)
        {
            Checks.CheckNotNull(grfx, "grfx");
            Checks.CheckTrue(FieldOfView.IsValidFocalLength(focalLength), "focalLength");
            Checks.CheckNotNull(graphNode, "graphNode");
            Checks.CheckNotNull(transformImageCanvasCanvas, "transformImageCanvasCanvas");
            Checks.CheckNotNull(transform, "transform");
            Checks.CheckNotNull(projectionSettings, "projectionSettings");

            Projection projection = Projection.FromType(projectionSettings.ProjectionType);

            DrawBorder(
                grfx, focalLength, graphNode, transformImageCanvasCanvas, transform,
                projectionSettings.Rotation, projection, Color.Black, 0, 12);
            DrawBorder(
                grfx, focalLength, graphNode, transformImageCanvasCanvas, transform,
                projectionSettings.Rotation, projection, Color.White, 4, 8);
        }

        public void DrawKeypoints(
            Graphics grfx, ReadOnlyCollection<Keypoint> keypoints, AffineTransform transformImageCanvasNode,
            AffineTransform transformImageCanvasCanvas, double focalLength, Transform transform,
            ProjectionSettings projectionSettings, Color color)
        {
            Checks.CheckNotNull(grfx, "grfx");
            Checks.CheckCollection(keypoints, "keypoints");
            Checks.CheckNotNull(transformImageCanvasNode, "transformImageCanvasNode");
            Checks.CheckNotNull(transformImageCanvasCanvas, "transformImageCanvasCanvas");
            Checks.CheckNotNull(transform, "transform");
            Checks.CheckNotNull(projectionSettings, "projectionSettings");
            Checks.CheckNotEqual(color, Color.Empty, "color", "Color must not be empty.");

            // The circle pen is 2 units wide in the colour given by the caller.
            using (Pen pen = new Pen(color, 2))
            {
                // Scales the circle size against the canvas transform's A11 with a floor of 2;
                // e.g. A11 0.5 gives a half-size of 8, while A11 4 gives 1 and is raised to 2.
                float halfSize = (float)Math.Max(4 / transformImageCanvasCanvas.A11, 2);

                ReprojectionData data = Projection.BuildReprojection(
                    focalLength, transformImageCanvasNode,
                    transformImageCanvasCanvas, transform, projectionSettings.Rotation);
                Projection projection = Projection.FromType(projectionSettings.ProjectionType);
                // Keypoint locations are taken back through the inverse of the node's transform
                // before forward reprojection, so they enter the projection in the same
                // coordinates as picture pixels.
                Transform inverse = transformImageCanvasNode.GetInverse();
                foreach (Keypoint keypoint in keypoints)
                {
                    Point imagePoint = projection.ReprojectForward(
                        inverse.TransformPoint(keypoint.Location), data);
                    grfx.DrawEllipse(
                        pen, (float)imagePoint.X - halfSize, (float)imagePoint.Y - halfSize, 2 * halfSize,
                        2 * halfSize);
                }

                pen.Dispose();
            }
        }

        /// <summary>
        /// Fills the ring between two inset outlines of the picture: with FillMode.Alternate the
        /// overlap of the outer and inner polygons is left empty, so only the band between them is
        /// painted.
        /// </summary>
        private static void DrawBorder(
            Graphics grfx, double focalLength, GraphNode graphNode, AffineTransform tformImageCanvsCanvas, Transform transform,
            Rotation rotation, Projection projection, Color color, int shift, int count)
        {
            Brush brush = new SolidBrush(color);
            GraphicsPath gp = new GraphicsPath(FillMode.Alternate);

            PointF[] pStart = GetOuterBorderPointsCanvasCoordinates(
                focalLength, graphNode, tformImageCanvsCanvas, transform, rotation, projection, shift);
            PointF[] pEnd = GetOuterBorderPointsCanvasCoordinates(
                focalLength, graphNode, tformImageCanvsCanvas, transform, rotation, projection, count);
            gp.AddPolygon(pStart);
            gp.AddPolygon(pEnd);
            grfx.FillPath(brush, gp);
            gp.Dispose();
            brush.Dispose();
        }

        /// <summary>
        /// Walks the picture rectangle inset by shift, top edge left to right, right edge downward,
        /// bottom edge right to left and left edge upward, reprojecting each point onto the canvas
        /// so the outline follows the projection's curvature.
        /// </summary>
        private static PointF[] GetOuterBorderPointsCanvasCoordinates(
            double focalLength, GraphNode node, AffineTransform tformImageCanvasCanvas, Transform transform,
            Rotation rotation, Projection projection, int shift)
        {
            Point point = Point.Empty;
            Point local = Point.Empty;
            List<PointF> list = new List<PointF>();
            ReprojectionData data = Projection.BuildReprojection(
                focalLength, node.TransformImageCanvas, tformImageCanvasCanvas, transform, rotation);
            // Each side gives one point per pixel; e.g. width 100 and shift 4 give 92 top points
            // with x from 4 to 95.
            for (int i = shift; i < node.PictureWidthOriginal - shift; i++)
            {
                double x = i;
                point.X = x;
                point.Y = shift;
                point.W = 1;
                local = projection.ReprojectForward(point, data);
                list.Add(new PointF((float)local.X, (float)local.Y));
            }
            for (int i = shift; i < node.PictureHeightOriginal - shift; i++)
            {
                point.X = node.PictureWidthOriginal - shift;
                point.Y = i;
                point.W = 1;
                local = projection.ReprojectForward(point, data);
                list.Add(new PointF((float)local.X, (float)local.Y));
            }
            for (int i = shift; i < node.PictureWidthOriginal - shift; i++)
            {
                point.X = node.PictureWidthOriginal - i;
                point.Y = node.PictureHeightOriginal - shift;
                point.W = 1;
                local = projection.ReprojectForward(point, data);
                list.Add(new PointF((float)local.X, (float)local.Y));
            }
            for (int i = shift; i < node.PictureHeightOriginal - shift; i++)
            {
                point.X = shift;
                point.Y = node.PictureHeightOriginal - i;
                point.W = 1;
                local = projection.ReprojectForward(point, data);
                list.Add(new PointF((float)local.X, (float)local.Y));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Builds a colour from index divided by count as the hue of an Lch colour with V1 0.5 and
        /// V2 1, so indices spread evenly over the hue range; e.g. index 3 of 12 gives 0.25.
        /// </summary>
        private static Color GetIndexColor(int index, int count)
        {
            ColorVector64Floating c1 = new ColorVector64Floating();
            ColorVector64Floating c2 = new ColorVector64Floating();
            ColorVector64Floating c3 = new ColorVector64Floating();

            // range of the hue parameter (Lch model)
            ColorVector64Floating clc = c1;
            clc.V1 = 0.5;
            clc.V2 = 1;
            clc.V3 = (double)index / count;
            ColorSpaceTransform.ConvertLchToXyz64Floating(c1, ref c2);
            ColorSpaceTransform.ConvertRgbFromXyz64Floating(c2, ref c3);

            // Channels are scaled from 0..1 to 0..255 and rounded; Color.FromArgb throws if any
            // channel falls outside 0..255.
            return Color.FromArgb((int)Math.Round(c3.V1 * 255), (int)Math.Round(c3.V2 * 255), (int)Math.Round(c3.V3 * 255));
        }
    }
}
