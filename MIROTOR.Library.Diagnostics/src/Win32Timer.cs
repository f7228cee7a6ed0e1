/*
 * Times intervals with the Windows performance counter, reading the counter frequency once at
 * construction and the count on Start and Stop.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace MIROTOR.Library.Diagnostics {
	public class Win32Timer : TraceTimer {
		[DllImport("Kernel32.dll")]
		private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

		[DllImport("Kernel32.dll")]
		private static extern bool QueryPerformanceFrequency(out long lpFrequency);

		long startTime;
		long stopTime;
		long freq;

		public Win32Timer() {
			this.startTime = 0;
			this.stopTime = 0;
			// Construction fails with the Win32 error when no counter frequency can be read.
			if (!QueryPerformanceFrequency(out this.freq)) throw new Win32Exception();
		}
		public override void Start() {
			QueryPerformanceCounter(out this.startTime);
		}
		public override void Stop() {
			QueryPerformanceCounter(out this.stopTime);
		}
		public override double Duration {
			// Duration is in milliseconds
			get {
				// Counts per millisecond are freq/1000, so 25,000 counts at freq 10,000,000 give
				// 2.5 ms.
				return (this.stopTime - this.startTime) / ((double)this.freq / 1000.0);
			}
		}
	}
}
