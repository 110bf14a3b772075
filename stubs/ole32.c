/* Stand-in for Windows' ole32.dll, built as libole32.so.
 * COM apartments: CoInitializeEx/CoUninitialize keep each thread's apartment model and
 * initialization count, answering S_OK, S_FALSE or RPC_E_CHANGED_MODE as Windows does. */
#include <stdint.h>

#define S_OK 0
#define S_FALSE 1
#define RPC_E_CHANGED_MODE ((int32_t)0x80010106)
#define COINIT_APARTMENTTHREADED 0x2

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
