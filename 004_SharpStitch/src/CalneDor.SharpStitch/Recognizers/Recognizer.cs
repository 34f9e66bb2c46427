/*
 * Abstract base for jobs that match keypoints between pairs of graph nodes and decide whether a
 * pair is related by a transform. FromType checks the arguments and picks a concrete subclass.
 * Subclasses can build a nearest-neighbour search over target descriptors with CreateNnSearch and
 * then call EstimateTransform. EstimateTransform runs the configured local estimator and, if
 * enabled, an inlier-versus-visibility test. Its settings come from EventArgs.Data cast to
 * RecognizerData, so that data must be set before it runs. DebugDrawCorrespondences writes a
 * side-by-side PNG of two pictures with their matches.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ComponentOwl.Core;
using ComponentOwl.Core.Collections;
using ComponentOwl.Core.Jobs;
using CalneDor.Core;
using CalneDor.Core.Pictures;
using Math=System.Math;

namespace CalneDor.SharpStitch {
    public abstract class Recognizer : Job {
        /// <summary>
        /// Starts as an empty nested map (source node index, then target node index, to GraphEdge),
        /// so readers get an empty map instead of null before anything is assigned.
        /// </summary>
        private ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>> mEdges = new ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>>(new Dictionary<int, ReadOnlyDictionary<int, GraphEdge>>());
        public ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>> Edges {
            get {
                return mEdges;
            }
            // The whole map is replaced at once; null is rejected through Checks.CheckNotNull.
            set {
                Checks.CheckNotNull(value, "value");
                mEdges = value;
            }
        }
        
        /// <summary>
        /// A pair passes CheckCorrespondences only when twice the filtered count exceeds MinInliers
        /// plus InlierRatio times the doubled visible count. Example: 20 visible matches give 8 +
        /// 0.30 * 40 = 20, so at least 11 filtered matches (22 &gt; 20) are needed.
        /// </summary>
        private const double MinInliers = 8.0;
        private const double InlierRatio = 0.30;

        /// <summary>
        /// Handed to every local estimator call; both collections are indexed by node index.
        /// </summary>
        private readonly TransformType transformType;
        private readonly ReadOnlyCollection<GraphNode> nodes;
        private readonly ReadOnlyDictionary<int, ReadOnlyCollection<Keypoint>> keypoints;

        protected ReadOnlyCollection<GraphNode> Nodes {
            get {
                return nodes;
            }
        }

        protected ReadOnlyDictionary<int, ReadOnlyCollection<Keypoint>> Keypoints {
            get {
                return keypoints;
            }
        }

        /// <summary>
        /// Stores the arguments without validation; the checks live in FromType.
        /// </summary>
        protected Recognizer(TransformType transformType, ReadOnlyCollection<GraphNode> nodes, ReadOnlyDictionary<int, ReadOnlyCollection<Keypoint>> keypoints) {
            this.transformType = transformType;
            this.nodes = nodes;
            this.keypoints = keypoints;
        }

        /// <summary>
        /// Undefined and Homography transform types are rejected before any subclass is built, and
        /// an unhandled RecognizerType throws ApplicationException.
        /// </summary>
        public static Recognizer FromType(RecognizerType type, TransformType transformType, ReadOnlyCollection<GraphNode> nodes, ReadOnlyDictionary<int, ReadOnlyCollection<Keypoint>> keypoints) {
            Checks.CheckNotEqual(transformType, TransformType.Undefined, "transformType", "TransformKind.Unknown");
            Checks.CheckNotEqual(transformType, TransformType.Homography, "transformType", "TransformKind.Homography");
            Checks.CheckCollection(nodes, "nodes");
            Checks.CheckCollection(keypoints, "keypoints");
            switch (type) {
                case RecognizerType.Pairwise:
                    return new PairwiseRecognizer(transformType, nodes, keypoints);
                case RecognizerType.General:
                    return new GeneralRecognizer(transformType, nodes, keypoints);
                default:
                    throw new ApplicationException(string.Format("Recognizer type {0} is not supported", type));
            }
        }

        /// <summary>
        /// Descriptors are copied in keypoint order, so an index returned by the search is also the
        /// position of the keypoint in keypointsTarget. The search data is applied after
        /// construction.
        /// </summary>
        protected static NnSearch CreateNnSearch(NnSearchType nnSearchType, NnSearchData nnSearchData, IList<Keypoint> keypointsTarget) {
            float[][] descriptors = new float[keypointsTarget.Count][];
            for (int ii = 0; ii < keypointsTarget.Count; ii++) descriptors[ii] = keypointsTarget[ii].Descriptor;
            NnSearch nnSearch = NnSearch.FromType(nnSearchType, new ReadOnlyCollection<float[]>(descriptors));
            nnSearch.Data = nnSearchData;
            return nnSearch;
        }

        /// <summary>
        /// Returns true only when the estimator succeeds and, if CheckCorrespondences is enabled,
        /// the visibility test also passes. The out values come from the estimator and are still
        /// set when false is returned.
        /// </summary>
        protected bool EstimateTransform(int indexNodeSource, int indexNodeTarget, IList<Correspondence> correspondences, out Transform transformEstimated, out ReadOnlyCollection<Correspondence> correspondencesFiltered) {
            RecognizerData recognizerData = (RecognizerData) EventArgs.Data;
            LocalEstimator localEstimator = LocalEstimator.FromType(recognizerData.LocalEstimatorType);
            localEstimator.Data = recognizerData.LocalEstimatorData;
            bool ok = localEstimator.EstimateTransform(transformType, nodes[indexNodeSource], keypoints[indexNodeSource], keypoints[indexNodeTarget], new ReadOnlyCollection<Correspondence>(correspondences), out transformEstimated, out correspondencesFiltered);
            // Short-circuit: the visibility test runs only after a successful estimate and only
            // when the option is on.
            if (ok) ok = !recognizerData.CheckCorrespondences || CheckCorrespondences(indexNodeSource, indexNodeTarget, transformEstimated, correspondences, correspondencesFiltered);
            if (ok) return true;
            return false;
        }

        /// <summary>
        /// Counts how many of the unfiltered correspondences should be visible in the source
        /// picture under the estimated transform, then compares that with the number the estimator
        /// kept.
        /// </summary>
        private bool CheckCorrespondences(int indexNodeSource, int indexNodeTarget, Transform transform, ICollection<Correspondence> correspondences, ICollection<Correspondence> correspondencesRansac) {
            Point pointCorrespondenceKeypointSource = Point.Empty;
            Point pointCorrespondenceKeypointTarget = Point.Empty;
            Point pointToTransform = Point.Empty; 
            Point pointTransformed = Point.Empty;
            int numVisible = 0;

            GraphNode node = nodes[indexNodeSource];
            Transform inverseTransformImageCanvas = node.TransformImageCanvas.GetInverse();
            Transform inverseTransformCorrespondence = transform.GetInverse();
            ReadOnlyCollection<Keypoint> keypointsNodeTarget = keypoints[indexNodeTarget];
            foreach (Correspondence correspondence in correspondences) {
                // Holds the target keypoint's location. It is carried back through the inverse
                // estimated transform, normalised, then through the inverse of the source node's
                // image-to-canvas transform into source picture pixels.
                pointCorrespondenceKeypointSource = keypointsNodeTarget[correspondence.IndexKeypointTarget].Location;
                pointCorrespondenceKeypointTarget = inverseTransformCorrespondence.TransformPoint(pointCorrespondenceKeypointSource);
                pointToTransform = pointCorrespondenceKeypointTarget.NormalizeHomogenous();
                pointTransformed = inverseTransformImageCanvas.TransformPoint(pointToTransform);
                // The bounds are strict, so a point lying exactly on x = 0, y = 0 or the far edge
                // is not counted as visible.
                bool visible = pointTransformed.X > 0.0 && pointTransformed.Y > 0.0 && pointTransformed.X < node.PictureWidthCurrent && pointTransformed.Y < node.PictureHeightCurrent;
                // Counting by two matches the doubling of the filtered count below, so the test
                // amounts to filtered > 4 + 0.30 * visible.
                if (visible) numVisible += 2;
            }
            int numCorrespondences = 2 * correspondencesRansac.Count;
            return numCorrespondences > MinInliers + InlierRatio * numVisible;
        }

        /// <summary>
        /// Scaling and output folder come from DebugUtils.DebugInfo, which must be a
        /// SharpStitchDebugInfo. Both node pictures are rendered at 8 bits per pixel at that scale.
        /// </summary>
        protected static void DebugDrawCorrespondences(GraphNode graphNodeSource, GraphNode graphNodeTarget, ReadOnlyCollection<Keypoint> keypointsSource, ReadOnlyCollection<Keypoint> keypointsTarget, IList<Correspondence> correspondences, string suffix, Transform transform) {
            SharpStitchDebugInfo debugInfo = (SharpStitchDebugInfo) DebugUtils.DebugInfo;
            double imageScaling = debugInfo.ImageScaling;
            string path = debugInfo.Path;
            Picture pictureSource = graphNodeSource.CreatePicture(imageScaling, BitDepth.Bpp8);
            Picture pictureTarget = graphNodeTarget.CreatePicture(imageScaling, BitDepth.Bpp8);
            System.Drawing.Bitmap bitmapSource = pictureSource.ToBitmap();
            System.Drawing.Bitmap bitmapTarget = pictureTarget.ToBitmap();
            Point location1 = Point.Empty;
            Point location2 = Point.Empty;
            Point transformedSource = Point.Empty;
            Point transformedTarget = Point.Empty;
            // Width is the sum and height the larger of the two pictures; the source is drawn at
            // the left and the target is offset by the source width.
            System.Drawing.Bitmap correspondencesBitmap = new System.Drawing.Bitmap(bitmapSource.Width + bitmapTarget.Width, Math.Max(bitmapSource.Height, bitmapTarget.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(correspondencesBitmap);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            graphics.DrawImage(bitmapSource, new System.Drawing.Rectangle(0, 0, bitmapSource.Width, bitmapSource.Height), 0, 0, bitmapSource.Width, bitmapSource.Height, System.Drawing.GraphicsUnit.Pixel);
            graphics.DrawImage(bitmapTarget, new System.Drawing.Rectangle(bitmapSource.Width, 0, bitmapTarget.Width, bitmapTarget.Height), 0, 0, bitmapTarget.Width, bitmapTarget.Height, System.Drawing.GraphicsUnit.Pixel);
            Transform inverseTransformImageCanvas = graphNodeSource.TransformImageCanvas.GetInverse();
            Transform inverseTransformImageCanvasTarget = graphNodeTarget.TransformImageCanvas.GetInverse();
            // Each match becomes a red line. Keypoint locations go through each node's inverse
            // image-to-canvas transform and are multiplied by the scaling, and the target end is
            // shifted right by the source width.
            foreach (Correspondence correspondence in correspondences) {
                location1 = keypointsSource[correspondence.IndexKeypointSource].Location;
                location2 = keypointsTarget[correspondence.IndexKeypointTarget].Location;
                transformedSource = inverseTransformImageCanvas.TransformPoint(location1);
                transformedTarget = inverseTransformImageCanvasTarget.TransformPoint(location2);
                graphics.DrawLine(System.Drawing.Pens.Red, (float) (transformedSource.X * imageScaling), (float) (transformedSource.Y * imageScaling), (float) (transformedTarget.X * imageScaling) + bitmapSource.Width, (float) (transformedTarget.Y * imageScaling));
            }
            // With a transform, a quadrilateral around the source origin is drawn together with
            // its image under the transform, showing the transform's shape.
            if (transform != null) {
                // Shifting right by two gives a quarter of the original size, so the corners sit
                // at plus or minus a quarter. Example: width 1000 gives 250, a square 500 pixels
                // wide.
                int halfWidth = graphNodeSource.PictureWidthOriginal >> 2;
                int halfHeight = graphNodeSource.PictureHeightOriginal >> 2;
                Point[] pointsDebug = {
                    new Point(-halfWidth, -halfHeight, 1.0), 
                    new Point(halfWidth, -halfHeight, 1.0), 
                    new Point(halfWidth, halfHeight, 1.0), 
                    new Point(-halfWidth, halfHeight, 1.0)
                };
                System.Drawing.PointF[] pointsSource = new System.Drawing.PointF[4];
                System.Drawing.PointF[] pointsTarget = new System.Drawing.PointF[4];
                float sumX = 0.0f;
                float sumY = 0.0f;
                for (int ii = 0; ii < 4; ii++) {
                    Point point = pointsDebug[ii];
                    // The corner is mapped through the estimated transform and normalised, then
                    // into target picture coordinates and scaled like the source corner.
                    Point transformedPoint = transform.TransformPoint(point).NormalizeHomogenous();
                    point = inverseTransformImageCanvas.TransformPoint(point);
                    point = new Point(point.X * imageScaling, point.Y * imageScaling, 1.0);
                    transformedPoint = inverseTransformImageCanvasTarget.TransformPoint(transformedPoint);
                    transformedPoint = new Point(transformedPoint.X * imageScaling, transformedPoint.Y * imageScaling, 1.0);
                    pointsSource[ii] = new System.Drawing.PointF((float) point.X, (float) point.Y);
                    pointsTarget[ii] = new System.Drawing.PointF((float) transformedPoint.X, (float) transformedPoint.Y);
                    sumX += pointsTarget[ii].X;
                    sumY += pointsTarget[ii].Y;
                }
                // The mean of the mapped corners is used to recentre the target quad in the middle
                // of the right half. Only its shape and orientation are shown, not its real
                // position.
                sumX /= 4.0f;
                sumY /= 4.0f;
                float offsetX = bitmapSource.Width + (bitmapTarget.Width >> 1) - sumX;
                float offsetY = (bitmapTarget.Height >> 1) - sumY;
                for (int ii = 0; ii < 4; ii++) {
                    System.Drawing.PointF point = pointsTarget[ii];
                    pointsTarget[ii] = new System.Drawing.PointF(point.X + offsetX, point.Y + offsetY);
                }
                // A thick black stroke under a thin white one keeps the outline visible on both
                // light and dark content.
                System.Drawing.Pen penDebug1 = new System.Drawing.Pen(System.Drawing.Color.Black, 6.0f);
                System.Drawing.Pen penDebug2 = new System.Drawing.Pen(System.Drawing.Color.White, 3.0f);
                graphics.DrawPolygon(penDebug1, pointsSource);
                graphics.DrawPolygon(penDebug2, pointsSource);
                graphics.DrawPolygon(penDebug1, pointsTarget);
                graphics.DrawPolygon(penDebug2, pointsTarget);
                penDebug1.Dispose();
                penDebug2.Dispose();
            }
            graphics.Dispose();
            // Node indices are padded to three digits. The path is concatenated directly with the
            // file name, so it must already end with a directory separator.
            correspondencesBitmap.Save(string.Format(path + @"correspondences_{0:000}_{1:000}{2}.png", graphNodeSource.Index, graphNodeTarget.Index, suffix), System.Drawing.Imaging.ImageFormat.Png);
            correspondencesBitmap.Dispose();
            // The bitmaps and pictures made above are released only after the PNG has been saved.
            bitmapSource.Dispose();
            bitmapTarget.Dispose();
            pictureSource.Dispose();
            pictureTarget.Dispose();
        }
    }
}
