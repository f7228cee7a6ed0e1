/*
 * Tests update clients and remote diagnostics against a server provided by ServerFixture, which
 * every fact in the class shares. UpdateClient runs against a folder made by Client: first with a
 * list of URLs whose first entry is a free port from StandIn.FreePort, then with bad tokens, then
 * with a file it cannot overwrite. That last file must be handed to the installer through a batch
 * file. The remoting facts run isolated, configured with the server's port, and read the server's
 * output and record files.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Threading;
using MIROTOR.Library.AutoUpdates;
using MIROTOR.TelsaRio;
using MIROTOR.TelsaRio.Diagnostics;
using Xunit;

namespace TelsaRio.Tests
{
	public class NetworkTests : IClassFixture<ServerFixture>
	{
		private readonly ServerFixture _server;

		public NetworkTests(ServerFixture server)
		{
			_server = server;
			ServerFixture.RegisterChannel();
		}

		/// <summary>
		/// Creates a client folder holding each named file, with the file's own name as its
		/// content.
		/// </summary>
		private string Client(params string[] files)
		{
			string folder = Temp.Folder();
			foreach (string file in files)
				File.WriteAllText(Path.Combine(folder, file), file);
			return folder;
		}

		[Fact]
		public void UpdateClientBringsTheClientFolderLevelWithTheServer()
		{
			string client = Client("stale.dll", "TelsaRio.Tests.exe.config");
			// The client's config gets a write time an hour old; after Run it must match the
			// server's copy.
			File.SetLastWriteTimeUtc(Path.Combine(client, "TelsaRio.Tests.exe.config"), DateTime.UtcNow.AddHours(-1));
			using (UpdateClient updater = new UpdateClient("client", ServerFixture.Token, new string[] { "gtcp://127.0.0.1:" + StandIn.FreePort() + "/AutoUpdate.rem", _server.Url }, client))
			{
				// The first URL fails and the client moves on to the server's URL, which
				// ConnectedUrl records.
				Assert.True(updater.Connect());
				Assert.Equal(_server.Url, updater.ConnectedUrl);
				Assert.Equal(new byte[] { 1, 2, 3 }, updater.Ping(new byte[] { 1, 2, 3 }));
				// Counts the pending instructions without carrying them out; the run below reports
				// the same 4.
				Assert.Equal(4, updater.CheckForUpdatesOnly());

				ArrayList events = new ArrayList();
				// With 1000-byte chunks, big.eas arrives over several requests; the server output
				// confirms the one starting at offset 4000.
				updater.ChunkSize = 1000;
				AutoUpdateResult result = updater.Run(delegate(object sender, AutoUpdateEventArgs e) { events.Add(e); });

				Assert.Equal(AutoUpdateResult.Completed, result);
				Assert.Equal(AutoUpdateState.Starting, ((AutoUpdateEventArgs) events[0]).State);
				Assert.Equal(AutoUpdateState.Complete, ((AutoUpdateEventArgs) events[events.Count - 1]).State);
				// The last Running event, just before Complete, reports all four instructions
				// done.
				AutoUpdateEventArgs done = (AutoUpdateEventArgs) events[events.Count - 2];
				Assert.Equal(AutoUpdateState.Running, done.State);
				Assert.Equal(4, done.InstructionCount);
				Assert.Equal(4, done.InstructionsCompleted);
				foreach (string file in new string[] { "big.eas", "lib.dll", "TelsaRio.Tests.exe.config" })
					Assert.Equal(File.ReadAllBytes(Path.Combine(_server.Folder, file)), File.ReadAllBytes(Path.Combine(client, file)));
				Assert.False(File.Exists(Path.Combine(client, "stale.dll")));
				Assert.Contains("downloaded big.eas from 4000, 1000 bytes", _server.Server.Output);

				updater.Disconnect();
				Assert.False(updater.Connected);
			}
		}

		[Fact]
		public void WrongTokenFailsToConnect()
		{
			// A wrong token makes Connect return false instead of throwing, and the reason is kept
			// in LastError; an empty token fails to connect as well.
			UpdateClient updater = new UpdateClient("client", "wrong token", _server.Url, Client());
			Assert.False(updater.Connect());
			Assert.Equal("The installation token is not valid.", updater.LastError.Message);
			Assert.False(new UpdateClient("client", "", _server.Url, Client()).Connect());
		}

		[Fact]
		public void FileThatCannotBeWrittenIsLeftToTheInstallerAfterExit()
		{
			string client = Client();
			// A directory named big.eas occupies the target path, so the client cannot write the
			// file; it keeps the download as ~big.eas and returns RequiresExit.
			Directory.CreateDirectory(Path.Combine(client, "big.eas"));
			string app = typeof(NetworkTests).Assembly.Location;
			// The first argument is the program the batch file restarts, as its start line shows.
			UpdateClient updater = new UpdateClient(app, ServerFixture.Token, _server.Url, client);
			Assert.True(updater.Connect());

			Assert.Equal(AutoUpdateResult.RequiresExit, updater.Run(delegate { }));

			string batch = Path.Combine(client, UpdateClient.BATCH_FILE_NAME);
			string[] lines = File.ReadAllLines(batch);
			string temp = Path.Combine(client, "~big.eas"), target = Path.Combine(client, "big.eas");
			string copy = "copy \"" + temp + "\" \"" + target + "\"", delete = "del \"" + temp + "\"";
			// Seven lines: @echo off and sleep.exe first, then the copy of ~big.eas immediately
			// followed by its del, plus the echo line, and finally start for the program and del
			// of the batch itself.
			Assert.Equal(7, lines.Length);
			Assert.Equal(new string[] { "@echo off", "sleep.exe" }, new string[] { lines[0], lines[1] });
			Assert.Equal(new string[] { "start \"" + app + "\"", "del \"" + batch + "\"" }, new string[] { lines[5], lines[6] });
			Assert.Contains("echo 'restart do to config file change'", lines);
			Assert.True(Array.IndexOf(lines, copy) > 1 && Array.IndexOf(lines, copy) + 1 == Array.IndexOf(lines, delete));
			Assert.Equal(File.ReadAllBytes(Path.Combine(_server.Folder, "big.eas")), File.ReadAllBytes(temp));

			// The program has exited: the installer carries the batch file out to its end.
			Directory.Delete(target);
			Installer.Run(batch);
			Assert.Equal(File.ReadAllBytes(Path.Combine(_server.Folder, "big.eas")), File.ReadAllBytes(target));
			Assert.False(File.Exists(temp));
			Assert.False(File.Exists(batch));
		}

		[Fact]
		public void ServicesFindTheDiagnosticsServiceThroughTheDirectoryServer()
		{
			// Runs DirectoryLookups isolated, passing the directory server's port and the file its
			// output is written to.
			Isolated.Run(ServerFixture.Config(_server.Server.Port), typeof(NetworkTests), "DirectoryLookups", _server.Server.Port.ToString(), _server.Server.OutputFile);
		}

		private static int Lookups(string output)
		{
			int count = 0;
			foreach (string line in Temp.Read(output).Split('\n'))
				if (line.TrimEnd().EndsWith("listings for " + typeof(IDiagnosticsService).FullName)) count++;
			return count;
		}

		private static int WaitForLookups(string output, int count)
		{
			for (int i = 0; i < 100 && Lookups(output) < count; i++)
				Thread.Sleep(50);
			// The extra 200 ms lets any further lookup appear, so a count that overshoots is
			// caught too.
			Thread.Sleep(200);
			return Lookups(output);
		}

		private static void DirectoryLookups(string[] args)
		{
			// Loads the remoting settings from the isolated process's own config file.
			RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
			SecurityContext guest = SecurityContext.Guest;
			string listing = "gtcp://127.0.0.1:" + args[0] + "/Diagnostics.rem";
			// Lookups already present in the output serve as the baseline.
			int before = Lookups(args[1]);

			Assert.Equal(listing, Services.FindExpandedListing(guest, typeof(IDiagnosticsService).FullName));
			IDiagnosticsService diagnostics = (IDiagnosticsService) Services.RequestInterface(guest, typeof(IDiagnosticsService));
			Assert.Equal(LogEntryType.Audit | LogEntryType.Trace, diagnostics.GetLoggingFlags(ref guest));
			// Finding the listing and then requesting the interface together cost a single lookup,
			// so the second call reuses what the first found.
			Assert.Equal(before + 1, WaitForLookups(args[1], before + 1));

			// Clearing the cache sends the next request back to the directory server, adding one
			// more lookup.
			MIROTOR.TelsaRio.Process.NotifyToClearCache();
			Assert.Equal(listing, Services.FindExpandedListing(guest, typeof(IDiagnosticsService).FullName));
			Assert.Equal(before + 2, WaitForLookups(args[1], before + 2));
			// An unknown service name gives null.
			Assert.Null(Services.FindExpandedListing(guest, "No.Such.Service"));
		}

		[Fact]
		public void LogAndCounterEntriesReachTheDiagnosticsServer()
		{
			// _server.Record names the file in which the server writes the entries it receives.
			Isolated.Run(ServerFixture.Config(_server.Server.Port), typeof(NetworkTests), "EntriesSent", _server.Record);
		}

		private static void EntriesSent(string[] args)
		{
			RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
			Log.Write(LogEntryType.Audit, "Network", "over the wire");
			Counter.Write("network", 7m, (int) CounterEntryUnit.Bytes);
			Assert.Equal(LogEntryType.Audit | LogEntryType.Trace, Log.LoggingFlags);

			string expected = "counter network  = 7 Bytes";
			// Polls for about 10 seconds until both the log and the counter entry appear in the
			// record file.
			for (int i = 0; i < 200 && !(File.ReadAllText(args[0]).Contains("[Network] over the wire") && File.ReadAllText(args[0]).Contains(expected)); i++)
				Thread.Sleep(50);
			Assert.Contains("log Audit user 0 [Network] over the wire", File.ReadAllText(args[0]));
			Assert.Contains(expected, File.ReadAllText(args[0]));
			// Also checks that the local queue file ends up empty once the server holds the
			// entries.
			RecordingDiagnostics.WaitUntilSent();
		}
	}
}
