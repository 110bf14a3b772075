/*
 * Produces a wet-only reverb signal for one channel, one sample at a time. The constructor sizes
 * every delay line from the sample rate, Configure sets the pre-delay and decay time, Process runs
 * the chain, and Clear empties the delay state. Configure must run before Process yields any tail,
 * because comb feedback and input gain start at zero. Two instances, one with right set, give
 * slightly different stereo reflections.
 */
using System;
namespace GravadorDeAudio.Audio
{
    // Room/hall reverb inspired by dense small-room reverberators: a pre-delay,
    // six early taps, input diffusion, eight damped combs, output
    // diffusion and a one-pole high-pass. The right channel adds small delay offsets.
internal sealed class DenseReverb
    {
        public DenseReverb(int rate, bool right)
        {
            sampleRate = rate;
            // Coefficient of the one-pole high-pass applied before the combs; it depends only on
            // the sample rate.
            dcCoefficient = (float)Math.Exp(-565.4866776461628 / rate);
            // Holds up to 200 ms. At 48000 Hz that is 9601 frames, enough for the largest
            // delayFrames of 9600.
            preDelay = new float[rate / 5 + 1];
            earlyTaps = new int[6];
            // Right-channel lines are 0.17 ms longer, so the two channels' reflections do not line
            // up.
            double offset = right ? 0.17 : 0;
            double[] taps = { 1.3, 2.9, 4.7, 7.1, 10.3, 14.9 };
            for (int i = 0; i < earlyTaps.Length; i++)
                earlyTaps[i] = Frames(taps[i] + offset);
            // 16 ms exceeds the longest early tap (14.9 + 0.17 ms), so every tap index stays
            // inside the ring.
            early = new float[Frames(16) + 1];
            inputDiffusers[0] = new Diffuser(Frames(1.7 + offset));
            inputDiffusers[1] = new Diffuser(Frames(3.1 + offset));
            double[] delays = { 11.3, 13.7, 16.1, 18.7, 21.1, 23.9, 27.7, 31.1 };
            // The damping cutoff is 4500 Hz or 35% of the rate, whichever is lower; at 8000 Hz it
            // is 2800 Hz.
            float damping = (float)(1 - Math.Exp(
                -2 * Math.PI * Math.Min(4500, rate * 0.35) / rate));
            for (int i = 0; i < combs.Length; i++)
                combs[i] = new DampedComb(Frames(delays[i] + offset), damping);
            double[] output = { 1.1, 2.3, 3.7, 5.3 };
            for (int i = 0; i < outputDiffusers.Length; i++)
                outputDiffusers[i] = new Diffuser(Frames(output[i] + offset));
        }

        /// <summary>
        /// Rounds to whole frames and never returns less than 1, so no buffer is empty. For
        /// example, 1.3 ms at 48000 Hz is 62 frames.
        /// </summary>
        int Frames(double milliseconds)
        {
            return Math.Max(1, (int)Math.Round(
                sampleRate * milliseconds / 1000));
        }

        public void Configure(float room, int preDelayMilliseconds)
        {
            // Clamps the pre-delay to 0..200 ms and converts it with integer arithmetic. At 44100
            // Hz, 50 ms gives 2205 frames.
            delayFrames = Math.Min(preDelay.Length - 1,
                Math.Min(200, Math.Max(0, preDelayMilliseconds)) * sampleRate / 1000);
            room = Math.Max(0, Math.Min(1, room));
            // Feedback is recomputed only when room changes. lastRoom starts at -1, so the first
            // call always sets it.
            if (room == lastRoom) return;
            // Room 0..1 maps linearly to a decay of 0.15..4 s; room 0.5 gives 2.075 s.
            double seconds = 0.15 + 3.85 * room;
            foreach (DampedComb comb in combs)
                comb.Feedback = (float)Math.Pow(0.001, comb.Length / (sampleRate * seconds));
            lastRoom = room;
        }

