/*
 * Checks that log and counter entries travel from Log and Counter to an IDiagnosticsService, with
 * RecordingDiagnostics standing in as the service. Each fact runs a private static method by name
 * through Isolated.Run. Log entries whose type is in the service's logging flags are first written
 * to a queue file under Process.Path and leave it once the service accepts them. The tests hold
 * back, fail or count the service's calls to observe each stage.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MIROTOR.Library.IO;
using MIROTOR.TelsaRio;
using MIROTOR.TelsaRio.Diagnostics;
using Xunit;

namespace TelsaRio.Tests
{
	/// <summary>
	/// A diagnostics service in the test's own process; RecordLogEntry waits for Release when told to.
	/// </summary>
	public class RecordingDiagnostics : IDiagnosticsService
	{
		/// <summary>
		/// Synchronized because entries are added by whichever thread sends them while the test
		/// thread reads the lists.
		/// </summary>
		public readonly ArrayList Logs = ArrayList.Synchronized(new ArrayList());
		public readonly ArrayList Counters = ArrayList.Synchronized(new ArrayList());
		/// <summary>
		/// Starts in the set state so calls pass straight through; a test resets it to hold
		/// RecordLogEntry back while the entry is still on disk.
		/// </summary>
		public readonly ManualResetEvent Release = new ManualResetEvent(true);
		/// <summary>
		/// While true, RecordLogEntry throws IOException after passing Release, as if the
		/// connection were lost.
		/// </summary>
		public bool Fail;
		private LogEntryType _flags;

		public RecordingDiagnostics(LogEntryType flags) { _flags = flags; }

		public int RecordLogEntry(ref SecurityContext ctxt, LogEntry logEntry)
		{
			Release.WaitOne();
			if (Fail) throw new IOException("diagnostics server gone");
			// ArrayList.Add returns the zero-based index, so the first entry returns 1, the number
			// of entries recorded.
			return Logs.Add(logEntry) + 1;
		}

		public int RecordCounterEntry(ref SecurityContext ctxt, CounterEntry counterEntry) { return Counters.Add(counterEntry) + 1; }
		public LogEntryType GetLoggingFlags(ref SecurityContext ctxt) { return _flags; }
		public void SetLoggingFlags(ref SecurityContext ctxt, LogEntryType loggingFlags) { _flags = loggingFlags; }
		public bool GetCountersEnabled(ref SecurityContext ctxt) { return true; }
		public void SetCountersEnabled(ref SecurityContext ctxt, bool countersEnabled) { }

		/// <summary>
		/// The entries in Log's queue file, read between the sender's own uses of it.
		/// </summary>
		public static int Queued()
		{
			// The same queue file Log writes to, opened through a new PersistentQueue so the count
			// comes from the file itself.
			PersistentQueue queue = new PersistentQueue(Path.Combine(MIROTOR.TelsaRio.Process.Path, "~telsario.tests.log.queue"));
			for (int i = 0; ; i++)
			{
				try { return queue.Count; }
				catch (IOException) { if (i == 100) throw; }
				Thread.Sleep(20);
			}
		}

		public static void WaitUntilSent()
		{
			// Polls for about 5 seconds before asserting that the queue is empty.
			for (int i = 0; i < 100 && Queued() > 0; i++)
				Thread.Sleep(50);
			Assert.Equal(0, Queued());
		}

		public static void WaitFor(ArrayList list, int count)
		{
			// Waits up to about 10 seconds for count entries, then asserts the exact count, so
			// extra entries also fail the test.
			for (int i = 0; i < 200 && list.Count < count; i++)
				Thread.Sleep(50);
			Assert.Equal(count, list.Count);
		}
	}

	public class LogTests
	{
		[Fact]
		public void EntryInTheFlagsIsQueuedOnDiskThenHandedToTheService()
		{
			Isolated.Run(Isolated.Config(""), typeof(LogTests), "QueuedThenSent");
		}

		private static void QueuedThenSent()
		{
			RecordingDiagnostics diagnostics = new RecordingDiagnostics(LogEntryType.Audit | LogEntryType.Warning);
			Services.SetReentrantInterfaceProvider(null, typeof(IDiagnosticsService), diagnostics);
			StringWriter traced = new StringWriter();
			// Captures Trace output, to check that Log traces entries as well as queueing them.
			System.Diagnostics.Trace.Listeners.Add(new TextWriterTraceListener(traced));
			// Holding the service call back keeps the entry in the queue file, so the count of 1
			// below does not depend on timing.
			diagnostics.Release.Reset();

			Log.Write(LogEntryType.Audit, "Heading", "audited");
			// Log takes its flags from the service's GetLoggingFlags.
			Assert.Equal(LogEntryType.Audit | LogEntryType.Warning, Log.LoggingFlags);
			Assert.Equal(1, RecordingDiagnostics.Queued());
			diagnostics.Release.Set();
			RecordingDiagnostics.WaitFor(diagnostics.Logs, 1);
			RecordingDiagnostics.WaitUntilSent();

			LogEntry sent = (LogEntry) diagnostics.Logs[0];
			Assert.Equal((int) LogEntryType.Audit, sent.LogEntryType);
			Assert.Equal("Heading", sent.LogEntryHeading);
			Assert.Equal("audited", sent.LogEntryText);
			Assert.Equal("TelsaRioTests", sent.LoggingProcessName);

			// A message with no entry type is only traced: half a second later the service still
			// holds just one entry.
			Log.Write("only traced");
			Thread.Sleep(500);
			Assert.Single(diagnostics.Logs);
			Assert.Contains("only traced", traced.ToString());
			Assert.Contains("audited", traced.ToString());
		}

		[Fact]
		public void CounterValuesReachTheService()
		{
			Isolated.Run(Isolated.Config(""), typeof(LogTests), "CountersSent");
		}

		private static void CountersSent()
		{
			RecordingDiagnostics diagnostics = new RecordingDiagnostics(LogEntryType.None);
			Services.SetReentrantInterfaceProvider(null, typeof(IDiagnosticsService), diagnostics);
			// RecordCounterEntry never waits on Release; the value 3.5 arrives as the decimal
			// 3.5m.
			Counter.Write("downloads", "client", 3.5, (int) CounterEntryUnit.Count);
			RecordingDiagnostics.WaitFor(diagnostics.Counters, 1);
			CounterEntry entry = (CounterEntry) diagnostics.Counters[0];
			Assert.Equal("downloads", entry.Counter);
			Assert.Equal("client", entry.Instance);
			Assert.Equal(3.5m, entry.CounterEntryValue);

			// Once counters are disabled, later writes never reach the service.
			Counter.CountersEnabled = false;
			Counter.Write("ignored", 1m, 0);
			Thread.Sleep(300);
			Assert.Single(diagnostics.Counters);
		}

		[Fact]
		public void FailedSendLeavesTheEntryQueuedForTheNextSender()
		{
			Isolated.Run(Isolated.Config(""), typeof(LogTests), "SendFails");
		}

		private static void SendFails()
		{
			RecordingDiagnostics diagnostics = new RecordingDiagnostics(LogEntryType.Warning);
			diagnostics.Fail = true;
			Services.SetReentrantInterfaceProvider(null, typeof(IDiagnosticsService), diagnostics);
			// The send fails, so the entry stays in the queue file.
			Log.Write(LogEntryType.Warning, "kept");
			Thread.Sleep(500);
			Assert.Equal(1, RecordingDiagnostics.Queued());

			diagnostics.Fail = false;
			// After the next write, the kept entry is sent first and the new one second, in queue
			// order.
			Log.Write(LogEntryType.Warning, "next");
			RecordingDiagnostics.WaitFor(diagnostics.Logs, 2);
			Assert.Equal("kept", ((LogEntry) diagnostics.Logs[0]).LogEntryText);
			Assert.Equal("next", ((LogEntry) diagnostics.Logs[1]).LogEntryText);
		}
	}
}
