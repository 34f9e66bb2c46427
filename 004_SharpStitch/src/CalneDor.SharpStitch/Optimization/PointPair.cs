using CalneDor.SharpStitch;
using ComponentOwl.Core;

/// <summary>
/// A control point on the reference image and its counterpart on the registered image. Both must be
/// non-empty.
/// </summary>
sealed class PointPair {
    Point source;
    Point target;

    public Point Source { get { return source; } }

    public Point Target { get { return target; } }

    /// <summary>
    /// Creates a new control-point-to-control-point pair.
    /// </summary>
    /// <param name="source">A control-point on the reference image.</param>
    /// <param name="target">The corresponding control-point on the image being registered.</param>
    public PointPair(Point source, Point target) {
        Checks.CheckFalse(source.IsEmpty, Resources.ExceptionMessageCoordinatesNotFinite);
        Checks.CheckFalse(target.IsEmpty, Resources.ExceptionMessageCorrespondingCoordinatesNotFinite);
        this.source = source;
        this.target = target;
    }
}
