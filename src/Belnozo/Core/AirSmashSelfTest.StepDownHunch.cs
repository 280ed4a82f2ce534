using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The edges of the smash and the landing: a falling body thumps once and hunches once, a cast gives the
/// hunch way, the smash never pops - and a step down is steps.
/// </summary>
public static partial class AirSmashSelfTest
{
    /// <summary>
    /// The floor is a block under the feet. A step down of a block or two is NO LANDING whatever the pace - no
    /// thump, no hunch - and more are a landing: <c>land.step_down_blocks</c>, two at first. And a body put in
    /// the air - by a teleport, a respawn, a set position - comes down a landing.
    /// </summary>
    private static bool AStepDownIsNoLanding()
    {
        float grace = CombatTuning.Current.SwingAirGraceSeconds;
        var rec = new Recorder();
        // Both overrides are put back in the finally at the end, so every early return still hands
        // the real sound output back to the rest of the run.
        var saved = (Sfx.Override, Sfx.LeadOverride);
        var lines = new List<string>();
        var sword = Weapon("stone_shortsword");
        Vector3 diag = Vector3.Normalize(new Vector3(1, 0, 1));
        // The fixtures below are sized for a dial of 2: a drop of 2 must be silent and a drop of 3
        // must land, so any other value fails early instead of reporting misleading results.
        if (CombatTuning.Current.LandStepDownBlocks != 2)
            return Say($"FLOOR: landStepDownBlocks is {CombatTuning.Current.LandStepDownBlocks}, the ruling is 2");
        try
        {
            // Every touchdown's `land` plays go to the recorder, which is how the checks count
            // thumps per touchdown and in total.
            Sfx.Override = rec;
            // Each step down walked and sprinted, straight east and at 45 degrees from three places on the ledge.
            foreach ((int drop, Vector3 dir, float zAt) in new (int, Vector3, float)[]
                { (1, Vector3.UnitX, 200), (2, Vector3.UnitX, 200),
                  (2, diag, 200), (2, diag, 200.4f), (2, diag, 200.8f) })
            {
                foreach (bool sprint in new[] { false, true })
                {
                    // A fresh yard for each case, so nothing from the last touchdown, such as a
                    // stair's watch or a running hunch, can carry into the next one.
                    using var yard = StoodAt(sword, new DropWorld(202, drop), zAt);
                    string word = $"a step down of {drop} block{(drop > 1 ? "s" : "")}"
                        + (dir.Z > 0 ? $" at 45 degrees (z {zAt:0.0})" : "");
                    string name = $"{word}, {Pace(sprint)}";
                    var fell = Walk(yard, rec, dir, sprint,
                        frames: 120, dt: Frame60);
                    // Exactly one touchdown is required: none means the ledge was never left, and
                    // more means the fixture bounced or stepped twice, so the counts below would
                    // mean nothing.
                    if (fell.Steps.Count != 1) return Say($"FLOOR: {name}: {fell.Steps.Count} touchdowns");
                    var foot = fell.Steps[0];
                    // Under 3 m/s the thump stays quiet for speed alone, so a silent result would
                    // prove nothing about the step-down rule.
                    if (foot.SpeedIn < 3f) return Say($"FLOOR: {name}: it came in at {foot.SpeedIn:0.0} m/s,"
                        + " under the 3 m/s the thump is for");
                    // A step of two must be out of the grace, so that the rule, not the grace, keeps it quiet.
                    if (drop >= 2 && foot.AirSeconds <= grace)
                        return Say($"FLOOR: {name}: {foot.AirSeconds:0.000} s in the air, inside the grace"
                            + $" ({grace:0.000} s) - the grace keeps it quiet, not the rule");
                    // Both the touchdown's own count and the run's total must be zero, so a thump
                    // played on some other frame of the walk fails the check too.
                    if (foot.Thumps != 0 || fell.Item2 != 0) return Say($"{name}: the touchdown ({foot.AirSeconds:0.000} s"
                        + $" in the air at {foot.SpeedIn:0.0} m/s) played `land` {foot.Thumps} times, {fell.Item2}"
                        + " in all - a step down of one or two blocks makes no thump");
                    if (foot.Hunched || fell.Item3 != 0) return Say($"{name}: the touchdown started the hunch"
                        + $" ({fell.Item3} in all) - a step down of one or two blocks does not hunch");
                    // Only the straight runs and the first diagonal start are printed; the other
                    // diagonal starts are summed up once after the loop.
                    if (dir.Z == 0 || zAt == 200)
                        lines.Add($"{name}: {foot.AirSeconds:0.000} s in the air at {foot.SpeedIn:0.0} m/s, silent");
                }
            }
            lines.Add($"a step down of 2 blocks at 45 degrees, the trailing corner on the ledge's line with a"
                + " column line across it (z 200.0 / 200.4 / 200.8), walked and sprinted: silent each");
            // Three blocks and more are a landing: one thump, one hunch, walked or sprinted.
            foreach ((int drop, Vector3 dir, float zAt) in new (int, Vector3, float)[]
                { (3, Vector3.UnitX, 200), (4, Vector3.UnitX, 200), (6, Vector3.UnitX, 200),
                  (3, diag, 200), (3, diag, 200.4f), (3, diag, 200.8f) })
            {
                foreach (bool sprint in new[] { false, true })
                {
                    using var yard = StoodAt(sword, new DropWorld(202, drop), zAt);
                    string name = $"a drop of {drop} blocks"
                        + (dir.Z > 0 ? $" at 45 degrees (z {zAt:0.0})" : "") + $", {Pace(sprint)}";
                    var fell = Walk(yard, rec, dir, sprint, frames: 120, dt: Frame60);
                    if (fell.Steps.Count != 1) return Say($"FLOOR: {name}: {fell.Steps.Count} touchdowns");
                    var foot = fell.Steps[0];
                    // A drop of three must be both past the grace and at thump speed; otherwise a
                    // missing thump could come from the grace or the speed floor rather than the
                    // rule.
                    if (foot.AirSeconds < grace || foot.SpeedIn < 3f)
                        return Say($"FLOOR: {name}: {foot.AirSeconds:0.000} s in the air at {foot.SpeedIn:0.0} m/s"
                            + " - not a fall the thump is for");
                    if (foot.Thumps != 1 || fell.Item2 != 1)
                        return Say($"{name}: the touchdown ({foot.AirSeconds:0.000} s in the air at"
                            + $" {foot.SpeedIn:0.0} m/s) played `land` {foot.Thumps} times, {fell.Item2} in all"
                            + " - a real fall: once");
                    if (!foot.Hunched || fell.Item3 != 1)
                        return Say($"{name}: the touchdown started {(foot.Hunched ? "the" : "no")} hunch,"
                            + $" {fell.Item3} in all - once, on the landing");
                    if (dir.Z == 0 || zAt == 200)
                        lines.Add($"{name}: {foot.AirSeconds:0.000} s at {foot.SpeedIn:0.0} m/s, one thump, one hunch");
                }
            }
            lines.Add($"a drop of 3 blocks at 45 degrees, the trailing corner on the ledge's line with a"
                + " column line across it (z 200.0 / 200.4 / 200.8), walked and sprinted: one thump, one hunch each");
            // The course walked end to end: a ledge, a step of two, a stair and a last ledge - the ledges land,
            // the steps between them do not.
            foreach (bool sprint in new[] { false, true })
            {
                using var yard = StoodAt(sword, new Course(), 200);
                string name = "the course, " + Pace(sprint);
                // Walking takes more frames than sprinting to cover the whole course: 400 against
                // 240.
                var walked = Walk(yard, rec, Vector3.UnitX, sprint, frames: sprint ? 240 : 400, dt: Frame60);
                // The touchdowns are sorted by where they land in x. The bands, 204 to 216, 216 to
                // 228, 228 to 248, then 248 on, follow the course's layout.
                var firstLedge = walked.Steps.Where(f => f.X >= 204f && f.X < 216f).ToList();
                var stepOfTwo = walked.Steps.Where(f => f.X >= 216f && f.X < 228f).ToList();
                var stair = walked.Steps.Where(f => f.X >= 228f && f.X < 248f).ToList();
                var lastLedge = walked.Steps.Where(f => f.X >= 248f).ToList();
                if (firstLedge.Count != 1 || lastLedge.Count != 1)
                    return Say($"FLOOR: {name}: {firstLedge.Count} touchdown(s) after the first ledge and"
                        + $" {lastLedge.Count} after the last - one each");
                // The step of two must fly past the grace here too, so its silence comes from the
                // rule.
                if (stepOfTwo.Count != 1 || stepOfTwo[0].AirSeconds <= grace)
                    return Say($"FLOOR: {name}: the step of two made {stepOfTwo.Count} touchdown(s)"
                        + $" ({(stepOfTwo.Count > 0 ? stepOfTwo[0].AirSeconds : 0f):0.000} s) - one, over the grace");
                // At least one stair hop has to stay airborne a full frame past the grace, or the
                // stair would be silent only because of the grace.
                if (stair.Count == 0 || stair.Max(f => f.AirSeconds) < grace + Frame60)
                    return Say($"FLOOR: {name}: the stair's {stair.Count} touchdown(s) never sailed over the grace");
                if (firstLedge[0].Thumps != 1 || !firstLedge[0].Hunched)
                    return Say($"{name}: the first ledge's touchdown at x {firstLedge[0].X:0.0} thumped"
                        + $" {firstLedge[0].Thumps} time(s), hunched {firstLedge[0].Hunched} - once each");
                // This is the ledge right after the stair. A thump or hunch lost here means the
                // stair's state carried into the next real fall.
                if (lastLedge[0].Thumps != 1 || !lastLedge[0].Hunched)
                    return Say($"{name}: the last ledge's touchdown at x {lastLedge[0].X:0.0} (after the stair) thumped"
                        + $" {lastLedge[0].Thumps} time(s), hunched {lastLedge[0].Hunched}"
                        + " - once each: a stair's watch leaks into the next flight");
                // The step of two comes after the first ledge's landing, so it shows that a
                // landing does not leave the next walk-off counted as a fall.
                if (stepOfTwo[0].Thumps > 0 || stepOfTwo[0].Hunched)
                    return Say($"{name}: the step of two's touchdown at x {stepOfTwo[0].X:0.0} thumped or hunched"
                        + " - after a ledge's landing the next walk-off is a walk down steps again");
                if (stair.Any(f => f.Thumps > 0 || f.Hunched))
                    return Say($"{name}: a touchdown on the stair (x {stair.First(f => f.Thumps > 0 || f.Hunched).X:0.0})"
                        + " thumped or hunched");
                // Across the whole course only the two ledges may thump and hunch, so the totals
                // must be exactly two each.
                if (walked.Item2 != 2 || walked.Item3 != 2)
                    return Say($"{name}: {walked.Item2} thumps and {walked.Item3} hunches in all - the two ledges'");
                lines.Add($"{name}: the ledges' touchdowns thump and hunch, the step of two and the stair's {stair.Count}"
                    + $" (sails up to {stair.Max(f => f.AirSeconds):0.000} s) are silent");
            }
            // The dial itself: up to landStepDownBlocks blocks at a time is a step, more is a landing.
            foreach ((int steps, int drop, bool descend, bool tread) in new[]
                { (0, 1, false, false), (0, 2, false, true), (0, 0, true, true),
                  (1, 1, false, false), (1, 2, false, true), (1, 0, true, false),
                  (3, 3, false, false), (3, 4, false, true) })
            {
                // Swap returns the tuning it replaced; the finally puts it back, so each row's
                // dial never leaks into later rows or later tests.
                var course = CombatTuning.Swap(new CombatConfig { LandStepDownBlocks = steps });
                try
                {
                using var yard = StoodAt(sword,
                    descend ? new DropWorld(int.MaxValue, 0, 1) : new DropWorld(202, drop), 200);
                string name = (descend ? "the 1:1 stair walked" : $"a drop of {drop} block{(drop > 1 ? "s" : "")} walked");
                // The stair gets 150 frames to the ledge's 120.
                var fell = Walk(yard, rec, Vector3.UnitX, sprint: false, frames: descend ? 150 : 120, dt: Frame60);
                if (fell.Steps.Count == 0)
                    return Say($"FLOOR: landStepDownBlocks {steps}: {name}: the body never left the ground");
                // A drop of two or more has to be past the grace; a quiet run inside the grace
                // would mean the dial was never consulted.
                if (drop >= 2 && fell.Steps.Max(f => f.AirSeconds) <= grace)
                    return Say($"FLOOR: landStepDownBlocks {steps}: {name}: inside the grace"
                        + " - the dial is never asked");
                // Rows marked tread must thump and hunch at least once; all other rows must do
                // neither.
                if (tread ? fell.Item2 == 0 || fell.Item3 == 0 : fell.Item2 != 0 || fell.Item3 != 0)
                    return Say($"landStepDownBlocks {steps}: {name} made {fell.Item2} thump(s) and {fell.Item3}"
                        + $" hunch(es) - {(tread ? $"more than {steps} block{(steps == 1 ? "" : "s")} at a time is a landing" : $"no more than {steps} block{(steps == 1 ? "" : "s")} at a time is a step")}");
                lines.Add($"landStepDownBlocks {steps}: {name}: {(tread ? $"{fell.Item2} thump(s), {fell.Item3} hunch(es)" : "silent")}");
                }
                finally { CombatTuning.Swap(course); }
            }
            // A body put in the air on the first frame - teleported, respawned or its position set - comes down
            // a landing: one thump, one hunch.
            foreach (string how in new[] { "teleported four metres up", "respawned four metres up",
                "set ten voxels along and eight up (Position)" })
            {
                // The raised point for teleport and respawn is four metres up, converted into
                // voxels, above a floor at 64.
                var up = new Vector3(200, 64f + WorldScale.ToVoxels(4f), 200);
                using var yard = StoodAt(sword, new DropWorld(int.MaxValue, 0), 200);
                // With a zero direction the body never walks, so the only way into the air is the
                // placement made on frame 0.
                var fell = Walk(yard, rec, Vector3.Zero, sprint: false, frames: 120, dt: Frame60, during: (y, frame, off) =>
                {
                    // The body is placed only on the first frame, then left to fall on its own.
                    if (frame != 0) return;
                    if (how.StartsWith("teleported", StringComparison.Ordinal)) y.Player.TeleportTo(up);
                    else if (how.StartsWith("respawned", StringComparison.Ordinal)) y.Player.Respawn(up);
                    else y.Player.Position = new Vector3(210, 72, 200);
                });
                if (fell.Steps.Count != 1) return Say($"FLOOR: a body {how}: {fell.Steps.Count} touchdowns");
                var foot = fell.Steps[0];
                if (foot.AirSeconds < grace || foot.SpeedIn < 3f)
                    return Say($"FLOOR: a body {how}: {foot.AirSeconds:0.000} s in the air at {foot.SpeedIn:0.0} m/s"
                        + " - not a fall the thump is for");
                // A body put in the air has not walked down steps, so it must get exactly one
                // thump and one hunch, both on that touchdown and in total.
                if (foot.Thumps != 1 || !foot.Hunched || fell.Item2 != 1 || fell.Item3 != 1)
                    return Say($"a body {how} came down ({foot.AirSeconds:0.000} s, {foot.SpeedIn:0.0} m/s) with"
                        + $" {foot.Thumps} thump(s), hunch {foot.Hunched} - it was put in the air, not walked down steps");
                lines.Add($"a body {how}: down after {foot.AirSeconds:0.000} s at {foot.SpeedIn:0.0} m/s"
                    + " - one thump, one hunch");
            }
        }
        finally { (Sfx.Override, Sfx.LeadOverride) = saved; }
        Console.WriteLine("    " + string.Join("\n    ", lines));
        return true;
    }

