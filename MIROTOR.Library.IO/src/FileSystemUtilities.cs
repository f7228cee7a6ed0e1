using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.Permissions;

namespace MIROTOR.Library.IO
{
	/*
		Utility Functions
	*/
	
	/// <summary>
	/// Utility class containing functions for manipulation paths and filenames.  It also contains some functions to parse and format file sizes.
	/// </summary>
	public class FileSystemUtilities
	{
		#region Constructors
		/// <summary>
		/// This is a utility class and thus is not createable.
		/// </summary>
		private FileSystemUtilities(){}
		#endregion
		
		/// <summary>
		/// The default character used to replace invalid characters in filenames.
		/// </summary>
		public const char DefaultInvalidCharReplacement = '_';
		/// <summary>
		/// Constant value for no character in <see cref="GetValidFilenameFromString(string, char)"/> invalidCharReplacement parameter.
		/// </summary>
		public const char EmptyInvalidCharReplacement = '\0';
		
		#region Data Members
		/// <summary>
		/// The pattern used to convert a filename to a mutex compatible name.
		/// </summary>
		private static readonly Regex _filenameToMutexPattern;
		#endregion
		
		#region Static Constructors
		/// <summary>
		/// Builds one regular expression that matches any volume, path-list or directory separator.
		/// It is built once per process, and the compiled pattern is shared by every call to
		/// CreateMutexForFile.
		/// </summary>
		static FileSystemUtilities()
		{
			string pattern;
			pattern = string.Format("{0}|{1}|{2}|{3}",
				Regex.Escape(Path.VolumeSeparatorChar.ToString()),
				Regex.Escape(Path.PathSeparator.ToString()),
				Regex.Escape(Path.DirectorySeparatorChar.ToString()),
				Regex.Escape(Path.AltDirectorySeparatorChar.ToString()));

			// RegexOptions.Compiled trades a slower first load for faster replacements on the
			// repeated mutex name conversions.
			_filenameToMutexPattern = new Regex(pattern, RegexOptions.Compiled);
		}
		#endregion
		
		#region Properties
		/// <summary>
		/// Gets the path to the current users roaming application data directory.
		/// </summary>
		public static string ApplicationData
		{
			get
			{
				return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			}
		}
		/// <summary>
		/// Gets the path to the application data directory shared by all users.
		/// </summary>
		public static string CommonApplicationData
		{
			get
			{
				return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			}
		}
		/// <summary>
		/// Gets the path to the directory for components shared across applications.
		/// </summary>
		public static string CommonProgramFiles
		{
			get
			{
				return Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
			}
		}
		/// <summary>
		/// Gets the path to the current users local (non-roaming) application data directory.
		/// </summary>
		public static string LocalApplicationData
		{
			get
			{
				return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			}
		}
		/// <summary>
		/// Gets the path to the program files directory.
		/// </summary>
		public static string ProgramFiles
		{
			get
			{
				return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			}
		}
		/// <summary>
		/// Gets the path to the current users temporary folder.
		/// </summary>
		public static string Temp
		{
			get{return System.IO.Path.GetTempPath();}
		}
		#endregion
		
