/* Stand-in for Windows' audio service as the recorder reaches it: the Core Audio objects that
 * MMDevAPI hands out (IMMDeviceEnumerator, IMMDeviceCollection, IMMDevice, IPropertyStore,
 * IAudioClient in loopback mode, IAudioCaptureClient). Built into libole32.so, whose
 * CoCreateInstance creates the device enumerator, and into libMmdevapi.so, whose
 * ActivateAudioInterfaceAsync creates process loopback clients.
 *
 * The machine's endpoints: three render endpoints (two active, one unplugged), with Windows-style
 * ids and Portuguese friendly names. Endpoint 0 is the default output for the console role, the
 * only default the recorder asks for; it lists no capture endpoints, as it records its inputs
 * through winmm.
 *
 * What an output "plays", heard through a loopback stream in real time: the 16-bit PCM WAV file
 * named by COREAUDIO_OUTPUT_<n> (n = the render endpoint's index), which starts when the capture
 * starts and plays once, the output going idle at its end; the word "idle" for an output that
 * plays nothing; unset, a steady tone of 660 + 220*n Hz. What a process plays, heard through
 * process loopback with its descendants: the WAV named by COREAUDIO_PROCESS_<pid> (from the
 * moment the capture starts, or the process joins the tree), "idle", or a tone of
 * 250 + 10*(pid % 97) Hz while the process runs. The files are converted to the stream's rate and
 * channels (AUTOCONVERTPCM).
 *
 * Packets follow Windows' shared-mode engine: one packet per 10 ms period, available once its
 * period has played, stamped with its device position (frames since the stream first started)
 * and its QPC time (100 ns units on CLOCK_MONOTONIC, the clock Mono's Stopwatch reads). While an
 * output is idle no packets come. A period whose samples are all zero comes flagged SILENT
 * (0x2), its buffer left as it was, as the engine does not write it. The buffer holds what
 * Initialize asked for; when the client falls further behind, the oldest packets are lost and the
 * next one is flagged DATA_DISCONTINUITY (0x1). */
#include "coreaudio.h"
#include "procfs.h"

#include <ctype.h>
#include <math.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define AUDCLNT_E_NOT_INITIALIZED ((HRESULT)0x88890001)
#define AUDCLNT_E_ALREADY_INITIALIZED ((HRESULT)0x88890002)
#define AUDCLNT_E_DEVICE_INVALIDATED ((HRESULT)0x88890004)
#define AUDCLNT_E_NOT_STOPPED ((HRESULT)0x88890005)
#define AUDCLNT_E_OUT_OF_ORDER ((HRESULT)0x88890007)
#define AUDCLNT_E_UNSUPPORTED_FORMAT ((HRESULT)0x88890008)
#define AUDCLNT_E_INVALID_SIZE ((HRESULT)0x88890009)
#define AUDCLNT_E_EXCLUSIVE_MODE_NOT_ALLOWED ((HRESULT)0x8889000E)
#define AUDCLNT_S_BUFFER_EMPTY ((HRESULT)0x08890001)

#define AUDCLNT_STREAMFLAGS_LOOPBACK 0x00020000u
#define AUDCLNT_STREAMFLAGS_NOPERSIST 0x00080000u
#define AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY 0x08000000u
#define AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM 0x80000000u
#define AUDCLNT_BUFFERFLAGS_DATA_DISCONTINUITY 0x1u
#define AUDCLNT_BUFFERFLAGS_SILENT 0x2u

#define DEVICE_STATE_ACTIVE 0x1u
#define DEVICE_STATE_UNPLUGGED 0x8u
#define DEVICE_STATEMASK_ALL 0xFu
#define STGM_READ 0

#define VT_EMPTY 0
#define VT_LPWSTR 31

#define TREE_REFRESH_NS 500000000LL
#define TONE_AMPLITUDE 8192.0

const GUID IID_IUnknown_ = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 } };
const GUID IID_IAgileObject_ = { 0x94EA2B94, 0xE9CC, 0x49E0, { 0xC0, 0xFF, 0xEE, 0x64, 0xCA, 0x8F, 0x5B, 0x90 } };
const GUID CLSID_MMDeviceEnumerator_ = { 0xBCDE0395, 0xE52F, 0x467C, { 0x8E, 0x3D, 0xC4, 0x57, 0x92, 0x91, 0x69, 0x2E } };
const GUID IID_IAudioClient_ = { 0x1CB9AD4C, 0xDBFA, 0x4C32, { 0xB1, 0x78, 0xC2, 0xF5, 0x68, 0xA7, 0x03, 0xB2 } };
static const GUID IID_IMMDeviceEnumerator = { 0xA95664D2, 0x9614, 0x4F35, { 0xA7, 0x46, 0xDE, 0x8D, 0xB6, 0x36, 0x17, 0xE6 } };
static const GUID IID_IMMDeviceCollection = { 0x0BD7A1BE, 0x7A1A, 0x44DB, { 0x83, 0x97, 0xCC, 0x53, 0x92, 0x38, 0x7B, 0x5E } };
static const GUID IID_IMMDevice = { 0xD666063F, 0x1587, 0x4E43, { 0x81, 0xF1, 0xB9, 0x48, 0xE8, 0x07, 0x36, 0x3F } };
static const GUID IID_IPropertyStore = { 0x886D8EEB, 0x8CF2, 0x4446, { 0x8D, 0x02, 0xCD, 0xBA, 0x1D, 0xBD, 0xCF, 0x99 } };
static const GUID IID_IAudioCaptureClient = { 0xC8ADBD64, 0xE71E, 0x48A0, { 0xA4, 0xDE, 0x18, 0x5C, 0x39, 0x5C, 0xD3, 0x17 } };
/* The friendly name's property key: {A45C254E-DF1C-4EFD-8020-67D146A850E0} 14. */
static const GUID FMTID_Device = { 0xA45C254E, 0xDF1C, 0x4EFD, { 0x80, 0x20, 0x67, 0xD1, 0x46, 0xA8, 0x50, 0xE0 } };

