/*
 * Holds an XML key string fixed at construction and adds key generation and factory methods on top
 * of CrypterBase's encrypt and decrypt overloads. Subclasses read the key through XmlKey inside
 * their stream routines, and Create picks the concrete class from an AsymmetricCrypters value.
 */
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;

namespace MIROTOR.Library.Cryptography
{
	public enum AsymmetricCrypters
	{
		None = 0,
		RSA
	}



	public abstract class AsymmetricCrypter : CrypterBase
	{

		#region Private Members

		/// <summary>
		/// Stays null when the parameterless constructor is used, and
		/// RSAAsymmetricCrypter.GenerateKey takes null as a request for a fresh key.
		/// </summary>
		private string m_xmlkey = null;

		#endregion

		#region Constructors

		public AsymmetricCrypter()
			: base()
		{
		}

		public AsymmetricCrypter(string XmlKey)
			: base()
		{
			m_xmlkey = XmlKey;
		}

		#endregion

		#region Protected Properties

		protected string XmlKey
		{
			get { return m_xmlkey; }
		}

		#endregion

		#region Public Methods

		public abstract AsymmetricKeys GenerateKey();

		#endregion

		#region Static Creation Methods

		/// <summary>
		/// Any value without a case, including None, yields null, so callers check the result.
		/// </summary>
		public static AsymmetricCrypter Create(AsymmetricCrypters provider)
		{
			switch (provider)
			{
				case AsymmetricCrypters.RSA:
					return new RSAAsymmetricCrypter();
			}

			return null;
		}

		public static AsymmetricCrypter Create(AsymmetricCrypters provider, string XmlKey)
		{
			switch (provider)
			{
				case AsymmetricCrypters.RSA:
					return new RSAAsymmetricCrypter(XmlKey);
			}

			return null;
		}

		#endregion


	}

	
}
