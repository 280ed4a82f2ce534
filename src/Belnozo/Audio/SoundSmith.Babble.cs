using Belnozo.Items;

namespace Belnozo.Audio;

public static partial class SoundSmith
{
    /// <summary>
    /// The villagers' babble (<see cref="Babble"/>): every vowel sound sung by each voice, one steady
    /// note at the pitch its tuning is worked out from (<see cref="Babble.VoicedHz"/>), so a note
    /// played back at a pitch lands on the scale. A syllable is over well inside 0.16 s, so it ends
    /// before the next opens; the hum lasts twice as long.
    /// </summary>
    static void PutBabbleSounds(Action<string, float[]> put)
    {
        foreach (var gender in new[] { Gender.Male, Gender.Female })
            foreach (var vowel in Babble.Vowels)
                put(Babble.Sound(vowel, gender), BabbleSyllable(vowel, Babble.VoicedHz(gender), gender == Gender.Female ? 1.17 : 1.0));
    }

    /// <summary>
    /// One sung vowel: the harmonics of <paramref name="hz"/> (a whole number of each, so the note
    /// never wanders), each as loud as the vowel's three formants let it through, under a short
    /// swell and a soft close. <paramref name="tract"/> scales the formants: a woman's throat is
    /// shorter than a man's.
    /// </summary>
    static float[] BabbleSyllable(string vowel, double hz, double tract)
    {
        (double f1, double f2, double f3) = vowel switch
        {
            Babble.Ah => (730.0, 1090.0, 2440.0),
            Babble.Eh => (530.0, 1840.0, 2480.0),
            Babble.Ee => (300.0, 2250.0, 3000.0),
            Babble.Oh => (570.0, 840.0, 2410.0),
            Babble.Oo => (320.0, 870.0, 2240.0),
            _ => (260.0, 1200.0, 2600.0),
        };
        bool hum = vowel == Babble.Hum;
        // The hum is said through the nose: its upper formants are faint.
        double[] formants = [f1 * tract, f2 * tract, f3 * tract];
        double[] gains = hum ? [1.0, 0.08, 0.03] : [1.0, 0.55, 0.25];
        double seconds = hum ? 0.26 : 0.13;
        int n = (int)(seconds * Rate);
        // Each harmonic's level: the formants' bells (each wider the higher it is) over the
        // throat's own buzz, which is strongest at the note itself, all tilted down with the
        // harmonic's number as a voice's source is.
        int harmonics = (int)(4000 / hz);
        var level = new double[harmonics + 1];
        for (int k = 1; k <= harmonics; k++)
        {
            double f = k * hz, through = 0.35 / k;
            for (int i = 0; i < 3; i++)
            {
                double width = 60 + 0.12 * formants[i];
                through += gains[i] * Math.Exp(-(f - formants[i]) * (f - formants[i]) / (2 * width * width));
            }
            level[k] = through / Math.Sqrt(k);
        }
        var w = new float[n];
        // A 12 ms swell and a raised-cosine close over the last third: loud through the middle,
        // quiet before the end.
        int swell = (int)(0.012 * Rate), close = n / 3;
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate, sum = 0;
            for (int k = 1; k <= harmonics; k++) sum += level[k] * Math.Sin(Tau * k * hz * t);
            double env = i < swell ? (double)i / swell
                       : i > n - close ? 0.5 + 0.5 * Math.Cos(Math.PI * (i - (n - close)) / close)
                       : 1.0;
            w[i] = (float)(sum * env);
        }
        Normalise(w, 0.7f);
        return w;
    }
}
