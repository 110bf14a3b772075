/*
 * Captures and plays 16-bit PCM through the Windows winmm wave API, and also holds the packet
 * timing rule used by WASAPI loopback capture. WaveInRecorder opens an input device and hands it
 * eight pinned buffers. A background thread takes the buffers back in queue order, copies each
 * into a fresh array for DataAvailable, and re-queues it. WaveOutPreview works the other way:
 * callers queue arrays, and its own worker copies them into unmanaged blocks for the default
 * output device. Each class's driver signals an AutoResetEvent (CALLBACK_EVENT) that its thread
 * waits on. A recorder must be constructed, then Start, Stop and Close; a preview is usable as
 * soon as its constructor returns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace GravadorDeAudio.Audio
{
    /// <summary>
    /// Chooses the frame position where each loopback packet starts. A packet that continues the
    /// previous one without a gap goes right after the frames already delivered, so small timestamp
    /// jitter never inserts or drops samples.
    /// </summary>
    internal sealed class LoopbackPacketTimeline
    {
        private readonly int rate;
        /// <summary>
        /// Device timestamp, in frames, just past the end of the last packet; it is only meaningful
        /// while hasPrevious is true.
        /// </summary>
        private long previousTimestampEnd;
        private bool hasPrevious;
        internal LoopbackPacketTimeline(int sampleRate) { rate = sampleRate; }
        /// <summary>
        /// After silence has been inserted for an idle period, the next packet must not count as
        /// continuous with the one before the gap.
        /// </summary>
        internal void IdleSilenceEmitted() { hasPrevious = false; }
        /// <summary>
        /// Returns the start frame for a packet, given its device timestamp, the count of frames
        /// already delivered, its length and its flags. The instance state carries over from one
        /// call to the next, so packets must be passed in arrival order.
        /// </summary>
        internal long PacketStart(long timestampFrame, long delivered, uint frames, uint flags)
        {
            // Continuous means there was a previous packet, neither flag bit 0x1 nor 0x4 is set,
            // and the timestamp is within rate/500 frames (2 ms, at least 1) of the previous end.
            // At 48000 Hz the tolerance is 96 frames: if the previous end is 1000, a timestamp of
            // 1050 is continuous but 1100 is not.
            bool continuous = hasPrevious && (flags & 0x5u) == 0 && Math.Abs(timestampFrame - previousTimestampEnd) <= Math.Max(1, rate / 500);
            previousTimestampEnd = timestampFrame + frames;
            // The next packet may chain onto this one only when bit 0x4 is clear, and only if this
            // packet was itself continuous or its timestamp end has reached the delivered count.
            hasPrevious = (flags & 0x4u) == 0 && (continuous || previousTimestampEnd >= delivered);
            // With bit 0x4 set the timestamp is not used at all; the packet is placed at the
            // delivered position, just as a continuous one is.
            if ((flags & 0x4u) != 0 || continuous) return delivered;
            return WasapiLoopbackRecorder.NormalizePacketFrame(timestampFrame, delivered, rate, flags);
        }
    }

    public class AudioDevice
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string EndpointId { get; set; }
        public bool Available { get; set; }
        /// <summary>
        /// New devices start with an empty endpoint id and marked available; GetDevices sets the id
        /// only for enumerated hardware, not for the default entry.
        /// </summary>
        public AudioDevice() { EndpointId = ""; Available = true; }
        public override string ToString() { return Name; }
    }

    public class WaveInRecorder : IDisposable
    {
        private IntPtr hWaveIn = IntPtr.Zero;
        private readonly AutoResetEvent completed = new AutoResetEvent(false);
        /// <summary>
        /// Headers live in unmanaged memory that the driver writes to. buffers keeps the matching
        /// data arrays pinned, so lpData stays valid until Close frees them.
        /// </summary>
        private List<IntPtr> headers = new List<IntPtr>();
        private List<GCHandle> buffers = new List<GCHandle>();
        public event AudioDataDelegate DataAvailable;
        public event Action<Exception> RecordingFailed;
        private Thread captureThread;
        /// <summary>
        /// Index of the header the capture loop waits on next; buffers come back in the order they
        /// were queued, so the loop walks them round-robin.
        /// </summary>
        private int nextHeader;
        /// <summary>
        /// Nonzero once Close has finished; Start refuses to run after that.
        /// </summary>
        private int disposed;
        private volatile bool isRecording;
        public int SampleRate { get; private set; }
        public int Channels { get; private set; }
        private int bufferSize;

        public delegate void AudioDataDelegate(byte[] buffer, int length);

        /// <summary>
        /// Opens the device in 16-bit PCM and queues eight buffers right away. The device does not
        /// start filling them until Start calls waveInStart. A deviceId of -1 picks the system
        /// default input.
        /// </summary>
        public WaveInRecorder(int deviceId = -1, int sampleRate = 44100, int channels = 2, int bufferMilliseconds = 20)
        {
            SampleRate = sampleRate;
            Channels = channels;
            // The buffer length is clamped to 10–1000 ms of frames, times 2 bytes per sample per
            // channel. With 44100 Hz, 20 ms and 2 channels that is 882 frames × 4 = 3528 bytes.
            bufferSize = Math.Max(1, sampleRate * Math.Max(10, Math.Min(1000, bufferMilliseconds)) / 1000) * channels * 2;
            NativeMethods.WAVEFORMATEX format = new NativeMethods.WAVEFORMATEX();
            format.wFormatTag = 1;
            format.nChannels = (short)channels;
            format.nSamplesPerSec = sampleRate;
            format.wBitsPerSample = 16;
            format.nBlockAlign = (short)(format.nChannels * 2);
            format.nAvgBytesPerSec = format.nSamplesPerSec * format.nBlockAlign;
            format.cbSize = 0;

            // The driver sets the completed event whenever a buffer is returned. Only the raw
            // handle is passed, so the event must stay open until waveInClose.
            int result = NativeMethods.waveInOpen(out hWaveIn, deviceId, ref format, completed.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, NativeMethods.CALLBACK_EVENT);
            if (result != 0)
            {
                // No buffers exist yet, so only the event needs releasing before throwing.
                completed.Close();
                throw new Exception("Erro ao abrir dispositivo de gravação de áudio winmm code " + result);
            }

            try
            {
                for (int index = 0; index < 8; index++)
                {
                    byte[] bytes = new byte[bufferSize];
                    GCHandle buffer = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                    buffers.Add(buffer);
                    NativeMethods.WAVEHDR header = new NativeMethods.WAVEHDR();
                    header.lpData = buffer.AddrOfPinnedObject();
                    header.dwBufferLength = bufferSize;
                    IntPtr headerPtr = Marshal.AllocHGlobal(Marshal.SizeOf(header));
                    Marshal.StructureToPtr(header, headerPtr, false);
                    headers.Add(headerPtr);
                    Check(NativeMethods.waveInPrepareHeader(hWaveIn, headerPtr, Marshal.SizeOf(header)));
                    Check(NativeMethods.waveInAddBuffer(hWaveIn, headerPtr, Marshal.SizeOf(header)));
                }
            }
            catch
            {
                // Close stops the device and unprepares and frees whatever headers and pins were
                // already created before the failure.
                Close();
                throw;
            }
        }

        /// <summary>
        /// The list always starts with the default-device entry (ID -1), followed by each winmm
        /// input in index order.
        /// </summary>
        public static List<AudioDevice> GetDevices()
        {
            List<AudioDevice> devices = new List<AudioDevice>();
            devices.Add(new AudioDevice { ID = -1, Name = "Padrão do Windows (entrada)" });
            int numberOfDevices = NativeMethods.waveInGetNumDevs();
            for (int index = 0; index < numberOfDevices; index++)
            {
                NativeMethods.WAVEINCAPS capabilities = new NativeMethods.WAVEINCAPS();
                // Devices whose capabilities query fails are left out, so IDs can have gaps; each
                // ID is the winmm index that waveInOpen expects.
                if (NativeMethods.waveInGetDevCaps(index, ref capabilities, Marshal.SizeOf(capabilities)) == 0)
                    devices.Add(new AudioDevice { ID = index, Name = capabilities.szPname, EndpointId = GetEndpointId(index) });
            }
            return devices;
        }

        /// <summary>
        /// Reads the device's endpoint id string in two steps: one message writes the required byte
        /// size into idLength, and a second fills a buffer of that size. Any failure returns an
        /// empty string instead of throwing.
        /// </summary>
        internal static string GetEndpointId(int deviceId)
        {
            IntPtr idLength = Marshal.AllocHGlobal(IntPtr.Size);
            IntPtr id = IntPtr.Zero;
            try
            {
                Marshal.WriteIntPtr(idLength, IntPtr.Zero);
                if (NativeMethods.waveInMessage(new IntPtr(deviceId), 2066u, idLength, IntPtr.Zero) != 0) return "";
                long size = Marshal.ReadIntPtr(idLength).ToInt64();
                // Sizes under 2 bytes or over 64 KiB are rejected before allocating, so a bad size
                // cannot cause a huge allocation.
                if (size < 2 || size > 65536) return "";
                id = Marshal.AllocHGlobal(checked((int)size));
                if (NativeMethods.waveInMessage(new IntPtr(deviceId), 2065u, id, new IntPtr(size)) != 0) return "";
                return Marshal.PtrToStringUni(id) ?? "";
            }
            finally
            {
                if (id != IntPtr.Zero) Marshal.FreeHGlobal(id);
                Marshal.FreeHGlobal(idLength);
            }
        }

        /// <summary>
        /// A second call while recording does nothing; a call after Close throws.
        /// </summary>
        public void Start()
        {
            if (isRecording) return;
            if (disposed != 0) throw new ObjectDisposedException("WaveInRecorder");
            // After a Stop the reset has returned every buffer, so the round-robin restarts at
            // header 0, matching the order buffers are re-queued below.
            nextHeader = 0;
            foreach (IntPtr headerPtr in headers)
            {
                NativeMethods.WAVEHDR header = (NativeMethods.WAVEHDR)Marshal.PtrToStructure(headerPtr, typeof(NativeMethods.WAVEHDR));
                // Headers whose flag bit 16 is still set are skipped, so a buffer already queued
                // (such as the eight from the constructor) is not added twice.
                if ((header.dwFlags & 16) == 0) Check(NativeMethods.waveInAddBuffer(hWaveIn, headerPtr, Marshal.SizeOf(header)));
            }
            Check(NativeMethods.waveInStart(hWaveIn));
            isRecording = true;
            captureThread = new Thread(CaptureLoop) { IsBackground = true, Name = "Captura de microfone/entrada" };
            captureThread.Start();
        }

        /// <summary>
        /// Can be called from a DataAvailable or RecordingFailed handler: the join is skipped when
        /// running on the capture thread itself.
        /// </summary>
        public void Stop()
        {
            isRecording = false;
            // Wakes the loop from its 50 ms wait so it sees isRecording is false without waiting
            // out the timeout.
            if (disposed == 0) completed.Set();
            // If the thread does not end within 3 s, the exception is thrown before the device is
            // stopped, so the device keeps running.
            if (captureThread != null && !ReferenceEquals(captureThread, Thread.CurrentThread) && !captureThread.Join(3000)) throw new TimeoutException("A entrada de áudio ainda está sendo encerrada.");
            captureThread = null;

            if (hWaveIn != IntPtr.Zero)
            {
                // Reset returns every pending buffer to the application; Start depends on this to
                // re-queue them all.
                Check(NativeMethods.waveInStop(hWaveIn));
                Check(NativeMethods.waveInReset(hWaveIn));
            }
        }

        /// <summary>
        /// Runs at the "Pro Audio" thread priority. Any exception, including one thrown by a
        /// DataAvailable handler, ends capture and is reported through RecordingFailed on this
        /// thread.
        /// </summary>
        private void CaptureLoop()
        {
            using (new AudioThreadPriority("Pro Audio"))
            {
                try
                {
                    while (isRecording)
                {
                    // The header is read back from unmanaged memory on every pass, because the
                    // driver updates its flags and recorded length there.
                    IntPtr headerPtr = headers[nextHeader];
                    NativeMethods.WAVEHDR header = (NativeMethods.WAVEHDR)Marshal.PtrToStructure(headerPtr, typeof(NativeMethods.WAVEHDR));
                    // Until flag bit 1 is set on the expected header, the loop waits for the event
                    // or 50 ms. The timeout covers a signal that arrived before WaitOne was
                    // reached.
                    if ((header.dwFlags & 1) == 0)
                    {
                        completed.WaitOne(50);
                        continue;
                    }

                    // The data is copied out before the buffer is re-queued, because the driver
                    // may overwrite it once it is added back.
                    byte[] bytes = new byte[header.dwBytesRecorded];
                    if (bytes.Length > 0) Marshal.Copy(header.lpData, bytes, 0, bytes.Length);
                    // If Stop began during the copy, the buffer is not re-queued and the data is
                    // discarded.
                    if (!isRecording) break;
                    Check(NativeMethods.waveInAddBuffer(hWaveIn, headerPtr, Marshal.SizeOf(header)));
                    nextHeader = (nextHeader + 1) % headers.Count;
                    AudioDataDelegate handler = DataAvailable;
                    // The handler receives its own array after the buffer is already back with the
                    // driver, so it can keep the array, and a slow handler does not hold up
                    // recording.
                    if (handler != null && bytes.Length > 0) handler(bytes, bytes.Length);
                }
                }
                catch (Exception exception)
                {
                    isRecording = false;
                    Action<Exception> failedHandler = RecordingFailed;
                    if (failedHandler != null) failedHandler(exception);
                }
            }
        }

        private static void Check(int result)
        {
            if (result != 0) throw new InvalidOperationException("O dispositivo de microfone retornou o erro " + result + ". Tente outra taxa ou outro dispositivo.");
        }

        /// <summary>
        /// Stop runs first so the capture thread no longer reads the headers while they are
        /// unprepared and freed.
        /// </summary>
        public void Close()
        {
            if (disposed != 0) return;
            Stop();
            if (hWaveIn != IntPtr.Zero)
            {
                foreach (IntPtr headerPtr in headers)
                {
                    // Return codes here are ignored so that every header and pin is still released
                    // even if one call fails.
                    NativeMethods.waveInUnprepareHeader(hWaveIn, headerPtr, Marshal.SizeOf(typeof(NativeMethods.WAVEHDR)));
                    Marshal.FreeHGlobal(headerPtr);
                }
                headers.Clear();
                foreach (GCHandle buffer in buffers) if (buffer.IsAllocated) buffer.Free();
                buffers.Clear();
                NativeMethods.waveInClose(hWaveIn);
                hWaveIn = IntPtr.Zero;
            }
            // Set only after the handle is closed; a second Close or Dispose then returns at once.
            Interlocked.Exchange(ref disposed, 1);
            completed.Close();
        }

        public void Dispose()
        {
            Close();
        }

        private static class NativeMethods
        {
            public const int CALLBACK_EVENT = 0x50000;
            /// <summary>
            /// With CharSet.Auto and ExactSpelling false, the runtime binds the character-set
            /// variant that matches WAVEINCAPS's CharSet.Auto string marshalling.
            /// </summary>
            [DllImport("winmm.dll", CharSet = CharSet.Auto, ExactSpelling = false, EntryPoint = "waveInGetNumDevs")]
            public static extern int waveInGetNumDevs();
            [DllImport("winmm.dll")]
            public static extern uint waveInMessage(IntPtr device, uint message, IntPtr parameter1, IntPtr parameter2);
            [DllImport("winmm.dll", SetLastError = false, CharSet = CharSet.Auto, EntryPoint = "waveInGetDevCaps")]
            public static extern int waveInGetDevCaps(int uDeviceID, ref WAVEINCAPS pwic, int cbwic);
            [DllImport("winmm.dll")]
            public static extern int waveInOpen(out IntPtr phwi, int uDeviceID, ref WAVEFORMATEX pwfx, IntPtr dwCallback, IntPtr dwInstance, int fdwOpen);
            [DllImport("winmm.dll")]
            public static extern int waveInStart(IntPtr hwi);
            [DllImport("winmm.dll")]
            public static extern int waveInStop(IntPtr hwi);
            [DllImport("winmm.dll")]
            public static extern int waveInReset(IntPtr hwi);
            [DllImport("winmm.dll")]
            public static extern int waveInClose(IntPtr hwi);
            [DllImport("winmm.dll")]
            public static extern int waveInPrepareHeader(IntPtr hwi, IntPtr pwh, int cbwh);
            [DllImport("winmm.dll")]
            public static extern int waveInUnprepareHeader(IntPtr hwi, IntPtr pwh, int cbwh);
            [DllImport("winmm.dll")]
            public static extern int waveInAddBuffer(IntPtr hwi, IntPtr pwh, int cbwh);

            /// <summary>
            /// Pack = 2 keeps the fields at the offsets of the packed native structure, so cbSize
            /// follows wBitsPerSample with no padding.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 2)]
            public struct WAVEFORMATEX
            {
                public short wFormatTag;
                public short nChannels;
                public int nSamplesPerSec;
                public int nAvgBytesPerSec;
                public short nBlockAlign;
                public short wBitsPerSample;
                public short cbSize;
            }

            /// <summary>
            /// Contains IntPtr fields, so its size differs between 32- and 64-bit processes; every
            /// call passes Marshal.SizeOf rather than a fixed number.
            /// </summary>
            public struct WAVEHDR
            {
                public IntPtr lpData;
                public int dwBufferLength;
                public int dwBytesRecorded;
                public IntPtr dwUser;
                public int dwFlags;
                public int dwLoops;
                public IntPtr lpNext;
                public IntPtr reserved;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
            public struct WAVEINCAPS
            {
                public short wMid;
                public short wPid;
                public int vDriverVersion;
                /// <summary>
                /// The device name is marshalled as a fixed 32-character field.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
                public string szPname;
                public int dwFormats;
                public short wChannels;
                public short wReserved1;
            }
        }

    }
    /// <summary>
    /// Plays PCM to the default output for live listening. It keeps at most 4 chunks waiting and 3
    /// in the driver, so latency stays bounded and the oldest audio is dropped rather than queued
    /// without limit.
    /// </summary>
    internal sealed class WaveOutPreview : IPreviewOutput, IDisposable
    {
        private sealed class Block
        {
            /// <summary>
            /// Header and Data are unmanaged allocations owned by the worker; they are freed once
            /// the driver marks the block done, or on shutdown.
            /// </summary>
            internal IntPtr Header;
            internal IntPtr Data;
        }
        private static class Native
        {
            [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 2)]
            internal struct WAVEFORMATEX { internal short Format, Channels; internal int Rate, BytesPerSecond; internal short Alignment, Bits, Extra; }
            internal struct WAVEHDR { internal IntPtr Data; internal int Length, Recorded; internal IntPtr User; internal int Flags, Loops; internal IntPtr Next, Reserved; }
            [System.Runtime.InteropServices.DllImport("winmm.dll")] internal static extern int waveOutOpen(out IntPtr handle, int device, ref WAVEFORMATEX format, IntPtr callback, IntPtr instance, int flags);
            [System.Runtime.InteropServices.DllImport("winmm.dll")] internal static extern int waveOutPrepareHeader(IntPtr handle, IntPtr header, int size);
            [System.Runtime.InteropServices.DllImport("winmm.dll")] internal static extern int waveOutUnprepareHeader(IntPtr handle, IntPtr header, int size);
            [System.Runtime.InteropServices.DllImport("winmm.dll")] internal static extern int waveOutWrite(IntPtr handle, IntPtr header, int size);
            [System.Runtime.InteropServices.DllImport("winmm.dll")] internal static extern int waveOutReset(IntPtr handle);
            [System.Runtime.InteropServices.DllImport("winmm.dll")] internal static extern int waveOutClose(IntPtr handle);
        }
        private readonly System.Threading.Thread worker;
        private readonly System.Collections.Generic.Queue<byte[]> waiting = new System.Collections.Generic.Queue<byte[]>();
        private readonly object sync = new object();
        /// <summary>
        /// newData wakes the worker when Write queues a chunk; completed is signalled by the driver
        /// when a block finishes.
        /// </summary>
        private readonly System.Threading.AutoResetEvent newData = new System.Threading.AutoResetEvent(false);
        private readonly System.Threading.AutoResetEvent completed = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// Set by the worker once the device is open, or once the worker is ending after a failure,
        /// so the constructor never waits on a thread that has already died.
        /// </summary>
        private readonly System.Threading.ManualResetEvent ready = new System.Threading.ManualResetEvent(false);
        private readonly int sampleRate;
        private readonly int channels;
        private volatile bool stopping;
        /// <summary>
        /// Set by the worker on any failure; Write checks it and throws, so callers learn that
        /// playback stopped.
        /// </summary>
        private volatile Exception error;
        private int disposed;
        public event Action<Exception> Failed;
        public WaveOutPreview(int rate, int channelCount)
        {
            sampleRate = rate;
            channels = channelCount;
            worker = new System.Threading.Thread(Play) { Name = "Pre-escuta dos efeitos", IsBackground = true };
            worker.Start();
            // On timeout the worker is only told to stop; it finishes and frees the device on its
            // own.
            if (!ready.WaitOne(5000)) { stopping = true; newData.Set(); throw new TimeoutException("A saída da pré-escuta demorou para abrir."); }
            // An open failure is rethrown with the device error as the inner exception after the
            // worker has been shut down.
            if (error != null) { Dispose(); throw new InvalidOperationException("Não foi possível abrir a saída da pré-escuta. " + error.Message, error); }
        }
        public void Write(byte[] bytes)
        {
            if (error != null) throw new InvalidOperationException("A saída da pré-escuta foi interrompida.", error);
            lock (sync)
            {
                // Once stopping, chunks are dropped silently. Otherwise the oldest waiting chunks
                // are discarded until fewer than 4 remain: with 4 queued, a new chunk pushes out
                // the first one.
                if (stopping) return;
                while (waiting.Count >= 4) waiting.Dequeue();
                waiting.Enqueue(bytes);
            }
            newData.Set();
        }
        private static void Check(int result) { if (result != 0) throw new InvalidOperationException("O dispositivo de reprodução retornou o erro " + result + "."); }
        /// <summary>
        /// Throws if unprepare fails, leaving both allocations in place; shutdown swallows that per
        /// block.
        /// </summary>
        private static void Free(IntPtr device, Block block)
        {
            Check(Native.waveOutUnprepareHeader(device, block.Header, System.Runtime.InteropServices.Marshal.SizeOf(typeof(Native.WAVEHDR))));
            System.Runtime.InteropServices.Marshal.FreeHGlobal(block.Header);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(block.Data);
        }
        private void Play() { using (new AudioThreadPriority("Audio")) PlayWithPriority(); }
        /// <summary>
        /// The handle and all blocks belong to this thread alone; other threads only touch the
        /// waiting queue, under sync.
        /// </summary>
        private void PlayWithPriority()
        {
            IntPtr handle = IntPtr.Zero;
            System.Collections.Generic.List<Block> blocks = new System.Collections.Generic.List<Block>();
            try
            {
                Native.WAVEFORMATEX format = new Native.WAVEFORMATEX();
                format.Format = 1; format.Channels = (short)channels; format.Rate = sampleRate; format.Bits = 16;
                format.Alignment = (short)(channels * 2); format.BytesPerSecond = sampleRate * format.Alignment;
                // The device is opened on this thread so that the handle's whole life, from open
                // to close, stays on the worker.
                Check(Native.waveOutOpen(out handle, -1, ref format, completed.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, 0x50000));
                ready.Set();
                System.Threading.WaitHandle[] events = new System.Threading.WaitHandle[] { newData, completed };
                while (!stopping)
                {
                    // Walks the list backwards so that RemoveAt does not shift the blocks not yet
                    // checked; blocks with flag bit 1 set are done and get released.
                    for (int index = blocks.Count - 1; index >= 0; index--)
                    {
                        Native.WAVEHDR header = (Native.WAVEHDR)System.Runtime.InteropServices.Marshal.PtrToStructure(blocks[index].Header, typeof(Native.WAVEHDR));
                        if ((header.Flags & 1) != 0) { Free(handle, blocks[index]); blocks.RemoveAt(index); }
                    }
                    byte[] bytes = null;
                    lock (sync)
                    {
                        // New data is taken only while fewer than 3 blocks are with the driver;
                        // otherwise chunks stay in waiting, where Write trims them.
                        if (blocks.Count < 3 && waiting.Count > 0) bytes = waiting.Dequeue();
                    }
                    // With nothing to send, the thread sleeps until new data, a finished block, or
                    // 20 ms, then checks again.
                    if (bytes == null) { System.Threading.WaitHandle.WaitAny(events, 20); continue; }

                    // block is set to null once it is handed to the driver; if it is still set in
                    // the finally, the write failed, and its memory is unprepared and freed there.
                    Block block = new Block();
                    bool prepared = false;
                    try
                    {
                        block.Data = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes.Length);
                        System.Runtime.InteropServices.Marshal.Copy(bytes, 0, block.Data, bytes.Length);
                        Native.WAVEHDR native = new Native.WAVEHDR();
                        native.Data = block.Data; native.Length = bytes.Length;
                        block.Header = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(native));
                        System.Runtime.InteropServices.Marshal.StructureToPtr(native, block.Header, false);
                        Check(Native.waveOutPrepareHeader(handle, block.Header, System.Runtime.InteropServices.Marshal.SizeOf(native)));
                        prepared = true;
                        Check(Native.waveOutWrite(handle, block.Header, System.Runtime.InteropServices.Marshal.SizeOf(native)));
                        blocks.Add(block); block = null;
                    }
                    finally
                    {
                        if (block != null)
                        {
                            if (prepared) Native.waveOutUnprepareHeader(handle, block.Header, System.Runtime.InteropServices.Marshal.SizeOf(typeof(Native.WAVEHDR)));
                            if (block.Header != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(block.Header);
                            if (block.Data != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(block.Data);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // The error is recorded before Failed runs, so Write throws from then on. Failed
                // is not raised during a requested stop.
                error = exception;
                Action<Exception> handler = Failed;
                if (!stopping && handler != null) handler(exception);
            }
            finally
            {
                if (handle != IntPtr.Zero)
                {
                    // Reset hands back all queued blocks. Blocks are unprepared and freed, and the
                    // device closed, only when the reset succeeds; otherwise they are left as they
                    // are.
                    int result = Native.waveOutReset(handle);
                    if (result == 0) { foreach (Block block in blocks) { try { Free(handle, block); } catch (Exception) { } } Native.waveOutClose(handle); }
                }
                // Releases the constructor's wait even when the failure happened before the device
                // opened.
                ready.Set();
            }
        }
        /// <summary>
        /// Only the first call does anything. The worker gets 5 s to finish; after that a
        /// TimeoutException is thrown and the events are not closed.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            stopping = true; newData.Set();
            if (!ReferenceEquals(worker, Thread.CurrentThread) && !worker.Join(5000)) throw new TimeoutException("A saída da pré-escuta ainda está sendo encerrada.");
            // Chunks still queued are discarded, because nothing will play them.
            lock (sync) waiting.Clear();
            // Called from the worker itself (a Failed handler), the events stay open: its finally
            // still sets them after this returns.
            if (!ReferenceEquals(worker, Thread.CurrentThread)) { newData.Close(); completed.Close(); ready.Close(); }
        }
    }
}
