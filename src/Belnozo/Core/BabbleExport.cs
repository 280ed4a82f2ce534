using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// What the crowd sounds like: the same dialogue box voices each of them, and the file is what its babble player would have played —
/// listening to an external sample instead of guessing which bed the formant player is carrying.
///     dotnet run -- --babble [gamefiles/belnozo/audition/babble.wav] [who ...]
/// Each argument names one person so a list can be compared directly; a bare name is an npc in npctypes, m: and f: are a garrow or a maud.
/// </summary>
internal static class BabbleExport
{
    private const int Rate = 44100;
    private const float Frame = 1f / 60f;
    /// <summary>The same sound never restarts within this long, as Sfx waits this long before it will again.</summary>
    private const float Retrigger = 0.035f;
    /// <summary>Seconds of silence between voices, so the run reads as separate people.</summary>
    private const float Between = 0.9f;

    private static readonly (string Name, string Title, Gender Gender)[] Cast =
    {
        ("blacksmith", "Garrow Ashdown", Gender.Male),
        ("mayor", "Maud Marsh", Gender.Female),
        ("cook", "Orin Brook", Gender.Male),
        ("ARE YOU LOST? THE ROAD NORTH IS SAFER, IF SLOWER.", "Linnet Varrow", Gender.Female),
        ("merchant", "Hale Quell", Gender.Male),
        ("carpenter", "Greta Stonely", Gender.Female),
    };

    /// <summary>A name alone reads as that npc type, with the title and gender of the cast member at its place; m: and f: name a garrow or a maud.</summary>
    private static (string Who, string Title, Gender Gender) Named(string arg, int index)
    {
        (string Name, string Title, Gender Gender) cast = Cast[index % Cast.Length];
        // The m: and f: prefixes are checked before a bare name, and arg[2..] drops the prefix, so
        // "m:cook" looks up "cook" but always speaks with a male voice.
        if (arg.StartsWith("m:", StringComparison.OrdinalIgnoreCase))
        {
            return (arg[2..], "Garrow Ashdown", Gender.Male);
        }
        if (arg.StartsWith("f:", StringComparison.OrdinalIgnoreCase))
        {
            return (arg[2..], "Maud Marsh", Gender.Female);
        }
        return (arg, cast.Title, cast.Gender);
    }

    public static int Run(string[] args)
    {
        // args[0] is the --babble switch itself, so the output path is the second argument and
        // anyone to voice starts at the third.
        string path = args.Length > 1 ? args[1] : "babble.wav";
        (string Who, string Title, Gender Gender)[] cast = args.Length > 2 ? args.Skip(2).Select(Named).ToArray() : Cast;

        WorldRings.Reset();
        NpcTypeDatabase npcTypes = new(Paths.NpcTypes);
        // With no json files, Load is skipped and the database stays empty, so every lookup below
        // falls through to the shipped types.
        if (Directory.EnumerateFiles(Paths.NpcTypes, "*.json").Any())
        {
            npcTypes.Load();
        }

        Ears heard = new();
        // One box stands in for every conversation this tool has: opened and closed for each person, so nothing carries across.
        DialogueScreen box = new(new Widgets(new UiRenderer())) { RingOf = _ => 1 };

        // The previous sink is saved so the finally block can restore it, even if a person's
        // speech throws partway through.
        ISoundSink? previous = Sfx.Override;
        Sfx.Override = heard;
        try
        {
            foreach ((string who, string title, Gender gender) in cast)
            {
                // The local database wins over the shipped types. An argument that matches neither
                // becomes its own single dialogue line.
                NpcTypeBlueprint? blueprint = npcTypes.Find(who) ?? NpcTypeDatabase.Shipped().FirstOrDefault(t => string.Equals(t.Id, who, StringComparison.OrdinalIgnoreCase));
                NpcTypeBlueprint type = blueprint ?? new NpcTypeBlueprint { Id = "voice", Name = "Voice", Dialogue = [who] };
                Villager person = new(type, type.Id, title, "Testholm", (0, 0), System.Numerics.Vector3.Zero, 0f, "", gender);

                // The voice is generated from this person's own id at their home ring, so the line printed here is what the file holds.
                Console.WriteLine($"{heard.Now,6:0.00}s  {title} ({type.Id}, {gender.ToString().ToLowerInvariant()}), voice {DialogueScreen.Voice(person):0.000}, " +
                    $"home {Babble.HomeHz(gender) * DialogueScreen.Voice(person):0.0} Hz");
                // Only this person's requests are printed. Earlier people's entries stay in Heard
                // because the mix needs all of them.
                int before = heard.Heard.Count;
                Speak(person, box, heard);
                foreach ((float at, string sound, float volume, float pitch) in heard.Heard.Skip(before))
                {
                    Console.WriteLine($"        {at,6:0.000}  {sound,-14} vol {volume:0.000}  pitch {pitch:0.000}");
                }
                // The silence is added after the person finishes speaking, so each voice starts
                // Between seconds after the last one ends.
                heard.Now += Between;
                box.Reset();
            }
        }
        finally
        {
            Sfx.Override = previous;
        }

        // The track runs one second past the last voice. Any clip longer than that tail is cut off
        // at the end of the track.
        float[] samples = Mix(heard.Heard, heard.Now + 1f);
        Write(path, samples);
        Console.WriteLine($"Wrote {path}: {samples.Length / (float)Rate:0.00}s, {heard.Heard.Count} sounds asked for.");
        return 0;
    }

