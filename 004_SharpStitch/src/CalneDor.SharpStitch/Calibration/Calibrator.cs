using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ComponentOwl.Core;
using ComponentOwl.Core.Collections;
using ComponentOwl.Core.Jobs;
using CalneDor.Core.Math;
using CalneDor.Core.Pictures;
using CalneDor.Core.Pictures.ColorManagement;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Double.Factorization;
using MathNet.Numerics.LinearAlgebra;

namespace CalneDor.SharpStitch
{
	/// <summary>
	/// Calibrates effective sensor gain factors for mosaic images.
	/// </summary>
	public sealed class Calibrator : Job
	{
		/// <summary>
		/// Scale of the luminance difference term.
		/// </summary>
		private const double M = 10;

		/// <summary>
		/// Scale of the gain term.
		/// </summary>
		private const double N = 0.1;

		/// <summary>
		/// Focal length of the source that produced the input images (in millimeters).
		/// </summary>
		private readonly double focalLength;

		/// <summary>
		/// Nodes of mosaic graph containing pictures obtained from the supported source.
		/// </summary>
		private readonly ReadOnlyCollection<GraphNode> nodes;

		/// <summary>
		/// <para>Each key is index of graph node.</para>
		/// <para>Each value is a collection of edges associated with key node.</para>
		/// </summary>
		private readonly ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>> edges;

		/// <summary>
		/// Nodes of path between furthest graph nodes.
		/// </summary>
		private readonly ReadOnlyCollection<PathNode> furthestNodesPath;

		/// <summary>
		/// <para>Each key is index of graph node.</para>
		/// <para>Each value is transformation of associated node.</para>
		/// </summary>
		private readonly ReadOnlyDictionary<int, Transform> inverseTransforms;

		/// <summary>
		/// Parameters used by Calibrator.
		/// </summary>
		public CalibrationParameters CalibrationParameters
		{
			get { return calibrationParameters; }
		}

		/// <summary>
		/// Parameters used by Calibrator.
		/// </summary>
		private CalibrationParameters calibrationParameters = new CalibrationParameters();

		/// <summary>
		/// Initializes a new instance of the <see cref="Calibrator"/> class.
		/// </summary>
		/// <param name="focalLength">
		/// Focal length of the source that produced the input images (in millimeters).
		/// </param>
		/// <param name="nodes">Nodes of mosaic graph.</param>
		/// <param name="edges">Edges of mosaic graph.</param>
		/// <param name="furthestNodesPath">Nodes of path between furthest graph nodes.</param>
		/// <param name="inverseTransforms">Inverse transformations of graph nodes.</param>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <para><paramref name="focalLength"/> is not a valid focal length.</para>
		/// </exception>
		/// <exception cref="ArgumentNullException">
		/// <para>Argument <paramref name="nodes"/> is a null reference.</para>
		/// <para>-or-</para>
		/// <para>Argument <paramref name="edges"/> is a null reference.</para>
		/// <para>-or-</para>
		/// <para>Argument <paramref name="furthestNodesPath"/> is a null reference.</para>
		/// <para>-or-</para>
		/// <para>Argument <paramref name="inverseTransforms"/> is a null reference.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <para>Argument <paramref name="nodes"/> is an empty collection.</para>
		/// <para>-or-</para>
		/// <para>Argument <paramref name="edges"/> is an empty collection.</para>
		/// <para>-or-</para>
		/// <para>Argument <paramref name="furthestNodesPath"/> is an empty collection.</para>
		/// <para>-or-</para>
		/// <para>Argument <paramref name="inverseTransforms"/> is an empty collection.</para>
		/// </exception>
		public Calibrator(double focalLength,
			ReadOnlyCollection<GraphNode> nodes,
			ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>> edges,
			ReadOnlyCollection<PathNode> furthestNodesPath,
			ReadOnlyDictionary<int, Transform> inverseTransforms)
		{
			// Focal length must pass FieldOfView.IsValidFocalLength, and every collection must be
			// non-empty.
			Checks.CheckTrue(FieldOfView.IsValidFocalLength(focalLength), "focalLength");
			Checks.CheckCollection(nodes, "nodes");
			Checks.CheckCollection(edges, "edges");
			Checks.CheckCollection(furthestNodesPath, "furthestNodesPath");
			Checks.CheckCollection(inverseTransforms, "inverseTransforms");

			this.focalLength = focalLength;
			this.nodes = nodes;
			this.edges = edges;
			this.furthestNodesPath = furthestNodesPath;
			this.inverseTransforms = inverseTransforms;
		}

