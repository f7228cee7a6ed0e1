/*
 * Exercises the IO library's file-system helpers: joining paths, temporary and collision-free file
 * names, deletion, size formatting and parsing, filename cleanup, per-file named mutexes and
 * stream conversions. Each fact stands alone, and the ones that touch disk work inside a folder
 * from Temp.Folder. Expected strings are built from S and from the current culture's n1
 * formatting, so the assertions hold for any separator and locale.
 */
using System;
using System.IO;
using System.Threading;
using MIROTOR.Library.IO;
using Xunit;

namespace TelsaRio.Tests
{
	public class FileSystemTests
	{
		/// <summary>
		/// The platform's directory separator as a string, so expected paths read the same on
		/// Windows and Unix.
		/// </summary>
		private static readonly string S = Path.DirectorySeparatorChar.ToString();

		[Fact]
		public void ConcatenatePathsSkipsEmptySegmentsAndEndsWithASeparator()
		{
			// Null and empty segments are dropped and the result ends with a single separator:
			// "a", null, "", "b"+S gives "a"+S+"b"+S, with no doubled separator after b.
			Assert.Equal("a" + S + "b" + S, FileSystemUtilities.ConcatenatePaths("a", null, "", "b" + S));
			// The two leading flags change the shape; with these values the result has no trailing
			// separator.
			Assert.Equal("a" + S + "b", FileSystemUtilities.ConcatenatePaths(true, false, "a", "b"));
			// Folders.ConcatenatePaths must agree with the FileSystemUtilities version.
			Assert.Equal(FileSystemUtilities.ConcatenatePaths("x", "y"), Folders.ConcatenatePaths("x", "y"));
			// With the flag false, a null segment raises ApplicationException instead of being
			// skipped.
			Assert.Throws<ApplicationException>(() => Folders.ConcatenatePaths(false, "a", null));
		}

		[Fact]
		public void TemporaryAndUniqueFilesAreNotTaken()
		{
			FileInfo temp = FileSystemUtilities.GetTemporaryFile(".dat");
			// The temporary file carries the asserted name prefix and the requested extension, and
			// sits directly in the system temp folder; DirectoryName has no trailing separator,
			// hence the appended S.
			Assert.StartsWith("EY", temp.Name);
			Assert.Equal(".dat", temp.Extension);
			Assert.Equal(Path.GetFullPath(Path.GetTempPath()), temp.DirectoryName + S);
			// Only a name is chosen; the file itself is not created.
			Assert.False(temp.Exists);

			string folder = Temp.Folder();
			FileInfo report = new FileInfo(Path.Combine(folder, "report.txt"));
			// A name that is free is returned unchanged.
			Assert.Equal(report.FullName, FileSystemUtilities.GetUniqueFile(report).FullName);
			File.WriteAllText(report.FullName, "");
			File.WriteAllText(Path.Combine(folder, "report (2).txt"), "");
			// With report.txt and report (2).txt taken, the next free name is report (3).txt; a
			// fresh FileInfo is passed so its cached Exists reflects the files just written.
			Assert.Equal(Path.Combine(folder, "report (3).txt"), FileSystemUtilities.GetUniqueFile(new FileInfo(report.FullName)).FullName);
		}

		[Fact]
		public void DeleteFileSucceedsWhenTheFileIsGone()
		{
			string file = Path.Combine(Temp.Folder(), "doomed.txt");
			File.WriteAllText(file, "");
			// DeleteFile returns true whenever the file is gone afterwards: after deleting it,
			// when it was already missing, and for a null FileInfo.
			Assert.True(FileSystemUtilities.DeleteFile(file));
			Assert.False(File.Exists(file));
			Assert.True(FileSystemUtilities.DeleteFile(file, true));
			Assert.True(FileSystemUtilities.DeleteFile((FileInfo) null));
		}

