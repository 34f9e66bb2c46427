/*
 * Planar projection, kept as a stateless singleton. A space point is divided by its W component
 * and scaled by the focal length, and the inverse turns a canvas point back into a direction with
 * W = 1. The deformation factor bounds both axes by the same angle.
 */
using System;
using System.Drawing;
using ComponentOwl.Core;
using CalneDor.SharpStitch;
using Point = CalneDor.SharpStitch.Point;

internal sealed class PlanarProjection : Projection
{
	private PlanarProjection()
	{
	}

	public static PlanarProjection Instance
	{
		get
		{
			return PlanarProjection.instance;
		}
	}

	public override ProjectionType Type
	{
		get
		{
			return ProjectionType.Planar;
		}
	}

	public override Point ProjectPointForward(Point pSpace, double focalLength)
	{
		var result = Point.Empty;

		// Perspective division by W: (1, 2, 4) with focal length 1000 gives (250, 500, 1). A W of
		// zero yields infinite or NaN values.
		result.X = pSpace.X / pSpace.W;
		result.Y = pSpace.Y / pSpace.W;
		result.W = 1;

		result.X *= focalLength;
		result.Y *= focalLength;

		return result;
	}

	public override Point ProjectPointInverse(Point pCanvas, double focalLength)
	{
		var result = Point.Empty;

		pCanvas.X /= focalLength;
		pCanvas.Y /= focalLength;

		// The result is a direction at depth W = 1 and is not scaled to unit length.
		result.X = pCanvas.X;
		result.Y = pCanvas.Y;
		result.W = 1;

		return result;
	}

	public override Size GetMaximumCanvasSize(double focalLength, double deformationFactor)
	{
		Checks.CheckTrue(FieldOfView.IsValidFocalLength(focalLength), "focalLength");
		Checks.CheckTrue(Projection.IsValidDeformationFactor(deformationFactor), "deformationFactor");

		var fov = this.GetMaximumFov(deformationFactor);

		// Example: factor 2 gives a half-angle of π/4, so tan is 1 and focal length 1000 yields a
		// 2000 × 2000 canvas; factor 4 gives 3464 × 3464.
		return new Size
		(
			(int)Math.Floor(2.0 * Math.Tan(fov.Horizontal * 0.5) * focalLength),
			(int)Math.Floor(2.0 * Math.Tan(fov.Vertical * 0.5) * focalLength)
		);
	}

	public override FieldOfView GetMaximumFov(double deformationFactor)
	{
		Checks.CheckTrue(Projection.IsValidDeformationFactor(deformationFactor), "deformationFactor");

		// Both axes share the half-angle acos(sqrt(1/d)), so the maximum field of view is square
		// in angle.
		double fovPlanar = Math.Acos(Math.Sqrt(1.0 / deformationFactor));
		return new FieldOfView(fovPlanar * 2.0, fovPlanar * 2.0);
	}

	private static readonly PlanarProjection instance = new PlanarProjection();
}