		#region Public Methods

		/// <summary>
		/// Applies calibrated effective sensor gain factor to a mosaic image.
		/// </summary>
		/// <param name="indexNode">Index of graph node associated with picture to convert.</param>
		/// <param name="picture">
		/// Picture to convert. <see cref="BitDepth"/> of picture must equal to
		/// <see cref="BitDepth.Bpp16"/>. <see cref="Picture.ColorSpace"/> of picture must equal to
		/// <see cref="ColorSpace.Rgb"/>.
		/// </param>
		/// <param name="calibrationParameters">Parameters used by Calibrator.</param>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <paramref name="indexNode"/> is a negative number.
		/// </exception>
		/// <exception cref="ArgumentNullException">
		/// <para>Argument <paramref name="picture"/> is a null reference.</para>
		/// <para>-or-</para>
		/// <para>Argument <paramref name="calibrationParameters"/> is a null reference.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <para>Argument <paramref name="picture"/> has unsupported ColorSpace.</para>
		/// <para>-or-</para>
		/// <para>Argument <paramref name="picture"/> has unsupported BitDepth.</para>
		/// </exception>
		public static void CalibratePicture(int indexNode, Picture picture,
			CalibrationParameters calibrationParameters)
		{
			Checks.CheckTrue(indexNode >= 0, "indexNode");
			Checks.CheckNotNull(picture, "picture");
			Checks.CheckEqual(picture.ColorSpace, ColorSpace.Rgb, "Argument 'picture' has unsupported ColorSpace.",
				"Instance of Calibrator only supports pictures in YCbCr color space.");
			Checks.CheckEqual(picture.BitDepth, BitDepth.Bpp16, "Argument 'picture' has unsupported BitDepth.",
				"Instance of Calibrator only supports pictures with 16 bits depth.");
			Checks.CheckNotNull(calibrationParameters, "calibrationParameters");

			double gain;
			// Nodes without a computed gain are left unchanged. This includes every node when gain
			// calibration was disabled.
			if (!calibrationParameters.Gains.TryGetValue(indexNode, out gain))
				return;

			ApplyGain(picture, gain);
		}

