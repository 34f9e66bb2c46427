/*
 * Keeps a linear undo/redo history in a list whose slot 0 holds a state command, plus an index
 * pointing at the last applied command. DoCommand runs a command through its performer and, on
 * success, hands it to AddCommand, which disposes and drops any redo tail before appending. Undo
 * and Redo move the index one step, reverting or reapplying action commands and restoring the
 * matching state command. A failed step collapses the history to the state in effect.
 * HistoryChanged tells subscribers whether state commands were involved.
 */
using System;
using System.Collections.Generic;
using ComponentOwl.Core.Collections;
using System.Collections.ObjectModel;

namespace ComponentOwl.Core.Jobs
{
	public sealed class CommandHistory : IDisposable
	{
		/// <summary>
		/// Index of the last applied command; 0 means only the initial state is in effect. Example:
		/// list [s0, A, B] with index 2 makes B the first undo and leaves nothing to redo.
		/// </summary>
		private int commandIndex_;
		private readonly List<ICommand> commandList_;
		private bool isDisposed_;

		public bool CanRedo
		{
			get
			{
				CheckNotDisposed();
				// Redo is possible while entries sit after the index: with 3 entries and index 1,
				// 3 > 2 is true.
				return commandList_.Count > commandIndex_ + 1;
			}
		}

		public bool CanUndo
		{
			get
			{
				CheckNotDisposed();
				// Index 0 is the initial state, which cannot be undone.
				return commandIndex_ != 0;
			}
		}

		public ReadOnlyCollection<ICommand> CommandList
		{
			get
			{
				return commandList_.AsReadOnly();
			}
		}

		public int CommandIndex
		{
			get
			{
				return commandIndex_;
			}
		}

		public IStateCommand CurrentState
		{
			get
			{
				// GetStateCommand walks back from the index to the nearest state command, so
				// action commands after a state leave that state current.
				return GetStateCommand(commandIndex_);
			}
		}

		public int CurrentStateIndex
		{
			get
			{
				// Found with IndexOf, which returns the first matching entry.
				return commandList_.IndexOf(CurrentState);
			}
		}

		public ICommand FirstUndoCommand
		{
			get
			{
				CheckNotDisposed();
				if (!CanUndo)
					return null;
				return commandList_[commandIndex_];
			}
		}

		public ICommand FirstRedoCommand
		{
			get
			{
				CheckNotDisposed();
				if (!CanRedo)
					return null;
				return commandList_[commandIndex_ + 1];
			}
		}

		public IStateCommand InitialState
		{
			get
			{
				// Slot 0 is cast as a state command; the constructor, Clear and SetInitialState
				// each put one there.
				return (IStateCommand)commandList_[0];
			}
			private set
			{
				commandList_[0] = value;
			}
		}

		public bool IsDisposed
		{
			get
			{
				return isDisposed_;
			}
		}

		public event HistoryChangedDelegate HistoryChanged;

		public CommandHistory()
		{
			// The list starts with a NullStateCommand so that GetStateCommand has a state at slot
			// 0 to fall back to, and CanUndo starts false.
			commandList_ = new List<ICommand>(new ICommand[]
			{
				new NullStateCommand()
			});
		}

		/// <summary>
		/// Records a command without running it; the type check accepts IActionCommand or
		/// IStateCommand instances.
		/// </summary>
		public void AddCommand(ICommand command)
		{
			CheckNotDisposed();
			Checks.CheckNotNull(command, "command");
			Checks.CheckType(command, new Set<Type>(new Type[]
			{
				typeof(IActionCommand),
				typeof(IStateCommand)
			}), "command");
			// Adding after an undo discards the redo tail. Example: [s0, A, B, C] at index 1
			// disposes B and C, removes 2 entries, then appends D at index 2.
			if (CanRedo)
			{
				for (int i = commandIndex_ + 1; i < commandList_.Count; i++)
				{
					CommandHistory.DisposeCommand(commandList_[i]);
				}
				commandList_.RemoveRange(commandIndex_ + 1, commandList_.Count - (commandIndex_ + 1));
			}
			commandList_.Add(command);
			commandIndex_++;
			// The event flag is true only when the appended command is a state command.
			OnHistoryChanged(command is IStateCommand);
		}

		/// <summary>
		/// Keeps only the state in effect at the current index, moving it to slot 0 and disposing
		/// every other entry; it raises no HistoryChanged itself, so Undo and Redo raise it after
		/// calling it.
		/// </summary>
		public void Clear()
		{
			IStateCommand currentState = CurrentState;
			// The entry at this position is spared from disposal because it stays in the list.
			int index = commandList_.IndexOf(currentState);
			for (int i = 0; i < commandList_.Count; i++)
			{
				if (i != index)
					CommandHistory.DisposeCommand(commandList_[i]);
			}
			commandList_.Clear();
			commandList_.Add(currentState);
			commandIndex_ = 0;
		}

		/// <summary>
		/// Disposes every command, the initial state included; afterwards every member that calls
		/// CheckNotDisposed throws.
		/// </summary>
		public void Dispose()
		{
			CheckNotDisposed();
			foreach (ICommand current in commandList_)
			{
				CommandHistory.DisposeCommand(current);
			}
			commandList_.Clear();
			isDisposed_ = true;
		}

