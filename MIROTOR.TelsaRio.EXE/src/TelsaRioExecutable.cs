/*
 * Starts the desktop client and keeps one running copy per executable path. Main reads switches,
 * takes a named mutex, configures .NET Remoting, and, in the first instance, can run the
 * first-install dialog and an auto-update pass before it loads the host assembly and runs the
 * message loop. A later instance either forwards its command to the first one through CopyDataForm
 * and exits, or offers to terminate it, relaunching elevated if needed. Main's finally block
 * starts the downloaded installer when the update asked for an exit; otherwise it deletes the
 * temporary install settings file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Collections;
using System.Configuration;
using System.Xml;
using System.Windows.Forms;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Belikov.GenuineChannels;
using Belikov.GenuineChannels.DotNetRemotingLayer;
using Belikov.GenuineChannels.Logbook;
using Belikov.GenuineChannels.Security;
using Belikov.GenuineChannels.TransportContext;
using MIROTOR.TelsaRio.EXE.Win32;
using MIROTOR.Library.AutoUpdates;

namespace MIROTOR.TelsaRio.EXE
{
	using Process = System.Diagnostics.Process;

	/// <summary>
	/// Provides the program execution entry point of the application
	/// </summary>
	public class TelsaRioExecutable : System.Windows.Forms.ApplicationContext
	{
		/// <summary>
		/// Shared by UpdateClient, which creates and disposes it, and by AutoUpdateStatusChange;
		/// both touch it only while holding the lock on typeof(TelsaRioExecutable), so a late
		/// status event sees null rather than a disposed screen.
		/// </summary>
		private static UpdateScreen _updateScreen = null;
		/// <summary>
		/// Gets the unique id of the single instance of this application.
		/// </summary>
		public static string UID { get { return _uid; } }
		/// <summary>
		/// Named mutexes treat a backslash as a namespace separator, so backslashes and colons in
		/// the executable path become underscores. For example, C:\Apps\TelsaRio.exe becomes
		/// C__Apps_TelsaRio.exe. Each install directory therefore gets its own single-instance key.
		/// </summary>
		private static readonly string _uid  = Regex.Replace(Application.ExecutablePath, @"\\|:", "_");
		/// <summary>
		/// Static so that CreateInstanceChannel can bind it to the main window and later instances
		/// reach it through the channel named UID.
		/// </summary>
		private static readonly CopyData _copyData = new CopyData();
		/// <summary>
		/// Also the channel name looked up after remoting is configured, so the configured channel
		/// must carry this name for the session key to be installed.
		/// </summary>
		public const string DefaultProtocol = "gtcp";
		public const string DefaultAutoUpdateVdir = "AutoUpdate.rem";
		/// <summary>
		/// Set by UpdateClient only after a connection succeeds, from the URL and token that
		/// connection used; they stay null when no update ran.
		/// </summary>
		public static string AutoUpdateUrl = null;
		public static string AutoUpdateToken = null;
		/// <summary>
		/// Constructor.
		/// </summary>
		private TelsaRioExecutable()
		{
		}
		/// <summary>
		/// Executes the application.
		/// </summary>
		/// <param name="Args">
		/// The command line arguments.
		/// </param>
		[STAThread]
		static void Main(string[] Args)
		{
			string installCmd = null;
			string installBatchFile = null;
			string addCmd = null;
			string[] addCmdArgs = null;
			bool isFirstRun = false;
			bool runFullInstall = false;
			string authToken = null;
			string[] autoUpdateUrls = null;
			bool adminForce = false;
			bool cmdKillOtherProcesses = false;
			// Hooked before anything else so failures outside the try below, such as on other
			// threads, are still logged and shown.
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
			try
			{
				for (int i = 0; i < Args.Length; i++)
				{
					string arg = Args[i];
					if(arg != null && arg.Length > 0)
					{
						// -install and /install are handled the same way.
						if(arg[0] == '-' || arg[0] == '/')
						{
							// The leading sign is dropped and the rest is compared
							// case-insensitively, so /INSTALL and -install match. Unknown switches
							// fall through and are ignored.
							switch(arg.Substring(1).Trim().ToLower())
							{
								case "uninstall":
								{
									// Uninstall runs before the mutex is created or remoting
									// configured; the finally block still runs and removes the
									// temporary install settings file.
									Uninstall();
									return;
								}
								// install sets both flags; reinstall only forces a full refresh of
								// the update without the first-install dialog.
								case "install":
								{
									isFirstRun = true;
									runFullInstall = true;
									break;
								}
								case "reinstall":
								{
									runFullInstall = true;
									break;
								}
								case "gcdebug":
								{
									// The log name is the entry assembly's name prefixed with ~,
									// placed in the configuration file's directory.
									string filePath = Path.Combine( Path.GetDirectoryName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile), "~" + Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetEntryAssembly().Location) );
									GenuineLoggingServices.SetUpLoggingToFile(filePath, null);
									break;
								}
								case "admin":
								{
									// adminForce is later passed to the update client as its
									// RunAsAdmin setting.
									adminForce = true;
									// Sleep here; we want to give the opportunity to the  
									// none elevated process to terminate.
									Thread.Sleep(2000);
									break;
								}
								case "terminate":
								{
									cmdKillOtherProcesses = true;
									break;
								}
								case "cmd":
								{
									// The next argument is taken as the command name even if it
									// looks like a switch; the following arguments are gathered
									// until the next one starting with - or /. For example /cmd
									// open a.ics b.eml /admin gives command open, arguments a.ics
									// and b.eml, and /admin is still handled.
									addCmd = i + 1 < Args.Length ? Args[++i] : null;
									ArrayList lstCmdArgs = new ArrayList();
									while (i+1 < Args.Length)
									{
										string cmdArg = Args[i+1];
										if (cmdArg != null && cmdArg.Length > 0 && (cmdArg[0] == '-' || cmdArg[0] == '/'))
										{
											break;
										}
										lstCmdArgs.Add(cmdArg);
										i++;
									}
									if (lstCmdArgs.Count > 0)
									{
										addCmdArgs = lstCmdArgs.ToArray(typeof(string)) as string[];
									}
									else
									{
										addCmdArgs = null;
									}
									lstCmdArgs = null;
									break;
								}
							}
						}
						else
						{
							// A bare argument naming an existing .ics, .eml or .vcf file becomes
							// an open command for that file. The break leaves the argument loop,
							// so any arguments after it are not parsed.
							try
							{
								FileInfo fileInfo = new FileInfo(Args[i]);
								if (fileInfo.Exists && fileInfo.Extension != null)
								{
									string fileExt = fileInfo.Extension.ToLower();
									if (fileExt == ".ics" || fileExt == ".eml" || fileExt == ".vcf")
									{
										addCmd = @"open";
										addCmdArgs = new string[] {Args[i]};
										break;
									}
								}
							}
							catch
							{
								// FileInfo throws on malformed paths; that clears any command set
								// earlier, including one from /cmd.
								addCmd = null;
							}
						}
					}
				}
				// Not taken at creation; WaitOne below claims it, so only the first process for
				// this executable path ends up owning it.
				Mutex ExeMutex = new Mutex(false, UID);
				bool bSingleInstance = false;
				if (WaitOne(ExeMutex))
				{
					// We are the first running instance.
					bSingleInstance = true;
				}
				else
				{
					// Check for specific Commands to run in the Copy Data form.
					if (addCmd != null)
					{
						// The command goes to the running instance over the channel named UID,
						// which CreateInstanceChannel registers there, and this process exits
						// without showing its own window.
						CopyDataForm frmCopyData = new CopyDataForm(UID, addCmd, addCmdArgs);
						Application.Run(frmCopyData);
						return;
					}
					DialogResult rslt;
					if (cmdKillOtherProcesses)
					{
						// /terminate is what the elevated relaunch below passes, so that copy
						// kills the other process without asking again.
						rslt = DialogResult.Yes;
					}
					else
					{
						rslt = MessageBox.Show("There is another instance of TelsaRio running in this directory.  Do you want to terminate this other process?", "TelsaRio Startup", System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Question);
					}
					// No matches no case, so startup continues with bSingleInstance false: no
					// update runs and no instance channel is created.
					switch (rslt)
					{
						case DialogResult.Cancel:
							return;
						case DialogResult.Yes:
							Process currentProc = null;
							Process[] procs = null;
							try
							{
								currentProc = Process.GetCurrentProcess();
								string exeFilename = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
								// Processes are matched by file name without extension; the check
								// on the main module's full path below narrows this to copies
								// started from this same executable, so copies in other
								// directories are left alone.
								procs = Process.GetProcessesByName(exeFilename);
								foreach (Process proc in procs)
								{
									try
									{
										if (proc.Id == currentProc.Id)
											continue;
										if (string.Compare(proc.MainModule.FileName, currentProc.MainModule.FileName, true) != 0)
											continue;
									}
									catch (Exception ex) 
									{
										// Reading MainModule can throw for processes this user
										// cannot inspect; those are skipped rather than killed.
										Trace.Write("Exception occur while accessing Process information. Error Message: " + ex.Message);
										continue;
									}
									try
									{
										// A window that accepts the close request gets half a
										// second to exit before being killed; a process with no
										// main window is killed at once.
										if (proc.CloseMainWindow())
										{
											Thread.Sleep(500);
											if (!proc.HasExited)
											{
												proc.Kill();
											}
										}
										else
										{
											proc.Kill();
										}
									}
									catch
									{
										// We might not have permissions to terminate the process.  Just continue.
										try
										{
											proc.Kill();
										}
										catch
										{
										}
									}
								}
							} 
							catch (Exception ex)
							{
								Trace.Write("Exception occur while terminating other processes. Error Message: " + ex.Message);
							}
							// Add a small delay before checking again for the mutex.
							Thread.Sleep(500);
							// The killed owner leaves the mutex abandoned, which WaitOne treats as
							// taken.
							if (WaitOne(ExeMutex))
							{
								// We are the first running instance.
								bSingleInstance = true;
							}
							else
							{
								// Being unable to take the mutex after the kill attempt usually
								// means the other process could not be ended with current rights;
								// only a non-administrator tries again elevated.
								bool isAdmin = false;
								try
								{
									WindowsIdentity identity = WindowsIdentity.GetCurrent();
									WindowsPrincipal p = new WindowsPrincipal(identity);
									isAdmin = p.IsInRole(WindowsBuiltInRole.Administrator);
								}
								catch
								{}
								if (!isAdmin)
								{
									try
									{
										ProcessStartInfo info = new ProcessStartInfo();
										info.UseShellExecute = true;
										info.WorkingDirectory = Environment.CurrentDirectory;
										info.FileName = Application.ExecutablePath;
										ArrayList lstArgs = new ArrayList();
										lstArgs.Add("/terminate");
										foreach (string s in Args)
										{
											// Existing terminate switches are filtered out so the
											// relaunch carries exactly one, placed first.
											if ((string.Compare(s, "/terminate", true) != 0) && (string.Compare(s, "-terminate", true) != 0))
											{
												lstArgs.Add(s);
											}
										}
										string argsText = "";
										foreach (string s in lstArgs)
										{
											if (argsText.Length > 0)
											{
												argsText += " ";
											}
											// Arguments containing a space are quoted so they stay
											// whole, e.g. /cmd open "C:\My Files\a.ics" after
											// /terminate.
											if (s.IndexOf(" ") != -1)
											{
												argsText += "\"" + s + "\"";
											}
											else
											{
												argsText += s;
											}
										}
										info.Arguments = argsText;
										// The runas verb asks the shell for elevation; this
										// process then returns, and the elevated copy repeats the
										// whole startup.
										info.Verb = "runas";
										Process.Start(info);
										return;
									}
									catch (Exception ex)
									{
										// If elevation is declined or fails, the message is shown
										// and startup continues as a second instance.
										MessageBox.Show("Unable to close the process.  We recomend you use the Task Manager or contact your System Administrator. Error: " + ex.Message, "Process not Terminated", MessageBoxButtons.OK, MessageBoxIcon.Information);
									}
								}
								else
								{
									MessageBox.Show("Unable to close the process.  We recomend you use the Task Manager or contact your System Administrator.", "Process not Terminated", MessageBoxButtons.OK, MessageBoxIcon.Information);
								}
							}
							try
							{
								// Releases the process handles opened for the scan, whatever the
								// kill outcome was.
								if (currentProc != null)
								{
									currentProc.Close();
									currentProc.Dispose();
								}
								if (procs != null)
								{
									foreach (Process proc in procs)
									{
										proc.Close();
										proc.Dispose();
									}
								}
							}
							catch
							{}
							break;
					}
				}

				// Subscribed before remoting is configured so channel events raised during setup
				// are traced too.
				GenuineGlobalEventProvider.GenuineChannelsGlobalEvent +=new GenuineChannelsGlobalEventHandler(GenuineGlobalEventProvider_GenuineChannelsGlobalEvent);
				RemotingConfiguration.ApplicationName = "TelsaRio";
				string configXmlFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
				bool configExists = File.Exists(configXmlFile);
				if (configExists)
				{
					// The application's own configuration file supplies both the remoting channels
					// and the update settings read below.
					RemotingConfiguration.Configure(configXmlFile);

					ArrayList lstUrls = new ArrayList();
					// Case-insensitive keys, so URLs differing only in letter case are added once;
					// lstUrls keeps the order of first appearance.
					Hashtable knownUrls = new Hashtable(CaseInsensitiveHashCodeProvider.Default, CaseInsensitiveComparer.Default);
					// Get the authentication token
					authToken = ConfigurationSettings.AppSettings["AutoUpdateToken"];

					//Use old configuration if present.
					string autoUpdateUrl = ConfigurationSettings.AppSettings["AutoUpdateURL"];
					// The single AutoUpdateURL setting, if present, comes first in the list, ahead
					// of all host elements.
					if (autoUpdateUrl != null && autoUpdateUrl.Length > 0 && !knownUrls.Contains(autoUpdateUrl))
					{
						lstUrls.Add(autoUpdateUrl);
						knownUrls.Add(autoUpdateUrl, autoUpdateUrl);
					}

					// Use new configuration options if present.
					XmlDocument xmlDoc = new XmlDocument();
					xmlDoc.Load(configXmlFile);
					XmlNodeList elements = xmlDoc.SelectNodes("configuration/mirotor.telsario.servicedirectory/hosts/host");
					foreach (XmlElement element in elements)
					{
						string elemProto = DefaultProtocol;
						string elemAddress = null;
						string elemPort = null;
						string elemVDir = DefaultAutoUpdateVdir;
						// Protocol defaults to gtcp and the virtual directory is always
						// AutoUpdate.rem; a host element is used only if it has both address and
						// port attributes.
						if (element.HasAttribute("protocol")) { elemProto = element.GetAttribute("protocol").Trim(); }
						if (element.HasAttribute("address")) { elemAddress = element.GetAttribute("address").Trim(); }
						if (element.HasAttribute("port")) { elemPort = element.GetAttribute("port").Trim(); }
						if (elemProto != null && elemAddress != null && elemPort != null && elemVDir != null)
						{
							autoUpdateUrl = string.Format("{0}://{1}:{2}/{3}", elemProto, elemAddress, elemPort, elemVDir );
							if (autoUpdateUrl != null && autoUpdateUrl.Length > 0 && !knownUrls.Contains(autoUpdateUrl))
							{
								lstUrls.Add(autoUpdateUrl);
								knownUrls.Add(autoUpdateUrl, autoUpdateUrl);
							}
						}
					}
					// The first entry is what the first-install dialog shows when a token is also
					// configured.
					autoUpdateUrls = lstUrls.ToArray(typeof(string)) as string[];
				}
				else
				{
					// No configuration file means the application has not been set up here, so the
					// first-install dialog runs, provided this is the first instance.
					isFirstRun = true;
					// Load remoting config from resource to temp file
					string tmpRemotingConfigFile = Path.Combine(Path.GetTempPath(), "Remoting.config");
					// Remoting.Configure needs a file path, so the remoting settings embedded in
					// the assembly are copied to a file in the temp directory first.
					Stream strResource = typeof(TelsaRioExecutable).Assembly.GetManifestResourceStream(typeof(TelsaRioExecutable), "Remoting.config");
					TextReader trResource = new StreamReader(strResource);
					TextWriter twTempFile = File.CreateText(tmpRemotingConfigFile);
					twTempFile.Write(trResource.ReadToEnd());
					twTempFile.Flush();
					twTempFile.Close();
					strResource.Close();
					RemotingConfiguration.Configure(tmpRemotingConfigFile);
				}
				ITransportContextProvider tc_provider = ChannelServices.GetChannel(DefaultProtocol) as ITransportContextProvider;
				if(tc_provider != null)
				{
					ITransportContext transport_context = tc_provider.ITransportContext;
					// Registers the default session security key provider on the gtcp channel; if
					// no channel with that name exists, this step is skipped.
					transport_context.IKeyStore.SetKey("/Sessions/SES/Default", new KeyProvider_SelfEstablishingSymmetric());
				}

				if (bSingleInstance)
				{
					// Migrate configuration from old client
					if( isFirstRun )
					{
						// Holds the URL and token from an earlier install attempt. It survives
						// when the installer is launched and is deleted in the finally block
						// otherwise, so a restart after the update hands off can prefill the
						// dialog.
						FileInfo fiTempConfig = new FileInfo(Path.Combine(Path.GetTempPath(), "TelsaRio_temp.config"));
						bool bSuccessfulConfig = false;
						string newConfigFile = null;
						// The dialog is shown again until the URL yields both a server and a port;
						// any errors while prefilling are ignored.
						while(!bSuccessfulConfig)
						{
							bSuccessfulConfig = true;
							using(FormFirstInstall frmFirstInstall = new FormFirstInstall())
							{
								try
								{
									// Prefill from the configuration when both a URL and a token
									// exist, otherwise from the temp file if present.
									if(autoUpdateUrls != null && autoUpdateUrls.Length > 0 && authToken != null && authToken.Length > 0)
									{
										frmFirstInstall.Token = authToken;
										frmFirstInstall.URL = autoUpdateUrls[0];
									}
									else if( fiTempConfig != null && fiTempConfig.Exists )
									{
										TextReader tr = new StreamReader(fiTempConfig.FullName);
										string plaintext = tr.ReadToEnd();
										tr.Close();
										string url, token;
										FormFirstInstall.ParsePlainText(plaintext, out url, out token);
										frmFirstInstall.Token = token;
										frmFirstInstall.URL = url;
									}
								}
								catch
								{
								}
								if (frmFirstInstall.ShowDialog() != System.Windows.Forms.DialogResult.OK)
									return;
								authToken = frmFirstInstall.Token.Trim();
								// The named groups are the only capturing groups, so Groups[1] to
								// [4] are protocol, server, port and vdir. A URL of just srv:9000
								// keeps protocol gtcp and vdir AutoUpdate.rem; one without a port
								// leaves elemPort null and the dialog opens again.
								Regex regex = new Regex(@"(?:(?<protocol>[a-zA-Z]*)://)?(?<server>[a-zA-Z0-9-_.]*)(?::(?<port>[0-9]*))?(?:/(?<vdir>[^\s]*)?)?", RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase);
								Match m = regex.Match(frmFirstInstall.URL.Trim());
								string elemProto = DefaultProtocol;
								string elemAddress = null;
								string elemPort = null;
								string elemVDir = DefaultAutoUpdateVdir;
								if (m.Groups[1].Success && m.Groups[1].Length > 0) { elemProto = m.Groups[1].Value.Trim(); }
								if (m.Groups[2].Success && m.Groups[2].Length > 0) { elemAddress = m.Groups[2].Value.Trim(); }
								if (m.Groups[3].Success && m.Groups[3].Length > 0) { elemPort = m.Groups[3].Value.Trim(); }
								if (m.Groups[4].Success && m.Groups[4].Length > 0) { elemVDir = m.Groups[4].Value.Trim(); }
								if (elemProto != null && elemAddress != null && elemPort != null && elemVDir != null)
								{
									// newConfigFile receives the built URL, which is later saved
									// with the token to the temp file.
									autoUpdateUrls = new string[] {newConfigFile = string.Format("{0}://{1}:{2}/{3}", elemProto, elemAddress, elemPort, elemVDir )};
								}
								else
								{
									bSuccessfulConfig = false;
								}
							}
						}
						try
						{
							string tmpConfig = FormFirstInstall.FormatPlainText(newConfigFile, authToken);
							if( tmpConfig != null )
							{
								TextWriter tw = new StreamWriter(fiTempConfig.FullName, false);
								tw.Write(tmpConfig);
								tw.Flush();
								tw.Close();
							}
						}
						catch
						{
						}
					}
					if (autoUpdateUrls != null && autoUpdateUrls.Length > 0 && authToken != null && authToken.Length > 0)
					{
						// Only the first instance updates, and only with at least one URL and a
						// non-empty token.
						AutoUpdateResult updResult = UpdateClient(authToken, autoUpdateUrls, runFullInstall, adminForce);
						switch(updResult)
						{
							case AutoUpdateResult.RequiresExit:
								// The installer is started in the finally block after this return.
								// The batch file path is quoted because BaseDirectory may contain spaces;
								// the installer's path is the file name and is given as it is.
								installCmd = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, MIROTOR.Library.AutoUpdates.UpdateClient.INSTALLER_FILE_NAME);
								installBatchFile = string.Format("\"{0}\"",Path.Combine(AppDomain.CurrentDomain.BaseDirectory, MIROTOR.Library.AutoUpdates.UpdateClient.BATCH_FILE_NAME));
								return;
							// On a normal run the user may continue with the current files; on a
							// first run there is nothing to continue with, so startup stops.
							case AutoUpdateResult.Failed:
								if (!isFirstRun)
								{
									if (MessageBox.Show(null, "Auto Update encountered errors.  Do you wish to continue?", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
									{
										return;
									}
								}
								else
								{
									MessageBox.Show(null, "Auto Update encountered errors.  Please try running the install again.", "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									return;
								}
								break;
							case AutoUpdateResult.Canceled:
								// Abort Now
								return;
						}
					}
					else if (isFirstRun || runFullInstall)
					{
						// An install cannot proceed without update settings, so startup stops
						// here.
						MessageBox.Show(null, "Unable to run install without a valid internet address and installation token.  Please try running the install again after confirming the installation information.", "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return;
					}
				}
				else if (isFirstRun || runFullInstall)
				{
					// No return follows: after the warning the secondary instance still starts
					// normally.
					MessageBox.Show(null, "Unable to run install since there are other processes running in this directory.  Please try running the install again after these processes have stopped.", "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}

				TelsaRioExecutable mrs = new TelsaRioExecutable();

				// The host assembly is expected to set MainForm; if it does not, Application.Run
				// is skipped and Main ends.
				mrs.InitializeApplication( Args );

				if (mrs != null && mrs.MainForm != null)
				{
					if (addCmd != null)
					{
						// Runs before the instance channel exists, so a command from this
						// process's own arguments is handled directly.
						mrs.RunCommand(addCmd, addCmdArgs);
					}
					// If we are single instance...
					if (bSingleInstance)
					{
						mrs.CreateInstanceChannel();
					}
					
					// Application.Run needs the STA apartment that the STAThread attribute on Main
					// already sets. Mono refuses to set it again on a running thread.
					if (Thread.CurrentThread.ApartmentState != System.Threading.ApartmentState.STA)
						Thread.CurrentThread.ApartmentState = System.Threading.ApartmentState.STA;
					Application.Run(mrs);
				}
				// The mutex marks this instance for as long as it runs.
				GC.KeepAlive(ExeMutex);
			}
			catch (Exception exception) 
			{
				// Matching the message text works only where the system reports this exception in
				// English.
				if (exception.Message.ToLower().Equals("access is denied"))
				{
					MessageBox.Show(exception.Message + "\r\nPlease increased permissions (UAC) and try again.");
				}
				else
				{
					FatalError err_wnd = new FatalError(exception);
					err_wnd.ShowDialog();			
				}
			}
			finally
			{
				// Runs after every return above, including the early ones.
				Trace.Listeners.Clear();
				if (installCmd != null)
				{
					// Run Installer, which will run AutoUpdate.
					try
					{
						// The installer gets the quoted batch file path as its only argument and
						// starts minimized after this process has left the message loop.
						ProcessStartInfo info = new ProcessStartInfo(installCmd, installBatchFile);
						info.UseShellExecute = true;
						info.CreateNoWindow = false;
						info.WindowStyle = ProcessWindowStyle.Minimized;
						Process.Start(info);
					}
					catch (Exception e)
					{
						Trace.Write("Exception occurred while starting installer: " + e.Message);
					}
				}
				else
				{
					try
					{
						// Reached whenever no installer is started, so the saved install settings
						// are not kept.
						string tmpConfigFile = Path.Combine(Path.GetTempPath(), "TelsaRio_temp.config");
						if ( File.Exists(tmpConfigFile) )
						{
							File.Delete(tmpConfigFile);
						}
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// Takes the mutex if it is free. One left behind by an instance that ended without
		/// releasing it is abandoned, and is then taken all the same.
		/// </summary>
		private static bool WaitOne(Mutex mutex)
		{
			try
			{
				// A 1 ms wait, so this is effectively a check: true if this process now holds the
				// mutex, false if another does.
				return mutex.WaitOne(1, true);
			}
			catch (AbandonedMutexException)
			{
				return true;
			}
		}

		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			try
			{
				// Writing to the event log can fail, for example when the source is not registered
				// and cannot be created; the catch then shows the exception in a message box
				// instead, before the message box below.
				EventLog.WriteEntry("TelsaRio (exe)", e.ExceptionObject.ToString(), EventLogEntryType.Error);
				MIROTOR.TelsaRio.Diagnostics.Log.Write(MIROTOR.TelsaRio.Diagnostics.LogEntryType.Debug, "UnhandledException", e.ExceptionObject.ToString());
			}
			catch
			{
				MessageBox.Show("Logging Error: " + e.ExceptionObject.ToString(), "Error:", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			// Thread aborts are logged above but produce no message box.
			if (e.ExceptionObject.ToString().StartsWith("System.Threading.ThreadAbortException"))	// Ignore ThreadAbortExceptions.
				return;
			MessageBox.Show("Exception: " + e.ExceptionObject.ToString(), "Error:", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		private static AutoUpdateResult UpdateClient(string token, string[] urls, bool fullRefresh, bool runAsAdmin)
		{
			// The update client gets the executable path, token, candidate URLs and install
			// directory; using disposes it on every exit path.
			using(UpdateClient upd = new UpdateClient(Application.ExecutablePath, token, urls, AppDomain.CurrentDomain.BaseDirectory))  
			{
				upd.RunAsAdmin = runAsAdmin;
				bool bConnected = false;
				int pingMSec = 0;
				try
				{
					// The screen is shown and pumped once before connecting so it appears while
					// Connect blocks.
					lock(typeof(TelsaRioExecutable))
					{
						_updateScreen = new UpdateScreen();
						_updateScreen.Show();
						Application.DoEvents();
						Thread.Sleep(25);
					}
					// Connect is retried until it succeeds or the user answers No or Cancel.
					while(!bConnected)
					{
						bConnected = upd.Connect();
						if (!bConnected)
						{
							DialogResult yn = MessageBox.Show(null, "Unable to connect to the Auto Update server. Please check your internet connection and firewall settings.   Do you want to try again?", "Auto Updates", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
							// Choosing No skips the update and reports Completed, so startup continues.
							// Choosing Cancel returns Canceled, and Main ends.
							if (yn == DialogResult.No)
								return AutoUpdateResult.Completed;
							if (yn == DialogResult.Cancel)
								return AutoUpdateResult.Canceled;
						}
					}
					// Store URL and Token
					AutoUpdateUrl = upd.ConnectedUrl;
					AutoUpdateToken = upd.Token;
					if (fullRefresh)
						upd.FullRefresh = true;
					// Simple Ping calculation
					byte[] ping = new byte[16384];	// 16 KB
					// Fills the 16 KB buffer with a constant byte; its content does not affect the
					// timing.
					for (int i = 0; i < ping.Length; i++)
						ping[i] = 0x0F;
					for (int i = 0; i < 3; i++)
					{
						DateTime p1 = DateTime.Now;
						upd.Ping(ping);
						DateTime p2 = DateTime.Now;
						pingMSec += Convert.ToInt32(p2.Subtract(p1).TotalMilliseconds);
					}
					// Integer average of three round trips in ms. For example 300, 400 and 350
					// total 1050, giving 350, which reaches PING_MEDIUM and selects 32K chunks;
					// any average under 50 ms selects 512K.
					pingMSec /= 3;
					Trace.WriteLine("Auto Update average ping time was " + pingMSec + "ms for 16 KB");
					// Set chunk size based on ping time
					const int PING_SLOWEST = 1000;
					const int PING_SLOW = 500;
					const int PING_MEDIUM = 350;
					const int PING_FAST = 250;
					const int PING_FASTER = 100;
					const int PING_FASTEST = 50;
					if (pingMSec >= PING_SLOWEST)
						upd.ChunkSize = 8 * 1024;	// 8K Chunk
					else if (pingMSec >= PING_SLOW)
						upd.ChunkSize = 16 * 1024;	// 16K Chunk
					else if (pingMSec >= PING_MEDIUM)
						upd.ChunkSize = 32 * 1024;	// 32K Chunk
					else if (pingMSec >= PING_FAST)
						upd.ChunkSize = 64 * 1024;	// 64K Chunk
					else if (pingMSec >= PING_FASTER)
						upd.ChunkSize = 128 * 1024;	// 128K Chunk
					else if (pingMSec >= PING_FASTEST)
						upd.ChunkSize = 256 * 1024;	// 256K Chunk
					else	// Fastest
						upd.ChunkSize = 512 * 1024;	// 512K Chunk
					// AutoUpdateStatusChange forwards progress to the screen and KeepAlive pumps
					// messages so the window stays responsive during the download.
					return upd.Run(new AutoUpdateEventHandler(AutoUpdateStatusChange), new EventHandler(KeepAlive), 100);
				}
				catch (Exception exAuto)
				{
					Trace.WriteLine("UpdateClient Error! " + exAuto.Message);
					// Any exception, including one from Connect, is reported as Failed, which Main
					// turns into a prompt or an abort.
					return AutoUpdateResult.Failed;
				}
				finally
				{
					// Close and dispose of update screen.
					lock(typeof(TelsaRioExecutable))
					{
						if (_updateScreen != null)
						{
							// The update list is shown for 1.5 seconds only if a connection was
							// made; otherwise the screen just closes.
							if (bConnected)
							{
								_updateScreen.ShowUpdates();
								Application.DoEvents();
								Thread.Sleep(1500);	// Added to slow down display of updates so that visually, the user knows what's going on.
							}
							_updateScreen.Close();
							_updateScreen.Dispose();
							_updateScreen = null;
						}
					}
				}
			}
		}
		
		private static void AutoUpdateStatusChange(object sender, AutoUpdateEventArgs e)
		{
			lock(typeof(TelsaRioExecutable))
			{
				// Progress can arrive after the finally block in UpdateClient has cleared the
				// screen; those events are dropped.
				if(_updateScreen != null)
				{
					_updateScreen.Update(e);
				}
			}
		}

		private static void KeepAlive(object sender, EventArgs e)
		{
			// Runs pending window messages; passed to the update client's Run so the UI keeps
			// painting while it works.
			Application.DoEvents();
		}

		/// <summary>
		/// Initializes the application
		/// </summary>
		public void InitializeApplication( string[] Args )
		{
			// The assembly is loaded by full path from the install directory, so a trailing
			// backslash is ensured first.
			string path = AppDomain.CurrentDomain.BaseDirectory;
			if (!path.EndsWith("\\"))
				path += @"\";
			string asmPath = path + "MIROTOR.TelsaRio.Win32.dll";
			System.Reflection.Assembly assy = System.Reflection.Assembly.LoadFrom( asmPath );
			Type hostType = assy.GetType("MIROTOR.TelsaRio.TelsaRioHost", false, false);
			if( hostType != null )
			{
				// Static methods of any visibility are accepted; it is called with this context
				// and the raw arguments so it can set MainForm.
				System.Reflection.MethodInfo method = hostType.GetMethod("InitializeApplication", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
				if( method != null )
				{
					method.Invoke( null, new object[]{this, Args} );
					// A host that leaves MainForm null makes this return early, and Main then
					// skips Application.Run.
					if( MainForm == null )
						return;
					MainForm.Show(); 
				}
			}
		}
		public void RunCommand( string Cmd, string[] Args )
		{
			// MainForm's runtime type must declare a static RunCommand taking the context, command
			// and arguments; the same path serves local commands and those received from other
			// instances.
			System.Reflection.MethodInfo method = MainForm.GetType().GetMethod("RunCommand", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
			method.Invoke(null, new object[]{this, Cmd, Args});
		}
		public void CreateInstanceChannel()
		{
			// Reading Handle creates the window if needed; commands sent later on the channel
			// named UID arrive through _copyData.
			_copyData.AssignHandle( MainForm.Handle );
			_copyData.Channels.Add( UID );
			// Handle Remote Commands
			_copyData.DataReceived += new Win32.DataReceivedEventHandler(_copyData_DataReceived);

		}
		private void _copyData_DataReceived(object sender, Win32.DataReceivedEventArgs e)
		{
			if(e.ChannelName == UID)
			{
				// The sender packs an object array with the command string at index 0 and its
				// string array at index 1; data on other channels is ignored.
				object[] argsObj = e.Data as object[];
				string Cmd = argsObj[0] as string;
				string[] Args = argsObj[1] as string[];

				RunCommand(Cmd, Args);
			}
		}

		private static void Uninstall()
		{
			try
			{
				string StartupPath = Application.StartupPath;
				if (StartupPath != null && StartupPath.Length > 0)
				{
					// GetDirectories and GetFiles return full paths, so Path.Combine yields the
					// same path unchanged.
					string[] directories = Directory.GetDirectories(StartupPath);
					foreach (string dir in directories)
					{
						try
						{
							// Each subdirectory is deleted recursively; a failure is logged and
							// the rest continue.
							Directory.Delete(Path.Combine(StartupPath, dir), true);
						}
						catch (Exception e)
						{
							LogMessage("Unable to delete directory '" + dir + "'.  " + e.Message);
						}
					}
					string[] files = Directory.GetFiles(StartupPath);
					foreach (string file in files)
					{
						try
						{
							FileInfo fi = new FileInfo(Path.Combine(StartupPath, file));
							// The executable and the auto-update library are kept; every other
							// file in the folder is deleted, read-only ones after their flag is
							// cleared.
							if (string.Compare(fi.Name, "TelsaRio.exe", true) == 0)
								continue;
							if (string.Compare(fi.Name, "MIROTOR.Library.AutoUpdates.dll", true) == 0)
								continue;
							if ((fi.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
								fi.Attributes &= ~FileAttributes.ReadOnly;
							fi.Delete();
						}
						catch (Exception e)
						{
							LogMessage("Unable to delete file '" + file + "'.  " + e.Message);
						}
					}
				} 
				else 
				{
					LogMessage("No target directory specified for uninstall.");
				}
				// Per-user preferences live under the roaming application data folder and are
				// removed only if the user agrees.
				DirectoryInfo di = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelsaRio"));
				if (di.Exists)
				{
					DialogResult yn = MessageBox.Show(null, "Do you want to delete all of the preference data stored on this machine by TelsaRio?", "Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
					if (yn == DialogResult.Yes)
					{
						try
						{
							di.Delete(true);
						}
						catch (Exception e)
						{
							LogMessage("Unable to delete directory '" + di.FullName + "'.  " + e.Message);
						}
					}
				}
			}
			catch (Exception e)
			{
				LogMessage("Unexpected Exception! " + e.Message);
			}
		}

		private static void LogMessage(string message)
		{
			TextWriter tw = null;
			try
			{
				// File.CreateText replaces any existing content, so after several calls the log
				// holds only the last message.
				tw = File.CreateText(@"C:\TelsaRio.Install.log");
				tw.WriteLine(message);
				tw.Flush();
			}
			catch
			{
			}
			finally
			{
				if (tw != null)
				{
					tw.Close();
				}
			}
		}

		private static void GenuineGlobalEventProvider_GenuineChannelsGlobalEvent(object sender, GenuineEventArgs e)
		{
			// Only the event type is traced; the rest of the event data is not recorded.
			Trace.Write("Genuine Channels Global Event: " + e.EventType.ToString());
		}
	}
}
