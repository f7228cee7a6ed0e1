using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;

namespace MIROTOR.Library.IO
{
	/// <summary>
	/// DataProxyBase serves as the base class for all other DataProxy classes.
	/// </summary>
	public abstract class DataProxyBase : MarshalByRefObject, IDataProxy
	{

		#region Constants
		/// <summary>
		/// This is the chunk size used by the parameterless Read overloads: 28 * 1024 = 28672 bytes
		/// per call.
		/// </summary>
		public const int DefaultChunkSize = 28*1024;
		#endregion

		#region Common Property Keys
		public const string FilenamePropertyKey = "File";
		public const string FilePathPropertyKey = "Path";
		public const string FileSizePropertyKey = "Size";
		#endregion

		#region Static Methods
		/// <summary>
		/// Keys are compared without regard to case, so "file", "File" and "FILE" address the same
		/// metadata entry.
		/// </summary>
		public static Hashtable CreatePropertiesDictionary()
		{
			return new Hashtable(
				CaseInsensitiveHashCodeProvider.Default,
				CaseInsensitiveComparer.Default);
		}
		#endregion

		#region Constructors
		/// <summary>
		/// The fields already start in these states; this only repeats them, and any failure is
		/// swallowed so construction cannot throw.
		/// </summary>
		public DataProxyBase()
		{
			try
			{
				this._pause.Set();
				this._complete.Reset();
			}
			catch (Exception)
			{

			}
		}

		/// <summary>
		/// The finalizer runs the same Dispose path, and Dispose suppresses finalization once it
		/// has run.
		/// </summary>
		~DataProxyBase()
		{
			Dispose();
		}
		#endregion

		#region Private Attributes
		private Hashtable _properties;

		private bool _closed = false;
		private bool _abort = false;
		private bool _disposed = false;

		private object _tag = null;
		#endregion

		#region WaitHandles
		/// <summary>
		/// While this is set, reads and seeks pass; Pause resets it so the next Read or Seek blocks
		/// in WaitOne.
		/// </summary>
		private ManualResetEvent _pause = new ManualResetEvent(true);
		/// <summary>
		/// This is set by Close and reset by NextStream, so WaitForComplete waits for the current
		/// stream only.
		/// </summary>
		private ManualResetEvent _complete = new ManualResetEvent(false);

		private Exception _lastError = null;   
		#endregion

		#region Event Handlers and Properties
		private ProgressEventHandler _progress = null;
		private EventHandler _next = null;
		private ThreadExceptionEventHandler _exception = null;
		private EventHandler _disposing = null;
		private ResultEventHandler _result = null;

		/// <summary>
		/// Registers a function to be called when Progress (reading/writing data)
		/// information changes.
		/// </summary>
		public event ProgressEventHandler Progress
		{
			add
			{
				this._progress += value;
			}

			remove
			{
				this._progress -= value;
			}
		}

		/// <summary>
		/// Registers a function to be called when the proxy transitions to the Next
		/// stream
		/// </summary>
		public event EventHandler Next
		{
			add
			{
				this._next += value;
			}
			remove
			{
				this._next -= value;
			}
		}

		/// <summary>
		/// Registers a function to be called when an exception has been returned
		/// </summary>
		public event ThreadExceptionEventHandler Exception
		{
			add
			{
				this._exception += value;
			}
			remove
			{
				this._exception -= value;
			}
		}

		/// <summary>
		/// Registers a function to be called when the DataProxy is being disposed.
		/// </summary>
		public event EventHandler Disposing
		{
			add
			{
				this._disposing += value;
			}
			remove
			{
				this._disposing -= value;
			}
		}

		/// <summary>
		/// Registers a function to be called when the DataProxy has been processed and need to return a result.
		/// </summary>
		public event ResultEventHandler Result
		{
			add
			{
				this._result += value;
			}
			remove
			{
				this._result -= value;
			}
		}

		#endregion

		#region Virtual Event Invokation Methods
		/// <summary>
		/// Called by DataProxyBase.Read when "size" bytes are read from the stream.  If you
		/// override this in a derived class, make sure you call this method as well.
		/// </summary>
		protected virtual void OnProgress(ProgressEventArgs e)
		{
			if (this._progress != null)
			{
				this._progress(this, e);
			}
		}

