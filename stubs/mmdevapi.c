/* Stand-in for Windows' Mmdevapi.dll, built as libMmdevapi.so (with coreaudio.c and procfs.c).
 * ActivateAudioInterfaceAsync activates an audio interface on a worker thread and calls the
 * caller's completion handler (IActivateAudioInterfaceCompletionHandler::ActivateCompleted) from
 * there, as Windows does; the handler reads the outcome through
 * IActivateAudioInterfaceAsyncOperation::GetActivateResult. The one device path it knows is
 * process loopback, "VAD\Process_Loopback", with AUDIOCLIENT_ACTIVATION_PARAMS in a VT_BLOB: the
 * IAudioClient it gives captures the process with that id and its descendants (coreaudio.c). A
 * process id that does not run here is refused with E_INVALIDARG. */
#include <pthread.h>
#include <stdlib.h>
#include <string.h>

#include "coreaudio.h"
#include "procfs.h"

#define VT_BLOB 65
#define AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK 1
#define PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE 0
#define PROCESS_LOOPBACK_MODE_EXCLUDE_TARGET_PROCESS_TREE 1

static const GUID IID_IActivateAudioInterfaceAsyncOperation = { 0x72A22D78, 0xCDE4, 0x431D, { 0xB8, 0xCC, 0x84, 0x3A, 0x71, 0x19, 0x9B, 0x6D } };

/* PROPVARIANT holding a blob: the type at 0, the size at 8, the data at 16. */
struct blob_variant { uint16_t vt, reserved[3]; uint32_t size; uint32_t padding; const uint8_t *data; };

/* AUDIOCLIENT_ACTIVATION_PARAMS with its PROCESS_LOOPBACK_PARAMS. */
struct activation_params { int32_t type; uint32_t process; int32_t mode; };

/* IActivateAudioInterfaceCompletionHandler: IUnknown, then ActivateCompleted. */
struct completion_methods {
    struct unknown_methods unknown;
    HRESULT (*ActivateCompleted)(unknown *self, unknown *operation);
};

typedef struct operation operation;
struct operation_methods {
    HRESULT (*QueryInterface)(operation *, const GUID *, void **);
    uint32_t (*AddRef)(operation *);
    uint32_t (*Release)(operation *);
    HRESULT (*GetActivateResult)(operation *, HRESULT *result, unknown **activated);
};
struct operation {
    const struct operation_methods *methods;
    volatile uint32_t refs;
    pthread_mutex_t lock;
    int done;
    HRESULT result;
    unknown *activated;
    /* The request, copied when it is made. */
    unknown *handler;
    int known_path, audio_client, has_blob;
    struct activation_params params;
};

static HRESULT operation_query(operation *self, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (iid && (same_guid(iid, &IID_IUnknown_) || same_guid(iid, &IID_IActivateAudioInterfaceAsyncOperation) || same_guid(iid, &IID_IAgileObject_))) {
        self->methods->AddRef(self);
        *out = self;
        return S_OK;
    }
    *out = NULL;
    return E_NOINTERFACE;
}

static uint32_t operation_add_ref(operation *self) { return __atomic_add_fetch(&self->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t operation_release(operation *self)
{
    uint32_t left = __atomic_sub_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
    if (left) return left;
    if (self->activated) self->activated->methods->Release(self->activated);
    pthread_mutex_destroy(&self->lock);
    free(self);
    return 0;
}

static HRESULT operation_get_activate_result(operation *self, HRESULT *result, unknown **activated)
{
    HRESULT answer = S_OK;
    if (!result || !activated) return E_POINTER;
    pthread_mutex_lock(&self->lock);
    if (!self->done) answer = E_ILLEGAL_METHOD_CALL;
    else {
        *result = self->result;
        *activated = self->activated;
        if (self->activated) self->activated->methods->AddRef(self->activated);
    }
    pthread_mutex_unlock(&self->lock);
    return answer;
}

static const struct operation_methods operation_methods = {
    operation_query, operation_add_ref, operation_release, operation_get_activate_result,
};

static HRESULT activate(operation *self, unknown **activated)
{
    struct proc_info process;
    *activated = NULL;
    if (!self->known_path) return E_NOTFOUND;
    if (!self->audio_client) return E_NOINTERFACE;
    if (!self->has_blob || self->params.type != AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK) return E_INVALIDARG;
    /* Capturing everything but a process tree is not offered here. */
    if (self->params.mode == PROCESS_LOOPBACK_MODE_EXCLUDE_TARGET_PROCESS_TREE) return E_NOTIMPL;
    if (self->params.mode != PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE) return E_INVALIDARG;
    if (!proc_alive(self->params.process, &process)) return E_INVALIDARG;
    return coreaudio_create_process_client(process.pid, process.start, (void **)activated);
}

static void *work(void *argument)
{
    operation *self = argument;
    unknown *activated, *handler = self->handler;
    HRESULT result = activate(self, &activated);
    pthread_mutex_lock(&self->lock);
    self->result = result;
    self->activated = activated;
    self->done = 1;
    self->handler = NULL;
    pthread_mutex_unlock(&self->lock);
    ((const struct completion_methods *)handler->methods)->ActivateCompleted(handler, (unknown *)self);
    handler->methods->Release(handler);
    operation_release(self);
    return NULL;
}

static int same_path(const uint16_t *path, const char *known)
{
    for (; *known; path++, known++) {
        uint16_t c = *path;
        if (c >= 'a' && c <= 'z') c = (uint16_t)(c - 32);
        if (c != (uint16_t)(*known >= 'a' && *known <= 'z' ? *known - 32 : *known)) return 0;
    }
    return *path == 0;
}

HRESULT ActivateAudioInterfaceAsync(const uint16_t *path, const GUID *iid, const struct blob_variant *parameters,
                                    unknown *handler, operation **out)
{
    operation *made;
    pthread_t thread;
    pthread_attr_t attributes;
    int failed;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!path || !iid || !handler) return E_INVALIDARG;
    made = calloc(1, sizeof *made);
    if (!made) return E_OUTOFMEMORY;
    made->methods = &operation_methods;
    made->refs = 2;  /* the caller's and the worker's */
    pthread_mutex_init(&made->lock, NULL);
    made->known_path = same_path(path, "VAD\\Process_Loopback");
    made->audio_client = same_guid(iid, &IID_IAudioClient_);
    if (parameters && parameters->vt == VT_BLOB && parameters->size >= sizeof made->params && parameters->data) {
        memcpy(&made->params, parameters->data, sizeof made->params);
        made->has_blob = 1;
    }
    handler->methods->AddRef(handler);
    made->handler = handler;
    pthread_attr_init(&attributes);
    pthread_attr_setdetachstate(&attributes, PTHREAD_CREATE_DETACHED);
    failed = pthread_create(&thread, &attributes, work, made);
    pthread_attr_destroy(&attributes);
    if (failed) {
        handler->methods->Release(handler);
        pthread_mutex_destroy(&made->lock);
        free(made);
        return E_OUTOFMEMORY;
    }
    *out = made;
    return S_OK;
}
