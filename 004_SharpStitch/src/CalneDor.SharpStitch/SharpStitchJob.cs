/*
 * Builds a panorama from the input pictures in a fixed sequence of stages and stores each stage's
 * output in the bound Mosaic, where later stages read it. The stages are: reading picture sizes
 * into graph nodes, keypoint detection, matching into edges, path finding, global transform
 * estimation, canvas measurement, optional focal calibration and rendering. Each stage runs only
 * when Mode reaches its threshold and the Mosaic does not yet hold that stage's result, so a later
 * run with a higher Mode continues from the stored results. Most stages run a sub-job whose
 * progress and stop events are attached to this job for the length of that call. A failed or
 * too-small result is stored in EventArgs.Result and ends the run at once.
 */
namespace CalneDor.SharpStitch
{
    using System;
    using ComponentOwl.Core;
    using ComponentOwl.Core.Collections;
    using ComponentOwl.Core.Jobs;
    using CalneDor.Core.Imaging.Commands;
    using CalneDor.Core.Imaging.Data;
    using CalneDor.Core.Imaging.Metadata;
    using CalneDor.Core.Pictures;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using CalneDor.SharpStitch;
    using System.Collections.ObjectModel;
    using System.Linq;
    using CalneDor.Core.Common;

    /// <summary>
    /// Represents the SharpStitch image processing job.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class provides implementation of the SharpStitch image processing job used for creating panoramas. Each
    /// instance of <see cref="SharpStitchJob"/> is bound to the <see cref="Mosaic"/> object, which serves in fact as
    /// a storage for job results.
    /// </para>
    /// <para>
    /// By setting the value of the <see cref="Mode"/> property you can adjust the job behavior and limit the amount of
    /// processing operations performed by the job. The process of mosaic creation is divided into several steps. On
    /// each step a result object is created and stored to the specified <see cref="Mosaic"/> instance:
    /// </para> 
    /// <list type="table">
    /// <item>
    /// <term>Step 1</term>
    /// <description>Feature points detection and description</description>
    /// </item>
    /// <item>
    /// <term>Step 2</term>
    /// <description>Feature points matching and edges creation</description>
    /// </item>
    /// <item>
    /// <term>Step 3</term>
    /// <description>Transform estimation</description>
    /// </item>
    /// <item>
    /// <term>Step 4</term>
    /// <description>Focal length calibration</description>
    /// </item>
    /// <item>
    /// <term>Step 5</term>
    /// <description>Blending and composition</description>
    /// </item>
    /// </list>
    /// </remarks>
    public sealed class SharpStitchJob : PictureJob
    {
        #region Constants

        /// <summary>
        /// The default job mode.
        /// </summary>
        const SharpStitchJobMode DefaultMode = SharpStitchJobMode.Rendering;

        /// <summary>
        /// Error message string constant.
        /// </summary>
        const string ScanMessage = "Too less images remained for mosaic computation.";

        /// <summary>
        /// The number of processing phases reported in progress.
        /// </summary>
        const byte PhasesTotal = 5;

        #endregion

        #region Fields

        /// <summary>
        /// Text that is painted onto the rendered picture just before it becomes the job output;
        /// its two lines are joined with the platform newline.
        /// </summary>
        static readonly string WatermarkString = "## stitched with" + Environment.NewLine + "## SharpStitch v2.1";

        /// <summary>
        /// The mosaic object.
        /// </summary>
        private readonly Mosaic mosaic;

