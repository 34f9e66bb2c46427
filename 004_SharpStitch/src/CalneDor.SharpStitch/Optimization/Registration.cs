/*
 * Fits image transforms by nonlinear least squares: two residual models plug into
 * NonlinearModelBase and give an optimizer residuals, Jacobians and covariance diagonals, and the
 * pairwise model also gives a Gauss-Newton Hessian and gradient. PairwiseResidualFunction packs
 * every image's transform parameters into one vector. Each KeypointMatch names the offsets of its
 * source and target blocks, with −1 for an image held at identity, and the source point is mapped
 * through target·inverse(source) before it is compared with the target point. For rotation
 * transforms one trailing parameter holds a scale factor applied through FieldOfView.
 * PointTransformResidualFunction fits a single transform to PointPair correspondences. Both reuse
 * one Transform instance whose Parameters are overwritten before each ToMatrix or gradient call.
 */
using System;
using System.Collections.Generic;
using CalneDor.SharpStitch;
using ComponentOwl.Core;
using MathNet.Numerics.LinearAlgebra;
using DenseVector = MathNet.Numerics.LinearAlgebra.Double.DenseVector;

/// <summary>
/// Each match contributes two residual rows, x then y, so residual length and Jacobian row count
/// are twice the number of matches.
/// </summary>
sealed class PairwiseResidualFunction : NonlinearModelBase<KeypointMatch> {
    readonly IDictionary<int, int> indices;
    /// <summary>
    /// Scratch transform: a block of the parameter vector is copied into its Parameters before
    /// every ToMatrix or GetGradient call, so each matrix reflects whichever block was copied last.
    /// </summary>
    readonly Transform transform;
    /// <summary>
    /// When true, a trailing scale parameter exists and every pair matrix is wrapped by
    /// FieldOfView.MultiplyLeftRight.
    /// </summary>
    readonly bool isRotation;

    /// <summary>
    /// Declared with new, so it hides the base member and returns the index map instead of the
    /// ErrorMetric given to the base constructor; GetCovariance reads its Count.
    /// </summary>
    public new IDictionary<int, int> Metric { get { return indices; } }

    public TransformType TransformKind { get { return transform.Type; } }

    public Transform Transform { get { return transform; } }

    #region Construction 
    /// <summary>
    /// Creates a registration for the transform type that is derived from the <see cref="Transform"/> class.
    /// </summary>
    /// <param name="type">A predefined transformation type.</param>
    public PairwiseResidualFunction(IDictionary<int, int> indices, TransformType type, ErrorMetric metric) : base(metric) {
        Checks.CheckCollection(indices, Resources.ExceptionMessageEmptyIndexCollection);
        Checks.CheckNotEqual(type, TransformType.Undefined, Resources.ExceptionMessageUndefinedTransformType, Resources.ExceptionParameterTransformType);
        this.indices = indices;
        transform = Transform.FromType(type);
        isRotation = (type == TransformType.Rotation);
    }
    #endregion

