/* Stand-in for Windows' winmm.dll, built as libwinmm.so: the sound card, for the waveIn, waveOut
 * and MCI string calls the recorder makes (WaveInRecorder, WaveOutPreview, RecordingPlayback).
 *
 * Inputs: two capture devices, 0 "Microfone (Placa de som)" and 1 "Line-in (Placa de som)", each
 * with a stable endpoint id answered by waveInMessage (DRV_QUERYFUNCTIONINSTANCEIDSIZE/ID). An
 * opened device runs in real time: a thread fills the queued WAVEHDRs in queue order at the opened
 * rate, sets dwBytesRecorded and WHDR_DONE and clears WHDR_INQUEUE; with nothing queued the sound
 * of that moment is lost, as on a real card. What device N hears is the 16-bit PCM of the file
 * named by WINMM_INPUT_N, looping, read in the format the device was opened with (a WAV file is
 * read from the start of its data chunk); without the variable it hears a sine tone at -6 dBFS,
 * 440 Hz on the microphone and 1000 Hz on the line-in. WINMM_INPUT_N_UNPLUG_AFTER_MS unplugs
 * device N after that many milliseconds of capture: every queued buffer comes back and
 * waveInAddBuffer and waveInStart answer MMSYSERR_NODRIVER from then on.
 * WAVE_MAPPER opens device 0; a device id the card does not have is refused with
 * MMSYSERR_BADDEVICEID, a format other than 16-bit PCM mono or stereo with WAVERR_BADFORMAT. The
 * event handle given with CALLBACK_EVENT is not signalled (it is a Mono handle; the callers poll
 * the header flags); other callback kinds are refused with MMSYSERR_NOTSUPPORTED.
 *
 * Output: one output device. waveOutWrite queues blocks that a thread plays in real time, marking
 * each WHDR_DONE when it has been played; the clock stops while nothing is queued. What is
 * played is appended, as raw PCM in the opened format, to the file named by WINMM_OUTPUT_FILE.
 *
 * Playback: mciSendStringW for open (type waveaudio for PCM WAV, mpegvideo for MP3 decoded with
 * libmpg123, or WAV), set time format milliseconds, status length/position/mode, play, pause,
 * resume, stop and close. The length comes from the file, the position follows real time while
 * playing, the mode becomes "stopped" at the end, and the decoded audio is appended, as raw
 * 16-bit PCM at the file's rate and channels, to WINMM_OUTPUT_FILE as it plays. Errors are the
 * MCIERR codes Windows uses. */
#include <errno.h>
#include <math.h>
#include <mpg123.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

typedef uint32_t MMRESULT;

#define MMSYSERR_NOERROR 0
#define MMSYSERR_ERROR 1
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NODRIVER 6
#define MMSYSERR_NOMEM 7
#define MMSYSERR_NOTSUPPORTED 8
#define MMSYSERR_INVALPARAM 11
#define MMSYSERR_MOREDATA 21
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34

#define WAVE_FORMAT_QUERY 0x1
#define CALLBACK_TYPEMASK 0x70000
#define CALLBACK_NULL 0x00000
#define CALLBACK_EVENT 0x50000

#define WHDR_DONE 0x1
#define WHDR_PREPARED 0x2
#define WHDR_INQUEUE 0x10

#define DRV_QUERYFUNCTIONINSTANCEID 2065
#define DRV_QUERYFUNCTIONINSTANCEIDSIZE 2066

#define MCIERR_UNRECOGNIZED_KEYWORD 259
#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_HARDWARE 262
#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_OUT_OF_MEMORY 264
#define MCIERR_DEVICE_OPEN 265
#define MCIERR_MISSING_COMMAND_STRING 267
#define MCIERR_PARAM_OVERFLOW 268
#define MCIERR_MISSING_PARAMETER 273
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_DUPLICATE_ALIAS 289
#define MCIERR_MISSING_DEVICE_NAME 292
#define MCIERR_BAD_TIME_FORMAT 293
#define MCIERR_NO_CLOSING_QUOTE 294
#define MCIERR_INVALID_FILE 296

/* WAVEHDR as Windows lays it out: 48 bytes on x64. */
struct wave_header {
    char *data;
    uint32_t buffer_length, bytes_recorded;
    uintptr_t user;
    uint32_t flags, loops;
    struct wave_header *next; /* lpNext, reserved for the driver: links the device queue */
    uintptr_t reserved;
};
_Static_assert(sizeof(void *) != 8 || sizeof(struct wave_header) == 48, "WAVEHDR layout");

/* WAVEFORMATEX, packed on 2 bytes: 18 bytes. */
#pragma pack(push, 2)
struct wave_format {
    uint16_t tag, channels;
    uint32_t rate, bytes_per_second;
    uint16_t block_align, bits, extra;
};
#pragma pack(pop)
_Static_assert(sizeof(struct wave_format) == 18, "WAVEFORMATEX layout");

/* WAVEINCAPSA: 48 bytes, the name in 32 single-byte characters. */
struct wave_in_caps {
    uint16_t manufacturer, product;
    uint32_t driver_version;
    char name[32];
    uint32_t formats;
    uint16_t channels, reserved;
};
_Static_assert(sizeof(struct wave_in_caps) == 48, "WAVEINCAPSA layout");

static const struct input {
    const char *name, *endpoint;
    double tone;
} inputs[] = {
    { "Microfone (Placa de som)", "{0.0.1.00000000}.{5f3a8c21-7d4e-4b90-a1c6-3e2d9b7f0a01}", 440.0 },
    { "Line-in (Placa de som)", "{0.0.1.00000000}.{5f3a8c21-7d4e-4b90-a1c6-3e2d9b7f0a02}", 1000.0 },
};
#define INPUT_COUNT (sizeof inputs / sizeof *inputs)
#define TONE_AMPLITUDE 16384.0 /* -6 dBFS */
#define TICK_NS 5000000ull

