/*
 * Collects counter readings as entries and hands them to a diagnostics service in the background.
 * Each Write overload builds a CounterEntry and passes it to Write(CounterEntry). That method
 * enqueues the entry in a synchronized queue and, when no worker is active and the class is open,
 * starts LogThread on the thread pool. LogThread sends queued entries in order and removes each
 * one only after the service has accepted it. CountersEnabled, the open/closed flag and the worker
 * flag are shared static state, guarded by a lock on the Counter type.
 */
using System;
using System.Web;
using System.IO.Compression;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.Serialization;
using MIROTOR.Library.Serialization;

namespace MIROTOR.TelsaRio.Diagnostics{
	public class Counter {

		/// <summary>
		/// Fallback used by the static constructor when the enabled setting cannot be read from the
		/// diagnostics service.
		/// </summary>
		public const bool DefaultEnabled = true;

		private static bool _countersEnabled;
		private static Queue _counterEntryQueue;
		/// <summary>
		/// Set only under the type lock and only when false, so at most one LogThread worker takes
		/// entries from the queue at a time; the worker clears it in its finally block.
		/// </summary>
		private static bool _loggingThreadRunning = false;
		/// <summary>
		/// Starts true, but the static constructor calls Open, so the class is open once
		/// initialized; while closed, no new worker starts and a running worker stops before its
		/// next entry.
		/// </summary>
		private static bool _closed = true;

		/// <summary>
		/// Private, so the type is used only through its static members.
		/// </summary>
		private Counter(){
		}

		/// <summary>
		/// Any exception while asking the service leaves counters enabled through DefaultEnabled,
		/// including the case where the as-cast yields null and the GetCountersEnabled call then
		/// fails. After the setting is resolved, the queue is created and Open marks the class
		/// open, so the first Write can start a worker.
		/// </summary>
		static Counter(){
			try{
				SecurityContext securityContext = SecurityContext.Guest;
				IDiagnosticsService service = Services.RequestInterface(securityContext,
				  typeof(IDiagnosticsService)) as IDiagnosticsService;
				_countersEnabled = service.GetCountersEnabled(ref securityContext);
			}
			catch{
				_countersEnabled = DefaultEnabled;
			}
			_counterEntryQueue = Queue.Synchronized(new Queue());
			Open();
		}

		/// <summary>
		/// Reads and writes share the type lock used by Open, Close and Write. Turning counters off
		/// makes later Writes drop their entries, but entries already queued stay in place and a
		/// running worker keeps sending them.
		/// </summary>
		public static bool CountersEnabled{
			get{
				lock(typeof(Counter)){
					return _countersEnabled;
				}
			}
			set{
				lock(typeof(Counter)){
					_countersEnabled = value;
				}
			}
		}

      /// <summary>
      /// Each overload wraps its arguments in a CounterEntry and hands it to Write(CounterEntry);
      /// the entry is built even when counters are disabled.
      /// </summary>
      public static void Write(decimal counterEntryValue, int counterEntryUnit){
         Write(new CounterEntry(null, null, counterEntryValue, counterEntryUnit));
      }

		public static void Write(string counter, decimal counterEntryValue, int counterEntryUnit){
         Write(new CounterEntry(counter, null, counterEntryValue, counterEntryUnit));
		}

		public static void Write(string counter, string instance, decimal counterEntryValue, int counterEntryUnit){
         Write(new CounterEntry(counter, instance, counterEntryValue, counterEntryUnit));
		}

		/// <summary>
		/// CallContext overloads copy user, session and session type from context.SecurityContext,
		/// plus the tracking, instance, depth and origin fields. A null context fails in the
		/// CounterEntry constructor, before the enabled check.
		/// </summary>
		public static void Write(CallContext context, decimal counterEntryValue, int counterEntryUnit){
			Write(
				new CounterEntry(
				   context,
               null,
               null,
               counterEntryValue,
               counterEntryUnit)
				);
		}

		public static void Write(CallContext context, string counter, decimal counterEntryValue, int counterEntryUnit){
			Write(
				new CounterEntry(
               context,
               counter,
               null,
               counterEntryValue,
               counterEntryUnit)
				);
		}

