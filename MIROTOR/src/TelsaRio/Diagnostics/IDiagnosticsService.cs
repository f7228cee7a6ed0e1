/*
 * Contract for recording log and counter entries and for reading or changing the logging flags and
 * the counter switch, each call taking a security context by reference.
 */
namespace MIROTOR.TelsaRio.Diagnostics
{
public interface IDiagnosticsService
{
	int RecordLogEntry(ref SecurityContext ctxt, LogEntry logEntry);

	int RecordCounterEntry(ref SecurityContext ctxt, CounterEntry counterEntry);

	LogEntryType GetLoggingFlags(ref SecurityContext ctxt);

	void SetLoggingFlags(ref SecurityContext ctxt, LogEntryType loggingFlags);

	bool GetCountersEnabled(ref SecurityContext ctxt);

	void SetCountersEnabled(ref SecurityContext ctxt, bool countersEnabled);
}
}//EOF