		/// <summary>
		/// Calibrates effective sensor gain factors for mosaic images.
		/// </summary>
		protected override void Run()
		{
			// On success Result is left as it is; a rank-deficient system sets Cancelled and keeps
			// the previous gains.
			Checks.CheckNotNull(EventArgs, "EventArgs");
			Checks.CheckType(EventArgs.Data, typeof(CalibratorData),
				"Calibrator only works with CalibratorData.");

			CalibratorData data = (CalibratorData)EventArgs.Data;

			// Exit, if gain compensation is disabled.
			if ((data.CalibrationOptions & CalibrationOptions.Gain) != CalibrationOptions.Gain)
				return;

			// Compute effective sensor gain factors inverse to
			// overlapping areas' average luminances.
			if (!ComputeGains(data.GainCompensationPreScalingFactor))
				EventArgs.Result = new JobResult(JobResultType.Cancelled);
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Applies effective sensor gain to luminance channel of picture.
		/// </summary>
		private static void ApplyGain(Picture picture, double gain)
		{
			// Only luma is scaled: each pixel goes from RGB to YCbCr, V1 is multiplied by the gain
			// and rounded, then converted back. Example: gain 1.1 turns a luma of 40000 into
			// 44000, with Cb and Cr kept.
			ColorSpaceTransformDelegate16 rgbToIntermediateDelegate, intermediateToYCbCrDelegate;
			ColorSpaceTransform.CreateTransformDelegates16(ColorSpace.Rgb, ColorSpace.YCbCr,
				out rgbToIntermediateDelegate, out intermediateToYCbCrDelegate);

			ColorSpaceTransformDelegate16 yCbCrToIntermediateDelegate, intermediateToRgbDelegate;
			ColorSpaceTransform.CreateTransformDelegates16(ColorSpace.YCbCr, ColorSpace.Rgb,
				out yCbCrToIntermediateDelegate, out intermediateToRgbDelegate);

			ColorVector16 colorVectorIn = new ColorVector16();
			ColorVector16 colorVectorOut = new ColorVector16();
			ColorVector16 colorVectorBuffer = new ColorVector16();

			ushort[,,] data = picture.Data16;

			for (int y = 0; y < picture.Height; y++)
				for (int x = 0; x < picture.Width; x++)
				{
					colorVectorIn.V1 = data[0, y, x];
					colorVectorIn.V2 = data[1, y, x];
					colorVectorIn.V3 = data[2, y, x];

					rgbToIntermediateDelegate(colorVectorIn, ref colorVectorOut);
					intermediateToYCbCrDelegate(colorVectorOut, ref colorVectorBuffer);
					colorVectorBuffer.V1 = (int)Math.Round(colorVectorBuffer.V1 * gain);
					yCbCrToIntermediateDelegate(colorVectorBuffer, ref colorVectorOut);
					intermediateToRgbDelegate(colorVectorOut, ref colorVectorIn);

					// Scaled luma can leave the RGB range, hence the clamp after converting back.
					data[0, y, x] = (ushort)Math.Min(Math.Max(colorVectorIn.V1, 0), ushort.MaxValue);
					data[1, y, x] = (ushort)Math.Min(Math.Max(colorVectorIn.V2, 0), ushort.MaxValue);
					data[2, y, x] = (ushort)Math.Min(Math.Max(colorVectorIn.V3, 0), ushort.MaxValue);
				}
		}

		/// <summary>
		/// Computes effective sensor gain factors inverse to
		/// overlapping areas' average luminances.
		/// </summary>
		private bool ComputeGains(double gainCompensationPreScalingFactor)
		{
			int[] indexNodes = null;
			int[] indexConnections = null;
			int[] indexConnectedNodes = null;

			int nodeCount = nodes.Count;
			CalneDor.SharpStitch.Mosaic.GetInversePath(
				nodeCount, furthestNodesPath, out indexNodes, out indexConnections,
				out indexConnectedNodes);

			// Only nodes on the furthest-nodes path, as current or previous, take part; edges with
			// either end outside this set are skipped, so other nodes get no gain.
			HashSet<int> overlappingNodes = new HashSet<int>();
			foreach (PathNode pathNode in furthestNodesPath)
			{
				overlappingNodes.Add(pathNode.IndexCurrent);
				overlappingNodes.Add(pathNode.IndexPrevious);
			}

			List<NodePair> data = new List<NodePair>();

			#region Calculate average luminances of overlapping areas

			// Create transformation delegates.
			ColorSpaceTransformDelegate8 rgbToIntermediateDelegate, intermediateToYCbCrDelegate;
			ColorSpaceTransform.CreateTransformDelegates8(ColorSpace.Rgb, ColorSpace.YCbCr,
				out rgbToIntermediateDelegate, out intermediateToYCbCrDelegate);

			ColorVector8 rgb1 = new ColorVector8(), rgb2 = new ColorVector8(),
				ycbcr1 = new ColorVector8(), ycbcr2 = new ColorVector8(),
				intermediate = new ColorVector8();

			foreach (KeyValuePair<int, ReadOnlyDictionary<int, GraphEdge>> pair in edges)
			{
				int currentIndexNode = pair.Key;
				ReadOnlyDictionary<int, GraphEdge> currentEdges = pair.Value;
				if (!overlappingNodes.Contains(currentIndexNode))
					continue;

				foreach (KeyValuePair<int, GraphEdge> pair2 in currentEdges)
				{
					int connectedIndexNode = pair2.Key;
					if (!overlappingNodes.Contains(connectedIndexNode))
						continue;

					#region Add valid intensities of luminance to input data

					// Both pictures are created for every edge at the pre-scaled size with 8-bit
					// depth, and disposed once the edge is measured.
					Picture pictureCurrentNode = nodes[currentIndexNode]
						.CreatePicture(gainCompensationPreScalingFactor, BitDepth.Bpp8);
					Picture pictureConnectedNode = nodes[connectedIndexNode]
						.CreatePicture(gainCompensationPreScalingFactor, BitDepth.Bpp8);

					byte[,,] currentData = pictureCurrentNode.Data8;
					byte[,,] connectedData = pictureConnectedNode.Data8;
					int currentWidth = pictureCurrentNode.Width;
					int currentHeight = pictureCurrentNode.Height;
					int connectedWidth = pictureConnectedNode.Width;
					int connectedHeight = pictureConnectedNode.Height;

					int validPixelCount = 0;
					int sum = 0;
					int sumConnected = 0;

					Transform currentTransform = nodes[currentIndexNode].TransformImageCanvas;
					Transform inverseCurrentTransform = currentTransform.GetInverse();
					Transform inverseCurrentCylindrical = inverseTransforms[currentIndexNode];
					Transform inverseConnectedCylindrical = inverseTransforms[connectedIndexNode];

					Matrix mcurrent = inverseCurrentCylindrical.GetInverse().ToMatrix();
					Matrix mconnected = inverseConnectedCylindrical.ToMatrix();
					mconnected = FieldOfView.MultiplyLeftRight(mconnected.Multiply(mcurrent), focalLength);

					for (int y = 0; y < currentHeight; y++)
					{
						for (int x = 0; x < currentWidth; x++)
						{
							// Pixel positions are divided by the pre-scaling factor before
							// transforming and multiplied back afterwards, so the transforms work
							// in full-resolution coordinates. Example: factor 0.25 maps x=100 to
							// 400 and back.
							double currentX = (x) / gainCompensationPreScalingFactor;
							double currentY = (y) / gainCompensationPreScalingFactor;

							Point point = currentTransform.TransformPoint(
								new Point(currentX, currentY, 1));
							point = mconnected.Multiply(point);
							point = point.NormalizeHomogenous();
							point = inverseCurrentTransform.TransformPoint(point);

							int connectedX = (int)Math.Round(point.X * gainCompensationPreScalingFactor);
							int connectedY = (int)Math.Round(point.Y * gainCompensationPreScalingFactor);
							// Samples landing outside the connected picture are skipped.
							if (connectedX < 0 || connectedY < 0 ||
								connectedX >= connectedWidth ||
								connectedY >= connectedHeight)
								continue;

							rgb1.V1 = currentData[0, y, x];
							rgb1.V2 = currentData[1, y, x];
							rgb1.V3 = currentData[2, y, x];

							rgb2.V1 = connectedData[0, connectedY, connectedX];
							rgb2.V2 = connectedData[1, connectedY, connectedX];
							rgb2.V3 = connectedData[2, connectedY, connectedX];

							// A 0 or 0xFF in any channel of either sample excludes the pair, so
							// black or saturated channels never enter the averages.
							if (rgb1.V1 == 0 || rgb1.V1 == 0xFF ||
								rgb1.V2 == 0 || rgb1.V2 == 0xFF ||
								rgb1.V3 == 0 || rgb1.V3 == 0xFF ||
								rgb2.V1 == 0 || rgb2.V1 == 0xFF ||
								rgb2.V2 == 0 || rgb2.V2 == 0xFF ||
								rgb2.V3 == 0 || rgb2.V3 == 0xFF)
								continue;

							rgbToIntermediateDelegate(rgb1, ref intermediate);
							intermediateToYCbCrDelegate(intermediate, ref ycbcr1);

							rgbToIntermediateDelegate(rgb2, ref intermediate);
							intermediateToYCbCrDelegate(intermediate, ref ycbcr2);

							// Luma is at most 255 per sample, so the int sums hold up to about 8.4
							// million samples (2,147,483,647 / 255).
							sum += ycbcr1.V1;
							sumConnected += ycbcr2.V1;
							validPixelCount++;
						}
					}

					// Edges without a valid sample are dropped, which also keeps NodePair's rule
					// that weight is positive. OffsetX is the current node's average luma, OffsetY
					// the connected node's, and Weight the sample count.
					if (validPixelCount > 0)
						data.Add(new NodePair(currentIndexNode, connectedIndexNode,
							sum / (double)validPixelCount, sumConnected / (double)validPixelCount,
							validPixelCount));

					pictureCurrentNode.Dispose();
					pictureConnectedNode.Dispose();

					#endregion
				}
			}

			#endregion

			#region Solve for gains using linear least squares

			// Find mapping from index of graph node to index of corresponding element in vector.
			Dictionary<int, int> mapIndices = new Dictionary<int, int>(data.Count);
			// Each node seen in data gets a dense column in first-seen order; nodes absent from
			// data have no unknown and receive no gain.
			foreach (NodePair pair in data)
			{
				if (!mapIndices.ContainsKey(pair.FromNode))
					mapIndices.Add(pair.FromNode, mapIndices.Count);
				if (!mapIndices.ContainsKey(pair.ToNode))
					mapIndices.Add(pair.ToNode, mapIndices.Count);
			}

			// Each pair contributes two equations.
			int dataCount = data.Count << 1;
			Matrix<double> matrixM = new DenseMatrix(dataCount, mapIndices.Count);
			Vector<double> vectorB = new DenseVector(dataCount);

			// With M = 10 and N = 0.1, the gain term weighs 1/N² = 100 against 1/M² = 0.01 for the
			// luminance term, pulling each FromNode gain strongly toward 1.
			double mSquared = M * M;
			double nSquared = N * N;

			int row = 0;
			foreach (NodePair pair in data)
			{
				int indexA = mapIndices[pair.FromNode];
				int indexB = mapIndices[pair.ToNode];

				int size = pair.Weight;
				double A = pair.OffsetX;
				double B = pair.OffsetY;
				// The two rows are the zero-gradient conditions of NodePair's cost with
				// sigmaLuminance = M and sigmaGain = N, for gain g of FromNode and h of ToNode:
				// w*(A²/M² + 1/N²)*g - w*A*B/M²*h = w/N², and -w*A*B/M²*g + w*B²/M²*h = 0.
				// Example: w=100, A=120, B=100 gives rows (24400, -12000 | 10000) and (-12000,
				// 10000 | 0).
				matrixM[row, indexA] = (size) * (A * A * nSquared + mSquared) / (mSquared * nSquared);
				matrixM[row, indexB] = -(size) * A * B / mSquared;
				vectorB[row] = size / nSquared;
				row++;
				matrixM[row, indexA] = -(size) * A * B / mSquared;
				matrixM[row, indexB] = (size) * B * B / mSquared;
				vectorB[row] = 0;
				row++;
			}

			var svdDecomposition = matrixM.Svd(true);
			// If the rank is below the number of unknowns, no unique solution exists and Gains
			// keeps its previous value.
			if (svdDecomposition.Rank < mapIndices.Count)
				return false;

			Vector<double> deltaGain = new DenseVector(mapIndices.Count);
			// This is the least-squares solution of matrixM * g = vectorB; each entry is used
			// directly as the node's gain.
			svdDecomposition.Solve(vectorB, deltaGain);
			Dictionary<int, double> gains = new Dictionary<int, double>();
			foreach (KeyValuePair<int, int> pair in mapIndices)
			{
				int indexNode = pair.Key;
				int i = pair.Value;
				gains.Add(indexNode, deltaGain[i]);
			}

			// All gains are replaced at once, keyed by graph node index.
			calibrationParameters.Gains = new ReadOnlyDictionary<int, double>(gains);

			#endregion
			return true;
		}

		#endregion
	}
}

#region Other Classes

/// <summary>
/// Represents average luminances of the overlapping area of two graph nodes.
/// </summary>
sealed class NodePair
{
	public int FromNode
	{
		get { return fromNode; }
	}
	public int ToNode
	{
		get { return toNode; }
	}
	public double OffsetX
	{
		get { return offsetX; }
	}
	public double OffsetY
	{
		get { return offsetY; }
	}
	public int Weight
	{
		get { return weight; }
	}

