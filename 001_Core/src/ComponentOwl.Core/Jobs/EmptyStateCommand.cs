/*
 * A state command with no content: it reports the initial state, empty text and no performer, and
 * it rejects any attempt to assign a performer.
 */
using System;

namespace ComponentOwl.Core.Jobs
{
	internal sealed class EmptyStateCommand : IStateCommand
	{
		#region IStateCommand Members

		public ICommandPerformer CommandPerformer
		{
			get
			{
				return null;
			}
			set
			{
				throw new NotSupportedException("Cannot set CommandPerformer property on empty command.");
			}
		}

		public bool IsInitialState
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

		#endregion
	}
}
