/*
 * Mixes audio from one or more selected applications into a single 16-bit PCM stream paced by a
 * sample clock, and falls back to system audio or silence when no application is present. A
 * control thread resolves the targets against running processes and opens, keeps or retires a
 * capture per slot. Each capture's blocks are stamped with clock frames and queued in that slot's
 * timeline. An audio thread reads every timeline a tenth of a second behind the clock, mixes the
 * slots or substitutes system audio during recorded fallback periods, and raises DataAvailable.
 * Start must run before the scheduler threads exist, and Dispose stops those threads before
 * releasing captures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace GravadorDeAudio.Audio
{
    /// <summary>
    /// Turns elapsed Stopwatch ticks into a frame count at the sample rate. For example, 1.5
    /// seconds at 48000 Hz gives 72000 frames. Frames stays 0 until Start is called.
    /// </summary>
    internal sealed class ApplicationAudioClock : IApplicationAudioClock
    {
        private readonly int rate;
        private readonly Stopwatch clock = new Stopwatch();
        internal ApplicationAudioClock(int sampleRate) { rate = sampleRate; }
        public long Frames
        {
            // Frames per tick are computed as a double and the product is truncated, so the count
            // never runs ahead of real elapsed time.
            get { return (long)(clock.ElapsedTicks * (rate / (double)Stopwatch.Frequency)); }
        }
        public void Start() { clock.Start(); }
    }

    /// <summary>
    /// Runs poll about every 500 ms and pump about every 10 ms on two background threads until
    /// Dispose sets the event.
    /// </summary>
    internal sealed class ApplicationCaptureScheduler : IApplicationCaptureScheduler
    {
        private readonly ManualResetEvent stopping = new ManualResetEvent(false);
        private Thread control, audio;
        private bool disposed;
        private volatile bool stoppingRequested;
        public void Start(Action poll, Action pump)
        {
            // Keep a pending physical-device wait off the engine thread.
            control = new Thread(() => { while (!stoppingRequested && !stopping.WaitOne(500)) poll(); }) { IsBackground = true, Name = "Espera e retorno do aplicativo" };
            // The pump loop runs inside an AudioThreadPriority scope named "Pro Audio", which is
            // released when the loop exits.
            audio = new Thread(() => {
                using (new AudioThreadPriority("Pro Audio")) { while (!stoppingRequested && !stopping.WaitOne(10)) pump(); }
            }) { IsBackground = true, Name = "Continuidade do audio do aplicativo" };
            control.Start(); audio.Start();
        }
        /// <summary>
        /// Dispose raises the flag and the event so both loops exit, then waits up to 15 seconds
        /// for each thread. On timeout it throws and leaves disposed false, so a later call can
        /// wait again.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            stoppingRequested = true;
            stopping.Set();
            // A thread that disposes its own scheduler skips the join, because joining itself
            // would never return.
            var controlStopped = control == null || control == Thread.CurrentThread || control.Join(15000);
            var audioStopped = audio == null || audio == Thread.CurrentThread || audio.Join(15000);
            if (!controlStopped || !audioStopped) throw new TimeoutException("A captura do aplicativo ainda está sendo encerrada. Aguarde antes de iniciar outra gravação.");
            disposed = true; stopping.Close();
        }
    }

    /// <summary>
    /// Buffers one source's PCM blocks by absolute frame index and serves contiguous frame ranges
    /// starting at Position. Uncovered frames are served as silence.
    /// </summary>
    internal sealed class ApplicationAudioTimeline
    {
        private sealed class Segment { internal long First; internal byte[] Bytes; }
        private readonly Queue<Segment> segments = new Queue<Segment>();
        private readonly int alignment;
        private readonly int capacity;
        private int buffered;

        internal long Position { get; private set; }
        internal ApplicationAudioTimeline(int rate, int channels)
        {
            alignment = channels * 2;
            // At 48000 Hz stereo, alignment is 4 bytes and capacity is 384000 bytes.
            capacity = rate * alignment * 2; // at most two seconds of one source
        }
        internal void Add(long first, byte[] bytes, int length)
        {
            if (bytes == null || length < 0 || length > bytes.Length || length % alignment != 0)
                throw new ArgumentException("O aplicativo entregou um bloco PCM incompleto.");
            // Frames before Position have already been read out, so they are dropped. With
            // Position 1000, first 995 and 10 stereo frames, 5 frames are ignored and the segment
            // is stored from frame 1000.
            int ignoredFrames = (int)Math.Min(length / alignment, Math.Max(0L, Position - first));
            int accepted = length - ignoredFrames * alignment;
            if (accepted == 0) return;
            // Overflow throws instead of silently dropping audio. The check counts only bytes
            // still queued.
            if (accepted > capacity - buffered) throw new IOException("A continuidade do áudio não está acompanhando a captura. O arquivo será preservado.");
            var copy = new byte[accepted];
            Buffer.BlockCopy(bytes, ignoredFrames * alignment, copy, 0, accepted);
            segments.Enqueue(new Segment { First = first + ignoredFrames, Bytes = copy });
            buffered += accepted;
        }
        /// <summary>
        /// Returns exactly frames × alignment bytes for [Position, Position + frames), zero-filled
        /// where no segment covers, and always advances Position. Segments are consumed in queue
        /// order, and the loop stops at the first one that starts after the window.
        /// </summary>
        internal byte[] Read(int frames)
        {
            var output = new byte[checked(frames * alignment)];
            var next = Position + frames;
            while (segments.Count > 0)
            {
                var segment = segments.Peek();
                var last = segment.First + segment.Bytes.Length / alignment;
                // A segment that ends at or before Position can never be read again, so it is
                // released.
                if (last <= Position) { segments.Dequeue(); buffered -= segment.Bytes.Length; continue; }
                if (segment.First >= next) break;
                // With Position 100, frames 20 and a segment covering 110–140, frames 110–119 are
                // copied to output frames 10–19.
                var from = Math.Max(Position, segment.First);
                var until = Math.Min(next, last);
                checked
                {
                    Buffer.BlockCopy(
                        segment.Bytes,
                        (int)(from - segment.First) * alignment,
                        output,
                        (int)(from - Position) * alignment,
                        (int)(until - from) * alignment);
                }
                // A segment that runs past the window stays queued for the next call. Later
                // segments are not examined in that case.
                if (last <= next) { segments.Dequeue(); buffered -= segment.Bytes.Length; }
                else break;
            }
            Position = next;
            return output;
        }
        /// <summary>
        /// Cuts all queued audio at frame until by rotating through each segment once, which keeps
        /// queue order. A segment covering 90–110 keeps 10 frames when until is 100, and segments
        /// starting at or after until are dropped.
        /// </summary>
        internal void TrimAfter(long until)
        {
            var queued = segments.Count;
            for (var i = 0; i < queued; i++)
            {
                var segment = segments.Dequeue();
                buffered -= segment.Bytes.Length;
                var keep = (int)Math.Min(segment.Bytes.Length / alignment, Math.Max(0L, until - segment.First));
                if (keep == 0) continue;
                if (keep * alignment < segment.Bytes.Length)
                {
                    var copy = new byte[keep * alignment];
                    Buffer.BlockCopy(segment.Bytes, 0, copy, 0, copy.Length);
                    segment.Bytes = copy;
                }
                segments.Enqueue(segment);
                buffered += segment.Bytes.Length;
            }
        }
        /// <summary>
        /// Discards everything and restarts the timeline at the given frame.
        /// </summary>
        internal void Reset(long position)
        {
            segments.Clear();
            buffered = 0;
            Position = position;
        }
    }

    internal sealed class ApplicationAudioCapture : IAudioCapture, IApplicationCaptureStatus, IAudioCaptureTransport
    {
        /// <summary>
        /// Represents one selected target, or the system-audio fallback for pcSlot. It holds the
        /// saved target, the currently active source and its timeline.
        /// </summary>
        private sealed class Slot
        {
            internal ApplicationCaptureTarget Saved;
            internal Source Active;
            internal ApplicationAudioTimeline Audio;
        }
        /// <summary>
        /// Wraps one opened capture with its subscribed handlers. NotBefore is the clock frame when
        /// the source was installed, and NextFrame is the timeline frame for its next block, or -1
        /// before the first block arrives.
        /// </summary>
        private sealed class Source
        {
            internal IAudioCapture Capture;
            internal ApplicationCaptureTarget Target;
            internal Slot Slot;
            internal bool Faulted;
            internal long NotBefore;
            internal long NextFrame = -1;
            internal Action<byte[], int> Data;
            internal Action<Exception> Failure;
        }
        /// <summary>
        /// Marks a frame range in which the mix uses system audio instead of applications. Until
        /// stays long.MaxValue while the system capture is active.
        /// </summary>
        private sealed class PcPeriod { internal long From, Until = long.MaxValue; }
        private readonly object sync = new object();
        private readonly object controlLock = new object();
        private readonly object renderLock = new object();
        private readonly int rate, channels;
        private readonly ApplicationAudioFallback fallback;
        private readonly List<Slot> slots = new List<Slot>();
        private readonly Slot pcSlot;
        private readonly List<Source> retired = new List<Source>();
        private readonly IApplicationAudioCatalog catalog;
        private readonly IApplicationProcessTree tree;
        private readonly Func<ApplicationCaptureTarget, IAudioCapture> openApplication;
        private readonly Func<IAudioCapture> openSystem;
        private readonly List<PcPeriod> pcPeriods = new List<PcPeriod>();
        private readonly IApplicationAudioClock clock;
        private readonly IApplicationCaptureScheduler scheduler;
        /// <summary>
        /// Holds the absolute frame index, on the clock's scale, of the next frame to mix.
        /// </summary>
        private long position;
        private volatile bool disposed;
        private bool cleaned, started, audioRunning;
        /// <summary>
        /// Set to 1 by Interlocked so Failed is raised at most once. Once set, polling, receiving
        /// and rendering all stop.
        /// </summary>
        private int failed;
        private volatile string status = "Preparando captura dos aplicativos.";

        public event Action<byte[], int> DataAvailable;
        public event Action<Exception> Failed;
        public string Status { get { return status; } }

        internal ApplicationAudioCapture(ApplicationCaptureTarget selected, int sampleRate, int channelCount, ApplicationAudioFallback behavior,
            IApplicationAudioCatalog applications, Func<ApplicationCaptureTarget, IAudioCapture> app, Func<IAudioCapture> pc)
            : this(new List<ApplicationCaptureTarget> { selected }, sampleRate, channelCount, behavior, applications, app, pc) { }
        internal ApplicationAudioCapture(List<ApplicationCaptureTarget> selected, int sampleRate, int channelCount,
            ApplicationAudioFallback behavior, IApplicationAudioCatalog applications, Func<ApplicationCaptureTarget, IAudioCapture> app, Func<IAudioCapture> pc)
            : this(selected, sampleRate, channelCount, behavior, applications, app, pc, new ApplicationAudioClock(sampleRate),
                   new ApplicationCaptureScheduler(), new ApplicationProcessTree()) { }
        internal ApplicationAudioCapture(ApplicationCaptureTarget selected, int sampleRate, int channelCount, ApplicationAudioFallback behavior,
            IApplicationAudioCatalog applications, Func<ApplicationCaptureTarget, IAudioCapture> app, Func<IAudioCapture> pc, IApplicationAudioClock recordingClock,
            IApplicationCaptureScheduler background)
            : this(new List<ApplicationCaptureTarget> { selected }, sampleRate, channelCount, behavior, applications, app, pc, recordingClock, background, new ApplicationProcessTree()) { }
        internal ApplicationAudioCapture(List<ApplicationCaptureTarget> selected, int sampleRate, int channelCount,
            ApplicationAudioFallback behavior, IApplicationAudioCatalog applications, Func<ApplicationCaptureTarget, IAudioCapture> app, Func<IAudioCapture> pc,
            IApplicationAudioClock recordingClock, IApplicationCaptureScheduler background, IApplicationProcessTree processTree)
        {
            rate = sampleRate; channels = channelCount; fallback = behavior;
            catalog = applications; tree = processTree; openApplication = app; openSystem = pc;
            clock = recordingClock; scheduler = background;
            // Each slot gets its own timeline so sources never write into each other's buffers.
            foreach (var target in AudioSourceSelection.CopyTargets(selected, null)) slots.Add(new Slot { Saved = target, Audio = new ApplicationAudioTimeline(rate, channels) });
            pcSlot = new Slot { Audio = new ApplicationAudioTimeline(rate, channels) };
        }

        /// <summary>
        /// Start throws after Dispose, and a second Start is a no-op. The first poll runs on the
        /// caller's thread before the clock starts, so sources opened there get NotBefore 0. Blocks
        /// that arrive before audioRunning is set are dropped by Receive.
        /// </summary>
        public void Start()
        {
            if (disposed) throw new ObjectDisposedException("ApplicationAudioCapture");
            if (started) return;
            if (!catalog.Supported) throw new NotSupportedException("Este Windows não oferece captura isolada por aplicativo.");
            if (slots.Count == 0) throw new InvalidOperationException("Marque pelo menos um aplicativo antes de gravar.");
            if (fallback != ApplicationAudioFallback.WaitForApplication && fallback != ApplicationAudioFallback.CaptureSystemAudio)
                throw new ArgumentException("Confira o comportamento quando os aplicativos fecharem.");
            started = true;
            PollSource();
            clock.Start();
            lock (sync) audioRunning = true;
            scheduler.Start(PollSafely, PumpSafely);
        }
        private void PollSafely() { try { PollSource(); } catch (Exception error) { ReportFailure(error); } }
        /// <summary>
        /// Each round first retries disposing retired captures and changes nothing while any
        /// remain. It then resolves the saved targets, keeps or replaces each slot's source, and
        /// chooses between closing the fallback and keeping or opening it.
        /// </summary>
        private void PollSource()
        {
            lock (controlLock)
            {
                if (disposed || failed != 0) return;
                RetryRetired();
                if (retired.Count > 0) { status = "Aguardando a liberação de um dispositivo. Mantendo a gravação."; return; }
                var saved = new List<ApplicationCaptureTarget>();
                foreach (var slot in slots) saved.Add(slot.Saved);
                var founds = ApplicationTargetResolver.ResolveAll(saved, catalog);
                var roots = tree.Roots(founds);
                var active = 0;
                for (var i = 0; i < slots.Count; i++)
                {
                    if (disposed) return;
                    var slot = slots[i];
                    var found = founds[i];
                    // An application counts only if its resolved process is among the roots that
                    // tree.Roots returns.
                    bool present = found != null && roots.Exists(candidate => candidate.ProcessId == found.ProcessId);
                    Source current;
                    lock (sync) current = slot.Active;
                    // A healthy source for the same target is kept, which avoids reopening it on
                    // every 500 ms poll.
                    if (present && current != null && !current.Faulted && AudioSourceSelection.Same(current.Target, found)) { active++; continue; }
                    if (present)
                    {
                        var capture = TryOpen(slot, found);
                        if (capture != null) { Replace(slot, capture); active++; continue; }
                    }
                    Replace(slot, null);
                }
                if (disposed) return;
                if (active > 0)
                {
                    Replace(pcSlot, null);
                    // Counts the slots whose target did not resolve to a running application.
                    var missing = slots.Count - founds.FindAll(found => found != null).Count;
                    status = slots.Count == 1 ? "Capturando o aplicativo selecionado." : "Capturando aplicativos selecionados." + (missing > 0 ? " Aguardando " + missing + " aplicativo(s)." : "");
                    return;
                }
                Source system;
                lock (sync) system = pcSlot.Active;
                if (fallback == ApplicationAudioFallback.CaptureSystemAudio)
                {
                    // System capture is reopened only when it is absent or faulted. A failed open
                    // leaves pcSlot empty, and the next poll tries again.
                    if (system == null || system.Faulted) { Replace(pcSlot, null); system = TryOpen(pcSlot, null); if (system != null) Replace(pcSlot, system); }
                    status = system != null ? "Aguardando os aplicativos; capturando o áudio do PC." : "Aguardando os aplicativos; saída do PC indisponível. O microfone continua, se incluído.";
                }
                else status = "Aguardando a reabertura dos aplicativos. O microfone continua, se incluído na fonte.";
            }
        }
        /// <summary>
        /// Returns a started source, or null. An exception, a disposal, or a failure reported
        /// during Start retires the partly opened capture. The target is copied so the slot's
        /// record does not change along with the resolver's object.
        /// </summary>
        private Source TryOpen(Slot slot, ApplicationCaptureTarget application)
        {
            var source = new Source { Slot = slot, Target = application == null ? null : application.Copy() };
            try
            {
                if (disposed) return null;
                source.Capture = slot == pcSlot ? openSystem() : openApplication(application);
                source.Data = (bytes, count) => Receive(source, bytes, count);
                // A failure only marks the source as faulted. The next poll sees the flag and
                // replaces the source.
                source.Failure = error => { lock (sync) { source.Faulted = true; if (!disposed && slot.Active == source) status = "Aguardando um aplicativo. Mantendo a gravação."; } };
                source.Capture.DataAvailable += source.Data;
                source.Capture.Failed += source.Failure;
                source.Capture.Start();
                if (disposed || source.Faulted) { Retire(source); return null; }
                return source;
            }
            catch (Exception) { Retire(source); return null; }
        }
        /// <summary>
        /// Swaps a slot's active source under sync. Audio from the current clock frame onward is
        /// trimmed so the outgoing source's buffer cannot overlap the incoming one, which starts at
        /// that frame. For pcSlot, the last fallback period is closed and a new one opened at the
        /// same boundary. The old capture is disposed outside the lock.
        /// </summary>
        private void Replace(Slot slot, Source next)
        {
            Source previous;
            lock (sync)
            {
                previous = slot.Active;
                if (previous == next) return;
                if (previous != null) slot.Audio.TrimAfter(clock.Frames);
                if (next != null) next.NotBefore = clock.Frames;
                slot.Active = disposed ? null : next;
                if (slot == pcSlot)
                {
                    var boundary = clock.Frames;
                    if (previous != null && pcPeriods.Count > 0) pcPeriods[pcPeriods.Count - 1].Until = boundary;
                    if (next != null && !disposed) pcPeriods.Add(new PcPeriod { From = boundary });
                }
            }
            if (disposed && next != null) Retire(next);
            Retire(previous);
        }
        /// <summary>
        /// Unsubscribes the handlers before disposing so no more blocks or failures arrive. If
        /// disposal throws, the source is kept in retired for RetryRetired.
        /// </summary>
        private void Retire(Source source)
        {
            if (source == null || source.Capture == null) return;
            source.Capture.DataAvailable -= source.Data; source.Capture.Failed -= source.Failure;
            try { source.Capture.Dispose(); }
            catch (Exception) { if (!retired.Contains(source)) retired.Add(source); }
        }
        private void RetryRetired()
        {
            // Iterates backwards so RemoveAt does not skip entries. Captures that still fail stay
            // listed for the next round.
            for (var i = retired.Count - 1; i >= 0; i--)
            {
                try { retired[i].Capture.Dispose(); retired.RemoveAt(i); } catch (Exception) { }
            }
        }
        /// <summary>
        /// Accepts blocks only from the slot's current, unfaulted source while running. The first
        /// block is assumed to end at the current clock frame. With the clock at 96000 and 480
        /// frames, the block starts at 95520 unless NotBefore is later, and each following block
        /// continues right after the previous one. Errors, including timeline overflow, go to
        /// ReportFailure.
        /// </summary>
        private void Receive(Source source, byte[] bytes, int count)
        {
            try
            {
                lock (sync)
                {
                    if (disposed || !audioRunning || source.Slot.Active != source || source.Faulted || failed != 0) return;
                    if (bytes == null || count < 0 || count > bytes.Length || count % (channels * 2) != 0)
                        throw new ArgumentException("Bloco de áudio incompleto na captura do aplicativo.");
                    if (count == 0) return;
                    var frames = count / (channels * 2);
                    if (source.NextFrame < 0) source.NextFrame = Math.Max(source.NotBefore, Math.Max(0, clock.Frames - frames));
                    source.Slot.Audio.Add(source.NextFrame, bytes, count);
                    source.NextFrame += frames;
                }
            }
            catch (Exception error) { ReportFailure(error); }
        }
        /// <summary>
        /// Rendering stays a tenth of a second behind the clock, 4800 frames at 48000 Hz, which
        /// gives captures that long to deliver their blocks.
        /// </summary>
        private void PumpSafely() { try { Render(Math.Max(0, clock.Frames - rate / 10)); } catch (Exception error) { ReportFailure(error); } }
        /// <summary>
        /// The caller holds sync. Every timeline is read, and so advanced, even for frames that are
        /// not used. Application samples are summed and scaled by 1/√n: two slots at 20000 each
        /// give 40000 × 0.7071 ≈ 28284. The result is clamped to 16 bits and written little-endian.
        /// </summary>
        private byte[] Mix(int frames)
        {
            var frameSize = channels * 2;
            var buffers = new byte[slots.Count][];
            for (var i = 0; i < slots.Count; i++) buffers[i] = slots[i].Audio.Read(frames);
            var pc = pcSlot.Audio.Read(frames);
            var output = new byte[frames * frameSize];
            var factor = 1 / Math.Sqrt(slots.Count);
            for (var frame = 0; frame < frames; frame++)
            {
                var absolute = position + frame;
                bool fallbackAudio = false;
                foreach (var period in pcPeriods) if (absolute >= period.From && absolute < period.Until) { fallbackAudio = true; break; }
                for (var channel = 0; channel < channels; channel++)
                {
                    var offset = frame * frameSize + channel * 2;
                    int sample;
                    // Inside a fallback period only system audio is written, and application audio
                    // read for those frames is discarded.
                    if (fallbackAudio) sample = BitConverter.ToInt16(pc, offset);
                    else
                    {
                        double total = 0;
                        foreach (var buffer in buffers) total += BitConverter.ToInt16(buffer, offset);
                        sample = (int)(total * factor);
                    }
                    sample = Math.Max(short.MinValue, Math.Min(short.MaxValue, sample));
                    output[offset] = (byte)sample; output[offset + 1] = (byte)(sample >> 8);
                }
            }
            position += frames;
            // Periods that end at or before position cannot affect later frames.
            pcPeriods.RemoveAll(period => period.Until <= position);
            return output;
        }
        /// <summary>
        /// Emits chunks of at most rate/50 frames and at least 1 (960 at 48000 Hz) until position
        /// reaches until. Mixing happens under sync, but DataAvailable is raised outside it and
        /// inside renderLock, so chunks go out in order without blocking capture callbacks.
        /// </summary>
        private void Render(long until)
        {
            lock (renderLock) while (!disposed && failed == 0)
            {
                byte[] data;
                lock (sync)
                {
                    var frames = until - position;
                    if (frames <= 0) return;
                    data = Mix((int)Math.Min(frames, Math.Max(1, rate / 50)));
                }
                var submit = DataAvailable; if (submit != null) submit(data, data.Length);
            }
        }
        /// <summary>
        /// Renders right up to the clock with no lag, so audio not yet delivered becomes silence.
        /// </summary>
        public void Flush() { if (started && !disposed) Render(clock.Frames); }
        /// <summary>
        /// Jumps position to the current clock and empties every timeline, so the paused interval
        /// is never rendered. The lock order renderLock then sync matches Render.
        /// </summary>
        public void ResetAfterPause()
        {
            lock (renderLock) lock (sync)
                {
                    position = clock.Frames;
                    foreach (var slot in slots) slot.Audio.Reset(position);
                    pcSlot.Audio.Reset(position);
                    pcPeriods.RemoveAll(period => period.Until <= position);
                }
        }
        private void ReportFailure(Exception error)
        {
            // Stays silent after Dispose and after the first failure.
            if (disposed || Interlocked.Exchange(ref failed, 1) != 0) return;
            var handler = Failed; if (handler != null) handler(error);
        }
        /// <summary>
        /// Sets disposed first so threads and callbacks stop, then stops the scheduler, which may
        /// throw on timeout. It then releases every source under controlLock. Any throw leaves
        /// cleaned false so Dispose can be called again.
        /// </summary>
        public void Dispose()
        {
            if (cleaned) return;
            disposed = true; scheduler.Dispose();
            lock (controlLock)
            {
                foreach (var slot in slots) Replace(slot, null);
                Replace(pcSlot, null);
                RetryRetired();
                if (retired.Count > 0) throw new IOException("Um dispositivo ainda está sendo liberado. O arquivo gravado foi preservado.");
                cleaned = true;
            }
        }
    }
}
