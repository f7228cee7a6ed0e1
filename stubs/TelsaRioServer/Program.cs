// Stand-in for TelsaRio's back-end servers: one console program that serves, over the
// gtcp channel, AutoUpdate.rem (a folder of files for UpdateClient), ServiceDirectory.rem
// (where each service lives) and Diagnostics.rem (the log and counter recorder).
//
//   TelsaRioServer.exe --port N --folder DIR --token T [--token T2 ...]
//                      [--logging-flags Warning|Audit|...] [--counters true|false] [--record FILE]
using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Threading;
using Belikov.GenuineChannels.DotNetRemotingLayer;
using MIROTOR.TelsaRio;
using MIROTOR.TelsaRio.Diagnostics;

namespace TelsaRioServer
{
	public class Program
	{
		public static int Main(string[] args)
		{
			string port = null, folder = null, record = null;
			ArrayList tokens = new ArrayList();
			LogEntryType loggingFlags = Log.DefaultFlags;
			bool countersEnabled = Counter.DefaultEnabled;
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--port": port = args[i + 1]; break;
					case "--folder": folder = args[i + 1]; break;
					case "--token": tokens.Add(args[i + 1]); break;
					case "--logging-flags": loggingFlags = (LogEntryType) ParseLoggingFlags(args[i + 1]); break;
					case "--counters": countersEnabled = bool.Parse(args[i + 1]); break;
					case "--record": record = args[i + 1]; break;
				}
			}
			if (port == null || folder == null || tokens.Count == 0 || !Directory.Exists(folder))
			{
				Console.Error.WriteLine("usage: TelsaRioServer.exe --port N --folder DIR --token T [--token T2 ...] [--logging-flags Warning|Audit] [--counters true|false] [--record FILE]");
				return 1;
			}

			Hashtable properties = new Hashtable();
			properties["port"] = port;
			properties["bindTo"] = "127.0.0.1";
			ChannelServices.RegisterChannel(new GenuineTcpChannel(properties, null, null), false);

			TextWriter recorder = record == null ? Console.Out : TextWriter.Synchronized(new StreamWriter(record, true));
			RemotingServices.Marshal(new UpdateService(folder, tokens), "AutoUpdate.rem");
			RemotingServices.Marshal(new ServiceDirectory(), "ServiceDirectory.rem");
			RemotingServices.Marshal(new DiagnosticsService(loggingFlags, countersEnabled, recorder), "Diagnostics.rem");

			Console.WriteLine("TelsaRio server stand-in serving {0} on gtcp://127.0.0.1:{1}/ (AutoUpdate.rem, ServiceDirectory.rem, Diagnostics.rem)", Path.GetFullPath(folder), port);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}

		private static int ParseLoggingFlags(string names)
		{
			int flags = 0;
			foreach (string name in names.Split('|', ','))
				flags |= (int) Enum.Parse(typeof(LogEntryType), name.Trim(), true);
			return flags;
		}
	}
}
