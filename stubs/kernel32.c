/* Stand-in for Windows' kernel32.dll, built as libkernel32.so.
 * Power requests: PowerCreateRequest/PowerSetRequest/PowerClearRequest/CloseHandle keep each
 * request, its reason and which request types it holds. After each change the requests that
 * keep the computer awake are listed, one "type<TAB>reason" line each, in the file named by
 * KERNEL32_POWER_REQUESTS_FILE, as powercfg /requests shows them on Windows. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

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

int32_t CloseHandle(void *handle)
{
    struct power_request **at = find(handle), *request;
    if (!at) { errno = ERROR_INVALID_HANDLE; return 0; }
    request = *at;
    *at = request->next;
    free(request);
    publish();
    return 1;
}
