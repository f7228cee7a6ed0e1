/*
 * Turns exceptions into forms that can cross a serialization boundary. EnsureSerializable checks
 * the exception and its whole InnerException chain, and returns it unchanged if every type is
 * serializable. Otherwise it builds a wrapper that keeps the message, HelpLink and Source. The
 * wrapper's constructor calls EnsureSerializable again on the inner exception, so the whole chain
 * gets wrapped.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace MIROTOR.TelsaRio
{
	public class Exceptions
	{
		private Exceptions() {}

		/// <summary>
		/// Only exact TargetInvocationException instances are unwrapped. For example,
		/// TIE(TIE(IOException)) yields the IOException, while a TIE with no inner exception comes
		/// back as is.
		/// </summary>
		public static Exception RipInnerException(Exception e)
		{
			// Strip off any reflection exception wrappers
			while (e.GetType() == typeof(TargetInvocationException) && e.InnerException != null)
				e = e.InnerException;
			return e;
		}

		public static Exception EnsureSerializable(Exception x)
		{
			// A null input counts as serializable, so null comes back unchanged.
			if (IsExceptionSerializable(x))
				return x;
			// The wrapper keeps the ApplicationException or system branch of the original, but not
			// its exact type.
			if (x is ApplicationException)
				return new InnerApplicationException(x);
			return new InnerSystemException(x);
		}

		public static bool IsExceptionSerializable(Exception x)
		{
			if (x == null)
				return true;

			if (!x.GetType().IsSerializable)
				return false;

			return IsExceptionSerializable(x.InnerException);
		}
	}

	[Serializable]
	public class InnerSystemException : Exception
	{
		public InnerSystemException(Exception x) : this(x.Message, x.InnerException)
		{
			HelpLink = x.HelpLink;
			Source   = x.Source;
		}

		protected InnerSystemException(string message) : base(message)
		{}

		/// <summary>
		/// This recursion through EnsureSerializable is what makes the wrapper's entire inner chain
		/// serializable.
		/// </summary>
		protected InnerSystemException(string message, Exception innerException)
			: base(message, Exceptions.EnsureSerializable(innerException))
		{}

		protected InnerSystemException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{}
	}

	[Serializable]
	public class InnerApplicationException : ApplicationException
	{
		public InnerApplicationException(Exception x) : this(x.Message, x.InnerException)
		{
			HelpLink = x.HelpLink;
			Source   = x.Source;
		}

		protected InnerApplicationException(string message) : base(message)
		{}

		protected InnerApplicationException(string message, Exception innerException)
			: base(message, Exceptions.EnsureSerializable(innerException))
		{}

		protected InnerApplicationException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{}
	}
}
