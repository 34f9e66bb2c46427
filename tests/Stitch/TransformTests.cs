using System;
using System.Collections.Generic;
using System.Xml;
using CalneDor.SharpStitch;
using Xunit;

public class TransformTests
{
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
		Matrix truth = type == TransformType.Rotation
			? FieldOfView.MultiplyLeftRight(Rotation.GetRotation3EulerMatrix(0.1, 0.02, 0), focal)
			: new Matrix(Math.Cos(angle), -Math.Sin(angle), 25, Math.Sin(angle), Math.Cos(angle), -12, 0, 0, 1);
		List<Point> sources = new List<Point>(), targets = new List<Point>();
		foreach (Point source in Sources)
		{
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
			Assert.Equal(targets[i].X, estimated.X, 3);
			Assert.Equal(targets[i].Y, estimated.Y, 3);
		}
	}

	[Fact]
	public void TheFocalLengthComesBackFromTheHomographiesOfTurningViews()
	{
		double focal = 520;
		List<Matrix> homographies = new List<Matrix>
		{
			FieldOfView.MultiplyLeftRight(Rotation.GetRotation3EulerMatrix(0.35, 0.05, 0.02), focal),
			FieldOfView.MultiplyLeftRight(Rotation.GetRotation3EulerMatrix(-0.3, 0.1, -0.03), focal)
		};

		double estimate;
		Assert.True(FieldOfView.Estimate(homographies, out estimate));
		Assert.Equal(focal, estimate, 3);
		Assert.False(FieldOfView.Estimate(new List<Matrix> { Matrix.Identity }, out estimate));
	}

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
