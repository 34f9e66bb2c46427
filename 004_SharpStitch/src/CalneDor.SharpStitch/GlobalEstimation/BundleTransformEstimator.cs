/*
 * Estimates one transform per path image by growing a bundle adjustment: each step adds the next
 * image, seeded from its predecessor's transform, and re-solves all placed images together over
 * every keypoint correspondence among them. The first path image stays fixed and is left out of
 * the parameter vector. For rotation transforms, a shared focal length rides as the last parameter
 * and is written back to FocalLength after each step. At full debug level, a per-step writer
 * brackets each solve for the iteration handler.
 */
using System.Collections.Generic;
using System.IO;

using ComponentOwl.Core;
using ComponentOwl.Core.Collections;

using CalneDor.Core.Math;
using CalneDor.Core.Pictures;
using CalneDor.SharpStitch;

using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra;

/// <summary>
/// Estimates transforms of all images along the path at once by nonlinear least squares.
/// </summary>
internal sealed class BundleTransformEstimator : GlobalEstimator
{
	/// <summary>
	/// Open only while a solve runs at full debug level, so the handler must be attached only
	/// between its creation and closing.
	/// </summary>
	private StreamWriter debugWriter;

	public BundleTransformEstimator(MosaicOptions options,
		System.Collections.ObjectModel.ReadOnlyCollection<GraphNode> nodes,
		ReadOnlyDictionary<int, System.Collections.ObjectModel.ReadOnlyCollection<Keypoint>> keypoints,
		ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>> edges,
		System.Collections.ObjectModel.ReadOnlyCollection<PathNode> path,
		ProjectionSettings projectionSettings)
		: base(options, nodes, keypoints, edges, path, projectionSettings)
	{
	}

