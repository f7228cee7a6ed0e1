// Stand-in for the Genuine Channels global events and their file log.
using System;
using System.IO;
using System.Diagnostics;

namespace Belikov.GenuineChannels
{
	public enum GenuineEventType
	{
		GeneralConnectionEstablished,
		GeneralConnectionFailed
	}

	public class GenuineEventArgs : EventArgs
	{
		private readonly GenuineEventType _eventType;
		private readonly string _url;

		public GenuineEventArgs(GenuineEventType eventType, string url)
		{
			_eventType = eventType;
			_url = url;
		}

		public GenuineEventType EventType
		{
			get { return _eventType; }
		}

		public string Url
		{
			get { return _url; }
		}
	}

	public delegate void GenuineChannelsGlobalEventHandler(object sender, GenuineEventArgs e);

	public class GenuineGlobalEventProvider
	{
		public static event GenuineChannelsGlobalEventHandler GenuineChannelsGlobalEvent;

		internal static void Fire(GenuineEventArgs e)
		{
			GenuineChannelsGlobalEventHandler handler = GenuineChannelsGlobalEvent;
			if (handler == null)
				return;
			try
			{
				handler(null, e);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Genuine Channels event handler failed: " + ex.Message);
			}
		}
	}
}

namespace Belikov.GenuineChannels.Logbook
{
	public class GenuineLoggingServices
	{
		private static string _fileName = null;

		/// <summary>
		/// Appends every global event, one line each, to fileName + ".log".
		/// </summary>
		public static void SetUpLoggingToFile(string fileName, string options)
		{
			lock (typeof(GenuineLoggingServices))
			{
				if (_fileName == null)
					GenuineGlobalEventProvider.GenuineChannelsGlobalEvent += new GenuineChannelsGlobalEventHandler(WriteEvent);
				_fileName = fileName + ".log";
			}
		}

		private static void WriteEvent(object sender, GenuineEventArgs e)
		{
			lock (typeof(GenuineLoggingServices))
			{
				File.AppendAllText(_fileName, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}", DateTime.Now, e.EventType, e.Url, Environment.NewLine));
			}
		}
	}
}