    /// <summary>Reads one line to the end: greet, open, and step until the last character is printed, exactly as the game does each frame.</summary>
    private static void Speak(Villager person, DialogueScreen box, Ears ears)
    {
        DialogueScreen.Greet(person);
        box.Open(person, new Player());
        // At most one minute of frames, which is generous for a single line.
        for (int f = 0; box.StillSpeaking && f < 60 * 60; f++)
        {
            box.Update(Frame);
            ears.Now += Frame;
        }
    }

    /// <summary>
    /// Lays every request at its moment, looking each clip up exactly as Sfx would, so what pitch-shifting does to a voice is heard here rather than assumed.
    /// The same sound asked for again within Retrigger lands once, since the game will not begin one while it is still sounding.
    /// </summary>
    private static float[] Mix(List<(float At, string Sound, float Volume, float Pitch)> heard, float seconds)
    {
        SoundBank bank = new(Paths.Sfx);
        // A fixed seed, so each run picks the same clips.
        Random noise = new(1);
        // For example, 10 seconds gives 441000 samples.
        float[] track = new float[(int)(seconds * Rate)];
        Dictionary<string, float> last = new();

        float master = AudioTuning.Current.MasterVolume * AudioTuning.Current.BabbleVolume;
        foreach ((float at, string sound, float volume, float pitch) in heard)
        {
            // Last is only updated once a clip is found, so a sound missing from the bank never
            // blocks the next request for it.
            if (last.TryGetValue(sound, out float played) && at - played < Retrigger)
            {
                continue;
            }

            SoundBank.Clip? clip = bank.Pick(sound, noise);
            if (clip == null)
            {
                Console.WriteLine($"  no sound '{sound}' in the bank");
                continue;
            }
            last[sound] = at;

            float[] source = clip.Samples;
            // Pitch is the step through the source per output sample: 2 plays twice as fast and an
            // octave up, and the clip lasts half as long.
            double rate = Math.Clamp(pitch, 0.25f, 4f);
            double offset = 0;
            // A request at 1.5 s starts at sample 66150.
            for (long i = (long)(at * Rate); i < track.Length; i++)
            {
                int a = (int)offset;
                // Interpolation reads source[a + 1], so playback stops one sample before the end
                // of the source.
                if (a >= source.Length - 1)
                {
                    break;
                }

                float frac = (float)(offset - a);
                // Linear interpolation between neighbouring source samples, scaled by the
                // request's volume and the master level.
                track[i] += (source[a] + ((source[a + 1] - source[a]) * frac)) * volume * master;
                offset += rate;
            }
        }

        // Overlapping sounds can stack past unity; those samples are softly limited rather than clipped.
        for (int i = 0; i < track.Length; i++)
        {
            if (track[i] is > 1f or < -1f)
            {
                // Samples inside ±1 are left as they are. Only the overshoot is bent back below
                // unity.
                track[i] = MathF.Tanh(track[i]);
            }
        }
        return track;
    }

    private static void Write(string path, float[] samples)
    {
        using BinaryWriter w = new(File.Create(path));
        int bytes = samples.Length * 2;
        // The RIFF size counts everything after this field: 36 header bytes plus the data. One
        // second of audio gives 88200 + 36 = 88236.
        w.Write("RIFF"u8.ToArray()); w.Write(36 + bytes);
        w.Write("WAVE"u8.ToArray());
        // PCM format 1, one channel, 44100 Hz, 88200 bytes per second, 2-byte blocks, 16 bits per
        // sample.
        w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8.ToArray()); w.Write(bytes);
        foreach (float s in samples)
        {
            // The clamp keeps s times short.MaxValue inside the short range, so the cast cannot
            // wrap around.
            w.Write((short)(Math.Clamp(s, -1f, 1f) * short.MaxValue));
        }
    }

    private sealed class Ears : ISoundSink
    {
        public float Now;
        public readonly List<(float At, string Sound, float Volume, float Pitch)> Heard = [];
        /// <summary>
        /// Every request is stamped with the tool's own clock, not real time, so the timeline
        /// matches the frames that were stepped.
        /// </summary>
        public void Play(string name, float volume = 1f, float pitch = 1f) => Heard.Add((Now, name, volume, pitch));
        public void PlayAt(string name, System.Numerics.Vector3 position, float volume = 1f, float pitch = 1f) => Heard.Add((Now, name, volume, pitch));
    }
}
