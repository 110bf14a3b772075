/* Stand-in for Windows' mfplat.dll (the Media Foundation platform), built as libmfplat.so.
 * MFStartup/MFShutdown count the platform's users; MFCreateAttributes and MFCreateMediaType give
 * attribute stores that keep what is set (a missing key is MF_E_ATTRIBUTENOTFOUND, a key of
 * another type MF_E_INVALIDTYPE); MFCreateMemoryBuffer gives a buffer of the asked size;
 * MFCreateSample a sample that holds its buffers and times. Objects are COM objects in the
 * Windows SDK's vtable order with real reference counts; slots nobody here calls answer
 * E_NOTIMPL. mfplat_standin_started is not a Windows export: it tells the sibling stand-ins
 * (libmfreadwrite.so) whether MFStartup is in effect, which Windows keeps inside the platform. */
#include "mediafoundation.h"

#include <pthread.h>
#include <stdlib.h>

static uint32_t startups;

HRESULT MFStartup(uint32_t version, uint32_t flags)
{
    /* MF_VERSION: the SDK version in the high word (1 on Vista, 2 since Windows 7), the API
     * version 0x0070 in the low word. */
    uint32_t sdk = version >> 16, api = version & 0xFFFF;
    (void)flags;
    if ((sdk != 1 && sdk != 2) || api != 0x0070) return MF_E_BAD_STARTUP_VERSION;
    __atomic_add_fetch(&startups, 1, __ATOMIC_ACQ_REL);
    return S_OK;
}

HRESULT MFShutdown(void)
{
    uint32_t count = __atomic_load_n(&startups, __ATOMIC_ACQUIRE);
    while (count > 0 && !__atomic_compare_exchange_n(&startups, &count, count - 1, 0,
                                                     __ATOMIC_ACQ_REL, __ATOMIC_ACQUIRE)) {
    }
    return S_OK;
}

int mfplat_standin_started(void)
{
    return __atomic_load_n(&startups, __ATOMIC_ACQUIRE) > 0;
}

/* ---- Attribute stores: IMFAttributes, and the first 33 slots of IMFMediaType and IMFSample. ---- */

enum { VT_UI4 = 19, VT_CLSID = 72 }; /* MF_ATTRIBUTE_UINT32, MF_ATTRIBUTE_GUID */

typedef struct {
    GUID key;
    int type;
    union { uint32_t u32; GUID guid; } value;
} Item;

typedef struct {
    Object base;
    pthread_mutex_t lock;
    Item *items;
    size_t count, capacity;
} Attributes;

static Item *find(Attributes *self, const GUID *key)
{
    for (size_t i = 0; i < self->count; i++)
        if (guid_equal(&self->items[i].key, key)) return &self->items[i];
    return NULL;
}

/* The item for key, added if missing; NULL when memory runs out. Called with the lock held. */
static Item *slot_for(Attributes *self, const GUID *key)
{
    Item *item = find(self, key);
    if (item) return item;
    if (self->count == self->capacity) {
        size_t capacity = self->capacity ? self->capacity * 2 : 8;
        Item *items = realloc(self->items, capacity * sizeof *items);
        if (!items) return NULL;
        self->items = items;
        self->capacity = capacity;
    }
    item = &self->items[self->count++];
    item->key = *key;
    return item;
}

static HRESULT get_item(Attributes *self, const GUID *key, int type, void *value)
{
    if (!key || !value) return E_POINTER;
    pthread_mutex_lock(&self->lock);
    Item *item = find(self, key);
    HRESULT result = !item ? MF_E_ATTRIBUTENOTFOUND : item->type != type ? MF_E_INVALIDTYPE : S_OK;
    if (result == S_OK) {
        if (type == VT_UI4) *(uint32_t *)value = item->value.u32;
        else *(GUID *)value = item->value.guid;
    }
    pthread_mutex_unlock(&self->lock);
    return result;
}

static HRESULT set_item(Attributes *self, const GUID *key, int type, const void *value)
{
    if (!key || !value) return E_POINTER;
    pthread_mutex_lock(&self->lock);
    Item *item = slot_for(self, key);
    if (item) {
        item->type = type;
        if (type == VT_UI4) item->value.u32 = *(const uint32_t *)value;
        else item->value.guid = *(const GUID *)value;
    }
    pthread_mutex_unlock(&self->lock);
    return item ? S_OK : E_OUTOFMEMORY;
}

static HRESULT attributes_GetUINT32(Attributes *self, const GUID *key, uint32_t *value)
{
    return get_item(self, key, VT_UI4, value);
}

static HRESULT attributes_GetGUID(Attributes *self, const GUID *key, GUID *value)
{
    return get_item(self, key, VT_CLSID, value);
}

