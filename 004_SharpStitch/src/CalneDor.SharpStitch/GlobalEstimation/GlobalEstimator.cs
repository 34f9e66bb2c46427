using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using MathNet.Numerics.LinearAlgebra.Double;

using ComponentOwl.Core;
using ComponentOwl.Core.Collections;
using ComponentOwl.Core.Jobs;

using CalneDor.Core.Math;
using CalneDor.Core.Pictures;

namespace CalneDor.SharpStitch {
	/// <summary>
	/// Abstract base class for all sub-classes implementing a global strategy for estimating image transforms.
	/// </summary>
	public abstract class GlobalEstimator : Job {
		/// <summary>
		/// The backing field of <see cref="MosaicOptions"/>.
		/// </summary>
		private readonly MosaicOptions _mosaicOptions;

		/// <summary>
		/// The backing field of <see cref="Nodes"/>.
		/// </summary>
		private readonly ReadOnlyCollection<GraphNode> _nodes;

		/// <summary>
		/// The backing field of <see cref="Keypoints"/>.
		/// </summary>
		private readonly ReadOnlyDictionary<int, ReadOnlyCollection<Keypoint>> _keypoints;

		/// <summary>
		/// The backing field of <see cref="Edges"/>.
		/// </summary>
		private readonly ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>> _edges;

		/// <summary>
		/// The backing field of <see cref="Path"/>.
		/// </summary>
		private readonly ReadOnlyCollection<PathNode> _path;

		/// <summary>
		/// The backing field of <see cref="ProjectionSettings"/>.
		/// </summary>
		private readonly ProjectionSettings _projectionSettings;

		/// <summary>
		/// Gets the estimated transforms.
		/// </summary>
		public ReadOnlyDictionary<int, Transform> Transforms {
			// Empty, never null, until EstimateTransforms assigns it. The early returns in Run
			// leave it unchanged.
			get => _transforms;
			protected set { _transforms = value; }
		}

		/// <summary>
		/// The backing field of <see cref="Transforms"/>.
		/// </summary>
		private ReadOnlyDictionary<int, Transform> _transforms = new ReadOnlyDictionary<int, Transform>(new Dictionary<int, Transform>());

		/// <summary>
		/// Gets the estimated focal length.
		/// </summary>
		public double FocalLength {
			// Only meaningful for Rotation. Run sets it to 1.0 for every other transform type.
			get => _focalLength;
			protected set { _focalLength = value; }
		}

		/// <summary>
		/// The backing field of <see cref="FocalLength"/>.
		/// </summary>
		private double _focalLength = 1.0;


		/// <summary>
		/// Gets the <see cref="SharpStitch.ProjectionSettings"/> instance.
		/// </summary>
		public ProjectionSettings ProjectionSettings {
			get { return _projectionSettings; }
		}

		/// <summary>
		/// Gets the <see cref="MosaicOptions"/> instance.
		/// </summary>
		protected MosaicOptions MosaicOptions {
			get { return _mosaicOptions; }
		}

		/// <summary>
		/// Gets the nodes.
		/// </summary>
		protected ReadOnlyCollection<GraphNode> Nodes {
			get { return _nodes; }
		}

		/// <summary>
		/// Gets the keypoints.
		/// </summary>
		protected ReadOnlyDictionary<int, ReadOnlyCollection<Keypoint>> Keypoints {
			get { return _keypoints; }
		}

		/// <summary>
		/// Gets the edges.
		/// </summary>
		protected ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>> Edges {
			get { return _edges; }
		}

		/// <summary>
		/// Gets the path.
		/// </summary>
		protected ReadOnlyCollection<PathNode> Path {
			get { return _path; }
		}



