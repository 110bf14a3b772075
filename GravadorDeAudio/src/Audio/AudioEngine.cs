using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace GravadorDeAudio.Audio
{
    /// <summary>
    /// Joins the captures of the chosen source, the microphone effects, the mixer and the file
    /// writer into one recording. Nothing native is touched before StartRecording.
    /// </summary>
    internal sealed class AudioEngine : IRecordingSession
    {
        /// <summary>Guards the mixer, the writer and the counters, which several capture threads feed.</summary>
        private readonly object sync = new object();
        private IAudioRecordingWriter writer;
        private PcmMixer mixer;
        private MicrophoneEffectsProcessor microphoneEffects;
        private readonly List<IAudioCapture> captures = new List<IAudioCapture>();
        private ApplicationAudioCapture applications;
        private int rate, alignment, failed;
        private long framesWritten;

        public RecordingState State { get; private set; }
        public AudioEffects Effects { get; private set; }
        public AudioSourceType SourceType { get; set; }
        public AudioFormatType FormatType { get; set; }
        public int SelectedMicrophoneId { get; set; }
        public string MicrophoneEndpointId { get; set; }
        public string SystemAudioDeviceId { get; set; }
        public int LineInDeviceId { get; set; }
        public string LineInEndpointId { get; set; }
        public int SampleRate { get; set; }
        public int Channels { get; set; }
        public int Mp3BitrateKbps { get; set; }
        public bool CaptureApplicationAudio { get; set; }
        public ApplicationAudioFallback ApplicationFallback { get; set; }
        public List<ApplicationCaptureTarget> ApplicationTargets { get; set; }
        public ApplicationCaptureTarget ApplicationTarget { get; set; }
        public string OutputFilePath { get; private set; }
        public TimeSpan Duration { get; private set; }
        public string ApplicationCaptureStatus { get { var capture = applications; return capture == null ? "" : capture.Status; } }
        public event EventHandler<float> PeakLevelChanged;
        public event Action<Exception> RecordingFailed;

        public AudioEngine()
        {
            Effects = new AudioEffects();
            SelectedMicrophoneId = LineInDeviceId = -1;
            MicrophoneEndpointId = SystemAudioDeviceId = LineInEndpointId = "";
            SampleRate = 44100;
            Channels = 2;
            Mp3BitrateKbps = 192;
            ApplicationTargets = new List<ApplicationCaptureTarget>();
        }

        /// <summary>
        /// The waveIn id of the input with this endpoint id; waveIn ids change when devices come
        /// and go, endpoint ids do not. Without an endpoint id, or when it is not present, the
        /// given id is used.
        /// </summary>
        internal static int InputDevice(string endpointId, int device)
        {
            if (!string.IsNullOrEmpty(endpointId))
            {
                foreach (var input in WaveInRecorder.GetDevices())
                    if (string.Equals(input.EndpointId, endpointId, StringComparison.OrdinalIgnoreCase)) return input.ID;
            }
            return device;
        }

        /// <summary>
        /// Opens every capture of the source before the file, so a device that fails stops the
        /// start with nothing written. Sources are mixed in the order microphone, PC or
        /// applications, line-in.
        /// </summary>
        public void StartRecording(string path)
        {
            if (State != RecordingState.Stopped) throw new InvalidOperationException("Já existe uma gravação em andamento.");
            int source = (int)SourceType;
            bool pc = SourceType == AudioSourceType.SystemOutput || SourceType == AudioSourceType.MicrophoneAndSystemOutput;
            rate = SampleRate;
            alignment = Channels * 2;
            failed = 0;
            framesWritten = 0;
            Duration = TimeSpan.Zero;
            int sourceCount = 0;
            try
            {
                if (AudioSourceSelection.UsesMicrophone(source))
                {
                    microphoneEffects = new MicrophoneEffectsProcessor(rate, Channels, Effects.CaptureParameters());
                    Input(InputDevice(MicrophoneEndpointId, SelectedMicrophoneId), sourceCount++, true);
                }
                if (pc)
                    Capture(new WasapiLoopbackRecorder(SystemAudioDeviceId, rate, Channels), sourceCount++);
                if (AudioSourceSelection.UsesApplications(source))
                {
                    string system = SystemAudioDeviceId;
                    int sampleRate = rate, channels = Channels;
                    applications = new ApplicationAudioCapture(AudioSourceSelection.CopyTargets(ApplicationTargets, ApplicationTarget), rate, Channels,
                        ApplicationFallback, new ApplicationAudioCatalog(),
                        target => new WasapiLoopbackRecorder(target.ProcessId, sampleRate, channels),
                        () => new WasapiLoopbackRecorder(system, sampleRate, channels));
                    Capture(applications, sourceCount++);
                }
                if (pc && LineInDeviceId >= 0)
                    Input(InputDevice(LineInEndpointId, LineInDeviceId), sourceCount++, false);
                mixer = new PcmMixer(rate, Channels, sourceCount);
                writer = FormatType == AudioFormatType.MP3
                    ? (IAudioRecordingWriter)new Mp3Writer(path, rate, Channels, Mp3BitrateKbps)
                    : new WaveFileWriter(path, rate, Channels);
                OutputFilePath = writer.FilePath;
                State = RecordingState.Recording;
                foreach (var capture in captures) capture.Start();
            }
            catch
            {
                State = RecordingState.Stopped;
                try { Release(); } catch (Exception) { }
                if (writer != null)
                {
                    try { writer.Close(); File.Delete(writer.FilePath); } catch (Exception) { }
                    writer = null;
                }
                throw;
            }
        }

        /// <summary>A waveIn device as a capture; only the microphone goes through the effects.</summary>
        private void Input(int device, int source, bool microphone)
        {
            var input = new PreviewMicrophoneInput(device, rate, Channels);
            captures.Add(input);
            input.DataAvailable += (bytes, count) => Receive(source, bytes, count, microphone);
            input.Failed += Fail;
        }

        private void Capture(IAudioCapture capture, int source)
        {
            captures.Add(capture);
            capture.DataAvailable += (bytes, count) => Receive(source, bytes, count, false);
            capture.Failed += Fail;
        }

        /// <summary>While paused, or after a failure, blocks are dropped.</summary>
        private void Receive(int source, byte[] bytes, int count, bool microphone)
        {
            try
            {
                lock (sync)
                {
                    if (State != RecordingState.Recording || failed != 0) return;
                    var block = new byte[count];
                    Buffer.BlockCopy(bytes, 0, block, 0, count);
                    if (microphone) microphoneEffects.Process(block, 0, count, Effects.CaptureParameters());
                    mixer.Add(block, source, Write);
                }
            }
            catch (Exception error) { Fail(error); }
        }

        private void Write(byte[] block)
        {
            writer.WriteSamples(block, 0, block.Length);
            framesWritten += block.Length / alignment;
            int peak = 0;
            for (int i = 0; i + 1 < block.Length; i += 2) peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(block, i)));
            var handler = PeakLevelChanged;
            if (handler != null) handler(this, peak / 32768f);
        }

        private void Fail(Exception error)
        {
            if (Interlocked.Exchange(ref failed, 1) != 0) return;
            var handler = RecordingFailed;
            if (handler != null) handler(error);
        }

        /// <summary>
        /// Everything captured until now is written and the sources are lined up again, so the
        /// audio after Resume follows on without the paused time.
        /// </summary>
        public void PauseRecording()
        {
            if (State != RecordingState.Recording) return;
            var capture = applications;
            if (capture != null) capture.Flush();
            lock (sync)
            {
                State = RecordingState.Paused;
                if (failed == 0) mixer.Flush(Write);
            }
        }

        public void ResumeRecording()
        {
            if (State != RecordingState.Paused) return;
            var capture = applications;
            if (capture != null) capture.ResetAfterPause();
            lock (sync) State = RecordingState.Recording;
        }

        /// <summary>
        /// Stops the captures, writes what the mixer holds and closes the file. A capture that
        /// fails to close does not keep the file open; its error is thrown afterwards.
        /// </summary>
        public void StopRecording()
        {
            if (State == RecordingState.Stopped) return;
            Exception error = null;
            try
            {
                var capture = applications;
                if (capture != null && State == RecordingState.Recording) capture.Flush();
                Release();
            }
            catch (Exception exception) { error = exception; }
            try
            {
                lock (sync)
                {
                    State = RecordingState.Stopped;
                    try { if (failed == 0) mixer.Flush(Write); }
                    finally { writer.Close(); }
                }
            }
            finally
            {
                writer = null;
                mixer = null;
                UpdateDuration();
            }
            if (error != null) throw error;
        }

        private void Release()
        {
            applications = null;
            Exception error = null;
            foreach (var capture in captures)
            {
                try { capture.Dispose(); }
                catch (Exception exception) { if (error == null) error = exception; }
            }
            captures.Clear();
            if (error != null) throw error;
        }

        public void UpdateDuration()
        {
            lock (sync) if (rate > 0) Duration = TimeSpan.FromTicks(framesWritten * TimeSpan.TicksPerSecond / rate);
        }

        public void Dispose()
        {
            try { StopRecording(); }
            catch (Exception) { }
        }
    }

    /// <summary>16-bit PCM in a RIFF/WAVE file; the sizes in the header are written on Close.</summary>
    internal sealed class WaveFileWriter : IAudioRecordingWriter
    {
        private readonly FileStream stream;
        private readonly BinaryWriter output;
        private bool closed;

        public string FilePath { get; private set; }

        internal WaveFileWriter(string path, int sampleRate, int channels)
        {
            FilePath = Path.GetFullPath(path);
            stream = new FileStream(FilePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            output = new BinaryWriter(stream);
            output.Write(new[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
            output.Write(0);
            output.Write(new[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E', (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
            output.Write(16);
            output.Write((short)1);
            output.Write((short)channels);
            output.Write(sampleRate);
            output.Write(sampleRate * channels * 2);
            output.Write((short)(channels * 2));
            output.Write((short)16);
            output.Write(new[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
            output.Write(0);
        }

        public void WriteSamples(byte[] buffer, int offset, int count)
        {
            if (closed) throw new ObjectDisposedException("WaveFileWriter");
            output.Write(buffer, offset, count);
        }

        public void Close()
        {
            if (closed) return;
            closed = true;
            try
            {
                // RIFF size is the file less its first 8 bytes; data size is the file less the
                // 44-byte header.
                long length = stream.Length;
                stream.Position = 4;
                output.Write((uint)(length - 8));
                stream.Position = 40;
                output.Write((uint)(length - 44));
            }
            finally { output.Close(); }
        }

        public void Dispose() { Close(); }
    }
}
