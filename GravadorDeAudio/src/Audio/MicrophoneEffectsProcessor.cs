/*
 * Binds an AudioEffects instance to one channel count. Process hands it the latest parameters and
 * then the 16-bit PCM byte range, and Reset reconfigures it for a sample rate.
 */
namespace GravadorDeAudio.Audio
{
    internal sealed class MicrophoneEffectsProcessor
    {
        internal MicrophoneEffectsProcessor(
            int rate, int channelCount, AudioEffectParameters initial)
        {
            channels = channelCount;
            dsp = new AudioEffects(rate, initial);
        }

        internal void Reset(int rate)
        {
            dsp.Configure(rate);
        }

        internal void Process(byte[] buffer, int offset, int count, AudioEffectParameters values)
        {
            dsp.ApplyParameters(values);
            dsp.Process16BitPCM(buffer, offset, count, channels);
        }

        readonly AudioEffects dsp;
        readonly int channels;
    }
}
