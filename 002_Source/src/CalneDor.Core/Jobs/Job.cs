/*
 * Base class for a unit of work that runs through Run, either on the caller's thread (Start) or on
 * a task (StartAsync), and reports progress through events. Subclasses call UpdateStatus and poll
 * CheckStop. An exception from Run becomes a Failed status; otherwise the job ends Completed or
 * Abort, depending on cancellation. When ParentJob is set, status updates, stop checks and the
 * cancellation source all go to the parent. RunChild instead forwards a child's events through
 * temporary handlers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalneDor.Core.Jobs
{
	public abstract class Job : IDisposable
	{
		private const int DefaultStopTimeout = 5000;
		private const int DefaultMinimumStatusUpdateInterval = 250;

		public event JobStatusEventHandler Started;
		public event JobStatusEventHandler Finished;
		public event JobStatusEventHandler StatusChanged;
		/// <summary>
		/// A handler returns true to ask for a stop. Only a job without a parent consults it.
		/// </summary>
		public event JobCheckStopEventHandler CheckStopEvent;
		private Job parentJob;
		private CancellationTokenSource cancellationTokenSource;
		private Task task;

		protected readonly object syncRoot = new object();
		/// <summary>
		/// Current and previous records, compared in UpdateStatus to tell a progress-only update
		/// from a real change.
		/// </summary>
		protected JobStatusInfo statusInfoCurrent = JobStatusInfo.Ready;
		protected JobStatusInfo statusInfoLast = JobStatusInfo.Ready;

		private int minimumStatusUpdateInterval = DefaultMinimumStatusUpdateInterval;
		/// <summary>
		/// MinValue lets the first throttled update after a start pass.
		/// </summary>
		private DateTime lastStatusUpdate = DateTime.MinValue;

		public Job ParentJob
		{
			get
			{
				return parentJob;
			}
			// Can change only while not running, and only from null to a job or from a job back to
			// null; swapping one parent for another fails the check.
			internal set
			{
				Checks.CheckFalse(IsRunning);
				Checks.CheckTrue((parentJob == null) != (value == null));

				parentJob = value;
			}
		}

		public int MinimumStatusUpdateInterval
		{
			get
			{
				return minimumStatusUpdateInterval;
			}
			set
			{
				Checks.CheckTrue(value >= 0);

				minimumStatusUpdateInterval = value;
			}
		}

		public JobStatus Status
		{
			get
			{
				JobStatus status;

				lock (syncRoot)
				{
					status = statusInfoCurrent.Status;
				}

				return status;
			}
			private set
			{
				// Records a final status with progress 1 of 1.
				UpdateStatus(new JobStatusInfo(value, 1, 1));
			}
		}

		public JobStatusInfo StatusInfo
		{
			get
			{
				JobStatusInfo status;

				lock (syncRoot)
				{
					// A clone taken under the lock, so callers get a snapshot they can keep.
					status = (JobStatusInfo)statusInfoCurrent.Clone();
				}

				return status;
			}
		}

		public bool IsRunning
		{
			get
			{
				bool value;

				lock (syncRoot)
				{
					value = statusInfoCurrent.Status == JobStatus.Running;
				}

				return value;
			}
		}

		protected bool IsCancelling
		{
			// Valid only while a cancellation source exists, between the start and the end of a
			// run.
			get
			{
				return cancellationTokenSource.IsCancellationRequested;
			}
		}

		/// <summary>
		/// Only asynchronous runs count, because Start never sets task, so Stop and WaitToEnd
		/// return false for it.
		/// </summary>
		private bool IsActive
		{
			get
			{
				return Status == JobStatus.Running && task != null;
			}
		}

		/// <summary>
		/// The order is: dispose any leftover task, raise Started with the old status, set Running,
		/// create the source, run, then settle the outcome. Exceptions are not rethrown; the
		/// returned info carries them.
		/// </summary>
		public JobStatusInfo Start(object data = null)
		{
			if (task != null)
			{
				task.Dispose();
				task = null;
			}

			if (Started != null)
			{
				Started(this, StatusInfo);
			}

			UpdateStatus(new JobStatusInfo(JobStatus.Running, 0, 1));

			cancellationTokenSource = CreateCancellationTokenSource();
			lastStatusUpdate = DateTime.MinValue;

			try
			{
				Run(data);
			}
			catch (Exception ex)
			{
				UpdateStatus(new JobStatusInfo(ex));
			}

			// A Failed status set by the catch is kept; otherwise cancellation picks Abort over
			// Completed.
			if (Status != JobStatus.Failed)
			{
				Status = !cancellationTokenSource.IsCancellationRequested ? JobStatus.Completed : JobStatus.Abort;
			}

			// A child's source belongs to its parent chain, so only a job without a parent
			// disposes it.
			if (parentJob == null)
			{
				cancellationTokenSource.Dispose();
				cancellationTokenSource = null;
			}

			if (Finished != null)
			{
				Finished(this, StatusInfo);
			}

			return StatusInfo;
		}

		/// <summary>
		/// Same steps as Start, but Run executes on a new task and returns at once; OnTaskCompleted
		/// settles the outcome.
		/// </summary>
		public void StartAsync(object data = null)
		{
			if (task != null)
			{
				task.Dispose();
				task = null;
			}

			if (Started != null)
			{
				Started(this, StatusInfo);
			}

			UpdateStatus(new JobStatusInfo(JobStatus.Running, 0, 1));

			cancellationTokenSource = CreateCancellationTokenSource();

			task = new Task(() =>
				{
					try
					{
						Run(data);
					}
					catch (Exception ex)
					{
						UpdateStatus(new JobStatusInfo(ex));
					}
				}, cancellationTokenSource.Token);

			// TaskContinuationOptions.None runs OnTaskCompleted whether the task ran to the end or
			// was cancelled before starting.
			task.ContinueWith(OnTaskCompleted, TaskContinuationOptions.None);

			task.Start();
		}

		/// <summary>
		/// Returns false when no asynchronous run is active or a cancel is already pending.
		/// Otherwise it cancels and returns true only if the task ends within the timeout.
		/// </summary>
		public bool Stop(int timeout = DefaultStopTimeout)
		{
			if (!IsActive)
			{
				return false;
			}

			if (IsCancelling)
			{
				return false;
			}

			cancellationTokenSource.Cancel();

			return WaitToEnd(timeout);
		}

		public bool WaitToEnd(int timeout = Timeout.Infinite)
		{
			if (!IsActive)
			{
				return false;
			}

			var result = task.Wait(timeout);

			// On a timeout the task is kept, so a later call can wait again.
			if (result)
			{
				task.Dispose();
				task = null;
			}

			return result;
		}

		/// <summary>
		/// A child asks its parent, up to the root. The root polls the handler, and a true answer
		/// cancels the source. The result is the source's cancel flag, so an earlier Stop also
		/// returns true here; with no source it returns false.
		/// </summary>
		protected bool CheckStop()
		{
			if (parentJob != null)
			{
				return parentJob.CheckStop();
			}

			var result = false;
			var handler = CheckStopEvent;

			if (handler != null)
			{
				result = handler(this, StatusInfo);

				if (result && cancellationTokenSource != null)
				{
					cancellationTokenSource.Cancel();
				}
			}

			result = cancellationTokenSource != null ? cancellationTokenSource.IsCancellationRequested : false;

			return result;
		}

		/// <summary>
		/// Runs the child synchronously, forwarding its status. With customMessage, only the phase
		/// and progress numbers are passed on, under that message. The child's stop checks are
		/// answered by this job's CheckStop, and the handlers are removed once Start returns.
		/// </summary>
		protected JobStatusInfo RunChild(Job job, object data = null, string customMessage = null)
		{
			JobStatusEventHandler handler;

			if (customMessage != null)
			{
				handler = (sender, x) =>
									UpdateStatus(x.PhasesCovered, x.PhasesTotal, x.ProgressCovered, x.ProgressTotal, customMessage);
			}
			else
			{
				handler = (sender, x) =>
									UpdateStatus(x);
			}

			var checkStopHandler = new JobCheckStopEventHandler((sender, x) =>
				CheckStop());

			job.StatusChanged += handler;
			job.CheckStopEvent += checkStopHandler;

			var result = job.Start(data);

			job.StatusChanged -= handler;
			job.CheckStopEvent -= checkStopHandler;

			return result;
		}

		protected void UpdateStatus(JobStatus status, string message = "")
		{
			UpdateStatus(new JobStatusInfo(status, message));
		}

		protected void UpdateStatus(int phasesCovered, int phasesTotal, long progressCovered, long progressTotal, string message = "", string description = "")
		{
			UpdateStatus(new JobStatusInfo(JobStatus.Running, progressCovered, progressTotal, message, description)
			{
				PhasesCovered = phasesCovered,
				PhasesTotal = phasesTotal
			});
		}

		protected void UpdateStatus(long progressCovered, long progressTotal, string message = "", string description = "")
		{
			UpdateStatus(new JobStatusInfo(JobStatus.Running, progressCovered, progressTotal, message, description));
		}

		/// <summary>
		/// Every update is stored, but a job with a parent forwards it and raises nothing itself.
		/// At the root, a progress-only update is dropped if it comes within
		/// MinimumStatusUpdateInterval of the last raised one. Example with 250 ms: same-message
		/// updates at 0, 100 and 300 ms after start are raised, dropped and raised; a status or
		/// message change is always raised.
		/// </summary>
		protected virtual void UpdateStatus(JobStatusInfo statusInfo, bool fromChild = false)
		{
			bool canSkip, hasChange;

			lock (syncRoot)
			{
				statusInfoLast = statusInfoCurrent;
				statusInfoCurrent = (JobStatusInfo)statusInfo.Clone();
				canSkip = statusInfoCurrent.Status == statusInfoLast.Status &&
				          statusInfoCurrent.Message.Equals(statusInfoLast.Message, StringComparison.Ordinal);
				hasChange = !canSkip || statusInfoCurrent != statusInfoLast;
			}

			if (parentJob != null)
			{
				parentJob.UpdateStatus(statusInfo, true);

				return;
			}

			if (hasChange && StatusChanged != null)
			{
				if (canSkip && MinimumStatusUpdateInterval != 0)
				{
					lock (syncRoot)
					{
						var now = DateTime.Now;

						if (now.Subtract(lastStatusUpdate).TotalMilliseconds < MinimumStatusUpdateInterval)
						{
							return;
						}

						lastStatusUpdate = now;
					}
				}

				StatusChanged(this, StatusInfo);
			}
		}

		/// <summary>
		/// A child reuses its parent's current source; if the parent has none, it takes whatever
		/// the parent's own chain creates. A root always gets a fresh source.
		/// </summary>
		private CancellationTokenSource CreateCancellationTokenSource()
		{
			if (parentJob != null)
			{
				return parentJob.cancellationTokenSource ?? parentJob.CreateCancellationTokenSource();
			}

			return new CancellationTokenSource();
		}

		protected abstract void Run(object data);

		/// <summary>
		/// Does for StartAsync what the end of Start does, running on the continuation thread.
		/// </summary>
		private void OnTaskCompleted(Task completedTask)
		{
			if (Status != JobStatus.Failed)
			{
				Status = !cancellationTokenSource.IsCancellationRequested ? JobStatus.Completed : JobStatus.Abort;
			}

			if (parentJob == null)
			{
				cancellationTokenSource.Dispose();
				cancellationTokenSource = null;
			}

			if (Finished != null)
			{
				Finished(this, StatusInfo);
			}
		}

		public virtual void Dispose()
		{
			// Throws while running. The cancellation source is left alone here.
			Checks.CheckFalse(IsRunning);

			if (task != null)
			{
				task.Dispose();
			}

			task = null;
		}
	}
}