		/// <summary>
		/// Constructs a new <see cref="GlobalEstimator"/> instance.
		/// </summary>
		/// <param name="mosaicOptions">mosaic options</param>
		/// <param name="nodes">nodes representing images</param>
		/// <param name="keypoints">all keypoints needed</param>
		/// <param name="edges">edges of the graph encoding the transformations between connected images in <paramref name="nodes"/></param>
		/// <param name="path">path through the graph of all image nodes in <paramref name="nodes"/> used to estimate the transformations of <paramref name="edges"/></param>
		/// <param name="projectionSettings">the projection</param>
		protected GlobalEstimator(MosaicOptions mosaicOptions, ReadOnlyCollection<GraphNode> nodes, ReadOnlyDictionary<int, ReadOnlyCollection<Keypoint>> keypoints, ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>> edges, ReadOnlyCollection<PathNode> path, ProjectionSettings projectionSettings) {
			// No checks are made here. FromType validates the arguments before calling a
			// constructor.
			_mosaicOptions = mosaicOptions;
			_nodes = nodes;
			_keypoints = keypoints;
			_edges = edges;
			_path = path;
			_projectionSettings = projectionSettings;
		}

		/// <summary>
		/// Creates a <see cref="GlobalEstimator"/> subclass instance of a specified type.
		/// </summary>
		/// <param name="type"><see cref="GlobalEstimator"/> type</param>
		/// <param name="mosaicOptions">mosaic options</param>
		/// <param name="nodes">nodes representing images</param>
		/// <param name="keypoints">all keypoints needed</param>
		/// <param name="edges">edges of the graph encoding the transformations between connected images in <paramref name="nodes"/></param>
		/// <param name="path">path through the graph of all image nodes in <paramref name="nodes"/> used to estimate the transformations of <paramref name="edges"/></param>
		/// <param name="projectionSettings">the projection</param>
		/// <returns>instance of a <see cref="GlobalEstimator"/> subclass</returns>
		public static GlobalEstimator FromType(GlobalEstimatorType type, MosaicOptions mosaicOptions, ReadOnlyCollection<GraphNode> nodes, ReadOnlyDictionary<int, ReadOnlyCollection<Keypoint>> keypoints, ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>> edges, ReadOnlyCollection<PathNode> path, ProjectionSettings projectionSettings) {
			#region Check parameters
			// Code that constructs a subclass directly bypasses these checks.
			Checks.CheckFalse(mosaicOptions.IsEmpty, nameof(mosaicOptions.IsEmpty));
			Checks.CheckCollection(nodes, nameof(nodes));
			Checks.CheckCollection(keypoints, nameof(keypoints));
			Checks.CheckCollection(edges, nameof(edges));
			Checks.CheckCollection(path, nameof(path));
			Checks.CheckNotNull(projectionSettings, nameof(projectionSettings));
			#endregion // Check Parameters

			switch (type) {
				case GlobalEstimatorType.Sequential:
					return new PathTransformEstimator(mosaicOptions, nodes, keypoints, edges, path, projectionSettings);
				case GlobalEstimatorType.Bundle:
					return new BundleTransformEstimator(mosaicOptions, nodes, keypoints, edges, path, projectionSettings);
				default:
					throw new ApplicationException($"Encountered unknown {nameof(GlobalEstimatorType)} value '{type}'.");
			}
		}