		[Fact]
		public void FileSizesAreFormattedAndParsedInBinaryUnits()
		{
			// Units are powers of 1024: 1536 / 1024 = 1.5 KB, and 5000000 / 1048576 ≈ 4.77, shown
			// as 4.8 MB.
			Assert.Equal(1.5.ToString("n1") + " KB", FileSystemUtilities.FormatFileSize(1536));
			Assert.Equal(4.8.ToString("n1") + " MB", FileSystemUtilities.FormatFileSize(5000000L));
			// Below 1024 the byte count is shown whole, with no decimals.
			Assert.Equal("512 B", FileSystemUtilities.FormatFileSize(512));
			// A forced unit is kept even when the value rounds to 0.0.
			Assert.Equal(0.0.ToString("n1") + " MB", FileSystemUtilities.FormatFileSize(512, FileSizeUnits.MB));

			// Parsing reverses the formatting: 1.5 KB gives 1536, units match regardless of case
			// (2 mb = 2 × 1048576), and a bare number counts as bytes.
			Assert.Equal(1536L, FileSystemUtilities.ParseFileSize(1.5.ToString() + " KB"));
			Assert.Equal(2097152L, FileSystemUtilities.ParseFileSize("2 mb"));
			Assert.Equal(10L, FileSystemUtilities.ParseFileSize("10"));
			// An unknown unit is rejected, and the message quotes the unit.
			ApplicationException unknown = Assert.Throws<ApplicationException>(() => FileSystemUtilities.ParseFileSize("3 TB"));
			Assert.Contains("'TB'", unknown.Message);
		}

		[Fact]
		public void FilenamesLoseTheirPathAndInvalidCharacters()
		{
			// Each invalid character becomes an underscore by default, or is dropped with
			// EmptyInvalidCharReplacement.
			Assert.Equal("a_b_c_d", FileSystemUtilities.GetValidFilenameFromString("a/b:c*d"));
			Assert.Equal("abcd", FileSystemUtilities.GetValidFilenameFromString("a/b:c*d", FileSystemUtilities.EmptyInvalidCharReplacement));
			// A replacement character that is itself invalid in a filename is refused.
			Assert.Throws<ApplicationException>(() => FileSystemUtilities.GetValidFilenameFromString("a", '*'));
			Assert.Null(FileSystemUtilities.GetValidFilenameFromString(null));

			Assert.True(FileSystemUtilities.IsValidFilename("notes.txt"));
			// With the second argument false, a name that includes a directory part is reported
			// invalid.
			Assert.False(FileSystemUtilities.IsValidFilename("dir/notes.txt", false));
			Assert.False(FileSystemUtilities.IsValidFilename("what?"));
			Assert.False(FileSystemUtilities.IsValidFilename(null));
		}

		[Fact]
		public void MutexForAFileIsSharedByEveryoneWhoNamesTheFile()
		{
			// The file need not exist; the mutex is tied to the file's path, so two FileInfo
			// objects for one full path reach the same mutex.
			FileInfo file = new FileInfo(Path.Combine(Temp.Folder(), "locked.txt"));
			using (Mutex mine = FileSystemUtilities.CreateMutexForFile(file))
			{
				// WaitOne(0) tries to take ownership without blocking.
				Assert.True(mine.WaitOne(0));
				bool taken = true;
				// A Mutex belongs to the thread that owns it and is reentrant, so the second
				// attempt must come from another thread; the owning thread would simply succeed
				// again.
				Thread other = new Thread(delegate() {
					using (Mutex theirs = FileSystemUtilities.CreateMutexForFile(new FileInfo(file.FullName)))
						taken = theirs.WaitOne(0);
				});
				other.Start();
				other.Join();
				Assert.False(taken);
				// Released before disposal, because this thread still owns it.
				mine.ReleaseMutex();
			}
		}

		[Fact]
		public void StreamUtilitiesCopyAndConvertStreams()
		{
			MemoryStream copy = new MemoryStream();
			StreamUtilities.CopyStream(StreamUtilities.ToStream("some text"), copy);
			// Writing left the MemoryStream positioned at its end, so it is rewound before being
			// read back.
			copy.Position = 0;
			Assert.Equal("some text", StreamUtilities.ToString(copy));
			Assert.Equal(new byte[] { 1, 2 }, StreamUtilities.ToArray(StreamUtilities.ToStream(new byte[] { 1, 2 })));
		}
	}
}
