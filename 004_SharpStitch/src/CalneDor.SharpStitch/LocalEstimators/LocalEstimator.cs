/*
 * Base for estimators that fit a transform from keypoint correspondences; FromType creates each
 * estimator kind together with its matching settings object.
 */
using System;
using System.Collections.ObjectModel;
using ComponentOwl.Core;
using ComponentOwl.Core.Presets;

namespace CalneDor.SharpStitch
{
  public abstract class LocalEstimator
  {
    LocalEstimatorData data;

    public LocalEstimatorData Data
    {
      get { return data; }
      set
      {
        // Null is rejected here, while FromType sets the field directly.
        Checks.CheckNotNull(value, "value");
        data = value;
      }
    }

    /// <summary>
    /// Simple maps to DirectLocalEstimator and Ransac to RansacLocalEstimator, and any other value
    /// throws ApplicationException. The data comes from LocalEstimatorData.FromType called with the
    /// same type.
    /// </summary>
    public static LocalEstimator FromType(LocalEstimatorType type)
    {
      LocalEstimator estimator;

      switch (type)
      {
        case LocalEstimatorType.Simple:
          estimator = new DirectLocalEstimator();
          break;

        case LocalEstimatorType.Ransac:
          estimator = new RansacLocalEstimator();
          break;

        default:
          throw new ApplicationException(String.Format(Resources.LocalEstimatorUnknown, type));
      }

      estimator.data = LocalEstimatorData.FromType(type);
      return estimator;
    }

    public abstract Boolean EstimateTransform(
      TransformType transformType,
      GraphNode nodeSource,
      ReadOnlyCollection<Keypoint> keypointsSource,
      ReadOnlyCollection<Keypoint> keypointsTarget,
      ReadOnlyCollection<Correspondence> correspondences,
      out Transform transformEstimated,
      out ReadOnlyCollection<Correspondence> correspondencesFiltered);

    /// <summary>
    /// Maps the source point through the transform, divides out the homogeneous coordinate, and
    /// returns the squared distance to the target without a square root; a projection at (3, 4)
    /// against a target at (0, 0) gives 25.
    /// </summary>
    protected static Double GetDistanceSquared(Point pSource, Point pTarget, Transform transform)
    {
      Point p = transform.TransformPoint(pSource).NormalizeHomogenous();
      Double dx = pTarget.X - p.X;
      Double dy = pTarget.Y - p.Y;

      return dx * dx + dy * dy;
    }
  }
}
