using ComponentOwl.Core;
using System.Collections.ObjectModel;
using CalneDor.SharpStitch;

internal sealed class KdTreeNnSearch : NnSearch
{
  private KdTree kdTree;

  // ctor
  public KdTreeNnSearch (ReadOnlyCollection<float []> dataset)
  {
    kdTree = KdTree.Build (dataset);
  }

  // searches the dataset for specified number of nearest neighbors
  // returns found nearest neighbors in no particular order
  public override NearNeighbor [] Search (float [] query, int neighborCount)
  {
    // Data must hold a KdTreeNnSearchData. Approximate selects the bounded search with
    // SearchLimit, otherwise the exact search runs.
    KdTreeNnSearchData data = (KdTreeNnSearchData) Data;
    return data.Approximate ?
           kdTree.FindNearestApproximate (query, neighborCount, data.SearchLimit) :
           kdTree.FindNearest (query, neighborCount);
  }
}
