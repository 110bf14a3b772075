/* Stand-in for Windows' kernel32.dll, built as libkernel32.so (with procfs.c).
 * Power requests: PowerCreateRequest/PowerSetRequest/PowerClearRequest/CloseHandle keep each
 * request, its reason and which request types it holds. After each change the requests that
 * keep the computer awake are listed, one "type<TAB>reason" line each, in the file named by
 * KERNEL32_POWER_REQUESTS_FILE, as powercfg /requests shows them on Windows.
 * Process snapshots: CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS) takes the processes running on
 * this machine from /proc at that moment (id, parent id, threads, priority class, executable
 * name); Process32FirstW/Process32NextW walk it in PROCESSENTRY32W; CloseHandle closes a
 * snapshot as it closes a power request. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <pthread.h>
#include <string.h>

#include "procfs.h"

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)
#define POWER_REQUEST_CONTEXT_SIMPLE_STRING 1

/* REASON_CONTEXT as declared by Windows; only the simple string form is read. */
struct reason_context { uint32_t version, flags; const uint16_t *simple; };

struct power_request { struct power_request *next; char reason[256]; unsigned types; };
static struct power_request *requests;

static void utf8(const uint16_t *text, char *out, size_t size)
{
    size_t used = 0;
    for (; text && *text && used + 4 < size; text++) {
        uint32_t c = *text;
        if (c < 0x80) out[used++] = (char)c;
        else if (c < 0x800) { out[used++] = (char)(0xC0 | (c >> 6)); out[used++] = (char)(0x80 | (c & 0x3F)); }
        else { out[used++] = (char)(0xE0 | (c >> 12)); out[used++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[used++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[used] = 0;
}

static void publish(void)
{
    static const char *names[] = { "DISPLAY", "SYSTEM", "AWAYMODE", "EXECUTION" };
    const char *path = getenv("KERNEL32_POWER_REQUESTS_FILE");
    struct power_request *request;
    FILE *file;
    int type;
    if (!path || !*path || !(file = fopen(path, "w"))) return;
    for (request = requests; request; request = request->next)
        for (type = 0; type < 4; type++)
            if (request->types & (1u << type)) fprintf(file, "%s\t%s\n", names[type], request->reason);
    fclose(file);
}

static struct power_request **find(void *handle)
{
    struct power_request **at;
    for (at = &requests; *at; at = &(*at)->next)
        if (*at == handle) return at;
    return NULL;
}

void *PowerCreateRequest(const struct reason_context *context)
{
    struct power_request *request;
    if (!context || context->version != 0 || !(context->flags & POWER_REQUEST_CONTEXT_SIMPLE_STRING)) {
        errno = ERROR_INVALID_PARAMETER;
        return INVALID_HANDLE_VALUE;
    }
    request = calloc(1, sizeof *request);
    utf8(context->simple, request->reason, sizeof request->reason);
    request->next = requests;
    requests = request;
    return request;
}

static int32_t change(void *handle, int32_t type, int set)
{
    struct power_request **at = find(handle);
    if (!at) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (type < 0 || type > 3) { errno = ERROR_INVALID_PARAMETER; return 0; }
    if (set) (*at)->types |= 1u << type;
    else (*at)->types &= ~(1u << type);
    publish();
    return 1;
}

int32_t PowerSetRequest(void *handle, int32_t type) { return change(handle, type, 1); }

int32_t PowerClearRequest(void *handle, int32_t type) { return change(handle, type, 0); }

static int close_snapshot(void *handle);

int32_t CloseHandle(void *handle)
{
    struct power_request **at, *request;
    if (close_snapshot(handle)) return 1;
    at = find(handle);
    if (!at) { errno = ERROR_INVALID_HANDLE; return 0; }
    request = *at;
    *at = request->next;
    free(request);
    publish();
    return 1;
}

/* ---- Process snapshots ------------------------------------------------------------------- */

#define ERROR_NO_MORE_FILES 18
#define ERROR_BAD_LENGTH 24
#define ERROR_NOT_SUPPORTED 50
#define TH32CS_SNAPPROCESS 0x2
#define NORMAL_PRIORITY_CLASS_BASE 8

/* PROCESSENTRY32W as Windows lays it out on 64 bits: 568 bytes. */
struct process_entry {
    uint32_t size, usage, process;
    uintptr_t default_heap;
    uint32_t module, threads, parent;
    int32_t priority_base;
    uint32_t flags;
    uint16_t exe_file[260];
};

_Static_assert(sizeof(struct process_entry) == 568, "PROCESSENTRY32W is 568 bytes");

struct snapshot { struct snapshot *next; struct proc_info *processes; int count, at; };
static struct snapshot *snapshots;
static pthread_mutex_t snapshot_lock = PTHREAD_MUTEX_INITIALIZER;

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t process)
{
    struct snapshot *snapshot;
    (void)process;  /* only module and heap snapshots look at it */
    if (flags != TH32CS_SNAPPROCESS) { errno = ERROR_NOT_SUPPORTED; return INVALID_HANDLE_VALUE; }
    snapshot = calloc(1, sizeof *snapshot);
    if (!snapshot) { errno = ERROR_NOT_SUPPORTED; return INVALID_HANDLE_VALUE; }
    snapshot->count = proc_list(&snapshot->processes);
    if (snapshot->count < 0) { free(snapshot); errno = ERROR_NOT_SUPPORTED; return INVALID_HANDLE_VALUE; }
    pthread_mutex_lock(&snapshot_lock);
    snapshot->next = snapshots;
    snapshots = snapshot;
    pthread_mutex_unlock(&snapshot_lock);
    return snapshot;
}

static struct snapshot *find_snapshot(void *handle)
{
    struct snapshot *snapshot;
    for (snapshot = snapshots; snapshot; snapshot = snapshot->next)
        if (snapshot == handle) return snapshot;
    return NULL;
}

static int close_snapshot(void *handle)
{
    struct snapshot **at, *snapshot = NULL;
    pthread_mutex_lock(&snapshot_lock);
    for (at = &snapshots; *at; at = &(*at)->next)
        if (*at == handle) { snapshot = *at; *at = snapshot->next; break; }
    pthread_mutex_unlock(&snapshot_lock);
    if (!snapshot) return 0;
    free(snapshot->processes);
    free(snapshot);
    return 1;
}

/* Fills the entry with the snapshot's process at index first (0) or the next one. */
static int32_t walk(void *handle, struct process_entry *entry, int first)
{
    struct snapshot *snapshot;
    const struct proc_info *info;
    char name[256];
    int32_t result = 0;
    if (!entry) { errno = ERROR_INVALID_PARAMETER; return 0; }
    if (entry->size < sizeof *entry) { errno = ERROR_BAD_LENGTH; return 0; }
    pthread_mutex_lock(&snapshot_lock);
    snapshot = find_snapshot(handle);
    if (!snapshot) errno = ERROR_INVALID_HANDLE;
    else {
        if (first) snapshot->at = 0;
        else if (snapshot->at < snapshot->count) snapshot->at++;
        if (snapshot->at >= snapshot->count) errno = ERROR_NO_MORE_FILES;
        else {
            info = &snapshot->processes[snapshot->at];
            entry->usage = 0;
            entry->process = info->pid;
            entry->default_heap = 0;
            entry->module = 0;
            entry->threads = info->threads;
            entry->parent = info->ppid;
            /* Windows' priority classes as nice values: high, normal, idle. */
            entry->priority_base = info->nice < 0 ? 13 : info->nice > 0 ? 4 : NORMAL_PRIORITY_CLASS_BASE;
            entry->flags = 0;
            proc_exe_name(info, name, sizeof name);
            utf8_to_utf16(name, entry->exe_file, sizeof entry->exe_file / sizeof entry->exe_file[0]);
            result = 1;
        }
    }
    pthread_mutex_unlock(&snapshot_lock);
    return result;
}

int32_t Process32FirstW(void *snapshot, struct process_entry *entry) { return walk(snapshot, entry, 1); }

int32_t Process32NextW(void *snapshot, struct process_entry *entry) { return walk(snapshot, entry, 0); }