	readonly int fromNode;
	readonly int toNode;
	readonly double offsetX;
	readonly double offsetY;
	readonly int weight;

	/// <summary>
	/// Node indices must be non-negative and weight positive; both offsets must pass CheckDouble.
	/// </summary>
	public NodePair(int fromNode, int toNode, double offsetX, double offsetY, int weight)
	{
		Checks.CheckTrue(fromNode >= 0, "a");
		Checks.CheckTrue(toNode >= 0, "b");
		Checks.CheckDouble(offsetX, "i");
		Checks.CheckDouble(offsetY, "j");
		Checks.CheckTrue(weight > 0, "size");

		this.fromNode = fromNode;
		this.toNode = toNode;
		this.offsetX = offsetX;
		this.offsetY = offsetY;
		this.weight = weight;
	}

	/// <summary>
	/// Computes the cost of the specified gains of both nodes.
	/// </summary>
	public void ComputeCost(double gainFrom, double gainTo, double sigmaLuminance,
		double sigmaGain, ref double cost)
	{
		Checks.CheckDouble(gainFrom, "gainFrom");
		Checks.CheckDouble(gainTo, "gainTo");
		Checks.CheckDouble(sigmaLuminance, "sigmaLuminance");
		Checks.CheckDouble(sigmaGain, "sigmaGain");

		// Cost = 0.5*w*((g*A - h*B)²/σL² + (1-g)²/σG²); only the FromNode gain is pulled toward 1.
		// Example: w=100, A=120, B=100, g=h=1, σL=10, σG=0.1 gives 0.5*100*(400/100) = 200.
		cost = 0.5 * weight * (MathUtils.Sqr((gainFrom * offsetX - gainTo * offsetY) / sigmaLuminance) +
			MathUtils.Sqr((1.0 - gainFrom) / sigmaGain));
	}