static HRESULT attributes_SetUINT32(Attributes *self, const GUID *key, uint32_t value)
{
    return set_item(self, key, VT_UI4, &value);
}

static HRESULT attributes_SetGUID(Attributes *self, const GUID *key, const GUID *value)
{
    return set_item(self, key, VT_CLSID, value);
}

#define ATTRIBUTE_SLOTS(count) \
    UNKNOWN_SLOTS(count), \
    [ATTRIBUTES_GET_UINT32] = METHOD(attributes_GetUINT32), \
    [ATTRIBUTES_GET_GUID] = METHOD(attributes_GetGUID), \
    [ATTRIBUTES_SET_UINT32] = METHOD(attributes_SetUINT32), \
    [ATTRIBUTES_SET_GUID] = METHOD(attributes_SetGUID)

static const Method attributes_vtbl[ATTRIBUTES_SLOTS] = { ATTRIBUTE_SLOTS(ATTRIBUTES_SLOTS) };
static const Method media_type_vtbl[MEDIA_TYPE_SLOTS] = { ATTRIBUTE_SLOTS(MEDIA_TYPE_SLOTS) };
static const GUID *const attributes_interfaces[] = { &IID_IMFAttributes, NULL };
static const GUID *const media_type_interfaces[] = { &IID_IMFAttributes, &IID_IMFMediaType, NULL };

static void attributes_clear(Attributes *self)
{
    free(self->items);
    pthread_mutex_destroy(&self->lock);
}

static void attributes_destroy(Object *self)
{
    attributes_clear((Attributes *)self);
    free(self);
}

static void attributes_init(Attributes *self, size_t capacity)
{
    pthread_mutex_init(&self->lock, NULL);
    self->count = 0;
    self->capacity = capacity;
    self->items = capacity ? malloc(capacity * sizeof *self->items) : NULL;
    if (!self->items) self->capacity = 0;
}

static HRESULT create_attributes(void **result, const Method *vtbl, const GUID *const *interfaces, size_t capacity)
{
    if (!result) return E_POINTER;
    *result = NULL;
    Attributes *self = calloc(1, sizeof *self);
    if (!self) return E_OUTOFMEMORY;
    object_init(&self->base, vtbl, interfaces, attributes_destroy);
    attributes_init(self, capacity);
    *result = self;
    return S_OK;
}

HRESULT MFCreateAttributes(void **attributes, uint32_t initial_size)
{
    return create_attributes(attributes, attributes_vtbl, attributes_interfaces, initial_size < 64 ? initial_size : 64);
}

HRESULT MFCreateMediaType(void **type)
{
    return create_attributes(type, media_type_vtbl, media_type_interfaces, 8);
}

/* ---- IMFMediaBuffer: a block of memory with a current length. ---- */

typedef struct {
    Object base;
    pthread_mutex_t lock;
    uint8_t *data;
    uint32_t maximum, current;
    uint32_t locks;
} Buffer;

static HRESULT buffer_Lock(Buffer *self, uint8_t **data, uint32_t *maximum, uint32_t *current)
{
    if (!data) return E_POINTER;
    pthread_mutex_lock(&self->lock);
    self->locks++;
    *data = self->data;
    if (maximum) *maximum = self->maximum;
    if (current) *current = self->current;
    pthread_mutex_unlock(&self->lock);
    return S_OK;
}

static HRESULT buffer_Unlock(Buffer *self)
{
    pthread_mutex_lock(&self->lock);
    HRESULT result = self->locks > 0 ? S_OK : MF_E_INVALIDREQUEST;
    if (self->locks > 0) self->locks--;
    pthread_mutex_unlock(&self->lock);
    return result;
}

static HRESULT buffer_SetCurrentLength(Buffer *self, uint32_t length)
{
    if (length > self->maximum) return E_INVALIDARG;
    pthread_mutex_lock(&self->lock);
    self->current = length;
    pthread_mutex_unlock(&self->lock);
    return S_OK;
}

static const Method buffer_vtbl[BUFFER_SLOTS] = {
    UNKNOWN_SLOTS(BUFFER_SLOTS),
    [BUFFER_LOCK] = METHOD(buffer_Lock),
    [BUFFER_UNLOCK] = METHOD(buffer_Unlock),
    [BUFFER_SET_CURRENT_LENGTH] = METHOD(buffer_SetCurrentLength),
};
static const GUID *const buffer_interfaces[] = { &IID_IMFMediaBuffer, NULL };

static void buffer_destroy(Object *object)
{
    Buffer *self = (Buffer *)object;
    pthread_mutex_destroy(&self->lock);
    free(self->data);
    free(self);
}

