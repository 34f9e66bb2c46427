/*
 * Detects keypoints in one graph node's picture as a job, configured by a KeypointDetectorData
 * passed in EventArgs.Data. Run reloads the picture at a reduced scale, turns it into 8-bit gray,
 * optionally Gaussian-smooths it, and hands it to the subclass's DetectKeypoints. The raw
 * keypoints are then filtered, descriptors are computed, and only keypoints that got a descriptor
 * are kept. Their locations are divided by the scale factor to return to unscaled picture
 * coordinates, and the picture is unloaded. Debug levels write intermediate images under the debug
 * path.
 */
#region Using directives

using ComponentOwl.Core;
using ComponentOwl.Core.Jobs;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

using CalneDor.Core.Imaging.Commands;
using CalneDor.Core.Imaging.Jobs;
using CalneDor.Core.Pictures;

using MathNet.Numerics;

using DataBitDepth = CalneDor.Core.Pictures.BitDepth;

#endregion

namespace CalneDor.SharpStitch
{

    /// <summary>
    /// Subclasses supply only DetectKeypoints; the base class does all preparation and
    /// post-processing around it.
    /// </summary>
    public abstract class KeypointDetector : Job
    {

        #region Fields

        GraphNode     graphNode;
        /// <summary>
        /// Starts as an empty collection, so Keypoints is never null before Run completes.
        /// </summary>
        ReadOnlyCollection<Keypoint> keypoints = new ReadOnlyCollection<Keypoint> (new Keypoint[0]);

        #endregion

        #region Constructors

        protected KeypointDetector (GraphNode graphNode)
        {
            this.graphNode = graphNode;
        }

        #endregion

        #region Properties

