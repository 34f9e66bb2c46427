/*
 * Estimation choice between Jacobian (0, the default) and HessianGradient (1).
 */
using System;

namespace CalneDor.Core.Math
{
	public enum EstimationMode
	{
		Jacobian,
		HessianGradient
	}
}
