/*
 * Defines LogEntry, a serializable record of one log event, along with the LogEntryType flags and
 * the CounterEntryUnit units. The three convenience constructors derive user, session and origin
 * from no context, a SecurityContext or a CallContext, and chain to the twelve-parameter
 * constructor. That constructor stamps the logging process and machine, the thread id and a UTC
 * time itself. The seventeen-parameter constructor takes every field as given, including
 * LogEntryId, which no other constructor sets. Every value is exposed through read-only
 * properties.
 */
namespace MIROTOR.TelsaRio.Diagnostics
{
using System;
using System.Runtime.Serialization;
using MIROTOR.Library.Serialization;

[Serializable]
public class LogEntry : VersionSafeSerializableBase
{
    /// <summary>
    /// Returns UTC, so TimeStamp and the Log trace line are in UTC. The lock means concurrent
    /// callers read the clock one at a time.
    /// </summary>
    public static DateTime GetSynchronizedUtcTimeStamp()
    {
        lock (typeof(LogEntry))
        {
            return DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Stays 0 unless the seventeen-parameter constructor supplies it.
    /// </summary>
    private int logEntryId = 0;
    private int userId = 0;
    private string sessionId = null;
    private string trackingId = null; 
    private string instanceId = null;
    /// <summary>
    /// -1 here and in sessionType marks an entry built without a context.
    /// </summary>
    private int depth = -1;
    private string loggingProcessName = null; 
    private string loggingMachineName = null; 
    private int threadId = 0;
    private DateTime timeStamp = DateTime.MinValue;
    private string originatingProcessName = null; 
    private string originatingMachineName = null; 
    private int sessionType = -1;
    /// <summary>
    /// Field initializers run before every constructor, including the serialization one. Each
    /// public constructor overwrites this default of Debug (1).
    /// </summary>
    private int logEntryType = (int)MIROTOR.TelsaRio.Diagnostics.LogEntryType.Debug;
    private string logEntryHeading = null; 
    private string logEntryText = null;
    private string callStack = null;

    /// <summary>
    /// With no context, the entry gets user 0, no session and session type -1, and names this
    /// process and machine as the originator.
    /// </summary>
    public LogEntry(
        int logEntryType, 
        string logEntryHeading, 
        string logEntryText, 
        string callStack)
        : this(
        0,
        null, 
        null, 
        null, 
        -1, 
        Process.ApplicationName, 
        Process.MachineName, 
        -1, 
        logEntryType, 
        logEntryHeading , 
        logEntryText, 
        callStack)
    {
    }

    /// <summary>
    /// A null context gives user 0, a null session and session type -1. Tracking id and instance id
    /// are always null here, and depth is -1.
    /// </summary>
    public LogEntry(
        SecurityContext context, 
        int logEntryType, 
        string logEntryHeading, 
        string logEntryText, 
        string callStack)
        : this(
        (context != null) ? context.UserId : 0,
        (context != null) ? context.SessionId : null, 
        null, 
        null, 
        -1, 
        Process.ApplicationName, 
        Process.MachineName,
        (context != null) ? (int)context.SessionType : -1,
        logEntryType, 
        logEntryHeading, 
        logEntryText, 
        callStack)
    {
    }

    /// <summary>
    /// User and session come from the call context's SecurityContext. The originating process and
    /// machine come from the call context itself and can differ from the logging process and
    /// machine recorded below.
    /// </summary>
    public LogEntry( 
        CallContext context,
        int logEntryType, 
        string logEntryHeading, 
        string logEntryText, 
        string callStack)
        : this(
        (context != null) ? context.SecurityContext.UserId : 0, 
        (context != null) ? context.SecurityContext.SessionId : null, 
        (context != null) ? context.TrackingId : null, 
        (context != null) ? context.InstanceId : null, 
        (context != null) ? context.Depth  : -1, 
        (context != null) ? context.OriginatingProcessName : Process.ApplicationName, 
        (context != null) ? context.OriginatingMachineName : Process.MachineName, 
        (context != null) ? (int)context.SecurityContext.SessionType : -1, 
        logEntryType, 
        logEntryHeading, 
        logEntryText, 
        callStack)
    {
    }
    
    /// <summary>
    /// Logging process, machine, thread id and timestamp are not parameters; they are taken here.
    /// The timestamp is therefore when the entry is built, not when LogThread later records it. The
    /// thread id is the one AppDomain.GetCurrentThreadId reports for the constructing thread.
    /// </summary>
    public LogEntry(int userId, 
        string sessionId, 
        string trackingId, 
        string instanceId, 
        int depth, 
        string originatingProcessName, 
        string originatingMachineName, 
        int sessionType, 
        int logEntryType, 
        string logEntryHeading,  
        string logEntryText, 
        string callStack)
    {
        this.userId =  userId;
        this.sessionId =  sessionId;
        this.trackingId =  trackingId;
        this.instanceId =  instanceId;
        this.depth = depth;
        this.loggingProcessName = Process.ApplicationName;
        this.loggingMachineName = Process.MachineName;
        this.threadId = AppDomain.GetCurrentThreadId();
        this.timeStamp = GetSynchronizedUtcTimeStamp();
        this.originatingProcessName = originatingProcessName;
        this.originatingMachineName = originatingMachineName;
        this.sessionType = sessionType;
        this.logEntryType = logEntryType;
        this.logEntryHeading = logEntryHeading;
        this.logEntryText = logEntryText;
        this.callStack = callStack;
    }
   
    /// <summary>
    /// Sets all seventeen fields exactly as passed, with no values taken from the running process.
    /// </summary>
    public LogEntry(
        int logEntryId, 
        int userId,
        string sessionId, 
        string trackingId, 
        string instanceId, 
        int depth, 
        string loggingProcessName, 
        string loggingMachineName, 
        int threadId, 
        DateTime timeStamp,
        string originatingProcessName, 
        string originatingMachineName, 
        int sessionType, 
        int logEntryType, 
        string logEntryHeading, 
        string logEntryText, 
        string callStack)
    {
        this.logEntryId = logEntryId;
        this.userId =  userId;
        this.sessionId =  sessionId;
        this.trackingId =  trackingId;
        this.instanceId =  instanceId;
        this.depth = depth;
        this.loggingProcessName = loggingProcessName;
        this.loggingMachineName = loggingMachineName;
        this.threadId = threadId;
        this.timeStamp = timeStamp;
        this.originatingProcessName = originatingProcessName;
        this.originatingMachineName = originatingMachineName;
        this.sessionType = sessionType;
        this.logEntryType = logEntryType;
        this.logEntryHeading = logEntryHeading;
        this.logEntryText = logEntryText;
        this.callStack = callStack;
    }

	/// <summary>
	/// Leaves field restoration to VersionSafeSerializableBase.
	/// </summary>
	protected LogEntry(SerializationInfo info, StreamingContext context)
		: base(info, context)
	{
	}

    public int LogEntryId
    {
        get { return logEntryId; }
    }

    public int UserId
    {
        get { return userId; }
    }

    public string SessionId
    {
        get { return sessionId; }
    }

    public string TrackingId
    {
        get { return trackingId; }
    }

    public string InstanceId
    {
        get { return instanceId; }
    }

    public int Depth
    {
        get { return depth; }
    }

    public string LoggingProcessName
    {
        get { return loggingProcessName; }
    }
 
    public string LoggingMachineName
    {
        get { return loggingMachineName; }
    }
 
    public int ThreadId
    {
        get { return threadId; }
    }
 
    public DateTime TimeStamp
    {
        get { return timeStamp; }
    }
 
    public string OriginatingProcessName
    {
        get { return originatingProcessName; }
    }
 
    public string OriginatingMachineName
    {
        get { return originatingMachineName; }
    }
 
    public int SessionType
    {
        get { return sessionType; }
    }
 
    /// <summary>
    /// Stored as an int rather than the enum, so it can hold combined bits; Log casts when
    /// comparing or printing it.
    /// </summary>
    public int LogEntryType
    {
        get { return logEntryType; }
    }
 
    public string LogEntryHeading
    {
        get { return logEntryHeading; }
    }
 
    public string LogEntryText
    {
        get { return logEntryText; }
    }
 
    public string CallStack
    {
        get { return callStack; }
    }
}

/// <summary>
/// Each value is a separate bit, so types can be combined into a mask such as Log.LoggingFlags.
/// None (0) never passes a mask test.
/// </summary>
[Flags]
public enum LogEntryType
{
	None				= 0x00,
	Debug				= 0x01,
	Trace				= 0x02,
	DbAccess			= 0x04,
	Warning				= 0x08,
	RuleViolation		= 0x10,
	SystemException		= 0x20,
	Audit				= 0x40,
}

/// <summary>
/// A plain enum, not flags: each value names exactly one unit.
/// </summary>
public enum CounterEntryUnit
{
	Unknown				= 0,
	Count				= 1,
	Milliseconds		= 2,
	Bytes				= 3
};

}//EOF
