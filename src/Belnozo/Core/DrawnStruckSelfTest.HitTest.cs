using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// For the blows of the weapons: does the blade the fighting pose draws at a moment of the swing
/// strike a target at that moment, once, inside the blow's window and within the weapon's reach?
/// </summary>
public static partial class DrawnStruckSelfTest
{
    private static ItemDefinition PickaxeReference()
    {
        ItemDefinition reference = PickaxeFixture.Pickaxe(ForgeMaterial.Iron);
        if (reference.Id != PickaxeId)
            throw new InvalidOperationException($"the pickaxe fixture is {reference.Id}, this check expects {PickaxeId}");
        return reference;
    }

    /// <summary>The weapon's own reach in voxels, twice its reach stat, floored at one metre.</summary>
    internal static float ReachOf(Player player) =>
        MathF.Max(WorldScale.ToVoxels(1f), player.Equipment.StatsFor(player.SwingWeapon)[StatKind.Reach] * 2f);

    /// <summary>A skeleton at rest with its feet at the given point.</summary>
    internal static Mob AddDummy(EntityManager entities, Vector3 feet)
    {
        // The seed and Random are fixed so every dummy is built the same way from run to run.
        var mob = new Mob(MobKind.Skeleton, feet, 1, new Random(5), (400f, 1f, 1f));
        entities.AddMobForChecks(mob);
        return mob;
    }

    /// <summary>A skeleton whose near side is a gap ahead of the yard's centre.</summary>
    internal static Mob AddAhead(Yard yard, float gap)
    {
        Vector3 centre = yard.Centre;
        float halfWidth = MobKind.Skeleton.Width * 0.5f;
        // The feet sit half a skeleton's width beyond the gap, so the skeleton's near face is
        // exactly gap ahead of the centre along X.
        return AddDummy(yard.Entities, new Vector3(centre.X + gap + halfWidth, yard.Player.Position.Y, centre.Z));
    }

    private static Mob[] AddRing(Yard yard, float radius, int count = 24)
    {
        Vector3 centre = yard.Centre;
        var ring = new Mob[count];
        for (int i = 0; i < count; i++)
        {
            // The half-step offset keeps every target off the exact angle ±π and spaces count
            // targets evenly; with 24 they sit 15° apart, starting at -172.5°. Z is negated so
            // that positive angles turn the same way as the X axis does.
            float angle = -MathF.PI + ((i + 0.5f) * 2f * MathF.PI / count);
            ring[i] = AddDummy(yard.Entities,
                new Vector3(centre.X + MathF.Cos(angle) * radius, yard.Player.Position.Y, centre.Z - MathF.Sin(angle) * radius));
        }
        return ring;
    }

    /// <summary>
    /// A real swing: TryAttack, then the yard's steps and TickPlayerSwing frame by frame.
    /// place runs first with the reach the swing opened on, so the targets sit by the weapon's own reach.
    /// </summary>
    internal static (List<(int Target, float Progress)> Strikes, SwingCue Cue) SwingForReal(
        Yard yard, Func<float, IReadOnlyList<Mob>> place)
    {
        Player player = yard.Player;
        if (!player.TryAttack()) throw new InvalidOperationException("the swing was refused");
        SwingCue cue = player.Cue;
        // Targets are placed only after TryAttack, because the reach passed to place depends on
        // the weapon the swing opened with.
        var watch = new Watch(place(ReachOf(player)));
        for (int frame = 0; frame < 600 && player.IsSwinging; frame++)
        {
            yard.Step(null, false);
            // Progress is read after Step and before TickPlayerSwing, so each strike is recorded
            // at the progress the hit test used on that frame.
            float progress = player.SwingProgress;
            yard.Entities.TickPlayerSwing(player, Ahead);
            watch.Look(progress);
        }
        return (watch.Strikes, cue);
    }

    /// <summary>The swing of a named blow of a built set, at a progress cadence.</summary>
    internal static List<(int Target, float Progress)> SwingBuilt(
        Yard yard, SwingSet set, int blow, float dp, Func<float, IReadOnlyList<Mob>> place
    )
    {
        var progresses = new List<float>();
        // Progress steps by dp up to just past one, and the last step is clamped to exactly 1, so
        // the end of the blow is always visited; the half-step slack keeps float drift from adding
        // a second visit at 1. With dp 0.05 this gives 0.05, 0.10 … 1.00.
        for (float p = dp; p < 1f + dp * 0.5f; p += dp) progresses.Add(MathF.Min(p, 1f));
        return SwingBuilt(yard, set, blow, progresses, place);
    }