		/// <summary>
		/// Concatenates directory and filename segments.
		/// </summary>
		/// <param name="paths">An array of <see cref="System.String"/> representing the segments of the path to concatenate.</param>
		/// <returns>A <see cref="System.String"/> object containing the concatenated paths.</returns>
		public static string ConcatenatePaths(params string[] paths)
		{
			// Null and empty segments are skipped, and the result ends with a separator.
			return ConcatenatePaths(true, paths);
		}
		/// <summary>
		/// Concatenates direcotry and filename segments.
		/// </summary>
		/// <param name="skipNullSegments">
		/// 	<para>
		/// 	A flag indicating if the method should throw an 
		/// 	<see cref="System.ApplicationException">
		/// 	</see> when it encouters a null segment or continue processing
		/// 	and skip null segments.
		/// 	</para>
		/// </param>
		/// <param name="paths">An <see cref="System.Array"/> of <see cref="System.String"/> representing the segments of the path to concatenate.</param>
		/// <returns>A <see cref="System.String"/> object containing the concatenated paths.</returns>
		public static string ConcatenatePaths(bool skipNullSegments, params string[] paths)
		{
			// The result keeps its trailing separator.
			return ConcatenatePaths(skipNullSegments, true, paths);
		}
		/// <summary>
		/// Concatenates direcotry and filename segments.
		/// </summary>
		/// <param name="skipNullSegments">
		/// 	<para>
		/// 	A flag indicating if the method should throw an 
		/// 	<see cref="System.ApplicationException">
		/// 	</see> when it encouters a null segment or continue processing
		/// 	and skip null segments.
		/// 	</para>
		/// </param>
		/// <param name="endWithSeperator">
		/// 	<para>
		/// 	A flag indicating if the method should end the path with a directory seperator or not.
		/// 	</para>
		/// </param>
		/// <param name="paths">An <see cref="System.Array"/> of <see cref="System.String"/> representing the segments of the path to concatenate.</param>
		/// <returns>A <see cref="System.String"/> object containing the concatenated paths.</returns>
		public static string ConcatenatePaths(bool skipNullSegments, bool endWithSeperator, params string[] paths)
		{
			StringBuilder path = new StringBuilder();
			// Each non-empty segment is followed by exactly one DirectorySeparatorChar, unless it
			// already ends with one. For example, "C:\Data" and "x" give "C:\Data\x\".
			for (int i = 0; i < paths.Length; i++)
			{
				// Empty strings are treated the same as null, so both are skipped or both throw,
				// depending on skipNullSegments.
				if (paths[i] != null && paths[i].Length > 0)
				{
					path.Append(paths[i]);
					if (paths[i][paths[i].Length-1] != Path.DirectorySeparatorChar)
					{
						path.Append(Path.DirectorySeparatorChar);
					}
				}
				else if (!skipNullSegments)
				{
					throw new ApplicationException("Unable to concatenate a null path segment");
				}
			}
			// Only the last character is dropped. This relies on the builder ending in the
			// separator added above; an empty builder has nothing to drop.
			if (!endWithSeperator && path.Length > 0)
			{
				path.Remove(path.Length-1,1);
			}
			return path.ToString();
		}
		