		/// <summary>
		/// Called by DataProxyBase.NextStream when it has successfully read in the next
		/// stream.  If you override this in a derived class, make sure you call this method as well.
		/// </summary>
		protected virtual void OnNext(EventArgs e)
		{
			if (this._next != null)
			{
				this._next(this, e);
			}
		}

		/// <summary>
		/// Called by DataProxyBase.ReturnException when it has successfully called
		/// ReturnException.  If you override this in a derived class, make sure you call
		/// this method as well.
		/// </summary>
		protected virtual void OnException(ThreadExceptionEventArgs e)
		{
			if (this._exception != null)
			{
				this._exception(this, e);
			}
		}

		/// <summary>
		/// Called by DataProxyBase.Dispose when Dispose has been called. If you override this in a derived class, make sure you call
		/// this method as well.
		/// </summary>
		protected virtual void OnDisposing(EventArgs e)
		{
			if (this._disposing != null)
			{
				this._disposing(this, e);
			}
		}

		/// <summary>
		/// Called by DataProxyBase.ReturnObject when it has successfully called
		/// ReturnObject.  If you override this in a derived class, make sure you call
		/// this method as well.
		/// </summary>
		protected virtual void OnReturnObject(ResultEventArgs e)
		{
			if (this._result != null)
			{
				this._result(this, e);
			}
		}

		#endregion

		#region Abstract Methods
		protected abstract long GetPosition();

		protected abstract long GetLength();

		protected abstract int PerformRead(byte[] data);

		/// <summary>
		/// PerformSeek is the abstract internal implementation responsible for moving the
		/// read/write head of the stream to a specific byte offset.
		/// </summary>
		protected abstract void PerformSeek(long position);
		#endregion

		#region Virtual Methods
		/// <summary>
		/// PerformClose contains the Close implementation of a derived class
		/// </summary>
		protected abstract void PerformClose();

		protected virtual bool PerformNextStream()
		{
			return false;
		}
		#endregion

		#region Virtual Method Invokation Wrappers
		/// <summary>
		/// Stores the exception as LastError and raises the Exception event.
		/// </summary>
		public void ReturnException (Exception exception)
		{
			try
			{
				// The error is stored under the lock before handlers run, so a handler that reads
				// LastError sees it.
				lock (this)
				{
					this._lastError = exception;
				}

				this.OnException(new ThreadExceptionEventArgs(exception));
			}
			catch (Exception ex)
			{
				// Handler exceptions are only traced, so a failing subscriber cannot break the
				// transfer that reported the error.
				Trace.WriteLine("Exception in OnException for DataProxyBase.ReturnException!  " + ex.ToString());
			}
		}

		/// <summary>
		/// Raises the Result event with the given result.
		/// </summary>
		public void ReturnObject (Object result)
		{
			try
			{
				this.OnReturnObject(new ResultEventArgs(result));
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Exception in OnException for DataProxyBase.Result!  " + ex.ToString());
			}
		}
		#endregion

		#region Properties
		/// <summary>
		/// DataProxyBase.Tag provides a place where users of the proxy to save data to be
		/// interpreted only by the user.  It offers the same functionality as tag pointers
		/// in C++.
		/// </summary>
		public object Tag
		{
			get
			{
				object result;

				lock (this)
				{
					result = this._tag;
				}

				return result;
			}

			set
			{
				lock (this)
				{
					this._tag = value;
				}
			}
		}

		/// <summary>
		/// Aborted returns true if the proxy is closed because Abort has been called.
		/// </summary>
		public bool Aborted
		{
			get
			{
				bool abort;
				lock (this)
				{
					abort = this._abort;
				}
				return abort;
			}
		}

		/// <summary>
		/// LastError contains an Exception that was raised during transfer.
		/// </summary>
		public Exception LastError
		{
			get
			{
				// The null check and the copy use separate locks, so a concurrent NextStream can
				// clear the error in between.
				lock (this)
				{
					if (this._lastError == null)
					{
						return null;
					}
				}
				try
				{
					// Callers get a serialized round-trip copy rather than the stored instance, so
					// changing it does not touch the proxy's state.
					MemoryStream stream = new MemoryStream();
					BinaryFormatter formatter = new BinaryFormatter();
					lock (this)
					{
						formatter.Serialize(stream, this._lastError);
					}
					stream.Seek(0L, SeekOrigin.Begin);
					Exception exception = formatter.Deserialize(stream) as Exception;
					return exception;
				}
				catch
				{
					// If the exception cannot be serialized, the stored instance itself is
					// returned instead.
					lock (this)
					{
						Exception exception = this._lastError;
						return exception;
					}
				}
			}
		}
		#endregion

