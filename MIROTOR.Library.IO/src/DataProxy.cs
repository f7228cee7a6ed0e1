/*
 * A StreamProxy whose constructors hand their arguments to the base and then clear a shared static
 * flag under a lock on the type.
 */
using System.IO;
using System.Collections;

namespace MIROTOR.Library.IO
{
	public class DataProxy : StreamProxy
	{
		public DataProxy()
		{
			Assert();
		}

		public DataProxy(byte[] data) : base(data)
		{
			Assert();
		}

		public DataProxy(Stream stream) : base(stream)
		{
			Assert();
		}

		public DataProxy(FileInfo file) : base(file)
		{
			Assert();
		}

		public DataProxy(Hashtable properties, byte[] data) : base(properties, data)
		{
			Assert();
		}

		public DataProxy(Hashtable properties, Stream stream) : base(properties, stream)
		{
			Assert();
		}

		/// <summary>
		/// The base Dispose returns early once it has run, so this call does no harm after an
		/// explicit Dispose.
		/// </summary>
		~DataProxy()
		{
			Dispose();
		}

		private static void Assert()
		{
			lock (typeof(DataProxy))
			{
				_assert = false;
			}
		}

		private static bool _assert = true;
	}
}
