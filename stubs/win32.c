/* Stand-in for Windows' own kernel32, advapi32, ntdll, psapi and winmm on Linux. It is not
 * Windows: it exports only the functions src/Win32MemoryCleaner.cs calls, with the signatures of
 * its DllImports (BOOL is a 4-byte int, handles are pointers), and maps each onto the live Linux
 * system. src/Win32MemoryCleaner.csproj builds it once for each of the five libraries. */
#include <dirent.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/resource.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;

#define STATUS_INVALID_INFO_CLASS 0xC0000003u
#define STATUS_INFO_LENGTH_MISMATCH 0xC0000004u
#define STATUS_INVALID_PARAMETER 0xC000000Du
#define STATUS_PRIVILEGE_NOT_HELD 0xC0000061u
#define SYSTEM_MEMORY_LIST_INFORMATION 80
#define PAGE_SIZE 4096
/* Timer resolutions in 100 ns units: 15.625 ms and 0.5 ms. */
#define TIMER_COARSEST 156250u
#define TIMER_FINEST 5000u

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
    uint64_t ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* One field of /proc/meminfo in bytes, 0 when it is missing. */
static uint64_t meminfo(const char *name)
{
    char line[256];
    unsigned long long kb = 0;
    size_t n = strlen(name);
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (strncmp(line, name, n) == 0 && line[n] == ':') {
            sscanf(line + n + 1, "%llu", &kb);
            break;
        }
    fclose(f);
    return kb * 1024;
}

/* ---- kernel32 ---- */

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    status->ullTotalPhys = meminfo("MemTotal");
    status->ullAvailPhys = meminfo("MemAvailable");
    status->dwMemoryLoad = status->ullTotalPhys == 0 ? 0 :
        (uint32_t)(100 * (status->ullTotalPhys - status->ullAvailPhys) / status->ullTotalPhys);
    return 1;
}

/* The handle carries the pid; NULL when no such process can be signalled. */
void *OpenProcess(uint32_t access, BOOL inherit, int pid)
{
    return pid > 0 && kill(pid, 0) == 0 ? (void *)(intptr_t)pid : NULL;
}

BOOL CloseHandle(void *handle)
{
    return 1;
}

BOOL SetPriorityClass(void *process, uint32_t priorityClass)
{
    int nice;
    switch (priorityClass) {
    case 0x40: nice = 19; break;    /* IDLE */
    case 0x4000: nice = 10; break;  /* BELOW_NORMAL */
    case 0x20: nice = 0; break;     /* NORMAL */
    case 0x8000: nice = -5; break;  /* ABOVE_NORMAL */
    case 0x80: nice = -10; break;   /* HIGH */
    default: return 0;
    }
    return setpriority(PRIO_PROCESS, (id_t)(intptr_t)process, nice) == 0;
}

/* Linux has no dynamic priority boost to turn off. */
BOOL SetProcessPriorityBoost(void *process, BOOL disable)
{
    return 1;
}

/* ---- advapi32 ---- */

BOOL OpenProcessToken(void *process, int access, void **token)
{
    *token = process;
    return 1;
}

BOOL LookupPrivilegeValue(const char *systemName, const char *name, int64_t *luid)
{
    if (strcmp(name, "SeIncreaseQuotaPrivilege") == 0) *luid = 5;
    else if (strcmp(name, "SeProfileSingleProcessPrivilege") == 0) *luid = 13;
    else return 0;
    return 1;
}

/* Only root holds what these privileges grant on Linux. */
BOOL AdjustTokenPrivileges(void *token, BOOL disableAll, void *newState, int length, void *previous, void *returnLength)
{
    return geteuid() == 0;
}

/* ---- ntdll ---- */

/* Memory lists: zero, free, modified, modified-no-write and bad page counts, then standby pages
 * by priority 0..7 from offset 40; the page cache stands for the standby list. */