		public static void Write(CallContext context, string counter, string instance, decimal counterEntryValue, int counterEntryUnit){
			Write(
				new CounterEntry(
               context,
               counter,
               instance,
               counterEntryValue,
               counterEntryUnit)
				);
		}

		/// <summary>
		/// SecurityContext overloads fill in user, session and session type, set depth to 0 and
		/// leave the tracking, instance and origin fields null.
		/// </summary>
		public static void Write(SecurityContext context, decimal counterEntryValue, int counterEntryUnit){
			Write(
				new CounterEntry(
               context,
               null,
               null,
               counterEntryValue,
               counterEntryUnit)
				);
		}

		public static void Write(SecurityContext context, string counter, decimal counterEntryValue, int counterEntryUnit){
			Write(
				new CounterEntry(
               context,
					counter,
					null,
					counterEntryValue,
					counterEntryUnit)
				);
		}

		public static void Write(SecurityContext context, string counter, string instance, decimal counterEntryValue, int counterEntryUnit){
			Write(
				new CounterEntry(
               context,
					counter,
					instance,
					counterEntryValue,
					counterEntryUnit)
				);
		}

      /// <summary>
      /// Double overloads convert through Convert.ToDecimal, so 2.5 becomes 2.5m. NaN, infinities
      /// or values beyond the decimal range throw OverflowException before anything is queued.
      /// </summary>
      public static void Write(double counterEntryValue, int counterEntryUnit){
         Write(Convert.ToDecimal(counterEntryValue), counterEntryUnit);
      }

		public static void Write(string counter, double counterEntryValue, int counterEntryUnit){
         Write(counter, Convert.ToDecimal(counterEntryValue), counterEntryUnit);
		}

		public static void Write(string counter, string instance, double counterEntryValue, int counterEntryUnit){
         Write(counter, instance, Convert.ToDecimal(counterEntryValue), counterEntryUnit);
		}

		public static void Write(CallContext context, double counterEntryValue, int counterEntryUnit){
			Write(context, Convert.ToDecimal(counterEntryValue), counterEntryUnit);
		}

		public static void Write(CallContext context, string counter, double counterEntryValue, int counterEntryUnit){
			Write(context, counter, Convert.ToDecimal(counterEntryValue), counterEntryUnit);
		}

		public static void Write(CallContext context, string counter, string instance, double counterEntryValue, int counterEntryUnit){
			Write(context, counter, instance, Convert.ToDecimal(counterEntryValue), counterEntryUnit);
		}

		public static void Write(SecurityContext context, double counterEntryValue, int counterEntryUnit){
			Write(context, Convert.ToDecimal(counterEntryValue), counterEntryUnit);
		}

		public static void Write(SecurityContext context, string counter, double counterEntryValue, int counterEntryUnit){
			Write(context, counter, Convert.ToDecimal(counterEntryValue), counterEntryUnit);
		}

		public static void Write(SecurityContext context, string counter, string instance, double counterEntryValue, int counterEntryUnit){
			Write(context, counter, instance, Convert.ToDecimal(counterEntryValue), counterEntryUnit);
		}

		/// <summary>
		/// An entry is queued even while the class is closed; it waits until a Write after Open
		/// starts a worker. Example: with the class open and no worker, the first call sets the
		/// flag and starts LogThread, and calls made while that worker runs only enqueue.
		/// </summary>
		public static void Write(CounterEntry counterEntry){
         if(CountersEnabled){
            _counterEntryQueue.Enqueue(counterEntry);
            lock(typeof(Counter)){
               if(_loggingThreadRunning == false && _closed == false){
                  _loggingThreadRunning = true;
                  ThreadPool.QueueUserWorkItem(new WaitCallback(LogThread));
               }
            }
         }
      }

		/// <summary>
		/// Only flips the flag and starts no worker, so entries queued while closed are sent after
		/// the next Write.
		/// </summary>
		public static void Open(){
			lock(typeof(Counter)){
				if(_closed == true)
					_closed = false;
			}
		}

		/// <summary>
		/// A running worker stops before its next entry and leaves the rest queued; Write keeps
		/// enqueuing while closed.
		/// </summary>
		public static void Close(){
			lock(typeof(Counter)){
				if(_closed == false)
					_closed = true;
			}
		}

