/* Stand-in for Windows' avrt.dll, built as libavrt.so.
 * AvSetMmThreadCharacteristicsW registers the calling thread for one of the two multimedia tasks
 * Windows defines that the recorder asks for, "Audio" and "Pro Audio", and hands back a handle for
 * it; another task name is refused with ERROR_INVALID_TASK_NAME. AvRevertMmThreadCharacteristics
 * releases the handle. Thread priorities stay as they are: raising them needs privileges this
 * machine does not give. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_TASK_NAME 1550

struct registration { uint32_t task, index; };
static uint32_t next_index;

static const char *tasks[] = { "Audio", "Pro Audio" };

/* Windows compares task names without regard to case. */
static int same(const uint16_t *name, const char *task)
{
    for (; *name && *task; name++, task++) {
        uint16_t a = *name >= 'a' && *name <= 'z' ? *name - 32 : *name;
        char b = *task >= 'a' && *task <= 'z' ? *task - 32 : *task;
        if (a != (uint16_t)(unsigned char)b) return 0;
    }
    return *name == 0 && *task == 0;
}

void *AvSetMmThreadCharacteristicsW(const uint16_t *task, uint32_t *index)
{
    uint32_t i;
    struct registration *registration;
    if (!task || !index) { errno = ERROR_INVALID_TASK_NAME; return NULL; }
    for (i = 0; i < sizeof tasks / sizeof *tasks; i++) {
        if (!same(task, tasks[i])) continue;
        registration = malloc(sizeof *registration);
        registration->task = i;
        registration->index = *index ? *index : __atomic_add_fetch(&next_index, 1, __ATOMIC_SEQ_CST);
        *index = registration->index;
        return registration;
    }
    errno = ERROR_INVALID_TASK_NAME;
    return NULL;
}

int32_t AvRevertMmThreadCharacteristics(void *handle)
{
    if (!handle) { errno = ERROR_INVALID_HANDLE; return 0; }
    free(handle);
    return 1;
}
