using System;
using System.Collections.Generic;

using ComponentOwl.Core;
using ComponentOwl.Core.Collections;
using ComponentOwl.Core.Jobs;
using ComponentOwl.Core.Presets;

using CalneDor.Core;
using CalneDor.Core.Pictures;
using CalneDor.Core.Math;

using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra;

namespace CalneDor.SharpStitch
{
#region  Data

    /// <summary>
    /// Gives presets data to <see cref="GlobalEstimator"/> classes.
    /// </summary>
    public class GlobalEstimatorData : PresetData, IJobData, ICloneable
    {
        /// <summary>
        /// The field is initialized directly, so this default skips the setter's check and must
        /// never be ErrorMetric.Fast.
        /// </summary>
        private const ErrorMetric defaultErrorMetric = ErrorMetric.Transfer;

        /// <summary>
        /// Key written by both presets and matched ordinally in SetPresetProperty; all three places
        /// must use the same string.
        /// </summary>
        private const string sourceFromErrorMetricsString = "globalEstimator-errorMetric";

        private ErrorMetric errorMetric = defaultErrorMetric;

        #region  Initializing

        /// <summary>
        /// Initializes a new instance of <see cref="GlobalEstimatorData"/> class.
        /// </summary>
        public GlobalEstimatorData()
        {
        }

        #endregion

        #region  Properties

        /// <summary>
        /// Gets preset with default data.
        /// </summary>
        public override Preset DefaultPreset
        {
        	get
        	{
        		Preset preset = new Preset(StringTable.Get(9759));
        		
        		// Enum ToString writes the member name, which Enum.Parse in SetPresetProperty
        		// reads back into the same value.
        		preset.SetProperty(sourceFromErrorMetricsString, defaultErrorMetric.ToString());
        		
        		return preset;
        	}
        }

        /// <summary>
        /// Gets preset with current data.
        /// </summary>
        public override Preset CurrentPreset
        {
        	get
        	{
				Preset preset = new Preset(StringTable.Get(9751));

        		preset.SetProperty(sourceFromErrorMetricsString, ErrorMetric.ToString());

        		return preset;
        	}
        }

    	/// <summary>
    	/// Gets or sets error metric.
    	/// </summary>
		/// <remarks>
		/// Defines which cost function is used to find optimal transformations.
		/// </remarks>
    	public ErrorMetric ErrorMetric
    	{
    		get
    		{
    			return errorMetric;
    		}
    		set
    		{
    			// Fast is rejected here, so a preset that holds "Fast" makes SetPresetProperty
    			// throw.
    			Checks.CheckNotEqual(value, ErrorMetric.Fast,
    				StringTable.Get(8206), StringTable.Get(9139));
    			
    			errorMetric = value;
    		}
    	}

		private object tag;

		/// <summary>
		/// Stores user information.
		/// </summary>
		public object Tag {
			get { return this.tag; }
			set { this.tag = value; }
		}

        #endregion

        #region  Methods

        /// <summary>
        /// Get new instance of <see cref="GlobalEstimatorData"/> or derived classes.
        /// </summary>
        public static GlobalEstimatorData FromType(GlobalEstimatorType type)
        {
        	// Any type without a case falls through to the exception below.
        	switch (type)
        	{
        	case GlobalEstimatorType.Sequential:
        		return new GlobalEstimatorData();
        		
        	case GlobalEstimatorType.Bundle:
        		return new BundleGlobalEstimatorData();
			}
			
			throw new ApplicationException(string.Format(StringTable.Get(8823), type));
        }

        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        public virtual object Clone()
        {
			// BundleGlobalEstimatorData overrides Clone so that a copy keeps the derived type.
			GlobalEstimatorData other = new GlobalEstimatorData();

			this.CopyTo(other);

			return other;
        }

