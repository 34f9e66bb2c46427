/*
 * Provides keypoint pairs and a base for models used in nonlinear optimization. KeypointMatch
 * holds a source and a target point together with their keypoint indices, where NoIndex marks a
 * point without one. NonlinearModelBase keeps the error metric for a model and derives from it how
 * many residual entries the data produces. Subclasses supply the residual, Jacobian, Hessian with
 * gradient, and covariance.
 */
using System;
using System.Collections.Generic;

using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

using ComponentOwl.Core;
using CalneDor.Core.Math;
using CalneDor.SharpStitch;

using Point = CalneDor.SharpStitch.Point;

/// <summary>
/// Exposes only getters, so the points and indices set by the constructor stay fixed.
/// </summary>
internal sealed class KeypointMatch
{
    public const int NoIndex = -1;

    private Point pointA;
    private Point pointB;

    private int indexA;
    private int indexB;

    public Point SourcePoint
    {
        get
        {
            return pointA;
        }
    }

    public Point TargetPoint
    {
        get
        {
            return pointB;
        }
    }

    public int SourceIndex
    {
        get
        {
            return indexA;
        }
    }

    public int TargetIndex
    {
        get
        {
            return indexB;
        }
    }

    public KeypointMatch(Point pointA, Point pointB, int indexA, int indexB)
    {
        Checks.CheckFalse(pointA.IsEmpty, "pointA");
        Checks.CheckFalse(pointB.IsEmpty, "pointB");
        // Each index is either NoIndex (-1) or non-negative; the two indices are then passed
        // together to CheckNotEqual.
        Checks.CheckTrue((indexA == KeypointMatch.NoIndex) || (indexA >= 0), "indexA");
        Checks.CheckTrue((indexB == KeypointMatch.NoIndex) || (indexB >= 0), "indexB");
        Checks.CheckNotEqual(indexA, indexB, "indexA", "indexB");

        this.pointA = pointA;
        this.pointB = pointB;
        this.indexA = indexA;
        this.indexB = indexB;
    }
}

internal abstract class NonlinearModelBase<T> : INonlinearModel<T>
{
    private ErrorMetric errorMetric;

    protected ErrorMetric Metric
    {
        get
        {
            return errorMetric;
        }
    }

    protected NonlinearModelBase(ErrorMetric errorMetric)
    {
        // The metric is compared against ErrorMetric.Fast here. GetVectorSize supports only
        // Transfer and SymmetricTransfer and throws for any other metric.
        Checks.CheckNotEqual(errorMetric, ErrorMetric.Fast, null, "errorMetric");
        this.errorMetric = errorMetric;
    }

    /// <summary>
    /// Transfer gives two entries per data item and SymmetricTransfer four, so 10 matches give 20
    /// or 40 entries.
    /// </summary>
    int INonlinearModel<T>.GetVectorSize(IList<T> data)
    {
        switch (errorMetric)
        {
            case ErrorMetric.Transfer:
                return (data.Count <<  1);
            case ErrorMetric.SymmetricTransfer:
                return (data.Count <<  2);
            default:
                throw new ApplicationException(string.Format("Error metric {0} not supported.", errorMetric));
        }
    }

    /// <summary>
    /// Output arguments of the abstract members are passed by ref, so an implementation may fill
    /// the given object or assign a new one.
    /// </summary>
    public abstract void GetResidual (IList<T> data, Vector<double> parameters, ref Vector<double> residual);

    public abstract void GetJacobian (IList<T> data, Vector<double> parameters, ref Matrix<double> jacobian);

    public abstract void GetHessianGradient (IList<T> data, Vector<double> parameters, Vector<double> residual, ref Matrix<double> hessian, ref Vector<double> gradient);

    public abstract void GetCovariance(Vector<double> parameters, ref Vector<double> diagonal);
}
