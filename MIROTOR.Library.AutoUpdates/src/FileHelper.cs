/*
 * Static helpers that move whole files or byte ranges between disk and byte arrays for the update
 * transfer.
 */
using System;
using System.IO;

namespace MIROTOR.Library.AutoUpdates
{
	public class FileHelper
	{
		/// <summary>
		/// The private constructor keeps the class from being instantiated, so only the static
		/// methods are used.
		/// </summary>
		private FileHelper()
		{
		}

		public static byte[] ReadFile(FileInfo file)
		{
			// big bite, c# will not support larger byte arrays anyway
			if ( file.Length > int.MaxValue ) 
				throw new ApplicationException("The specified file is to large to move over the network!");
			byte[] rawFile = new byte[file.Length];
			BinaryReader br = new BinaryReader(file.OpenRead());
			br.Read(rawFile, 0, (int)file.Length);
			br.Close();

			return rawFile;
		}

		public static byte[] ReadFile(FileInfo file, long position, long length)
		{
			// big bite, c# will not support larger byte arrays anyway
			if ( file.Length > int.MaxValue ) 
					   throw new ApplicationException("The specified file is to large to move over the network!");

			// The size is what remains after position, capped at length: a 300000-byte file read
			// at 262144 with length 131072 gives 37856.
			int size = (int)Math.Min(file.Length-position, length);

			// A position at or past the end returns null rather than an empty array.
			if ( size < 1 ) return null;

			byte[] rawFile = new byte[size];

			FileStream fs = file.OpenRead();
			fs.Seek(position, SeekOrigin.Begin);
			fs.Read(rawFile, 0, size);
			fs.Close();
			fs = null;
			
			return rawFile;
		}

		public static void WriteFile(FileInfo file, byte[] rawFile)
		{
			// remove read only
			if ( file.Exists ) file.Attributes &= ~FileAttributes.ReadOnly;

			// write a new file rather than rewrite the old one: a running program's image must not change under it
			if ( file.Exists ) file.Delete();

			// Clearing read-only and deleting first let Create make a fresh file even where a
			// read-only one stood.
			BinaryWriter bw = new BinaryWriter(file.Create());
			bw.Write(rawFile);
			bw.Flush();
			bw.Close();
		}

	}
}