typedef struct { GUID fmtid; uint32_t pid; } PROPERTYKEY;

/* PROPVARIANT on 64-bit Windows: 24 bytes, the type at 0 and the value at 8. */
typedef struct {
    uint16_t vt, reserved1, reserved2, reserved3;
    union { void *pointer; uint16_t *pwszVal; struct { uint32_t cbSize; uint8_t *pBlobData; } blob; } value;
} PROPVARIANT;

#pragma pack(push, 2)
typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;
#pragma pack(pop)

int same_guid(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof *a) == 0; }

static int64_t now_ns(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (int64_t)now.tv_sec * 1000000000LL + now.tv_nsec;
}

/* IUnknown's slots typed for the object T, laid out as struct unknown_methods. */
#define UNKNOWN_SLOTS(T) \
    HRESULT (*QueryInterface)(T *, const GUID *, void **); \
    uint32_t (*AddRef)(T *); \
    uint32_t (*Release)(T *)

static uint32_t add_ref(volatile uint32_t *refs) { return __atomic_add_fetch(refs, 1, __ATOMIC_SEQ_CST); }
static uint32_t drop_ref(volatile uint32_t *refs) { return __atomic_sub_fetch(refs, 1, __ATOMIC_SEQ_CST); }

/* QueryInterface for an object with one interface: IUnknown, that interface and IAgileObject
 * (every object here may be called from any thread). */
static HRESULT answer(unknown *self, const GUID *iid, const GUID *own, void **out)
{
    if (!out) return E_POINTER;
    if (iid && (same_guid(iid, &IID_IUnknown_) || same_guid(iid, own) || same_guid(iid, &IID_IAgileObject_))) {
        self->methods->AddRef(self);
        *out = self;
        return S_OK;
    }
    *out = NULL;
    return E_NOINTERFACE;
}

/* ---- What outputs and processes play ------------------------------------------------------- */

struct pcm { int16_t *samples; uint32_t frames, rate; uint16_t channels; };

static uint32_t le32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint16_t le16(const uint8_t *p) { return (uint16_t)(p[0] | p[1] << 8); }

/* A RIFF/WAVE file of 16-bit PCM (plain or WAVE_FORMAT_EXTENSIBLE), whole in memory. */
static struct pcm *pcm_load(const char *path, const char **why)
{
    FILE *file = fopen(path, "rb");
    uint8_t header[12], chunk[8], format[40];
    uint16_t tag = 0, channels = 0, bits = 0;
    uint32_t rate = 0, size;
    struct pcm *pcm;
    int have_format = 0;
    if (!file) { *why = "cannot be read"; return NULL; }
    *why = "is not a RIFF/WAVE file";
    if (fread(header, 1, 12, file) != 12 || memcmp(header, "RIFF", 4) || memcmp(header + 8, "WAVE", 4)) {
        fclose(file);
        return NULL;
    }
    *why = "has no PCM data";
    while (fread(chunk, 1, 8, file) == 8) {
        size = le32(chunk + 4);
        if (memcmp(chunk, "fmt ", 4) == 0 && size >= 16) {
            size_t got = fread(format, 1, size < sizeof format ? size : sizeof format, file);
            if (got < 16) break;
            tag = le16(format);
            channels = le16(format + 2);
            rate = le32(format + 4);
            bits = le16(format + 14);
            /* WAVE_FORMAT_EXTENSIBLE names its sample format by the subformat GUID, whose first
             * two bytes are the plain format tag. */
            if (tag == 0xFFFE && got >= 26) tag = le16(format + 24);
            have_format = 1;
            if (fseek(file, (long)(size - got + (size & 1)), SEEK_CUR)) break;
        } else if (memcmp(chunk, "data", 4) == 0 && have_format) {
            if (tag != 1 || bits != 16 || channels < 1 || channels > 8 || rate == 0) {
                *why = "is not 16-bit PCM";
                break;
            }
            pcm = calloc(1, sizeof *pcm);
            pcm->samples = malloc(size ? size : 2);
            if (!pcm->samples) { free(pcm); break; }
            pcm->frames = (uint32_t)(fread(pcm->samples, 1, size, file) / (2u * channels));
            pcm->rate = rate;
            pcm->channels = channels;
            fclose(file);
            return pcm;
        } else if (fseek(file, (long)(size + (size & 1)), SEEK_CUR)) {
            break;
        }
    }
    fclose(file);
    return NULL;
}

static void pcm_free(struct pcm *pcm)
{
    if (!pcm) return;
    free(pcm->samples);
    free(pcm);
}

enum { VOICE_IDLE, VOICE_TONE, VOICE_FILE };
struct voice { int kind; double frequency; struct pcm *pcm; };

