/*
 * Registers one system-wide key combination with Windows through a replaceable native API, bound
 * to a hidden message-only window this class creates, and raises HotkeyPressed when that window
 * receives WM_HOTKEY with the current ID. TryConfigure can change the combination at any time. The
 * new one is registered under the other of two IDs before the old one is released, so a failed
 * change leaves the previous hotkey working. A key code of 0 clears the registration. Dispose
 * unregisters before the window is destroyed.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GravadorDeAudio.Config;

namespace GravadorDeAudio.UI
{
    public sealed class GlobalHotkey : IDisposable, IMessageFilter
    {
        const int WM_HOTKEY = 0x0312;
        const int MOD_ALT = 0x0001;
        const int MOD_CONTROL = 0x0002;
        const int MOD_SHIFT = 0x0004;
        const int MOD_WIN = 0x0008;
        const int MOD_NOREPEAT = 0x4000;
        readonly IntPtr window;
        readonly IHotkeyNative native;
        readonly HotkeyWindow receiver;
        /// <summary>
        /// Alternates between 0x9000 and 0x9001 across successful reconfigurations.
        /// </summary>
        int hotkeyId = 0x9000;
        bool disposed;
        bool registered;
        /// <summary>
        /// Copy of the last accepted shortcut, compared by its Describe() text to skip redundant
        /// registrations.
        /// </summary>
        ShortcutBinding binding;

        public event EventHandler HotkeyPressed;
        public bool IsRegistered { get { return registered; } }
        public string LastError { get; private set; }

        public GlobalHotkey(Form form)
            : this(form, KeyboardShortcuts.Get(null, KeyboardShortcuts.Restore))
        {
        }

        public GlobalHotkey(Form form, ShortcutBinding shortcut)
            : this(form, shortcut, new WindowsHotkeys())
        {
        }

        internal GlobalHotkey(Form form, ShortcutBinding shortcut, IHotkeyNative api)
        {
            native = api;
            receiver = new HotkeyWindow(this);
            // Reading Handle forces the hidden window to be created, so a valid target exists
            // before registration.
            window = receiver.Handle;
            string ignored;
            // Construction never fails on a taken combination; callers inspect IsRegistered or
            // LastError afterwards.
            TryConfigure(shortcut, out ignored);
        }

        public bool TryConfigure(ShortcutBinding shortcut, out string error)
        {
            error = null;
            if (disposed)
            {
                error = "O atalho global já foi encerrado.";
                return false;
            }
            if (binding != null && registered && binding.Describe() == shortcut.Describe())
            {
                LastError = null;
                return true;
            }
            // A zero key code means no shortcut: the current registration is dropped and the empty
            // binding is remembered.
            if (shortcut.KeyCode == 0)
            {
                Unregister();
                binding = shortcut.Clone();
                LastError = null;
                return true;
            }
            // Alternate IDs let the user safely change a combination already registered by the app.
            int candidateId = registered ? (hotkeyId == 0x9000 ? 0x9001 : 0x9000) : hotkeyId;
            uint modifiers = (uint)(
                (shortcut.Alt ? MOD_ALT : 0) |
                (shortcut.Control ? MOD_CONTROL : 0) |
                (shortcut.Shift ? MOD_SHIFT : 0) |
                (shortcut.Windows ? MOD_WIN : 0) |
                MOD_NOREPEAT);
            int result;
            // With 0x9000 registered, the new combination is tried under 0x9001; on failure 0x9000
            // stays active, on success 0x9000 is released and hotkeyId becomes 0x9001.
            if (!native.Register(window, candidateId, modifiers, (uint)shortcut.KeyCode, out result))
            {
                error = "Não foi possível registrar " + shortcut.Describe() + ". A combinação pode estar reservada pelo Windows ou em uso por outro programa. " +
                    new Win32Exception(result).Message + " (" + result + ").";
                LastError = error;
                return false;
            }
            if (registered)
                native.Unregister(window, hotkeyId);
            hotkeyId = candidateId;
            registered = true;
            binding = shortcut.Clone();
            LastError = null;
            return true;
        }

        public void Unregister()
        {
            if (registered)
            {
                native.Unregister(window, hotkeyId);
                registered = false;
            }
        }

        public bool PreFilterMessage(ref Message message)
        {
            // Only a hotkey message for this window and the current ID is handled; anything else
            // passes through unchanged.
            if (!registered || message.HWnd != window || message.Msg != WM_HOTKEY || message.WParam.ToInt32() != hotkeyId)
                return false;
            EventHandler handler = HotkeyPressed;
            if (handler != null) handler.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void Dispose()
        {
            if (disposed) return;
            // Unregisters while the window handle is still valid, then marks disposed so later
            // TryConfigure calls fail with a message.
            Unregister();
            disposed = true;
            receiver.Dispose();
        }

        sealed class HotkeyWindow : Control
        {
            readonly GlobalHotkey owner;

            internal HotkeyWindow(GlobalHotkey value)
            {
                owner = value;
                Visible = false;
            }

            protected override CreateParams CreateParams
            {
                get
                {
                    CreateParams parameters = base.CreateParams;
                    parameters.Caption = "GravadorDeAudio.AtalhoGlobal";
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                        parameters.Parent = new IntPtr(-3);
                    return parameters;
                }
            }

            protected override void WndProc(ref Message message)
            {
                // A handled hotkey message is not passed on to the default window procedure.
                if (!owner.PreFilterMessage(ref message))
                    base.WndProc(ref message);
            }
        }

        sealed class WindowsHotkeys : IHotkeyNative
        {
            [DllImport("user32.dll", SetLastError = true)]
            static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

            [DllImport("user32.dll", SetLastError = true)]
            static extern bool UnregisterHotKey(IntPtr window, int id);

            public bool Register(IntPtr window, int id, uint modifiers, uint key, out int error)
            {
                bool result = RegisterHotKey(window, id, modifiers, key);
                // SetLastError lets the Win32 error code be read right after the failed call; it
                // is 0 on success.
                error = result ? 0 : Marshal.GetLastWin32Error();
                return result;
            }

            public void Unregister(IntPtr window, int id)
            {
                UnregisterHotKey(window, id);
            }
        }
    }
}
