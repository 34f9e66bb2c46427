#region Usings

using System.Collections.Generic;
using System.Collections.ObjectModel;
using ComponentOwl.Core;
using CalneDor.SharpStitch;

#endregion

/// <summary>
///     Path finder chaining the images in their given order while consecutive images overlap.
/// </summary>
internal sealed class LinearPathFinder : PathFinder
{
    public LinearPathFinder()
    {
    }

    /// <summary>
    /// Chains images in input order, each hanging on the one before it.
    /// </summary>
    public override ReadOnlyCollection<PathNode> GetPath(
        ReadOnlyCollection<GraphNode> nodes,
        global::ReadOnlyDictionary<int, global::ReadOnlyDictionary<int, GraphEdge>> edges)
    {
        Checks.CheckCollection(nodes, StringTable.Get(8280));
        Checks.CheckCollection(edges, StringTable.Get(8286));

        List<PathNode> path = new List<PathNode>();
        int[,] weights = Mosaic.GetWeightAdjacencyMatrix(nodes.Count, edges);

        // Node 0 is always the root, whatever the edges say.
        path.Add(new PathNode(0));

        for (int i = 1; i < nodes.Count; i++)
        {
            int previous = i - 1;

            // Stop at the first pair of consecutive images that do not overlap
            if (weights[previous, i] == 0)
                break;

            // After the first non-overlapping pair, all later images are left out, even if they
            // overlap others.
            path.Add(new PathNode(previous, i));
        }

        return path.AsReadOnly();
    }
}