/* What the environment variable says this output or process plays. */
static void voice_load(struct voice *voice, const char *variable, double tone)
{
    const char *value = getenv(variable), *why;
    memset(voice, 0, sizeof *voice);
    if (!value || !*value) { voice->kind = VOICE_TONE; voice->frequency = tone; return; }
    if (strcasecmp(value, "idle") == 0) { voice->kind = VOICE_IDLE; return; }
    voice->pcm = pcm_load(value, &why);
    if (!voice->pcm) {
        fprintf(stderr, "coreaudio: %s=%s %s; it plays nothing\n", variable, value, why);
        voice->kind = VOICE_IDLE;
        return;
    }
    voice->kind = VOICE_FILE;
}

/* Adds frames [first, first + count) of what the voice plays, at the stream's rate and channels,
 * into mix; 1 when it played anything there (silence included), 0 while it is idle. */
static int voice_mix(const struct voice *voice, uint64_t first, uint32_t count, uint32_t rate, int channels, int32_t *mix)
{
    uint32_t i;
    int c;
    if (voice->kind == VOICE_TONE) {
        for (i = 0; i < count; i++) {
            double phase = fmod(voice->frequency * (double)(first + i) / rate, 1.0);
            int32_t sample = (int32_t)lrint(TONE_AMPLITUDE * sin(2 * M_PI * phase));
            for (c = 0; c < channels; c++) mix[i * channels + c] += sample;
        }
        return 1;
    }
    if (voice->kind == VOICE_FILE) {
        const struct pcm *pcm = voice->pcm;
        double step = (double)pcm->rate / rate;
        if ((double)first * step >= pcm->frames) return 0;
        for (i = 0; i < count; i++) {
            double position = (double)(first + i) * step, fraction;
            uint32_t at;
            if (position >= pcm->frames) break;
            at = (uint32_t)position;
            fraction = position - at;
            for (c = 0; c < channels; c++) {
                /* The same channel, else the file's only or last one; a mono stream averages
                 * the file's channels. */
                double now = 0, next = 0;
                int from, to, k;
                if (channels == 1) { from = 0; to = pcm->channels - 1; }
                else { from = to = c < pcm->channels ? c : pcm->channels - 1; }
                for (k = from; k <= to; k++) {
                    now += pcm->samples[(size_t)at * pcm->channels + k];
                    if (at + 1 < pcm->frames) next += pcm->samples[(size_t)(at + 1) * pcm->channels + k];
                }
                now /= to - from + 1;
                next /= to - from + 1;
                mix[i * channels + c] += (int32_t)lrint(now + (next - now) * fraction);
            }
        }
        return 1;
    }
    return 0;
}

/* A captured process with its descendants, as /proc shows them; refreshed every half second.
 * Each member plays from the frame it joined at. */
struct member { uint32_t pid; uint64_t start, joined; struct voice voice; int seen; };
struct tree { uint32_t root; uint64_t root_start; struct member *members; int count; int64_t refreshed; };

/* Keeps the process as a member, new members starting to play at frame. */
static void tree_keep(struct tree *tree, const struct proc_info *info, uint64_t frame)
{
    char variable[64];
    struct member *grown;
    int m;
    for (m = 0; m < tree->count; m++)
        if (tree->members[m].pid == info->pid && tree->members[m].start == info->start) { tree->members[m].seen = 1; return; }
    grown = realloc(tree->members, sizeof *grown * (size_t)(tree->count + 1));
    if (!grown) return;
    tree->members = grown;
    m = tree->count++;
    tree->members[m].pid = info->pid;
    tree->members[m].start = info->start;
    tree->members[m].joined = frame;
    tree->members[m].seen = 1;
    snprintf(variable, sizeof variable, "COREAUDIO_PROCESS_%u", info->pid);
    voice_load(&tree->members[m].voice, variable, 250.0 + 10.0 * (info->pid % 97));
}

static void tree_refresh(struct tree *tree, int64_t now, uint64_t frame)
{
    struct proc_info *list;
    uint32_t *queue;
    int total, i, m, head = 0, tail = 0;
    if (tree->refreshed && now - tree->refreshed < TREE_REFRESH_NS) return;
    tree->refreshed = now;
    total = proc_list(&list);
    if (total < 0) return;
    queue = malloc(sizeof *queue * (size_t)(total + 1));
    if (!queue) { free(list); return; }
    for (m = 0; m < tree->count; m++) tree->members[m].seen = 0;
    /* The root is the very process activated (its id and start time); then, breadth first,
     * each running process whose parent is in the tree. */
    for (i = 0; i < total; i++)
        if (list[i].pid == tree->root && list[i].start == tree->root_start && list[i].state != 'Z') {
            queue[tail++] = list[i].pid;
            tree_keep(tree, &list[i], frame);
        }
    while (head < tail) {
        uint32_t parent = queue[head++];
        for (i = 0; i < total && tail < total; i++)
            if (list[i].ppid == parent && list[i].pid != tree->root && list[i].state != 'Z') {
                queue[tail++] = list[i].pid;
                tree_keep(tree, &list[i], frame);
            }
    }
    /* Processes that ended, or left the tree, play no more. */
    for (m = 0; m < tree->count; m++)
        if (!tree->members[m].seen) {
            pcm_free(tree->members[m].voice.pcm);
            tree->members[m--] = tree->members[--tree->count];
        }
    free(queue);
    free(list);
}

/* ---- IAudioClient and IAudioCaptureClient -------------------------------------------------- */

struct endpoint {
    int index;
    uint32_t state;
    const char *id, *description, *adapter;
};

