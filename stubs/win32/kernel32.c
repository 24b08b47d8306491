/* Stands in for kernel32.dll on Linux (loaded by .NET as kernel32.dll.so): OpenProcess,
   QueryFullProcessImageNameW, GetProcessTimes, CloseHandle and LocalFree, the calls the service
   makes, answered from /proc. A process handle carries its pid in its value, so nothing is
   allocated for it: .NET's SafeProcessHandle on Linux never calls CloseHandle. */
#define _GNU_SOURCE
#include "common.h"

#include <unistd.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122

#define HANDLE_TAG 0x4B32u

static void *handle_of(int pid) { return (void *)(uintptr_t)(((uint64_t)pid << 16) | HANDLE_TAG); }

static int pid_of(void *handle)
{
    uintptr_t value = (uintptr_t)handle;
    return (value & 0xFFFF) == HANDLE_TAG ? (int)(value >> 16) : 0;
}

/* A pid names a process only when it leads its thread group; other thread ids also show in /proc. */
static int process_exists(int pid)
{
    char path[64], text[256];
    snprintf(path, sizeof path, "/proc/%d/status", pid);
    FILE *file = fopen(path, "r");
    if (!file)
        return 0;
    int group = 0;
    while (fgets(text, sizeof text, file))
        if (sscanf(text, "Tgid: %d", &group) == 1)
            break;
    fclose(file);
    return group == pid;
}

void *OpenProcess(uint32_t access, int32_t inherit, uint32_t pid)
{
    (void)access;
    (void)inherit;
    if (pid == 0 || pid > 0x7FFFFFFF || !process_exists((int)pid)) {
        set_last_error(ERROR_INVALID_PARAMETER);
        return NULL;
    }
    return handle_of((int)pid);
}

int32_t CloseHandle(void *handle)
{
    if (pid_of(handle) == 0) {
        set_last_error(ERROR_INVALID_HANDLE);
        return 0;
    }
    return 1;
}

/* size holds the buffer's capacity in UTF-16 units and gets the path's length without the NUL. */
int32_t QueryFullProcessImageNameW(void *handle, uint32_t flags, wchar16 *buffer, uint32_t *size)
{
    (void)flags;
    int pid = pid_of(handle);
    if (pid == 0 || !buffer || !size) {
        set_last_error(ERROR_INVALID_HANDLE);
        return 0;
    }
    char link[64], target[4096];
    snprintf(link, sizeof link, "/proc/%d/exe", pid);
    ssize_t length = readlink(link, target, sizeof target - 1);
    if (length <= 0) {
        /* Other users' processes refuse the link to non-root; kernel threads have no image. */
        set_last_error(errno == EACCES || errno == EPERM ? ERROR_ACCESS_DENIED : ERROR_GEN_FAILURE);
        return 0;
    }
    target[length] = 0;
    /* An image replaced on disk while running is reported under the name it was started from. */
    static const char deleted[] = " (deleted)";
    if ((size_t)length > sizeof deleted - 1 && strcmp(target + length - (sizeof deleted - 1), deleted) == 0)
        target[length - (sizeof deleted - 1)] = 0;
    wchar16 text[4096];
    size_t units = utf16_from_utf8(target, text, sizeof text / sizeof text[0]);
    if (units + 1 > *size) {
        set_last_error(ERROR_INSUFFICIENT_BUFFER);
        return 0;
    }
    memcpy(buffer, text, (units + 1) * sizeof(wchar16));
    *size = (uint32_t)units;
    return 1;
}

/* Boot time as .NET computes it for Process.StartTime: wall clock minus time since boot. */
static uint64_t boot_filetime(void)
{
    struct timespec now, since;
    clock_gettime(CLOCK_REALTIME, &now);
    clock_gettime(CLOCK_BOOTTIME, &since);
    int64_t ns = ((int64_t)now.tv_sec - since.tv_sec) * 1000000000LL + (now.tv_nsec - since.tv_nsec);
    return FILETIME_UNIX_EPOCH + (uint64_t)(ns / 100);
}

/* Creation time from /proc/<pid>/stat (start ticks after boot); exit time stays zero, as for a
   running process; kernel and user times are the process's own CPU times. */
int32_t GetProcessTimes(void *handle, uint64_t *creation, uint64_t *ended, uint64_t *kernel, uint64_t *user)
{
    int pid = pid_of(handle);
    if (pid == 0) {
        set_last_error(ERROR_INVALID_HANDLE);
        return 0;
    }
    char path[64], text[1024];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *file = fopen(path, "r");
    size_t length = file ? fread(text, 1, sizeof text - 1, file) : 0;
    if (file)
        fclose(file);
    text[length] = 0;
    /* The command name may hold spaces and parentheses, so fields are counted after its last ')'. */
    char *rest = strrchr(text, ')');
    unsigned long long utime, stime, start;
    if (!rest || sscanf(rest + 2, "%*c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %llu %llu %*d %*d %*d %*d %*d %*d %llu",
                        &utime, &stime, &start) != 3) {
        set_last_error(ERROR_ACCESS_DENIED);
        return 0;
    }
    uint64_t tick = 10000000ULL / (uint64_t)sysconf(_SC_CLK_TCK);
    if (creation) *creation = boot_filetime() + start * tick;
    if (ended) *ended = 0;
    if (kernel) *kernel = stime * tick;
    if (user) *user = utime * tick;
    return 1;
}

/* Memory the stand-ins hand out (SID text) comes from malloc. */
void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
