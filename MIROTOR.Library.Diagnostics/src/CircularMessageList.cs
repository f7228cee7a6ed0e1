/*
 * Keeps the latest 1000 messages in one static ring buffer shared by the whole process and guarded
 * by a single mutex. Adding past the end overwrites the oldest entry, and reads count backward
 * from the newest.
 */
using System.Threading;

namespace MIROTOR.Library.Diagnostics {
	public class CircularMessageList {
		private static int m_listSize = 1000;
		private static int m_nextItem = 0;
		private static bool m_wrapped = false;
		private static Mutex m_listLock = new Mutex();
		private static CircularMessage[] m_msgList = null;

		static CircularMessageList() {
			m_msgList = new CircularMessage[m_listSize];
		}

		public static int Count {
			get {
				try {
					m_listLock.WaitOne();
					if (!m_wrapped) return m_nextItem;
					return m_listSize;
				}
				finally {
					m_listLock.ReleaseMutex();
				}
			}
		}

		public static void Clear() {
			try {
				m_listLock.WaitOne();
				// Cleared slots keep their old entries, but Count and GetMessage only look below
				// m_nextItem until the buffer wraps again.
				m_wrapped = false;
				m_nextItem = 0;
			}
			finally {
				m_listLock.ReleaseMutex();
			}
		}


		public static void AddMessage( string message ) {
			try {
				CircularMessage newmsg = new CircularMessage( message );
				m_listLock.WaitOne();
				m_msgList[m_nextItem] = newmsg;
				m_nextItem++;
				if( m_nextItem >= m_listSize ) {
					m_wrapped = true;
					m_nextItem = 0;
				}
			}
			finally {
				m_listLock.ReleaseMutex();
			}
		}

		public static CircularMessage GetMessage( int index ) {
			try {
				m_listLock.WaitOne();
				// Count takes the same mutex again, which works because a Mutex can be re-acquired
				// by the thread that owns it.
				if( (index < 0) || (index >= Count) ) return null;

				// index zero is the most recently added message

				int actualIndex = m_nextItem - (index+1);
				// After a wrap with m_nextItem at 2, index 4 gives 2-5 = -3, which becomes slot
				// 997.
				if( actualIndex < 0 ) actualIndex = m_listSize + actualIndex;
				return m_msgList[actualIndex];
			}
			finally {
				m_listLock.ReleaseMutex();
			}
		}

		/// <summary>
		/// Lets a caller hold the list across several GetMessage calls; it must be paired with
		/// ReleaseLock on the same thread.
		/// </summary>
		public static void AcquireLock() {
			m_listLock.WaitOne();
		}

		public static void ReleaseLock() {
			m_listLock.ReleaseMutex();
		}

	}

}
