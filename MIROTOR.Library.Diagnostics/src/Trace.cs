/*
 * Passes text, optionally filled in with String.Format placeholders, to
 * System.Diagnostics.Trace.WriteLine so registered listeners receive it.
 */
using System.Diagnostics;

namespace MIROTOR.Library.Diagnostics {
	public class Trace {
		public Trace() {
		}
		public static void Write(string message) {
			System.Diagnostics.Trace.WriteLine(message);
		}
		public static void Write(string message, params object[] args) {
			Write(string.Format(message, args));
		}
	}
}
