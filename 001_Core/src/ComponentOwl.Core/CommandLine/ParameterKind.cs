/*
 * Names four parameter kinds, numbered 0 to 3 by their declaration order.
 */
using System;

namespace ComponentOwl.Core.CommandLine
{
	public enum ParameterKind
	{
		Required,
		Optional,
		OptRequired,
		OptOptional
	}
}
