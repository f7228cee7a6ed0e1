/*
 * Pairs two key strings: RSAAsymmetricCrypter.GenerateKey fills EncryptKey with public-only RSA
 * XML and DecryptKey with the full key XML, so EncryptKey suffices for encryption while decryption
 * needs DecryptKey.
 */
namespace MIROTOR.Library.Cryptography
{
	public class AsymmetricKeys
	{
		
		#region Private Members
		
		private string encryptKey;
		private string decryptKey;
		
		#endregion
		
		#region Constructors
		
		public AsymmetricKeys()
		{}
		
		public AsymmetricKeys( string encrypt, string decrypt )
		{
			this.encryptKey = encrypt;
			this.decryptKey = decrypt;
		}
		
		#endregion
		
		#region Public Properties
		
		public string EncryptKey
		{
			get { return this.encryptKey; }
			set { this.encryptKey = value; }
		}
		
		public string DecryptKey
		{
			get { return this.decryptKey; }
			set { this.decryptKey = value; }
		}
		
		#endregion
		
	}
}
