namespace CalneDor.SharpStitch
{
    #region Usings

    using System;
    using System.Collections.ObjectModel;

    #endregion

    /// <summary>
    ///     Base class of the algorithms ordering images into a stitching path.
    /// </summary>
    public abstract class PathFinder
    {
        #region Constructor Methods

        protected PathFinder()
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Edges are keyed by source node index, then by target node index. The first path entry is
        /// the root. The others name an already placed node and then the new one.
        /// </summary>
        public abstract ReadOnlyCollection<PathNode> GetPath(
            ReadOnlyCollection<GraphNode> nodes,
            global::ReadOnlyDictionary<int, global::ReadOnlyDictionary<int, GraphEdge>> edges);

        /// <summary>
        ///     Creates the path finder of the given type.
        /// </summary>
        /// <param name="type">Path finder type.</param>
        /// <returns>The new path finder.</returns>
        public static PathFinder FromType(PathFinderType type)
        {
            // Returns a new instance on every call. Any type other than Linear or SpanningTree
            // throws.
            switch (type)
            {
                case PathFinderType.Linear:
                    return new LinearPathFinder();

                case PathFinderType.SpanningTree:
                    return new GreedyPathFinder();

                default:
                    throw new ApplicationException(string.Format(StringTable.Get(11136), type));
            }
        }

        #endregion
    }
}
