/*
 * Wraps a caller-supplied task list as a workflow with the fixed id "Workflows.Custom".
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using CalneDor.Core.Jobs;

namespace CalneDor.Core.Workflows
{
    public class CustomWorkflow : Workflow
    {
        private readonly List<Task> tasks;

        public List<Task> Tasks { get { return tasks; } }

        public CustomWorkflow(IEnumerable<Task> tasks)
            : base("Workflows.Custom")
        {
            Checks.CheckEnumerable<Task>(tasks, true);

            this.tasks = new List<Task>(tasks);
        }

        public override IList<Task> CreateTasks()
        {
            // Returns the same list instance as Tasks, so changes made through Tasks affect later
            // runs.
            return tasks;
        }
    }
}
