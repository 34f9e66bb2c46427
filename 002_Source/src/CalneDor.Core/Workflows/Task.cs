/*
 * Base for workflow steps: a job with a validated identifier and preset data that converts to and
 * from a Task element. FromXml builds the concrete type through the factory registry. Run expects
 * the workflow's Repository as its data argument.
 */
using System;
using System.Threading.Tasks;

using System.Xml.Linq;

using CalneDor.Core.Jobs;
using CalneDor.Core.Presets;

namespace CalneDor.Core.Workflows
{
    public abstract class Task : SimpleJob
    {
        public const String XmlName = "Task";

        private const String xIdAttribute = "id";

        private readonly String id;

        public String Id { get { return id; } }

        public abstract PresetData Data { get; }

        protected Task(String id)
        {
            Checks.CheckTrue(Factory.IsValidId(id));
            this.id = id;
        }

        public static Task FromXml(XElement element)
        {
            Checks.CheckNotNull(element);
            Checks.CheckEqual(element.Name, XmlName);

            String id = element.Attribute(xIdAttribute).Value;
            // The prefix of the id attribute must name a registered factory, and that factory
            // decides the concrete task type.
            Task task = Factory.CreateTask(id);

            XElement xPreset = element.Element(Preset.XmlName);
            if (xPreset != null)
            {
                Preset preset = Preset.FromXml(xPreset);
                task.Data.SetPreset(preset);
            }

            return task;
        }

        public XElement ToXml()
        {
            XElement xTask = new XElement(XmlName);
            xTask.Add(new XAttribute(xIdAttribute, Id));

            PresetData data = Data;
            if (data != null)
            {
                // Only the current preset is written, and FromXml reads it back into the new
                // task's Data.
                xTask.Add(Data.CurrentPreset.ToXml(true));
            }

            return xTask;
        }

        protected override void Run(Object data)
        {
            RunInternal((Repository)data);
        }

        protected abstract void RunInternal(Repository repository);
    }
}