    #region GetData overloads
    /// <summary>
    /// Returns the matrix cached for the match's source and target pair, building and storing it on
    /// a miss. With buildTransform true it is T_target·T_source⁻¹, which maps source-image points
    /// into the target image; false gives T_source·T_target⁻¹. An offset of −1 contributes
    /// identity. The key does not include buildTransform, so a cache dictionary should be used with
    /// one mode only.
    /// </summary>
    Matrix GetMatrices(IDictionary<uint, Matrix> transforms, Vector<double> p, KeypointMatch line, bool buildTransform) {
        // Casting −1 to ushort gives 65535, so a match against the identity image still yields a
        // distinct key component.
        var key = Mosaic.CombineIndices((ushort) line.SourceIndex, (ushort) line.TargetIndex);
        Matrix result;
        if (transforms.TryGetValue(key, out result) == false) {
            if (buildTransform) {
                Matrix a;
                if (line.SourceIndex == -1) {
                    a = Matrix.Identity;
                }
                else {
                    // Copies P parameters from the source offset into the shared transform;
                    // ToMatrix has to run before the target block overwrites them.
                    p.CopySubVectorTo(transform.Parameters, line.SourceIndex, 0, transform.Parameters.Count);
                    a = transform.ToMatrix().Inverse();
                }
                Matrix b;
                if (line.TargetIndex == -1) {
                    b = Matrix.Identity;
                }
                else {
                    p.CopySubVectorTo(transform.Parameters, line.TargetIndex, 0, transform.Parameters.Count);
                    b = transform.ToMatrix();
                }
                // Example: source offset 0 and target −1 give Identity·T0⁻¹.
                result = b.Multiply(a);
            }
            else {
                Matrix a;
                if (line.SourceIndex == -1) {
                    a = Matrix.Identity;
                }
                else {
                    p.CopySubVectorTo(transform.Parameters, line.SourceIndex, 0, transform.Parameters.Count);
                    a = transform.ToMatrix();
                }
                Matrix b;
                if (line.TargetIndex == -1) {
                    b = Matrix.Identity;
                }
                else {
                    p.CopySubVectorTo(transform.Parameters, line.TargetIndex, 0, transform.Parameters.Count);
                    b = transform.ToMatrix().Inverse();
                }
                result = a.Multiply(b);
            }
            transforms.Add(key, result);
        }
        return result;
    }
    #endregion

    #region CalculateResidual
    /// <summary>
    /// The cache is rebuilt on every call because the matrices depend on the parameters passed in.
    /// Example: if the matrix maps the source to (10.5, 4) and the target point is (10, 4), the
    /// residual pair is 0.5 and 0.
    /// </summary>
    public override void GetResidual(IList<KeypointMatch> data, Vector<double> parameters, ref Vector<double> residual) {
        var m = new Dictionary<uint, Matrix>();
        // Only rotation models store the scale in the last slot; otherwise 1 is used and never
        // applied.
        var scaleFactor = isRotation ? parameters[parameters.Count - 1] : 1;
        int k = 0;
        foreach (var item in data) {
            var matrix = GetMatrices(m, parameters, item, true);
            if (isRotation) matrix = FieldOfView.MultiplyLeftRight(matrix, scaleFactor);
            var reference = matrix.Multiply(item.SourcePoint);
            reference = reference.NormalizeHomogenous();
            residual[k++] = reference.X - item.TargetPoint.X;
            residual[k++] = reference.Y - item.TargetPoint.Y;
        }
    }
    #endregion

    #region GetJacobian
    public override void GetJacobian(IList<KeypointMatch> data, Vector<double> parameters, ref Matrix<double> jacobian) {
        var m = new Dictionary<uint, Matrix>();
        var i = new Dictionary<uint, Matrix[]>();
        var scaleFactor = isRotation ? parameters[parameters.Count - 1] : 1;
        // Number of scratch columns: P per side plus the scale for rotation. With P = 3, (3 << 1)
        // | 1 = 7, since the shift binds tighter than |.
        var rowCount = isRotation ? transform.Parameters.Count << 1 | 1 : transform.Parameters.Count << 1;
        var scratch = new double[2, rowCount];
        // Each row writes only its source block, target block and scale column, so every other
        // entry has to stay zero.
        jacobian.Clear();
        int k = 0;
        foreach (var item in data) {
            CalculateMatrixGradient(item, parameters, m, i, scaleFactor, ref scratch);
            if (item.SourceIndex != -1) {
                for (var n = 0; n < transform.Parameters.Count; ++n) {
                    jacobian[k + 0, item.SourceIndex + n] = scratch[0, n];
                    jacobian[k + 1, item.SourceIndex + n] = scratch[1, n];
                }
            }
            if (item.TargetIndex != -1) {
                for (var n = 0; n < transform.Parameters.Count; ++n) {
                    jacobian[k + 0, item.TargetIndex + n] = scratch[0, transform.Parameters.Count + n];
                    jacobian[k + 1, item.TargetIndex + n] = scratch[1, transform.Parameters.Count + n];
                }
            }
            if (isRotation) {
                jacobian[k + 0, parameters.Count - 1] = scratch[0, rowCount - 1];
                jacobian[k + 1, parameters.Count - 1] = scratch[1, rowCount - 1];
            }
            k += 2;
        }
    }
    #endregion

