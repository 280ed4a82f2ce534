using System.Numerics;

using Belnozo.Entities;

using Belnozo.Items;

using Belnozo.Rendering;

using Belnozo.World;



namespace Belnozo.Core;



public static partial class TwoHandSelfTest

{

    /// <summary>A cut made from the guard must never sink the weapon into the floor: every blow of every kit,

    /// cut at every point of its lead-out, standing and walking, over the whole lead and a little past it,

    /// with the guard fully up. The steel greatblade is printed, not held to it.</summary>

    static bool GuardCutsHoldTheFloor()

    {

        var kits = new[] { Shipped("iron_arming_sword"), Shipped("iron_felling_axe"), Shipped("steel_greatblade"),

            Stock(Archetype.Sword), Stock(Archetype.Axe) };

        var config = CombatTuning.Current;



        foreach (var kit in kits)

        {

            // This starts at MaxValue so the first frame always sets the worst value and the note
            // with it.
            var worstFloat = float.MaxValue;

            var worstNote = "";

            var frames = 0;



            for (int blow = 0; blow < SwingContact.BlowCount(kit.Set); blow++)

            {

                // The cut points include ArmourScale and run to 1.0, so a lead-out is also cut at
                // its very end.
                foreach (float cutAt in new float[] { 0.1f, 0.25f, 0.4f, 0.55f, 0.7f, ArmourScale, 1.0f })

                {

                    foreach (float gait in new float[] { 0f, 1f })

                    {

                        // The strike's ENTIRE life while the guard is still whole:

                        float lead = config.SwingCutLeadSeconds;



                        // The loop steps at 240 Hz over the lead plus 0.12 s, so it reaches past
                        // the end of the lead. With a 0.3 s lead that gives frames 0..101.
                        for (int frame = 0; frame <= (int)MathF.Round((lead + 0.12f) * 240f); frame++)

                        {

                            float age = frame / 240f;

                            // Once the age passes the lead, the cue is default. Those frames pose
                            // the weapon with the lead already over and the guard still fully up.
                            var state = StateOf(kit, age < lead

                                ? LeadCue(kit.Set, blow, cutAt, age, lead)

                                : default, gait, false, 0f, 1f, 0f, false, null);

                            float floor = LowestSolid(kit, Draw(kit, state, true));

                            frames++;



                            if (floor < worstFloat) { worstFloat = floor; worstNote = $"{Name(kit.Set, blow)} cut at {cutAt:0.00}, age {age:0.000}, walking {gait}"; }

                        }

                    }

                }

            }



            // The greatblade's lowest point is printed but never fails the test.
            bool published = kit.Id != "steel_greatblade";

            Console.WriteLine($"    {kit.Id} ({kit.Set}): the lowest solid point over {frames} frames of every guard cut into the guard is {worstFloat:0.000} m ({worstNote}){(published ? "" : " - printed, not held")}");

            // A dip of up to 5 cm below the floor is let through before the test fails.
            if (published && worstFloat < -0.05f)

            {

                return Fail($"{kit.Id}: a guard cut sinks the weapon {-worstFloat * 100:0.0} cm into the floor ({worstNote}) - the late Reap's cut dipped the felling axe's head 0.137 m before the high guard");

            }

        }



        return true;

    }




