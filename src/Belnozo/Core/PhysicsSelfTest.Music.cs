using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    public static int RunMusicChecks()
    {
        int bad = 0;
        bad += Check("a synthesised engine loop meets its own beginning", () =>
        {
            // Content is not checked in and is not mutated, so the effect is
            // built into a scratch directory and pointed at the bank.
            string dir = Path.Combine(Path.GetTempPath(), "belnozo-loops-" + Guid.NewGuid().ToString("N"));
            try
            {
                List<string> made = SoundSmith.WriteVehicleSounds(dir);
                foreach (string wanted in new[] { "car_idle", "balloon_burn",
                                                  "plane_idle",
                                                  "rain_loop", "wind_loop", "tornado_loop",
                                                  "boat_sail", "boat_luff" })
                {
                    if (!made.Contains(wanted)) { Console.WriteLine($"    {wanted} was never written"); return false; }
                }

                var bank = new SoundBank(dir);
                foreach (string name in new[] { "car_idle", "balloon_burn", "plane_idle",
                                                "rain_loop", "wind_loop", "tornado_loop",
                                                "boat_sail", "boat_luff" })
                {
                    var clip = bank.First(name);
                    if (clip is null) { Console.WriteLine($"    {name} did not decode"); return false; }
                    float[] s = clip.Samples;
                    // Under 1000 samples the largest inside step is measured on too little audio
                    // to judge the seam.
                    if (s.Length < 1000) { Console.WriteLine($"    {name} is too short to loop"); return false; }

                    // Greatest difference between neighbouring frames inside the
                    // clip, then the same across its join. A loop is clean when
                    // the second is no bigger than the first.
                    float inside = 0f;
                    for (int i = 1; i < s.Length; i++)
                        inside = MathF.Max(inside, MathF.Abs(s[i] - s[i - 1]));
                    // The join is the step from the last sample back to the first. It may be no
                    // bigger than the largest step anywhere inside the clip.
                    float across = MathF.Abs(s[0] - s[s.Length - 1]);
                    if (across > inside)
                    {
                        Console.WriteLine($"    {name} has a seam: {across:F4} across the wrap vs {inside:F4} inside");
                        return false;
                    }

                    float peak = 0f;
                    foreach (float v in s) peak = MathF.Max(peak, MathF.Abs(v));
                    // A loop must not come out silent or clip to nothing.
                    if (peak < 0.2f) { Console.WriteLine($"    {name} is nearly silent"); return false; }
                    // Above 0.95 the peak has too little room left before it clips, once gain is
                    // applied.
                    if (peak > 0.95f) { Console.WriteLine($"    {name} leaves no headroom"); return false; }
                }
                return true;
            }
            finally
            {
                // Cleanup failures are swallowed so that a file still held open cannot turn a
                // passing check into a crash.
                try { Directory.Delete(dir, true); } catch { }
            }
        });
        bad += Check("the weather's beds run long enough that coming round is not a rhythm", () =>
        {
            // A bed that comes round every couple of seconds is music nobody
            // writes and everybody finds. The two beds are barely different, so
            // it is the pair together that decides how soon they agree.
            string dir = Path.Combine(Path.GetTempPath(), "belnozo-beds-" + Guid.NewGuid().ToString("N"));
            try
            {
                SoundSmith.WriteVehicleSounds(dir);
                var bank = new SoundBank(dir);
                foreach ((string name, int floor) in new[]
                {
                    ("rain_loop", 11), ("wind_loop", 13),
                })
                {
                    var clip = bank.First(name);
                    if (clip is null) { Console.WriteLine($"    {name} did not decode"); return false; }
                    // The beds are measured at 44,100 samples a second, one sample a frame. 11 s
                    // is 485,100 samples.
                    float seconds = clip.Samples.Length / 44100f;
                    if (seconds < 8f)
                    {
                        Console.WriteLine($"    {name} is {seconds:F2} s long; under eight seconds the ear holds the whole bed and hears it come round");
                        return false;
                    }
                    if (seconds > 20f)
                    {
                        Console.WriteLine($"    {name} is {seconds:F2} s long; past twenty the file grows for movement no listener can hear");
                        return false;
                    }
                    // Declared rather than inferred: the length of the bed
                    // itself must equal what the effect wants.
                    if (MathF.Abs(seconds - floor) > 0.01f)
                    {
                        Console.WriteLine($"    {name} is declared {floor} s long but {seconds:F2} s were written");
                        return false;
                    }
                }
                // The two beds come round together at their lengths' product
                // divided by the factor they share. Eleven against thirteen
                // seconds is coprime, so that is as long as it can be.
                int shared = Gcd(11, 13);
                if (shared != 1)
                {
                    Console.WriteLine($"    the rain's {11} s and the wind's {13} s share the factor {shared}, so the two beds come round together every {143 / shared} s");
                    return false;
                }
                return true;
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        });
        bad += Check("a weather bed's slow movement arrives home and never comes round early", () =>
        {
            // A bed whose level never moves is the same beat until the listener
            // stops noticing it, and a bed that wanders is music nobody wrote.
            // The movement has to be slow, has to line up with the clip so the
            // loop stays clean, and has to arrive home before the clip ends.
            foreach ((string bed, int[] cycles) in new[]
            {
                ("rain", SoundSmith.RainSlowCycles), ("wind", SoundSmith.WindSlowCycles),
            })
            {
                // The three-part minimum goes with the pairwise check below. With only two parts,
                // the summed movement is no less plain than either one.
                if (cycles.Length < 3)
                {
                    Console.WriteLine($"    the {bed} bed moves on {cycles.Length} part(s); fewer than three and the combination is as plain as the parts");
                    return false;
                }
                foreach (int n in cycles)
                {
                    // It must move at all.
                    if (n < 1) { Console.WriteLine($"    the {bed} bed has a part of {n} cycles, which never moves at all"); return false; }
                    // A whole number of cycles across the clip is the condition
                    // for the level meeting itself at the join. Anything else is
                    // a step, and a step heard as one is the seam again.
                    double start = SoundSmith.SlowPart(n, 0), end = SoundSmith.SlowPart(n, 1);
                    // SlowPart at 0 and at 1 are the two ends of the clip. Any difference would be
                    // a step in level at the join.
                    if (Math.Abs(start - end) > 1e-9)
                    {
                        Console.WriteLine($"    the {bed} bed's {n}-cycle part ends at {end:F4} having started at {start:F4}: it is not a whole number of cycles across the clip");
                        return false;
                    }
                }
                // They are checked PAIRWISE, not as one number. A single GCD over
                // every part is the wrong claim: two parts that share a factor
                // agree that many times a clip even when the whole set shares none.
                for (int i = 0; i < cycles.Length; i++)
                for (int j = i + 1; j < cycles.Length; j++)
                {
                    int shared = Gcd(cycles[i], cycles[j]);
                    if (shared > 1)
                    {
                        Console.WriteLine($"    the {bed} bed's {cycles[i]}- and {cycles[j]}-cycle parts share the factor {shared}, so they agree {shared} times a clip instead of once");
                        return false;
                    }
                }

                // And that the whole of it moves: a shift by a simple fraction
                // of the clip may not leave the level where it was.
                for (int shift = 2; shift <= 8; shift++)
                {
                    double worst = 0d;
                    // 512 points across one clip. at + 1/shift can pass 1, so this relies on
                    // SlowPart going on past the end of the clip in the same way it starts.
                    for (int i = 0; i < 512; i++)
                    {
                        double at = (double)i / 512;
                        double now = 0d, later = 0d;
                        foreach (int n in cycles)
                        {
                            now += SoundSmith.SlowPart(n, at);
                            later += SoundSmith.SlowPart(n, at + 1d / shift);
                        }
                        worst = Math.Max(worst, Math.Abs(now - later));
                    }
                    if (worst < 0.3) { Console.WriteLine($"    the {bed} bed's movement comes round every 1/{shift} of the clip: shifted that far round it differs by at most {worst:F4}"); return false; }
                }
            }
            return true;
        });
        bad += Check("a weather bed does not come round inside itself", () =>
        {
            // The clip repeats, so the level must at some lag equal itself.
            // Anything that matches itself well inside the clip is a period a
            // listener will find.
            string dir = Path.Combine(Path.GetTempPath(), "belnozo-beds-" + Guid.NewGuid().ToString("N"));
            try
            {
                SoundSmith.WriteVehicleSounds(dir);
                var bank = new SoundBank(dir);
                foreach (string name in new[] { "rain_loop", "wind_loop" })
                {
                    var clip = bank.First(name);
                    if (clip is null) { Console.WriteLine($"    {name} did not decode"); return false; }
                    float[] audio = clip.Samples;
                    // 2205 samples at 44,100 per second is 0.05 s a block.
                    int hop = 2205;   // a twentieth of a second
                    int blocks = audio.Length / hop;
                    // Too few blocks leave too small a lag range for the correlation to say
                    // anything about the period.
                    if (blocks < GroundY) { Console.WriteLine($"    {name} is only {blocks} blocks long, too few to say anything about its period"); return false; }

                    var sound = new double[blocks];
                    for (int b = 0; b < blocks; b++)
                    {
                        double sum = 0d;
                        for (int i = b * hop; i < (b + 1) * hop; i++) sum += (double)audio[i] * audio[i];
                        sound[b] = Math.Sqrt(sum / hop);
                    }
                    double total = 0d;
                    foreach (double v in sound) total += v;
                    double mean = total / blocks;
                    double norm = 0d;
                    // The mean is taken away first so the correlation follows how the level moves,
                    // not its steady loudness. Without this, every lag would score close to 1.
                    for (int i = 0; i < blocks; i++) { sound[i] -= mean; norm += sound[i] * sound[i]; }
                    // A level that never moves at all is not a bed at all - it
                    // is a static.
                    if (norm <= 1e-12) { Console.WriteLine($"    {name} has a level that never moves at all, which is static rather than weather"); return false; }

                    double best = 0d; int bestLag = 0;
                    // From a quarter of the way round to half, where a
                    // correlation is shared by both halves and the check ends.
                    for (int lag = blocks / 4; lag <= blocks / 2; lag++)
                    {
                        double s = 0d;
                        // The index wraps with % blocks because the clip is a loop, so a lag
                        // carries the end of the bed round onto its start, as a listener would
                        // hear it.
                        for (int i = 0; i < blocks; i++) s += sound[i] * sound[(i + lag) % blocks];
                        // Dividing by the zero-lag sum puts c on a scale where 1 means the level
                        // repeats exactly at this lag.
                        double c = s / norm;
                        if (c > best) { best = c; bestLag = lag; }
                    }
                    if (best > 0.35)
                    {
                        Console.WriteLine($"    {name} comes round inside itself: {bestLag * hop / 44100d:F2} s round the loop its level matches itself at {best:F2}, and anything over {0.35:F2} is a period a listener will find");
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        });
        bad += Check("the weather's beds stay a wash: neither dips toward silence, and the rain never pulses", () =>
        {
            // Where the measured clips sat: the quietest tenth of a second of
            // each bed against its own average level.
            string dir = Path.Combine(Path.GetTempPath(), "belnozo-beds-" + Guid.NewGuid().ToString("N"));
            try
            {
                SoundSmith.WriteVehicleSounds(dir);
                var bank = new SoundBank(dir);
                // Each bound is the fraction of its own mean level that a bed may fall to. The
                // rain may drop to 60% and the wind to 30%, because a wind that swells is still a
                // wind.
                foreach ((string name, double bound) in new[] { ("rain_loop", 0.6), ("wind_loop", 0.30) })
                {
                    var clip = bank.First(name);
                    if (clip is null) { Console.WriteLine($"    {name} did not decode"); return false; }
                    float[] audio = clip.Samples;
                    // 4410 samples is 0.1 s a block, so the quietest block is the quietest tenth
                    // of a second.
                    int hop = 4410;
                    int blocks = audio.Length / hop;
                    double least = double.MaxValue, mean = 0d;
                    for (int b = 0; b < blocks; b++)
                    {
                        double sum = 0d;
                        for (int i = b * hop; i < (b + 1) * hop; i++) sum += (double)audio[i] * audio[i];
                        double level = Math.Sqrt(sum / hop);
                        least = Math.Min(least, level); mean += level;
                    }
                    mean /= blocks;
                    // A silent bed would pass any ratio against its own level, so it is failed
                    // outright.
                    if (mean <= 1e-6) { Console.WriteLine($"    {name} is silent, so it proves nothing about dipping"); return false; }
                    // Every block is measured against the clip's own mean, so the check holds at
                    // any overall gain.
                    if (least < bound * mean)
                    {
                        Console.WriteLine($"    {name} falls to {least / mean:P0} of its own level inside the clip, past the {bound:P0} a bed may swing before it is heard as a pulse");
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        });
        bad += Check("a sustained sound outlives its clip, retunes without restarting, and lapses when neglected", () =>
        {
            // Everything the engine's voice depends on between one frame and the
            // next, exercised on its own rather than through a running engine.
            string dir = Path.Combine(Path.GetTempPath(), "belnozo-stage-" + Guid.NewGuid().ToString("N"));
            try
            {
                SoundSmith.WriteVehicleSounds(dir);
                var bank = new SoundBank(dir);
                var stage = new SoundStage(bank);
                stage.SetListener(Vector3.Zero, 0f);

                // One-shots still end.
                var clip = bank.First("car_idle");
                if (clip is null) { Console.WriteLine("    no clip"); return false; }
                // Three times the clip's length: long enough for a one-shot to end, and for a loop
                // to come round at least twice.
                int span = clip.Samples.Length * 3;

                var buf = new float[512];
                stage.Play("car_idle", intensity: 1f, pitch: 1f);
                float silent = 0f;
                // Each read counts half the buffer toward span.
                for (int read = 0; read < span; read += buf.Length / 2)
                {
                    stage.Read(buf, 0, buf.Length);
                    // Only the last buffer is kept, because what matters is whether the sound has
                    // gone by the end, not whether it ever sounded.
                    silent = PeakMagnitude(buf);
                }
                if (silent > 1e-4f) { Console.WriteLine("    a one-shot was still sounding long past its end"); return false; }

                // The loop runs past its own length, because it restarts rather
                // than ending - which is the entire reason it loops.
                float loudest = float.MaxValue;
                for (int read = 0; read < span; read += buf.Length / 2)
                {
                    // The loop is renewed on every read, as a running engine renews it each frame.
                    // A later step shows that a loop left alone lapses.
                    stage.Loop("test_vehicle", "car_idle", Vector3.Zero, 1f, 1f);
                    stage.Read(buf, 0, buf.Length);
                    loudest = MathF.Min(loudest, PeakMagnitude(buf));
                }
                if (loudest <= 1e-4f) { Console.WriteLine("    the loop fell silent somewhere inside three clip lengths"); return false; }

                // And it retunes without starting over.
                stage.Loop("test_vehicle", "car_idle", Vector3.Zero, 1f, pitch: 1.4f);
                stage.Read(buf, 0, buf.Length);
                if (PeakMagnitude(buf) <= 1e-4f) { Console.WriteLine("    retuning the loop silenced it"); return false; }

                // A loop nobody renews lapses.
                stage.Update(1f);
                stage.Read(buf, 0, buf.Length);
                if (PeakMagnitude(buf) > 1e-4f) { Console.WriteLine("    a neglected loop kept sounding"); return false; }

                // A lapsed loop can be started again.
                stage.Loop("test_vehicle", "car_idle", Vector3.Zero, 1f, 1f);
                stage.Read(buf, 0, buf.Length);
                if (PeakMagnitude(buf) <= 1e-4f) { Console.WriteLine("    the loop would not restart"); return false; }

                stage.StopLoop("test_vehicle");
                stage.Read(buf, 0, buf.Length);
                if (PeakMagnitude(buf) > 1e-4f) { Console.WriteLine("    StopLoop did not stop it"); return false; }

                // Two loops sound side by side.
                stage.Loop("other_vehicle", "plane_idle", Vector3.Zero, 1f, 1f);
                stage.Loop("test_vehicle", "car_idle", Vector3.Zero, 1f, 1f);
                stage.Read(buf, 0, buf.Length);
                if (PeakMagnitude(buf) <= 1e-4f) { Console.WriteLine("    two loops would not sound"); return false; }

                stage.StopAllLoops();
                stage.Read(buf, 0, buf.Length);
                if (PeakMagnitude(buf) > 1e-4f) { Console.WriteLine("    StopAllLoops left something sounding"); return false; }

                // A burst of one-shots outlasts the clip it holds, and a frame
                // later the car is still driving. A loop may not lose its place
                // to a footstep.
                for (int i = 0; i < 60; i++)
                {
                    stage.Update(0.05f);
                    stage.Loop("test_vehicle", "car_idle", Vector3.Zero, 1f, 1f);
                    stage.Play("car_start", 1f, 1f);
                    stage.Read(buf, 0, buf.Length);
                }
                for (int tail = 0; tail < 400; tail++)
                {
                    // Fed each pass, as a running engine would be.
                    stage.Loop("test_vehicle", "car_idle", Vector3.Zero, 1f, 1f);
                    stage.Read(buf, 0, buf.Length);
                }
                // Only the final buffer is measured, and the engine loop must still be audible in
                // it once the one-shots are gone.
                if (PeakMagnitude(buf) <= 1e-4f) { Console.WriteLine("    a burst of one-shots stole the engine's voice"); return false; }

                return true;
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        });
        bad += Check("the sound bank loads the shipped effects, and numbered files collapse into variants", () =>
        {
            if (SoundBank.BaseName("step_soft_3") != "step_soft") return false;
            if (SoundBank.BaseName("musket_fire") != "musket_fire") return false;
            if (SoundBank.BaseName("ui_click") != "ui_click") return false;
            if (SoundBank.BaseName("door_open") != "door_open") return false;
            // A trailing underscore with nothing after it is kept as part of the name. Only a
            // suffix after the last underscore is stripped, as with step_soft_3.
            if (SoundBank.BaseName("thing_") != "thing_") return false;   // nothing after the underscore, so nothing is stripped

            var bank = new SoundBank(Paths.Sfx);
            if (bank.SoundCount == 0) { Console.WriteLine("    no sounds in content/sfx"); return false; }

            var needed = new List<string>
            {
                "ui_click", "ui_deny",
                "step_soft", "step_hard", "splash", "jump", "land",
                "musket_fire", "pistol_fire", "bow_release", "reload", "spear_throw", "arrow_hit", "ball_impact",
                "car_start", "car_idle", "car_skid", "car_stop",
                "swing", "hit_flesh", "hit_hard", "hit_crit", "slam_boom", "weapon_draw", "weapon_stow",
                "rock_rip", "rock_throw", "earth_split", "mob_hurt", "mob_die", "wolf_snarl", "slime_squelch", "skeleton_rattle", "brute_roar",
            };
            // Every voice by the name it is asked for, and the babble's sounds.
            needed.AddRange(PersonVoice.Sounds);
            needed.AddRange(Babble.Sounds);
            needed.Add("door_open");
            needed.Add("door_close");
            needed.Add("forge_hammer");
            needed.Add("pickup");
            needed.Add("coins");
            needed.Add("level_up");
            needed.Add("level_up_fanfare");
            needed.Add("player_hurt");
            needed.Add("quest_accepted");
            needed.Add("objective_new");
            needed.Add("objective_done");
            needed.Add("lesson_freeze");
            needed.Add("wolf_howl");
            needed.Add("quest_complete");
            needed.Add("rain_loop");
            needed.Add("wind_loop");
            needed.Add("tornado_loop");
            needed.Add("thunder_crack");
            needed.Add("thunder_roll");
            needed.Add("acid_hiss");
            foreach (string name in needed)
                if (!bank.Has(name)) { Console.WriteLine($"    the game asks for '{name}' but the bank has no such sound"); return false; }

            // The animations name the sounds they need, so a wrong name there
            // is a silence in play and a missing file here - checked here,
            // where content is in hand.
            AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), bank.Has);
            foreach (var clip in AnimationLibrary.Clips.Values)
            foreach (var ev in clip.Events)
                if (ev.Kind == EventKind.Sound && !AnimationLibrary.IsVoice(ev.Name) && !bank.Has(ev.Name))
                { Console.WriteLine($"    animations/{clip.Id} asks for sound \"{ev.Name}\" which is not in content/sfx"); return false; }

            // More clips than sounds means at least one name collected several numbered files as
            // variants. A fixed seed keeps the pick repeatable.
            return bank.ClipCount > bank.SoundCount && bank.Pick("step_soft", new Random(1)) != null;
        });
        bad += Check("the library discovers tracks per category and creates empty folders", () =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "belnozo_selftest_music_" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            try
            {
                string explore = Path.Combine(dir, "explore");
                Directory.CreateDirectory(explore);
                File.WriteAllText(Path.Combine(explore, "a.mp3"), "");
                File.WriteAllText(Path.Combine(explore, "b.wav"), "");
                // The empty files are found by extension only. A .txt among them must not be
                // counted, so the explore count has to come to 2.
                File.WriteAllText(Path.Combine(explore, "notes.txt"), "");      // not audio
                var lib = new MusicLibrary(dir);
                // Building the library must create the missing category folders, so combat exists
                // here but holds nothing.
                bool createsEmptyFolders = Directory.Exists(Path.Combine(dir, "combat"));
                return lib.HasTracks(MusicCategory.Explore)
                       && lib.TracksFor(MusicCategory.Explore).Count == 2
                       && !lib.HasTracks(MusicCategory.Combat)
                       && createsEmptyFolders;
            }
            finally { Directory.Delete(dir, true); }
        });
        bad += Check("the title plays its own song, and finds it again in the peace list it carries on into", () =>
        {
            // The title's song has a home of its own (content/music/menu/),
            // kept out of the playlist builder's list, and is carried into the
            // peace list - so it plays at the title, on into the overworld, and
            // finds the song still in progress there rather than starting again.
            string menu = Path.Combine(Path.GetTempPath(), "belnozo_selftest_menu_" + Guid.NewGuid());
            string empty = Path.Combine(Path.GetTempPath(), "belnozo_selftest_menu_" + Guid.NewGuid());
            try
            {
                string dir = Path.Combine(menu, "menu");
                string explore = Path.Combine(menu, "explore");
                Directory.CreateDirectory(dir);
                Directory.CreateDirectory(explore);
                File.WriteAllText(Path.Combine(dir, "Theme.mp3"), "");
                File.WriteAllText(Path.Combine(explore, "Peaks.mp3"), "");
                // The peace list holds the same piece under the same name in
                // another case, and that is where the title's song is found.
                File.WriteAllText(Path.Combine(explore, "theme.mp3"), "");
                var lib = new MusicLibrary(menu);
                if (lib.MenuTracks.Count != 1) { Console.WriteLine($"    the menu folder gave {lib.MenuTracks.Count} songs, not 1"); return false; }
                // The menu folder's songs must not appear in AllTracks, so the playlist builder
                // never offers them.
                if (lib.AllTracks.Any(t => Path.GetDirectoryName(t) == dir)) { Console.WriteLine("    the title's song is offered in the playlist builder"); return false; }
                var music = new MusicManager(menu, null);
                var titleLists = music.TitlePlaylists;
                if (titleLists is null || !titleLists.TryGetValue(MusicCategory.Explore, out var titleList) || !titleList.SequenceEqual(lib.MenuTracks))
                { Console.WriteLine("    the title's peace list is not the menu folder"); return false; }
                var peace = lib.TracksFor(MusicCategory.Explore);
                int carried = MusicManager.SongAt(peace, lib.MenuTracks[0]);
                if (carried != 1) { Console.WriteLine($"    the title's song was found at {carried} in the peace list, not 1"); return false; }
                // A song absent from the list gives -1 rather than a fallback index.
                if (MusicManager.SongAt(peace, Path.Combine(dir, "Elsewhere.mp3")) != -1)
                { Console.WriteLine("    a song the peace list does not hold was found in it"); return false; }

                // An empty menu folder makes no title list at all, rather than
                // one with nothing in it.
                Directory.CreateDirectory(empty);
                // An empty library must give a null title list rather than an empty one. Building
                // it must still create the menu folder, as the return checks.
                if (new MusicManager(empty, null).TitlePlaylists is not null)
                { Console.WriteLine("    an empty menu folder still made a title list"); return false; }
                return Directory.Exists(Path.Combine(empty, "menu"));
            }
            finally
            {
                try { Directory.Delete(menu, true); } catch { }
                try { Directory.Delete(empty, true); } catch { }
            }
        });
        bad += Check("the world goes quiet between peace tracks, and a fight cuts that short", () =>
        {
            var gap = new MusicGap(seconds: 15f);
            if (gap.Waiting) return false;                       // nothing ended yet

            gap.Begin();
            if (!gap.Waiting) return false;
            // Every frame of the quiet must decline.
            int early = 0;
            // 29 steps of 0.5 s reach 14.5 s of a 15 s quiet, and none of them may end it. The
            // next 0.5 s lands on 15 and must end it.
            for (float t = 0f; t < 14.5f; t += 0.5f)
                if (gap.Elapsed(0.5f)) early++;
            if (early != 0) { Console.WriteLine($"    the quiet ended early, {early} time(s)"); return false; }
            if (!gap.Elapsed(0.5f)) { Console.WriteLine("    the quiet never ended"); return false; }
            // And it fires once only.
            if (gap.Elapsed(0.5f) || gap.Waiting) { Console.WriteLine("    the quiet fired more than once"); return false; }

            // Combat cancels a quiet in progress.
            gap.Begin();
            // Half a second in, so Cancel is tested on a quiet already under way, with Remaining
            // below 15.
            gap.Elapsed(0.5f);
            gap.Cancel();
            if (gap.Waiting || gap.Remaining != 0f) { Console.WriteLine($"    combat did not cut the quiet short ({gap.Remaining} left)"); return false; }
            // After Cancel, Elapsed must return false. Otherwise a fight would start the next
            // peace track when it ends.
            if (gap.Elapsed(0.5f)) return false;                 // combat's frames give nothing back
            return true;
        });
        bad += Check("the music director switches to combat immediately and holds briefly after it ends", () =>
        {
            var director = new MusicDirector(1f);
            if (director.Update(0.1f, playerInCombat: false) != MusicCategory.Explore) return false;
            if (director.Update(0.1f, playerInCombat: true) != MusicCategory.Combat) return false;       // instant switch to combat
            if (director.Update(0.1f, playerInCombat: false) != MusicCategory.Combat) return false;      // still holding
            // Twenty steps of 0.1 s is 2 s, twice the 1 s hold, so the hold has surely expired
            // before the last update.
            for (int i = 0; i < 20; i++) director.Update(0.1f, playerInCombat: false);                    // let the hold expire
            return director.Update(0.1f, playerInCombat: false) == MusicCategory.Explore;                 // back to exploring
        });
        bad += Check("a single flickered frame of combat does not get swallowed by the hold", () =>
        {
            var director = new MusicDirector(2f);
            director.Update(0.1f, playerInCombat: false);
            // Combat wins on the very first frame it is reported, whatever the hold length. Only
            // leaving combat waits.
            return director.Update(0.1f, playerInCombat: true) == MusicCategory.Combat;
        });
        bad += Check("a won story fight forgets the combat hold at once, and a fight still on takes it back on the next frame", () =>
        {
            // Winning a story fight must not keep the battle track going for
            // the whole hold, into the congratulations.
            var director = new MusicDirector(4f);
            director.Update(0.1f, playerInCombat: true);
            // Forget clears only the hold. The next frame that still reports combat must switch
            // back at once.
            director.Forget();
            if (director.Update(0.1f, playerInCombat: false) != MusicCategory.Explore) return false;

            // Forgetting is only the instant switch, not a pass on fighting: a
            // controller that is still calling for the music gets it back.
            director.Update(0.1f, playerInCombat: true);
            director.Forget();
            return director.Update(0.1f, playerInCombat: true) == MusicCategory.Combat;
        });
        bad += Check("a track that ends a whisker short of its length still counts as finished", () =>
        {
            // A file's recorded length is never exact, and a reader may reach
            // the natural end a little short of it. That still counts as the
            // end, so the finished track is not kept as a resume point.
            const long declared = 1_000_000L;       // what the file says it is
            // A reader stopping 2,000 short of a declared 1,000,000 is inside the 176,400 margin
            // and counts as finished. Halfway, at 500,000, is far outside it.
            const int card = 176_400;

            // Short of the end by less than the card: the track is over.
            if (!MusicManager.TrackFinished(declared - 2_000, declared, card))
            { Console.WriteLine("    a near-end reader was not treated as finished"); return false; }
            if (!MusicManager.TrackFinished(declared, declared, card)) return false;

            // Mid-track is not finished, so the cut still keeps the song.
            if (MusicManager.TrackFinished(declared / 2, declared, card))
            { Console.WriteLine("    mid-track was treated as finished"); return false; }

            // And a finished track is not worth resuming.
            if (MusicManager.WorthResuming(declared, declared, card))
            { Console.WriteLine("    a track that ran out was kept as a resume point"); return false; }
            if (!MusicManager.WorthResuming(declared / 2, declared, card))
            { Console.WriteLine("    a track cut short mid-song lost its place"); return false; }
            return true;
        });
        bad += Check("the build stamp can never stop the game starting", () =>
        {
            // An unreadable or unstamped binary is reported, not fatal, and a
            // readable one names its own version. Exercised on the running
            // binary and on paths that cannot exist.
            if (Game.ReadBuildStamp("") != "") { Console.WriteLine("    an empty path produced a stamp instead of nothing"); return false; }
            if (Game.ReadBuildStamp(null) != "") return false;
            // The embedded nulls make this a path that cannot exist on any platform. It must give
            // an empty stamp, not throw.
            if (Game.ReadBuildStamp("\0:/nope/\0") != "") return false;
            string running = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Location can be empty, for example in a single-file bundle, so the real-binary check
            // runs only when there is a path.
            if (running.Length > 0 && !Game.ReadBuildStamp(running).StartsWith("build "))
            { Console.WriteLine("    a real binary produced no stamp"); return false; }
            return true;
        });
        bad += Check("a creature at NaN never smears the screen", () =>
        {
            // A non-finite position must never project onto the screen.
            // Every projection the HUD makes of the world passes through here.
            var proj = Matrix4x4.CreatePerspectiveFieldOfView(1.2f, 1.6f, 0.1f, 500f);
            Vector3[] points = { new(float.NaN, 100f, 0f), new(0, float.NaN, float.NaN), new(float.PositiveInfinity, 100f, 5f) };
            foreach (Vector3 p in points)
                if (Hud.Project(p, proj, 1280, 720, out var onScreen, out _))
                { Console.WriteLine($"    a non-finite point projected to {onScreen}"); return false; }
            // And an ordinary point, standing in front of the camera, still lands.
            var view = Matrix4x4.CreateLookAt(new Vector3(0, 0, 10), Vector3.Zero, Vector3.UnitY);
            if (!Hud.Project(Vector3.Zero, view * proj, 1280, 720, out var ok, out _))
            { Console.WriteLine("    a plain visible point failed to project"); return false; }
            return true;
        });
        bad += Check("Wren's farm plays the first peace song alone, carried across its ring either way, and a fight there is still the world's", () =>
        {
            // The farm pins one peace song to itself, found by name in the
            // world's own list, so the check proves it both ways over - the
            // pin has to be there, AND the song has to be there for it to
            // index. And a fight on the farm is not pinned, so the world's own
            // fight music carries.
            string root = Path.Combine(Path.GetTempPath(), "belnozo_selftest_farm_" + Guid.NewGuid());
            string bare = Path.Combine(Path.GetTempPath(), "belnozo_selftest_farm_" + Guid.NewGuid());
            try
            {
                string explore = Path.Combine(root, "explore");
                string combat = Path.Combine(root, "combat");
                Directory.CreateDirectory(explore);
                Directory.CreateDirectory(combat);
                // Two peace songs, with "Whispering Peaks" not the first - the
                // farm has to find it among them, not take the first track it
                // is given.
                File.WriteAllText(Path.Combine(explore, "Blockybeatz V1.mp3"), "");
                File.WriteAllText(Path.Combine(explore, "Whispering Peaks.mp3"), "");
                File.WriteAllText(Path.Combine(combat, "Fight.mp3"), "");

                var lib = new MusicLibrary(root);
                var music = new MusicManager(root, null);

                // One song, the one the world knows, and nothing for combat.
                var lists = music.FarmPlaylists;
                // The farm list holds exactly one category. Combat is left out on purpose so the
                // world's list applies there.
                if (lists is null || lists.Count != 1
                    || !lists.TryGetValue(MusicCategory.Explore, out var peace)
                    || peace.Count != 1 || Path.GetFileNameWithoutExtension(peace[0]) != "Whispering Peaks")
                { Console.WriteLine("    the farm's peace list is not its one song"); return false; }

                // Checked without a window, so a headless machine proves it
                // too: the pin resolves on the world's own list, and the
                // world's copy of the song is entry 0 of the farm's.
                var pin = peace[0];
                var theWorldsPeace = lib.TracksFor(MusicCategory.Explore);
                // Two directions are checked: the pinned path is found in the world's list, and
                // the world's copy sits at index 0 of the farm list.
                if (MusicManager.SongAt(theWorldsPeace, pin) < 0
                    || MusicManager.SongAt(peace, theWorldsPeace.First(p => Path.GetFileNameWithoutExtension(p) == "Whispering Peaks")) != 0)
                { Console.WriteLine("    the farm's song is not the world's own copy"); return false; }

                // And the fight there is the world's.
                if (!MusicManager.InForce(lists, MusicCategory.Combat, lib.TracksFor).SequenceEqual(lib.TracksFor(MusicCategory.Combat)))
                { Console.WriteLine("    a fight at the farm does not play the world's fight music"); return false; }

                // A library without the song has nothing to carry, so it gets
                // no farm list at all.
                Directory.CreateDirectory(bare);
                if (new MusicManager(bare, null).FarmPlaylists is not null) { Console.WriteLine("    a library without the song still made a farm list"); return false; }

                // And the real library, so a rename that breaks the pin is
                // caught here rather than only in a running game.
                var real = new MusicLibrary(Paths.Music);
                string onDisk = real.Resolve("Whispering Peaks");
                if (onDisk is null || !string.Equals(Path.GetFileName(Path.GetDirectoryName(onDisk)), "explore", StringComparison.OrdinalIgnoreCase))
                { Console.WriteLine("    content\\music has no 'Whispering Peaks' among the peace tracks"); return false; }

                // The ring's extent, either side of its edge.
                float edge = 110f, radius = 30f;
                bool onSong = SongHolds(false, edge);
                bool justPast = SongHolds(false, edge + 1f);
                bool inCombat = SongHolds(true, edge + radius - 1f);
                bool outOfIt = SongHolds(true, edge + radius + 1f);
                if (!onSong || justPast || !inCombat || outOfIt) { Console.WriteLine("    the farm's ring does not hold its song across its edge"); return false; }
                return true;
            }
            finally
            {
                if (Directory.Exists(root)) Directory.Delete(root, true);
                if (Directory.Exists(bare)) Directory.Delete(bare, true);
            }
        });
        bad += Check("the jacket in the wagon turns the music down, eased there and back", () =>
        {
            // The story lowers the music while a voice speaks. It must be
            // LOWERED, not taken away: peace must still play, only turned down
            // under the story - and only while worn, so leaving the wagon hands
            // the music back.
            float level = 0.3f;
            // The level must be above zero, so the music is lowered and not silenced, and under
            // half, so the drop is heard.
            if (level <= 0f || level >= 0.5f) { Console.WriteLine($"    the jacket's level {level} is not turned down (or is silence)"); return false; }

            // Eased, not struck: a tenth of a second on, the music has only
            // begun to come down.
            string dir = Path.Combine(Path.GetTempPath(), "belnozo_selftest_level_" + Guid.NewGuid());
            try
            {
                var music = new MusicManager(dir, null);
                music.StoryLevel = level;
                music.Update(0.1f, playerInCombat: false);
                float after = music.StoryLevelNow;
                // A tenth of a second after asking for 0.3, the level must still be above 0.85. An
                // instant drop would land at 0.3 and fail.
                if (after >= 1f || after <= 0.85f) { Console.WriteLine($"    one frame on, the music was at {music.StoryLevelNow:0.00} - not eased down"); return false; }
                // Twenty further steps of 0.1 s, 2 s in all, must land within 0.001 of the target.
                for (int i = 0; i < 20; i++) music.Update(0.1f, playerInCombat: false);     // two seconds, and it lands
                if (MathF.Abs(music.StoryLevelNow - level) > 0.001f) { Console.WriteLine($"    two seconds on, the music was at {music.StoryLevelNow:0.00}, not {level}"); return false; }

                // Dropping the jacket hands it back on the same ramp, not by
                // stopping it.
                music.StoryLevel = 1f;
                for (int i = 0; i < 20; i++) music.Update(0.1f, playerInCombat: false);
                // Exactly 1 after the ramp back, so the level reaches full volume rather than
                // stopping just short of it.
                if (music.StoryLevelNow != 1f) return false;

                // StoryLevelFrom must hold the target while both flags are set, return to 1 once
                // the second flag clears, and only move down from 1 toward a lower target.
                if (MusicManager.StoryLevelFrom(level, 1f, true, true, 0.1f) != level
                    || MusicManager.StoryLevelFrom(level, 1f, true, false, 0.1f) != 1f
                    || MusicManager.StoryLevelFrom(1f, level, true, true, 0.1f) >= 1f)
                { Console.WriteLine("    the level swells under a hush, or stays down once the moods have gone"); return false; }
                return true;
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        });

        // The returned count lets the caller fail the run. The text only reports it.
        Console.WriteLine(bad == 0 ? "All music checks passed." : $"{bad} music check(s) FAILED.");
        return bad;
    }
}
