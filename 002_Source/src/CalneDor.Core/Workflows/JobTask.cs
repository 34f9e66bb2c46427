/*
 * Task base that carries preset data and declares hooks for creating, initializing and finalizing
 * a Job against the shared repository.
 */
using System;
using System.Threading.Tasks;

using CalneDor.Core.Jobs;
using CalneDor.Core.Presets;

namespace CalneDor.Core.Workflows
{
    public abstract class JobTask : Task
    {
        private readonly PresetData jobData;

        public override PresetData Data { get { return jobData; } }

        protected JobTask(String id, PresetData jobData)
            : base(id)
        {
            Checks.CheckNotNull(jobData);
            this.jobData = jobData;
        }

        protected abstract void CreateJob(Job job, Repository repository);

        protected abstract void InitializeJob(Job job, Repository repository);

        /// <summary>
        /// By default, finalization disposes the job; an override that does not call base must
        /// release the job itself.
        /// </summary>
        protected virtual void FinalizeJob(Job job, Repository repository)
        {
            job.Dispose();
        }
    }
}
