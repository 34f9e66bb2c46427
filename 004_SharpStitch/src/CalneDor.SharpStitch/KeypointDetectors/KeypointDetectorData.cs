using System;
using System.Globalization;
using ComponentOwl.Core;
using ComponentOwl.Core.Jobs;
using ComponentOwl.Core.Presets;

namespace CalneDor.SharpStitch
{
    /// <summary>
    /// Defines the settings shared by all keypoint detectors.
    /// </summary>
    public abstract class KeypointDetectorData : PresetData, IJobData, ICloneable
    {
        #region Public constants

        /// <summary>
        /// The minimum pre-scaling factor.
        /// </summary>
        public const double MinimumPreScalingFactor = 0.0;

        /// <summary>
        /// The maximum pre-scaling factor.
        /// </summary>
        public const double MaximumPreScalingFactor = 1.0;

        /// <summary>
        /// The default pre-scaling factor.
        /// </summary>
        public const double DefaultPreScalingFactor = 0.25;

        /// <summary>
        /// The minimum of the pre-scaling minimum size.
        /// </summary>
        public const int MinimumPreScalingMinimumSize = 64;

        /// <summary>
        /// The default pre-scaling minimum size.
        /// </summary>
        public const int DefaultPreScalingMinimumSize = 800;

        #endregion Public constants

        #region Private constants

        private const double MinimumPreSmoothingSigma = 0.0;
        private const double MaximumPreSmoothingSigma = 100.0;
        private const double DefaultPreSmoothingSigma = 1.0;
        private const KeypointFilterType DefaultFilterType = KeypointFilterType.Adaptive;
        private const KeypointDescriptorType DefaultDescriptorType = KeypointDescriptorType.Gradient;

        private const string PropertyPreScalingFactor = "keypointDetector-preScalingFactor";
        private const string PropertyPreScalingMinimumSize = "keypointDetector-preScalingMinimumSize";
        private const string PropertyPreSmoothingSigma = "keypointDetector-preSmoothingSigma";
        private const string PropertyFilterType = "keypointDetector-filterType";
        private const string PropertyDescriptorType = "keypointDetector-descriptorType";

        #endregion Private constants

        #region Private data members

        private double preScalingFactor;
        private int preScalingMinimumSize;
        private double preSmoothingSigma;
        private KeypointFilterType filterType;
        private KeypointDescriptorType descriptorType;
        /// <summary>
        /// Starts from DefaultFilterType so FilterData is non-null before any type is assigned,
        /// because the presets and SetPresetProperty delegate to it.
        /// </summary>
        private KeypointFilterData filterData = KeypointFilterData.FromType(DefaultFilterType);
        private KeypointDescriptorData descriptorData = KeypointDescriptorData.FromType(DefaultDescriptorType);
        private object tag;

        #endregion Private data members

        /// <summary>
        /// Initializes a new instance of the <see cref="KeypointDetectorData"/> class.
        /// </summary>
        protected KeypointDetectorData()
        {
        }

        #region Public properties

        /// <summary>
        /// Gets the default preset.
        /// </summary>
        /// <value>The result is always not null.</value>
        public override Preset DefaultPreset
        {
            get
            {
                Preset basicPreset = new Preset(StringTable.GetString(9759));

                // Invariant culture keeps the stored text locale-independent, for example "0.25"
                // rather than "0,25", matching the invariant parse in SetPresetProperty.
                basicPreset.SetProperty(PropertyPreScalingFactor, DefaultPreScalingFactor.ToString(CultureInfo.InvariantCulture));
                basicPreset.SetProperty(PropertyPreScalingMinimumSize, DefaultPreScalingMinimumSize.ToString(CultureInfo.InvariantCulture));
                basicPreset.SetProperty(PropertyPreSmoothingSigma, DefaultPreSmoothingSigma.ToString(CultureInfo.InvariantCulture));
                // The enum name is stored so SetPresetProperty can read it back with Enum.Parse.
                basicPreset.SetProperty(PropertyFilterType, DefaultFilterType.ToString());
                basicPreset.SetProperty(PropertyDescriptorType, DefaultDescriptorType.ToString());

                // Defaults come from whichever filter data is current, so they follow the selected
                // filter type rather than DefaultFilterType.
                basicPreset.Merge(FilterData.DefaultPreset);
                basicPreset.Merge(DescriptorData.DefaultPreset);

                return basicPreset;
            }
        }

        /// <summary>
        /// Gets the current state preset.
        /// </summary>
        /// <value>The result is always not null.</value>
        public override Preset CurrentPreset
        {
            get
            {
                Preset basicPreset = new Preset(StringTable.GetString(9751));

                basicPreset.SetProperty(PropertyPreScalingFactor, PreScalingFactor.ToString(CultureInfo.InvariantCulture));
                basicPreset.SetProperty(PropertyPreScalingMinimumSize, PreScalingMinimumSize.ToString(CultureInfo.InvariantCulture));
                basicPreset.SetProperty(PropertyPreSmoothingSigma, PreSmoothingSigma.ToString(CultureInfo.InvariantCulture));
                basicPreset.SetProperty(PropertyFilterType, FilterType.ToString());
                basicPreset.SetProperty(PropertyDescriptorType, DescriptorType.ToString());

                basicPreset.Merge(FilterData.CurrentPreset);
                basicPreset.Merge(DescriptorData.CurrentPreset);

                return basicPreset;
            }
        }

        /// <summary>
        /// Gets or sets the pre-scaling factor.
        /// </summary>
        public double PreScalingFactor
        {
            get
            {
                return preScalingFactor;
            }

            set
            {
                // The value is checked against the 0 to 1 range before the field is written.
                Checks.CheckDouble(value, MinimumPreScalingFactor, MaximumPreScalingFactor, StringTable.GetString(8206));
                preScalingFactor = value;
            }
        }

