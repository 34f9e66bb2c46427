/*
 * Chains the pairwise edge transforms along a path into one global transform per node. All edges
 * are first copied into a lookup keyed by the combined source and target index. The first path
 * node then gets a fresh transform of the configured type. Each later node gets its predecessor's
 * transform combined with the local transform of the edge joining them, inverted when that edge is
 * stored only in the opposite direction. Progress is reported after each step, the loop can stop
 * early, and whatever was computed is published through Transforms.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

using ComponentOwl.Core;
using ComponentOwl.Core.Collections;
using CalneDor.Core.Pictures;
using CalneDor.SharpStitch;

sealed class PathTransformEstimator : GlobalEstimator {
  public PathTransformEstimator(MosaicOptions options, ReadOnlyCollection<GraphNode> nodes, ReadOnlyDictionary<int, ReadOnlyCollection<Keypoint>> keypoints, ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>> edges, ReadOnlyCollection<PathNode> path, ProjectionSettings projectionSettings) : base(options, nodes, keypoints, edges, path, projectionSettings) {
  }

  protected override void EstimateTransforms() {
    Checks.CheckNotNull(EventArgs, Resources.ProgressEventArgsJob);
    Checks.CheckType(EventArgs.Data, typeof(GlobalEstimatorData), Resources.ProgressEventArgsData);
    //----------------------------------------------------------------------------------
    EventArgs.Covered = 0;
    // The first node needs no step, so a path of N nodes reports N - 1 units of work.
    EventArgs.Total = Path.Count - 1;
    //----------------------------------------------------------------------------------
    Dictionary<int, Transform> transforms = new Dictionary<int, Transform>();
    Dictionary<uint, Transform> localTransforms = new Dictionary<uint, Transform>();
    foreach (KeyValuePair<int, ReadOnlyDictionary<int, GraphEdge>> nodeEdges in Edges) {
      int indexSource = nodeEdges.Key;
      ReadOnlyDictionary<int, GraphEdge> edges  = nodeEdges.Value;

      foreach (KeyValuePair<int, GraphEdge> pair in edges) {
        int indexTarget = pair.Key;
        Transform transform = pair.Value.Transform;
        // Both indices are narrowed to ushort before combining, and Add throws if the same
        // directed pair appears twice.
        localTransforms.Add(Mosaic.CombineIndices((ushort)indexSource, (ushort)indexTarget), transform);
      }
    }

    // set transformation of the first node
    transforms.Add(Path[0].IndexCurrent, Transform.FromType(MosaicOptions.TransformType));

    for (int i = 1; i < Path.Count; i++) {
      PathNode pathNode = Path[i];
      ushort indexPrevious = (ushort)pathNode.IndexPrevious;
      ushort indexCurrent = (ushort)pathNode.IndexCurrent;

      Transform localTransform;
      // When only the reverse edge current→previous exists, its inverse is used; if neither
      // direction exists the indexer throws KeyNotFoundException.
      if (!localTransforms.TryGetValue(Mosaic.CombineIndices(indexPrevious, indexCurrent), out localTransform)) {
        localTransform = localTransforms[Mosaic.CombineIndices(indexCurrent, indexPrevious)].GetInverse();
      }

      // The path must list every IndexPrevious earlier than the node that refers to it, otherwise
      // this lookup throws.
      Transform transformPrevious = transforms[indexPrevious];
      transforms.Add(indexCurrent, transformPrevious.Add(localTransform));

      // Breaking here keeps the transforms computed so far, and they are still published below.
      if (CheckStop()) {
        break;
      }

      EventArgs.Covered++;
      PerformShowProgress();

      //--------------------------------------------------------------------------------
      if (DebugUtils.DebugLevel == DebugLevel.Full) {
        // In full debug mode, the path prefix up to node i is drawn with the inverses of its
        // transforms, cloned first so the inversion works on copies.
        List<PathNode> pathNodes = new List<PathNode>();
        for (int j = 0; j <= i; j++) {
          pathNodes.Add(Path[j]);
        }

        Dictionary<int, Transform> inverseTransforms = new Dictionary<int, Transform>();
        foreach (PathNode item in pathNodes) {
          inverseTransforms.Add(item.IndexCurrent, ((Transform)transforms[item.IndexCurrent].Clone()).GetInverse());
        }

        DebugDrawMosaic(MosaicOptions, Nodes, Keypoints, Edges, pathNodes.AsReadOnly(), new ReadOnlyDictionary<int, Transform>(inverseTransforms), FocalLength, ProjectionSettings, i + 1, Path.Count, 1, 1);
      }
    }

    Transforms = new ReadOnlyDictionary<int, Transform>(transforms);
  }
}
