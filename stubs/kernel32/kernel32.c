/* Stand-in for the Windows named-event calls of kernel32.dll, which Mono does not have: named
 * auto-reset events over POSIX named semaphores. Loaded with LD_PRELOAD, it is found through Mono's
 * own mapping of kernel32.dll. A handle is the sem_t pointer. */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <semaphore.h>
#include <stdio.h>
#include <time.h>

#define WAIT_TIMEOUT 0x102
#define INFINITE 0xFFFFFFFFu

typedef void *HANDLE;
typedef unsigned int DWORD;
typedef int BOOL;

static pthread_mutex_t set_lock = PTHREAD_MUTEX_INITIALIZER;

static sem_t *open_named(const char *name, int flags, int initial)
{
    char path[256];
    snprintf(path, sizeof path, "/%s", name);
    if (flags & O_CREAT)
        sem_unlink(path);
    sem_t *sem = sem_open(path, flags, 0600, initial);
    return sem == SEM_FAILED ? NULL : sem;
}

HANDLE CreateEventA(void *attributes, BOOL manualReset, BOOL initialState, const char *name)
{
    return open_named(name, O_CREAT, initialState ? 1 : 0);
}

HANDLE OpenEventA(DWORD desiredAccess, BOOL inheritHandle, const char *name)
{
    return open_named(name, 0, 0);
}

/* Setting an event that is already set leaves it set once. */
BOOL SetEvent(HANDLE event)
{
    int value;
    pthread_mutex_lock(&set_lock);
    sem_getvalue((sem_t *)event, &value);
    int ok = value > 0 || sem_post((sem_t *)event) == 0;
    pthread_mutex_unlock(&set_lock);
    return ok;
}

DWORD WaitForSingleObject(HANDLE handle, DWORD milliseconds)
{
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += milliseconds / 1000;
    deadline.tv_nsec += milliseconds % 1000 * 1000000L;
    if (deadline.tv_nsec >= 1000000000L) {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000L;
    }
    int rc;
    /* The runtime's signals (its garbage collector's among them) interrupt the wait: wait on. */
    do
        rc = milliseconds == INFINITE ? sem_wait((sem_t *)handle) : sem_timedwait((sem_t *)handle, &deadline);
    while (rc != 0 && errno == EINTR);
    return rc == 0 ? 0 : WAIT_TIMEOUT;
}

BOOL CloseHandle(HANDLE handle)
{
    return sem_close((sem_t *)handle) == 0;
}
