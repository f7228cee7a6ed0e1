using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;

using MIROTOR.Library.Diagnostics;
using MIROTOR.Library.Parsing;

namespace MIROTOR.TelsaRio
{
	#region Service Locator

	/// <summary>
	/// Factory class for activating business classes against the back-end store.
	/// </summary>
	public class Services
	{
		#region Private member variables

		/// <summary>
		/// Filled once by the static constructor from the configured hosts, and locked by every
		/// reader; it also serves as the lock guarding _localListings.
		/// </summary>
		private static System.Collections.ArrayList _hostEntries = new System.Collections.ArrayList();
		/// <summary>
		/// Only read from configuration when no host entry was found, so a configured host always
		/// hides any fixed listings.
		/// </summary>
		private static System.Collections.ArrayList _localListings = null;
		/// <summary>
		/// Nothing in this class assigns it, so Availability reports None unless something else
		/// changes it.
		/// </summary>
		private static ServiceAvailability _availability = ServiceAvailability.None;

		/// <summary>
		/// Keys are the type's full name, with "::" and a thread hash code appended for
		/// thread-scoped entries; values are the substitute objects returned by RequestInterface.
		/// </summary>
		private static System.Collections.Hashtable _reentrantInterfaceProviders = new System.Collections.Hashtable();
		private static readonly object _reentrantLock = new object( );

		#endregion

		#region Constructor

		/// <summary>
		/// Static constructor - build the list of possible hosts to use for service lookup
		/// </summary>
		static Services( )
		{
			// Any failure here is only traced, so a missing or malformed config file leaves the
			// class usable with no hosts and no listings, and every lookup then falls through to
			// the exceptions in RequestInterface.
			try
			{
				//-- Load up the XML doc for the application that includes all necessary information
				System.Xml.XmlDocument configDoc = new System.Xml.XmlDocument( );
				configDoc.Load( Process.ApplicationConfigFile );

				//-- Default these, since we can't rely on their being present in all components.
				//-- Services.cs is shared, but doesn't always get run in every application.
				//-- NOTE: this means that the following behavior will result when all things 
				//--		  are not present and properly initialized:
				//--
				//--		1. ServiceDirectory is entirely optional.  If none is configured, none is used.
				//--		2. ServiceStorage is not guaranteed to be present before Process is initialized
				//--			 as being run.  More to the point, it probably won't be (and won't do to much
				//--			 good at that point anyway) if Process is not present.
				//--
				string defaultProtocol	= null;
				string defaultPort		= null;
				// The first remoting channel supplies the default port and protocol for host
				// entries that leave those attributes out.
				System.Xml.XmlElement chanConfig = configDoc.DocumentElement.
					SelectSingleNode("system.runtime.remoting/application/channels/channel") as System.Xml.XmlElement;
				if( chanConfig != null )
				{
					defaultPort		= XmlDocumentUtilities.GetAttribute(chanConfig, "port", null);
					defaultProtocol = XmlDocumentUtilities.GetAttribute(chanConfig, "ref", null);
				}
				else
				{
					defaultPort		= null;
					defaultProtocol = null;
				}

				//-- Must have the application properly configured where we can find their 
				//-- necessary sections.  Parse those away...
				chanConfig = configDoc.DocumentElement.
					SelectSingleNode("mirotor.telsario.servicedirectory/hosts") as System.Xml.XmlElement;
				if( chanConfig != null )
				{
					foreach( System.Xml.XmlNode node in chanConfig.ChildNodes )
					{
						// Whitespace, comments and elements other than "host" are ignored.
						if( node.NodeType != System.Xml.XmlNodeType.Element || node.LocalName != "host" )
							continue;

						// The protocol and port fall back to the channel defaults, which may be
						// null; a null port makes Directory build its URL without a port.
						string sprotocol	= XmlDocumentUtilities.GetAttribute(node, "protocol",	defaultProtocol);
						string sip		= XmlDocumentUtilities.GetAttribute(node, "address",	null);
						string sport	= XmlDocumentUtilities.GetAttribute(node, "port",		defaultPort);
						string sdir		= XmlDocumentUtilities.GetAttribute(node, "directory",	null);

						//-- It is absolutely required to have a valid address here; otherwise
						//-- we wouldn't know how to contact any other host
						if( sip == null || sip.Length == 0 )
							continue;

						// Hosts are kept in config order, and FindExpandedListing queries them in
						// that order, so the first host with an answer wins.
						_hostEntries.Add( 
							new Directory(sprotocol, sip, sport, sdir) );
					}
				}
				else
				{
					Trace.Write("No servicedirectory section found in application config file");
				}

				//-- There were no hosts found - so look for some listings instead.  It is possible
				//-- to encode a complete list of Processes directly in someone's app.config.
				if( _hostEntries.Count == 0 )
				{
					// Fixed listings read here get "Local" as their flags when the element gives
					// none.
					chanConfig = configDoc.DocumentElement.
						SelectSingleNode("mirotor.telsario.servicedirectory/listings") as System.Xml.XmlElement;
					if( chanConfig != null )
						_localListings = new System.Collections.ArrayList(
							DirectoryListing.ReadFromXml(chanConfig, "Local") );
				}

				// Registered last, so it is skipped if loading or parsing above throws.
				Process.ClearCache += new EventHandler(Process_ClearCache);
			}
			catch(Exception exp)
			{
				Trace.Write( exp.ToString() );
			}
		}