		/// <summary>
		/// One service instance is requested per run and reused for every entry sent in that run.
		/// </summary>
		private static void LogThread(object state){
			SecurityContext securityContext = null;
			try{
				securityContext = SecurityContext.Guest;
				IDiagnosticsService service = Services.RequestInterface(securityContext,
				  typeof(IDiagnosticsService)) as IDiagnosticsService;
				// The closed check is repeated for each entry, so Close takes effect between
				// records rather than only when the worker starts.
				while(_counterEntryQueue != null && _counterEntryQueue.Count > 0){
					lock(typeof(Counter)){
						if(_closed == true)
							return;
					}
					// Peek followed by Dequeue stays consistent because only one worker runs at a
					// time. If RecordCounterEntry throws, the entry stays at the head of the queue
					// and is retried by the next worker.
					CounterEntry counterEntry = _counterEntryQueue.Peek() as CounterEntry;
					service.RecordCounterEntry(ref securityContext, counterEntry);
					_counterEntryQueue.Dequeue();
				}
			}
			catch(ThreadAbortException){
				throw;
			}
			catch(Exception exception){
				Trace.WriteLine("Failed to record CounterEntry! " + exception.Message);
			}
			finally{
				// Cleared even after an early return or a failure, so a later Write can start a
				// fresh worker; the security context obtained here is then disposed.
				_loggingThreadRunning = false;
				if(securityContext != null)
					securityContext.Dispose();
			}
		}

	}

	/// <summary>
	/// Holds one counter reading with the identity, origin and timing of the call that produced it;
	/// fields are set only in constructors and exposed read-only.
	/// </summary>
	[Serializable]
	public class CounterEntry : VersionSafeSerializableBase {

		/// <summary>
		/// Stays 0 unless a value is passed to the full constructor.
		/// </summary>
		private int counterEntryId = 0;
		private int userId = 0;
		private string sessionId = null;
		private string trackingId = null;
		private string instanceId = null;
		/// <summary>
		/// The -1 defaults for depth and session type match what the context-free constructor
		/// passes in.
		/// </summary>
		private int depth = -1;
		private string loggingProcessName = null;
		private string loggingMachineName = null;
		private int threadId = 0;
		private DateTime timeStamp = DateTime.MinValue;
		private string originatingProcessName = null;
		private string originatingMachineName = null;
		private int sessionType = -1;
		private string counter = null;
		private string instance = null;
		private decimal counterEntryValue = 0;
		private int counterEntryUnit = 0;

		/// <summary>
		/// Reads DateTime.UtcNow under a lock on the CounterEntry type, so concurrent constructors
		/// take their timestamps one at a time.
		/// </summary>
		public static DateTime GetSynchronizedUtcTimeStamp(){
			lock(typeof(CounterEntry)){
				return DateTime.UtcNow;
			}
		}

		/// <summary>
		/// Context-free form: user 0, every id and origin field null, depth and session type -1.
		/// </summary>
		public CounterEntry(
		  string counter,
        string instance,
        decimal counterEntryValue,
		  int counterEntryUnit) :
		  this(
		  0,
		  null,
		  null,
		  null,
        -1,
		  null,
        null,
		  -1,
		  counter,
		  instance,
		  counterEntryValue,
		  counterEntryUnit){
		}

      /// <summary>
      /// The session type enum is stored as its int value; a null context throws here.
      /// </summary>
      public CounterEntry(
        SecurityContext context,
        string counter,
        string instance,
        decimal counterEntryValue,
        int counterEntryUnit):
        this(
        context.UserId,
        context.SessionId,
        null,
        null,
        0,
        null,
        null,
        (int)context.SessionType,
        counter,
        instance,
        counterEntryValue,
        counterEntryUnit) {
      }

		/// <summary>
		/// Reads through context.SecurityContext, so both context and its SecurityContext must be
		/// non-null.
		/// </summary>
		public CounterEntry(
		  CallContext context,
		  string counter,
		  string instance,
		  decimal counterEntryValue,
		  int counterEntryUnit):
		  this(
		  context.SecurityContext.UserId,
		  context.SecurityContext.SessionId,
		  context.TrackingId,
		  context.InstanceId,
		  context.Depth,
		  context.OriginatingProcessName,
		  context.OriginatingMachineName,
		  (int)context.SecurityContext.SessionType,
		  counter,
		  instance,
        counterEntryValue,
        counterEntryUnit){
		}

