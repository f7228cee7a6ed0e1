/*
 * Measures wall-clock time between Start and Stop with DateTime.Now, giving milliseconds through
 * Duration and 100-nanosecond ticks through Ticks.
 */
using System;

namespace MIROTOR.Library.Diagnostics {
	public class StandardTimer : TraceTimer {
		DateTime startTime;
		DateTime stopTime;

		public StandardTimer() {
		}
		public override void Start() {
			this.startTime = DateTime.Now;
		}
		public override void Stop() {
			this.stopTime = DateTime.Now;
		}
		public override double Duration {
			get {
				// Turning the raw ticks into TimeSpans lets the difference be read in
				// milliseconds.
				TimeSpan stopts = new TimeSpan(stopTime.Ticks);
				TimeSpan startts = new TimeSpan(startTime.Ticks);
				return stopts.Subtract(startts).TotalMilliseconds;
			}
		}
		public long Ticks {
			get {
				return this.stopTime.Ticks - this.startTime.Ticks;
			}
		}
	}
}
