using System;
using System.Diagnostics;
using System.Collections;
using System.Runtime.Serialization;
using System.Threading;

namespace MIROTOR.TelsaRio
{
	/// <summary>
	/// TelsaRio.Context  An abstract class, it defines the behavior of an environment context for business operations.
	/// Some common Context classes, like <see cref="CallContext"/> and <see cref="SecurityContext"/>, are examples
	/// of concrete subclasses of the Context.
	/// </summary>
	/// <remarks>
	/// The design of the Context class is inspired by the Composite Pattern, hence the this[] indexer.
	/// The this[] indexer effectively implements a type-based composite search.  It allows easy lookup of a specific
	/// context within a context subtree.
	/// </remarks>
	[Serializable]
	public abstract class Context : IDisposable
	{
		public Context()
		{}

		/// <summary>
		/// Recommended cleanup interface, should be at the end of the using block.
		/// </summary>
		public virtual void Dispose()
		{}

		/// <summary>
		/// This search the context type subtree looking for the context of the specified type.
		/// </summary>
		/// <param name="contextType"></param>
		/// <returns></returns>
		public virtual Context this[Type contextType]
		{
			get
			{
				if (this.GetType() == contextType || this.GetType().IsSubclassOf(contextType))
					return this;
				else
					return null;
			}
		}
	}


	/// <summary>
	/// TelsaRio.CallContext. An interceptor for a business call invocation.
	/// An instance of this class is used as a container for all information necessary to perform consistent calls
	/// across our object model.
	/// </summary>
	[Serializable]
	public class CallContext : Context, ISerializable
	{
		/// <summary>
		/// Constructor for the context that captures information about the origination of the call.
		/// </summary>
		public CallContext() : this(SecurityContext.Guest)
		{}

		/// <summary>
		/// Constructor for the context that captures information about the origination of the call.
		/// </summary>
		/// <param name="sContext">The security context that will be injected into the call.</param>
		public CallContext(SecurityContext sContext)
		{
			if (sContext != null)
				sContext.Refresh();			// Refresh the context to be safe (no preview).

			// A fresh id is made even when forking, so the origination table never sees the same
			// key from two live contexts.
			instanceId = GenerateInstanceId();
			trackingId = instanceId;		// This will be the same as the instanceId for the first context in a call chain.
			depth = 0;						// Depth says this is start of the call chain.
			originatingMachineName = Process.MachineName;
			originatingProcessName = Process.ApplicationName;
			securityContext = sContext;

			// Now, call our internal class OnBeginCall for additional processing.
			OnBeginCall(EventArgs.Empty);

			OriginationInfo originInfo = new OriginationInfo(securityContext, instanceId);
			lock (typeof(CallContext))
			{
				originationContexts.Add(instanceId, originInfo);
			}
			registered = true;
		}

		/// <summary>
		/// Fork a copy of an existing context to maintain some continuity of (1) the origination information, trackingId, and (2) the security information.
		/// </summary>
		/// <param name="context"></param>
		private CallContext(CallContext context)
		{
			// The source is locked so its extended properties cannot change while being copied;
			// Fork already holds this lock, and re-entry on the same thread is allowed.
			lock (context)				// Lock entire CallContext instance to avoid changes while we are cloning.
			{
				instanceId = GenerateInstanceId();
				trackingId = context.trackingId;
				// The fork keeps the tracking id so calls stay linked, but restarts depth as the
				// root of its own chain.
				depth = 0;							// This is a forked context, so it is in the root of a new call chain.
				originatingMachineName = Process.MachineName;
				originatingProcessName = Process.ApplicationName;
				// The source's property falls back to Guest when its field is still null.
				securityContext = context.SecurityContext.Fork();
				// Try to clone all the additional context information.
				if (context.extendedProperties != null)
				{
					foreach (string key in context.extendedProperties.Keys)
					{
						object v = context.extendedProperties[key];
						if (v != null)
						{
							// Cloneable values are copied so the fork and its source do not share
							// mutable state; other values stay shared by reference.
							ICloneable clonable = v as ICloneable;
							if (clonable != null)
								this.SetExtendedProperty(key, clonable.Clone());
							else
								this.SetExtendedProperty(key, v);				// Might not have worked well...
						}
					}
				}
			}

			OnBeginCall(EventArgs.Empty);

			OriginationInfo originInfo = new OriginationInfo(securityContext, instanceId);
			lock (typeof(CallContext))
			{
				originationContexts.Add(instanceId, originInfo);
			}
			registered = true;
		}