		/// <summary>
		/// Returns an unused filename in the temporary directory with the default extension <c>tmp</c>.
		/// </summary>
		/// <returns>
		/// <para>
		/// 	A <see cref="System.IO.FileInfo"/> object contaning an unused filename with the default extension in the current users
		/// 	temporary directory.
		/// </para>
		/// </returns>
		public static FileInfo GetTemporaryFile()
		{
			// The dot is part of the extension because it is appended directly after the GUID.
			return GetTemporaryFile(".tmp");
		}
		/// <summary>
		/// Returns an un-used filename in the temporary directory with the given extension.
		/// </summary>
		/// <param name="extension">The extension to use in the un-used <see cref="FileInfo">FileInfo</see> returned.</param>
		/// <returns>
		/// 	<para>
		/// 	A <see cref="System.IO.FileInfo"/> object contaning an unused filename with the given extension in the current users
		/// 	temporary directory.
		/// </para>
		/// </returns>
		public static FileInfo GetTemporaryFile(string extension)
		{
			int retryCount = 0;
			FileInfo file;
			string filename;
			do
			{
				// The "n" format writes the GUID as 32 hex digits with no hyphens, so the name
				// holds only letters, digits, the EY prefix and the caller's extension. The
				// extension is appended as given, so it should include its leading dot.
				filename = string.Format("EY{0:n}{1}", Guid.NewGuid(), extension);
				file = new FileInfo(Path.Combine(Temp, filename));
			} while (file.Exists && (++retryCount)<5);
			// Reaching five means the fifth candidate also existed. Only the name is reserved: no
			// file is created, so another process can still take it before the caller writes it.
			if (retryCount >= 5)
			{
				throw new ApplicationException("Unable to obtain a unique temporary filename");
			}
			return file;
		}
		/// <summary>
		/// Creates a Mutex from the filename.
		/// </summary>
		/// <param name="file">The <see cref="System.IO.FileInfo"/> representing the file.</param>
		/// <returns>A <see cref="System.Threading.Mutex"/> object.</returns>
		public static Mutex CreateMutexForFile(FileInfo file)
		{
			// Named kernel objects reserve the backslash for namespace prefixes, so every
			// separator in the full path becomes '|' first. For example, C:\Temp\a.txt becomes
			// C||Temp|a.txt. Two paths that differ only in which separator they use therefore map
			// to the same mutex, so they share one lock.
			string name = _filenameToMutexPattern.Replace(file.FullName, "|");
			// initiallyOwned is false, so the caller must call WaitOne before touching the file.
			// Every process that names the same file opens the same system-wide mutex, and the
			// caller owns and must dispose the returned handle.
			Mutex mutex = new Mutex(false, name);
			return mutex;
		}
		/// <summary>
		/// Adds an incrementing number to the filename to construct unique filenames.
		/// </summary>
		/// <param name="file">The filename to make unique.</param>
		/// <returns>A <see cref="System.IO.FileInfo"/> object containing the unique filename.</returns>
		public static FileInfo GetUniqueFile(FileInfo file)
		{
			int iteration = 0;
			string directory = file.DirectoryName;
			string filename = System.IO.Path.GetFileNameWithoutExtension(file.Name);
			string extension = file.Extension;
			// Candidates are numbered from (2). For example, report.txt is tried as "report
			// (2).txt", then "report (3).txt", and so on. The original name is kept if it is free.
			while (file.Exists && (++iteration)<10)
			{
				string path = System.IO.Path.Combine(directory, string.Format("{0} ({1}){2}", filename, iteration+1, extension));
				file = new FileInfo(System.IO.Path.Combine(Temp, path));
			}
			// The exception is raised when the loop gave up while the last candidate still
			// existed.
			if (iteration >= 10)
			{
				throw new ApplicationException("Unable to obtain a unique file");
			}
			return file;
		}
        /// <summary>
        /// Deletes the file without throwing an exception if no file exists.
        /// </summary>
        /// <param name="filename">A string containing the path to the file to be deleted.</param>
        /// <returns>True of false indicating the success of the delete.</returns>
        public static bool DeleteFile(string filename)
        {
        	return DeleteFile(new FileInfo(filename));
        }
		/// <summary>
		/// Deletes the file without throwing an exception if no file exists.
		/// </summary>
		/// <param name="filename">A string containing the path to the file to be deleted.</param>
		/// <param name="throwOnError">Flag indicating if it should throw an exception if an error occurs.</param>
		/// <returns>True of false indicating the success of the delete.</returns>
		public static bool DeleteFile(string filename, bool throwOnError)
		{
			return DeleteFile(new FileInfo(filename), throwOnError);
		}
		/// <summary>
		/// Deletes the file without throwing an exception if no file exists.
		/// </summary>
		/// <param name="file">A <see cref="FileInfo"/> reference to the file to be deleted.</param>
		/// <returns>True of false indicating the success of the delete.</returns>
		public static bool DeleteFile(FileInfo file)
		{
			return DeleteFile(file, false);
		}
		/// <summary>
		/// Deletes the file without throwing an exception if no file exists.
		/// </summary>
		/// <param name="file">A reference to the file to be deleted.</param>
		/// <param name="throwOnError">Flag indicating if it should throw an exception if an error occurs.</param>
		/// <returns>True of false indicating the success of the delete.</returns>
		public static bool DeleteFile(FileInfo file, bool throwOnError)
		{
			// A null reference is treated as nothing to delete and reports success.
			if (file == null)
			{
				return true;
			}
			try
			{
				// FileInfo caches Exists from when it was created or last refreshed, so the state
				// must be re-read before deciding whether there is anything to delete.
				file.Refresh();
				// A missing file counts as success, so deleting twice or deleting a file that was
				// never created returns true.
				if (!file.Exists)
				{
					return true;
				}
				file.Delete();
				// Refreshing again after Delete makes the final Exists check reflect the disk
				// rather than the cached state.
				file.Refresh();
			}
			catch
			{
				// When an error is swallowed, the second refresh never ran, so Exists still holds
				// the value from the first refresh. The method then returns false rather than
				// throwing.
				if (throwOnError)
					throw;
			}
			return !file.Exists;
		}

		#region File Size Functions

