// The strings of the stitching library: argument names, messages, debug file names and preset names.
// The library's files take them from several tables under the names they were written with.

/// <summary>
/// Strings by numeric id.
/// </summary>
internal static class StringTable
{
	/// <summary>
	/// Returns the text for a numeric id through a single switch. For example, Get(8206) gives
	/// "value", and Get(8823) gives a format string whose {0} takes the unsupported type. The ids
	/// are sparse and only the listed ones exist, so any other id, including 0 or a negative one,
	/// reaches the default case.
	/// </summary>
	public static string Get(int id)
	{
		switch (id)
		{
			case 8206: return "value";
			case 8280: return "nodes";
			case 8286: return "edges";
			case 8676: return "index";
			case 8776: return "keypoints";
			case 8823: return "Unsupported global estimator type '{0}'.";
			case 8839: return "EventArgs.Data";
			case 8845: return "EventArgs";
			case 8918: return "bundle-adjustment-{0}.txt";
			case 8951: return "jacobian-{0}.png";
			case 8960: return "hessian-{0}.png";
			case 9033: return "Lambda: {0}";
			case 9050: return "Damping: {0}";
			case 9063: return "Step: ";
			case 9067: return "Improvement: {0}";
			case 9082: return "Lambda used: {0}";
			case 9105: return "";
			case 9117: return ", ";
			case 9139: return "The error metric must not be Fast.";
			case 9156: return "Unsupported keypoint filter type '{0}'.";
			case 9743: return "presetProperty";
			case 9751: return "Current";
			case 9759: return "Default";
			case 10194: return "G6";
			case 10730: return "points";
			case 10904: return "Unsupported distance metric '{0}'.";
			case 10944: return "dimensionCount";
			case 10946: return "The point must have as many coordinates as the tree has dimensions.";
			case 10978: return "The query must have as many coordinates as the tree has dimensions.";
			case 10993: return "query";
			case 10999: return "query.Length";
			case 11021: return "maxLeafCount";
			case 11035: return "neighborCount";
			case 11050: return "lowerBound <= upperBound";
			case 11056: return "splitDimension";
			case 11069: return "point";
			case 11074: return "nnSearch-distanceMetric";
			case 11080: return "upperChild";
			case 11089: return "lowerChild";
			case 11115: return "distanceSquared";
			case 11136: return "Unsupported path finder type '{0}'.";
			case 11163: return "distanceSquared >= 0";
			case 11272: return "imageHeight";
			case 11291: return "imageWidth";
			case 11766: return "Unsupported keypoint detector type '{0}'.";
			// An unknown id throws ArgumentOutOfRangeException naming the id parameter and
			// carrying the value that was passed, instead of returning null.
			default: throw new System.ArgumentOutOfRangeException("id", id, "No string has this id.");
		}
	}

	/// <summary>
	/// A second entry point that simply calls Get, so it has the same results and the same
	/// exception.
	/// </summary>
	public static string GetString(int id)
	{
		return Get(id);
	}
}

