using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using LiteNetLib.Utils;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{	
    [Self]
    static bool Back_ability_tiers_match_the_plan()
    {

        if (AbilityTiers.GroundSlam[0].Rings != 4) { Console.WriteLine($"    ground slam tier 1 is {AbilityTiers.GroundSlam[0].Rings} rings"); return false; }

        if (AbilityTiers.Fissure[0].ForwardBlocks != 18 || AbilityTiers.Fissure[1].ForwardBlocks != 36)
        { Console.WriteLine($"    fissure runs {AbilityTiers.Fissure[0].ForwardBlocks} then {AbilityTiers.Fissure[1].ForwardBlocks} blocks"); return false; }

        int[] cracks = { 1, 1, 3, 5, 8 };
        for (int t = 1; t <= 5; t++)
        {
            // Each entry in the list is one crack, given as a heading and a forward length, and
            // the first is always the one straight ahead at 0 degrees.
            var laid = AbilityTiers.FissureCracks(t);
            // The crack count must agree with both the expected row and the Fissure table.
            if (laid.Count != cracks[t - 1] || laid.Count != AbilityTiers.Fissure[t - 1].Cracks)
            { Console.WriteLine($"    fissure tier {t} lays {laid.Count} cracks, the table says {AbilityTiers.Fissure[t - 1].Cracks}"); return false; }
            if (laid[0].heading != 0f || laid[0].forward != AbilityTiers.Fissure[t - 1].ForwardBlocks)
            { Console.WriteLine($"    fissure tier {t}'s first crack is not the one straight ahead"); return false; }
        }
        // The fifth is a spoke every 45 degrees, and its forward crack still runs out to the old hundred blocks.
        var spokes = AbilityTiers.FissureCracks(5).Select(c => c.heading).OrderBy(d => d).ToList();
        // With the headings sorted, spoke i must sit at i * 45 degrees within a hundredth of a
        // degree.
        for (int i = 0; i < spokes.Count; i++)
            if (MathF.Abs(spokes[i] - i * 45f) > 0.01f)
            { Console.WriteLine($"    the fifth tier is not a spoke every 45 degrees: {string.Join(", ", spokes)}"); return false; }
        // Fissure[4] is tier 5, since the table index is one below the tier.
        if (AbilityTiers.Fissure[4].ForwardBlocks != 100)
        { Console.WriteLine($"    the top tier's forward crack no longer runs the old 100 blocks"); return false; }
        return true;
    }

    /// <summary>
    /// Lie is given the tier table, the figure to read from each row and a name to print on
    /// failure.
    /// </summary>
    [Self]
    static bool Back_shout_and_shackle_and_the_rest_lie_on_five_steps()
    {
        // Each figure of each tiered ability, one line at a time.
        if (Lie(AbilityTiers.Shout, r => r.RadiusMetres, "shout reach")
            && Lie(AbilityTiers.Shout, r => r.Rings, "shout rings")
            && Lie(AbilityTiers.Shout, r => r.StunSeconds, "shout stun")
            && Lie(AbilityTiers.Shout, r => r.HalfAngleDegrees, "shout width")
            && Lie(AbilityTiers.Fissure, r => r.ForwardBlocks, "fissure length")
            && Lie(AbilityTiers.Fissure, r => r.Cracks, "fissure cracks")
            && Lie(AbilityTiers.GroundSlam, r => r.Rings, "ground slam rings")
            && Lie(AbilityTiers.Leap, r => r.RangeMetres, "leap range")
            && Lie(AbilityTiers.Boulder, r => r.RangeMetres, "boulder range")
            && Lie(AbilityTiers.Kin, r => r.Count, "kin")
            && Lie(AbilityTiers.Shackle, r => r.RadiusMetres, "shackle radius")
            && Lie(AbilityTiers.Shackle, r => r.Seconds, "shackle seconds")
            && Lie(AbilityTiers.Whirlwind, r => r.Turns, "whirlwind turns")
            && Lie(AbilityTiers.Chains, r => r.ReachMetres, "chains reach")
            && Lie(AbilityTiers.Chains, r => r.Targets, "chains targets")
            && Lie(AbilityTiers.Charge, r => r.Metres, "charge distance")
            && Lie(AbilityTiers.Venom, r => r.Globs, "venom globs")
            && Lie(AbilityTiers.Enrage, r => r.Seconds, "enrage seconds")
            && Lie(AbilityTiers.Regenerate, r => r.PerSecond, "regenerate rate")
            && Lie(AbilityTiers.Burrow, r => r.RangeMetres, "burrow range"))
            return true;
        // The && chain stops at the first figure that fails, and only that one's message is
        // printed.
        return false;
    }

    [Self]
    static bool Back_the_altar_teaches_a_country_at_the_tier_the_player_stood_on()
    {
        var p = new Player();

        // Nothing taught is a tier zero, and it wears no staff; the old abilities read as what they were.
        if (p.TierOf("fissure") != 0 || p.Knows("fissure")) { Console.WriteLine("    an untaught ability has a tier"); return false; }

        // The first lesson is any tier; it is learned at that tier, wears its staff, and opens the skills screen.
        if (p.TeachAbility("fissure", 2) != Player.AbilityLesson.Learned || p.TierOf("fissure") != 2 || p.SkillF != "fissure")
        { Console.WriteLine($"    the first lesson left tier {p.TierOf("fissure")} on F='{p.SkillF}'"); return false; }

        // Stood on again: nothing changes, and the hint names the tier you own.
        if (p.TeachAbility("fissure", 1) != Player.AbilityLesson.AlreadyKnew || p.TierOf("fissure") != 2)
        { Console.WriteLine($"    a tier 1 country took tier 2 back: {p.TierOf("fissure")}"); return false; }
        if (p.TeachAbility("fissure", 2) != Player.AbilityLesson.AlreadyKnew)
        { Console.WriteLine($"    the same tier twice taught something"); return false; }

        // A tier above is a raise, and it keeps the staff it already wears.
        if (p.TeachAbility("fissure", 4) != Player.AbilityLesson.Raised || p.TierOf("fissure") != 4)
        { Console.WriteLine($"    a tier 4 country left tier {p.TierOf("fissure")}"); return false; }

        // Raising one that wears no staff gives it the first empty one, in wake order - the old unlock
        // still does that, and the tier rides on it. And at most five, however hard the altar is used.
        p.TeachAbility("leap", 1);
        // A request for tier 99 is clamped to 5.
        p.TeachAbility("fissure", 99);
        // Leap took Q because F was already held by fissure, so fissure keeps F through the raise.
        if (p.TierOf("fissure") != 5 || p.SkillF != "fissure" || p.SkillQ != "leap")
        { Console.WriteLine($"    tier {p.TierOf("fissure")}, F='{p.SkillF}', Q='{p.SkillQ}' after raising"); return false; }

        // The old call is the same teaching at tier 1, and still says what was new.
        var q = new Player();
        // The first LearnAbility reports the ability as new and the second does not, so
        // LearnAbility keeps its yes/no answer.
        if (!q.LearnAbility("charge") || q.TierOf("charge") != 1 || q.LearnAbility("charge"))
        { Console.WriteLine($"    LearnAbility is no longer tier 1 and 'was it new'"); return false; }
        return true;
    }

    [Self]
    static bool Back_tiers_and_bindings_survive_a_save()
    {
        var p = new Player();
        p.TeachAbility("shriek", 3);
        p.TeachAbility("leap", 5);

        // The file reads the tier map beside Learned and the two bindings.
        var back = new Player();
        // This builds the same four things a save holds: the learned list, both bindings and a
        // copy of the tier map.
        back.RestoreAbilities(p.Learned.ToArray(), p.SkillF, p.SkillQ, p.AbilityTiers.ToDictionary(t => t.Key, t => t.Value));
        if (back.TierOf("shriek") != 3 || back.TierOf("leap") != 5
            || back.SkillF != "shriek" || back.SkillQ != "leap")
        { Console.WriteLine($"    came back as shriek {back.TierOf("shriek")}, leap {back.TierOf("leap")}"); return false; }

        // A save from before the altar has no tier lines at all. Everyone owned what they owned, at one.
        var old = new Player();
        // A null tier map stands for a save with no tier lines, so every owned ability reads as
        // tier 1.
        old.RestoreAbilities(new[] { "shriek", "leap" }, "shriek", "", null);
        if (old.TierOf("shriek") != 1 || old.TierOf("leap") != 1 || old.SkillF != "shriek")
        { Console.WriteLine($"    an old save read as shriek {old.TierOf("shriek")}, leap {old.TierOf("leap")}"); return false; }

        // A tampered or garbled line still owns an ability, so it stays in range.
        var bad = new Player();
        // Out-of-range tiers are clamped into 1..5 rather than dropped, so 99 reads as 5 and -4
        // reads as 1.
        bad.RestoreAbilities(new[] { "shriek", "leap" }, "", "", new Dictionary<string, int> { ["shriek"] = 99, ["leap"] = -4 });
        if (bad.TierOf("shriek") != 5 || bad.TierOf("leap") != 1)
        { Console.WriteLine($"    tiers 99 and -4 read as {bad.TierOf("shriek")} and {bad.TierOf("leap")}"); return false; }
        return true;
    }

    [Self]
    static bool Back_altar_scene_finds_its_lesson_by_the_tier_the_player_stands_on()
    {
        var p = new Player();

        // A new player falling into a tier 3 country is taught at tier 1: the card names the ability
        // and the unlock sound plays.
        var first = FellTheTierTeacher(3, p);
        if (first == null) return false;
        // A first fall teaches tier 1 no matter which tier country it lands in.
        if (!first.Cards.Contains("LEARNED CHAINS") || first.Tier != 1 || !first.Sounds.Contains("ability_unlock"))
        { Console.WriteLine($"    a tier 3 fall taught a new player tier {first.Tier}; cards {string.Join(" / ", first.Cards)}; sounds {string.Join(", ", first.Sounds)}"); return false; }

        // A second fall, into a higher country, teaches nothing new and keeps tier 1.
        var q = new Player();
        var takenFirst = FellTheTierTeacher(1, q);
        var takenSecond = FellTheTierTeacher(4, q);
        if (takenFirst == null || takenSecond == null) return false;
        // A higher fall after a lesson lays no CHAINS card and leaves the tier as it was.
        if (takenFirst.Tier != 1 || takenSecond.Tier != 1
            || takenSecond.Cards.Any(c => c.Contains("CHAINS")))
        { Console.WriteLine($"    a tier 4 fall after tier 1 left tier {takenSecond.Tier}; cards {string.Join(" / ", takenSecond.Cards)}"); return false; }

        // A fall that teaches nothing still says what was already known and points at the altar.
        if (!takenSecond.Said.Any(s => s.Contains("ALREADY KNEW") && s.Contains("ALTAR")))
        { Console.WriteLine($"    a second fall said " + string.Join(" / ", takenSecond.Said)); return false; }

        // After the altar raised chains to 3, a fall into a lower country leaves it at 3.
        q.TeachAbility("chains", 3);
        var afterRaise = FellTheTierTeacher(2, q);
        // A fall never lowers a tier the altar has already raised.
        if (afterRaise == null || afterRaise.Tier != 3)
        { Console.WriteLine($"    a fall after the altar's tier 3 left tier {afterRaise?.Tier}"); return false; }
        return true;
    }

    [Self]
    static bool Back_the_skills_screen_is_one_bind_over_the_save()
    {
        var p = new Player();
        p.TeachAbility("leap", 1);
        p.TeachAbility("shriek", 1);

        // Binding takes the ability from its staff and wears it, whatever the other button holds.
        SkillsScreen.Bind(p, "shriek", true);
        if (p.SkillF != "shriek" || p.SkillQ != "leap")
        { Console.WriteLine($"    F='{p.SkillF}', Q='{p.SkillQ}' after the swap"); return false; }

        // Wearing the one it already wears clears it and nothing else.
        SkillsScreen.Bind(p, "shriek", true);
        // Pressing a binding on the ability it already holds empties that key.
        if (p.SkillF.Length != 0) { Console.WriteLine($"    a second press left F='{p.SkillF}'"); return false; }

        // An ability nobody taught has no page and wears nothing: the key does nothing, as before.
        SkillsScreen.Bind(p, "fissure", true);
        // Fissure was never taught, so binding it leaves F empty.
        if (p.SkillF.Length != 0) { Console.WriteLine($"    an ability nobody taught was bound"); return false; }
        return true;
    }
	
    [Self]
    static bool Back_every_ability_draws_at_every_tier_at_the_size_it_is_bound_at()
    {
        var p = new Player();
        p.TeachAbility("shriek", 2);
        p.TeachAbility("fissure", 4);
        // The talk size, a very wide screen and 720p: every ability at every tier lays something at each.
        foreach ((int w, int h) in new[] { (TalkWidth, TalkHeight), (2580, TalkHeight), (1280, 720) })
        {
            var u = new UiRenderer(); var wg = new Widgets(u);
            // FrozenAt pins the animation clock, so each draw shows the same moment.
            var screen = new SkillsScreen(wg) { FrozenAt = 1.2f };
            foreach (string a in SkillsScreen.Abilities())
                for (int t = 1; t <= 5; t++)
                {
                    screen.Select(a, t);
                    // A cursor at (-1, -1) sits off screen, so no widget is hovered while drawing.
                    u.Begin(w, h); wg.BeginFrame(new Vector2(-1f, -1f)); screen.Draw(w, h, p);
                    // Any ability at any tier that queues no quads at a given size fails the test.
                    if (u.QuadsQueued == 0) { Console.WriteLine($"    {a} tier {t} drew nothing at {w}x{h}"); return false; }
                }
        }

        // The picture is a pure function of its inputs: two draws of one fissure at one moment lay the same picture.
        var u2 = new UiRenderer();
        var prev = new SkillPreview();
        u2.Begin(640, 360); prev.Draw(u2, 0, 0, 640, 360, "fissure", 5, 1.5f);
        // The first draw's counts are kept so the second draw at the same moment can be compared
        // with them.
        int shapes5 = prev.FloorShapes, boxes5 = prev.BoxesDrawn;
        u2.Begin(640, 360); prev.Draw(u2, 0, 0, 640, 360, "fissure", 5, 1.5f);
        if (prev.BoxesDrawn != boxes5 || prev.FloorShapes != shapes5)
        { Console.WriteLine($"    the preview drew two different pictures at one moment"); return false; }

        // Tier 5 lays more floor than tier 1.
        u2.Begin(640, 360); prev.Draw(u2, 0, 0, 640, 360, "fissure", 1, 1.5f);
        // Tier 1 is drawn at the same moment and size as tier 5, so the only difference is the
        // tier.
        if (shapes5 <= prev.FloorShapes)
        { Console.WriteLine($"    fissure tier 5 laid {shapes5} floor shapes and tier 1 laid {prev.FloorShapes}"); return false; }
        return true;
    }

    [Self]
    static bool Back_the_growing_never_reached_past_the_slab_it_grows_from()
    {
        // Every staged preview, at its lowest and highest tier and at moments across its growth, stays
        // inside the 400x300 page it is given at 100,100, with a pixel of slack either way.
        foreach (string a in SkillPreview.Staged)
            foreach (int t in new[] { 1, 5 })
                foreach (float s in new[] { 0.5f, 1f, 1.6f, 2.4f, 3.3f })
                {
                    var u = new UiRenderer();
                    u.Begin(900, 600);
                    new SkillPreview().Draw(u, 100, 100, 400, 300, a, t, s);
                    // The page runs from 100 to 500 across and 100 to 400 down; every corner of
                    // every queued quad must fall inside it, with one pixel of slack.
                    foreach (var (p0, p1, p2, p3) in SkillQuadCorners(u))
                        foreach (var p in new[] { p0, p1, p2, p3 })
                            if (p.X < 99 || p.X > 501 || p.Y < 99 || p.Y > 401)
                            { Console.WriteLine($"    {a} tier {t} at {s} s drew at ({p.X:0}, {p.Y:0}), outside 100,100 400x300"); return false; }
                }
        return true;
    }

    [Self]
    static bool Back_every_ability_has_a_film_at_every_tier()
    {
        // Every ability has a film at every tier; where the media layer is here, each plays a frame
        // of the right size that is neither black, white nor flat.
        bool plays = SkillFootage.Start();
        int played = 0;
        foreach (string a in SkillsScreen.Abilities())
            for (int t = 1; t <= 5; t++)
            {
                string path = SkillFootage.PathOf(a, t);
                if (path == null) { Console.WriteLine($"    no film for {a} at tier {t} in {Paths.SkillFootage}"); return false; }
                // Without the media layer the test only proves every film exists; it does not try
                // to decode one.
                if (!plays) continue;
                var frame = SkillFootage.FrameAt(path, 0.8f);
                if (frame == null) { Console.WriteLine($"    the film for {a} at tier {t} would not play"); return false; }
                if (frame.Width != 640 || frame.Height != 360)
                { Console.WriteLine($"    the film for {a} at tier {t} is {frame.Width}x{frame.Height}, not 640x360"); return false; }
                double sum = 0, squares = 0;
                int samples = 0;
                // Sampling every 148th byte keeps the stride a multiple of four, so i always lands
                // on a red byte and i + 1, i + 2 are its green and blue. 148 is 37 pixels.
                for (int i = 0; i < frame.Rgba.Length; i += 148)
                {
                    // The 0.299, 0.587, 0.114 weights turn red, green and blue into one
                    // brightness.
                    double luma = frame.Rgba[i] * 0.299 + frame.Rgba[i + 1] * 0.587 + frame.Rgba[i + 2] * 0.114;
                    sum += luma;
                    squares += luma * luma;
                    samples++;
                }
                double mean = sum / samples;
                // The spread is the standard deviation of brightness, worked as the mean of
                // squares less the square of the mean. Rounding can push that a hair below zero,
                // hence the clamp before the square root.
                double spread = Math.Sqrt(Math.Max(0d, squares / samples - mean * mean));
                // A mean under 12 reads as black, over 245 as white, and a spread under 8 as one
                // flat colour. Any of these fails the film.
                if (mean < 12 || mean > 245 || spread < 8)
                { Console.WriteLine($"    the film for {a} at tier {t} looks blank (mean {mean:0}, spread {spread:0})"); return false; }
                played++;
            }
        Console.WriteLine(plays ? $"    {played} films played" : "    (Media Foundation is not here: the films were found, not played)");
        return true;
    }

    [Self]
    static bool Back_the_skills_screen_plays_the_film_of_the_tier_shown()
    {
        // No media layer means nothing can be drawn from a film, so the test passes rather than
        // fails.
        if (!SkillFootage.Start()) { Console.WriteLine("    (Media Foundation is not here: nothing to play)"); return true; }
        var player = new Player();
        player.TeachAbility("groundslam", 3);
        var outer = new cwk { player = player };

        // Each tier's page draws its own film, once.
        var (drawn1, picture1, _) = DrawSkill("groundslam", 1, ref outer);
        var (drawn5, picture5, _) = DrawSkill("groundslam", 5, ref outer);
        if (drawn1 != 1 || drawn5 != 1 || picture1 == null || picture5 == null)
        { Console.WriteLine($"    the film was drawn {drawn1} / {drawn5} times (once each is right)"); return false; }
        // Two tiers of one ability must differ pixel for pixel, or the screen is showing one film
        // for both.
        if (picture1.Rgba.AsSpan().SequenceEqual(picture5.Rgba))
        { Console.WriteLine("    tier 1 and tier 5 showed the same picture"); return false; }

        // With no film, or a broken one, the screen falls back to drawing its own preview.
        string saved = Paths.SkillFootageOverride;
        // A fresh folder with a random eight-character suffix keeps this run from meeting files
        // from another run.
        string empty = Path.Combine(Path.GetTempPath(), "bw-no-footage-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        try
        {
            Directory.CreateDirectory(empty);
            Paths.SkillFootageOverride = empty;
            var (noneDrawn, _, noneQuads) = DrawSkill("groundslam", 3, ref outer);
            if (noneDrawn != 0 || noneQuads <= 0)
            { Console.WriteLine($"    with no film the screen drew {noneDrawn} pictures and {noneQuads} quads"); return false; }

            // 4096 bytes laid out as (i * 31 + 7) give a file under the film's expected name that
            // cannot decode, so the broken-film path is taken.
            File.WriteAllBytes(Path.Combine(empty, "groundslam-3.mp4"), Enumerable.Range(0, 4096).Select(i => (byte)(i * 31 + 7)).ToArray());
            var (brokenDrawn, _, brokenQuads) = DrawSkill("groundslam", 3, ref outer);
            if (brokenDrawn != 0 || brokenQuads <= 0)
            { Console.WriteLine($"    with a broken film the screen drew {brokenDrawn} pictures and {brokenQuads} quads"); return false; }
        }
        finally
        {
            // The override is put back and the folder removed even when a check fails, so later
            // tests read films from the usual place.
            Paths.SkillFootageOverride = saved;
            // A folder that cannot be deleted is left behind rather than failing the test.
            try { Directory.Delete(empty, true); } catch (IOException) { }
        }
        return true;
    }

    [Self]
    static bool Back_cues_and_poses_cross_the_wire()
    {
        // A daze of no length is dropped on the way; the rest come back as they were sent.
        var writer = new NetDataWriter();
        // The last two arguments frame the three cues sent; the NaN daze is the one expected to be
        // dropped, leaving two on the far side.
        CueMessages.Write(writer, [Cue.Daze(2.5f), Cue.Wail(new Vector3(1f, 2f, 3f), Vector3.UnitX, 14f, 1.1f), Cue.Daze(float.NaN)], 0, 3);
        var reader = new NetDataReader(writer.CopyData());
        // The first byte the writer laid is a message tag ahead of the cue list, so it is read off
        // before CueMessages.Read sees the stream.
        reader.GetByte();
        List<Cue> back = CueMessages.Read(reader);
        // The daze comes back marked IsSelf, and its length is compared within a ten-thousandth
        // because it crosses as a float.
        if (back.Count != 2 || back[0].Kind != CueKind.Daze || !back[0].IsSelf || MathF.Abs(back[0].A - 2.5f) > 0.0001f)
        { Console.WriteLine("    the cues that came back: " + string.Join(", ", back.Select(c => c.Kind + ":" + c.A))); return false; }
        if (back[1].Kind != CueKind.Wail || MathF.Abs(back[1].A - 14f) > 0.0001f || MathF.Abs(back[1].B - 1.1f) > 0.0001f)
        { Console.WriteLine($"    the wail came back reach {back[1].A}, spread {back[1].B}"); return false; }

        // A pose keeps its flags, its turns and its clip.
        var pose = new RemotePose { NetId = 4, Clip = "whirlwind", ClipTime = 0.5f, Flags = PoseFlags.Underground | PoseFlags.Spinning, SpinTurns = 5 };
        var poseWriter = new NetDataWriter();
        pose.Write(poseWriter);
        var posed = RemotePose.Read(new NetDataReader(poseWriter.CopyData()));
        if (posed.Flags != pose.Flags || posed.SpinTurns != 5 || posed.Clip != "whirlwind")
        { Console.WriteLine($"    the pose came back flags {posed.Flags}, turns {posed.SpinTurns}"); return false; }
        return true;
    }
}
