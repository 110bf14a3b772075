using System;
using System.Runtime.InteropServices;

namespace GravadorDeAudio.UI
{
    /// <summary>
    /// Keeps Windows from sleeping by itself while held (a system-required power request). It does
    /// not wake the computer and does not block a sleep the user asks for.
    /// </summary>
    internal sealed class ScheduledPowerRequest : IDisposable
    {
        private const int PowerRequestSystemRequired = 1;
        private IntPtr handle;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct REASON_CONTEXT
        {
            internal uint Version;
            internal uint Flags;
            [MarshalAs(UnmanagedType.LPWStr)] internal string SimpleReasonString;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr PowerCreateRequest(ref REASON_CONTEXT context);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool PowerSetRequest(IntPtr request, int type);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool PowerClearRequest(IntPtr request, int type);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>Throws when Windows refuses the request.</summary>
        internal ScheduledPowerRequest()
        {
            // Version 0 with POWER_REQUEST_CONTEXT_SIMPLE_STRING (1): the reason shown by powercfg.
            var reason = new REASON_CONTEXT { Version = 0, Flags = 1, SimpleReasonString = "Gravador de Áudio: gravação agendada" };
            IntPtr request = PowerCreateRequest(ref reason);
            if (request == new IntPtr(-1)) throw Refused();
            if (!PowerSetRequest(request, PowerRequestSystemRequired))
            {
                var error = Refused();
                CloseHandle(request);
                throw error;
            }
            handle = request;
        }

        private static Exception Refused()
        {
            return new InvalidOperationException("O Windows recusou o pedido para manter o computador ligado (erro " + Marshal.GetLastWin32Error() + ").");
        }

        public void Dispose()
        {
            if (handle == IntPtr.Zero) return;
            PowerClearRequest(handle, PowerRequestSystemRequired);
            CloseHandle(handle);
            handle = IntPtr.Zero;
        }
    }
}