    /// <summary>
    /// The hunch gives way to a cast: pressed on any frame the landing's hunch plays, the ability is cast and its
    /// own clip replaces the hunch - while mid-jump and over the ability's own clip the cast is still refused.
    /// </summary>
    private static bool TheHunchGivesWayToACast()
    {
        var sword = Weapon("stone_shortsword");
        int casts = 0;
        // The two abilities pressed over the hunch.
        foreach (string pull in new[] { "whirlwind", "nod" })
        {
            int caught = 0;
            int seen = 0;
            float slope = 0f;
            string which = "";
            // One jump per run, the cast pressed a frame later after the landing each time, until the hunch is over.
            for (int after = 0; after < 30; after++)
            {
                // Each pass uses a new yard so the cast is tried a given number of frames after a
                // clean landing, with no leftover cooldown or clip.
                using var yard = new Yard(sword);
                var body = yard.Player;
                body.LearnAbility(pull);
                bool left = false, cast = false, pressed = false;
                int landing = -1;
                string clip = "";
                for (int tick = 0; tick < 120 && !pressed; tick++)
                {
                    yard.Frame(Frame60, jump: tick == 5);
                    yard.Tick(Frame60);
                    if (!body.OnGround) left = true;
                    // A landing counts only once the body has left the ground, so standing still
                    // before the jump on tick 5 never counts as one.
                    if (body.OnGround && left && landing < 0) landing = tick;

                    if (landing >= 0 && tick == landing + after)
                    {
                        // The clip is read before the cast. Once the hunch has ended, the loop
                        // below stops, which is what limits caught to the length of the hunch.
                        clip = body.Animation.Clip?.Id ?? "-";
                        var overlay = body.Animation.Overlay;
                        // This records the largest weighted overlay value seen over the hunch, and
                        // the frame it was seen on, for the printed report.
                        foreach (var channel in Enum.GetValues<Channel>())
                            if (overlay.Active && overlay.Values.Written(channel))
                                if (MathF.Abs(overlay.Values[channel] * overlay.Weight) > slope)
                                    (slope, which, seen) = (MathF.Abs(overlay.Values[channel] * overlay.Weight),
                                        channel.ToString(), after);

                        cast = yard.Entities.TryCast(body, pull);
                        pressed = true;
                    }
                }

                if (!pressed) return Say($"FLOOR: {pull}: the body never landed from the jump");
                // Once the hunch is no longer playing at the press, the later frames would not
                // test the hunch, so the loop stops.
                if (clip != "land") break;
                if (!cast)
                    return Say($"{pull} pressed {after} frame(s) after the landing, the hunch playing: REFUSED"
                        + " - the hunch is the body's own, a cast replaces it");
                if (!body.Animation.Is(pull))
                    return Say($"{pull} cast over the hunch, but {body.Animation.Clip?.Id ?? "nothing"} plays");
                caught++;
                casts++;
            }

            // The hunch has to last at least 15 frames for the scan to show that a cast wins on
            // every frame of it.
            if (caught < 15)
                return Say($"FLOOR: {pull}: the hunch played for {caught} frame(s) after the landing"
                    + " - the fixture does not cover it");

            // Mid-jump the tuck still refuses the cast.
            using (var gated = new Yard(sword))
            {
                var body = gated.Player;
                body.LearnAbility(pull);
                // The jump starts on frame 5; frame 14 is mid-air, while the jump clip is still
                // playing.
                for (int at = 0; at < 15; at++)
                {
                    gated.Frame(Frame60, jump: at == 5);
                    gated.Tick(Frame60);
                }
                if (!body.Animation.Is("jump"))
                    return Say($"FLOOR: {pull}: mid-jump the tuck is not playing ({body.Animation.Clip?.Id ?? "nothing"})");
                if (gated.Entities.TryCast(body, pull)) return Say($"{pull} was cast mid-jump over the tuck - the air's clip still refuses");
            }

            // Over its own clip, a frame after a standing cast, the cast is refused too.
            using (var grounded = new Yard(sword))
            {
                var body = grounded.Player;
                body.LearnAbility(pull);
                if (!grounded.Entities.TryCast(body, pull)) return Say($"FLOOR: {pull} was refused standing");
                // Cooldowns are cleared so the second try can only be refused because the
                // ability's own clip is playing, not because it is on cooldown.
                body.ClearCooldowns();
                grounded.Frame(Frame60, jump: false);
                grounded.Tick(Frame60);
                if (!body.Animation.Is(pull)) return Say($"FLOOR: {pull}'s clip is not playing a frame on");
                if (grounded.Entities.TryCast(body, pull))
                    return Say($"{pull} was cast again over its own clip - only the landing's hunch gives way");
            }

            Console.WriteLine($"    {pull}: cast on each of the {caught} frames of the landing hunch,"
                + $" its own clip playing; refused mid-jump and over its own clip "
                + $"(the hunch it replaces is at most {slope:0.000} on {which}, {seen} frame(s) after the landing"
                + " - dropped in that frame, as a jump pressed there drops it)");
        }
        return casts > 0;
    }

