/*
 * Fits a transform of the requested type to every given correspondence at once, with no outlier
 * rejection. The keypoint locations named by each correspondence go into parallel source and
 * target lists. Those lists are passed to Transform.Estimate with the configured error metric and
 * the source picture's original size. On success it returns the fitted transform and all input
 * correspondences; too few correspondences or a failed fit yield false, a null transform and an
 * empty collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using ComponentOwl.Core;
using CalneDor.SharpStitch;

internal sealed class DirectLocalEstimator : LocalEstimator
{
  public override bool EstimateTransform
    (TransformType transformType,
     GraphNode nodeSource,
     ReadOnlyCollection<Keypoint> keypointsSource,
     ReadOnlyCollection<Keypoint> keypointsTarget,
     ReadOnlyCollection<Correspondence> correspondences,
     out Transform transformEstimated,
     out ReadOnlyCollection<Correspondence> correspondencesFiltered)
  {
    Transform transform = Transform.FromType (transformType);
    if (correspondences.Count >= transform.MinimumSupport)
    {
      List<Point> locationsSource =
        new List<Point> (correspondences.Count);
      List<Point> locationsTarget =
        new List<Point> (correspondences.Count);

      foreach (Correspondence correspondence in correspondences)
      {
        // Both lists are filled from the same correspondence each time, so position i in both
        // lists forms one matched pair.
        locationsSource.Add (keypointsSource [correspondence.IndexKeypointSource].Location);
        locationsTarget.Add (keypointsTarget [correspondence.IndexKeypointTarget].Location);
      }

      if (transform.Estimate
           (locationsSource, locationsTarget,
            Data.ErrorMetric, nodeSource.PictureWidthOriginal, nodeSource.PictureHeightOriginal))
      {
        transformEstimated = transform;
        correspondencesFiltered = new ReadOnlyCollection<Correspondence> (correspondences);
        return true;
      }

      transformEstimated = null;
      correspondencesFiltered =
        new ReadOnlyCollection<Correspondence> (new Correspondence [0]);
      return false;
    }

    transformEstimated = null;
    correspondencesFiltered =
      new ReadOnlyCollection<Correspondence> (new Correspondence [0]);
    return false;
  }
}
