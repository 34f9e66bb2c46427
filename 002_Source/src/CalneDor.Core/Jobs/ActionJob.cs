using System;

namespace CalneDor.Core.Jobs
{
    // 'ActionJob' sealed class
    public sealed class ActionJob : SimpleJob
    {
        // 'action' field
        private readonly Action action;
        // 'ActionJob()' constructor
        public ActionJob(Action action)
        {
            Checks.CheckNotNull(action);

            this.action          = action;
        }

        // 'Run()' method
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