    /// <summary>
    /// THE SMASH NEVER POPS. Each melee blade's own ticks, pose by pose through the impact and the recovery,
    /// after a dive that arrived and after one cut short, stood and walked - and the landing frame's turn,
    /// the dive's last pose to the impact's first, printed.
    /// </summary>
    private static bool TheSmashNeverPops()
    {
        var database = new ItemDatabase(
            Path.Combine(Paths.ContentRoot, "items"), false);
        database.Load();
        // The recover window's own span, scaled into the row's ticks.
        var tuning = CombatTuning.Current;
        // The impact is sampled at 30 ticks and the recovery at 600 ticks a second of its tuned
        // length.
        int ticks = (int)MathF.Round(30f);
        int recoverTicks = (int)MathF.Round(tuning.AirSmashRecoverSeconds * 600f);
        int runs = 0, frames = 0;
        float widest = 0f, worst = 0f;
        string widestWhere = "", worstWhere = "";
        var failures = new List<string>();
        foreach (var blade in database.Weapons
            .Where(w => !Items.Archetypes.IsRanged(w.Archetype))
            .OrderBy(w => w.Id))
        {
            blade.Resolve();
            var kit = KitOf(blade);
            foreach (float walk in new[] { 0f, 0.6f })
                foreach (var entry in new[] { default(BlowEntry),
                    new BlowEntry(EntryKind.Blow, kit.Set, 0, 0.3f, SheathSlot.None, 0f, 0f) })
                {
                    string phase = entry.Kind == EntryKind.Blow
                        ? "after a dive cut short" : "after a dive that arrived";
                    // The blade over the pass's own ticks: the impact from its first tick through its last,
                    // then the recovery from its second one through its last.
                    var frame = new List<(string Where, Matrix4x4 Weapon)>();
                    for (int i = 0; i <= ticks; i++)
                        frame.Add(($"impact {phase} at {(float)i / ticks:0.000}",
                            Draw(kit, Standing(kit, SmashCue(kit.Set, SmashPhase.Impact,
                                (float)i / ticks, entry), walk, 0f)).Weapon!.Value));

                    // Starting at 1 leaves out the recovery's first tick, so no zero-length step
                    // is counted where the impact's last pose meets it.
                    for (int i = 1; i <= recoverTicks; i++)
                        frame.Add(($"recover at {(float)i / recoverTicks:0.000}",
                            Draw(kit, Standing(kit, SmashCue(kit.Set, SmashPhase.Recover,
                                (float)i / recoverTicks), walk, 0f)).Weapon!.Value));

                    // The step between consecutive ticks' own blade.
                    var steps = new List<float>();
                    for (int i = 1; i < frame.Count; i++)
                        steps.Add(TurnBetween(frame[i - 1].Weapon, frame[i].Weapon));

                    for (int i = 0; i < steps.Count; i++)
                        // A pop peaks well above both its neighbours - a blade turning steadily is not one.
                    {
                        // Missing neighbours at either end count as 0, so a large first or last
                        // step is compared against nothing.
                        float past = MathF.Max(
                            i > 0 ? steps[i - 1] : 0f,
                            i + 1 < steps.Count ? steps[i + 1] : 0f);

                        if (steps[i] > widest)
                            (widest, widestWhere) = (steps[i],
                                $"{blade.Id} walking {walk}, {frame[i].Where} -> {frame[i + 1].Where}");

                        // A pop is a step more than 1.5 times its larger neighbour plus 0.02 rad.
                        // For example, with a neighbour of 0.1 the limit is 0.17, so a steady turn
                        // passes and a single jump does not.
                        if (steps[i] > 1.5f * past + 0.02f)
                            failures.Add($"{blade.Id} walking {walk}: the blade turns {steps[i]:0.000} rad"
                                + $" from {frame[i].Where} to {frame[i + 1].Where}, its neighbours' {past:0.000}"
                                + " - it pops");
                    }

                    // After a dive that arrived: the turn from the dive's last pose to the impact's first,
                    // measured and printed, not failed.
                    if (entry.Kind != EntryKind.Blow)
                    {
                        // This is the dive's last pose, ChopRaise at 1. Its turn to the first
                        // impact pose is only reported, never counted as a failure.
                        var fallen = Draw(kit, Standing(kit,
                            SmashCue(kit.Set, SmashPhase.Dive, 1f), walk, 0f)).Weapon!.Value;
                        float landing = TurnBetween(fallen, frame[0].Weapon);
                        if (landing > worst)
                            (worst, worstWhere) = (landing, $"{blade.Id} walking {walk}");
                    }

                    runs++;
                    frames += steps.Count;
                }
        }
        Console.WriteLine($"    {runs} runs, {frames} steps at 600 a second through the impact and the"
            + $" recovery: the blade's biggest step is {widest:0.000} rad ({widestWhere}); the landing frame"
            + $" (the dive's last to the impact's first, the stance drop - P9's, printed) turns it"
            + $" at most {worst:0.000} rad ({worstWhere})");
        // With no pops, the test still needs at least 140 runs, so a content folder that loses
        // blades cannot pass with little checked.
        return failures.Count > 0
            ? Say($"{failures.Count} pop(s); the first: {failures[0]}")
            : runs >= 140;
    }
}
