/*
 * Levels a microphone signal one frame at a time. Every 10 ms it measures RMS and picks a gain
 * toward the target, then smooths that gain. It then applies a fast compressor and a final peak
 * ceiling to both channels. Configure must precede Process, and Reset clears the state between
 * streams.
 */
using System;

namespace GravadorDeAudio.Audio
{
    internal sealed class MicrophoneDynamics
    {
        public MicrophoneDynamics(int rate)
        {
            // 480 frames at 48000 Hz.
            controlFrames = Math.Max(1, rate / 100);
            gainDown = Coefficient(rate, 0.02);
            gainUp = Coefficient(rate, 0.8);
            compressorAttack = Coefficient(rate, 0.001);
            compressorRelease = Coefficient(rate, 0.12);
        }

        /// <summary>
        /// One-pole smoothing step for a time constant; 0.02 s at 48000 Hz gives about 0.00104 per
        /// frame.
        /// </summary>
        static float Coefficient(int rate, double seconds)
        {
            return (float)(1 - Math.Exp(-1 / (rate * seconds)));
        }

        public void Configure(float targetDb, float maximumGainDb)
        {
            // Clamps the target to -30..-12 dB and the maximum gain to 0..24 dB; -18 dB becomes
            // about 0.126.
            target = (float)Math.Pow(10, Math.Max(-30, Math.Min(-12, targetDb)) / 20);
            maximumGain = (float)Math.Pow(10, Math.Max(0, Math.Min(24, maximumGainDb)) / 20);
        }

        public void Reset()
        {
            gain = desiredGain = compression = 1;
            energy = 0;
            frames = 0;
        }

        public void Process(ref float left, ref float right, int channels)
        {
            energy += channels == 1 ? left * left
                : (left * left + right * right) * 0.5;
            if (++frames == controlFrames)
            {
                double rms = Math.Sqrt(energy / frames);
                // Approximately -50 dBFS.
                desiredGain = rms < 0.003162278 ? 1 : (float)Math.Max(
                    0.12589254, Math.Min(maximumGain, target / rms));
                energy = 0;
                frames = 0;
            }
            // Gain falls with the 20 ms coefficient and rises with the slower 0.8 s one.
            gain += (desiredGain - gain) * (desiredGain < gain ? gainDown : gainUp);
            float peak = Math.Max(Math.Abs(left),
                channels == 1 ? 0F : Math.Abs(right));
            float level = peak * gain;
            // Above the threshold, the level follows a 4:1 slope. A level twice the threshold gets
            // compression 2^-0.75, about 0.59.
            float desiredCompression = level <= 0.25118864F ? 1 : (float)Math.Pow(
                level / 0.25118864F, 1 / 4.0 - 1);
            compression += (desiredCompression - compression) * (
                desiredCompression < compression
                    ? compressorAttack : compressorRelease);
            float adjusted = gain * compression;
            // Caps the factor so the louder channel's peak, once scaled, never exceeds the fixed
            // ceiling.
            if (peak > 0) adjusted = Math.Min(adjusted, 0.94406086F / peak);
            left *= adjusted;
            right *= adjusted;
        }

        readonly int controlFrames;
        readonly float gainDown, gainUp, compressorAttack, compressorRelease;
        float target, maximumGain, gain = 1, desiredGain = 1, compression = 1;
        double energy;
        int frames;
    }

}
