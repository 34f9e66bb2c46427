/*
 * Declares the option enumerations of the stitching library: distance and error metrics, transform
 * types, recognizer, estimator, keypoint, mask, path, search, blender and projection choices, and
 * the job modes. Most are plain choices where one value is picked. CalibrationOptions and
 * RenderingOptions are flag sets whose members can be combined.
 */
namespace CalneDor.SharpStitch
{
   public enum DistanceMetric { SumSquaredDifferences, CrossCorrelation };

   public enum ErrorMetric { Fast, Transfer, SymmetricTransfer };

   public enum TransformType { Undefined,
                               Translation, Affine, Projective, Rotation, Homography };

   public enum RecognizerType { Pairwise, General };

   public enum GlobalEstimatorType { Sequential, Bundle };

   public enum LocalEstimatorType { Simple, Ransac };

   public enum KeypointDetectorType { Harris };

   public enum KeypointDescriptorType { Intensity, Gradient };

   public enum KeypointFilterType { Maximum, Area, Adaptive };

   public enum MaskMakerType { None, Image, Canvas, Default };

   public enum PathFinderType { Linear, SpanningTree };

   public enum NnSearchType { Linear, KdTree };

   public enum BlenderType { None, Average, TwoBand, Multiband };

   public enum ProjectionType { Planar, CylindricalHorizontal, CylindricalVertical,
                                Spherical, Stereographic, Mercator };

   [System.Flags] public enum CalibrationOptions { None = 0, Gain = 1 };

   public enum SharpStitchJobMode { Detection, Recognition, PathFinding,
                                    Optimization, Calibration, Rendering };

   /// <summary>
   /// Each option is a distinct power of two, so Mosaic | Borders is 3, and each option can be
   /// tested with a bitwise AND.
   /// </summary>
   [System.Flags] public enum RenderingOptions { None = 0, Mosaic = 1,
                                                 Borders = 2, Keypoints = 4, ApplyMaskLinearization = 8,
                                                 ApplyGainCompensation = 16, AutoCrop = 32 };
}
