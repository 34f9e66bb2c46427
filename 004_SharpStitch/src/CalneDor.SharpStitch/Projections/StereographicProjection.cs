/*
 * Maps points between space and a stereographic canvas. Forward normalizes the space point, scales
 * X and Y by 2/(W+1) and then by the focal length. Inverse divides by the focal length and
 * rebuilds a unit vector. The allowed field of view grows with the deformation factor.
 */
using System;
using ComponentOwl.Core;
using CalneDor.SharpStitch;

internal sealed class StereographicProjection : Projection
{
    private static readonly StereographicProjection s_Instance = new StereographicProjection();
    public static StereographicProjection Instance { get { return s_Instance; } }

    public override ProjectionType Type { get { return ProjectionType.Stereographic; } }

    private StereographicProjection() { }

    public override Point ProjectPointForward(Point pSpace, double focalLength)
    {
        Point result = Point.Empty;
        {
            {
                pSpace = pSpace.NormalizeVector();
            }

            // For the unit vector (1,0,0), W is 0, so k is 2 and the point lands at (2,0) before
            // focal scaling.
            double k = 2 / (pSpace.W + 1);
            {
            result.X = pSpace.X * k;
            result.Y = pSpace.Y * k;
            result.W = 1;
            }

            result.X *= focalLength;
        }
        result.Y *= focalLength;
        return result;
    }

    public override Point ProjectPointInverse(Point pCanvas, double focalLength)
    {
        Point result = Point.Empty;
        {
                pCanvas.X /= focalLength;
        }
        pCanvas.Y /= focalLength;

        {
            // Tracing (2,0) back gives d = 2 and then X 1, Y 0, W 0, which is the original unit
            // vector; the canvas origin gives d = 1 and W = 1.
            double d = (pCanvas.X * pCanvas.X + pCanvas.Y * pCanvas.Y + 4) / 4;
            result.X = pCanvas.X / d;
            result.Y = pCanvas.Y / d;
            result.W = (2 - d) / d;
        }

        return result;
    }

    public override System.Drawing.Size GetMaximumCanvasSize(double focalLength, double deformationFactor)
    {
        Checks.CheckTrue(FieldOfView.IsValidFocalLength(focalLength), Resources.InvalidFocalLength);
        Checks.CheckTrue(IsValidDeformationFactor(deformationFactor), Resources.InvalidDeformationFactor);

        FieldOfView fov = GetMaximumFov(deformationFactor);
        return new System.Drawing.Size(
            (int)Math.Floor(fov.Horizontal * focalLength),
            (int)Math.Floor(fov.Vertical * focalLength));
    }

    public override FieldOfView GetMaximumFov(double deformationFactor)
    {
        Checks.CheckTrue(IsValidDeformationFactor(deformationFactor), Resources.InvalidDeformationFactor);
        // The factor takes the place of d in the inverse, so this is the angle whose cosine is
        // that W. For example, a factor of 2 gives π/2, or π across, and the vertical half-angle
        // is capped at π/2.
        double hFov = Math.Acos((2 - deformationFactor) / deformationFactor);
        double vFov = Math.Min(hFov, Math.PI / 2);
        return new FieldOfView(hFov * 2, vFov * 2);
    }
}
