/*
 * Vertical cylindrical projection, the horizontal one with its axes swapped and kept as a
 * stateless singleton. The tangent of azimuth maps to canvas X and elevation maps linearly to
 * canvas Y, both scaled by the focal length. Its vertical field of view is fixed at π, while the
 * horizontal extent depends on the deformation factor.
 */
using System;
using System.Drawing;
using ComponentOwl.Core;
using CalneDor.SharpStitch;
using Point = CalneDor.SharpStitch.Point;

internal sealed class CylindricalVerticalProjection : Projection
{
	private CylindricalVerticalProjection()
	{
	}

	public static CylindricalVerticalProjection Instance
	{
		get
		{
			return CylindricalVerticalProjection.instance;
		}
	}

	public override ProjectionType Type
	{
		get
		{
			return ProjectionType.CylindricalVertical;
		}
	}

	public override Point ProjectPointForward(Point pSpace, double focalLength)
	{
		var result = Point.Empty;

		Projection.ToSphericalCoordinates(pSpace, out var phi, out var theta);

		result.X = Math.Tan(phi);
		// Elevation comes from asin, so Y stays within ±(π/2)·focalLength, which matches the
		// vertical FOV of π.
		result.Y = theta;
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

		// Inverse of the forward step: atan recovers the azimuth, while Y divided by the focal
		// length is the elevation directly.
		var phi = Math.Atan(pCanvas.X);
		var theta = pCanvas.Y;

		result = Projection.FromSphericalCoordinates(phi, theta);

		return result;
	}

	public override Size GetMaximumCanvasSize(double focalLength, double deformationFactor)
	{
		Checks.CheckTrue(FieldOfView.IsValidFocalLength(focalLength), "focalLength");
		Checks.CheckTrue(Projection.IsValidDeformationFactor(deformationFactor), "deformationFactor");

		var fov = this.GetMaximumFov(deformationFactor);

		// Example: deformation factor 4 and focal length 1000 give width floor(2·tan(π/3)·1000) =
		// 3464 and height floor(π·1000) = 3141.
		return new Size
		(
			(int)Math.Floor(2.0 * Math.Tan(fov.Horizontal * 0.5) * focalLength),
			(int)Math.Floor(fov.Vertical * focalLength)
		);
	}

	public override FieldOfView GetMaximumFov(double deformationFactor)
	{
		Checks.CheckTrue(Projection.IsValidDeformationFactor(deformationFactor), "deformationFactor");

		// Uses the same half-angle rule as the horizontal cylinder, applied here to the horizontal
		// axis.
		var fovHorizontal = Math.Acos(Math.Sqrt(1.0 / deformationFactor));

		return new FieldOfView(fovHorizontal * 2.0, Math.PI);
	}

	private static readonly CylindricalVerticalProjection instance = new CylindricalVerticalProjection();
}