	/// <summary>
	/// Computes the gradient of the cost with respect to the gains of both nodes.
	/// </summary>
	public void ComputeGradient(double gainFrom, double gainTo, double sigmaLuminance,
		double sigmaGain, ref double gradientFrom, ref double gradientTo)
	{
		Checks.CheckDouble(gainFrom, "gainFrom");
		Checks.CheckDouble(gainTo, "gainTo");
		Checks.CheckDouble(sigmaLuminance, "sigmaLuminance");
		Checks.CheckDouble(sigmaGain, "sigmaGain");

		// These are the partial derivatives of the cost above with respect to gainFrom and gainTo.
		// They vanish exactly where the rows Calibrator builds hold.
		gradientFrom = weight * (gainFrom * offsetX - gainTo * offsetY) * offsetX /
			MathUtils.Sqr(sigmaLuminance) - weight * (1.0 - gainFrom) / MathUtils.Sqr(sigmaGain);
		gradientTo = weight * (gainFrom * offsetX - gainTo * offsetY) * -offsetY /
			MathUtils.Sqr(sigmaLuminance);
	}
}

/// <summary>
/// Residual form of the same cost: each pair gives two residuals whose squares sum to twice
/// NodePair's cost with sigmaLuminance = M and sigmaGain = N.
/// </summary>
sealed class CalibrationModel : INonlinearModel<NodePair>
{
	private const double M = 10;
	private const double N = 0.1;

