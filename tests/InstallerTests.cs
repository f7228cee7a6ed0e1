/*
 * Drives the auto-update installer executable from outside, as a separate process, to check how it
 * carries out a batch file of update steps. Installer starts the program with the batch path as
 * its only argument and waits for it to finish. The window check calls xwininfo, so that test
 * needs an X display. The main fact builds a folder holding a copy of the installer, the
 * System.*.dll files and a batch file that mixes commands, then checks the files each command
 * should leave behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace TelsaRio.Tests
{
	/// <summary>
	/// Runs AutoUpdateInstaller.exe as UpdateClient's program would, and reads the windows on the screen.
	/// </summary>
	public static class Installer
	{
		/// <summary>
		/// The installer is expected beside the test assembly, in the test output folder.
		/// </summary>
		public static readonly string Program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoUpdateInstaller.exe");

		public static System.Diagnostics.Process Start(string batch)
		{
			// The batch path is quoted so a folder containing spaces arrives as a single argument;
			// UseShellExecute false launches the executable directly.
			return System.Diagnostics.Process.Start(new ProcessStartInfo(Program, "\"" + batch + "\"") { UseShellExecute = false });
		}

		public static void Run(string batch)
		{
			using (System.Diagnostics.Process installer = Start(batch))
				Assert.True(installer.WaitForExit(60000), "the installer did not finish its batch file");
		}

		/// <summary>
		/// The names of the windows on the display, as xwininfo lists them.
		/// </summary>
		public static string Windows()
		{
			// -root -tree lists every window under the root with its name in double quotes, which
			// WaitForWindow matches.
			ProcessStartInfo start = new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true };
			using (System.Diagnostics.Process xwininfo = System.Diagnostics.Process.Start(start))
				return xwininfo.StandardOutput.ReadToEnd();
		}

		public static bool WaitForWindow(string title)
		{
			// Polls up to 300 times at 100 ms intervals, about 30 seconds in all.
			for (int i = 0; i < 300; i++)
			{
				if (Windows().Contains("\"" + title + "\""))
					return true;
				Thread.Sleep(100);
			}
			return false;
		}

		public static void WaitFor(Func<bool> condition, string what)
		{
			for (int i = 0; i < 300 && !condition(); i++)
				Thread.Sleep(100);
			// The condition is checked once more after the loop, so one that turns true during the
			// last sleep still passes.
			Assert.True(condition(), what);
		}
	}

	public class InstallerTests
	{
		[Fact]
		public void InstallerCarriesOutABatchFileAndStartsItsProgram()
		{
			string folder = Temp.Folder();
			// The batch's start line launches the installer copy from this folder, so the
			// System.*.dll files from the test output folder are copied beside it.
			foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "System.*.dll"))
				File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
			File.Copy(Installer.Program, Path.Combine(folder, "AutoUpdateInstaller.exe"));
			Func<string, string> at = delegate(string name) { return Path.Combine(folder, name); };
			File.WriteAllText(at("a.txt"), "payload");
			File.WriteAllText(at("victim.txt"), "");
			File.WriteAllText(at("old1.tmp"), "");
			File.WriteAllText(at("old2.tmp"), "");
			// When the start line below launches the installer with no argument, it is expected to
			// carry out this batch; started.txt shows that it ran, and the batch deletes itself.
			File.WriteAllLines(at("~AutoUpdateInstaller.bat"), new string[] {
				"copy \"" + at("a.txt") + "\" \"" + at("started.txt") + "\"",
				"del \"" + at("~AutoUpdateInstaller.bat") + "\"" });
			// The @copy line, the # line and the blank line must not run, so skipped.txt never
			// appears; sleep.exe, echo and rem must not stop the batch; the test assembly is
			// launched first bare and then with this class's name, Touch and ran.txt as arguments.
			File.WriteAllLines(at("run.bat"), new string[] {
				"@echo off",
				"@copy \"" + at("a.txt") + "\" \"" + at("skipped.txt") + "\"",
				"# copy \"" + at("a.txt") + "\" \"" + at("skipped.txt") + "\"",
				"",
				"sleep.exe",
				"copy \"" + at("a.txt") + "\" \"" + at("b.txt") + "\"",
				"del \"" + at("victim.txt") + "\"",
				"del \"" + at("*.tmp") + "\"",
				"echo working",
				"rem remark",
				"\"" + typeof(InstallerTests).Assembly.Location + "\"",
				typeof(InstallerTests).Assembly.Location + " TelsaRio.Tests.InstallerTests Touch " + at("ran.txt"),
				"start \"" + at("AutoUpdateInstaller.exe") + "\"",
				"del \"" + at("run.bat") + "\"" });

			Installer.Run(at("run.bat"));

			Assert.Equal("payload", File.ReadAllText(at("b.txt")));
			Assert.False(File.Exists(at("victim.txt")));
			Assert.Empty(Directory.GetFiles(folder, "*.tmp"));
			Assert.True(File.Exists(at("ran.txt")));
			Assert.False(File.Exists(at("skipped.txt")));
			Assert.False(File.Exists(at("run.bat")));
			// The installer started by the batch keeps running after Run returns, so its results
			// are polled for rather than asserted at once.
			Installer.WaitFor(delegate { return File.Exists(at("started.txt")) && !File.Exists(at("~AutoUpdateInstaller.bat")); }, "the started installer did not carry out its own batch file");
		}

		/// <summary>
		/// Creates each named file empty; ran.txt appearing shows that the batch line naming this
		/// method was carried out.
		/// </summary>
		private static void Touch(string[] files)
		{
			foreach (string file in files)
				File.WriteAllText(file, "");
		}

		[Fact]
		public void MissingBatchFileIsReported()
		{
			// The batch file does not exist: the installer must show its window and stay running
			// instead of exiting, so the finally block kills it.
			using (System.Diagnostics.Process installer = Installer.Start(Path.Combine(Temp.Folder(), "missing.bat")))
			{
				try
				{
					Assert.True(Installer.WaitForWindow("MIROTOR Auto Update Installer"));
					Assert.False(installer.HasExited);
				}
				finally
				{
					installer.Kill();
				}
			}
		}
	}
}
