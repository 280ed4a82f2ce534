using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>How a villager's line is SUNG while it is SAID, fixed by the file rather than by running it.
///
/// A person is not a tone generator with a mouthful of text - they sing a tune, and the same person sings
/// the same words to the same tune every time, while every other person sings them to another. The tune is
/// worked out from the line and from who sang it (<see cref="Babble.Tune"/>), so these checks hold
/// whatever the greetings are written as.</summary>
public static class BabbleSelfTest
{
    static UiRenderer? _ui;

    public static int Run()
    {
        var failures = 0;
        failures += Check("every syllable a villager sings stands on a step of their own scale, none between", EveryNoteOnTheScale);
        failures += Check("a statement comes home on its last syllable; a question climbs from the third to the sixth and is left there", SentencesEndLikeSentences);
        failures += Check("one note per syllable written, on the vowel written there, never two of one word within three letters", OneNotePerSyllable);
        failures += Check("the same person sings the same words to the same tune every time, and another person to another", TunesBelongToPeople);
        failures += Check("every babble file is one steady note at the pitch the tuning is worked out from, and short", FilesAreOneSteadyNote);
        failures += Check("the greeting hum is the home note; a long frame sings one note; SAY IT ALL leaves none queued; a new page sings", GreetingSkipsAndPages);
        Console.WriteLine(failures == 0 ? "All NPC babble checks passed." : $"{failures} NPC babble check(s) FAILED.");
        return failures;
    }

