/*
 * Holds the symmetric key and IV, which are normalized once at construction through the
 * overridable EnsureValidKey and EnsureValidIV hooks, and maps SymmetricCrypters values to
 * concrete crypters.
 */
using System.Text;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;

namespace MIROTOR.Library.Cryptography
{
	public enum SymmetricCrypters
	{
		None = 0,
		Rijndael,
		RC2
	}

	public abstract class SymmetricCrypter : CrypterBase
	{

		#region Private Members

		private byte[] m_key = null;
		private byte[] m_iv = null;

		#endregion

		#region Constructors

		/// <summary>
		/// The hooks are virtual calls made from this constructor, so they run before any derived
		/// constructor body and must not depend on state set there.
		/// </summary>
		public SymmetricCrypter(byte[] Key, byte[] IV)
			: base()
		{
			m_key = EnsureValidKey(Key);
			m_iv = EnsureValidIV(IV);
		}

		public SymmetricCrypter(string Key, string IV)
			: base()
		{
			// String keys become UTF-16 bytes, two per character, so an 8-character key gives 16
			// bytes. This differs from the UTF-8 that Converter uses for data.
			UnicodeEncoding utf16 = new UnicodeEncoding();

			m_key = EnsureValidKey(utf16.GetBytes(Key));
			m_iv = EnsureValidIV(utf16.GetBytes(IV));
		}		

		#endregion

		#region Protected Properties

		protected byte[] Key
		{
			get { return m_key; }
		}

		protected byte[] IV
		{
			get { return m_iv; }
		}

		#endregion


		#region Protected Valide Key/IV Methods

		protected virtual byte[] EnsureValidKey(byte[] key)
		{
			return key;
		}

		protected virtual byte[] EnsureValidIV(byte[] iv)
		{
			return iv;
		}

		#endregion

		#region Static Creation Methods

		/// <summary>
		/// None or an unmatched value yields null.
		/// </summary>
		public static SymmetricCrypter Create(SymmetricCrypters provider, byte[] Key, byte[] IV)
		{
			switch (provider)
			{
				case SymmetricCrypters.Rijndael:
					return new RijndaelSymmetricCrypter(Key, IV);
				case SymmetricCrypters.RC2:
					return new RC2SymmetricCrypter(Key, IV);
			}

			return null;
		}

		public static SymmetricCrypter Create(SymmetricCrypters provider, string Key, string IV)
		{
			switch (provider)
			{
				case SymmetricCrypters.Rijndael:
					return new RijndaelSymmetricCrypter(Key, IV);
				case SymmetricCrypters.RC2:
					return new RC2SymmetricCrypter(Key, IV);
			}

			return null;
		}

		#endregion

	}
}
