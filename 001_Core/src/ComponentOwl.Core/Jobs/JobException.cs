/*
 * Serializable exception that reports a job failure with a message only.
 */
using System;

namespace ComponentOwl.Core.Jobs
{
	[Serializable]
	public class JobException : Exception
	{
		public JobException(string message)
			: base(message)
		{
		}
	}
}
