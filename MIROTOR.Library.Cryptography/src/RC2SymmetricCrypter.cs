/*
 * Encrypts and decrypts whole streams with RC2 in CBC mode with PKCS7 padding, using the Key and
 * IV that the SymmetricCrypter base holds. The two overrides at the end fit a key to 16 bytes and
 * an IV to 8 bytes, which is the RC2 block size.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace MIROTOR.Library.Cryptography
{
	public sealed class RC2SymmetricCrypter : SymmetricCrypter
	{
		public RC2SymmetricCrypter(byte[] Key, byte[] IV)
			: base(Key, IV)
		{ }

		public RC2SymmetricCrypter(string Key, string IV)
			: base(Key, IV)
		{ }


		/// <summary>
		/// Reads the input in 256-byte chunks until Read returns 0 and pushes each chunk through
		/// the encrypting CryptoStream. The output stream is neither flushed nor closed here.
		/// </summary>
		protected override void _Encrypt(Stream input, Stream output)
		{
			RC2CryptoServiceProvider rc2algo = new RC2CryptoServiceProvider();

			rc2algo.Padding = PaddingMode.PKCS7;
			rc2algo.Mode = CipherMode.CBC;
			rc2algo.Key = this.Key;
			rc2algo.IV = this.IV;

			CryptoStream encoder = new CryptoStream(output, rc2algo.CreateEncryptor(), CryptoStreamMode.Write);

			byte[] buffer = new byte[256];

			int read = 1;

			while (read > 0)
			{
				read = input.Read(buffer, 0, 256);

				encoder.Write(buffer, 0, read);
			}

			// Without this call the last partial block and its PKCS7 padding would never reach the
			// output.
			encoder.FlushFinalBlock();
		}

		/// <summary>
		/// The decrypting CryptoStream wraps the input, so the padding is checked and stripped on
		/// the final Read. Bytes are copied out 256 at a time until that Read returns 0.
		/// </summary>
		protected override void _Decrypt(Stream input, Stream output)
		{
			RC2CryptoServiceProvider rc2algo = new RC2CryptoServiceProvider();

			rc2algo.Padding = PaddingMode.PKCS7;
			rc2algo.Mode = CipherMode.CBC;
			rc2algo.Key = this.Key;
			rc2algo.IV = this.IV;

			CryptoStream decoder = new CryptoStream(input, rc2algo.CreateDecryptor(), CryptoStreamMode.Read);

			byte[] buffer = new byte[256];

			int read = 1;

			while (read > 0)
			{
				read = decoder.Read(buffer, 0, 256);

				output.Write(buffer, 0, read);
			}
		}

		protected override byte[] EnsureValidKey(byte[] key)
		{
			return Converter.FixKeySize(key, 16);
		}

		protected override byte[] EnsureValidIV(byte[] iv)
		{
			return Converter.FixKeySize(iv, 8);
		}
	}
}
