/*
 * Empty placeholder state command for slot 0 of a new CommandHistory: it has no performer, refuses
 * one, reports itself empty and has empty text.
 */
using System;

namespace ComponentOwl.Core.Jobs
{
	internal sealed class NullStateCommand : IStateCommand, ICommand
	{
		public ICommandPerformer CommandPerformer
		{
			get
			{
				return null;
			}
			set
			{
				throw new NotSupportedException("It's not possible to set the command performer of the last command.");
			}
		}

		public bool IsEmptyCommand
		{
			get
			{
				return true;
			}
		}

		public string Text
		{
			get
			{
				return string.Empty;
			}
		}
	}
}
