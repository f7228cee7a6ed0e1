/*
 * Turns the two abstract stream routines into Encrypt and Decrypt overloads over strings, byte
 * arrays, files, streams and serialized objects. Each overload adapts its input into a stream and
 * lets the subclass write into an output stream, then rewinds and converts that output. Encrypt's
 * string outputs are Base64 of the cipher bytes, and Decrypt's string inputs are decoded from
 * Base64, while files always hold raw cipher bytes.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace MIROTOR.Library.Cryptography
{
	public abstract class CrypterBase
	{

		#region Internal Methods

		/// <summary>
		/// The overloads below seek in the output stream afterwards, so implementations must leave
		/// it open.
		/// </summary>
		protected abstract void _Encrypt(Stream input, Stream output);
		protected abstract void _Decrypt(Stream input, Stream output);

		#endregion

		#region Public Methods

		/// <summary>
		/// UTF-8 encodes the text, encrypts it and Base64-encodes the cipher bytes, and
		/// Decrypt(string, out string) reverses all three steps.
		/// </summary>
		public void Encrypt(string input, out string output)
		{
			byte[] data = Converter.StringToBytes(input);
			byte[] crypted;

			Encrypt(data, out crypted);

			output = Converter.BytesToBin64String(crypted);
		}

		public void Encrypt(byte[] input, out byte[] output)
		{
			Stream stInput = Converter.BytesToStream(input, false);
			Stream stOutput = new MemoryStream();

			this._Encrypt(stInput, stOutput);

			// _Encrypt leaves the position at the end of what it wrote, and without rewinding
			// StreamToBytes would read nothing of it.
			stOutput.Seek(0, SeekOrigin.Begin);
			output = Converter.StreamToBytes(stOutput);
		}

		public void Encrypt(FileInfo input, out string output)
		{
			if (!input.Exists) throw new ApplicationException("File '" + input.FullName + "' does not exist!");

			FileStream stInput = input.Open(FileMode.Open, FileAccess.Read);

			Stream stOutput = new MemoryStream();

			this._Encrypt(stInput, stOutput);

			stInput.Close();

			stOutput.Seek(0, SeekOrigin.Begin);
			byte[] crypted = Converter.StreamToBytes(stOutput);

			output = Converter.BytesToBin64String(crypted);
		}

		/// <summary>
		/// Writes raw cipher bytes, not Base64, and truncates any existing file. Decrypt(FileInfo,
		/// out string) reads such a file back.
		/// </summary>
		public void Encrypt(string input, FileInfo output)
		{
			byte[] data = Converter.StringToBytes(input);
			Stream stInput = Converter.BytesToStream(data, false);

			FileStream stOutput = output.Open(FileMode.Create, FileAccess.Write);

			this._Encrypt(stInput, stOutput);

			stOutput.Flush();
			stOutput.Close();
		}

		public void Encrypt(FileInfo input, FileInfo output)
		{
			if (!input.Exists) throw new ApplicationException("File '" + input.FullName + "' does not exist!");

			using (FileStream stInput = input.Open(FileMode.Open, FileAccess.Read))
			using (FileStream stOutput = output.Open(FileMode.Create, FileAccess.Write))
			{
				this._Encrypt(stInput, stOutput);

				stOutput.Flush();
			}
		}

		/// <summary>
		/// Encrypts the object's BinaryFormatter bytes. The rewind is needed because serialization
		/// leaves the stream at its end, and Decrypt(string, out object) is the matching inverse.
		/// </summary>
		public void Encrypt(object input, out string output)
		{
			Stream stInput = Converter.ObjectToStream(input);

			Stream stOutput = new MemoryStream();

			stInput.Seek(0, SeekOrigin.Begin);

			this._Encrypt(stInput, stOutput);

			stOutput.Seek(0, SeekOrigin.Begin);
			byte[] crypted = Converter.StreamToBytes(stOutput);

			output = Converter.BytesToBin64String(crypted);
		}

		public void Encrypt(Stream input, Stream output)
		{
			this._Encrypt(input, output);
		}


		public void Decrypt(string input, out string output)
		{
			byte[] data = Converter.Bin64StringToBytes(input);
			byte[] decrypted;

			Decrypt(data, out decrypted);

			output = Converter.BytesToString(decrypted);
		}

		public void Decrypt(byte[] input, out byte[] output)
		{
			Stream stInput = Converter.BytesToStream(input, false);
			Stream stOutput = new MemoryStream();

			this._Decrypt(stInput, stOutput);

			stOutput.Seek(0, SeekOrigin.Begin);
			output = Converter.StreamToBytes(stOutput);
		}

		public void Decrypt(FileInfo input, FileInfo output)
		{
			if (!input.Exists) throw new ApplicationException("File '" + input.FullName + "' does not exist!");

			using (FileStream stInput = input.Open(FileMode.Open, FileAccess.Read))
			using (FileStream stOutput = output.Open(FileMode.Create, FileAccess.Write))
			{
				this._Decrypt(stInput, stOutput);

				stOutput.Flush();
			}
		}

		public void Decrypt(string input, FileInfo output)
		{
			byte[] data = Converter.Bin64StringToBytes(input);
			Stream stInput = Converter.BytesToStream(data, false);

			using (FileStream stOutput = output.Open(FileMode.Create, FileAccess.Write))
			{
				this._Decrypt(stInput, stOutput);

				stOutput.Flush();
			}
		}

		/// <summary>
		/// Decrypts the file's raw bytes and reads the result as UTF-8, so it pairs with
		/// Encrypt(string, FileInfo) rather than with the Base64 output of Encrypt(FileInfo, out
		/// string).
		/// </summary>
		public void Decrypt(FileInfo input, out string output)
		{
			if (!input.Exists) throw new ApplicationException("File '" + input.FullName + "' does not exist!");

			Stream stOutput = new MemoryStream();
			using (FileStream stInput = input.Open(FileMode.Open, FileAccess.Read))
			{
				this._Decrypt(stInput, stOutput);
			}

			stOutput.Seek(0, SeekOrigin.Begin);
			byte[] decrypted = Converter.StreamToBytes(stOutput);

			output = Converter.BytesToString(decrypted);
		}

		public void Decrypt(string input, out object output)
		{
			byte[] data = Converter.Bin64StringToBytes(input);
			Stream stInput = Converter.BytesToStream(data, false);

			Stream stOutput = new MemoryStream();

			this._Decrypt(stInput, stOutput);

			stOutput.Seek(0, SeekOrigin.Begin);
			output = Converter.StreamToObject(stOutput);
		}

		public void Decrypt(Stream input, Stream output)
		{
			this._Decrypt(input, output);
		}

		#endregion

	}
}