		/// <exclude/>
		public override bool SetPresetProperty(PresetProperty presetProperty)
		{
			Checks.CheckNotNull(presetProperty, StringTable.Get(9743));

			// Returning false for a name this class does not own lets the caller offer the
			// property elsewhere; the derived class falls back to this method.
			if (presetProperty.Name.Equals(sourceFromErrorMetricsString,
					StringComparison.Ordinal) == false)
			{
				return false;
			}
			
			// Enum.Parse throws for names that are not ErrorMetric members, and the property
			// setter then rejects Fast.
			ErrorMetric = (ErrorMetric)Enum.Parse(typeof(ErrorMetric), presetProperty.Value);
			
			return true;
		}

        #endregion
    }

    /// <summary>
    /// Gives presets data to <see cref="BundleGlobalEstimator"/> class.
    /// </summary>
    public sealed class BundleGlobalEstimatorData : GlobalEstimatorData
    {
        #region  Data

        /// <summary>
        /// Minimum value for <see cref="Iterations"/> property.
        /// </summary>
        public const int MinimumIterations = 10;

        /// <summary>
        /// Maximum value for <see cref="Iterations"/> property.
        /// </summary>
        public const int MaximumIterations = 10000;

        /// <summary>
        /// Lies inside MinimumIterations..MaximumIterations, so a default preset passes the
        /// Iterations check when applied.
        /// </summary>
        private const int defaultIterations = 100;

        private const string sourceFromIterationsString = "globalEstimator-bundle-iterations";

        private int iterations;

        #endregion

        #region  Initializing

        /// <summary>
        /// Initializes a new instance of <see cref="BundleGlobalEstimatorData"/> class.
        /// </summary>
        public BundleGlobalEstimatorData()
        {
        }

        #endregion

        #region  Properties

        /// <summary>
        /// Gets preset with default data.
        /// </summary>
        public override Preset DefaultPreset
        {
        	get
        	{
        		// Starts from the base preset so the error metric key is stored alongside the
        		// iteration count.
        		Preset preset = base.DefaultPreset;
        		
        		// Invariant culture keeps the text readable by the invariant int.Parse in
        		// SetPresetProperty whatever the thread culture is.
        		preset.SetProperty(sourceFromIterationsString,
					defaultIterations.ToString(System.Globalization.CultureInfo.InvariantCulture));
        		
        		return preset;
        	}
        }

        /// <summary>
        /// Gets preset with current data.
        /// </summary>
        public override Preset CurrentPreset
        {
        	get
        	{
				Preset preset = base.CurrentPreset;

        		preset.SetProperty(sourceFromIterationsString,
					Iterations.ToString(System.Globalization.CultureInfo.InvariantCulture));

        		return preset;
        	}
        }

    	/// <summary>
    	/// Gets or sets preferred number of iterations.
    	/// </summary>
    	/// <remarks>
    	/// Use <see cref="MinimumIterations"/> and <see cref="MaximumIterations"/> to get
    	/// allowed range.
		/// </remarks>
    	public int Iterations
    	{
    		get
    		{
    			return iterations;
    		}
    		set
    		{
				// Values outside MinimumIterations..MaximumIterations are rejected, including ones
				// read from a preset.
				Checks.CheckBounds(value, MinimumIterations, MaximumIterations, StringTable.Get(8206));
				
    			iterations = value;
    		}
    	}

        #endregion

        #region  Methods

        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        public override object Clone()
        {
			BundleGlobalEstimatorData other =  new BundleGlobalEstimatorData();

			this.CopyTo(other);

			return other;
        }

		/// <exclude/>
		public override bool SetPresetProperty(PresetProperty presetProperty)
		{
			Checks.CheckNotNull(presetProperty, StringTable.Get(9743));

			// The own key is checked first; every other name goes to the base class, which handles
			// the error metric or returns false.
			if (presetProperty.Name.Equals(sourceFromIterationsString,
					StringComparison.Ordinal) == false)
			{
				return base.SetPresetProperty(presetProperty);
			}
			
			// int.Parse throws on text that is not an integer or does not fit in an int;
			// NumberStyles.Integer allows a sign and surrounding whitespace.
			Iterations = int.Parse(presetProperty.Value, System.Globalization.NumberStyles.Integer,
				System.Globalization.CultureInfo.InvariantCulture);
			
			return true;
		}

        #endregion
    }
    #endregion
}
