/* Stand-in for Windows' ntdll.dll, built as libntdll.so.
 * RtlGetVersion reports the Windows these stand-ins emulate: Windows 11 version 23H2
 * (10.0.22631), a workstation, which has process loopback capture (build 20348 and later). It
 * fills OSVERSIONINFOW or OSVERSIONINFOEXW as the caller's dwOSVersionInfoSize says, and refuses
 * any other size with STATUS_INVALID_PARAMETER, as Windows does. */
#include <stdint.h>
#include <string.h>

#define STATUS_SUCCESS 0
#define STATUS_INVALID_PARAMETER ((int32_t)0xC000000D)
#define VER_PLATFORM_WIN32_NT 2
#define VER_NT_WORKSTATION 1
#define VER_SUITE_SINGLEUSERTS 0x0100

struct os_version {
    uint32_t size, major, minor, build, platform;
    uint16_t service_pack_text[128];
    /* OSVERSIONINFOEXW only: */
    uint16_t service_pack_major, service_pack_minor, suite_mask;
    uint8_t product_type, reserved;
};

#define BASIC_SIZE (5 * sizeof(uint32_t) + 128 * sizeof(uint16_t))

int32_t RtlGetVersion(struct os_version *version)
{
    if (!version) return STATUS_INVALID_PARAMETER;
    if (version->size != BASIC_SIZE && version->size != sizeof *version) return STATUS_INVALID_PARAMETER;
    version->major = 10;
    version->minor = 0;
    version->build = 22631;
    version->platform = VER_PLATFORM_WIN32_NT;
    memset(version->service_pack_text, 0, sizeof version->service_pack_text);
    if (version->size == sizeof *version) {
        version->service_pack_major = version->service_pack_minor = 0;
        version->suite_mask = VER_SUITE_SINGLEUSERTS;
        version->product_type = VER_NT_WORKSTATION;
        version->reserved = 0;
    }
    return STATUS_SUCCESS;
}