static const struct endpoint endpoints[] = {
    { 0, DEVICE_STATE_ACTIVE, "{0.0.0.00000000}.{5c3f1a7e-8b24-4d0f-9e61-2a7b9c4d8e10}", "Alto-falantes", "Placa de som" },
    { 1, DEVICE_STATE_ACTIVE, "{0.0.0.00000000}.{a91d6e02-47c3-4b58-8f2e-c03d5b7a6f24}", "Fones de ouvido", "Dispositivo de Áudio USB" },
    { 2, DEVICE_STATE_UNPLUGGED, "{0.0.0.00000000}.{e7b40c95-1f6a-4c2d-b38e-9d05a1c6f347}", "Monitor LG", "Áudio NVIDIA High Definition" },
};
#define ENDPOINTS ((int)(sizeof endpoints / sizeof endpoints[0]))

struct packet { uint64_t index; uint32_t flags; };

typedef struct client client;
struct client_methods {
    UNKNOWN_SLOTS(client);
    HRESULT (*Initialize)(client *, int32_t share, uint32_t flags, int64_t duration, int64_t periodicity, const WAVEFORMATEX *format, const GUID *session);
    HRESULT (*GetBufferSize)(client *, uint32_t *frames);
    HRESULT (*GetStreamLatency)(client *, int64_t *latency);
    HRESULT (*GetCurrentPadding)(client *, uint32_t *frames);
    HRESULT (*IsFormatSupported)(client *, int32_t share, const WAVEFORMATEX *format, WAVEFORMATEX **closest);
    HRESULT (*GetMixFormat)(client *, WAVEFORMATEX **format);
    HRESULT (*GetDevicePeriod)(client *, int64_t *period, int64_t *minimum);
    HRESULT (*Start)(client *);
    HRESULT (*Stop)(client *);
    HRESULT (*Reset)(client *);
    HRESULT (*SetEventHandle)(client *, void *event);
    HRESULT (*GetService)(client *, const GUID *iid, void **service);
};

struct client {
    const struct client_methods *methods;
    volatile uint32_t refs;
    pthread_mutex_t lock;
    const struct endpoint *endpoint;   /* NULL for process loopback */
    struct tree tree;
    struct voice output;
    int initialized, started, ever_started, held, discontinuity;
    uint32_t rate, channels, align, period, slots;
    int64_t origin;                     /* when the stream first started */
    uint64_t next;                      /* the next period to produce */
    uint8_t *ring;                      /* slots periods of audio, as the engine's buffer */
    int32_t *mix;
    struct packet *queue;               /* circular, at most slots packets */
    uint32_t head, count;
};

typedef struct capture capture;
struct capture_methods {
    UNKNOWN_SLOTS(capture);
    HRESULT (*GetBuffer)(capture *, uint8_t **data, uint32_t *frames, uint32_t *flags, uint64_t *position, uint64_t *qpc);
    HRESULT (*ReleaseBuffer)(capture *, uint32_t frames);
    HRESULT (*GetNextPacketSize)(capture *, uint32_t *frames);
};
struct capture { const struct capture_methods *methods; volatile uint32_t refs; client *owner; };

static HRESULT client_query(client *self, const GUID *iid, void **out) { return answer((unknown *)self, iid, &IID_IAudioClient_, out); }
static uint32_t client_add_ref(client *self) { return add_ref(&self->refs); }

static uint32_t client_release(client *self)
{
    uint32_t left = drop_ref(&self->refs);
    int m;
    if (left) return left;
    pthread_mutex_destroy(&self->lock);
    pcm_free(self->output.pcm);
    for (m = 0; m < self->tree.count; m++) pcm_free(self->tree.members[m].voice.pcm);
    free(self->tree.members);
    free(self->ring);
    free(self->mix);
    free(self->queue);
    free(self);
    return 0;
}

static HRESULT client_initialize(client *self, int32_t share, uint32_t flags, int64_t duration, int64_t periodicity,
                                 const WAVEFORMATEX *format, const GUID *session)
{
    const uint32_t known = AUDCLNT_STREAMFLAGS_LOOPBACK | AUDCLNT_STREAMFLAGS_NOPERSIST
        | AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY | AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM;
    uint64_t frames;
    HRESULT result = S_OK;
    (void)session;
    if (!format) return E_POINTER;
    pthread_mutex_lock(&self->lock);
    if (self->initialized) result = AUDCLNT_E_ALREADY_INITIALIZED;
    else if (share == 1) result = AUDCLNT_E_EXCLUSIVE_MODE_NOT_ALLOWED;
    else if (share != 0 || (flags & ~known) || duration < 0 || periodicity != 0) result = E_INVALIDARG;
    /* Only loopback streams exist here: nothing renders to these endpoints. */
    else if (!(flags & AUDCLNT_STREAMFLAGS_LOOPBACK)) result = E_NOTIMPL;
    else if (format->wFormatTag != 1 || format->wBitsPerSample != 16 || format->nChannels < 1 || format->nChannels > 8
             || format->nSamplesPerSec < 8000 || format->nSamplesPerSec > 384000
             || format->nBlockAlign != format->nChannels * 2u || format->nAvgBytesPerSec != format->nSamplesPerSec * format->nBlockAlign)
        result = AUDCLNT_E_UNSUPPORTED_FORMAT;
    /* An endpoint mixes 32-bit float at 48 kHz stereo; 16-bit PCM takes the engine's conversion.
     * Process loopback converts whatever the processes play to the asked format itself. */
    else if (self->endpoint && !(flags & AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM)) result = AUDCLNT_E_UNSUPPORTED_FORMAT;
    if (result != S_OK) { pthread_mutex_unlock(&self->lock); return result; }

    self->rate = format->nSamplesPerSec;
    self->channels = format->nChannels;
    self->align = format->nBlockAlign;
    self->period = self->rate / 100;
    frames = (uint64_t)duration * self->rate / 10000000;
    self->slots = (uint32_t)((frames + self->period - 1) / self->period);
    if (self->slots < 2) self->slots = 2;
    self->ring = calloc(self->slots, (size_t)self->period * self->align);
    self->mix = malloc(sizeof *self->mix * self->period * self->channels);
    self->queue = malloc(sizeof *self->queue * self->slots);
    if (!self->ring || !self->mix || !self->queue) {
        free(self->ring); free(self->mix); free(self->queue);
        self->ring = NULL; self->mix = NULL; self->queue = NULL;
        pthread_mutex_unlock(&self->lock);
        return E_OUTOFMEMORY;
    }
    if (self->endpoint) {
        char variable[64];
        snprintf(variable, sizeof variable, "COREAUDIO_OUTPUT_%d", self->endpoint->index);
        voice_load(&self->output, variable, 660.0 + 220.0 * self->endpoint->index);
    }
    self->initialized = 1;
    pthread_mutex_unlock(&self->lock);
    return S_OK;
}

