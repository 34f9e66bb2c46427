/*
 * Pairs an example command-line string with its description; both pass through Checks.CheckString
 * on construction and cannot change afterward.
 */
namespace ComponentOwl.Core.CommandLine
{
	internal sealed class CommandLineExample
	{
		private readonly string value;
		private readonly string description;
		
		public string Value
		{
			get
			{
				return value;
			}
		}
		
		public string Description
		{
			get
			{
				return description;
			}
		}
		
		public CommandLineExample(string value, string description)
		{
			Checks.CheckString(value, "value");
			Checks.CheckString(description, "description");
			this.value = value;
			this.description = description;
		}
	}
}
