/*
 * Runs a live monitor. Each captured byte buffer is copied and posted to a work queue, which
 * applies the effects and the preview volume and writes the result to an output device. A
 * generation counter tags each session's handlers so that callbacks from an earlier session are
 * ignored. One lock guards the active flag, volume and device fields.
 */
using System;

namespace GravadorDeAudio.Audio
{
    internal sealed class PreviewMicrophoneInput : IPreviewInput, IAudioCapture
    {
        public event Action<byte[], int> DataAvailable;
        public event Action<Exception> Failed;
        public PreviewMicrophoneInput(int device, int rate, int channels)
        {
            recorder = new WaveInRecorder(device, rate, channels, 30);
            // Each event is read into a local before the null check, so a concurrent unsubscribe
            // cannot cause a null call.
            recorder.DataAvailable += (b, count) => {
                Action<byte[], int> callback = DataAvailable;
                if (callback != null) callback(b, count);
            };
            recorder.RecordingFailed += e => { Action<Exception> callback = Failed;
                if (callback != null) callback(e); };
        }
        public void Start() { recorder.Start(); }
        public void Dispose() { recorder.Dispose(); }

        readonly WaveInRecorder recorder;
    }

    // Captures microphone audio, applies the voice effects and the preview
    // Volume, and plays it immediately. The effects run on a work queue.
    // Stop() closes the capture, completes the queue and closes the
    // playback device before returning.
    internal sealed partial class MicrophonePreview : IEffectsPreview
    {
        public event Action<Exception> Failed;
        public bool IsActive { get { lock (sync) return active; } }
        public float Volume
        {
            get { lock (sync) return volume; }
            set { lock (sync) volume = Math.Max(0, Math.Min(1, value)); }
        }
        public MicrophonePreview(AudioEffects values, int microphone, int rate, int channelCount)
            : this(values, microphone, rate, channelCount, "") { }

        internal MicrophonePreview(AudioEffects values, int microphone, int rate, int channelCount,
            Func<int, int, int, IPreviewInput> inputFactory, Func<int, int, IPreviewOutput> outputFactory)
        {
            settings = values;
            device = microphone;
            sampleRate = rate;
            channels = channelCount;
            createInput = inputFactory;
            createOutput = outputFactory;
        }

        public void Start()
        {
            if (IsActive) return;
            // A session that a failure ended without Stop still holds its devices and queue.
            Stop();
            try
            {
                processing = new MicrophoneEffectsProcessor(
                    sampleRate, channels, settings.CaptureParameters());
                // The handlers below capture this generation, so late callbacks from a stopped
                // session are dropped.
                int current = ++generation;
                // The output and the queue are created before the input, so the first captured
                // buffer already has a destination.
                output = createOutput(sampleRate, channels);
                outputFailure = error => OnFailure(error, current);
                output.Failed += outputFailure;
                // The size equals one second of 16-bit audio in this format, 192000 bytes for
                // 48000 Hz stereo.
                work = new AudioWorkQueue("Efeitos da pré-escuta",
                    sampleRate * channels * 2,
                    error => OnFailure(error, current));
                input = createInput(device, sampleRate, channels);
                inputData = (bytes, count) => OnData(bytes, count, current);
                inputFailure = error => OnFailure(error, current);
                input.DataAvailable += inputData;
                input.Failed += inputFailure;
                // active is set before input.Start, so OnData does not discard the first buffers.
                lock (sync) active = true;
                input.Start();
            }
            catch
            {
                // Releases whatever was created before the exception, then rethrows it.
                Stop();
                throw;
            }
        }

        void OnData(byte[] bytes, int count, int current)
        {
            try
            {
                lock (sync)
                {
                    if (!active || current != generation) return;
                    // Copies the data so the posted work owns its own array, separate from the
                    // capture buffer.
                    byte[] heard = new byte[count];
                    Buffer.BlockCopy(bytes, 0, heard, 0, count);
                    // The session's objects and parameters are captured under the lock, so the
                    // work item keeps them after Stop clears the fields.
                    var dsp = processing;
                    var destination = output;
                    var values = settings.CaptureParameters();
                    work.Post(() => {
                        float level;
                        lock (sync)
                        {
                            // Rechecked because the item can run after Stop or after a newer
                            // Start.
                            if (!active || current != generation) return;
                            level = volume;
                        }
                        dsp.Process(heard, 0, count, values);
                        // Volume is applied last, exactly once per sample, on the copy only.
                        for (int i = 0; i + 1 < count; i += 2)
                        {
                            // Samples are little-endian. Volume is at most 1, so the product fits
                            // a short: 1000 at volume 0.35 becomes 350. A trailing odd byte is
                            // left unchanged.
                            short scaled = (short)(BitConverter.ToInt16(heard, i) * level);
                            heard[i] = (byte)scaled;
                            heard[i + 1] = (byte)(scaled >> 8);
                        }
                        destination.Write(heard);
                    }, count);
                }
            }
            catch (Exception error) { OnFailure(error, current); }
        }

        void OnFailure(Exception error, int current)
        {
            // Only the first failure of the current session is reported. It clears active but
            // leaves the devices for Stop or the next Start to release; the callback runs outside
            // the lock.
            lock (sync) { if (!active || current != generation) return; active = false; }
            Action<Exception> callback = Failed;
            if (callback != null) callback(error);
        }

        public void Stop()
        {
            IPreviewInput capture;
            IPreviewOutput destination;
            AudioWorkQueue queue;
            // Fields are swapped out under the lock and released outside it, so other threads see
            // the session as ended at once.
            lock (sync)
            {
                active = false;
                capture = input; input = null;
                destination = output; output = null;
                queue = work; work = null;
            }
            // Nested finally blocks complete the queue and dispose the output even if input
            // disposal throws. The input goes first so no new work is posted, and the output is
            // released last.
            try
            {
                if (capture != null)
                {
                    capture.DataAvailable -= inputData;
                    capture.Failed -= inputFailure; capture.Dispose();
                }
            }
            finally
            {
                try
                {
                    if (queue != null) queue.Complete();
                }
                finally
                {
                    if (destination != null) { destination.Failed -= outputFailure; destination.Dispose(); }
                }
            }
        }

        public void Dispose() { Stop(); }

        readonly AudioEffects settings;
        readonly int device;
        readonly int sampleRate;
        readonly int channels;
        readonly Func<int, int, int, IPreviewInput> createInput;
        readonly Func<int, int, IPreviewOutput> createOutput;
        IPreviewInput input;
        IPreviewOutput output;
        MicrophoneEffectsProcessor processing;
        AudioWorkQueue work;
        int generation;
        /// <summary>
        /// Kept so Stop can unsubscribe the same delegate instances.
        /// </summary>
        Action<byte[], int> inputData;
        Action<Exception> inputFailure;
        Action<Exception> outputFailure;
        bool active;
        readonly object sync = new object();
        /// <summary>
        /// Clamped to 0..1 by the setter and read once by each work item.
        /// </summary>
        float volume = 0.35F;
    }
}