namespace CalneDor.SharpStitch
{
	/// <summary>
	/// Constants for argument names, exception messages, debug file patterns and preset names.
	/// Because they are const, their text is copied into each place that uses them at compile time,
	/// so a change takes effect only once those places are rebuilt. A class with the same name sits
	/// in CalneDor.SharpStitch.Properties; the namespace decides which one a file reaches.
	/// </summary>
	internal static class Resources
	{
		public const string CanvasArgument = "canvas";
		/// <summary>
		/// The debug patterns put {0} directly before the name. With {0} = "out/" and {1} = 3, this
		/// gives "out/label-3.tif", so a folder passed as {0} needs its own trailing separator.
		/// </summary>
		public const string DebugPictureLabel = "{0}label-{1}.tif";
		public const string DebugPictureName = "{0}weight-{1}.tif";
		public const string DefaultMaskMakerTypeMessage = "A mask maker needs a concrete type.";
		public const string ExceptionMessageCoordinatesNotFinite = "The coordinates are not finite.";
		public const string ExceptionMessageCorrespondingCoordinatesNotFinite = "The corresponding coordinates are not finite.";
		public const string ExceptionMessageEmptyIndexCollection = "The index collection is empty.";
		public const string ExceptionMessageTransformationParametersAreDerived = "The transform parameters are derived; their Hessian is not available.";
		public const string ExceptionMessageUndefinedTransformType = "The transform type is undefined.";
		public const string ExceptionParameterTransformType = "type";
		public const string ImageScalingArgument = "imageScaling";
		public const string IndexReferenceArgument = "indexReference";
		public const string InvalidDeformationFactor = "The deformation factor is not valid.";
		public const string InvalidFocalLength = "The focal length is not valid.";
		public const string KeypointFilterDataCurrentPresetName = "Current";
		public const string KeypointFilterDataDefaultPresetName = "Default";
		public const string LabelArgument = "label";
		public const string LabelIndexReferenceMessage = "The label must differ from the reference index.";
		public const string LabelsArgument = "labels";
		public const string LocalEstimatorUnknown = "Unsupported local estimator type '{0}'.";
		public const string MaskMakerType = "type";
		public const string KeypointDescriptorDataDefaultPresetName = "Default";
		public const string KeypointDescriptorDataCurrentPresetName = "Current";
		public const string PathArgument = "path";
		public const string PictureReferenceArgument = "pictureReference";
		public const string PictureWeightArgument = "pictureWeight";
		public const string PointCountArgument = "value";
		public const string ProgressEventArgsData = "EventArgs.Data";
		public const string ProgressEventArgsJob = "EventArgs";
		public const string ProjectionArgument = "projection";
		public const string ProjectionBoundsArgument = "projectionBounds";
		public const string ProjectionScalingArgument = "projectionScaling";
		public const string ProjectionScalingMessage = "The projection scaling must lie in (0, 1].";
		public const string ProjectionSizeArgument = "projectionSize";
		public const string PropertyArgument = "presetProperty";
		public const string ReprojectionDataArgument = "reprojectionData";
		public const string UnsupportedKeypointFilterTypeExceptionMessage = "Unsupported keypoint filter type '{0}'.";
		public const string UnsupportedMaskMakerTypeExceptionMessage = "Unsupported mask maker type '{0}'.";
	}

	/// <summary>
	/// More constants. The preset names here repeat those in Resources, in Texts and behind
	/// StringTable ids 9751 and 9759 as separate copies, so renaming a preset means editing every
	/// copy.
	/// </summary>
	internal static class ResourceStrings
	{
		public const string ArgumentIsNull = "value";
		public const string ColorIsEmpty = "The color must not be empty.";
		public const string CurrentPresetName = "Current";
		public const string DefaultPresetName = "Default";
		public const string PreSmoothingFailed = "Pre-smoothing the picture failed.";
		public const string UnsupportedKeypointDetector = "Unsupported keypoint detector type '{0}'.";
		public const string ValueIsNotWithinBounds = "The value is not within its bounds.";
	}

	/// <summary>
	/// Composite format strings with between zero and two placeholders. For example,
	/// MISSING_DATA_1IN_2 with "focal" and "image" gives "The 'focal' data is missing in
	/// &lt;image&gt;.".
	/// </summary>
	internal static class Messages
	{
		public const string MISSING_DATA_1IN_2 = "The '{0}' data is missing in <{1}>.";
		public const string NODE_NAME_NOT_RECONGNIZED = "The node name is not recognized.";
		public const string _1EXCEPTION = "Unsupported type '{0}'.";
		public const string _1_IS_NOT_A_VALID_PARAMETER_DELIMITER = "'{0}' is not a valid parameter.";
		public const string _1_IS_NOT_A_VALID_TRANSFORM_TYPE_VALUE = "The {0} '{1}' is not a valid transform type.";
		public const string _1_MUST_CONTAIN__COORDINATES = "The {0} must hold the transform's parameters, not {1} values.";
	}

	/// <summary>
	/// The blender message and the .ppm debug path patterns, which take a prefix as {0} and a
	/// second value as {1}, like the .tif patterns in Resources.
	/// </summary>
	internal static class SharpStitchMessages
	{
		public const string BlenderUnknown = "Unsupported blender type '{0}'.";
		public const string DebugPathBlender = "{0}blender-{1}.ppm";
		public const string DebugPathBlended = "{0}blended-{1}.ppm";
	}

	/// <summary>
	/// One more copy of the two preset names.
	/// </summary>
	internal static class Texts
	{
		public const string PresetNameCurrent = "Current";
		public const string PresetNameDefault = "Default";
	}
}

namespace CalneDor.SharpStitch.Properties
{
	/// <summary>
	/// Kept in the Properties namespace, apart from the other Resources class. Its one message
	/// takes the descriptor as {0}.
	/// </summary>
	internal static class Resources
	{
		public const string ExceptionKeypointDescriptorNotSupportedByTheApplication = "The keypoint descriptor '{0}' is not supported by the application.";
	}
}
