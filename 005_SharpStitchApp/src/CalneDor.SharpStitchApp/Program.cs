/*
 * Reads command-line arguments, turns them into settings for a SharpStitch job, runs the job and
 * writes either a stitched image or a job file to disk. Main checks the arguments against a
 * command-line schema embedded in the assembly, then reads each known parameter in turn into local
 * variables and a SharpStitchJobData object. A job file input is loaded as XML into a Mosaic;
 * plain image inputs become picture items. The job runs synchronously, reports progress through an
 * event handler, and its output is saved. Every failure prints one "error:" line and returns from
 * Main at once, before any output is written.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;
using System.Xml;
using ComponentOwl.Core;
using ComponentOwl.Core.Collections;
using ComponentOwl.Core.CommandLine;
using CalneDor.Core.CommandLine;
using ComponentOwl.Core.Jobs;
using CalneDor.Core.Imaging.Commands;
using CalneDor.Core.Imaging.Metadata;
using CalneDor.Core.Imaging.Data;
using CalneDor.Core.Math;
using CalneDor.Core.Pictures;
using CalneDor.SharpStitch;

namespace CalneDor.SharpStitchApp
{
    /// <summary>
    /// Console entry point. All settings live in local variables inside Main, and the only shared
    /// state is DebugUtils, whose static debug level and debug info are set here and read again
    /// after the job finishes.
    /// </summary>
    public static class Program
    {
        #region Constants for default values of command line parameters

        /// <summary>
        /// Extension, compared in lower case, that marks a path as a SharpStitch job file, for
        /// input as well as output. "Job.SSTITCH" therefore matches too.
        /// </summary>
        private const string SharpJobExtensionDefault = ".sstitch";
        /// <summary>
        /// Transform type used for a new mosaic when 'transform' is absent. It has no effect when
        /// the input is a job file, because the loaded mosaic carries its own options.
        /// </summary>
        private const TransformType TransformTypeDefault = TransformType.Rotation;

        /// <summary>
        /// Image format and bit depth used when 'outimage' is absent. The format also chooses the
        /// extension of the default output file name.
        /// </summary>
        private const SupportedImageFormat OutputImageFormatDefault = SupportedImageFormat.Jpeg;
        private const BitDepth OutputImageBitDepthDefault = BitDepth.Bpp8;

        /// <summary>
        /// JPEG quality applied at start-up and again when 'outimage jpeg' is given without
        /// 'quality'.
        /// </summary>
        private const byte JpegQualityDefault = 90;

        #endregion

        #region Constants for global run-time data member names

        /// <summary>
        /// Name of the embedded manifest resource that holds the XML description of the accepted
        /// parameters. It is used for validation and for the help text.
        /// </summary>
        private const string CommandLineArgumentsXmlResource = "CalneDor.SharpStitchApp.Resources.CommandLine.xml";

        /// <summary>
        /// File name, without extension, of the output image when 'output' is not given. It is
        /// placed in the directory of the first input file.
        /// </summary>
        private const string OutputDefaultName = "output";

        /// <summary>
        /// Appended to the three-part assembly version in the banner, so a version of 1.2.3 is
        /// shown as "1.2.3 (console)".
        /// </summary>
        private const string VersionSuffix = " (console)";

        #endregion

        #region Main program logic entry point

        /// <summary>
        /// Runs the whole program in a strict order: banner and help, schema parsing, argument
        /// validation, parameter processing, input loading, job execution, output writing. Each
        /// stage returns early after printing an error, so later stages can rely on every earlier
        /// check having passed. Parameters are read in a fixed order, and some checks depend on
        /// earlier results: 'transform' depends on whether the input is a job file, and 'mode'
        /// depends on whether the output is a job file. The order of the parameter regions
        /// therefore matters when adding new ones.
        /// </summary>
        public static void Main(string[] args)
        {
            #region Application info

            Assembly currentAssembly = Assembly.GetExecutingAssembly();

            string applicationName = currentAssembly.GetName().Name;
            // ToString(3) keeps only major, minor and build, so a revision number never appears in
            // the banner.
            string applicationVersion = currentAssembly.GetName().Version.ToString(3);
            string applicationFileName = AppDomain.CurrentDomain.FriendlyName;
            // Takes the first AssemblyCopyrightAttribute found on the assembly, searching
            // inherited attributes as well.
            string applicationCopyright = ((AssemblyCopyrightAttribute)currentAssembly.GetCustomAttributes(
                typeof(AssemblyCopyrightAttribute), true)[0]).Copyright;

            // The suffix is added before any banner or help text is printed, so both show it.
            applicationVersion += VersionSuffix;

            CommandLineDocument commandLineDocument;

            try
            {
                // Builds the parameter schema from the embedded XML resource. A
                // CommandLineUtilsException from parsing is reported and ends the program before
                // the arguments are even looked at.
                commandLineDocument = CommandLineDocument.Parse(
                    Assembly.GetExecutingAssembly().GetManifestResourceStream(CommandLineArgumentsXmlResource));
            }
            catch (CommandLineUtilsException ex)
            {
                ShowError(ex.Message);
                return;
            }

            // When help is requested, the long form of the info, which includes the file name and
            // the parsed schema, is printed instead of running a job.
            if (CommandLineUtils.ShouldShowHelp(args))
            {
                CommandLineUtils.ShowInfo(applicationName, applicationVersion, applicationFileName, applicationCopyright, commandLineDocument);
                return;
            }

            CommandLineUtils.ShowInfo(applicationName, applicationVersion, applicationCopyright);

            #endregion

            #region Command line processing

            CommandLineArguments argsParsed;

            try
            {
                // Splits raw arguments into named parameters, each holding its own sub-parameters.
                // Syntax errors surface as ArgumentException, and its message is shown as the
                // error text.
                argsParsed = CommandLineUtils.ParseCommandLineArguments(args);
            }
            catch (ArgumentException ex)
            {
                ShowError(ex.Message);
                return;
            }

            string errorMessage;
            // Checks the parsed arguments against the schema. When this fails, errorMessage holds
            // the text to print. The per-parameter code below adds the value checks that the
            // schema does not cover.
            bool argsValid = CommandLineUtils.ValidateCommandLineArguments(
                argsParsed,
                commandLineDocument,
                out errorMessage);

            if (!argsValid)
            {
                ShowError(errorMessage);
                return;
            }

            #endregion

            #region Process known parameters

            // Input paths after expansion. This stays null only when 'files' is missing, and that
            // case ends the program at the end of the 'files' region.
            ReadOnlyCollection<string> inputFilesArgValues = null;
            // Set when the single input is a job file. It decides whether a Mosaic is loaded from
            // XML or built from image files, and whether 'transform' is ignored.
            bool inputFileIsJob = false;
            // Left unassigned here. The 'mode' region sets it on every path that does not return,
            // either from the parameter or from whether the output is a job file.
            SharpStitchJobMode jobMode;
            // Only read when a new mosaic is created from image inputs.
            var transformType = TransformTypeDefault;
            // Collects the settings for every stitching stage. It is passed to job.Start once all
            // parameters have been read; parameters that are not given keep whatever defaults
            // SharpStitchJobData sets up.
            var sharpJobData = new SharpStitchJobData();
            var outputFormat = OutputImageFormatDefault;
            var outputBitDepth = OutputImageBitDepthDefault;
            // Save options for the output image. Only the fields for the chosen format are set by
            // the 'outimage' region.
            var outputOptions = new PictureSaveOptions();
            ReadOnlyCollection<string> outputFiles = null;
            bool outputIsJob = false;
            // Filled by each ExpandPaths call with the paths that could not be resolved. It is
            // reused for inputs and then for outputs.
            ReadOnlyCollection<string> notFoundPaths;

            // Set up front so JPEG output, which is the default format, has a quality even when
            // 'outimage' is never given.
            outputOptions.JpegQuality = JpegQualityDefault;

            #region Process 'debug'

            // The 'debug' parameter sets the global debug level and, when present, always installs
            // a SharpStitchDebugInfo. The directory and the scale are checked before that object
            // is created.
            if (argsParsed.Contains("debug"))
            {
                CommandLineParameters debugParameters = argsParsed.GetValue("debug");

                if (debugParameters.Contains("level"))
                {
                    string debugLevel = debugParameters.GetValue("level");

                    // Level names are matched without regard to case, so "Timing" and "timing"
                    // both select the timing level that the end of Main checks for.
                    if (debugLevel.Equals("none", StringComparison.OrdinalIgnoreCase))
                    {
                        DebugUtils.DebugLevel = DebugLevel.Off;
                    }
                    else if (debugLevel.Equals("timing", StringComparison.OrdinalIgnoreCase))
                    {
                        DebugUtils.DebugLevel = DebugLevel.Timing;
                    }
                    else if (debugLevel.Equals("normal", StringComparison.OrdinalIgnoreCase))
                    {
                        DebugUtils.DebugLevel = DebugLevel.Normal;
                    }
                    else if (debugLevel.Equals("full", StringComparison.OrdinalIgnoreCase))
                    {
                        DebugUtils.DebugLevel = DebugLevel.Full;
                    }
                }
                else
                {
                    // 'debug' without 'level' turns on the normal level.
                    DebugUtils.DebugLevel = DebugLevel.Normal;
                }

                // Defaults when 'dir' or 'scale' are absent: the current directory and a scale of
                // 0.25.
                string debugDirectory = ".";
                double debugScale = 0.25;

                if (debugParameters.Contains("dir"))
                {
                    debugDirectory = debugParameters.GetValue("dir");
                }

                if (debugParameters.Contains("scale"))
                {
                    string debugScaleValue = debugParameters.GetValue("scale");

                    // Parsed with the invariant culture, so the decimal separator is always a dot.
                    // Comparing against double.Epsilon rejects zero and negative numbers, which
                    // gives the range (0, 1]: "0.5" passes, while "0" and "1.5" are rejected.
                    if (!double.TryParse(debugScaleValue, NumberStyles.Float, CultureInfo.InvariantCulture, out debugScale) ||
                        debugScale < double.Epsilon || debugScale > 1d)
                    {
                        ShowError(string.Format("debug scale '{0}' is invalid, expected value in range (0, 1]", debugScaleValue));
                        return;
                    }
                }

                // The directory has to exist already; it is never created here.
                if (!Checks.CheckDirectoryExistsSafe(debugDirectory))
                {
                    ShowError(string.Format("debug directory '{0}' does not exist", debugDirectory));
                    return;
                }

                // A trailing separator is added so the directory can be joined with file names by
                // plain concatenation: "dbg" becomes "dbg" followed by the platform separator, and
                // "dbg/" on a system whose separator is '/' stays as it is.
                if (!debugDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    debugDirectory = debugDirectory + Path.DirectorySeparatorChar;
                }

                // Installed globally through DebugUtils so the stitching stages can read the
                // directory and the scale.
                DebugUtils.DebugInfo = new SharpStitchDebugInfo(debugDirectory, debugScale);
            }

            #endregion

            #region Process 'files'

            if (argsParsed.Contains("files"))
            {
                // The input paths are the sub-parameter names of 'files'. ExpandPaths replaces the
                // collection with the expanded list and reports the entries it could not resolve.
                inputFilesArgValues = argsParsed.GetValue("files").GetNames();
                CommandLineUtils.ExpandPaths(ref inputFilesArgValues, out notFoundPaths);

                // Checked before notFoundPaths, so an expansion that produces no paths at all is
                // reported as "no input files" and not as a missing file.
                if (inputFilesArgValues.Count == 0)
                {
                    ShowError("no input files specified");
                    return;
                }

                // Only the first unresolved path is named in the error.
                if (notFoundPaths.Count != 0)
                {
                    ShowError(string.Format("input file '{0}' not found", notFoundPaths[0]));
                    return;
                }

                foreach (string inputFile in inputFilesArgValues)
                {
                    // Each expanded path has to pass the path check and exist as a file; the first
                    // one that fails stops the program.
                    if (!Checks.CheckPathSafe(inputFile))
                    {
                        ShowError(string.Format("input file path '{0}' is invalid", inputFile));
                        return;
                    }

                    if (!File.Exists(inputFile))
                    {
                        ShowError(string.Format("input file '{0}' not found", inputFile));
                        return;
                    }

                    // Job files are recognised by extension alone. A job file must be the only
                    // input, so two job files, or a job file mixed with images, are both rejected.
                    if (Path.GetExtension(inputFile).ToLowerInvariant().Equals(SharpJobExtensionDefault))
                    {
                        if (inputFileIsJob)
                        {
                            ShowError(string.Format("more than one job file specified ('{0}')", Path.GetFileName(inputFile)));
                            return;
                        }

                        // Uses the count of the whole expanded list, so a job file is rejected as
                        // soon as any other input is present, whatever its position.
                        if (inputFilesArgValues.Count > 1)
                        {
                            ShowError("job file cannot be combined with other input files");
                            return;
                        }

                        inputFileIsJob = true;
                    }
                }
            }
            else
            {
                ShowError("input files are not specified");
                return;
            }

            #endregion

            #region Process 'keypoints'

            // Keypoint settings are written into sharpJobData.KeypointDetectorData. Sub-parameters
            // that are not given keep their existing defaults.
            if (argsParsed.Contains("keypoints"))
            {
                CommandLineParameters keypointsParameters = argsParsed.GetValue("keypoints");

                if (keypointsParameters.Contains("harris"))
                {
                    sharpJobData.KeypointDetectorType = KeypointDetectorType.Harris;
                }

                // The pre-scaling factor uses the same (0, 1] range check as the debug scale,
                // based on double.Epsilon, with the invariant culture.
                if (keypointsParameters.Contains("prescale"))
                {
                    string preScalingValue = keypointsParameters.GetValue("prescale");
                    double preScalingFactor;

                    // For example, "0.25" is stored, while "0" or "2" print the range in the error
                    // message.
                    if (!double.TryParse(preScalingValue, NumberStyles.Float, CultureInfo.InvariantCulture, out preScalingFactor) ||
                        preScalingFactor < double.Epsilon || preScalingFactor > 1d)
                    {
                        ShowError(string.Format("keypoints pre-scaling factor '{0}' is invalid, expected value in range (0, 1]", preScalingValue));
                        return;
                    }

                    sharpJobData.KeypointDetectorData.PreScalingFactor = preScalingFactor;
                }

                // The minimum size has to parse as an integer greater than zero. "0" and "-3" are
                // rejected with an error.
                if (keypointsParameters.Contains("minsize"))
                {
                    string minimumSizeValue = keypointsParameters.GetValue("minsize");
                    int minimumSize;

                    if (!int.TryParse(minimumSizeValue, NumberStyles.Float, CultureInfo.InvariantCulture, out minimumSize) ||
                        minimumSize <= 0)
                    {
                        ShowError(string.Format("keypoints pre-scaling minimum size '{0}' is invalid, expected positive integer", minimumSizeValue));
                        return;
                    }

                    sharpJobData.KeypointDetectorData.PreScalingMinimumSize = minimumSize;
                }
            }

            #endregion

            #region Process 'recognizer'

            // Recognizer names map to differently named enum values: 'sequential' selects
            // RecognizerType.Pairwise and 'complete' selects RecognizerType.General. Any other
            // value prints all the given sub-parameter names, separated by spaces.
            if (argsParsed.Contains("recognizer"))
            {
                CommandLineParameters recognizerParameters = argsParsed.GetValue("recognizer");

                // When several names are given, the first match in this if-chain wins.
                if (recognizerParameters.Contains("sequential"))
                {
                    sharpJobData.RecognizerType = RecognizerType.Pairwise;
                }
                else if (recognizerParameters.Contains("complete"))
                {
                    sharpJobData.RecognizerType = RecognizerType.General;
                }
                else
                {
                    ShowError(string.Format("parameter 'recognizer' has unknown value '{0}'", string.Join(" ", recognizerParameters.GetNames())));
                    return;
                }
            }

            #endregion

            #region Process 'nnsearch'

            // 'brute' selects linear search. 'kdtree' selects the k-d tree and also reads its two
            // optional tuning values. If neither name is given, the parameter changes nothing.
            if (argsParsed.Contains("nnsearch"))
            {
                CommandLineParameters nnSearchParameters = argsParsed.GetValue("nnsearch");

                if (nnSearchParameters.Contains("brute"))
                {
                    sharpJobData.RecognizerData.NnSearchType = NnSearchType.Linear;
                }
                else if (nnSearchParameters.Contains("kdtree"))
                {
                    sharpJobData.RecognizerData.NnSearchType = NnSearchType.KdTree;

                    // The NnSearchData object is cast to KdTreeNnSearchData. This cast follows
                    // setting NnSearchType to KdTree and relies on that assignment having given
                    // NnSearchData that type.
                    if (nnSearchParameters.Contains("approximate"))
                    {
                        string approximateValue = nnSearchParameters.GetValue("approximate");
                        bool approximate;

                        if (!bool.TryParse(approximateValue, out approximate))
                        {
                            ShowError(string.Format("nnsearch approximation flag '{0}' is invalid, expected 'true' or 'false'", approximateValue));
                            return;
                        }

                        ((KdTreeNnSearchData)sharpJobData.RecognizerData.NnSearchData).Approximate = approximate;
                    }

                    // The search limit has to be an integer of at least 1, parsed with the
                    // invariant culture.
                    if (nnSearchParameters.Contains("limit"))
                    {
                        string searchLimitValue = nnSearchParameters.GetValue("limit");
                        int searchLimit;

                        if (!int.TryParse(searchLimitValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out searchLimit) ||
                            searchLimit < 1)
                        {
                            ShowError(string.Format("nnsearch search limit '{0}' is invalid, expected positive integer", searchLimitValue));
                            return;
                        }

                        ((KdTreeNnSearchData)sharpJobData.RecognizerData.NnSearchData).SearchLimit = searchLimit;
                    }
                }
            }

            #endregion

            #region Process 'estimator'

            // 'lsm' maps to LocalEstimatorType.Simple and 'ransac' to LocalEstimatorType.Ransac.
            // Any other value is an error.
            if (argsParsed.Contains("estimator"))
            {
                CommandLineParameters estimatorParameters = argsParsed.GetValue("estimator");

                if (estimatorParameters.Contains("lsm"))
                {
                    sharpJobData.RecognizerData.LocalEstimatorType = LocalEstimatorType.Simple;
                }
                else if (estimatorParameters.Contains("ransac"))
                {
                    sharpJobData.RecognizerData.LocalEstimatorType = LocalEstimatorType.Ransac;
                }
                else
                {
                    ShowError(string.Format("parameter 'estimator' has unknown value '{0}'", string.Join(" ", estimatorParameters.GetNames())));
                    return;
                }
            }

            #endregion

            #region Process 'transform'

            // The transform type only takes effect when a new mosaic is built from images, so with
            // a job file input the value is only warned about. It is not checked either, so an
            // unknown value is not an error in that case.
            if (argsParsed.Contains("transform"))
            {
                // inputFileIsJob is already final here because the 'files' region has run; this
                // region has to stay after it.
                if (inputFileIsJob)
                {
                    ShowWarning("parameter 'transform' is ignored when the input is a job file");
                }
                else
                {
                    CommandLineParameters transformParameters = argsParsed.GetValue("transform");

                    if (transformParameters.Contains("translation"))
                    {
                        transformType = TransformType.Translation;
                    }
                    else if (transformParameters.Contains("affine"))
                    {
                        transformType = TransformType.Affine;
                    }
                    else if (transformParameters.Contains("projective"))
                    {
                        transformType = TransformType.Projective;
                    }
                    else if (transformParameters.Contains("rotation"))
                    {
                        transformType = TransformType.Rotation;
                    }
                    else
                    {
                        ShowError(string.Format("parameter 'transform' has unknown value '{0}'", string.Join(" ", transformParameters.GetNames())));
                        return;
                    }
                }
            }

            #endregion

            #region Process 'pathfinder'

            // 'brute' maps to PathFinderType.Linear and 'prim' to PathFinderType.SpanningTree.
            if (argsParsed.Contains("pathfinder"))
            {
                CommandLineParameters pathFinderParameters = argsParsed.GetValue("pathfinder");

                if (pathFinderParameters.Contains("brute"))
                {
                    sharpJobData.PathFinderType = PathFinderType.Linear;
                }
                else if (pathFinderParameters.Contains("prim"))
                {
                    sharpJobData.PathFinderType = PathFinderType.SpanningTree;
                }
                else
                {
                    ShowError(string.Format("parameter 'pathfinder' has unknown value '{0}'", string.Join(" ", pathFinderParameters.GetNames())));
                    return;
                }
            }

            #endregion

            #region Process 'globalestimator'

            // 'simple' maps to GlobalEstimatorType.Sequential and 'wlsm' to
            // GlobalEstimatorType.Bundle.
            if (argsParsed.Contains("globalestimator"))
            {
                CommandLineParameters globalEstimatorParameters = argsParsed.GetValue("globalestimator");

                if (globalEstimatorParameters.Contains("simple"))
                {
                    sharpJobData.GlobalEstimatorType = GlobalEstimatorType.Sequential;
                }
                else if (globalEstimatorParameters.Contains("wlsm"))
                {
                    sharpJobData.GlobalEstimatorType = GlobalEstimatorType.Bundle;
                }
                else
                {
                    ShowError(string.Format("parameter 'globalestimator' has unknown value '{0}'", string.Join(" ", globalEstimatorParameters.GetNames())));
                    return;
                }
            }

            #endregion

            #region Process 'calibration'

            if (argsParsed.Contains("calibration"))
            {
                // Giving 'calibration' always replaces the calibration options: without 'gain'
                // they become None, which turns gain calibration off.
                var calibrationOptions = CalibrationOptions.None;
                CommandLineParameters calibrationParameters = argsParsed.GetValue("calibration");

                if (calibrationParameters.Contains("gain"))
                {
                    calibrationOptions |= CalibrationOptions.Gain;
                }

                // Stored before 'gainscale' is checked, so an invalid gain scale still ends the
                // program, but the options have already been set on sharpJobData.
                sharpJobData.CalibratorData.CalibrationOptions = calibrationOptions;

                if (calibrationParameters.Contains("gainscale"))
                {
                    string gainScaleValue = calibrationParameters.GetValue("gainscale");
                    double gainScale;

                    // Unlike the other scale factors, the lower bound here is 0.01, so "0.005" is
                    // rejected and "0.01" is accepted.
                    if (!double.TryParse(gainScaleValue, NumberStyles.Float, CultureInfo.InvariantCulture, out gainScale) ||
                        gainScale < 0.01 || gainScale > 1d)
                    {
                        ShowError(string.Format("gain compensation pre-scaling factor '{0}' is invalid, expected value in range [0.01, 1]", gainScaleValue));
                        return;
                    }

                    sharpJobData.CalibratorData.GainCompensationPreScalingFactor = gainScale;
                }
            }

            #endregion

            #region Process 'projection'

            // Maps the user-facing projection names to enum values: 'rectilinear' to Planar,
            // 'cylindrical' to CylindricalHorizontal, 'fisheye' to Stereographic. A projection
            // name has to be present even when only 'deformation' is wanted.
            if (argsParsed.Contains("projection"))
            {
                CommandLineParameters projectionParameters = argsParsed.GetValue("projection");

                if (projectionParameters.Contains("rectilinear"))
                {
                    sharpJobData.RendererData.ProjectionSettings.ProjectionType = ProjectionType.Planar;
                }
                else if (projectionParameters.Contains("cylindrical"))
                {
                    sharpJobData.RendererData.ProjectionSettings.ProjectionType = ProjectionType.CylindricalHorizontal;
                }
                else if (projectionParameters.Contains("spherical"))
                {
                    sharpJobData.RendererData.ProjectionSettings.ProjectionType = ProjectionType.Spherical;
                }
                else if (projectionParameters.Contains("mercator"))
                {
                    sharpJobData.RendererData.ProjectionSettings.ProjectionType = ProjectionType.Mercator;
                }
                else if (projectionParameters.Contains("fisheye"))
                {
                    sharpJobData.RendererData.ProjectionSettings.ProjectionType = ProjectionType.Stereographic;
                }
                else
                {
                    ShowError(string.Format("parameter 'projection' has unknown value '{0}'", string.Join(" ", projectionParameters.GetNames())));
                    return;
                }

                // The deformation factor is read only after a valid projection type has been
                // chosen.
                if (projectionParameters.Contains("deformation"))
                {
                    string deformationValue = projectionParameters.GetValue("deformation");
                    double deformationFactor;

                    // Valid numbers are decided by Projection.IsValidDeformationFactor, not by a
                    // range check here.
                    if (!double.TryParse(deformationValue, NumberStyles.Float, CultureInfo.InvariantCulture, out deformationFactor) ||
                        !Projection.IsValidDeformationFactor(deformationFactor))
                    {
                        ShowError(string.Format("projection deformation factor '{0}' is invalid", deformationValue));
                        return;
                    }

                    sharpJobData.RendererData.ProjectionSettings.DeformationFactor = deformationFactor;
                }
            }

            #endregion

            #region Process 'interpolator'

            // 'ordinary' maps to InterpolatorType.NearestNeighbor; 'bilinear' and 'bicubic' map to
            // the values of the same names.
            if (argsParsed.Contains("interpolator"))
            {
                CommandLineParameters interpolatorParameters = argsParsed.GetValue("interpolator");

                if (interpolatorParameters.Contains("ordinary"))
                {
                    sharpJobData.RendererData.InterpolatorType = InterpolatorType.NearestNeighbor;
                }
                else if (interpolatorParameters.Contains("bilinear"))
                {
                    sharpJobData.RendererData.InterpolatorType = InterpolatorType.Bilinear;
                }
                else if (interpolatorParameters.Contains("bicubic"))
                {
                    sharpJobData.RendererData.InterpolatorType = InterpolatorType.Bicubic;
                }
                else
                {
                    ShowError(string.Format("parameter 'interpolator' has unknown value '{0}'", string.Join(" ", interpolatorParameters.GetNames())));
                    return;
                }
            }

            #endregion

            #region Process 'masktype'

            // 'smooth' maps to MaskMakerType.Canvas, 'linear' to MaskMakerType.Image and 'none' to
            // MaskMakerType.None.
            if (argsParsed.Contains("masktype"))
            {
                CommandLineParameters maskTypeParameters = argsParsed.GetValue("masktype");

                if (maskTypeParameters.Contains("smooth"))
                {
                    sharpJobData.RendererData.MaskMakerType = MaskMakerType.Canvas;
                }
                else if (maskTypeParameters.Contains("linear"))
                {
                    sharpJobData.RendererData.MaskMakerType = MaskMakerType.Image;
                }
                else if (maskTypeParameters.Contains("none"))
                {
                    sharpJobData.RendererData.MaskMakerType = MaskMakerType.None;
                }
                else
                {
                    ShowError(string.Format("parameter 'masktype' has unknown value '{0}'", string.Join(" ", maskTypeParameters.GetNames())));
                    return;
                }
            }

            #endregion

            #region Process 'blender'

            // 'simple' maps to BlenderType.Average, 'feather' to BlenderType.TwoBand and
            // 'multiband' to BlenderType.Multiband.
            if (argsParsed.Contains("blender"))
            {
                CommandLineParameters blenderParameters = argsParsed.GetValue("blender");

                if (blenderParameters.Contains("simple"))
                {
                    sharpJobData.RendererData.BlenderType = BlenderType.Average;
                }
                else if (blenderParameters.Contains("feather"))
                {
                    sharpJobData.RendererData.BlenderType = BlenderType.TwoBand;
                }
                else if (blenderParameters.Contains("multiband"))
                {
                    sharpJobData.RendererData.BlenderType = BlenderType.Multiband;
                }
                else
                {
                    ShowError(string.Format("parameter 'blender' has unknown value '{0}'", string.Join(" ", blenderParameters.GetNames())));
                    return;
                }
            }

            #endregion

            #region Process 'rotation'

            // Any of yaw, pitch and roll that is left out counts as 0 degrees. A value that is
            // given but does not parse ends the program.
            if (argsParsed.Contains("rotation"))
            {
                CommandLineParameters rotationParameters = argsParsed.GetValue("rotation");
                double yaw, pitch, roll;

                // Each angle is parsed with the invariant culture and accepts any number,
                // including negative numbers and values outside one turn, such as "-370".
                if (rotationParameters.Contains("yaw"))
                {
                    string yawValue = rotationParameters.GetValue("yaw");

                    if (!double.TryParse(yawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out yaw))
                    {
                        ShowError(string.Format("rotation yaw '{0}' is not a valid number", yawValue));
                        return;
                    }
                }
                else
                {
                    yaw = 0d;
                }

                if (rotationParameters.Contains("pitch"))
                {
                    string pitchValue = rotationParameters.GetValue("pitch");

                    if (!double.TryParse(pitchValue, NumberStyles.Float, CultureInfo.InvariantCulture, out pitch))
                    {
                        ShowError(string.Format("rotation pitch '{0}' is not a valid number", pitchValue));
                        return;
                    }
                }
                else
                {
                    pitch = 0d;
                }

                if (rotationParameters.Contains("roll"))
                {
                    string rollValue = rotationParameters.GetValue("roll");

                    if (!double.TryParse(rollValue, NumberStyles.Float, CultureInfo.InvariantCulture, out roll))
                    {
                        ShowError(string.Format("rotation roll '{0}' is not a valid number", rollValue));
                        return;
                    }
                }
                else
                {
                    roll = 0d;
                }

                // Angles are given in degrees and converted with MathUtils.ConvertAngleFromDegrees
                // before the Rotation is built in yaw, pitch, roll order. Giving 'rotation' with
                // no angles sets an all-zero rotation.
                sharpJobData.RendererData.ProjectionSettings.Rotation = new Rotation(
                    MathUtils.ConvertAngleFromDegrees(yaw),
                    MathUtils.ConvertAngleFromDegrees(pitch),
                    MathUtils.ConvertAngleFromDegrees(roll));
            }

            #endregion

            #region Process 'mosaicsize'

            // Width and height start as relative 1 and are only replaced by the sizes that are
            // given. For example, giving only a width leaves the height relative at 1.
            if (argsParsed.Contains("mosaicsize"))
            {
                CommandLineParameters mosaicSizeParameters = argsParsed.GetValue("mosaicsize");
                // These initial values are the ones used for whichever dimension is not given.
                float mosaicWidth = 1f;
                float mosaicHeight = 1f;
                bool mosaicWidthRelative = true;
                bool mosaicHeightRelative = true;

                if (mosaicSizeParameters.Contains("width"))
                {
                    string mosaicWidthValue = mosaicSizeParameters.GetValue("width");

                    // MosaicSize.TryParseSize returns both the number and whether the text was
                    // relative or absolute, so each dimension can be in a different unit.
                    if (!MosaicSize.TryParseSize(mosaicWidthValue, out mosaicWidth, out mosaicWidthRelative))
                    {
                        ShowError(string.Format("mosaic width '{0}' is invalid", mosaicWidthValue));
                        return;
                    }
                }

                if (mosaicSizeParameters.Contains("height"))
                {
                    string mosaicHeightValue = mosaicSizeParameters.GetValue("height");

                    if (!MosaicSize.TryParseSize(mosaicHeightValue, out mosaicHeight, out mosaicHeightRelative))
                    {
                        ShowError(string.Format("mosaic height '{0}' is invalid", mosaicHeightValue));
                        return;
                    }
                }

                // The MosaicSize is built only when 'mosaicsize' is given, and it replaces the
                // whole size setting on the job data.
                var mosaicSize = new MosaicSize(mosaicWidth, mosaicHeight, mosaicWidthRelative, mosaicHeightRelative);
                sharpJobData.MosaicSize = mosaicSize;
            }

            #endregion

            #region Process 'render'

            // 'none' turns rendering off completely. Otherwise mosaic rendering is always on, and
            // 'linearize', 'compensate' and 'crop' add their flags. 'background' and 'nodes' are
            // read in either case.
            if (argsParsed.Contains("render"))
            {
                CommandLineParameters renderParameters = argsParsed.GetValue("render");

                // 'none' takes precedence: any flags given next to it are ignored.
                if (renderParameters.Contains("none"))
                {
                    sharpJobData.RendererData.RenderingOptions = RenderingOptions.None;
                }
                else
                {
                    // Flags accumulate, so 'linearize crop' gives Mosaic | ApplyMaskLinearization
                    // | AutoCrop.
                    var renderingOptions = RenderingOptions.Mosaic;

                    if (renderParameters.Contains("linearize"))
                    {
                        renderingOptions |= RenderingOptions.ApplyMaskLinearization;
                    }

                    if (renderParameters.Contains("compensate"))
                    {
                        renderingOptions |= RenderingOptions.ApplyGainCompensation;
                    }

                    if (renderParameters.Contains("crop"))
                    {
                        renderingOptions |= RenderingOptions.AutoCrop;
                    }

                    if (renderingOptions != RenderingOptions.None)
                    {
                        sharpJobData.RendererData.RenderingOptions = renderingOptions;
                    }
                }

                #region Process 'background'

                // The background colour is parsed as an HTML colour string by System.Drawing's
                // ColorTranslator.
                if (renderParameters.Contains("background"))
                {
                    string backgroundValue = renderParameters.GetValue("background");
                    Color background;

                    try
                    {
                        // An ArgumentException from ColorTranslator.FromHtml is turned into an
                        // error naming the rejected string.
                        background = ColorTranslator.FromHtml(backgroundValue);
                    }
                    catch (ArgumentException)
                    {
                        ShowError(string.Format("background color '{0}' is invalid", backgroundValue));
                        return;
                    }

                    sharpJobData.RendererData.BackgroundColor = background;
                }

                #endregion

                #region Process 'nodes'

                // 'nodes' takes a comma-separated list of non-negative node indices, which
                // restricts rendering to those nodes.
                if (renderParameters.Contains("nodes"))
                {
                    string nodesValue = renderParameters.GetValue("nodes");
                    // Empty entries are dropped, so "0,,2," yields the tokens "0" and "2".
                    // int.TryParse with default settings also accepts surrounding spaces, so "0,
                    // 2" works as well.
                    string[] nodeTokens = nodesValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    var nodeIndices = new Set<int>();

                    foreach (string nodeToken in nodeTokens)
                    {
                        int nodeIndex;

                        // The first token that is not a non-negative integer, such as "-1" or "x",
                        // stops the program and is named in the error.
                        if (!int.TryParse(nodeToken, out nodeIndex) || nodeIndex < 0)
                        {
                            ShowError(string.Format("node index '{0}' is invalid, expected non-negative integer", nodeToken));
                            return;
                        }

                        nodeIndices.Add(nodeIndex);
                    }

                    // The indices are collected in a Set and handed over as a read-only view.
                    sharpJobData.RendererData.NodeIndices = nodeIndices.AsReadOnly();
                }

                #endregion
            }

            #endregion

            #region Process 'outimage'

            if (argsParsed.Contains("outimage"))
            {
                CommandLineParameters outImageParameters = argsParsed.GetValue("outimage");

                // Each branch sets format and bit depth together; the 'png64' and 'tiff64'
                // variants switch to 16 bits per channel. Only the options for the chosen format
                // are touched.
                if (outImageParameters.Contains("bmp"))
                {
                    outputFormat = SupportedImageFormat.Bmp;
                    outputBitDepth = BitDepth.Bpp8;
                    // BMP output is written without RLE compression.
                    outputOptions.BmpRle = false;
                }
                else if (outImageParameters.Contains("jpeg"))
                {
                    outputFormat = SupportedImageFormat.Jpeg;
                    outputBitDepth = BitDepth.Bpp8;
                    // JPEG output is always written as baseline, not progressive.
                    outputOptions.JpegProgressive = false;

                    // Quality has to parse as an unsigned 16-bit number and lie within 1–100: "1"
                    // and "100" pass, while "0", "101" and "-5" all fail.
                    if (outImageParameters.Contains("quality"))
                    {
                        ushort jpegQuality;

                        if (!ushort.TryParse(outImageParameters.GetValue("quality"), out jpegQuality) ||
                            jpegQuality < 1 || jpegQuality > 100)
                        {
                            ShowError(string.Format("JPEG quality '{0}' is out of range [{1}, {2}]", outImageParameters.GetValue("quality"), 1, 100));
                            return;
                        }

                        outputOptions.JpegQuality = jpegQuality;
                    }
                    else
                    {
                        // Restores the default explicitly when 'jpeg' is chosen without a quality.
                        outputOptions.JpegQuality = JpegQualityDefault;
                    }
                }
                else if (outImageParameters.Contains("png"))
                {
                    outputFormat = SupportedImageFormat.Png;
                    outputBitDepth = BitDepth.Bpp8;
                }
                else if (outImageParameters.Contains("png64"))
                {
                    // PNG at 16 bits per channel.
                    outputFormat = SupportedImageFormat.Png;
                    outputBitDepth = BitDepth.Bpp16;
                }
                else if (outImageParameters.Contains("tiff"))
                {
                    outputFormat = SupportedImageFormat.Tiff;
                    outputBitDepth = BitDepth.Bpp8;
                    // Both TIFF variants are written with LZW compression.
                    outputOptions.TiffCompression = TiffCompression.Lzw;
                }
                else if (outImageParameters.Contains("tiff64"))
                {
                    outputFormat = SupportedImageFormat.Tiff;
                    outputBitDepth = BitDepth.Bpp16;
                    outputOptions.TiffCompression = TiffCompression.Lzw;
                }
                else
                {
                    ShowError(string.Format("parameter 'outimage' has unknown value '{0}'", string.Join(" ", outImageParameters.GetNames())));
                    return;
                }
            }

            #endregion

            #region Process 'output'

            // Output paths are expanded like the inputs, but every one of them has to resolve. A
            // job-file extension marks the output as a job, and such a path must be the only
            // output.
            if (argsParsed.Contains("output"))
            {
                outputFiles = argsParsed.GetValue("output").GetNames();
                // ExpandPaths rewrites outputFiles in place and reports the paths it could not
                // resolve.
                CommandLineUtils.ExpandPaths(ref outputFiles, out notFoundPaths);

                if (notFoundPaths.Count != 0)
                {
                    ShowError(string.Format("output path '{0}' cannot be resolved", notFoundPaths[0]));
                    return;
                }

                foreach (string outputFile in outputFiles)
                {
                    if (!Checks.CheckPathSafe(outputFile))
                    {
                        ShowError(string.Format("output file path '{0}' is invalid", outputFile));
                        return;
                    }

                    // As with the inputs, the job file is recognised case-insensitively by
                    // extension, and a job output cannot be mixed with other paths.
                    if (Path.GetExtension(outputFile).ToLowerInvariant().Equals(SharpJobExtensionDefault))
                    {
                        if (outputIsJob)
                        {
                            ShowError(string.Format("more than one output job file specified ('{0}')", Path.GetFileName(outputFile)));
                            return;
                        }

                        if (outputFiles.Count > 1)
                        {
                            ShowError("output job file cannot be combined with other output files");
                            return;
                        }

                        outputIsJob = true;
                    }
                }

                // For image output only the first path is used later, so extra paths get a warning
                // and not an error. A count of zero also triggers the warning.
                if (!outputIsJob && outputFiles.Count != 1)
                {
                    ShowWarning(string.Format("{0} output files specified, only the first one is used", outputFiles.Count));
                }
            }
            else
            {
                #region Forming output file data

                // The default output name uses the first extension that Picture lists for the
                // chosen output format, so the file name stays consistent with the format actually
                // written.
                string outputImageExtension = Picture.GetExtensionItem(outputFormat).Extensions[0];
                // The array has one slot per input file, but only the first slot is filled,
                // because saving reads outputFiles[0] alone.
                var outputFilesLocal = new string[inputFilesArgValues.Count];

                // For example, with the input "photos/a.jpg" the output goes next to it in
                // "photos" and is called "output" plus the format extension. For a bare file name,
                // Path.GetDirectoryName returns an empty string, so the file lands in the current
                // directory.
                outputFilesLocal[0] = Path.Combine(Path.GetDirectoryName(inputFilesArgValues[0]), OutputDefaultName +
                                      outputImageExtension);

                outputFiles = new ReadOnlyCollection<string>(outputFilesLocal);

                #endregion
            }

            #endregion

            #region Process 'mode'

            // Mode decides which stitching stage the job stops after. This region runs after
            // 'output' because 'render' has to reject a job-file output.
            if (argsParsed.Contains("mode"))
            {
                CommandLineParameters modeParameters = argsParsed.GetValue("mode");

                if (modeParameters.Contains("detect"))
                {
                    jobMode = SharpStitchJobMode.Detection;
                }
                else if (modeParameters.Contains("recognize"))
                {
                    jobMode = SharpStitchJobMode.Recognition;
                }
                else if (modeParameters.Contains("pathfind"))
                {
                    jobMode = SharpStitchJobMode.PathFinding;
                }
                else if (modeParameters.Contains("estimate"))
                {
                    jobMode = SharpStitchJobMode.Optimization;
                }
                else if (modeParameters.Contains("mosaic"))
                {
                    // The user-facing name 'mosaic' selects the Calibration mode.
                    jobMode = SharpStitchJobMode.Calibration;
                }
                else if (modeParameters.Contains("render"))
                {
                    jobMode = SharpStitchJobMode.Rendering;

                    // Rendering produces an image, not mosaic data to serialize, so a job-file
                    // output with this mode is an error.
                    if (outputIsJob)
                    {
                        ShowError("mode 'render' cannot produce a job file");
                        return;
                    }
                }
                else
                {
                    ShowError(string.Format("parameter 'mode' has unknown value '{0}'", string.Join(" ", modeParameters.GetNames())));
                    return;
                }
            }
            else
            {
                // Without 'mode', a job-file output stops at Calibration so the mosaic can be
                // written out, and image output runs the full Rendering mode.
                jobMode = outputIsJob ? SharpStitchJobMode.Calibration : SharpStitchJobMode.Rendering;
            }

            #endregion

            #endregion

            #region Create jobs' data

            // Stays empty when the input is a job file; in that case the picture data comes from
            // the loaded Mosaic instead.
            var inputItems = new PictureItemCollection();

            #region Working with XML files

            Mosaic mosaic;

            if (inputFileIsJob)
            {
                // The job file is read as an XML document whose root element has to be
                // SharpStitch_PhotoMosaic.
                var mosaicDocument = new XmlDocument();
                // With no resolver, the document loader does not fetch any external DTDs or
                // entities that the job file refers to.
                mosaicDocument.XmlResolver = null;

                try
                {
                    mosaicDocument.Load(inputFilesArgValues[0]);
                }
                catch (XmlException ex)
                {
                    ShowError(string.Format("job file cannot be loaded\n{0}", ex.Message));
                    return;
                }
                catch (IOException ex)
                {
                    ShowError(string.Format("job file cannot be loaded\n{0}", ex.Message));
                    return;
                }
                catch (UnauthorizedAccessException ex)
                {
                    ShowError(string.Format("job file cannot be loaded\n{0}", ex.Message));
                    return;
                }
                catch (NotSupportedException ex)
                {
                    ShowError(string.Format("job file cannot be loaded\n{0}", ex.Message));
                    return;
                }
                catch (SecurityException ex)
                {
                    ShowError(string.Format("job file cannot be loaded\n{0}", ex.Message));
                    return;
                }

                // The XPath is evaluated against the document node, so it matches only a root
                // element with exactly this name.
                XmlNode mosaicNode = mosaicDocument.SelectSingleNode("SharpStitch_PhotoMosaic");

                if (mosaicNode == null)
                {
                    ShowError(string.Format("job file contains corrupted XML data, required root node '{0}' missing", "SharpStitch_PhotoMosaic"));
                    return;
                }

                // A SharpStitchException thrown while building the mosaic from XML is reported
                // like a load failure.
                try
                {
                    mosaic = Mosaic.FromXml(mosaicNode);
                }
                catch (SharpStitchException ex)
                {
                    ShowError(string.Format("job file cannot be loaded\n{0}", ex.Message));
                    return;
                }
            }
            else
            {
                // A fresh mosaic gets only the transform type. The images are handed to the job
                // separately as input items.
                mosaic = new Mosaic(new MosaicOptions(transformType));

                #region Create joblet data

                /* Several input file equals several input items for single file job */

                // collect joblets to data
                var mtPicDescLoadOptions = new PictureLoadOptions();
                // These load options are only used for the fallback that reads the image size when
                // the metadata lacks it.
                mtPicDescLoadOptions.SetFast();

                // One picture item is created per input file, in command-line order.
                foreach (string inputFile in inputFilesArgValues)
                {
                    var metadata = new MetadataCollection();

                    // The metadata is read first, because it often already holds the image
                    // dimensions.
                    MetadataService.LoadMetadata(inputFile, ref metadata);

                    // Only when either width or height is missing is the image actually decoded,
                    // so the size tags are guaranteed before the item is built.
                    if (!metadata.ContainsTag(TagKey.ImageWidth) || !metadata.ContainsTag(TagKey.ImageHeight))
                    {
                        try
                        {
                            // Decoded at 8 bits with Size.Empty and the fast options, just to
                            // learn its width and height, which are stored as long tag values.
                            Picture picLocal = Picture.FromFile(inputFile, BitDepth.Bpp8, Size.Empty, mtPicDescLoadOptions);
                            metadata.SetTag(new MetadataTag(TagKey.ImageWidth, (long)picLocal.Width));
                            metadata.SetTag(new MetadataTag(TagKey.ImageHeight, (long)picLocal.Height));
                            // The temporary picture is disposed right away, as it is only needed
                            // for its dimensions.
                            picLocal.Dispose();
                        }
                        catch (PictureException ex)
                        {
                            ShowError(string.Format("picture '{0}' cannot be loaded\nPicture class throws PictureException with message: {1}", inputFile, ex.Message));
                            return;
                        }
                    }

                    // The browser item pairs the path with its metadata and is then wrapped as the
                    // job's picture item.
                    var inputItem = new ImageBrowserItem(inputFile, metadata);

                    var jobletData = new PictureItem(inputItem);
                    inputItems.Add(jobletData);
                }

                #endregion
            }

            #endregion

            #endregion

            #region Create job

            // The job works on this Mosaic instance. For job-file output, the same object is
            // serialized after the job has run.
            var job = new SharpStitchJob(mosaic);

            job.InputItems = new ReadOnlyPictureItemCollection(inputItems);
            job.Mode = jobMode;

            // Progress events are printed to the console while Start runs, and the handler is
            // detached once Start returns.
            job.ShowProgress += ShowProgress;

            #endregion

            #region Invoke job

            // The start time is captured before Start so the timing report covers the whole job.
            DateTime startTime = DateTime.Now;

            // Start runs synchronously with all the settings collected above and returns once the
            // chosen mode has been reached.
            JobResult jobResult = job.Start(sharpJobData);

            // Detached before the result is checked, so the handler is removed on failure as well
            // as on success.
            job.ShowProgress -= ShowProgress;

            // Any result other than Succeeded is printed with its type and message. In that case
            // nothing is written and the job is not disposed.
            if (jobResult.Type != JobResultType.Succeeded)
            {
                ShowError(string.Format("job failed, result = '{0}', message = '{1}'", jobResult.Type, jobResult.Message));
                return;
            }

            // The elapsed time is reported only at the Timing debug level.
            if (DebugUtils.DebugLevel == DebugLevel.Timing)
            {
                // TimerGetTime is divided by 1000 to print the value as seconds.
                DebugUtils.TimerReset(startTime);
                ShowInfo(string.Format("\n Job took {0} seconds to finish", DebugUtils.TimerGetTime() / 1000d));
            }

            #endregion

            #region Result: output

            // A job-file output writes the mosaic as indented UTF-8 XML to the single output path
            // that was checked earlier.
            if (outputIsJob)
            {
                try
                {
                    // XmlTextWriter creates or overwrites the file at this path. Access and I/O
                    // failures are caught below and reported as errors.
                    var textWriter = new XmlTextWriter(outputFiles[0], Encoding.UTF8);
                    textWriter.Formatting = Formatting.Indented;
                    textWriter.WriteStartDocument();
                    // The Mosaic writes its own elements between the document start and end.
                    mosaic.ToXml(textWriter);
                    textWriter.WriteEndDocument();
                    textWriter.Close();
                }
                catch (UnauthorizedAccessException ex)
                {
                    ShowError(string.Format("cannot save job to file because of:\n{0}", ex.Message));
                    return;
                }
                catch (IOException ex)
                {
                    ShowError(string.Format("cannot save job to file because of:\n{0}", ex.Message));
                    return;
                }
                catch (SecurityException ex)
                {
                    ShowError(string.Format("cannot save job to file because of:\n{0}", ex.Message));
                    return;
                }
            }
            else
            {
                // Write output job data (saving image to file)
                if (job.OutputItems.Count != 0)
                {
                    ShowInfo("Saving image to file...");

                    // Only the first output item is saved, using the format, bit depth and options
                    // chosen by 'outimage'. When the job produced no items, nothing is saved and
                    // the program still reports success.
                    job.OutputItems[0].Picture.SaveImage(outputFiles[0], outputFormat, outputBitDepth, outputOptions);
                }
            }

            #endregion

            #region Finalize

            // Releases the job's resources after all output has been written.
            job.Dispose();

            ShowInfo("job finished");

            // Outside the Timing level the program ends here. At the Timing level it waits for a
            // key so the timing line stays visible.
            if (DebugUtils.DebugLevel != DebugLevel.Timing)
            {
                return;
            }

            ShowInfo("Press any key to continue...");

            Console.ReadKey();

            #endregion
        }

        #endregion

        #region Work with console

        #region Progress

        /// <summary>
        /// Prints one line per progress event. A percentage of 0 prints only the message; otherwise
        /// the line looks like "Rendering 40% (4/10)", built from the message, the percentage, and
        /// the covered and total counts.
        /// </summary>
        private static void ShowProgress(object sender, ShowProgressEventArgs e)
        {
            // A zero percentage prints the bare message, for events that carry no measurable
            // progress.
            if (e.Percentage != 0)
            {
                ShowInfo(string.Format("{0} {1}% ({2}/{3})", e.Message, e.Percentage, e.Covered, e.Total));
            }
            else
            {
                ShowInfo(e.Message);
            }
        }

        #endregion

        #region Classic (base) output

        /// <summary>
        /// Plain console output, used for progress, status and timing lines.
        /// </summary>
        private static void ShowInfo(string info)
        {
            Console.WriteLine(info);
        }

        /// <summary>
        /// Prefixes the message with "warning: ". Warnings never stop the program.
        /// </summary>
        private static void ShowWarning(string warning)
        {
            Console.WriteLine("warning: {0}", warning);
        }

        /// <summary>
        /// Prefixes the message with "error: ". Callers return from Main right after calling it, so
        /// every error ends the program.
        /// </summary>
        private static void ShowError(string error)
        {
            Console.WriteLine("error: {0}", error);
        }

        #endregion

        #endregion
    }
}