    /// <summary>
    /// The swing of a named blow of a built set, the timers ticked to its neutral first, at the given progresses,
    /// with the player's own blade and the cue of the named blow.
    /// </summary>
    internal static List<(int Target, float Progress)> SwingBuilt(
        Yard yard, SwingSet set, int blow, IReadOnlyList<float> visits, Func<float, IReadOnlyList<Mob>> place
    )
    {
        Player player = yard.Player;
        while (player.IsSwinging) player.TickTimers(Frame60);
        if (!player.TryAttack()) throw new InvalidOperationException("the swing was refused");
        // The blade style keeps the player's own blade and replaces only the cue, so any blow of
        // the set can be tested without playing the chain up to it.
        EntityManager.PlayerBlade style = EntityManager.PlayerBladeNow(player) with
        {
            Cue = CueFor(set, blow, aloft: false)
        };
        var watch = new Watch(place(ReachOf(player)));
        foreach (float p in visits)
        {
            yard.Entities.TickPlayerSwing(player, Ahead, style, p);
            watch.Look(p);
        }
        return watch.Strikes;
    }

    private static bool HitTestStrikesTheTable()
    {
        CombatConfig config = CombatTuning.Current;
        var named = new List<string>();
        int swings = 0;
        foreach ((string weapon, SwingSet set) in FourWeapons)
        {
            using var yard = new Yard(Reference(weapon));
            for (int blow = 0; blow < SwingContact.BlowCount(set); blow++)
            {
                string label = $"{weapon} {Name(set, blow)}";
                BlowContact contact = SwingContact.ContactOf(set, blow, config);
                float wind = SwingContact.WindFraction(set, blow);

                // a target dead ahead in the reach, at frames of a sixtieth and of a twentieth of the blow
                foreach (float dp in new[] { Frame60, FlipSlackRadians })
                {
                    yard.Entities.ClearMobs();
                    var ahead = SwingBuilt(yard, set, blow, dp, _ => new[] { AddAhead(yard, WorldScale.ToVoxels(0.5f)) });
                    swings++;
                    if (ahead.Count != 1)
                        return Fail(
                            $"{label}, {dp:0.000} of the blow a frame: a target dead ahead in reach was struck {ahead.Count} times, not once");
                    float progress = ahead[0].Progress;
                    // The upper bound allows one cadence step past the window's end, since a frame
                    // that straddles the end is first seen at the progress after it; 1e-4 absorbs
                    // float error on both ends.
                    if (progress < contact.From - 1e-4f || progress > contact.To + dp + 1e-4f)
                        return Fail(
                            $"{label}, {dp:0.000} a frame: struck at progress {progress:0.000}, outside the window {contact.From:0.00}-{contact.To:0.00}");
                    if (progress <= wind)
                        return Fail($"{label}, {dp:0.000} a frame: struck at progress {progress:0.000}, in the windup (the wind apex is {wind:0.00})");
                }

                // at the window's final progress, in a fresh swing: the slice opens at the table's window, not one frame later
                yard.Entities.ClearMobs();
                // A fresh swing visited only at the window's end must still strike once, which
                // holds only if the first slice runs from the window's opening rather than from
                // the previous frame's progress.
                var closing = SwingBuilt(yard, set, blow, [contact.To], _ => new[] { AddAhead(yard, WorldScale.ToVoxels(0.5f)) });
                swings++;
                if (closing.Count != 1)
                    return Fail(
                        $"{label}: a fresh swing first seen at the end of its window struck a target dead ahead {closing.Count} times, not once - the first slice did not open at the window's opening");

                // a ring of 24 at Frame60 - at most once each, never before the window or in the windup
                yard.Entities.ClearMobs();
                var ring = SwingBuilt(yard, set, blow, Frame60, _ => AddRing(yard, WorldScale.ToVoxels(0.9f)));
                swings++;
                // A ring that is never struck would pass every check below, so an empty result is
                // treated as a failure of the fixture.
                if (ring.Count == 0) return Fail($"{label}: the blade struck none of a ring of 24 targets in reach - the fixture measures nothing");
                if (ring.Select(s => s.Target).Distinct().Count() != ring.Count) return Fail($"{label}: a target of the ring was struck twice by one blow");
                (int early, float earlyProgress) = ring.FirstOrDefault(s => s.Progress <= wind || s.Progress < contact.From - 1e-4f);
                // FirstOrDefault yields (0, 0f) when no strike is early, so only a pair that is
                // not both zero counts as a windup hit; a true strike on ring target 0 at progress
                // 0 would be read as none.
                if (early != 0 || earlyProgress != 0f)
                    return Fail(
                        $"{label}: ring target {early} was struck at progress {earlyProgress:0.000}, before the window ({contact.From:0.00}) and the wind apex ({wind:0.00}) - a windup hit");

                // nothing beyond the reach: a target 0.35 m past it, and a ring of targets 0.8 m past it
                yard.Entities.ClearMobs();
                var outside = SwingBuilt(yard, set, blow, Frame60, reach => new[] { AddAhead(yard, reach + WorldScale.ToVoxels(0.35f)) });
                swings++;
                if (outside.Count != 0) return Fail($"{label}: a target 0.35 m beyond the reach was struck at progress {outside[0].Progress:0.000}");
                yard.Entities.ClearMobs();
                var outsideRing = SwingBuilt(yard, set, blow, Frame60, reach => AddRing(yard, reach + WorldScale.ToVoxels(0.8f)));
                swings++;
                if (outsideRing.Count != 0)
                    return Fail($"{label}: a target of a ring 0.8 m beyond the reach was struck at progress {outsideRing[0].Progress:0.000}");

                // 0.20 m past the reach: struck at most once, and the blows that touch there are named
                yard.Entities.ClearMobs();
                var beyond20 = SwingBuilt(yard, set, blow, Frame60, reach => new[] { AddAhead(yard, reach + WorldScale.ToVoxels(0.2f)) });
                swings++;
                if (beyond20.Count > 1) return Fail($"{label}: the target 0.20 m past the reach was struck {beyond20.Count} times");
                if (beyond20.Count == 1) named.Add($"{SwingContact.BlowName(set, blow)} (p {beyond20[0].Progress:0.00})");

                // two blows of the bare hand: the Lunge's shift carries it 0.20 m past the reach, the Back Cut's does not
                if (set == SwingSet.Sword1H && blow == 3 && beyond20.Count != 1)
                    return Fail("the Lunge (shift 0.245 m at its follow-through) did not strike a target 0.20 m past the weapon's reach - the origin is not carried out by the shift");
                if (set == SwingSet.Sword1H && blow == 1 && beyond20.Count != 0)
                    return Fail($"the Back Cut (shift at most 0.07 m) struck a target 0.20 m past the weapon's reach, at progress {beyond20[0].Progress:0.000}");
            }
        }

        // with the swing shift scaled to nothing, the Lunge no longer strikes a target 0.20 m past the reach
        using var glove = new Yard(Reference("stone_shortsword"));
        // With the shift scaled to zero the Lunge's extra reach has to disappear, which shows that
        // the reach past the weapon comes from the shift.
        int struck = Under(With(c => c.SwingShiftScale = 0f),
            () =>
            {
                glove.Entities.ClearMobs();
                return SwingBuilt(glove, SwingSet.Sword1H, 3, Frame60, reach => new[] { AddAhead(glove, reach + WorldScale.ToVoxels(0.2f)) }).Count;
            });
        if (struck != 0)
            return Fail($"with swingShiftScale 0 the Lunge still struck a target 0.20 m past the reach {struck} time(s): the reach is not the shift's");

        Console.WriteLine($"    {swings} swings of the 14 blows through the real hit test (frames of 1/60 of a blow, and 1/20 for the dead-ahead target)");
        Console.WriteLine("    a target 0.20 m past the reach is struck by: " + string.Join(", ", named));
        return true;
    }

