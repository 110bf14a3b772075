using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace GravadorDeAudio.Audio
{
    /// <summary>Process loopback capture exists from Windows build 20348 on.</summary>
    internal static class ProcessAudioSupport
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEXW
        {
            internal int dwOSVersionInfoSize, dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] internal string szCSDVersion;
            internal short wServicePackMajor, wServicePackMinor, wSuiteMask;
            internal byte wProductType, wReserved;
        }

        /// <summary>RtlGetVersion reports the real version, which GetVersionEx hides from programs without a manifest.</summary>
        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref OSVERSIONINFOEXW version);

        internal static bool IsSupported
        {
            get
            {
                var version = new OSVERSIONINFOEXW { dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEXW)) };
                return RtlGetVersion(ref version) == 0 && version.dwMajorVersion >= 10 && version.dwBuildNumber >= 20348;
            }
        }
    }

    /// <summary>The programs with a visible main window, other than this one.</summary>
    internal sealed class ApplicationAudioCatalog : IApplicationAudioCatalog
    {
        private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr window);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr window, int command);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr window, StringBuilder text, int length);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out int process);

        public bool Supported
        {
            get
            {
                try { return ProcessAudioSupport.IsSupported; }
                catch (Exception) { return false; }
            }
        }

        /// <summary>One entry per process, titled by its first visible, unowned, titled window.</summary>
        public List<ApplicationCaptureTarget> GetApplications()
        {
            var titles = new Dictionary<int, string>();
            var order = new List<int>();
            int own;
            using (var current = Process.GetCurrentProcess()) own = current.Id;
            EnumWindows((window, parameter) =>
            {
                var title = new StringBuilder(512);
                int process;
                // GW_OWNER (4): owned windows are dialogs and tool windows of another window.
                if (!IsWindowVisible(window) || GetWindow(window, 4) != IntPtr.Zero
                    || GetWindowText(window, title, title.Capacity) == 0) return true;
                GetWindowThreadProcessId(window, out process);
                if (process != own && process > 0 && !titles.ContainsKey(process))
                {
                    titles.Add(process, title.ToString());
                    order.Add(process);
                }
                return true;
            }, IntPtr.Zero);
            var result = new List<ApplicationCaptureTarget>();
            foreach (int id in order)
            {
                // A process that ends meanwhile, or that this user may not inspect, is left out.
                try
                {
                    using (var process = Process.GetProcessById(id))
                    {
                        string path = "";
                        try { path = process.MainModule.FileName; }
                        catch (Win32Exception) { }
                        result.Add(new ApplicationCaptureTarget
                        {
                            ProcessId = id,
                            StartTimeUtcTicks = process.StartTime.ToUniversalTime().Ticks,
                            ExecutablePath = path,
                            ProcessName = process.ProcessName,
                            WindowTitle = titles[id]
                        });
                    }
                }
                catch (Exception error) when (error is ArgumentException || error is InvalidOperationException || error is Win32Exception) { }
            }
            return result;
        }
    }

    internal static class ApplicationTargetResolver
    {
        /// <summary>
        /// The running instance of each saved target, in the same order, or null where none runs.
        /// A program that closed and was opened again is found by its executable path, as the
        /// picker adopts it: only when one new instance and one waiting target share that path.
        /// </summary>
        public static List<ApplicationCaptureTarget> ResolveAll(List<ApplicationCaptureTarget> saved, IApplicationAudioCatalog catalog)
        {
            var running = catalog.GetApplications();
            var result = new List<ApplicationCaptureTarget>();
            foreach (var target in saved)
                result.Add(target == null ? null : running.Find(application => AudioSourceSelection.Same(target, application)));
            for (int i = 0; i < saved.Count; i++)
            {
                if (result[i] != null || saved[i] == null || string.IsNullOrEmpty(saved[i].ExecutablePath)) continue;
                Func<ApplicationCaptureTarget, bool> samePath = target => target != null
                    && string.Equals(target.ExecutablePath, saved[i].ExecutablePath, StringComparison.OrdinalIgnoreCase);
                var candidates = running.FindAll(application => samePath(application) && !result.Contains(application));
                int waiting = 0;
                for (int j = 0; j < saved.Count; j++) if (result[j] == null && samePath(saved[j])) waiting++;
                if (candidates.Count == 1 && waiting == 1) result[i] = candidates[0];
            }
            return result;
        }
    }

    /// <summary>
    /// Process loopback captures a process with its children, so a target whose ancestor is also a
    /// target would be captured twice.
    /// </summary>
    internal sealed class ApplicationProcessTree : IApplicationProcessTree
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROCESSENTRY32W
        {
            internal int dwSize, cntUsage, th32ProcessID;
            internal IntPtr th32DefaultHeapID;
            internal int th32ModuleID, cntThreads, th32ParentProcessID, pcPriClassBase, dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] internal string szExeFile;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(int flags, int process);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32FirstW(IntPtr snapshot, ref PROCESSENTRY32W entry);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32NextW(IntPtr snapshot, ref PROCESSENTRY32W entry);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        public List<ApplicationCaptureTarget> Roots(List<ApplicationCaptureTarget> found)
        {
            var targets = found.FindAll(target => target != null);
            var parents = Parents();
            return targets.FindAll(target => !targets.Exists(other => IsAncestor(other, target, parents)));
        }

        /// <summary>
        /// A parent that started after the child is another process that reused the parent's id,
        /// not its parent.
        /// </summary>
        private static bool IsAncestor(ApplicationCaptureTarget ancestor, ApplicationCaptureTarget child, Dictionary<int, int> parents)
        {
            var seen = new HashSet<int> { child.ProcessId };
            int parent;
            for (int id = child.ProcessId; parents.TryGetValue(id, out parent) && seen.Add(parent); id = parent)
            {
                if (parent == ancestor.ProcessId) return ancestor.StartTimeUtcTicks <= child.StartTimeUtcTicks;
            }
            return false;
        }

        /// <summary>Each running process's parent id, from a snapshot (TH32CS_SNAPPROCESS, 2).</summary>
        private static Dictionary<int, int> Parents()
        {
            IntPtr snapshot = CreateToolhelp32Snapshot(2, 0);
            if (snapshot == new IntPtr(-1)) throw new Win32Exception();
            try
            {
                var parents = new Dictionary<int, int>();
                var entry = new PROCESSENTRY32W { dwSize = Marshal.SizeOf(typeof(PROCESSENTRY32W)) };
                for (bool more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
                    parents[entry.th32ProcessID] = entry.th32ParentProcessID;
                return parents;
            }
            finally { CloseHandle(snapshot); }
        }
    }
}