    #region GetHessianGradient
    /// <summary>
    /// Accumulates JᵀJ and Jᵀr directly, without forming J. For each match, the 2×rowCount scratch
    /// block is scattered into parameter columns, and the residual must come from the same
    /// parameters and data order.
    /// </summary>
    public override void GetHessianGradient(IList<KeypointMatch> data, Vector<double> parameters, Vector<double> residual, ref Matrix<double> hessian, ref Vector<double> gradient) {
        var m = new Dictionary<uint, Matrix>();
        var i = new Dictionary<uint, Matrix[]>();
        var scaleFactor = isRotation ? parameters[parameters.Count - 1] : 1;
        var rowCount = isRotation ? transform.Parameters.Count << 1 | 1 : transform.Parameters.Count << 1;
        var scratch = new double[2, rowCount];
        // Maps each scratch column to its parameter column; −1 marks the block of an identity
        // image, which is skipped.
        var columnIndices = new Int32[rowCount];
        hessian.Clear();
        gradient.Clear();
        int k = 0;
        foreach (var item in data) {
            CalculateMatrixGradient(item, parameters, m, i, scaleFactor, ref scratch);
            if (item.SourceIndex != -1) {
                for (var n = 0; n < transform.Parameters.Count; ++n) {
                    columnIndices[n] = item.SourceIndex + n;
                }
            }
            else {
                for (var n = 0; n < transform.Parameters.Count; ++n) {
                    columnIndices[n] = -1;
                }
            }
            if (item.TargetIndex != -1) {
                for (var n = 0; n < transform.Parameters.Count; ++n) {
                    columnIndices[transform.Parameters.Count + n] = item.TargetIndex + n;
                }
            }
            else {
                for (var n = 0; n < transform.Parameters.Count; ++n) {
                    columnIndices[transform.Parameters.Count + n] = -1;
                }
            }
            if (isRotation) {
                columnIndices[rowCount - 1] = parameters.Count - 1;
            }
            for (var n = 0; n < rowCount; ++n) {
                var i1 = columnIndices[n];
                if (i1 == -1) continue;
                var value = scratch[0, n];
                // The diagonal sums the squares of both rows, and the gradient pairs the x row
                // with residual[k] and the y row with residual[k + 1].
                hessian[i1, i1] = hessian[i1, i1] + value * value;
                gradient[i1] = gradient[i1] + value * residual[k];
                value = scratch[1, n];
                hessian[i1, i1] = hessian[i1, i1] + value * value;
                gradient[i1] = gradient[i1] + value * residual[k + 1];
                // Each pair with j > n is computed once and added to both symmetric entries.
                for (var j = n + 1; j < rowCount; ++j) {
                    var i2 = columnIndices[j];
                    if (i2 == -1) continue;
                    value = scratch[0, n] * scratch[0, j] + scratch[1, n] * scratch[1, j];
                    hessian[i1, i2] = hessian[i1, i2] + value;
                    hessian[i2, i1] = hessian[i2, i1] + value;
                }
            }
            k += 2;
        }
    }
    #endregion

    #region CalculateCovariance
    /// <summary>
    /// Copies the transform's per-parameter covariance into consecutive blocks of P entries. The
    /// loop runs Metric.Count − 1 times, so 4 entries with P = 3 write offsets 0, 3 and 6. For
    /// rotation the scale entry is set to a tenth of its current value.
    /// </summary>
    public override void GetCovariance(Vector<double> parameters, ref Vector<double> diagonal) {
        Vector<double> covariance = new DenseVector(transform.Parameters.Count);
        var tt = transform;
        tt.GetCovariance(ref covariance);
        for (int n = 1, i = 0; n < Metric.Count; ++n, i += transform.Parameters.Count) {
            covariance.CopySubVectorTo(diagonal, 0, i, transform.Parameters.Count);
        }
        if (isRotation == false) return;
        diagonal[parameters.Count - 1] = parameters[parameters.Count - 1] * 0.1;
    }
    #endregion