/* Produces every period that has played by now into the buffer, dropping the oldest packets the
 * buffer cannot hold. Called with the lock held. */
static void produce(client *self)
{
    int64_t now = now_ns();
    uint64_t due, index;
    if (!self->started || self->held) return;
    due = (uint64_t)((double)(now - self->origin) * self->rate / 1e9) / self->period;
    if (due <= self->next) return;
    if (due - self->next > self->slots) { self->next = due - self->slots; self->discontinuity = 1; }
    for (index = self->next; index < due; index++) {
        uint64_t first = index * self->period;
        uint32_t i, samples = self->period * self->channels;
        int sounded = 0, silent = 1, m;
        int16_t *out;
        memset(self->mix, 0, sizeof *self->mix * samples);
        if (self->endpoint) {
            sounded = voice_mix(&self->output, first, self->period, self->rate, (int)self->channels, self->mix);
        } else {
            tree_refresh(&self->tree, now, first);
            for (m = 0; m < self->tree.count; m++) {
                struct member *member = &self->tree.members[m];
                if (first < member->joined) continue;
                sounded |= voice_mix(&member->voice, first - member->joined, self->period, self->rate, (int)self->channels, self->mix);
            }
        }
        if (!sounded) continue;
        /* The packet that would overwrite the oldest one's place in the buffer loses it. */
        while (self->count && self->queue[self->head].index + self->slots <= index) {
            self->head = (self->head + 1) % self->slots;
            self->count--;
            self->discontinuity = 1;
        }
        for (i = 0; i < samples; i++) if (self->mix[i]) { silent = 0; break; }
        if (!silent) {
            out = (int16_t *)(self->ring + (size_t)(index % self->slots) * self->period * self->align);
            for (i = 0; i < samples; i++) out[i] = (int16_t)(self->mix[i] > 32767 ? 32767 : self->mix[i] < -32768 ? -32768 : self->mix[i]);
        }
        self->queue[(self->head + self->count) % self->slots].index = index;
        self->queue[(self->head + self->count) % self->slots].flags =
            (silent ? AUDCLNT_BUFFERFLAGS_SILENT : 0) | (self->discontinuity ? AUDCLNT_BUFFERFLAGS_DATA_DISCONTINUITY : 0);
        self->discontinuity = 0;
        self->count++;
    }
    self->next = due;
}

static HRESULT client_start(client *self)
{
    HRESULT result = S_OK;
    pthread_mutex_lock(&self->lock);
    if (!self->initialized) result = AUDCLNT_E_NOT_INITIALIZED;
    else if (self->started) result = AUDCLNT_E_NOT_STOPPED;
    else {
        int64_t now = now_ns();
        if (!self->ever_started) {
            self->origin = now;
            self->next = 0;
            self->ever_started = 1;
            if (!self->endpoint) tree_refresh(&self->tree, now, 0);
        } else {
            /* What played while the stream was stopped was not captured. */
            uint64_t due = (uint64_t)((double)(now - self->origin) * self->rate / 1e9) / self->period;
            if (due > self->next) { self->next = due; self->discontinuity = 1; }
        }
        self->started = 1;
    }
    pthread_mutex_unlock(&self->lock);
    return result;
}

static HRESULT client_stop(client *self)
{
    HRESULT result = S_OK;
    pthread_mutex_lock(&self->lock);
    if (!self->initialized) result = AUDCLNT_E_NOT_INITIALIZED;
    else if (!self->started) result = S_FALSE;
    else { produce(self); self->started = 0; }
    pthread_mutex_unlock(&self->lock);
    return result;
}

static HRESULT client_get_service(client *self, const GUID *iid, void **service);

/* Slots the recorder never calls. */
static HRESULT client_get_buffer_size(client *self, uint32_t *frames) { (void)self; (void)frames; return E_NOTIMPL; }
static HRESULT client_get_stream_latency(client *self, int64_t *latency) { (void)self; (void)latency; return E_NOTIMPL; }
static HRESULT client_get_current_padding(client *self, uint32_t *frames) { (void)self; (void)frames; return E_NOTIMPL; }
static HRESULT client_is_format_supported(client *self, int32_t share, const WAVEFORMATEX *format, WAVEFORMATEX **closest) { (void)self; (void)share; (void)format; (void)closest; return E_NOTIMPL; }
static HRESULT client_get_mix_format(client *self, WAVEFORMATEX **format) { (void)self; (void)format; return E_NOTIMPL; }
static HRESULT client_get_device_period(client *self, int64_t *period, int64_t *minimum) { (void)self; (void)period; (void)minimum; return E_NOTIMPL; }
static HRESULT client_reset(client *self) { (void)self; return E_NOTIMPL; }
static HRESULT client_set_event_handle(client *self, void *event) { (void)self; (void)event; return E_NOTIMPL; }

