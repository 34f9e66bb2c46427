/*
 * Nonlinear model over data items of type T that supplies the vector size, residual, Jacobian,
 * Hessian with gradient, and covariance diagonal, writing each result into a ref MathNet argument.
 */
using System;
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;

namespace CalneDor.Core.Math
{
	public interface INonlinearModel<T>
	{
		int GetVectorSize(IList<T> data);
		void GetResidual(IList<T> data, Vector<double> parameters, ref Vector<double> residual);

		void GetJacobian(IList<T> data, Vector<double> parameters, ref Matrix<double> jacobian);

		void GetHessianGradient(IList<T> data, Vector<double> parameters, Vector<double> residual, ref Matrix<double> hessian, ref Vector<double> gradient);

		void GetCovariance(Vector<double> parameters, ref Vector<double> diagonal);
	}
}
