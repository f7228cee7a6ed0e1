/*
 * Holds a user's identity and session fields packed into one encrypted token string. It decodes
 * the token lazily on the first property read and encrypts it again when Token is read after a
 * change. Fields are joined with '|' in the slot order given by the IDX constants, with three
 * random slots mixed in. Refresh and Fork reach a security service that is found by reflection at
 * run time. When that service reports an expired session, SessionExpired handlers may supply a new
 * login through SessionExpiredEventArgs.NewSession, which swaps the new token into the existing
 * context.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using System.Reflection;
using System.Threading;
using MIROTOR.Library.Diagnostics;
using MIROTOR.Library.Cryptography;

namespace MIROTOR.TelsaRio
{
	/// <summary>
	/// Security context carried in an encrypted token
	/// </summary>
	[Serializable()]
	public sealed class SecurityContext : Context, ISerializable
	{
		/// <summary>
		/// Slot positions in the '|'-separated plaintext; Token writes by these indices and
		/// DecodeString and the getters read by them, so reordering them makes tokens encoded
		/// before the change decode into the wrong fields.
		/// </summary>
		private const int IDX_USERID = 0;
		private const int IDX_USERNAME = 1;
		private const int IDX_UTCOFFSET = 2;
		private const int IDX_CULTURE = 3;
		private const int IDX_RANDOM_1 = 4;
		private const int IDX_CONTACTID = 5;
		private const int IDX_FULLNAME = 6;
		private const int IDX_RANDOM_2 = 7;
		private const int IDX_AUTHORITY = 8;
		private const int IDX_ROLES = 9;
		private const int IDX_RANDOM_3 = 10;
		private const int IDX_LOGINSTAMP = 11;
		private const int IDX_SESSIONTYPE = 12;
		private const int IDX_SESSIONID = 13;
		private const int IDX_REFRESHSTAMP = 14;
		/// <summary>
		/// Length of the slot array; it must stay one past the highest index.
		/// </summary>
		private const int IDX_COUNT = 15;

		#region Token Related Static Utilities
		/// <summary>
		/// Reflection handles shared by RefreshSession and ForkSession and guarded by the type
		/// lock; _initialized makes the type lookup run once, so if the interface type is not
		/// found, refresh returns and fork returns null from then on.
		/// </summary>
		private static bool _initialized = false;
		private static Type _interface = null;
		private static MethodInfo _refreshMethod = null;
		private static MethodInfo _forkMethod = null;
		/// <summary>
		/// Skips null contexts and negative user ids, including Guest's -1.
		/// </summary>
		private static void RefreshSession(SecurityContext context)
		{
			if ( context == null || context.UserId < 0 )
				return;
			// Zero-timeout wait: if another thread is already refreshing this context, this call
			// returns at once instead of waiting.
			if ( ! context.refreshSessionLock.WaitOne(0, true) )
				return;
			try
			{
				string sessionId;
				DateTime lastRefreshed;
				lock ( context )
				{
					// Decode to initialize session id
					context.DecodeString();
					sessionId = context.SessionId;
					lastRefreshed = new DateTime(context.refreshStamp);
				}
				TimeSpan span = DateTime.UtcNow.Subtract(lastRefreshed);
				// The service is called only when at least 20 minutes have passed since the
				// refresh stamp; for example, a stamp 12 minutes old returns here with no service
				// call.
				if ( span.TotalMinutes < 20 )
					return;
				if ( sessionId == null || sessionId.Length == 0 )
					throw new ApplicationException("Attempted to refresh an invalid session id.");
				object securityServiceInstance = null;
				lock ( typeof(SecurityContext) )
				{
					if ( ! _initialized )
					{
						_initialized = true;
						_interface = Type.GetType("MIROTOR.TelsaRio.Security.ISecurityService");
					}
					if ( _interface == null )
						return;
					if ( _refreshMethod == null )
						_refreshMethod = _interface.GetMethod("RefreshSession");
					// The service is requested with a new Guest context, not with the context
					// being refreshed.
					securityServiceInstance = Services.RequestInterface(Guest, _interface);
					if ( securityServiceInstance == null )
						return;
				}
				bool retry = false;
				int retryCount = 0;
				do
				{
					retry = false;
					try
					{
						lock ( context )
						{
							// The service returns the new refresh time; clearing encryptedData
							// makes the next Token read encrypt again, so the new token carries
							// the new stamp.
							lastRefreshed = (DateTime) _refreshMethod.Invoke(securityServiceInstance, new object[] { sessionId });
							context.encryptedData = null;
							context.refreshStamp = lastRefreshed.Ticks;
						}
					}
					catch ( Exception e )
					{
						Exception ex = Exceptions.RipInnerException(e);
						// Matched by simple type name only, so any exception type named
						// SessionExpiredException qualifies.
						if ( ex.GetType().Name == "SessionExpiredException" )
						{
							SessionExpiredEventArgs sessionExpiredEventArgs = new SessionExpiredEventArgs(context, ex);
							OnSessionExpired(sessionExpiredEventArgs);
							// If no handler called NewSession or set LoginRefreshed, the expiry is
							// rethrown; otherwise the loop ends with no retry.
							if ( ! sessionExpiredEventArgs.LoginRefreshed )
								throw ex;
						}
						else
						{
							System.Diagnostics.Trace.WriteLine(ex.ToString());
							// Other failures are traced and retried, and the third failure is
							// rethrown, so the service is called at most three times.
							retry = true;
							retryCount++;
							if ( retryCount == 3 )
								throw ex;
						}
					}
				} while ( retry && retryCount < 3 );
			}
			finally
			{
				// Reached only after WaitOne succeeded, because the try block starts after it.
				context.refreshSessionLock.ReleaseMutex();
			}
		}
		private static SessionExpiredEventHandler _sessionExpired = null;
		/// <summary>
		/// Event raised when a session expires.
		/// </summary>
		public static event SessionExpiredEventHandler SessionExpired { add { lock ( typeof(SecurityContext) ) { _sessionExpired += value; } } remove { lock ( typeof(SecurityContext) ) { _sessionExpired -= value; } } }
		/// <summary>
		/// Copies the handler list under the type lock and invokes it outside the lock; the sender
		/// is null, and an exception from one handler is traced and does not stop the others.
		/// </summary>
		private static void OnSessionExpired(SessionExpiredEventArgs e)
		{
			Delegate[] handlers = null;
			lock ( typeof(SecurityContext) )
			{
				if ( _sessionExpired != null )
					handlers = _sessionExpired.GetInvocationList();
			}
			if ( handlers != null && handlers.Length > 0 )
			{
				object[] args = new object[] { null, e };
				for ( int i = 0; i < handlers.Length; i++ )
					try
					{
						handlers[i].DynamicInvoke(args);
					}
					catch ( Exception ex )
					{
						System.Diagnostics.Trace.WriteLine(ex.ToString());
					}
			}
		}
		/// <summary>
		/// Returns the context itself for null or negative ids and null when the interface or
		/// service can't be obtained. Otherwise it returns the service result cast to
		/// SecurityContext, which is null for any other type. The service is requested with this
		/// context, and the call runs while holding the type lock.
		/// </summary>
		private static SecurityContext ForkSession(SecurityContext context)
		{
			if ( context == null || context.UserId < 0 )
				return context;
			lock ( typeof(SecurityContext) )
			{
				if ( ! _initialized )
				{
					_initialized = true;
					_interface = Type.GetType("MIROTOR.TelsaRio.Security.ISecurityService");
				}
				if ( _interface != null )
				{
					if ( _forkMethod == null )
						_forkMethod = _interface.GetMethod("ForkSession");
					object serviceObj = Services.RequestInterface(context, _interface);
					if ( serviceObj != null )
					{
						try
						{
							return _forkMethod.Invoke(serviceObj, new object[] { context }) as SecurityContext;
						}
						catch ( Exception e )
						{
							throw Exceptions.RipInnerException(e);
						}
					}
				}
			}
			return null;
		}
		#endregion

		#region Static Data and Methods
		/// <summary>
		/// Query for determining whether the context is for the Guest user.
		/// </summary>
		public static bool IsGuest(SecurityContext context)
		{
			// Compares with -1, the id the Guest property assigns; this decodes the token as a
			// side effect and throws on a null context.
			return context.UserId == -1;
		}
		/// <summary>
		/// One crypter shared by all instances; every Encrypt and Decrypt call locks on it.
		/// </summary>
		private static readonly SymmetricCrypter scrypt = SymmetricCrypter.Create(SymmetricCrypters.RC2, "YOUR_ENCRYPTION_KEY", "YOUR_ENCRYPTION_SALT"); 
		private static Random rg = new Random();
		private string GenerateRandom()
		{
			lock ( rg )
			{
				// Text of a number from 0 to 999999998; rg is locked because Random is not
				// thread-safe.
				return rg.Next(999999999).ToString();
			}
		}
		/// <summary>
		/// Decrypts once and then clears encryptedData, so later calls do nothing until a new token
		/// is set; only the session slots are parsed here, and the getters parse the rest on first
		/// read.
		/// </summary>
		private void DecodeString()
		{
			string plainText = null;
			if ( encryptedData != null )
			{
				lock ( scrypt )
				{
					scrypt.Decrypt(encryptedData, out plainText);
				}
				// Field values must not contain '|', or every later slot shifts.
				preparedData = plainText.Split('|');
				this.prepared = true;
				sessionType = int.Parse(preparedData[IDX_SESSIONTYPE]);
				sessionId = preparedData[IDX_SESSIONID];
				refreshStamp = long.Parse(preparedData[IDX_REFRESHSTAMP]);
				encryptedData = null;
			}
		}
		/// <summary>
		/// Guest user context
		/// </summary>
		public static SecurityContext Guest
		{
			get
			{
				// Built field by field with no token, so DecodeString does nothing and the getters
				// return these values; each read returns a new instance.
				SecurityContext context = new SecurityContext();
				context.userName = "Guest";
				context.fullName = "Guest";
				context.userId = -1;
				context.authority = null;
				context.roleList = new string[0];
				context.loginStamp = -1;
				context.sessionType = 0;
				context.sessionId = null;
				context.refreshStamp = -1;
				return context;
			}
		}
		#endregion
		#region Instance Data and Methods

		#region Instance Data

		// Token Management data
		private bool prepared = false;
		/// <summary>
		/// Filled either by decoding or by the first Token build; prepared records that the
		/// identity slots are filled.
		/// </summary>
		private string[] preparedData = new string[IDX_COUNT];
		private string encryptedData = null;
		/// <summary>
		/// Per-instance mutex that lets only one thread refresh a given context at a time.
		/// </summary>
		private Mutex refreshSessionLock = new Mutex(false);
		
		// Cache data
		private int userId = -99;
		private string userName = null;
		/// <summary>
		/// Like userId and contactId, a value at or below -99 marks an int not yet parsed from
		/// preparedData, and a null marks a string not yet parsed.
		/// </summary>
		private int utcOffset = -99;
		private string culture = null;
		private int contactId = -99;
		private string fullName = null;
		private string authority = null;
		private string[] roleList = null;
		private long loginStamp = DateTime.MinValue.Ticks;
		private int sessionType = 0;
		private string sessionId = null;
		private long refreshStamp = DateTime.MinValue.Ticks;

		#endregion

		#region Serialization
		/// <summary>
		/// Constructs an empty context.
		/// </summary>
		private SecurityContext() { }
		/// <summary>
		/// Constructs a context using token string.
		/// </summary>
		public SecurityContext(string token)
		{
			// Only stores the token; decryption waits for the first property read.
			encryptedData = token;
		}
		/// <summary>
		/// Constructs a context from serialized resource.
		/// </summary>
		private SecurityContext(SerializationInfo info, StreamingContext context)
		{
			encryptedData = info.GetString("token");
		}
		/// <summary>
		/// Serializes the context as its token.
		/// </summary>
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// Only the token is serialized, so the deserialized copy decodes it on demand, like
			// one built from a token string.
			info.AddValue("token", Token);
		}
		#endregion
		/// <summary>
		/// Token string representing the current context information.
		/// </summary>
		public string Token
		{
			// Returns the stored token if present. Otherwise it fills the identity slots once,
			// rewrites the session and random slots each time, and encrypts, so two encodings of
			// the same data differ.
			get
			{
				string plainText;
				lock (this)
				{
					if ( encryptedData == null )
					{
						if ( ! prepared )
						{
							preparedData[IDX_USERID] = userId.ToString();
							preparedData[IDX_UTCOFFSET] = utcOffset.ToString();
							preparedData[IDX_CULTURE] = culture;
							preparedData[IDX_USERNAME] = userName;
							preparedData[IDX_CONTACTID] = contactId.ToString();
							preparedData[IDX_FULLNAME] = fullName;
							preparedData[IDX_AUTHORITY] = authority;
							preparedData[IDX_LOGINSTAMP] = loginStamp.ToString();
							// Roles are joined with '$'; an empty or null list is written as an
							// empty string, which Roles reads back as an empty array.
							if ( roleList != null && roleList.Length > 0 )
								preparedData[IDX_ROLES] = String.Join("$", roleList);
							else
								preparedData[IDX_ROLES] = "";
							prepared = true;
						}
						preparedData[IDX_SESSIONTYPE] = sessionType.ToString();
						preparedData[IDX_SESSIONID] = sessionId;
						preparedData[IDX_REFRESHSTAMP] = refreshStamp.ToString();
						preparedData[IDX_RANDOM_1] = GenerateRandom();
						preparedData[IDX_RANDOM_2] = GenerateRandom();
						preparedData[IDX_RANDOM_3] = GenerateRandom();
						plainText = String.Join("|", preparedData);
						lock ( scrypt )
						{
							scrypt.Encrypt(plainText, out encryptedData);
						}
					}
					return encryptedData;
				}
			}
		}
		/// <summary>
		/// Used internally for refreshing token.
		/// </summary>
		internal void RefreshToken(string tokenString)
		{
			// Called by SessionExpiredEventArgs.NewSession to move a new login into this instance.
			lock ( this )
			{
				encryptedData = tokenString;
				// The cached fields belong to the old token and are read again from the new one.
				userId = -99;
				userName = null;
				utcOffset = -99;
				culture = null;
				contactId = -99;
				fullName = null;
				authority = null;
				roleList = null;
			}
		}
		/// <summary>
		/// uid
		/// </summary>
		public int UserId
		{
			get
			{
				lock ( this )
				{
					DecodeString();
					// int.Parse throws if the slot is not a valid integer.
					if ( userId <= -99 )
						userId = Int32.Parse(preparedData[IDX_USERID]);
					return userId;
				}
			}
		}
		/// <summary>
		/// utc offset
		/// </summary>
		public int UtcOffset
		{
			get
			{
				lock ( this )
				{
					DecodeString();
					if ( utcOffset <= -99 )
						utcOffset = Int32.Parse(preparedData[IDX_UTCOFFSET]);
					return utcOffset;
				}
			}
		}
		/// <summary>
		/// culture
		/// </summary>
		public string Culture
		{
			get
			{
				lock ( this )
				{
					DecodeString();
					if ( culture == null )
						culture = preparedData[IDX_CULTURE];
					return culture;
				}
			}
		}
		/// <summary>
		/// session type
		/// </summary>
		public MIROTOR.TelsaRio.SessionType SessionType
		{
			get
			{
				lock ( this )
				{
					DecodeString();
					return (SessionType) sessionType;
				}
			}
		}
		/// <summary>
		/// session id
		/// </summary>
		public string SessionId
		{
			get
			{
				lock ( this )
				{
					DecodeString();
					// DecodeString sets the session fields directly, so no lazy parse is needed
					// here.
					return sessionId;
				}
			}
		}
		/// <summary>
		/// login name
		/// </summary>
		public string UserName
		{
			get
			{
				lock ( this )
				{
					DecodeString();
					if ( userName == null )
						userName = preparedData[IDX_USERNAME];
					return userName;
				}
			}
		}
		/// <summary>
		/// contact id
		/// </summary>
		public int ContactId
		{
			get
			{
				lock ( this )
				{
					DecodeString();
					if ( contactId<= -99 )
						contactId = Int32.Parse(preparedData[IDX_CONTACTID]);
					return contactId;
				}
			}
		}
		/// <summary>
		/// full name
		/// </summary>
		public string FullName
		{
			get
			{
				lock ( this )
				{
					DecodeString();
					if ( fullName == null )
						fullName = preparedData[IDX_FULLNAME];
					return fullName;
				}
			}
		}
		public string Authority
		{
			get
			{
				lock ( this )
				{
					DecodeString();
					if ( authority == null )
						authority = preparedData[IDX_AUTHORITY];
					return authority;
				}
			}
		}
		public string[] Roles
		{
			get
			{
				lock ( this )
				{
					DecodeString();
					// A null roles slot is treated the same as an empty one.
					if ( roleList == null )
					if ( preparedData[IDX_ROLES] != null && preparedData[IDX_ROLES].Length > 0 )
						roleList = preparedData[IDX_ROLES].Split('$');
					else
						roleList = new string[0];
					return roleList;
				}
			}
		}
		public void Refresh()
		{
			// May throw the session-expiry exception, or the third failure in a row, from
			// RefreshSession.
			RefreshSession(this);
		}
		public SecurityContext Fork()
		{
			// May return this same context for negative ids, or null when no service is available.
			return ForkSession(this);
		}
		#endregion
	}
	/// <summary>
	/// Session Expired Event Args
	/// </summary>
	public class SessionExpiredEventArgs : EventArgs
	{
		private readonly Exception _exception;

		private readonly SecurityContext _expiredContext;

		/// <summary>
		/// Set by NewSession or directly by a handler; RefreshSession rethrows the expiry if this
		/// is still false after all handlers run.
		/// </summary>
		private bool _loginRefreshed = false;

		public SessionExpiredEventArgs(SecurityContext expiredContext, Exception exception)
		{
			_expiredContext	= expiredContext;
			_exception = exception;
		}
		public SecurityContext ExpiredContext { get { return _expiredContext; } }
		public Exception Exception { get { return _exception; } }
		public bool LoginRefreshed
		{
			get { return _loginRefreshed; }
			set { _loginRefreshed = value; }
		}
		public void NewSession(SecurityContext newContext)
		{
			// Replaces the expired context's token in place, so code holding that instance sees
			// the new login.
			_expiredContext.RefreshToken(newContext.Token);
			_loginRefreshed = true;
		}
	}
}