    #region Support methods
    /// <summary>
    /// Fills two scratch rows, x and y: columns 0..P−1 hold derivatives for the source block,
    /// P..2P−1 for the target block, and column 2P for the scale. Matrix gradients are cached per
    /// pair in transformGradients.
    /// </summary>
    private void CalculateMatrixGradient(KeypointMatch line, Vector<double> parameters, Dictionary<uint, Matrix> matrices, Dictionary<uint, Matrix[]> transformGradients, double scaleFactor, ref double[,] scratch) {
        var transformMatrix = GetMatrices(matrices, parameters, line, true);
        var key = Mosaic.CombineIndices((ushort) line.SourceIndex, (ushort) line.TargetIndex);
        Matrix[] transformGradient;
        if (transformGradients.TryGetValue(key, out transformGradient) == false) {
            var transformInvMatrixGradient = new Matrix[transform.Parameters.Count + 1];
            var transformRefMatrixGradient = new Matrix[transform.Parameters.Count + 1];
            Matrix m1;
            if (line.SourceIndex == -1) {
                m1 = Matrix.Identity;
            }
            else {
                parameters.CopySubVectorTo(transform.Parameters, line.SourceIndex, 0, transform.Parameters.Count);
                m1 = transform.ToMatrix().Inverse();
                transform.GetGradient(ref transformInvMatrixGradient);
                for (var i = 0; i < transform.Parameters.Count; ++i) {
                    // Derivative of an inverse: d(T⁻¹) = −T⁻¹·dT·T⁻¹.
                    transformInvMatrixGradient[i] = m1.Multiply(transformInvMatrixGradient[i].Multiply(m1)).Multiply(-1);
                }
            }
            Matrix m2;
            if (line.TargetIndex == -1) {
                m2 = Matrix.Identity;
            }
            else {
                parameters.CopySubVectorTo(transform.Parameters, line.TargetIndex, 0, transform.Parameters.Count);
                m2 = transform.ToMatrix();
                transform.GetGradient(ref transformRefMatrixGradient);
            }
            transformGradient = new Matrix[(transform.Parameters.Count << 1) + 1];
            for (var i = 0; i < transform.Parameters.Count; ++i) {
                // Product rule on T_target·T_source⁻¹: source parameters change only the inverse
                // factor, and target parameters change only T_target.
                transformGradient[i] = m2.Multiply(transformInvMatrixGradient[i]);
                transformGradient[i + transform.Parameters.Count] = transformRefMatrixGradient[i].Multiply(m1);
            }
            if (isRotation) {
                for (var i = 0; i < transform.Parameters.Count; ++i) {
                    transformGradient[i] = FieldOfView.MultiplyLeftRight(transformGradient[i], scaleFactor);
                    transformGradient[i + transform.Parameters.Count] = FieldOfView.MultiplyLeftRight(transformGradient[i + transform.Parameters.Count], scaleFactor);
                }
                // The scale derivative is the sum of two FieldOfView terms, one for the derivative
                // of the left factor and one for the derivative of the right factor.
                transformGradient[transformGradient.Length - 1] = FieldOfView
                    .MultiplyLeftDerivative(FieldOfView.MultiplyRightInverse(transformMatrix, scaleFactor))
                    .Add(FieldOfView.MultiplyLeftForward(FieldOfView.MultiplyRightDerivativeInverse(transformMatrix, scaleFactor), scaleFactor));
            }
            transformGradients.Add(key, transformGradient);
        }
        // The wrapping is applied only after the gradients are built, because the scale derivative
        // above is computed from the unwrapped pair matrix.
        if (isRotation) transformMatrix = FieldOfView.MultiplyLeftRight(transformMatrix, scaleFactor);
        var reference = line.SourcePoint;
        var result = transformMatrix.Multiply(reference).NormalizeHomogenous();
        if (line.SourceIndex != -1) {
            for (var i = 0; i < transform.Parameters.Count; ++i) {
                var g = transformGradient[i].Multiply(reference);
                // Quotient-rule form (g.X − X·g.W/W)/W for the image coordinate x/w, where g is
                // the derivative of the homogeneous point for parameter i.
                scratch[0, i] = (g.X - result.X * g.W / result.W) / result.W;
                scratch[1, i] = (g.Y - result.Y * g.W / result.W) / result.W;
            }
        }
        if (line.TargetIndex != -1) {
            for (var i = 0; i < transform.Parameters.Count; ++i) {
                var g = transformGradient[i + transform.Parameters.Count].Multiply(reference);
                scratch[0, transform.Parameters.Count + i] = (g.X - result.X * g.W / result.W) / result.W;
                scratch[1, transform.Parameters.Count + i] = (g.Y - result.Y * g.W / result.W) / result.W;
            }
        }
        if (isRotation == false) return;
        var h = transformGradient[transformGradient.Length - 1].Multiply(reference);
        scratch[0, transform.Parameters.Count << 1] = (h.X - result.X * h.W / result.W) / result.W;
        scratch[1, transform.Parameters.Count << 1] = (h.Y - result.Y * h.W / result.W) / result.W;
    }
    #endregion
}