		/// <summary>
		/// Method that formats the file size to a user readable string.
		/// </summary>
		/// <param name="size">An <see cref="int"/> representing the size in bytes of a file.</param>
		/// <returns>A formatted file size that is user readable.</returns>
		public static string FormatFileSize(int size)
		{
			return FormatFileSize(Convert.ToDouble(size));
		}
		/// <summary>
		/// Method that formats the file size to a user readable string.
		/// </summary>
		/// <param name="size">A <see cref="long"/> representing the size in bytes of a file.</param>
		/// <returns>A formatted file size that is user readable.</returns>
		public static string FormatFileSize(long size)
		{
			return FormatFileSize(Convert.ToDouble(size));
		}
		/// <summary>
		/// Method that formats the file size to a user readable string.
		/// </summary>
		/// <param name="size">A <see cref="float"/> representing the size in bytes of a file.</param>
		/// <returns>A formatted file size that is user readable.</returns>
		public static string FormatFileSize(float size)
		{
			return FormatFileSize(Convert.ToDouble(size));
		}
		/// <summary>
		/// Method that formats the file size to a user readable string.
		/// </summary>
		/// <param name="size">A <see cref="decimal"/> representing the size in bytes of a file.</param>
		/// <returns>A formatted file size that is user readable.</returns>
		public static string FormatFileSize(decimal size)
		{
			return FormatFileSize(Convert.ToDouble(size));
		}
		/// <summary>
		/// Method that formats the file size to a user readable string.
		/// </summary>
		/// <param name="size">A <see cref="double"/> representing the size in bytes of a file.</param>
		/// <returns>A formatted file size that is user readable.</returns>
		public static string FormatFileSize(double size)
		{
			// The thresholds use 1024, not 1000, and each step only divides when the value is
			// still at least 1024, so the largest fitting unit wins. For example, 1536 gives "1.5
			// KB", and 5,000,000 gives 4882.8 KB, then "4.8 MB". Anything larger than GB stays in
			// GB, and the "n" formats use the current culture's separators.
			string fileSize = size.ToString("n0") + " B";
			if (size >= 1024.0)
			{
				size /= 1024.0;
				fileSize = size.ToString("n1") + " KB";
			}
			if (size >= 1024.0)
			{
				size /= 1024.0;
				fileSize = size.ToString("n1") + " MB";
			}
			if (size >= 1024.0)
			{
				size /= 1024.0;
				fileSize = size.ToString("n1") + " GB";
			}
			return fileSize;
		}
		
		/// <summary>
		/// Method that formats the file size to a specified user readable string.
		/// </summary>
		/// <param name="size">An <see cref="int"/> representing the size in bytes of a file.</param>
		/// <param name="unit">A <see cref="FileSizeUnits"/> representing how the size should be formatted.</param>
		/// <returns>A formatted file size that is user readable and formatted according to the <c>unit</c>.</returns>
		public static string FormatFileSize(int size, FileSizeUnits unit)
		{
			return FormatFileSize(Convert.ToDouble(size), unit);
		}
		/// <summary>
		/// Method that formats the file size to a specified user readable string.
		/// </summary>
		/// <param name="size">A <see cref="long"/> representing the size in bytes of a file.</param>
		/// <param name="unit">A <see cref="FileSizeUnits"/> representing how the size should be formatted.</param>
		/// <returns>A formatted file size that is user readable and formatted according to the <c>unit</c>.</returns>
		public static string FormatFileSize(long size, FileSizeUnits unit)
		{
			return FormatFileSize(Convert.ToDouble(size), unit);
		}
		/// <summary>
		/// Method that formats the file size to a specified user readable string.
		/// </summary>
		/// <param name="size">A <see cref="float"/> representing the size in bytes of a file.</param>
		/// <param name="unit">A <see cref="FileSizeUnits"/> representing how the size should be formatted.</param>
		/// <returns>A formatted file size that is user readable and formatted according to the <c>unit</c>.</returns>
		public static string FormatFileSize(float size, FileSizeUnits unit)
		{
			return FormatFileSize(Convert.ToDouble(size), unit);
		}
		/// <summary>
		/// Method that formats the file size to a specified user readable string.
		/// </summary>
		/// <param name="size">A <see cref="decimal"/> representing the size in bytes of a file.</param>
		/// <param name="unit">A <see cref="FileSizeUnits"/> representing how the size should be formatted.</param>
		/// <returns>A formatted file size that is user readable and formatted according to the <c>unit</c>.</returns>
		public static string FormatFileSize(decimal size, FileSizeUnits unit)
		{
			return FormatFileSize(Convert.ToDouble(size), unit);
		}
		/// <summary>
		/// Method that formats the file size to a specified user readable string.
		/// </summary>
		/// <param name="size">A <see cref="double"/> representing the size in bytes of a file.</param>
		/// <param name="unit">A <see cref="FileSizeUnits"/> representing how the size should be formatted.</param>
		/// <returns>A formatted file size that is user readable and formatted according to the <c>unit</c>.</returns>
		public static string FormatFileSize(double size, FileSizeUnits unit)
		{
			// An explicit unit forces that scale even when the result is below 1. For example, 512
			// bytes as MB gives "0.0 MB".
			switch (unit)
			{
				case FileSizeUnits.B:
				{
					return size.ToString("n0") + " B";
				}
				case FileSizeUnits.KB:
				{
					size /= 1024.0;
					return size.ToString("n1") + " KB";
				}
				case FileSizeUnits.MB:
				{
					size /= 1048576.0;
					return size.ToString("n1") + " MB";
				}
				case FileSizeUnits.GB:
				{
					size /= 1073741824.0;
					return size.ToString("n1") + " GB";
				}
				// Any value outside B, KB, MB and GB falls back to automatic unit selection.
				default:
				{
					return FormatFileSize(size);
				}
			}
		}

