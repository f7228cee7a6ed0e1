/*
 * Encrypts with RijndaelManaged in CBC mode with PKCS7 padding, streaming 256-byte chunks through
 * a CryptoStream. The key is forced to 16 or 32 bytes and the IV to 16 bytes at construction.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;

namespace MIROTOR.Library.Cryptography
{
	public sealed class RijndaelSymmetricCrypter : SymmetricCrypter
	{
		public RijndaelSymmetricCrypter(byte[] Key, byte[] IV)
			: base(Key, IV)
		{ }

		public RijndaelSymmetricCrypter(string Key, string IV)
			: base(Key, IV)
		{ }


		protected override void _Encrypt(Stream input, Stream output)
		{
			RijndaelManaged rmalgo = new RijndaelManaged();

			rmalgo.Padding = PaddingMode.PKCS7;
			rmalgo.Mode = CipherMode.CBC;
			rmalgo.Key = this.Key;
			rmalgo.IV = this.IV;

			CryptoStream encoder = new CryptoStream(output, rmalgo.CreateEncryptor(), CryptoStreamMode.Write);

			byte[] buffer = new byte[256];
			
			int count = (int)input.Length;
			int read = 1;

			while (read > 0)
			{
				read = input.Read(buffer, 0, 256);

				encoder.Write(buffer, 0, read);
			}

			// Writes the final padded block, without which the last partial block is lost. The
			// CryptoStream stays undisposed, since disposing it would close output, which callers
			// still rewind and read.
			encoder.FlushFinalBlock();
		}

		protected override void _Decrypt(Stream input, Stream output)
		{
			RijndaelManaged rmalgo = new RijndaelManaged();

			rmalgo.Padding = PaddingMode.PKCS7;
			rmalgo.Mode = CipherMode.CBC;
			rmalgo.Key = this.Key;
			rmalgo.IV = this.IV;

			CryptoStream decoder = new CryptoStream(input, rmalgo.CreateDecryptor(), CryptoStreamMode.Read);

			byte[] buffer = new byte[256];

			int count = (int)input.Length;
			int read = 1;

			while (read>0)
			{
				// Returns 0 once input is exhausted and the padding is stripped.
				read = decoder.Read(buffer, 0, 256);

				output.Write(buffer, 0, read);
			}
		}

		protected override byte[] EnsureValidKey(byte[] key)
		{
			// A 10-character string key is 20 UTF-16 bytes, so keysize is 32 and FixKeySize pads
			// it, while 16 bytes or fewer become exactly 16.
			int keysize = key.Length > 16 ? 32 : 16;
			
            return Converter.FixKeySize(key, keysize);
		}

		protected override byte[] EnsureValidIV(byte[] iv)
		{
            return Converter.FixKeySize(iv, 16);
		}
	}
}