    /// <summary>The real swing's first blow and the chain behind it, struck once, at the player's own progress cadence.</summary>
    private static bool RealChainStrikesOncePerBlow()
    {
        CombatConfig config = CombatTuning.Current;
        foreach ((string label, string? weapon, SwingSet set) in new[]
                 {
                     ("the bare hand", null, SwingSet.Sword1H),
                     ("stone_shortsword", "stone_shortsword", SwingSet.Sword1H),
                     ("iron_arming_sword", "iron_arming_sword", SwingSet.Sword2H),
                     ("flint_hand_axe", "flint_hand_axe", SwingSet.Axe1H),
                     ("iron_felling_axe", "iron_felling_axe", SwingSet.Axe2H)
                 })
        {
            using var yard = new Yard(weapon is null ? null : Reference(weapon));
            var blows = new List<string>();
            for (int swing = 0; swing < 4; swing++)
            {
                yard.Entities.ClearMobs();
                (List<(int Target, float Progress)> strikes, SwingCue cue) =
                    SwingForReal(yard, _ => new[] { AddAhead(yard, WorldScale.ToVoxels(0.5f)) });
                BlowContact contact = SwingContact.ContactOf(cue.Set, cue.Blow, config);
                float wind = SwingContact.WindFraction(cue.Set, cue.Blow);
                string round = $"{label}'s {Name(cue.Set, cue.Blow)}";
                blows.Add(SwingContact.BlowName(cue.Set, cue.Blow));
                if (cue.Set != set) return Fail($"{label}: the player's swing is the {cue.Set} set, the weapon's is {set}");
                if (strikes.Count != 1) return Fail($"{round}: a target dead ahead in reach was struck {strikes.Count} times by the real swing, not once");
                float progress = strikes[0].Progress;

                // the real swing steps whole frames, so a strike may land up to a tenth of the blow past the window's end
                if (progress < contact.From - 1e-4f || progress > contact.To + 0.1f)
                    return Fail($"{round}: struck at progress {progress:0.000}, outside the window {contact.From:0.00}-{contact.To:0.00}");
                if (progress <= wind) return Fail($"{round}: struck at progress {progress:0.000}, in the windup (the wind apex is {wind:0.00})");
            }
            Console.WriteLine($"    {label}: " + string.Join(" > ", blows));
        }
        return true;
    }

