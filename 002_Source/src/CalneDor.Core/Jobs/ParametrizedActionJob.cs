/*
 * Runs a delegate taking T as a single-step job: non-null data must be of type T, null skips the
 * type check, and one-of-one progress is reported unless stopped.
 */
using System;

namespace CalneDor.Core.Jobs
{
    public sealed class ParametrizedActionJob<T> : SimpleJob
    {
        private readonly Action<T> action;

        public ParametrizedActionJob(Action<T> action)
        {
            Checks.CheckNotNull(action);

            this.action     = action;
        }

        protected override void Run(object data)
        {
            if(data != null)
                Checks.CheckType(data, typeof(T));

            this.action((T) data);

            if(this.CheckStop())
                return;

            this.UpdateStatus(1, 1);
        }
    }
}
