/* Shared by the stand-ins for Windows' Media Foundation DLLs (mfplat.c, mf.c, mfreadwrite.c):
 * COM basics, the GUIDs and HRESULTs they use, and calls through the vtables of IMFAttributes,
 * IMFSample and IMFMediaBuffer in the Windows SDK's slot order (0-2 are IUnknown). Each library
 * touches another library's objects only through these vtables, as separate DLLs would.
 * When <lame/lame.h> is included first, it also gives the one place that configures LAME. */
#ifndef MEDIAFOUNDATION_H
#define MEDIAFOUNDATION_H

#include <stdint.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef void (*Method)(void);
/* Any COM interface pointer: a pointer to its vtable. */
typedef struct { const Method *vtbl; } Unknown;

#define S_OK ((HRESULT)0)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_ACCESSDENIED ((HRESULT)0x80070005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define HRESULT_PATH_NOT_FOUND ((HRESULT)0x80070003)
#define HRESULT_DISK_FULL ((HRESULT)0x80070070)
#define MF_E_PLATFORM_NOT_INITIALIZED ((HRESULT)0xC00D36B0)
#define MF_E_INVALIDREQUEST ((HRESULT)0xC00D36B2)
#define MF_E_INVALIDSTREAMNUMBER ((HRESULT)0xC00D36B3)
#define MF_E_INVALIDMEDIATYPE ((HRESULT)0xC00D36B4)
#define MF_E_INVALIDTYPE ((HRESULT)0xC00D36BD)
#define MF_E_UNSUPPORTED_BYTESTREAM_TYPE ((HRESULT)0xC00D36C4)
#define MF_E_NO_SAMPLE_TIMESTAMP ((HRESULT)0xC00D36C8)
#define MF_E_INVALID_STREAM_DATA ((HRESULT)0xC00D36CB)
#define MF_E_BAD_STARTUP_VERSION ((HRESULT)0xC00D36E3)
#define MF_E_ATTRIBUTENOTFOUND ((HRESULT)0xC00D36E6)
#define MF_E_TRANSCODE_NO_MATCHING_ENCODER ((HRESULT)0xC00DA412)

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IMFAttributes = { 0x2CD2D921, 0xC447, 0x44A7, { 0xA1, 0x3C, 0x4A, 0xDA, 0xBF, 0xC2, 0x47, 0xE3 } };
static const GUID IID_IMFMediaType = { 0x44AE0FA8, 0xEA31, 0x4109, { 0x8D, 0x2E, 0x4C, 0xAE, 0x49, 0x97, 0xC5, 0x55 } };
static const GUID IID_IMFCollection = { 0x5BC8A76B, 0x869A, 0x46A3, { 0x9B, 0x03, 0xFA, 0x21, 0x8A, 0x66, 0xAE, 0xBE } };
static const GUID IID_IMFMediaBuffer = { 0x045FA593, 0x8799, 0x42B8, { 0xBC, 0x8D, 0x89, 0x68, 0xC6, 0x45, 0x35, 0x07 } };
static const GUID IID_IMFSample = { 0xC40A00F2, 0xB93A, 0x4D80, { 0xAE, 0x8C, 0x5A, 0x1C, 0x63, 0x4F, 0x58, 0xE4 } };
static const GUID IID_IMFSinkWriter = { 0x3137F1CD, 0xFE5E, 0x4805, { 0xA5, 0xD8, 0xFB, 0x47, 0x74, 0x48, 0xCB, 0x3D } };

