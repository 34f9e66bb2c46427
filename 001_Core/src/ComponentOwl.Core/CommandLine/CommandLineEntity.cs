/*
 * Base for named command-line items, holding a name that is fixed at construction and passed
 * through a null check.
 */
namespace ComponentOwl.Core.CommandLine
{
	internal abstract class CommandLineEntity
	{
		private readonly string name;
		
		public string Name
		{
			get
			{
				return name;
			}
		}
		
		protected CommandLineEntity(string name)
		{
			Checks.CheckNotNull(name, "name");
			this.name = name;
		}
	}
}
