using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace MIROTOR.Library.IO
{
	/// <summary>
	/// AbortTransferException is raised when the
	/// DataProxyBase.Abort method has been called.
	/// </summary>
	[Serializable()]
	public class AbortTransferException : ApplicationException
	{
		/// <summary>
		/// Every constructor passes a message to ApplicationException, so Message is never empty;
		/// this one uses the fixed text also raised by DataProxyBase.Read after Abort.
		/// </summary>
		public AbortTransferException() : base("This transfer has been aborted.")
		{
		}

		public AbortTransferException(string message) : base(message)
		{
		}

		public AbortTransferException(string message, Exception innerException) : base(message, innerException)
		{

		}


		// Must define a Serializable constructor
		protected AbortTransferException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

	}
}
