/*
 * Encodes 16-bit PCM into an MP3 file through a Media Foundation sink writer that runs on its own
 * background thread. It also mixes up to three 16-bit PCM sources into one stream. The constructor
 * starts the worker and blocks until the worker reports that the encoder opened or failed.
 * WriteSamples copies each block into a bounded queue that the worker drains, stamping every
 * sample with a time taken from the running frame count. Close completes the queue so the worker
 * finalizes the file, waits for it, and rethrows any stored worker exception. PcmMixer buffers
 * bytes per source and emits only what every source can supply, scaled by a gain and clamped to 16
 * bits.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace GravadorDeAudio.Audio
{
    /// <summary>Codifica PCM em MP3 por Media Foundation.</summary>
    public sealed class Mp3Writer : IAudioRecordingWriter
    {
        private readonly Thread worker;
        /// <summary>
        /// The queue holds at most 100 blocks. If the encoder stalls, WriteSamples fails after its
        /// 100 ms wait instead of letting memory grow without limit.
        /// </summary>
        private readonly BlockingCollection<byte[]> queue = new BlockingCollection<byte[]>(100);
        /// <summary>
        /// The worker sets this after the encoder opens and again in its finally block, so the
        /// constructor wakes on success and on failure alike.
        /// </summary>
        private readonly ManualResetEvent ready = new ManualResetEvent(false);
        private readonly int sampleRate;
        private readonly int channels;
        private readonly int bitrateKbps;
        public string FilePath { get; private set; }
        /// <summary>
        /// Holds the exception from the worker thread. The constructor, WriteSamples and Close read
        /// it to report encoder errors on the caller's thread.
        /// </summary>
        private volatile Exception failure;
        private volatile bool closed;

        public Mp3Writer(string path, int sampleRate = 44100, int channels = 2, int bitrateKbps = 192)
        {
            // Only these sample rates are accepted. OpenEncoder later also requires the system to
            // offer a matching MP3 output type.
            if (sampleRate != 32000 && sampleRate != 44100 && sampleRate != 48000) throw new ArgumentOutOfRangeException("sampleRate");
            if (channels != 1 && channels != 2) throw new ArgumentOutOfRangeException("channels");
            // OpenEncoder compares these values as bytes per second, so 192 kbps must match an
            // output type of 24000 bytes per second.
            int[] allowed = { 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
            if (Array.IndexOf(allowed, bitrateKbps) < 0) throw new ArgumentOutOfRangeException("bitrateKbps");
            FilePath = Path.GetFullPath(path);
            // Creating the folder here lets the sink writer create the file later on the worker
            // thread.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            this.sampleRate = sampleRate;
            this.channels = channels;
            this.bitrateKbps = bitrateKbps;
            worker = new Thread(Encode) { IsBackground = true, Name = "Codificador MP3" };
            worker.SetApartmentState(ApartmentState.MTA);
            worker.Start();
            // On timeout the queue is completed, so if the worker opens late its consuming loop
            // ends at once and finalizes. Setting closed makes later calls throw.
            if (!ready.WaitOne(TimeSpan.FromSeconds(10)))
            {
                closed = true;
                queue.CompleteAdding();
                throw new TimeoutException("O codificador MP3 demorou para iniciar. Tente WAV.");
            }
            // A failure means ready was set from the worker's finally block, so the worker is
            // ending. Join waits for it before the event and the queue are disposed.
            if (failure != null)
            {
                worker.Join();
                ready.Close();
                queue.Dispose();
                throw new InvalidOperationException("Não foi possível iniciar o MP3. É necessário Windows 8 ou superior com os recursos de mídia instalados. " + failure.Message, failure);
            }
        }

        public void WriteSamples(byte[] buffer, int offset, int count)
        {
            if (closed) throw new ObjectDisposedException("Mp3Writer");
            if (failure != null) throw new IOException("A codificação MP3 foi interrompida.", failure);
            // An empty block is ignored, but only after the closed and failure checks have run.
            if (count == 0) return;
            // Blocks must hold whole frames of 2 bytes per sample per channel (4 bytes in stereo),
            // because the worker turns byte counts into frame counts for timestamps.
            if (count % (channels * 2) != 0) throw new ArgumentException("O bloco deve conter quadros PCM completos.");
            // The caller's buffer is copied because the worker reads the data later on another
            // thread.
            byte[] copy = new byte[count];
            Buffer.BlockCopy(buffer, offset, copy, 0, count);
            // Waits at most 100 ms for room. A full queue throws rather than blocking the
            // capturing thread indefinitely.
            if (!queue.TryAdd(copy, 100)) throw new IOException("O codificador MP3 não está acompanhando a gravação. O arquivo parcial será preservado.");
        }
        /// <summary>
        /// Here count means 16-bit samples, not bytes or frames. Copying starts at index 0, and the
        /// same frame check applies to the resulting byte count.
        /// </summary>
        public void WriteSamples(short[] samples, int count)
        {
            byte[] bytes = new byte[count * 2];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            WriteSamples(bytes, 0, bytes.Length);
        }

        private void Encode()
        {
            // The encoding loop runs inside an AudioThreadPriority scope that is disposed when the
            // loop ends or throws.
            using (new AudioThreadPriority("Audio")) { EncodeWithPriority(); }
        }
        private void EncodeWithPriority()
        {
            // These flags record which of COM and Media Foundation were started, so the finally
            // block shuts down only those.
            bool com = false, mf = false;
            IMFSinkWriter writer = null;
            try
            {
                MediaFoundationNative.Check(MediaFoundationNative.CoInitializeEx(IntPtr.Zero, 0));
                com = true;
                MediaFoundationNative.Check(MediaFoundationNative.MFStartup(0x20070, 0));
                mf = true;
                int stream;
                writer = OpenEncoder(out stream);
                // Signalled only once the encoder is open, so the constructor can report a setup
                // failure before any audio is accepted.
                ready.Set();
                long framesWritten = 0;
                // Blocks while the queue is empty. The loop ends only after CompleteAdding has
                // been called and every queued block has been encoded.
                foreach (byte[] bytes in queue.GetConsumingEnumerable())
                {
                    IMFMediaBuffer mediaBuffer = null;
                    IMFSample sample = null;
                    try
                    {
                        MediaFoundationNative.Check(MediaFoundationNative.MFCreateMemoryBuffer(bytes.Length, out mediaBuffer));
                        IntPtr pointer;
                        int maximum, current;
                        MediaFoundationNative.Check(mediaBuffer.Lock(out pointer, out maximum, out current));
                        // Unlocking in finally keeps the buffer from staying locked if the copy
                        // throws.
                        try { Marshal.Copy(bytes, 0, pointer, bytes.Length); }
                        finally { MediaFoundationNative.Check(mediaBuffer.Unlock()); }
                        // The buffer's valid length must be set, or the sample would carry no
                        // data.
                        MediaFoundationNative.Check(mediaBuffer.SetCurrentLength(bytes.Length));
                        MediaFoundationNative.Check(MediaFoundationNative.MFCreateSample(out sample));
                        MediaFoundationNative.Check(sample.AddBuffer(mediaBuffer));
                        // Times are in 100-nanosecond units and are derived from the total frame
                        // count, so rounding never accumulates. At 44100 Hz, a first block of 4410
                        // frames (17640 stereo bytes) runs from 0 to 1000000, which is 0.1 s.
                        long start = framesWritten * 10000000L / sampleRate;
                        framesWritten += bytes.Length / (channels * 2);
                        long end = framesWritten * 10000000L / sampleRate;
                        MediaFoundationNative.Check(sample.SetSampleTime(start));
                        // The duration is the difference of the two rounded times, so consecutive
                        // samples abut exactly.
                        MediaFoundationNative.Check(sample.SetSampleDuration(end - start));
                        MediaFoundationNative.Check(writer.WriteSample(stream, sample));
                    }
                    finally { MediaFoundationNative.Release(sample); MediaFoundationNative.Release(mediaBuffer); }
                }
                // Reached only after the queue is completed and drained, so every accepted block
                // is written before the file is finalized.
                MediaFoundationNative.Check(writer.FinalizeWriting());
            }
            catch (Exception ex) { failure = ex; }
            finally
            {
                MediaFoundationNative.Release(writer);
                if (mf) MediaFoundationNative.MFShutdown();
                if (com) MediaFoundationNative.CoUninitialize();
                // Setting ready again wakes the constructor when OpenEncoder failed before the
                // first Set.
                ready.Set();
            }
        }

        /// <summary>
        /// Chooses the system-offered MP3 type whose rate, channel count and byte rate all equal
        /// the settings. It then opens a sink writer on FilePath with a 16-bit PCM input of the
        /// same rate and channels, starts writing, and returns the writer with its stream index.
        /// </summary>
        private IMFSinkWriter OpenEncoder(out int stream)
        {
            IMFCollection available = null;
            IMFMediaType output = null, input = null;
            IMFAttributes attributes = null;
            IMFSinkWriter writer = null;
            try
            {
                Guid subtype = MediaFoundationNative.Mp3;
                // Asks Media Foundation for the MP3 output types it can produce. The list is
                // searched below for an exact match.
                MediaFoundationNative.Check(MediaFoundationNative.MFTranscodeGetAudioOutputAvailableTypes(ref subtype, 63, IntPtr.Zero, out available));
                int count;
                MediaFoundationNative.Check(available.GetElementCount(out count));
                for (int i = 0; i < count; i++)
                {
                    object element = null;
                    try
                    {
                        MediaFoundationNative.Check(available.GetElement(i, out element));
                        IMFAttributes candidate = (IMFAttributes)element;
                        // bitrateKbps * 125 converts kilobits to bytes per second: 128 kbps gives
                        // 16000.
                        if (MediaFoundationNative.Get(candidate, MediaFoundationNative.SampleRate) == sampleRate
                            && MediaFoundationNative.Get(candidate, MediaFoundationNative.Channels) == channels
                            && MediaFoundationNative.Get(candidate, MediaFoundationNative.BytesPerSecond) == bitrateKbps * 125)
                        {
                            output = (IMFMediaType)element;
                            // Clearing element hands the object to output, so the per-iteration
                            // finally does not release it.
                            element = null;
                            break;
                        }
                    }
                    finally { MediaFoundationNative.Release(element); }
                }
                // With no exact match the setup fails here, and the message is surfaced by the
                // constructor.
                if (output == null) throw new NotSupportedException("O Windows não oferece MP3 em " + sampleRate + " Hz, " + channels + " canal(is) e " + bitrateKbps + " kbps. Escolha outra combinação nas configurações.");
                MediaFoundationNative.Check(MediaFoundationNative.MFCreateAttributes(out attributes, 1));
                // Throttling is disabled so that WriteSample calls are not held back by the sink
                // writer.
                MediaFoundationNative.Set(attributes, MediaFoundationNative.DisableThrottling, 1);
                MediaFoundationNative.Check(MediaFoundationNative.MFCreateSinkWriterFromURL(FilePath, IntPtr.Zero, attributes, out writer));
                MediaFoundationNative.Check(writer.AddStream(output, out stream));
                MediaFoundationNative.Check(MediaFoundationNative.MFCreateMediaType(out input));
                IMFAttributes inputAttributes = (IMFAttributes)input;
                MediaFoundationNative.Set(inputAttributes, MediaFoundationNative.MajorType, MediaFoundationNative.Audio);
                MediaFoundationNative.Set(inputAttributes, MediaFoundationNative.Subtype, MediaFoundationNative.Pcm);
                MediaFoundationNative.Set(inputAttributes, MediaFoundationNative.SampleRate, sampleRate);
                MediaFoundationNative.Set(inputAttributes, MediaFoundationNative.Channels, channels);
                MediaFoundationNative.Set(inputAttributes, MediaFoundationNative.BitsPerSample, 16);
                // For 16-bit PCM a frame is channels × 2 bytes, e.g. 4 bytes in stereo, giving
                // 44100 × 4 = 176400 bytes per second.
                MediaFoundationNative.Set(inputAttributes, MediaFoundationNative.BlockAlignment, channels * 2);
                MediaFoundationNative.Set(inputAttributes, MediaFoundationNative.BytesPerSecond, sampleRate * channels * 2);
                // The input is PCM and the stream is MP3, so the sink writer places an encoder
                // between them.
                MediaFoundationNative.Check(writer.SetInputMediaType(stream, input, null));
                MediaFoundationNative.Check(writer.BeginWriting());
                IMFSinkWriter result = writer;
                // Nulling the local hands ownership to the caller. On failure, finally releases
                // the partly built writer along with the temporaries.
                writer = null;
                return result;
            }
            finally
            {
                MediaFoundationNative.Release(writer);
                MediaFoundationNative.Release(attributes);
                MediaFoundationNative.Release(input);
                MediaFoundationNative.Release(output);
                MediaFoundationNative.Release(available);
            }
        }

        public void Close()
        {
            // Repeated calls return at once, so Dispose after Close does nothing.
            if (closed) return;
            closed = true;
            // Completing the queue lets the worker drain what remains and finalize the file.
            queue.CompleteAdding();
            // On timeout the event and the queue are left undisposed, because the worker may still
            // be using them.
            if (!worker.Join(TimeSpan.FromSeconds(10)))
                throw new TimeoutException("O Windows ainda não terminou de finalizar o MP3. O arquivo permanece em " + FilePath);
            ready.Close();
            queue.Dispose();
            // A worker failure surfaces here only after the event and queue are released.
            if (failure != null) throw new IOException("Não foi possível concluir o MP3. O arquivo parcial foi preservado em " + FilePath + ". " + failure.Message, failure);
        }
        public void Dispose() { Close(); }
    }

    /// <summary>Soma fontes com 16 bits preservando o número de bytes necessário para manter o sincronismo.</summary>
    internal sealed class PcmMixer
    {
        /// <summary>
        /// A FIFO of byte blocks for one source. Count is the number of unread bytes across all
        /// blocks, and offset is how far the front block has been consumed.
        /// </summary>
        private sealed class Samples
        {
            private readonly System.Collections.Generic.Queue<byte[]> blocks = new System.Collections.Generic.Queue<byte[]>();
            private int offset;
            public int Count;

            public void Add(byte[] bytes)
            {
                blocks.Enqueue(bytes);
                Count += bytes.Length;
            }
            /// <summary>
            /// Always returns count bytes. If fewer are buffered, the tail stays zero, which is how
            /// Flush pads shorter sources with silence.
            /// </summary>
            public byte[] Read(int count)
            {
                byte[] result = new byte[count];
                int copied = 0;
                while (copied < count && blocks.Count > 0)
                {
                    byte[] current = blocks.Peek();
                    int available = Math.Min(count - copied, current.Length - offset);
                    Buffer.BlockCopy(current, offset, result, copied, available);
                    offset += available; copied += available; Count -= available;
                    // A fully read front block is dropped and reading restarts at offset 0 of the
                    // next block.
                    if (offset == current.Length) { blocks.Dequeue(); offset = 0; }
                }
                return result;
            }
        }
        private readonly Samples[] sources;
        private readonly float gain;
        private readonly int blockAlignment;
        /// <summary>
        /// Five seconds of audio per source: at 44100 Hz stereo, 44100 × 4 × 5 = 882000 bytes.
        /// </summary>
        private readonly int maximum;
        public PcmMixer(int sampleRate, int channels) : this(sampleRate, channels, 2) { }
        public PcmMixer(int sampleRate, int channels, int sourceCount)
        {
            if (sourceCount < 1 || sourceCount > 3) throw new ArgumentOutOfRangeException("sourceCount");
            blockAlignment = channels * 2; maximum = sampleRate * blockAlignment * 5;
            sources = new Samples[sourceCount];
            for (int i = 0; i < sources.Length; i++) sources[i] = new Samples();
            // The gain reduces the sum to limit clipping. Two sources get 0.707, three get about
            // 0.577, and one gets 1.
            gain = sourceCount == 2 ? 0.707f : (float)(1.0 / Math.Sqrt(sourceCount));
        }

        /// <summary>
        /// A microphone block goes to source 0 and any other block to source 1.
        /// </summary>
        public void Add(byte[] bytes, bool microphone, Action<byte[]> write) { Add(bytes, microphone ? 0 : 1, write); }
        public void Add(byte[] bytes, int source, Action<byte[]> write)
        {
            if (source < 0 || source >= sources.Length) throw new ArgumentOutOfRangeException("source");
            if (bytes.Length % blockAlignment != 0) throw new ArgumentException("Bloco PCM incompleto.");
            // A zero-length block passes the alignment check and is ignored here.
            if (bytes.Length == 0) return;
            sources[source].Add(bytes);
            // Only bytes present in every source can be mixed. With 8000 bytes buffered on one
            // source and 4000 on the other, 4000 are drained and 4000 stay queued.
            int minimum = int.MaxValue;
            foreach (Samples current in sources)
            {
                // If one source keeps arriving while another stops, its backlog passes five
                // seconds and this throws.
                if (current.Count > maximum) throw new IOException("Uma das fontes de áudio deixou de acompanhar a gravação.");
                minimum = Math.Min(minimum, current.Count);
            }
            Drain(minimum, write);
        }
        /// <summary>
        /// Drains up to the longest backlog, so audio still waiting on a silent source is written
        /// with zeros for the missing parts.
        /// </summary>
        public void Flush(Action<byte[]> write)
        {
            int count = 0;
            foreach (Samples current in sources) count = Math.Max(count, current.Count);
            Drain(count, write);
        }
        private void Drain(int count, Action<byte[]> write)
        {
            while (count > 0)
            {
                // Each chunk is at most 16384 bytes, rounded down to a whole frame so samples from
                // all sources stay aligned.
                int n = Math.Min(count, 16384 / blockAlignment * blockAlignment);
                byte[][] buffers = new byte[sources.Length][];
                for (int i = 0; i < sources.Length; i++) buffers[i] = sources[i].Read(n);
                byte[] result = new byte[n];
                for (int i = 0; i < n; i += 2)
                {
                    float sum = 0;
                    foreach (byte[] buffer in buffers) sum += BitConverter.ToInt16(buffer, i) * gain;
                    // The sum is truncated toward zero, clamped to the 16-bit range, and written
                    // low byte first.
                    int value = (int)sum; value = Math.Max(short.MinValue, Math.Min(short.MaxValue, value));
                    result[i] = (byte)(value & 0xff); result[i + 1] = (byte)((value >> 8) & 0xff);
                }
                write(result); count -= n;
            }
        }
    }
}
