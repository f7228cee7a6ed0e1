/*
 * Implements the asymmetric crypter with RSACryptoServiceProvider and loads the stored XML key on
 * every call. GenerateKey builds an AsymmetricKeys pair from a new key or the stored one. _Encrypt
 * and _Decrypt split data into RSA-sized blocks so that inputs longer than one RSA operation can
 * be processed.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;

namespace MIROTOR.Library.Cryptography
{
	public sealed class RSAAsymmetricCrypter : AsymmetricCrypter
	{

		#region Constructors

		public RSAAsymmetricCrypter()
			: base()
		{
		}

		public RSAAsymmetricCrypter(string XmlKey)
			: base(XmlKey)
		{
		}

		#endregion

		#region Public Methods

		public override AsymmetricKeys GenerateKey()
		{
			string encrypt, decrypt;

			// Without a stored key a new key pair is created, and ToXmlString(true) includes its
			// private parameters.
			if (XmlKey == null)
			{
				RSACryptoServiceProvider provider = new RSACryptoServiceProvider();

				encrypt = provider.ToXmlString(true);
			}
			else
			{
				encrypt = XmlKey;
			}


			#region Encrypt Key

			XmlDocument encryptDoc = new XmlDocument();
			ArrayList encryptElements = new ArrayList();

			encryptElements.Clear();

			encryptDoc.LoadXml(encrypt);

			// Children other than Modulus and Exponent are removed only after the loop, because
			// ChildNodes is a live list that removal during iteration would change, and this
			// leaves only the public key.
			foreach (XmlElement item in encryptDoc.DocumentElement.ChildNodes)
			{
				// Remove non-public elements
				if (
					item.LocalName != "Modulus"
					&& item.LocalName != "Exponent")
				{
					encryptElements.Add(item);
				}
			}

			foreach (XmlElement item in encryptElements)
			{
				encryptDoc.DocumentElement.RemoveChild(item);
			}

			string encrypt2 = encryptDoc.OuterXml;

			#endregion

			#region Decrypt Key

			XmlDocument decryptDoc = new XmlDocument();
			ArrayList decryptElements = new ArrayList();

			decryptElements.Clear();

			decryptDoc.LoadXml(encrypt);

			foreach (XmlElement item in decryptDoc.DocumentElement.ChildNodes)
			{
				// Save only non-public elements
				if (
					item.LocalName == "Modulus"
					|| item.LocalName == "Exponent")
				{
					decryptElements.Add(item);
				}
			}

			foreach (XmlElement item in decryptElements)
			{
				decryptDoc.DocumentElement.RemoveChild(item);
			}

			// The returned decrypt key is the full XML of the source key, private parameters
			// included.
			decrypt = encrypt;

			#endregion

			return new AsymmetricKeys(encrypt2, decrypt);
		}

		#endregion


		#region Protected Methods

		protected override void _Encrypt(Stream input, Stream output)
		{
			RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
			provider.FromXmlString(this.XmlKey);

			byte[] buffer = Converter.StreamToBytes(input);

			// PKCS#1 v1.5 padding takes 11 bytes of each key-sized block, so longer data is
			// encrypted block by block.
			int blockSize = provider.KeySize / 8 - 11;
			// The offset == 0 clause makes empty input still produce one block. For example, a
			// 2048-bit key gives blockSize 245, so 500 bytes go out as blocks of 245, 245 and 10,
			// each becoming 256 cipher bytes.
			for (int offset = 0; offset < buffer.Length || offset == 0; offset += blockSize)
			{
				byte[] block = new byte[Math.Min(blockSize, buffer.Length - offset)];
				Array.Copy(buffer, offset, block, 0, block.Length);

				byte[] target = provider.Encrypt(block, false);

				output.Write(target, 0, target.Length);
			}
		}

		protected override void _Decrypt(Stream input, Stream output)
		{
			RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
			// Decryption needs the private parameters, so the key must be full XML such as
			// AsymmetricKeys.DecryptKey.
			provider.FromXmlString(this.XmlKey);

			byte[] buffer = Converter.StreamToBytes(input);

			// Each encrypted block is one key size long.
			int blockSize = provider.KeySize / 8;
			// Consumes whole key-sized chunks, matching the blocks _Encrypt writes.
			for (int offset = 0; offset < buffer.Length || offset == 0; offset += blockSize)
			{
				byte[] block = new byte[Math.Min(blockSize, buffer.Length - offset)];
				Array.Copy(buffer, offset, block, 0, block.Length);

				byte[] target = provider.Decrypt(block, false);

				output.Write(target, 0, target.Length);
			}
		}

		#endregion

	}
}
