/*
 * Holds an ordered pair of distinct, non-negative node indices together with a dictionary from
 * integer keys to NearNeighbor arrays.
 */
namespace CalneDor.SharpStitch
{
    using ComponentOwl.Core;
    using System.Collections.Generic;

    public sealed class GraphNodePair
    {
        private readonly int _indexNodeSource;
        private readonly int _indexNodeTarget;
        /// <summary>
        /// Starts empty and is handed out directly by CorrespondenceMatches, so callers add and
        /// read entries on this same instance; no setter replaces it.
        /// </summary>
        private Dictionary<int, NearNeighbor[]> _dictionaryCorrespondenceMatches = new Dictionary<int, NearNeighbor[]>();

        public int IndexNodeSource
        {
            get { return _indexNodeSource; }
        }

        public int IndexNodeTarget
        {
            get { return _indexNodeTarget; }
        }

        public Dictionary<int, NearNeighbor[]> CorrespondenceMatches
        {
            get { return _dictionaryCorrespondenceMatches; }
        }

        public GraphNodePair(int indexNodeSource, int indexNodeTarget)
        {
            Checks.CheckTrue(indexNodeSource >= 0, "indexNodeSource >= 0");
            Checks.CheckTrue(indexNodeTarget >= 0, "indexNodeTarget >= 0");
            // As with GraphEdge, a pair of a node with itself is rejected.
            Checks.CheckNotEqual(indexNodeSource, indexNodeTarget, "indexNodeSource", "indexNodeTarget");
            _indexNodeSource = indexNodeSource;
            _indexNodeTarget = indexNodeTarget;
        }
    }
}
