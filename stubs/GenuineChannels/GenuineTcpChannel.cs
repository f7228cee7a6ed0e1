// Stand-in for the Genuine Channels "gtcp" remoting channel (a third-party library no
// registry serves). It takes gtcp://host:port/uri URLs and hands the transport to Mono's
// TcpChannel, raising GenuineGlobalEventProvider events when a host answers or fails.
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Messaging;
using Belikov.GenuineChannels.TransportContext;

namespace Belikov.GenuineChannels.DotNetRemotingLayer
{
	public class GenuineTcpChannel : IChannelSender, IChannelReceiver, ITransportContextProvider
	{
		private const string Scheme = "gtcp";

		private readonly string _name = Scheme;
		private readonly TcpClientChannel _client;
		private readonly TcpServerChannel _server;
		private readonly ITransportContext _transportContext = new DefaultTransportContext();

		public GenuineTcpChannel() : this(new Hashtable(), null, null)
		{
		}

		/// <summary>
		/// Called by RemotingConfiguration with the channel element's attributes; a "port"
		/// attribute makes the channel listen as well as send.
		/// </summary>
		public GenuineTcpChannel(IDictionary properties, IClientChannelSinkProvider clientSinkProvider, IServerChannelSinkProvider serverSinkProvider)
		{
			Hashtable tcpProperties = new Hashtable();
			foreach (DictionaryEntry property in properties)
				tcpProperties[property.Key] = property.Value;
			if (tcpProperties["name"] != null)
				_name = (string) tcpProperties["name"];
			tcpProperties["name"] = _name + " tcp";

			_client = new TcpClientChannel(tcpProperties, clientSinkProvider);
			if (tcpProperties["port"] != null)
				_server = new TcpServerChannel(tcpProperties, serverSinkProvider);
		}

		public string ChannelName
		{
			get { return _name; }
		}

		public int ChannelPriority
		{
			get { return 1; }
		}

		public ITransportContext ITransportContext
		{
			get { return _transportContext; }
		}

		/// <summary>
		/// Splits gtcp://host:port/uri into gtcp://host:port and /uri; other URLs give null.
		/// </summary>
		public string Parse(string url, out string objectURI)
		{
			objectURI = null;
			if (url == null || !url.StartsWith(Scheme + "://", StringComparison.OrdinalIgnoreCase))
				return null;
			int slash = url.IndexOf('/', Scheme.Length + 3);
			if (slash < 0)
				return url;
			objectURI = url.Substring(slash);
			return url.Substring(0, slash);
		}

		public IMessageSink CreateMessageSink(string url, object remoteChannelData, out string objectURI)
		{
			string channelUrl = Parse(url, out objectURI);
			if (channelUrl == null)
				return null;
			IMessageSink sink = _client.CreateMessageSink("tcp" + url.Substring(Scheme.Length), null, out objectURI);
			return sink == null ? null : new ConnectionSink(sink, channelUrl, objectURI);
		}

		public object ChannelData
		{
			get { return _server == null ? null : new ChannelDataStore(GetUrlsForUri("")); }
		}

		public string[] GetUrlsForUri(string objectURI)
		{
			if (_server == null)
				return new string[0];
			string[] urls = _server.GetUrlsForUri(objectURI);
			for (int i = 0; i < urls.Length; i++)
				urls[i] = Scheme + urls[i].Substring(3);
			return urls;
		}

		public void StartListening(object data)
		{
			if (_server != null)
				_server.StartListening(data);
		}

		public void StopListening(object data)
		{
			if (_server != null)
				_server.StopListening(data);
		}

		/// <summary>
		/// Passes each call on to the tcp sink, addressed to the object URI (the tcp server
		/// does not know gtcp URLs), and tells GenuineGlobalEventProvider when a host
		/// starts answering or a call to it fails in transport.
		/// </summary>
		private sealed class ConnectionSink : IMessageSink
		{
			private static readonly Hashtable _connectedHosts = new Hashtable();
			private readonly IMessageSink _next;
			private readonly string _hostUrl;
			private readonly string _objectUri;

			public ConnectionSink(IMessageSink next, string hostUrl, string objectUri)
			{
				_next = next;
				_hostUrl = hostUrl;
				_objectUri = objectUri;
			}

			public IMessageSink NextSink
			{
				get { return _next; }
			}

			public IMessage SyncProcessMessage(IMessage msg)
			{
				IMessage reply;
				msg.Properties["__Uri"] = _objectUri;
				try
				{
					reply = _next.SyncProcessMessage(msg);
				}
				catch (Exception ex)
				{
					Report(ex);
					throw;
				}
				IMethodReturnMessage result = reply as IMethodReturnMessage;
				Report(result == null ? null : result.Exception);
				return reply;
			}

			public IMessageCtrl AsyncProcessMessage(IMessage msg, IMessageSink replySink)
			{
				msg.Properties["__Uri"] = _objectUri;
				return _next.AsyncProcessMessage(msg, replySink);
			}

			private void Report(Exception ex)
			{
				GenuineEventType eventType;
				lock (_connectedHosts)
				{
					if (ex is SocketException || ex is IOException)
					{
						_connectedHosts.Remove(_hostUrl);
						eventType = GenuineEventType.GeneralConnectionFailed;
					}
					else if (!_connectedHosts.Contains(_hostUrl))
					{
						_connectedHosts[_hostUrl] = _hostUrl;
						eventType = GenuineEventType.GeneralConnectionEstablished;
					}
					else
						return;
				}
				GenuineGlobalEventProvider.Fire(new GenuineEventArgs(eventType, _hostUrl));
			}
		}

		private sealed class DefaultTransportContext : ITransportContext
		{
			private readonly IKeyStore _keyStore = new KeyStore();

			public IKeyStore IKeyStore
			{
				get { return _keyStore; }
			}
		}
	}
}
