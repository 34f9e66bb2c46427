using System;
using System.Globalization;

using ComponentOwl.Core;
using ComponentOwl.Core.Jobs;
using ComponentOwl.Core.Presets;

namespace CalneDor.SharpStitch {
	/// <summary>
	/// This is the base class for recognizer data types.
	/// Implements the <see cref="PresetData"/> class.
	/// Implements the <see cref="IJobData"/> interface.
	/// </summary>
	public abstract class RecognizerData : PresetData, IJobData, ICloneable {
		public const NnSearchType DefaultNnSearchType = CalneDor.SharpStitch.NnSearchType.KdTree;
		public const bool DefaultFilterCorrespondences = true;
		public const bool DefaultCheckCorrespondences = true;
		public const LocalEstimatorType DefaultLocalEstimatorType = CalneDor.SharpStitch.LocalEstimatorType.Ransac;
		/// <summary>
		/// These names are keys in saved presets. Renaming one makes older presets fall through to
		/// false for that setting.
		/// </summary>
		private const string NnSearchTypePropertyName = "recognizer-nnSearchType";
		private const string FilterCorrespondencesPropertyName = "recognizer-filterCorrespondences";
		private const string CheckCorrespondencesPropertyName = "recognizer-checkCorrespondences";
		private const string LocalEstimatorTypePropertyName = "recognizer-localEstimatorType";

		private NnSearchType nnSearchType;
		private bool filterCorrespondences;
		private bool checkCorrespondences;
		private LocalEstimatorType localEstimatorType;
		/// <summary>
		/// The tag is never written to or read from a preset.
		/// </summary>
		private object tag;
		
		/// <summary>
		/// Starts with KdTree and Ransac sub-data to match the declared defaults, so the sub-data
		/// getters return an object before either type is assigned.
		/// </summary>
		private NnSearchData nnSearchData = NnSearchData.FromType(CalneDor.SharpStitch.NnSearchType.KdTree);
		private CorrespondenceFilterData correspondenceFilterData = new CorrespondenceFilterData();
		private LocalEstimatorData localEstimatorData = LocalEstimatorData.FromType(CalneDor.SharpStitch.LocalEstimatorType.Ransac);

		/// <summary>
		/// Initializes a new instance of the <see cref="RecognizerData"/> class.
		/// </summary>
		protected RecognizerData() {} 

		#region IJobData Members
	
		/// <summary>
		/// When overridden in a derived class, returns a copy of this PresetData instance.
		/// </summary>
		/// <returns>A copy of this PresetData instance.</returns>
		public abstract object Clone();

		#endregion

		#region PresetData Members

		/// <summary>
		/// Gets the default preset.
		/// </summary>
		public override Preset DefaultPreset {
			get {
				Preset preset = new Preset("recognizer");
				// Enum values are stored by name, which Enum.Parse in SetPresetProperty reads
				// back; renaming an enum member breaks stored presets.
				preset.SetProperty(NnSearchTypePropertyName, CalneDor.SharpStitch.NnSearchType.KdTree.ToString());
				// bool.ToString yields "True", and bool.Parse accepts it regardless of case.
				preset.SetProperty(FilterCorrespondencesPropertyName, true.ToString(CultureInfo.InvariantCulture));
				preset.SetProperty(CheckCorrespondencesPropertyName, true.ToString(CultureInfo.InvariantCulture));
				preset.SetProperty(LocalEstimatorTypePropertyName, CalneDor.SharpStitch.LocalEstimatorType.Ransac.ToString());

				// Sub-data properties share one flat preset with the recognizer's own keys, so all
				// names must be distinct for SetPresetProperty to route each one back.
				preset.Merge(NnSearchData.DefaultPreset);
				preset.Merge(CorrespondenceFilterData.DefaultPreset);
				preset.Merge(LocalEstimatorData.DefaultPreset);
				return preset;
			} // end getter
		} // end property DefaultPreset

		public override Preset CurrentPreset {
			get {
				Preset preset = new Preset("recognizer");
				preset.SetProperty(NnSearchTypePropertyName, NnSearchType.ToString());
				preset.SetProperty(FilterCorrespondencesPropertyName, FilterCorrespondences.ToString(CultureInfo.InvariantCulture));
				preset.SetProperty(CheckCorrespondencesPropertyName, CheckCorrespondences.ToString(CultureInfo.InvariantCulture));
				preset.SetProperty(LocalEstimatorTypePropertyName, LocalEstimatorType.ToString());

				preset.Merge(NnSearchData.CurrentPreset);
				preset.Merge(CorrespondenceFilterData.CurrentPreset);
				preset.Merge(LocalEstimatorData.CurrentPreset);
 
				return preset;
			} // end getter
		} // end property CurrentPreset