static const GUID MFMediaType_Audio = { 0x73647561, 0x0000, 0x0010, { 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71 } };
static const GUID MFAudioFormat_PCM = { 0x00000001, 0x0000, 0x0010, { 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71 } };
static const GUID MFAudioFormat_MP3 = { 0x00000055, 0x0000, 0x0010, { 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71 } };
static const GUID MF_MT_MAJOR_TYPE = { 0x48EBA18E, 0xF8C9, 0x4687, { 0xBF, 0x11, 0x0A, 0x74, 0xC9, 0xF9, 0x6A, 0x8F } };
static const GUID MF_MT_SUBTYPE = { 0xF7E34C9A, 0x42E8, 0x4714, { 0xB7, 0x4B, 0xCB, 0x29, 0xD7, 0x2C, 0x35, 0xE5 } };
static const GUID MF_MT_AUDIO_NUM_CHANNELS = { 0x37E48BF5, 0x645E, 0x4C5B, { 0x89, 0xDE, 0xAD, 0xA9, 0xE2, 0x9B, 0x69, 0x6A } };
static const GUID MF_MT_AUDIO_SAMPLES_PER_SECOND = { 0x5FAEEAE7, 0x0290, 0x4C31, { 0x9E, 0x8A, 0xC5, 0x34, 0xF6, 0x8D, 0x9D, 0xBA } };
static const GUID MF_MT_AUDIO_AVG_BYTES_PER_SECOND = { 0x1AAB75C8, 0xCFEF, 0x451C, { 0xAB, 0x95, 0xAC, 0x03, 0x4B, 0x8E, 0x17, 0x31 } };
static const GUID MF_MT_AUDIO_BLOCK_ALIGNMENT = { 0x322DE230, 0x9EEB, 0x43BD, { 0xAB, 0x7A, 0xFF, 0x41, 0x22, 0x51, 0x54, 0x1D } };
static const GUID MF_MT_AUDIO_BITS_PER_SAMPLE = { 0xF2DEB57F, 0x40FA, 0x4764, { 0xAA, 0x33, 0xED, 0x4F, 0x2D, 0x1F, 0xF6, 0x69 } };

static inline int guid_equal(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof *a) == 0; }

/* ---- Objects: a vtable, a reference count and the interfaces answered besides IUnknown. ---- */

typedef struct Object {
    const Method *vtbl;
    uint32_t references;
    const GUID *const *interfaces; /* NULL-terminated */
    void (*destroy)(struct Object *self);
} Object;

static inline void object_init(Object *self, const Method *vtbl, const GUID *const *interfaces,
                               void (*destroy)(Object *))
{
    self->vtbl = vtbl;
    self->references = 1;
    self->interfaces = interfaces;
    self->destroy = destroy;
}

static inline uint32_t object_add_ref(Object *self)
{
    return __atomic_add_fetch(&self->references, 1, __ATOMIC_ACQ_REL);
}

static inline uint32_t object_release(Object *self)
{
    uint32_t left = __atomic_sub_fetch(&self->references, 1, __ATOMIC_ACQ_REL);
    if (left == 0) self->destroy(self);
    return left;
}

static inline HRESULT object_query_interface(Object *self, const GUID *iid, void **result)
{
    if (!result) return E_POINTER;
    *result = NULL;
    if (!iid) return E_INVALIDARG;
    int known = guid_equal(iid, &IID_IUnknown);
    for (const GUID *const *answered = self->interfaces; !known && *answered; answered++)
        known = guid_equal(iid, *answered);
    if (!known) return E_NOINTERFACE;
    object_add_ref(self);
    *result = self;
    return S_OK;
}

/* Fills the slots a stand-in does not implement: the caller gets E_NOTIMPL, never a crash. */
static inline HRESULT not_implemented(void) { return E_NOTIMPL; }

#define METHOD(function) ((Method)(function))
#define UNKNOWN_SLOTS(count) \
    [0 ... (count) - 1] = METHOD(not_implemented), \
    [0] = METHOD(object_query_interface), [1] = METHOD(object_add_ref), [2] = METHOD(object_release)

/* ---- Calls through another object's vtable (Windows SDK slot numbers). ---- */

#define SLOT(object, index, type) ((type)((const Unknown *)(object))->vtbl[index])

static inline uint32_t com_add_ref(void *object)
{
    return SLOT(object, 1, uint32_t (*)(void *))(object);
}

static inline uint32_t com_release(void *object)
{
    return SLOT(object, 2, uint32_t (*)(void *))(object);
}

enum {
    ATTRIBUTES_GET_UINT32 = 7, ATTRIBUTES_GET_GUID = 10, ATTRIBUTES_SET_UINT32 = 21,
    ATTRIBUTES_SET_GUID = 24, ATTRIBUTES_SLOTS = 33, MEDIA_TYPE_SLOTS = 38,
    SAMPLE_SET_TIME = 36, SAMPLE_GET_TIME = 35, SAMPLE_SET_DURATION = 38,
    SAMPLE_GET_BUFFER_COUNT = 39, SAMPLE_GET_BUFFER_BY_INDEX = 40, SAMPLE_ADD_BUFFER = 42,
    SAMPLE_SLOTS = 47,
    BUFFER_LOCK = 3, BUFFER_UNLOCK = 4, BUFFER_SET_CURRENT_LENGTH = 6, BUFFER_SLOTS = 8,
    COLLECTION_GET_ELEMENT_COUNT = 3, COLLECTION_GET_ELEMENT = 4, COLLECTION_SLOTS = 9,
    WRITER_ADD_STREAM = 3, WRITER_SET_INPUT_MEDIA_TYPE = 4, WRITER_BEGIN_WRITING = 5,
    WRITER_WRITE_SAMPLE = 6, WRITER_FINALIZE = 11, WRITER_SLOTS = 14
};