        /// <summary>
        /// After Run, holds only keypoints with descriptors, each with IndexKeypoint equal to its
        /// position and its location in unscaled coordinates.
        /// </summary>
        public ReadOnlyCollection<Keypoint> Keypoints
        {
            get
            {
                return this.keypoints;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Receives the node index and the gray, possibly smoothed, scaled picture; a false return
        /// sets Keypoints to empty at that step.
        /// </summary>
        protected abstract bool DetectKeypoints (int indexNode, Picture pictureInput, out ReadOnlyCollection<Keypoint> keypoints);

        /// <summary>
        /// Harris is the only supported type; any other value throws an ApplicationException whose
        /// message includes the type.
        /// </summary>
        public static KeypointDetector FromType (KeypointDetectorType type, GraphNode graphNode)
        {
            switch (type)
            {
                case KeypointDetectorType.Harris:
                    return new HarrisKeypointDetector (graphNode);

                default:
                    throw new ApplicationException (String.Format (ResourceStrings.UnsupportedKeypointDetector, type));
            }
        } // FromType

        protected override void Run ()
        {
            // These checks guard the cast of EventArgs.Data below.
            Checks.CheckNotNull (EventArgs, "EventArgs");
            Checks.CheckType (EventArgs.Data, typeof (KeypointDetectorData), "EventArgs.Data");

            int     width  = graphNode.PictureWidthCurrent;
            int     height = graphNode.PictureHeightCurrent;

            KeypointDetectorData data = (KeypointDetectorData) EventArgs.Data;

            // Pre-scaling keys on the shorter side. Example: minSize 3000, PreScalingFactor 0.25,
            // PreScalingMinimumSize 500 gives 750 and factor 0.25. With factor 0.1, 300 is raised
            // to 500, so factor is 500/3000 ≈ 0.167. If minSize is at or below the minimum, factor
            // stays 1.
            int     minSize = Math.Min (width, height);
            double  factor  = 1;

            if (minSize > data.PreScalingMinimumSize)
            {
                int     newMinSize = Math.Max ((int) Math.Round (minSize * data.PreScalingFactor), data.PreScalingMinimumSize);
                factor = (double) newMinSize / minSize;
            }

            // Any picture already loaded is released so the reload below uses the chosen factor
            // and 8-bit depth.
            if (graphNode.IsPictureLoaded)
            {
                graphNode.UnloadPicture ();
            }

            graphNode.LoadPicture (factor, DataBitDepth.Bpp8);

            // Dimensions are re-read because loading with the factor changes them.
            width  = graphNode.PictureWidthCurrent;
            height = graphNode.PictureHeightCurrent;

            // Convert loaded RGB image to grayscale
            Picture     grayPicture = new Picture (ColorSpace.Gray, DataBitDepth.Bpp8, width, height);
            byte[,,]    pic = graphNode.Picture.Data8;
            byte[,,]    matrix = grayPicture.Data8;

            // 195075 is 3·255², the largest squared RGB length, so this scale maps vector lengths
            // onto 0..255. Example: white gives 255; pure red gives 255/√3 ≈ 147.2, stored as 147.
            double      sqrt3 = 255.0 / Math.Sqrt (195075); 

            for (int j = 0; j < height; j++)
            {
                for (int i = 0; i < width; i++)
                {
                    byte    r = pic[0, j, i];
                    byte    g = pic[1, j, i];
                    byte    b = pic[2, j, i];

                    // Gray is the Euclidean length of the pixel's channels 0–2, not a weighted
                    // luminance. Data is indexed [channel, row, column].
                    matrix[0, j, i] = (byte) Math.Round (Math.Sqrt (r * r + g * g + b * b) * sqrt3);
                }
            }

            // The RGB picture is disposed and replaced, so every later step reads the gray image
            // from graphNode.Picture.
            graphNode.Picture.Dispose ();
            graphNode.Picture = grayPicture;

            // Presmooth the image if required
            double      preSmoothingSigma = data.PreSmoothingSigma * factor;

            // Sigma was multiplied by factor so smoothing covers the same extent as in the
            // full-size picture; for example, sigma 2 at factor 0.25 becomes 0.5. Smoothing is
            // skipped when sigma is effectively zero.
            if (preSmoothingSigma > Precision.DoublePrecision)
            {
                Picture     smoothedPicture = new Picture (ColorSpace.Gray, DataBitDepth.Bpp8, graphNode.PictureWidthCurrent, graphNode.PictureHeightCurrent);

                // A 1D Gaussian kernel is used with the Spatial1D method; the radius is derived
                // from sigma.
                double                    radius = ConvolutionKernel.GetRadius (preSmoothingSigma);
                ConvolutionKernel         kernel = ConvolutionKernel.Create (ConvolutionKernelType.Gaussian1D, radius);
                ConvolutionJobData        jobData  = new ConvolutionJobData (kernel);

                ConvolutionJob      job = ConvolutionJob.FromConvolutionMethod (ConvolutionMethod.Spatial1D);
                job.InputItems  = new ReadOnlyPictureItemCollection (new Picture[1] { graphNode.Picture });
                job.OutputItems.Add (new PictureItem (smoothedPicture));

                // The inner job polls this job's stop state while it runs; the handler is detached
                // afterward.
                job.CheckStopEvent += CheckStop;
                JobResult   jobResult = job.Start (jobData);
                job.CheckStopEvent -= CheckStop;

                // A cancellation is passed through unchanged, while any other unsuccessful result
                // becomes an Error with the PreSmoothingFailed message.
                if (jobResult.Type == JobResultType.Cancelled)
                {
                    EventArgs.Result = jobResult;
                    return;
                }

                if (jobResult.Type != JobResultType.Succeeded)
                {
                    EventArgs.Result = new JobResult (JobResultType.Error, ResourceStrings.PreSmoothingFailed);
                    return;
                }

                if (DebugUtils.DebugLevel == DebugLevel.Full)
                {
                    smoothedPicture.SaveImage (
                        String.Format (((SharpStitchDebugInfo) DebugUtils.DebugInfo).Path + @"pre-smoothed image {0}.png", graphNode.Index),
                        SupportedImageFormat.Png
                    );
                }

                // The gray picture is swapped for the smoothed one, so detection runs on the
                // smoothed image.
                graphNode.Picture.Dispose ();
                graphNode.Picture = smoothedPicture;
            }

            // Find raw image keypoints
            ReadOnlyCollection<Keypoint>    rawKeypoints;

            if (DetectKeypoints (graphNode.Index, graphNode.Picture, out rawKeypoints))
            {
                this.keypoints = rawKeypoints;
            }
            else
            {
                this.keypoints = new ReadOnlyCollection<Keypoint> (new Keypoint[0]);
            }

            if (DebugUtils.DebugLevel >= DebugLevel.Normal)
            {
                DrawKeypoints (graphNode, rawKeypoints, data.DescriptorData.PatchSize, "detected keypoints");
            }

            // Filter keypoints
            ReadOnlyCollection<Keypoint>    filteredKeypoints = new ReadOnlyCollection<Keypoint> (new Keypoint[0]);

            // Filtering gets the scaled picture's size, because keypoint locations are still in
            // scaled coordinates here.
            if (rawKeypoints.Count > 0)
            {
                KeypointFilter    keypointFilter = KeypointFilter.FromType (data.FilterType);
                keypointFilter.Data = data.FilterData;

                filteredKeypoints = keypointFilter.FilterKeypoints (rawKeypoints, graphNode.PictureWidthCurrent, graphNode.PictureHeightCurrent);

                if (DebugUtils.DebugLevel >= DebugLevel.Normal)
                {
                    DrawKeypoints (graphNode, filteredKeypoints, data.DescriptorData.PatchSize, "filtered keypoints");
                }
            }

            // Compute descriptors
            List<Keypoint>  descriptorKeypoints = new List<Keypoint> (filteredKeypoints.Count);

            if (filteredKeypoints.Count > 0)
            {
                KeypointDescriptor  keypointDescriptor = KeypointDescriptor.FromType (data.DescriptorType);
                keypointDescriptor.Data = data.DescriptorData;

                // Patches are collected only at Full debug level; otherwise this list stays null
                // and is never touched.
                List<byte[,]>   patches = null;

                if (DebugUtils.DebugLevel == DebugLevel.Full)
                {
                    patches = new List<byte[,]> (filteredKeypoints.Count);
                }

                // Keypoints whose descriptor cannot be computed are dropped. Successful ones get
                // their descriptor set on the same Keypoint object.
                foreach (Keypoint keypoint in filteredKeypoints)
                {
                    byte[,]     patch;
                    float[]     descriptor;

                    if (keypointDescriptor.ComputeDescriptor (graphNode.Picture, keypoint, out patch, out descriptor))
                    {
                        keypoint.Descriptor = descriptor;
                        descriptorKeypoints.Add (keypoint);

                        if (DebugUtils.DebugLevel == DebugLevel.Full)
                        {
                            patches.Add (patch);
                        }
                    }
                }

                // Debug images are written only if at least one descriptor exists.
                if (DebugUtils.DebugLevel == DebugLevel.Full && descriptorKeypoints.Count > 0)
                {
                    DrawPatches (graphNode.Index, patches, data.DescriptorData.PatchSize);
                    DrawDescriptors (graphNode.Index, descriptorKeypoints, keypointDescriptor.GetDescriptorSize (data.DescriptorData.PatchSize));
                }
            }

            // This replaces the collection assigned after detection, so Keypoints ends up holding
            // only described keypoints.
            this.keypoints = descriptorKeypoints.AsReadOnly ();

            // Each keypoint is renumbered by its final position, and its location is divided by
            // factor. Example: x = 100 at factor 0.25 becomes 400. The Keypoint objects are
            // changed in place.
            for (int i = 0; i < this.keypoints.Count; i++)
            {
                Keypoint    keypoint = this.keypoints[i];

                keypoint.IndexKeypoint = i;
                keypoint.Location = new Point (keypoint.Location.X / factor, keypoint.Location.Y / factor, 1);
            }

            graphNode.UnloadPicture ();
        } // Run

        /// <summary>
        /// Wraps the base stop check so it can be attached to the inner convolution job's
        /// CheckStopEvent in Run.
        /// </summary>
        private bool CheckStop ()
        {
            return base.CheckStop ();
        }

        /// <summary>
        /// Draws each keypoint as a red 4×4 dot centred on its location. A non-zero orientation
        /// also gets a yellow line of patchSize length in that direction. The image is saved as
        /// "&lt;index&gt; &lt;suffix&gt;.png", using the picture's current, scaled coordinates.
        /// </summary>
        protected static void DrawKeypoints (GraphNode graphNode, IEnumerable<Keypoint> keypoints, int patchSize, string suffix)
        {
            Bitmap  bitmap = graphNode.Picture.ToBitmap ();

            Graphics graphics = Graphics.FromImage (bitmap);

            graphics.SmoothingMode = SmoothingMode.HighQuality;

            foreach (Keypoint keypoint in keypoints)
            {
                float   x = (float) keypoint.Location.X;
                float   y = (float) keypoint.Location.Y;

                if (Math.Abs (keypoint.Orientation) > Precision.SinglePrecision)
                {
                    graphics.DrawLine (Pens.Yellow,
                        x, y,
                        x + (float) (patchSize * Math.Cos (keypoint.Orientation)),
                        y + (float) (patchSize * Math.Sin (keypoint.Orientation))
                    );
                }

                graphics.FillEllipse (Brushes.Red, x - 2, y - 2, 4, 4);
            }

            graphics.Dispose ();

            bitmap.Save (
                String.Format (((SharpStitchDebugInfo) DebugUtils.DebugInfo).Path + @"{0} {1}.png", graphNode.Index, suffix),
                ImageFormat.Png
            );

            bitmap.Dispose ();
        } // DrawKeypoints

        protected static void DrawPatches (int indexNode, IList<byte[,]> patches, int patchSize)
        {
            // Lays out patches in a near-square grid. Example: with 10 patches, rows = ⌈√10⌉ = 4
            // and cols = 10/4 = 2, and the remainder raises cols to 3. The picture is
            // rows·patchSize wide, so rows counts patches across.
            int     rows = (int) Math.Ceiling (Math.Sqrt (patches.Count));
            int     cols = patches.Count / rows;

            if (patches.Count % rows > 0)
            {
                cols++;
            }

            Picture     picture = new Picture (ColorSpace.Rgb, DataBitDepth.Bpp8, rows * patchSize, cols * patchSize);
            byte[,,]    matrix = picture.Data8;

            for (int k = 0; k < patches.Count; k++)
            {
                byte[,]     patch = patches[k];

                // Patch k goes to grid column k % rows and grid row k / rows; only channel 0 is
                // written.
                int         u0 = (k % rows) * patchSize;
                int         v0 = (k / rows) * patchSize;

                for (int v = 0; v < patchSize; v++)
                {
                    for (int u = 0; u < patchSize; u++)
                    {
                        matrix[0, v0 + v, u0 + u] = patch[v, u];
                    }
                }
            }

            picture.SaveImage (
                String.Format (((SharpStitchDebugInfo) DebugUtils.DebugInfo).Path + @"{0} patches.png", indexNode),
                SupportedImageFormat.Png
            );

            picture.Dispose ();
        } // DrawPatches

        protected static void DrawDescriptors (int indexNode, IList<Keypoint> keypoints, int descriptorSize)
        {
            // Builds one row per keypoint and one column per descriptor element in floating-point
            // channel 0. The image is normalized before being saved as an 8-bit PNG, and each
            // descriptor must have at least descriptorSize elements.
            Picture     picture = new Picture (ColorSpace.Rgb, DataBitDepth.Bpp64Floating, descriptorSize, keypoints.Count);
            double[,,]  matrix = picture.Data64Floating;

            for (int k = 0; k < keypoints.Count; k++)
            {
                float[]     descriptor = keypoints[k].Descriptor;

                for (int i = 0; i < descriptorSize; i++)
                {
                    matrix[0, k, i] = descriptor[i];
                }
            }

            picture.Normalize ();
            picture.SaveImage (
                String.Format (((SharpStitchDebugInfo) DebugUtils.DebugInfo).Path + @"{0} descriptor.png", indexNode),
                SupportedImageFormat.Png,
                DataBitDepth.Bpp8
            );

            picture.Dispose ();
        } // DrawDescriptors

        #endregion

    } // KeypointDetector

} // CalneDor.SharpStitch
