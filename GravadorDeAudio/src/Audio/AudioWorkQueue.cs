using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace GravadorDeAudio.Audio
{
    /// <summary>
    /// Runs jobs in order on one background thread. Each job counts its bytes against the
    /// capacity; a job that fails goes to the failure callback and the next one runs.
    /// </summary>
    internal sealed class AudioWorkQueue
    {
        private readonly Queue<KeyValuePair<Action, int>> jobs = new Queue<KeyValuePair<Action, int>>();
        private readonly int capacity;
        private readonly Action<Exception> failed;
        private readonly Thread worker;
        private int queuedBytes;
        private bool completed;

        internal AudioWorkQueue(string name, int capacityBytes, Action<Exception> onFailure)
        {
            capacity = capacityBytes;
            failed = onFailure;
            worker = new Thread(Run) { IsBackground = true, Name = name };
            worker.Start();
        }

        /// <summary>Throws when the queue is completed, or when the job would pass the capacity.</summary>
        internal void Post(Action job, int bytes)
        {
            lock (jobs)
            {
                if (completed) throw new ObjectDisposedException("AudioWorkQueue");
                if (queuedBytes + bytes > capacity) throw new InvalidOperationException("O processamento do áudio não está acompanhando a entrada.");
                queuedBytes += bytes;
                jobs.Enqueue(new KeyValuePair<Action, int>(job, bytes));
                Monitor.Pulse(jobs);
            }
        }

        /// <summary>Takes no more jobs, runs those already queued and waits for the thread to end.</summary>
        internal void Complete()
        {
            lock (jobs)
            {
                completed = true;
                Monitor.Pulse(jobs);
            }
            if (worker != Thread.CurrentThread) worker.Join();
        }

        private void Run()
        {
            using (new AudioThreadPriority("Audio"))
            {
                while (true)
                {
                    KeyValuePair<Action, int> job;
                    lock (jobs)
                    {
                        while (jobs.Count == 0 && !completed) Monitor.Wait(jobs);
                        if (jobs.Count == 0) return;
                        job = jobs.Dequeue();
                        queuedBytes -= job.Value;
                    }
                    try { job.Key(); }
                    catch (Exception error) { failed(error); }
                }
            }
        }
    }

    /// <summary>
    /// Registers the current thread with the Multimedia Class Scheduler for the given task
    /// ("Audio", "Pro Audio") until disposed. Where Windows refuses, the thread keeps its priority.
    /// </summary>
    internal sealed class AudioThreadPriority : IDisposable
    {
        private IntPtr handle;

        [DllImport("avrt.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr AvSetMmThreadCharacteristicsW(string task, ref int taskIndex);

        [DllImport("avrt.dll")]
        private static extern bool AvRevertMmThreadCharacteristics(IntPtr handle);

        internal AudioThreadPriority(string task)
        {
            int index = 0;
            handle = AvSetMmThreadCharacteristicsW(task, ref index);
        }

        public void Dispose()
        {
            if (handle == IntPtr.Zero) return;
            AvRevertMmThreadCharacteristics(handle);
            handle = IntPtr.Zero;
        }
    }
}
