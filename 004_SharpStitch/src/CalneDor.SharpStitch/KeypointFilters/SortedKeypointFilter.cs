/*
 * Keeps the first PointCount keypoints by Keypoint's own ordering, wherever they lie in the image.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ComponentOwl.Core;
using CalneDor.SharpStitch;

sealed class SortedKeypointFilter : KeypointFilter
{
  public override ReadOnlyCollection<Keypoint> FilterKeypoints(ReadOnlyCollection<Keypoint> keypoints, Int32 imageWidth, Int32 imageHeight)
  {
    Checks.CheckCollection(keypoints, "keypoints");

    Checks.CheckTrue(imageWidth > 0, "imageWidth");
    Checks.CheckTrue(imageHeight > 0, "imageHeight");

    if (Data.PointCount >= keypoints.Count)
      return new ReadOnlyCollection<Keypoint>(keypoints);

    // Sorting a copy leaves the caller's collection untouched. The early return above ensures
    // PointCount is below the count, so GetRange stays in range.
    List<Keypoint> filteredPoints = new List<Keypoint>(keypoints);
    filteredPoints.Sort();

    return new ReadOnlyCollection<Keypoint>(filteredPoints.GetRange(0, (Int32)Data.PointCount));
  }
}
