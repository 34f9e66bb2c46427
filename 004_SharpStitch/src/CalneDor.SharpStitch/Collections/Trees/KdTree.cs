#region Usings

using System;
using System.Collections.Generic;
using ComponentOwl.Core;
using ComponentOwl.Core.Collections;
using CalneDor.SharpStitch;

#endregion

/// <summary>
///     K-d tree over equally sized point vectors, used for nearest neighbour queries.
/// </summary>
internal sealed class KdTree
{
    /// <summary>
    ///     Root node of the tree.
    /// </summary>
    private readonly IFlagged _root;

    /// <summary>
    ///     Number of dimensions of every point in the tree.
    /// </summary>
    private readonly int _dimensionCount;

    #region Constructor Methods

    /// <summary>
    ///     Initializes a new <see cref="T:KdTree" /> instance.
    /// </summary>
    /// <param name="root">Root node of the tree.</param>
    /// <param name="dimensionCount">Number of dimensions of the points.</param>
    private KdTree(IFlagged root, int dimensionCount)
    {
        _root = root;
        _dimensionCount = dimensionCount;
    }

    #endregion

    #region Methods

    /// <summary>
    ///     Builds a tree from the given points.
    /// </summary>
    /// <param name="points">Points to index; all must have the same length.</param>
    /// <returns>The built tree.</returns>
    public static KdTree Build(IList<float[]> points)
    {
        // points[0] below needs at least one point, and every other point must have the same
        // length as the first.
        Checks.CheckCollection(points, StringTable.Get(10730));

        int dimensionCount = points[0].Length;

        foreach (float[] point in points)
            Checks.CheckEqual(dimensionCount, point.Length, StringTable.Get(10944), StringTable.Get(10946));

        LeafNode[] leaves = new LeafNode[points.Count];

        // Each leaf keeps its position in the input list, and that position is what queries
        // report, because building sorts the leaves and loses the input order.
        for (int i = 0; i < points.Count; i++)
            leaves[i] = new LeafNode(points[i], i);

        float[] lowerBounds = new float[dimensionCount];
        float[] upperBounds = new float[dimensionCount];

        // The root cell is unbounded. Its first midpoint is (float.MinValue + float.MaxValue) *
        // 0.5 = 0, which BuildNode then clamps into the data range if needed.
        for (int i = 0; i < dimensionCount; i++)
        {
            lowerBounds[i] = float.MinValue;
            upperBounds[i] = float.MaxValue;
        }

        IFlagged root = BuildNode(leaves, lowerBounds, upperBounds, dimensionCount);

        return new KdTree(root, dimensionCount);
    }

    /// <summary>
    ///     Finds the exact nearest neighbours of the query point.
    /// </summary>
    /// <param name="query">Query point.</param>
    /// <param name="neighborCount">Number of neighbours to find.</param>
    /// <returns>The nearest neighbours found.</returns>
    public NearNeighbor[] FindNearest(float[] query, int neighborCount)
    {
        Checks.CheckNotNull(query, StringTable.Get(10993));
        Checks.CheckEqual(query.Length, _dimensionCount, StringTable.Get(10999), StringTable.Get(10978));
        Checks.CheckTrue(neighborCount > 0, StringTable.Get(11035));

        PriorityQueue<NearNeighbor> neighbors = new PriorityQueue<NearNeighbor>(neighborCount);
        // Each stacked node is paired with a lower bound on the squared distance from the query to
        // that node's cell; the root starts at 0.
        Stack<IFlagged> nodes = new Stack<IFlagged>(new IFlagged[] { _root });
        Stack<float> distances = new Stack<float>(new float[1]);

        while (nodes.Count != 0)
        {
            IFlagged node = nodes.Pop();
            float distance = distances.Pop();

            // Skip sub trees that cannot hold a closer neighbour
            if (neighbors.Count == neighborCount && distance > neighbors.TailValue.DistanceSquared)
                continue;

            // A set Flag means a leaf; any other node is an InternalNode.
            if (node.Flag)
            {
                LeafNode leaf = (LeafNode)node;

                neighbors.Enqueue(new NearNeighbor(NnSearch.GetDistanceSsd(query, leaf.Point), leaf.Index));

                continue;
            }

            InternalNode branch = (InternalNode)node;
            float value = query[branch.SplitDimension];
            float offset = value - branch.SplitValue;
            float boundOffset;

            // A query value equal to the split value goes to the lower side, matching the <= test
            // that BuildNode uses to fill the lower child.
            if (offset <= 0f)
            {
                // The far cell's bound swaps this dimension's old contribution for the squared
                // distance to the split plane. With value 1, lower bound 3 and split 5,
                // boundOffset is -2 and offset is -4, so a parent bound of 4 becomes 4 - 4 + 16 =
                // 16. boundOffset is 0 when the query lies inside the cell in this dimension.
                boundOffset = Math.Min(value - branch.LowerBound, 0f);
                nodes.Push(branch.UpperChild);
                distances.Push(distance - boundOffset * boundOffset + offset * offset);
                // The nearer child is pushed last so it is popped first, which fills the queue
                // early and lets the distance test prune more of the far cells.
                nodes.Push(branch.LowerChild);
                distances.Push(distance);
            }
            else
            {
                boundOffset = Math.Min(branch.UpperBound - value, 0f);
                nodes.Push(branch.LowerChild);
                distances.Push(distance - boundOffset * boundOffset + offset * offset);
                nodes.Push(branch.UpperChild);
                distances.Push(distance);
            }
        }

        return neighbors.ToArray();
    }

