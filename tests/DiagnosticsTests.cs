/*
 * Tests the timers, whose Duration is in milliseconds, and the trace listener that keeps recent
 * trace lines in the static CircularMessageList.
 */
using System.Diagnostics;
using System.Threading;
using MIROTOR.Library.Diagnostics;
using Xunit;

namespace TelsaRio.Tests
{
	public class DiagnosticsTests
	{
		[Fact]
		public void TraceTimerMeasuresTheTimeOfABlock()
		{
			TraceTimer timer = TraceTimer.Timer("block");
			// Timer hands back a Win32Timer here.
			Assert.IsType<Win32Timer>(timer);
			Thread.Sleep(60);
			timer.Stop();
			// After a 60 ms sleep the duration must lie between 50 and 5000 ms, leaving room for a
			// coarse clock and a slow machine.
			Assert.InRange(timer.Duration, 50, 5000);
			Assert.StartsWith("block completed in ", timer.ToString());
		}

		[Fact]
		public void StandardTimerMeasuresInDateTimeTicks()
		{
			StandardTimer timer = new StandardTimer();
			timer.Start();
			Thread.Sleep(60);
			timer.Stop();
			Assert.InRange(timer.Duration, 50, 5000);
			// A DateTime tick is 100 ns, so 10000 ticks make one millisecond.
			Assert.Equal(timer.Duration, timer.Ticks / 10000.0, 3);
		}

		[Fact]
		public void TraceListenerLogKeepsTheNewestThousandLinesNewestFirst()
		{
			TraceListenerLog listener = new TraceListenerLog();
			System.Diagnostics.Trace.Listeners.Add(listener);
			try
			{
				// The list is static, so earlier trace output is cleared first.
				CircularMessageList.Clear();
				for (int i = 0; i < 1005; i++)
					System.Diagnostics.Trace.WriteLine("line " + i);
				listener.Fail("broken");

				Assert.Equal(1000, CircularMessageList.Count);
				Assert.Equal("*FAIL* broken", CircularMessageList.GetMessage(0).Message);
				Assert.Equal("line 1004", CircularMessageList.GetMessage(1).Message);
				Assert.Equal("line 6", CircularMessageList.GetMessage(999).Message);
				Assert.Null(CircularMessageList.GetMessage(1000));

				CircularMessageList.Clear();
				Assert.Equal(0, CircularMessageList.Count);
				Assert.Null(CircularMessageList.GetMessage(0));
			}
			finally
			{
				// The listener is removed so later trace output doesn't reach the static list.
				System.Diagnostics.Trace.Listeners.Remove(listener);
			}
		}
	}
}
