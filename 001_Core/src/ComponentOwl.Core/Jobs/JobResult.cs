/*
 * Immutable outcome of a job: a result type, a message that is never null, and the exception when
 * the result is built from one. The constructors chain to the two-argument one, which turns a null
 * message into an empty string.
 */
using System;

namespace ComponentOwl.Core.Jobs
{
	/// <summary>
	/// The outcome of a <see cref="Job"/>.
	/// </summary>
	public sealed class JobResult
	{
		private readonly JobResultType type;
		private readonly string message;
		private readonly Exception exception;

		public JobResultType Type
		{
			get { return type; }
		}

		public string Message
		{
			get { return message; }
		}

		public Exception Exception
		{
			get { return exception; }
		}

		public JobResult(JobResultType type)
			: this(type, string.Empty)
		{
		}

		public JobResult(JobResultType type, string message)
		{
			this.type = type;
			this.message = message ?? string.Empty;
		}

		/// <summary>
		/// Creates an error result with the specified message.
		/// </summary>
		public JobResult(string errorMessage)
			: this(JobResultType.Error, errorMessage)
		{
		}

		public JobResult(Exception exception)
			: this(JobResultType.Error, exception != null ? exception.Message : string.Empty)
		{
			this.exception = exception;
		}

		public override string ToString()
		{
			// Error with "Disk full" prints "Error: Disk full"; with an empty message it prints
			// "Error" alone.
			return message.Length != 0 ? type + ": " + message : type.ToString();
		}
	}
}
