/* Stand-in for the two kernel32 calls that MonitorService makes, read from Linux's /proc.
   Build: gcc -shared -fPIC -o stubs/libkernel32.so stubs/kernel32.c; load with LD_PRELOAD. */
#include <stdio.h>
#include <string.h>
#include <stdint.h>
#include <unistd.h>

typedef struct { uint32_t Low, High; } FileTimeRaw;
typedef struct { uint32_t dwLength, dwMemoryLoad; uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual; } MemStatusEx;

/* Clock ticks become 100 ns units, as Windows counts FILETIME. */
static void set_time(FileTimeRaw *f, unsigned long long ticks)
{
    unsigned long long v = ticks * (10000000ULL / (unsigned long long)sysconf(_SC_CLK_TCK));
    f->Low = (uint32_t)v; f->High = (uint32_t)(v >> 32);
}

int GetSystemTimes(FileTimeRaw *idle, FileTimeRaw *kernel, FileTimeRaw *user)
{
    unsigned long long us, ni, sy, id, io, irq, sirq;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &us, &ni, &sy, &id, &io, &irq, &sirq);
    fclose(f);
    if (n != 7) return 0;
    /* Windows counts idle time inside kernel time. */
    set_time(idle, id + io);
    set_time(kernel, sy + irq + sirq + id + io);
    set_time(user, us + ni);
    return 1;
}

int GlobalMemoryStatusEx(MemStatusEx *m)
{
    char key[64]; unsigned long long kb, total = 0, avail = 0;
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fscanf(f, "%63s %llu kB", key, &kb) == 2)
    {
        if (!strcmp(key, "MemTotal:")) total = kb * 1024;
        else if (!strcmp(key, "MemAvailable:")) avail = kb * 1024;
    }
    fclose(f);
    if (!total) return 0;
    m->ullTotalPhys = total; m->ullAvailPhys = avail;
    return 1;
}
