/*
 * Runs a fixed series of checks on the old mill's story beat and returns how many failed. Run
 * hands each named check lambda to Check, which prints pass or FAIL and yields 0 or 1, and the sum
 * of those results is the failure count. Inside a check, Say prints a reason and returns false, so
 * a failing branch explains itself and fails in one expression. Some checks load the POI and mob
 * libraries, one round-trips a save through JSON, and the last two read game source files under
 * SourceRoot and look for exact snippets with Pins.
 */
using System.Text.Json.Nodes;
using Belnozo.Core.Intro;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

// <summary>Checks of the old mill's story beat: the settlers' thanks, the map's lesson, when the beat plays, the old mill and its bandits, the save's seen flag, and the game's wiring read from the source.</summary>
public static class MillBeatSelfTest
{
    /// <summary>
    /// Returns the number of failed checks, so zero means every check passed.
    /// </summary>
    public static int Run()
    {
        // Resolved once up front. When the solution file is not found, the path falls back to the
        // current directory; Read then throws inside a check, and that check is counted as failed.
        string source = SourceRoot();
        int failures = 0;

        // Line endings are normalised to "\n" so that pins spanning two lines, such as the
        // ResetLeatherStone/ResetMillBeat pair, match the same way whatever line endings the file
        // was saved with.
        string Read(params string[] parts) => File.ReadAllText(Path.Combine([source, .. parts])).Replace("\r\n", "\n");

        // The checks are joined with + rather than short-circuit operators, so every check runs
        // and prints even after an earlier one fails. Check also catches exceptions, so a throwing
        // check still only adds 1.
        failures += Check("the settler's thanks are the Gamemaker's words, in the game's capitals: two lines from one speaker, neither asking the captain for an answer (the scene moves on from them), the second about weapons and armor to spare", () =>
        {
            var talk = MillBeat.ThanksLines;
            if (talk.Length != 2)
                return Say($"    {talk.Length} lines, not 2");
            // A thanks line must carry no reply options and must not be a choosing line, because
            // the scene moves on from these lines without an answer.
            if (talk.Any(l => l.Speaker != "SETTLER" || l.Reply.Length != 0 || l.Choosing))
                return Say("    a line has the wrong speaker, or asks for an answer");
            if (talk.Any(l => l.Text != l.Text.ToUpperInvariant()))
                return Say("    a line is not in capitals");
            if (!talk[0].Text.Contains("THANKS FOR CLEARING THEM OUT") || !talk[0].Text.Contains("WE'LL TAKE IT FROM HERE"))
                return Say("    the first line is '" + talk[0].Text + "'");
            // Say always returns false, so this returns true when both phrases are present, and
            // otherwise prints the line and fails.
            return talk[1].Text.Contains("IF YOU HAVE ANY WEAPONS OR ARMOR TO SPARE") && talk[1].Text.Contains("HOLD OFF ANY FURTHER ATTACKS")
                || Say("    the second line is '" + talk[1].Text + "'");
        })
        + Check("the map's lesson is in capitals, five lines each short enough for the lesson panel, and says what a clear is: people move in, they stay friendly only for so long, the mobs come back and the people fight them, a gift of weapons and armor helps them, and if they all fall the place is the mobs' again", () =>
        {
            // The Length == 0 test is needed because an empty title would pass the capitals
            // comparison on its own.
            if (MillBeat.LessonTitle != MillBeat.LessonTitle.ToUpperInvariant() || MillBeat.LessonTitle.Length == 0)
                return Say("    the title is empty or not in capitals");
            var lesson = MillBeat.LessonLines;
            if (lesson.Length != 5)
                return Say($"    {lesson.Length} lines, not 5");
            foreach (var line in lesson)
            {
                if (line != line.ToUpperInvariant())
                    return Say("    '" + line + "' is not in capitals");
                // Each line has to fit both the character limit and the drawn width. A
                // 52-character line can still fail if the bitmap font measures it wider than 640
                // px.
                if (line.Length > 52)
                    return Say($"    '{line}' is {line.Length} letters, the panel holds 52");
                float width = BitmapFont.Measure(line, 2);
                if (width > 640f)
                    return Say($"    '{line}' is {width:F0} px across, the panel holds 640");
            }
            // Joining the lines with spaces lets a phrase that breaks across two lines still be
            // found, as long as the break falls where a space would be.
            string said = string.Join(" ", lesson);
            foreach (var phrase in new[] { "PEOPLE MOVE INTO A PLACE YOU CLEAR", "FRIENDLY", "ONLY FOR SO LONG", "RETURN", "FIGHT", "WEAPONS AND ARMOR", "ALL FALL", "MOBS' AGAIN" })
            {
                if (!said.Contains(phrase))
                    return Say("    the lesson never says '" + phrase + "'");
            }
            return true;
        })
        + Check("the beat plays for the OLD mill's clear in single player, once: not for another place, not for the retired new mill, not online, not once seen, not while it is already on", () =>
        {
            // Each call changes one flag from the defaults, which stand for a first, offline clear
            // while no beat is running. This isolates the rule that flag alone controls.
            if (!Plays("story_old_mill"))
                return Say("    the old mill's first clear does not play it");
            if (Plays("story_old_mill", seen: true))
                return Say("    a captain who has seen it sees it again");
            if (Plays("story_old_mill", online: true))
                return Say("    it plays online, where the server holds the truth and this beat is single player's");
            if (Plays("story_old_mill", running: true))
                return Say("    a second beat starts over the one that is on");
            if (Plays("story_mill"))
                return Say("    the retired new mill plays it");
            // Empty and unrelated ids must not play either; the || Say reports only when one of
            // them does.
            return !Plays("poi_bandit_camp") && !Plays("") && !Plays("story_farmstead")
                || Say("    another place plays it");
        })
        + Check("the old mill is a place that can be cleared and taken: its seven bandits are hostile, in three packs, there is no boss to be owed and no ruin to keep people out - so AREA CLEARED is paid and people move in (PoiKeeper.ClearedNow, TakeTheClear), as the beat needs", () =>
        {
            var pois = new PoiDatabase(Paths.Pois);
            pois.Load();
            var mobs = new MobDatabase(Paths.Mobs);
            mobs.Load();
            var mill = pois.Find("story_old_mill");
            if (mill == null)
                return Say("    no 'story_old_mill' in the POI library");
            // The test covers the pack count and the sum of their sizes. For example, packs of 3,
            // 2 and 2 pass, while two packs of 4 and 3 fail on the count even though they total 7.
            if (mill.Spawners.Count != 3 || mill.Spawners.Sum(s => s.Count) != 7)
                return Say($"    {mill.Spawners.Count} packs of {mill.Spawners.Sum(s => s.Count)}, not 3 packs of 7");
            if (mill.Bosses.Count != 0)
                return Say($"    {mill.Bosses.Count} boss(es) - a clear would wait on them");
            if (AreaClearing.HasRuins(mill))
                return Say("    the mill has a ruin in it, so nobody would move in");
            foreach (var pack in mill.Spawners)
            {
                var mob = mobs.Find(pack.Mob);
                if (mob == null)
                    return Say("    a pack of '" + pack.Mob + "' that is not in the mob library");
                // Aggression is judged after the pack's overrides are applied, so an override that
                // calms the mob fails this check even when the library's mob attacks.
                if (!pack.Override.Apply(mob).Aggressive)
                    return Say("    the pack of '" + pack.Mob + "' does not attack - it would owe the clear nothing");
                // The respawn rule is compared ignoring case, so "onreentry" also passes.
                if (!string.Equals(pack.Respawn, "onReEntry", StringComparison.OrdinalIgnoreCase))
                    return Say("    the pack respawns '" + pack.Respawn + "'");
            }
            return true;
        })
        + Check("the old mill's bandits are EASY (the Gamemaker, 2026-10-19: damage cut by 40% and health by 50%): every pack of them has the overrides - 60% of the bandit's damage, half its health - and still is a 'bandit'; the bandit everywhere else is the library's own", () =>
        {
            var pois = new PoiDatabase(Paths.Pois);
            pois.Load();
            var mobs = new MobDatabase(Paths.Mobs);
            mobs.Load();
            var mill = pois.Find("story_old_mill");
            if (mill == null)
                return Say("    no old mill");
            var bandit = mobs.Find("bandit");
            if (bandit == null)
                return Say("    no bandit in the library");
            foreach (var pack in mill.Spawners)
            {
                // The same library bandit is run through every pack's override. That makes the
                // expected values fixed: with 40 library health, every pack must give 20 within
                // 0.01.
                var eased = pack.Override.Apply(bandit);
                // The 0.01 tolerance absorbs float rounding from the multiplication.
                if (MathF.Abs(eased.HealthPoints - bandit.HealthPoints * 0.5f) > 0.01f)
                    return Say($"    a pack's bandit has {eased.HealthPoints} health, not half of {bandit.HealthPoints}");
                if (MathF.Abs(eased.DamagePoints - bandit.DamagePoints * 0.6f) > 0.01f)
                    return Say($"    a pack's bandit hits for {eased.DamagePoints}, not 60% of {bandit.DamagePoints}");
                // This comes after the stat tests, so a pack of another mob is reported by its
                // stats if they already differ.
                if (pack.Mob != "bandit")
                    return Say("    a pack is of '" + pack.Mob + "', not the bandit");
            }
            return true;
        })
        + Check("the save carries whether the beat was seen: written and read back whole, and a save from before it reads as not seen (so an older character sees it at the mill's next clear)", () =>
        {
            // A fresh save must default to unseen; otherwise every new character would skip the
            // beat.
            if (new SaveData().MillBeatSeen)
                return Say("    a new save has seen it");
            var back = SaveSystem.FromJson(SaveSystem.ToJson(new SaveData { MillBeatSeen = true }));
            if (back == null || !back.MillBeatSeen)
                return Say("    the flag did not survive a write and a read");
            // A second serialisation is parsed as a JSON object so the exact key name can be
            // checked, not just the round trip.
            string json = SaveSystem.ToJson(new SaveData { MillBeatSeen = true });
            // AsObject throws if the root is not an object. Check catches that and counts it as a
            // failure.
            var node = JsonNode.Parse(json, null, default)!.AsObject();
            if (!node.ContainsKey("millBeatSeen"))
                return Say("    the flag is not written as millBeatSeen");
            // Removing the key imitates a save written before the flag existed. It must read back
            // with the flag false.
            node.Remove("millBeatSeen");
            var old = SaveSystem.FromJson(node.ToJsonString(null));
            return old != null && !old.MillBeatSeen
                || Say("    a save with no such key did not read as not seen");
        })
        + Check("the game's wiring: AREA CLEARED starts the beat; it is ticked with the story's quests, reset with a new world, restored and captured with a save; it waits the two seconds and a free screen before the settlers; the settlers are called to the captain and let go; their words are typed in the cutscene and move on by themselves; the map opens with the lesson over it and the controls return when it is put away; a fall or a left world ends it", () =>
        {
            string game = Read("Core", "Game.cs");
            string shore = Read("Core", "Intro", "GameShore.cs");
            string clearing = Read("Core", "GameAreaClearing.cs");
            string beat = Read("Core", "Intro", "GameMillBeat.cs");
            // The Pins calls are joined with &&, so they stop at the first missing snippet. Only
            // that one is printed, and the files after it go unchecked until it is restored.
            return Pins(clearing,
                    ("BeginTheMillBeat(feature);", "AREA CLEARED does not start the old mill's beat"))
                && Pins(shore,
                    ("TickMillBeat(dt);", "the beat is never ticked"),
                    ("ResetLeatherStone();\n        ResetMillBeat();", "a new world keeps the last one's beat"))
                && Pins(game,
                    ("RestoreMillBeat(save);", "a save's seen flag is not brought back"),
                    ("CaptureMillBeat(data);", "the seen flag is not saved"))
                && Pins(beat,
                    ("if (!MillBeat.Plays(feature.Blueprint.Id, _millBeatSeen, Online, _millBeat is not null)) return;", "the rule that says whether it plays is not asked"),
                    ("if (Online || !_player.IsAlive)", "a fall, or the online game, does not end it"),
                    ("if (run.Clock >= MillBeat.WaitSeconds && MillSceneIsFree()) BeginTheSettlers(run);", "the two seconds and a free screen are not waited for"),
                    ("var cut = OpenCutscene(MillBeat.SceneName);", "the settlers' scene is not a cutscene of the story's"),
                    ("_pois.Gather(run.Feature,", "the settlers are not called to the captain"),
                    ("_pois.Disperse(run.Feature);", "the settlers are not let go"),
                    ("cut.Talk = new StoryTalk(MillBeat.ThanksLines,", "the thanks are not typed in the cutscene's bar"),
                    ("Incident.MoveOnUnanswered(ref unanswered, talk, dt);", "a line nobody answers hangs the scene"),
                    ("_millBeatSeen = true;", "the beat is never marked seen"),
                    ("OpenScreen(Screen.Map);", "the map is not opened"),
                    ("_map.Lesson = (MillBeat.LessonTitle, MillBeat.LessonLines);", "the lesson is not over the map"),
                    ("if (_screen != Screen.Map) EndTheMillBeat(run);", "the controls are not given back when the map is put away"));
        })
        + Check("the keeper walks a person who was called as it walks one on a stroll - the same call (Mob.Stalk at the walking pace), to the spot they were given, then halts and turns to the captain - and a called person is no one's foe and no foe's: nothing else is theirs to do until they are let go. (Walking is the one thing the checks' ungenerated world cannot show: nothing walks in it; what the screen shows is for a look.)", () =>
        {
            // Walking cannot be exercised in the checks' world, so this check pins the exact calls
            // in the keeper's source instead.
            string hold = Read("Entities", "PoiKeeperHold.cs");
            string gather = Read("Entities", "PoiKeeperGather.cs");
            // Matching is literal and ordinal. Renaming a variable or reformatting a pinned line
            // fails the check even when the behaviour is unchanged.
            return Pins(hold,
                    ("if (hold.Gathered.TryGetValue(person, out var called))", "a called person is not looked for in the people's frame"),
                    ("person.Stalk(world, called.Spot, WorldScale.ToVoxels(Core.Intro.Vigil.WalkMetresPerSecond), dt);", "a called person does not walk to their spot"),
                    ("person.TurnToward(called.Face, dt, 6f);", "a called person does not turn to the captain"),
                    ("hold.Gathered.Remove(mob);", "a person who falls is still kept to a spot"))
                && Pins(gather,
                    ("hold.FoeOf.Remove(person);", "a called person keeps the foe they had"),
                    ("hold.Bound.Remove(person);", "a called person keeps the stroll they were on"),
                    ("person.PlaceFeet(new Vector3(x, MathF.Max(ground, around.Y - 2f), z));", "a settler from the edge is not set down in sight of the captain"));
        });
        // Each check contributed 0 or 1, so this lies between zero and the number of checks.
        return failures;
    }