    /// <summary>
    /// This checks that the rig never draws a two-hand pose unless the hand is free for it. It
    /// covers one-hand styles kept as given, a busy other hand with pose, arms and held item the
    /// same as with nothing slung, and a weapon held in the other hand using its one-hand style.
    /// </summary>
    static bool TheHandShowsWhatItHolds()
    {
        var sword = Shipped("iron_arming_sword");
        var axe = Shipped("iron_felling_axe");
        int checks = 0;

        // No one-hand style a caller hands over is promoted to a two-hand one, whatever the frame:

        // carried, guarding, swinging or aiming.

        foreach (var kit in new[] { sword, axe })

            foreach (var style in Enum.GetValues<CharacterRig.HeldStyle>().Where(s => !CharacterRig.IsTwoHand(s)))

            {

                var states = new[]

                {

                    StateOf(kit, default, 0f, false, 0f, 0f, 0f, false, null),

                    StateOf(kit, default, 0f, false, 0f, 1f, 0f, false, null),

                    StateOf(kit, BlowCue(kit.Set, 0, 3, null), 0f, true, 0.4f, 0f, 0f, false, null),

                    StateOf(kit, default, 0f, false, 0f, 0f, 0f, false, null) with { IsAiming = true },

                };

                foreach (var state in states)

                {

                    // Every one-hand style has to come back unchanged from Reconciled in each of
                    // the four states: carried, guarding, swinging and aiming.
                    var drawn = CharacterRig.Reconciled(state, style);

                    if (drawn != style)

                    {

                        return Fail($"{kit.Id} ({(state.IsSwinging ? "swinging" : state.BlockGuard > 0f ? "guarding" : state.IsAiming ? "aiming" : "drawn")}): a caller's {style} is drawn as {drawn} - the rig promoted a one-hand style");

                    }

                }

            }



        // Holding something else (the bench's hammer, armour held up to look at) is read as the other

        // hand, and a two-hander equipped alongside it is then not drawn two-handed.

        var equippedPlayer = new Player();

        equippedPlayer.Equipment.Equip(sword.Item);

        var equipped = CharacterState.Of(equippedPlayer);
        if (equipped.HandOther) return Fail("a player with only a weapon equipped is read as holding something else");

        // The state is read again after the first assertion. It is a fresh snapshot of the same
        // player, so both reads come from the same setup.
        equipped = CharacterState.Of(equippedPlayer);
        if (!CharacterRig.TwoHanded(equipped)) return Fail($"{sword.Id} equipped and drawn is not read as two-handed - the fixture has nothing to hold");

        // The bench's hammer is set as the held tool.

        equippedPlayer.HeldTool = ItemDefinition.NewWeapon(Archetype.Hammer);
        var overHammer = CharacterState.Of(equippedPlayer);
        if (!overHammer.HandOther) return Fail("a player holding the bench's hammer is not read as holding something else");

        equipped = CharacterState.Of(equippedPlayer);
        if (CharacterRig.TwoHanded(equipped)) return Fail($"a player holding the bench's hammer with {sword.Id} equipped is read as two-handed");

        // Armour: taken up in the hand to look at, never drawn.

        equippedPlayer.HeldTool = null;

        var armour = Library.Armour.FirstOrDefault() ?? throw new InvalidOperationException("no armour in content/items");

        // The armour has to be in the bag before TakeUpInHand is called on it.
        if (!equippedPlayer.Inventory.TryAdd(armour)) return Fail($"{armour.Id} could not be put in the bag");

        equippedPlayer.TakeUpInHand(armour);

        if (equippedPlayer.HeldArmourPreview == null) return Fail($"{armour.Id} taken up is not held up to look at");

        var holding = CharacterState.Of(equippedPlayer);
        if (!holding.HandOther) return Fail("a player holding up armour to look at is not read as holding something else");

        var hammer = HeadlessModels.Weapon(ItemDefinition.NewWeapon(Archetype.Hammer)).Frame;
        var carriers = new (string What, float Scale)[] { ("the bench's hammer", 0.7f), ("armour held up", ArmourScale) };

        foreach (var kit in new[] { sword, axe })

            foreach (bool sheathed in new[] { false, true })

                foreach (float gait in new[] { 0f, 1f })

                    foreach (var (what, scale) in carriers)

                    {

                        // The other hand busy, with the equipped weapon slung or put away, against the same

                        // state with nothing in the sling: the pose, the arms and what is in the hand must not differ.

                        var hand = StateOf(kit, default, gait, false, 0f, 0f, 0f, sheathed, null) with { HandOther = true };

                        // The comparison state is the same in every way except that nothing is
                        // slung, so any difference comes only from the equipped two-hander.
                        var loose = hand with { Sheath = SheathSlot.None };



                        var posture = CharacterRig.PoseFor(hand, true);

                        var soloPosture = CharacterRig.PoseFor(loose, true);

                        if (posture != soloPosture)

                        {

                            return Fail($"{what} with {kit.Id} equipped ({(sheathed ? "put away" : "drawn")}), walking {gait}: the pose is not the one-handed one (arm {posture.ArmRight:0.000} / {posture.ArmYaw:0.000}, grip {posture.Grip:0.00})");

                        }



                        var heldHammer = Rig.HeldItemTransform(hammer, hand, true, scale, CharacterRig.HeldStyle.Standard);
                        var reconciledHeld = Rig.HeldItemTransform(hammer, loose, true, scale, CharacterRig.HeldStyle.Standard);

                        var heldBoth = Rig.Matrices(hand, kit.Equipment, true);
                        var heldLoose = Rig.Matrices(loose, kit.Equipment, true);

                        if (heldHammer != reconciledHeld)

                        {

                            // The printed grip offset is halved. It is diagnostic only.
                            return Fail($"{what} with {kit.Id} equipped ({(sheathed ? "put away" : "drawn")}), walking {gait}: what is in the hand is not held as it always was (the grip is {CharacterRig.GripOffset(CharacterRig.Reconciled(in hand, CharacterRig.HeldStyle.Standard), hammer, scale) / 2f:0.000} m)");

                        }

                        if (heldBoth.ArmRight != heldLoose.ArmRight || heldBoth.ArmLeft != heldLoose.ArmLeft)

                        {

                            return Fail($"{what} with {kit.Id} equipped ({(sheathed ? "put away" : "drawn")}), walking {gait}: the arms are not the one-handed ones (the game's draw: the off hand solved onto the equipped two-hander)");

                        }

                        if (Rig.SupportHandOf(hand, posture, kit.Equipment, true, null) != null)

                        {

                            return Fail($"{what} with {kit.Id} equipped ({(sheathed ? "put away" : "drawn")}), walking {gait}: the left hand is solved onto the equipped two-hander");

                        }



                        checks++;

                    }



        // A two-hander held in the other hand is held as its one-hand style.

        foreach (var kit in new[] { sword, axe })

        {

            var passive = StateOf(kit, default, 0f, false, 0f, 0f, 0f, false, SheathSlot.None);

            var held = Rig.OffHandItemTransform(kit.Frame, passive, kit.Scale, kit.Style);

            var reconciledOffHand = Rig.OffHandItemTransform(kit.Frame, passive, kit.Scale, CharacterRig.OneHanded(kit.Style));

            if (held != reconciledOffHand)

            {

                return Fail($"{kit.Id} in the other hand as {kit.Style}: not held as the one-hand {CharacterRig.OneHanded(kit.Style)} (a second hand's weapon has no second hand on it)");

            }

        }



        // This pins the one-hand fallbacks: TwoHandSword falls back to Standard, and TwoHandAxe
        // falls back to AxeRest.
        if (CharacterRig.OneHanded(CharacterRig.HeldStyle.TwoHandSword) != CharacterRig.HeldStyle.Standard

         || CharacterRig.OneHanded(CharacterRig.HeldStyle.TwoHandAxe) != CharacterRig.HeldStyle.AxeRest)

        {

            return Fail($"OneHanded does not name the one-hand styles the two-handers had (Standard, AxeRest)");

        }



        Console.WriteLine($"    {checks} holds (the bench's hammer and armour held up, a back-slung sword and axe equipped, drawn and put away, standing and walking): the pose, the arms and what is in the hand are the one-handed ones; no one-hand style is promoted; the other hand's weapon is held one-handed");

        // Two kits times sheathed/drawn times two gaits times two carriers makes 16. Any other
        // count means a case was skipped.
        return checks == 16;

    }