    /// <summary>
    ///     Finds approximate nearest neighbours of the query point, visiting a limited number of leaves.
    /// </summary>
    /// <param name="query">Query point.</param>
    /// <param name="neighborCount">Number of neighbours to find.</param>
    /// <param name="maxLeafCount">Maximum number of leaves to visit.</param>
    /// <returns>The nearest neighbours found.</returns>
    public NearNeighbor[] FindNearestApproximate(float[] query, int neighborCount, int maxLeafCount)
    {
        Checks.CheckNotNull(query, StringTable.Get(10993));
        Checks.CheckEqual(query.Length, _dimensionCount, StringTable.Get(10999), StringTable.Get(10978));
        Checks.CheckTrue(neighborCount > 0, StringTable.Get(11035));
        Checks.CheckTrue(maxLeafCount > 0, StringTable.Get(11021));

        int leafCount = 0;
        PriorityQueue<NearNeighbor> neighbors = new PriorityQueue<NearNeighbor>(neighborCount);
        PriorityQueue<float, IFlagged> nodes = new PriorityQueue<float, IFlagged>();

        nodes.Enqueue(0f, _root);

        while (nodes.Count != 0)
        {
            // Cells come out best first, ordered by the same lower bound that FindNearest uses;
            // the priority must be read before Dequeue.
            float distance = nodes.HeadPriority;
            IFlagged node = nodes.Dequeue();

            // Once the queue is full, no cell is closer than the current tail, so the search ends;
            // unlike FindNearest, an equal distance also ends it.
            if (neighbors.Count == neighborCount && distance >= neighbors.TailValue.DistanceSquared)
                break;

            // Descend to the closest leaf, queueing the farther sub trees
            while (!node.Flag)
            {
                InternalNode branch = (InternalNode)node;
                float value = query[branch.SplitDimension];
                float offset = value - branch.SplitValue;
                float boundOffset;

                if (offset <= 0f)
                {
                    boundOffset = Math.Min(value - branch.LowerBound, 0f);
                    nodes.Enqueue(distance - boundOffset * boundOffset + offset * offset, branch.UpperChild);
                    node = branch.LowerChild;
                }
                else
                {
                    boundOffset = Math.Min(branch.UpperBound - value, 0f);
                    nodes.Enqueue(distance - boundOffset * boundOffset + offset * offset, branch.LowerChild);
                    node = branch.UpperChild;
                }
            }

            LeafNode leaf = (LeafNode)node;

            neighbors.Enqueue(new NearNeighbor(NnSearch.GetDistanceSsd(query, leaf.Point), leaf.Index));
            leafCount++;

            // Reaching the leaf limit can leave closer points unfound. The limit counts leaves,
            // not internal nodes.
            if (leafCount == maxLeafCount)
                break;
        }

        return neighbors.ToArray();
    }

    #endregion

    #region Methods (Private)

