/*
 * Carries the outcome that DataProxyBase.WaitForComplete returns.
 */
using System;

namespace MIROTOR.Library.IO
{
	public class DataProxyResult
	{
		public readonly bool TimedOut;
		public readonly bool Aborted;
		public readonly Exception LastError;

		internal DataProxyResult(bool timedOut, bool aborted, Exception lastError)
		{
			this.TimedOut = timedOut;
			this.Aborted = aborted;
			this.LastError = lastError;
		}

		/// <summary>
		/// True only if the wait did not time out, no abort happened and no error was recorded.
		/// </summary>
		public bool Completed
		{
			get { return !this.TimedOut && !this.Aborted && this.LastError == null; }
		}
	}
}
