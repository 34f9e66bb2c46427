/*
 * Wraps a parameterless delegate as a single-step job: Run accepts only null data, calls the
 * delegate once, then reports one-of-one progress unless a stop was requested.
 */
using System;

namespace CalneDor.Core.Jobs
{
    public sealed class ActionJob : SimpleJob
    {
        private readonly Action action;
        public ActionJob(Action action)
        {
            Checks.CheckNotNull(action);

            this.action          = action;
        }

        protected override void Run(object data)
        {
            Checks.CheckTrue(data == null);

            this.action();

            if(this.CheckStop())
                return;

            this.UpdateStatus(1, 1);
        }
    }
}
