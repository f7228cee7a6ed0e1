/*
 * Carries auto-update progress to event handlers: a state, a status message, the total and
 * completed instruction counts, and optionally the instruction just handled. Every value is set
 * only by a constructor and read through get-only properties.
 */
using System;

namespace MIROTOR.Library.AutoUpdates
{
	public class AutoUpdateEventArgs : EventArgs
	{
		private UpdateInstruction _lastInstruction = null;
		private int _instructionCount = 0;
		private int _instructionsCompleted = 0;
		/// <summary>
		/// Starts as an empty string, so StatusMessage is not null unless a caller passes null.
		/// </summary>
		private string _statusMessage = "";
		private AutoUpdateState _state = AutoUpdateState.Idle;

        #region Constructors

		// _state only constructor
		public AutoUpdateEventArgs(AutoUpdateState state) {
			_state = state;
		}

		public AutoUpdateEventArgs(AutoUpdateState state, string statusMessage, int instructionCount, int instructionsCompleted) {
			_state = state;
			_instructionCount = instructionCount;
			_instructionsCompleted = instructionsCompleted;
			_statusMessage = statusMessage;
		}

		/// <summary>
		/// A report with no explicit state counts as Running; ("Copying", 5, 2) gives state Running
		/// with 2 of 5 complete.
		/// </summary>
		public AutoUpdateEventArgs(string statusMessage, int instructionCount, int instructionsCompleted) : 
			this(AutoUpdateState.Running, statusMessage, instructionCount, instructionsCompleted) {
		}

		/// <summary>
		/// Chains through the Running overload, so LastInstruction is non-null only when this
		/// constructor gets a non-null instruction.
		/// </summary>
		public AutoUpdateEventArgs(UpdateInstruction lastInstruction, string statusMessage, int instructionCount, int instructionsCompleted) : 
			this(statusMessage, instructionCount, instructionsCompleted) {
			_lastInstruction = lastInstruction;
		}

        #endregion // Constructors

        #region Properties
		public AutoUpdateState State {
			get {
				return _state;
			}
		}

		public UpdateInstruction LastInstruction {
			get {
				return _lastInstruction;
			}
		}

		public int InstructionCount {
			get {
				return _instructionCount;
			}
		}

		public int InstructionsCompleted {
			get {
				return _instructionsCompleted;
			}
		}

		public string StatusMessage {
			get {
				return _statusMessage;
			}
		}

        #endregion // Properties
    }
}