		private Services( )
		{
		}

		#endregion

		#region Methods

		/// <summary>
		/// Retrieve the overall availability flags for all the directories set for use.
		/// </summary>
		public static ServiceAvailability Availability
		{
			get { return _availability; }
		}

		/// <summary>
		/// Certain tasks in business services may require a developer to avoid using remoting to obtain accessor classes
		/// in order to get them ready to run tasks, and instead expose certain of the accessor/data support services
		/// directly to that part of the object creation...
		/// Sometimes that process is re-entrant; sometimes not.
		/// </summary>
		/// <param name="type">The type whose provider is set</param>
		/// <param name="provider">The object returned for requests of this type</param>
		public static void SetReentrantInterfaceProvider(Type type, object provider)
		{
			SetReentrantInterfaceProvider( Thread.CurrentThread, type, provider );
		}

		/// <summary>
		/// Certain tasks in business services may require a developer to avoid using remoting to obtain accessor classes
		/// in order to get them ready to run tasks, and instead expose certain of the accessor/data support services
		/// directly to that part of the object creation...
		/// Sometimes that process is re-entrant; sometimes not.
		/// </summary>
		/// <param name="thread">Thread on which this scope applies.  May be null to indicate all threads.</param>
		/// <param name="type">The type whose provider is set</param>
		/// <param name="provider">The object returned for requests of this type</param>
		public static void SetReentrantInterfaceProvider(Thread thread, Type type, object provider)
		{
			lock( _reentrantLock )
			{
				_reentrantInterfaceProviders[ GetReentrantInterfaceProviderKey(thread, type) ] = provider;
			}
		}

		public static void RemoveReentrantInterfaceProvider(Type type)
		{
			RemoveReentrantInterfaceProvider( Thread.CurrentThread, type );
		}

		public static void RemoveReentrantInterfaceProvider(Thread thread, Type type)
		{
			lock( _reentrantLock )
			{
				_reentrantInterfaceProviders.Remove( GetReentrantInterfaceProviderKey(thread, type) );
			}
		}

		/// <summary>
		/// A thread-scoped key for type X.Y on a thread hashing to 42 is "X.Y::42"; a process-wide
		/// key is just "X.Y". A null type throws here.
		/// </summary>
		private static string GetReentrantInterfaceProviderKey(Thread thread, Type type)
		{
			//-- Some clients will set a tread-based scope for using this functionality
			//-- Most, however, will be setting it for an entire process, so they will
			//-- just provide null.  (It's more obvious with a parameter that the thread 
			//-- specifier is indeed meant to be null, than to use some agreed-upon token)
			if( thread != null )
				return string.Format("{0}::{1}", type.FullName, thread.GetHashCode());
			else
				return string.Format("{0}", type.FullName);
		}

