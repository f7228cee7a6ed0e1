/*
 * Tests the TelsaRio client, partly inside the test process and partly as a separate process.
 * In-process tests call FormFirstInstall's parsers and private button handlers, or start
 * TelsaRioExecutable and feed its copy-data listener window messages through reflection. Process
 * tests copy the build's bin folder into a temp folder with Install, point its host entry at a
 * TelsaRioServer.exe started through StandIn, launch TelsaRio.exe with Start and wait for a window
 * by title. They always end the program with Stop in a finally block. The class fixture shares one
 * running server with tests that need no server of their own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using MIROTOR.TelsaRio.EXE;
using Xunit;

namespace TelsaRio.Tests
{
	public class TelsaRioTests : IClassFixture<ServerFixture>
	{
		/// <summary>
		/// Four levels up from the test output folder to the build's bin folder, the source for
		/// every installed copy.
		/// </summary>
		private static readonly string Build = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "bin"));
		private readonly ServerFixture _server;

		public TelsaRioTests(ServerFixture server)
		{
			_server = server;
		}

		[Fact]
		public void FirstInstallTextAndConfigFilesGiveAddressAndToken()
		{
			string url, token;
			// The formatted block can sit among other text and still yields its address and token.
			FormFirstInstall.ParsePlainText("Welcome!\r\n" + FormFirstInstall.FormatPlainText("gtcp://host:8737/AutoUpdate.rem", "tok-1") + "\r\nBye", out url, out token);
			Assert.Equal("gtcp://host:8737/AutoUpdate.rem", url);
			Assert.Equal("tok-1", token);
			FormFirstInstall.ParsePlainText("internet address  gtcp://a:1/x\ninstallation token: t2\nInternet Address: gtcp://b:2/y", out url, out token);
			Assert.Equal("gtcp://b:2/y", url);
			Assert.Equal("t2", token);
			FormFirstInstall.ParsePlainText(null, out url, out token);
			Assert.Null(url);
			// An empty token formats to null.
			Assert.Null(FormFirstInstall.FormatPlainText("gtcp://host:1/x", ""));

			string config = Path.Combine(Temp.Folder(), "TelsaRio.exe.config");
			File.WriteAllText(config, "<configuration><appSettings><add key=\"AutoUpdateURL\" value=\" gtcp://c:3/z \" /><add key=\"AutoUpdateToken\" /></appSettings></configuration>");
			// The URL value is trimmed of spaces, and a key with no value attribute reads as an
			// empty token. A missing file leaves both null.
			FormFirstInstall.ParseConfigFile(config, out url, out token);
			Assert.Equal("gtcp://c:3/z", url);
			Assert.Equal("", token);
			FormFirstInstall.ParseConfigFile(config + ".missing", out url, out token);
			Assert.Null(url);
			Assert.Null(token);
		}

		[Fact]
		public void PasteButtonsLeaveTheFieldsAsTheyWereWhenTheClipboardIsEmpty()
		{
			using (FormFirstInstall form = new FormFirstInstall())
			{
				form.URL = "gtcp://host:8737/AutoUpdate.rem";
				// The private Click handlers are invoked by name with a null sender; the URL must
				// keep its value and the token stay empty.
				foreach (string button in new string[] { "btnPasteURL_Click", "btnPasteToken_Click" })
					typeof(FormFirstInstall).GetMethod(button, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
				Assert.Equal("gtcp://host:8737/AutoUpdate.rem", form.URL);
				Assert.Equal("", form.Token);
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct CopyDataStruct
		{
			public IntPtr dwData;
			public int cbData;
			public IntPtr lpData;
		}

		/// <summary>
		/// Hands a WM_COPYDATA message, as a second instance sends it, to the listener's window procedure.
		/// </summary>
		private static void SendCopyData(NativeWindow listener, byte[] bytes)
		{
			// WM_COPYDATA passes lParam as a pointer to the structure whose lpData points at the
			// bytes, so both go into unmanaged memory. Both blocks are freed in finally even if
			// WndProc throws.
			CopyDataStruct data = new CopyDataStruct { cbData = bytes.Length, lpData = Marshal.AllocHGlobal(bytes.Length) };
			IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CopyDataStruct)));
			try
			{
				Marshal.Copy(bytes, 0, data.lpData, bytes.Length);
				Marshal.StructureToPtr(data, lParam, false);
				// 0x004A is WM_COPYDATA. WndProc is protected, so reflection calls it directly and
				// no message goes through the system.
				object[] message = { Message.Create(listener.Handle, 0x004A, IntPtr.Zero, lParam) };
				listener.GetType().GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(listener, message);
			}
			finally
			{
				Marshal.FreeHGlobal(data.lpData);
				Marshal.FreeHGlobal(lParam);
			}
		}

		private static byte[] Packet(string channel, object data)
		{
			MemoryStream stream = new MemoryStream();
			// A packet is a BinaryFormatter-serialized two-element array of channel name and data;
			// here the data is a command name and its arguments.
			new BinaryFormatter().Serialize(stream, new object[] { channel, data });
			return stream.ToArray();
		}

		[Fact]
		public void CommandsReachTheMainWindowDirectlyAndOverTheCopyDataChannel()
		{
			// The constructor is non-public, so Activator is told to accept non-public
			// constructors.
			TelsaRioExecutable program = (TelsaRioExecutable) Activator.CreateInstance(typeof(TelsaRioExecutable), true);
			program.InitializeApplication(new string[0]);
			Form main = program.MainForm;
			try
			{
				Assert.Equal("TelsaRio", main.Text);
				program.RunCommand("open", new string[] { "a.ics" });
				program.CreateInstanceChannel();
				NativeWindow listener = (NativeWindow) typeof(TelsaRioExecutable).GetField("_copyData", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

				// Only the packet on the UID channel should run a command. The packet on another
				// channel and three bytes that do not deserialize must be dropped without
				// throwing, leaving exactly the two commands, each with its arguments joined by
				// spaces.
				SendCopyData(listener, Packet(TelsaRioExecutable.UID, new object[] { "compose", new string[] { "to", "me" } }));
				SendCopyData(listener, Packet("another channel", new object[] { "ignored", null }));
				SendCopyData(listener, new byte[] { 1, 2, 3 });

				ListBox commands = (ListBox) main.GetType().GetField("listCommands", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(main);
				Assert.Equal(new object[] { "open a.ics", "compose to me" }, new System.Collections.ArrayList(commands.Items).ToArray());
			}
			finally
			{
				// Closing in finally disposes the main form even when an assertion fails.
				main.Close();
			}
		}

		/// <summary>
		/// A copy of the build's output folder, its hosts entry pointing at the server stand-in.
		/// </summary>
		private string Install(string hosts)
		{
			string folder = Temp.Folder();
			// Debug symbol files are skipped. The hosts rewrite replaces exact text, so the built
			// config must contain that host element verbatim or the rewrite does nothing.
			foreach (string file in Directory.GetFiles(Build))
				if (!file.EndsWith(".pdb"))
					File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
			string config = Path.Combine(folder, "TelsaRio.exe.config");
			File.WriteAllText(config, File.ReadAllText(config).Replace("<host protocol=\"gtcp\" address=\"127.0.0.1\" port=\"8737\" />", hosts));
			return folder;
		}

		private static System.Diagnostics.Process Start(string folder, string arguments)
		{
			ProcessStartInfo start = new ProcessStartInfo(Path.Combine(folder, "TelsaRio.exe"), arguments) { UseShellExecute = false, WorkingDirectory = folder };
			// XDG_CONFIG_HOME points at a new temp folder, so each run starts from a fresh
			// per-user configuration location.
			start.EnvironmentVariables["XDG_CONFIG_HOME"] = Temp.Folder();
			return System.Diagnostics.Process.Start(start);
		}

		private static void Stop(System.Diagnostics.Process program)
		{
			// WaitForExit after Kill makes sure the process has ended before the test moves on.
			if (!program.HasExited)
				program.Kill();
			program.WaitForExit();
		}

		[Fact]
		public void StartUpdatesTheInstallFolderThenOpensTheMainWindow()
		{
			string server = Install("");
			// Appending a comment makes this config the one file whose content differs between the
			// server's copy and the client's.
			File.WriteAllText(Path.Combine(server, "MIROTOR.Library.Diagnostics.dll.config"), File.ReadAllText(Path.Combine(server, "MIROTOR.Library.Diagnostics.dll.config")) + "<!-- changed -->");
			StandIn serverOverBuild = new StandIn("TelsaRioServer.exe", "--folder " + server + " --token " + ServerFixture.Token, "serving");
			string client = Install("<host address=\"127.0.0.1\" port=\"" + serverOverBuild.Port + "\" />");
			// The client's configured token is replaced with the fixture's Token, which is the
			// token the server was started with.
			File.WriteAllText(Path.Combine(client, "TelsaRio.exe.config"), File.ReadAllText(Path.Combine(client, "TelsaRio.exe.config")).Replace("5d2c7a8e-3f41-4b6a-9c0e-7a1f2b3c4d5e", ServerFixture.Token));
			// Every server file is dated an hour back and the changed config an hour ahead, two
			// hours apart.
			foreach (string file in Directory.GetFiles(server))
				File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-1));
			File.SetLastWriteTimeUtc(Path.Combine(server, "MIROTOR.Library.Diagnostics.dll.config"), DateTime.UtcNow.AddHours(1));

			using (serverOverBuild)
			using (System.Diagnostics.Process program = Start(client, "-gcdebug"))
			{
				try
				{
					// The assertion message lists the open windows when the main window did not
					// appear. Afterwards the client's config must match the server's, the server
					// output must show one instruction downloading it, and the client log a
					// connection on the server's port.
					Assert.True(Installer.WaitForWindow("TelsaRio"), Installer.Windows());
					Assert.Equal(File.ReadAllText(Path.Combine(server, "MIROTOR.Library.Diagnostics.dll.config")), File.ReadAllText(Path.Combine(client, "MIROTOR.Library.Diagnostics.dll.config")));
					Assert.Contains("Download MIROTOR.Library.Diagnostics.dll.config", serverOverBuild.Output);
					Assert.Contains("needs 1 instructions", serverOverBuild.Output);
					Assert.Contains("GeneralConnectionEstablished gtcp://127.0.0.1:" + serverOverBuild.Port, File.ReadAllText(Path.Combine(client, "~TelsaRio.log")));
				}
				finally
				{
					Stop(program);
				}
			}
		}

		[Fact]
		public void WithoutAConfigFileTheFirstInstallDialogAsks()
		{
			string folder = Temp.Folder();
			// Only the executable and the update library are copied, with no config; MONO_PATH
			// lets the runtime load the other assemblies from the build folder.
			File.Copy(Path.Combine(Build, "TelsaRio.exe"), Path.Combine(folder, "TelsaRio.exe"));
			File.Copy(Path.Combine(Build, "MIROTOR.Library.AutoUpdates.dll"), Path.Combine(folder, "MIROTOR.Library.AutoUpdates.dll"));
			ProcessStartInfo start = new ProcessStartInfo(Path.Combine(folder, "TelsaRio.exe")) { UseShellExecute = false };
			start.EnvironmentVariables["MONO_PATH"] = Build;
			using (System.Diagnostics.Process program = System.Diagnostics.Process.Start(start))
			{
				try
				{
					Assert.True(Installer.WaitForWindow("Install TelsaRio"), Installer.Windows());
				}
				finally
				{
					Stop(program);
				}
			}
		}

		[Fact]
		public void WrongTokenLeavesTheUserToTryAgain()
		{
			// The client keeps its shipped token, not the fixture's Token, so the shared server
			// logs the refusal and the client shows the Auto Updates window.
			string client = Install("<host address=\"127.0.0.1\" port=\"" + _server.Server.Port + "\" />");
			using (System.Diagnostics.Process program = Start(client, ""))
			{
				try
				{
					Assert.True(Installer.WaitForWindow("Auto Updates"), Installer.Windows());
					Assert.Contains("refused token '5d2c7a8e-3f41-4b6a-9c0e-7a1f2b3c4d5e'", _server.Server.Output);
				}
				finally
				{
					Stop(program);
				}
			}
		}

		[Fact]
		public void StartThatFailsShowsTheError()
		{
			string client = Install("");
			// Deleting this library must make startup fail and show the TelsaRio Error window.
			File.Delete(Path.Combine(client, "MIROTOR.TelsaRio.Win32.dll"));
			using (System.Diagnostics.Process program = Start(client, ""))
			{
				try
				{
					Assert.True(Installer.WaitForWindow("TelsaRio Error"), Installer.Windows());
				}
				finally
				{
					Stop(program);
				}
			}
		}

		[Fact]
		public void CmdSwitchWithoutACommandStillOpensTheMainWindow()
		{
			// The -cmd switch with no command after it must still reach the main window.
			using (System.Diagnostics.Process program = Start(Install(""), "-cmd"))
			{
				try
				{
					Assert.True(Installer.WaitForWindow("TelsaRio"), Installer.Windows());
				}
				finally
				{
					Stop(program);
				}
			}
		}

		[Fact]
		public void UninstallKeepsOnlyTheProgramAndTheUpdater()
		{
			string client = Install("");
			// A nested folder shows that uninstall removes subfolders with their content, not just
			// files.
			Directory.CreateDirectory(Path.Combine(client, "cache", "deep"));
			using (System.Diagnostics.Process program = Start(client, "-uninstall"))
				Assert.True(program.WaitForExit(30000));
			string[] left = Array.ConvertAll(Directory.GetFileSystemEntries(client), Path.GetFileName);
			// Sorting ordinally makes the comparison independent of the order the file system
			// lists entries.
			Array.Sort(left, StringComparer.Ordinal);
			Assert.Equal(new string[] { "MIROTOR.Library.AutoUpdates.dll", "TelsaRio.exe" }, left);
		}
	}
}
