/* Stand-in for Windows' ole32.dll, built as libole32.so (with coreaudio.c and procfs.c).
 * COM apartments: CoInitializeEx/CoUninitialize keep each thread's apartment model and
 * initialization count, answering S_OK, S_FALSE or RPC_E_CHANGED_MODE as Windows does.
 * CoCreateInstance creates the one class registered here, MMDevAPI's device enumerator
 * (coreaudio.c), for a thread that initialized COM; other classes are not registered.
 * PropVariantClear frees the string of a PROPVARIANT that the property store filled, or leaves an
 * empty one, and empties it. CoCreateFreeThreadedMarshaler gives the inner unknown of a
 * free-threaded marshaler aggregated by the caller. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#include "coreaudio.h"

#define RPC_E_CHANGED_MODE ((int32_t)0x80010106)
#define CO_E_NOTINITIALIZED ((HRESULT)0x800401F0)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define CLASS_E_NOAGGREGATION ((HRESULT)0x80040110)
#define DISP_E_BADVARTYPE ((HRESULT)0x80020008)
#define COINIT_APARTMENTTHREADED 0x2
#define CLSCTX_INPROC_SERVER 0x1

static __thread int initializations;
static __thread uint32_t apartment;

int32_t CoInitializeEx(void *reserved, uint32_t mode)
{
    uint32_t model = mode & COINIT_APARTMENTTHREADED;
    (void)reserved;
    if (initializations > 0 && model != apartment) return RPC_E_CHANGED_MODE;
    apartment = model;
    return initializations++ == 0 ? S_OK : S_FALSE;
}

void CoUninitialize(void)
{
    if (initializations > 0) initializations--;
}

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (!clsid || !iid) return E_INVALIDARG;
    if (initializations == 0) return CO_E_NOTINITIALIZED;
    /* The device enumerator is an in-process server that cannot be aggregated. */
    if (!same_guid(clsid, &CLSID_MMDeviceEnumerator_) || !(context & CLSCTX_INPROC_SERVER)) return REGDB_E_CLASSNOTREG;
    if (outer) return CLASS_E_NOAGGREGATION;
    return coreaudio_create_enumerator(iid, out);
}

/* PROPVARIANT on 64-bit Windows: 24 bytes, the type at 0, the value at 8. */
struct propvariant {
    uint16_t vt, reserved[3];
    union { void *pointer; uint64_t pad[2]; } value;
};
_Static_assert(sizeof(struct propvariant) == 24, "PROPVARIANT is 24 bytes");

HRESULT PropVariantClear(struct propvariant *variant)
{
    if (!variant) return E_INVALIDARG;
    switch (variant->vt) {
    case 0:                                           /* VT_EMPTY */
        break;
    case 31:                                          /* VT_LPWSTR */
        free(variant->value.pointer);
        break;
    default:
        return DISP_E_BADVARTYPE;
    }
    memset(variant, 0, sizeof *variant);
    return S_OK;
}

/* The free-threaded marshaler's inner (non-delegating) unknown. Marshaling within the process
 * hands the object's own pointer on, which needs no marshaler here: nothing is marshaled across
 * apartments, so the inner unknown answers IUnknown and leaves IMarshal unanswered. It does not
 * keep its outer object alive, as an aggregated part never does. */
struct marshaler { const struct unknown_methods *methods; volatile uint32_t refs; };

static HRESULT marshaler_query(unknown *self, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (iid && same_guid(iid, &IID_IUnknown_)) {
        self->methods->AddRef(self);
        *out = self;
        return S_OK;
    }
    *out = NULL;
    return E_NOINTERFACE;
}

static uint32_t marshaler_add_ref(unknown *self) { return __atomic_add_fetch(&((struct marshaler *)self)->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t marshaler_release(unknown *self)
{
    uint32_t left = __atomic_sub_fetch(&((struct marshaler *)self)->refs, 1, __ATOMIC_SEQ_CST);
    if (!left) free(self);
    return left;
}

static const struct unknown_methods marshaler_methods = { marshaler_query, marshaler_add_ref, marshaler_release };

HRESULT CoCreateFreeThreadedMarshaler(void *outer, void **marshaler)
{
    struct marshaler *made;
    (void)outer;
    if (!marshaler) return E_INVALIDARG;
    made = calloc(1, sizeof *made);
    if (!made) { *marshaler = NULL; return E_OUTOFMEMORY; }
    made->methods = &marshaler_methods;
    made->refs = 1;
    *marshaler = made;
    return S_OK;
}
