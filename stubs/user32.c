/* Stand-in for Windows' user32.dll, built as libuser32.so (with procfs.c).
 * RegisterHotKey/UnregisterHotKey: a key combination belongs to one registration on this machine
 * at a time, as on a Windows desktop. Each registered combination is a file named by its
 * modifiers and key in $TMPDIR/user32-hotkeys (or /tmp), holding the owner's process id; a
 * second registration while the owner lives is refused with ERROR_HOTKEY_ALREADY_REGISTERED.
 * Top-level windows (EnumWindows, IsWindowVisible, GetWindow, GetWindowTextW,
 * GetWindowThreadProcessId): each program running on this machine (a process with a command line,
 * so no kernel thread or zombie) has one visible, unowned top-level window titled with its command
 * line, created by its main thread. EnumWindows lists them newest first, as Windows lists a new
 * program's window on top. A window's handle names its process and start time, so it dies with
 * the process, and a later process reusing the id has another window. */
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#include "procfs.h"

#define ERROR_HOTKEY_ALREADY_REGISTERED 1409
#define ERROR_HOTKEY_NOT_REGISTERED 1419
#define MOD_NOREPEAT 0x4000
#define MAX_HOTKEYS 64

struct hotkey { void *window; int32_t id; uint32_t modifiers, key; };
static struct hotkey hotkeys[MAX_HOTKEYS];
static int count;

static void path_of(uint32_t modifiers, uint32_t key, char *path, size_t size)
{
    const char *tmp = getenv("TMPDIR");
    snprintf(path, size, "%s/user32-hotkeys", tmp && *tmp ? tmp : "/tmp");
    mkdir(path, 0700);
    snprintf(path + strlen(path), size - strlen(path), "/%x-%x", modifiers & ~MOD_NOREPEAT, key);
}

/* Takes the combination's file unless a living process other than this one holds it. */
static int claim(const char *path)
{
    char text[32];
    int fd = open(path, O_RDWR | O_CREAT, 0600);
    ssize_t length;
    long owner;
    if (fd < 0) return 0;
    length = read(fd, text, sizeof text - 1);
    text[length > 0 ? length : 0] = 0;
    owner = atol(text);
    if (owner > 0 && owner != getpid() && (kill((pid_t)owner, 0) == 0 || errno == EPERM)) {
        close(fd);
        return 0;
    }
    length = snprintf(text, sizeof text, "%ld\n", (long)getpid());
    if (ftruncate(fd, 0) != 0 || pwrite(fd, text, (size_t)length, 0) != length) { close(fd); return 0; }
    close(fd);
    return 1;
}

int32_t RegisterHotKey(void *window, int32_t id, uint32_t modifiers, uint32_t key)
{
    char path[PATH_MAX];
    int i;
    for (i = 0; i < count; i++) {
        if ((hotkeys[i].window == window && hotkeys[i].id == id)
            || ((hotkeys[i].modifiers & ~MOD_NOREPEAT) == (modifiers & ~MOD_NOREPEAT) && hotkeys[i].key == key)) {
            errno = ERROR_HOTKEY_ALREADY_REGISTERED;
            return 0;
        }
    }
    path_of(modifiers, key, path, sizeof path);
    if (count == MAX_HOTKEYS || !claim(path)) {
        errno = ERROR_HOTKEY_ALREADY_REGISTERED;
        return 0;
    }
    hotkeys[count].window = window;
    hotkeys[count].id = id;
    hotkeys[count].modifiers = modifiers;
    hotkeys[count].key = key;
    count++;
    return 1;
}

int32_t UnregisterHotKey(void *window, int32_t id)
{
    char path[PATH_MAX];
    int i;
    for (i = 0; i < count; i++) {
        if (hotkeys[i].window == window && hotkeys[i].id == id) {
            path_of(hotkeys[i].modifiers, hotkeys[i].key, path, sizeof path);
            unlink(path);
            hotkeys[i] = hotkeys[--count];
            return 1;
        }
    }
    errno = ERROR_HOTKEY_NOT_REGISTERED;
    return 0;
}

/* ---- Top-level windows of the running programs ------------------------------------------- */

#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define GW_OWNER 4
#define TITLE_BYTES 4096

/* The handle: bit 0 set (no pointer is odd), the process id in bits 1-32, the low 31 bits of
 * its start time above. */
static void *window_of(const struct proc_info *info)
{
    return (void *)(uintptr_t)(1u | (uint64_t)info->pid << 1 | (info->start & 0x7FFFFFFFu) << 33);
}

/* The process whose window this is, while it runs and has a command line. */
static int window_process(void *window, struct proc_info *info, char *title, size_t size)
{
    uint64_t value = (uint64_t)(uintptr_t)window;
    char local[8];
    if (!(value & 1) || !proc_alive((uint32_t)(value >> 1), info) || (info->start & 0x7FFFFFFFu) != value >> 33
        || proc_cmdline(info->pid, title ? title : local, title ? size : sizeof local) == 0) {
        errno = ERROR_INVALID_WINDOW_HANDLE;
        return 0;
    }
    return 1;
}

static int newest_first(const void *a, const void *b)
{
    const struct proc_info *x = a, *y = b;
    if (x->start != y->start) return x->start > y->start ? -1 : 1;
    return x->pid > y->pid ? -1 : x->pid < y->pid;
}

typedef int32_t (*enum_windows_proc)(void *window, intptr_t parameter);

int32_t EnumWindows(enum_windows_proc callback, intptr_t parameter)
{
    struct proc_info *list;
    char title[8];
    int count, i, kept = 0;
    if (!callback) { errno = ERROR_INVALID_PARAMETER; return 0; }
    count = proc_list(&list);
    if (count < 0) { errno = ERROR_NOT_SUPPORTED; return 0; }
    for (i = 0; i < count; i++)
        if (list[i].state != 'Z' && proc_cmdline(list[i].pid, title, sizeof title) > 0) list[kept++] = list[i];
    qsort(list, (size_t)kept, sizeof *list, newest_first);
    /* The callback runs with no lock held; returning FALSE stops the enumeration. */
    for (i = 0; i < kept; i++)
        if (!callback(window_of(&list[i]), parameter)) { free(list); return 0; }
    free(list);
    return 1;
}

int32_t IsWindowVisible(void *window)
{
    struct proc_info info;
    return window_process(window, &info, NULL, 0);
}

void *GetWindow(void *window, uint32_t command)
{
    struct proc_info info;
    if (!window_process(window, &info, NULL, 0)) return NULL;
    /* A program's top-level window has no owner. */
    if (command == GW_OWNER) { errno = 0; return NULL; }
    errno = ERROR_NOT_SUPPORTED;
    return NULL;
}

int32_t GetWindowTextW(void *window, uint16_t *text, int32_t length)
{
    struct proc_info info;
    char title[TITLE_BYTES];
    if (!text || length <= 0) return 0;
    text[0] = 0;
    if (!window_process(window, &info, title, sizeof title)) return 0;
    return (int32_t)utf8_to_utf16(title, text, (size_t)length);
}

uint32_t GetWindowThreadProcessId(void *window, uint32_t *process)
{
    struct proc_info info;
    if (!window_process(window, &info, NULL, 0)) {
        if (process) *process = 0;
        return 0;
    }
    if (process) *process = info.pid;
    /* The main thread made the window; on Linux its id is the process id. */
    return info.pid;
}
