using Belnozo.Items;

namespace Belnozo.Audio;

/// <summary>
/// The voice an NPC talks with when nothing has been recorded for what it said:
/// its words cut into little vowel sounds, each spoken <b>tuned to a note</b>.
/// </summary>
public static class Babble
{
    public const float MaleVoicedHz = 146.83f;

    public const float FemaleVoicedHz = 261.63f;

    public const float MaleHomeHz = 98f;

    public const float FemaleHomeHz = 174.61f;

    /// <summary>NPC <see cref="Gender"/> -> the note his voice is tuned to.</summary>
    public static float VoicedHz(Gender gender) => gender == Gender.Female ? FemaleVoicedHz : MaleVoicedHz;

    /// <summary>NPC <see cref="Gender"/> -> the home the sounds are tuned to.</summary>
    public static float HomeHz(Gender gender) => gender == Gender.Female ? FemaleHomeHz : MaleHomeHz;

    /// <summary>The scale the steps climb, in semitones above the home note.</summary>
    public static readonly int[] Scale = [0, 2, 4, 7, 9];

    /// <summary>The highest step a syllable is sung on.</summary>
    public const int Top = 5;

    /// <summary>The step a question ends on.</summary>
    public const int Asking = 4;

    /// <summary>The fewest letters between the starts of two syllables of one word.</summary>
    public const int Apart = 3;

    /// <summary>A step's height above the home note, in semitones: the scale, an octave higher each time round.</summary>
    public static int Semitones(int step) => 12 * (step / Scale.Length) + Scale[step % Scale.Length];

    /// <summary>The sound a voice says a vowel with.</summary>
    public static string Sound(string vowel, Gender gender) => (gender == Gender.Female ? Women : Men)[vowel];

    /// <summary>A note's pitch, given the voice's.</summary>
    public static float Pitch(float voice, int step, Gender gender) =>
        voice * HomeHz(gender) / VoicedHz(gender) * MathF.Pow(2, Semitones(Math.Max(0, step)) / 12f);

    /// <summary>
    /// Sing <paramref name="lines"/>: every sentence's syllables, each given a
    /// note of its tune.  <c>?</c>, <c>!</c> and <c>.</c> end a sentence; a
    /// comma, colon or semicolon marks a pause after the syllable before it.
    /// </summary>
    public static List<Note> Tune(IReadOnlyList<string> lines, uint person)
    {
        var notes = new List<Note>();
        var sentence = new List<Syllable>();
        var sentences = 0;
        var offset = 0;
        foreach (var line in lines)
        {
            var i = 0;
            while (i < line.Length)
            {
                var ch = line[i];
                if (Wordy(ch))
                {
                    var start = i;
                    while (i < line.Length && Wordy(line[i])) i++;
                    Word(line, start, i, offset, sentence);
                    continue;
                }
                // A pause needs a syllable before it; punctuation at the start of a sentence is
                // ignored.
                if ((ch is ',' or ':' or ';') && sentence.Count > 0)
                    sentence[^1] = sentence[^1] with { Pause = true };
                if ((ch is '!' or '.' or '?') && sentence.Count > 0)
                {
                    Sing(sentence, ch, person, sentences++, notes);
                    sentence.Clear();
                }
                i++;
            }
            // Syllable positions count across all lines as if they were joined with no separator.
            offset += line.Length;
        }
        // Text left without closing punctuation is sung as a plain statement.
        if (sentence.Count > 0) Sing(sentence, '.', person, sentences, notes);
        return notes;
    }

    /// <summary>One sung syllable: when it is said, on which step, with which vowel and how loud.</summary>
    public readonly record struct Note(int At, int Step, string Vowel, float Weight);

    /// <summary>One vowel sound inside a sentence being sung.</summary>
    private readonly record struct Syllable(int At, string Vowel, bool Starts, bool Pause = false);

    /// <summary>The five vowel sounds, and the hum a word without one gets.</summary>
    public static readonly string[] Vowels = ["a", "e", "i", "o", "u", Hum];

    /// <summary>The vowel sounds' names.</summary>
    public const string Ah = "a", Eh = "e", Ee = "i", Oh = "o", Oo = "u", Hum = "hum";

    /// <summary>The male voice's sounds, by vowel.</summary>
    private static readonly Dictionary<string, string> Men = Vowels.ToDictionary(v => v, v => $"npc_babble_male_{v}");

    /// <summary>The female voice's sounds, by vowel.</summary>
    private static readonly Dictionary<string, string> Women = Vowels.ToDictionary(v => v, v => $"npc_babble_female_{v}");

    /// <summary>Every sound both voices use.</summary>
    public static readonly string[] Sounds = [.. Men.Values, .. Women.Values];

    private static bool Wordy(char c) => char.IsLetterOrDigit(c) || c == '\'';

    private static bool Vowel(string text, int at, int start) => char.ToUpperInvariant(text[at]) switch
    {
        'A' or 'E' or 'I' or 'O' or 'U' => true,
        'Y' => at > start,
        _ => false,
    };

