/*
 * Keeps a client install directory in step with a remote update service. A caller constructs it
 * from app settings or from an explicit token, URLs and directory, calls Connect to open a
 * session, then calls Run, which queues UpdaterThread on the thread pool and blocks until that
 * worker sets the shared AutoResetEvent. The worker loads a cached list of local files or scans
 * the directory, asks the service for instructions and carries them out, downloading files in
 * chunks. Anything that cannot be done while the app runs goes into a run-on-exit command list
 * that is written to a batch file, and the outcome is left in _result for Run to return.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using System.Configuration;
using System.Runtime.Remoting;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.Win32;

namespace MIROTOR.Library.AutoUpdates
{
	/// <summary>
	/// File update client, used to automatically update files from an 
	/// update server.
	/// </summary>
	public class UpdateClient : IDisposable
	{
		/// <summary>
		/// Name of the installer exe
		/// </summary>
		public const string INSTALLER_FILE_NAME = "AutoUpdateInstaller.exe";

		/// <summary>
		/// Name of the install batch file (used if an app goes down for upgrade)
		/// </summary>
		public const string BATCH_FILE_NAME = "~AutoUpdateInstaller.bat";

		/// <summary>
		/// Name of the error log file name
		/// </summary>
		public const string ERROR_LOG_NAME = "_AutoUpdateErrors.log";

		/// <summary>
		/// These fields are shared between the caller's thread and the pool worker, and most access
		/// to them goes through lock(this).
		/// </summary>
		string _token = null;
		string[] _urls = null;
		string _directory = null;	// client directory
		string _app = null;			// client application name
		
		/// <summary>
		/// The Guid string from GetClientId, sent with the token when a session opens; it is null
		/// if the .guid file could not be read or written.
		/// </summary>
		string _clientId = null;
		string _connectedUrl = null;

		bool _fullRefresh = false;	// do a full refresh (versus intelligent refresh)
		/// <summary>
		/// The number of consecutive failures allowed per chunk before the download is abandoned;
		/// with 2, a chunk is tried up to three times.
		/// </summary>
		int _maxRetries = 2;		// max retries on chunks
		/// <summary>
		/// 131072 bytes is 128 KB.
		/// </summary>
		int _chunkSize = 131072;		// chunk size for byte transfers

		IUpdateService _service = null;
		string _sessionId = null;

		Exception _lastError = null;	// last error that occurred

		AutoUpdateResult _result = AutoUpdateResult.Invalid;

		/// <summary>
		/// Deferred batch commands, one CRLF-terminated line each; it is reset to null at the start
		/// of each Run.
		/// </summary>
		StringBuilder _runOnExit = null;

		bool _running = false;
		/// <summary>
		/// It is set only in the finally of UpdaterThread, which releases the wait in Run.
		/// </summary>
		AutoResetEvent _autoReset = new AutoResetEvent(false);
		AutoUpdateEventHandler _statusChanged = null;

		/// <summary>
		/// When this is false on OS major version 6 or later, the worker tests write access beside
		/// the assembly before applying updates.
		/// </summary>
		public bool RunAsAdmin = false;

		/// <summary>
		/// Initialize the update client.  If you are creating this in a
		/// Windows forms application you can just call (new UpdateClient(app)) and
		/// it will read the values from the appSettings in your config file
		/// </summary>
		public UpdateClient(string app)
		{
			_app = app;

			// A missing key gives null, and either a null token or a null URL makes Connect return
			// false.
			_token = ConfigurationSettings.AppSettings["AutoUpdateToken"];
			_urls = new string[] { ConfigurationSettings.AppSettings["AutoUpdateURL"] };

			_directory = AppDomain.CurrentDomain.BaseDirectory;
			// The trailing backslash lets later code join _directory and relative paths by plain
			// concatenation, as WriteToRunOnExit does.
			if ( _directory.EndsWith(@"\") == false ) _directory += @"\";

			// This must come after _directory and _app are set, since the .guid file path is built
			// from both.
			_clientId = GetClientId();
		}

		/// <summary>
		/// Create a new update client using a simple token and remote URL.
		/// </summary>
		public UpdateClient(string app, string token, string url, string directory)
		{
			_app = app;

			_token = token;
			_urls = new string[] { url };

			_directory = directory;
			if ( _directory.EndsWith(@"\") == false ) _directory += @"\";

			_clientId = GetClientId();
		}

		/// <summary>
		/// Create a new update client using a simple token and remote URL.
		/// </summary>
		public UpdateClient(string app, string token, string[] urls, string directory)
		{
			_app = app;

			_token = token;
			_urls = urls;

			_directory = directory;
			if ( _directory.EndsWith(@"\") == false ) _directory += @"\";

			_clientId = GetClientId();
		}

		/// <summary>
		/// Generate a unique key for this client directory/installation
		/// </summary>
		private string GetClientId()
		{
			try
			{
				// identify .guid file for this application
				string guidPath = Path.Combine(_directory, _app) + ".guid";
				// For an app named App.exe the file is App.exe.guid inside the client directory.
				FileInfo fi = new FileInfo(guidPath);
				
				Guid g;

				// if exists, read the contents
				if ( fi.Exists )
				{
					BinaryReader br = new BinaryReader(fi.OpenRead());
					// new Guid(byte[]) needs exactly 16 bytes; a shorter file throws, which the
					// catch below turns into a null id.
					byte[] raw = br.ReadBytes(16);
					br.Close();
					g = new Guid(raw);
				}
				else
				{
					// if not exists, generate a guid and write it to the file
					g = Guid.NewGuid();
					BinaryWriter bw = new BinaryWriter(fi.OpenWrite());
					bw.Write(g.ToByteArray());
					bw.Flush();
					bw.Close();
				}
			
				// return the value of the guid
				return g.ToString("D");
				
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Unable to obtain client id!  " + ex.Message);
			}

			return null;
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~UpdateClient()
		{
			// The finalizer disconnects a session that is still open; Dispose suppresses
			// finalization, so an explicitly disposed client is not finalized.
			Dispose();
		}

		#region Properties
		/// <summary>
		/// Token for establishing a connection between the client and 
		/// server
		/// </summary>
		public string Token
		{
			get { return _token; }
		}

		/// <summary>
		/// Url for connection to the server
		/// </summary>
		public string ConnectedUrl
		{
			get
			{
				// This and the properties below lock because the worker thread and the caller can
				// touch these fields at the same time.
				lock ( this ) { return _connectedUrl; }
			}
			set
			{
				lock ( this ) { _connectedUrl = value; }
			}
		}

		/// <summary>
		/// Determines if file dates/sizes should be checked to determine if
		/// a file needs to be updated or if a full over-write should occur
		/// </summary>
		public bool FullRefresh
		{
			get { 
				lock ( this )
				{
					return _fullRefresh; 
				}
			}
			set 
			{
				lock ( this )
				{
					_fullRefresh = value; 
				}
			}
		}

		/// <summary>
		/// Indicates the number of bytes per chunk to be moved
		/// </summary>
		public int ChunkSize
		{
			get 
			{
				lock ( this )
				{
					return _chunkSize;
				}
			}
			set 
			{
				lock ( this )
				{
					_chunkSize = value;
				}
			}
		}

		/// <summary>
		/// Maximum retries for each chunk of a file
		/// </summary>
		public int MaxRetries 
		{
			get 
			{
				lock ( this )
				{
					return _maxRetries;
				} 
			}
			set
			{
				lock ( this )
				{
					_maxRetries = value;
				}
			}
		}

		/// <summary>
		/// Determines if a connection is established with the service
		/// </summary>
		public bool Connected
		{
			get
			{
				// This is true once Connect has obtained a proxy, and Disconnect makes it false
				// even if closing the session fails.
				lock ( this ) { return _service != null; }
			}
		}

		public string RunOnExit
		{
			get
			{
				lock ( this )
				{
					// An empty list reads as null, which is how UpdaterThread decides between
					// Completed and RequiresExit.
					if ( _runOnExit == null || _runOnExit.Length == 0 ) return null;
					return _runOnExit.ToString();
				}
			}
		}

		/// <summary>
		/// Last error to occur
		/// </summary>
		public Exception LastError
		{
			get
			{
				lock ( this )
				{
					return _lastError;
				}
			}
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Write a command to the run on exit list
		/// </summary>
		public void WriteToRunOnExit(UpdateInstruction instruction)
		{
			// The full path is quoted, so the batch line runs that file even when the path
			// contains spaces.
			string cmd = string.Format("\"{0}{1}\"", _directory, instruction.File.RelativePath);
			WriteToRunOnExit(cmd);
		}

		/// <summary>
		/// Write a command to the run on exit list
		/// </summary>
		public void WriteToRunOnExit(string command)
		{
			lock ( this )
			{
				// Null or empty commands are ignored, so they never add blank lines.
				if ( command != null && command.Length > 0 )
				{
					if ( _runOnExit == null ) _runOnExit = new StringBuilder();
					_runOnExit.Append(command + "\r\n");
				}
			}
		}

		public AutoUpdateResult Run(AutoUpdateEventHandler statusChanged)
		{
			// With no keepAlive, Run blocks in a plain WaitOne until the worker finishes.
			return Run(statusChanged, null, 0);
		}

		public AutoUpdateResult Run(AutoUpdateEventHandler statusChanged, EventHandler keepAlive)
		{
			// keepAlive is called every 250 ms while waiting.
			return Run(statusChanged, keepAlive, 250);
		}

		/// <summary>
		/// Run the update agent to check for updated client files
		/// </summary>
		public AutoUpdateResult Run(AutoUpdateEventHandler statusChanged, EventHandler keepAlive, int interval)
		{
			lock ( this ) 
			{
				// Only one run at a time is allowed, because _result, _statusChanged and the event
				// form a single set of worker state.
				if ( _running ) throw new ApplicationException("UpdateClient is already running!");
								   
				_running = true;
				// Clearing the list here keeps commands left from an earlier run out of this run's
				// batch file.
				_runOnExit = null;
			}

			// Connect must have succeeded first; otherwise the worker's call on _service throws
			// and the run ends as Failed. The handler is called from the pool thread with no null
			// check.
			try
			{
				_result = AutoUpdateResult.Invalid;
				_statusChanged = statusChanged;

				// run in a thread so that we can keep track of the transfer status
				ThreadPool.QueueUserWorkItem(new WaitCallback(UpdaterThread));

				// wait for the thread to finish
				if ( keepAlive == null )
				{
					// Without keepAlive the wait has no timeout.
					_autoReset.WaitOne();
				}
				else
				{
					// WaitOne returns false on each timeout, so keepAlive fires every interval ms
					// on the calling thread until the worker signals.
					while ( _autoReset.WaitOne(interval, false) == false )
					{
						keepAlive(this, EventArgs.Empty);
					}
				}
			}
			finally
			{
				// The reset runs even if the wait throws, so a later Run can start; _result is
				// still valid here because the worker sets it before signalling.
				_statusChanged = null;
				lock ( this ) { _running = false; }
			}
			
			return _result;
		}

		/// <summary>
		/// Simply check for updates and return the number of updates needed
		/// </summary>
		/// <returns>Number of updates needed, -1 if error</returns>
		public int CheckForUpdatesOnly()
		{
			// Uses the same cache-or-scan logic as UpdaterThread but only counts the instructions;
			// it keeps the cache file and needs an open session.
			try
			{
				// see if there are updates
				UpdateInstructionCollection updates = null;

				// try to read a file collection from the file system...
				FileInformationCollection clientFiles = null;
				// A BinaryFormatter cache of the last directory scan, stored in the client
				// directory.
				string serialFile = Path.Combine(_directory, "_AutoUpdateCache.dat");
				
				bool dirNotRead = true;
				
				// FullRefresh bypasses the cache, so the directory is always rescanned.
				if ( _fullRefresh == false && File.Exists(serialFile) )
				{
					// try to read and use data from file, if this fails
					// read the directory
					
					try
					{
						using ( FileStream fs = new FileStream(serialFile, FileMode.Open, FileAccess.Read) )
						{
							BinaryFormatter bf = new BinaryFormatter();
							clientFiles = bf.Deserialize(fs) as FileInformationCollection;
						}

						// Content that does not deserialize to a collection gives null and forces
						// a rescan; an exception does the same by leaving dirNotRead true.
						dirNotRead = clientFiles == null;						
					} catch ( Exception )
					{
					}
				}

				// read the directory
				if ( dirNotRead )
				{
					clientFiles = new FileInformationCollection();
					clientFiles.AddDirectory(_directory, false);

					// attempt to save the serial structure
					try
					{
						using ( FileStream fs = new FileStream(serialFile, FileMode.Create, FileAccess.Write) )
						{
							BinaryFormatter bf = new BinaryFormatter();
							// A failure to write the cache is ignored, and the next check simply
							// rescans.
							bf.Serialize(fs, clientFiles);
						}
					} 
					catch ( Exception )
					{
					}

				}
			
				// check to see if updates are needed
				lock ( this ) 
				{
					// The call is serialized with other service calls on this lock; without a
					// session it throws, and the catch returns -1.
					updates = _service.CheckForUpdates(
						_sessionId, 
						clientFiles, 
						_fullRefresh); 
				}

				return updates.Count;

			}
			catch (Exception ex)
			{
				lock( this )
				{
					_lastError = ex;
				}
			}
			
			return -1;
		}

		/// <summary>
		/// Establish a connection with the remote service using the
		/// token and service provided in the constructor
		/// </summary>
		/// <returns>TRUE if successful</returns>
		public bool Connect()
		{
			// The lock is held for the whole attempt, so no other call can use a half-set
			// _service.
			lock ( this )
			{

				// validate settings
				if ( _urls == null || _urls.Length == 0 || _token == null || _token.Length == 0 ) return false;
				// Without a token or any URL nothing is tried. Otherwise the URLs are tried in
				// order, null or empty entries are skipped, and the first one that opens a session
				// wins.
				foreach ( string url in _urls )
				{
					if ( url != null && url.Length != 0 )
					{
						try
						{
							// attempt to activate the service
							_lastError = null;
							// GetObject only builds a remoting proxy; the network is first used by
							// OpenSession, so an unreachable URL fails there.
							_service = Activator.GetObject(typeof(IUpdateService), url) as IUpdateService;

							// open a session
							_sessionId = _service.OpenSession(_token, _clientId);

							// apply the url
							_connectedUrl = url;

							return true;
						} 
						catch ( Exception ex )
						{
							// Partial state is undone so Connected stays false; _lastError keeps
							// the latest failure, which is what remains if every URL fails.
							_service = null;
							_sessionId = null;
							_lastError = ex;
						}
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Disconnect the update client from the remote service
		/// </summary>
		public void Disconnect()
		{
			lock ( this )
			{
				if ( Connected )
				{
					try
					{
						// The inner try records a CloseSession failure, and the outer finally
						// drops the proxy either way.
						try
						{
							_lastError = null;
							_service.CloseSession(_sessionId);
						} 
						catch ( Exception ex )
						{
							_lastError = ex;
						}
					} 
					finally
					{
						_service = null;
					}
				}
			}
		}

		public byte[] Ping(byte[] echo)
		{
			lock ( this )
			{
				if ( Connected )
				{
					try
					{
						_lastError = null;
						return _service.Ping(echo);
					} 
					catch ( Exception ex )
					{
						_lastError = ex;
					}
				}

				// The result is null both when not connected and when the ping failed; LastError
				// tells the two apart.
				return null;
			}
		}

		#endregion

		#region Private Methods
		
		/// <summary>
		/// Performs all of the update work.
		/// </summary>
		private void UpdaterThread(object state)
		{
			// Every path out, including the early returns, goes through the finally that reports
			// Complete and sets _autoReset.
			try
			{
				int chunkSize, maxRetries;
				lock ( this ) 
				{ 
					_lastError = null;
					chunkSize = _chunkSize;     // capture this in a lock
					maxRetries = _maxRetries;	// capture this in a lock
				}

				_statusChanged(this, new AutoUpdateEventArgs(AutoUpdateState.Starting, 
					"Checking for updates.", 0, 0));
			
				// see if there are updates
				UpdateInstructionCollection updates = null;

				// try to read a file collection from the file system...
				FileInformationCollection clientFiles = null;
				// The cache is handled the same way as in CheckForUpdatesOnly.
				string serialFile = Path.Combine(_directory, "_AutoUpdateCache.dat");
				
				bool dirNotRead = true;
				
				if ( _fullRefresh == false && File.Exists(serialFile) )
				{
					// try to read and use data from file, if this fails
					// read the directory
					
					try
					{
						using ( FileStream fs = new FileStream(serialFile, FileMode.Open, FileAccess.Read) )
						{
							BinaryFormatter bf = new BinaryFormatter();
							clientFiles = bf.Deserialize(fs) as FileInformationCollection;
						}

						dirNotRead = clientFiles == null;						
					} catch ( Exception )
					{
					}
				}

				// read the directory
				if ( dirNotRead )
				{
					clientFiles = new FileInformationCollection();
					clientFiles.AddDirectory(_directory, false);

					// attempt to save the serial structure
					try
					{
						using ( FileStream fs = new FileStream(serialFile, FileMode.Create, FileAccess.Write) )
						{
							BinaryFormatter bf = new BinaryFormatter();
							bf.Serialize(fs, clientFiles);
						}
					} 
					catch ( Exception )
					{
					}

				}
			
				// check to see if updates are needed
				lock ( this ) 
				{
					updates = _service.CheckForUpdates(
						_sessionId, 
						clientFiles, 
						_fullRefresh); 
				}

				int total = updates.Count;
				int progress = 0;

				// With no updates, _result is left at Invalid, which is what Run then returns.
				if ( total == 0 ) _statusChanged(this, new AutoUpdateEventArgs(
									 "No updates required.", 0, 0));
				else
				{
					// delete the cache file
					try
					{
						// The cache is deleted because files are about to change, so the next
						// check has to rescan.
						if ( File.Exists(serialFile) ) File.Delete(serialFile);
					} catch {}


					_statusChanged(this, new AutoUpdateEventArgs(total + " updates required.", total, progress));

					// On OS major version 6 or later, write access is probed by writing and then
					// deleting Temp.dll beside this assembly.
					if ( !RunAsAdmin && System.Environment.OSVersion.Version.Major >= 6 )
					{

						bool TestRunAsAdmin = false;
						try
						{

							string tempFileName = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Temp.dll");
							FileInfo tempFile = new FileInfo( tempFileName );
							FileHelper.WriteFile( tempFile, ASCIIEncoding.ASCII.GetBytes( "Testing" ));

							System.Threading.Thread.Sleep(1000);

							File.Delete(tempFileName);
							TestRunAsAdmin = true;
						}
						catch (Exception)
						{
							TestRunAsAdmin = false;
						}

						// If the probe fails, an executable beside this assembly is started with
						// -admin under the runas verb, and this run stops as Canceled before any
						// file changes.
						if  ( ! TestRunAsAdmin )
						{
							bool Run = true;
							ProcessStartInfo processInfo = new ProcessStartInfo();
							processInfo.UseShellExecute = true;
							processInfo.WorkingDirectory = Environment.CurrentDirectory;
							processInfo.FileName = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "TelsaRio.exe");
							processInfo.Arguments = "-admin";
							processInfo.Verb = "runas";

							try
							{
								Process.Start(processInfo);
							}
							catch (Exception ex)
							{
								_statusChanged(this, new AutoUpdateEventArgs("TelsaRio auto update process failed to lauch. Error message:" + ex.Message, total, progress));
								// If that launch fails, the updates are still attempted in this
								// process.
								Run = false;
							}

							// exit for now, the admin version will run the updated code
							if ( Run == true )
							{
								_result = AutoUpdateResult.Canceled;
								return;
							}
						}
					}

					// Instructions are carried out in the order the service sent them.
					foreach ( UpdateInstruction instruction in updates )
					{
						try
						{
							switch ( instruction.Command )
							{
								case AutoUpdateCommands.Download:
									byte[] buffer = null;

									_statusChanged(this, new AutoUpdateEventArgs(instruction, 
										"Downloading " + instruction.File.RelativePath, 
										total, progress));

									bool success = false;

									int numRetries = 0;

									int startIndex = 0;

									// create a buffer as we receive it
									MemoryStream ms = new MemoryStream();

									// The loop ends when a chunk is null or shorter than
									// chunkSize. With 131072-byte chunks, a 300000-byte file
									// arrives as 131072, 131072 and 37856 bytes, while a
									// 262144-byte file needs a third call, which returns null.
									while ( ! success )
									{
										success = false;

										try
										{
											lock ( this )
											{
												// successful when the returned buffer is less than 
												// the chunk size
												buffer = _service.DownloadFile(_sessionId, instruction.File, startIndex, chunkSize);
											}

											// the retries count for each chunk on its own
											numRetries = 0;
											success = buffer == null || buffer.Length < chunkSize;
										} 
										catch ( Exception ex )
										{
											Trace.WriteLine(ex.Message);

											buffer = null;
											// After maxRetries+1 consecutive failures the
											// exception is rethrown, and the outer catch ends the
											// whole run as Failed.
											if ( ++numRetries > maxRetries ) 
											{
												success = true;
												throw;
											}
										}

										// A failed attempt leaves buffer null, so nothing is
										// appended and the same startIndex is tried again.
										if ( buffer != null && buffer.Length > 0 )
										{
											ms.Write(buffer, 0, buffer.Length);
											startIndex += buffer.Length;
											// startIndex/1024 is integer division, so 300000 bytes
											// shows as "292.0 KB".
											_statusChanged(this, new AutoUpdateEventArgs(instruction, 
												"Downloading " + instruction.File.RelativePath + " (" + (startIndex/1024).ToString("n1") + " KB)",
												total, progress));
										}
									}

									// finally take the whole file from the stream (reads the whole stream in one call)
									byte[] rawFile = ms.ToArray();

									// now close the stream
									ms.Close();
									ms = null;
									buffer = null;

									FileInfo fi = instruction.File.GetFileInfo(_directory, true);

									// Support administrator rights on Windows Vista and Windows 7
									try
									{
										// A locked or access-denied write is deferred through
										// WriteLockedFile. Replacing the running app's own config
										// also records an echo line, which makes RunOnExit
										// non-null, so the run ends as RequiresExit.
										FileHelper.WriteFile(fi, rawFile);

										// if they are updating the config file, kill the process if we are updating the running app
										if ( _app != null && instruction.File.FileExtension == ".config" && string.Compare(Path.GetFileName(_app) + ".config", fi.Name, true)==0 )
											WriteToRunOnExit("echo 'restart do to config file change'");

									}
									catch (System.UnauthorizedAccessException )
									{
										// The file is staged under a "~" name and copied into
										// place by the run-on-exit batch.
										WriteLockedFile(fi, rawFile);
									}
									catch ( System.IO.IOException )
									{
										WriteLockedFile(fi, rawFile);
									}

									break;

								case AutoUpdateCommands.Delete:
									_statusChanged(this, new AutoUpdateEventArgs(instruction, 
										"Deleting " + instruction.File.RelativePath,
										total, progress));

									// A missing file does not throw, because FileInfo.Delete
									// ignores files that do not exist.
									FileInfo fi2 = instruction.File.GetFileInfo(_directory);
									fi2.Delete();

									break;

								case AutoUpdateCommands.Run:
									// follow the instructions stored in the file specified in the 
									// instruction
									_statusChanged(this, new AutoUpdateEventArgs(instruction, 
										"Running " + instruction.File.RelativePath,
										total, progress));

									// The file is started with the instruction's arguments in the
									// client directory, and the whole update blocks until it
									// exits.
									ProcessStartInfo psi = new ProcessStartInfo(instruction.File.RelativePath, instruction.RunArguments);
									psi.WorkingDirectory = this._directory;
									Process p = Process.Start(psi);
									p.WaitForExit();
									break;

								case AutoUpdateCommands.RunOnExit:
									WriteToRunOnExit(instruction);
									break;

								// This command is accepted but does nothing.
								case AutoUpdateCommands.RunOnceRegistry:
									break;

								case AutoUpdateCommands.Exit:
									// Exit and RestartMachine stop at once: later instructions are
									// skipped and no batch file is written, even if deferred
									// commands were recorded.
									_result = AutoUpdateResult.RequiresExit;
									return;

								case AutoUpdateCommands.RestartMachine:
									_result = AutoUpdateResult.RequiresMachineRestart;
									return;
							} // switch
						}
						finally
						{
							// Every instruction is counted, including failed and no-op ones.
							progress++;
							Thread.Sleep(5);
						}
					} // foreach

					_statusChanged(this, new AutoUpdateEventArgs("Done", 
						total, total));

					// run the on-exit batch file if necessary
					string runOnExit = RunOnExit;
					// runOnExit is null when no command was deferred, and then the result is
					// Completed.
					if ( runOnExit != null )
					{
						FileInfo batchFile = new FileInfo(Path.Combine(this._directory, BATCH_FILE_NAME));
						if ( batchFile.Exists ) batchFile.Delete();

						StreamWriter writer = batchFile.CreateText();
						// The batch runs @echo off, then sleep.exe, then the deferred commands,
						// then a start of the app when _app is set, and last it deletes itself.
						writer.WriteLine("@echo off");
						writer.WriteLine("sleep.exe");
						writer.Write(runOnExit);
						if ( _app != null ) writer.WriteLine("start \"" + Path.Combine(this._directory, _app) + "\"");
						writer.WriteLine("del \"" + batchFile.FullName + "\"");

						writer.Flush();
						writer.Close();

						_result = AutoUpdateResult.RequiresExit;
					}
					else _result = AutoUpdateResult.Completed;
					
					return;
				} // else
			}
			catch ( ThreadAbortException )
			{
				// A thread abort ends the run as Canceled without writing the error log.
				_result = AutoUpdateResult.Canceled;
			}
			catch (Exception ex)
			{
				lock ( this )
				{
					StreamWriter sw = null;
					try
					{
						// The log is overwritten on each failure, so it holds only the latest
						// exception with its time.
						FileInfo fi = new FileInfo(Path.Combine(_directory, ERROR_LOG_NAME));
						if ( fi.Exists ) fi.Delete();

						sw = new StreamWriter(fi.OpenWrite());
						sw.WriteLine("[{3}]\r\n{0} :: {1} \r\n\r\n{2}\r\n\r\n",
							ex.Source, ex.Message, ex.ToString(), DateTime.Now);
					}
					catch {}
					finally
					{
						if ( sw != null ) sw.Close();
					}

					_lastError = ex;
				}
				_result = AutoUpdateResult.Failed;
			}
			finally
			{
				_statusChanged(this, new AutoUpdateEventArgs(AutoUpdateState.Complete));
				_autoReset.Set();
			}
		}

		/// <summary>
		/// Stages the new bytes as "~" plus the file name in the same directory, then queues a copy
		/// and a delete. For example, app.dll is written as ~app.dll and later copied over app.dll.
		/// If the staging write also fails, the exception reaches the outer catch in UpdaterThread.
		/// </summary>
		private void WriteLockedFile(FileInfo fi, byte[] rawFile)
		{
			string directory = fi.DirectoryName;
			string tempFileName = "~" + fi.Name;

			FileInfo tempFile = new FileInfo(Path.Combine(directory, tempFileName));

			FileHelper.WriteFile(tempFile, rawFile);

			WriteToRunOnExit(string.Format(@"copy ""{0}"" ""{1}""",
				tempFile.FullName, fi.FullName));

			WriteToRunOnExit(string.Format(@"del ""{0}""", tempFile.FullName));

		}
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			// Suppressing finalization first keeps the finalizer from calling Disconnect a second
			// time.
			GC.SuppressFinalize(this);
			Disconnect();
		}

		#endregion

	} // UpdateClient

} // namespace
