using System;
using System.Collections;
using System.Threading;

namespace MIROTOR.Library.IO
{
	/// <summary>
	/// DataProxyReader is meant to wrap up remote DataProxy
	/// objects as an abstraction to the WAN's unreliable nature.  Useful in SOAP
	/// Web Services where an I/O error in one read can appear as an infinite error
	/// to an inexperienced client, the DataProxyReader class will try to read
	/// the same chunk "RetryCount" times before raising an exception.
	/// </summary>
	public class DataProxyReader : IDataProxy
	{
		#region Static Methods
		/// <summary>
		/// An existing reader is returned as is, so a proxy is never wrapped twice and retries are
		/// not multiplied.
		/// </summary>
		public static DataProxyReader WrapDataProxyInReader(IDataProxy dataProxy)
		{
			if (dataProxy == null)
				throw new ArgumentNullException("dataProxy");

			if (dataProxy is DataProxyReader)
				return dataProxy as DataProxyReader;

			return new DataProxyReader(dataProxy);
		}

		public static int DefaultReadDelay
		{
			get
			{
				int result;

				lock (typeof(DataProxyReader))
				{
					result = _defaultReadDelay;
				}

				return result;
			}

			set
			{
				lock (typeof(DataProxyReader))
				{
					_defaultReadDelay = value;
				}
			}
		}

		/// <summary>
		/// This default applies only to readers created later, because each reader copies it into
		/// _readDelay in its field initializer.
		/// </summary>
		private static int _defaultReadDelay = 40;
		#endregion

		#region Private Members
		private IDataProxy _proxy;
		private bool _readProperties = false;
		private Hashtable _properties = null;
		/// <summary>
		/// Every operation makes at most this many attempts. A value of zero or less means no
		/// attempt is made.
		/// </summary>
		private int _retryCount = 3;
		private int _readDelay = DefaultReadDelay;

        #endregion

        #region Constructor
        public DataProxyReader(IDataProxy dataProxy)
		{
			if (dataProxy == null)
				throw new ArgumentNullException("dataProxy");

			_proxy = dataProxy;
		}

		#endregion
		#region Public Properties
		public int RetryCount
		{
			get { return _retryCount; }
			set { _retryCount = value; }
		}

		public int ReadDelay
		{
			get { return _readDelay; }
			set { _readDelay = value; }
		}

		#endregion
		#region Methods
		/// <summary>
		/// GetProperties returns the metadata dictionary for the proxy.
		/// </summary>
		public Hashtable GetProperties()
		{
			// Properties are cached after the first successful fetch and cleared again by
			// NextStream.
			if (!this._readProperties)
			{
				for (int i = 1; i <= this.RetryCount; i++)
				{
					try
					{
						this._properties = this._proxy.GetProperties();
						break;
					}
					catch (Exception)
					{
						// Earlier failures are ignored; only a failure on the last attempt reaches
						// the caller.
						if (i == this.RetryCount)
							throw;
					}
				}

				this._readProperties = true;
			}

			return this._properties;
		}

		/// <summary>
		/// Seek moves the wrapped proxy to the given position, retrying
		/// "RetryCount" times on failure.
		/// </summary>
		public void Seek (long position)
		{
			for (int i = 1; i <= this.RetryCount; i++)
			{
				try
				{
					this._proxy.Seek(position);
					break;
				}
				catch (NotSupportedException)
				{
					throw;
				}
				catch (ObjectDisposedException)
				{
					throw;
				}
				catch (Exception)
				{
					if (i == this.RetryCount)
						throw;

					continue;
				}
			}
		}

		/// <summary>
		/// Read reads up to "DefaultChunkSize" bytes from the stream into byte array.
		/// If the stream cannot read "DefaultChunkSize" bytes, the stream will return
		/// the number of bytes available.  At the end of the stream, Read will return
		/// null.  At this point, the stream has been closed and Close() does
		/// not need to be called.
		/// </summary>
		public byte[] Read()
		{
			return this.Read(DataProxyBase.DefaultChunkSize);
		}

		/// <summary>
		/// Read reads up to "size" bytes from the stream into byte array.
		/// If the stream cannot read up to "size" bytes, the stream will return
		/// the number of bytes available.  At the end of the stream, Read will return
		/// null.  At this point, the stream has been closed and Close() does
		/// not need to be called.
		/// </summary>
		public byte[] Read(int size)
		{
			byte[] result = null;

			for (int i = 1; i <= this.RetryCount; i++)
			{
				try
				{
					// The delay comes before every attempt, including the first, and spaces out
					// calls to the wrapped proxy.
					if (this.ReadDelay > 0)
					{
						Thread.Sleep(this.ReadDelay);
					}

					result = this._proxy.Read(size);
					// A null result means end of stream and is returned as a normal outcome, not
					// treated as a failure.
					break;
				}
				catch (NotSupportedException)
				{
					throw;
				}
				catch (ObjectDisposedException)
				{
					throw;
				}
				catch (AbortTransferException)
				{
					throw;
				}
				catch (DataProxyClosedException)
				{
					throw;
				}
				catch (Exception)
				{
					if (i == this.RetryCount)
						throw;

					continue;
				}
			}

			return result;
		}

		/// <summary>
		/// Closes the current stream and releases any locks and handles.
		/// </summary>
		public void Close()
		{
			// Every failure is swallowed. Calling Close again is harmless on DataProxyBase, which
			// returns early once closed.
			for (int i = 1; i <= this.RetryCount; i++)
			{
				try
				{
					this._proxy.Close();
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// NextStream performs the proxy specific implementation of closing the current
		/// stream and moving to the next stream.
		/// </summary>
		public bool NextStream()
		{
			bool result = false;

			for (int i = 1; i <= this.RetryCount; i++)
			{
				try
				{
					result = this._proxy.NextStream();
					// The cache is cleared even when NextStream returns false, so the next
					// GetProperties fetches again.
					this._readProperties = false;
					this._properties = null;
					break;
				}
				catch (Exception)
				{
					if (i == this.RetryCount)
						throw;

					continue;
				}
			}

			return result;
		}
		#endregion

		/// <summary>
		/// Passes the exception on to the wrapped proxy.
		/// </summary>
		public void ReturnException (Exception exception)
		{
			this._proxy.ReturnException (exception);
		}

		/// <summary>
		/// Passes the result on to the wrapped proxy.
		/// </summary>
		public void ReturnObject (Object result)
		{
			this._proxy.ReturnObject (result);
		}

		#region IDisposable Support
		/// <summary>
		/// Dispose clears the cached properties and disposes the wrapped proxy.
		/// </summary>
		public void Dispose()
		{
			try
			{
				GC.SuppressFinalize(this);
			}
			catch (Exception)
			{
			}

			// The Hashtable may be the wrapped proxy's own instance, so clearing it also empties
			// that proxy's metadata.
			if (this._properties != null)
			{
				this._properties.Clear();
				this._properties = null;
			}

			if (this._proxy != null)
			{
				this._proxy.Dispose();
				this._proxy = null;
			}
		}
		#endregion
	}
}
