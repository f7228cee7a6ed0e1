/*
 * Static logger for the process. The Write and WriteFormat overloads fill in an entry type,
 * heading, text and call stack and all funnel into Write(LogEntry). That method sends
 * SystemException entries to the event writer and every entry to Debug or Trace. If the entry's
 * type bit is set in LoggingFlags, it also adds the entry to a file-backed PersistentQueue. One
 * thread-pool worker, LogThread, drains that queue into IDiagnosticsService.RecordLogEntry. The
 * flags _loggingThreadRunning and _closed, set under lock(typeof(Log)), keep a second worker from
 * being scheduled while one is marked running and let Close stop the worker between entries. The
 * static constructor loads the flags, opens the queue and calls Open.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Diagnostics;
using System.Threading;
using System.Collections;
using System.Web.Services;
using System.Web.Services.Protocols;
using MIROTOR.Library.Serialization;
using MIROTOR.Library.IO;
using MIROTOR.TelsaRio;

namespace MIROTOR.TelsaRio.Diagnostics
{
public class Log
{
 	/// <summary>
 	/// Used when the diagnostics service cannot supply flags. Its value is 0x08|0x10|0x20|0x40 =
 	/// 0x78, so by default Debug, Trace and DbAccess entries reach only the trace listeners and are
 	/// never queued for recording.
 	/// </summary>
 	public const LogEntryType DefaultFlags = LogEntryType.Warning | LogEntryType.RuleViolation | LogEntryType.SystemException | LogEntryType.Audit;
	/// <summary>
	/// Bitmask tested against each entry's type in Write(LogEntry). It is read and written only
	/// through LoggingFlags, under lock(typeof(Log)).
	/// </summary>
	private static LogEntryType _logEntryFlags;
    /// <summary>
    /// Sits between the writers and LogThread. An entry stays in it until RecordLogEntry has
    /// returned for it.
    /// </summary>
    private static PersistentQueue _logEntryQueue;
    /// <summary>
    /// True from the moment a worker is scheduled until that worker's finally block runs. Write and
    /// Open check it so a second worker is not queued meanwhile.
    /// </summary>
    private static bool _loggingThreadRunning;
    /// <summary>
    /// While true, no worker is started and a running worker returns before its next record. It
    /// starts as true so that the Open call at the end of the static constructor does the opening.
    /// </summary>
    private static bool _closed;

    /// <summary>
    /// The private constructor stops instances from being created; every member is static.
    /// </summary>
    private Log() 
    {
    }

    /// <summary>
    /// Runs once, before the first use of Log. The flags must be loaded and the queue created
    /// before Open, because Open reads _logEntryQueue.HasNextItem.
    /// </summary>
    static Log()
    {
        _loggingThreadRunning = false;
        _closed = true;

        // Any failure here falls back to DefaultFlags. That includes the service lookup returning
        // something that is not an IDiagnosticsService: the `as` cast then gives null and the call
        // on it throws.
        try
        {
            SecurityContext ctxt = SecurityContext.Guest;
            IDiagnosticsService diag = Services.RequestInterface(ctxt, typeof(IDiagnosticsService)) as IDiagnosticsService;

            _logEntryFlags = diag.GetLoggingFlags(ref ctxt);
        }
        catch
        {
    	    _logEntryFlags = DefaultFlags;
        }

        // For an entry assembly at C:\app\Server.exe this gives Process.Path combined with
        // "~server.log.queue". Every process started from the same executable name and using the
        // same Process.Path therefore shares one queue file.
        string logFilePath = Path.Combine(
            Process.Path, 
            string.Format(
                "~{0}.log.queue", 
                Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).ToLower());

        // The file name is lower-cased, so names that differ only in case open the same queue file;
        // the folder stays as it is, for file systems that tell case apart.
        _logEntryQueue = new PersistentQueue(logFilePath);
        _logEntryQueue.PageSize = -1;
        // Switches _closed to false and, if entries were left in the queue file, schedules a
        // worker to drain them.
        Open();
    }

	/// <summary>
	/// A change affects only entries written after it. Entries already in the queue are still
	/// recorded, because LogThread does not look at the flags.
	/// </summary>
	public static LogEntryType LoggingFlags 
	{
		get
		{
			lock (typeof(Log)) 
			{
				return _logEntryFlags;
			}
		}
		set
		{
			lock (typeof(Log)) 
			{
				_logEntryFlags = value;
			}
		}
	}

    /// <summary>
    /// Each no-context overload passes a SecurityContext cast of null. The cast picks the
    /// SecurityContext overloads over the CallContext ones, which a bare null would make ambiguous.
    /// The entry then gets user 0, no session and session type -1.
    /// </summary>
    public static void Write(string logEntryText)
    {
        try { Write((SecurityContext)null, LogEntryType.Trace, logEntryText, null); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (17) " + ex.Message); }
    }

    /// <summary>
    /// The heading is null, so the trace line shows an empty Heading field.
    /// </summary>
    public static void Write(LogEntryType logEntryType, string logEntryText)
    {
        try { Write((SecurityContext)null, logEntryType, null, logEntryText, null); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (18) " + ex.Message); }
    }

    public static void Write(LogEntryType logEntryType, string logEntryHeading, string logEntryText)
    {
        try { Write((SecurityContext)null, logEntryType, logEntryHeading, logEntryText, null); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (19) " + ex.Message); }
    }

    /// <summary>
    /// Leaves the choice of entry type to the SecurityContext overload, which picks it from the
    /// exception's class.
    /// </summary>
    public static void Write(Exception exception)
    {
        try { Write((SecurityContext)null, exception); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (20) " + ex.Message); }
    }

    public static void Write(Exception exception, string additionalInfo)
    {
        try { Write((SecurityContext)null, exception, additionalInfo); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (21) " + ex.Message); }
    }

    public static void Write(LogEntryType logEntryType, Exception exception)
    {
        try { Write((SecurityContext)null, logEntryType, exception); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (22) " + ex.Message); }
    }

    public static void Write(LogEntryType logEntryType, Exception exception, string additionalInfo)
    {
        try { Write((SecurityContext)null, logEntryType, exception, additionalInfo); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (23) " + ex.Message); }
    }

    public static void Write(CallContext context, string logEntryText)
    {
        try { Write(context, LogEntryType.Trace, logEntryText, null); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (1) " + ex.Message); }
    }

    public static void Write(CallContext context, LogEntryType logEntryType, string logEntryText)
    {
        try { Write(context, logEntryType, null, logEntryText, null); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (2) " + ex.Message); }
    }

    public static void Write(CallContext context, LogEntryType logEntryType, string logEntryHeading, string logEntryText)
    {
        try { Write(context, logEntryType, logEntryHeading, logEntryText, null); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (3) " + ex.Message); }
    }

    /// <summary>
    /// A subclass of ApplicationException is logged as RuleViolation, and any other exception as
    /// SystemException. A null exception is also classed as SystemException. Reading its type then
    /// throws a NullReferenceException, which the next overload catches and traces, so nothing is
    /// logged.
    /// </summary>
    public static void Write(CallContext context, Exception exception)
    {
        LogEntryType logEntryType;

        if (exception is ApplicationException)
            logEntryType = LogEntryType.RuleViolation;
        else
            logEntryType = LogEntryType.SystemException;

        try { Write(context, logEntryType, exception); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (4) " + ex.Message); }
    }

    public static void Write(CallContext context, Exception exception, string additionalInfo)
    {
        LogEntryType logEntryType;

        if (exception is ApplicationException)
            logEntryType = LogEntryType.RuleViolation;
        else
            logEntryType = LogEntryType.SystemException;

        try { Write(context, logEntryType, exception, additionalInfo); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (5) " + ex.Message); }
    }

    /// <summary>
    /// Heading is the exception's full type name, text is "(Source) Message" and the call stack is
    /// StackTrace. For example, Source "Billing" and Message "Bad input" give "(Billing) Bad
    /// input".
    /// </summary>
    public static void Write(CallContext context, LogEntryType logEntryType, Exception exception)
    {
        try
        {
            Write(
            context,
            logEntryType,
            exception.GetType().FullName,
            string.Format("({0}) {1}", exception.Source, exception.Message),
            exception.StackTrace);
        }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (6) " + ex.Message); }
    }

    /// <summary>
    /// Same layout as the overload above, with the extra text appended after a blank line and an
    /// "Additional Info:" label.
    /// </summary>
    public static void Write(CallContext context, LogEntryType logEntryType, Exception exception, string additionalInfo)
    {
        try
        {
            Write(
                context,
                logEntryType,
                exception.GetType().FullName,
                string.Format("({0}) {1}\n\nAdditional Info:\n\n{2}", exception.Source, exception.Message, additionalInfo),
                exception.StackTrace);
        }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (7) " + ex.Message); }
    }

    /// <summary>
    /// A CallContext entry also carries the tracking id, instance id, depth and originating process
    /// and machine taken from that context.
    /// </summary>
    public static void Write(CallContext context, LogEntryType logEntryType, string logEntryHeading, string logEntryText, string callStack)
    {
        try
        {
            Write(new LogEntry(context, (int)logEntryType, logEntryHeading, logEntryText, callStack));
        }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (8) " + ex.Message); }
    }

    /// <summary>
    /// This overload and the ones below mirror the CallContext overloads. The difference is that
    /// the entry has no tracking or instance id, has depth -1 and names this process as the
    /// originator.
    /// </summary>
    public static void Write(SecurityContext context, string logEntryText)
    {
        try { Write(context, LogEntryType.Trace, logEntryText, null); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (9) " + ex.Message); }
    }

    public static void Write(SecurityContext context, LogEntryType logEntryType, string logEntryText)
    {
        try { Write(context, logEntryType, null, logEntryText, null); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (10) " + ex.Message); }
    }

    public static void Write(SecurityContext context, LogEntryType logEntryType, string logEntryHeading, string logEntryText)
    {
        try { Write(context, logEntryType, logEntryHeading, logEntryText, null); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (11) " + ex.Message); }
    }

    /// <summary>
    /// Uses the same classification as the CallContext version: ApplicationException maps to
    /// RuleViolation and everything else to SystemException.
    /// </summary>
    public static void Write(SecurityContext context, Exception exception)
    {
        LogEntryType logEntryType;

        if (exception is ApplicationException)
            logEntryType = LogEntryType.RuleViolation;
        else
            logEntryType = LogEntryType.SystemException;

        try { Write(context, logEntryType, exception); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (12) " + ex.Message); }
    }

    public static void Write(SecurityContext context, Exception exception, string additionalInfo)
    {
        LogEntryType logEntryType;

        if (exception is ApplicationException)
            logEntryType = LogEntryType.RuleViolation;
        else
            logEntryType = LogEntryType.SystemException;

        try { Write(context, logEntryType, exception, additionalInfo); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (13) " + ex.Message); }
    }

    /// <summary>
    /// Uses the same heading, text and call-stack layout as the CallContext version.
    /// </summary>
    public static void Write(SecurityContext context, LogEntryType logEntryType, Exception exception)
    {
        try
        {
            Write(
                context,
                logEntryType,
                exception.GetType().FullName,
                string.Format("({0}) {1}", exception.Source, exception.Message),
                exception.StackTrace);
        }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (14) " + ex.Message); }
    }

    public static void Write(SecurityContext context, LogEntryType logEntryType, Exception exception, string additionalInfo)
    {
        try
        {
            Write(
                context,
                logEntryType,
                exception.GetType().FullName,
                string.Format("({0}) {1}\n\nAdditional Info:\n\n{2}", exception.Source, exception.Message, additionalInfo),
                exception.StackTrace);
        }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (15) " + ex.Message); }
    }

    /// <summary>
    /// Every SecurityContext overload ends here. A failure while building the LogEntry is traced
    /// rather than thrown.
    /// </summary>
    public static void Write(SecurityContext context, LogEntryType logEntryType, string logEntryHeading, string logEntryText, string callStack)
    {
        try
        {
            Write(new LogEntry(context, (int)logEntryType, logEntryHeading, logEntryText, callStack));
        }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (16) " + ex.Message); }
    }

    /// <summary>
    /// Unlike the overloads with a context, the three no-context WriteFormat methods catch nothing.
    /// A bad format string or a null format throws its FormatException or ArgumentNullException to
    /// the caller.
    /// </summary>
    public static void WriteFormat(string logEntryFormat, params object[] args)
    {
        Write((SecurityContext)null, LogEntryType.Trace, string.Format(logEntryFormat, args), null);
    }

    public static void WriteFormat(LogEntryType logEntryType, string logEntryFormat, params object[] args)
    {
        Write((SecurityContext)null, logEntryType, null, string.Format(logEntryFormat, args), null);
    }

    public static void WriteFormat(LogEntryType logEntryType, string logEntryHeading, string logEntryFormat, params object[] args)
    {
        Write((SecurityContext)null, logEntryType, logEntryHeading, string.Format(logEntryFormat, args), null);
    }

    /// <summary>
    /// String formatting happens inside the try block, so format errors are traced instead of
    /// thrown.
    /// </summary>
    public static void WriteFormat(CallContext context, string logEntryFormat, params object[] args)
    {
        try { Write(context, LogEntryType.Trace, string.Format(logEntryFormat, args), null); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (24) " + ex.Message); }
    }

    public static void WriteFormat(CallContext context, LogEntryType logEntryType, string logEntryFormat, params object[] args)
    {
        try { Write(context, logEntryType, null, string.Format(logEntryFormat, args), null); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (25) " + ex.Message); }
    }

    public static void WriteFormat(CallContext context, LogEntryType logEntryType, string logEntryHeading, string logEntryFormat, params object[] args)
    {
        try { Write(context, logEntryType, logEntryHeading, string.Format(logEntryFormat, args), null); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (26) " + ex.Message); }
    }

    public static void WriteFormat(SecurityContext context, string logEntryFormat, params object[] args)
    {
        try { Write(context, LogEntryType.Trace, string.Format(logEntryFormat, args), null); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (27) " + ex.Message); }
    }

    public static void WriteFormat(SecurityContext context, LogEntryType logEntryType, string logEntryFormat, params object[] args)
    {
        try { Write(context, logEntryType, null, string.Format(logEntryFormat, args), null); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (28) " + ex.Message); }
    }

    public static void WriteFormat(SecurityContext context, LogEntryType logEntryType, string logEntryHeading, string logEntryFormat, params object[] args)
    {
        try { Write(context, logEntryType, logEntryHeading, string.Format(logEntryFormat, args), null); }
        catch (Exception ex) { Trace.WriteLine("failed Write to log (29) " + ex.Message); }
    }

    /// <summary>
    /// The single path every overload reaches. Trace output happens regardless of LoggingFlags, and
    /// only the queueing step is filtered. Each step has its own try block, so a failure in one
    /// does not skip the next.
    /// </summary>
    public static void Write(LogEntry logEntry)
    {
        // Write the the log entry to the trace listeners.
        try { Debug.Assert(logEntry.LogEntryType != (int)LogEntryType.None, "Cannot specify a log entry type of 'None' for recording."); }
        catch (Exception ex) { Trace.WriteLine("failed to Assert Debug message) " + ex.Message); }

        // This is an equality test, not a bit test. Only an entry whose type is exactly 0x20 goes
        // to the event writer, so a combined value such as 0x30 would not.
        if (logEntry.LogEntryType == (int)LogEntryType.SystemException)
        {
            try
            {
                Process.EventWriter.WriteEntry(
                    string.Format("[{0}] {1}\n\n{2}",
                    logEntry.LogEntryHeading,
                    logEntry.LogEntryText,
                    logEntry.CallStack), EventLogEntryType.Error);
            }
            catch (Exception ex) { Trace.WriteLine("failed WriteEntry to machine Application log " + ex.Message); }
        }

        // Debug entries go through Debug.Write, which is removed from builds without DEBUG. All
        // other types go to Trace.Write. Failures in either are swallowed without a message.
        if (logEntry.LogEntryType == (int)LogEntryType.Debug)
        {
            try { Debug.Write(FormatForTrace(logEntry)); }
            catch (Exception) { }
        }
        else
        {
            try { Trace.Write(FormatForTrace(logEntry)); }
            catch (Exception) { }
        }

        try
        {
            // Queue the message for writing to the dabase.	
            if ((logEntry.LogEntryType & (int)LoggingFlags) != 0)
            {
                // The filter above is a bitwise test. With the default 0x78, a Warning (0x08)
                // gives 0x08 and is queued, while a Trace entry (0x02) gives 0 and is dropped
                // here. The enqueue happens outside the lock.
                _logEntryQueue.Enqueue(logEntry);

                lock (typeof(Log))
                {
                    // While Log is closed, entries still pile up in the queue. The next Open
                    // schedules a worker for them.
                    if (!_loggingThreadRunning && !_closed)
                    {
                        _loggingThreadRunning = true;
                        ThreadPool.QueueUserWorkItem(new WaitCallback(LogThread));
                    }
                }
            }
        }
        catch (Exception ex) { Trace.WriteLine("failed Write queue entry for logging " + ex.Message); }
    }

    /// <summary>
    /// Does nothing if Log is already open. It schedules a worker only when the queue has items,
    /// since Write starts one for each new entry anyway.
    /// </summary>
    public static void Open()
    {
        lock (typeof(Log))
        {
            if (_closed)
            {
                _closed = false;

                if (!_loggingThreadRunning && _logEntryQueue.HasNextItem)
                {
                    _loggingThreadRunning = true;
                    ThreadPool.QueueUserWorkItem(new WaitCallback(LogThread));
                }
            }
        }
    }

    /// <summary>
    /// Does not wait for a record already in progress. The running worker notices _closed only
    /// before its next entry, and entries still queued stay for the next Open.
    /// </summary>
    public static void Close()
    {
        lock (typeof(Log))
        {
            if (!_closed)
            {
                _closed = true;
                _logEntryQueue.Compact(false);
            }
        }
    }

    /// <summary>
    /// Text comes first, then user id, UTC timestamp, type and heading, ending in a newline.
    /// Casting the type to the flags enum names combined bits, so 0x48 prints as "Warning, Audit".
    /// </summary>
    private static string FormatForTrace(LogEntry logEntry)
    {
        return string.Format("{0} [User: {1}] [TimeStamp: {2}] [Type: {3}] [Heading: {4}]\n",
            (logEntry.LogEntryText),
            logEntry.UserId,
            logEntry.TimeStamp,
            ((LogEntryType)logEntry.LogEntryType),
            (logEntry.LogEntryHeading));
    }

	/// <summary>
	/// Runs on a thread-pool thread. Each entry is peeked, recorded, then dequeued, so it leaves
	/// the queue only after RecordLogEntry returns. If recording throws, the loop ends with that
	/// entry still at the head, and the next Write or Open schedules a worker that retries it.
	/// </summary>
	private static void LogThread(object state)
    {
        // Starts as null so that the finally block skips Dispose if getting the guest context
        // throws.
        SecurityContext ctxt = null;

		try
		{ 
            ctxt = SecurityContext.Guest;

            IDiagnosticsService diag = Services.RequestInterface(ctxt, typeof(IDiagnosticsService)) as IDiagnosticsService;

            LogEntry logEntry;

			// The loop ends when Peek gives null or an item that is not a LogEntry.
			while ((logEntry = (_logEntryQueue.Peek() as LogEntry)) != null)
			{ 
                // The closed check happens once per entry, under the lock. Returning from here
                // still runs the finally block, which clears the running flag.
                lock (typeof(Log))
                {
                    if (_closed)
                        return;
                }

                diag.RecordLogEntry(ref ctxt, logEntry);
                _logEntryQueue.Dequeue();
			}
		}
		catch (ThreadAbortException)
		{
			// The exception is rethrown, and the finally block below still resets the flag and
			// disposes the context.
			throw;
		}
		catch (Exception ex)
		{
  			Trace.WriteLine("Failed to record LogEntry! " + ex.Message);
		}
		finally
		{
			// The flag is cleared without the lock. Only after this can Write or Open schedule the
			// next worker.
			_loggingThreadRunning = false;

            if (ctxt != null)
                ctxt.Dispose();
		}
	}
}

}//EOF