    private static void Word(string text, int start, int end, int offset, List<Syllable> into)
    {
        var groups = new List<(int From, int To)>();
        for (var i = start; i < end; i++)
        {
            if (!Vowel(text, i, start)) continue;
            var from = i;
            while (i + 1 < end && Vowel(text, i + 1, start)) i++;
            groups.Add((from, i + 1));
        }
        // A trailing silent e is dropped only when another vowel group remains, so "the" keeps its
        // one syllable.
        if (groups.Count > 1 && SilentE(text, groups[^1].From, groups[^1].To, end))
            groups.RemoveAt(groups.Count - 1);
        if (groups.Count == 0)
        {
            // A word with no vowel is one syllable: a number says "e", anything else hums.
            into.Add(new(offset + start, char.IsDigit(text[start]) ? Eh : Hum, true));
            return;
        }
        var last = start;
        into.Add(new(offset + start, Sounded(text, groups[0].From, groups[0].To), true));
        for (var g = 1; g < groups.Count; g++)
        {
            var at = groups[g].From - 1;
            // A syllable starts one letter before its vowel group (the consonant), unless that
            // would come closer than Apart letters to the last start; it then tries the vowel
            // itself, and is dropped if that is still too close. In "idea" the groups sit at 0 and
            // 2-3: 1 and 2 are both under 3 apart from 0, so the word gives one syllable.
            if (at - last < Apart) at = groups[g].From;
            if (at - last >= Apart)
            {
                into.Add(new(offset + at, Sounded(text, groups[g].From, groups[g].To), false));
                last = at;
            }
        }
    }

    private static bool SilentE(string text, int from, int to, int end)
    {
        if (to - from != 1 || char.ToUpperInvariant(text[from]) != 'E') return false;
        var rest = text.Substring(to, end - to).ToUpperInvariant();
        // from - 1 is always inside the text here, because a dropped group is never the word's
        // first.
        var before = char.ToUpperInvariant(text[from - 1]);
        var twoBefore = from - 2 >= 0 ? char.ToUpperInvariant(text[from - 2]) : ' ';
        return rest switch
        {
            "" => before != 'L' || twoBefore is 'A' or 'E' or 'I' or 'O' or 'U' or 'L',
            "S" => !(before is 'C' or 'G' or 'H' or 'S' or 'X' or 'Z'),
            "D" => !(before is 'D' or 'T'),
            _ => false,
        };
    }

    private static string Sounded(string text, int from, int to)
    {
        var pair = text.Substring(from, Math.Min(2, to - from)).ToUpperInvariant();
        return pair switch
        {
            "EE" or "EA" or "IE" => Ee,
            "OO" or "UI" => Oo,
            "OU" or "OA" or "OI" or "OY" or "AU" => Oh,
            "EI" or "EY" or "AI" or "AY" => Eh,
            _ => pair[0] switch
            {
                'A' => Ah,
                'E' => Eh,
                'I' or 'Y' => Ee,
                'O' => Oh,
                _ => Oo,
            },
        };
    }

    private static void Sing(List<Syllable> sentence, char end, uint person, int index, List<Note> into)
    {
        var n = sentence.Count;
        var question = end == '?';
        var excited = end == '!';
        // The salt depends on the person and the sentence's number, so the same person repeats the
        // same tune for the same sentence while different sentences vary.
        var salt = Mix(person, (uint)index);
        var low = excited ? 3 : 2;
        // A plain sentence peaks at step 3 or 4 depending on one bit of the salt; an excited one
        // always peaks at 5.
        var high = excited ? 5 : 3 + (int)(salt & 1);
        var said = low;
        for (var k = 0; k < n; k++)
        {
            var syllable = sentence[k];
            var at = n == 1 ? 1f : k / (float)(n - 1);
            int step;
            // The last syllable lands on the home note, or on step 4 for a question, so a
            // sentence's ending does not depend on its wobble.
            if (k == n - 1) step = question ? 4 : 0;
            else
            {
                // A question arches from step 2 up to 3 mid-sentence and back; otherwise the tune
                // climbs from low to high over the first 30% and then falls toward step 1, never
                // moving more than two steps from the syllable before.
                step = Math.Clamp((int)MathF.Round(question ? 2 + MathF.Sin(at * MathF.PI) : at < .3f ? low + (high - low) * (at / .3f) : high - (high - 1) * ((at - .3f) / .7f)) + Wobble(salt, k), said - 2, said + 2);
                if (syllable.Pause) step = Math.Max(step, 2);
                // The second-to-last syllable is held at or below step 2 so the drop to the last
                // note stays short; a question sits at exactly 2 before rising to 4.
                if (k == n - 2) step = question ? 2 : Math.Min(step, 2);
            }
            // Steps are kept to 0..5 so every note lies within Top.
            step = Math.Clamp(step, 0, 5);
            var weight = syllable.Starts ? 1f : .8f;
            if (k == 0) weight *= 1.1f;
            // The final syllable is never quieter than 0.95, even when it does not start a word.
            if (k == n - 1) weight = MathF.Max(weight, .95f);
            if (excited) weight *= 1.15f;
            into.Add(new(syllable.At, step, syllable.Vowel, weight));
            said = step;
        }
    }

    /// <summary>
    /// Picks a step nudge of -1, 0 or +1 from the mixed hash: residues 0 and 3 move it, 1 and 2
    /// leave it, so half the syllables stay put.
    /// </summary>
    private static int Wobble(uint seed, int k) => (int)(Mix(seed, (uint)(k * unchecked((int)0x9E3779B1))) % 4) switch { 0 => -1, 3 => 1, _ => 0 };

    private static uint Mix(uint a, uint b)
    {
        var x = a ^ (b + 0x9E3779B9 + (a << 6) + (a >> 2));

        x = (x ^ (x >> 15)) * 0x85EBCA77;

        x = (x ^ (x >> 13)) * 0xC2B2AE3D;

        return x ^ (x >> 16);
    }
}
