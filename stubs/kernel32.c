/* Stand-in for the three kernel32.dll calls NetTool makes, answered from /proc; stubs/run builds
 * it and maps kernel32.dll onto it for Mono. A handle is the process id itself. */
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <sys/stat.h>
#include <unistd.h>

void *OpenProcess(uint32_t access, int inherit, int pid)
{
    char proc[64];
    struct stat st;
    snprintf(proc, sizeof proc, "/proc/%d", pid);
    return pid > 0 && stat(proc, &st) == 0 ? (void *)(intptr_t)pid : NULL;
}

/* Writes the process's executable path as UTF-16 into name; size goes in as the buffer's capacity
 * in characters and comes back as the path's length. Paths are taken as ASCII. */
int QueryFullProcessImageNameW(void *process, int flags, uint16_t *name, int *size)
{
    char proc[64], exe[PATH_MAX];
    snprintf(proc, sizeof proc, "/proc/%d/exe", (int)(intptr_t)process);
    ssize_t n = readlink(proc, exe, sizeof exe);
    if (n < 0 || n >= *size) return 0;
    for (ssize_t i = 0; i < n; i++) name[i] = (unsigned char)exe[i];
    name[n] = 0;
    *size = (int)n;
    return 1;
}

int CloseHandle(void *handle) { return 1; }
