/* Stand-in for Windows' mfreadwrite.dll, built as libmfreadwrite.so: MFCreateSinkWriterFromURL
 * and the IMFSinkWriter it gives, for an .mp3 file (the container Windows picks from the
 * extension; no byte stream and no other container here). It needs MFStartup in effect
 * (libmfplat.so). AddStream takes one MP3 output type that LAME writes unchanged;
 * SetInputMediaType takes 16-bit PCM at the output's rate and channels, as the Windows MP3
 * encoder requires; BeginWriting opens Debian's LAME (libmp3lame) at that constant bitrate;
 * WriteSample encodes the PCM of each sample's buffers (whole frames, a sample time required) and
 * appends the MP3 frames to the file; Finalize flushes the last frame and closes the file.
 * Samples are read through their IMFSample and IMFMediaBuffer vtables. A writer released without
 * Finalize leaves the frames written so far. One lock per writer serializes its calls. */
#include <lame/lame.h>
#include "mediafoundation.h"

#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <strings.h>

int mfplat_standin_started(void);

enum State { CONFIGURING, WRITING, FINISHED, FAILED };

typedef struct {
    Object base;
    pthread_mutex_t lock;
    FILE *file;
    enum State state;
    int has_stream, has_input;
    uint32_t rate, channels, kbps;
    lame_t lame;
    int16_t *pcm;
    size_t pcm_capacity; /* in 16-bit samples */
    unsigned char *mp3;
    size_t mp3_capacity;
} SinkWriter;

static HRESULT from_errno(int error)
{
    switch (error) {
    case ENOENT: case ENOTDIR: return HRESULT_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EROFS: case EISDIR: return E_ACCESSDENIED;
    case ENOSPC: case EDQUOT: return HRESULT_DISK_FULL;
    case ENOMEM: return E_OUTOFMEMORY;
    default: return E_FAIL;
    }
}

/* UTF-16 (as Windows and Mono's CharSet.Unicode pass it) to a new UTF-8 string. */
static char *utf8_from_utf16(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *result = malloc(length * 3 + 1), *out = result;
    if (!result) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t code = text[i];
        if (code >= 0xD800 && code < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            code = 0x10000 + ((code - 0xD800) << 10) + (text[++i] - 0xDC00);
        else if (code >= 0xD800 && code < 0xE000)
            code = 0xFFFD;
        if (code < 0x80) {
            *out++ = (char)code;
        } else if (code < 0x800) {
            *out++ = (char)(0xC0 | code >> 6);
            *out++ = (char)(0x80 | (code & 0x3F));
        } else if (code < 0x10000) {
            *out++ = (char)(0xE0 | code >> 12);
            *out++ = (char)(0x80 | (code >> 6 & 0x3F));
            *out++ = (char)(0x80 | (code & 0x3F));
        } else {
            *out++ = (char)(0xF0 | code >> 18);
            *out++ = (char)(0x80 | (code >> 12 & 0x3F));
            *out++ = (char)(0x80 | (code >> 6 & 0x3F));
            *out++ = (char)(0x80 | (code & 0x3F));
        }
    }
    *out = 0;
    return result;
}

static int is_type(void *type, const GUID *major, const GUID *subtype)
{
    GUID value;
    return attributes_get_guid(type, &MF_MT_MAJOR_TYPE, &value) >= 0 && guid_equal(&value, major)
        && attributes_get_guid(type, &MF_MT_SUBTYPE, &value) >= 0 && guid_equal(&value, subtype);
}

/* The attribute's value, or fallback when the type does not have it. */
static uint32_t value_or(void *type, const GUID *key, uint32_t fallback)
{
    uint32_t value;
    return attributes_get_uint32(type, key, &value) >= 0 ? value : fallback;
}

static HRESULT writer_AddStream(SinkWriter *self, void *type, uint32_t *stream)
{
    if (!type || !stream) return E_POINTER;
    pthread_mutex_lock(&self->lock);
    HRESULT result = self->state != CONFIGURING || self->has_stream ? MF_E_INVALIDREQUEST : S_OK;
    if (result == S_OK) {
        uint32_t rate = value_or(type, &MF_MT_AUDIO_SAMPLES_PER_SECOND, 0);
        uint32_t channels = value_or(type, &MF_MT_AUDIO_NUM_CHANNELS, 0);
        uint32_t bytes = value_or(type, &MF_MT_AUDIO_AVG_BYTES_PER_SECOND, 0);
        lame_t lame = NULL;
        if (is_type(type, &MFMediaType_Audio, &MFAudioFormat_MP3) && bytes % 125 == 0)
            lame = mp3_encoder(rate, channels, bytes / 125);
        if (lame) {
            lame_close(lame);
            self->rate = rate;
            self->channels = channels;
            self->kbps = bytes / 125;
            self->has_stream = 1;
            *stream = 0;
        } else {
            result = MF_E_INVALIDMEDIATYPE;
        }
    }
    pthread_mutex_unlock(&self->lock);
    return result;
}