		/// <summary>
		/// Reaches the same Dispose as an explicit call; an explicit Dispose suppresses this so the
		/// call timer and registry entry are not handled twice.
		/// </summary>
		~CallContext()
		{
			this.Dispose();
		}


		#region ... Call tracking events ...

		private static string GenerateInstanceId()
		{
			// Machine name, process start time to the minute, and a process-wide counter, e.g.
			// "HOST1.202001011230.42"; the counter keeps ids unique within one process run.
			return string.Format("{0}.{1:yyyyMMddHHmm}.{2}", Process.MachineName, Process.StartupDateTime, Interlocked.Increment(ref callId));
		}

		/// <summary>
		/// This is the internal event handler for call begin, and allows us to encapsulate the behavior prior to invoking the external handler.
		/// </summary>
		/// <param name="e">Standard EventArgs.</param>
		protected virtual void OnBeginCall(EventArgs e)
		{
			// The invocation list is copied under the lock and invoked outside it, so a handler
			// that changes subscriptions cannot deadlock or alter the list mid-loop.
			Delegate[] delegates = null;
			lock (typeof(CallContext))
			{
				if (onBeginCall != null)
					delegates = onBeginCall.GetInvocationList();
			}

			if (delegates != null && delegates.Length > 0)
			{
				object[] args = { this, e };					// The event handler parameters (this, and EventArgs, respectively).
				// Each handler runs on its own so one failing subscriber does not stop the rest or
				// break context construction.
				for (int i = 0; i < delegates.Length; i++)		// Call them one by one to continue execution on exception.
				{
					try
					{
						delegates[i].DynamicInvoke(args);
					}
					catch(Exception ex)
					{
						Trace.WriteLine("Exception occurred during OnBeginCall!  " + ex.Message);
					}
				}
			}
		}


		/// <summary>
		/// BeginCall is raised on all business operations.  Registered publishers of this event will be able to receive
		/// notifications and take action based on the call informaton.
		/// </summary>
		public static event EventHandler BeginCall
		{
			add
			{
				lock (typeof(CallContext))
				{
					onBeginCall += value;
				}
			}
			remove
			{
				lock (typeof(CallContext))
				{
					onBeginCall -= value;
				}
			}
		}


		/// <summary>
		/// This is the internal event handler for the completing a call, and allows us to encapsulate the behavior prior to invoking the external handler.
		/// </summary>
		/// <param name="e">Standard EventArgs.</param>
		protected virtual void OnCompleteCall(EventArgs e)
		{
			// Same copy-then-invoke pattern as OnBeginCall.
			Delegate[] delegates = null;
			lock (typeof(CallContext))
			{
				if (onCompleteCall != null)
					delegates = onCompleteCall.GetInvocationList();
			}

			if (delegates != null && delegates.Length > 0)
			{
				object[] args = { this, e };					// The event handler parameters (this, and EventArgs, respectively).
				for (int i = 0; i < delegates.Length; i++)		// Call them one by one to continue execution on exception.
				{
					try
					{
						delegates[i].DynamicInvoke(args);
					}
					catch(Exception ex)
					{
						Trace.WriteLine("Exception occurred during OnCompleteCall!  " + ex.Message);
					}
				}
			}
		}