		/// <summary>
		/// GetProperties returns the metadata dictionary for the proxy.
		/// </summary>
		public Hashtable GetProperties()
		{
			return this._properties;
		}

		protected void SetProperties(Hashtable value)
		{
			this._properties = value;
		}
		//
		// Data Access Methods
		//

		/// <summary>
		/// Seek calls the PerformSeek abstract method which must
		/// be implemented by the proxy in order to work.
		/// </summary>
		public void Seek (long position)
		{
			// Seek on a closed proxy returns silently, while Read on a closed proxy throws
			// DataProxyClosedException.
			lock (this)
			{
				if (this._closed)
				{
					return;
				}
			}

			this._pause.WaitOne();

			this.PerformSeek(position);

		}

		/// <summary>
		/// Read reads "DefaultChunkSize" bytes from the stream into byte array.
		/// If the proxy cannot read "DefaultChunkSize" bytes, the proxy will return
		/// the number of bytes available.  At the end of the stream, Read will return
		/// null.  At this point, the stream has been closed and Close() does
		/// not need to be called.
		/// </summary>
		public byte[] Read()
		{
			return this.Read(DefaultChunkSize);
		}

		/// <summary>
		/// Read reads "size" bytes from the stream into byte array.
		/// If the proxy cannot read "size" bytes, the proxy will return
		/// the number of bytes available.  At the end of the stream, Read will return
		/// null.  At this point, the stream has been closed and Close() does
		/// not need to be called.
		/// </summary>
		public byte[] Read(int size)
		{
			// An abort is checked before the closed flag, so after Abort callers get
			// AbortTransferException, not DataProxyClosedException.
			lock (this)
			{
				if (this._abort)
				{
					throw new AbortTransferException();
				}

				if (this._closed)
				{
					throw new DataProxyClosedException();
				}
			}

			// This blocks here while paused, before any position is read, so a paused transfer
			// never touches the stream.
			this._pause.WaitOne();

			long start = this.GetPosition();
			long total = this.GetLength();
			long left = total - start;

			// The size is clamped to the bytes left. For example, with 10000 left and a request of
			// 28672, 10000 are requested.
			if (left < size)
			{
				size = (int)left;
			}

			byte[] result;

			// End of stream: the proxy closes itself, which also sets the completion handle, and
			// returns null.
			if (size == 0)
			{
				this.Close();
				result = null;
			}
			else
			{
				result = new byte[size];
				size = this.PerformRead(result);
				// A stream may deliver fewer bytes than asked for; only those are returned.
				if (size < result.Length)
				{
					byte[] read = new byte[size];
					Array.Copy(result, read, size);
					result = read;
				}
			}

			try
			{
				return result;
			}
			finally
			{
				try
				{
					// Progress reports the position before this chunk, not after it. The final
					// report is made on the null read, when start equals total and Complete is
					// true.
					ProgressEventArgs e = new ProgressEventArgs(start, total);
					OnProgress(e);
				}
				catch (Exception ex)
				{
					Trace.WriteLine("Exception in OnProgress for DataProxyBase.Read!  " + ex.ToString());
				}
			}
		}

		/// <summary>
		/// Closes the current stream and releases any locks and handles.
		/// </summary>
		public void Close()
		{
			lock (this)
			{
				if (this._closed)
				{
					return;
				}

				// The flag is set under the lock so that only one caller runs PerformClose and
				// signals completion.
				this._closed = true;
			}

			try
			{
				this.PerformClose();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Exception for DataProxyBase.Close!  " + ex.ToString());
			}

			if (this._complete != null)
			{
				try
				{
					this._complete.Set();
				}
				catch (Exception ex)
				{
					Trace.WriteLine("Exception for DataProxyBase.Close!  " + ex.ToString());
				}
			}
		}

