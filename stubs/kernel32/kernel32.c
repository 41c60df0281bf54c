/*
 * Stand-in for the Win32 event calls of kernel32 that FLInterface makes (CreateEventA, SetEvent,
 * ResetEvent, WaitForSingleObject, WaitForMultipleObjects, CloseHandle), for Mono on machines
 * without Windows. Built with gcc into libkernel32.so; Mono finds it through LD_LIBRARY_PATH.
 *
 * Events are manual-reset, as FLInterface makes them: they stay signaled until ResetEvent. They are
 * kept in a table that grows as handles are made; a handle is pointer-sized, as Win32's HANDLE, and
 * is its place in the table plus one; a closed handle is never given out again. Event names are not
 * supported (FLInterface passes none).
 * A wait looks at its events every millisecond and sleeps with nanosleep in between, so a signal
 * sent to the thread ends the wait with WAIT_FAILED: Mono can then stop the thread, which it cannot
 * do while the thread is blocked in a condition variable.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

#define WAIT_FAILED (-1)
#define WAIT_TIMEOUT 258
#define INFINITE (-1)
#define MAXIMUM_WAIT_OBJECTS 64

typedef intptr_t HANDLE;

struct event {
    int open;
    int signaled;
};

static struct event *events;
static int event_count;
static int event_capacity;
static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;

/* The open event behind a handle, or NULL; the caller holds table_lock. */
static struct event *find(HANDLE handle)
{
    if (handle < 1 || handle > event_count || !events[handle - 1].open)
        return NULL;
    return &events[handle - 1];
}

HANDLE CreateEventA(void *attributes, int manual_reset, int initial_state, const char *name)
{
    HANDLE handle = 0;
    (void)attributes;
    (void)manual_reset;
    (void)name;
    pthread_mutex_lock(&table_lock);
    if (event_count == event_capacity) {
        int capacity = event_capacity ? 2 * event_capacity : 32;
        struct event *grown = realloc(events, capacity * sizeof *grown);
        if (grown) {
            events = grown;
            event_capacity = capacity;
        }
    }
    if (event_count < event_capacity) {
        events[event_count].open = 1;
        events[event_count].signaled = initial_state != 0;
        handle = ++event_count;
    }
    pthread_mutex_unlock(&table_lock);
    return handle;
}

static int set_signaled(HANDLE handle, int signaled)
{
    struct event *e;
    pthread_mutex_lock(&table_lock);
    e = find(handle);
    if (e)
        e->signaled = signaled;
    pthread_mutex_unlock(&table_lock);
    return e != NULL;
}

int SetEvent(HANDLE handle)
{
    return set_signaled(handle, 1);
}

int ResetEvent(HANDLE handle)
{
    return set_signaled(handle, 0);
}

int CloseHandle(HANDLE handle)
{
    struct event *e;
    pthread_mutex_lock(&table_lock);
    e = find(handle);
    if (e)
        e->open = 0;
    pthread_mutex_unlock(&table_lock);
    return e != NULL;
}

/* Waits until any of the events is signaled and returns the index of the lowest signaled one. */
int WaitForMultipleObjects(int count, const HANDLE *handles, int wait_all, int milliseconds)
{
    HANDLE copy[MAXIMUM_WAIT_OBJECTS];
    long waited = 0;
    struct timespec tick = { 0, 1000000 };

    if (count < 1 || count > MAXIMUM_WAIT_OBJECTS || wait_all)
        return WAIT_FAILED;
    for (int i = 0; i < count; i++)
        copy[i] = handles[i];
    for (;;) {
        int result = WAIT_TIMEOUT;
        pthread_mutex_lock(&table_lock);
        for (int i = count - 1; i >= 0; i--) {
            struct event *e = find(copy[i]);
            if (!e) {
                result = WAIT_FAILED;
                break;
            }
            if (e->signaled)
                result = i;
        }
        pthread_mutex_unlock(&table_lock);
        if (result != WAIT_TIMEOUT || (milliseconds != INFINITE && waited >= milliseconds))
            return result;
        if (nanosleep(&tick, NULL) != 0)
            return WAIT_FAILED;
        waited++;
    }
}

int WaitForSingleObject(HANDLE handle, int milliseconds)
{
    return WaitForMultipleObjects(1, &handle, 0, milliseconds);
}
