/*
 * Runs small Job subclasses synchronously with Start and asynchronously with StartAsync, checking
 * progress events, cancellation through Stop and the Error result of a thrown exception. Job data
 * reaches Run through EventArgs.Data.
 */
using System.Collections.Generic;
using System.Threading;
using ComponentOwl.Core.Jobs;
using Xunit;

public class JobTests
{
	private sealed class Data : IJobData
	{
		public object Tag { get; set; }
		public int Steps;
		/// <summary>
		/// A shallow copy is enough: the only state is a tag and a step count.
		/// </summary>
		public object Clone() { return MemberwiseClone(); }
	}

	private sealed class CountingJob : Job
	{
		public readonly ManualResetEvent Running = new ManualResetEvent(false);

		protected override void Run()
		{
			Data data = (Data)EventArgs.Data;
			// Running is set on each step so a test can wait for Run to start; CheckStop is polled
			// before each progress report so Stop ends the loop early.
			for (int i = 1; i <= data.Steps; i++)
			{
				Running.Set();
				if (CheckStop())
					return;
				PerformShowProgress(i, data.Steps, "step");
				// Long runs sleep 20 ms per step, about 20 s for 1000 steps, leaving time to stop
				// them; short runs do not wait.
				Thread.Sleep(data.Steps > 10 ? 20 : 0);
			}
		}
	}

	[Fact]
	public void StartRunsTheJobAndReportsProgressAndSuccess()
	{
		CountingJob job = new CountingJob();
		List<int> percentages = new List<int>();
		job.ShowProgress += (sender, e) => percentages.Add(e.Percentage);

		JobResult result = job.Start(new Data { Steps = 4 });

		Assert.Equal(JobResultType.Succeeded, result.Type);
		// Four steps report i * 100 / 4: 25, 50, 75 and 100.
		Assert.Equal(new[] { 25, 50, 75, 100 }, percentages);
	}

	[Fact]
	public void StartAsyncThenStopEndsCancelled()
	{
		CountingJob job = new CountingJob();
		JobResult finished = null;
		job.Finished += (sender, e) => finished = e.Result;

		job.StartAsync(new Data { Steps = 1000 });
		// Waits up to 5 s for the first step; the checks after Stop rely on Stop returning once
		// the job has ended and Finished has fired.
		Assert.True(job.Running.WaitOne(5000));
		job.Stop();

		Assert.False(job.IsRunning);
		Assert.Equal(JobResultType.Cancelled, finished.Type);
	}

	[Fact]
	public void AnExceptionInRunEndsAsAnError()
	{
		// The exception stays inside the job: Start returns an Error result with its message.
		JobResult result = new ThrowingJob().Start(null);

		Assert.Equal(JobResultType.Error, result.Type);
		Assert.Equal("broken", result.Message);
	}

	private sealed class ThrowingJob : Job
	{
		protected override void Run()
		{
			throw new System.InvalidOperationException("broken");
		}
	}
}
