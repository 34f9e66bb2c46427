/*
 * Declares a job-starting callback type and three delayed-job states.
 */
namespace CalneDor.Panosphere
{
    public delegate ComponentOwl.Core.Jobs.Job StartJobDelegate(object sender);

    public enum DelayedJobState
    {
        Stopped,
        Watiting,
        Running
    }
}
