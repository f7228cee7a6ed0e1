/*
 * Serves the update protocol over .NET remoting: derived classes supply sessions and a root
 * directory per session, and this base compares file lists and serves file bytes. CheckForUpdates
 * and both DownloadFile overloads first call ValidateSessionId and then work inside RootDirectory
 * for that session. Instructions are built through virtual hooks, so a subclass can change which
 * files are deleted, sent or followed by extra instructions without rewriting the comparison loop.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections;

namespace MIROTOR.Library.AutoUpdates
{
	/// <summary>
	/// File update service base, used to automatically update files from an 
	/// update server.
	/// </summary>
	public abstract class UpdateServiceBase : MarshalByRefObject, IUpdateService
	{
		public UpdateServiceBase()
		{
		}

		#region IUpdateService Members

		public abstract string OpenSession(string token, string clientId);
		public string OpenSession(string token)
		{
			return OpenSession(token, null);
		}

		public abstract void CloseSession(string sessionId);

		/// <summary>
		/// Callers go on as soon as this returns, so an invalid session has to be rejected by
		/// throwing.
		/// </summary>
		public abstract void ValidateSessionId(string sessionId);

		/// <summary>
		/// This is the base directory that should be returned with the 
		/// RootDirectory by the client in the CheckForUpdates step to
		/// alleviate the need to carry the full path for each file.
		/// </summary>
		protected abstract string RootDirectory(string sessionId);    

		/// <summary>
		/// The bytes come back unchanged, so a client can check a full round trip.
		/// </summary>
		public byte[] Ping(byte[] echo)
		{
			return echo;
		}
		
		public UpdateInstructionCollection CheckForUpdates(string sessionId, FileInformationCollection files)
		{
			return CheckForUpdates(sessionId, files, false);
		}

		public virtual UpdateInstructionCollection CheckForUpdates(string sessionId, FileInformationCollection files, bool fullRefresh)
		{
			// validate the session first...
			ValidateSessionId(sessionId);
			
			// files to be distributed by the server
			FileInformationCollection serverFiles = GetServerFiles(sessionId);

			UpdateInstructionCollection instructions = new UpdateInstructionCollection();

			// build a hash for the client files so that if the file the server is looking
			// for does not exist in the collection, we download the whole file
			Hashtable clientFileHash = new Hashtable(files.Count);

			// build a hash for the server files so that if the client has a file that 
			// the system doesn't recommend, we delete the file
			Hashtable serverFileHash = new Hashtable(serverFiles.Count);

			// build the hashtable
			foreach ( FileInformation fileInfo in serverFiles ) serverFileHash[fileInfo] = fileInfo;
			// Both tables are keyed by FileInformation, so matching relies on that type's own
			// equality and hash code. Client files the server lacks get Delete instructions, which
			// therefore come before any Download in the list, and this happens under fullRefresh
			// too.
			foreach ( FileInformation fileInfo in files )
			{
				clientFileHash[fileInfo] = fileInfo;

				// delete the file if it no longer belongs in the installation
				if ( SkipFile(fileInfo) ) continue;
				else if ( DeleteFile(sessionId, fileInfo, serverFileHash) ) instructions.Add(AutoUpdateCommands.Delete, fileInfo);
			}

			FileInformation clientFile;

			// build instructions for the client to update itself
			foreach ( FileInformation serverFile in serverFiles )
			{
				if ( SkipFile(serverFile) ) continue;
				// A full refresh downloads every non-skipped server file without consulting the
				// client list or calling OnAfterFileReplace.
				if ( fullRefresh ) instructions.Add(AutoUpdateCommands.Download, serverFile);
				else if ( !clientFileHash.Contains(serverFile) ) 
				{
					// if the client does not have the file, download it
					instructions.Add(AutoUpdateCommands.Download, serverFile);
					// The hook lets a subclass append more instructions directly after each
					// download added here.
					OnAfterFileReplace(sessionId, serverFile, instructions);
				}
				else
				{
					// The client's own entry is fetched, so ReplaceFile compares the two versions
					// rather than the same object.
					clientFile = clientFileHash[serverFile] as FileInformation;
					
					// if the file differs, download it
					if ( ReplaceFile(sessionId, clientFile, serverFile) == true )
					{
						instructions.Add(AutoUpdateCommands.Download, serverFile);
						OnAfterFileReplace(sessionId, serverFile, instructions);
					}
				}
			}

			return instructions;
		}

		/// <summary>
		/// Determines if a client-files should be deleted from the
		/// client's hard drive.
		/// </summary>
		protected virtual bool DeleteFile(string sessionId, FileInformation clientFile, Hashtable serverFileHash)
		{
			// By default, whatever the server does not list is deleted.
			return !serverFileHash.Contains(clientFile);
		}

		/// <summary>
		/// Determines if a client file differs from a server file
		/// </summary>
		protected virtual bool ReplaceFile(string sessionId, FileInformation clientFile, FileInformation serverFile)
		{
			return serverFile.ReplaceFile(clientFile);
		}

		protected virtual void OnAfterFileReplace(string sessionId, FileInformation serverFile, UpdateInstructionCollection instructions)
		{

		}

		/// <summary>
		/// This is the whole-file download; ReadFile rejects files over int.MaxValue bytes.
		/// </summary>
		public virtual byte[] DownloadFile(string sessionId, FileInformation file)
		{
			// validate the session first...
			ValidateSessionId(sessionId);

			// returns the binary data for the specified file
			string rootDirectory = RootDirectory(sessionId);
			FileInfo fileInfo = file.GetFileInfo(rootDirectory);
			// The check runs before reading, so a relative path such as ..\x cannot reach files
			// outside the root.
			EnsureWithinRoot(rootDirectory, fileInfo);

			return FileHelper.ReadFile(fileInfo);
		}

		/// <summary>
		/// This is the client's chunked path; it returns null once startIndex is at or past the
		/// end, which the client takes as the last chunk.
		/// </summary>
		public byte[] DownloadFile(string sessionId, FileInformation file, long startIndex, long length)
		{
			// validate the session first...
			ValidateSessionId(sessionId);

			string rootDirectory = RootDirectory(sessionId);
			FileInfo fileInfo = file.GetFileInfo(rootDirectory);
			EnsureWithinRoot(rootDirectory, fileInfo);

			return FileHelper.ReadFile(fileInfo, startIndex, length);
		}

		/// <summary>
		/// Ensures the requested file lies inside the root directory
		/// </summary>
		private static void EnsureWithinRoot(string rootDirectory, FileInfo fileInfo)
		{
			string root = Path.GetFullPath(string.IsNullOrEmpty(rootDirectory) ? "." : rootDirectory);
			if ( !root.EndsWith(Path.DirectorySeparatorChar.ToString()) ) root += Path.DirectorySeparatorChar;

			if ( !Path.GetFullPath(fileInfo.FullName).StartsWith(root, StringComparison.OrdinalIgnoreCase) )
				throw new UnauthorizedAccessException("The requested file is outside the update directory.");
		}
		#endregion

		#region Protected Properties
		/// <summary>
		/// Get the server files - by default, this method reads the server directory,
		/// but you can override it to provide alternate methods for getting the files
		/// (i.e. checking the running processes and pushing out updates for those that
		/// are running versus everything for example)
		/// </summary>
		protected virtual FileInformationCollection GetServerFiles(string sessionId)
		{
			// returns the files that need to be distributed to the client
			FileInformationCollection serverFiles = new FileInformationCollection();
			// The root and the RecurseDirectories flag are passed straight to AddDirectory.
			serverFiles.AddDirectory(RootDirectory(sessionId), RecurseDirectories);

			return serverFiles;
		}

		protected virtual bool RecurseDirectories
		{
			get { return false; }
		}
		
		/// <summary>
		/// Determines if the file is in a list of files to skip for updates
		/// </summary>
		protected virtual bool SkipFile(FileInformation file)
		{
			// By default nothing is skipped; a skipped file gets neither a Delete nor a Download
			// instruction.
			return false;
		}

		#endregion

	} // UpdateServiceBase
}
