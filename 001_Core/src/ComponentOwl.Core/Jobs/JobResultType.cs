/*
 * Job outcomes; Undefined is declared first, so it is the default value, zero.
 */
namespace ComponentOwl.Core.Jobs
{
	public enum JobResultType
	{
		Undefined,
		Succeeded,
		Cancelled,
		Error
	}
}