		/// <summary>
		/// Runs the global estimation process.
		/// </summary>
		protected override void Run() {
			#region Check Parameters
			Checks.CheckNotNull(EventArgs, nameof(EventArgs));
			
			var eventData = EventArgs.Data;
			Checks.CheckType(eventData, typeof(GlobalEstimatorData), $"{nameof(EventArgs)}.{nameof(EventArgs.Data)} is either null or of type {nameof(GlobalEstimatorData)}");
			#endregion // Check Parameters

			// BundleTransformEstimator checks again for its own, more specific data type.
			var data = (GlobalEstimatorData)EventArgs.Data;
			var transformType = MosaicOptions.TransformType;

			// When the transform type is rotation, estimate the focal length.
			if (transformType == TransformType.Rotation) {
				// Extract the transform matrices of the edges connected to each path node, then estimate the field of view
				var pathNodeIndices = new HashSet<int>();
				// Reused for each path node, mapping a neighbour index to that neighbour's matrix.
				var matrices = new Dictionary<int, Matrix>();
				var estimates = new List<double>(Path.Count);

				// Seeded with the first path node. A path node contributes an estimate only if at
				// least one of its neighbours is not yet in this set.
				pathNodeIndices.Add(Path[0].IndexCurrent);

				// If no path node yields an estimate, Run returns before EstimateTransforms and
				// FocalLength keeps its previous value, which is 1.0 on a new instance.
				foreach (var pathNode in Path) {
					matrices.Clear();
					foreach (var edges in Edges.Values)
						foreach (var edge in edges.Values) {
							// Each matrix is taken with the path node as source: used as is when
							// the node is the edge's source, inverted when it is the target. A
							// neighbour reached by two edges makes Add throw.
							if (edge.IndexNodeSource == pathNode.IndexCurrent)
								matrices.Add(edge.IndexNodeTarget, edge.Transform.ToMatrix());
							else if (edge.IndexNodeTarget == pathNode.IndexCurrent)
								matrices.Add(edge.IndexNodeSource, edge.Transform.ToMatrix().Inverse());
						}

					// Never process the same pair of edges twice
					var matricesConnectedToSeed = false;
					foreach (var indexNode in matrices.Keys) {
						// All of this node's matrices go to Estimate, including those to
						// neighbours seen before. Only the decision to skip depends on the new
						// ones.
						if (pathNodeIndices.Add(indexNode))
							matricesConnectedToSeed = true;
					}
					if (!matricesConnectedToSeed)
						continue;

					// Estimate the focal length
					if (FieldOfView.Estimate(new List<Matrix>(matrices.Values), out double focalLength))
						estimates.Add(focalLength);
				}

				// Abort if no field of view estimation was possible.
				if (estimates.Count == 0)
					return;

				// Merge the estimates to a single value
				FocalLength = FieldOfView.Combine(estimates);
			} else // the focal length is not used for any other transform type.
				FocalLength = 1.0;
			
			// Re-project correspondences back to the unit camera, then estimate new transform matrices.
			if (transformType == TransformType.Rotation) {
				var pointsSource = new List<Point>();
				var pointsTarget = new List<Point>();

				foreach (var edges in Edges.Values)
					foreach (var edge in edges.Values) {
						var transform = Transform.FromType(TransformType.Rotation);

						// The lists are reused, so clearing them keeps one edge's points out of
						// the next edge's fit.
						pointsSource.Clear();
						pointsTarget.Clear();

						var keypointsSource = Keypoints[edge.IndexNodeSource];
						var keypointsTarget = Keypoints[edge.IndexNodeTarget];

						foreach (var correspondence in edge.Correspondences) {
							// Both sides use the single merged FocalLength, not a value per image.
							pointsSource.Add(FieldOfView.MultiplyLeftInverse(keypointsSource[correspondence.IndexKeypointSource].Location, FocalLength));
							pointsTarget.Add(FieldOfView.MultiplyLeftInverse(keypointsTarget[correspondence.IndexKeypointTarget].Location, FocalLength));
						}

						// Nodes is indexed by node index, so a node's index must equal its
						// position in Nodes.
						var nodeSource = Nodes[edge.IndexNodeSource];

						// A failed fit ends Run without calling EstimateTransforms. Edges handled
						// before it already carry their new rotation, and the rest keep their old
						// transform.
						if (!transform.Estimate(pointsSource, pointsTarget, data.ErrorMetric, nodeSource.PictureWidthOriginal, nodeSource.PictureHeightOriginal))
							return;

						// Replaces the transform on the shared GraphEdge, so every holder of Edges
						// sees the new rotation.
						edge.Transform = transform;
					}
			}
			
			// Call the concrete sub-class implementation to do the hard work.
			EstimateTransforms();
		}

		/// <summary>
		/// Concrete estimation work to be implemented to calculate the best transforms according to the sub-class strategy.
		/// </summary>
		protected abstract void EstimateTransforms();




