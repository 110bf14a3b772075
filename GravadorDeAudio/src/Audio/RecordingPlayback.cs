using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GravadorDeAudio.Audio
{
    /// <summary>Plays the last WAV or MP3 take through winmm's MCI string commands.</summary>
    internal sealed class RecordingPlayback : IRecordingPlayback
    {
        private const string Alias = "gravacao";

        [DllImport("winmm.dll", CharSet = CharSet.Unicode, EntryPoint = "mciSendStringW")]
        private static extern int mciSendString(string command, StringBuilder result, int length, IntPtr callback);

        public PlaybackState State { get; private set; }
        public TimeSpan Position { get; private set; }
        public TimeSpan Duration { get; private set; }

        private static string Send(string command)
        {
            var result = new StringBuilder(256);
            int error = mciSendString(command, result, result.Capacity, IntPtr.Zero);
            if (error != 0) throw new InvalidOperationException("O Windows não conseguiu reproduzir a gravação (erro MCI " + error + ").");
            return result.ToString();
        }

        private static TimeSpan Milliseconds(string value)
        {
            long milliseconds;
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out milliseconds)
                ? TimeSpan.FromMilliseconds(milliseconds) : TimeSpan.Zero;
        }

        public void Play(string path)
        {
            Stop();
            // WAV goes to the waveaudio device and MP3 to the one that decodes compressed media.
            string type = string.Equals(Path.GetExtension(path), ".mp3", StringComparison.OrdinalIgnoreCase) ? "mpegvideo" : "waveaudio";
            Send("open \"" + Path.GetFullPath(path) + "\" type " + type + " alias " + Alias);
            try
            {
                Send("set " + Alias + " time format milliseconds");
                Duration = Milliseconds(Send("status " + Alias + " length"));
                Position = TimeSpan.Zero;
                Send("play " + Alias);
            }
            catch
            {
                mciSendString("close " + Alias, null, 0, IntPtr.Zero);
                throw;
            }
            State = PlaybackState.Playing;
        }

        public void Pause()
        {
            if (State != PlaybackState.Playing) return;
            Send("pause " + Alias);
            State = PlaybackState.Paused;
        }

        public void Resume()
        {
            if (State != PlaybackState.Paused) return;
            Send("resume " + Alias);
            State = PlaybackState.Playing;
        }

        public void Stop()
        {
            if (State == PlaybackState.Stopped) return;
            State = PlaybackState.Stopped;
            Position = TimeSpan.Zero;
            try { Send("stop " + Alias); }
            finally { Send("close " + Alias); }
        }

        public void Refresh()
        {
            if (State == PlaybackState.Stopped) return;
            Position = Milliseconds(Send("status " + Alias + " position"));
            // A device that stopped by itself while playing reached the end of the file.
            if (State == PlaybackState.Playing && Send("status " + Alias + " mode") == "stopped") Stop();
        }

        public void Dispose() { Stop(); }
    }
}