/// <summary>
/// Fits one transform whose parameters make up the whole parameter vector; each PointPair gives two
/// residual rows.
/// </summary>
sealed class PointTransformResidualFunction : NonlinearModelBase<PointPair> {
    readonly Transform transform;

    #region Construction
    public PointTransformResidualFunction(TransformType type, ErrorMetric metric) : base(metric) {
        Checks.CheckNotEqual(type, TransformType.Undefined, Resources.ExceptionMessageUndefinedTransformType, Resources.ExceptionParameterTransformType);
        transform = Transform.FromType(type);
    }
    #endregion

    #region GetData overloads
    public override void GetResidual(IList<PointPair> data, Vector<double> parameters, ref Vector<double> residual) {
        int k = 0;
        foreach (var item in data) {
            var transformed = transform.TransformPoint(item.Source, parameters);
            transformed = transformed.NormalizeHomogenous();
            residual[k++] = transformed.X - item.Target.X;
            residual[k++] = transformed.Y - item.Target.Y;
        }
    }

    /// <summary>
    /// The gradient matrices depend only on the parameters, so they are computed once per call;
    /// Jacobian column i is parameter i.
    /// </summary>
    public override void GetJacobian(IList<PointPair> data, Vector<double> parameters, ref Matrix<double> jacobian) {
        var matrices = new Matrix[transform.Parameters.Count];
        transform.GetGradient(parameters, ref matrices);
        int k = 0;
        foreach (var item in data) {
            var reference = item.Source;
            // the derivative of x / w at the transformed point
            var projected = transform.TransformPoint(reference, parameters);
            for (var i = 0; i < transform.Parameters.Count; ++i) {
                var transformed = matrices[i].Multiply(reference);
                // d(x/w) = (dx − (x/w)·dw)/w, evaluated with the unnormalized projected point.
                jacobian[k, i] = (transformed.X - projected.X / projected.W * transformed.W) / projected.W;
                jacobian[k + 1, i] = (transformed.Y - projected.Y / projected.W * transformed.W) / projected.W;
            }
            k += 2;
        }
    }

    /// <summary>
    /// This model has no Hessian path, so an optimizer has to use GetJacobian instead.
    /// </summary>
    public override void GetHessianGradient(IList<PointPair> data, Vector<double> parameters, Vector<double> residual, ref Matrix<double> hessian, ref Vector<double> gradient) {
        throw new NotSupportedException(Resources.ExceptionMessageTransformationParametersAreDerived);
    }

    /// <summary>
    /// Delegates to the transform, since the parameter vector here is just that one transform's
    /// parameters.
    /// </summary>
    public override void GetCovariance(Vector<double> parameters, ref Vector<double> diagonal) {
        transform.GetCovariance(ref diagonal);
    }
    #endregion
}
