/* Stand-in for Windows' user32.dll, built as libuser32.so.
 * RegisterHotKey/UnregisterHotKey: a key combination belongs to one registration on this machine
 * at a time, as on a Windows desktop. Each registered combination is a file named by its
 * modifiers and key in $TMPDIR/user32-hotkeys (or /tmp), holding the owner's process id; a
 * second registration while the owner lives is refused with ERROR_HOTKEY_ALREADY_REGISTERED. */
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
