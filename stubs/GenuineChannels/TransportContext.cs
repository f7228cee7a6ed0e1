// Stand-in for the Genuine Channels transport context: the key store that
// TelsaRioExecutable hands a session key provider to.
using System.Collections;
using Belikov.GenuineChannels.Security;

namespace Belikov.GenuineChannels.TransportContext
{
	public interface ITransportContextProvider
	{
		ITransportContext ITransportContext { get; }
	}

	public interface ITransportContext
	{
		IKeyStore IKeyStore { get; }
	}

	public interface IKeyStore
	{
		void SetKey(string name, IKeyProvider provider);
	}

	/// <summary>
	/// Holds the key provider set for each session name.
	/// </summary>
	public class KeyStore : IKeyStore
	{
		private readonly Hashtable _providers = new Hashtable();

		public void SetKey(string name, IKeyProvider provider)
		{
			lock (_providers)
			{
				_providers[name] = provider;
			}
		}
	}
}