		/// <summary>
		/// Fills the logging process, machine, thread id and UTC timestamp from the current call,
		/// separately from the originating fields the caller supplies; the id stays 0.
		/// </summary>
		public CounterEntry(
		  int userId,
		  string sessionId,
		  string trackingId,
		  string instanceId,
		  int depth,
		  string originatingProcessName,
		  string originatingMachineName,
		  int sessionType,
		  string counter,
		  string instance,
		  decimal counterEntryValue,
          int counterEntryUnit){

			this.userId = userId;
			this.sessionId = sessionId;
			this.trackingId = trackingId;
			this.instanceId = instanceId;
			this.depth = depth;
			this.loggingProcessName = Process.ApplicationName;
			this.loggingMachineName = Process.MachineName;
			this.threadId = AppDomain.GetCurrentThreadId();
			this.timeStamp = GetSynchronizedUtcTimeStamp();
			this.originatingProcessName = originatingProcessName;
			this.originatingMachineName = originatingMachineName;
			this.sessionType = sessionType;
			this.counter = counter;
			this.instance = instance;
         this.counterEntryValue = counterEntryValue;
         this.counterEntryUnit = counterEntryUnit;
		}

		/// <summary>
		/// Takes every field as given, including the id, logging names, thread id and timestamp, so
		/// nothing is read from the current thread or clock.
		/// </summary>
		public CounterEntry(
		  int counterEntryId,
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
		  string counter,
		  string instance,
		  decimal counterEntryValue,
		  int counterEntryUnit){
			this.counterEntryId = counterEntryId;
			this.userId = userId;
			this.sessionId = sessionId;
			this.trackingId = trackingId;
			this.instanceId = instanceId;
			this.depth = depth;
			this.loggingProcessName = loggingProcessName;
			this.loggingMachineName = loggingMachineName;
			this.threadId = threadId;
			this.timeStamp = timeStamp;
			this.originatingProcessName = originatingProcessName;
			this.originatingMachineName = originatingMachineName;
			this.sessionType = sessionType;
			this.counter = counter;
			this.instance = instance;
			this.counterEntryValue = counterEntryValue;
			this.counterEntryUnit = counterEntryUnit;
		}

		/// <summary>
		/// The body sets no fields, so the values after deserialization depend on the base
		/// constructor.
		/// </summary>
		protected CounterEntry(
		  System.Runtime.Serialization.SerializationInfo info,
		  System.Runtime.Serialization.StreamingContext context):
		  base(info, context){
		}

		/// <summary>
		/// Zero for entries made through any public constructor except the full one.
		/// </summary>
		public int CounterEntryId{
			get{
				return this.counterEntryId;
			}
		}

      public int UserId {
         get {
            return this.userId;
         }
      }

		public string SessionId{
			get{
				return this.sessionId;
			}
		}

		public string TrackingId{
			get{
				return this.trackingId;
			}
		}

		public string InstanceId{
			get{
				return this.instanceId;
			}
		}

		public int Depth{
			get{
				return this.depth;
			}
		}

		public string LoggingProcessName{
			get{
				return this.loggingProcessName;
			}
		}

		public string LoggingMachineName{
			get{
				return this.loggingMachineName;
			}
		}

		public int ThreadId{
			get{
				return this.threadId;
			}
		}

		public DateTime TimeStamp{
			get{
				return this.timeStamp;
			}
		}

		public string OriginatingProcessName{
			get{
				return this.originatingProcessName;
			}
		}

		public string OriginatingMachineName{
			get{
				return this.originatingMachineName;
			}
		}

		public int SessionType{
			get{
				return this.sessionType;
			}
		}

		public string Counter{
			get{
				return this.counter;
			}
		}

		public string Instance{
			get{
				return this.instance;
			}
		}

		public decimal CounterEntryValue{
			get{
				return this.counterEntryValue;
			}
		}

		public int CounterEntryUnit{
			get{
				return this.counterEntryUnit;
			}
		}

	}

}