    /// <summary>
    ///     Builds a sub tree for the given leaves within the given bounds.
    /// </summary>
    /// <param name="leaves">Leaves of the sub tree.</param>
    /// <param name="lowerBounds">Lower bounds of the sub tree cell.</param>
    /// <param name="upperBounds">Upper bounds of the sub tree cell.</param>
    /// <param name="dimensionCount">Number of dimensions of the points.</param>
    /// <returns>Root node of the sub tree.</returns>
    private static IFlagged BuildNode(LeafNode[] leaves, float[] lowerBounds, float[] upperBounds, int dimensionCount)
    {
        int count = leaves.Length;

        // Recursion ends at one leaf. The split below always puts at least one leaf on each side,
        // so a call with zero leaves never happens.
        if (count == 1)
            return leaves[0];

        // Split along the dimension with the largest spread
        int splitDimension = 0;
        // Starting at 0 means dimension 0 is chosen when every dimension has zero spread. The sum
        // of squared deviations is not divided by count, which is the same for every dimension.
        float maxVariance = 0f;

        for (int dimension = 0; dimension < dimensionCount; dimension++)
        {
            float mean = 0f;
            float variance = 0f;

            for (int i = 0; i < count; i++)
                mean += leaves[i].Point[dimension];

            mean /= count;

            for (int i = 0; i < count; i++)
            {
                float difference = leaves[i].Point[dimension] - mean;
                variance += difference * difference;
            }

            if (variance > maxVariance)
            {
                splitDimension = dimension;
                maxVariance = variance;
            }
        }

        float[] keys = new float[count];

        for (int i = 0; i < count; i++)
            keys[i] = leaves[i].Point[splitDimension];

        // Sorts the leaves in place by their coordinate in the split dimension.
        Array.Sort(keys, leaves);

        // The split is at the cell midpoint, not at the median.
        float splitValue = (lowerBounds[splitDimension] + upperBounds[splitDimension]) * 0.5f;
        float minValue = leaves[0].Point[splitDimension];
        float maxValue = leaves[count - 1].Point[splitDimension];
        int splitIndex;

        // Clamping to the smallest or largest value keeps both children non-empty. For sorted
        // values 2, 2, 9 and a midpoint of 0, the split value becomes 2 and the lower child holds
        // one leaf.
        if (splitValue <= minValue)
        {
            splitValue = minValue;
            splitIndex = 1;
        }
        else if (splitValue >= maxValue)
        {
            splitValue = maxValue;
            splitIndex = count - 1;
        }
        else
        {
            splitIndex = 0;

            // Stops at the first point strictly above the split value; it cannot run past the end
            // because the largest value is above it in this branch.
            while (leaves[splitIndex].Point[splitDimension] <= splitValue)
                splitIndex++;
        }

        int upperCount = count - splitIndex;
        LeafNode[] lowerLeaves = new LeafNode[splitIndex];
        LeafNode[] upperLeaves = new LeafNode[upperCount];

        Array.Copy(leaves, 0, lowerLeaves, 0, splitIndex);
        Array.Copy(leaves, splitIndex, upperLeaves, 0, upperCount);

        // Children inherit the parent cell; only the split dimension is cut, at splitValue.
        float[] lowerMinBounds = new float[dimensionCount];
        float[] lowerMaxBounds = new float[dimensionCount];
        float[] upperMinBounds = new float[dimensionCount];
        float[] upperMaxBounds = new float[dimensionCount];

        for (int i = 0; i < dimensionCount; i++)
        {
            float lower = lowerBounds[i];
            float upper = upperBounds[i];

            lowerMinBounds[i] = lower;
            lowerMaxBounds[i] = upper;
            upperMinBounds[i] = lower;
            upperMaxBounds[i] = upper;
        }

        lowerMaxBounds[splitDimension] = splitValue;
        upperMinBounds[splitDimension] = splitValue;

        // The node keeps the parent cell's bounds in the split dimension, which the queries use to
        // compute boundOffset.
        return new InternalNode(
            splitDimension,
            splitValue,
            lowerBounds[splitDimension],
            upperBounds[splitDimension],
            BuildNode(lowerLeaves, lowerMinBounds, lowerMaxBounds, dimensionCount),
            BuildNode(upperLeaves, upperMinBounds, upperMaxBounds, dimensionCount));
    }

    #endregion
}
