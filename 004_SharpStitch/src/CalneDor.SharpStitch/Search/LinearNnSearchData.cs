/*
 * Holds the distance metric setting for the linear nearest neighbour search and maps it to and
 * from presets. Both preset getters store the metric under one property name as its enum member
 * name, and SetPresetProperty parses that name back into Metric.
 */
namespace CalneDor.SharpStitch
{
    #region Usings

    using System;
    using ComponentOwl.Core;
    using ComponentOwl.Core.Presets;

    #endregion

    /// <summary>
    ///     Settings of the linear nearest neighbour search.
    /// </summary>
    public sealed class LinearNnSearchData : NnSearchData
    {
        public const DistanceMetric DefaultMetric = DistanceMetric.SumSquaredDifferences;

        private const string MetricPropertyName = "nnSearch-linear-metric";

        /// <summary>
        /// Until Metric is set, this field holds the enum's zero value, not the DefaultMetric
        /// constant.
        /// </summary>
        private DistanceMetric _metric;

        #region Constructor Methods

        public LinearNnSearchData()
        {
        }

        #endregion

        #region Properties

        public override Preset DefaultPreset
        {
            get
            {
                Preset preset = new Preset(StringTable.Get(9759));

                // DefaultPreset writes SumSquaredDifferences directly instead of reading Metric,
                // so it stays the same whatever the current setting is.
                preset.SetProperty(StringTable.Get(11074), DistanceMetric.SumSquaredDifferences.ToString());

                return preset;
            }
        }

        public override Preset CurrentPreset
        {
            get
            {
                Preset preset = new Preset(StringTable.Get(9751));

                // ToString yields the enum member name, which is the form Enum.Parse in
                // SetPresetProperty reads back.
                preset.SetProperty(StringTable.Get(11074), Metric.ToString());

                return preset;
            }
        }

        /// <summary>
        ///     Distance metric used to compare points.
        /// </summary>
        public DistanceMetric Metric
        {
            get { return _metric; }
            set { _metric = value; }
        }

        #endregion

        #region Methods

        public override object Clone()
        {
            LinearNnSearchData clone = new LinearNnSearchData();

            CopyTo(clone);

            return clone;
        }

        public override bool SetPresetProperty(PresetProperty presetProperty)
        {
            Checks.CheckNotNull(presetProperty, StringTable.Get(9743));

            // The name is compared ordinally and case-sensitively. A property with any other name
            // returns false without touching Metric.
            if (!presetProperty.Name.Equals(StringTable.Get(11074), StringComparison.Ordinal))
                return false;

            // Enum.Parse is case-sensitive here, so an unknown member name throws
            // ArgumentException and leaves Metric as it was.
            Metric = (DistanceMetric)Enum.Parse(typeof(DistanceMetric), presetProperty.Value);

            return true;
        }

        #endregion
    }
}
