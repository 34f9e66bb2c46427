/*
 * Checks the geometry behind stitching without running a job. Each transform type must recover a
 * known mapping from exact point pairs. Focal length must be estimated from homographies of
 * turning views. A rotation transform must survive a matrix round trip at the identity and at a
 * half turn. The spanning-tree path finder must join pictures along their links with the most
 * matches. Malformed mosaic XML must raise SharpStitchException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CalneDor.SharpStitch;
using Xunit;

public class TransformTests
{
	/// <summary>
	/// Six points with w = 1 spread around the origin, not all on one line.
	/// </summary>
	private static readonly Point[] Sources =
	{
		new Point(-100, -80, 1), new Point(120, -60, 1), new Point(90, 110, 1), new Point(-70, 95, 1), new Point(10, 5, 1), new Point(-40, 30, 1)
	};

	[Theory]
	[InlineData(TransformType.Translation)]
	[InlineData(TransformType.Affine)]
	[InlineData(TransformType.Projective)]
	[InlineData(TransformType.Rotation)]
	public void EachTransformTypeRecoversItsOwnMappingFromExactPointPairs(TransformType type)
	{
		// a mapping each type can express: a small rotation about the optical axis does for all but translation
		double angle = type == TransformType.Translation ? 0 : 0.05, focal = 400;
		// Rotation gets a 3D rotation combined with a focal length of 400. The other types get a
		// planar turn of 0.05 rad plus a shift of (25, −12), and Translation's angle of 0 leaves
		// it a pure shift.
		Matrix truth = type == TransformType.Rotation
			? FieldOfView.MultiplyLeftRight(Rotation.GetRotation3EulerMatrix(0.1, 0.02, 0), focal)
			: new Matrix(Math.Cos(angle), -Math.Sin(angle), 25, Math.Sin(angle), Math.Cos(angle), -12, 0, 0, 1);
		List<Point> sources = new List<Point>(), targets = new List<Point>();
		foreach (Point source in Sources)
		{
			// For Rotation, both points of each pair are passed through MultiplyLeftInverse with
			// the focal length before estimation. The other types use pixel coordinates unchanged.
			Point unit = type == TransformType.Rotation ? FieldOfView.MultiplyLeftInverse(source, focal) : source;
			Point mapped = type == TransformType.Rotation
				? FieldOfView.MultiplyLeftInverse(truth.Multiply(source), focal)
				: truth.Multiply(source);
			sources.Add(unit);
			targets.Add(mapped.NormalizeHomogenous());
		}
		Transform transform = Transform.FromType(type);

		Assert.True(transform.Estimate(sources, targets, ErrorMetric.Transfer, 320, 240));

		for (int i = 0; i < sources.Count; i++)
		{
			Point estimated = transform.TransformPoint(sources[i]).NormalizeHomogenous();
			// Agreement is required to three decimal places on the normalized coordinates.
			Assert.Equal(targets[i].X, estimated.X, 3);
			Assert.Equal(targets[i].Y, estimated.Y, 3);
		}
	}

	[Fact]
	public void TheFocalLengthComesBackFromTheHomographiesOfTurningViews()
	{
		double focal = 520;
		// Two different rotations share focal length 520, which the estimate must recover.
		List<Matrix> homographies = new List<Matrix>
		{
			FieldOfView.MultiplyLeftRight(Rotation.GetRotation3EulerMatrix(0.35, 0.05, 0.02), focal),
			FieldOfView.MultiplyLeftRight(Rotation.GetRotation3EulerMatrix(-0.3, 0.1, -0.03), focal)
		};

		double estimate;
		Assert.True(FieldOfView.Estimate(homographies, out estimate));
		Assert.Equal(focal, estimate, 3);
		// A single identity matrix must give no estimate.
		Assert.False(FieldOfView.Estimate(new List<Matrix> { Matrix.Identity }, out estimate));
	}

	[Fact]
	public void ARotationTransformReadsMatricesNearIdentityAndHalfATurn()
	{
		// a rotation times its inverse: the identity, with a trace a little over three
		Matrix identity = Rotation.GetRotation3EulerMatrix(0.5, 0.15, -0.1).Multiply(Rotation.GetRotation3EulerMatrixInverse(0.5, 0.15, -0.1));
		// The exponential vector (π/√2, π/√2, 0) has length √(π²/2 + π²/2) = π, which is a half
		// turn.
		Matrix halfTurn = Rotation.GetRotation3ExponentialMatrix(Math.PI / Math.Sqrt(2), Math.PI / Math.Sqrt(2), 0);
		foreach (Matrix matrix in new[] { identity, halfTurn })
		{
			Transform transform = Transform.FromType(TransformType.Rotation);
			// The matrix goes in through FromMatrix and must come back from ToMatrix equal in the
			// sampled entries to nine decimals.
			transform.FromMatrix(matrix);
			Matrix back = transform.ToMatrix();
			Assert.Equal(matrix.M11, back.M11, 9);
			Assert.Equal(matrix.M12, back.M12, 9);
			Assert.Equal(matrix.M33, back.M33, 9);
		}
	}

	[Fact]
	public void TheSpanningTreePathHangsEachPictureOnItsStrongestLink()
	{
		string file = typeof(TransformTests).Assembly.Location;
		List<GraphNode> nodes = new List<GraphNode>();
		for (int i = 0; i < 4; i++)
			nodes.Add(new GraphNode(i, file, 320, 240));
		// 0-1 and 0-2 hold most matches; 3 matches 2 far better than 1
		int[,] links = { { 0, 1, 10 }, { 0, 2, 9 }, { 1, 3, 2 }, { 2, 3, 8 } };
		// Each link is stored only once, under its first index, and the number of dummy
		// correspondences it gets is its weight.
		Dictionary<int, Dictionary<int, GraphEdge>> edges = new Dictionary<int, Dictionary<int, GraphEdge>>();
		for (int l = 0; l < links.GetLength(0); l++)
		{
			List<Correspondence> matches = new List<Correspondence>();
			for (int m = 0; m < links[l, 2]; m++)
				matches.Add(new Correspondence(m, m));
			if (!edges.ContainsKey(links[l, 0]))
				edges.Add(links[l, 0], new Dictionary<int, GraphEdge>());
			edges[links[l, 0]].Add(links[l, 1], new GraphEdge(links[l, 0], links[l, 1], matches.AsReadOnly(), Transform.FromType(TransformType.Translation)));
		}
		Dictionary<int, ReadOnlyDictionary<int, GraphEdge>> readOnlyEdges = new Dictionary<int, ReadOnlyDictionary<int, GraphEdge>>();
		foreach (KeyValuePair<int, Dictionary<int, GraphEdge>> pair in edges)
			readOnlyEdges.Add(pair.Key, new ReadOnlyDictionary<int, GraphEdge>(pair.Value));

		IList<PathNode> path = PathFinder.FromType(PathFinderType.SpanningTree).GetPath(nodes.AsReadOnly(), new ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>>(readOnlyEdges));

		// Picture 1 joins on 0 (10 matches) and picture 2 on 0 (9). Picture 3 joins on 2 (8)
		// rather than on 1 (2).
		Assert.Equal(new[] { 0, 1, 2, 3 }, path.Select(node => node.IndexCurrent));
		Assert.Equal(2, path[3].IndexPrevious);

		Correspondence none = null;
		// Separate Correspondence instances with the same pair compare equal, and comparing with
		// null does not throw.
		Assert.True(none == null && new Correspondence(1, 2) != none && new Correspondence(1, 2) == new Correspondence(1, 2));
	}

	/// <summary>
	/// The inputs have a wrong root, a root with no options, an unknown transform type, and a node
	/// whose picture file does not exist.
	/// </summary>
	[Theory]
	[InlineData("<Other />")]
	[InlineData("<SharpStitch_PhotoMosaic />")]
	[InlineData("<SharpStitch_PhotoMosaic><MosaicOptions transformType='Sideways' /></SharpStitch_PhotoMosaic>")]
	[InlineData("<SharpStitch_PhotoMosaic><MosaicOptions transformType='Rotation' /><Nodes><GraphNode index='0' path='/no/such.png' pictureWidth='10' pictureHeight='10' /></Nodes></SharpStitch_PhotoMosaic>")]
	public void ABadJobFileRaisesSharpStitchException(string xml)
	{
		XmlDocument document = new XmlDocument();
		document.LoadXml(xml);
		Assert.Throws<SharpStitchException>(() => Mosaic.FromXml(document.DocumentElement));
	}
}
