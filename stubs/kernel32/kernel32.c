/* Stand-in for the two Windows Kernel32.dll functions HiPerfTimer imports, over the monotonic clock:
 * the counter counts nanoseconds. Mono maps Kernel32.dll to this library (Assembly-CSharp.dll.config). */
#include <time.h>

int QueryPerformanceCounter(long long *count)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    *count = (long long)now.tv_sec * 1000000000LL + now.tv_nsec;
    return 1;
}

int QueryPerformanceFrequency(long long *frequency)
{
    *frequency = 1000000000LL;
    return 1;
}
