/*
 * Stand-in for Windows' kernel32: the named mutex calls of ApplicationCommon.MutexUtility,
 * for Mono on Linux. Mono sends kernel32.dll imports to the running process, so this is
 * loaded with LD_PRELOAD. A named mutex is an flock on a file named after it in the temp
 * folder: held while its holder keeps it, freed by ReleaseMutex or when that process ends.
 */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/file.h>
#include <unistd.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_ALREADY_EXISTS 183

static __thread uint32_t last_error;

uint32_t GetLastError(void)
{
    return (last_error);
}

/* Mono passes a CharSet.Unicode string as UTF-16; each character that is not plain is
   written as four hex digits, so distinct names keep distinct files. */
void *CreateMutexW(void *attributes, int initial_owner, const uint16_t *name)
{
    char path[4096];
    const char *dir = getenv("TMPDIR");
    int length = snprintf(path, sizeof(path), "%s/kernel32-mutex-", (dir && *dir) ? dir : "/tmp");
    for (; *name && length < (int)sizeof(path) - 5; name++)
    {
        uint16_t c = *name;
        int plain = (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '-' || c == '.';
        length += plain ? snprintf(path + length, 2, "%c", c) : snprintf(path + length, 6, "_%04x", c);
    }
    int fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0666);
    if (fd < 0)
    {
        last_error = ERROR_ACCESS_DENIED;
        return (NULL);
    }
    /* Held elsewhere: a handle all the same, without ownership. */
    last_error = (flock(fd, LOCK_EX | LOCK_NB) == 0) ? 0 : ERROR_ALREADY_EXISTS;
    return ((void *)(intptr_t)(fd + 1));
}

int ReleaseMutex(void *handle)
{
    return (flock((int)(intptr_t)handle - 1, LOCK_UN) == 0);
}

int CloseHandle(void *handle)
{
    return (close((int)(intptr_t)handle - 1) == 0);
}
