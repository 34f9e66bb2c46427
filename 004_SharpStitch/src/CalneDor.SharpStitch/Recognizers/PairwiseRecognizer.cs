/*
 * Builds the pairwise match graph for a set of image nodes. It picks which node pairs to compare
 * and builds one nearest-neighbour search over each target node's keypoint descriptors. It then
 * matches every source keypoint to its two nearest target descriptors, optionally filters those
 * matches, and estimates a transform per pair. Pairs that yield a transform become edges, stored
 * by source index and then target index in the read-only Edges dictionary. Progress and
 * cancellation go through EventArgs, and a cancelled run returns before Edges is assigned.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ComponentOwl.Core;
using ComponentOwl.Core.Collections;
using ComponentOwl.Core.Jobs;
using CalneDor.SharpStitch;

internal sealed class PairwiseRecognizer : Recognizer
{
    public PairwiseRecognizer(TransformType transformType, ReadOnlyCollection<GraphNode> nodes,
        ReadOnlyDictionary<int, ReadOnlyCollection<Keypoint>> keypoints) : base(transformType, nodes, keypoints)
    {
    }

    protected override void Run()
    {
        var eventArgs = EventArgs;
        Checks.CheckNotNull(eventArgs, "eventArgs");
        // Begin recognize

        // Run search
        Checks.CheckType(EventArgs.Data, typeof (PairwiseRecognizerData), "EventArgs.Data");
        var runnerData = (PairwiseRecognizerData) EventArgs.Data;
        // Create pairs
        var pairs = new List<GraphNodePair>();

        // Create all pairs
        if (runnerData.CustomPairs.Count == 0)
        {
            // Without custom pairs, each node is paired with the following SearchLimit nodes,
            // clipped at the last node. With 4 nodes and SearchLimit 2 this gives
            // (0,1),(0,2),(1,2),(1,3),(2,3), and with the default limit of 1 only
            // (0,1),(1,2),(2,3).
            for (var i = 0; i <= Nodes.Count - 2; i++)
            {
                for (var j = i + 1; j <= Math.Min(i + runnerData.SearchLimit, Nodes.Count - 1); j++)
                {
                    // Add pair
                    pairs.Add(new GraphNodePair(i, j));
                }
            }
        }
        // Else use custom pairs
        else
        {
            // Negative indexes and duplicates are already refused by the CustomPairs setter, but
            // no upper bound is checked there, so pairs naming a node past the loaded ones are
            // dropped here without error.
            foreach (var customPair in runnerData.CustomPairs)
            {
                var nodeIndex1 = customPair.Key;
                var nodeIndex2 = customPair.Value;
                // Check whether the pair is in the range of loaded nodes
                if (nodeIndex1 < Nodes.Count && nodeIndex2 < Nodes.Count)
                {
                    // Add pair
                    pairs.Add(new GraphNodePair(nodeIndex1, nodeIndex2));
                }
            }
        }

        // Set progress total
        EventArgs.Covered = 0;
        // Two progress units per pair: one for the search-building pass and one for the matching
        // pass, so Covered reaches Total only if both loops finish.
        EventArgs.Total = pairs.Count + pairs.Count;

        // Create a search for each target node
        var searches = new Dictionary<int, NnSearch>(pairs.Count);
        // Several pairs can share a target, and only the first builds the search that the rest
        // reuse; cancellation is checked only when a new search is built.
        foreach (var pair in pairs)
        {
            // Check container
            if (searches.ContainsKey(pair.IndexNodeTarget))
            {
                // a pair whose target has its search already counts as done
                EventArgs.Covered++;
                continue;
            }
            var search = CreateNnSearch(runnerData.NnSearchType, runnerData.NnSearchData,
                                        Keypoints[pair.IndexNodeTarget]);
            // Add to container
            searches.Add(pair.IndexNodeTarget, search);
            // Report progress
            if (CheckStop())
            {
                EventArgs.Result = new JobResult(JobResultType.Cancelled);
                // Exit the Run method
                return;
            }
            EventArgs.Covered++;
            PerformShowProgress();
        }

        // Create correspondences
        // Loop through targets
        foreach (var pair in pairs)
        {
            // Skip targets with fewer than two keypoints
            var keypointsSource = Keypoints[pair.IndexNodeSource];
            var keypointsTarget = Keypoints[pair.IndexNodeTarget];
            // A target with fewer than two keypoints cannot supply two neighbours, so its pair
            // keeps no matches and is skipped when transforms are estimated.
            if (keypointsTarget.Count >= 2)
            {
                // Do search
                for (var keypointIndex = 0; keypointIndex < keypointsSource.Count; keypointIndex++)
                {
                    // Each source keypoint's descriptor is queried for its two nearest target
                    // descriptors; the result is stored under the source keypoint index only when
                    // exactly two neighbours come back.
                    var nearNeighbours = searches[pair.IndexNodeTarget].Search(keypointsSource[keypointIndex].Descriptor, 2);
                    // Add points to array
                    // If there are no matches, the output will be empty, so skip this value then
                    if (nearNeighbours.Length == 2)
                    {
                        pair.CorrespondenceMatches.Add(keypointIndex, nearNeighbours);
                    }
                }
            }

            // Report progress
            if (CheckStop())
            {
                EventArgs.Result = new JobResult(JobResultType.Cancelled);
                // Exit the Run method
                return;
            }
            EventArgs.Covered++;
            PerformShowProgress();
        }

        // Draw All Wrong Matches
        if (DebugUtils.DebugLevel == DebugLevel.Full)
        {
            foreach (var pair in pairs)
            {
                var tempCorrespondences = new List<Correspondence>(pair.CorrespondenceMatches.Count);
                foreach (var correspondencePair in pair.CorrespondenceMatches)
                {
                    var keypoint = correspondencePair.Key;
                    var nearNeighbors = correspondencePair.Value;
                    // This unfiltered drawing links each source keypoint to its first neighbour
                    // only; the second neighbour is not used.
                    tempCorrespondences.Add(new Correspondence(keypoint, nearNeighbors[0].Index));
                }
                DebugDrawCorrespondences(Nodes[pair.IndexNodeSource], Nodes[pair.IndexNodeTarget], Keypoints[pair.IndexNodeSource], Keypoints[pair.IndexNodeTarget], tempCorrespondences, "wrongMatches", null);
            }
        }

        // Filter the Correspondences
        if (runnerData.FilterCorrespondences)
        {
            // Test the correspondences
            var allCorrespondences = new List<NearNeighbor[]>();
            foreach (var pair in pairs)
            {
                // Get all correspondences
                allCorrespondences.AddRange(pair.CorrespondenceMatches.Values);
            }
            // The filter is built from the neighbour arrays of every pair together, not per pair,
            // and is then applied to each pair's match dictionary in turn.
            var cs = new CorrespondenceFilter(allCorrespondences);
            cs.Data = runnerData.CorrespondenceFilterData;
            // Run in-place processing on the already stored matches per pair
            foreach (var pair in pairs)
            {
                cs.FilterCorrespondences(pair.CorrespondenceMatches);
            }
        }

        // Find transforms
        var graphContainer = new Dictionary<int, Dictionary<int, GraphEdge>>();
        // Loop through targets
        foreach (var pair in pairs)
        {
            // Skip pairs with no matches
            if (pair.CorrespondenceMatches.Count == 0) continue;
            // Init correspondence list
            var correspondences = new List<Correspondence>(pair.CorrespondenceMatches.Count);
            // Each correspondence links a source keypoint index to the target keypoint index of
            // its first, nearest neighbour.
            foreach (var correspondencePair in pair.CorrespondenceMatches)
            {
                var keypoint = correspondencePair.Key;
                var nearNeighbors = correspondencePair.Value;
                correspondences.Add(new Correspondence(keypoint, nearNeighbors[0].Index));
            }

            // Find transforms
            GraphEdge edge;
            // When the estimate fails, no edge is added, so this source has no entry for this
            // target in Edges.
            if (EstimateTransform(pair.IndexNodeSource, pair.IndexNodeTarget, correspondences, out var transformation, out var finalCorrespondences))
            {
                // Create an edge
                edge = new GraphEdge(pair.IndexNodeSource, pair.IndexNodeTarget, finalCorrespondences, transformation);
                // Add to graph container
                if (graphContainer.TryGetValue(pair.IndexNodeSource, out Dictionary<int, GraphEdge> innerContainer))
                {
                    // Dictionary.Add throws if the same source and target combination reaches this
                    // point twice.
                    innerContainer.Add(pair.IndexNodeTarget, edge);
                }
                else
                {
                    innerContainer = new Dictionary<int, GraphEdge>();
                    innerContainer.Add(pair.IndexNodeTarget, edge);
                    graphContainer.Add(pair.IndexNodeSource, innerContainer);
                }
            }
            else
            {
                // Clearing the transform makes the filtered-match drawing below show the failed
                // pair without one.
                transformation = null;
            }

            // Draw pairing
            if (DebugUtils.DebugLevel == DebugLevel.Full)
            {
                DebugDrawCorrespondences(Nodes[pair.IndexNodeSource], Nodes[pair.IndexNodeTarget], Keypoints[pair.IndexNodeSource], Keypoints[pair.IndexNodeTarget], correspondences, "matches", null);
                DebugDrawCorrespondences(Nodes[pair.IndexNodeSource], Nodes[pair.IndexNodeTarget], Keypoints[pair.IndexNodeSource], Keypoints[pair.IndexNodeTarget], finalCorrespondences, "filteredMatches", transformation);
            }
        }

        // Create graph
        var edgesWithReadonlyDictionaries = new Dictionary<int, ReadOnlyDictionary<int, GraphEdge>>();
        // Each inner dictionary is wrapped so that neither level of Edges can be changed by
        // callers; sources with no accepted edge get no entry at all.
        foreach (var outerPair in graphContainer)
        {
            edgesWithReadonlyDictionaries.Add(outerPair.Key, new ReadOnlyDictionary<int, GraphEdge>(outerPair.Value));
        }
        // Create final read-only dictionary of edges
        Edges = new ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>>(edgesWithReadonlyDictionaries);
    }
}
