/*
 * Holds the recorder's saved settings, its keyboard shortcuts and a per-recording settings
 * snapshot, and reads and writes the settings as XML. AppConfig.Load finds config.xml, beside the
 * program when portable.flag exists and otherwise under the user's application data. It
 * deserializes the file and runs Normalize, which resets or clamps stored values and rebuilds the
 * shortcut list through KeyboardShortcuts.Normalize; TrySave normalizes again before writing.
 * KeyboardShortcuts supplies default bindings, fills gaps in stored ones and rejects combinations
 * that clash with typing or with each other. RecordingProfile copies the recording part of an
 * AppConfig, optionally overlaid with live effect parameters, and later pushes it into an
 * IRecordingSession through ApplyTo.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using GravadorDeAudio.Audio;

namespace GravadorDeAudio.Config
{
    /// <summary>
    /// XmlSerializer fills the public read/write properties after calling the parameterless
    /// constructor, so constructor values act as defaults for anything missing from the file.
    /// Normalize must run afterwards to bring stored values back into range.
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// Clamped by Normalize to 1 through 3600.
        /// </summary>
        public int ApplicationListRefreshSeconds { get; set; }
        public List<ApplicationCaptureTarget> ApplicationTargets { get; set; }
        public bool CaptureApplicationAudio { get; set; }
        /// <summary>
        /// An undefined enum value read from the file is reset by Normalize to WaitForApplication.
        /// </summary>
        public ApplicationAudioFallback ApplicationFallback { get; set; }
        /// <summary>
        /// After Normalize this is null for an empty ApplicationTargets, or a copy of the list's
        /// first entry.
        /// </summary>
        public ApplicationCaptureTarget ApplicationTarget { get; set; }
        public List<RecordingSchedule> Schedules { get; set; }

        /// <summary>
        /// XmlSerializer calls a public ShouldSerialize method named after a property to decide
        /// whether to write it, so ScheduledRecording is written only when it is not null.
        /// </summary>
        public bool ShouldSerializeScheduledRecording()
        {
            return ScheduledRecording != null;
        }

        /// <summary>
        /// Source kind as a number; Normalize reconciles it with CaptureApplicationAudio, and
        /// RecordingProfile.Validate accepts 0 through 4.
        /// </summary>
        public int SourceType { get; set; }
        /// <summary>
        /// 0 is WAV and 1 is MP3, as RecordingProfile.Describe shows; any other value becomes 0 in
        /// Normalize.
        /// </summary>
        public int FormatType { get; set; }
        /// <summary>
        /// -1 means no microphone chosen; Normalize raises lower values to -1 and then clears
        /// MicrophoneEndpointId.
        /// </summary>
        public int MicrophoneId { get; set; }
        public string MicrophoneEndpointId { get; set; }
        public string MicrophoneName { get; set; }
        public string SystemAudioDeviceId { get; set; }
        public string SystemAudioDeviceName { get; set; }
        /// <summary>
        /// Same convention as MicrophoneId: -1 means none, and LineInEndpointId is cleared with it.
        /// </summary>
        public int LineInDeviceId { get; set; }
        public string LineInEndpointId { get; set; }
        public string LineInDeviceName { get; set; }
        /// <summary>
        /// Must be one of the six rates listed in Normalize, and at least 32000 when FormatType is
        /// MP3.
        /// </summary>
        public int SampleRate { get; set; }
        public int Channels { get; set; }
        /// <summary>
        /// Must be one of the fourteen bitrates listed in Normalize, otherwise it becomes 192.
        /// </summary>
        public int Mp3BitrateKbps { get; set; }
        public float LowGainDb { get; set; }
        public float MidGainDb { get; set; }
        public float HighGainDb { get; set; }
        public bool EqualizerEnabled { get; set; }
        public float ReverbMix { get; set; }
        public float ReverbRoomSize { get; set; }
        public int ReverbPreDelayMilliseconds { get; set; }
        public bool ReverbEqualizerEnabled { get; set; }
        /// <summary>
        /// The three reverb EQ gains are limited to -12 through 12 dB, with 0 replacing NaN or
        /// infinity.
        /// </summary>
        public float ReverbLowGainDb { get; set; }
        public float ReverbMidGainDb { get; set; }
        public float ReverbHighGainDb { get; set; }
        /// <summary>
        /// Limited to -30 through -12 dB, with -18 replacing NaN or infinity.
        /// </summary>
        public float CompressorTargetDb { get; set; }
        /// <summary>
        /// Limited to 0 through 24 dB, with 12 replacing NaN or infinity.
        /// </summary>
        public float CompressorMaximumGainDb { get; set; }
        public bool GuidedHelpEnabled { get; set; }
        public bool NativeSpeechEnabled { get; set; }
        public bool SpeechActivationAsked { get; set; }
        public string SpeechVoice { get; set; }
        /// <summary>
        /// Clamped by Normalize to -10 through 10; SpeechPitch uses -5 through 5 and
        /// SpeechParameter 0 through 2.
        /// </summary>
        public int SpeechRate { get; set; }
        public int SpeechPitch { get; set; }
        public bool SpeechEchoWords { get; set; }
        public int SpeechParameter { get; set; }
        /// <summary>
        /// Clamped to 100 through 5000 milliseconds.
        /// </summary>
        public int GuidedHelpDelayMilliseconds { get; set; }
        /// <summary>
        /// Normalize only turns null into an empty string; a folder is filled in solely by the
        /// default configuration that Load builds.
        /// </summary>
        public string LastOutputDirectory { get; set; }
        public string OutputFileName { get; set; }
        /// <summary>
        /// After Normalize this holds exactly one binding per action in KeyboardShortcuts.Actions.
        /// </summary>
        public List<ShortcutBinding> Shortcuts { get; set; }
        public RecordingSchedule ScheduledRecording { get; set; }

        /// <summary>
        /// Runs before XmlSerializer sets properties, so an element absent from the file keeps the
        /// value assigned here.
        /// </summary>
        public AppConfig()
        {
            ApplicationListRefreshSeconds = 5;
            ApplicationTargets = new List<ApplicationCaptureTarget>();
            Schedules = new List<RecordingSchedule>();
            SampleRate = 44100;
            MicrophoneId = LineInDeviceId = -1;
            MicrophoneEndpointId = MicrophoneName = SystemAudioDeviceId = SystemAudioDeviceName =
                LineInEndpointId = LineInDeviceName = "";
            Channels = 2;
            Mp3BitrateKbps = 192;
            EqualizerEnabled = true;
            ReverbRoomSize = 0.5f;
            CompressorTargetDb = -18f;
            CompressorMaximumGainDb = 12f;
            GuidedHelpEnabled = true;
            NativeSpeechEnabled = true;
            SpeechVoice = "";
            SpeechParameter = 1;
            GuidedHelpDelayMilliseconds = 650;
            LastOutputDirectory = "";
            OutputFileName = "";
            // Left empty: XmlSerializer adds a file's bindings to this list, and defaults already
            // in it would count as stored. Normalize fills in every action from the defaults.
            Shortcuts = new List<ShortcutBinding>();
        }

        /// <summary>
        /// Brings the stored values into the ranges the rest of the program accepts, turning nulls
        /// into empty strings or lists and out-of-range numbers into defaults or the nearest limit.
        /// It mutates this instance and is run by both Load and TrySave.
        /// </summary>
        public void Normalize()
        {
            if (!Enum.IsDefined(typeof(ApplicationAudioFallback), ApplicationFallback))
            {
                ApplicationFallback = ApplicationAudioFallback.WaitForApplication;
            }
            if (Schedules == null)
            {
                Schedules = new List<RecordingSchedule>();
            }
            // SourceType is settled first, using CaptureApplicationAudio as an input, and the flag
            // is then recomputed from it so the two cannot disagree.
            SourceType = AudioSourceSelection.Normalize(SourceType, CaptureApplicationAudio);
            CaptureApplicationAudio = AudioSourceSelection.UsesApplications(SourceType);
            ApplicationTargets = AudioSourceSelection.CopyTargets(ApplicationTargets, ApplicationTarget);
            // Taken from the rebuilt list, so the single target always matches the list's first
            // entry, or is null when the list is empty.
            ApplicationTarget = ApplicationTargets.Count == 0 ? null : ApplicationTargets[0].Copy();
            // For example 0 becomes 1 and 7200 becomes 3600.
            ApplicationListRefreshSeconds = Math.Max(1, Math.Min(3600, ApplicationListRefreshSeconds));

            if (FormatType < 0 || FormatType > 1) FormatType = 0;
            if (MicrophoneId < -1) MicrophoneId = -1;
            if (LineInDeviceId < -1) LineInDeviceId = -1;
            // An endpoint id is kept only while a device index is selected; with MicrophoneId -1
            // it is cleared even if the file held one.
            MicrophoneEndpointId = MicrophoneId == -1 ? "" : (MicrophoneEndpointId ?? "");
            MicrophoneName = MicrophoneName ?? "";
            SystemAudioDeviceId = SystemAudioDeviceId ?? "";
            SystemAudioDeviceName = SystemAudioDeviceName ?? "";
            LineInEndpointId = LineInDeviceId == -1 ? "" : (LineInEndpointId ?? "");
            LineInDeviceName = LineInDeviceName ?? "";
            // A rate outside the listed set, for example 96000, falls back to 44100.
            if (Array.IndexOf(new int[] { 8000, 16000, 22050, 32000, 44100, 48000 }, SampleRate) < 0)
            {
                SampleRate = 44100;
            }
            // MP3 needs at least 32000 Hz: an MP3 configuration stored at 22050 is raised to
            // 44100, the same rule RecordingProfile.Validate reports as an error.
            if (FormatType == 1 && SampleRate < 32000)
            {
                SampleRate = 44100;
            }
            // Only mono or stereo; a stored 0 or 6 becomes 2.
            if (Channels != 1 && Channels != 2) Channels = 2;
            if (Array.IndexOf(new int[] { 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 }, Mp3BitrateKbps) < 0)
            {
                Mp3BitrateKbps = 192;
            }
            SpeechVoice = SpeechVoice ?? "";
            // For example SpeechRate 15 becomes 10 and -20 becomes -10.
            SpeechRate = Math.Max(-10, Math.Min(10, SpeechRate));
            SpeechPitch = Math.Max(-5, Math.Min(5, SpeechPitch));
            SpeechParameter = Math.Max(0, Math.Min(2, SpeechParameter));
            GuidedHelpDelayMilliseconds = Math.Max(100, Math.Min(5000, GuidedHelpDelayMilliseconds));
            ReverbPreDelayMilliseconds = Math.Max(0, Math.Min(200, ReverbPreDelayMilliseconds));
            // Limit also rejects NaN and infinity, which Math.Max and Math.Min alone would pass
            // through as NaN.
            ReverbLowGainDb = Limit(ReverbLowGainDb, -12f, 12f, 0f);
            ReverbMidGainDb = Limit(ReverbMidGainDb, -12f, 12f, 0f);
            ReverbHighGainDb = Limit(ReverbHighGainDb, -12f, 12f, 0f);
            CompressorTargetDb = Limit(CompressorTargetDb, -30f, -12f, -18f);
            CompressorMaximumGainDb = Limit(CompressorMaximumGainDb, 0f, 24f, 12f);
            LastOutputDirectory = LastOutputDirectory ?? "";
            OutputFileName = OutputFileName ?? "";
            // Replaced by a new list with one binding per known action; see
            // KeyboardShortcuts.Normalize.
            Shortcuts = KeyboardShortcuts.Normalize(Shortcuts);
        }

        /// <summary>
        /// Returns the stored binding for the action, or a newly built default if the list lacks
        /// it; an unknown action name throws ArgumentException.
        /// </summary>
        public ShortcutBinding GetShortcut(string action)
        {
            return KeyboardShortcuts.Get(Shortcuts, action);
        }

        /// <summary>
        /// Example: Limit(-40, -30, -12, -18) gives -30, and Limit(NaN, -30, -12, -18) gives -18.
        /// </summary>
        private static float Limit(float value, float min, float max, float fallback)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return fallback;
            return Math.Max(min, Math.Min(max, value));
        }

        // Portable mode is activated by creating a portable.flag file in the
        // program folder. Recordings then go to Gravacoes\ and the
        // configuration goes to Dados\config.xml.
        public static bool IsPortable
        {
            // The flag file is checked on each access; the result is not cached here.
            get
            {
                return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portable.flag"));
            }
        }

        /// <summary>
        /// Takes the folders as arguments, so the choice between the portable and per-user paths
        /// can be exercised apart from AppDomain and the environment. It only builds the path and
        /// creates nothing.
        /// </summary>
        internal static string ResolveConfigFilePath(string baseDirectory, string appData)
        {
            // Program-specific folder to avoid overwriting anything generic such as config.xml.
            if (!File.Exists(Path.Combine(baseDirectory, "portable.flag")))
            {
                return Path.Combine(appData, "GravadorDeAudio", "config.xml");
            }
            // Portable mode: config.xml sits in a Dados folder next to the executable.
            return Path.Combine(baseDirectory, "Dados", "config.xml");
        }

        /// <summary>
        /// Creates the containing folder when missing, so both Load and TrySave can open the file
        /// directly; errors from CreateDirectory propagate to the caller.
        /// </summary>
        private static string GetConfigFilePath()
        {
            string file = ResolveConfigFilePath(
                AppDomain.CurrentDomain.BaseDirectory,
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            string folder = Path.GetDirectoryName(file);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            return file;
        }

        /// <summary>
        /// Portable mode uses Gravacoes beside the program; otherwise the user's Music folder,
        /// falling back to the Personal folder when Music resolves to an empty path.
        /// </summary>
        public static string DefaultOutputDirectory()
        {
            if (IsPortable)
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Gravacoes");
            }

            string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                return folder;
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        /// <summary>
        /// Returns the stored configuration after Normalize, or a new default configuration when
        /// the file is absent or any exception occurs while reading it. A damaged file is left in
        /// place and is replaced by the next successful save.
        /// </summary>
        public static AppConfig Load()
        {
            string file = GetConfigFilePath();
            if (File.Exists(file))
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(AppConfig));
                    // DTD processing is prohibited and no resolver is set, so the reader neither
                    // expands DTD entities nor fetches external resources while parsing.
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                    using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                    {
                        AppConfig loaded = (AppConfig)serializer.Deserialize(reader);
                        // Runs before the instance is returned, so values from the file are
                        // brought into range before any caller sees them.
                        loaded.Normalize();
                        return loaded;
                    }
                }
                catch
                {
                    // A damaged config must not block the recorder from opening.
                }
            }

            // Only LastOutputDirectory differs from the constructor defaults, and Normalize is not
            // run on this path. Shortcuts stays an empty list, and GetShortcut then falls back to
            // the defaults.
            return new AppConfig
            {
                // Portable: the recordings folder is kept as a relative path.
                LastOutputDirectory = IsPortable ? Path.Combine(".", "Gravacoes") : DefaultOutputDirectory()
            };
        }

        /// <summary>
        /// Same as TrySave, but the error message is discarded, so a failed save goes unreported.
        /// </summary>
        public void Save()
        {
            string ignored;
            TrySave(out ignored);
        }

        /// <summary>
        /// Normalizes, serializes to config.xml.tmp beside the target, then moves it into place. On
        /// any failure it tries to delete the temporary file and returns false with the exception's
        /// message.
        /// </summary>
        public bool TrySave(out string error)
        {
            string temporaryFile = null;
            try
            {
                Normalize();
                string file = GetConfigFilePath();
                // A fixed name, so a .tmp left by an earlier failed save is overwritten by
                // FileMode.Create.
                temporaryFile = file + ".tmp";
                XmlSerializer serializer = new XmlSerializer(typeof(AppConfig));
                using (FileStream stream = new FileStream(temporaryFile, FileMode.Create, FileAccess.Write))
                {
                    serializer.Serialize(stream, this);
                }
                // Replacing in one step preserves the old configuration if the
                // computer loses power while saving.
                if (File.Exists(file))
                {
                    // File.Replace requires the destination to exist, which is why a first save
                    // takes the Move branch; passing null asks for no backup copy.
                    File.Replace(temporaryFile, file, null);
                }
                else
                {
                    File.Move(temporaryFile, file);
                }
                error = null;
                return true;
            }
            catch (Exception exc)
            {
                // temporaryFile is still null when the failure came from Normalize or
                // GetConfigFilePath, before the path was built.
                if (temporaryFile != null)
                {
                    // Cleanup errors are swallowed so that the original exception's message is the
                    // one reported.
                    try
                    {
                        if (File.Exists(temporaryFile)) File.Delete(temporaryFile);
                    }
                    catch (Exception)
                    {
                    }
                }
                error = exc.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// One keyboard shortcut for a named action. KeyCode holds a Keys key value without modifiers,
    /// 0 meaning the action has no shortcut, and the modifiers are separate flags so the binding
    /// serializes as plain XML values.
    /// </summary>
    public sealed class ShortcutBinding
    {
        public string Action { get; set; }
        public int KeyCode { get; set; }
        public bool Control { get; set; }
        public bool Alt { get; set; }
        public bool Shift { get; set; }
        public bool Windows { get; set; }

        /// <summary>
        /// A shallow copy suffices because every member is a string or a value type.
        /// </summary>
        public ShortcutBinding Clone()
        {
            return (ShortcutBinding)MemberwiseClone();
        }

        /// <summary>
        /// Keys has no Windows modifier flag, so a binding that needs Windows never matches here,
        /// and an unbound binding (KeyCode 0) never matches. Example: Control+R matches the default
        /// Record binding; Control+Shift+R does not, because Shift must match exactly too.
        /// </summary>
        public bool Matches(Keys keyData)
        {
            return KeyCode != 0
                && !Windows
                && (int)(keyData & Keys.KeyCode) == KeyCode
                && (((keyData & Keys.Control) != 0) == Control)
                && (((keyData & Keys.Alt) != 0) == Alt)
                && (((keyData & Keys.Shift) != 0) == Shift);
        }

        /// <summary>
        /// Builds a label such as Control+Shift+G for the default Schedule binding. Digit keys
        /// become their character because Keys.D5.ToString() gives D5; for KeyCode D5 the code
        /// yields '0' + 5, that is 5.
        /// </summary>
        public string Describe()
        {
            if (KeyCode == 0) return "Sem atalho";
            Keys key = (Keys)KeyCode;
            string keyName = key >= Keys.D0 && key <= Keys.D9
                ? ((char)('0' + (KeyCode - (int)Keys.D0))).ToString()
                : key.ToString();
            return (Control ? "Control+" : "")
                + (Alt ? "Alt+" : "")
                + (Shift ? "Shift+" : "")
                + (Windows ? "Windows+" : "")
                + keyName;
        }
    }

    /// <summary>
    /// Names the shortcut actions and supplies their default keys and Portuguese titles. It also
    /// merges stored bindings over the defaults and checks a set of bindings for conflicts.
    /// </summary>
    internal static class KeyboardShortcuts
    {
        /// <summary>
        /// These strings are what the XML file stores in ShortcutBinding.Action; Normalize drops
        /// stored entries whose action is not in Actions.
        /// </summary>
        public const string Record = "Record";
        public const string Stop = "Stop";
        public const string Pause = "Pause";
        public const string Effects = "Effects";
        public const string Settings = "Settings";
        public const string Minimize = "Minimize";
        public const string Status = "Status";
        public const string Restore = "Restore";
        public const string Preview = "Preview";
        public const string Schedule = "Schedule";

        /// <summary>
        /// Order matters: Defaults pairs Actions[i] with the key at the same index in its own
        /// array.
        /// </summary>
        public static readonly string[] Actions = new string[] {
            Record, Stop, Pause, Effects, Settings, Minimize, Status, Restore, Preview, Schedule
        };

        /// <summary>
        /// Preview, and any name not listed, falls to the default branch.
        /// </summary>
        public static string Title(string action)
        {
            switch (action)
            {
                case Record: return "Iniciar ou parar a gravação";
                case Stop: return "Parar a gravação ou reprodução";
                case Pause: return "Pausar ou retomar gravação ou reprodução";
                case Effects: return "Abrir efeitos";
                case Settings: return "Abrir configurações";
                case Minimize: return "Minimizar para a bandeja";
                case Status: return "Consultar estado";
                case Restore: return "Mostrar ou ocultar a janela (global)";
                case Schedule: return "Agendar gravação, consultar ou cancelar agendamento";
                default: return "Ligar ou desligar a pré-escuta (nos efeitos)";
            }
        }

        public static List<ShortcutBinding> Defaults()
        {
            Keys[] keys = {
                Keys.R, Keys.S, Keys.P, Keys.E, Keys.O, Keys.M, Keys.I, Keys.H, Keys.F8, Keys.G
            };
            List<ShortcutBinding> result = new List<ShortcutBinding>();
            for (int i = 0; i < Actions.Length; i++)
            {
                result.Add(new ShortcutBinding {
                    Action = Actions[i],
                    KeyCode = (int)keys[i],
                    Control = Actions[i] != Restore && Actions[i] != Preview,
                    Shift = Actions[i] == Schedule,
                    Alt = Actions[i] == Restore,
                    Windows = Actions[i] == Restore
                });
            }
            return result;
        }

        /// <summary>
        /// Returns the first stored binding for the action as the same object, so changes to it
        /// change the list. An action missing from the list gets a newly built default; a name not
        /// in Actions throws ArgumentException.
        /// </summary>
        public static ShortcutBinding Get(List<ShortcutBinding> items, string action)
        {
            if (items != null)
            {
                foreach (ShortcutBinding item in items)
                {
                    if (item != null && item.Action == action) return item;
                }
            }
            foreach (ShortcutBinding item in Defaults())
            {
                if (item.Action == action) return item;
            }
            throw new ArgumentException("Ação de atalho desconhecida.", "action");
        }

        /// <summary>
        /// Produces a full list with one binding per action, in Actions order. Stored bindings
        /// replace the defaults, null entries and unknown actions are dropped, and when several
        /// stored entries share an action the last one wins. Defaults that collide with a stored
        /// binding are unbound, and if the outcome still fails Validate the whole list reverts to
        /// defaults.
        /// </summary>
        public static List<ShortcutBinding> Normalize(List<ShortcutBinding> items)
        {
            List<ShortcutBinding> result = Defaults();
            // Actions whose binding came from the stored list; these win conflicts against
            // bindings that still hold their default.
            HashSet<string> exactlyImported = new HashSet<string>();
            if (items != null)
            {
                foreach (ShortcutBinding item in items)
                {
                    if (item == null) continue;
                    for (int i = 0; i < result.Count; i++)
                    {
                        if (result[i].Action == item.Action)
                        {
                            // Cloned so that later edits to the normalized list do not reach the
                            // caller's objects.
                            result[i] = item.Clone();
                            exactlyImported.Add(item.Action);
                        }
                    }
                }
            }

            // A file written by an older version may already contain two
            // shortcuts with the same keys. Keep one intentional owner and
            // disable the conflicting versions instead of discarding every
            // personalization.
            foreach (ShortcutBinding binding in result)
            {
                // Example: stored Record is Control+S while Stop was not stored and keeps its
                // default Control+S, so Stop is unbound and Record keeps the combination. Two
                // stored bindings that clash are not resolved here; Validate then rejects the
                // list.
                if (exactlyImported.Contains(binding.Action)) continue;
                foreach (ShortcutBinding winner in result)
                {
                    if (exactlyImported.Contains(winner.Action) && SameBinding(binding, winner))
                    {
                        // KeyCode 0 passes AllowedKey and is skipped by Validate, so unbinding
                        // alone cannot make the list invalid.
                        binding.KeyCode = 0;
                        break;
                    }
                }
            }
            // Never trust a shortcut set by hand not to damage normal editing
            // or reserve Control+Alt+Delete.
            return Validate(result) == null ? result : Defaults();
        }

        /// <summary>
        /// Requiring a nonzero KeyCode means unbound actions never count as conflicting, so several
        /// actions may all have KeyCode 0.
        /// </summary>
        private static bool SameBinding(ShortcutBinding a, ShortcutBinding b)
        {
            return a.KeyCode != 0 && a.KeyCode == b.KeyCode
                && a.Control == b.Control && a.Alt == b.Alt
                && a.Shift == b.Shift && a.Windows == b.Windows;
        }

        /// <summary>
        /// 0 stands for no shortcut. Only letters, top-row digits and F1 through F24 pass;
        /// numeric-keypad digits, arrows and other keys do not.
        /// </summary>
        public static bool AllowedKey(int key)
        {
            if (key == 0) return true;
            return (key >= (int)Keys.A && key <= (int)Keys.Z)
                || (key >= (int)Keys.D0 && key <= (int)Keys.D9)
                || (key >= (int)Keys.F1 && key <= (int)Keys.F24);
        }

        /// <summary>
        /// Returns the first problem found as a Portuguese message for the user, or null when the
        /// list is usable. Items are checked in list order, so the message concerns the earliest
        /// offending item.
        /// </summary>
        public static string Validate(List<ShortcutBinding> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                ShortcutBinding item = items[i];
                if (!AllowedKey(item.KeyCode))
                {
                    return "Escolha uma letra, número ou tecla de função para " + Title(item.Action) + ".";
                }
                if (item.KeyCode == 0) continue;

                if (item.KeyCode == (int)Keys.F2 || item.KeyCode == (int)Keys.F4)
                {
                    return "F2 e F4 permanecem reservadas para fala nativa e ajuda guiada. Escolha outra tecla.";
                }
                // The cast works because Keys.A through Keys.Z share the values of uppercase ASCII
                // letters; for example Control+C, or Control+Shift+Z, with no Alt or Windows is
                // refused.
                if (item.Control && !item.Alt && !item.Windows && "ACVXYZ".IndexOf((char)item.KeyCode) >= 0)
                {
                    return "Essa combinação é usada para editar texto, copiar, colar ou desfazer. Escolha outra para preservar a edição de nomes e caminhos.";
                }
                // Among the allowed keys, values below F1 are exactly the letters and digits, so
                // this rejects Alt with a letter or digit unless Control or Windows is also held.
                if (item.Alt && !item.Control && !item.Windows && item.KeyCode < (int)Keys.F1)
                {
                    return "Alt com letras ou números mantém os acessos dos botões. Inclua Control ou Windows, ou escolha uma tecla de função.";
                }
                if (item.Action != Restore && item.Windows)
                {
                    return "A tecla Windows só pode ser usada no atalho global de restaurar.";
                }
                if (item.Action == Restore && item.KeyCode == (int)Keys.F12)
                {
                    return "F12 é reservada pelo Windows para depuração. Escolha outra tecla global.";
                }
                // Shift does not count as a modifier here: Shift+R or a bare R is refused, while a
                // bare function key such as F8 is allowed.
                if (!item.Control && !item.Alt && !item.Windows && item.KeyCode < (int)Keys.F1)
                {
                    return "Adicione Control ou Alt às letras e números para não atrapalhar a digitação.";
                }
                // Restore needs a modifier even with a function key, so a bare F9 is refused for
                // it.
                if (item.Action == Restore && !item.Control && !item.Alt && !item.Windows)
                {
                    return "O atalho global precisa usar Control, Alt ou Windows.";
                }
                if (item.Control && item.Alt && item.KeyCode == (int)Keys.Delete)
                {
                    return "Essa combinação é reservada pelo Windows.";
                }
                // Compares with each earlier item, so for the first duplicate pair the message
                // names the earlier action first; for example Control+P on both Pause and Effects
                // names Pause before Effects.
                for (int j = 0; j < i; j++)
                {
                    ShortcutBinding previous = items[j];
                    if (item.KeyCode == previous.KeyCode
                        && item.Control == previous.Control && item.Alt == previous.Alt
                        && item.Shift == previous.Shift && item.Windows == previous.Windows)
                    {
                        return item.Describe() + " está atribuído a " + Title(previous.Action)
                            + " e a " + Title(item.Action) + ". Escolha combinações diferentes.";
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// A self-contained set of settings for one recording: source, devices, format, effects and
    /// output name. It can be built from AppConfig, checked with Validate, summarized with Describe
    /// and applied to a session. Unlike AppConfig it carries ReverbEnabled and UseCompressor.
    /// </summary>
    public sealed class RecordingProfile
    {
        public int SourceType { get; set; }
        public int FormatType { get; set; }
        public int MicrophoneId { get; set; }
        public string MicrophoneEndpointId { get; set; }
        public string MicrophoneName { get; set; }
        public string SystemAudioDeviceId { get; set; }
        public string SystemAudioDeviceName { get; set; }
        public int LineInDeviceId { get; set; }
        public string LineInEndpointId { get; set; }
        public string LineInDeviceName { get; set; }
        public int SampleRate { get; set; }
        public int Channels { get; set; }
        public int Mp3BitrateKbps { get; set; }
        public float LowGainDb { get; set; }
        public float MidGainDb { get; set; }
        public float HighGainDb { get; set; }
        public bool EqualizerEnabled { get; set; }
        public bool ReverbEnabled { get; set; }
        public float ReverbMix { get; set; }
        public float ReverbRoomSize { get; set; }
        public int ReverbPreDelayMilliseconds { get; set; }
        public bool ReverbEqualizerEnabled { get; set; }
        public float ReverbLowGainDb { get; set; }
        public float ReverbMidGainDb { get; set; }
        public float ReverbHighGainDb { get; set; }
        public float CompressorTargetDb { get; set; }
        public float CompressorMaximumGainDb { get; set; }
        public List<ApplicationCaptureTarget> ApplicationTargets { get; set; }
        public bool CaptureApplicationAudio { get; set; }
        public ApplicationAudioFallback ApplicationFallback { get; set; }
        public ApplicationCaptureTarget ApplicationTarget { get; set; }
        /// <summary>
        /// AppConfig has no such value; FromConfig leaves it false and Capture takes it from the
        /// live effect parameters.
        /// </summary>
        public bool UseCompressor { get; set; }
        public string OutputDirectory { get; set; }
        public string OutputFileName { get; set; }

        public RecordingProfile()
        {
            ApplicationTargets = new List<ApplicationCaptureTarget>();
            MicrophoneId = LineInDeviceId = -1;
            SampleRate = 44100;
            Channels = 2;
            Mp3BitrateKbps = 192;
            EqualizerEnabled = true;
            ReverbEnabled = true;
            ReverbRoomSize = 0.5f;
            CompressorTargetDb = -18f;
            CompressorMaximumGainDb = 12f;
            OutputDirectory = OutputFileName = MicrophoneEndpointId = MicrophoneName =
                SystemAudioDeviceId = SystemAudioDeviceName = LineInEndpointId = LineInDeviceName = "";
        }

        /// <summary>
        /// MemberwiseClone copies references, so the target and the target list are reassigned from
        /// ApplicationTarget.Copy and AudioSourceSelection.CopyTargets rather than left as the
        /// references it copied; strings need nothing since they are immutable.
        /// </summary>
        public RecordingProfile Copy()
        {
            RecordingProfile copy = (RecordingProfile)MemberwiseClone();
            copy.ApplicationTarget = ApplicationTarget == null ? null : ApplicationTarget.Copy();
            copy.ApplicationTargets = AudioSourceSelection.CopyTargets(ApplicationTargets, ApplicationTarget);
            return copy;
        }

        /// <summary>
        /// Copies the recording settings from a configuration, and LastOutputDirectory becomes
        /// OutputDirectory. ReverbEnabled and UseCompressor keep the constructor's true and false.
        /// NormalizeSource runs last so the source fields agree; other values are taken as they
        /// stand.
        /// </summary>
        internal static RecordingProfile FromConfig(AppConfig config)
        {
            RecordingProfile profile = new RecordingProfile();
            profile.SourceType = config.SourceType;
            profile.FormatType = config.FormatType;
            profile.MicrophoneId = config.MicrophoneId;
            profile.MicrophoneEndpointId = config.MicrophoneEndpointId;
            profile.MicrophoneName = config.MicrophoneName;
            profile.SystemAudioDeviceId = config.SystemAudioDeviceId;
            profile.SystemAudioDeviceName = config.SystemAudioDeviceName;
            profile.LineInDeviceId = config.LineInDeviceId;
            profile.LineInEndpointId = config.LineInEndpointId;
            profile.LineInDeviceName = config.LineInDeviceName;
            profile.SampleRate = config.SampleRate;
            profile.Channels = config.Channels;
            profile.Mp3BitrateKbps = config.Mp3BitrateKbps;
            profile.LowGainDb = config.LowGainDb;
            profile.MidGainDb = config.MidGainDb;
            profile.HighGainDb = config.HighGainDb;
            profile.EqualizerEnabled = config.EqualizerEnabled;
            profile.ReverbMix = config.ReverbMix;
            profile.ReverbRoomSize = config.ReverbRoomSize;
            profile.ReverbPreDelayMilliseconds = config.ReverbPreDelayMilliseconds;
            profile.ReverbEqualizerEnabled = config.ReverbEqualizerEnabled;
            profile.ReverbLowGainDb = config.ReverbLowGainDb;
            profile.ReverbMidGainDb = config.ReverbMidGainDb;
            profile.ReverbHighGainDb = config.ReverbHighGainDb;
            profile.CompressorTargetDb = config.CompressorTargetDb;
            profile.CompressorMaximumGainDb = config.CompressorMaximumGainDb;
            profile.CaptureApplicationAudio = config.CaptureApplicationAudio;
            profile.ApplicationFallback = config.ApplicationFallback;
            profile.ApplicationTargets = AudioSourceSelection.CopyTargets(config.ApplicationTargets, config.ApplicationTarget);
            profile.ApplicationTarget = config.ApplicationTarget == null
                ? null : config.ApplicationTarget.Copy();
            profile.OutputDirectory = config.LastOutputDirectory;
            profile.OutputFileName = config.OutputFileName;
            profile.NormalizeSource();
            return profile;
        }

        /// <summary>
        /// Starts from the configuration, then replaces every effect value with the current
        /// parameters read from effects, so the profile reflects what is set right now. The output
        /// folder and file name come from the arguments, and effects must not be null.
        /// </summary>
        internal static RecordingProfile Capture(AppConfig config, AudioEffects effects, string directory, string name)
        {
            RecordingProfile profile = FromConfig(config);
            AudioEffectParameters parameters = effects.CaptureParameters();
            profile.LowGainDb = parameters.LowGainDb;
            profile.MidGainDb = parameters.MidGainDb;
            profile.HighGainDb = parameters.HighGainDb;
            profile.EqualizerEnabled = parameters.EqualizerEnabled;
            profile.ReverbEnabled = parameters.ReverbEnabled;
            profile.ReverbMix = parameters.ReverbMix;
            profile.ReverbRoomSize = parameters.ReverbRoomSize;
            profile.ReverbPreDelayMilliseconds = parameters.ReverbPreDelayMilliseconds;
            profile.ReverbEqualizerEnabled = parameters.ReverbEqualizerEnabled;
            profile.ReverbLowGainDb = parameters.ReverbLowGainDb;
            profile.ReverbMidGainDb = parameters.ReverbMidGainDb;
            profile.ReverbHighGainDb = parameters.ReverbHighGainDb;
            profile.CompressorTargetDb = parameters.CompressorTargetDb;
            profile.CompressorMaximumGainDb = parameters.CompressorMaximumGainDb;
            profile.UseCompressor = parameters.CompressorEnabled;
            profile.OutputDirectory = directory;
            profile.OutputFileName = name;
            return profile;
        }

        /// <summary>
        /// Performs the same source reconciliation as AppConfig.Normalize. Describe, Validate and
        /// ApplyTo all call it, so each of them can modify the profile.
        /// </summary>
        internal void NormalizeSource()
        {
            SourceType = AudioSourceSelection.Normalize(SourceType, CaptureApplicationAudio);
            CaptureApplicationAudio = AudioSourceSelection.UsesApplications(SourceType);
            ApplicationTargets = AudioSourceSelection.CopyTargets(ApplicationTargets, ApplicationTarget);
            ApplicationTarget = ApplicationTargets.Count == 0 ? null : ApplicationTargets[0].Copy();
        }

        /// <summary>
        /// Device and format fields are assigned directly. The session's current effect parameters
        /// are then read, overwritten with this profile's values and applied in one ApplyParameters
        /// call, so any parameter not set here keeps its session value. Device names and the output
        /// folder and name are not passed to the engine here.
        /// </summary>
        internal void ApplyTo(IRecordingSession engine)
        {
            NormalizeSource();
            // Values are cast as stored, so a profile should pass Validate before it is applied.
            engine.SourceType = (AudioSourceType)SourceType;
            engine.FormatType = (AudioFormatType)FormatType;
            engine.SelectedMicrophoneId = MicrophoneId;
            engine.MicrophoneEndpointId = MicrophoneEndpointId;
            engine.SystemAudioDeviceId = SystemAudioDeviceId;
            engine.LineInDeviceId = LineInDeviceId;
            engine.LineInEndpointId = LineInEndpointId;
            engine.SampleRate = SampleRate;
            engine.Channels = Channels;
            engine.Mp3BitrateKbps = Mp3BitrateKbps;
            engine.CaptureApplicationAudio = CaptureApplicationAudio;
            engine.ApplicationFallback = ApplicationFallback;
            engine.ApplicationTargets = AudioSourceSelection.CopyTargets(ApplicationTargets, ApplicationTarget);
            engine.ApplicationTarget = ApplicationTarget == null ? null : ApplicationTarget.Copy();

            AudioEffectParameters effects = engine.Effects.CaptureParameters();
            effects.LowGainDb = LowGainDb;
            effects.MidGainDb = MidGainDb;
            effects.HighGainDb = HighGainDb;
            effects.EqualizerEnabled = EqualizerEnabled;
            effects.ReverbEnabled = ReverbEnabled;
            effects.ReverbMix = ReverbMix;
            effects.ReverbRoomSize = ReverbRoomSize;
            effects.ReverbPreDelayMilliseconds = ReverbPreDelayMilliseconds;
            effects.ReverbEqualizerEnabled = ReverbEqualizerEnabled;
            effects.ReverbLowGainDb = ReverbLowGainDb;
            effects.ReverbMidGainDb = ReverbMidGainDb;
            effects.ReverbHighGainDb = ReverbHighGainDb;
            effects.CompressorTargetDb = CompressorTargetDb;
            effects.CompressorMaximumGainDb = CompressorMaximumGainDb;
            effects.CompressorEnabled = UseCompressor;
            engine.Effects.ApplyParameters(effects);
        }

        /// <summary>
        /// Builds a Portuguese multi-line summary. For example format 1 at 192 kbps, 44100 Hz and
        /// two channels gives "MP3, 192 kbps, 44100 Hz, estéreo.", and ReverbMix 0.25 prints as
        /// 25%. It calls NormalizeSource first, so describing a profile can change it.
        /// </summary>
        public string Describe()
        {
            NormalizeSource();
            string source = AudioSourceSelection.Describe(SourceType);
            if (CaptureApplicationAudio)
            {
                List<string> parts = new List<string>();
                foreach (ApplicationCaptureTarget app in ApplicationTargets) parts.Add(app.ToString());
                source += ": " + string.Join("; ", parts.ToArray());
                source += ApplicationFallback == ApplicationAudioFallback.CaptureSystemAudio
                    ? ". Se todos fecharem: áudio do PC até algum reabrir"
                    : ". Se todos fecharem: espera, mantendo o microfone quando incluído";
            }
            // Line-in is mentioned only for source types 1 and 2, and only when a line-in device
            // index is selected.
            if (SourceType == 1 || SourceType == 2)
            {
                if (LineInDeviceId >= 0) source += " + line-in";
            }
            return source + ". "
                + (FormatType == 0 ? "WAV" : "MP3, " + Mp3BitrateKbps + " kbps")
                + ", " + SampleRate + " Hz, " + (Channels == 1 ? "mono" : "estéreo") + ".\r\n"
                + "Pasta: " + (string.IsNullOrWhiteSpace(OutputDirectory) ? "padrão do programa" : OutputDirectory) + ".\r\n"
                + "Nome: " + (string.IsNullOrWhiteSpace(OutputFileName) ? "data e hora locais da gravação" : OutputFileName) + ".\r\n"
                + "EQ do microfone: " + (EqualizerEnabled ? "ativado" : "desativado") + ". "
                + "Reverb: " + (ReverbMix * 100f).ToString("0") + "%, pré-atraso " + ReverbPreDelayMilliseconds + " ms.\r\n"
                + "Compressor: " + (UseCompressor ? "ativado nesta agenda" : "desativado") + ".";
        }

        /// <summary>
        /// Reports the first invalid setting as a Portuguese message, or null when all pass. Unlike
        /// AppConfig.Normalize it corrects nothing, apart from the source fields that
        /// NormalizeSource reconciles.
        /// </summary>
        internal string Validate()
        {
            // Checked before NormalizeSource so that a stored out-of-range source type is reported
            // rather than handed to AudioSourceSelection.Normalize.
            if (SourceType < 0 || SourceType > 4)
            {
                return "Confira a fonte da gravação.";
            }
            NormalizeSource();
            if (!Enum.IsDefined(typeof(ApplicationAudioFallback), ApplicationFallback))
            {
                return "Confira o comportamento quando o aplicativo fechar.";
            }
            // Repeated after NormalizeSource because that call may have changed SourceType.
            if (SourceType < 0 || SourceType > 4
                || FormatType < 0 || FormatType > 1)
            {
                return "Confira a fonte e o formato da gravação.";
            }
            if (Array.IndexOf(new int[] { 8000, 16000, 22050, 32000, 44100, 48000 }, SampleRate) < 0
                || Channels < 1 || Channels > 2)
            {
                return "Confira a taxa e os canais da gravação.";
            }
            if (Array.IndexOf(new int[] { 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 }, Mp3BitrateKbps) < 0)
            {
                return "Confira o bitrate do MP3.";
            }
            if (FormatType == 1 && SampleRate < 32000)
            {
                return "MP3 precisa de 32.000, 44.100 ou 48.000 Hz.";
            }
            // Source type 0 skips this rule; for other types, capturing applications with an empty
            // ApplicationTargets is refused.
            if (SourceType != 0 && CaptureApplicationAudio && ApplicationTargets.Count == 0)
            {
                return "Marque pelo menos um aplicativo na janela principal antes de agendar.";
            }
            return null;
        }
    }
}
