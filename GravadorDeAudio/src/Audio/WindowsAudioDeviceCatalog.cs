using System.Collections.Generic;

namespace GravadorDeAudio.Audio
{
    /// <summary>Inputs through winmm, as the recorder opens them; outputs through Core Audio.</summary>
    internal sealed class WindowsAudioDeviceCatalog : IAudioDeviceCatalog
    {
        public IEnumerable<AudioDevice> GetInputs() { return WaveInRecorder.GetDevices(); }

        public List<PlaybackDevice> GetOutputs() { return CoreAudioDevices.Enumerate(WasapiLoopbackRecorder.NativeWasapi.eRender); }
    }
}
