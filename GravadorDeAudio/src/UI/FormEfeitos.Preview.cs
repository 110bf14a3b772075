using GravadorDeAudio.Audio;

namespace GravadorDeAudio.UI
{
    public partial class FormEfeitos
    {
        /// <summary>The preview listens on this microphone (endpoint id first, as recording does).</summary>
        public FormEfeitos(AudioEffects effects, int device, int rate, int channels, bool allowPreview, string endpointId)
            : this(effects, () => new MicrophonePreview(effects, device, rate, channels, endpointId), allowPreview) { }
    }
}
