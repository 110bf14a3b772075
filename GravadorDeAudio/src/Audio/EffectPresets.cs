/*
 * Lists fixed equalizer and reverb presets, each pairing a display name with integer values. The
 * classes only hold readonly fields set in their constructors, and nothing here applies the values
 * to audio.
 */
namespace GravadorDeAudio.Audio
{
    // Named presets for the interface: equalizer gains in dB, reverb
    // Mix/Room from 0 to 100.
    internal sealed class EqualizerPreset
    {
        public readonly string Name;
        public readonly int Low;
        public readonly int Mid;
        public readonly int High;
        public EqualizerPreset(string name, int low, int mid, int high)
        {
            Name = name; Low = low; Mid = mid; High = high;
        }
    }

    internal sealed class ReverbPreset
    {
        public readonly string Name;
        public readonly int Mix;
        public readonly int Room;
        public ReverbPreset(string name, int mix, int room)
        {
            Name = name; Mix = mix; Room = room;
        }
    }

    internal static class EffectPresets
    {
        /// <summary>
        /// Band gains in dB for low, mid and high. The first entry is flat, and values across the
        /// list range from -12 to +9.
        /// </summary>
        public static readonly EqualizerPreset[] Equalizer =
        {
            new EqualizerPreset("Padrão / Neutro", 0, 0, 0),
            new EqualizerPreset("Voz clara e presente", -6, 5, 7),
            new EqualizerPreset("Voz encorpada / Podcast", 7, -3, -4),
            new EqualizerPreset("Redução forte de graves", -12, 2, 3),
            new EqualizerPreset("Brilho e presença", -3, 3, 9),
            new EqualizerPreset("Voz quente e suave", 4, -2, -7),
            new EqualizerPreset("Voz de rádio / Médios em destaque", -12, 9, -10)
        };

        /// <summary>
        /// After the first entry, mix rises from 3 to 55 and room from 5 to 90. The first entry has
        /// mix 0 with room 50.
        /// </summary>
        public static readonly ReverbPreset[] Reverb =
        {
            new ReverbPreset("Desativado / Sem reverb", 0, 50),
            new ReverbPreset("Ambiência mínima / Muito discreto", 3, 5),
            new ReverbPreset("Sala pequena / Discreto", 6, 10),
            new ReverbPreset("Locução suave", 9, 18),
            new ReverbPreset("Ambiente natural suave", 12, 25),
            new ReverbPreset("Estúdio curto", 16, 35),
            new ReverbPreset("Sala acolhedora", 22, 45),
            new ReverbPreset("Palco pequeno", 30, 60),
            new ReverbPreset("Auditório / Espaço amplo", 40, 75),
            new ReverbPreset("Catedral / Cauda longa", 55, 90)
        };
    }
}
