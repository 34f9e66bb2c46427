using System;

namespace ComponentOwl.Core.CommandLine
{
	internal enum CommandLineParameterType
	{
		Enum,
		Value,
		NameEnum,
		NameValue
	}
}