		public static object RequestInterface(SecurityContext context, Type type)
		{
			return RequestInterface(context, type, ServiceFlags.Any);
		}

		public static object RequestInterface(CallContext context, Type type)
		{
			return RequestInterface(context.SecurityContext, type, ServiceFlags.Any);
		}

		public static object RequestInterface(CallContext context, Type type, ServiceFlags serviceflags)
		{
			return RequestInterface(context.SecurityContext, type, serviceflags);
		}

		/// <summary>
		/// The order is: a substitute for this thread, then a process-wide substitute, then the
		/// directory or fixed listings. The first one found wins.
		/// </summary>
		public static object RequestInterface(SecurityContext context, Type type, ServiceFlags serviceflags)
		{
			object objResult = null;

			//-- Because we do not always want to use full remoting for obtaining an interface service
			//-- but sometimes, may want to use a local copy of the type [i.e. for when we're calling in from the 
			//-- service itself in a nested fashion], this facility allows us to check whether there is a replacement
			//-- object for the service in place and return whatever that may be.  We have two implementations, because
			//-- we may wish to be active in the current 'thread' for the request, or not - since activations, in .NET at least,
			//-- may happen on a thread not the one on which we're calling into...
			string strKey;
			// The lock only guards reading the table; the substitute object is returned unlocked,
			// so it may be handed to several callers at once.
			lock( _reentrantLock )
			{
				strKey = GetReentrantInterfaceProviderKey( Thread.CurrentThread, type );
				objResult = _reentrantInterfaceProviders[strKey];
			}

			if( objResult != null )
			{
				System.Diagnostics.Debug.WriteLine( 
					string.Format("Using re-entrant provider for type '{2}' on thread {0} - {1}",
					Thread.CurrentThread.GetHashCode(), Thread.CurrentThread.Name,
					type.FullName)
					);
				return objResult;
			}

			lock( _reentrantLock )
			{
				strKey = GetReentrantInterfaceProviderKey(null, type);
				objResult = _reentrantInterfaceProviders[strKey];
			}
			
			if( objResult != null )
			{
				System.Diagnostics.Debug.WriteLine( 
					string.Format("Using re-entrant provider for type '{0}' in process", type.FullName) );
				return objResult;
			}

			//-- Find a matching URL for this interface
			string servicename = FindExpandedListing(context, type.FullName, serviceflags);
			Type localType = null;

			//-- If there was a result, return the object
			if( servicename != null )
			{
				//-- See whether this is a type instance we can create locally
				if( !servicename.EndsWith(".rem") )
					localType = Type.GetType( servicename, false, true );

				//-- No local type resolved - so activate this guy remotely
				if( localType == null )
					objResult = Activator.GetObject(type, servicename);
				else
					objResult = Activator.CreateInstance(localType);

				return objResult;
			}

			// These two interfaces get a network message rather than the generic one, because no
			// listing for them usually means no directory host could be reached.
			if( type.FullName == "MIROTOR.TelsaRio.Data.IDataHub" )
				throw new ApplicationException( "Your network connection is disconnected. Please check your network settings and try again. [MIROTOR.TelsaRio.Data.IDataHub]" );
			if( type.FullName == "MIROTOR.TelsaRio.Security.ISecurityService" )
				throw new ApplicationException( "Your network connection is disconnected. Please check your network settings and try again. [MIROTOR.TelsaRio.Security.ISecurityService]" );

			throw new ApplicationException( "Unable to find an implementation for interface '" + type.FullName + "'" );
		}

		public static string FindExpandedListing(SecurityContext context, string servicename)
		{
			return FindExpandedListing(context, servicename, ServiceFlags.Any);
		}

		public static string FindExpandedListing(CallContext context, string servicename)
		{
			return FindExpandedListing(context.SecurityContext, servicename, ServiceFlags.Any);
		}

		public static string FindExpandedListing(CallContext context, string servicename, ServiceFlags serviceflags)
		{
			return FindExpandedListing(context.SecurityContext, servicename, serviceflags);
		}