static inline HRESULT attributes_get_uint32(void *attributes, const GUID *key, uint32_t *value)
{
    return SLOT(attributes, ATTRIBUTES_GET_UINT32, HRESULT (*)(void *, const GUID *, uint32_t *))(attributes, key, value);
}

static inline HRESULT attributes_get_guid(void *attributes, const GUID *key, GUID *value)
{
    return SLOT(attributes, ATTRIBUTES_GET_GUID, HRESULT (*)(void *, const GUID *, GUID *))(attributes, key, value);
}

static inline HRESULT attributes_set_uint32(void *attributes, const GUID *key, uint32_t value)
{
    return SLOT(attributes, ATTRIBUTES_SET_UINT32, HRESULT (*)(void *, const GUID *, uint32_t))(attributes, key, value);
}

static inline HRESULT attributes_set_guid(void *attributes, const GUID *key, const GUID *value)
{
    return SLOT(attributes, ATTRIBUTES_SET_GUID, HRESULT (*)(void *, const GUID *, const GUID *))(attributes, key, value);
}

static inline HRESULT sample_get_time(void *sample, int64_t *time)
{
    return SLOT(sample, SAMPLE_GET_TIME, HRESULT (*)(void *, int64_t *))(sample, time);
}

static inline HRESULT sample_get_buffer_count(void *sample, uint32_t *count)
{
    return SLOT(sample, SAMPLE_GET_BUFFER_COUNT, HRESULT (*)(void *, uint32_t *))(sample, count);
}

static inline HRESULT sample_get_buffer_by_index(void *sample, uint32_t index, void **buffer)
{
    return SLOT(sample, SAMPLE_GET_BUFFER_BY_INDEX, HRESULT (*)(void *, uint32_t, void **))(sample, index, buffer);
}

static inline HRESULT buffer_lock(void *buffer, uint8_t **data, uint32_t *maximum, uint32_t *current)
{
    return SLOT(buffer, BUFFER_LOCK, HRESULT (*)(void *, uint8_t **, uint32_t *, uint32_t *))(buffer, data, maximum, current);
}

static inline HRESULT buffer_unlock(void *buffer)
{
    return SLOT(buffer, BUFFER_UNLOCK, HRESULT (*)(void *))(buffer);
}

/* ---- The MP3 encoder: LAME at constant bitrate. ---- */

#ifdef LAME_LAME_H
#include <stdarg.h>

static inline void lame_quiet(const char *format, va_list arguments) { (void)format; (void)arguments; }

/* A LAME encoder writing rate Hz, channels and kbps at constant bitrate with no tag frames, or
 * NULL when LAME would not write exactly that (it changes a rate or bitrate it cannot do). */
static inline lame_t mp3_encoder(uint32_t rate, uint32_t channels, uint32_t kbps)
{
    if (channels != 1 && channels != 2) return NULL;
    lame_t lame = lame_init();
    if (!lame) return NULL;
    lame_set_errorf(lame, lame_quiet);
    lame_set_debugf(lame, lame_quiet);
    lame_set_msgf(lame, lame_quiet);
    lame_set_in_samplerate(lame, (int)rate);
    lame_set_out_samplerate(lame, (int)rate);
    lame_set_num_channels(lame, (int)channels);
    lame_set_mode(lame, channels == 1 ? MONO : JOINT_STEREO);
    lame_set_VBR(lame, vbr_off);
    lame_set_brate(lame, (int)kbps);
    lame_set_bWriteVbrTag(lame, 0);
    lame_set_write_id3tag_automatic(lame, 0);
    if (lame_init_params(lame) < 0 || lame_get_brate(lame) != (int)kbps
        || lame_get_out_samplerate(lame) != (int)rate || lame_get_num_channels(lame) != (int)channels) {
        lame_close(lame);
        return NULL;
    }
    return lame;
}
#endif

#endif
