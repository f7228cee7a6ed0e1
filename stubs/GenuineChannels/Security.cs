// Stand-in for the Genuine Channels key providers. The transport here is Mono's plain
// TcpChannel, so a provider only marks the session as wanting a self-established key.
namespace Belikov.GenuineChannels.Security
{
	public interface IKeyProvider
	{
	}

	public class KeyProvider_SelfEstablishingSymmetric : IKeyProvider
	{
	}
}