		/// <summary>
		/// A null context sends a null token to the directory hosts. Returns null when nothing
		/// matches.
		/// </summary>
		public static string FindExpandedListing(SecurityContext context, string servicename, ServiceFlags serviceflags)
		{
			Directory directory = null;
			DirectoryListing listingResult = null;
			DirectoryListing localResult = null;

			string strToken = null;
			if( context != null )
				strToken = context.Token;

			//-- Find the best matching listing here, searching all the hosts we have in order
			//-- until we find one that matches.
			lock( _hostEntries )
			{
				// A host that fails returns null from FindListing and is skipped, so the next host
				// in order is tried.
				if( _hostEntries.Count > 0 )
				{
					foreach( Directory host in _hostEntries )
					{
						DirectoryListing listing = host.FindListing(strToken, servicename, serviceflags);
						if( listing != null )
						{
							listingResult = listing;
							directory = host;
							break;
						}
					}
				}
				else if( _localListings != null && _localListings.Count > 0 )
				{
					foreach( DirectoryListing listing in _localListings )
					{
						// Names match case-insensitively. The flags match if any requested bit is
						// set, so ServiceFlags.None never matches.
						if( string.Compare(servicename, listing.Name, true) == 0 && 
							(listing.Flags & (int) serviceflags) != 0 )
						{
							localResult = listing;
							break;
						}
					}
				}
			}

			//-- Figure out whether we found a match, and if so, what the expandedd version of the URL is...
			if( listingResult != null )
				return ExpandListing(directory, listingResult);
			else if( localResult != null )
				return localResult.Listing;
			else
				return null;
		}

		public static Directory[] GetDirectories()
		{
			// Locked on the same list the static constructor fills, so callers never see it
			// half-built.
			lock( _hostEntries )
			{
				return (Directory[]) _hostEntries.ToArray( typeof(Directory) );
			}
		}

		public static DirectoryListing[] GetLocalListings()
		{
			lock( _hostEntries )
			{
				if( _localListings != null && _localListings.Count > 0 )
					return (DirectoryListing[]) _localListings.ToArray( typeof(DirectoryListing) );

				return null;
			}
		}

		public static string ExpandListing( Directory directory, DirectoryListing directorylisting )
		{
			return directorylisting.Listing.Replace("%HOST%", directory.HostUrl);
		}

		/// <summary>
		/// Only clears the directory caches; fixed listings and substitutes are left alone.
		/// </summary>
		public static void ClearCache()
		{
			lock( _hostEntries )
			{
				foreach( Directory directory in _hostEntries )
					directory.ClearCache();
			}
		}

		#endregion

		#region Event Handlers

		private static void Process_ClearCache(object sender, EventArgs e)
		{
			ClearCache();
		}

		#endregion

		#region Host Directory Class

		/// <summary>
		/// One directory host, holding a cache of its answers keyed by service name and flags.
		/// </summary>
		public class Directory
		{
			#region Private member variables

			private readonly string	_protocol = null;
			private readonly string _address  = null;
			private readonly string	_port     = null;
			private readonly string _directory= null;
			private readonly string _hostString = null;
			/// <summary>
			/// Case-insensitive keys, so lookups that differ only in the case of the service name
			/// share one cache entry.
			/// </summary>
			private readonly System.Collections.Hashtable _htCachedListings = 
				new System.Collections.Hashtable( System.Collections.CaseInsensitiveHashCodeProvider.Default,
				System.Collections.CaseInsensitiveComparer.Default );

			/// <summary>
			/// Starting at MinValue makes the first lookup clear the empty cache and start the
			/// ten-minute window.
			/// </summary>
			private DateTime _lastRefresh = DateTime.MinValue;

			#endregion

			#region Constructor

			public Directory(string protocol, string address, string port) : this(protocol, address, port, null)
			{}
			public Directory(string protocol, string address, string port, string directory)
			{
				_protocol = protocol;
				_address  = address;
				_port     = port;
				// If no directory is given, the host's endpoint is "ServiceDirectory.rem".
				_directory = (directory != null) ? directory : "ServiceDirectory.rem" ;

				//-- Factor this string out for later use when generating URLs for this dude...
				string format = null;
				if( _port != null && _port.Length > 0 )
					format = "{0}://{1}:{2}";
				else
					format = "{0}://{1}";

				// When no port is given, the format has no {2}, so the null port is ignored.
				_hostString = string.Format( format,
					_protocol, _address, _port);
			}

