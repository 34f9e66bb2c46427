/*
 * Runs a fixed list of child jobs, each paired with its own input, either through Parallel.Invoke
 * or one after another, and folds their states into this job's status. The constructor links each
 * child back to this job through ParentJob, Dispose clears those links, and Run checks that the
 * links are intact and that no child is already running. Progress uses a scale of
 * ProgressGranularity units: each child contributes up to that many and the sum is averaged over
 * the child count. A failing child's status is passed up directly, ending the sequential loop or,
 * in the fromChild path of UpdateStatus, leading to Stop.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace CalneDor.Core.Jobs
{
    public sealed class AggregateJob : Job
    {
        public AggregateJob(IList<KeyValuePair<Job, object>> childJobs)
        {
            Checks.CheckCollection(childJobs);
            Checks.CheckFalse(childJobs.Any(a => a.Key == null));

            // ReadOnlyCollection wraps the caller's list rather than copying it, so later edits to
            // that list show through here.
            this.childJobs  = new ReadOnlyCollection<KeyValuePair<Job, object>>(childJobs);

            foreach(var job in this.childJobs)
                job.Key.ParentJob = this;
        }

        public ReadOnlyCollection<KeyValuePair<Job, object>> ChildJobs
        {
            get
            {
                Checks.CheckFalse(this.IsRunning);

                return this.childJobs;
            }
        }
        private readonly ReadOnlyCollection<KeyValuePair<Job, object>> childJobs;

        public string CustomProgressMessage
        {
            get
            {
                return this.customProgressMessage;
            }

            set
            {
                Checks.CheckFalse(this.IsRunning);

                this.customProgressMessage = value ?? string.Empty;
            }
        }
        private string customProgressMessage = string.Empty;

        public bool IsParallel
        {
            get
            {
                return this.isParallel;
            }

            set
            {
                Checks.CheckFalse(this.IsRunning);

                this.isParallel = value;
            }
        }
        private bool isParallel = true;

        public long ProgressGranularity
        {
            get
            {
                return this.progressGranularity;
            }

            set
            {
                // Accepted range is 10 to 1,000,000 units, with 1000 as the default.
                Checks.CheckBounds(value, 10, 1000000);

                this.progressGranularity = value;
            }
        }
        private long progressGranularity = 1000;

        public bool SingleTaskPerCore
        {
            get
            {
                return this.singleTaskPerCore;
            }

            set
            {
                Checks.CheckFalse(this.IsRunning);

                this.singleTaskPerCore = value;
            }
        }
        private bool singleTaskPerCore = true;

        protected override void Run(object data)
        {
            // Every child must still point back to this job (Dispose clears the links) and none
            // may already be running.
            Checks.CheckFalse(this.childJobs.Any(a => !ReferenceEquals(a.Key.ParentJob, this)));
            Checks.CheckFalse(this.childJobs.Any(a => a.Key.Status == JobStatus.Running));

            if(this.IsParallel)
            {
                var parallelOptions     = new ParallelOptions();

                // Caps concurrency at the processor count; without it Parallel.Invoke uses its
                // default limit.
                if(this.SingleTaskPerCore)
                    parallelOptions.MaxDegreeOfParallelism = Environment.ProcessorCount;

                Parallel.Invoke(
                    parallelOptions,

                    this.childJobs
                        .Select(a =>
                        {
                            var j       = a.Key;
                            var d       = a.Value;

                            return
                                new Action(() =>
                                {
                                    // Children not yet begun are skipped once cancellation starts
                                    // or this job has left the Running state.
                                    if(this.IsCancelling || this.Status != JobStatus.Running)
                                        return;

                                    var tempStatusInfo = j.Start(d);

                                    // Only failures are reported from the parallel branch, and the
                                    // fromChild default of false sends them straight to the base
                                    // update.
                                    if(tempStatusInfo.Status == JobStatus.Failed)
                                        this.UpdateStatus(tempStatusInfo);
                                });
                        })
                        .ToArray());
            }
            else
            {
                foreach(var job in this.childJobs)
                {
                    var j               = job.Key;
                    var d               = job.Value;

                    var tempStatusInfo = j.Start(d);

                    if(tempStatusInfo.Status == JobStatus.Failed)
                    {
                        // A failure is forwarded as it is and the remaining children are not
                        // started.
                        this.UpdateStatus(tempStatusInfo, fromChild:false);
                        break;
                    }

                    // Any other result triggers a recomputation of aggregate progress over all
                    // children.
                    this.UpdateStatus(tempStatusInfo, fromChild:true);

                    if(this.CheckStop())
                        break;
                }
            }
        }

        protected override void UpdateStatus(JobStatusInfo statusInfo, bool fromChild = false)
        {
            if(!fromChild)
            {
                base.UpdateStatus(statusInfo, fromChild:false);
            }
            else
            {
                // Scans every child's current StatusInfo; the first failed child found ends the
                // scan and takes precedence over progress.
                JobStatusInfo failedStatusInfo = null;
                var total = 0L;

                foreach(var job in this.childJobs)
                {
                    var status = job.Key.StatusInfo;

                    if(status.Status == JobStatus.Failed)
                    {
                        failedStatusInfo = status;
                        break;
                    }

                    if(status.Status == JobStatus.Running)
                        total += status.ProgressCovered * this.ProgressGranularity / status.ProgressTotal;

                    else if(status.Status != JobStatus.NotStarted)
                        total += this.ProgressGranularity;
                }

                if(failedStatusInfo != null)
                {
                    // The failed child's status replaces this job's progress, and then the whole
                    // aggregate is stopped.
                    base.UpdateStatus(failedStatusInfo, fromChild:false);

                    this.Stop(5000);
                }
                else
                {
                    // Example: three children at granularity 1000, one finished (1000), one at 25
                    // of 100 (250), one not started (0), give 1250 / 3 = 416 of 1000.
                    base.UpdateStatus(
                        new JobStatusInfo(
                            (long) total / childJobs.Count,
                            this.ProgressGranularity,
                            this.CustomProgressMessage,
                            ""),
                        fromChild:false);
                }
            }
        }

        public override void Dispose()
        {
            base.Dispose();

            // Clears the back-references set in the constructor, after which Run's parent check
            // would reject these children.
            foreach(var job in this.childJobs)
                job.Key.ParentJob = null;
        }
    }
}
