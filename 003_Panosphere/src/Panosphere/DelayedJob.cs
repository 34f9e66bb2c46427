/*
 * Debounces a job. Each Start call pushes back the start time, and StartJob is raised to get the
 * Job only once Delay milliseconds pass with no further Start. While waiting, a timer polls every
 * 100 ms. The state moves from Stopped to Watiting to Running, and returns to Stopped when the job
 * finishes or Stop is called.
 */
using System;
using System.Threading;

using ComponentOwl.Core;
using ComponentOwl.Core.Jobs;

namespace CalneDor.Panosphere
{
	public sealed class DelayedJob
	{
		public const int DefaultDelay = 500;

		private DelayedJobState _state;
		private Timer _timer;
		private DateTime _lastStart;
		private int _interval = 100;
		private int _delay = DefaultDelay;
		private object _lock = new object();

		public DelayedJob()
		{
		}

		public event StartJobDelegate StartJob;

		public event EventHandler StopJob;

		public int Delay
		{
			get { return _delay; }
			set
			{
				Checks.CheckTrue(value > 0, ResourceStringLoader.LookupString(12322));
				_delay = value;

				if (_state == DelayedJobState.Watiting)
					_timer.Change(0, _delay);
			}
		}

		public void Start()
		{
			// Starting while a job runs first stops it, which raises StopJob, so that a fresh wait
			// begins.
			if (_state == DelayedJobState.Running)
				Stop();

			lock (_lock)
			{
				_lastStart = DateTime.Now;
			}

			// If a wait is already under way, only the new start time counts and no second timer
			// is made. For example, with Start at 0 ms and again at 300 ms, the first tick at or
			// after 800 ms starts the job.
			if (_state == DelayedJobState.Watiting)
				return;

			lock (_lock)
			{
				_timer = new Timer(OnTimer, null, 0, _interval);
				_state = DelayedJobState.Watiting;
			}
		}

		public void Stop()
		{
			if (_state == DelayedJobState.Stopped)
				return;

			lock (_lock)
			{
				if (_state == DelayedJobState.Running && StopJob != null)
					StopJob(this, EventArgs.Empty);

				if (_state == DelayedJobState.Watiting)
					_timer.Dispose();

				_state = DelayedJobState.Stopped;
			}
		}

		private void OnTimer(object state)
		{
			DateTime now = DateTime.Now;

			if (now.Subtract(_lastStart).TotalMilliseconds < _delay)
				return;

			lock (_lock)
			{
				if (_state != DelayedJobState.Watiting)
					return;

				// The state is checked and the timer disposed under the lock, so only one tick can
				// start the job.
				_timer.Dispose();

				if (StartJob != null)
				{
					Job job = StartJob(this);
					Checks.CheckNotNull(job, ResourceStringLoader.LookupString(12344));
					job.Finished += OnJobFinished;
				}

				_state = DelayedJobState.Running;
			}
		}

		private void OnJobFinished(object sender, ShowProgressEventArgs e)
		{
			Job job = (Job)sender;
			job.Finished -= OnJobFinished;

			lock (_lock)
			{
				_state = DelayedJobState.Stopped;
			}
		}
	}
}