	#region INonlinearModel<NodePair> Members

	int INonlinearModel<NodePair>.GetVectorSize(IList<NodePair> collectionF)
	{
		int vectorSize = collectionF.Count << 1;
		return vectorSize;
	}

	void INonlinearModel<NodePair>.GetResidual(IList<NodePair> collectionF,
		Vector<double> parameters, ref Vector<double> residual)
	{
		int row = 0;
		foreach (NodePair pair in collectionF)
		{
			double sizef = Math.Sqrt(pair.Weight);

			// Parameters are indexed by raw node index, without the dense mapping used in
			// Calibrator, so the parameter vector must cover the largest node index.
			double lambdaF = parameters[pair.FromNode];
			double lambdaG = parameters[pair.ToNode];
			residual[row] = sizef * (lambdaF * pair.OffsetX - lambdaG * pair.OffsetY) / M;
			residual[row + 1] = sizef * (1 - lambdaF) / N;
			row += 2;
		}
	}

	void INonlinearModel<NodePair>.GetJacobian(IList<NodePair> collectionF,
		Vector<double> parameters, ref Matrix<double> m)
	{
		// The matrix is cleared first because only the entries for each pair's own nodes are set
		// below.
		m.Clear();
		int row = 0;
		foreach (NodePair pair in collectionF)
		{
			double sizef = Math.Sqrt(pair.Weight);

			int fromNode = pair.FromNode;
			int toNode = pair.ToNode;
			m[row, fromNode] = sizef * pair.OffsetX / M;
			m[row, toNode] = sizef * (-pair.OffsetY) / M;
			// The second residual depends only on the FromNode gain, so its ToNode derivative is
			// zero.
			m[row + 1, fromNode] = sizef * (-1) / N;
			m[row + 1, toNode] = 0;

			row += 2;
		}
	}

	void INonlinearModel<NodePair>.GetHessianGradient(IList<NodePair> collectionF, Vector<double> residual,
		Vector<double> parameters, ref Matrix<double> hessian, ref Vector<double> gradient)
	{
		throw new System.NotSupportedException();
	}

	void INonlinearModel<NodePair>.GetCovariance(Vector<double> p, ref Vector<double> c)
	{
		for (int i = 0; i < c.Count; i++)
			c[i] = 1.0;
	}

	#endregion
}

#endregion
