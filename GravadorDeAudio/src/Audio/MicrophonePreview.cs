namespace GravadorDeAudio.Audio
{
    internal sealed partial class MicrophonePreview
    {
        /// <summary>
        /// Listens on the microphone with this endpoint id, or on the waveIn device given when the
        /// id is empty or not present, and plays on the default output.
        /// </summary>
        public MicrophonePreview(AudioEffects values, int microphone, int rate, int channelCount, string endpointId)
            : this(values, microphone, rate, channelCount,
                (device, sampleRate, channels) => new PreviewMicrophoneInput(AudioEngine.InputDevice(endpointId, device), sampleRate, channels),
                (sampleRate, channels) => new WaveOutPreview(sampleRate, channels)) { }
    }
}
