/*
 * Carries every effect setting as one value type with sequential field layout: equalizer band
 * gains, reverb mix, room, pre-delay and its own equalizer, and the compressor target and gain
 * limit.
 */
using System.Runtime.InteropServices;

namespace GravadorDeAudio.Audio
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct AudioEffectParameters
    {
        internal float LowGainDb, MidGainDb, HighGainDb;
        internal float ReverbMix, ReverbRoomSize;
        internal int ReverbPreDelayMilliseconds;
        internal bool EqualizerEnabled;
        internal bool ReverbEnabled;
        internal bool ReverbEqualizerEnabled;
        internal float ReverbLowGainDb, ReverbMidGainDb, ReverbHighGainDb;
        internal bool CompressorEnabled;
        internal float CompressorTargetDb, CompressorMaximumGainDb;
        internal int ResetVersion;
        /// <summary>
        /// Fields not set here stay zero or false. The defaults therefore give 0 dB gains, zero mix
        /// and pre-delay, and the compressor off.
        /// </summary>
        internal static AudioEffectParameters Defaults
        {
            get
            {
                return new AudioEffectParameters {
                    EqualizerEnabled = true, ReverbEnabled = true,
                    ReverbRoomSize = 0.5F, CompressorTargetDb = -18,
                    CompressorMaximumGainDb = 12
                };
            }
        }
    }
}