	/// <summary>
	/// Publishes the transforms estimated so far, keyed by image index, even when stopped early.
	/// </summary>
	protected override void EstimateTransforms()
	{
		Checks.CheckNotNull(EventArgs, StringTable.Get(8845));
		Checks.CheckType(EventArgs.Data, typeof(BundleGlobalEstimatorData), StringTable.Get(8839));

		BundleGlobalEstimatorData data = (BundleGlobalEstimatorData)EventArgs.Data;

		EventArgs.Covered = 0;
		// The first image needs no solve, so a path of 5 images reports 4 steps.
		EventArgs.Total = Path.Count - 1;

		bool isRotation = MosaicOptions.TransformType == TransformType.Rotation;
		Dictionary<int, Transform> transforms = new Dictionary<int, Transform>();

		// The first path image anchors the mosaic with a fresh transform of the configured type
		// and never enters the parameter vector.
		transforms.Add(Path[0].IndexCurrent, Transform.FromType(MosaicOptions.TransformType));

		Dictionary<int, int> pathPositions = new Dictionary<int, int>(Path.Count);

		pathPositions.Add(Path[0].IndexCurrent, 0);

		for (int position = 1; position < Path.Count; ++position)
		{
			PathNode node = Path[position];
			ushort indexPrevious = (ushort)node.IndexPrevious;
			ushort indexCurrent = (ushort)node.IndexCurrent;

			pathPositions.Add(indexCurrent, position);
			// The new image starts from a copy of its predecessor's transform; IndexPrevious must
			// already be placed, or the dictionary lookup throws.
			transforms.Add(indexCurrent, (Transform)transforms[indexPrevious].Clone());

			int parameterCount = Transform.FromType(MosaicOptions.TransformType).Parameters.Count;

			// collect matches between images already placed
			List<KeypointMatch> matches = new List<KeypointMatch>();

			foreach (KeyValuePair<int, ReadOnlyDictionary<int, GraphEdge>> sourcePair in Edges)
			{
				int indexSource = sourcePair.Key;
				int positionSource;

				if (!pathPositions.TryGetValue(indexSource, out positionSource))
				{
					continue;
				}

				// Position p owns parameters from (p - 1) * parameterCount, and -1 marks the
				// anchor, which has none; with 4 parameters, position 3 starts at 8.
				int offsetSource = positionSource != 0 ? (positionSource - 1) * parameterCount : -1;

				foreach (KeyValuePair<int, GraphEdge> targetPair in sourcePair.Value)
				{
					int indexTarget = targetPair.Key;
					int positionTarget;

					if (!pathPositions.TryGetValue(indexTarget, out positionTarget))
					{
						continue;
					}

					int offsetTarget = positionTarget != 0 ? (positionTarget - 1) * parameterCount : -1;
					GraphEdge edge = targetPair.Value;

					// Every correspondence becomes one residual term, so the match list is rebuilt
					// each step and grows with every placed image.
					foreach (Correspondence correspondence in edge.Correspondences)
					{
						matches.Add(new KeypointMatch(
							Keypoints[indexSource][correspondence.IndexKeypointSource].Location,
							Keypoints[indexTarget][correspondence.IndexKeypointTarget].Location,
							offsetSource, offsetTarget));
					}
				}
			}

			// build initial parameter vector
			int size = (pathPositions.Count - 1) * parameterCount;

			// size equals position * parameterCount, as one image is placed per step; rotation
			// adds a focal slot, so position 3 with 4 parameters gives 13.
			if (isRotation)
			{
				size++;
			}

			Vector<double> parameters = new DenseVector(size);
			int offset = 0;

			// Path order matches the offsets given to the matches, because Path[i] sits at
			// position i.
			for (int i = 1; i <= position; ++i)
			{
				Transform transform = transforms[Path[i].IndexCurrent];

				transform.Parameters.CopySubVectorTo(parameters, 0, offset, parameterCount);

				offset += parameterCount;
			}

			if (isRotation)
			{
				parameters[size - 1] = FocalLength;
			}

			PairwiseResidualFunction residualFunction =
				new PairwiseResidualFunction(pathPositions, MosaicOptions.TransformType, data.ErrorMetric);
			NonlinearLeastSquaresSolver<KeypointMatch> solver = new NonlinearLeastSquaresSolver<KeypointMatch>();

			solver.MaximumIterations = data.Iterations;

			// The handler and writer are set up before Estimate and torn down after it, so the
			// handler finds an open writer.
			if (DebugUtils.DebugLevel == DebugLevel.Full)
			{
				solver.Iteration += OnSolverIteration;

				debugWriter = new StreamWriter(string.Concat(
					((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path,
					System.IO.Path.DirectorySeparatorChar,
					string.Format(StringTable.Get(8918), position)), false);
			}

			solver.Estimate(residualFunction, matches, EstimationMode.Jacobian, ref parameters);

			if (DebugUtils.DebugLevel == DebugLevel.Full)
			{
				solver.Iteration -= OnSolverIteration;

				debugWriter.Close();
				debugWriter.Dispose();
			}

			// store estimated parameters
			foreach (KeyValuePair<int, int> pair in pathPositions)
			{
				// The anchor keeps its transform; every other placed image, including earlier
				// ones, gets its re-solved block back.
				if (pair.Value != 0)
				{
					parameters.CopySubVectorTo(transforms[pair.Key].Parameters,
						(pair.Value - 1) * parameterCount, 0, parameterCount);
				}
			}

			if (isRotation)
			{
				FocalLength = parameters[size - 1];
			}

			// Stopping comes after the write-back, so the partial result stays consistent; Covered
			// is not advanced for that step.
			if (CheckStop())
			{
				break;
			}

			EventArgs.Covered += 1;

			PerformShowProgress();
		}

		Transforms = new ReadOnlyDictionary<int, Transform>(transforms);
	}

	/// <summary>
	/// Debug hook for each solver iteration: rebuilds the mosaic from the trial parameters and logs
	/// damping, cost change and step.
	/// </summary>
	private void OnSolverIteration(object sender, NonlinearLeastSquaresSolverIterationEventArgs<KeypointMatch> e)
	{
		NonlinearLeastSquaresSolver<KeypointMatch> solver = (NonlinearLeastSquaresSolver<KeypointMatch>)sender;
		PairwiseResidualFunction residualFunction = (PairwiseResidualFunction)e.NonlinearModel;

		// First iteration only: the absolute values of the Jacobian and Hessian are saved as
		// normalized grayscale PNGs named by placed-image count.
		if (e.Iteration == 0)
		{
			Matrix<double> jacobian = e.Jacobian;
			Matrix<double> hessian = e.Hessian;

			if (jacobian != null)
			{
				Picture picture = new Picture(ColorSpace.Gray, BitDepth.Bpp64Floating,
					jacobian.ColumnCount, jacobian.RowCount);
				double[,,] pictureData = picture.Data64Floating;

				for (int row = 0; row < jacobian.RowCount; ++row)
				{
					for (int column = 0; column < jacobian.ColumnCount; ++column)
					{
						pictureData[0, row, column] = System.Math.Abs(jacobian[row, column]);
					}
				}

				picture.Normalize();
				picture.SaveImage(string.Format(string.Concat(
					((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path, StringTable.Get(8951)),
					residualFunction.Metric.Count), SupportedImageFormat.Png, BitDepth.Bpp8);
				picture.Dispose();
			}

			if (hessian != null)
			{
				Picture picture = new Picture(ColorSpace.Gray, BitDepth.Bpp64Floating,
					hessian.ColumnCount, hessian.RowCount);
				double[,,] pictureData = picture.Data64Floating;

				for (int row = 0; row < hessian.RowCount; ++row)
				{
					for (int column = 0; column < hessian.ColumnCount; ++column)
					{
						pictureData[0, row, column] = System.Math.Abs(hessian[row, column]);
					}
				}

				picture.Normalize();
				picture.SaveImage(string.Format(string.Concat(
					((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path, StringTable.Get(8960)),
					residualFunction.Metric.Count), SupportedImageFormat.Png, BitDepth.Bpp8);
				picture.Dispose();
			}
		}

		// current transforms of the images being estimated
		List<PathNode> path = new List<PathNode>();

		// Takes the first Metric.Count path entries; Metric maps an image index to its path
		// position, as used below.
		for (int i = 0; i < residualFunction.Metric.Count; ++i)
		{
			path.Add(Path[i]);
		}

		Dictionary<int, Transform> transforms = new Dictionary<int, Transform>();

		foreach (PathNode node in path)
		{
			Transform transform = Transform.FromType(residualFunction.TransformKind);
			int position = residualFunction.Metric[node.IndexCurrent];

			if (position != 0)
			{
				e.ParametersCurrent.CopySubVectorTo(transform.Parameters,
					(position - 1) * transform.Parameters.Count, 0, transform.Parameters.Count);
			}

			// The anchor keeps the default transform; the drawing is given inverses.
			transforms.Add(node.IndexCurrent, transform.GetInverse());
		}

		double focalLength = residualFunction.TransformKind == TransformType.Rotation
			? e.ParametersCurrent[e.ParametersCurrent.Count - 1]
			: 1d;

		// A mosaic is drawn only at the start or when the trial step lowers the cost.
		if (e.Iteration == 0 || e.ValueNew < e.ValueCurrent)
		{
			GlobalEstimator.DebugDrawMosaic(MosaicOptions, Nodes, Keypoints, Edges, path.AsReadOnly(),
				new ReadOnlyDictionary<int, Transform>(transforms), focalLength, ProjectionSettings,
				residualFunction.Metric.Count, Path.Count, e.Iteration, solver.MaximumIterations);
		}

		// Each iteration logs damping, cost decrease and the step entries, separated but with no
		// trailing separator.
		debugWriter.WriteLine(StringTable.Get(9050), e.Lambda);
		debugWriter.WriteLine(StringTable.Get(9033), e.Lambda);
		debugWriter.WriteLine(StringTable.Get(9082), e.Lambda);
		debugWriter.WriteLine(StringTable.Get(9067), e.ValueCurrent - e.ValueNew);
		debugWriter.Write(StringTable.Get(9063));

		for (int i = 0; i < e.Step.Count; ++i)
		{
			debugWriter.Write(e.Step[i].ToString(StringTable.Get(10194)));

			if (i < e.Step.Count - 1)
			{
				debugWriter.Write(StringTable.Get(9117));
			}
		}

		debugWriter.WriteLine();
		debugWriter.WriteLine(StringTable.Get(9105));
		debugWriter.WriteLine();
	}
}
