/*
 * Holds one text entry with the local time it was created; both values can be replaced after
 * construction.
 */
using System;

namespace MIROTOR.Library.Diagnostics {
	public class CircularMessage {
		private string message;
		private DateTime timestamp;


		public CircularMessage(string msg) {
			message = msg;
			timestamp = DateTime.Now;
		}

		public string Message {
			get { return message; }
			set { message = value; }
		}

		public DateTime TimeStamp {
			get { return timestamp; }
			set { timestamp = value; }
		}
	}
}