			#endregion

			#region Properties

			public string HostUrl
			{
				get { return _hostString; }
			}

			public string DirectoryUrl
			{
				get	{ return _hostString + @"/" + _directory; }
			}

			#endregion

			#region Methods

			/// <summary>
			/// Returns the first listing that matches the token, name and flags, or null.
			/// </summary>
			/// <param name="token"></param>
			/// <param name="servicename"></param>
			/// <param name="serviceflags"></param>
			/// <returns></returns>
			public DirectoryListing FindListing(string token, string servicename, ServiceFlags serviceflags)
			{
				DirectoryListing[] listings = FindListings(token, servicename, serviceflags);
				if (listings != null && listings.Length > 0)
					return listings[0];
				return null;
			}

			public DirectoryListing[] FindListings(string token, string servicename, ServiceFlags serviceflags)
			{
				// The remote call runs while holding this lock, so a slow host also blocks other
				// threads looking up through it.
				lock( this )
				{
					//-- The lifetime of a cached item is fixed right now, at 10 minutes
					if( DateTime.Now.Subtract(_lastRefresh).TotalMinutes > 10 )
						ClearCache();

					//-- Now, figure out whether we've already cached this value...
					string strCacheKey = string.Format("{0}[{1:x}]", servicename, (int) serviceflags);

					System.Collections.ArrayList arrFoundListings = null;
					if( _htCachedListings.Contains(strCacheKey) )
						arrFoundListings = _htCachedListings[strCacheKey] as System.Collections.ArrayList ;
					else
					{
						arrFoundListings = new System.Collections.ArrayList();
						try
						{
							IServiceDirectory sd = 
								Activator.GetObject(typeof(IServiceDirectory), DirectoryUrl) as IServiceDirectory ;

							//-- Convert the search result of encoded DirectoryListings back into real objects
							//-- and add all of them to the list to update the cache and create a valid query result item.
							string[] results = sd.FindListings(token, servicename, (int) serviceflags);
							foreach( string str in results )
							{
								// Entries that fail to parse are dropped instead of failing the
								// whole lookup.
								DirectoryListing listing = DirectoryListing.Parse(str, false);
								if( listing != null )
								{
									arrFoundListings.Add( listing );
								}

							}
							// An empty result is cached too, so a name with no listing is not
							// asked again until the cache expires.
							_htCachedListings[strCacheKey] = arrFoundListings;
						}
						catch( Exception ex )
						{
							Trace.Write("Error during service listing fetch! {0}", ex.Message);
							// A failed fetch is not cached, so the next call retries the host.
							return null;
						}
					}

					//-- Return the found results
					return arrFoundListings.ToArray( typeof(DirectoryListing) ) as DirectoryListing[] ;
				}
			}

			public void ClearCache()
			{
				lock( this )
				{
					_htCachedListings.Clear();
					_lastRefresh = DateTime.Now;
				}
			}

			#endregion
		}

		#endregion

		#region Directory Listing Class

		/// <summary>
		/// Convenience for making serializable representations of DirectoryListings,
		/// which are, in turn, needed for all the service directory stuff.
		/// </summary>
		public sealed class DirectoryListing
		{
			#region Private member variables

			private readonly string _name			= null;
			private readonly string _listing		= null;
			/// <summary>
			/// Kept as a raw int so that flag bits outside ServiceFlags survive a round trip
			/// through the encoded string.
			/// </summary>
			private readonly int	_flags			= (int) ServiceFlags.None;
			private readonly string _encodedString  = null;

			#endregion

			#region Constructor

			/// <summary>
			/// Create a new DirectoryListing instance and precompile the string-encoded
			/// representation that we'll use rather than some long-hand serialization
			/// scheme.
			/// </summary>
			public DirectoryListing(string name, string listing, int flags)
			{
				this._name = name;
				this._listing = listing;
				this._flags = flags;
				// The encoded form is built once, for example "DirectoryListing [Name=A]
				// [Listing=B] [Flags=3]"; Parse reads it back.
				this._encodedString = string.Format(
					"DirectoryListing [Name={0}] [Listing={1}] [Flags={2:x}]",
					this._name, this._listing, this._flags);
			}

