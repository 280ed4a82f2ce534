using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The suite's fixtures: the weapons it draws, the kit each is drawn with, the states and cues it poses
/// them in, and the measures it reads off the drawn rig.
/// </summary>
public static partial class DrawnStruckSelfTest
{
    /// <summary>The micro-blade dagger, the micro-blade hatchet and the pick the checks use as references.</summary>
    private const string DaggerId = "fixture_sword_4_iron";
    private const string HatchetId = "fixture_axe_4_iron";
    private const string PickaxeId = "fixture_pickaxe_iron";

    /// <summary>The weapons the chains are measured with: the shipped references and the three fixtures.</summary>
    private static readonly string[] ReferenceIds =
    {
        "stone_shortsword", "copper_bladed_sword", "iron_arming_sword", "flint_hand_axe", "iron_felling_axe",
        "steel_tipped_spear", DaggerId, HatchetId, PickaxeId,
    };

    /// <summary>The shipped weapons a real swing is struck with, and their sets.</summary>
    private static readonly (string Id, SwingSet Set)[] FourWeapons =
    {
        ("stone_shortsword", SwingSet.Sword1H),
        ("iron_arming_sword", SwingSet.Sword2H),
        ("flint_hand_axe", SwingSet.Axe1H),
        ("iron_felling_axe", SwingSet.Axe2H),
        ("steel_tipped_spear", SwingSet.Spear),
    };

    /// <summary>The heading every posed state faces.</summary>
    private const float Facing = 0.7f;

    /// <summary>How far a fade may leave the drawn arm off its pose, and a corner off the floor.</summary>
    private const float FadeSlackMetres = 0.01f;

    /// <summary>The slack a turn, a depth or a frame's share is allowed past its mark.</summary>
    private const float FlipSlackRadians = 0.05f;

    private static readonly Dictionary<string, ItemDefinition> ReferenceItems = new();
    private static readonly Dictionary<SwingSet, Kit> Kits = new();
    private static ItemDatabase? _items;
    private static CharacterRig? _rig;
    private static List<FloorWeapon>? _floorWeapons;

    /// <summary>A weapon as the rig draws it: the rig, the equipment it is held in, the item, its hold and its archetype.</summary>
    private sealed record Kit(CharacterRig Rig, Equipment Equipment, ItemDefinition Weapon,
        CharacterRig.WeaponInHand InHand, Archetype Held);

    /// <summary>A shipped item by its id, from content/items, read once.</summary>
    private static ItemDefinition ItemDatabaseFind(string id)
    {
        if (_items is null)
        {
            var database = new ItemDatabase(Path.Combine(Paths.ContentRoot, "items"), false);
            database.Load();
            _items = database;
        }
        return _items.Find(id) ?? throw new InvalidOperationException("no item " + id + " in content/items");
    }

    /// <summary>The kit a set is drawn with: its reference weapon, or for a pair two of its micro blades.</summary>
    private static Kit KitFor(SwingSet set)
    {
        if (Kits.TryGetValue(set, out var known)) return known;
        ItemDefinition weapon = set switch
        {
            SwingSet.Sword1H => Reference("stone_shortsword"),
            SwingSet.Sword2H => Reference("iron_arming_sword"),
            SwingSet.Dagger => Reference(DaggerId),
            SwingSet.Axe1H => Reference("flint_hand_axe"),
            SwingSet.Axe2H => Reference("iron_felling_axe"),
            SwingSet.Spear => Reference("steel_tipped_spear"),
            SwingSet.Pickaxe => Reference(PickaxeId),
            SwingSet.DualDaggers => Paired(MicroBladeFixture.Sword(ForgeMaterial.Iron), MicroBladeFixture.Sword(ForgeMaterial.Iron)),
            _ => Paired(MicroBladeFixture.Axe(ForgeMaterial.Iron), MicroBladeFixture.Axe(ForgeMaterial.Iron)),
        };
        return Kits[set] = KitOfItem(weapon);

        // The halves of a pair are two blades of their own, told apart by their ids.
        static ItemDefinition Paired(ItemDefinition left, ItemDefinition right)
        {
            left.Id += "_a";
            right.Id += "_b";
            return DualPairs.Make(left, right);
        }
    }

