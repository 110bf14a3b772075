/* Reading this machine's processes from /proc, for the stand-ins that answer Windows' questions
 * about running programs (user32 windows, kernel32 Toolhelp snapshots, Core Audio process
 * loopback), and UTF-8 to UTF-16 conversion for their answers. Linked into each of those
 * libraries; nothing here is exported. */
#ifndef STUBS_PROCFS_H
#define STUBS_PROCFS_H

#include <stddef.h>
#include <stdint.h>

#define PROCFS_HIDDEN __attribute__((visibility("hidden")))

struct proc_info {
    uint32_t pid, ppid, threads;
    uint64_t start;  /* clock ticks after boot, /proc/PID/stat field 22 */
    int nice;
    char state;      /* R, S, D, Z, T, ... */
    char comm[64];
};

/* The process, if /proc has it (a zombie too); 1 when found. */
PROCFS_HIDDEN int proc_read(uint32_t pid, struct proc_info *info);

/* A process that runs: present and not a zombie. */
PROCFS_HIDDEN int proc_alive(uint32_t pid, struct proc_info *info);

/* Every process, in ascending id order; *list is malloc'ed. Returns the count, -1 on failure. */
PROCFS_HIDDEN int proc_list(struct proc_info **list);

/* The command line with its arguments joined by spaces, "" for kernel threads and zombies. */
PROCFS_HIDDEN size_t proc_cmdline(uint32_t pid, char *text, size_t size);

/* The executable's file name (no folder), from /proc/PID/exe, else the command name. */
PROCFS_HIDDEN void proc_exe_name(const struct proc_info *info, char *text, size_t size);

/* UTF-8 to NUL-terminated UTF-16, at most capacity units including the NUL; returns the units
 * written before the NUL. Characters past the BMP become surrogate pairs. */
PROCFS_HIDDEN size_t utf8_to_utf16(const char *text, uint16_t *out, size_t capacity);

#endif