		/// <summary>
		/// CompleteCall is raised upon completion of all business operations.  Registered publishers of this event will be able to receive
		/// notifications and take action based on the call informaton.
		/// </summary>
		public static event EventHandler CompleteCall
		{
			add
			{
				lock (typeof(CallContext))
				{
					onCompleteCall += value;
				}
			}
			remove
			{
				lock (typeof(CallContext))
				{
					onCompleteCall -= value;
				}
			}
		}

		#endregion ... Call tracking events ...


		/// <summary>
		/// This assists the Context.this[] method.  It returns the security context when that type is requested, otherwise it defers to the base lookup.
		/// </summary>
		public override Context this[Type contextType]
		{
			get
			{
				// Locked so the lazy Guest assignment in SecurityContext is not raced.
				lock (this)
				{
					if (contextType == typeof(SecurityContext))
						return this.SecurityContext;

					return base[contextType];
				}
			}
		}


		/// <summary>
		/// A business object can obtain the current security context from the CallContext.
		/// </summary>
		public SecurityContext SecurityContext
		{
			get
			{
				lock (this)
				{
					if (securityContext == null)
						securityContext = SecurityContext.Guest;

					return securityContext;
				}

			}
		}


		/// <summary>
		/// A unique instance identifer for this context.
		/// </summary>
		public string InstanceId
		{
			get	{ return instanceId; }
		}


		/// <summary>
		/// An identifier to track calls within and across processes.
		/// </summary>
		public string TrackingId
		{
			get	{ return trackingId; }
		}


		/// <summary>
		/// Depth provides a sense of how deep in a call tree we are.
		/// </summary>
		public int Depth
		{
			get	{ return depth; }
		}


		/// <summary>
		/// Name of the machine where this calll originated.
		/// </summary>
		public string OriginatingMachineName
		{
			get	{ return originatingMachineName; }
		}

		/// <summary>
		/// Name of the process where this call originated.
		/// </summary>
		public string OriginatingProcessName
		{
			get	{ return originatingProcessName; }
		}


		/// <summary>
		/// Creates a forked copy of this call context.
		/// </summary>
		/// <returns></returns>
		public CallContext Fork()
		{
			lock (this)
			{
				return new CallContext(this);
			}
		}


		/// <summary>
		/// Retrieve a context property based on the key.  It can return null if the property does not exist.
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public object GetExtendedProperty(string key)
		{
			// Lookups use the same case-insensitive hashing as SetExtendedProperty, so "Key" and
			// "key" are the same entry.
			return extendedProperties == null ? null : extendedProperties[key];
		}


		/// <summary>
		/// Set an arbitrary name and value as the context's metadata.
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		public void SetExtendedProperty(string key, object value)
		{
			// Fork copies the table under the same lock.
			lock (this)
			{
				if (extendedProperties == null)
					extendedProperties = new Hashtable(CaseInsensitiveHashCodeProvider.Default, CaseInsensitiveComparer.Default);

				extendedProperties[key] = value;
			}
		}


		/// <summary>
		/// Clear out all extended properties in this CallContext.
		/// </summary>
		public void ClearExtendedProperties()
		{
			lock (this)
			{
				extendedProperties = null;
			}
		}

		#region ... Serialization support ...