static const struct client_methods client_methods = {
    client_query, client_add_ref, client_release,
    client_initialize, client_get_buffer_size, client_get_stream_latency, client_get_current_padding,
    client_is_format_supported, client_get_mix_format, client_get_device_period, client_start, client_stop,
    client_reset, client_set_event_handle, client_get_service,
};

static client *client_new(const struct endpoint *endpoint)
{
    client *self = calloc(1, sizeof *self);
    if (!self) return NULL;
    self->methods = &client_methods;
    self->refs = 1;
    self->endpoint = endpoint;
    pthread_mutex_init(&self->lock, NULL);
    return self;
}

HRESULT coreaudio_create_process_client(uint32_t pid, uint64_t start, void **out)
{
    client *self = client_new(NULL);
    if (!self) return E_OUTOFMEMORY;
    self->tree.root = pid;
    self->tree.root_start = start;
    *out = self;
    return S_OK;
}

static HRESULT capture_query(capture *self, const GUID *iid, void **out) { return answer((unknown *)self, iid, &IID_IAudioCaptureClient, out); }
static uint32_t capture_add_ref(capture *self) { return add_ref(&self->refs); }

static uint32_t capture_release(capture *self)
{
    uint32_t left = drop_ref(&self->refs);
    if (left) return left;
    client_release(self->owner);
    free(self);
    return 0;
}

static HRESULT capture_get_buffer(capture *self, uint8_t **data, uint32_t *frames, uint32_t *flags, uint64_t *position, uint64_t *qpc)
{
    client *owner = self->owner;
    HRESULT result = S_OK;
    if (!data || !frames || !flags) return E_POINTER;
    pthread_mutex_lock(&owner->lock);
    if (owner->held) result = AUDCLNT_E_OUT_OF_ORDER;
    else {
        produce(owner);
        if (!owner->count) {
            *data = NULL;
            *frames = *flags = 0;
            result = AUDCLNT_S_BUFFER_EMPTY;
        } else {
            const struct packet *packet = &owner->queue[owner->head];
            uint64_t first = packet->index * owner->period;
            *data = owner->ring + (size_t)(packet->index % owner->slots) * owner->period * owner->align;
            *frames = owner->period;
            *flags = packet->flags;
            if (position) *position = first;
            /* The QPC time at which the packet's first frame played. */
            if (qpc) *qpc = (uint64_t)((owner->origin + (int64_t)((double)first * 1e9 / owner->rate)) / 100);
            owner->held = 1;
        }
    }
    pthread_mutex_unlock(&owner->lock);
    return result;
}

static HRESULT capture_release_buffer(capture *self, uint32_t frames)
{
    client *owner = self->owner;
    HRESULT result = S_OK;
    pthread_mutex_lock(&owner->lock);
    if (!owner->held) result = AUDCLNT_E_OUT_OF_ORDER;
    else if (frames != 0 && frames != owner->period) result = AUDCLNT_E_INVALID_SIZE;
    else {
        owner->held = 0;
        /* Releasing no frames leaves the packet to be read again. */
        if (frames) { owner->head = (owner->head + 1) % owner->slots; owner->count--; }
    }
    pthread_mutex_unlock(&owner->lock);
    return result;
}

static HRESULT capture_get_next_packet_size(capture *self, uint32_t *frames)
{
    client *owner = self->owner;
    if (!frames) return E_POINTER;
    pthread_mutex_lock(&owner->lock);
    produce(owner);
    *frames = owner->count ? owner->period : 0;
    pthread_mutex_unlock(&owner->lock);
    return S_OK;
}

static const struct capture_methods capture_methods = {
    capture_query, capture_add_ref, capture_release,
    capture_get_buffer, capture_release_buffer, capture_get_next_packet_size,
};

static HRESULT client_get_service(client *self, const GUID *iid, void **service)
{
    capture *made;
    int initialized;
    if (!service) return E_POINTER;
    *service = NULL;
    if (!iid) return E_POINTER;
    pthread_mutex_lock(&self->lock);
    initialized = self->initialized;
    pthread_mutex_unlock(&self->lock);
    if (!initialized) return AUDCLNT_E_NOT_INITIALIZED;
    /* A loopback stream is read through IAudioCaptureClient; no other service is offered. */
    if (!same_guid(iid, &IID_IAudioCaptureClient)) return E_NOINTERFACE;
    made = calloc(1, sizeof *made);
    if (!made) return E_OUTOFMEMORY;
    made->methods = &capture_methods;
    made->refs = 1;
    made->owner = self;
    client_add_ref(self);
    *service = made;
    return S_OK;
}

/* ---- IPropertyStore ------------------------------------------------------------------------ */

typedef struct store store;
struct store_methods {
    UNKNOWN_SLOTS(store);
    HRESULT (*GetCount)(store *, uint32_t *count);
    HRESULT (*GetAt)(store *, uint32_t index, PROPERTYKEY *key);
    HRESULT (*GetValue)(store *, const PROPERTYKEY *key, PROPVARIANT *value);
    HRESULT (*SetValue)(store *, const PROPERTYKEY *key, const PROPVARIANT *value);
    HRESULT (*Commit)(store *);
};
struct store { const struct store_methods *methods; volatile uint32_t refs; const struct endpoint *endpoint; };

