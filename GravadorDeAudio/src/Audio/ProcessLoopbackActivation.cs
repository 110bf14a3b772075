/*
 * Obtains a WASAPI audio client that captures one process's audio through Windows' asynchronous
 * ActivateAudioInterfaceAsync. Activate checks platform support and then lets a Completion object
 * run the request. Completion builds the activation parameters in native memory, starts the call,
 * and waits up to five seconds for ActivateCompleted, which may run on another thread. Every
 * shared field is guarded by sync. Cleanup frees the native memory once; if Open gives up waiting,
 * the callback performs that cleanup when it arrives.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace GravadorDeAudio.Audio
{
    /// <summary>Ativa a captura da árvore de processos de um PID pelo helper nativo da Microsoft.</summary>
    public static partial class ProcessLoopbackActivation
    {
        /// <summary>
        /// The path passed to ActivateAudioInterfaceAsync in place of a device identifier.
        /// </summary>
        internal const string DevicePath = @"VAD\Process_Loopback";

        /// <summary>
        /// Laid out for native marshalling into the blob passed with the activation request.
        /// </summary>
        internal struct AUDIOCLIENT_ACTIVATION_PARAMS
        {
            internal int Type;
            internal uint ProcessId;
            internal int Mode;
        }

        internal static WasapiLoopbackRecorder.NativeWasapi.IAudioClient Activate(int processId)
        {
            if (!ProcessAudioSupport.IsSupported) throw new NotSupportedException("Este Windows não oferece captura isolada por aplicativo.");
            return new Completion(processId).Open();
        }

        /// <summary>
        /// The object given to Windows as the completion callback. It is agile and answers
        /// marshalling queries through a free-threaded marshaler, so the callback can reach it from
        /// another thread.
        /// </summary>
        [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
        public sealed class Completion : IActivateAudioInterfaceCompletionHandler, IAgileObject, ICustomQueryInterface
        {
            /// <summary>
            /// Queries for this interface identifier are routed in GetInterface to the
            /// free-threaded marshaler.
            /// </summary>
            private static readonly Guid MarshalId = new Guid("00000003-0000-0000-C000-000000000046");
            private readonly object sync = new object();
            private readonly ManualResetEvent done = new ManualResetEvent(false);
            private IntPtr blob, variant, marshaler, activated;
            private IActivateAudioInterfaceAsyncOperation operation;
            private Exception error;
            /// <summary>
            /// abandoned means Open timed out, so the callback must clean up. closed means Cleanup
            /// has already run.
            /// </summary>
            private bool abandoned, closed;

            internal Completion(int processId)
            {
                try
                {
                    // The checked cast throws for a negative process id; the catch below frees the
                    // blob before rethrowing.
                    AUDIOCLIENT_ACTIVATION_PARAMS value = new AUDIOCLIENT_ACTIVATION_PARAMS { Type = 1, ProcessId = checked((uint)processId), Mode = 0 };
                    blob = Marshal.AllocHGlobal(Marshal.SizeOf(value));
                    Marshal.StructureToPtr(value, blob, false);
                    // The marshaler is created with this object's IUnknown as its outer object.
                    // The temporary reference is released at once, since only marshaler is kept.
                    IntPtr self = Marshal.GetIUnknownForObject(this);
                    try { Marshal.ThrowExceptionForHR(CoCreateFreeThreadedMarshaler(self, out marshaler)); }
                    finally { Marshal.Release(self); }
                }
                catch { Cleanup(); throw; }
            }

            /// <summary>
            /// Handled only for MarshalId while the marshaler still exists. Other interfaces fall
            /// back to the runtime's default handling.
            /// </summary>
            public CustomQueryInterfaceResult GetInterface(ref Guid id, out IntPtr pointer)
            {
                pointer = IntPtr.Zero;
                lock (sync)
                {
                    if (id == MarshalId && marshaler != IntPtr.Zero)
                        return Marshal.QueryInterface(marshaler, ref id, out pointer) < 0 ? CustomQueryInterfaceResult.Failed : CustomQueryInterfaceResult.Handled;
                }
                return CustomQueryInterfaceResult.NotHandled;
            }

            internal WasapiLoopbackRecorder.NativeWasapi.IAudioClient Open()
            {
                IntPtr completion = IntPtr.Zero;
                try
                {
                    // The variant refers to blob by pointer, so both allocations must outlive the
                    // asynchronous call. Cleanup frees them together.
                    WasapiLoopbackRecorder.NativeWasapi.PROPVARIANT value = new WasapiLoopbackRecorder.NativeWasapi.PROPVARIANT
                    {
                        type = 65,
                        blob = new WasapiLoopbackRecorder.NativeWasapi.BLOB { count = (uint)Marshal.SizeOf(typeof(AUDIOCLIENT_ACTIVATION_PARAMS)), data = blob }
                    };
                    variant = Marshal.AllocHGlobal(Marshal.SizeOf(value));
                    Marshal.StructureToPtr(value, variant, false);
                    Guid iid = WasapiLoopbackRecorder.NativeWasapi.IID_IAudioClient;
                    // This interface pointer is needed only for the call itself and is released in
                    // finally.
                    completion = Marshal.GetComInterfaceForObject(this, typeof(IActivateAudioInterfaceCompletionHandler));
                    int hr = ActivateAudioInterfaceAsync(DevicePath, ref iid, variant, completion, out operation);
                    // On immediate failure, resources are freed before the code is thrown. The
                    // second Cleanup in catch returns at once because closed is already set.
                    if (hr < 0) { Cleanup(); Marshal.ThrowExceptionForHR(hr); }
                }
                catch { Cleanup(); throw; }
                finally { if (completion != IntPtr.Zero) Marshal.Release(completion); }

                if (!done.WaitOne(TimeSpan.FromSeconds(5)))
                {
                    // After the timeout the event is rechecked under the lock, so a callback
                    // racing the timeout is not lost. Otherwise abandoned tells the late callback
                    // to free the native memory, which must stay allocated until then.
                    lock (sync) { if (!done.WaitOne(0)) { abandoned = true; throw new TimeoutException("A ativação da captura do aplicativo demorou para responder."); } }
                }
                IntPtr result; Exception captured;
                // Moving the pointer out of the field under the lock keeps Cleanup from releasing
                // the interface being returned.
                lock (sync) { result = activated; activated = IntPtr.Zero; captured = error; }
                Cleanup();
                if (captured != null) { if (result != IntPtr.Zero) Marshal.Release(result); throw captured; }
                if (result == IntPtr.Zero) throw new InvalidOperationException("O Windows não retornou a interface de áudio do aplicativo.");
                // The wrapper holds its own reference, so the raw reference taken from the
                // callback is released.
                try { return (WasapiLoopbackRecorder.NativeWasapi.IAudioClient)Marshal.GetObjectForIUnknown(result); }
                finally { Marshal.Release(result); }
            }

            /// <summary>
            /// Errors from the call and from the activation result are stored, not thrown, because
            /// Open reads them after waiting. The method returns 0 in every case.
            /// </summary>
            public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation result)
            {
                IntPtr value = IntPtr.Zero; Exception failure = null;
                try
                {
                    int activateHr;
                    Marshal.ThrowExceptionForHR(result.GetActivateResult(out activateHr, out value));
                    Marshal.ThrowExceptionForHR(activateHr);
                }
                catch (Exception ex) { failure = ex; }

                bool abandonedNow;
                lock (sync)
                {
                    // Once Cleanup has run, nothing will read the result, so the interface is
                    // released here instead.
                    if (closed) { if (value != IntPtr.Zero) Marshal.Release(value); return 0; }
                    activated = value; error = failure; abandonedNow = abandoned; done.Set();
                }
                // Open has already given up, so the callback frees the resources outside the lock.
                if (abandonedNow) Cleanup();
                return 0;
            }

            private void Cleanup()
            {
                // Every handle is moved out under the lock so only the first call frees anything,
                // and the releases run after the lock is left.
                IntPtr b, v, m, a; IActivateAudioInterfaceAsyncOperation op;
                lock (sync) { if (closed) return; closed = true; b = blob; blob = IntPtr.Zero; v = variant; variant = IntPtr.Zero; m = marshaler; marshaler = IntPtr.Zero; a = activated; activated = IntPtr.Zero; op = operation; operation = null; }
                if (a != IntPtr.Zero) Marshal.Release(a);
                if (op != null && Marshal.IsComObject(op)) Marshal.ReleaseComObject(op);
                if (v != IntPtr.Zero) Marshal.FreeHGlobal(v);
                if (b != IntPtr.Zero) Marshal.FreeHGlobal(b);
                if (m != IntPtr.Zero) Marshal.Release(m);
                done.Close();
            }
        }

        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), ComVisible(true)]
        public interface IActivateAudioInterfaceCompletionHandler
        {
            [PreserveSig]
            int ActivateCompleted([MarshalAs(UnmanagedType.Interface)] IActivateAudioInterfaceAsyncOperation operation);
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
        public interface IActivateAudioInterfaceAsyncOperation
        {
            [PreserveSig]
            int GetActivateResult(out int result, out IntPtr audioInterface);
        }

        [DllImport("Mmdevapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int ActivateAudioInterfaceAsync(string device, ref Guid iid, IntPtr parameters, IntPtr callback,
            [MarshalAs(UnmanagedType.Interface)] out IActivateAudioInterfaceAsyncOperation operation);
        [DllImport("ole32.dll")]
        private static extern int CoCreateFreeThreadedMarshaler(IntPtr outer, out IntPtr marshaler);
    }
}