static HRESULT writer_SetInputMediaType(SinkWriter *self, uint32_t stream, void *type, void *parameters)
{
    (void)parameters;
    if (!type) return E_INVALIDARG;
    pthread_mutex_lock(&self->lock);
    HRESULT result = !self->has_stream || stream != 0 ? MF_E_INVALIDSTREAMNUMBER
                   : self->state != CONFIGURING ? MF_E_INVALIDREQUEST : S_OK;
    if (result == S_OK) {
        uint32_t block = self->channels * 2;
        if (!is_type(type, &MFMediaType_Audio, &MFAudioFormat_PCM)
            || value_or(type, &MF_MT_AUDIO_BITS_PER_SAMPLE, 0) != 16
            || value_or(type, &MF_MT_AUDIO_SAMPLES_PER_SECOND, 0) != self->rate
            || value_or(type, &MF_MT_AUDIO_NUM_CHANNELS, 0) != self->channels
            || value_or(type, &MF_MT_AUDIO_BLOCK_ALIGNMENT, block) != block
            || value_or(type, &MF_MT_AUDIO_AVG_BYTES_PER_SECOND, self->rate * block) != self->rate * block)
            result = MF_E_INVALIDMEDIATYPE;
        else
            self->has_input = 1;
    }
    pthread_mutex_unlock(&self->lock);
    return result;
}

static HRESULT writer_BeginWriting(SinkWriter *self)
{
    pthread_mutex_lock(&self->lock);
    HRESULT result = self->state != CONFIGURING || !self->has_stream || !self->has_input ? MF_E_INVALIDREQUEST : S_OK;
    if (result == S_OK) {
        self->lame = mp3_encoder(self->rate, self->channels, self->kbps);
        if (self->lame) self->state = WRITING;
        else result = E_FAIL;
    }
    pthread_mutex_unlock(&self->lock);
    return result;
}

static int reserve(void **memory, size_t *capacity, size_t needed, size_t size)
{
    if (needed <= *capacity) return 1;
    void *grown = realloc(*memory, needed * size);
    if (!grown) return 0;
    *memory = grown;
    *capacity = needed;
    return 1;
}

/* Appends bytes of MP3 to the file; a failure ends the writing. */
static HRESULT emit(SinkWriter *self, int bytes)
{
    if (bytes < 0) {
        self->state = FAILED;
        return bytes == -1 ? E_OUTOFMEMORY : E_FAIL;
    }
    if (bytes > 0 && fwrite(self->mp3, 1, (size_t)bytes, self->file) != (size_t)bytes) {
        self->state = FAILED;
        return from_errno(errno);
    }
    return S_OK;
}

/* Copies the PCM of every buffer of the sample into self->pcm; *frames is how many frames. */
static HRESULT gather(SinkWriter *self, void *sample, size_t *frames)
{
    uint32_t count, block = self->channels * 2;
    size_t bytes = 0;
    HRESULT result = sample_get_buffer_count(sample, &count);
    for (uint32_t i = 0; i < count && result >= 0; i++) {
        void *buffer;
        uint8_t *data;
        uint32_t length;
        result = sample_get_buffer_by_index(sample, i, &buffer);
        if (result < 0) break;
        result = buffer_lock(buffer, &data, NULL, &length);
        if (result >= 0) {
            if (!reserve((void **)&self->pcm, &self->pcm_capacity, (bytes + length + 1) / 2, sizeof *self->pcm))
                result = E_OUTOFMEMORY;
            else
                memcpy((uint8_t *)self->pcm + bytes, data, length);
            bytes += length;
            buffer_unlock(buffer);
        }
        com_release(buffer);
    }
    if (result >= 0 && bytes % block != 0) result = MF_E_INVALID_STREAM_DATA;
    *frames = bytes / block;
    return result;
}

