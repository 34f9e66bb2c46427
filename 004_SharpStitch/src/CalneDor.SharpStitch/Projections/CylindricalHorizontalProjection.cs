/*
 * Horizontal cylindrical projection, kept as a stateless singleton. Azimuth maps linearly to
 * canvas X and the tangent of elevation maps to canvas Y, both scaled by the focal length. Its
 * maximum field of view is a full turn horizontally, with the vertical extent limited by the
 * deformation factor.
 */
using System;
using System.Drawing;
using ComponentOwl.Core;
using CalneDor.SharpStitch;
using Point = CalneDor.SharpStitch.Point;

internal sealed class CylindricalHorizontalProjection : Projection
{
	private CylindricalHorizontalProjection()
	{
	}

	public static CylindricalHorizontalProjection Instance
	{
		get
		{
			return CylindricalHorizontalProjection.instance;
		}
	}

	public override ProjectionType Type
	{
		get
		{
			return ProjectionType.CylindricalHorizontal;
		}
	}

	public override Point ProjectPointForward(Point pSpace, double focalLength)
	{
		var result = Point.Empty;

		// phi is the azimuth in (-π, π] and theta the elevation in [-π/2, π/2], so X spans
		// 2π·focalLength across a full turn.
		Projection.ToSphericalCoordinates(pSpace, out var phi, out var theta);

		result.X = phi;
		result.Y = Math.Tan(theta);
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

		var phi = pCanvas.X;
		// Undoes the forward mapping: X is the angle itself and Y is the tangent of the elevation.
		var theta = Math.Atan(pCanvas.Y);

		result = Projection.FromSphericalCoordinates(phi, theta);

		return result;
	}

	public override Size GetMaximumCanvasSize(double focalLength, double deformationFactor)
	{
		Checks.CheckTrue(FieldOfView.IsValidFocalLength(focalLength), "focalLength");
		Checks.CheckTrue(Projection.IsValidDeformationFactor(deformationFactor), "deformationFactor");

		var fov = this.GetMaximumFov(deformationFactor);

		// Example: deformation factor 4 and focal length 1000 give a vertical FOV of 2π/3. The
		// width is then floor(6283.19) = 6283 and the height floor(2·tan(π/3)·1000) = 3464.
		return new Size
		(
			(int)Math.Floor(fov.Horizontal * focalLength),
			(int)Math.Floor(2.0 * Math.Tan(fov.Vertical * 0.5) * focalLength)
		);
	}

	public override FieldOfView GetMaximumFov(double deformationFactor)
	{
		Checks.CheckTrue(Projection.IsValidDeformationFactor(deformationFactor), "deformationFactor");

		// Half the vertical angle is acos(sqrt(1/d)), so d = 4 gives acos(0.5) = π/3. Over the
		// valid range [2, 12] this runs from π/4 to about 1.278.
		var fovVertical = Math.Acos(Math.Sqrt(1.0 / deformationFactor));

		return new FieldOfView(2.0 * Math.PI, fovVertical * 2.0);
	}

	private static readonly CylindricalHorizontalProjection instance = new CylindricalHorizontalProjection();
}
