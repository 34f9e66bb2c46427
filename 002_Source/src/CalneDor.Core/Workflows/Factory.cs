/*
 * Keeps a static registry of named factories and routes the creation of data objects, tasks and
 * workflows to them by identifier. An identifier has the form Factory.Object, for example
 * "Workflows.Custom". The part before the dot selects the registered factory, which then receives
 * the whole identifier and builds the object. A factory must be registered before any identifier
 * naming it is used, or the lookup throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CalneDor.Core.Workflows
{
    public abstract class Factory
    {
        /// <summary>
        /// Dictionary of all registered factories. Key is factory name, value is factory instance.
        /// </summary>
        private static readonly Dictionary<String, Factory> Factories = new Dictionary<String, Factory>();

        /// <summary>
        /// Dots in object identifiers.
        /// </summary>
        private const Char Dot = '.';

        /// <summary>
        /// Name of this factory. Also first word in object identifiers.
        /// </summary>
        private readonly String name;

        public String Name { get { return name; } }

        /// <summary>
        /// A name holds letters only, so it can never contain the dot that separates the parts of
        /// an identifier.
        /// </summary>
        protected Factory(String name)
        {
            Checks.CheckTrue(IsValidName(name));
            this.name = name;
        }

        public static DataObject CreateDataObject(String id)
        {
            return GetFactory(id).CreateDataObjectInternal(id);
        }

        public static Task CreateTask(String id)
        {
            return GetFactory(id).CreateTaskInternal(id);
        }

        public static Workflow CreateWorkflow(String id)
        {
            return GetFactory(id).CreateWorkflowInternal(id);
        }

        /// <summary>
        /// Throws ArgumentException when no factory with this prefix is registered; the registry
        /// uses the default case-sensitive key comparison, so "workflows.Custom" does not find
        /// "Workflows".
        /// </summary>
        public static Factory GetFactory(String id)
        {
            Checks.CheckTrue(IsValidId(id));
            String name = GetFactoryName(id);

            Factory factory;
            if (!Factories.TryGetValue(name, out factory))
            {
                throw new ArgumentException(String.Format("Factory \"{0}\" is not registered.", name));
            }

            return factory;
        }

        public static String GetFactoryName(String id)
        {
            Checks.CheckTrue(IsValidId(id));
            // For "Workflows.Custom", IndexOf finds the dot at 9 and Substring(0, 9) gives
            // "Workflows".
            return id.Substring(0, id.IndexOf(Dot));
        }

        public static String GetObjectName(String id)
        {
            Checks.CheckTrue(IsValidId(id));
            Int32 index = id.IndexOf(Dot);

            // Takes everything after the dot: for "Workflows.Custom" the index is 9, so the call
            // is Substring(10, 6), giving "Custom".
            return id.Substring(index + 1, id.Length - (index + 1));
        }

        public static Boolean IsValidName(String name)
        {
            if (String.IsNullOrEmpty(name))
            {
                return false;
            }

            return name.All(Char.IsLetter);
        }

        public static Boolean IsValidId(String id)
        {
            if (String.IsNullOrEmpty(id))
            {
                return false;
            }

            // Counts the dots so that exactly one is required; both "a.b.c" and "ab" fail here.
            Int32 dotCount = id.Sum(c => c == Dot ? 1 : 0);
            if (dotCount != 1)
            {
                return false;
            }

            Int32 dotIndex = id.IndexOf(Dot);
            // A leading or trailing dot would leave one part empty.
            if (dotIndex == 0 || dotIndex == id.Length - 1)
            {
                return false;
            }

            // With the dot removed, every remaining character must be a letter, so digits, spaces
            // and underscores are rejected.
            if (!id.Remove(dotIndex, 1).All(Char.IsLetter))
            {
                return false;
            }

            return true;
        }

        public static void RegisterFactory(Factory factory)
        {
            Checks.CheckNotNull(factory);

            if (Factories.ContainsKey(factory.Name))
            {
                throw new ArgumentException(String.Format("Factory \"{0}\" has been already registered.", factory.Name));
            }

            Factories.Add(factory.Name, factory);
        }

        protected abstract DataObject CreateDataObjectInternal(String id);

        protected abstract Task CreateTaskInternal(String id);

        protected abstract Workflow CreateWorkflowInternal(String id);
    }
}
