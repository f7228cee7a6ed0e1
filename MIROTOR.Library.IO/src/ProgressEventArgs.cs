using System;

namespace MIROTOR.Library.IO
{
	public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);

	/// <summary>
	/// This carries the stream position and length at the time Read was called.
	/// </summary>
	public class ProgressEventArgs : EventArgs
	{
		private long _step;
		private long _total;
		
		public ProgressEventArgs(long step, long total)
		{
			this._step = step;
			this._total = total;
		}

		/// <summary>
		/// Returns the number of bytes read.
		/// </summary>
		public long Step
		{
			get 
			{
				return this._step;
			}
		}

		/// <summary>
		/// Returns the number of bytes in the stream.
		/// </summary>
		public long Total
		{
			get 
			{
				return this._total;
			}
		}

		/// <summary>
		/// Returns the % number of bytes in the stream.
		/// </summary>
		public int Percent
		{
			get
			{
				// A zero-length total gives 0 rather than a division by zero.
				if (this._total != 0)
				{
					// The value is truncated, not rounded: 14335 of 28672 gives 49, not 50.
					int result = (int) ((double) this._step / (double) this._total * 100d);
					return result;
				}

				return 0;
			}
		}

		/// <summary>
		/// Returns a flag indicating that the stream has been completely read.
		/// </summary>
		public bool Complete
		{
			get 
			{
				// This is true only on the end-of-stream report, or for any report on a
				// zero-length stream.
				return this._step == this._total;
			}
		}
	}
}
