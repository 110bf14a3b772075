/* What the Core Audio stand-in (coreaudio.c) offers the other stand-in files that hand its objects
 * out: ole32.c (CoCreateInstance of the device enumerator) and mmdevapi.c (process loopback
 * activation). COM here follows the Windows SDK: an object starts with a pointer to its table of
 * methods, each method takes the object first and returns an HRESULT; the calling convention is
 * the platform's, as Mono calls COM objects with it. Nothing here is exported. */
#ifndef STUBS_COREAUDIO_H
#define STUBS_COREAUDIO_H

#include <stdint.h>

#define COREAUDIO_HIDDEN __attribute__((visibility("hidden")))

typedef int32_t HRESULT;
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

/* IUnknown's three slots, which every interface starts with. */
typedef struct unknown unknown;
struct unknown_methods {
    HRESULT (*QueryInterface)(unknown *self, const GUID *iid, void **out);
    uint32_t (*AddRef)(unknown *self);
    uint32_t (*Release)(unknown *self);
};
struct unknown { const struct unknown_methods *methods; };

#define S_OK ((HRESULT)0)
#define S_FALSE ((HRESULT)1)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_ILLEGAL_METHOD_CALL ((HRESULT)0x8000000E)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_NOTFOUND ((HRESULT)0x80070490) /* HRESULT_FROM_WIN32(ERROR_NOT_FOUND) */
#define E_ACCESSDENIED ((HRESULT)0x80070005)

COREAUDIO_HIDDEN extern const GUID IID_IUnknown_, IID_IAgileObject_, IID_IAudioClient_, CLSID_MMDeviceEnumerator_;

COREAUDIO_HIDDEN int same_guid(const GUID *a, const GUID *b);

/* A new device enumerator (IMMDeviceEnumerator), answered for iid. */
COREAUDIO_HIDDEN HRESULT coreaudio_create_enumerator(const GUID *iid, void **out);

/* A process loopback IAudioClient for the process with this id and start time, capturing it with
 * its descendants. */
COREAUDIO_HIDDEN HRESULT coreaudio_create_process_client(uint32_t pid, uint64_t start, void **out);

#endif
