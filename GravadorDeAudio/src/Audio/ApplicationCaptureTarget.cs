/*
 * Identifies an application to capture by process ID and start time, executable path, process name
 * and window title. A target is configured when it has a positive ID and start time, or a
 * non-blank path. ToString prefers the title over the name.
 */
using System.IO.Compression;
using System.Xml.Serialization;

namespace GravadorDeAudio.Audio
{
    public sealed class ApplicationCaptureTarget
    {
        public int ProcessId { get; set; }
        public long StartTimeUtcTicks { get; set; }
        public string ExecutablePath { get; set; }
        public string ProcessName { get; set; }
        public string WindowTitle { get; set; }
        public ApplicationCaptureTarget() { ExecutablePath = ProcessName = WindowTitle = ""; }
        public ApplicationCaptureTarget Copy() { return (ApplicationCaptureTarget)MemberwiseClone(); }
        public bool IsConfigured { get { return ProcessId > 0 && StartTimeUtcTicks > 0 || !string.IsNullOrWhiteSpace(ExecutablePath); } }
        public override string ToString() { return (string.IsNullOrWhiteSpace(WindowTitle) ? ProcessName : WindowTitle) + " (" + ProcessName + ", PID " + ProcessId + ")"; }
    }
}