		/// <summary>
		/// Runs the command and records it only if each step returns true. An action command goes
		/// through DoCommand first; a state command is then applied with SetStateCommand. A command
		/// implementing both goes through both steps. On failure the history is left unchanged.
		/// </summary>
		public void DoCommand(ICommand command)
		{
			CheckNotDisposed();
			Checks.CheckNotNull(command, "command");
			Checks.CheckType(command, new Set<Type>(new Type[]
			{
				typeof(IActionCommand),
				typeof(IStateCommand)
			}), "command");
			// Both steps call the performer, so it must be set before anything runs.
			Checks.CheckNotNull(command.CommandPerformer, "command.CommandPerformer");
			bool succeeded = true;
			if (command is IActionCommand)
			{
				IActionCommand actionCommand = command as IActionCommand;
				succeeded = actionCommand.CommandPerformer.DoCommand(actionCommand);
			}
			IStateCommand stateCommand = command as IStateCommand;
			if (succeeded && stateCommand != null)
			{
				succeeded = stateCommand.CommandPerformer.SetStateCommand(stateCommand);
			}
			if (succeeded)
			{
				AddCommand(command);
			}
		}

		public void Redo()
		{
			CheckNotDisposed();
			Checks.CheckTrue(CanRedo, ResourceStringLoader.GetString(2191));
			bool succeeded = true;
			bool hasStateCommandsChanged = false;
			// The command to redo is the one just after the index.
			ICommand command = commandList_[commandIndex_ + 1];
			if (command is IActionCommand)
			{
				IActionCommand actionCommand = command as IActionCommand;
				succeeded = actionCommand.CommandPerformer.DoCommand(actionCommand);
			}
			IStateCommand stateCommand = command as IStateCommand;
			if (succeeded && stateCommand != null)
			{
				succeeded = stateCommand.CommandPerformer.SetStateCommand(stateCommand);
				// The flag is set even if SetStateCommand fails; the failure path below sets it
				// too.
				hasStateCommandsChanged = true;
			}
			if (succeeded)
			{
				commandIndex_++;
			}
			else
			{
				// On failure the history collapses to the state current at the unchanged index,
				// and the redo tail is disposed with everything else.
				Clear();
				hasStateCommandsChanged = true;
			}
			OnHistoryChanged(hasStateCommandsChanged);
		}

		/// <summary>
		/// Replaces slot 0. The loop rejects the same object appearing later in the list.
		/// HistoryChanged(true) is raised even when the command is already the initial state.
		/// </summary>
		public void SetInitialState(IStateCommand command)
		{
			Checks.CheckNotNull(command, "command");
			for (int i = 1; i < commandList_.Count; i++)
			{
				IStateCommand stateCommand = commandList_[i] as IStateCommand;
				if (object.ReferenceEquals(stateCommand, command))
				{
					throw new InvalidOperationException(string.Format("The command passed matches an earlier state command in the list, thus the list would be invalid. The command type is '{0}' and the index is '{1}'.", command.GetType().FullName, i));
				}
			}
			// The old initial state is disposed only when it is actually replaced.
			if (!object.ReferenceEquals(command, InitialState))
			{
				CommandHistory.DisposeCommand(InitialState);
				InitialState = command;
			}
			OnHistoryChanged(true);
		}

		public void Undo()
		{
			CheckNotDisposed();
			Checks.CheckTrue(CanUndo, ResourceStringLoader.GetString(2285));
			bool succeeded = true;
			bool hasStateCommandsChanged = false;
			// The command to undo is the one at the index.
			ICommand command = commandList_[commandIndex_];
			if (command is IActionCommand)
			{
				IActionCommand actionCommand = command as IActionCommand;
				succeeded = actionCommand.CommandPerformer.UndoCommand(actionCommand);
			}
			IStateCommand stateCommand = command as IStateCommand;
			if (succeeded && stateCommand != null)
			{
				// Restores the state before this one by scanning back from index - 1. Example:
				// [s0, A, s1] at index 2 restores s0.
				succeeded = stateCommand.CommandPerformer.SetStateCommand(GetStateCommand(commandIndex_ - 1));
				hasStateCommandsChanged = true;
			}
			if (succeeded)
			{
				commandIndex_--;
			}
			else
			{
				Clear();
				hasStateCommandsChanged = true;
			}
			OnHistoryChanged(hasStateCommandsChanged);
		}

		/// <summary>
		/// Only commands implementing IDisposable are disposed; others are just dropped from the
		/// list.
		/// </summary>
		private static void DisposeCommand(ICommand command)
		{
			IDisposable disposable = command as IDisposable;
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}

		/// <summary>
		/// Scans backward from index, inclusive, and returns the first state command found; throws
		/// if none exists at or before index.
		/// </summary>
		private IStateCommand GetStateCommand(int index)
		{
			for (int i = index; i >= 0; i--)
			{
				IStateCommand stateCommand = commandList_[i] as IStateCommand;
				if (stateCommand != null)
				{
					return stateCommand;
				}
			}
			throw new ApplicationException("The command list has an invalid state: there is no state where it should be one.");
		}

		private void OnHistoryChanged(bool hasStateCommandsChanged)
		{
			if (HistoryChanged != null)
			{
				HistoryChanged(hasStateCommandsChanged);
			}
		}

		private void CheckNotDisposed()
		{
			Checks.CheckFalse(IsDisposed, "The object is disposed, no operation can be performed.");
		}
	}
}