static uint64_t now_ns(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint64_t)t.tv_sec * 1000000000ull + (uint64_t)t.tv_nsec;
}

/* Frames of a stream at this rate that fall within the elapsed nanoseconds. */
static uint64_t frames_in(uint64_t elapsed, unsigned rate)
{
    return elapsed / 1000000000ull * rate + elapsed % 1000000000ull * rate / 1000000000ull;
}

static void init_cond(pthread_cond_t *cond)
{
    pthread_condattr_t attributes;
    pthread_condattr_init(&attributes);
    pthread_condattr_setclock(&attributes, CLOCK_MONOTONIC);
    pthread_cond_init(cond, &attributes);
    pthread_condattr_destroy(&attributes);
}

static void wait_until(pthread_cond_t *cond, pthread_mutex_t *lock, uint64_t deadline)
{
    struct timespec t = { (time_t)(deadline / 1000000000ull), (long)(deadline % 1000000000ull) };
    pthread_cond_timedwait(cond, lock, &t);
}

/* The caller's thread reads dwFlags without a lock: data and dwBytesRecorded are written before
 * the flags are published, and the flags are read and written atomically. */
static uint32_t flags_of(struct wave_header *header) { return __atomic_load_n(&header->flags, __ATOMIC_ACQUIRE); }
static void set_flags(struct wave_header *header, uint32_t flags) { __atomic_store_n(&header->flags, flags, __ATOMIC_RELEASE); }

/* A queue of headers linked through lpNext. */
struct queue { struct wave_header *head, *tail; };

static void push(struct queue *queue, struct wave_header *header)
{
    header->next = NULL;
    if (queue->tail) queue->tail->next = header;
    else queue->head = header;
    queue->tail = header;
}

/* Hands the first header back to the application: done, no longer queued. */
static void give_back(struct queue *queue)
{
    struct wave_header *header = queue->head;
    queue->head = header->next;
    if (!queue->head) queue->tail = NULL;
    header->next = NULL;
    set_flags(header, (flags_of(header) | WHDR_DONE) & ~WHDR_INQUEUE);
}

static MMRESULT check_format(const struct wave_format *format)
{
    if (!format) return MMSYSERR_INVALPARAM;
    if (format->tag != 1 || format->bits != 16 || format->channels < 1 || format->channels > 2 ||
        format->rate < 1000 || format->rate > 384000 || format->block_align != format->channels * 2 ||
        format->bytes_per_second != format->rate * format->block_align) return WAVERR_BADFORMAT;
    return MMSYSERR_NOERROR;
}

static MMRESULT check_header(const struct wave_header *header, uint32_t size)
{
    if (!header || size < sizeof *header || !header->data) return MMSYSERR_INVALPARAM;
    return MMSYSERR_NOERROR;
}

/* Open handles of both directions, so a handle that is not open is refused instead of used. */
static pthread_mutex_t handles_lock = PTHREAD_MUTEX_INITIALIZER;
struct handle { struct handle *next_open; };
static struct handle *open_handles;

static void remember(struct handle *handle)
{
    pthread_mutex_lock(&handles_lock);
    handle->next_open = open_handles;
    open_handles = handle;
    pthread_mutex_unlock(&handles_lock);
}

static int known(const void *handle)
{
    struct handle *at;
    int found = 0;
    pthread_mutex_lock(&handles_lock);
    for (at = open_handles; at && !found; at = at->next_open) found = at == handle;
    pthread_mutex_unlock(&handles_lock);
    return found;
}

static void forget(struct handle *handle)
{
    struct handle **at;
    pthread_mutex_lock(&handles_lock);
    for (at = &open_handles; *at; at = &(*at)->next_open)
        if (*at == handle) { *at = handle->next_open; break; }
    pthread_mutex_unlock(&handles_lock);
}

/* ---------------------------------------------------------------------------------------------
 * Capture */

struct wave_in {
    struct handle handle; /* first, so the handle is the device */
    unsigned device, rate, channels, block;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
    struct queue queue;
    int running, closing, unplugged;
    uint64_t started, produced;   /* clock of the current run, frames delivered in it */
    uint64_t ran;                 /* nanoseconds captured in earlier runs */
    int64_t unplug_after;         /* nanoseconds of capture before the device goes, or -1 */
    /* what the device hears: a file region, or a tone */
    FILE *file;
    long data_start, data_end, position;
    double phase, step;
};

/* The region of a WAV file's data chunk, or the whole file when it is not a WAV. */
static void find_data(FILE *file, long *start, long *end)
{
    unsigned char chunk[12];
    long size, at;
    fseek(file, 0, SEEK_END);
    size = ftell(file);
    *start = 0;
    *end = size;
    rewind(file);
    if (fread(chunk, 1, 12, file) != 12 || memcmp(chunk, "RIFF", 4) || memcmp(chunk + 8, "WAVE", 4)) return;
    for (at = 12; at + 8 <= size; ) {
        uint32_t length;
        fseek(file, at, SEEK_SET);
        if (fread(chunk, 1, 8, file) != 8) break;
        length = chunk[4] | chunk[5] << 8 | chunk[6] << 16 | (uint32_t)chunk[7] << 24;
        if (!memcmp(chunk, "data", 4)) {
            *start = at + 8;
            /* A writer that has not closed the file yet leaves the size at 0. */
            *end = length == 0 || at + 8 + (long)length > size ? size : at + 8 + (long)length;
            return;
        }
        at += 8 + (long)length + (length & 1);
    }
    *start = *end = size; /* a WAV without data: silence */
}

