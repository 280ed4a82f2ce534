/*
 * Runs a set of console self-checks over a headless character rig and the item library, each one a
 * method returning bool that prints its own reasons for failing. Run passes every check through
 * Check, which turns a pass into 0, and a failure or thrown exception into 1, and adds them up.
 * The checks share a lazily built rig, a lazily loaded item library and a cache of kits keyed by
 * id, so each weapon's derived data is built once across all checks. Small helpers build
 * CharacterState and SwingCue values so a check can pose the body at a chosen blow, lead-out,
 * guard raise or smash. The checks shown sweep the head-aware floor guard over every pitch, and
 * hold every weapon's rest style and grip to one rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Checks, with no window and nothing written to disk, how a headless rig holds weapons in
/// one hand or two: the rest style and the grip, the support hand, the guard, the carries
/// and the sheathing. <see cref="Run"/> prints each check and returns the number that failed.
/// </summary>
public static partial class TwoHandSelfTest
{
    /// <summary>
    /// Facing is the yaw given to every state StateOf builds; Metre is rig units per metre, so a
    /// rig length divided by it is in metres (a 0.4 unit grip is 0.2 m).
    /// </summary>
    private const float Facing = 0.7f, Metre = 2f;
    private const float Frame60 = 1f / 60f;
    private const int ReleasesPerKit = 8;

    /// <summary>
    /// Built on first use through Rig and shared by every check that follows.
    /// </summary>
    private static CharacterRig _rig;
    /// <summary>
    /// Filled once by Library and reused by every later lookup.
    /// </summary>
    private static ItemDatabase _library;

    private const float ToolScale = 0.7f;

    private const float ArmourScale = 0.85f;
    private const string RaiseLabel = "a guard raised from the carry";

    /// <summary>
    /// The grip ceiling of a two-hander half a metre long: 0.40 of its length, in metres.
    /// </summary>
    private const float HandCeilingMetres = 0.2f;

    private const float ApproachTripwireMetres = 0.3f;

    private const float RaisedShoulderClearMetres = 0.15f;

    private const float GlideFloorMetres = -0.005f;

    /// <summary>
    /// The value returned is the count of failed checks, so 0 means all passed; with two failures
    /// it prints "2 two hands check(s) FAILED." and returns 2.
    /// </summary>
    public static int Run()
    {
        int failed = 0;
        // Each label is printed as given and its leading tag names the check; two labels share H3
        // and three share H10, and each still counts as its own check.
        failed += Check("H1 RestStyleFor and GripOffset follow the sheath rule: two-handed iff the weapon rides on the back, a ranged weapon keeps its own style whatever its slot, the fist is up the grip by its dial but never beyond 0.40 of the drawn length, and a spear at the aim and in the throw is the javelin hold, the same whatever slot it rides in", RestStyleAndGrip);
        failed += Check("H2 the left hand is on the spine wherever it holds (within 1 cm), the arm points at it from its own shoulder, and the float - printed as the census - stays under twoHandGripLetGoMetres in every 2H blow, lead-out, guard and smash, so the let-go never engages on a shipped pose", SupportHandFollowsTheWeapon);
        failed += Check("H3 the grip comes and goes with no pop: 0 in the carry, up over the whole of a fresh windup, 1 through a chained blow, up over twoHandGuardGripSeconds into a guard, down over a lead-out, 0 through a put-away - and the left hand never moves more than 20 cm a frame against the right fist or jumps against it", TheGripComesAndGoes);
        failed += Check("H3 the guard comes down (fix 4R): let go, a two-hander's guard is drawn coming down over guardLowerSeconds - held, tapped, let go half way up, inside a cut's lead-out, raised again on its way down, a blow pressed out of it - standing and walking on the real player, the left hand never more than 20 cm a frame and no pop of the wrist, the blade or the arm; the player's guard is down at once", TheGuardComesDown);
        failed += Check("H4 the over-the-shoulder carry clears the body for every two-hander shipped (at the dial's lean, through neither the free left arm nor the torso nor the head, standing and walking; what the holding arm hides is printed) and the high guard stands 55-80 degrees up with its tip clear of the head and both hands on the hilt", CarryAndGuardClearTheBody);
        failed += Check("H5 sheathing: the put-away and the draw twist and bend the waist by the slot's keys on the reach's weight, the belt's free hand is on the hilt early, and nothing snaps at the Stowed flip, the hand-over of a lead-out, a draw by guard or a draw-cut", SheathingKeys);
        failed += Check("H6 one-handed weapons keep today's carry, guard and grip: the arm, the blade's chain, the free hand, the grip - and a two-hander in a state that does not say where it rides is one-handed too", OneHandedIsAsToday);
        failed += Check("H7 the floor guard that sees a head is the old guard for a straight blade (to the bit), the identity for a clear head, never lets a head's corner under the floor, never lowers one, and has no step", HeadGuardIsOneRule);
        failed += Check("H8 through the rig an axe's HEAD stays out of the floor in every blow, lead-out, guard raise and guard cut - a head longer than any the game ships included - and the guard moves the drawn pitch and nothing else", HeadStaysOutOfTheFloor);
        failed += Check("H9 a guard cut of a two-hander, through its lead-out and into the high guard, keeps every solid point of the weapon out of the floor (the late Reap's cut dipped the felling axe's head 0.137 m under it)", GuardCutsHoldTheFloor);
        failed += Check("H10 the put-away and the H-draw of a two-hander, every frame of the reach at 60 fps (from the carry and from inside a lead-out), standing and walking: the reach puts the weapon through neither the torso nor the head, never lays it back along the raised right arm, and keeps every solid point above the floor - the blade turns back over the shoulder, then the glide; and (fix 4R) neither the glide nor its hand-over pops - D2's rule on the weapon's turn and its fastest point, at 60 fps over the whole reach and at 480 a second over the glide, the weapons slung near the floor included", PutAwayAndDrawClearTheBody);
        failed += Check("H10 a hip or no-slot weapon's glide is the straight glide it always was (P10R, R-c): SheathHold.Route for any slot but the back is Between on the weapon's middle to the bit, and 0 and 1 are the fist and the place - the one-handed weapons' put-away and draw did not move", TheHipGlideIsUnchanged);
        failed += Check("H10 a bow or a musket on the back keeps the straight glide it always had (fix 4R): through the rig every glide frame is Between the fist and its place, about the model's middle - the route over the shoulder is a melee weapon's", RangedGlideIsTheStraightOne);
        failed += Check("H11 what the hand shows is what it holds: the bench's hammer and armour held up are held as they always were with a back-slung weapon equipped (drawn or put away) - the rig never promotes a one-hand style, the body's two-hand carry and grip are the weapon's in the hand, and the other hand's weapon is held one-handed", TheHandShowsWhatItHolds);
        failed += Check("H12 the shoulder carry is held still on the walk (2026-10-04: \"preventing the holding arm from swinging\"): through a whole stride the holding arm and the weapon on the shoulder do not move for any two-hander (the spear's too), the free arm still swings, and the carry the blows start from agrees", TheCarryIsHeldStill);
        System.Console.WriteLine(failed == 0 ? "All two hands checks passed." : $"{failed} two hands check(s) FAILED.");
        return failed;
    }

    /// <summary>
    /// A check that throws is printed with the exception's type, message and stack trace and
    /// counted as one failure, so it does not stop the checks after it.
    /// </summary>
    private static int Check(string what, System.Func<bool> check)
    {
        bool passed;
        try { passed = check(); }
        catch (System.Exception error)
        {
            System.Console.WriteLine($"  FAIL  {what} - threw {error.GetType().Name}: {error.Message}\n{error.StackTrace}");
            return 1;
        }
        System.Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Prints the reason indented under the check's label and returns false, so a check can end
    /// with return Fail(...).
    /// </summary>
    private static bool Fail(string why)
    {
        System.Console.WriteLine("    " + why);
        return false;
    }

    /// <summary>
    /// H7: the floor guard that sees a head, swept over every pitch and hand height: a straight blade's head (its
    /// tip alone) gives the spine's old guard to the bit, a head that clears gives the spine's answer untouched, a
    /// head that a pitch can clear is never left under the floor, no corner is ever put lower than the spine's guard
    /// put it, and a step of a thousandth of a radian in the pitch never jumps the answer.
    /// </summary>
    private static bool HeadGuardIsOneRule()
    {
        // Each corner is (along the blade from the hand, across it). At pitch -π/2 with the hand
        // at 0.3, corner (0.85, -0.18) sits at 0.3 + 0.18 = 0.48 and corner (1.1, 0.06) at 0.3 -
        // 0.06 = 0.24. The straight head is the tip alone, so it must match the spine guard; the
        // clear head reaches only 0.2, so it stays above the 0.05 floor at any pitch for every
        // hand swept.
        const float length = 1.1f, floor = 0.05f;
        (float, float)[] straight = { (length, 0f) };
        (float, float)[] head = { (0.85f, -0.18f), (length, -0.18f), (0.85f, 0.06f), (length, 0.06f) };
        (float, float)[] clear = { (0.2f, 0f) };
        // Height of the head's lowest corner for a hand height and pitch, each corner rotated by
        // the pitch.
        static float Lowest(float hand, (float, float)[] corners, float pitch)
        {
            var lowest = float.MaxValue;
            foreach (var (x, h) in corners) lowest = MathF.Min(lowest, hand + x * MathF.Cos(pitch) + h * MathF.Sin(pitch));
            return lowest;
        }
        // Counts every hand-and-pitch sample, about 6,284 pitches for each of the four hands.
        int swept = 0;
        foreach (float hand in new[] { 0.3f, 0.6f, 0.9f, 1.2f })
        {
            // NaN marks the first pitch of each hand, so the step test below is skipped there.
            float before = float.NaN;
            // The pitch is built up in steps of 0.001 rad, so float rounding can shift the last
            // samples a little.
            for (float pitch = -MathF.PI; pitch <= MathF.PI; pitch += 0.001f)
            {
                swept++;
                float spine = SwingContact.FloorGuardPitch(hand, length, pitch, floor);
                float old = SwingContact.FloorGuardPitch(hand, length, straight, pitch, floor);
                // Compared bit for bit, so even 0 against -0 counts as a difference; this is the
                // "to the bit" rule.
                if (BitConverter.SingleToInt32Bits(old) != BitConverter.SingleToInt32Bits(spine))
                    return Fail($"at hand {hand} pitch {pitch:0.000} a straight blade's head guard gives {old:R}, the spine's {spine:R}");
                if (SwingContact.FloorGuardPitch(hand, length, clear, pitch, floor) != spine)
                    return Fail($"at hand {hand} pitch {pitch:0.000} a head clear of the floor moved the spine's pitch");
                float guarded = SwingContact.FloorGuardPitch(hand, length, head, pitch, floor);
                // The head-aware guard may not leave the lowest corner more than 0.1 mm below
                // where the spine guard's pitch leaves it.
                if (Lowest(hand, head, guarded) < Lowest(hand, head, spine) - 1e-4f)
                    return Fail($"at hand {hand} pitch {pitch:0.000} the head guard lowered the head ({Lowest(hand, head, guarded):0.0000} m, the spine's {Lowest(hand, head, spine):0.0000} m)");
                // For every hand swept here, hand - 0.2 is at least 0.1, which is above the 0.05
                // floor, so this test runs at every sample; a corner may sit at most 1 mm under
                // the floor.
                if (hand - 0.2f > floor && Lowest(hand, head, guarded) < floor - 1e-3f)
                    return Fail($"at hand {hand} pitch {pitch:0.000} a head corner is left {floor - Lowest(hand, head, guarded):0.0000} m under the floor");
                // IEEERemainder by Tau wraps the change into [-π, π], so a pass from π to -π (a
                // raw change of about -6.283) counts as about 0.0002 and not as a step. A jump
                // over 0.05 rad fails only where the spine guard itself moved by no more than 0.05
                // over the same thousandth, so a jump the spine already makes is not blamed on the
                // head.
                if (!float.IsNaN(before) && MathF.Abs(MathF.IEEERemainder(guarded - before, MathF.Tau)) > 0.05f
                    && MathF.Abs(MathF.IEEERemainder(spine - SwingContact.FloorGuardPitch(hand, length, pitch - 0.001f, floor), MathF.Tau)) <= 0.05f)
                    return Fail($"at hand {hand} pitch {pitch:0.000} the head guard steps by {guarded - before:0.0000} rad in a thousandth");
                before = guarded;
            }
        }
        System.Console.WriteLine($"    {swept} pitches and hands: the straight head is the old guard to the bit, a clear head the identity, no corner under the floor or lowered, no step");
        return true;
    }

    private static CharacterRig Rig => _rig ??= RigGolden.NewRig();

    /// <summary>
    /// Loads content/items under Paths.ContentRoot on first access. The field is set only after
    /// Load returns, so a load that throws leaves it null and the next access tries again.
    /// </summary>
    private static ItemDatabase Library
    {
        get
        {
            if (_library != null) return _library;
            ItemDatabase items = new ItemDatabase(System.IO.Path.Combine(Paths.ContentRoot, "items"));
            items.Load();
            return _library = items;
        }
    }

    /// <summary>A library item by id, from content/items.</summary>
    private static ItemDefinition Item(string id) =>
        Library.Find(id) ?? throw new System.InvalidOperationException($"no item {id} in content/items");

    /// <summary>A kit built once per id: the drawn item, its model frame and scale, its rest
    /// style, an equipment holding it, its sheath slot and its swing set.</summary>
    private static Kit KitOf(string id, ItemDefinition item)
    {
        // The cache is keyed by id alone: a later call with the same id returns the first kit and
        // ignores the item passed in.
        if (Kits.TryGetValue(id, out Kit cached)) return cached;
        // The item is swapped for its drawn form first, so the frame, scale, rest style, slot and
        // swing set below all come from the drawn item.
        item = RigPace.AsDrawn(item);
        Equipment equipment = new Equipment();
        equipment.Equip(item);
        return Kits[id] = new Kit(id, item, HeadlessModels.Weapon(item).Frame, RangedHold.ItemScaleFor(item), CharacterRig.RestStyleFor(item),
            equipment, Sheaths.SlotFor(item), SwingSets.Of(item));
    }

    /// <summary>One of the library's own weapons.</summary>
    private static Kit Shipped(string id) => KitOf(id, Item(id));

    /// <summary>
    /// The stock weapon of an archetype (<see cref="RigGolden.StockWeapon"/>), built once.
    /// </summary>
    private static Kit Stock(Archetype archetype) => KitOf("stock " + archetype, RigGolden.StockWeapon(archetype));

    /// <summary>The two-handed melee weapons the invariants are asserted over: four the
    /// library ships and the stock sword, axe and spear.</summary>
    private static IEnumerable<Kit> TwoHanders()
    {
        // A fixed order: four library ids and then the three stock archetypes. Each kit comes from
        // the cache after its first build.
        yield return Shipped("iron_arming_sword");
        yield return Shipped("iron_felling_axe");
        yield return Shipped("steel_greatblade");
        yield return Shipped("steel_tipped_spear");
        yield return Stock(Archetype.Sword);
        yield return Stock(Archetype.Axe);
        yield return Stock(Archetype.Spear);
    }

    /// <summary>A state of the body standing at the origin with the kit in hand: the cue, the
    /// walk, the swing, the guard, the reach, whether the weapon is stowed and where it rides
    /// (the kit's own slot unless another is given).</summary>
    private static CharacterState StateOf(Kit kit, SwingCue cue = default, float walk = 0f,
        bool swinging = false, float progress = 0f, float guard = 0f, float reach = 0f,
        bool stowed = false, SheathSlot? sheath = null) =>
        new CharacterState(Vector3.Zero, Facing, 0f, 0.9f, walk, swinging, progress,
            swinging ? (SwingStyle)SwingSets.ContactClass(cue.Set, cue.Blow) : SwingStyle.Stab,
            0f, false, kit.Held, 0f, 0f, 0f, false, 0f, 0f, default(RidePose), 0f, guard,
            default(AnimationOverlay), 0f, 0f, sheath ?? kit.Sheath, stowed, reach, 1f, false, 0f,
            Repose.Standing, 0f, cue, false, default(SwimPose), false, 1f, false);

    /// <summary>
    /// Draws the state with the kit's equipment and its in-hand weapon; holding is true unless a
    /// caller passes false.
    /// </summary>
    private static CharacterRig.RigMatrices Draw(Kit kit, CharacterState state, bool holding = true) =>
        Rig.Matrices(state, kit.Equipment, holding, kit.InHand);

    /// <summary>A blow of a set in its window, with the chain's length and, if it chained out
    /// of an earlier blow, that blow as its entry.</summary>
    private static SwingCue BlowCue(SwingSet set, int blow, int length, int? from) => new SwingCue(true,
        set, blow, from is null ? default : new BlowEntry(EntryKind.Blow, set, from.Value, 1f, SheathSlot.None, 0f, 0f),
        from is null ? 0f : 1f, default, 0f, 0f, default,
        0, 1f, false, 0f, length);

    /// <summary>A blow's lead-out: no blow in the window, the blow left behind at its progress,
    /// its age and length in seconds, and the guard's raise.</summary>
    private static SwingCue LeadCue(SwingSet set, int blow, float progress, float age, float seconds,
        float raise = 1f, BlowEntry entry = default, float entryWeight = 0f) => new SwingCue(false,
        set, default, entry, entryWeight,
        new BlowEntry(EntryKind.Blow, set, blow, progress, SheathSlot.None, 0f, 0f), age, seconds, default,
        0f, raise, false, 0f, 0);

    /// <summary>A guard raised from the carry: the raise and, where given, the time the guard
    /// has been held.</summary>
    private static SwingCue RaiseCue(SwingSet set, float raise, float? guardHeld = null) => new SwingCue(false, set, 0,
        default, 0f, default, 0f, 0f, default, 0f, raise, false, 0f, 0, null, guardHeld);

    /// <summary>One frame of the raise: the raise eased from the time held over the tuning's
    /// raise seconds, and the time held.</summary>
    private static SwingCue RaiseFrame(SwingSet set, float held)
    {
        // The raise is the smoothstep of held over the tuning's raise seconds, kept at least
        // 0.0001 so it stays above zero at held 0. With seconds at or below zero it is 1 at once.
        // For example, 0.2 s with 0.1 s held gives x = 0.5 and a raise of 0.5.
        float seconds = CombatTuning.Current.GuardRaiseSeconds;
        return RaiseCue(set, MathF.Max(0.0001f, Smooth(seconds > 0f ? held / seconds : 1f)), held);
    }

    /// <summary>
    /// The flag after the raise is true only in the Gather and Recover phases.
    /// </summary>
    private static SwingCue SmashCue(SwingSet set, SmashPhase phase, float progress, BlowEntry last = default) => new SwingCue(false,
        set, 0, default, 0f, last, 0f, 0f, phase, progress, 1f,
        phase is SmashPhase.Gather or SmashPhase.Recover, 0f, 0);

    /// <summary>Every chain this set allows from a fresh windup: three lengths for a melee set,
    /// two for a two-hander's.</summary>
    private static int[] ChainLengths(SwingSet set) => SwingSets.TwoHanded(set) ? new int[] { 3, 2 } : new int[] { 4, 3, 2 };

    /// <summary>
    /// The blow index is shown 1-based next to its set and the blow's name.
    /// </summary>
    private static string Name(SwingSet set, int blow) => $"{set}.{blow + 1} {SwingContact.BlowName(set, blow)}";

    /// <summary>
    /// Smoothstep clamped to [0, 1]: for example 0.25 gives 0.0625 × 2.5 = 0.15625, and ends at 0
    /// and 1 with zero slope.
    /// </summary>
    private static float Smooth(float x)
    {
        x = System.Math.Clamp(x, 0f, 1f);
        return x * x * (3f - 2f * x);
    }

    private static bool RestStyleAndGrip()
    {
        CombatConfig config = CombatTuning.Current;
        int melee = 0, twoHanded = 0, ranged = 0, rangedOnBack = 0, pistols = 0;
        Dictionary<CharacterRig.HeldStyle, int> families = new Dictionary<CharacterRig.HeldStyle, int>();
        // Every library weapon plus a freshly made weapon of every archetype, tagged "stock", with
        // shields left out of the census.
        List<(string id, ItemDefinition item)> weapons = Library.Weapons
            .Select(item => (id: item.Id, item: item))
            .Concat(Enum.GetValues<Archetype>().Select(archetype => (id: "stock " + archetype, item: ItemDefinition.NewWeapon(archetype))))
            .Where(entry => entry.item.Archetype != Archetype.Shield)
            .ToList();
        foreach (var (id, item) in weapons)
        {
            CharacterRig.HeldStyle style = CharacterRig.RestStyleFor(item);
            SheathSlot slot = Sheaths.SlotFor(item);
            // The pistol test comes before the ranged branch, so a pistol is held only to the
            // PistolRest rule.
            if (Guns.IsPistol(item))
            {
                if (style != CharacterRig.HeldStyle.PistolRest) return Fail($"{id}: a pistol is held {style}");
                pistols++;
            }
            else if (Archetypes.IsRanged(item.Archetype))
            {
                // A ranged weapon keeps its archetype's own style whatever slot it rides in, and
                // that style may never be a two-hand one.
                if (style != CharacterRig.RestStyleFor(item.Archetype) || CharacterRig.IsTwoHand(style))
                    return Fail($"{id} ({item.Archetype}, rides in the {slot}): held {style} - a ranged weapon is never a two-hand melee style");
                if (CharacterRig.RestStyleFor(item.Archetype, slot) != style)
                    return Fail($"{id}: the archetype-and-slot form says {CharacterRig.RestStyleFor(item.Archetype, slot)}, the item form {style}");
                ranged++;
                if (slot == SheathSlot.Back) rangedOnBack++;
            }
            else
            {
                melee++;
                SwingSet set = SwingSets.Of(item);
                bool bothHands = SwingSets.BothHands(set);
                // Spears and pickaxes are exempt from the slot rule. Any other melee weapon swings
                // both-handed exactly when it rides on the back.
                bool anySlot = item.Archetype is Archetype.Spear or Archetype.Pickaxe;
                if (!anySlot && bothHands != (slot == SheathSlot.Back))
                    return Fail($"{id}: swings {set} and rides in the {slot} - one rule, two answers");
                if (CharacterRig.IsTwoHand(style) != bothHands)
                    return Fail($"{id}: {set} but held {style}");
                // Among two-handers, the style is TwoHandAxe exactly when the swing set is of the
                // axe family.
                if (bothHands && (style == CharacterRig.HeldStyle.TwoHandAxe) != SwingSets.AxeFamily(set))
                    return Fail($"{id}: {set} held {style} - the family is the swing set's");
                if (CharacterRig.RestStyleFor(item.Archetype, slot) != style)
                    return Fail($"{id}: the archetype-and-slot form says {CharacterRig.RestStyleFor(item.Archetype, slot)}, the item form {style}");
                if (bothHands) twoHanded++;
                families[style] = families.GetValueOrDefault(style) + 1;

                ItemFrame frame = HeadlessModels.Weapon(item).Frame;
                float scale = RangedHold.ItemScaleFor(item);
                float grip = CharacterRig.GripOffset(style, frame, scale);
                float rule;
                // Two-handers: the tuning's sword or axe dial in rig units, capped at 0.4 of the
                // drawn length (the filled Y extent × model scale × item scale). A length of 1
                // unit (0.5 m) with a dial above 0.4 units is gripped at the cap, 0.4 units, which
                // is 0.2 m.
                if (bothHands)
                {
                    float dial = WorldScale.ToVoxels(style == CharacterRig.HeldStyle.TwoHandAxe ? config.TwoHandGripAxeMetres : config.TwoHandGripSwordMetres);
                    float length = (frame.FilledHigh.Y - frame.FilledLow.Y) * frame.Scale * scale;
                    rule = MathF.Min(dial, 0.4f * length);
                }
                else
                {
                    // One-handers: an axe at rest is gripped a fraction of its world height up;
                    // every other style by the fixed scoot from the tuning.
                    rule = style == CharacterRig.HeldStyle.AxeRest ? frame.WorldHeight * scale * config.AxeGripFraction : WorldScale.ToVoxels(config.GripScootMetres);
                }
                if (MathF.Abs(grip - rule) > 1e-5f)
                    return Fail($"{id}: the grip is {grip / Metre:0.000} m, the rule says {rule / Metre:0.000} m");
                // The height-only form has no length cap. For a one-hander it must match the frame
                // form exactly; for a two-hander the capped grip may only be at or below it.
                float unclamped = CharacterRig.GripOffset(style, frame.WorldHeight, scale);
                if (!bothHands && MathF.Abs(unclamped - grip) > 1e-6f)
                    return Fail(id + ": the one-hand grip differs between the two forms of GripOffset");
                if (bothHands && unclamped + 1e-6f < grip)
                    return Fail($"{id}: the clamped grip {grip / Metre:0.000} m is beyond the dial {unclamped / Metre:0.000} m");
            }
        }

        // A bow and a musket are asked for the back slot directly, so the ranged style must win
        // over the slot's two-hand carry.
        foreach (Archetype archetype in new[] { Archetype.Bow, Archetype.Musket })
        {
            CharacterRig.HeldStyle onBack = CharacterRig.RestStyleFor(archetype, SheathSlot.Back);
            if (onBack != CharacterRig.RestStyleFor(archetype) || CharacterRig.IsTwoHand(onBack))
                return Fail($"a {archetype} on the back is carried {onBack} - ranged is asked first");
        }

        Kit sword = Stock(Archetype.Sword);
        // One model unit times the item scale is one rig unit. Setting the filled Y span to 0
        // through 1/unit makes the drawn length exactly 1 rig unit, which is 0.5 m at Metre 2.
        float unit = sword.Frame.Scale * sword.Scale;
        ItemFrame halfMetre = sword.Frame;
        halfMetre = halfMetre with { FilledLow = sword.Frame.LocalPivot with { Y = 0f }, FilledHigh = sword.Frame.FilledHigh with { Y = 1f / unit } };
        // Both styles must come out at HandCeilingMetres. That happens only if the cap binds, so
        // this also holds the sword and axe dials at 0.2 m or more.
        foreach (CharacterRig.HeldStyle twoHand in new[] { CharacterRig.HeldStyle.TwoHandSword, CharacterRig.HeldStyle.TwoHandAxe })
        {
            float grip = CharacterRig.GripOffset(twoHand, halfMetre, sword.Scale) / Metre;
            if (MathF.Abs(grip - HandCeilingMetres) > 0.0001f)
                return Fail($"a two-hander 0.5 m long is gripped {grip:0.000} m up its length as {twoHand} - the rule is 0.40 of its length, 0.20 m");
        }

        // The aim and throw cases below assume a two-hand spear; without one they would prove
        // nothing.
        Kit spear = Stock(Archetype.Spear);
        if (!CharacterRig.IsTwoHand(spear.Style))
            return Fail("the stock spear is not held two-handed - the fixture has nothing to keep");
        // Three cases: at the aim, a throw at 0.4 and a throw at 0.8.
        foreach (var (how, aiming, thrown) in new[] { ("aimed", true, 0f), ("thrown", false, 0.4f), ("mid-throw", false, 0.8f) })
        {
            CharacterState slung = StateOf(spear);
            slung.IsAiming = aiming;
            slung.ThrowProgress = thrown;
            CharacterState noSlot = StateOf(spear, sheath: SheathSlot.None);
            noSlot.IsAiming = aiming;
            noSlot.ThrowProgress = thrown;

            // The same spear is drawn twice: slung on the back with a TwoHandSword in-hand style,
            // and with no slot with Standard. Its matrix and both arms must match exactly, so
            // neither the slot nor the style passed in may reach the aim or throw hold.
            CharacterRig.RigMatrices javelin = Rig.Matrices(slung, spear.Equipment, true,
                new CharacterRig.WeaponInHand(spear.Frame, spear.Scale, CharacterRig.HeldStyle.TwoHandSword, false, 0f, false, null));
            CharacterRig.RigMatrices unslung = Rig.Matrices(noSlot, spear.Equipment, true,
                new CharacterRig.WeaponInHand(spear.Frame, spear.Scale, CharacterRig.HeldStyle.Standard, false, 0f, false, null));
            if (javelin.Weapon != unslung.Weapon)
                return Fail("a spear " + how + " is not held as the javelin it is whatever slot it rides in: its matrix differs between the back-slung state and the one with no slot");
            if (javelin.ArmRight != unslung.ArmRight || javelin.ArmLeft != unslung.ArmLeft)
                return Fail("a spear " + how + ": the arms differ between a back-slung spear and one with no slot (the off hand is not solved onto a spear at the aim or in the throw)");

            // That hold must also differ from the weapon's matrix at rest in the carry.
            CharacterRig.RigMatrices atRest = Draw(spear, StateOf(spear));
            if (javelin.Weapon == atRest.Weapon)
                return Fail("a spear " + how + " is held as it is at rest on the shoulder - the aim and the throw have a hold of their own");
            // Any value from SupportHandOf means the off hand was placed on the spear, which the
            // aim and the throw must not do.
            if (Rig.SupportHandOf(slung, javelin.Pose, spear.Equipment, true, spear.InHand).HasValue)
                return Fail("a spear " + how + ": the off hand is solved onto it");
        }

        // A floor on the census: at least 10 two-handed and 3 one-handed melee weapons, so the
        // checks above cannot pass on a library that has shrunk.
        if (twoHanded < 10 || melee - twoHanded < 3)
            return Fail($"the library has {twoHanded} two-handed melee weapons of {melee}");
        // All four families of hold must turn up at least once among the melee weapons.
        if (!families.ContainsKey(CharacterRig.HeldStyle.TwoHandSword) || !families.ContainsKey(CharacterRig.HeldStyle.TwoHandAxe)
            || !families.ContainsKey(CharacterRig.HeldStyle.AxeRest) || !families.ContainsKey(CharacterRig.HeldStyle.Standard))
            return Fail("a family of hold is missing from the census");
        System.Console.WriteLine($"    {weapons.Count} weapons (the library's and every stock shape): {melee} melee, {twoHanded} two-handed " +
            $"({families.GetValueOrDefault(CharacterRig.HeldStyle.TwoHandSword)} sword family, {families.GetValueOrDefault(CharacterRig.HeldStyle.TwoHandAxe)} axe family), " +
            $"{ranged} ranged ({rangedOnBack} riding on the back, none a two-hand style), {pistols} pistols; " +
            "a spear aimed or thrown is the javelin hold to the bit whatever slot it rides in");
        return true;
    }
}