    /// <summary>The chain length a set is struck in when nothing else is said.</summary>
    private static int ChainOf(SwingSet set) => SwingSets.ChainLength(set, CombatTuning.Current);

    /// <summary>The cue of a blow in the window: struck from the carry, or chained out of the blow <paramref name="from"/> at full weight.</summary>
    private static SwingCue CueFor(SwingSet set, int blow, bool aloft, BlowEntry? from = null) =>
        new(true, set, blow, from ?? default, from.HasValue ? 1f : 0f, default, 0f, 0f,
            SmashPhase.None, 0f, 0f, aloft, 0f, ChainOf(set));

    /// <summary>
    /// A smash cue at a phase and its progress: <paramref name="entry"/> the blow it cut short,
    /// <paramref name="last"/> the dive it came down from, and whether the cue is the window's.
    /// </summary>
    private static SwingCue SmashCue(SwingSet set, SmashPhase phase, float progress,
        BlowEntry entry = default, BlowEntry last = default, bool active = false) =>
        new(active, set, entry.Blow, entry, entry == default ? 0f : 1f, last, 0f, 0f,
            phase, progress, 0f, phase is SmashPhase.Gather or SmashPhase.Dive, 0f, ChainOf(set));

    /// <summary>A blow's lead-out: nothing in the window, the blow left behind at its progress, its age and length, and the guard's raise.</summary>
    private static SwingCue LeadCue(SwingSet set, int blow, float progress, float age, float seconds, float raise = 1f) =>
        new(false, set, default, default, 0f,
            new BlowEntry(EntryKind.Blow, set, blow, progress, SheathSlot.None, 0f, 0f), age, seconds,
            SmashPhase.None, 0f, raise, false, 0f, 0);

    /// <summary>A guard raised from the carry by <paramref name="raise"/>.</summary>
    private static SwingCue RaiseCue(SwingSet set, float raise) =>
        new(false, set, 0, default, 0f, default, 0f, 0f, SmashPhase.None, 0f, raise, false, 0f, 0);

    /// <summary>
    /// The kit standing, nothing swung: the cue given, the guard raised by <paramref name="progress"/>,
    /// walking at <paramref name="walkSpeedVoxels"/>.
    /// </summary>
    private static CharacterState IdleOf(Kit kit, SwingSet set, SwingCue cue, float progress, float walkSpeedVoxels) =>
        new CharacterState(Vector3.Zero, Facing, 0f, 0.9f, walkSpeedVoxels, false, 0f, SwingStyle.Stab,
            0f, false, kit.Held, 0f, 0f, 0f, false, 0f, 0f, RidePose.None, 0f, progress,
            default, 0f, 0f, Sheaths.SlotFor(kit.Weapon), false, 0f, 1f, false, 0f,
            Repose.Standing, 0f, cue, false, default, SwingSets.Dual(set), 1f, false);

    /// <summary>The kit in blow <paramref name="blow"/> of its set at <paramref name="progress"/>, struck from the carry or chained.</summary>
    private static CharacterState StateOf(Kit kit, SwingSet set, int blow, float progress, float walk, bool airborne, BlowEntry? from) =>
        IdleOf(kit, set, CueFor(set, blow, airborne, from), 0f, walk) with
        {
            IsSwinging = true,
            SwingProgress = progress,
            SwingStyle = SwingSets.ContactClass(set, blow),
        };

    /// <summary>The kit's rig drawn in a state, the weapon in the hand.</summary>
    private static CharacterRig.RigMatrices Draw(Kit kit, CharacterState state) =>
        kit.Rig.Matrices(state, kit.Equipment, true, kit.InHand);