static void source_read(struct wave_in *in, char *out, uint32_t frames)
{
    size_t bytes = (size_t)frames * in->block;
    if (in->file) {
        while (bytes > 0) {
            size_t chunk, got;
            if (in->data_end <= in->data_start) { memset(out, 0, bytes); return; }
            if (in->position >= in->data_end) {
                in->position = in->data_start;
                fseek(in->file, in->position, SEEK_SET);
            }
            chunk = (size_t)(in->data_end - in->position);
            if (chunk > bytes) chunk = bytes;
            got = fread(out, 1, chunk, in->file);
            if (got == 0) { in->position = in->data_end; memset(out, 0, bytes); return; }
            out += got;
            bytes -= got;
            in->position += (long)got;
        }
        return;
    }
    while (frames-- > 0) {
        int16_t sample = (int16_t)lrint(TONE_AMPLITUDE * sin(in->phase));
        unsigned channel;
        for (channel = 0; channel < in->channels; channel++) {
            *out++ = (char)(sample & 0xFF);
            *out++ = (char)((sample >> 8) & 0xFF);
        }
        in->phase += in->step;
        if (in->phase >= 2 * M_PI) in->phase -= 2 * M_PI;
    }
}

/* Sound nobody queued a buffer for goes by all the same. */
static void source_skip(struct wave_in *in, uint64_t frames)
{
    if (in->file) {
        long length = in->data_end - in->data_start;
        if (length <= 0) return;
        in->position = in->data_start + (long)(((uint64_t)(in->position - in->data_start) + frames * in->block) % (uint64_t)length);
        fseek(in->file, in->position, SEEK_SET);
        return;
    }
    in->phase = fmod(in->phase + in->step * (double)(frames % in->rate), 2 * M_PI);
}

/* Delivers what the device heard up to this moment of the current run. */
static void capture_until(struct wave_in *in, uint64_t now)
{
    uint64_t due = frames_in(now - in->started, in->rate);
    while (in->produced < due) {
        uint64_t wanted = due - in->produced;
        struct wave_header *header = in->queue.head;
        uint32_t room, frames;
        if (!header) {
            source_skip(in, wanted);
            in->produced = due;
            return;
        }
        room = (header->buffer_length - header->bytes_recorded) / in->block;
        frames = wanted < room ? (uint32_t)wanted : room;
        if (frames > 0) {
            source_read(in, header->data + header->bytes_recorded, frames);
            header->bytes_recorded += frames * in->block;
            in->produced += frames;
        }
        if (header->buffer_length - header->bytes_recorded < in->block) give_back(&in->queue);
    }
}

static void stop_run(struct wave_in *in, uint64_t now)
{
    if (!in->running) return;
    capture_until(in, now);
    in->ran += now - in->started;
    in->running = 0;
}

static void unplug(struct wave_in *in)
{
    in->running = 0;
    in->unplugged = 1;
    while (in->queue.head) give_back(&in->queue);
}

static void *capture_thread(void *argument)
{
    struct wave_in *in = argument;
    pthread_mutex_lock(&in->lock);
    while (!in->closing) {
        uint64_t now;
        if (!in->running) { pthread_cond_wait(&in->wake, &in->lock); continue; }
        now = now_ns();
        if (in->unplug_after >= 0 && in->ran + (now - in->started) >= (uint64_t)in->unplug_after) {
            /* Up to the moment of the unplug the device still delivered. */
            capture_until(in, in->started + ((uint64_t)in->unplug_after - in->ran));
            unplug(in);
            continue;
        }
        capture_until(in, now);
        wait_until(&in->wake, &in->lock, now + TICK_NS);
    }
    pthread_mutex_unlock(&in->lock);
    return NULL;
}

static struct wave_in *wave_in_of(void *handle)
{
    return handle && known(handle) ? handle : NULL;
}

static char *variable(const char *format, unsigned device)
{
    char name[64];
    snprintf(name, sizeof name, format, device);
    return getenv(name);
}

uint32_t waveInGetNumDevs(void) { return INPUT_COUNT; }

MMRESULT waveInGetDevCaps(uintptr_t device, struct wave_in_caps *caps, uint32_t size)
{
    struct wave_in_caps value;
    uint32_t id = (uint32_t)device;
    if (id >= INPUT_COUNT) return MMSYSERR_BADDEVICEID;
    if (!caps) return MMSYSERR_INVALPARAM;
    memset(&value, 0, sizeof value);
    value.manufacturer = 0xFFFF; /* MM_UNMAPPED */
    value.product = 0xFFFF;
    value.driver_version = 0x0A00;
    snprintf(value.name, sizeof value.name, "%s", inputs[id].name);
    value.formats = 0xFFFFF; /* 11.025 to 96 kHz, mono and stereo, 8 and 16 bits */
    value.channels = 2;
    memcpy(caps, &value, size < sizeof value ? size : sizeof value);
    return MMSYSERR_NOERROR;
}

MMRESULT waveInGetDevCapsA(uintptr_t device, struct wave_in_caps *caps, uint32_t size)
    __attribute__((alias("waveInGetDevCaps")));

MMRESULT waveInMessage(void *target, uint32_t message, uintptr_t parameter1, uintptr_t parameter2)
{
    struct wave_in *in = wave_in_of(target);
    uintptr_t device = in ? in->device : (uintptr_t)target;
    const char *id;
    size_t bytes, i;
    if (!in && device >= 0x10000) return MMSYSERR_INVALHANDLE;
    if (device >= INPUT_COUNT) return MMSYSERR_BADDEVICEID;
    id = inputs[device].endpoint;
    bytes = (strlen(id) + 1) * 2;
    switch (message) {
    case DRV_QUERYFUNCTIONINSTANCEIDSIZE:
        if (!parameter1) return MMSYSERR_INVALPARAM;
        *(uint32_t *)parameter1 = (uint32_t)bytes;
        return MMSYSERR_NOERROR;
    case DRV_QUERYFUNCTIONINSTANCEID:
        if (!parameter1) return MMSYSERR_INVALPARAM;
        if (parameter2 < bytes) return MMSYSERR_MOREDATA;
        for (i = 0; i < bytes / 2; i++) ((uint16_t *)parameter1)[i] = (uint16_t)(unsigned char)id[i];
        return MMSYSERR_NOERROR;
    default:
        return MMSYSERR_NOTSUPPORTED;
    }
}