		/// <summary>
		/// Converts a user readable size string a long.
		/// </summary>
		/// <param name="size">The formatted size string.</param>
		/// <returns>The <see cref="long">long</see> size.</returns>
		public static long ParseFileSize(string size)
		{
			Match m = Regex.Match(size, @"(?<size>[0-9,.]*)\s*(?<unit>[A-z]{1,2})?");
			if (m.Success)
			{
				double ret = Convert.ToDouble(m.Groups["size"].Value);
				if (m.Groups["unit"].Success && m.Groups["unit"].Value != null)
				{
					// Unit matching ignores case, and the multipliers mirror FormatFileSize. For
					// example, "1.5 KB" gives 1536 and "2 mb" gives 2097152.
					switch (m.Groups["unit"].Value.Trim().ToUpper())
					{
						case "B":
							break;
						case "KB":
							ret *= 1024.0;
							break;
						case "MB":
							ret *= 1048576.0;
							break;
						case "GB":
							ret *= 1073741824.0;
							break;
						default:
							throw new ApplicationException("Unknown unit '"+m.Groups["unit"].Value.Trim().ToUpper()+"' in size string.");
					}
				}
				// Convert.ToInt64 rounds to the nearest value, with halves going to even, rather
				// than truncating. For example, "1.1 KB" (1126.4) gives 1126.
				return Convert.ToInt64(ret);
			}
			else
			{
				throw new ApplicationException("The size string does not conform to a known pattern.");
			}
		}
		#endregion
		
