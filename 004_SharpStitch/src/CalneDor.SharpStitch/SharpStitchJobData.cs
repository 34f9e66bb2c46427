namespace CalneDor.SharpStitch
{
    using System;
    using ComponentOwl.Core;
    using ComponentOwl.Core.Collections;
    using ComponentOwl.Core.Jobs;
    using ComponentOwl.Core.Presets;
    using CalneDor.SharpStitch;

    /// <summary>
    /// Container for SharpStitch job settings.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class encapsulates a number of properties each representing setting of one of phases of SharpStitch
    /// processing job run.
    /// </para>
    /// <para>
    /// Note that changing a value of any property either of this class or child properties automatically changed
    /// <see cref="PresetData.IsCustomized"/> property value from <b>False</b> to <b>True</b>.
    /// </para>
    /// </remarks>
    public sealed class SharpStitchJobData : PresetData, IJobData, ICloneable
    {
        #region Constants

        /// <summary>
        /// The <see cref="SharpStitchJobData" /> default keypoint detector type.
        /// </summary>
        public const KeypointDetectorType DefaultKeypointDetectorType = KeypointDetectorType.Harris;

        /// <summary>
        /// The <see cref="SharpStitchJobData" /> default recognizer type.
        /// </summary>
        public const RecognizerType DefaultRecognizerType = RecognizerType.General;

        /// <summary>
        /// The <see cref="SharpStitchJobData" /> default path finder type.
        /// </summary>
        public const PathFinderType DefaultPathFinderType = PathFinderType.SpanningTree;

        /// <summary>
        /// The <see cref="SharpStitchJobData" /> default global estimator type.
        /// </summary>
        public const GlobalEstimatorType DefaultGlobalEstimatorType = GlobalEstimatorType.Bundle;

        // preset serialization names
        private const string KeypointDetectorTypePresetName = "sharpStitchJob-keypointDetectorType";
        /// <summary>
        /// These names are the keys stored in presets. Renaming one means saved presets carrying
        /// the old key no longer reach the matching property; SetPresetProperty hands such names on
        /// to the phase data objects instead.
        /// </summary>
        private const string RecognizerTypePresetName = "sharpStitchJob-recognizerType";
        private const string PathFinderTypePresetName = "sharpStitchJob-pathFinderType";
        private const string GlobalEstimatorTypePresetName = "sharpStitchJob-globalEstimatorType";
        private const string MosaicSizePresetName = "sharpStitchJob-mosaicSize";

        #endregion

        #region Fields

        // keypoint detector type & data
        private KeypointDetectorType keypointDetectorType;
        /// <summary>
        /// Created up front so KeypointDetectorData is never null before the type setter first
        /// runs. The type field itself starts at the enum's zero value, which for this
        /// single-member enum is Harris.
        /// </summary>
        private KeypointDetectorData keypointDetectorData = KeypointDetectorData.FromType(DefaultKeypointDetectorType);

        // recognizer type & data
        private RecognizerType recognizerType;
        /// <summary>
        /// Created up front so RecognizerData is never null before RecognizerType is first set.
        /// </summary>
        private RecognizerData recognizerData = RecognizerData.FromType(DefaultRecognizerType);

        // spanning tree finder type & data
        private PathFinderType pathFinderType;

        // global estimator type & data
        private GlobalEstimatorType globalEstimatorType;
        /// <summary>
        /// Created up front so GlobalEstimatorData is never null before GlobalEstimatorType is
        /// first set.
        /// </summary>
        private GlobalEstimatorData globalEstimatorData = GlobalEstimatorData.FromType(DefaultGlobalEstimatorType);

        // calibrator data
        private readonly CalibratorData calibratorData = new CalibratorData();

        /// <summary>
        /// Readonly, unlike the detector, recognizer and estimator data. No type setter replaces
        /// it, so a reference taken from RendererData stays attached to this job for its whole
        /// lifetime.
        /// </summary>
        private readonly RendererData rendererData = new RendererData();

        private MosaicSize mosaicSize;

        /// <summary>
        /// Tag is written to neither preset, so it does not survive saving and restoring one.
        /// </summary>
        private object tag = null;

        #endregion

        #region Constructors

        /// <summary>
        /// The <see cref="SharpStitchJobData" /> default constructor.
        /// </summary>
        public SharpStitchJobData()
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the preset containing default property values.
        /// </summary>
        /// <value>
        /// The preset containing default property values.
        /// </value>
        public override Preset DefaultPreset
        {
            get
            {
                // A new preset is built on every read. The type values below are literal names
                // that match the Default constants above, so keep the two in step.
                var result = new Preset("sharpStitchJob");

                // Enum values are stored by member name and SetPresetProperty turns them back with
                // Enum.Parse. Renaming an enum member therefore breaks presets saved with the old
                // name.
                result.SetProperty(
                    KeypointDetectorTypePresetName, KeypointDetectorType.Harris.ToString());

                result.SetProperty(
                    RecognizerTypePresetName, RecognizerType.General.ToString());

                result.SetProperty(
                    PathFinderTypePresetName, PathFinderType.SpanningTree.ToString());

                result.SetProperty(
                    GlobalEstimatorTypePresetName, GlobalEstimatorType.Bundle.ToString());

                result.SetProperty(
                    MosaicSizePresetName, MosaicSize.Default.ToString());

                // The phase defaults come from the data objects of the currently selected types,
                // not of the default types. This preset's contents therefore change when a type
                // property is set.
                result.Merge(this.KeypointDetectorData.DefaultPreset);
                result.Merge(this.RecognizerData.DefaultPreset);
                result.Merge(this.GlobalEstimatorData.DefaultPreset);
                result.Merge(this.CalibratorData.DefaultPreset);
                result.Merge(this.RendererData.DefaultPreset);

                return result;
            }
        }

        /// <summary>
        /// Gets the preset containing current property values.
        /// </summary>
        /// <value>
        /// The preset containing current property values.
        /// </value>
        public override Preset CurrentPreset
        {
            get
            {
                var result = new Preset("sharpStitchJob");

                result.SetProperty(
                    KeypointDetectorTypePresetName, this.KeypointDetectorType.ToString());

                result.SetProperty(RecognizerTypePresetName, this.RecognizerType.ToString());

                result.SetProperty(
                    PathFinderTypePresetName, this.PathFinderType.ToString());

                result.SetProperty(
                    GlobalEstimatorTypePresetName, this.GlobalEstimatorType.ToString());

                result.SetProperty(
                    MosaicSizePresetName, this.MosaicSize.ToString());

                // The path finder has no data object, so only its type goes into the preset.
                result.Merge(this.KeypointDetectorData.CurrentPreset);
                result.Merge(this.RecognizerData.CurrentPreset);
                result.Merge(this.GlobalEstimatorData.CurrentPreset);
                result.Merge(this.CalibratorData.CurrentPreset);
                result.Merge(this.RendererData.CurrentPreset);

                return result;
            }
        }

        /// <summary>
        /// Gets or sets the value of the keypoint detector type.
        /// </summary>
        /// <value>
        /// The value of the keypoint detector type. The default value is <see cref="DefaultKeypointDetectorType"/>.
        /// </value>
        public KeypointDetectorType KeypointDetectorType
        {
            get
            {
                return this.keypointDetectorType;
            }

            // Every set, even to the same value, replaces the data object with a fresh one from
            // FromType. Settings made on the old object are lost, and references obtained earlier
            // from KeypointDetectorData no longer reach this job.
            set
            {
                this.keypointDetectorType = value;
                this.keypointDetectorData = KeypointDetectorData.FromType(value);
            }
        }

        /// <summary>
        /// Gets or sets the value of the recognizer type.
        /// </summary>
        /// <value>
        /// The value of the recognizer type. The default value is <see cref="DefaultRecognizerType"/>.
        /// </value>
        public RecognizerType RecognizerType
        {
            get
            {
                return this.recognizerType;
            }

            // Every set replaces RecognizerData with a fresh object, dropping its previous
            // settings.
            set
            {
                this.recognizerType = value;
                this.recognizerData = RecognizerData.FromType(value);
            }
        }

        /// <summary>
        /// Gets or sets the value of the path finder type.
        /// </summary>
        /// <value>
        /// The value of the path finder type. The default value is <see cref="DefaultPathFinderType"/>.
        /// </value>
        public PathFinderType PathFinderType
        {
            get
            {
                return this.pathFinderType;
            }

            // Only the type is stored; there is no path finder data object to replace.
            set
            {
                this.pathFinderType = value;
            }
        }

        /// <summary>
        /// Gets or sets the value of the global estimator type.
        /// </summary>
        /// <value>
        /// The value of the global estimator type. The default value is <see cref="DefaultGlobalEstimatorType"/>.
        /// </value>
        public GlobalEstimatorType GlobalEstimatorType
        {
            get
            {
                return this.globalEstimatorType;
            }

            // Every set replaces GlobalEstimatorData with a fresh object, dropping its previous
            // settings.
            set
            {
                this.globalEstimatorType = value;
                this.globalEstimatorData = GlobalEstimatorData.FromType(value);
            }
        }

        /// <summary>
        /// Gets or sets the size of the mosaic.
        /// </summary>
        public MosaicSize MosaicSize
        {
            get
            {
                return this.mosaicSize;
            }

            set
            {
                this.mosaicSize = value;
            }
        }

        /// <summary>
        /// Gets an object containing setting of the keypoint detector phase.
        /// </summary>
        /// <value>
        /// The object containing settings of the keypoint detector phase.
        /// </value>
        public KeypointDetectorData KeypointDetectorData
        {
            // Returns the live object, which stays attached only until KeypointDetectorType is
            // next set.
            get
            {
                return this.keypointDetectorData;
            }
        }

        /// <summary>
        /// Gets an object containing setting of the recognizer phase.
        /// </summary>
        /// <value>
        /// The object containing settings of the recognizer phase.
        /// </value>
        public RecognizerData RecognizerData
        {
            get
            {
                return this.recognizerData;
            }
        }

        /// <summary>
        /// Gets an object containing setting of the global estimator phase.
        /// </summary>
        /// <value>
        /// The object containing settings of the global estimator phase.
        /// </value>
        public GlobalEstimatorData GlobalEstimatorData
        {
            get
            {
                return this.globalEstimatorData;
            }
        }

        /// <summary>
        /// Gets an object containing setting of the caibrator phase.
        /// </summary>
        /// <value>
        /// The object containing settings of the calibrator phase.
        /// </value>
        public CalibratorData CalibratorData
        {
            get
            {
                return this.calibratorData;
            }
        }

        /// <summary>
        /// Gets an object containing setting of the renderer phase.
        /// </summary>
        /// <value>
        /// The object containing settings of the renderer phase.
        /// </value>
        public RendererData RendererData
        {
            get
            {
                return this.rendererData;
            }
        }

        public object Tag
        {
            get { return tag; }
            set
            {
                tag = value;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Constructs a copy (clone) of this <see cref="SharpStitchJobData" /> object.
        /// </summary>
        /// <returns>The copy (clone) of this <see cref="SharpStitchJobData" /> object.</returns>
        public object Clone()
        {
            var result = new SharpStitchJobData();

            this.CopyTo(result);
            return result;
        }

        /// <summary>
        /// Restores the value of the specified property according to provided <paramref name="presetProperty"/> object.
        /// </summary>
        /// <param name="presetProperty">
        /// <see cref="PresetProperty"/> object containing values to be applied.
        /// </param>
        /// <returns>
        /// Value <b>True</b> if property values were correctly set or <b>False</b> otherwise.
        /// </returns>
        public override bool SetPresetProperty(PresetProperty presetProperty)
        {
            // Checked first because every branch below reads presetProperty.Name.
            Checks.CheckNotNull(presetProperty, "presetProperty");

            // restore current keypoint detector phase type
            if (presetProperty.Name.Equals(KeypointDetectorTypePresetName, StringComparison.Ordinal))
            {
                // Because this setter replaces the detector data, a preset must supply this type
                // before any detector data properties, or their settings are discarded. Enum.Parse
                // here is case-sensitive and throws ArgumentException for an unknown name rather
                // than returning False. A numeric string such as "7" parses even when no member
                // has that value.
                this.KeypointDetectorType = (KeypointDetectorType)Enum.Parse(typeof(KeypointDetectorType), presetProperty.Value);
                return true;
            }

            // restore current recognizer phase type
            if (presetProperty.Name.Equals(RecognizerTypePresetName, StringComparison.Ordinal))
            {
                this.RecognizerType = (RecognizerType)Enum.Parse(typeof(RecognizerType), presetProperty.Value);
                return true;
            }

            // restore current path finder phase type
            if (presetProperty.Name.Equals(PathFinderTypePresetName, StringComparison.Ordinal))
            {
                this.PathFinderType = (PathFinderType)Enum.Parse(typeof(PathFinderType), presetProperty.Value);
                return true;
            }

            // restore current global estimation phase type
            if (presetProperty.Name.Equals(GlobalEstimatorTypePresetName, StringComparison.Ordinal))
            {
                this.GlobalEstimatorType = (GlobalEstimatorType)Enum.Parse(typeof(GlobalEstimatorType), presetProperty.Value);
                return true;
            }

            // restore mosaic size
            if (presetProperty.Name.Equals(MosaicSizePresetName, StringComparison.Ordinal))
            {
                this.MosaicSize = MosaicSize.Parse(presetProperty.Value);
                return true;
            }

            // restore keypoint detector data
            if (this.keypointDetectorData.SetPresetProperty(presetProperty))
            {
                // Type keys are checked before any phase data, and the phase objects are asked in
                // a fixed order. The first one that accepts the name takes it, so a name shared by
                // two phases only reaches the earlier one.
                return true;
            }

            // restore recognizer data
            if (this.recognizerData.SetPresetProperty(presetProperty))
            {
                return true;
            }

            // restore global estimator data
            if (this.globalEstimatorData.SetPresetProperty(presetProperty))
            {
                return true;
            }

            // restore calibrator data
            if (this.calibratorData.SetPresetProperty(presetProperty))
            {
                return true;
            }

            // The renderer is asked last and its answer is returned unchanged; False means no part
            // recognised the name.
            return this.rendererData.SetPresetProperty(presetProperty);
        }

        #endregion
    }
}