static HRESULT writer_WriteSample(SinkWriter *self, uint32_t stream, void *sample)
{
    if (!sample) return E_INVALIDARG;
    pthread_mutex_lock(&self->lock);
    HRESULT result = !self->has_stream || stream != 0 ? MF_E_INVALIDSTREAMNUMBER
                   : self->state != WRITING ? MF_E_INVALIDREQUEST : S_OK;
    int64_t time;
    size_t frames = 0;
    if (result >= 0) result = sample_get_time(sample, &time);
    if (result >= 0) result = gather(self, sample, &frames);
    if (result >= 0 && frames > 0) {
        /* LAME's worst case: 1.25 bytes per sample plus 7200. */
        size_t needed = frames * self->channels * 5 / 4 + 7200;
        if (!reserve((void **)&self->mp3, &self->mp3_capacity, needed, 1)) {
            result = E_OUTOFMEMORY;
        } else {
            int bytes = self->channels == 1
                ? lame_encode_buffer(self->lame, self->pcm, self->pcm, (int)frames, self->mp3, (int)self->mp3_capacity)
                : lame_encode_buffer_interleaved(self->lame, self->pcm, (int)frames, self->mp3, (int)self->mp3_capacity);
            result = emit(self, bytes);
        }
    }
    pthread_mutex_unlock(&self->lock);
    return result;
}

static HRESULT writer_Finalize(SinkWriter *self)
{
    pthread_mutex_lock(&self->lock);
    HRESULT result = self->state != WRITING ? MF_E_INVALIDREQUEST : S_OK;
    if (result == S_OK && !reserve((void **)&self->mp3, &self->mp3_capacity, 7200, 1)) result = E_OUTOFMEMORY;
    if (result == S_OK) result = emit(self, lame_encode_flush(self->lame, self->mp3, (int)self->mp3_capacity));
    if (result == S_OK) {
        int error = 0;
        if (fflush(self->file) != 0) error = errno ? errno : EIO;
        if (fclose(self->file) != 0 && !error) error = errno ? errno : EIO;
        self->file = NULL;
        self->state = error ? FAILED : FINISHED;
        if (error) result = from_errno(error);
    }
    pthread_mutex_unlock(&self->lock);
    return result;
}

static const Method writer_vtbl[WRITER_SLOTS] = {
    UNKNOWN_SLOTS(WRITER_SLOTS),
    [WRITER_ADD_STREAM] = METHOD(writer_AddStream),
    [WRITER_SET_INPUT_MEDIA_TYPE] = METHOD(writer_SetInputMediaType),
    [WRITER_BEGIN_WRITING] = METHOD(writer_BeginWriting),
    [WRITER_WRITE_SAMPLE] = METHOD(writer_WriteSample),
    [WRITER_FINALIZE] = METHOD(writer_Finalize),
};
static const GUID *const writer_interfaces[] = { &IID_IMFSinkWriter, NULL };

static void writer_destroy(Object *object)
{
    SinkWriter *self = (SinkWriter *)object;
    if (self->file) fclose(self->file);
    if (self->lame) lame_close(self->lame);
    pthread_mutex_destroy(&self->lock);
    free(self->pcm);
    free(self->mp3);
    free(self);
}

HRESULT MFCreateSinkWriterFromURL(const uint16_t *url, void *byte_stream, void *attributes, void **writer)
{
    (void)attributes; /* MF_SINK_WRITER_DISABLE_THROTTLING: this writer never waits anyway. */
    if (!writer) return E_POINTER;
    *writer = NULL;
    if (!mfplat_standin_started()) return MF_E_PLATFORM_NOT_INITIALIZED;
    if (byte_stream) return E_NOTIMPL;
    if (!url) return E_INVALIDARG;
    char *path = utf8_from_utf16(url);
    if (!path) return E_OUTOFMEMORY;
    size_t length = strlen(path);
    if (length < 4 || strcasecmp(path + length - 4, ".mp3") != 0) {
        free(path);
        return MF_E_UNSUPPORTED_BYTESTREAM_TYPE;
    }
    SinkWriter *self = calloc(1, sizeof *self);
    if (!self) {
        free(path);
        return E_OUTOFMEMORY;
    }
    self->file = fopen(path, "wb");
    int error = errno;
    free(path);
    if (!self->file) {
        free(self);
        return from_errno(error);
    }
    object_init(&self->base, writer_vtbl, writer_interfaces, writer_destroy);
    pthread_mutex_init(&self->lock, NULL);
    self->state = CONFIGURING;
    *writer = self;
    return S_OK;
}
