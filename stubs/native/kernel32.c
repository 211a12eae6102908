/* Stand-in for kernel32.dll's GetTickCount64, so that RenneTec.ObsalinApi runs
 * off Windows: the real milliseconds since boot. */
#include <stdint.h>
#include <time.h>

uint64_t GetTickCount64(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_BOOTTIME, &ts);
    return (uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u;
}