			#endregion

			#region Properties

			public string Name
			{
				get { return _name ; }
			}

			public string Listing
			{
				get { return _listing ; }
			}

			public int Flags
			{
				get { return _flags ; }
			}

			#endregion

			#region Methods

			public override string ToString()
			{
				return _encodedString;
			}

			/// <summary>
			/// Construct a new DirectoryListing instance from its string-encoded representation
			/// </summary>
			/// <exception cref="System.InvalidCastException"></exception>
			public DirectoryListing Parse(string encodedString)
			{
				return Parse(encodedString, true);
			}

			private static readonly System.Text.RegularExpressions.Regex _parser 
				= new System.Text.RegularExpressions.Regex(@"\[(\w*)=([^\[\]]*)\]");

			/// <summary>
			/// Fetch and interpret various attributes of this node
			/// </summary>
			/// <exception cref="System.InvalidCastException"></exception>
			public static DirectoryListing Parse(string encodedString, bool throwOnError)
			{
				// Only the first 14 characters are compared, case-insensitively, so the text only
				// has to start with "DirectoryListing".
				if ( 0 != string.Compare(encodedString, 0, "DirectoryListing", 0, 14, true) )
				{
					if (throwOnError)
						throw new InvalidCastException("This string cannot be parsed as a DirectoryListing");

					return null;
				}

				System.Text.RegularExpressions.MatchCollection attributes;
				try
				{
					attributes = _parser.Matches(encodedString);
				}
				catch
				{
					if (throwOnError)
						throw;

					return null;
				}

				string name = null;
				string listing = null;
				int flags = 0;

				foreach(System.Text.RegularExpressions.Match match in attributes)
				{
					string attrname = match.Groups[1].Value;
					if (attrname == null)
						continue;

					string token = match.Groups[2].Value;
					// An empty value counts as absent. A flags value of null makes Convert.ToInt32
					// return 0.
					if (token != null && token.Length == 0)
						token = null;

					switch(attrname.ToLower())
					{
					case "name":
						name = token;
						break;

					case "listing":
						listing = token;
						break;

					case "flags":
						try
						{
							flags = Convert.ToInt32(token, 16);
						}
						catch
						{
							if (throwOnError)
								throw;

							return null;
						}
						break;
					}

					// The check runs after each attribute, so Name must come first in the string.
					// A string with no attributes at all skips the check and yields a listing with
					// a null name.
					if (name == null)
					{
						if (throwOnError)
							throw new InvalidCastException("Name is a required value for a DirectoryListing");

						return null;
					}
				}

				return new DirectoryListing(name, listing, flags);
			}

			public static DirectoryListing[] ReadFromXml(XmlElement xmlRoot, string defaultFlags)
			{
				if( xmlRoot == null )
					return null;

				//-- Find our nodes and parse them into the ArrayList
				System.Collections.ArrayList al = 
					new System.Collections.ArrayList( xmlRoot.ChildNodes.Count );

				foreach( XmlNode node in xmlRoot.ChildNodes )
				{
					if( node.NodeType != XmlNodeType.Element || node.LocalName != "listing" )
						continue;

					ServiceFlags flags = ServiceFlags.None;

					//-- Fetch configurable attributes of this node...
					string strName	= XmlDocumentUtilities.GetAttribute(node, "name", "");
					string strValue = XmlDocumentUtilities.GetAttribute(node, "value", "");
					// Flags are '|'-separated ServiceFlags names, for example "Local|Remote", and
					// default to defaultFlags.
					string strFlags = XmlDocumentUtilities.GetAttribute(node, "flags", defaultFlags);

					//-- Interpret the flags which are '|'-delimited
					flags = DirectoryListing.ParseServiceFlags(strFlags);

					// Elements with no name are skipped. A missing value becomes an empty listing.
					if( strName.Length == 0 )
						continue;

					//-- Now, add a new DirectoryListing instance to the list
					al.Add( new DirectoryListing(strName, strValue, (int) flags) );
				}

				return (DirectoryListing[]) al.ToArray( typeof(DirectoryListing) );
			}

