using System;
using System.Drawing;
using ComponentOwl.Core;
using CalneDor.SharpStitch;
using Point = CalneDor.SharpStitch.Point;

/// <summary>
/// The Mercator projection: the longitude goes across and the Mercator latitude, ln(tan(π/4 + θ/2)), up,
/// so that small areas keep their shape.
/// </summary>
internal sealed class MercatorProjection : Projection
{
	/// <summary>
	/// Private, so the shared Instance is the only object.
	/// </summary>
	private MercatorProjection()
	{
	}

	public static MercatorProjection Instance
	{
		get
		{
			return MercatorProjection.instance;
		}
	}

	public override ProjectionType Type
	{
		get
		{
			return ProjectionType.Mercator;
		}
	}

	public override Point ProjectPointForward(Point pSpace, double focalLength)
	{
		var result = Point.Empty;
		Projection.ToSphericalCoordinates(pSpace, out var phi, out var theta);
		result.X = phi * focalLength;
		// asinh(tan θ) equals ln(tan(π/4 + θ/2)). For example, θ = π/4 gives asinh(1) ≈ 0.8814,
		// which is 881.4 at focal length 1000. It grows without bound as θ nears ±π/2.
		result.Y = Asinh(Math.Tan(theta)) * focalLength;
		// W = 1 keeps the canvas point homogeneous for NormalizeHomogenous.
		result.W = 1;
		return result;
	}

	public override Point ProjectPointInverse(Point pCanvas, double focalLength)
	{
		var phi = pCanvas.X / focalLength;
		// atan(sinh(y)) undoes asinh(tan θ) for θ in (-π/2, π/2).
		var theta = Math.Atan(Math.Sinh(pCanvas.Y / focalLength));
		return Projection.FromSphericalCoordinates(phi, theta);
	}

	public override Size GetMaximumCanvasSize(double focalLength, double deformationFactor)
	{
		Checks.CheckTrue(FieldOfView.IsValidFocalLength(focalLength), "focalLength");
		Checks.CheckTrue(Projection.IsValidDeformationFactor(deformationFactor), "deformationFactor");
		var fov = this.GetMaximumFov(deformationFactor);
		// The height covers ±half the vertical field, hence twice the Mercator value of the half
		// angle. A vertical field of π/2 gives about 1.763 × focal length, floored.
		return new Size
		(
			(int)Math.Floor(fov.Horizontal * focalLength),
			(int)Math.Floor(2.0 * Asinh(Math.Tan(fov.Vertical * 0.5)) * focalLength)
		);
	}

	/// <summary>
	/// Gets the field of view of the horizontal cylinder, whose scale grows with the latitude as this one's does.
	/// </summary>
	public override FieldOfView GetMaximumFov(double deformationFactor)
	{
		return CylindricalHorizontalProjection.Instance.GetMaximumFov(deformationFactor);
	}

	/// <summary>
	/// Uses ln(x + √(x² + 1)). It is odd, and Asinh(0) is 0.
	/// </summary>
	private static double Asinh(double value)
	{
		return Math.Log(value + Math.Sqrt(value * value + 1));
	}

	private static readonly MercatorProjection instance = new MercatorProjection();
}
