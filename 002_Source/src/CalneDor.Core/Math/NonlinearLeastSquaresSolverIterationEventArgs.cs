using System;
using MathNet.Numerics.LinearAlgebra;

namespace CalneDor.Core.Math
{
	/// <summary>
	/// One step of a <see cref="NonlinearLeastSquaresSolver{T}"/>: the parameters it started from, the
	/// squared residual norm there and at the step it tried, and the damping it used.
	/// </summary>
	public class NonlinearLeastSquaresSolverIterationEventArgs<T> : EventArgs
	{
		/// <summary>
		/// Raised for every tried step, including rejected ones, so the same Iteration can repeat
		/// with a rising Lambda.
		/// </summary>
		public int Iteration { get; internal set; }

		public INonlinearModel<T> NonlinearModel { get; internal set; }

		/// <summary>
		/// Null when the model supplies its Hessian and gradient directly.
		/// </summary>
		public Matrix<double> Jacobian { get; internal set; }

		public Matrix<double> Hessian { get; internal set; }

		public Vector<double> ParametersCurrent { get; internal set; }

		/// <summary>
		/// Gets the step tried from the current parameters.
		/// </summary>
		public Vector<double> Step { get; internal set; }

		public double ValueCurrent { get; internal set; }

		public double ValueNew { get; internal set; }

		public double Lambda { get; internal set; }
	}
}