MMRESULT waveInOpen(void **result, uint32_t device, const struct wave_format *format, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    struct wave_in *in;
    MMRESULT error;
    const char *path, *unplug_after;
    (void)callback;
    (void)instance;
    if (device == 0xFFFFFFFFu) device = 0; /* WAVE_MAPPER: the first device */
    if (device >= INPUT_COUNT) return MMSYSERR_BADDEVICEID;
    if ((error = check_format(format))) return error;
    if ((flags & CALLBACK_TYPEMASK) != CALLBACK_NULL && (flags & CALLBACK_TYPEMASK) != CALLBACK_EVENT) return MMSYSERR_NOTSUPPORTED;
    if (flags & WAVE_FORMAT_QUERY) return MMSYSERR_NOERROR;
    if (!result) return MMSYSERR_INVALPARAM;
    if (!(in = calloc(1, sizeof *in))) return MMSYSERR_NOMEM;
    in->device = device;
    in->rate = format->rate;
    in->channels = format->channels;
    in->block = format->block_align;
    in->step = 2 * M_PI * inputs[device].tone / format->rate;
    in->unplug_after = -1;
    path = variable("WINMM_INPUT_%u", device);
    if (path && *path) {
        if (!(in->file = fopen(path, "rb"))) {
            fprintf(stderr, "winmm: WINMM_INPUT_%u: %s: %s\n", device, path, strerror(errno));
            free(in);
            return MMSYSERR_ERROR;
        }
        find_data(in->file, &in->data_start, &in->data_end);
        in->data_end -= (in->data_end - in->data_start) % in->block;
        in->position = in->data_start;
        fseek(in->file, in->position, SEEK_SET);
    }
    unplug_after = variable("WINMM_INPUT_%u_UNPLUG_AFTER_MS", device);
    if (unplug_after && *unplug_after) in->unplug_after = strtoll(unplug_after, NULL, 10) * 1000000ll;
    pthread_mutex_init(&in->lock, NULL);
    init_cond(&in->wake);
    if (pthread_create(&in->thread, NULL, capture_thread, in)) {
        if (in->file) fclose(in->file);
        free(in);
        return MMSYSERR_NOMEM;
    }
    remember(&in->handle);
    *result = in;
    return MMSYSERR_NOERROR;
}

MMRESULT waveInPrepareHeader(void *handle, struct wave_header *header, uint32_t size)
{
    MMRESULT error;
    if (!wave_in_of(handle)) return MMSYSERR_INVALHANDLE;
    if ((error = check_header(header, size))) return error;
    set_flags(header, flags_of(header) | WHDR_PREPARED);
    return MMSYSERR_NOERROR;
}

MMRESULT waveInUnprepareHeader(void *handle, struct wave_header *header, uint32_t size)
{
    struct wave_in *in = wave_in_of(handle);
    MMRESULT error = MMSYSERR_NOERROR;
    if (!in) return MMSYSERR_INVALHANDLE;
    if ((error = check_header(header, size))) return error;
    pthread_mutex_lock(&in->lock);
    if (flags_of(header) & WHDR_INQUEUE) error = WAVERR_STILLPLAYING;
    else set_flags(header, flags_of(header) & ~WHDR_PREPARED);
    pthread_mutex_unlock(&in->lock);
    return error;
}

MMRESULT waveInAddBuffer(void *handle, struct wave_header *header, uint32_t size)
{
    struct wave_in *in = wave_in_of(handle);
    MMRESULT error;
    if (!in) return MMSYSERR_INVALHANDLE;
    if ((error = check_header(header, size))) return error;
    pthread_mutex_lock(&in->lock);
    if (in->unplugged) error = MMSYSERR_NODRIVER;
    else if (!(flags_of(header) & WHDR_PREPARED)) error = WAVERR_UNPREPARED;
    else if (flags_of(header) & WHDR_INQUEUE) error = WAVERR_STILLPLAYING;
    else {
        header->bytes_recorded = 0;
        set_flags(header, (flags_of(header) & ~WHDR_DONE) | WHDR_INQUEUE);
        push(&in->queue, header);
    }
    pthread_mutex_unlock(&in->lock);
    return error;
}

MMRESULT waveInStart(void *handle)
{
    struct wave_in *in = wave_in_of(handle);
    MMRESULT error = MMSYSERR_NOERROR;
    if (!in) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&in->lock);
    if (in->unplugged) error = MMSYSERR_NODRIVER;
    else if (!in->running) {
        in->running = 1;
        in->started = now_ns();
        in->produced = 0;
        pthread_cond_signal(&in->wake);
    }
    pthread_mutex_unlock(&in->lock);
    return error;
}

/* The buffer being filled comes back with what it holds; empty ones stay queued. */
MMRESULT waveInStop(void *handle)
{
    struct wave_in *in = wave_in_of(handle);
    if (!in) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&in->lock);
    stop_run(in, now_ns());
    if (in->queue.head && in->queue.head->bytes_recorded > 0) give_back(&in->queue);
    pthread_mutex_unlock(&in->lock);
    return MMSYSERR_NOERROR;
}