		/// <summary>
		/// NextStream performs the proxy specific implementation of closing the current
		/// stream and moving to the next stream.
		/// </summary>
		public bool NextStream()
		{
			// When no further stream exists, the closed state, last error and completion handle
			// are all left as they were.
			if (!this.PerformNextStream())
			{
				return false;
			}

			lock (this)
			{
				this._closed = false;
				this._lastError = null;
			}

			// Resetting the handle makes WaitForComplete block again until this new stream is
			// closed.
			this._complete.Reset();

			try
			{
				OnNext(EventArgs.Empty);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Exception in OnNext for DataProxyBase.NextStream!  " + ex.ToString());
			}

			return true;
		}

		/// <summary>
		/// Pause halts the next Read operation on the proxy before it is passed down
		/// to the proxy's implementing class.
		/// </summary>
		public void Pause()
		{
			this._pause.Reset();
		}

		/// <summary>
		/// Resumes the next Read operation on the proxy.
		/// </summary>
		public void Resume()
		{
			this._pause.Set();
		}

		/// <summary>
		/// Stops any Read operation that may be in progress by setting the Aborted property
		/// to true and Disposing of the DataProxyBase.
		/// </summary>
		public void Abort()
		{
			// Only the first call marks the proxy aborted and disposes it; repeated calls do
			// nothing.
			lock (this)
			{
				if (this._abort)
				{
					return;
				}
				this._abort = true;
			}
			this.Dispose();
		}

		/// <summary>
		/// Waits until the current stream has been closed and returns the outcome of the transfer.
		/// The completion handle stays set until a new input stream is activated by NextStream().
		/// </summary>
		public DataProxyResult WaitForComplete()
		{
			// After Abort or Dispose the handle is gone and the transfer is over.
			ManualResetEvent complete = this._complete;
			bool result = complete == null || complete.WaitOne();

			// WaitOne returns false only on timeout, so TimedOut is its negation. The
			// parameterless wait cannot time out.
			return new DataProxyResult(!result, this.Aborted, this.LastError);
		}

		public DataProxyResult WaitForComplete(int millisecondsTimeout, bool exitContext)
		{
			ManualResetEvent complete = this._complete;
			bool result = complete == null || complete.WaitOne(millisecondsTimeout, exitContext);

			return new DataProxyResult(!result, this.Aborted, this.LastError);
		}

		public DataProxyResult WaitForComplete(TimeSpan timeout, bool exitContext)
		{
			ManualResetEvent complete = this._complete;
			bool result = complete == null || complete.WaitOne(timeout, exitContext);

			return new DataProxyResult(!result, this.Aborted, this.LastError);
		}

		#region IDisposable Support
		/// <summary>
		/// Dispose closes the input stream, stops any operation that may be in progress,
		/// releases the WaitHandles and calls Close on the internal input Stream.
		/// </summary>
		public virtual void Dispose()
		{
			// The flag is checked under the lock so that teardown runs once, whether it is started
			// by Abort, a caller or the finalizer.
			lock (this)
			{
				if (this._disposed)
				{
					return;
				}

				this._disposed = true;
			}

			GC.SuppressFinalize(this);

			try
			{
				OnDisposing(EventArgs.Empty);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Exception in OnDisposing for DataProxyBase.Dispose!  " + ex.ToString());
			}

			try
			{
				// Clearing Next first keeps the queue-draining loop below from raising Next events
				// during disposal.
				this._next = null;
				this.Close();

				// Each remaining queued stream is activated and then closed, so every enqueued
				// stream gets released.
				while (this.NextStream())
				{
					this.Close();
				}

				// The pause handle is set before it is closed, which releases any thread blocked
				// in Read or Seek.
				this._pause.Set();

				this._pause.Close();
				this._complete.Close();
			}
			catch (Exception)
			{
			}

			try
			{
				this._progress = null;
				this._next = null;
				this._exception = null;
				this._disposing = null;
			}
			catch (Exception)
			{
			}

			lock (this)
			{
				try
				{
					this._properties = null;
					this._tag = null;
					this._pause = null;
					this._complete = null;
				}
				catch (Exception)
				{
				}
				
			}
		}
		#endregion

	}

}