		/// <summary>
		/// Creates the intermediate mosaic for a set of transforms pertaining to a rendering and Saves it to the
		/// hard drive adding a number to the file name to sort them in order of processing.
		/// </summary>
		/// <param name="mosaicOptions">mosaic options</param>
		/// <param name="nodes">image nodes</param>
		/// <param name="keypoints">keypoints</param>
		/// <param name="edges">edges</param>
		/// <param name="path">pathNodes</param>
		/// <param name="transforms">transforms</param>
		/// <param name="focalLength">focal length</param>
		/// <param name="projectionSettings">projection</param>
		/// <param name="countNodes">current number of image nodes</param>
		/// <param name="countNodesMaximum">total number of image nodes</param>
		/// <param name="countIterations">current number of iterations</param>
		/// <param name="countIterationsMaximum">total number of iterations</param>
		protected static void DebugDrawMosaic(MosaicOptions mosaicOptions, ReadOnlyCollection<GraphNode> nodes, ReadOnlyDictionary<int, ReadOnlyCollection<Keypoint>> keypoints, ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>> edges, ReadOnlyCollection<PathNode> path, ReadOnlyDictionary<int, Transform> transforms, double focalLength, ProjectionSettings projectionSettings, int countNodes, int countNodesMaximum, int countIterations, int countIterationsMaximum) {
			// Debug output stays off while the intermediate mosaic renders, and the saved level is
			// restored at the end.
			var debugLevel = DebugUtils.DebugLevel;
			// Disable debugging while rendering the intermediate mosaic
			DebugUtils.DebugLevel = DebugLevel.Off;
		
			// Create mosaic
			var mosaic = new Mosaic(mosaicOptions);
			mosaic.SetNodes(nodes);
			mosaic.SetKeypoints(keypoints, false);
			mosaic.SetEdges(edges);
			mosaic.SetPath(path);
			mosaic.SetTransforms(transforms, focalLength, false);

			// Measure must run first, because its rectangles size the canvas created below.
			Canvas.Measure(nodes, path, transforms, focalLength, projectionSettings, out var rectangleAbsolute, out var rectanglesRelative);

			// construct a canvas with the mosaic
			var scaling = (float)((SharpStitchDebugInfo)DebugUtils.DebugInfo).ImageScaling;
			var mosaicSize = new MosaicSize(scaling, scaling, true, true);
			var canvas = Canvas.Create(rectangleAbsolute, rectanglesRelative, mosaicSize, nodes, path, transforms, focalLength, projectionSettings, true);

			// initialize renderer data for bilinear interpolation and the average blender
			var rendererData = new RendererData();

			rendererData.InterpolatorType = InterpolatorType.Bilinear;
			rendererData.ProjectionSettings = projectionSettings;
			rendererData.MaskMakerType = MaskMakerType.None;
			rendererData.BlenderType = BlenderType.Average;
			rendererData.RenderingOptions = RenderingOptions.Mosaic | RenderingOptions.Borders | RenderingOptions.Keypoints;

			// initialize a renderer
			var renderer = new Renderer(canvas, mosaic);

			// render the mosaic and save it to the hard drive
			renderer.Start(rendererData);

			// Digit widths for zero padding. For example, countNodesMaximum 12 gives Ceiling(1.08)
			// = 2.
			var countMaximumNodesDigits = (int)Math.Ceiling(Math.Log10(countNodesMaximum));
			var countMaximumIterationsDigits = (int)Math.Ceiling(Math.Log10(countIterationsMaximum));

			// The doubled braces survive interpolation as a format such as "_N{0:D2}_I{1:D3}.tif".
			// string.Format then fills it, so node 5 at iteration 7 becomes _N05_I007.
			canvas.PictureRender.SaveImage(string.Format($"{((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path}_N{{0:D{countMaximumNodesDigits}}}_I{{1:D{countMaximumIterationsDigits}}}.tif", countNodes, countIterations), SupportedImageFormat.Tiff, BitDepth.Bpp16);

			canvas.Dispose();

			DebugUtils.DebugLevel = debugLevel;
		}
	}
}