/* Stops and gives every queued buffer back. */
MMRESULT waveInReset(void *handle)
{
    struct wave_in *in = wave_in_of(handle);
    if (!in) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&in->lock);
    stop_run(in, now_ns());
    while (in->queue.head) give_back(&in->queue);
    pthread_mutex_unlock(&in->lock);
    return MMSYSERR_NOERROR;
}

MMRESULT waveInClose(void *handle)
{
    struct wave_in *in = wave_in_of(handle);
    if (!in) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&in->lock);
    if (in->queue.head) {
        pthread_mutex_unlock(&in->lock);
        return WAVERR_STILLPLAYING;
    }
    in->closing = 1;
    pthread_cond_signal(&in->wake);
    pthread_mutex_unlock(&in->lock);
    forget(&in->handle);
    pthread_join(in->thread, NULL);
    if (in->file) fclose(in->file);
    pthread_cond_destroy(&in->wake);
    pthread_mutex_destroy(&in->lock);
    free(in);
    return MMSYSERR_NOERROR;
}

/* ---------------------------------------------------------------------------------------------
 * Output */

/* The file that receives what the output plays, or NULL when WINMM_OUTPUT_FILE is not set; *failed
 * tells that it is set but cannot be written. */
static FILE *open_sink(int *failed)
{
    const char *path = getenv("WINMM_OUTPUT_FILE");
    FILE *sink;
    *failed = 0;
    if (!path || !*path) return NULL;
    if (!(sink = fopen(path, "ab"))) {
        fprintf(stderr, "winmm: WINMM_OUTPUT_FILE: %s: %s\n", path, strerror(errno));
        *failed = 1;
    }
    return sink;
}

static void to_sink(FILE *sink, const void *data, size_t bytes)
{
    if (!sink || !bytes) return;
    fwrite(data, 1, bytes, sink);
    fflush(sink);
}

struct wave_out {
    struct handle handle;
    unsigned rate, block;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
    struct queue queue;
    uint32_t offset;              /* bytes of the first queued block already played */
    int clock_running, closing;
    uint64_t started, played;     /* clock since the device last started playing, frames played */
    FILE *sink;
};

/* Plays what is due by now; when the queue runs dry the clock stops until the next block. */
static void play_until(struct wave_out *out, uint64_t now)
{
    uint64_t due;
    if (!out->clock_running) return;
    due = frames_in(now - out->started, out->rate);
    while (out->played < due) {
        struct wave_header *header = out->queue.head;
        uint64_t left;
        uint32_t frames;
        if (!header) { out->clock_running = 0; return; }
        left = (header->buffer_length - out->offset) / out->block;
        frames = due - out->played < left ? (uint32_t)(due - out->played) : (uint32_t)left;
        to_sink(out->sink, header->data + out->offset, (size_t)frames * out->block);
        out->offset += frames * out->block;
        out->played += frames;
        if (header->buffer_length - out->offset < out->block) {
            give_back(&out->queue);
            out->offset = 0;
        }
    }
}

static void *play_thread(void *argument)
{
    struct wave_out *out = argument;
    pthread_mutex_lock(&out->lock);
    while (!out->closing) {
        uint64_t now;
        if (!out->queue.head) {
            out->clock_running = 0;
            pthread_cond_wait(&out->wake, &out->lock);
            continue;
        }
        now = now_ns();
        if (!out->clock_running) {
            out->clock_running = 1;
            out->started = now;
            out->played = 0;
        }
        play_until(out, now);
        wait_until(&out->wake, &out->lock, now + TICK_NS);
    }
    pthread_mutex_unlock(&out->lock);
    return NULL;
}

static struct wave_out *wave_out_of(void *handle)
{
    return handle && known(handle) ? handle : NULL;
}

