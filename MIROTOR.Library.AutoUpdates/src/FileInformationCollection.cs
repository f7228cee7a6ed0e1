using System;
using System.Collections;
using System.IO;

namespace MIROTOR.Library.AutoUpdates
{
	/// <summary>
	/// List of FileInformation objects, filled by hand or by scanning a folder.
	/// </summary>
	[Serializable]
	public sealed class FileInformationCollection : CollectionBase
	{
		#region Constructors

		public FileInformationCollection()
		{
		}

        #endregion // Constructors

        #region Methods

        public int Add(FileInformation item) {
			return InnerList.Add(item);
		}

		/// <summary>
		/// Adds a file to the collection
		/// </summary>
		/// <param name="rootDirectory">The root directory</param>
		/// <param name="relativePath">The path of the file relative to the root directory</param>
		/// <returns>The file added to the collection</returns>
		public FileInformation Add(string rootDirectory, string relativePath) {
			FileInformation fi = FileInformation.Create(rootDirectory, relativePath);
			Add(fi);
			return fi;
		}

		public void AddRange(ICollection items) {
			InnerList.Capacity += items.Count;
			foreach (Object o in items)
				Add((FileInformation)o);
		}

		/// <summary>
		/// Adds all files in the specified directory to the collection, without including files in the sub-directories
		/// </summary>
		/// <param name="rootDirectory">The directory to recurse into</param>
		public void AddDirectory(string rootDirectory) {
			AddDirectory(rootDirectory, false);
		}

		/// <summary>
		/// Adds all files in the specified directory to the collection
		/// </summary>
		/// <param name="rootDirectory">The directory to recurse into</param>
		/// <param name="recurseDirectories">Include files within sub-directories</param>
		public void AddDirectory(string rootDirectory, bool recurseDirectories) {
			// Make sure the root folder is ends with a slash, so relative file names are generated correctly..
			if (!rootDirectory.EndsWith("\\"))
				rootDirectory += "\\";

			DirectoryInfo root = new DirectoryInfo(rootDirectory);

			if (!root.Exists)
				throw new System.IO.FileNotFoundException("Root Directory does not exist!");

			AddDirectoryRecursive(root, rootDirectory, "", recurseDirectories);

			// Releases the extra capacity reserved while scanning each folder.
			InnerList.TrimToSize();
		}

		private void AddDirectoryRecursive(DirectoryInfo directory, string rootDirectory, string relativePath, bool recurseDirectories) {
			FileInfo[] files = directory.GetFiles();
			// Reserves room for every file in the folder even though filtered ones are skipped;
			// TrimToSize recovers it afterwards.
			InnerList.Capacity += files.Length;
			for (int i=0; i < files.Length; ++i) {
				// Only these extensions are collected; all others are skipped.
				switch (files[i].Extension.ToLower()) {
					// Auto-Update should really deal with any kind of file, but until that time, we'll just include
					// files with these extensions
					case ".dll":
					case ".exe":
					case ".config":
					case ".eas":
					case ".dic":
						break;
					default:
						continue;
				}
				// Passes false so a file that cannot be read is skipped rather than stopping the
				// scan.
				FileInformation fi = FileInformation.Create(rootDirectory, relativePath + files[i].Name, false);
				if (fi != null)
					Add(fi);
			}

			if (recurseDirectories) {
				DirectoryInfo[] directories = directory.GetDirectories();
				for (int i=0; i < directories.Length; ++i)
					AddDirectoryRecursive(directories[i], rootDirectory, relativePath + directories[i].Name + "\\", true);
			}
		}

		public void Remove(FileInformation item) {
			InnerList.Remove(item);
		}

		public bool Contains(FileInformation item) {
			return InnerList.Contains(item);
		}

        #endregion // Methods

        #region Properties

        public FileInformation this[int index] {
			get {
				return InnerList[index] as FileInformation;
			}
		}

        #endregion // Properties
    }
}
