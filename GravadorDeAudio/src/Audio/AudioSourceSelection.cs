using System;
using System.Collections.Generic;

namespace GravadorDeAudio.Audio
{
    /// <summary>Rules shared by the configuration, the main window and the engine for sources and target applications.</summary>
    internal static class AudioSourceSelection
    {
        /// <summary>
        /// Fresh copies of the configured targets of the list, then the single target when the list
        /// lacks it; nulls, unconfigured targets and repeats are left out. Either argument may be null.
        /// </summary>
        public static List<ApplicationCaptureTarget> CopyTargets(List<ApplicationCaptureTarget> list, ApplicationCaptureTarget single)
        {
            var result = new List<ApplicationCaptureTarget>();
            var all = new List<ApplicationCaptureTarget>();
            if (list != null) all.AddRange(list);
            all.Add(single);
            foreach (var target in all)
            {
                if (target != null && target.IsConfigured && !result.Exists(copy => Same(copy, target)))
                    result.Add(target.Copy());
            }
            return result;
        }

        /// <summary>
        /// Two targets that both name a process (id and start time) are the same only for that very
        /// process, so a later instance of the program is a different target; otherwise they are
        /// compared by executable path.
        /// </summary>
        public static bool Same(ApplicationCaptureTarget a, ApplicationCaptureTarget b)
        {
            if (a == null || b == null) return a == b;
            if (a.ProcessId > 0 && a.StartTimeUtcTicks > 0 && b.ProcessId > 0 && b.StartTimeUtcTicks > 0)
                return a.ProcessId == b.ProcessId && a.StartTimeUtcTicks == b.StartTimeUtcTicks;
            return !string.IsNullOrWhiteSpace(a.ExecutablePath)
                && string.Equals(a.ExecutablePath, b.ExecutablePath, StringComparison.OrdinalIgnoreCase);
        }

        public static bool UsesApplications(int sourceType) { return sourceType == 3 || sourceType == 4; }

        public static bool UsesMicrophone(int sourceType) { return sourceType == 0 || sourceType == 2 || sourceType == 4; }

        /// <summary>
        /// Keeps 0..4 (anything else becomes the microphone). A configuration from before the
        /// application sources stored PC audio (1) or microphone and PC (2) with the
        /// application-capture flag; the applications took the place of the PC, giving 3 and 4.
        /// </summary>
        public static int Normalize(int sourceType, bool captureApplicationAudio)
        {
            if (sourceType < 0 || sourceType > 4) return 0;
            if (captureApplicationAudio && (sourceType == 1 || sourceType == 2)) return sourceType + 2;
            return sourceType;
        }

        public static string Describe(int sourceType)
        {
            switch (Normalize(sourceType, false))
            {
                case 1: return "Áudio do PC";
                case 2: return "Microfone e áudio do PC";
                case 3: return "Áudio do aplicativo";
                case 4: return "Microfone e áudio do aplicativo";
                default: return "Áudio do microfone";
            }
        }
    }
}
