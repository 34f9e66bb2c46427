namespace ComponentOwl.Core.Jobs
{
	/// <summary>
	/// Raised on the thread that runs the job, so under StartAsync it is not the UI thread.
	/// </summary>
	public delegate void ShowProgressEventHandler(object sender, ShowProgressEventArgs e);

	/// <summary>
	/// Asks whether a synchronously running job should stop.
	/// </summary>
	public delegate bool CheckStopDelegate();
}
