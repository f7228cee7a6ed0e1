/*
 * Supplies DataProxyBase with data from a queue of streams, each paired with a properties
 * dictionary. Every constructor and Enqueue overload ends in the Stream overload. The first stream
 * enqueued becomes current at once, and later ones wait until NextStream dequeues them. Position,
 * length, reads and seeks go straight to the current stream. Closing the stream leaves no current
 * stream until the next one is dequeued.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace MIROTOR.Library.IO
{
	public class StreamProxy : DataProxyBase
	{
		#region Constructors
		public StreamProxy()
		{
		}

		public StreamProxy(byte [] data) : this (null, data)
		{
		}

		public StreamProxy(Stream stream) : this (null, stream)
		{
		}

		public StreamProxy(FileInfo file)
		{
			this.Enqueue (file);
		}

		public StreamProxy(Hashtable properties, byte [] data)
		{
			this.Enqueue(properties, data);
		}

		public StreamProxy(Hashtable properties, Stream stream)
		{
			this.Enqueue(properties, stream);
		}

		public StreamProxy(Hashtable properties, FileInfo file)
		{
			this.Enqueue(properties, file);
		}

		~StreamProxy()
		{
			Dispose();
		}

		#endregion

		#region Methods
		/// <summary>
		/// Creating the core meta-data for a file structure.
		/// </summary>
		public static Hashtable CreatePropertiesDictionary(FileInfo file)
		{
			Hashtable properties = DataProxyBase.CreatePropertiesDictionary();
			properties[StreamProxy.FilenamePropertyKey] = file.Name;
			properties[StreamProxy.FilePathPropertyKey] = file.DirectoryName;
			properties[StreamProxy.FileSizePropertyKey] = file.Length;
			return properties;
		}

		public void Enqueue(FileInfo file)
		{
			Hashtable properties = DataProxyBase.CreatePropertiesDictionary();
		 	properties[StreamProxy.FilenamePropertyKey] = file.Name;
			properties[StreamProxy.FilePathPropertyKey] = file.DirectoryName;
			properties[StreamProxy.FileSizePropertyKey] = file.Length;
			this.Enqueue(properties, file);
		}

		public void Enqueue (Hashtable properties, FileInfo file) 
		{
			// The file is opened for reading with read sharing, and the stream stays open until
			// PerformClose closes it.
			this.Enqueue (properties, file.Open(FileMode.Open, FileAccess.Read, FileShare.Read));
		}

		public void Enqueue (Hashtable properties, byte [] data)
		{
			this.Enqueue (properties, new MemoryStream(data));
		}

		public void Enqueue (Hashtable properties, Stream stream)
		{
			if (stream == null)
			{
				throw new ArgumentNullException("stream");
			}

			if (properties == null)
			{
				// With no arguments this resolves to the inherited case-insensitive dictionary,
				// not the FileInfo overload.
				properties = StreamProxy.CreatePropertiesDictionary();
			}

			// A size already supplied by the caller is kept; otherwise it is taken from
			// stream.Length.
			if (!properties.Contains(StreamProxy.FileSizePropertyKey))
			{
				properties[StreamProxy.FileSizePropertyKey] = stream.Length;
			}

			// A null queue marks the first call: that stream becomes current and its properties
			// become the proxy's, so enqueueing A then B leaves A current and B queued.
			if (this._queue == null)
			{
				this._stream = stream;
				this._queue = new Queue();
				this.SetProperties(properties);
				return;
			}

			this._queue.Enqueue(new object[] {properties, stream});
		}

		protected override long GetPosition()
		{
			if (this._stream != null)
			{
				return this._stream.Position;
			}

			return 0;
		}

		protected override long GetLength()
		{
			if (this._stream != null)
			{
				return this._stream.Length;
			}

			return 0;
		}

		protected override int PerformRead(byte[] data)
		{
			return this._stream.Read(data, 0, data.Length);
		}

		protected override void PerformSeek(long position)
		{
			this._stream.Seek(position, SeekOrigin.Begin);
		}
		#endregion

		#region Overrides
		protected override bool PerformNextStream()
		{
			if (this._queue == null || this._queue.Count == 0)
			{
				return false;
			}

			// Entries are the two-element arrays built by Enqueue, with properties first and the
			// stream second.
			object [] obj = this._queue.Dequeue() as object [];
			this.SetProperties(obj[0] as Hashtable);
			this._stream = obj[1] as Stream;

			return true;
		}

		protected override void PerformClose()
		{
			this._stream.Close();
			// Clearing the field makes GetPosition and GetLength return 0 until NextStream
			// installs the next stream.
			this._stream = null;
		}
		#endregion

		#region Members
		private Stream _stream;
		private Queue _queue = null;
		#endregion
	}
}
