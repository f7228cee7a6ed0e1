/*
 * Tests the data proxy classes that move bytes in chunks. A DataProxy holds an ordered queue of
 * sources: a byte array first, then queued streams and files. Read drains the current source and
 * NextStream moves to the next, while Progress and Next events report the position and each
 * switch. StreamProxy tests cover short reads, pausing, abort, close and a returned exception,
 * each seen through Read and the result of WaitForComplete. DataProxyReader tests use
 * FailingProxy, a scripted IDataProxy, to count how often a failing read is retried and which
 * exception ends it at once.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using MIROTOR.Library.IO;
using Xunit;

namespace TelsaRio.Tests
{
	public class StreamingTests
	{
		[Fact]
		public void StreamProxyReadsQueuedBytesStreamsAndFilesInChunks()
		{
			string file = Path.Combine(Temp.Folder(), "data.txt");
			File.WriteAllText(file, "from a file");
			// The 10-byte array is the current source; the stream and the file wait in the queue
			// until NextStream is called.
			DataProxy proxy = new DataProxy(Encoding.ASCII.GetBytes("0123456789"));
			proxy.Enqueue(null, new MemoryStream(Encoding.ASCII.GetBytes("stream")));
			proxy.Enqueue(new FileInfo(file));
			ArrayList progress = new ArrayList();
			int nexts = 0;
			// Each Progress event is recorded as step/total, with " complete" added once the
			// source is finished.
			proxy.Progress += delegate(object sender, ProgressEventArgs e) { progress.Add(e.Step + "/" + e.Total + (e.Complete ? " complete" : "")); };
			proxy.Next += delegate { nexts++; };

			// Reads of 4 over 10 bytes give 4, 4 and the last 2, then null. Progress steps 0, 4
			// and 8 come before the reads and 10 comes with Complete.
			Assert.Equal("0123", Encoding.ASCII.GetString(proxy.Read(4)));
			Assert.Equal("4567", Encoding.ASCII.GetString(proxy.Read(4)));
			Assert.Equal("89", Encoding.ASCII.GetString(proxy.Read(4)));
			Assert.Null(proxy.Read(4));
			Assert.True(proxy.WaitForComplete().Completed);
			Assert.Equal(new object[] { "0/10", "4/10", "8/10", "10/10 complete" }, progress.ToArray());

			Assert.True(proxy.NextStream());
			// A stream source reports its length, 6, as a long under FileSizePropertyKey.
			Assert.Equal(6L, proxy.GetProperties()[DataProxyBase.FileSizePropertyKey]);
			Assert.Equal("stream", Encoding.ASCII.GetString(proxy.Read()));
			Assert.Null(proxy.Read());

			Assert.True(proxy.NextStream());
			// A file source exposes its name, without the folder, under the "file" key.
			Assert.Equal("data.txt", proxy.GetProperties()["file"]);
			Assert.Equal("from a file", Encoding.ASCII.GetString(proxy.Read()));
			Assert.Null(proxy.Read());
			// After the last source NextStream returns false; Next fired once for each of the two
			// successful switches.
			Assert.False(proxy.NextStream());
			Assert.Equal(2, nexts);
		}

		/// <summary>
		/// A stream that hands out at most two bytes a read, as a network stream may.
		/// </summary>
		private class Trickle : MemoryStream
		{
			public Trickle(byte[] data) : base(data) { }

			public override int Read(byte[] buffer, int offset, int count)
			{
				// Caps every read at two bytes, whatever count asks for.
				return base.Read(buffer, offset, Math.Min(count, 2));
			}
		}

		[Fact]
		public void ShortReadsReturnOnlyTheBytesDelivered()
		{
			StreamProxy proxy = new StreamProxy(new Trickle(Encoding.ASCII.GetBytes("01234")));
			// Read(4) returns only the two bytes the stream delivered; it neither pads to 4 nor
			// reads again to fill the request.
			Assert.Equal("01", Encoding.ASCII.GetString(proxy.Read(4)));
			Assert.Equal("23", Encoding.ASCII.GetString(proxy.Read(4)));
		}

		[Fact]
		public void PausedReadWaitsForResume()
		{
			StreamProxy proxy = new StreamProxy(new byte[] { 1, 2, 3 });
			proxy.Pause();
			byte[] read = null;
			Thread reader = new Thread(delegate() { read = proxy.Read(); });
			reader.Start();
			// The 300 ms join must time out, showing Read blocks while paused. After Resume the
			// reader has 5 seconds to finish with all three bytes.
			Assert.False(reader.Join(300));
			proxy.Resume();
			Assert.True(reader.Join(5000));
			Assert.Equal(new byte[] { 1, 2, 3 }, read);
		}

		[Fact]
		public void AbortedAndClosedProxiesRefuseToRead()
		{
			StreamProxy aborted = new StreamProxy(new byte[] { 1 });
			aborted.Abort();
			Assert.True(aborted.Aborted);
			Assert.True(aborted.WaitForComplete().Aborted);
			// After Abort the result reports Aborted and any read throws AbortTransferException.
			Assert.Throws<AbortTransferException>(() => aborted.Read());

			StreamProxy closed = new StreamProxy(new byte[] { 1 });
			// Before Close, a 100 ms wait ends TimedOut; after Close, reads throw
			// DataProxyClosedException and the result is Completed.
			Assert.True(closed.WaitForComplete(100, false).TimedOut);
			closed.Close();
			Assert.Throws<DataProxyClosedException>(() => closed.Read());
			Assert.True(closed.WaitForComplete().Completed);
		}

		[Fact]
		public void ReturnedExceptionIsKeptAsLastErrorAndRaised()
		{
			StreamProxy proxy = new StreamProxy(new byte[] { 1 });
			Exception raised = null;
			proxy.Exception += delegate(object sender, ThreadExceptionEventArgs e) { raised = e.Exception; };
			IOException error = new IOException("disk gone");
			proxy.ReturnException(error);
			// ReturnException raises the Exception event with the same instance before Close. The
			// result is not Completed, and the error it holds carries the same message, while
			// LastError is a different instance.
			proxy.Close();

			Assert.Same(error, raised);
			DataProxyResult result = proxy.WaitForComplete();
			Assert.False(result.Completed);
			Assert.Equal("disk gone", result.LastError.Message);
			Assert.NotSame(error, proxy.LastError);
		}

		[Fact]
		public void DataProxyReaderRetriesAFailingReadAndPassesEndOfStream()
		{
			FailingProxy source = new FailingProxy(2, new IOException("flaky"));
			// Wrapping a reader again returns that same reader, so readers never stack. ReadDelay
			// 0 removes the wait between retries.
			DataProxyReader reader = DataProxyReader.WrapDataProxyInReader(source);
			reader.ReadDelay = 0;
			Assert.Same(reader, DataProxyReader.WrapDataProxyInReader(reader));

			Assert.Equal(new byte[] { 42 }, reader.Read());
			// Two IOExceptions and then success make three calls to the source for one Read; the
			// next Read passes the null end marker through.
			Assert.Equal(3, source.Calls);
			Assert.Null(reader.Read());
			Assert.NotNull(reader.GetProperties());
			// Only one GetProperties call reached the source; a second one would have thrown.
			Assert.Equal(1, source.PropertyCalls);

			StreamProxy owned = new StreamProxy(new byte[] { 7 });
			// A reader created on another thread and then dropped gets finalized; the wrapped
			// proxy must still be readable afterwards.
			Thread wrapper = new Thread(delegate() { new DataProxyReader(owned); });
			wrapper.Start();
			wrapper.Join();
			GC.Collect();
			GC.WaitForPendingFinalizers();
			Assert.Equal(new byte[] { 7 }, owned.Read());

			FailingProxy broken = new FailingProxy(3, new IOException("dead"));
			DataProxyReader brokenReader = new DataProxyReader(broken);
			brokenReader.ReadDelay = 0;
			Assert.Throws<IOException>(() => brokenReader.Read());
			// With three scripted failures the reader stops after three calls and rethrows the
			// IOException.
			Assert.Equal(3, broken.Calls);

			FailingProxy aborted = new FailingProxy(1, new AbortTransferException());
			DataProxyReader abortedReader = new DataProxyReader(aborted);
			abortedReader.ReadDelay = 0;
			Assert.Throws<AbortTransferException>(() => abortedReader.Read());
			// AbortTransferException is not retried: one call, then rethrown.
			Assert.Equal(1, aborted.Calls);
		}

		/// <summary>
		/// A remote proxy whose first reads fail, then gives one chunk and the end of the stream.
		/// </summary>
		private class FailingProxy : IDataProxy
		{
			private readonly int _failures;
			private readonly Exception _error;
			private bool _done;
			public int Calls;

			public FailingProxy(int failures, Exception error)
			{
				_failures = failures;
				_error = error;
			}

			public byte[] Read(int size)
			{
				// Calls counts every read, failed or not. The first _failures calls throw _error,
				// the next returns the one chunk {42}, and every later call returns null.
				if (++Calls <= _failures) throw _error;
				if (_done) return null;
				_done = true;
				return new byte[] { 42 };
			}

			public byte[] Read() { return Read(DataProxyBase.DefaultChunkSize); }
			public int PropertyCalls;

			public Hashtable GetProperties()
			{
				if (++PropertyCalls > 1) throw _error;
				return new Hashtable();
			}

			public void Seek(long position) { }
			public void Close() { }
			public bool NextStream() { return false; }
			public void ReturnException(Exception exception) { }
			public void ReturnObject(object result) { }
			public void Dispose() { }
		}
	}
}