    /// <summary>A failed check does not end the run - the rest would be skipped and nobody would find out
    /// what else broke.</summary>
    static int Check(string what, Func<bool> check)
    {
        bool passed;
        try { passed = check(); }
        catch (Exception e) { Console.WriteLine("    threw " + e.GetType().Name + ": " + e.Message); passed = false; }
        finally { Sfx.Override = null; }

        Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    static bool Fail(string why) { Console.WriteLine("    " + why); return false; }

    static UiRenderer Ui => _ui ??= new UiRenderer();

    /// <summary>The shipped kinds of person, and an asker, whose greeting holds a question and a comma.</summary>
    static IEnumerable<NpcTypeBlueprint> Cast() =>
        NpcTypeDatabase.Shipped().Append(new NpcTypeBlueprint
        {
            Id = "asker", Name = "Asker",
            Dialogue = ["ARE YOU LOST? THE ROAD NORTH IS SAFER, IF SLOWER. MIND THE BRIDGE!"],
        });

    static Villager Person(NpcTypeBlueprint type, string name, Gender gender = Gender.Male)
        => new(type, type.Id, name, "Testholm", (0, 0), Vector3.Zero, 0f, "", gender);

    /// <summary>Every note of one line of one person's greeting, in order, with the volume it was played at
    /// and the pitch the ear heard: the first line of a first greeting, from the top of it, the way the
    /// screen opens. A frame is asked for at a time, as a player's frame is.</summary>
    static List<(string sound, float volume, float pitch)> Sing(NpcTypeBlueprint type, string name, Gender gender = Gender.Male)
    {
        var heard = new Heard();
        Sfx.Override = heard;
        // Fixing RingOf at 1 keeps the tune from varying with anything but the person and the
        // line.
        var screen = new DialogueScreen(new Widgets(Ui)) { RingOf = _ => 1 };
        screen.Open(Person(type, name, gender), new Player());

        // This stops after 3600 frames, one minute at 60 per second, even if the screen never
        // stops speaking, so a stuck line fails instead of hanging the run.
        for (var frame = 0; screen.StillSpeaking && frame < 3600; frame++) screen.Update(1f / 60f);
        Sfx.Override = null;
        return heard.Sounds;
    }

    /// <summary>How high a note was, in semitones above the voice's home note - the same ladder, or it is
    /// not.</summary>
    static double OverHome(float pitch, Villager person) =>
        12.0 * Math.Log2(pitch / Babble.Pitch(DialogueScreen.Voice(person), 0, person.Gender));

    /// <summary>The pitch a voice's note 0 is voiced at, when it is said plain - what the town is tuned to.</summary>
    static float HomeOf(Villager person) => Babble.Pitch(DialogueScreen.Voice(person), 0, person.Gender) * Babble.VoicedHz(person.Gender);

    static string Steps(IEnumerable<Babble.Note> notes) =>
        string.Join(" ", notes.Select(n => n.Step));

    static bool EveryNoteOnTheScale()
    {
        // Every note sung is measured in semitones over the singer's home note, and must land on one of
        // the six steps of the scale.
        var steps = Enumerable.Range(0, 6).Select(Babble.Semitones).ToArray();
        var checked_ = 0;
        var homeHighestMan = 0f;
        var homeLowestWoman = float.MaxValue;
        foreach (var gender in Enum.GetValues<Gender>()) foreach (var type in Cast()) foreach (var name in People)
        {
            var villager = Person(type, name, gender);
            var words = Babble.Vowels.Select(v => Babble.Sound(v, gender)).ToHashSet();

            foreach (var (sound, _, pitch) in Sing(type, name, gender))
            {
                if (!words.Contains(sound))
                    return Fail($"{name} the {type.Id}, a {gender}, sang '{sound}', which is not one of a {gender}'s babble syllables");

                var over = OverHome(pitch, villager);
                var offStep = steps.Min(s => Math.Abs(over - s));
                if (offStep > 0.01) return Fail($"{name} the {type.Id}, a {gender}, sang {over:0.000} semitones over home, {offStep:0.000} off the nearest step of the scale");
                checked_++;
            }

            // ...and every voice's home note lies between its gender's lowest home note and 1.42 times it.
            var home = HomeOf(villager);
            var low = Babble.HomeHz(gender);
            // The allowed range runs from the gender's lowest home to 1.42 times it, with 0.01 Hz
            // of slack for float rounding.
            if (home < low - 0.01f || home > low * 1.42f + 0.01f)
                return Fail($"{name}, a {gender}, has a home note of {home:0.0} Hz, outside {low:0.0} to {low * 1.42f:0.0}");
            if (gender == Gender.Male) homeHighestMan = MathF.Max(homeHighestMan, home);
            else homeLowestWoman = MathF.Min(homeLowestWoman, home);
        }

        // ...with women's homes over men's.
        if (homeLowestWoman <= homeHighestMan)
            return Fail($"the lowest woman's home note ({homeLowestWoman:0.0} Hz) is not over the highest man's ({homeHighestMan:0.0} Hz)");

        Console.WriteLine($"    {checked_} notes sung across {Cast().Count()} kinds of person x {People.Length} people x man and woman, every one on a step;" +
                          $" men's homes to {homeHighestMan:0.0} Hz, women's from {homeLowestWoman:0.0} Hz");
        // More than 600 notes must have been sung. A screen that sings nothing would otherwise
        // pass every per-note test trivially.
        return checked_ > 600 || Fail($"only {checked_} notes were sung across every greeting");
    }

    static readonly string[] People = { "Wren Ashdown", "Tobin Marsh", "Elsie Brook", "Hale Varrow", "Mira Quell" };

    static bool SentencesEndLikeSentences()
    {
        // Every greeting, and two lines of the check's own, split at each full stop, exclamation and
        // question mark, sung by forty different people.
        var lines = Cast().SelectMany(t => t.Dialogue).Append("YOU ARE IN TESTHOLM.")
                          .Append("HRM. WHO GOES THERE? ME.").ToList();
        var statements = 0;
        var questions = 0;

        for (uint person = 1; person <= 40; person++)
        foreach (var line in lines)
        {
            // Each of the forty people gets a different seed. uint multiplication wraps rather
            // than throwing here, so large products are still valid seeds.
            var notes = Babble.Tune(new[] { line }, person * 2654435761u);
            var start = -1;
            for (var i = 0; i < line.Length; i++)
            {
                if (line[i] is not ('.' or '!' or '?')) continue;
                // These are the notes strictly after the previous stop mark and before this one,
                // which is one sentence's notes. Runs of punctuation leave an empty set, which is
                // skipped.
                var said = notes.Where(n => n.At > start && n.At < i).ToList();
                start = i;
                if (said.Count == 0) continue;

                if (line[i] == '?')
                {
                    questions++;
                    // The third-step rule only applies when the sentence has a second-to-last
                    // note. A one-syllable question need only end on step 4.
                    if (said[^1].Step != 4 || (said.Count > 1 && said[^2].Step != 2))
                        return Fail($"\"{line}\" (person {person}): a question sung {Steps(said)} - it should climb from the third ({2}) to the sixth ({4})");
                }
                else
                {
                    statements++;
                    if (said[^1].Step != 0 || (said.Count > 1 && said[^2].Step > 2))
                        return Fail($"\"{line}\" (person {person}): a sentence sung {Steps(said)} - it should come home ({0}) from the third or under");
                }

                // Within a sentence, the ordinary rule: no leap wider than two steps - except the last
                // two, which may take three.
                for (var i2 = 1; i2 < said.Count - 1; i2++)
                {
                    // Only the final leap, into the last note, may span three steps. Every earlier
                    // pair is held to two.
                    var span = i2 == said.Count - 2 ? 3 : 2;
                    if (Math.Abs(said[i2].Step - said[i2 - 1].Step) > span)
                        return Fail($"\"{line}\" (person {person}): sung {Steps(said)} - a leap of more than {span} steps before the ending");
                }
            }
        }

        // A comma reads as up - it is not at home - with the rise on the syllable the comma follows.
        const string compound = "THE ROAD NORTH IS SAFER, IF SLOWER.";
        var comma = compound.IndexOf(',');
        for (uint person = 1; person <= 40; person++)
        {
            // This takes the last note written before the comma, which is the syllable the comma
            // follows.
            var before = Babble.Tune(new[] { compound }, person * 2654435761u).Last(n => n.At < comma);
            if (before.Step < 2) return Fail($"\"{compound}\" (person {person}): the syllable before the comma is on step {before.Step}, under the third - it sounds finished");
        }

        // At least one statement and one question must have been checked, so a tuner that found no
        // punctuation cannot pass.
        return statements > 0 && questions > 0 || Fail($"{statements} statements and {questions} questions checked - one of each at least");
    }

    static bool OneNotePerSyllable()
    {
        // What is pitched is a reading of what is written - a vowel to the syllable it stands for, at the
        // letter it is written at.
        foreach (var (line, vowels, at) in new[]
        {
            ("THE FORGE RUNS HOT TODAY.", new[] { "e", "o", "u", "o", "o", "e" }, new[] { 0, 4, 10, 15, 19, 22 }),
            ("GOOD STEEL TAKES TIME.", new[] { "u", "i", "a", "i" }, new[] { 0, 5, 11, 17 }),
            ("A TABLE, TWO PLACES, NEEDED HERE.", new[] { "a", "a", "e", "o", "a", "e", "i", "e", "e" },
             new[] { 0, 2, 5, 9, 13, 16, 21, 24, 28 }),
            // A word with no vowel is sung as the hum; numbers are sung too.
            ("HRM. 12 DAYS.", new[] { "hum", "e", "e" }, new[] { 0, 5, 8 }),
            ("EVERY ABOUT.", new[] { "e", "i", "a" }, new[] { 0, 3, 6 }),
        })
        {
            var notes = Babble.Tune(new[] { line }, 7);
            var done = string.Join(" ", notes.Select(n => $"{n.Vowel}@{n.At}"));

            if (!notes.Select(n => n.Vowel).SequenceEqual(vowels))
                return Fail($"\"{line}\" sung as {done}; wanted {string.Join(" ", vowels.Zip(at, (v, a) => $"{v}@{a}"))}");
            if (!notes.Select(n => n.At).SequenceEqual(at))
                return Fail($"\"{line}\" sung as {done}; wanted {string.Join(" ", vowels.Zip(at, (v, a) => $"{v}@{a}"))}");
        }

        foreach (var line in Cast().SelectMany(t => t.Dialogue).Append("YOU ARE IN TESTHOLM."))
        {
            var notes = Babble.Tune(new[] { line }, 7);
            for (var i = 1; i < notes.Count; i++)
            {
                var gap = notes[i].At - notes[i - 1].At;
                // Never two notes of one word within three letters - closer is one vowel and a glide
                // between. A note opening a new word may come two letters after the last.
                var splitsWord = !char.IsLetterOrDigit(line[notes[i].At - 1]) && line[notes[i].At - 1] != '\'';
                if (gap < (splitsWord ? 2 : 3)) return Fail($"\"{line}\": notes at letters {notes[i - 1].At} and {notes[i].At}, {gap} apart");
            }
        }

        // A line break ends the word, whatever the letters do: "HELLO THERE" on its own line sings three
        // syllables before the next line starts.
        var brokenInto = Babble.Tune(new[] { "HELLO THERE", "YOU ARE IN TESTHOLM." }, 7);
        // Only notes written inside "HELLO THERE" are counted. The second line's positions start
        // past its length.
        var heardBeforeTheBreak = brokenInto.Count(n => n.At < "HELLO THERE".Length);
        return heardBeforeTheBreak == 3 || Fail($"\"HELLO THERE\" then \"YOU ARE...\" on the next line: {heardBeforeTheBreak} syllables before the break, not 3 - the break did not end the word");
    }

    static bool TunesBelongToPeople()
    {
        // The same words sung twice by one person must come out the same; sung by another person they
        // must come to another tune, in another voice.
        var teller = new NpcTypeBlueprint { Id = "teller", Name = "Teller", Dialogue = ["EVERY ROOF IN THIS PLACE CAME OFF MY BENCH. GREEN TIMBER WARPS. SO DO HASTY PLANS."] };
        var first = Sing(teller, "Wren Ashdown");
        var again = Sing(teller, "Wren Ashdown");
        // The first run must hold at least 20 notes, so two empty runs do not count as matching.
        if (first.Count < 20 || !first.SequenceEqual(again))
            return Fail($"Wren sang the same words two ways ({first.Count} notes, then {again.Count})");

        // Rounding to whole semitones compares the shape of the two tunes and not the voices'
        // pitch. The two voices are checked apart below.
        var shape = first.Select(s => Math.Round(OverHome(s.pitch, Person(teller, "Wren Ashdown")))).ToList();
        var another = Sing(teller, "Tobin Marsh").Select(s => Math.Round(OverHome(s.pitch, Person(teller, "Tobin Marsh")))).ToList();
        if (shape.SequenceEqual(another)) return Fail("Wren and Tobin sang the same words to exactly the same tune");

        var wren = DialogueScreen.Voice(Person(teller, "Wren Ashdown"));
        var tobin = DialogueScreen.Voice(Person(teller, "Tobin Marsh"));
        return MathF.Abs(wren - tobin) > 0.01f || Fail($"Wren and Tobin have the same voice ({wren:0.000}, {tobin:0.000})");
    }

    static bool FilesAreOneSteadyNote()
    {
        var bank = new SoundBank(Paths.Sfx);
        var rate = AudioEngine.Format.SampleRate;
        var checked_ = 0;

        foreach (var gender in Enum.GetValues<Gender>()) foreach (var vowel in Babble.Vowels)
        {
            var sound = Babble.Sound(vowel, gender);
            var voiceHome = Babble.VoicedHz(gender);

            var variants = bank.Variants(sound);
            if (variants.Count == 0) return Fail($"no '{sound}' in content/sfx - forge it with tools/SfxForge");

            // Short, so a syllable is over before the next one opens; a hum may last twice as long.
            var limit = vowel == "hum" ? 0.32f : 0.16f;

            foreach (var variant in variants)
            {
                var s = variant.Samples;
                // rate/200 samples is 5 ms, which is 240 samples at 48,000 Hz.
                var window = rate / 200;
                var windowLen = 1024;

                // Over means more than 20 dB under its peak, read in 5 ms blocks.
                var levels = new List<float>();
                for (var at = 0; at + window <= s.Length; at += window) levels.Add(Rms(s, at, window));
                var peak = levels.Max();
                // A tenth of the peak RMS is 20 dB under it. This gives the last 5 ms block still
                // louder than that.
                var last = levels.FindLastIndex(l => l > peak * 0.1f);

                // last*window is the sample where that block starts. It is compared with the limit
                // in samples, for example 0.16*48000 = 7680.
                if (last * window > limit * rate)
                    return Fail($"{variant.Name} is still within 20 dB of its peak {last * window * 1000 / rate} ms in - a syllable must be over by {limit * 1000f:0} ms");

                // And its body - from 30 ms in until it falls away - is one steady note, at the pitch this
                // kind of person is tuned to.
                var readings = new List<double>();
                // Each step ends early enough to leave a window plus the longest lag, rate/80,
                // before the fall-off point. Readings start 30 ms in to skip the attack and are
                // taken every 10 ms.
                for (var at = (int)(0.030f * rate); at + windowLen + rate / 80 < last * window; at += rate / 100)
                {
                    // Quiet blocks, under a fifth of the peak, are skipped so fading tails give no
                    // pitch reading.
                    if (Rms(s, at, windowLen) < peak * 0.2f) continue;
                    // This is a reading in semitones from the voice's pitch. For the check below
                    // to pass it must be within ±0.1.
                    if (PitchAt(s, at, windowLen, rate) is { } hz) readings.Add(12.0 * Math.Log2(hz / voiceHome));
                }

                if (readings.Count < 3) return Fail($"{variant.Name}: no steady pitch found in its body ({readings.Count} readings)");
                var low = readings.Min();
                var high = readings.Max();
                if (Math.Abs(low) > 0.1 || Math.Abs(high) > 0.1)
                    return Fail($"{variant.Name} is voiced {low:+0.00;-0.00} to {high:+0.00;-0.00} semitones off {voiceHome} Hz - every {gender} babble file must be voiced there, or its notes land off the scale");

                checked_++;
            }
        }

        Console.WriteLine($"    {checked_} files, each one steady note within a tenth of a semitone of its voice's pitch" +
                          $" ({146.83f} Hz a man's, {261.63f} Hz a woman's)");
        return true;
    }

    static float Rms(float[] s, int from, int length)
    {
        double sum = 0;
        var count = 0;
        for (var i = from; i < from + length && i < s.Length; i++) { sum += s[i] * s[i]; count++; }
        return count == 0 ? 0 : (float)Math.Sqrt(sum / count);
    }

    /// <summary>One stretch's fundamental in Hz, by a normalised difference function, or null where no
    /// such note is.</summary>
    static double? PitchAt(float[] s, int from, int window, int rate)
    {
        // Lags from 600 Hz down to 80 Hz, which holds both voices.
        var lowestLag = rate / 600;
        var highestLag = rate / 80;
        // The inner loop reads up to from+window+highestLag, so a stretch that close to the end
        // gives no reading rather than indexing past the samples.
        if (from + window + highestLag >= s.Length) return null;

        // diff[lag] is the summed squared difference between the stretch and itself shifted by lag
        // samples. It is near zero where the shift equals a whole period of the note.
        var diff = new double[highestLag + 1];
        for (var lag = 1; lag <= highestLag; lag++)
        {
            double sum = 0;
            for (var i = 0; i < window; i++)
            {
                var d = s[from + i] - s[from + i + lag];
                sum += d * d;
            }
            diff[lag] = sum;
        }

        var normalised = new double[highestLag + 1];
        double running = 0;
        normalised[0] = 1;
        for (var lag = 1; lag <= highestLag; lag++)
        {
            running += diff[lag];
            // Each difference is divided by the mean of all differences up to its lag, so small
            // lags are not favoured just for being small. Lag 0 is pinned to 1 and has no meaning
            // of its own.
            normalised[lag] = running > 0 ? diff[lag] * lag / running : 1;
        }

        var best = -1;
        for (var lag = lowestLag; lag <= highestLag; lag++)
        {
            // The first lag under 0.12 is taken, then walked on down to the bottom of that dip.
            // Taking the first dip, not the deepest, keeps a lag of two periods from winning and
            // halving the reading.
            if (normalised[lag] < 0.12) { for (; lag + 1 <= highestLag && normalised[lag + 1] < normalised[lag]; lag++) { } best = lag; break; }
        }
        // The parabola below needs a neighbour on each side of best. A dip at either edge of the
        // range is given up as no note.
        if (best < 1 || best >= highestLag) return null;

        var (a, b, c) = (normalised[best - 1], normalised[best], normalised[best + 1]);
        var acurv = a - 2 * b + c;
        // This fits a parabola through the three points to place the true minimum between samples.
        // With a=0.3, b=0.1, c=0.2 the curvature is 0.3 and best shifts by +0.167 of a sample. A
        // flat curvature keeps the whole-sample lag.
        var refined = Math.Abs(acurv) > 1e-12 ? best + 0.5 * (a - c) / acurv : best;
        return rate / refined;
    }

    static bool GreetingSkipsAndPages()
    {
        var type = NpcTypeDatabase.Shipped().First(t => t.Id == "blacksmith");
        var person = Person(type, "Wren Ashdown");

        // The greeting is one hum, of the speaker's own kind, on their home note.
        var heard = new Heard();
        Sfx.Override = heard;
        foreach (var gender in Enum.GetValues<Gender>())
        {
            var spokenTo = Person(type, "Wren Ashdown", gender);
            heard.Sounds.Clear();
            DialogueScreen.Greet(spokenTo);
            // If anything other than exactly one sound played, this gives the default tuple, whose
            // empty sound fails the test below.
            var greeting = heard.Sounds is { Count: 1 } s ? s[0] : default;
            if (greeting.sound != Babble.Sound("hum", gender) || MathF.Abs(greeting.pitch - Babble.Pitch(DialogueScreen.Voice(spokenTo), 0, gender)) > 1e-5f)
                return Fail($"a {gender} greeted with {string.Join(", ", heard.Sounds.Select(h => $"{h.sound} at {h.pitch:0.000}"))} - not one of their own hums on their home note");
        }

        heard.Sounds.Clear();
        var ui = new Widgets(Ui);

        var screen = new DialogueScreen(ui)
        {
            RingOf = _ => 1,
            // A shop that hires, so it offers employment below.
            OffersEmployment = p => TradeJobs.Hires(p.TypeId),
            EmploymentOffer = p => TradeJobs.TradeOf(p.TypeId) is { } j ? TradeJobs.Offer(j) : "",
        };
        screen.Open(person, new Player());

        // However long a frame is, it sings one note.
        screen.Update(0.5f);
        // A half-second frame holds time for many syllables. Only one may play from it.
        if (heard.Sounds.Count != 1) return Fail($"a half-second frame sang {heard.Sounds.Count} notes at once");

        screen.SayItAll();
        // Sounds are cleared after SAY IT ALL, so only what plays later counts.
        heard.Sounds.Clear();
        for (var frame = 0; frame < 120; frame++) screen.Update(1f / 60f);
        if (heard.Sounds.Count != 0)
            return Fail($"after SAY IT ALL, {heard.Sounds.Count} notes were still sung");

        // Asking about employment opens a new page, and that page sings too.
        Ui.Begin(1920, 1080);
        // The pointer is placed off screen so that drawing hovers and presses nothing.
        ui.BeginFrame(new Vector2(-1, -1));
        screen.Draw(1920, 1080);
        var employment = screen.DrawnForChecks.FirstOrDefault(r => r.Item1.Label == "ASK ABOUT EMPLOYMENT");
        // The click lands one pixel below the row's recorded top, inside the button.
        if (employment.Item1 is null || !ui.Click(new Vector2(145, employment.Item2 + 1), false))
            return Fail("a blacksmith offers no 'ASK ABOUT EMPLOYMENT' to test a new page with");

        for (var frame = 0; screen.StillSpeaking && frame < 1800; frame++) screen.Update(1f / 60f);
        // Only babble syllables are counted, not other sounds the page may play.
        var sungNext = heard.Sounds.Count(s => Babble.Sounds.Contains(s.sound));
        // More than five notes must play, so a single stray sound does not count as the new page
        // singing.
        if (sungNext <= 5) return Fail($"the offer of work sang {sungNext} notes");

        return true;
    }

    /// <summary>Records what a frame is asked to play, and says nothing.</summary>
    sealed class Heard : ISoundSink
    {
        public readonly List<(string sound, float volume, float pitch)> Sounds = new();

        public void Play(string name, float volume = 1, float pitch = 1) => Sounds.Add((name, volume, pitch));

        public void PlayAt(string name, Vector3 position, float volume = 1, float pitch = 1) => Sounds.Add((name, volume, pitch));
    }
}