		/// <summary>
		/// Sets a preset property.
		/// </summary>
		/// <param name="presetProperty">The preset property to set.</param>
		/// <returns>true if preset property is set; otherwise, false.</returns>
		public override bool SetPresetProperty(PresetProperty presetProperty) {
		  Checks.CheckNotNull(presetProperty, "presetProperty");
		  if (presetProperty.Name.Equals(NnSearchTypePropertyName, StringComparison.Ordinal)) {
			// Setting the type replaces nnSearchData with fresh sub-data, so this key must be
			// applied before any search sub-data keys, or their values are lost. An unknown name
			// makes Enum.Parse throw.
			NnSearchType = (NnSearchType)Enum.Parse(typeof(NnSearchType), presetProperty.Value);
			return true; 
		  } // end if
		  if (presetProperty.Name.Equals(FilterCorrespondencesPropertyName, StringComparison.Ordinal)) {
			FilterCorrespondences = bool.Parse(presetProperty.Value);
			return true;
		  } // end if
		  if (presetProperty.Name.Equals(CheckCorrespondencesPropertyName, StringComparison.Ordinal)) {
			CheckCorrespondences = bool.Parse(presetProperty.Value); 
			return true; 
		  } // end if
		  if (presetProperty.Name.Equals(LocalEstimatorTypePropertyName, StringComparison.Ordinal)) {
			// Same ordering rule as the search type: this resets localEstimatorData, so estimator
			// keys applied earlier are discarded.
			LocalEstimatorType = (LocalEstimatorType)Enum.Parse(typeof(LocalEstimatorType), presetProperty.Value);
			return true;
		  } // end if
		  // Each sub-data object is offered the property in turn, and the first to accept it wins.
		  // It goes to whichever object is current at this moment.
		  if (nnSearchData.SetPresetProperty(presetProperty)) { 
			return true;
		  } // end if
		  if (correspondenceFilterData.SetPresetProperty(presetProperty)) { 
			return true;
		  } // end if
		  if (localEstimatorData.SetPresetProperty(presetProperty)) {
			return true;
		  } // end if
		  // False tells the caller that no level recognized the name.
		  return false; 
		} // end method SetPresetProperty 

		#endregion
 
		/// <summary>
		/// Gets or sets the <see cref="RecognizerData"/> user data object associated to this instance.
		/// Note that this member is not used by the stitcher objects, but can be used by the participants to attach custom data between each other.
		/// </summary>
		/// <value>An object containing user data associated to this instance.</value>
		public object Tag {
			get {
				return tag;
			} // end getter
			set {
				tag = value; 
			} // end setter
		} // end property Tag

		/// <summary>
		/// Gets or sets the <see cref="NnSearchType"/> to use when performing a search.
		/// </summary>
		/// <value>The <see cref="NnSearchType"/> to use when performing a search.</value>
		public NnSearchType NnSearchType {
			get {
				return nnSearchType;
			} // end getter
			set {
				nnSearchType = value;
				// A new sub-data object is built even when the value is unchanged, dropping any
				// search settings made before.
				nnSearchData = NnSearchData.FromType(value);
			} // end setter
		} // end property NnSearchType

		/// <summary>
		/// Gets or sets a value indicating whether the correspondences must be filtered.
		/// </summary>
		/// <value><c>true</c> if the correspondences must be filtered; otherwise, <c>false</c>.</value>
		public bool FilterCorrespondences {
			get {
				return filterCorrespondences;
			} // end getter
			set {
				filterCorrespondences = value; 
			} // end setter
		} // end property FilterCorrespondences

		/// <summary>
		/// Gets or sets a value indicating whether the correspondences must be checked.
		/// </summary>
		/// <value><c>true</c> if the correspondences must be checked; otherwise, <c>false</c>.</value>
		public bool CheckCorrespondences {
			get {
				return checkCorrespondences;
			} // end getter
			set {
				checkCorrespondences = value;
			} // end setter
		} // end property CheckCorrespondences

		/// <summary>
		/// Gets or sets the <see cref="LocalEstimatorType"/> to use when performing an estimation.
		/// </summary>
		/// <value>A <see cref="LocalEstimatorType"/> to use when performing an estimation.</value>
		public LocalEstimatorType LocalEstimatorType {
			get {
				return localEstimatorType;
			} // end getter
			set {
				localEstimatorType = value;
				// As with the search type, earlier estimator settings are discarded here.
				localEstimatorData = LocalEstimatorData.FromType(value);
			} // end setter
		} // end property LocalEstimatorType

		/// <summary>
		/// Gets the <see cref="NnSearchData"/> object associated to this recognizer data.
		/// </summary>
		/// <value>A <see cref="NnSearchData"/> object associated to this recognizer data.</value>
		public NnSearchData NnSearchData {
			get {
				return nnSearchData;
			} // end getter
		} // end property NnSearchData
 
		/// <summary>
		/// Gets the <see cref="CorrespondenceFilterData"/> object associated to this recognizer data.
		/// </summary>
		/// <value>A <see cref="CorrespondenceFilterData"/> object associated to this recognizer data.</value>
		public CorrespondenceFilterData CorrespondenceFilterData {
			get {
				return correspondenceFilterData;
			} // end getter
		} // end property CorrespondenceFilterData

		/// <summary>
		/// Gets the <see cref="LocalEstimatorData"/> object associated to this recognizer data.
		/// </summary>
		/// <value>A <see cref="LocalEstimatorData"/> object associated to this recognizer data.</value>
		public LocalEstimatorData LocalEstimatorData {
			get {
				return localEstimatorData;
			} // end getter
		} // end property LocalEstimatorData

		/// <summary>
		/// Creates a new <see cref="RecognizerData"/> object starting from the specified <see cref="RecognizerType"/> value.
		/// </summary>
		/// <param name="type">A <see cref="RecognizerType"/> value.</param>
		/// <returns>A new <see cref="RecognizerData"/> object.</returns>
		/// <exception cref="ApplicationException">Bad recognizer type.</exception> 
		public static RecognizerData FromType(RecognizerType type) {
			switch (type) { 
			case RecognizerType.Pairwise:
				return new PairwiseRecognizerData();
			case RecognizerType.General:
				return new GeneralRecognizerData();
			default:
				// Reached for any value other than Pairwise or General, including integers cast to
				// the enum.
				throw new ApplicationException(string.Format("Bad enum {0}", type)); 
			} // end switch
		} // end method FromType
	} // end class RecognizerData
} // end namespace CalneDor.SharpStitch