    /// <summary>Root/src/Belnozo, walking up from the build output until Belnozo.slnx is found.</summary>
    private static string SourceRoot()
    {
        DirectoryInfo? directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "Belnozo.slnx"))) directory = directory.Parent;
        return Path.Combine(directory?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>Comments removed, string literals kept - the check reads what a name is used as, not what a comment says.</summary>
    private static string StripComments(string source) =>
        Regex.Replace(Regex.Replace(source.Replace("\r\n", "\n"), @"/\*.*?\*/", "", RegexOptions.Singleline), @"//[^\n]*", "");

    /// <summary>The blade the hit test samples is the rig's blade, frame by frame, over several footings.</summary>
    private static bool HitTestSamplesWhatTheRigDraws()
    {
        CombatConfig config = CombatTuning.Current;
        var widest = new List<string>();
        foreach (Footing footing in Enum.GetValues<Footing>())
        {
            int frames = 0, aloft = 0, walking = 0, swings = 0;
            float worst = 0f;
            foreach ((string weapon, SwingSet set) in FourWeapons)
            {
                using var yard = new Yard(Reference(weapon));
                Player player = yard.Player;
                Vector3? direction = footing == Footing.Walking ? Vector3.UnitX : null;
                if (footing == Footing.Walking)
                    for (int frame = 0; frame < 40; frame++) yard.Step(direction, false);
                if (footing == Footing.Riding) player.Ride = RidePose.Seated;

                for (int repeat = 0; repeat < 3; repeat++)
                {
                    if (footing == Footing.Aloft)
                    {
                        // One grounded step and then two steps off the ground put the player in
                        // the air before the swing opens.
                        yard.Step(null, wasGroundedOnEntry: true);
                        yard.Step(null, wasGroundedOnEntry: false);
                        yard.Step(null, wasGroundedOnEntry: false);
                    }

                    if (!player.TryAttack()) return Fail($"{footing}, {weapon}: the swing was refused");
                    // The first slice's "previous" starts at the window's opening, matching the
                    // fresh-swing rule checked above, so the first compared frame covers the
                    // window from its start.
                    float previous = SwingContact.ContactOf(player.Cue.Set, player.Cue.Blow, config).From;
                    swings++;
                    for (int frame = 0; frame < 600 && player.IsSwinging; frame++)
                    {
                        yard.Step(direction, false);
                        // Step can end the swing; the break keeps a finished swing from being
                        // compared against a cue that is no longer live.
                        if (!player.IsSwinging) break;
                        SwingCue cue = player.Cue;
                        BlowContact contact = SwingContact.ContactOf(cue.Set, cue.Blow, config);
                        float progress = player.SwingProgress;
                        // WindowSlice is computed before TickPlayerSwing and from the same
                        // previous and current progress, so the two slices must agree to 1e-6 if
                        // the hit test uses the table's window.
                        bool window = SwingContact.WindowSlice(contact, previous, progress, out float from, out float to);
                        // previous advances every frame, inside or outside the window, so each
                        // slice begins where the last frame ended.
                        previous = progress;
                        yard.Entities.TickPlayerSwing(player, Ahead);
                        EntityManager.SwingSlice slice = yard.Entities.LastSlice;
                        string round = $"{footing}, {weapon} {Name(cue.Set, cue.Blow)} at progress {progress:0.000}";
                        if (slice.Tested != window) return Fail($"{round}: the hit test {(slice.Tested ? "tested" : "did not test")} a frame the window says it {(window ? "covers" : "does not cover")}");
                        if (!window) continue;
                        if (slice.Set != cue.Set || slice.Blow != cue.Blow)
                            return Fail($"{round}: the hit test tested {slice.Set}.{slice.Blow}, the player's cue is {cue.Set}.{cue.Blow}");
                        if (MathF.Abs(slice.From - from) > 1e-6f || MathF.Abs(slice.To - to) > 1e-6f)
                            return Fail($"{round}: the hit test's slice is {slice.From:0.0000}-{slice.To:0.0000}, the window's is {from:0.0000}-{to:0.0000} of the same progress");

                        CharacterState rigState = CharacterState.Of(player);
                        bool scabbardSide = player.Equipment.MainHand is not null;
                        BlowPose? rigFrom = CharacterRig.FightingPose(rigState with { SwingProgress = from }, scabbardSide);
                        BlowPose? rigTo = CharacterRig.FightingPose(rigState with { SwingProgress = to }, scabbardSide);
                        if (rigFrom is null || rigTo is null) return Fail($"{round}: the rig draws no fighting pose for a swinging player");
                        // The gap is the largest absolute difference of A, Yw and shift at either
                        // end of the slice, so both sampled ends must match the drawn pose.
                        float gap = MathF.Max(PoseGap(slice.AtFrom, rigFrom.Value), PoseGap(slice.AtTo, rigTo.Value));
                        worst = MathF.Max(worst, gap);
                        if (gap > 1e-6f)
                            return Fail($"{round}: the blade the hit test sampled is {gap:0.000000} from the one the rig draws (A {slice.AtTo.A:0.0000} / {rigTo.Value.A:0.0000}, Yw {slice.AtTo.Yw:0.0000} / {rigTo.Value.Yw:0.0000}, shift {slice.AtTo.ShiftMetres:0.0000} / {rigTo.Value.ShiftMetres:0.0000} m)");

                        // the hit test measures from the body, carried ahead of the yard's centre by the drawn shift
                        Vector3 body = yard.Centre + Ahead * WorldScale.ToVoxels(rigTo.Value.ShiftMetres);
                        if (Vector3.Distance(slice.Origin, body) > 1e-4f)
                            return Fail($"{round}: the hit test measures from {slice.Origin}, the drawn shift puts the body at {body}");

                        frames++;
                        if (cue.Aloft) aloft++;
                        if (player.WalkIntensity > 0.2f) walking++;
                    }
                }
            }

            // These minimums make sure each footing really compared frames in the state it names,
            // not only frames on the ground.
            if (frames < 60) return Fail($"{footing}: only {frames} frames inside a window were compared - the fixture measures too little");
            if (footing == Footing.Aloft && aloft < 20) return Fail($"aloft: only {aloft} compared frames were in the air");
            if (footing == Footing.Walking && walking < 40) return Fail($"walking: only {walking} compared frames were walking");
            widest.Add($"{footing} {frames} frames of {swings} blows (worst gap {worst:0.0e+0})");
        }

        Console.WriteLine("    the hit test's blade is the rig's, frame by frame: " + string.Join("; ", widest));
        return true;
    }

    private static float PoseGap(in BlowPose a, in BlowPose b) =>
        MathF.Max(MathF.Abs(a.A - b.A), MathF.Max(MathF.Abs(a.Yw - b.Yw), MathF.Abs(a.ShiftMetres - b.ShiftMetres)));
}