    /// <summary>The axis an arm swings about: -Y (toward the fist) in the arm's own space, through its rotation.</summary>
    private static Vector3 AxisOf(Matrix4x4 arm) =>
        Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitY, arm));

    /// <summary>How far two drawn frames are apart: the weapon arm's turn and the blade's, in radians.</summary>
    private static (float Arm, float Blade) DrawnApart(CharacterRig.RigMatrices a, CharacterRig.RigMatrices b) =>
        (AngleBetween(AxisOf(a.ArmRight), AxisOf(b.ArmRight)),
         a.Weapon is { } wa && b.Weapon is { } wb ? RotationAngle(wa, wb) : 0f);

    /// <summary>A drawn attitude with its scale and its place taken out: the rotation alone.</summary>
    private static Matrix4x4 RotationOf(Matrix4x4 m)
    {
        Vector3 x = Vector3.Normalize(new Vector3(m.M11, m.M12, m.M13));
        Vector3 y = Vector3.Normalize(new Vector3(m.M21, m.M22, m.M23));
        Vector3 z = Vector3.Normalize(new Vector3(m.M31, m.M32, m.M33));
        return new Matrix4x4(x.X, x.Y, x.Z, 0f, y.X, y.Y, y.Z, 0f, z.X, z.Y, z.Z, 0f, 0f, 0f, 0f, 1f);
    }

    /// <summary>The angle of the turn between two rotations, in radians.</summary>
    private static float Apart(Matrix4x4 a, Matrix4x4 b) => RotationAngle(a, b);

    /// <summary>
    /// How far the drawn arm and blade are from where a pose puts them: the weapon arm against the pose's
    /// arm direction, the blade against its world attitude, both turned to the state's heading.
    /// </summary>
    private static (float Arm, float Blade) DrawnApart(Kit kit, SwingCue cue, CharacterRig.RigMatrices drawn, in BlowPose pose)
    {
        Matrix4x4 heading = Matrix4x4.CreateRotationY(-Facing);
        Vector3 armWay = Vector3.TransformNormal(SwingContact.ArmDirection(pose.A, pose.Yw), heading);
        float arm = AngleBetween(AxisOf(drawn.ArmRight), armWay);
        float blade = drawn.Weapon is { } weapon
            ? Apart(RotationOf(weapon), SwingContact.BladeWorld(in pose) * heading)
            : float.MaxValue;
        return (arm, blade);
    }

    /// <summary>
    /// The first step that stands well clear of its neighbours - a pop - named for the message, or null when
    /// the steps run smooth. The first <paramref name="skip"/> steps are not judged.
    /// </summary>
    private static string? Jumpy(IReadOnlyList<float> steps, string what, int skip)
    {
        for (int i = Math.Max(0, skip); i < steps.Count; i++)
        {
            float against = MathF.Max(i > 0 ? steps[i - 1] : 0f, i + 1 < steps.Count ? steps[i + 1] : 0f);
            // A step over twice its larger neighbour and a thousandth more is a pop.
            if (steps[i] > 2f * against + 0.001f)
                return $"{what} pops at step {i} of {steps.Count}: {steps[i]:0.0000} against {against:0.0000} about it";
        }
        return null;
    }

    /// <summary>The lowest any corner of the weapon's filled box is drawn, in metres.</summary>
    private static float LowestSolidOf(Kit kit, CharacterRig.RigMatrices m)
    {
        if (m.Weapon is not { } weapon) return float.MaxValue;
        var f = kit.InHand.Frame;
        float lowest = float.MaxValue;
        foreach (float x in new[] { f.FilledLow.X, f.FilledHigh.X })
            foreach (float y in new[] { f.FilledLow.Y, f.FilledHigh.Y })
                foreach (float z in new[] { f.FilledLow.Z, f.FilledHigh.Z })
                    lowest = MathF.Min(lowest, (Vector3.Transform(new Vector3(x, y, z), weapon) + m.WeaponOrigin).Y / 2f);
        return lowest;
    }

    /// <summary>The tuning in force with <paramref name="change"/> made to a copy of it.</summary>
    private static CombatConfig With(Action<CombatConfig> change)
    {
        var copy = System.Text.Json.JsonSerializer.Deserialize<CombatConfig>(System.Text.Json.JsonSerializer.Serialize(CombatTuning.Current))!;
        change(copy);
        return copy;
    }

    /// <summary>Runs <paramref name="body"/> with <paramref name="config"/> in force, and puts the tuning back after.</summary>
    private static T Under<T>(CombatConfig config, Func<T> body)
    {
        var saved = CombatTuning.Swap(config);
        try { return body(); }
        finally { CombatTuning.Swap(saved); }
    }

    /// <summary>
    /// Who a swing strikes, and when: each target is looked at after every frame of the swing, and a
    /// target whose health fell since it was last looked at is struck at that frame's progress.
    /// </summary>
    private sealed class Watch
    {
        private readonly IReadOnlyList<Mob> _targets;
        private readonly float[] _health;

        public List<(int Target, float Progress)> Strikes { get; } = new();

        public Watch(IReadOnlyList<Mob> targets)
        {
            _targets = targets;
            _health = new float[targets.Count];
            for (int i = 0; i < targets.Count; i++) _health[i] = targets[i].Health;
        }

        public void Look(float progress)
        {
            for (int i = 0; i < _targets.Count; i++)
            {
                float now = _targets[i].Health;
                if (now < _health[i]) Strikes.Add((i, progress));
                _health[i] = now;
            }
        }
    }

    /// <summary>How far under the floor a weapon's drawn solid may reach (ruling 13: the head near the ground, never in it), in metres.</summary>
    private const float SolidDrawn = -0.05f;

    /// <summary>How far under the floor the tables alone, with the guard removed, may put a weapon's solid, in metres.</summary>
    private const float TablesAlone = -0.10f;

    /// <summary>The lowest box corner of the weapon last measured through its blows, overall and by blow.</summary>
    private static readonly Dictionary<int, float> _cornerByBlow = new();
    private static float _lowestCorner = float.MaxValue;

    /// <summary>The shipped melee weapons that strike, read once.</summary>
    private static List<FloorWeapon>? _shipped;

    /// <summary>Each weapon's solid points - the vertices of its baked model - by weapon id, baked once.</summary>
    private static readonly Dictionary<string, Vector3[]> _solidPoints = new();

    /// <summary>The height of the lowest of a blade's corners (along, across) held at a hand height and tilted by a pitch.</summary>
    private static float LowestOf(float hand, (float X, float Height)[] corners, float pitch) =>
        AirSmashSelfTest.LowestOf(hand, corners, pitch);

    /// <summary>How long a blow that ran out leads back to the carry: the two-handed lead for a set struck with both hands.</summary>
    private static float LeadSecondsOf(SwingSet set, CombatConfig tuning) =>
        SwingSets.BothHands(set) ? tuning.SwingLeadSecondsTwoHand : tuning.SwingLeadSecondsOneHand;

    /// <summary>A body turn folded into one turn about zero, so a spin's whole turns do not count as a change.</summary>
    private static float FoldTurn(float turn) => MathF.IEEERemainder(turn, MathF.Tau);

    /// <summary>A kit as the reports name it: its weapon's id.</summary>
    private static string KitName(Kit kit) => kit.Weapon.Id;

    /// <summary>The kits a carry is measured with: every set's own kit, one- and two-handed, single and paired.</summary>
    private static IEnumerable<Kit> CarryKits()
    {
        foreach (SwingSet set in Sets)
            yield return KitFor(set);
    }

    /// <summary>
    /// The smash from a weapon's carry, standing over a level floor: every phase from the gather to
    /// the recovery, sampled at 13 even progresses.
    /// </summary>
    private static IEnumerable<FloorCase> SmashCases(FloorWeapon w, CombatConfig tuning)
    {
        foreach (SmashPhase phase in new[] { SmashPhase.Gather, SmashPhase.Dive, SmashPhase.Impact, SmashPhase.Recover })
            for (int i = 0; i <= 12; i++)
            {
                float progress = i / 12f;
                var state = IdleOf(w.Kit, w.Set, SmashCue(w.Set, phase, progress, default, default, true), 0f, 0f);
                yield return new FloorCase($"smash {phase} at {progress:0.00}", state, 0f);
            }
    }

    /// <summary>
    /// A blow's pose with the floor guard applied as the rig applies it to the drawn blade: the
    /// hand's height is the drawn fist seated a grip deep toward the shoulder, the blade's length and
    /// its head or edge corners are the kit's frame past its grip, and the floor is the cue's - then
    /// a biting smash seeks its pitch and a diving one keeps its hull on the solid floor.
    /// </summary>
    private static BlowPose Guarded(Kit kit, CharacterRig.RigMatrices drawn, in BlowPose pose, in SwingCue cue)
    {
        CombatConfig tuning = CombatTuning.Current;
        ItemFrame item = kit.InHand.Frame;
        float unit = item.Scale * kit.InHand.ItemScale;
        float grip = CharacterRig.GripOf(kit.InHand.Style, item, kit.InHand.ItemScale, pose, drawn.Pose.Grip);
        float length = ((item.FilledHigh.Y - item.LocalPivot.Y) * unit - grip) / 2f;
        if (!(length > 0f)) return pose;

        Vector3 fist = Vector3.Transform(ModelLibrary.HandRight, drawn.ArmRight);
        Vector3 shoulder = Vector3.Transform(ModelLibrary.ShoulderRight, drawn.ArmRight);
        float hand = CharacterRig.SeatInHand(fist, shoulder, WorldScale.ToVoxels(tuning.GripDepthMetres)).Y / 2f;

        (float, float)[] Metres((float Width, float Height)[] corners) =>
            corners.Select(c => ((c.Width * unit - grip) / 2f, c.Height * unit / 2f)).ToArray();
        float bite = SwingContact.SmashBiteWeight(in cue);
        bool smashing = cue.Smash != SmashPhase.None || bite > 0f;
        bool quiet = cue.Smash is SmashPhase.None or SmashPhase.Gather && !(bite > 0f);
        (float, float)[] head = item.HasHead && !smashing ? Metres(item.HeadCorners(pose.Roll)) : [];
        (float, float)[] edge = !item.HasHead && quiet && item.Solid != null ? Metres(item.EdgeCorners(pose.Roll)) : [];

        BlowPose guarded = pose with
        {
            Pitch = SwingContact.FloorGuardBlowPitch(hand, length, head, edge, pose.Pitch, SwingContact.GuardFloorMetres(in cue, tuning)),
        };
        float solidFloor = SwingContact.SmashSolidFloor(in cue, tuning);
        if ((bite > 0f || !float.IsNaN(solidFloor)) && item.Hull is { } hull)
        {
            (float, float)[] smashHull = Metres(hull);
            SwingSet hold = cue.Smash != SmashPhase.None ? cue.Set : cue.Last.Set;
            if (bite > 0f)
                guarded = guarded with
                {
                    Pitch = float.Lerp(guarded.Pitch, SwingContact.SeekPitchFrom(hand, smashHull,
                        SwingContact.SmashKeys(hold).I.Pitch, -MathF.Abs(tuning.SmashBiteMetres)), Math.Clamp(bite, 0f, 1f)),
                };
            if (!float.IsNaN(solidFloor))
                guarded = guarded with { Pitch = SwingContact.FloorSolidPitch(hand, smashHull, guarded.Pitch, solidFloor) };
        }
        return guarded;
    }
}