static HRESULT store_query(store *self, const GUID *iid, void **out) { return answer((unknown *)self, iid, &IID_IPropertyStore, out); }
static uint32_t store_add_ref(store *self) { return add_ref(&self->refs); }
static uint32_t store_release(store *self) { uint32_t left = drop_ref(&self->refs); if (!left) free(self); return left; }

/* A string value, allocated as CoTaskMemAlloc does (PropVariantClear frees it). */
static HRESULT text_value(PROPVARIANT *value, const char *text)
{
    size_t capacity = strlen(text) + 1;
    uint16_t *wide = malloc(capacity * sizeof *wide);
    if (!wide) return E_OUTOFMEMORY;
    utf8_to_utf16(text, wide, capacity);
    value->vt = VT_LPWSTR;
    value->value.pwszVal = wide;
    return S_OK;
}

static HRESULT store_get_value(store *self, const PROPERTYKEY *key, PROPVARIANT *value)
{
    char text[256];
    if (!key || !value) return E_POINTER;
    memset(value, 0, sizeof *value);
    if (same_guid(&key->fmtid, &FMTID_Device) && key->pid == 14) {
        snprintf(text, sizeof text, "%s (%s)", self->endpoint->description, self->endpoint->adapter);
        return text_value(value, text);
    }
    /* A property the endpoint does not have reads as empty. */
    value->vt = VT_EMPTY;
    return S_OK;
}

static HRESULT store_get_count(store *self, uint32_t *count) { (void)self; (void)count; return E_NOTIMPL; }
static HRESULT store_get_at(store *self, uint32_t index, PROPERTYKEY *key) { (void)self; (void)index; (void)key; return E_NOTIMPL; }
static HRESULT store_set_value(store *self, const PROPERTYKEY *key, const PROPVARIANT *value) { (void)self; (void)key; (void)value; return E_NOTIMPL; }
static HRESULT store_commit(store *self) { (void)self; return E_NOTIMPL; }

static const struct store_methods store_methods = {
    store_query, store_add_ref, store_release,
    store_get_count, store_get_at, store_get_value, store_set_value, store_commit,
};

/* ---- IMMDevice ------------------------------------------------------------------------------ */

typedef struct device device;
struct device_methods {
    UNKNOWN_SLOTS(device);
    HRESULT (*Activate)(device *, const GUID *iid, uint32_t context, PROPVARIANT *parameters, void **out);
    HRESULT (*OpenPropertyStore)(device *, uint32_t access, void **store);
    HRESULT (*GetId)(device *, uint16_t **id);
    HRESULT (*GetState)(device *, uint32_t *state);
};
struct device { const struct device_methods *methods; volatile uint32_t refs; const struct endpoint *endpoint; };

static HRESULT device_query(device *self, const GUID *iid, void **out) { return answer((unknown *)self, iid, &IID_IMMDevice, out); }
static uint32_t device_add_ref(device *self) { return add_ref(&self->refs); }
static uint32_t device_release(device *self) { uint32_t left = drop_ref(&self->refs); if (!left) free(self); return left; }

static HRESULT device_activate(device *self, const GUID *iid, uint32_t context, PROPVARIANT *parameters, void **out)
{
    client *made;
    (void)context;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!iid) return E_POINTER;
    if (!same_guid(iid, &IID_IAudioClient_)) return E_NOINTERFACE;
    if (parameters && parameters->vt != VT_EMPTY) return E_INVALIDARG;
    if (self->endpoint->state != DEVICE_STATE_ACTIVE) return AUDCLNT_E_DEVICE_INVALIDATED;
    made = client_new(self->endpoint);
    if (!made) return E_OUTOFMEMORY;
    *out = made;
    return S_OK;
}

static HRESULT device_open_property_store(device *self, uint32_t access, void **out)
{
    store *made;
    if (!out) return E_POINTER;
    *out = NULL;
    /* The endpoints' properties are read-only here. */
    if (access != STGM_READ) return E_ACCESSDENIED;
    made = calloc(1, sizeof *made);
    if (!made) return E_OUTOFMEMORY;
    made->methods = &store_methods;
    made->refs = 1;
    made->endpoint = self->endpoint;
    *out = made;
    return S_OK;
}

static HRESULT device_get_id(device *self, uint16_t **id)
{
    size_t capacity;
    if (!id) return E_POINTER;
    capacity = strlen(self->endpoint->id) + 1;
    /* Allocated as CoTaskMemAlloc does; the caller frees it with CoTaskMemFree. */
    *id = malloc(capacity * sizeof **id);
    if (!*id) return E_OUTOFMEMORY;
    utf8_to_utf16(self->endpoint->id, *id, capacity);
    return S_OK;
}

static HRESULT device_get_state(device *self, uint32_t *state) { (void)self; (void)state; return E_NOTIMPL; }

static const struct device_methods device_methods = {
    device_query, device_add_ref, device_release,
    device_activate, device_open_property_store, device_get_id, device_get_state,
};

static device *device_new(const struct endpoint *endpoint)
{
    device *self = calloc(1, sizeof *self);
    if (!self) return NULL;
    self->methods = &device_methods;
    self->refs = 1;
    self->endpoint = endpoint;
    return self;
}

/* ---- IMMDeviceCollection -------------------------------------------------------------------- */

