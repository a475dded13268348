/* Stand-in for Windows' kernel32.dll, which Linux lacks: only GetSystemTimePreciseAsFileTime, which the plug-in's journal
   handler calls. Built by the plug-in's build into libkernel32.dll.so, the name under which .NET finds DllImport("kernel32.dll"). */
#include <stdint.h>
#include <time.h>

/* 100-nanosecond intervals between 1601-01-01 (the FILETIME epoch) and 1970-01-01 (the Unix epoch). */
#define EPOCH_DIFFERENCE_100NS 116444736000000000LL

void GetSystemTimePreciseAsFileTime(int64_t *value)
{
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    *value = EPOCH_DIFFERENCE_100NS + (int64_t) now.tv_sec * 10000000LL + now.tv_nsec / 100;
}
