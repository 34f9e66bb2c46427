/*
 * Handler signature that receives a sender and per-iteration event arguments typed by T.
 */
using System;

namespace CalneDor.Core.Math
{
	public delegate void NonlinearLeastSquaresSolverIterationEventHandler<T>(object sender, NonlinearLeastSquaresSolverIterationEventArgs<T> eventArgs);
}
