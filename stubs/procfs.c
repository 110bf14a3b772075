/* Reading this machine's processes from /proc for the stand-ins of user32, kernel32 and Core
 * Audio (see procfs.h). Windows has no /proc; this is where the stand-ins learn which programs
 * run here, who started them and when. */
#include "procfs.h"

#include <ctype.h>
#include <dirent.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static ssize_t read_file(const char *path, char *buffer, size_t size)
{
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    ssize_t total = 0, got;
    if (fd < 0) return -1;
    while ((size_t)total < size - 1 && (got = read(fd, buffer + total, size - 1 - (size_t)total)) > 0) total += got;
    close(fd);
    buffer[total] = 0;
    return total;
}

int proc_read(uint32_t pid, struct proc_info *info)
{
    char path[64], text[1024], *open_paren, *close_paren, *field;
    unsigned long long value;
    size_t length;
    int index;
    if (pid == 0) return 0;
    snprintf(path, sizeof path, "/proc/%u/stat", pid);
    if (read_file(path, text, sizeof text) <= 0) return 0;
    /* "PID (COMM) STATE PPID ...": the command name may hold spaces and parentheses, so it
     * ends at the last ')'. */
    open_paren = strchr(text, '(');
    close_paren = strrchr(text, ')');
    if (!open_paren || !close_paren || close_paren < open_paren) return 0;
    memset(info, 0, sizeof *info);
    info->pid = pid;
    length = (size_t)(close_paren - open_paren - 1);
    if (length >= sizeof info->comm) length = sizeof info->comm - 1;
    memcpy(info->comm, open_paren + 1, length);
    info->comm[length] = 0;
    field = close_paren + 2;
    info->state = *field;
    /* Fields are numbered from 1 as in proc(5); field 3 is the state just read. */
    for (index = 4; index <= 22 && field; index++) {
        field = strchr(field, ' ');
        if (!field) break;
        field++;
        value = strtoull(field, NULL, 10);
        if (index == 4) info->ppid = (uint32_t)value;
        else if (index == 19) info->nice = (int)strtol(field, NULL, 10);
        else if (index == 20) info->threads = (uint32_t)value;
        else if (index == 22) info->start = value;
    }
    return index > 22;
}

int proc_alive(uint32_t pid, struct proc_info *info)
{
    struct proc_info local;
    if (!info) info = &local;
    return proc_read(pid, info) && info->state != 'Z' && info->state != 'X';
}

static int by_pid(const void *a, const void *b)
{
    uint32_t x = ((const struct proc_info *)a)->pid, y = ((const struct proc_info *)b)->pid;
    return x < y ? -1 : x > y;
}

int proc_list(struct proc_info **list)
{
    DIR *folder = opendir("/proc");
    struct dirent *entry;
    struct proc_info *items = NULL, *grown;
    int count = 0, capacity = 0;
    if (!folder) return -1;
    while ((entry = readdir(folder)) != NULL) {
        char *end;
        unsigned long pid;
        if (!isdigit((unsigned char)entry->d_name[0])) continue;
        pid = strtoul(entry->d_name, &end, 10);
        if (*end || pid == 0 || pid > UINT32_MAX) continue;
        if (count == capacity) {
            capacity = capacity ? capacity * 2 : 256;
            grown = realloc(items, (size_t)capacity * sizeof *items);
            if (!grown) { free(items); closedir(folder); return -1; }
            items = grown;
        }
        /* A process that ends between readdir and the read is simply not listed. */
        if (proc_read((uint32_t)pid, &items[count])) count++;
    }
    closedir(folder);
    qsort(items, (size_t)count, sizeof *items, by_pid);
    *list = items;
    return count;
}

size_t proc_cmdline(uint32_t pid, char *text, size_t size)
{
    char path[64];
    ssize_t length, i;
    snprintf(path, sizeof path, "/proc/%u/cmdline", pid);
    length = read_file(path, text, size);
    if (length <= 0) { if (size) text[0] = 0; return 0; }
    while (length > 0 && text[length - 1] == 0) length--;
    for (i = 0; i < length; i++)
        if (text[i] == 0) text[i] = ' ';
    text[length] = 0;
    return (size_t)length;
}

void proc_exe_name(const struct proc_info *info, char *text, size_t size)
{
    char path[64], target[4096];
    ssize_t length;
    const char *name;
    snprintf(path, sizeof path, "/proc/%u/exe", info->pid);
    length = readlink(path, target, sizeof target - 1);
    if (length > 0) {
        target[length] = 0;
        /* A program whose file was replaced while it runs shows " (deleted)". */
        if (length > 10 && strcmp(target + length - 10, " (deleted)") == 0) target[length - 10] = 0;
        name = strrchr(target, '/');
        snprintf(text, size, "%s", name ? name + 1 : target);
    } else {
        snprintf(text, size, "%s", info->comm);
    }
}

size_t utf8_to_utf16(const char *text, uint16_t *out, size_t capacity)
{
    const unsigned char *in = (const unsigned char *)text;
    size_t used = 0;
    if (capacity == 0) return 0;
    while (*in && used + 1 < capacity) {
        uint32_t c = *in++;
        int more = 0;
        if (c >= 0xF0 && c < 0xF8) { c &= 0x07; more = 3; }
        else if (c >= 0xE0) { c &= 0x0F; more = 2; }
        else if (c >= 0xC0) { c &= 0x1F; more = 1; }
        else if (c >= 0x80) c = 0xFFFD;
        while (more-- > 0) {
            if ((*in & 0xC0) != 0x80) { c = 0xFFFD; break; }
            c = (c << 6) | (*in++ & 0x3F);
        }
        if (c >= 0x10000) {
            if (used + 2 >= capacity) break;
            c -= 0x10000;
            out[used++] = (uint16_t)(0xD800 | (c >> 10));
            out[used++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else {
            out[used++] = (uint16_t)c;
        }
    }
    out[used] = 0;
    return used;
}
