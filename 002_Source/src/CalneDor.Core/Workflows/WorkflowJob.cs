/*
 * Runs a workflow's tasks in order and shares one repository among them. It forwards each task's
 * progress and stop checks to this job, and it ends at the first unsuccessful task or stop
 * request.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using CalneDor.Core.Jobs;
using CalneDor.Core.Presets;

namespace CalneDor.Core.Workflows
{
    public sealed class WorkflowJob : SimpleJob
    {
        protected override void Run(Object data)
        {
            Checks.CheckType(data, typeof(Workflow), false);

            Workflow workflow = (Workflow)data;
            IList<Task> tasks = workflow.CreateTasks();
            Repository repository = new Repository();

            Int32 tasksCount = tasks.Count;

            JobCheckStopEventHandler checkStop = new JobCheckStopEventHandler(TaskCheckStopEvent);
            JobStatusEventHandler taskStatusChanged = null;

            for (Int32 i = 0; i < tasksCount; i++)
            {
                UpdateStatus(i, tasksCount, 0, 1, String.Empty, String.Empty);

                if (taskStatusChanged == null)
                {
                    // The handler is built only once, but it captures the loop variable i, which
                    // C# shares across for iterations, so it reports the current index; with 3
                    // tasks, progress inside the second task shows as step 1 of 3.
                    taskStatusChanged = (job, info) => UpdateStatus(i, tasksCount, info.ProgressCovered, info.ProgressTotal, info.Message, String.Empty);
                }

                Task task = tasks[i];
                task.StatusChanged += taskStatusChanged;
                task.CheckStopEvent += checkStop;
                JobStatusInfo statusInfo = task.Start(repository);
                task.StatusChanged -= taskStatusChanged;
                task.CheckStopEvent -= checkStop;
                // Any status other than Succeeded becomes this job's status, and the remaining
                // tasks are skipped.
                if (statusInfo.Status != JobStatus.Succeeded)
                {
                    UpdateStatus(statusInfo, false);
                    break;
                }

                if (CheckStop()) break;
            }

            repository.Dispose();
        }

        private Boolean TaskCheckStopEvent(Job job, JobStatusInfo statusInfo)
        {
            return CheckStop();
        }
    }
}
