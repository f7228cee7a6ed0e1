/*
 * Tests the auto-update library against real temporary folders. FileInformationCollection picks
 * which files count, FileInformation decides whether one copy should replace another, and an
 * UpdateServiceBase subclass turns a client's file list into Download and Delete instructions and
 * serves file contents in chunks. Each test builds its folders with Folder and ages chosen files
 * with SetTime so that the other side counts as newer. It then drives the service directly, with
 * no remoting, using the single session that FolderUpdateService accepts.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using MIROTOR.Library.AutoUpdates;
using Xunit;

namespace TelsaRio.Tests
{
	public class AutoUpdatesTests
	{
		private static readonly string S = Path.DirectorySeparatorChar.ToString();
		/// <summary>
		/// The test assembly's own library file is a real versioned binary; copying it over a
		/// plain-text file of the same name gives two copies whose versions differ.
		/// </summary>
		private static readonly string Assembly = typeof(UpdateClient).Assembly.Location;

		/// <summary>
		/// An update service over one folder with a single open session, as a server would have.
		/// </summary>
		private class FolderUpdateService : UpdateServiceBase
		{
			private readonly string _root;
			/// <summary>
			/// The root gets a trailing separator, the same form as the base path these tests hand
			/// to FileInformation.Create.
			/// </summary>
			public FolderUpdateService(string root) { _root = root + S; }
			public override string OpenSession(string token, string clientId) { return "session"; }
			public override void CloseSession(string sessionId) { }
			public override void ValidateSessionId(string sessionId)
			{
				// Any session but "session" throws ApplicationException, which lets the tests
				// check that CheckForUpdates and DownloadFile refuse unknown sessions.
				if (sessionId != "session") throw new ApplicationException("unknown session");
			}
			protected override string RootDirectory(string sessionId) { return _root; }
		}

		/// <summary>
		/// Writes each named file into the folder from Temp.Folder, with its own relative name as
		/// content, creating subfolders such as sub first; with no names it just returns the
		/// folder.
		/// </summary>
		private static string Folder(params string[] files)
		{
			string folder = Temp.Folder();
			foreach (string file in files)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
				File.WriteAllText(Path.Combine(folder, file), file);
			}
			return folder;
		}

		/// <summary>
		/// Moves a file's last write time minutesAgo minutes into the past, so the same file on the
		/// other side counts as newer.
		/// </summary>
		private static void SetTime(string folder, string file, int minutesAgo)
		{
			File.SetLastWriteTimeUtc(Path.Combine(folder, file), DateTime.UtcNow.AddMinutes(-minutesAgo));
		}

		[Fact]
		public void AddDirectoryTakesTheProgramFilesOnly()
		{
			// Only the .dll, .exe, .config, .eas and .dic files are taken, with the extension
			// matched regardless of case (b.EXE); notes.txt is skipped, and sub/f.dll joins only
			// when subfolders are asked for.
			string folder = Folder("a.dll", "b.EXE", "c.config", "d.eas", "e.dic", "notes.txt", "sub/f.dll");
			FileInformationCollection files = new FileInformationCollection();
			files.AddDirectory(folder);
			ArrayList names = new ArrayList();
			foreach (FileInformation file in files) names.Add(file.RelativePath);
			names.Sort();
			Assert.Equal(new object[] { "a.dll", "b.EXE", "c.config", "d.eas", "e.dic" }, names.ToArray());

			files = new FileInformationCollection();
			files.AddDirectory(folder, true);
			// Six files: the five top-level program files plus sub/f.dll.
			Assert.Equal(6, files.Count);
			Assert.True(files.Contains(FileInformation.Create(folder + S, "sub\\f.dll")));
			// A folder that doesn't exist gives FileNotFoundException, not
			// DirectoryNotFoundException.
			Assert.Throws<FileNotFoundException>(() => new FileInformationCollection().AddDirectory(Path.Combine(folder, "none")));
		}

		[Fact]
		public void VersionedFilesReplaceOnAnyVersionChangeOthersOnlyWhenNewer()
		{
			string server = Folder("app.config", "README"), client = Folder("app.config", "lib.dll");
			File.Copy(Assembly, Path.Combine(server, "lib.dll"));
			// The server's lib.dll ends up 60 minutes older than the client's, and the client's
			// app.config 30 minutes older than the server's.
			SetTime(server, "lib.dll", 60);
			SetTime(client, "app.config", 30);

			FileInformation serverLib = FileInformation.Create(server + S, "lib.dll"), clientLib = FileInformation.Create(client + S, "lib.dll");
			Assert.NotEqual(serverLib.Version, clientLib.Version);
			// The two lib.dll copies replace each other in both directions because their versions
			// differ, even though the server's copy is the older file.
			Assert.True(serverLib.ReplaceFile(clientLib));
			Assert.True(clientLib.ReplaceFile(serverLib));

			FileInformation serverConfig = FileInformation.Create(server + S, "app.config"), clientConfig = FileInformation.Create(client + S, "app.config");
			// For app.config only age counts: the server copy is newer, so it replaces the
			// client's, and not the other way round.
			Assert.True(serverConfig.ReplaceFile(clientConfig));
			Assert.False(clientConfig.ReplaceFile(serverConfig));

			// Comparing copies of two different files, or comparing with null, throws
			// InvalidOperationException.
			Assert.Throws<InvalidOperationException>(() => serverConfig.ReplaceFile(serverLib));
			Assert.Throws<InvalidOperationException>(() => serverConfig.ReplaceFile(null));
			// With false as the third argument, a missing file gives null instead of a
			// FileInformation.
			Assert.Null(FileInformation.Create(server + S, "missing.dll", false));
			Assert.False(FileInformation.Create(server + S, "README").IsVersionedFile);
		}

		[Fact]
		public void ServiceTurnsTheTwoFileListsIntoInstructions()
		{
			// gone.dll exists only on the client, so it is deleted; new.dll exists only on the
			// server, so it is downloaded; newer.config is 30 minutes older on the client, so it
			// is downloaded too; same.config gets no instruction.
			string server = Folder("same.config", "newer.config", "new.dll"), client = Folder("same.config", "newer.config", "gone.dll");
			SetTime(client, "newer.config", 30);
			FileInformationCollection clientFiles = new FileInformationCollection();
			clientFiles.AddDirectory(client);
			FolderUpdateService service = new FolderUpdateService(server);

			ArrayList instructions = new ArrayList();
			foreach (UpdateInstruction instruction in service.CheckForUpdates("session", clientFiles))
				instructions.Add(instruction.Command + " " + instruction.File.RelativePath);
			instructions.Sort();
			Assert.Equal(new object[] { "Delete gone.dll", "Download new.dll", "Download newer.config" }, instructions.ToArray());

			int downloads = 0;
			// A full refresh downloads all three server files, whatever the client already holds.
			foreach (UpdateInstruction instruction in service.CheckForUpdates("session", clientFiles, true))
				if (instruction.Command == AutoUpdateCommands.Download) downloads++;
			Assert.Equal(3, downloads);

			Assert.Throws<ApplicationException>(() => service.CheckForUpdates("stranger", clientFiles));
		}

		[Fact]
		public void ServiceServesAFileInChunksFromInsideItsRootOnly()
		{
			string server = Folder();
			// The file is 13 bytes, so a 10-byte chunk size gives one full chunk and a 3-byte
			// tail.
			File.WriteAllText(Path.Combine(server, "big.dll"), "0123456789abc");
			// This file sits beside the served root, not inside it.
			File.WriteAllText(Path.Combine(server, "..", "secret.dll"), "secret");
			FolderUpdateService service = new FolderUpdateService(server);
			FileInformation big = FileInformation.Create(server + S, "big.dll");

			Assert.Equal("0123456789", System.Text.Encoding.ASCII.GetString(service.DownloadFile("session", big, 0, 10)));
			// Starting at 10 with length 10 returns only the 3 remaining bytes "abc"; starting at
			// 13, the end of the file, returns null; the overload without a range returns all 13
			// bytes.
			Assert.Equal("abc", System.Text.Encoding.ASCII.GetString(service.DownloadFile("session", big, 10, 10)));
			Assert.Null(service.DownloadFile("session", big, 13, 10));
			Assert.Equal(13, service.DownloadFile("session", big).Length);

			FileInformation outside = new FileInformation(big);
			// The copy of big gets its private relative path set through reflection to
			// ..\secret.dll, pointing out of the root, and the service refuses it with
			// ApplicationException.
			typeof(FileInformation).GetField("_relativePath", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(outside, ".." + S + "secret.dll");
			Assert.Throws<ApplicationException>(() => service.DownloadFile("session", outside, 0, 10));
			Assert.Throws<ApplicationException>(() => service.DownloadFile("stranger", big, 0, 10));
		}
	}
}
