using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;

namespace CalneDor.Core.Math
{
	/// <summary>
	/// Minimises the squared norm of a model's residual over its parameters by Levenberg–Marquardt:
	/// each step solves (H + lambda diag(H)) delta = -g, with H = JᵀJ and g = Jᵀr from the model's
	/// Jacobian (or the model's own Hessian and gradient), keeps the step when the norm falls and
	/// lowers lambda, and otherwise raises lambda and tries again.
	/// </summary>
	public class NonlinearLeastSquaresSolver<T>
	{
		private const double LambdaInitial = 1e-3;
		private const double LambdaFactor = 10;
		private const double LambdaMaximum = 1e12;
		/// <summary>
		/// Floors the damped diagonal and sets the relative limits on value drop and step size that
		/// end the search.
		/// </summary>
		private const double Tolerance = 1e-12;

		private int maximumIterations = 100;

		public event NonlinearLeastSquaresSolverIterationEventHandler<T> Iteration;

		public int MaximumIterations
		{
			get { return maximumIterations; }
			set
			{
				Checks.CheckTrue(value > 0, "There must be at least one iteration.");
				maximumIterations = value;
			}
		}

		/// <summary>
		/// Improves the parameters from their given values.
		/// </summary>
		/// <returns><c>false</c> when the residual at the given parameters is not a finite number.</returns>
		public bool Estimate(INonlinearModel<T> model, IList<T> data, EstimationMode mode, ref Vector<double> parameters)
		{
			Checks.CheckNotNull(model, "model");
			Checks.CheckNotNull(data, "data");
			Checks.CheckNotNull(parameters, "parameters");
			int size = model.GetVectorSize(data);
			int count = parameters.Count;
			Vector<double> residual = Vector<double>.Build.Dense(size);
			model.GetResidual(data, parameters, ref residual);
			double value = residual.DotProduct(residual);
			if (double.IsNaN(value) || double.IsInfinity(value))
				return false;
			double lambda = LambdaInitial;
			// Stops at once when the squared norm is exactly zero. Lambda carries over between
			// iterations.
			for (int iteration = 0; iteration < maximumIterations && value > 0; iteration++)
			{
				Matrix<double> jacobian = null;
				Matrix<double> hessian = Matrix<double>.Build.Dense(count, count);
				Vector<double> gradient = Vector<double>.Build.Dense(count);
				if (mode == EstimationMode.HessianGradient)
					model.GetHessianGradient(data, parameters, residual, ref hessian, ref gradient);
				else
				{
					jacobian = Matrix<double>.Build.Dense(size, count);
					model.GetJacobian(data, parameters, ref jacobian);
					hessian = jacobian.TransposeThisAndMultiply(jacobian);
					gradient = jacobian.TransposeThisAndMultiply(residual);
				}
				bool improved = false;
				// Starting from LambdaInitial, tenfold raises allow at most 15 tries before lambda
				// reaches 1e12.
				while (!improved && lambda < LambdaMaximum)
				{
					Matrix<double> damped = hessian.Clone();
					for (int i = 0; i < count; i++)
						damped[i, i] += lambda * System.Math.Max(hessian[i, i], Tolerance);
					Vector<double> step = damped.Solve(-gradient);
					Vector<double> parametersNew = parameters + step;
					Vector<double> residualNew = Vector<double>.Build.Dense(size);
					model.GetResidual(data, parametersNew, ref residualNew);
					double valueNew = residualNew.DotProduct(residualNew);
					OnIteration(new NonlinearLeastSquaresSolverIterationEventArgs<T>
					{
						Iteration = iteration, NonlinearModel = model, Jacobian = jacobian, Hessian = hessian,
						ParametersCurrent = parameters, Step = step, ValueCurrent = value, ValueNew = valueNew, Lambda = lambda
					});
					// A NaN value from a bad step fails this test and counts as no improvement.
					if (valueNew < value)
					{
						improved = true;
						// Example: from value 1, any new value above 1 - 1e-12 counts as
						// converged. The step is still taken.
						bool converged = value - valueNew <= Tolerance * value || step.L2Norm() <= Tolerance * (parameters.L2Norm() + Tolerance);
						parameters = parametersNew;
						residual = residualNew;
						value = valueNew;
						// The lower bound keeps lambda from reaching zero after many successes.
						lambda = System.Math.Max(lambda / LambdaFactor, 1e-15);
						if (converged)
							return true;
					}
					else
						lambda *= LambdaFactor;
				}
				if (!improved)
					break;
			}
			return true;
		}

		protected virtual void OnIteration(NonlinearLeastSquaresSolverIterationEventArgs<T> e)
		{
			NonlinearLeastSquaresSolverIterationEventHandler<T> handler = Iteration;
			if (handler != null)
				handler(this, e);
		}
	}
}