uint32_t NtQuerySystemInformation(int infoClass, void *info, int length, int *returnLength)
{
    uint64_t counts[13] = {0};
    if (infoClass != SYSTEM_MEMORY_LIST_INFORMATION) return STATUS_INVALID_INFO_CLASS;
    *returnLength = sizeof counts;
    if (length < (int)sizeof counts) return STATUS_INFO_LENGTH_MISMATCH;
    counts[1] = meminfo("MemFree") / PAGE_SIZE;
    counts[2] = meminfo("Dirty") / PAGE_SIZE;
    counts[5] = meminfo("Cached") / PAGE_SIZE;
    memcpy(info, counts, sizeof counts);
    return 0;
}

/* Memory list commands: 3 flushes modified pages to disk, 4 drops the clean page cache. */
uint32_t NtSetSystemInformation(int infoClass, void *info, int length)
{
    FILE *f;
    int command, written;
    if (infoClass != SYSTEM_MEMORY_LIST_INFORMATION) return STATUS_INVALID_INFO_CLASS;
    if (length < (int)sizeof command) return STATUS_INFO_LENGTH_MISMATCH;
    command = *(int *)info;
    if (command == 3) {
        sync();
        return 0;
    }
    if (command != 4) return STATUS_INVALID_PARAMETER;
    f = fopen("/proc/sys/vm/drop_caches", "w");
    if (!f) return STATUS_PRIVILEGE_NOT_HELD;
    written = fputs("1", f) >= 0;
    written = fclose(f) == 0 && written;
    return written ? 0 : STATUS_PRIVILEGE_NOT_HELD;
}

/* Each process's timer request is a file named by its pid in TIMER_DIR, so, as on Windows, the
 * system keeps the finest request of the processes still running, and a request ends with the
 * process that made it. */
#define TIMER_DIR "/tmp/win32-stub-timer"

static int alive(int pid)
{
    char path[64], stat[512], *end;
    FILE *f;
    size_t n;
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    if (!(f = fopen(path, "r"))) return 0;
    n = fread(stat, 1, sizeof stat - 1, f);
    fclose(f);
    stat[n] = 0;
    end = strrchr(stat, ')');
    return end && end[2] != 'Z';
}

static uint32_t timerSystem(void)
{
    uint32_t best = TIMER_COARSEST, value;
    struct dirent *e;
    char path[300];
    FILE *f;
    DIR *d = opendir(TIMER_DIR);
    if (!d) return best;
    while ((e = readdir(d))) {
        if (e->d_name[0] == '.') continue;
        snprintf(path, sizeof path, TIMER_DIR "/%s", e->d_name);
        if (!alive(atoi(e->d_name))) {
            unlink(path);
            continue;
        }
        if ((f = fopen(path, "r"))) {
            if (fscanf(f, "%u", &value) == 1 && value < best) best = value;
            fclose(f);
        }
    }
    closedir(d);
    return best;
}

int NtQueryTimerResolution(uint32_t *minimum, uint32_t *maximum, uint32_t *current)
{
    *minimum = TIMER_COARSEST;
    *maximum = TIMER_FINEST;
    *current = timerSystem();
    return 0;
}

int NtSetTimerResolution(uint32_t desired, BOOL set, uint32_t *current)
{
    char path[64];
    FILE *f;
    snprintf(path, sizeof path, TIMER_DIR "/%d", (int)getpid());
    if (!set) unlink(path);
    else {
        mkdir(TIMER_DIR, 0777);
        if ((f = fopen(path, "w"))) {
            fprintf(f, "%u\n", desired < TIMER_FINEST ? TIMER_FINEST : desired > TIMER_COARSEST ? TIMER_COARSEST : desired);
            fclose(f);
        }
    }
    *current = timerSystem();
    return 0;
}

/* ---- psapi ---- */

/* Linux cannot trim another process's resident set: a plain stand-in. */
int EmptyWorkingSet(void *process)
{
    return process != NULL;
}

/* ---- winmm ---- */

uint32_t timeBeginPeriod(uint32_t period)
{
    return 0;
}

uint32_t timeEndPeriod(uint32_t period)
{
    return 0;
}
