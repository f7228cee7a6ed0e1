using System;
using System.Diagnostics;
using System.IO;
using System.Configuration;

namespace MIROTOR.TelsaRio
{
	/// <summary>
	/// TelsaRio.Process is a static class that models the system process.
	///
	/// It allows us to have a single point for event such as cache cleaning and
	/// application exit.
	/// </summary>
	public sealed class Process
	{
		private Process() { }

		/// <summary>
		/// Static initializer.  (Call before other operations).
		/// </summary>
		public static void Initialize()
		{
			Initialize(null);
		}


		/// <summary>
		/// Static initializer.  (Call before other operations).
		/// </summary>
		public static void Initialize(string applicationName)
		{
			// Only the first call takes effect; later names are ignored until the process ends.
			lock (typeof(Process))
			{
				if (initialized == true)
					return;

				appName = applicationName;
				initialized = true;
			}
		}


		/// <summary>
		/// Static uninitializer.
		/// Divert to OnExiting if we are initialized.
		/// </summary>
		public static void Exit()
		{
			// Only the flag check is locked; handlers run outside the lock, and Exit does not
			// reset the flag, so repeated calls raise Exiting each time.
			lock (typeof(Process))
			{
				if (initialized == false)
					return;
			}

			OnExiting(EventArgs.Empty);
		}


		/// <summary>
		/// Allows an external host to request a cache cleanout.
		/// Divert to OnClearCache.
		/// </summary>
		public static void NotifyToClearCache()
		{
			OnClearCache(EventArgs.Empty);
		}


		/// <summary>
		/// Name of the current application.
		/// </summary>
		public static string ApplicationName
		{
			get
			{
				lock (typeof(Process))
				{
					// Lazily read from the applicationName app setting when Initialize gave no
					// name; a null setting is read again on the next access.
					if (appName == null)
						appName = ConfigurationSettings.AppSettings["applicationName"];

					return appName;
				}
			}
		}


		/// <summary>
		/// Name of the machine for the current application.
		/// </summary>
		public static string MachineName
		{
			get
			{
				lock (typeof(Process))
				{
					if (machineName == null)
						machineName = Environment.MachineName;

					return machineName;
				}
			}
		}


		/// <summary>
		/// File path for the current application.
		/// </summary>
		public static string Path
		{
			get
			{
				lock (typeof(Process))
				{
					if (path == null)
					{
						// The directory of the configuration file in use, so the machine config is
						// looked for beside it.
						string appConfig = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
						path = System.IO.Path.GetDirectoryName(appConfig);
					}

					return path;
				}
			}
		}


		/// <summary>
		/// Getting the path of the application/service configuration file,
		///  for example, abc.exe.config or w3wp.exe.config (Web Service)
		/// </summary>
		public static string ApplicationConfigFile
		{
			get { return AppDomain.CurrentDomain.SetupInformation.ConfigurationFile; }
		}


		/// <summary>
		/// Getting the path of the machine configuration file at %Path%\TelsaRio.machine.config
		/// </summary>
		public static string MachineConfigFile
		{
			get
			{
				lock (typeof(Process))
				{
					if (machineCfgFile == null)
						machineCfgFile = System.IO.Path.Combine(Path, MACHINE_CONFIG_FILENAME);

					return machineCfgFile;
				}
			}
		}

		// Machine configuration filename
		private const string MACHINE_CONFIG_FILENAME = "TelsaRio.machine.config";


		/// <summary>
		/// DateTime when this application was started.
		/// </summary>
		public static DateTime StartupDateTime
		{
			get
			{
				lock (typeof(Process))
				{
					return startupDateTime;
				}
			}
		}


		/// <summary>
		/// Log for application events.
		/// </summary>
		public static EventLog EventWriter
		{
			get
			{
				lock (typeof(Process))
				{
					if (eventWriter == null)
					{
						// The Source is the application name, so it may be null if no name was set
						// and no setting exists.
						eventWriter = new EventLog("Application");				// It will write to the name Application regardless of the source registered 
						eventWriter.Source = ApplicationName;
					}

					return eventWriter;
				}
			}
		}


		/// <summary>
		/// Internal handler for the OnExiting event.
		/// Call all registered external event handlers.
		/// </summary>
		/// <param name="e"></param>
		private static void OnExiting(EventArgs e)
		{
			Delegate[] delegates = null;

			lock (typeof(Process))
			{
				if (onExiting != null)
					delegates = onExiting.GetInvocationList();
			}

			if (delegates != null && delegates.Length > 0)
			{
				// The sender is null because these are static, process-wide events.
				object[] args = { null, e };
				for (int i = 0; i < delegates.Length; i++)
				{
					try
					{
						delegates[i].DynamicInvoke(args);
					}
					catch(Exception ex)
					{
						Trace.WriteLine("Exception occurred during OnExiting!  " + ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Application exit notification event.
		///
		/// Note how the add_ and remove_ delegates pin the list of event handlers externally.
		/// </summary>
		public static event EventHandler Exiting
		{
			add
			{
				lock (typeof(Process))
				{
					onExiting += value;
				}
			}
			remove
			{
				lock (typeof(Process))
				{
					onExiting -= value;
				}
			}
		}


		/// <summary>
		/// Internal handler for the OnClearCache event.
		/// Call all registered external event handlers.
		/// </summary>
		/// <param name="e"></param>
		private static void OnClearCache(EventArgs e)
		{
			Delegate[] delegates = null;

			lock (typeof(Process))
			{
				if (onClearCache != null)
					delegates = onClearCache.GetInvocationList();
			}

			if (delegates != null && delegates.Length > 0)
			{
				object[] args = { null, e };
				for (int i = 0; i < delegates.Length; i++)
				{
					try
					{
						delegates[i].DynamicInvoke(args);
					}
					catch(Exception ex)
					{
						Trace.WriteLine("Exception occurred during OnClearCache!  " + ex.Message);
					}
				}
			}
		}


		/// <summary>
		/// Clear Cache event.
		///
		/// Note how the add_ and remove_ delegates pin the list of event handlers externally.
		/// </summary>
		public static event EventHandler ClearCache
		{
			add
			{
				lock (typeof(Process))
				{
					onClearCache += value;
				}
			}
			remove
			{
				lock (typeof(Process))
				{
					onClearCache -= value;
				}
			}
		}


		private static bool		initialized = false;
		private static string	appName = null;
		private static string	machineName = null;
		private static string	path = null;
		private static string	machineCfgFile = null;

		/// <summary>
		/// Taken at type initialization, which is what GenerateInstanceId embeds in every instance
		/// id.
		/// </summary>
		private static DateTime	startupDateTime = DateTime.Now;

		private static EventLog	eventWriter	= null;

		// External event delegates.
		private static EventHandler onExiting	= null;
		private static EventHandler onClearCache = null;
	}

}