        /// <summary>
        /// Gets or sets the pre-scaling minimum size.
        /// </summary>
        public int PreScalingMinimumSize
        {
            get
            {
                return preScalingMinimumSize;
            }

            set
            {
                // Only the lower bound of 64 matters; int.MaxValue places no practical upper
                // limit.
                Checks.CheckBounds(value, MinimumPreScalingMinimumSize, int.MaxValue, StringTable.GetString(8206));
                preScalingMinimumSize = value;
            }
        }

        /// <summary>
        /// Gets or sets the pre-smoothing sigma.
        /// </summary>
        public double PreSmoothingSigma
        {
            get
            {
                return preSmoothingSigma;
            }

            set
            {
                // Sigma is checked against the 0 to 100 range before the field is written.
                Checks.CheckDouble(value, MinimumPreSmoothingSigma, MaximumPreSmoothingSigma, StringTable.GetString(8206));
                preSmoothingSigma = value;
            }
        }

        /// <summary>
        /// Gets or sets the keypoint filter type; setting it replaces the filter data.
        /// </summary>
        public KeypointFilterType FilterType
        {
            get
            {
                return filterType;
            }

            set
            {
                // Assigning a type discards any tuned settings in the current filter data, so a
                // preset's filter-type key must be applied before the filter's own keys or they
                // are reset.
                filterType = value;
                filterData = KeypointFilterData.FromType(value);
            }
        }

        /// <summary>
        /// Gets or sets the keypoint descriptor type; setting it replaces the descriptor data.
        /// </summary>
        public KeypointDescriptorType DescriptorType
        {
            get
            {
                return descriptorType;
            }

            set
            {
                // Same rule as FilterType: the descriptor data is rebuilt, so descriptor-specific
                // keys must come after this one.
                descriptorType = value;
                descriptorData = KeypointDescriptorData.FromType(value);
            }
        }

        /// <summary>
        /// Gets or sets the keypoint filter data.
        /// </summary>
        public KeypointFilterData FilterData
        {
            get
            {
                return filterData;
            }

            set
            {
                // Assigning filter data directly does not update FilterType.
                filterData = value;
            }
        }

        /// <summary>
        /// Gets the keypoint descriptor data.
        /// </summary>
        public KeypointDescriptorData DescriptorData
        {
            // There is no setter, so descriptor data is only replaced through DescriptorType.
            get
            {
                return descriptorData;
            }
        }

        /// <summary>
        /// Gets or sets a user-defined object.
        /// </summary>
        public object Tag
        {
            get
            {
                return tag;
            }

            set
            {
                tag = value;
            }
        }

        #endregion Public properties

        #region Public methods

        /// <summary>
        /// Creates the detector data for the given detector type.
        /// </summary>
        /// <param name="type">The detector type.</param>
        /// <returns>New instance.</returns>
        public static KeypointDetectorData FromType(KeypointDetectorType type)
        {
            if (type == KeypointDetectorType.Harris)
            {
                return new HarrisKeypointDetectorData();
            }

            // Harris is the only type handled here; any other value ends in an
            // ApplicationException.
            throw new ApplicationException(String.Format(StringTable.GetString(11766), type));
        }

        /// <summary>
        /// Makes new instance this class and initializes by value it's properties.
        /// </summary>
        /// <returns>New instance.</returns>
        public abstract object Clone();

        /// <summary>
        /// Sets the properties value from preset.
        /// </summary>
        /// <param name="presetProperty">The preset property.</param>
        /// <returns><c>true</c> if the property was recognized; otherwise, <c>false</c>.</returns>
        public override bool SetPresetProperty(PresetProperty presetProperty)
        {
            Checks.CheckNotNull(presetProperty, StringTable.GetString(9743));

            // Keys are compared ordinally, so they are case-sensitive and must match the Property
            // constants exactly.
            if (presetProperty.Name.Equals(PropertyPreScalingFactor, StringComparison.Ordinal))
            {
                // NumberStyles.Float also accepts exponent forms such as "2.5e-1"; the parsed
                // value still goes through the property setter's range check.
                PreScalingFactor = Double.Parse(presetProperty.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
                return true;
            }
            else if (presetProperty.Name.Equals(PropertyPreScalingMinimumSize, StringComparison.Ordinal))
            {
                // Only integer text is accepted, for example "800"; the setter then applies the
                // lower bound of 64.
                PreScalingMinimumSize = Int32.Parse(presetProperty.Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
                return true;
            }
            else if (presetProperty.Name.Equals(PropertyPreSmoothingSigma, StringComparison.Ordinal))
            {
                PreSmoothingSigma = Double.Parse(presetProperty.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
                return true;
            }
            else if (presetProperty.Name.Equals(PropertyFilterType, StringComparison.Ordinal))
            {
                // Enum.Parse here is case-sensitive and also accepts numeric strings.
                FilterType = (KeypointFilterType)Enum.Parse(typeof(KeypointFilterType), presetProperty.Value);
                return true;
            }
            else if (presetProperty.Name.Equals(PropertyDescriptorType, StringComparison.Ordinal))
            {
                DescriptorType = (KeypointDescriptorType)Enum.Parse(typeof(KeypointDescriptorType), presetProperty.Value);
                return true;
            }
            else if (FilterData.SetPresetProperty(presetProperty))
            {
                return true;
            }
            else if (DescriptorData.SetPresetProperty(presetProperty))
            {
                return true;
            }

            // Unrecognized keys are reported with false rather than an exception, leaving the
            // caller to decide.
            return false;
        }

        #endregion Public methods
    }
}