			public static ServiceFlags ParseServiceFlags(string strFlags)
			{
				ServiceFlags flags = ServiceFlags.None;
				// A null flags string throws here. Names that are unknown or blank are ignored, so
				// "Local|Bogus" gives Local and an all-unknown string gives None.
				string [] arrFlags = strFlags.Split('|');
				foreach(string strFlag in arrFlags)
				{
					try
					{
						flags |= (ServiceFlags) Enum.Parse(typeof(ServiceFlags), strFlag.Trim(), true);
					}
					catch
					{}
				}
				return flags;
			}

			#endregion
		}

		#endregion
	}

	#endregion

	#region Service Directory Interface

	public interface IServiceDirectory
	{
		/// <summary>
		/// Find a matching service with this security token, name and service flags
		/// </summary>
		/// <param name="securitytoken">Token to use to qualify a successful lookup</param>
		/// <param name="servicename">Service name to find</param>
		/// <param name="serviceflags">Service flags, of type ServiceFlags, which will be matched via &amp; ops with each target</param>
		/// <returns>A single, matching service</returns>
		string FindListing(string securitytoken, string servicename, int serviceflags );

		/// <summary>
		/// Find all service with this security token, name and service flags
		/// </summary>
		/// <param name="securitytoken">Token to use to qualify a successful lookup</param>
		/// <param name="servicename">Service name to find</param>
		/// <param name="serviceflags">Service flags, of type ServiceFlags, which will be matched via &amp; ops with each target</param>
		/// <returns>All matching services</returns>
		string[] FindListings( string securitytoken, string servicename, int serviceflags );

		/// <summary>
		/// Ping back on the setup and health of this service
		/// </summary>
		string Ping( string echo );

		/// <summary>
		/// Ping back on the setup and health of this service
		/// </summary>
		byte[] Ping( byte[] echo );
	}

	#endregion

	#region Service Flags Enumeration

	/// <summary>
	/// Flags describing the availability of the configured service directories.
	/// </summary>
	[Flags]
	public enum ServiceAvailability
	{
		/// <summary>
		/// No code here sets these flags; Services.Availability only reports them.
		/// </summary>
		None		= 0,

		/// <summary>
		/// In an offline mode, we will take steps to disable channels which could connect to remote services
		/// which could cause the process to hang.
		/// </summary>
		Offline		= 1,
		
		/// <summary>
		/// In an online mode, steps are taken to enable remote requests that may take a long time to respond.
		/// </summary>
		Online		= 2
	}

	/// <summary>
	/// Flags useful for notation of the type of services that this listing is intended to represent.
	/// </summary>
	[Flags]
	public enum ServiceFlags
	{
		/// <summary>
		/// Listings are matched by AND-ing their flags with the requested ones, so a request for
		/// None matches nothing.
		/// </summary>
		None		= 0,

		/// <summary>
		/// A service that runs that represents its data and whose logic is suitable for local use.
		/// </summary>
		Local		= 1,

		/// <summary>
		/// A service that runs that represents its data and whose logic should be used remotely within a same, local network.
		/// </summary>
		Remote		= 2,

		/// <summary>
		/// A site representing, at its simplest, a data access layer that should be instantiated as remote but be wired to another remote service 
		/// that actually contains the data.  Used to support access to data servers that should not be otherwise exposed publically
		/// but services that maintain data and still offer the facility to query their resources.
		/// </summary>
		Relay		= 4,

		/// <summary>
		/// Represents a universal, read logic and data only interface that should be accessible only within the local
		/// data centre.  That is, it is meant to connect directly to the geographically 'nearest' Master data store.
		/// </summary>
		Master		= 8,
		
		/// <summary>
		/// Represents an interface rather than an implementation, this service flag is used to ensure that a service is 
		/// queryied for its class only, not for its existance as a data maintainance point or process.
		/// </summary>
		Interface	= 16,
		
		/// <summary>
		/// Used to represent any listing
		/// </summary>
		Any			= 0xffff
	};

	#endregion
}
