/*
 * Base for interval timers whose Dispose stops the timer and traces its id and duration in
 * milliseconds, so a using block times its body. The factory always creates a Win32Timer;
 * supplying an id starts it at once.
 */
using System;

namespace MIROTOR.Library.Diagnostics {
	public abstract class TraceTimer : IDisposable {
		protected string id;
		public abstract void Start();
		public abstract void Stop();
		public abstract double Duration {
			get;
		}
		public TraceTimer() {
		}
		public override string ToString() {
			return String.Format("{0} completed in {1} (ms)", this.id, this.Duration);
		}
		public virtual void Dispose() {
			this.Stop();
			Trace.Write(ToString());
		}
		public static TraceTimer Timer() {
			return TraceTimer.Timer("Timer", false);
		}
		public static TraceTimer Timer(string id) {
			return TraceTimer.Timer(id, true);
		}
		public static TraceTimer Timer(string id, bool autostart) {
			TraceTimer t;
			t = new Win32Timer();
			t.id = id;
			if (autostart) t.Start();
			return t;
		}
	}
}
