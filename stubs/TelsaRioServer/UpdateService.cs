// Stand-in for the update server behind AutoUpdate.rem: the project's UpdateServiceBase
// over one folder, opening sessions only for the tokens given on the command line.
using System;
using System.Collections;
using System.IO;
using MIROTOR.Library.AutoUpdates;

namespace TelsaRioServer
{
	public class UpdateService : UpdateServiceBase, IUpdateService
	{
		private readonly string _folder;
		private readonly ArrayList _tokens;
		private readonly Hashtable _sessions = Hashtable.Synchronized(new Hashtable());

		public UpdateService(string folder, ArrayList tokens)
		{
			_folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			_tokens = tokens;
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public override string OpenSession(string token, string clientId)
		{
			if (!_tokens.Contains(token))
			{
				Console.WriteLine("AutoUpdate: refused token '{0}' from client {1}", token, clientId);
				throw new ApplicationException("The installation token is not valid.");
			}
			string sessionId = Guid.NewGuid().ToString("N");
			_sessions[sessionId] = clientId;
			Console.WriteLine("AutoUpdate: session {0} opened for client {1}", sessionId, clientId);
			return sessionId;
		}

		public override void CloseSession(string sessionId)
		{
			_sessions.Remove(sessionId);
			Console.WriteLine("AutoUpdate: session {0} closed", sessionId);
		}

		public override void ValidateSessionId(string sessionId)
		{
			if (sessionId == null || !_sessions.Contains(sessionId))
				throw new ApplicationException("Unknown update session '" + sessionId + "'.");
		}

		protected override string RootDirectory(string sessionId)
		{
			return _folder;
		}

		public override UpdateInstructionCollection CheckForUpdates(string sessionId, FileInformationCollection files, bool fullRefresh)
		{
			UpdateInstructionCollection instructions = base.CheckForUpdates(sessionId, files, fullRefresh);
			Console.WriteLine("AutoUpdate: session {0} sent {1} files, needs {2} instructions", sessionId, files.Count, instructions.Count);
			foreach (UpdateInstruction instruction in instructions)
				Console.WriteLine("AutoUpdate:   {0} {1}", instruction.Command, instruction.File.RelativePath);
			return instructions;
		}

		public new byte[] DownloadFile(string sessionId, FileInformation file, long startIndex, long length)
		{
			byte[] data = base.DownloadFile(sessionId, file, startIndex, length);
			Console.WriteLine("AutoUpdate: session {0} downloaded {1} from {2}, {3} bytes", sessionId, file.RelativePath, startIndex, data == null ? 0 : data.Length);
			return data;
		}
	}
}
