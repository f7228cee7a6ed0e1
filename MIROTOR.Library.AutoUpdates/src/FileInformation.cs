/*
 * Describes one file under a root directory by its relative path, its last write time in UTC and,
 * for .dll and .exe files, its file version. It also decides whether one copy should replace
 * another. Create builds an instance by reading the file from disk through GetFileInfo. Equality
 * and hashing use the relative path without regard to case, while CompareTo also orders by version
 * or timestamp. The extension and hash key are cached lazily and are not serialized, so they are
 * rebuilt after deserialization.
 */
using System;
using System.IO;

namespace MIROTOR.Library.AutoUpdates
{
	[Serializable]
	public sealed class FileInformation : System.IComparable
	{
		#region Public FileInformation Methods

		public static FileInformation Create(string rootDirectory, string relativePath) {
			return new FileInformation(rootDirectory, relativePath);
		}

		/// <summary>
		/// When throwOnError is false, a missing file or a path outside the root returns null
		/// instead of throwing, so callers must check the result.
		/// </summary>
		public static FileInformation Create(string rootDirectory, string relativePath, bool throwOnError) {
			FileInformation fi = null;
			try {
				fi = Create(rootDirectory, relativePath);
			} catch {
				if (throwOnError)
					throw;
			}
			return fi;
		}

        #endregion // Public FileInformation Methods

        #region Private / Protected Members

		private string _relativePath = null;
		private string _version = null;
		private DateTime _lastModifiedUTC = DateTime.MinValue;

		[NonSerialized]
		private string _fileExtension = null;

		[NonSerialized]
		private string _hashName = null;

        #endregion // Private / Protected Members

        #region Constructors

		private FileInformation(string rootDirectory, string relativePath) {
			_relativePath = relativePath;

			// Called in read mode, so an absent file throws FileNotFoundException here, which is
			// what Create's throwOnError handles.
			FileInfo fi = GetFileInfo(rootDirectory);
			_lastModifiedUTC = fi.LastWriteTimeUtc;

			if (IsVersionedFile) {
				// Using FileVersionInfo to get the version number because it doesn't require the file to be
				// mapped into memory in reflection only mode..
				System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(fi.FullName);
				if (fvi != null)
					_version = String.Format("{0}.{1}.{2}.{3}", fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);
			}
		}

		/// <summary>
		/// The cached _hashName is not copied; GetHashCode rebuilds it on first use.
		/// </summary>
		public FileInformation(FileInformation fi) {
			_relativePath = fi._relativePath;
			_version = fi._version;
			_lastModifiedUTC = fi._lastModifiedUTC;
			_fileExtension = fi._fileExtension;
		}

        #endregion // Constructors

        #region Properties

        public string RelativePath {
			get {
				return _relativePath;
			}
		}

		public string Version {
			get {
				return _version;
			}
		}

		public DateTime LastModified {
			get {
				return _lastModifiedUTC;
			}
		}

		public string FileExtension {
			get {
				// Lower-cased once and cached, so ".DLL" and ".dll" both count as versioned.
				if (_fileExtension == null)
					_fileExtension = Path.GetExtension(RelativePath).ToLower();
				return _fileExtension;
			}
		}

		public bool IsVersionedFile {
			get {
				switch (FileExtension) {
					case ".dll" :
					case ".exe" :
						return true;
					default :
						return false;
				}
			}
		}

        #endregion // Properties

        #region Methods

        public FileInfo GetFileInfo(string rootDirectory) {
			return GetFileInfo(rootDirectory, false);
		}

		public FileInfo GetFileInfo(string rootDirectory, bool forWriting) {
			DirectoryInfo root = new DirectoryInfo(rootDirectory);
			// The paths are joined by plain concatenation, so rootDirectory must end with a
			// separator: "C:\App\" + "bin\a.dll" gives "C:\App\bin\a.dll".
			FileInfo fi = new FileInfo(rootDirectory + RelativePath);

			// Compares the full paths in lower case, so a relative path such as "..\x.dll" that
			// resolves above the root throws ApplicationException.
			if (!fi.FullName.ToLower().StartsWith(root.FullName.ToLower()))
				throw new ApplicationException("Attempted to specify a file from outside of the root directory!");

			// In write mode a missing file is allowed and its parent directory is created so the
			// caller can write it; in read mode it throws.
			if (!fi.Exists) {
				if (forWriting) {
					if (!fi.Directory.Exists)
						fi.Directory.Create();
				} else {
					throw new FileNotFoundException("Unable to locate file '" + fi.FullName + "'");
				}
			}

			return fi;
		}

		/// <summary>
		/// Reports whether this file should replace fi; both must have the same relative path,
		/// ignoring case, or the method throws.
		/// </summary>
		public bool ReplaceFile(FileInformation fi) {
			if (fi == null) throw new InvalidOperationException("Unable to compare a null FileInformation object");
			if (String.Compare(RelativePath, fi.RelativePath, true) != 0)
				throw new InvalidOperationException("Unable to compare different files");

			bool replaceFile = false; // Default, don't replace the file
			
			// A versioned file replaces on any difference in the version string, up or down. Other
			// files replace only when this copy was written later: 10:05 against 10:00 gives true,
			// and equal times give false.
			if (IsVersionedFile)
				replaceFile = !(String.Compare(Version, fi.Version) == 0);
			else
				replaceFile = (LastModified.CompareTo(fi.LastModified) > 0);

			return replaceFile;
		}

        #endregion // Methods

        #region Overloads
		
		public override string ToString() {
			if (IsVersionedFile)
				return String.Format("{0} {1}", RelativePath, Version);

			return String.Format("{0} ({1})", RelativePath, LastModified);
		}

		public override bool Equals(object obj) {
			FileInformation comparison = obj as FileInformation;
			if (comparison == null) return false;
			return (String.Compare(RelativePath, comparison.RelativePath, true) == 0);
		}

		/// <summary>
		/// Hashes the lower-cased path so that the hash agrees with the case-insensitive Equals.
		/// </summary>
		public override int GetHashCode() {
			if (_hashName == null)
				_hashName = RelativePath.ToLower();
			return _hashName.GetHashCode();
		}

		/// <summary>
		/// Orders by relative path ignoring case, then by parsed System.Version for .dll and .exe
		/// files, or by last write time for other files.
		/// </summary>
		public int CompareTo(object obj) {
			FileInformation comparison = obj as FileInformation;
			if (comparison == null) throw new InvalidOperationException("Unable to compare a FileInformation object to another type");
			int retVal = 0;
			retVal = String.Compare(RelativePath, comparison.RelativePath, true);
			
			if (retVal == 0) {
				if (IsVersionedFile) {
					retVal = new System.Version(Version).CompareTo(new System.Version(comparison.Version));
				} else {
					retVal = LastModified.CompareTo(comparison.LastModified);
				}
			}

			return retVal;
		}

        #endregion // Overloads
    }
}
