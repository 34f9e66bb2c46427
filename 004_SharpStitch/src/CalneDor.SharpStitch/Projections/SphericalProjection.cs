/*
 * Maps points between space and a spherical canvas. Forward turns a space point into two spherical
 * coordinates through the base class and scales both by the focal length; inverse divides by the
 * focal length and converts back. The single shared instance holds no state. Its field-of-view
 * limits ignore the deformation factor, which is only validated.
 */
using System;
using ComponentOwl.Core;
using CalneDor.SharpStitch;

internal sealed class SphericalProjection : Projection
{
    private static readonly SphericalProjection s_Instance = new SphericalProjection();
    public static SphericalProjection Instance { get { return s_Instance; } }

    public override ProjectionType Type { get { return ProjectionType.Spherical; } }

    private SphericalProjection() { }

    public override Point ProjectPointForward(Point pSpace, double focalLength)
    {
        Point result = Point.Empty;
        {
            {
                double tt;
                double h;
                ToSphericalCoordinates(pSpace, out tt, out h);

                result.X = tt;
                result.Y = h;
                result.W = 1;
            }

            result.X *= focalLength;
        }
        result.Y *= focalLength;
        return result;
    }

    public override Point ProjectPointInverse(Point pCanvas, double focalLength)
    {
        // Undoes the forward scaling so the base class receives plain spherical coordinates.
        double tt = pCanvas.X / focalLength;
            double h = pCanvas.Y / focalLength;

        return FromSphericalCoordinates(tt, h);
    }

    public override System.Drawing.Size GetMaximumCanvasSize(double focalLength, double deformationFactor)
    {
        Checks.CheckTrue(FieldOfView.IsValidFocalLength(focalLength), Resources.InvalidFocalLength);
        Checks.CheckTrue(IsValidDeformationFactor(deformationFactor), Resources.InvalidDeformationFactor);

        FieldOfView fov = GetMaximumFov(deformationFactor);
        // With the fixed 2π by π field of view, a focal length of 1000 gives floor(6283.19) by
        // floor(3141.59), that is 6283 by 3141.
        return new System.Drawing.Size(
            (int)Math.Floor(fov.Horizontal * focalLength),
            (int)Math.Floor(fov.Vertical * focalLength));
    }

    public override FieldOfView GetMaximumFov(double deformationFactor)
    {
        Checks.CheckTrue(IsValidDeformationFactor(deformationFactor), Resources.InvalidDeformationFactor);
        return new FieldOfView(2 * Math.PI, Math.PI);
    }
}
