using System;

namespace ComponentOwl.Core
{
	public static class Conversions
	{
		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// Converts the specified time to the seconds since 1970-01-01 UTC.
		/// </summary>
		public static long DateTimeToTimestamp(DateTime dateTime)
		{
			// Unspecified kinds are treated as local time, and fractional seconds are truncated
			// toward zero.
			return (long)(dateTime.ToUniversalTime() - Epoch).TotalSeconds;
		}
	}
}
