/*
 * A trace listener that stores each written line in the shared CircularMessageList and prefixes
 * failure messages with *FAIL*; Flush and Close do nothing.
 */
using System.Diagnostics;

namespace MIROTOR.Library.Diagnostics {
	public class TraceListenerLog : TraceListener {
		public TraceListenerLog() {
		}
		public override void Write(string message) {
			PutMessage(message);
		}
		public override void WriteLine(string message) {
			PutMessage(message);
		}
		public override void Fail(string message) {
			PutMessage("*FAIL* " + message);
		}
		public override void Flush() {
		}
		public override void Close() {
		}
		protected void PutMessage(string s) {
			CircularMessageList.AddMessage(s);
		}
	}
}