HRESULT MFCreateMemoryBuffer(uint32_t maximum, void **buffer)
{
    if (!buffer) return E_POINTER;
    *buffer = NULL;
    Buffer *self = calloc(1, sizeof *self);
    if (!self) return E_OUTOFMEMORY;
    self->data = malloc(maximum ? maximum : 1);
    if (!self->data) {
        free(self);
        return E_OUTOFMEMORY;
    }
    object_init(&self->base, buffer_vtbl, buffer_interfaces, buffer_destroy);
    pthread_mutex_init(&self->lock, NULL);
    self->maximum = maximum;
    *buffer = self;
    return S_OK;
}

/* ---- IMFSample: attributes, a time, a duration and the buffers added to it. ---- */

typedef struct {
    Attributes attributes;
    int64_t time, duration;
    int has_time;
    void **buffers;
    uint32_t buffer_count, buffer_capacity;
} Sample;

static HRESULT sample_GetSampleTime(Sample *self, int64_t *time)
{
    if (!time) return E_POINTER;
    pthread_mutex_lock(&self->attributes.lock);
    HRESULT result = self->has_time ? S_OK : MF_E_NO_SAMPLE_TIMESTAMP;
    if (self->has_time) *time = self->time;
    pthread_mutex_unlock(&self->attributes.lock);
    return result;
}

static HRESULT sample_SetSampleTime(Sample *self, int64_t time)
{
    pthread_mutex_lock(&self->attributes.lock);
    self->time = time;
    self->has_time = 1;
    pthread_mutex_unlock(&self->attributes.lock);
    return S_OK;
}

static HRESULT sample_SetSampleDuration(Sample *self, int64_t duration)
{
    pthread_mutex_lock(&self->attributes.lock);
    self->duration = duration;
    pthread_mutex_unlock(&self->attributes.lock);
    return S_OK;
}

static HRESULT sample_GetBufferCount(Sample *self, uint32_t *count)
{
    if (!count) return E_POINTER;
    pthread_mutex_lock(&self->attributes.lock);
    *count = self->buffer_count;
    pthread_mutex_unlock(&self->attributes.lock);
    return S_OK;
}

static HRESULT sample_GetBufferByIndex(Sample *self, uint32_t index, void **buffer)
{
    if (!buffer) return E_POINTER;
    *buffer = NULL;
    pthread_mutex_lock(&self->attributes.lock);
    HRESULT result = index < self->buffer_count ? S_OK : E_INVALIDARG;
    if (result == S_OK) {
        *buffer = self->buffers[index];
        com_add_ref(*buffer);
    }
    pthread_mutex_unlock(&self->attributes.lock);
    return result;
}

static HRESULT sample_AddBuffer(Sample *self, void *buffer)
{
    if (!buffer) return E_INVALIDARG;
    pthread_mutex_lock(&self->attributes.lock);
    HRESULT result = S_OK;
    if (self->buffer_count == self->buffer_capacity) {
        uint32_t capacity = self->buffer_capacity ? self->buffer_capacity * 2 : 4;
        void **buffers = realloc(self->buffers, capacity * sizeof *buffers);
        if (buffers) {
            self->buffers = buffers;
            self->buffer_capacity = capacity;
        } else {
            result = E_OUTOFMEMORY;
        }
    }
    if (result == S_OK) {
        com_add_ref(buffer);
        self->buffers[self->buffer_count++] = buffer;
    }
    pthread_mutex_unlock(&self->attributes.lock);
    return result;
}

static const Method sample_vtbl[SAMPLE_SLOTS] = {
    ATTRIBUTE_SLOTS(SAMPLE_SLOTS),
    [SAMPLE_GET_TIME] = METHOD(sample_GetSampleTime),
    [SAMPLE_SET_TIME] = METHOD(sample_SetSampleTime),
    [SAMPLE_SET_DURATION] = METHOD(sample_SetSampleDuration),
    [SAMPLE_GET_BUFFER_COUNT] = METHOD(sample_GetBufferCount),
    [SAMPLE_GET_BUFFER_BY_INDEX] = METHOD(sample_GetBufferByIndex),
    [SAMPLE_ADD_BUFFER] = METHOD(sample_AddBuffer),
};
static const GUID *const sample_interfaces[] = { &IID_IMFAttributes, &IID_IMFSample, NULL };

static void sample_destroy(Object *object)
{
    Sample *self = (Sample *)object;
    for (uint32_t i = 0; i < self->buffer_count; i++) com_release(self->buffers[i]);
    free(self->buffers);
    attributes_clear(&self->attributes);
    free(self);
}

HRESULT MFCreateSample(void **sample)
{
    if (!sample) return E_POINTER;
    *sample = NULL;
    Sample *self = calloc(1, sizeof *self);
    if (!self) return E_OUTOFMEMORY;
    object_init(&self->attributes.base, sample_vtbl, sample_interfaces, sample_destroy);
    attributes_init(&self->attributes, 0);
    *sample = self;
    return S_OK;
}
