/*
 * Tests the symmetric and RSA crypters with round trips of strings, byte arrays, files and
 * serialized objects, and checks key fitting and the failure cases. The assembly-wide attribute
 * below turns off parallel test runs. Tests in other classes that touch static state, such as the
 * CallContext events or CircularMessageList, therefore never run at the same time.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using MIROTOR.Library.Cryptography;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelsaRio.Tests
{
	public class CryptographyTests
	{
		[Theory]
		[InlineData(SymmetricCrypters.Rijndael)]
		[InlineData(SymmetricCrypters.RC2)]
		public void SymmetricCrypterRoundTripsStringBytesFileAndObject(SymmetricCrypters kind)
		{
			SymmetricCrypter crypter = SymmetricCrypter.Create(kind, "the key", "the salt");

			string encrypted, text;
			crypter.Encrypt("Hello TelsaRio", out encrypted);
			Assert.NotEqual("Hello TelsaRio", encrypted);
			crypter.Decrypt(encrypted, out text);
			Assert.Equal("Hello TelsaRio", text);

			byte[] data = new byte[1000], encryptedData, decryptedData;
			// A fixed seed gives the same 1000 bytes on every run.
			new Random(1).NextBytes(data);
			crypter.Encrypt(data, out encryptedData);
			crypter.Decrypt(encryptedData, out decryptedData);
			Assert.Equal(data, decryptedData);

			string folder = Temp.Folder();
			FileInfo plain = new FileInfo(Path.Combine(folder, "plain.txt")), sealedFile = new FileInfo(Path.Combine(folder, "sealed.bin"));
			File.WriteAllText(plain.FullName, "file contents");
			// The file is encrypted into a second file, which is then decrypted straight to a
			// string.
			crypter.Encrypt(plain, sealedFile);
			crypter.Decrypt(sealedFile, out text);
			Assert.Equal("file contents", text);

			object copy;
			// The object is encrypted to a string and comes back as a new ArrayList with the same
			// items.
			crypter.Encrypt(new ArrayList(new object[] { 1, "two" }), out encrypted);
			crypter.Decrypt(encrypted, out copy);
			Assert.Equal(new object[] { 1, "two" }, ((ArrayList) copy).ToArray());
		}

		[Fact]
		public void KeysAreFittedToTheAlgorithmSizePaddingWithTheirIndex()
		{
			byte[] iv = new byte[16];
			string encrypted, text;
			// A 2-byte key is padded to 16 bytes, with each missing byte set to its own index, so
			// {7, 7} becomes 7, 7, 2, 3 … 15; decrypting with that full key and the same iv must
			// return the text.
			SymmetricCrypter.Create(SymmetricCrypters.Rijndael, new byte[] { 7, 7 }, iv).Encrypt("padded", out encrypted);
			byte[] padded = new byte[16];
			for (int i = 0; i < 16; i++) padded[i] = (byte) (i < 2 ? 7 : i);
			SymmetricCrypter.Create(SymmetricCrypters.Rijndael, padded, iv).Decrypt(encrypted, out text);
			Assert.Equal("padded", text);

			// RC2 text decrypted with another key throws CryptographicException instead of
			// returning wrong text.
			Assert.Throws<CryptographicException>(() => SymmetricCrypter.Create(SymmetricCrypters.RC2, "other key", "the salt").Decrypt(SealWithRC2(), out text));
			// The None kind creates no crypter.
			Assert.Null(SymmetricCrypter.Create(SymmetricCrypters.None, "k", "v"));
		}

		private static string SealWithRC2()
		{
			string encrypted;
			SymmetricCrypter.Create(SymmetricCrypters.RC2, "the key", "the salt").Encrypt("a longer text that fills several blocks", out encrypted);
			return encrypted;
		}

		[Fact]
		public void EncryptingAFileThatDoesNotExistFails()
		{
			string output;
			// A missing input file throws ApplicationException.
			Assert.Throws<ApplicationException>(() => SymmetricCrypter.Create(SymmetricCrypters.Rijndael, "k", "v").Encrypt(new FileInfo(Path.Combine(Temp.Folder(), "missing")), out output));
		}

		[Fact]
		public void RsaPublicKeyEncryptsAndOnlyThePrivateKeyDecrypts()
		{
			AsymmetricKeys keys = AsymmetricCrypter.Create(AsymmetricCrypters.RSA).GenerateKey();
			// The public key XML has no <D> private exponent, while the private key XML does.
			Assert.DoesNotContain("<D>", keys.EncryptKey);
			Assert.Contains("<D>", keys.DecryptKey);

			string encrypted, text;
			AsymmetricCrypter.Create(AsymmetricCrypters.RSA, keys.EncryptKey).Encrypt("for your eyes only", out encrypted);
			AsymmetricCrypter.Create(AsymmetricCrypters.RSA, keys.DecryptKey).Decrypt(encrypted, out text);
			Assert.Equal("for your eyes only", text);

			// Checks that a 500-character text, far longer than the first message, also
			// round-trips.
			string longText = new string('r', 500);
			AsymmetricCrypter.Create(AsymmetricCrypters.RSA, keys.EncryptKey).Encrypt(longText, out encrypted);
			AsymmetricCrypter.Create(AsymmetricCrypters.RSA, keys.DecryptKey).Decrypt(encrypted, out text);
			Assert.Equal(longText, text);
			// The public key alone can't decrypt.
			Assert.Throws<CryptographicException>(() => AsymmetricCrypter.Create(AsymmetricCrypters.RSA, keys.EncryptKey).Decrypt(encrypted, out text));
		}
	}
}
