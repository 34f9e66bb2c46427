/*
 * Defines nearest-neighbour search over a set of equal-length float descriptors, plus the distance
 * functions used to compare them. FromType validates the dataset, builds the linear or kd-tree
 * search for it, and attaches default settings of the matching type. Subclasses read those
 * settings through Data during Search. The static helpers compute sum-of-squared-differences and
 * cross-correlation distances, and the largest distance each metric can report.
 */
using System;
using ComponentOwl.Core;
using System.Collections.ObjectModel;

namespace CalneDor.SharpStitch
{
  public abstract class NnSearch
  {
    private NnSearchData data;

    // gets or sets associated data
    public NnSearchData Data
    {
      get { return data; }
      set
      {
        // Null is rejected; search implementations cast this value to their own settings type.
        Checks.CheckNotNull (value, "value");
        data = value;
      }
    }

    public static NnSearch FromType
      (NnSearchType type, ReadOnlyCollection<float []> dataset)
    {
      Checks.CheckCollection (dataset, "dataset");

      // The first descriptor's length is the reference that every other descriptor must equal.
      int length = dataset [0].Length;
      for (int index = 1; index < dataset.Count; index++)
      {
        int length2 = dataset [index].Length;
        Checks.CheckEqual (length2, length, "length", "Descriptors should be of the same length!");
      }

      NnSearch search;
      switch (type)
      {
        case NnSearchType.Linear: search = new BruteForceNnSearch (dataset); break;
        case NnSearchType.KdTree: search = new KdTreeNnSearch (dataset); break;

        default:
          throw new ApplicationException (String.Format ("Unknown SearchNNType: {0}!", type));
      }

      // Settings are created from the same type value, so a kd-tree search always gets
      // KdTreeNnSearchData.
      search.Data = NnSearchData.FromType (type);
      return search;
    }

    // searches the dataset for specified number of nearest neighbors
    // returns found nearest neighbors in no particular order
    public abstract NearNeighbor [] Search (float [] query, int neighborCount);

    // computes distance between vectors using ssd metric
    public static float GetDistanceSsd (float [] vectorA, float [] vectorB)
    {
      Checks.CheckCollection (vectorA, "vectorA");
      Checks.CheckCollection (vectorB, "vectorB");
      Checks.CheckEqual (vectorA.Length, vectorB.Length,
                         "vectorA.Length/vectorB.Length", "Vectors must be of same length!");

      // Returns the plain sum without a square root: [1, 2] against [3, 5] gives 4 + 9 = 13.
      float result = 0.0f;
      for (int index = 0; index < vectorA.Length; index++)
      {
        float difference = vectorA [index] - vectorB [index];
        result += difference * difference;
      }

      return result;
    }

    // get distance between vectors using cross-correlation metric
    public static float GetDistanceCc (float [] vectorA, float [] vectorB)
    {
      Checks.CheckCollection (vectorA, "vectorA");
      Checks.CheckCollection (vectorB, "vectorB");
      Checks.CheckEqual (vectorA.Length, vectorB.Length,
                         "vectorA.Length/vectorB.Length", "Vectors must be of same length!");

      // compute mean
      float meanA = 0.0f, meanB = 0.0f;
      for (int index = 0; index < vectorA.Length; index++)
      {
        meanA += vectorA [index];
        meanB += vectorB [index];
      }

      // Subtracting the means makes the score ignore a constant offset between the vectors.
      meanA /= vectorA.Length;
      meanB /= vectorB.Length;

      // compute sum of cross-products (cross-correlation)
      double xcorr = 0.0, energyA = 0.0, energyB = 0.0;
      for (int index = 0; index < vectorA.Length; index++)
      {
        double auxA = vectorA [index] - meanA;
        double auxB = vectorB [index] - meanB;

        xcorr += auxA * auxB;
        auxA *= auxA;
        auxB *= auxB;

        energyA += auxA;
        energyB += auxB;
      }

      // xcorr becomes the normalised correlation in -1..1. The result, length * (1 - xcorr), runs
      // from 0 for identical shapes to 2 * length for opposite ones; for length 4 and xcorr 0.5 it
      // is 2.
      xcorr /= (Math.Sqrt (energyA) * Math.Sqrt (energyB));
      return (float) (vectorA.Length * (1 - xcorr));
    }

    // returns maximum possible distance between descriptors for specified
    // descriptor lengths
    public static double GetMaximumDistance
      (DistanceMetric metric, int descriptorLength)
    {
      switch (metric)
      {
        case DistanceMetric.SumSquaredDifferences:
          // For a descriptor of length 4 this is sqrt(4 * 255 * 255) = 510.
          return Math.Sqrt (descriptorLength * 255.0 * 255.0);

        case DistanceMetric.CrossCorrelation:
          // Matches the top of GetDistanceCc's range, which is reached when xcorr is -1.
          return descriptorLength * 2;

        default:
          throw new ApplicationException
              (String.Format ("Unknown error metric: {0}!", metric));
      }
    }
  }
}