		#region Valid Path Components
		/// <overloads>
		/// Gets a valid filename from the given string.
		/// </overloads>
		/// <summary>
		/// Replaces invalid path characters in the file name with the underscoors ('_') character and removes path separators.
		/// </summary>
		/// <param name="text">The text to be used as a filename.</param>
		/// <returns>The valid filename.</returns>
		public static string GetValidFilenameFromString(string text)
		{
			return GetValidFilenameFromString(text, DefaultInvalidCharReplacement);
		}
		/// <summary>
		/// Replaces invalid path characters in the file name with the underscoors ('_') character.
		/// </summary>
		/// <param name="text">The text to be used as a filename.</param>
		/// <param name="replacePathChars">A value indicating if path separators should be substituted.</param>
		/// <returns>The valid filename.</returns>
		public static string GetValidFilenameFromString(string text, bool replacePathChars)
		{
			return GetValidFilenameFromString(text, replacePathChars, DefaultInvalidCharReplacement);
		}
		/// <summary>
		/// Replaces invalid path characters in the file name with the specified replacement character and removes path separators.
		/// </summary>
		/// <param name="text">The text to be used as a filename.</param>
		/// <param name="invalidCharReplacement">The character is used to replace invalid path characters or empty not to replace it at all.</param>
		/// <returns>The valid filename.</returns>
		public static string GetValidFilenameFromString(string text, char invalidCharReplacement)
		{
			return GetValidFilenameFromString(text, true, invalidCharReplacement);
		}
		/// <summary>
		/// Replaces invalid path characters in the file name with the specified replacement character.
		/// </summary>
		/// <param name="text">The text to be used as a filename.</param>
		/// <param name="replacePathChars">A value indicating if path separators should be substituted.</param>
		/// <param name="invalidCharReplacement">The character is used to replace invalid path characters or empty not to replace it at all.</param>
		/// <returns>The valid filename.</returns>
		public static string GetValidFilenameFromString(string text, bool replacePathChars, char invalidCharReplacement)
		{
			// Null passes through unchanged instead of throwing.
			if (text == null) return null;
			// A replacement that is itself invalid would defeat the cleaning, so it is rejected up
			// front. EmptyInvalidCharReplacement is exempt because it means removal rather than
			// substitution.
			if (!invalidCharReplacement.Equals(EmptyInvalidCharReplacement) && IsInvalidPathChar(invalidCharReplacement))
			{
				throw new ApplicationException("The replacement character is an invalid path character.");
			}
			StringBuilder file = new StringBuilder(text.Length);
			for (int i = 0; i < text.Length; i++)
			{
				bool invalidChar = false;
				// Separators are checked first, so with replacePathChars false a '/', '\' or ':'
				// still falls through to IsInvalidPathChar and is replaced there.
				if (replacePathChars && IsPathSeparator(text[i]))
				{
					invalidChar = true;
				}
				else if (IsInvalidPathChar(text[i]))
				{
					invalidChar = true;
				}
				if (invalidChar)
				{
					// With EmptyInvalidCharReplacement, offending characters are dropped, so the
					// result can be shorter than the input or empty.
					if (!invalidCharReplacement.Equals(EmptyInvalidCharReplacement))
					{
						file.Append(invalidCharReplacement);
					}
				}
				else
				{
					file.Append(text[i]);
				}
			}
			return file.ToString();
		}
		/// <overloads>
		/// Determines if a string is to be used as an valid filename or not.
		/// </overloads>
		/// <summary>
		/// Returns a flag indicating if text a string is to be used as an valid filename or not without any path specifications.
		/// </summary>
		/// <param name="text">The text to be checked validity.</param>
		/// <returns>A value indicating the substitution is valid.</returns>
		public static bool IsValidFilename(string text)
		{
			return IsValidFilename(text, true);
		}
		/// <summary>
		/// Returns a flag indicating if text a string is to be used as an valid filename or not without any path specifications.
		/// </summary>
		/// <param name="text">The text to be checked validity.</param>
		/// <param name="throwOnPathChars">A value indicating if path separators should be considered invalid or not.</param>
		/// <returns>A value indicating the substitution is valid.</returns>
		public static bool IsValidFilename(string text, bool throwOnPathChars)
		{
			// Null is reported as invalid rather than throwing. An empty string passes.
			if (text == null) return false;
			for (int i = 0; i < text.Length; i++)
			{
				// The same order as GetValidFilenameFromString applies: with throwOnPathChars
				// false, separators that are also invalid path characters still fail the check.
				if (throwOnPathChars && IsPathSeparator(text[i]))
				{
					return false;
				}
				else if (IsInvalidPathChar(text[i]))
				{
					return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Returns a flag indicating if the character is a path separator or not.
		/// </summary>
		/// <param name="c">The <see cref="char"/> to be checked.</param>
		/// <returns>A flag indicating the character is a path separator or not.</returns>
		public static bool IsPathSeparator(char c)
		{
			// Letters and digits can never be separators, so this skips the four comparisons for
			// the common case.
			if (!char.IsLetterOrDigit(c))
			{
				if (c.Equals(Path.DirectorySeparatorChar))
					return true;
				if (c.Equals(Path.AltDirectorySeparatorChar))
					return true;
				if (c.Equals(Path.PathSeparator))
					return true;
				if (c.Equals(Path.VolumeSeparatorChar))
					return true;
			}
			return false;
		}
		
		/// <summary>
		/// Returns a flag indicating if the character is an invalid path character.
		/// </summary>
		/// <param name="c">The <see cref="char"/> to be checked.</param>
		/// <returns>A flag indicating the character is an invalid path character or not.</returns>
		public static bool IsInvalidPathChar(char c)
		{
			// Letters and digits short-circuit to valid. The fixed list keeps the result the same
			// whatever Path.InvalidPathChars holds on the running framework.
			if (!char.IsLetterOrDigit(c))
			{
				#region Shared Invalid Path Chars
				// All control characters from 0x00 to 0x1f are rejected.
				if (c <= 0x1f)
					return true;
				switch (c)
				{
					case '\"':	// 0x22
					case '*':	// 0x2a
					case '/':	// 0x2f
					case ':':	// 0x3a
					case '<':	// 0x3c
					case '>':	// 0x3e
					case '?':	// 0x3f
					case '\\':	// 0x5c
					case '|':	// 0x7c
						return true;
				}
				#endregion
				// This adds any further characters the runtime reports as invalid in paths, on top
				// of the fixed set.
				char[] invalidChars = Path.InvalidPathChars;
				for (int i = 0; i < invalidChars.Length; i++)
				{
					if (c.Equals(invalidChars[i]))
						return true;
				}
			}
			return false;
		}
		#endregion
		
	}
	
}
