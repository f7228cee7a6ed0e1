using System;
using System.IO;

namespace MIROTOR.Library.AutoUpdates
{
	/// <summary>
	/// One step of an update: a command, the file it acts on and optional run arguments. No setters
	/// exist, so fields change only in the constructors.
	/// </summary>
	[Serializable]
	// Once created, the UpdateInstruction object should be immutable
	public class UpdateInstruction
	{
		private AutoUpdateCommands _command = AutoUpdateCommands.None;
		private FileInformation _fileInfo = null;
		private string _runArguments = null;

		#region Constructors
		
		public UpdateInstruction(AutoUpdateCommands command, FileInformation fileInfo)
		{
			_command = command;
			_fileInfo = fileInfo;
		}

		public UpdateInstruction(AutoUpdateCommands command, FileInformation fileInfo, string runArguments) 
		{
			_command = command;
			_fileInfo = fileInfo;
			_runArguments = runArguments;
		}

		/// <summary>
		/// Copy constructor; throws if the source has a null file, because the FileInformation copy
		/// constructor reads its fields.
		/// </summary>
		public UpdateInstruction(UpdateInstruction o) {
			_command = o._command;
			_fileInfo = new FileInformation(o._fileInfo); // need not be, but defensively safer to create a new object here.
			_runArguments = o._runArguments; // immutable object, no need for new obect copy
		}

        #endregion // Constructors

        #region Properties

        public AutoUpdateCommands Command
		{
			get
			{
				return _command;
			}
		}

		public FileInformation File
		{
			get
			{
				return _fileInfo;
			}
		}

		public string RunArguments
		{
			get
			{
				return _runArguments;
			}
		}

        #endregion // Properties
    }
}
