/* Stand-in for Windows' UIAutomationCore.dll, built as libUIAutomationCore.so.
 * It is the screen reader's side of a UI Automation notification: UiaRaiseNotificationEvent
 * appends what it receives (kind, processing, text, activity id) as one tab-separated line to
 * the file named by UIA_NOTIFICATIONS_FILE, where a test or a person can read it. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define E_INVALIDARG ((int32_t)0x80070057)

/* Writes a NUL-terminated UTF-16 string (a BSTR) as UTF-8. */
static void write_utf16(FILE *file, const uint16_t *text)
{
    for (; text && *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) fputc((int)c, file);
        else if (c < 0x800) fprintf(file, "%c%c", 0xC0 | (c >> 6), 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(file, "%c%c%c", 0xE0 | (c >> 12), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(file, "%c%c%c%c", 0xF0 | (c >> 18), 0x80 | ((c >> 12) & 0x3F), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
    }
}

int32_t UiaRaiseNotificationEvent(void *provider, int32_t kind, int32_t processing,
                                  const uint16_t *text, const uint16_t *activity)
{
    const char *path = getenv("UIA_NOTIFICATIONS_FILE");
    FILE *file;
    if (!provider) return E_INVALIDARG;
    if (!path || !*path) return 0;
    file = fopen(path, "a");
    if (!file) return E_INVALIDARG;
    fprintf(file, "%d\t%d\t", kind, processing);
    write_utf16(file, text);
    fputc('\t', file);
    write_utf16(file, activity);
    fputc('\n', file);
    fclose(file);
    return 0;
}
