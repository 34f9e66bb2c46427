/*
 * Thins keypoints evenly across the image. It splits the image into a grid of at most AreaCount by
 * AreaCount cells and keeps the first entries of each cell after sorting. Settings come from Data,
 * which must be an AreaCountFilterData or the cast throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ComponentOwl.Core;
using CalneDor.SharpStitch;

sealed class GridKeypointFilter : KeypointFilter
{
  public override ReadOnlyCollection<Keypoint> FilterKeypoints(ReadOnlyCollection<Keypoint> keypoints, Int32 imageWidth, Int32 imageHeight)
  {
    Checks.CheckCollection(keypoints, "keypoints");

    Checks.CheckTrue(imageWidth > 0, "imageWidth");
    Checks.CheckTrue(imageHeight > 0, "imageHeight");

    AreaCountFilterData data = (AreaCountFilterData)Data;

    // When the budget already covers every keypoint, the input is returned unchanged in a new
    // wrapper.
    if (data.PointCount >= keypoints.Count)
      return new ReadOnlyCollection<Keypoint>(keypoints);

    // Clamped to the image size so each cell spans at least one pixel; a 3-pixel-wide image with
    // AreaCount 4 gets 3 columns.
    Int32 gridWidth = Math.Min((Int32)data.AreaCount, imageWidth);
    Int32 gridHeight = Math.Min((Int32)data.AreaCount, imageHeight);

    // Example: PointCount 100 over a 4 by 4 grid gives 100 / 16 = 6 per cell. The floor of 1 means
    // a budget smaller than the cell count can return one point per cell, which is more than
    // PointCount.
    Int32 pointCountPerSection = Math.Max(data.PointCount / (gridWidth * gridHeight), 1);

    // init sections
    List<Keypoint>[,] sections = new List<Keypoint>[gridWidth, gridHeight];
    for (Int32 y = 0; y < gridHeight; y++)
    {
      for (Int32 x = 0; x < gridWidth; x++)
      {
        sections[x, y] = new List<Keypoint>();
      }
    }

    Int32 sectionWidth = Math.Max(imageWidth / gridWidth, 1);
    Int32 sectionHeight = Math.Max(imageHeight / gridHeight, 1);

    foreach (Keypoint keypoint in keypoints)
    {
      // Integer cell size leaves a remainder strip on the right and bottom, and the clamp puts it
      // into the last cell. With width 10 and 4 columns, cells are 2 wide, and x = 9 maps to 4,
      // which is clamped to 3.
      Int32 x = Math.Min((Int32)Math.Floor((Double)keypoint.Location.X / sectionWidth), gridWidth - 1);
      Int32 y = Math.Min((Int32)Math.Floor((Double)keypoint.Location.Y / sectionHeight), gridHeight - 1);

      sections[x, y].Add(keypoint);
    }

    List<Keypoint> filteredKeypoints = new List<Keypoint>(keypoints.Count);
    // A two-dimensional array enumerates with its second index changing fastest, so the output is
    // grouped column by column.
    foreach (List<Keypoint> section in sections)
    {
      if (section.Count > pointCountPerSection)
      {
        // Sorting uses Keypoint's own ordering, and a crowded cell keeps only its first
        // pointCountPerSection entries. Sparse cells are kept whole, so the total can fall below
        // PointCount.
        section.Sort();
        filteredKeypoints.AddRange(section.GetRange(0, pointCountPerSection));
      }
      else
      {
        filteredKeypoints.AddRange(section);
      }
    }

    return filteredKeypoints.AsReadOnly();
  }
}
