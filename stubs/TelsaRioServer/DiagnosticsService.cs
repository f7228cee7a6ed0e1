// Stand-in for the diagnostics server behind Diagnostics.rem: records every log and
// counter entry as one numbered line, and holds the logging flags and counter switch.
using System;
using System.IO;
using System.Threading;
using MIROTOR.TelsaRio;
using MIROTOR.TelsaRio.Diagnostics;

namespace TelsaRioServer
{
	public class DiagnosticsService : MarshalByRefObject, IDiagnosticsService
	{
		private readonly TextWriter _recorder;
		private int _entries = 0;
		private LogEntryType _loggingFlags;
		private bool _countersEnabled;

		public DiagnosticsService(LogEntryType loggingFlags, bool countersEnabled, TextWriter recorder)
		{
			_loggingFlags = loggingFlags;
			_countersEnabled = countersEnabled;
			_recorder = recorder;
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public int RecordLogEntry(ref SecurityContext ctxt, LogEntry logEntry)
		{
			return Record("log {0} user {1} [{2}] {3}", (LogEntryType) logEntry.LogEntryType, logEntry.UserId, logEntry.LogEntryHeading, logEntry.LogEntryText);
		}

		public int RecordCounterEntry(ref SecurityContext ctxt, CounterEntry counterEntry)
		{
			return Record("counter {0} {1} = {2} {3}", counterEntry.Counter, counterEntry.Instance, counterEntry.CounterEntryValue, (CounterEntryUnit) counterEntry.CounterEntryUnit);
		}

		public LogEntryType GetLoggingFlags(ref SecurityContext ctxt)
		{
			lock (this) return _loggingFlags;
		}

		public void SetLoggingFlags(ref SecurityContext ctxt, LogEntryType loggingFlags)
		{
			lock (this) _loggingFlags = loggingFlags;
		}

		public bool GetCountersEnabled(ref SecurityContext ctxt)
		{
			lock (this) return _countersEnabled;
		}

		public void SetCountersEnabled(ref SecurityContext ctxt, bool countersEnabled)
		{
			lock (this) _countersEnabled = countersEnabled;
		}

		private int Record(string format, params object[] args)
		{
			int number = Interlocked.Increment(ref _entries);
			_recorder.WriteLine("Diagnostics: entry {0}: {1}", number, string.Format(format, args));
			_recorder.Flush();
			return number;
		}
	}
}
