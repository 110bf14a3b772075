/*
 * Lists active audio endpoints for a data-flow direction, or reads the ID of its default endpoint,
 * through the COM device enumerator. Each public call initializes COM on the calling thread and
 * opens its own enumerator. It turns raw interface pointers into managed wrappers, and in finally
 * blocks it releases every wrapper and uninitializes COM only when this call's own initialization
 * succeeded. Any negative HRESULT becomes an exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using WasapiLoopbackRecorder;

namespace GravadorDeAudio.Audio {
  internal static class CoreAudioDevices {
    internal static readonly NativeWasapi.PROPERTYKEY FriendlyNameKey = new NativeWasapi.PROPERTYKEY {
      formatId = new Guid("A45C254E-DF1C-4EFD-8020-67D146A850E0"), propertyId = 14
    };
    internal static void Check(int result) { if (result < 0) Marshal.ThrowExceptionForHR(result); }
    /// <summary>
    /// The raw pointer's reference is released once the managed wrapper holds its own, so only the
    /// wrapper keeps the object alive.
    /// </summary>
    internal static object FromPointer(IntPtr pointer) { try { return Marshal.GetObjectForIUnknown(pointer); } finally { Marshal.Release(pointer); } }
    internal static void Release(object value) { if (value != null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value); }
    // If a host process already owns the apartment with a different concurrency
    // model, reuse it instead of changing unrelated process state.
    internal static NativeWasapi.IMMDeviceEnumerator Open(out bool initialized) {
      int hr = NativeWasapi.CoInitializeEx(IntPtr.Zero, 2u);
      // In the tolerated case initialized stays false, so neither this method nor its caller
      // uninitializes COM.
      initialized = hr >= 0; if (hr < 0 && hr != unchecked((int)0x80010106)) Check(hr);
      var cls = NativeWasapi.CLSID_MMDeviceEnumerator; var iid = NativeWasapi.IID_IMMDeviceEnumerator; IntPtr raw;
      try { Check(NativeWasapi.CoCreateInstance(ref cls, IntPtr.Zero, 1, ref iid, out raw)); return (NativeWasapi.IMMDeviceEnumerator)FromPointer(raw); }
      catch { if (initialized) { NativeWasapi.CoUninitialize(); initialized = false; } throw; }
    }
    /// <summary>
    /// The ID string is allocated by COM and freed here after copying; a null result becomes an
    /// empty string.
    /// </summary>
    private static string Id(NativeWasapi.IMMDevice device) { IntPtr value; Check(device.GetId(out value)); try { return Marshal.PtrToStringUni(value) ?? ""; } finally { Marshal.FreeCoTaskMem(value); } }
    private static string Name(NativeWasapi.IMMDevice device, string fallback) {
      NativeWasapi.IPropertyStore store = null; NativeWasapi.PROPVARIANT value = new NativeWasapi.PROPVARIANT();
      try { IntPtr raw; Check(device.OpenPropertyStore(NativeWasapi.STGM_READ, out raw)); store = (NativeWasapi.IPropertyStore)FromPointer(raw);
        // The caller's fallback label is returned when the value is not the expected string type
        // or its pointer is empty.
        var key = FriendlyNameKey; Check(store.GetValue(ref key, out value)); return value.type == 31 && value.text != IntPtr.Zero ? Marshal.PtrToStringUni(value.text) : fallback;
      } finally { NativeWasapi.PropVariantClear(ref value); Release(store); }
    }
    public static List<PlaybackDevice> Enumerate(int dataFlow) {
      bool initialized = false; NativeWasapi.IMMDeviceEnumerator enumerator = null; NativeWasapi.IMMDeviceCollection list = null;
      var result = new List<PlaybackDevice>();
      try { enumerator = Open(out initialized); IntPtr raw;
        Check(enumerator.EnumAudioEndpoints(dataFlow, NativeWasapi.DEVICE_STATE_ACTIVE, out raw)); list=(NativeWasapi.IMMDeviceCollection)FromPointer(raw);
        uint count; Check(list.GetCount(out count));
        // Each device is released in its own finally, but an error on any device ends the whole
        // enumeration with an exception.
        for(uint i=0;i<count;i++){ NativeWasapi.IMMDevice device=null; try{ Check(list.Item(i,out raw)); device=(NativeWasapi.IMMDevice)FromPointer(raw); result.Add(new PlaybackDevice { ID=Id(device), Name=Name(device,dataFlow==NativeWasapi.eRender?"Saída de áudio":"Entrada de áudio") }); } finally{ Release(device); } }
        return result;
      } finally { Release(list); Release(enumerator); if(initialized) NativeWasapi.CoUninitialize(); }
    }
    public static string DefaultId(int dataFlow) {
      bool initialized=false; NativeWasapi.IMMDeviceEnumerator enumerator=null; NativeWasapi.IMMDevice device=null;
      try{ enumerator=Open(out initialized); IntPtr raw; Check(enumerator.GetDefaultAudioEndpoint(dataFlow,NativeWasapi.eConsole,out raw)); device=(NativeWasapi.IMMDevice)FromPointer(raw); return Id(device); }
      finally{ Release(device); Release(enumerator); if(initialized) NativeWasapi.CoUninitialize(); }
    }
  }
}
