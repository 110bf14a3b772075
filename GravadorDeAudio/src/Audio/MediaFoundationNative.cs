/*
 * Declares the COM and Media Foundation entry points for creating media types, attributes,
 * buffers, samples and a sink writer, and names the media-type and attribute GUIDs as constants.
 * Native calls return HRESULTs, which callers pass to Check. Set and Get wrap attribute access so
 * that every failed call becomes an exception.
 */
using System;
using System.Runtime.InteropServices;

namespace GravadorDeAudio.Audio
{
    internal static class MediaFoundationNative
    {
        internal static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00AA00389B71");
        internal static readonly Guid Pcm = new Guid("00000001-0000-0010-8000-00AA00389B71");
        internal static readonly Guid Mp3 = new Guid("00000055-0000-0010-8000-00AA00389B71");
        internal static readonly Guid MajorType = new Guid("48EBA18E-F8C9-4687-BF11-0A74C9F96A8F");
        internal static readonly Guid Subtype = new Guid("F7E34C9A-42E8-4714-B74B-CB29D72C35E5");
        internal static readonly Guid Channels = new Guid("37E48BF5-645E-4C5B-89DE-ADA9E29B696A");
        internal static readonly Guid SampleRate = new Guid("5FAEEAE7-0290-4C31-9E8A-C534F68D9DBA");
        internal static readonly Guid BytesPerSecond = new Guid("1AAB75C8-CFEF-451C-AB95-AC034B8E1731");
        internal static readonly Guid BlockAlignment = new Guid("322DE230-9EEB-43BD-AB7A-FF412251541D");
        internal static readonly Guid BitsPerSample = new Guid("F2DEB57F-40FA-4764-AA33-ED4F2D1FF669");
        internal static readonly Guid DisableThrottling = new Guid("08B845D8-2B74-4AFE-9D53-BE16D2D5AE4F");

        /// <summary>
        /// ExactSpelling binds to the exact export name without probing A or W suffixes.
        /// </summary>
        [DllImport("ole32.dll", ExactSpelling = true)]
        internal static extern int CoInitializeEx(IntPtr reserved, int mode);

        [DllImport("ole32.dll", ExactSpelling = true)]
        internal static extern void CoUninitialize();

        [DllImport("mfplat.dll", ExactSpelling = true)]
        internal static extern int MFStartup(int version, int flags);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        internal static extern int MFShutdown();

        [DllImport("mfplat.dll", ExactSpelling = true)]
        internal static extern int MFCreateMediaType(out IMFMediaType type);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        internal static extern int MFCreateAttributes(out IMFAttributes attributes, int initialSize);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        internal static extern int MFCreateMemoryBuffer(int size, out IMFMediaBuffer buffer);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        internal static extern int MFCreateSample(out IMFSample sample);

        [DllImport("mf.dll", ExactSpelling = true)]
        internal static extern int MFTranscodeGetAudioOutputAvailableTypes(
            ref Guid subtype, int flags, IntPtr config, out IMFCollection types);

        /// <summary>
        /// CharSet.Unicode marshals url as a UTF-16 string.
        /// </summary>
        [DllImport("mfreadwrite.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern int MFCreateSinkWriterFromURL(
            string url, IntPtr byteStream, IMFAttributes attributes, out IMFSinkWriter writer);

        /// <summary>
        /// Any negative HRESULT throws the matching exception; zero and positive success codes pass
        /// through.
        /// </summary>
        internal static void Check(int result)
        {
            if (result < 0) Marshal.ThrowExceptionForHR(result);
        }

        /// <summary>
        /// Ignores null and non-COM objects, so cleanup code can call it on fields that were never
        /// assigned.
        /// </summary>
        internal static void Release(object value)
        {
            if (value != null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
        }

        /// <summary>
        /// The key is passed by ref because the interface method takes it that way. The parameter
        /// is already a copy, so the caller's Guid is untouched.
        /// </summary>
        internal static void Set(IMFAttributes attributes, Guid key, int value)
        {
            Check(attributes.SetUINT32(ref key, value));
        }

        internal static void Set(IMFAttributes attributes, Guid key, Guid value)
        {
            Check(attributes.SetGUID(ref key, ref value));
        }

        /// <summary>
        /// A missing key or a value of another type gives a failure HRESULT, so this throws instead
        /// of returning a default.
        /// </summary>
        internal static int Get(IMFAttributes attributes, Guid key)
        {
            int value; Check(attributes.GetUINT32(ref key, out value)); return value;
        }
    }
}