    /// <summary>The point an arm grips a fixed local position with, in the rig's model space.</summary>

    static Vector3 LeftHand(CharacterRig.RigMatrices m) =>

        Vector3.Transform(ModelLibrary.HandLeft, m.ArmLeft) + m.Position;



    static Vector3 RightHand(CharacterRig.RigMatrices m) =>

        Vector3.Transform(ModelLibrary.HandRight, m.ArmRight) + m.Position;



    static Vector3 LeftShoulder(CharacterRig.RigMatrices m) =>

        Vector3.Transform(ModelLibrary.ShoulderLeft, m.ArmLeft) + m.Position;



    static Vector3 RightShoulder(CharacterRig.RigMatrices m) =>

        Vector3.Transform(ModelLibrary.ShoulderRight, m.ArmRight) + m.Position;



    /// <summary>The axis an arm swings about: -Y (toward the fist) in the arm's own space, through its rotation.</summary>

    static Vector3 AxisOf(Matrix4x4 arm) =>

        Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitY, arm));



    /// <summary>
    /// The dot product is clamped to -1..1 before Acos, because rounding on unit vectors can push
    /// it just past 1 and give NaN.
    /// </summary>
    static float AngleBetween(Vector3 a, Vector3 b) =>

        MathF.Acos(Math.Clamp(Vector3.Dot(Vector3.Normalize(a), Vector3.Normalize(b)), -1f, 1f));



    static float Scoot(Kit kit) =>

        CharacterRig.GripOffset(kit.Style, kit.Frame, kit.Scale);



    /// <summary>The distance the off hand sits below the weapon's own grip point along the haft, in voxels.

    /// A two-hander's is its grip offset less the tuned off-hand span, never under 0.1 m; a spear's sits

    /// behind the fist, no further than 0.6 of the haft past the grip, scaled by the grip and the slide.</summary>

    static float Span(Kit kit, float grip = 1f, float slide = 0f)

    {

        // A two-hander's span never drops under 0.1 m, so an off-hand span tuned longer than the
        // grip offset still leaves the off hand 0.1 m down the haft.
        if (kit.Held != Archetype.Spear) return MathF.Max(WorldScale.ToVoxels(0.1f), Scoot(kit)

            - WorldScale.ToVoxels(CombatTuning.Current.TwoHandOffHandMetres));



        // The spear's reach is the smaller of the tuned off-hand distance and 0.6 of the haft past
        // the grip. The haft length is the filled height times both scales, less the grip offset.
        float held = MathF.Min(WorldScale.ToVoxels(CombatTuning.Current.SpearOffHandMetres),

            0.6f * ((kit.Frame.FilledHigh.Y - kit.Frame.FilledLow.Y) * kit.Frame.Scale * kit.Scale - Scoot(kit)));



        // The grip is clamped to 0..1 and then squared, so it eases in: at grip 0.5 the span is a
        // quarter of its full length, and at slide 1 it is zero. The result is negative because a
        // spear's off hand sits behind the fist, where a two-hander's sits below the grip.
        return -held * Math.Clamp(grip, 0f, 1f) * Math.Clamp(grip, 0f, 1f) * (1f - Math.Clamp(slide, 0f, 1f));

    }



    static float SlideOf(CharacterState state) => CharacterRig.FightingPose(in state, true)?.Slide ?? 0f;

    static float PlungeOf(Kit kit, CharacterState state)

        => CharacterRig.FightingPose(in state, true) is { Plunge: > 0f } pose

            ? CharacterRig.PlungeShift(kit.Frame, kit.Scale, Scoot(kit), pose.Plunge) : 0f;



    /// <summary>The point on the weapon's spine `below` voxels under the grip point (its -Y), in model space.</summary>

    static Vector3 SpineBelowFist(Kit kit, CharacterRig.RigMatrices m, float below, float plunge = 0f)

    {

        float perVoxel = kit.Frame.Scale * kit.Scale;

        // The distance along the haft is divided by the voxels-per-unit scale to move it into the
        // frame's local space, and then the weapon matrix carries it into model space. The plunge
        // shift moves the point in the same direction as the grip offset does.
        return Vector3.Transform(new Vector3(

            kit.Frame.LocalPivot.X, kit.Frame.LocalPivot.Y + (Scoot(kit) + plunge - below) / perVoxel, kit.Frame.LocalPivot.Z),

            m.Weapon!.Value) + m.WeaponOrigin;

    }



    static IEnumerable<Vector3> SpineSamples(Kit kit, CharacterRig.RigMatrices m, int n = 48)

    {

        for (int i = 0; i <= n; i++)

        {

            // This samples n + 1 points evenly from the lowest to the highest filled voxel, both
            // ends included, along the pivot's X/Z line.
            var local = new Vector3(kit.Frame.LocalPivot.X, float.Lerp(kit.Frame.FilledLow.Y, kit.Frame.FilledHigh.Y, (float)i / n), kit.Frame.LocalPivot.Z);

            yield return Vector3.Transform(local, m.Weapon!.Value) + m.WeaponOrigin;

        }

    }



    /// <summary>Sweeps every blow of every chain, every lead-out, the guard and its raise, and every smash

    /// phase of the two-handers, tallying how far the off hand floats off the haft; the largest float

    /// must stay under the let-go distance.</summary>

    static bool SupportHandFollowsTheWeapon()
    {
        var config = CombatTuning.Current;
        var tally = (
            limit:      config.TwoHandGripLetGoMetres,
            census:     new Dictionary<string, (float Float, string WhereAndWhen, int Frames)>(),
            frames:     0,
            held:       0,
            worstWrist: 0f,
            worstAim:   0f,
            wristAt:    "",
            aimAt:      "");

        foreach (var kit in TwoHanders())
        {
            var set = kit.Set;
            if (!SwingSets.BothHands(set)) return Fail($"{kit.Id} is not held in both hands ({set})");

            // EVERY cut of EVERY chain, from the carry and chained, at every gait.
            foreach (int chain in ChainLengths(set))
            foreach (bool chained in new[] { false, true })
            foreach (float gait in new[] { 0f, 1f })
            for (int step = 0; step < chain; step++)
            {
                int blow = SwingSets.BlowAt(set, step, chain);
                // When chained, the preceding blow is the one before in the chain, wrapping to the
                // last for step 0. For example, with a chain of 3, step 0 follows step 2.
                var precedes = chained ? SwingSets.BlowAt(set, (step + chain - 1) % chain, chain) : (int?)null;
                for (int frame = 0; frame <= 240; frame++)
                {
                    float age = frame / 240f;
                    var state = StateOf(kit, BlowCue(set, blow, chain, precedes), gait, true, age, 0f, 0f, false, null);
                    if (!Held("blow", $"{kit.Id} {Name(set, blow)} of {chain}, {(chained ? "chained" : "from the carry")}, walking {gait}, at {age:0.000}", kit, state, ref tally)) return false;
                }
            }

            // Every lead-out, run out or cut by the guard, at every cut point, standing and walking.
            for (int blow = 0; blow < SwingContact.BlowCount(set); blow++)
            foreach (float cutAt in new[] { 1f, 0.15f, 0.3f, 0.5f, 0.7f, 0.9f })
            foreach (float gait in new[] { 0f, 1f })
            foreach (bool guarded in new[] { false, true })
            {
                // A cut at 1 is the lead run out, so it is only tried unguarded.
                if (guarded && cutAt >= 1f) continue;
                float lead = guarded ? config.SwingCutLeadSeconds : config.SwingLeadSecondsTwoHand;
                // The lead-out is sampled at 120 Hz up to 0.05 s past its end, and the age is held
                // at the lead, so the cue never runs past its last pose.
                for (int frame = 0; frame <= (int)MathF.Round((lead + 0.05f) * 120f); frame++)
                {
                    float age = frame / 120f;
                    var cue = LeadCue(set, blow, cutAt, MathF.Min(age, lead), lead);
                    var state = StateOf(kit, age < lead ? cue : default, gait, false, 0f, guarded ? 1f : 0f, 0f, false, null);
                    if (!Held("lead-out", $"{kit.Id} {Name(set, blow)} {(guarded ? "cut by the guard" : "run out")} at {cutAt:0.00}, lead age {age:0.000}, walking {gait}", kit, state, ref tally)) return false;
                }
            }

            // The guard held at each height, and raised into from the carry.
            foreach (float guard in new[] { 1f, 0.5f, 0.1f })
            foreach (float gait in new[] { 0f, 1f })
            {
                if (!Held("guard", $"{kit.Id} guard {guard}, walking {gait}", kit, StateOf(kit, default, gait, false, 0f, guard, 0f, false, null), ref tally)) return false;
                for (int step = 0; step <= 24; step++)
                {
                    // The smallest raise is floored at 0.0001, so step 0 still passes a nonzero
                    // raise instead of a zero one.
                    float raised = MathF.Max(0.0001f, Smooth(step / 24f));
                    if (!Held("guard", $"{kit.Id} guard {guard} raised to {raised:0.00}, walking {gait}", kit, StateOf(kit, RaiseCue(set, raised, null), gait, false, 0f, guard, 0f, false, null), ref tally)) return false;
                }
            }

            // EVERY smash phase; the gather is also entered from a cut partway through.
            foreach (float gait in new[] { 0f, 0.6f })
            foreach (var phase in new[] { SmashPhase.Gather, SmashPhase.Dive, SmashPhase.Impact, SmashPhase.Recover })
            {
                // The gather is also entered mid-cut from the first blow at 0.5 and from the last
                // blow at 0.6. The other phases only use the default entry.
                var entries = phase == SmashPhase.Gather
                    ? new[] { default, new BlowEntry(EntryKind.Blow, set, 0, 0.5f, SheathSlot.None, 0f, 0f), new BlowEntry(EntryKind.Blow, set, SwingContact.BlowCount(set) - 1, 0.6f, SheathSlot.None, 0f, 0f) }
                    : new[] { default(BlowEntry) };
                foreach (var entry in entries)
                for (int frame = 0; frame <= 50; frame++)
                {
                    float t = frame / 50f;
                    var state = StateOf(kit, SmashCue(set, phase, t, entry), gait, false, 0f, 0f, 0f, false, null);
                    if (!Held("smash", $"{kit.Id} smash {phase} at {t:0.00}{(entry.Kind == EntryKind.Blow ? $" from a {Name(set, entry.Blow)} cut at {entry.Progress:0.0}" : "")}, walking {gait}", kit, state, ref tally)) return false;
                }
            }
        }

        // Max throws if the census is empty. This relies on at least one grip frame being recorded
        // under some kind.
        float largest = tally.census.Values.Max(c => c.Float);

        foreach (var (kind, (worst, where, frames)) in tally.census.OrderBy(c => c.Key))
            Console.WriteLine($"    float, {kind}: at most {worst:0.000} m over {frames} frames with a grip ({where})");



        Console.WriteLine($"    {tally.frames} frames, {tally.held} with the hand fully on the haft: the left wrist is at worst {tally.worstWrist * 100:0.00} cm off the spine ({tally.wristAt}), the arm {tally.worstAim:0.0000} rad off aimed ({tally.aimAt}); " +

            $"THE LARGEST FLOAT ANYWHERE IS {largest:0.000} m against the let-go's {tally.limit:0.00} m (gone at {tally.limit + ApproachTripwireMetres:0.00} m)");

        // A pass needs more than 10000 frames with the hand fully on the haft, so a sweep that
        // seldom grips cannot pass just by staying under the limit.
        return tally.held > 10000 && largest < tally.limit;
    }
    /// <summary>
    /// One frame of H2: the kit drawn in the state, and where the off hand is. A frame with the hand on the haft
    /// counts its float into the census under its kind; one with the hand fully on it must have the left wrist on
    /// the spine (within 1 cm) and the left arm aimed at it from its own shoulder. False, with the reason printed,
    /// at the first frame that breaks either.
    /// </summary>
    static bool Held(string kind, string where, Kit kit, CharacterState state,
        ref (float limit, Dictionary<string, (float Float, string WhereAndWhen, int Frames)> census, int frames, int held,
            float worstWrist, float worstAim, string wristAt, string aimAt) tally)
    {
        var m = Draw(kit, state);
        tally.frames++;
        if (Rig.SupportHandOf(state, m.Pose, kit.Equipment, true, kit.InHand) is not { } hand || hand.Weight <= 0f) return true;
        var was = tally.census.GetValueOrDefault(kind);
        tally.census[kind] = was.Frames == 0 || hand.FloatMetres > was.Float
            ? (hand.FloatMetres, where, was.Frames + 1)
            : (was.Float, was.WhereAndWhen, was.Frames + 1);
        if (hand.Weight < 1f) return true;
        tally.held++;

        Vector3 wrist = LeftHand(m);
        float off = SpineSamples(kit, m).Min(p => Vector3.Distance(p, wrist)) / Metre;
        if (off > tally.worstWrist) { tally.worstWrist = off; tally.wristAt = $"{kind}: {where}"; }
        if (off > 0.01f) return Fail($"{kind}: {where}: the left wrist is {off * 100f:0.00} cm off the spine");

        float aim = AngleBetween(AxisOf(m.ArmLeft), wrist - LeftShoulder(m));
        if (aim > tally.worstAim) { tally.worstAim = aim; tally.aimAt = $"{kind}: {where}"; }
        if (aim > 0.05f) return Fail($"{kind}: {where}: the left arm points {aim:0.000} rad off the wrist it holds");
        return true;
    }
}