    // <summary>Runs one check, printing its outcome (and what it threw, if it threw); 1 for a failure.</summary>
    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try
        {
            // A test that returns false has already printed its reason through Say before the
            // verdict line.
            passed = test();
        }
        catch (Exception e)
        {
            // Only the exception's type and message are printed, plus the first frame below, to
            // keep the output short.
            Console.WriteLine("    threw " + e.GetType().Name + ": " + e.Message);
            // If StackTrace is null, this prints an empty line.
            Console.WriteLine(e.StackTrace?.Split('\n').FirstOrDefault()?.Trim());
            passed = false;
        }
        // Reasons and exception text appear above this line, each indented deeper than the
        // verdict.
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }

    // <summary>Whether every text is in the source; the first missing one is reported.</summary>
    private static bool Pins(string source, params (string Text, string Says)[] pins)
    {
        foreach (var (text, says) in pins)
        {
            // An ordinal Contains means case and whitespace must match exactly.
            if (!source.Contains(text, StringComparison.Ordinal))
                return Say($"    {says} ({text})");
        }
        return true;
    }

    // <summary>The game's source folder, found by walking up from the running build to the solution file.</summary>
    private static string SourceRoot()
    {
        // Starts at the build output folder and climbs one parent at a time until a folder holding
        // Belnozo.slnx is found, or the root is passed and dir becomes null.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Always false, which lets a check write "return Say(...)" or "condition || Say(...)" to print
    /// and fail in one expression.
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    /// <summary>
    /// The defaults describe a first, offline clear with no beat running. Each call in the play
    /// check then names only the flag it changes.
    /// </summary>
    internal static bool Plays(string id, bool seen = false, bool online = false, bool running = false)
        => MillBeat.Plays(id, seen, online, running);
}
