using System;

namespace MIROTOR.Library.IO
{
	/// <summary>
	/// Provides access to common folders and path helper functions.
	/// </summary>
	public class Folders
	{
		/// <summary>
		/// Gets the path to the current users roaming application data directory.
		/// </summary>
		public static string ApplicationData
		{
			get
			{
				// The value is read on every access, so it follows the current user of the
				// process.
				return FileSystemUtilities.ApplicationData;
			}
		}

		/// <summary>
		/// Concatenates directory and filename segments.
		/// </summary>
		/// <param name="paths">An <see cref="System.Array"/> of <see cref="System.String"/> representing the segments of the path to concatenate.</param>
		/// <returns>A <see cref="System.String"/> object containing the concatenated paths.</returns>
		public static string ConcatenatePaths(params string[] paths)
		{
			// Null or empty segments are skipped rather than rejected.
			return ConcatenatePaths(true, paths);
		}
		/// <summary>
		/// Concatenates direcotry and filename segments.
		/// </summary>
		/// <param name="SkipNullSegments">
		/// <para>A flag indicating if the method should throw an <see cref="ApplicationException" /> when it encouters a null segment or continue processing and skip null segments.</para>
		/// </param>
		/// <param name="paths">An <see cref="System.Array"/> of <see cref="System.String"/> representing the segments of the path to concatenate.</param>
		/// <returns>A <see cref="System.String"/> object containing the concatenated paths.</returns>
		public static string ConcatenatePaths(bool SkipNullSegments, params string[] paths)
		{
			// This forwards to FileSystemUtilities, so the result keeps the trailing directory
			// separator that its default adds.
			return FileSystemUtilities.ConcatenatePaths(SkipNullSegments, paths);
		}
	}

}
