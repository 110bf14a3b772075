/* Stand-in for Windows' mf.dll, built as libmf.so: MFTranscodeGetAudioOutputAvailableTypes,
 * which on Windows lists the output types the installed encoders offer for an audio subtype.
 * Here the one encoder is Debian's LAME (libmp3lame), for MFAudioFormat_MP3 only: the list holds,
 * for every sample rate and bitrate in LAME's MPEG tables, mono and stereo, the types LAME writes
 * unchanged at constant bitrate, each an IMFMediaType (from libmfplat.so) with major type, subtype,
 * rate, channels, average bytes per second (kbps * 125) and block alignment 1, in an IMFCollection.
 * MF_MP3_BITRATES, when set to a comma-separated list of kbps, keeps only those bitrates, as on a
 * machine whose MP3 encoder offers fewer types. */
#include <lame/lame.h>
#include "mediafoundation.h"

#include <pthread.h>
#include <stdlib.h>

HRESULT MFCreateMediaType(void **type);

/* ---- What LAME writes, asked once per process. ---- */

typedef struct { uint32_t rate, channels, kbps; } Mp3Type;

static Mp3Type *lame_types;
static size_t lame_type_count;
static pthread_once_t lame_types_once = PTHREAD_ONCE_INIT;

static void ask_lame(void)
{
    /* lame_get_samplerate/lame_get_bitrate: MPEG version 0 = MPEG-2, 1 = MPEG-1, 2 = MPEG-2.5;
     * bitrate index 0 is free format, which has no fixed bitrate. */
    size_t capacity = 3 * 3 * 2 * 15;
    lame_types = malloc(capacity * sizeof *lame_types);
    if (!lame_types) return;
    for (int version = 0; version < 3; version++)
        for (int rate_index = 0; rate_index < 3; rate_index++) {
            int rate = lame_get_samplerate(version, rate_index);
            if (rate <= 0) continue;
            for (uint32_t channels = 1; channels <= 2; channels++)
                for (int bitrate_index = 1; bitrate_index < 15; bitrate_index++) {
                    int kbps = lame_get_bitrate(version, bitrate_index);
                    if (kbps <= 0 || lame_type_count == capacity) continue;
                    lame_t lame = mp3_encoder((uint32_t)rate, channels, (uint32_t)kbps);
                    if (!lame) continue;
                    lame_close(lame);
                    lame_types[lame_type_count++] = (Mp3Type){ (uint32_t)rate, channels, (uint32_t)kbps };
                }
        }
}

/* Whether MF_MP3_BITRATES (unset: every bitrate) lets kbps through. */
static int bitrate_offered(const char *offered, uint32_t kbps)
{
    if (!offered) return 1;
    for (const char *p = offered; *p;) {
        char *end;
        unsigned long value = strtoul(p, &end, 10);
        if (end != p && value == kbps) return 1;
        p = *end ? end + 1 : end;
    }
    return 0;
}

/* ---- IMFCollection: the types, each held with one reference. ---- */

typedef struct {
    Object base;
    void **elements;
    uint32_t count;
} Collection;

static HRESULT collection_GetElementCount(Collection *self, uint32_t *count)
{
    if (!count) return E_POINTER;
    *count = self->count;
    return S_OK;
}

static HRESULT collection_GetElement(Collection *self, uint32_t index, void **element)
{
    if (!element) return E_POINTER;
    *element = NULL;
    if (index >= self->count) return E_INVALIDARG;
    *element = self->elements[index];
    com_add_ref(*element);
    return S_OK;
}

static const Method collection_vtbl[COLLECTION_SLOTS] = {
    UNKNOWN_SLOTS(COLLECTION_SLOTS),
    [COLLECTION_GET_ELEMENT_COUNT] = METHOD(collection_GetElementCount),
    [COLLECTION_GET_ELEMENT] = METHOD(collection_GetElement),
};
static const GUID *const collection_interfaces[] = { &IID_IMFCollection, NULL };

static void collection_destroy(Object *object)
{
    Collection *self = (Collection *)object;
    for (uint32_t i = 0; i < self->count; i++) com_release(self->elements[i]);
    free(self->elements);
    free(self);
}

static HRESULT describe(void *type, const Mp3Type *mp3)
{
    HRESULT result = attributes_set_guid(type, &MF_MT_MAJOR_TYPE, &MFMediaType_Audio);
    if (result >= 0) result = attributes_set_guid(type, &MF_MT_SUBTYPE, &MFAudioFormat_MP3);
    if (result >= 0) result = attributes_set_uint32(type, &MF_MT_AUDIO_SAMPLES_PER_SECOND, mp3->rate);
    if (result >= 0) result = attributes_set_uint32(type, &MF_MT_AUDIO_NUM_CHANNELS, mp3->channels);
    if (result >= 0) result = attributes_set_uint32(type, &MF_MT_AUDIO_AVG_BYTES_PER_SECOND, mp3->kbps * 125);
    if (result >= 0) result = attributes_set_uint32(type, &MF_MT_AUDIO_BLOCK_ALIGNMENT, 1);
    return result;
}

HRESULT MFTranscodeGetAudioOutputAvailableTypes(const GUID *subtype, uint32_t flags, void *configuration,
                                                void **types)
{
    (void)flags;
    (void)configuration;
    if (!types) return E_POINTER;
    *types = NULL;
    if (!subtype) return E_POINTER;
    if (!guid_equal(subtype, &MFAudioFormat_MP3)) return MF_E_TRANSCODE_NO_MATCHING_ENCODER;
    pthread_once(&lame_types_once, ask_lame);
    if (!lame_types) return E_OUTOFMEMORY;

    Collection *self = calloc(1, sizeof *self);
    if (!self) return E_OUTOFMEMORY;
    object_init(&self->base, collection_vtbl, collection_interfaces, collection_destroy);
    self->elements = malloc((lame_type_count ? lame_type_count : 1) * sizeof *self->elements);
    if (!self->elements) {
        free(self);
        return E_OUTOFMEMORY;
    }
    const char *offered = getenv("MF_MP3_BITRATES");
    HRESULT result = S_OK;
    for (size_t i = 0; i < lame_type_count && result >= 0; i++) {
        if (!bitrate_offered(offered, lame_types[i].kbps)) continue;
        void *type;
        result = MFCreateMediaType(&type);
        if (result < 0) break;
        self->elements[self->count++] = type;
        result = describe(type, &lame_types[i]);
    }
    if (result < 0) {
        object_release(&self->base);
        return result;
    }
    *types = self;
    return S_OK;
}