		public CallContext(SerializationInfo info, StreamingContext context)
		{
			instanceId = info.GetString("instanceId");
			trackingId = info.GetString("trackingId");
			// GetObjectData wrote depth + 1, so this restores the sender's depth; the pair must be
			// changed together or depth drifts on every hop.
			depth = info.GetInt32("depth") - 1;						// Odd, decementing is deliberate to counter the incrementing in the ISerialize.GetObjectData().  First hop is zero depth.
			originatingMachineName = info.GetString("originatingMachineName");
			originatingProcessName = info.GetString("originatingProcessName");

			// A freshly deserialized instance always starts with a null securityContext, so the
			// first branch is the one taken here.
			if (securityContext == null)
				securityContext = new SecurityContext(info.GetString("securityContext"));
			else
				securityContext.RefreshToken(info.GetString("securityContext"));

			// If we're on the same appdomain... Attach the SecurityContext to the original instance of the server context object.
			lock (typeof(CallContext))
			{
				if (instanceId != null && originationContexts.Contains(instanceId))
				{
					OriginationInfo originInfo = originationContexts[instanceId] as OriginationInfo;
					if (originInfo.Context != null)
					{
						originInfo.Context.RefreshToken(securityContext.Token);
						securityContext = originInfo.Context;
					}
				}
			}
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("instanceId", instanceId);
			info.AddValue("trackingId", trackingId);
			// Paired with the decrement in the deserialization constructor; see there.
			info.AddValue("depth", depth + 1);						// Odd, incrementing is deliberate to counter the decrementing in the SerializationInfo ctor.  First hop is zero depth.
			info.AddValue("originatingMachineName", originatingMachineName);
			info.AddValue("originatingProcessName", originatingProcessName);
			// Only the token crosses the boundary, since the securityContext field is
			// NonSerialized; the property also falls back to Guest if it is null.
			info.AddValue("securityContext", this.SecurityContext.Token);
		}

		#endregion ... Serialization support ...


		/// <summary>
		/// Boilerplate: Standard object Equals method implementation for this context type.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			CallContext context = obj as CallContext;
			if (context != null)
				return instanceId.Equals(context.instanceId);
			else
				return false;
		}


		/// <summary>
		/// Boilerplate: Standard object GetHasCode method implementation.
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			return instanceId.GetHashCode();
		}


		/// <summary>
		/// Recommended dispose interface.  Be sure to call this as a last step in a using block.
		/// Be sure to use the interface version of this method to avoid finalization later.
		/// </summary>
		public override void Dispose()
		{
			try
			{
				GC.SuppressFinalize(this);
				// Only the first Dispose of a registered context finds its entry, so CompleteCall
				// is raised at most once per context even if the finalizer also runs.
				bool removed = false;

				lock (typeof(CallContext))
				{
					// A copy made by deserialization shares the id but not the entry, which stays
					// with the context that registered it.
					if (registered && instanceId != null && originationContexts.Contains(instanceId))
					{
						removed = true;
						OriginationInfo originInfo = originationContexts[instanceId] as OriginationInfo;
						if (originInfo != null)
						{
							originInfo.Dispose();
							originInfo = null;
						}
						originationContexts.Remove(instanceId);
					}
				}

				// Raised outside the type lock so handlers can subscribe, unsubscribe or create
				// contexts without deadlocking.
				if (removed)
					OnCompleteCall(EventArgs.Empty);
			}
			catch
			{
			}
		}

		protected static int callId = 0;
		/// <summary>
		/// Shared by every context in the process and guarded by the CallContext type lock; entries
		/// live from construction until Dispose.
		/// </summary>
		protected static Hashtable originationContexts = new Hashtable();

		// These are internal details for call tracking.
		protected string instanceId;
		protected string trackingId;
		protected int depth;
		protected string originatingMachineName;
		protected string originatingProcessName;

		/// <summary>
		/// Not serialized by the runtime; GetObjectData sends the token instead.
		/// </summary>
		[NonSerialized]
		protected SecurityContext securityContext = null;

		protected Hashtable extendedProperties = null;

		/// <summary>
		/// Set by the constructors that add this context to originationContexts.
		/// </summary>
		private bool registered = false;

		private static EventHandler onBeginCall = null;
		private static EventHandler onCompleteCall = null;


		private class OriginationInfo : IDisposable
		{
			public Library.Diagnostics.TraceTimer CallTimer;
			public SecurityContext Context;

			public OriginationInfo(SecurityContext securityContext, string instanceId)
			{
				Context = securityContext;
				// The timer starts at construction, so it measures the time from context creation
				// to Dispose.
				CallTimer = Library.Diagnostics.TraceTimer.Timer(string.Format("Call {0}", instanceId), true);
			}

			public void Dispose()
			{
				if (CallTimer != null)
				{
					CallTimer.Dispose();
					CallTimer = null;
				}

				if (Context != null)
					Context = null;
			}
		}
	}

}
