using System;

namespace CalneDor.Core.Jobs
{
    // 'ParametrizedActionJob' sealed class
    public sealed class ParametrizedActionJob<T> : SimpleJob
    {
        // 'action' field
        private readonly Action<T> action;

        // 'ParametrizedActionJob()' constructor
        public ParametrizedActionJob(Action<T> action)
        {
            Checks.CheckNotNull(action);

            this.action     = action;
        }

        // 'Run()' method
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
