/*
 * Answers nearest neighbour queries by brute force. Every stored point is scored against the query
 * with the metric from the search settings, and each score is paired with its index and fed into a
 * priority queue sized by the requested neighbour count.
 */
#region Usings

using System;
using System.Collections.ObjectModel;
using ComponentOwl.Core.Collections;
using CalneDor.SharpStitch;

#endregion

/// <summary>
///     Nearest neighbour search comparing the query with every point.
/// </summary>
internal sealed class BruteForceNnSearch : NnSearch
{
    private readonly ReadOnlyCollection<float[]> _points;

    #region Constructor Methods

    /// <summary>
    ///     Constructs a new <see cref="T:BruteForceNnSearch" /> instance.
    /// </summary>
    /// <param name="points">Points to search.</param>
    public BruteForceNnSearch(ReadOnlyCollection<float[]> points)
    {
        _points = points;
    }

    #endregion

    #region Methods

    public override NearNeighbor[] Search(float[] query, int neighborCount)
    {
        // The queue capacity is neighborCount, and its array is the result returned below.
        PriorityQueue<NearNeighbor> neighbors = new PriorityQueue<NearNeighbor>(neighborCount);
        // Data must be a LinearNnSearchData, or this cast throws InvalidCastException before any
        // point is scored.
        DistanceMetric metric = ((LinearNnSearchData)Data).Metric;

        // The metric is read once, so one switch picks the loop for the whole query. Any metric
        // value other than the two handled here throws.
        switch (metric)
        {
            case DistanceMetric.SumSquaredDifferences:
                // i is the point's position in _points, and it becomes the NearNeighbor index, so
                // callers can map results back to the source list.
                for (int i = 0; i < _points.Count; i++)
                    neighbors.Enqueue(new NearNeighbor(GetDistanceSsd(query, _points[i]), i));

                break;

            case DistanceMetric.CrossCorrelation:
                for (int i = 0; i < _points.Count; i++)
                    neighbors.Enqueue(new NearNeighbor(GetDistanceCc(query, _points[i]), i));

                break;

            default:
                throw new ApplicationException(string.Format(StringTable.Get(10904), metric));
        }

        return neighbors.ToArray();
    }

    #endregion
}
