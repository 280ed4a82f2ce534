using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class AbilitySelfTest
{
    /// <summary>
    /// Counts a boss's Shriek casts over a minute of ticks, with an optional <b>Radius</b>
    /// dial, while a witness stands 15 units from the caster.
    /// </summary>
    private static int RunRadiusDial(float? radius, ref AbilityReachParams a)
    {
        var world = new VoxelWorld(null, 4242);
        // Each run gets its own new temp folder, so no two runs share item database state.
        var database = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_reach_" + Guid.NewGuid()), true);
        var entities = new EntityManager(world, database, 7) { SuppressWildSpawns = true };
        var start = new Vector3(200f, 612f, 200f);
        var caster = entities.SpawnAt(a.kind, start);
        caster.IsBoss = true;
        if (a.print != null) entities.ApplyDesign(caster, a.print);
        caster.Abilities.Add("Shriek");
        if (radius is { } r) caster.BossTuning["Shriek"] = new AbilityTuning { Radius = r };

        var witness = new Player();
        // Fifteen world units converted to voxels. The count in line 47 shows whether a Shriek
        // with this radius still fires at that range.
        var outside = new Vector3(WorldScale.ToVoxels(15f), 0f, 0f);
        const float step = 1f / 60f;
        for (int tick = 0; tick < 3600; tick++)
        {
            // The caster and witness are put back on every tick, so the distance stays at 15 units
            // and the witness never dies, whatever the Shriek or movement does. 3600 ticks at 1/60
            // s is one simulated minute.
            caster.PlaceFeet(start);
            witness.Position = start + outside;
            witness.Heal(witness.MaxHealth);
            entities.Update(step, witness);
        }
        return caster.Casts;
    }

    /// <summary>
    /// One line for <paramref name="label"/>'s item: a creature wielding it against a player
    /// must wind up sweep-left, sweep-right and the item's contact class, twice over, at the
    /// blows its chain walks, be drawn that way as creature and as person, and turn the arm
    /// opposite ways on the two sweeps.
    /// </summary>
    private static bool RunComboRoutine(string label, ItemDefinition item, ref ComboRoutineParams a)
    {
        var world = new VoxelWorld(null, 4242);
        var database = new ItemDatabase(Path.Combine(Path.GetTempPath(),
                                                     "belnozo_combo_" + Guid.NewGuid()), true);
        var entities = new EntityManager(world, database, 7) { SuppressWildSpawns = true };
        var anchor = new Vector3(200f, 612f, 200f);
        var mob = entities.SpawnAt(a.kind, anchor, 2);
        mob.Outfit = new Equipment();
        mob.Outfit.Equip(item);
        EntityManager.SetStateForChecks(mob, MobState.Chase);

        var target = new Player();
        var apart = anchor + new Vector3(WorldScale.ToVoxels(1f), 0f, 0f);

        var swings = SwingSets.Of(item);
        // The contact class is taken from the item's last blow.
        var contactClass = SwingSets.ContactClass(swings,
                                                  SwingContact.BlowCount(swings) - 1);
        var plan = new List<SwingStyle>
        {
            SwingStyle.SweepLeft, SwingStyle.SweepRight, contactClass,
            SwingStyle.SweepLeft, SwingStyle.SweepRight, contactClass,
        };
        var booked = new List<SwingStyle>();
        var blows = new List<int>();
        var turns = new List<(SwingStyle Arm, SwingStyle Body, float LeadYaw)>();

        // Walk the chain the battle walks: every booking's class at its step of the run,
        // wrapped.
        var set = SwingSets.Of(item);
        var run = Mob.RunLength(set, CombatTuning.Current);
        var walked = Enumerable.Range(0, plan.Count)
            .Select(i => SwingSets.BlowAt(set, i % run, run)).ToList();
        var previous = mob.State;
        // The loop stops once all six wind-ups are drawn, or after 2400 ticks (40 s), whichever
        // comes first.
        for (int tick = 0; tick < 2400 && turns.Count < plan.Count; tick++)
        {
            mob.PlaceFeet(anchor);
            target.Position = apart;
            target.Heal(target.MaxHealth);
            entities.Update(1f / 60f, target);

            // This records only on entry into Windup, comparing with the previous tick's state, so
            // a wind-up lasting many ticks is booked once.
            if (mob.State == MobState.Windup && previous != MobState.Windup && booked.Count < plan.Count)
            {
                booked.Add(mob.SwingStyle);
                blows.Add(mob.SwingBlow);
            }
            // The pose is read only after a tenth of the wind-up has passed, so the arm has begun
            // to move. The check against booked.Count takes exactly one pose sample per booked
            // wind-up.
            if (mob.State == MobState.Windup
             && mob.WindupProgress >= mob.WindupDuration * 0.1f
             && turns.Count < booked.Count)
            {
                var state = SceneRenderer.CreatureFrameOf(mob).State;
                var person = SceneRenderer.PersonStateForChecks(mob);
                var leadYaw = CreatureHold.PoseLimb(MobPartKind.Arm, a.grip.ArmOrder, a.grip, state).Yaw;
                turns.Add((state.SwingStyle, person.SwingStyle, leadYaw));
            }
            previous = mob.State;
        }

        // FLOOR lines mean the run never gave enough wind-ups to judge. That is a setup problem,
        // kept apart from a wrong swing.
        if (booked.Count < plan.Count || turns.Count < plan.Count)
        {
            a.lines.Add($"FLOOR: with {label} the creature wound up {booked.Count} blow(s) and {turns.Count} were seen mid-telegraph");
            return false;
        }
        if (!booked.SequenceEqual(plan))
        {
            a.lines.Add($"with {label} the creature wound up {Styles(booked)}, not {Styles(plan)}");
            return false;
        }
        if (!blows.SequenceEqual(walked))
        {
            a.lines.Add($"with {label} ({set}, a run of {run}) the creature wound up " +
                        $"{string.Join(", ", blows.Select(b => SwingContact.BlowName(set, b)))}, " +
                        $"the chain walked at its run is {string.Join(", ", walked.Select(b => SwingContact.BlowName(set, b)))}");
            return false;
        }
        if (!turns.Select(d => d.Arm).SequenceEqual(plan) || !turns.Select(d => d.Body).SequenceEqual(plan))
        {
            a.lines.Add($"with {label} the creature was drawn swinging {Styles(turns.Select(d => d.Arm))} " +
                        $"and a person {Styles(turns.Select(d => d.Body))}, while winding up {Styles(booked)}");
            return false;
        }
        // Opposite signs on the two sweeps, or the wind-up is the same motion going out and
        // coming back.
        if (turns[0].LeadYaw > -0.05f || turns[1].LeadYaw < 0.05f)
        {
            a.lines.Add($"with {label} the arm was turned {turns[0].LeadYaw:0.##} rad on the right-to-left sweep and {turns[1].LeadYaw:0.##} on the left-to-right");
            return false;
        }
        a.lines.Add($"with {label} ({set}): " +
                    $"{string.Join(", ", blows.Take(run).Select(b => SwingContact.BlowName(set, b)))} " +
                    $"- the arm turned {turns[0].LeadYaw:0.##} then {turns[1].LeadYaw:0.##} rad across the sweeps");
        return true;
    }

    internal static string Styles(IEnumerable<SwingStyle> styles)
        => string.Join(", ", styles.Select(s => s.ToString()));

    internal static bool Fail(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// How many separate groups of touching cells the body has.
    /// </summary>
    internal static int CountComponents(List<MobCellData> cells)
    {
        // Cells are reduced to distinct (X, Y, S) triples, so duplicate cells count once. An empty
        // list gives 0 components.
        var set = cells.Select(c => (c.X, c.Y, c.S)).ToHashSet();
        var seen = new HashSet<(int X, int Y, int S)>();
        int components = 0;
        foreach (var start in set)
        {
            // A cell already reached from an earlier start belongs to a component that has been
            // counted.
            if (!seen.Add(start)) continue;
            components++;
            var queue = new Queue<(int X, int Y, int S)>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var (x, y, s) = queue.Dequeue();
                // Only the six face neighbours join cells. Cells touching at an edge or corner
                // stay separate components.
                foreach (var next in new[] { (x + 1, y, s), (x - 1, y, s), (x, y + 1, s),
                                             (x, y - 1, s), (x, y, s + 1), (x, y, s - 1) })
                    if (set.Contains(next) && seen.Add(next)) queue.Enqueue(next);
            }
        }
        return components;
    }

    internal static bool Fail2(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    internal static bool FailObject(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// The state of a stab wind-up at <paramref name="blow"/> and
    /// <paramref name="progress"/>, with <paramref name="fistCount"/> overlay fists.
    /// </summary>
    private static CreatureHold.ShooterState WindupState(
        int blow, float progress, int fistCount, ref FistBoundsParams a)
        => new(
            0f,
            2.4f,
            0f,
            0f,
            false,
            null,
            false,
            0f,
            0f,
            0f,
            default,
            0f,
            false,
            true,
            progress,
            SwingStyle.Stab,
            null,
            0f,
            null,
            0f,
            new SwingCue(true, a.set, blow, default, 0f, default, 0f, 0f, default, 0f, 0f, false, 0f, a.run),
            1f,
            fistCount,
            0f);

    /// <summary>
    /// The lowest point of this fist under <paramref name="a"/>'s arm pose at
    /// <paramref name="state"/>: the least height of the four bottom corners of its cells.
    /// </summary>
    private static float LowestFistPoint(
        in CreatureHold.ShooterState state,
        (int Index, Vector3 Shoulder, float Tilt, MobPart Part) fist,
        ref FistBoundsParams a)
    {
        var matrix = CreatureHold.LimbMatrixFor(
            fist.Shoulder, MobPartKind.Arm, fist.Index, a.grip, in state,
            a.metrics, a.scale, null, fist.Tilt);

        float lowest = float.MaxValue;
        foreach (var cell in fist.Part.Cells)
        {
            var centre = CreatureHold.CellCentre(cell.X, cell.Y, cell.S);
            // These are the four bottom corners of the cell, taken as a unit cube half a cell
            // below its centre. A part with no cells returns float.MaxValue.
            foreach (var (cx, cz) in new[] { (-0.5f, -0.5f),
                                             (0.5f, -0.5f),
                                             (-0.5f, 0.5f),
                                             (0.5f, 0.5f) })
                lowest = MathF.Min(lowest, Vector3.Transform(
                    centre + new Vector3(cx, -0.5f, cz), matrix).Y);
        }
        return lowest;
    }

    internal static bool Fail3(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    internal static bool Fail4(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    internal static bool Fail5(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    internal static bool Fail6(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// The size in bytes of <paramref name="file"/>.wav in the asset folder.
    /// </summary>
    private static long WavBytes(string file, ref AssetAudioParams a)
        => new FileInfo(Path.Combine(a.dir, file + ".wav")).Length;

    /// <summary>
    /// How far channel <paramref name="c"/> turns, whichever way. Unwritten reads as 0.
    /// </summary>
    private static float TurnSize(Channel c, ref MilestoneParams a)
    {
        // An unwritten channel counts as no turn rather than failing.
        if (!a.v.Written(c)) return 0f;
        return MathF.Abs(a.v[c]);
    }

    /// <summary>
    /// Whether <paramref name="move"/> carries <paramref name="dial"/>.
    /// </summary>
    internal static bool Uses(MobSpecialAttack move, AbilityDial dial)
        => MobSpecialAttacks.Has(move, dial);

    /// <summary>
    /// A wolf's Shackle, bare or with <paramref name="dials"/>, cast at a player standing at
    /// <paramref name="standAt"/>, read back from the slow it leaves; -1 without the clip,
    /// 0 when no slow landed.
    /// </summary>
    internal static float ShackleTier(AbilityTuning? dials, float standAt)
    {
        var world = new VoxelWorld(null, 4242);
        var database = new ItemDatabase(Path.Combine(Path.GetTempPath(),
                                                     "belnozo_dials_" + Guid.NewGuid()), true);
        var entities = new EntityManager(world, database, 7) { SuppressWildSpawns = true };
        var wren = new Mob(MobKind.Wolf, new Vector3(0f, 120f, 0f), 1, new Random(5));
        if (dials != null) wren.BossTuning["Shackle"] = dials;
        entities.AddMobForChecks(wren);
        var target = new Player { Position = new Vector3(standAt, 120f, 0f) };
        var clip = AnimationLibrary.TryGet("shackle");
        // A missing clip returns -1, which no landed slow can produce (see line 323).
        if (clip == null) return -1f;
        wren.Animation.Start(clip, target);

        const float step = 1f / 60f;
        for (float t = 0; t < 1.6f; t += step) entities.Update(step, target);

        // Only the first Slowed status is read. Duration and power are packed into one number: 8 s
        // at power 0.5 gives 8000.5, and 0 means nothing landed.
        foreach (var (kind, _, duration, power) in target.Statuses)
            if (kind == StatusKind.Slowed) return duration * 1000f + power;
        return 0f;
    }

    /// <summary>
    /// A first slow (the shackle when <paramref name="chained"/>, else a weapon's) with a
    /// shriek landing later: the pace must read half while the first runs, 0.85 once only
    /// the shriek is left, and full after both.
    /// </summary>
    private static bool Resolve(bool chained, ref ShackleTimingParams a)
    {
        var world = new VoxelWorld(null, 4242);
        var pacing = new DebuffParams();
        var database = new ItemDatabase(Path.Combine(Path.GetTempPath(),
                                                     "belnozo_slows_" + Guid.NewGuid()), true);
        var entities = new EntityManager(world, database, 7) { SuppressWildSpawns = true };
        var wren = new Mob(MobKind.Wolf, new Vector3(0f, 120f, 0f), 1, new Random(5));
        wren.BossTuning["Shackle"] = new AbilityTuning { Damage = 1f, Duration = 8f, Speed = 0.5f };
        wren.BossTuning["Shriek"] = new AbilityTuning
            { Damage = 1.5f, Duration = 5f, Speed = 0.15f };
        entities.AddMobForChecks(wren);
        var standAt = new Vector3(WorldScale.ToVoxels(4f), 120f, 0f);
        var target = new Player { Position = standAt };

        var what = chained ? "the shackle" : "a weapon's slow";
        float first = -1f, shriek = -1f;
        pacing.paces = new List<(float, float)>();
        if (chained) wren.Animation.Start(a.shackle, target);
        const float step = 1f / 60f;
        for (int tick = 0; tick < 900; tick++)
        {
            float t = tick * step;
            // Tick 42 is 0.7 s in, so the weapon slow runs from about 0.7 s to 8.7 s.
            if (!chained && tick == 42) target.AddStatus(StatusKind.Slowed, 0.5f, 8f);
            // Tick 360 is 6 s in, inside the first slow, so the two slows overlap. The loop's 900
            // ticks cover 15 s.
            if (tick == 360) wren.Animation.Start(a.shriek, target);
            entities.Update(step, target);
            // Status timers are advanced separately from the entity update. Without this call, the
            // slows would never run out.
            target.TickTimers(step);
            float pace = target.PaceNow(false) / Player.WalkSpeedVoxels;
            if (first < 0f && pace < 0.999f) first = t;
            // The shriek's landing is found by lost health. This only works because health is
            // refilled after each reading, in line 364.
            if (shriek < 0f && tick >= 360 && target.Health < target.MaxHealth) shriek = t;
            pacing.paces.Add((t, pace));
            // Position and health are restored after sampling, so each tick starts from the same
            // spot at full health.
            target.Position = standAt;
            target.Heal(target.MaxHealth);
        }
        if (first < 0f || shriek < 0f)
        {
            a.lines.Add($"FLOOR: {what} landed at {first:0.00} s and the shriek at {shriek:0.00} s - one never landed");
            return false;
        }
        // These lengths must match the Duration values set in lines 340-342 and the 8 s weapon
        // slow in line 355.
        const float shackle = 8f, shriekDur = 5f;
        var (end, end2) = (first + shackle, shriek + shriekDur);
        // Each stretch must be at least a second long. With the weapon slow from 0.7 to 8.7 s and
        // the shriek from 6.0 to 11.0 s, both conditions hold.
        if (shriek > end - 1f || end2 < end + 1f)
        {
            a.lines.Add($"FLOOR: {what} {first:0.00}-{end:0.00} s, the shriek {shriek:0.00}-{end2:0.00} s - no stretch to read");
            return false;
        }
        // Sampled a tenth of a second inside each stretch's edges.
        var under = PaceSpan(first + 0.1f, end - 0.1f, ref pacing);
        var overlap = PaceSpan(end + 0.1f, end2 - 0.1f, ref pacing);
        var after = PaceSpan(end2 + 0.1f, 15f, ref pacing);
        // A Speed of 0.5 reads as pace 0.5, and 0.15 reads as 0.85. While both slows run, the
        // expected pace is 0.5, not the product 0.425. The stronger slow alone sets the pace.
        if (!SpanNear(under, 0.5f) || !SpanNear(overlap, 0.85f) || !SpanNear(after, 1f))
        {
            a.lines.Add($"under {what} the pace read {under.Item1:0.00}-{under.Item2:0.00} (0.50 due); once it ended, with the shriek " +
                        $"still running, {overlap.Item1:0.00}-{overlap.Item2:0.00} (0.85 due); after both, {after.Item1:0.00}-{after.Item2:0.00} (1.00 due)");
            return false;
        }
        a.lines.Add($"{what} {first:0.00}-{end:0.00} s at half pace, the shriek landing at {shriek:0.00} s: " +
                    $"0.85 of the pace from {end:0.00} to {end2:0.00} s, then free");
        return true;
    }

    /// <summary>
    /// The least and greatest pace sampled in [<paramref name="from"/>, <paramref name="to"/>];
    /// (-1, -1) when none was.
    /// </summary>
    private static (float, float) PaceSpan(float from, float to,
                                           ref DebuffParams a)
    {
        var inWindow = a.paces.Where(p => p.Item1 >= from && p.Item1 <= to).Select(p => p.Item2).ToList();
        // An empty window gives (-1, -1), which fails SpanNear for any positive target pace.
        return inWindow.Count == 0 ? (-1f, -1f) : (inWindow.Min(), inWindow.Max());
    }

    /// <summary>
    /// Whether both edges of a pace span sit within a thousandth of <paramref name="want"/>.
    /// </summary>
    internal static bool SpanNear((float, float) span, float want)
    {
        // Both the lowest and the highest sample must lie within ±0.001 of the target, so a single
        // stray tick fails the whole span.
        return span.Item1 >= want - 0.001f && span.Item2 <= want + 0.001f;
    }

    /// <summary>The blocks a voxel count stands for: two to the block.</summary>
    internal static float Blocks(float voxels) => voxels * 0.5f;
    // The locals one split check hands its pieces, by ref.

    /// <summary>The caster a Shriek count is run on: its kind and, when it has one, its design.</summary>
    private struct AbilityReachParams
    {
        public MobKind kind;
        public MobBlueprint? print;
    }

    /// <summary>The creature a combo routine is run on, the grip its weapon is held in, and the lines it reports.</summary>
    private struct ComboRoutineParams
    {
        public List<string> lines;
        public MobGrip grip;
        public MobKind kind;
    }

    /// <summary>The set and run a stab wind-up is posed on, and the body and grip its fists hang from.</summary>
    private struct FistBoundsParams
    {
        public SwingSet set;
        public int run;
        public MobGrip? grip;
        public CreatureHold.Metrics metrics;
        public float scale;
    }

    /// <summary>The folder a made sound is read from.</summary>
    private struct AssetAudioParams
    {
        public string dir;
    }

    /// <summary>One sample of a clip's channels.</summary>
    private struct MilestoneParams
    {
        public ChannelValues v;
    }

    /// <summary>The shackle and shriek clips a slow's timing is read with, and the lines it reports.</summary>
    private struct ShackleTimingParams
    {
        public List<string> lines;
        public AnimationClip shackle;
        public AnimationClip shriek;
    }

    /// <summary>The player's pace, sampled through a run: the second, the pace.</summary>
    private struct DebuffParams
    {
        public List<(float, float)> paces;
    }

    /// <summary>A boss's Shriek casts in a minute with the card's radius (or none), fifteen metres from a witness.</summary>
    private static int ShrieksThrown(float? radius, CombatConfig tuning, MobKind kind, MobBlueprint? print)
    {
        var a = new AbilityReachParams { kind = kind, print = print };
        return RunRadiusDial(radius, ref a);
    }

    /// <summary>The radius in metres a move is thrown to: the card's where it gives one, else the tuning's.</summary>
    private static float RadiusOf(MobSpecialAttack move, float? card, CombatConfig tuning)
        => SpecialMoves.ReachOf(move, 0f, 0f, tuning, card).Max / WorldScale.ToVoxels(1f);

    /// <summary>One weapon in the creature's grip, through its combo routine.</summary>
    private static bool WeaponSwings(string label, ItemDefinition item, MobGrip grip, MobKind kind, List<string> lines)
    {
        var a = new ComboRoutineParams { lines = lines, grip = grip, kind = kind };
        return RunComboRoutine(label, item, ref a);
    }
}