typedef struct collection collection;
struct collection_methods {
    UNKNOWN_SLOTS(collection);
    HRESULT (*GetCount)(collection *, uint32_t *count);
    HRESULT (*Item)(collection *, uint32_t index, void **device);
};
struct collection { const struct collection_methods *methods; volatile uint32_t refs; uint32_t count; const struct endpoint *items[ENDPOINTS]; };

static HRESULT collection_query(collection *self, const GUID *iid, void **out) { return answer((unknown *)self, iid, &IID_IMMDeviceCollection, out); }
static uint32_t collection_add_ref(collection *self) { return add_ref(&self->refs); }
static uint32_t collection_release(collection *self) { uint32_t left = drop_ref(&self->refs); if (!left) free(self); return left; }

static HRESULT collection_get_count(collection *self, uint32_t *count)
{
    if (!count) return E_POINTER;
    *count = self->count;
    return S_OK;
}

static HRESULT collection_item(collection *self, uint32_t index, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (index >= self->count) return E_INVALIDARG;
    *out = device_new(self->items[index]);
    return *out ? S_OK : E_OUTOFMEMORY;
}

static const struct collection_methods collection_methods = {
    collection_query, collection_add_ref, collection_release,
    collection_get_count, collection_item,
};

/* ---- IMMDeviceEnumerator -------------------------------------------------------------------- */

typedef struct enumerator enumerator;
struct enumerator_methods {
    UNKNOWN_SLOTS(enumerator);
    HRESULT (*EnumAudioEndpoints)(enumerator *, int32_t flow, uint32_t mask, void **devices);
    HRESULT (*GetDefaultAudioEndpoint)(enumerator *, int32_t flow, int32_t role, void **endpoint);
    HRESULT (*GetDevice)(enumerator *, const uint16_t *id, void **device);
    HRESULT (*RegisterEndpointNotificationCallback)(enumerator *, void *client);
    HRESULT (*UnregisterEndpointNotificationCallback)(enumerator *, void *client);
};
struct enumerator { const struct enumerator_methods *methods; volatile uint32_t refs; };

static HRESULT enumerator_query(enumerator *self, const GUID *iid, void **out) { return answer((unknown *)self, iid, &IID_IMMDeviceEnumerator, out); }
static uint32_t enumerator_add_ref(enumerator *self) { return add_ref(&self->refs); }
static uint32_t enumerator_release(enumerator *self) { uint32_t left = drop_ref(&self->refs); if (!left) free(self); return left; }

static HRESULT enumerator_enum_audio_endpoints(enumerator *self, int32_t flow, uint32_t mask, void **out)
{
    collection *made;
    int i;
    (void)self;
    if (!out) return E_POINTER;
    *out = NULL;
    /* eRender 0, eCapture 1, eAll 2; the mask is made of DEVICE_STATE_ bits. */
    if (flow < 0 || flow > 2 || mask == 0 || (mask & ~DEVICE_STATEMASK_ALL)) return E_INVALIDARG;
    made = calloc(1, sizeof *made);
    if (!made) return E_OUTOFMEMORY;
    made->methods = &collection_methods;
    made->refs = 1;
    for (i = 0; i < ENDPOINTS; i++)
        if (flow != 1 && (endpoints[i].state & mask)) made->items[made->count++] = &endpoints[i];
    *out = made;
    return S_OK;
}

static HRESULT enumerator_get_default_audio_endpoint(enumerator *self, int32_t flow, int32_t role, void **out)
{
    const struct endpoint *endpoint;
    (void)self;
    if (!out) return E_POINTER;
    *out = NULL;
    if (flow < 0 || flow > 1 || role < 0 || role > 2) return E_INVALIDARG;
    /* eConsole's output is the only default the recorder asks for. */
    if (flow != 0 || role != 0) return E_NOTIMPL;
    endpoint = &endpoints[0];
    if (endpoint->state != DEVICE_STATE_ACTIVE) return E_NOTFOUND;
    *out = device_new(endpoint);
    return *out ? S_OK : E_OUTOFMEMORY;
}

static HRESULT enumerator_get_device(enumerator *self, const uint16_t *id, void **out)
{
    int i;
    (void)self;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!id) return E_POINTER;
    /* Ids are ASCII; Windows matches them without regard to case. */
    for (i = 0; i < ENDPOINTS; i++) {
        const char *known = endpoints[i].id;
        size_t k = 0;
        while (known[k] && id[k] && id[k] < 128 && tolower((unsigned char)known[k]) == tolower((int)id[k])) k++;
        if (!known[k] && !id[k]) {
            *out = device_new(&endpoints[i]);
            return *out ? S_OK : E_OUTOFMEMORY;
        }
    }
    return E_NOTFOUND;
}

static HRESULT enumerator_register(enumerator *self, void *client) { (void)self; (void)client; return E_NOTIMPL; }
static HRESULT enumerator_unregister(enumerator *self, void *client) { (void)self; (void)client; return E_NOTIMPL; }

static const struct enumerator_methods enumerator_methods = {
    enumerator_query, enumerator_add_ref, enumerator_release,
    enumerator_enum_audio_endpoints, enumerator_get_default_audio_endpoint, enumerator_get_device,
    enumerator_register, enumerator_unregister,
};

HRESULT coreaudio_create_enumerator(const GUID *iid, void **out)
{
    enumerator *made = calloc(1, sizeof *made);
    HRESULT result;
    if (!made) return E_OUTOFMEMORY;
    made->methods = &enumerator_methods;
    made->refs = 1;
    result = enumerator_query(made, iid, out);
    enumerator_release(made);
    return result;
}
