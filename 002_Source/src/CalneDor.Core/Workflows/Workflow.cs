/*
 * Base for workflows: an identifier checked against the Factory format, and a CreateTasks method
 * that yields the ordered tasks WorkflowJob runs one by one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using CalneDor.Core.Presets;

namespace CalneDor.Core.Workflows
{
    public abstract class Workflow
    {
        private readonly String id;

        public String Id { get { return id; } }

        protected Workflow(String id)
        {
            Checks.CheckTrue(Factory.IsValidId(id));
            this.id = id;
        }

        public abstract IList<Task> CreateTasks();
    }
}