MMRESULT waveOutOpen(void **result, uint32_t device, const struct wave_format *format, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    struct wave_out *out;
    MMRESULT error;
    int failed;
    (void)callback;
    (void)instance;
    if (device != 0xFFFFFFFFu && device != 0) return MMSYSERR_BADDEVICEID;
    if ((error = check_format(format))) return error;
    if ((flags & CALLBACK_TYPEMASK) != CALLBACK_NULL && (flags & CALLBACK_TYPEMASK) != CALLBACK_EVENT) return MMSYSERR_NOTSUPPORTED;
    if (flags & WAVE_FORMAT_QUERY) return MMSYSERR_NOERROR;
    if (!result) return MMSYSERR_INVALPARAM;
    if (!(out = calloc(1, sizeof *out))) return MMSYSERR_NOMEM;
    out->rate = format->rate;
    out->block = format->block_align;
    out->sink = open_sink(&failed);
    if (failed) { free(out); return MMSYSERR_ERROR; }
    pthread_mutex_init(&out->lock, NULL);
    init_cond(&out->wake);
    if (pthread_create(&out->thread, NULL, play_thread, out)) {
        if (out->sink) fclose(out->sink);
        free(out);
        return MMSYSERR_NOMEM;
    }
    remember(&out->handle);
    *result = out;
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutPrepareHeader(void *handle, struct wave_header *header, uint32_t size)
{
    MMRESULT error;
    if (!wave_out_of(handle)) return MMSYSERR_INVALHANDLE;
    if ((error = check_header(header, size))) return error;
    set_flags(header, flags_of(header) | WHDR_PREPARED);
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutUnprepareHeader(void *handle, struct wave_header *header, uint32_t size)
{
    struct wave_out *out = wave_out_of(handle);
    MMRESULT error;
    if (!out) return MMSYSERR_INVALHANDLE;
    if ((error = check_header(header, size))) return error;
    pthread_mutex_lock(&out->lock);
    if (flags_of(header) & WHDR_INQUEUE) error = WAVERR_STILLPLAYING;
    else set_flags(header, flags_of(header) & ~WHDR_PREPARED);
    pthread_mutex_unlock(&out->lock);
    return error;
}

MMRESULT waveOutWrite(void *handle, struct wave_header *header, uint32_t size)
{
    struct wave_out *out = wave_out_of(handle);
    MMRESULT error;
    if (!out) return MMSYSERR_INVALHANDLE;
    if ((error = check_header(header, size))) return error;
    pthread_mutex_lock(&out->lock);
    if (!(flags_of(header) & WHDR_PREPARED)) error = WAVERR_UNPREPARED;
    else if (flags_of(header) & WHDR_INQUEUE) error = WAVERR_STILLPLAYING;
    else {
        set_flags(header, (flags_of(header) & ~WHDR_DONE) | WHDR_INQUEUE);
        push(&out->queue, header);
        pthread_cond_signal(&out->wake);
    }
    pthread_mutex_unlock(&out->lock);
    return error;
}

/* Stops at once: what has not been played is not played, and every block comes back. */
MMRESULT waveOutReset(void *handle)
{
    struct wave_out *out = wave_out_of(handle);
    if (!out) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&out->lock);
    play_until(out, now_ns());
    while (out->queue.head) give_back(&out->queue);
    out->offset = 0;
    out->clock_running = 0;
    pthread_mutex_unlock(&out->lock);
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutClose(void *handle)
{
    struct wave_out *out = wave_out_of(handle);
    if (!out) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&out->lock);
    if (out->queue.head) {
        pthread_mutex_unlock(&out->lock);
        return WAVERR_STILLPLAYING;
    }
    out->closing = 1;
    pthread_cond_signal(&out->wake);
    pthread_mutex_unlock(&out->lock);
    forget(&out->handle);
    pthread_join(out->thread, NULL);
    if (out->sink) fclose(out->sink);
    pthread_cond_destroy(&out->wake);
    pthread_mutex_destroy(&out->lock);
    free(out);
    return MMSYSERR_NOERROR;
}

/* ---------------------------------------------------------------------------------------------
 * MCI string commands */

enum mode { STOPPED, PLAYING, PAUSED };

struct player {
    struct player *next;
    char name[256];               /* the alias, or the file when opened without one */
    unsigned id, rate, channels, block;
    uint64_t length;              /* frames */
    FILE *wav;                    /* PCM WAV, from data_start */
    long data_start;
    mpg123_handle *mp3;           /* MP3, decoded to 16-bit PCM */
    enum mode mode;
    uint64_t position;            /* frames; while playing, the position when play began */
    uint64_t began;               /* clock when play began */
    uint64_t rendered;            /* frames decoded and played */
    FILE *sink;
    pthread_t thread;
    int closing;
};

static pthread_mutex_t mci_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t mci_wake;
static pthread_once_t mci_once = PTHREAD_ONCE_INIT;
static struct player *players;
static unsigned next_player_id = 1;

static void mci_init(void)
{
    init_cond(&mci_wake);
    mpg123_init();
}

/* Decodes and plays the file up to this frame. */
static void render(struct player *player, uint64_t target)
{
    char buffer[16384];
    while (player->rendered < target) {
        uint64_t frames = target - player->rendered;
        size_t bytes, got = 0;
        if (frames > sizeof buffer / player->block) frames = sizeof buffer / player->block;
        bytes = (size_t)frames * player->block;
        if (player->mp3) {
            int status = mpg123_read(player->mp3, (unsigned char *)buffer, bytes, &got);
            if (status != MPG123_OK && status != MPG123_DONE && status != MPG123_NEW_FORMAT) got = 0;
        } else got = fread(buffer, 1, bytes, player->wav);
        got -= got % player->block;
        if (got == 0) { player->rendered = target; return; } /* the file ends early: silence */
        to_sink(player->sink, buffer, got);
        player->rendered += got / player->block;
    }
}

/* The position now; a player that reaches the end stops there. */
static uint64_t position_now(struct player *player, uint64_t now)
{
    uint64_t position;
    if (player->mode != PLAYING) return player->position;
    position = player->position + frames_in(now - player->began, player->rate);
    if (position >= player->length) {
        position = player->length;
        player->mode = STOPPED;
        player->position = position;
    }
    render(player, position);
    return position;
}

static void halt(struct player *player, enum mode mode)
{
    player->position = position_now(player, now_ns());
    if (player->mode == PLAYING) player->mode = mode;
}

static void *player_thread(void *argument)
{
    struct player *player = argument;
    pthread_mutex_lock(&mci_lock);
    while (!player->closing) {
        if (player->mode == PLAYING) {
            uint64_t now = now_ns();
            position_now(player, now);
            wait_until(&mci_wake, &mci_lock, now + TICK_NS);
        } else pthread_cond_wait(&mci_wake, &mci_lock);
    }
    pthread_mutex_unlock(&mci_lock);
    return NULL;
}

static uint32_t le32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint16_t le16(const unsigned char *p) { return (uint16_t)(p[0] | p[1] << 8); }

/* A 16-bit PCM WAV: its format and data; 0 or an MCI error. */
static unsigned open_wav(struct player *player, FILE *file)
{
    unsigned char chunk[16];
    long size, at, data_end = -1;
    int have_format = 0;
    fseek(file, 0, SEEK_END);
    size = ftell(file);
    rewind(file);
    if (fread(chunk, 1, 12, file) != 12 || memcmp(chunk, "RIFF", 4) || memcmp(chunk + 8, "WAVE", 4)) return MCIERR_INVALID_FILE;
    for (at = 12; at + 8 <= size && data_end < 0; ) {
        uint32_t length;
        fseek(file, at, SEEK_SET);
        if (fread(chunk, 1, 8, file) != 8) break;
        length = le32(chunk + 4);
        if (!memcmp(chunk, "fmt ", 4)) {
            if (length < 16 || fread(chunk, 1, 16, file) != 16) return MCIERR_INVALID_FILE;
            if (le16(chunk) != 1 || le16(chunk + 14) != 16 || le16(chunk + 2) == 0 || le32(chunk + 4) == 0 ||
                le16(chunk + 12) != le16(chunk + 2) * 2) return MCIERR_INVALID_FILE;
            player->channels = le16(chunk + 2);
            player->rate = le32(chunk + 4);
            player->block = le16(chunk + 12);
            have_format = 1;
        } else if (!memcmp(chunk, "data", 4)) {
            player->data_start = at + 8;
            data_end = length == 0 || at + 8 + (long)length > size ? size : at + 8 + (long)length;
        }
        at += 8 + (long)length + (length & 1);
    }
    if (!have_format || data_end < 0) return MCIERR_INVALID_FILE;
    player->length = (uint64_t)(data_end - player->data_start) / player->block;
    player->wav = file;
    fseek(file, player->data_start, SEEK_SET);
    return 0;
}

/* An MP3: its format from the first frame and its length from all the frames. */
static unsigned open_mp3(struct player *player, const char *path)
{
    const long *rates;
    size_t count, i;
    long rate;
    int channels, encoding;
    off_t samples;
    mpg123_handle *decoder = mpg123_new(NULL, NULL);
    if (!decoder) return MCIERR_OUT_OF_MEMORY;
    mpg123_format_none(decoder);
    mpg123_rates(&rates, &count);
    for (i = 0; i < count; i++) mpg123_format(decoder, rates[i], MPG123_MONO | MPG123_STEREO, MPG123_ENC_SIGNED_16);
    if (mpg123_open(decoder, path) != MPG123_OK || mpg123_getformat(decoder, &rate, &channels, &encoding) != MPG123_OK ||
        mpg123_scan(decoder) != MPG123_OK || (samples = mpg123_length(decoder)) <= 0) {
        mpg123_delete(decoder);
        return MCIERR_INVALID_FILE;
    }
    player->mp3 = decoder;
    player->rate = (unsigned)rate;
    player->channels = (unsigned)channels;
    player->block = (unsigned)channels * 2;
    player->length = (uint64_t)samples;
    return 0;
}

static void free_player(struct player *player)
{
    if (player->wav) fclose(player->wav);
    if (player->mp3) { mpg123_close(player->mp3); mpg123_delete(player->mp3); }
    if (player->sink) fclose(player->sink);
    free(player);
}

static struct player *find_player(const char *name)
{
    struct player *player;
    for (player = players; player; player = player->next)
        if (!strcasecmp(player->name, name)) return player;
    return NULL;
}

/* Called with mci_lock held; releases it while the player's thread ends. */
static void close_player(struct player *player)
{
    struct player **at;
    for (at = &players; *at; at = &(*at)->next)
        if (*at == player) { *at = player->next; break; }
    if (player->mode == PLAYING) halt(player, STOPPED);
    player->closing = 1;
    pthread_cond_broadcast(&mci_wake);
    pthread_mutex_unlock(&mci_lock);
    pthread_join(player->thread, NULL);
    free_player(player);
    pthread_mutex_lock(&mci_lock);
}

static unsigned mci_open(char **words, int count, char *answer, size_t size)
{
    const char *element = words[1], *type = NULL, *alias = NULL;
    struct player *player;
    unsigned error;
    int i, failed;
    FILE *file;
    for (i = 2; i < count; i++) {
        if (!strcasecmp(words[i], "type") && i + 1 < count) type = words[++i];
        else if (!strcasecmp(words[i], "alias") && i + 1 < count) alias = words[++i];
        else return (!strcasecmp(words[i], "type") || !strcasecmp(words[i], "alias")) ? MCIERR_MISSING_PARAMETER : MCIERR_UNRECOGNIZED_KEYWORD;
    }
    /* The recorder always names the device type; none is guessed from the extension. */
    if (!type) return MCIERR_MISSING_PARAMETER;
    if (strcasecmp(type, "waveaudio") && strcasecmp(type, "mpegvideo")) return MCIERR_INVALID_DEVICE_NAME;
    if (find_player(alias ? alias : element)) return alias ? MCIERR_DUPLICATE_ALIAS : MCIERR_DEVICE_OPEN;
    if (strlen(alias ? alias : element) >= sizeof player->name) return MCIERR_INVALID_DEVICE_NAME;
    if (!(file = fopen(element, "rb"))) return MCIERR_FILE_NOT_FOUND;
    if (!(player = calloc(1, sizeof *player))) { fclose(file); return MCIERR_OUT_OF_MEMORY; }
    snprintf(player->name, sizeof player->name, "%s", alias ? alias : element);
    /* waveaudio plays PCM WAV only; mpegvideo plays MP3 and WAV. */
    error = open_wav(player, file);
    if (error && !strcasecmp(type, "mpegvideo")) {
        fclose(file);
        file = NULL;
        error = open_mp3(player, element);
    }
    if (error) {
        if (file && !player->wav) fclose(file);
        free_player(player);
        return error;
    }
    player->sink = open_sink(&failed);
    if (failed) { free_player(player); return MCIERR_HARDWARE; }
    if (pthread_create(&player->thread, NULL, player_thread, player)) { free_player(player); return MCIERR_OUT_OF_MEMORY; }
    player->id = next_player_id++;
    player->next = players;
    players = player;
    snprintf(answer, size, "%u", player->id);
    return 0;
}

static unsigned mci_status(struct player *player, char **words, int count, char *answer, size_t size)
{
    uint64_t position;
    if (count < 3) return MCIERR_MISSING_PARAMETER;
    if (count > 3) return MCIERR_UNRECOGNIZED_KEYWORD;
    position = position_now(player, now_ns());
    if (!strcasecmp(words[2], "length")) snprintf(answer, size, "%llu", (unsigned long long)(player->length * 1000 / player->rate));
    else if (!strcasecmp(words[2], "position")) snprintf(answer, size, "%llu", (unsigned long long)(position * 1000 / player->rate));
    else if (!strcasecmp(words[2], "mode")) snprintf(answer, size, "%s", player->mode == PLAYING ? "playing" : player->mode == PAUSED ? "paused" : "stopped");
    else return MCIERR_UNRECOGNIZED_KEYWORD;
    return 0;
}

static unsigned mci_command(char **words, int count, char *answer, size_t size)
{
    const char *command = words[0];
    struct player *player;
    if (count < 2) return strcasecmp(command, "open") && strcasecmp(command, "close") && strcasecmp(command, "play") &&
        strcasecmp(command, "pause") && strcasecmp(command, "resume") && strcasecmp(command, "stop") &&
        strcasecmp(command, "set") && strcasecmp(command, "status") ? MCIERR_UNRECOGNIZED_COMMAND : MCIERR_MISSING_DEVICE_NAME;
    if (!strcasecmp(command, "open")) return mci_open(words, count, answer, size);
    if (strcasecmp(command, "close") && strcasecmp(command, "play") && strcasecmp(command, "pause") &&
        strcasecmp(command, "resume") && strcasecmp(command, "stop") && strcasecmp(command, "set") &&
        strcasecmp(command, "status")) return MCIERR_UNRECOGNIZED_COMMAND;
    if (!(player = find_player(words[1]))) return MCIERR_INVALID_DEVICE_NAME;
    if (!strcasecmp(command, "status")) return mci_status(player, words, count, answer, size);
    if (!strcasecmp(command, "set")) {
        if (count < 4 || strcasecmp(words[2], "time") || strcasecmp(words[3], "format"))
            return count < 3 ? MCIERR_MISSING_PARAMETER : MCIERR_UNRECOGNIZED_KEYWORD;
        if (count < 5) return MCIERR_MISSING_PARAMETER;
        if (count > 5) return MCIERR_UNRECOGNIZED_KEYWORD;
        return !strcasecmp(words[4], "milliseconds") ? 0 : MCIERR_BAD_TIME_FORMAT;
    }
    if (count > 2) return MCIERR_UNRECOGNIZED_KEYWORD;
    if (!strcasecmp(command, "close")) close_player(player);
    else if (!strcasecmp(command, "pause")) halt(player, PAUSED);
    else if (!strcasecmp(command, "stop")) {
        halt(player, STOPPED);
        player->mode = STOPPED; /* the position stays where playing stopped */
    } else if (player->mode != PLAYING && player->position < player->length &&
               (player->mode == PAUSED || !strcasecmp(command, "play"))) {
        /* play starts or goes on from the position; resume goes on only from a pause */
        player->mode = PLAYING;
        player->began = now_ns();
        pthread_cond_broadcast(&mci_wake);
    }
    return 0;
}

/* UTF-16 to UTF-8. */
static char *narrow(const uint16_t *text)
{
    size_t length = 0, used = 0;
    char *out;
    while (text[length]) length++;
    if (!(out = malloc(length * 3 + 1))) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[i + 1] - 0xDC00);
            i++;
        }
        if (c < 0x80) out[used++] = (char)c;
        else if (c < 0x800) { out[used++] = (char)(0xC0 | c >> 6); out[used++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[used++] = (char)(0xE0 | c >> 12); out[used++] = (char)(0x80 | (c >> 6 & 0x3F)); out[used++] = (char)(0x80 | (c & 0x3F)); }
        else { out[used++] = (char)(0xF0 | c >> 18); out[used++] = (char)(0x80 | (c >> 12 & 0x3F)); out[used++] = (char)(0x80 | (c >> 6 & 0x3F)); out[used++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[used] = 0;
    return out;
}

/* Splits the command into words in place; a word in double quotes may hold spaces. */
static unsigned split(char *text, char **words, int room, int *count)
{
    *count = 0;
    for (;;) {
        while (*text == ' ' || *text == '\t') text++;
        if (!*text) return 0;
        if (*count == room) return MCIERR_UNRECOGNIZED_KEYWORD;
        if (*text == '"') {
            char *end = strchr(++text, '"');
            if (!end) return MCIERR_NO_CLOSING_QUOTE;
            *end = 0;
            words[(*count)++] = text;
            text = end + 1;
        } else {
            words[(*count)++] = text;
            while (*text && *text != ' ' && *text != '\t') text++;
            if (*text) *text++ = 0;
        }
    }
}

uint32_t mciSendStringW(const uint16_t *command, uint16_t *answer, uint32_t answer_size, void *callback)
{
    char *text, *words[16], result[64] = "";
    int count;
    unsigned error;
    size_t length, i;
    (void)callback;
    if (answer && answer_size) answer[0] = 0;
    if (!command) return MCIERR_MISSING_COMMAND_STRING;
    pthread_once(&mci_once, mci_init);
    if (!(text = narrow(command))) return MCIERR_OUT_OF_MEMORY;
    error = split(text, words, 16, &count);
    if (!error && count == 0) error = MCIERR_MISSING_COMMAND_STRING;
    if (!error) {
        pthread_mutex_lock(&mci_lock);
        error = mci_command(words, count, result, sizeof result);
        pthread_mutex_unlock(&mci_lock);
    }
    free(text);
    if (error || !answer || !answer_size) return error;
    length = strlen(result);
    if (length >= answer_size) return MCIERR_PARAM_OVERFLOW;
    for (i = 0; i <= length; i++) answer[i] = (uint16_t)(unsigned char)result[i];
    return 0;
}
