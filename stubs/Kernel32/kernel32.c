/*
 * Stand-in for Kernel32.dll under Mono: the two functions that Win32Timer
 * (MIROTOR.Library.Diagnostics) calls, on the system's monotonic clock.
 * The counter is in nanoseconds, so the frequency is 10^9 per second.
 */
#include <stdint.h>
#include <time.h>

int QueryPerformanceCounter(int64_t *count)
{
	struct timespec now;
	if (clock_gettime(CLOCK_MONOTONIC, &now) != 0)
		return 0;
	*count = (int64_t)now.tv_sec * 1000000000 + now.tv_nsec;
	return 1;
}

int QueryPerformanceFrequency(int64_t *frequency)
{
	*frequency = 1000000000;
	return 1;
}
