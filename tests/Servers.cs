/*
 * Launches a helper executable from the test output folder on a free loopback port and copies each
 * line it prints into a temp file. StandIn passes the port as --port, appends printed lines to
 * OutputFile under a lock, and blocks in its constructor until the ready text appears, so a new
 * instance is already listening. ServerFixture fills a folder with a seeded 5000-byte file, a
 * copied library and an empty config, then starts TelsaRioServer.exe over it and exposes its gtcp
 * URL. RegisterChannel and Config serve tests that call the server from inside the test process or
 * an isolated domain.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Threading;
using Belikov.GenuineChannels.DotNetRemotingLayer;

namespace TelsaRio.Tests
{
	/// <summary>
	/// Starts a stand-in program from the test folder on a free loopback port and keeps what it
	/// prints; Dispose stops it.
	/// </summary>
	public class StandIn : IDisposable
	{
		/// <summary>
		/// Field initializers run before the constructor body, so the port is chosen before the
		/// process starts and can go on its command line.
		/// </summary>
		public readonly int Port = FreePort();
		public readonly string OutputFile = Path.Combine(Temp.Folder(), "output.txt");
		private readonly System.Diagnostics.Process _process;

		public StandIn(string program, string arguments, string ready)
		{
			ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program), "--port " + Port + " " + arguments);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			_process = System.Diagnostics.Process.Start(start);
			// Lines arrive on a background thread; the null Data that marks the end of output is
			// dropped. Each line reopens the file in append mode with ReadWrite sharing, and the
			// same lock guards Output, so a write and a read never interleave within this process.
			_process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) {
				if (e.Data == null)
					return;
				lock (OutputFile)
					using (StreamWriter output = new StreamWriter(new FileStream(OutputFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
						output.WriteLine(e.Data);
			};
			// Asynchronous reading starts only after the handler is attached, so every printed
			// line reaches the file.
			_process.BeginOutputReadLine();
			WaitFor(ready);
		}

		public string Output
		{
			get { lock (OutputFile) return Temp.Read(OutputFile); }
		}

		public void WaitFor(string text)
		{
			// Polls up to 300 times at 50 ms, about 15 seconds, then checks once more so text
			// printed during the last sleep still counts; the exception message carries everything
			// printed so far.
			for (int i = 0; i < 300 && !Output.Contains(text); i++)
				Thread.Sleep(50);
			if (!Output.Contains(text))
				throw new TimeoutException("The stand-in did not print '" + text + "':\n" + Output);
		}

		public void Dispose()
		{
			// Kill throws InvalidOperationException when the process has already exited; ignoring
			// it lets Dispose run after the program ends or crashes.
			try { _process.Kill(); } catch (InvalidOperationException) { }
		}

		public static int FreePort()
		{
			// Binding port 0 lets the system choose an unused loopback port; the listener is
			// stopped before returning so the child process can bind that port.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}

	/// <summary>
	/// The back-end server stand-in over a folder of its own.
	/// </summary>
	public class ServerFixture : IDisposable
	{
		public const string Token = "5d2c7a8e-test-token";
		public readonly string Folder = Temp.Folder();
		public readonly string Record = Path.Combine(Temp.Folder(), "record.txt");
		public readonly StandIn Server;

		public ServerFixture()
		{
			// Seed 5 gives the same 5000 bytes on every run.
			byte[] big = new byte[5000];
			new Random(5).NextBytes(big);
			File.WriteAllBytes(Path.Combine(Folder, "big.eas"), big);
			File.Copy(typeof(MIROTOR.Library.AutoUpdates.UpdateClient).Assembly.Location, Path.Combine(Folder, "lib.dll"));
			File.WriteAllText(Path.Combine(Folder, "TelsaRio.Tests.exe.config"), "<configuration />");
			// The constructor returns only after the server prints "serving".
			Server = new StandIn("TelsaRioServer.exe", "--folder " + Folder + " --token " + Token + " --logging-flags Audit|Trace --record " + Record, "serving");
		}

		public string Url
		{
			get { return "gtcp://127.0.0.1:" + Server.Port + "/AutoUpdate.rem"; }
		}

		public void Dispose()
		{
			Server.Dispose();
		}

		private static bool _registered;

		/// <summary>
		/// The gtcp channel, registered once in the test domain.
		/// </summary>
		public static void RegisterChannel()
		{
			// The flag is read and set under a lock on the type, so however many fixtures call
			// this, the gtcp channel is registered with ChannelServices once per application
			// domain.
			lock (typeof(ServerFixture))
			{
				if (!_registered)
					ChannelServices.RegisterChannel(new GenuineTcpChannel(), false);
				_registered = true;
			}
		}

		public static string Config(int port)
		{
			return Isolated.Config(
				"<mirotor.telsario.servicedirectory><hosts><host address=\"127.0.0.1\" port=\"" + port + "\" /></hosts></mirotor.telsario.servicedirectory>"
				+ "<system.runtime.remoting><application><channels><channel ref=\"gtcp\" /></channels></application>"
				+ "<channels><channel id=\"gtcp\" type=\"Belikov.GenuineChannels.DotNetRemotingLayer.GenuineTcpChannel, GenuineChannels\" /></channels></system.runtime.remoting>");
		}
	}
}
