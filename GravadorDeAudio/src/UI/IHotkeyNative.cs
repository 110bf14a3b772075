using System;

namespace GravadorDeAudio.UI
{
    /// <summary>The system's registration of a global hotkey on a window.</summary>
    internal interface IHotkeyNative
    {
        /// <summary>False when refused, with the system error code.</summary>
        bool Register(IntPtr window, int id, uint modifiers, uint key, out int error);
        void Unregister(IntPtr window, int id);
    }
}
