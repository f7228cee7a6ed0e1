using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace MIROTOR.Library.IO
{
	/// <summary>
	/// DataProxyClosedException is raised when you try to read from
	/// a closed DataProxy.
	/// </summary>
	[Serializable()]
	public class DataProxyClosedException : ApplicationException
	{
		/// <summary>
		/// Every constructor passes a message to ApplicationException; DataProxyBase.Read throws
		/// this one when a proxy is already closed.
		/// </summary>
		public DataProxyClosedException() : base("This proxy has been closed")
		{
		}

		public DataProxyClosedException(string message) : base(message)
		{
		}

		public DataProxyClosedException(string message, Exception innerException) : base(message, innerException)
		{

		}


		// Must define a Serializable constructor
		protected DataProxyClosedException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

	}
}