        public float Process(float input)
        {
            // Writes before reading, so a pre-delay of 0 frames returns the current input.
            preDelay[preIndex] = input;
            int delayed = preIndex - delayFrames;
            if (delayed < 0) delayed += preDelay.Length;
            float tank = preDelay[delayed];
            preIndex = (preIndex + 1) % preDelay.Length;
            foreach (Diffuser diffuser in inputDiffusers) tank = diffuser.Process(tank);
            early[earlyIndex] = tank;
            float earlyOutput = 0;
            for (int i = 0; i < earlyTaps.Length; i++)
            {
                int tap = earlyIndex - earlyTaps[i];
                if (tap < 0) tap += early.Length;
                earlyOutput += early[tap] * earlyWeights[i];
            }
            earlyIndex = (earlyIndex + 1) % early.Length;
            // One-pole high-pass on the diffused signal. Values below 1e-20 are flushed to zero to
            // avoid denormal slowdowns.
            float cleaned = tank - previousTailInput + dcCoefficient * previousTailOutput;
            if (Math.Abs(cleaned) < 1e-20F) cleaned = 0;
            previousTailInput = tank;
            previousTailOutput = cleaned;
            // Normalises the high-pass so its gain at the Nyquist frequency is 1.
            cleaned *= (1F + dcCoefficient) / 2F;
            float tail = 0;
            foreach (DampedComb comb in combs) tail += comb.Process(cleaned) * 0.35355338F;
            foreach (Diffuser diffuser in outputDiffusers) tail = diffuser.Process(tail);
            // The dry input is not mixed in; only early reflections and tail are returned.
            return (0.55F * earlyOutput) + 0.9F * tail;
        }

        /// <summary>
        /// Resets buffers, indices and filter memory but keeps delayFrames, comb feedback and
        /// lastRoom, so no new Configure is needed.
        /// </summary>
        public void Clear()
        {
            Array.Clear(preDelay, 0, preDelay.Length);
            Array.Clear(early, 0, early.Length);
            preIndex = earlyIndex = 0;
            previousTailInput = previousTailOutput = 0;
            foreach (DampedComb comb in combs) comb.Clear();
            foreach (Diffuser diffuser in inputDiffusers) diffuser.Clear();
            foreach (Diffuser diffuser in outputDiffusers) diffuser.Clear();
        }

        /// <summary>
        /// Schroeder-style allpass with gain 0.5. It spreads transients in time without changing
        /// the long-term level.
        /// </summary>
        sealed class Diffuser
        {
            public Diffuser(int frames) { buffer = new float[frames]; }
            public float Process(float input)
            {
                float delayed = buffer[index] - 0.5F * input;
                float value = input + 0.5F * delayed;
                buffer[index] = Math.Abs(value) < 1e-20F ? 0 : value;
                index = (index + 1) % buffer.Length;
                return delayed;
            }
            public void Clear()
            {
                Array.Clear(buffer, 0, buffer.Length);
                index = 0;
            }
            readonly float[] buffer;
            int index;
        }

        /// <summary>
        /// Comb with a one-pole low-pass in its feedback path. The Feedback setter also sets
        /// inputGain to sqrt(1 - feedback²), so feedback 0.8 gives an input gain of 0.6.
        /// </summary>
        sealed class DampedComb
        {
            public float Feedback
            {
                set
                {
                    feedback = value;
                    inputGain = (float)Math.Sqrt(1 - value * value);
                }
            }
            public int Length { get { return buffer.Length; } }
            public DampedComb(int frames, float coefficient)
            {
                buffer = new float[frames];
                smoothing = coefficient;
            }
            public float Process(float input)
            {
                float delayed = buffer[index];
                // Low-passes the recirculated signal, so high frequencies die away faster than low
                // ones.
                filtered += smoothing * (delayed - filtered);
                if (Math.Abs(filtered) < 1e-20F) filtered = 0;
                float value = input * inputGain + filtered * feedback;
                buffer[index] = Math.Abs(value) < 1e-20F ? 0 : value;
                index = (index + 1) % buffer.Length;
                return delayed;
            }
            public void Clear()
            {
                Array.Clear(buffer, 0, buffer.Length);
                index = 0;
                filtered = 0;
            }
            readonly float[] buffer;
            readonly float smoothing;
            int index;
            float filtered, feedback, inputGain;
        }
        readonly int sampleRate;
        readonly float[] preDelay, early;
        readonly Diffuser[] inputDiffusers = new Diffuser[2];
        readonly DampedComb[] combs = new DampedComb[8];
        readonly Diffuser[] outputDiffusers = new Diffuser[4];
        readonly float[] earlyWeights = { 0.30F, 0.23F, 0.18F, 0.13F, 0.10F, 0.06F };
        readonly int[] earlyTaps;
        readonly float dcCoefficient;
        int preIndex, earlyIndex, delayFrames;
        float previousTailInput, previousTailOutput, lastRoom = -1;
    }
}
