using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace FalaNativa
{
    /// <summary>
    /// Tells the speech controller where keyboard focus is, whether this process owns the
    /// foreground window, and what the native dialog in front says.
    /// </summary>
    internal sealed class NativeAccessibilityHooks : IDisposable
    {
        private readonly int processId;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out int process);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr window, StringBuilder text, int length);

        private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr parameter);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr window);

        // The controller is still being built when this runs, so nothing here calls back into
        // the host.
        public NativeAccessibilityHooks(INativeSpeechHost host)
        {
            using (var current = Process.GetCurrentProcess())
                processId = current.Id;
        }

        /// <summary>
        /// The focused managed control is found through the open forms, because Form.ActiveForm
        /// stays null where no window manager activates the window.
        /// </summary>
        public Control FocusedControl()
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (form.IsDisposed || !form.ContainsFocus)
                    continue;
                Control current = form;
                for (var container = current as ContainerControl;
                    container != null && container.ActiveControl != null;
                    container = current as ContainerControl)
                    current = container.ActiveControl;
                return current;
            }
            return null;
        }

        public bool OwnForeground()
        {
            if (!SpeechPlatform.Windows)
                return FocusedControl() != null;
            int owner;
            GetWindowThreadProcessId(GetForegroundWindow(), out owner);
            return owner == processId;
        }

        /// <summary>
        /// Title, then the visible texts of the child windows (message, buttons), of the native
        /// window in front of this process.
        /// </summary>
        public string NativeDialogText()
        {
            if (!SpeechPlatform.Windows || !OwnForeground())
                return "";
            var window = GetForegroundWindow();
            var parts = new List<string> { Text(window) };
            EnumChildWindows(window, (child, parameter) =>
            {
                if (IsWindowVisible(child))
                    parts.Add(Text(child).Replace("&", ""));
                return true;
            }, IntPtr.Zero);
            return SpeechDescription.Limit(string.Join(". ",
                parts.Where(part => !string.IsNullOrWhiteSpace(part)).ToArray()), 12000);
        }

        static string Text(IntPtr window)
        {
            var text = new StringBuilder(1024);
            GetWindowText(window, text, text.Capacity);
            return text.ToString();
        }

        public void Dispose()
        {
        }
    }
}