        /// <summary>
        /// The mode.
        /// </summary>
        private SharpStitchJobMode mode = DefaultMode;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SharpStitchJob" /> class.
        /// </summary>
        /// <param name="mosaic">
        /// The mosaic object.
        /// </param>
        public SharpStitchJob(Mosaic mosaic) : base(new SharpStitchShowProgressEventArgs())
        {
            // Rejecting null here lets every stage read this.mosaic without checks.
            Checks.CheckNotNull(mosaic, "mosaic");
            // The Mosaic is held by reference, so its stored stage results last beyond one run and
            // decide which stages the next run skips.
            this.mosaic = mosaic;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the <see cref="Mosaic"/> object specified when creating the <see cref="SharpStitchJob"/> instance.
        /// </summary>
        /// <value>
        /// The <see cref="Mosaic"/> object specified when creating the <see cref="SharpStitchJob"/> instance.
        /// </value>
        public Mosaic Mosaic
        {
            get
            {
                return this.mosaic;
            }
        }

        /// <summary>
        /// Gets or sets the value that indicates which steps of job should be performed.
        /// </summary>
        /// <value>
        /// The value that indicates which steps of job should be performed.
        /// </value>
        public SharpStitchJobMode Mode
        {
            get
            {
                return this.mode;
            }

            set
            {
                // RunProcessing compares this.mode before each stage, so changes are refused while
                // the job runs and one run keeps a single stage selection.
                Checks.CheckFalse(this.IsRunning, "IsRunning");
                this.mode = value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Performs the actual job processing.
        /// </summary>
        protected override void RunProcessing()
        {
            // Both checks are preconditions for the casts below: EventArgs must exist and its Data
            // must be SharpStitchJobData.
            Checks.CheckNotNull(this.EventArgs, "this.EventArgs");
            Checks.CheckType(this.EventArgs.Data, typeof(SharpStitchJobData), "EventArgs.Data");

            // The cast depends on the constructor having passed a SharpStitchShowProgressEventArgs
            // to the base class.
            var eventArgs = (SharpStitchShowProgressEventArgs) this.EventArgs;

            var jobData = (SharpStitchJobData) eventArgs.Data;

            ProjectionSettings projectionSettings;
            // With Rotation transforms the renderer's projection settings are used as they are.
            // Any other transform type keeps the rotation and deformation factor but forces a
            // Planar projection. These settings then feed estimation, canvas measurement and
            // rendering.
            if (this.mosaic.Options.TransformType == TransformType.Rotation)
            {
                projectionSettings = jobData.RendererData.ProjectionSettings;
            }
            else
            {
                projectionSettings = new ProjectionSettings(
                    jobData.RendererData.ProjectionSettings.Rotation,
                    ProjectionType.Planar,
                    jobData.RendererData.ProjectionSettings.DeformationFactor);
            }

            // One variable receives the result of every sub-job in turn; each is checked before
            // the next stage begins.
            JobResult jobResult;

            // 0
            if (this.mosaic.Nodes.Count == 0)
            {
                var imageInfos = new List<Size>();
                var nodes = new List<GraphNode>();

                // Scanning
                for (int i = 0; i < this.InputItems.Count; i++)
                {
                    // The picture's position i in InputItems becomes the node index, and later
                    // stages key their data by that index.
                    MetadataBrowserItem metadataBrowserItem = this.InputItems[i].BrowserItem;
                    MetadataCollection metadata = metadataBrowserItem.Metadata;

                    // Sizes come from metadata tags rather than from decoded pixels. A missing tag
                    // throws, which aborts the whole job instead of skipping the picture.
                    if (!metadata.ContainsTag(TagKey.ImageWidth))
                    {
                        throw new SharpStitchException(
                            "Each of input pictures should contain the ImageWidth tag in its metadata," +
                            " which is required for composing panorama.");
                    }

                    if (!metadata.ContainsTag(TagKey.ImageHeight))
                    {
                        throw new SharpStitchException(
                            "Each of input pictures should contain the ImageHeight tag in its metadata," +
                            " which is required for composing panorama.");
                    }

                    // Each tag value is converted to Int64 and then narrowed to int. For example,
                    // width and height tag values of 4000 and 3000 give a Size of 4000 by 3000.
                    var imageSize = new Size(
                        (int)Convert.ToInt64(metadata.GetTagValue(TagKey.ImageWidth)),
                        (int)Convert.ToInt64(metadata.GetTagValue(TagKey.ImageHeight)));

                    imageInfos.Add(imageSize);

                    var graphNode = new GraphNode(
                        i,
                        metadataBrowserItem.Path,
                        imageSize.Width,
                        imageSize.Height);

                    nodes.Add(graphNode);
                }

                // Archiving the result
                this.mosaic.SetNodes(nodes.AsReadOnly());
            }

            // 1
            if (this.mode >= SharpStitchJobMode.Detection && this.mosaic.Keypoints.Count == 0)
            {
                // Notifying progress
                eventArgs.Covered = 0;
                // Total is the node count, but Covered advances only for nodes that produced
                // keypoints, because the continue below skips the increment.
                eventArgs.Total = this.mosaic.Nodes.Count;
                eventArgs.PhasesCovered = 0;
                // Detection is reported as phase 0 of the five phases. The later stages report
                // phases 1 to 4.
                eventArgs.PhasesTotal = PhasesTotal;
                this.EventArgs.Message = "Feature points detecting";
                this.PerformShowProgress();

                // for timer purposes
                if (DebugUtils.DebugLevel >= DebugLevel.Timing)
                {
                    // Resetting here makes the TimerGetTime call after the stage report only this
                    // stage's duration. Every timed stage follows the same pattern.
                    DebugUtils.TimerReset();
                }

                var keypoints = new Dictionary<int, ReadOnlyCollection<Keypoint>>();

                // Feature points detection and description
                foreach (var node in this.mosaic.Nodes)
                {
                    // A fresh detector is built for each node from the configured detector type
                    // and then run with the shared detector settings.
                    var keypointDetector = KeypointDetector.FromType(jobData.KeypointDetectorType, node);

                    // Listening to the events
                    keypointDetector.ShowProgress += this.KeypointDetector_ShowProgress;
                    // These handlers forward the detector's inner progress into the job's progress
                    // and let a stop request on the job reach the detector.
                    keypointDetector.CheckStopEvent += this.KeypointDetector_CheckStopEvent;

                    // Executing a job
                    jobResult = keypointDetector.Start(jobData.KeypointDetectorData);

                    // Removing event handlers
                    keypointDetector.ShowProgress -= this.KeypointDetector_ShowProgress;
                    keypointDetector.CheckStopEvent -= this.KeypointDetector_CheckStopEvent;

                    // A failed or cancelled detection is passed on as the job result. Because
                    // return comes before SetKeypoints, no keypoints are stored and a later run
                    // repeats detection for all nodes.
                    if (jobResult.Type != JobResultType.Succeeded)
                    {
                        this.EventArgs.Result = jobResult;

                        // Removing event handlers
                        keypointDetector.ShowProgress -= this.KeypointDetector_ShowProgress;
                        keypointDetector.CheckStopEvent -= this.KeypointDetector_CheckStopEvent;

                        return;
                    }

                    // A node with no keypoints is left out of the dictionary rather than stored
                    // with an empty list.
                    if (keypointDetector.Keypoints.Count == 0)
                    {
                        continue;
                    }

                    keypoints.Add(node.Index, keypointDetector.Keypoints);

                    // Stop is checked after each node. Stopping here discards the keypoints
                    // collected so far, since they are not yet stored in the Mosaic.
                    if (this.CheckStop())
                    {
                        return;
                    }

                    this.EventArgs.Covered++;
                    this.PerformShowProgress();
                }

                if (keypoints.Count == 0)
                {
                    // No picture produced any keypoints, so nothing can be stitched.
                    this.EventArgs.Result = new JobResult(ScanMessage);
                    return;
                }

                // Archiving the result
                if (this.mode >= SharpStitchJobMode.Recognition && keypoints.Count < 2)
                {
                    // When matching will follow, at least two pictures need keypoints. For
                    // example, with three inputs of which one yields keypoints, Detection mode
                    // stores that one, but Recognition mode or higher ends with ScanMessage.
                    this.EventArgs.Result = new JobResult(ScanMessage);
                    return;
                }

                // The keypoints are stored as a read-only dictionary keyed by node index. This
                // makes Keypoints.Count non-zero, so later runs skip this stage.
                this.mosaic.SetKeypoints(new ReadOnlyDictionary<int, ReadOnlyCollection<Keypoint>>(keypoints), true);

                if (DebugUtils.DebugLevel >= DebugLevel.Timing)
                {
                    // The stage title is shown again with the elapsed time appended.
                    this.EventArgs.Message = string.Format("Feature points detecting - {0}", DebugUtils.TimerGetTime());
                    this.PerformShowProgress();
                }
            }

            // 2
            if (this.mode >= SharpStitchJobMode.Recognition && this.mosaic.Edges.Count == 0)
            {
                // Notifying progress
                eventArgs.Covered = 0;
                eventArgs.Total = 1;
                // Matching is reported as a single unit of phase 1, and the recognizer's own
                // progress is forwarded through the handlers below.
                eventArgs.PhasesCovered = 1;
                eventArgs.PhasesTotal = PhasesTotal;
                this.EventArgs.Message = "Feature points matching";
                this.PerformShowProgress();

                // for timer purposes
                if (DebugUtils.DebugLevel >= DebugLevel.Timing)
                {
                    DebugUtils.TimerReset();
                }

                // In Rotation mode, matching estimates Projective transforms; other transform
                // types are used for matching as they are.
                var transformType = this.mosaic.Options.TransformType == TransformType.Rotation
                                        ? TransformType.Projective
                                        : this.mosaic.Options.TransformType;

                // The recognizer works on all stored nodes and keypoints. Nodes without keypoints
                // have no dictionary entry.
                var recognizer = Recognizer.FromType(
                    jobData.RecognizerType,
                    transformType,
                    this.mosaic.Nodes,
                    this.mosaic.Keypoints);

                // Listening to the events
                recognizer.ShowProgress += this.KeypointDetector_ShowProgress;
                recognizer.CheckStopEvent += this.KeypointDetector_CheckStopEvent;

                // Executing a job
                jobResult = recognizer.Start(jobData.RecognizerData);

                // Removing event handlers
                recognizer.ShowProgress -= this.KeypointDetector_ShowProgress;
                recognizer.CheckStopEvent -= this.KeypointDetector_CheckStopEvent;

                // A failed or cancelled match ends the run without storing edges, so this stage
                // reruns next time.
                if (jobResult.Type != JobResultType.Succeeded)
                {
                    this.EventArgs.Result = jobResult;
                    return;
                }

                // Archiving the result
                if (recognizer.Edges.Count == 0)
                {
                    // No edges means no picture pair matched, so no mosaic can be joined.
                    this.EventArgs.Result = new JobResult(ScanMessage);
                    return;
                }

                // Storing the edges makes Edges.Count non-zero, so this stage is skipped on later
                // runs.
                this.mosaic.SetEdges(recognizer.Edges);

                if (DebugUtils.DebugLevel >= DebugLevel.Timing)
                {
                    this.EventArgs.Message = string.Format("Feature points matching - {0}", DebugUtils.TimerGetTime());
                    this.PerformShowProgress();
                }
            }

            // 3
            if (this.mode >= SharpStitchJobMode.PathFinding && this.mosaic.Path.Count == 0)
            {
                // Path finding runs synchronously, without progress reporting or stop checks.
                PathFinder pathFinder = PathFinder.FromType(jobData.PathFinderType);
                ReadOnlyCollection<PathNode> path = pathFinder.GetPath(this.mosaic.Nodes, this.mosaic.Edges);
                // A path with fewer than two entries cannot join pictures; for example, when no
                // edges link any pair, the run ends here.
                if (path.Count < 2)
                {
                    this.EventArgs.Result = new JobResult(ScanMessage);
                    return;
                }

                this.mosaic.SetPath(path);
            }

            // 4
            if (this.mode >= SharpStitchJobMode.Optimization && this.mosaic.Transforms.Count == 0)
            {
                // Notifying progress
                eventArgs.Covered = 0;
                eventArgs.Total = 1;
                // Estimation is reported as phase 2, and the estimator's inner progress is
                // forwarded through the handlers.
                eventArgs.PhasesCovered = 2;
                eventArgs.PhasesTotal = PhasesTotal;
                this.EventArgs.Message = "Transform estimation";
                this.PerformShowProgress();

                // for timer purposes
                if (DebugUtils.DebugLevel >= DebugLevel.Timing)
                {
                    DebugUtils.TimerReset();
                }

                // The estimator receives every earlier stage result together with the projection
                // settings chosen at the start.
                var globalEstimator = GlobalEstimator.FromType(
                    jobData.GlobalEstimatorType, this.mosaic.Options, this.mosaic.Nodes, this.mosaic.Keypoints,
                    this.mosaic.Edges, this.mosaic.Path, projectionSettings);

                // Listening to the events
                globalEstimator.ShowProgress += this.KeypointDetector_ShowProgress;
                globalEstimator.CheckStopEvent += this.KeypointDetector_CheckStopEvent;

                jobResult = globalEstimator.Start(jobData.GlobalEstimatorData);

                // Removing event handlers
                globalEstimator.ShowProgress -= this.KeypointDetector_ShowProgress;
                globalEstimator.CheckStopEvent -= this.KeypointDetector_CheckStopEvent;

                if (jobResult.Type != JobResultType.Succeeded)
                {
                    this.EventArgs.Result = jobResult;
                    return;
                }

                // At least two transforms are required; fewer would leave only one placed picture.
                if (globalEstimator.Transforms.Count < 2)
                {
                    this.EventArgs.Result = new JobResult(ScanMessage);
                    return;
                }

                // Archiving the result
                this.mosaic.SetTransforms(globalEstimator.Transforms, globalEstimator.FocalLength, true);

                if (DebugUtils.DebugLevel >= DebugLevel.Timing)
                {
                    this.EventArgs.Message = string.Format(
                        "Transform estimation - {0}", DebugUtils.TimerGetTime());
                    this.PerformShowProgress();
                }
            }

            // 5
            if (this.mode >= SharpStitchJobMode.Optimization && this.mosaic.Options.TransformType == TransformType.Rotation)
            {
                Projection projectionFromType =
                    Projection.FromType(projectionSettings.ProjectionType);
                FieldOfView maximumFov = projectionFromType.GetMaximumFov(projectionSettings.DeformationFactor);

                FieldOfView mosaicfov = Canvas.MeasureFovExtent(
                    this.mosaic.Nodes, this.mosaic.Path, this.mosaic.Transforms, this.mosaic.FocalLength,
                    projectionSettings.Rotation);
            }

            // 54
            Canvas canvas = null;

            // From Calibration mode up, the canvas is measured from the stored path, transforms
            // and focal length. This gives overall bounds plus per-image bounds keyed by int.
            if (this.mode >= SharpStitchJobMode.Calibration)
            {
                Rectangle imageBounds;
                global::ReadOnlyDictionary<int, RectangleF> imageBounds2;
                Canvas.Measure(
                    this.mosaic.Nodes,
                    this.mosaic.Path,
                    this.mosaic.Transforms,
                    this.mosaic.FocalLength,
                    projectionSettings,
                    out imageBounds,
                    out imageBounds2);

                // Determining desired mosaic size
                PreviewSize previewSize = this.PerformGetPreviewSize(imageBounds.Size);

                MosaicSize mosaicSize;
                // A non-empty preview size returned for the measured bounds overrides the
                // configured MosaicSize, with the same size given for both size arguments.
                if (!previewSize.IsEmpty)
                {
                    mosaicSize = new MosaicSize(previewSize.Size, previewSize.Size, true, true);
                }
                else
                {
                    mosaicSize = jobData.MosaicSize;
                }

                // The last argument is true only when Mode is exactly Rendering.
                canvas = Canvas.Create(
                     imageBounds,
                     imageBounds2,
                     mosaicSize,
                     this.mosaic.Nodes,
                     this.mosaic.Path,
                     this.mosaic.Transforms,
                     this.mosaic.FocalLength,
                     projectionSettings,
                     mode == SharpStitchJobMode.Rendering);

                // A canvas with image data but a width or height of 1, or with no per-image
                // bounds, is rejected and disposed before any calibration or rendering.
                if (canvas.HasImageData && (canvas.Width == 1 || canvas.Height == 1 || canvas.ImageBounds.Count == 0))
                {
                    this.EventArgs.Result = new JobResult("The picture size prohibits calculating the mosaic.");
                    canvas.Dispose();
                    return;
                }
            }

            // 6
            if (this.mode >= SharpStitchJobMode.Calibration &&
                jobData.CalibratorData.CalibrationOptions != CalibrationOptions.None)
            {
                // Notifying progress
                eventArgs.Covered = 0;
                eventArgs.Total = 1;
                // Calibration is reported as phase 3. The stage runs only when some
                // CalibrationOptions are set.
                eventArgs.PhasesCovered = 3;
                eventArgs.PhasesTotal = PhasesTotal;
                this.EventArgs.Message = "Focal length computation";
                this.PerformShowProgress();

                // for timer purposes
                if (DebugUtils.DebugLevel >= DebugLevel.Timing)
                {
                    DebugUtils.TimerReset();
                }

                // The calibrator gets no progress or stop handlers, so during its run the job
                // shows no inner progress and does not observe stop requests.
                var calibrator = new Calibrator(
                    this.mosaic.FocalLength, this.mosaic.Nodes, this.mosaic.Edges, this.mosaic.Path,
                    this.mosaic.Transforms);

                jobResult = calibrator.Start(jobData.CalibratorData);
                if (jobResult.Type != JobResultType.Succeeded)
                {
                    this.EventArgs.Result = jobResult;
                    canvas.Dispose();
                    return;
                }

                // Archiving the result
                this.mosaic.SetCalibrationParameters(calibrator.CalibrationParameters);

                if (DebugUtils.DebugLevel >= DebugLevel.Timing)
                {
                    this.EventArgs.Message = string.Format(
                        "Focal length computation - {0}", DebugUtils.TimerGetTime());
                    this.PerformShowProgress();
                }
            }

            // 7
            if (this.mode < SharpStitchJobMode.Rendering)
            {
                // Every mode below Rendering ends here, leaving only stored stage results and no
                // output picture.
                return;
            }

            // Notifying progress
            eventArgs.Covered = 0;
            eventArgs.Total = 1;
            // Rendering is reported as phase 4, the last of the five.
            eventArgs.PhasesCovered = 4;
            eventArgs.PhasesTotal = PhasesTotal;
            this.EventArgs.Message = "Bleding and composition";
            this.PerformShowProgress();

            // for timer purposes
            if (DebugUtils.DebugLevel >= DebugLevel.Timing)
            {
                DebugUtils.TimerReset();
            }

            // The renderer draws into the canvas built earlier and reads the stage results from
            // the Mosaic.
            var renderer = new Renderer(canvas, this.mosaic);

            // The projection settings chosen at the start are assigned to the object returned by
            // Clone, so jobData.RendererData itself is not assigned.
            var data = (RendererData)jobData.RendererData.Clone();
            data.ProjectionSettings = projectionSettings;

            // Listening to the events
            renderer.ShowProgress += this.KeypointDetector_ShowProgress;
            renderer.CheckStopEvent += this.KeypointDetector_CheckStopEvent;

            // Executing a job
            jobResult = renderer.Start(data);

            // Removing event handlers
            renderer.ShowProgress -= this.KeypointDetector_ShowProgress;
            renderer.CheckStopEvent -= this.KeypointDetector_CheckStopEvent;

            // On failure, the canvas is disposed and no output picture is set.
            if (jobResult.Type != JobResultType.Succeeded)
            {
                this.EventArgs.Result = jobResult;
                canvas.Dispose();
                return;
            }

            if (DebugUtils.DebugLevel >= DebugLevel.Timing)
            {
                this.EventArgs.Message = string.Format(
                    "Bleding and composition - {0}", DebugUtils.TimerGetTime());
                this.PerformShowProgress();
            }

            // watermark
            WatermarkPainter.AddWatermark(canvas.PictureRender, WatermarkString);

            // Bleding and composition
            this.SetOutputPicture(canvas.PictureRender);

            // Only the weight picture is released here, because PictureRender has just been handed
            // to SetOutputPicture as the job output.
            canvas.PictureWeight.Dispose();
        }

        /// <summary>
        /// Forwards a sub-job's Covered and Total counts but keeps the job's current stage message,
        /// so the stage title stays the same while the inner counts change.
        /// </summary>
        private void KeypointDetector_ShowProgress(object sender, ShowProgressEventArgs e)
        {
            this.PerformShowProgress(e.Covered, e.Total, this.EventArgs.Message);
        }

        /// <summary>
        /// A sub-job's stop query is answered by the job's own CheckStop, so cancelling the job
        /// also stops long-running stages from inside.
        /// </summary>
        private bool KeypointDetector_CheckStopEvent()
        {
            return this.CheckStop();
        }

        #endregion
    }
}
