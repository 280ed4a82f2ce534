/*
 * Four self-checks of the air smash, each returning true on a pass or the result of Say with a
 * message on a miss. The first loads every melee weapon and compares its frame hull with its baked
 * mesh at every pitch. The other three build a Yard, drive it frame by frame and read back the
 * player, the mobs and the impact count. Changed tuning is applied only inside Under(With(...),
 * delegate), and a false from the delegate ends the outer check at once. Stock weapons come from
 * the shared FourWeapons table and Weapon(item).
 */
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

public static partial class AirSmashSelfTest
{
    /// <summary>The hull of every melee weapon stands for its drawn model: at every pitch
    /// the hull's lowest point is the model's lowest point.</summary>
    private static bool TheHullIsTheSilhouette()
    {
        ItemDatabase db = new(Path.Combine(Paths.ContentRoot, "items"), false);
        db.Load();
        // checked_ counts weapons compared, points the distinct mesh vertices, hullPoints the hull
        // corners; worst and worstAt keep the largest gap seen and where it was.
        int checked_ = 0, points = 0, hullPoints = 0;
        float worst = 0f;
        string worstAt = "";

        // Ranged archetypes are dropped, and the stock sword and axe are appended so these two are
        // compared even though they are not database entries.
        foreach (ItemDefinition item in db.Weapons.Where(w => !Archetypes.IsRanged(w.Archetype)).Append(RigGolden.StockWeapon(Archetype.Sword)).Append(RigGolden.StockWeapon(Archetype.Axe)))
        {
            item.Resolve();
            ItemFrame frame = HeadlessModels.Weapon(item).Frame;
            // Stock weapons carry no Id, so they are named by their archetype in the messages.
            string name = !string.IsNullOrEmpty(item.Id) ? item.Id : "stock " + item.Archetype;
            (float X, float Y)[] hull = frame.Hull;
            // A hull with fewer than three points has no area to compare, so the whole check stops
            // at the first such weapon.
            if (hull is null || hull.Length < 3) return Say($"{name}: the frame carries no hull");

            VoxelModel.Baked mesh = HeadlessModels.Weapon(item).Mesh ?? throw new InvalidOperationException($"{name}: no mesh");
            HashSet<(float X, float Y)> drawn = new();
            // Each opaque vertex is unpacked from its six-bit fields, shifted by its part's origin
            // and then by the frame's pivot. The HashSet keeps one copy of a position shared by
            // several faces, so the printed count is of distinct points.
            foreach ((MeshData part, Vector3 origin) in mesh.Parts)
                foreach (uint packed in part.OpaqueVertices)
                    drawn.Add(((packed >> 6 & 0x3F) + origin.Y - frame.LocalPivot.Y,
                               (packed & 0x3F) + origin.X - frame.LocalPivot.X));
            (float X, float Y)[] silhouette = drawn.ToArray();
            points += silhouette.Length;
            hullPoints += hull.Length;

            // 1440 steps of π/360 starting at -2π: step 0 is -2π, step 720 is 0 and step 1439 is
            // just under 2π, so the directions go round twice.
            for (int step = 0; step < 1440; step++)
            {
                float a = -2f * MathF.PI + step * (MathF.PI / 360f), c = MathF.Cos(a), s = MathF.Sin(a);
                // The minimum of the dot product with (cos a, sin a) is the lowest point of the
                // shape along that direction. The hull and the mesh are both scaled by frame.Scale
                // / 2 so the gap is in the same unit as the printed millimetre figure.
                float atHull = hull.Min(h => h.X * c + h.Y * s) * frame.Scale / 2f;
                float atModel = silhouette.Min(v => v.X * c + v.Y * s) * frame.Scale / 2f;
                if (MathF.Abs(atModel - atHull) > worst) { worst = MathF.Abs(atModel - atHull); worstAt = $"{name} at {a:0.00}"; }
            }
            checked_++;
        }

        Console.WriteLine($"    {checked_} weapons: {hullPoints} hull points stand for {points} distinct vertices; the lowest point at any pitch differs by at most " +
                          $"{worst * 1000f:0.000} mm ({worstAt})");
        // A gap above 0.0001 (0.1 mm as printed) fails. Otherwise the check passes only if at
        // least 40 weapons were compared.
        return worst > 0.0001f ? Say($"the hull's lowest point differs from the model's by {worst * 1000f:0.00} mm ({worstAt})")
             : checked_ >= 40;
    }

    /// <summary>
    /// Runs one smash per weapon with the shipped stagger and again with the stagger at 0, and
    /// checks which of the surrounding mobs are struck and frozen.
    /// </summary>
    private static bool TheStagger()
    {
        CombatConfig tuning = CombatTuning.Current;
        float staggers = tuning.AirSmashStaggerSeconds;
        // Written as !(x > 0) so that a NaN as well as zero or a negative stagger stops the check.
        if (!(staggers > 0f)) return Say("FLOOR: airSmashStaggerSeconds is nought - the check holds the shipped stagger");

        // The shipped value is tried first, then 0, so both the stagger and its absence are
        // checked with the same layout of mobs.
        float[] dials = { staggers, 0f };
        for (int d = 0; d < dials.Length; d++)
        {
            float dial = dials[d];
            // MobFlinchChance is set to 0 so no random flinch can set FlinchFor. Any freeze seen
            // then comes from the smash's stagger alone.
            if (!Under(With(c => { c.MobFlinchChance = 0f; c.AirSmashStaggerSeconds = dial; }),
                       delegate {
                foreach ((string item, SwingSet built) in new[] { FourWeapons[0], FourWeapons[1], FourWeapons[4] })
                {
                    bool both = SwingSets.BothHands(built);
                    // The radius is read from the tuning captured before With, and it is widened
                    // by AirSmashTwoHandSplashScale when the swing set uses both hands.
                    float radius = tuning.AirSmashRadiusMetres * (both ? tuning.AirSmashTwoHandSplashScale : 1f);
                    using Yard yard = new(Weapon(item), startHeightMetres: 5f);
                    Vector3 strike = StrikeOf(yard, built, Weapon(item));
                    // the compass at the radius's edge, one close in; one just outside the radius
                    Mob[] foes = Compass
                        .Select(c => AddAround(yard, radius - 0.1f, c.X, c.Z, strike))
                        .Append(AddAround(yard, 0.6f, 1f, 1f)).ToArray();
                    // Placed 0.3 m past the radius on the diagonal, so it must be neither hurt nor
                    // frozen.
                    Mob outside = AddAround(yard, radius + 0.3f, 0.7071f, -0.7071f, strike);
                    // The ally is offset 1.2 m on x and -1.2 m on z in voxels, with its height set
                    // to 64 by subtracting the player's height above it.
                    Mob ally = new(MobKind.Skeleton, yard.Player.Position
                        + new Vector3(WorldScale.ToVoxels(1.2f), 0f, WorldScale.ToVoxels(-1.2f)) - new Vector3(0f, yard.Player.Position.Y - 64f, 0f), 1,
                        new Random(5), (400f, 1f, 1f)) { Ally = true };
                    yard.Entities.AddMobForChecks(ally);
                    Mob spared = AddAround(yard, 0.8f, -1f, 1f); spared.Spared = true;
                    Mob guard = AddAround(yard, 0.8f, -1f, -0.4f); guard.Defends = true;
                    Mob boss = AddAround(yard, 1f, 0.4f, 1f); boss.IsBoss = true;
                    // Healths are snapshotted in a fixed order: foes first, then outside at index
                    // foes.Length, then ally, spared, guard, and boss last. The checks below index
                    // into this array by that order.
                    float[] healths = foes.Concat(new[] { outside, ally, spared, guard, boss }).Select(m => m.Health).ToArray();
                    SmashAndLand(yard, 120);

                    // Exactly one impact is needed, so every mob is judged against a single blow.
                    if (yard.Impacts != 1) return Say($"FLOOR: {item}: the smash landed {yard.Impacts} impacts");
                    for (int i = 0; i < foes.Length; i++)
                    {
                        if (foes[i].Health >= healths[i]) return Say($"FLOOR: {item}: foe {i} inside the radius was not struck");
                        // With the stagger on, each struck foe must be frozen for the dial's value
                        // to within 1e-4 s.
                        if (dial > 0f && Near(foes[i].FlinchFor, dial, 1e-4f) is false) return Say($"{item}: a foe the smash struck is frozen for {foes[i].FlinchFor:0.000} s - every foe struck is staggered {dial:0.00} s");
                        if (dial <= 0f && foes[i].FlinchFor > 0f) return Say($"{item}: with airSmashStaggerSeconds 0 a struck foe is frozen for {foes[i].FlinchFor:0.000} s");
                    }
                    if (outside.Health < healths[foes.Length] || outside.FlinchFor > 0f) return Say($"{item}: a foe outside the radius was struck or staggered");
                    // Only the freeze is checked for the ally, the spared mob and the guard; their
                    // health is not compared.
                    if (ally.FlinchFor > 0f || spared.FlinchFor > 0f || guard.FlinchFor > 0f) return Say($"{item}: an ally, a spared creature or a story's guard was staggered");
                    // The boss must be struck but never frozen, so a boss left untouched fails as
                    // a floor case rather than passing.
                    if (boss.Health >= healths[healths.Length - 1]) return Say($"FLOOR: {item}: the boss inside the radius was not struck");
                    if (boss.FlinchFor > 0f) return Say($"{item}: a boss was staggered ({boss.FlinchFor:0.00} s) - a boss is never made to flinch");
                }
                return true;
            })) return false;
        }

        Console.WriteLine($"    two sets: every foe struck (four at the radius's edge, one close in) frozen {staggers:0.00} s " +
                          "with the flinch's dice out; outside, ally, spared, guard and a struck boss not; none at dial 0");
        return true;
    }

    /// <summary>A running smash lands and slides, braked at airSmashSlideBrake; a standing
    /// one does not slide; at brake 0 the ground's own braking remains.</summary>
    private static bool TheSlidingLanding()
    {
        // Reads the shipped slide brake; brake * Frame60 is the speed each sliding frame should
        // lose.
        float brake = CombatTuning.Current.AirSmashSlideBrake;
        // Horizontal velocity is multiplied by this to give the m/s figures the messages report.
        const float MetresPerVoxel = 0.5f;
        List<string> done = new();
        Vector3 east = new(1, 0, 0);
        if (!(brake > 0f)) return Say("FLOOR: airSmashSlideBrake is nought - the check holds the shipped slide");

        // sprinting - the drive keys are held through the whole fall
        foreach ((string item, _) in new[] { FourWeapons[0], FourWeapons[3], FourWeapons[4] })
        {
            using Yard yard = new(Weapon(item), startHeightMetres: 4f);
            // intoGather is the speed on the frame the gather began; landed and slid hold the
            // speed and x position at the impact; stoppedAt is the x position where the slide
            // ended; afterStop is the top speed in the half second after it.
            float intoGather = -1f, landed = -1f, slid = 0f, stoppedAt = 0f, afterStop = 0f, walk = 0f;
            // landFrame and stopFrame stay -1 until the impact and the end of the slide are seen;
            // dustOwn and dustStood read the dust counter at those two moments.
            int landFrame = -1, stopFrame = -1, dustOwn = 0, dustStood = 0, steps = 0, footfalls = 0;
            bool airborne = false;
            List<float> squarely = new(), sticking = new();

            yard.Player.Stepped += (_, _) => steps++;
            for (int i = 0; i < 160; i++)
            {
                // The smash is pressed on frame 4. The drive keys are held from frame 4 up to
                // frame 69.
                if (i == 4) yard.Press();
                SmashPhase before = yard.Player.Smash;
                float intoNow = Horizontal(yard.Player.Velocity) * MetresPerVoxel;
                // captured is true only between the landing and the first frame that is not
                // sliding. It is passed as the jump key, so jump is held throughout the slide.
                bool captured = landFrame >= 0 && stopFrame < 0;
                int stepsThen = steps;
                yard.Frame(Frame60, i >= 4 && i < 70, captured, east, null, false, true);
                yard.Tick(Frame60);
                Player player = yard.Player;
                float nowAt = Horizontal(player.Velocity) * MetresPerVoxel;

                // The speed is taken from before the frame on which the phase went from None to
                // Gather.
                if (intoGather < 0f && before == SmashPhase.None && player.Smash == SmashPhase.Gather) intoGather = intoNow;
                if (landFrame < 0 && player.Smash is SmashPhase.Gather or SmashPhase.Dive) squarely.Add(nowAt);
                if (landFrame < 0 && yard.Impacts == 1)
                {
                    // The first frame with an impact is the landing. The landing frame itself is
                    // not added to sticking, so the brake comparison starts from landed.
                    landFrame = i; landed = nowAt; dustOwn = yard.Entities.SlideDustSpawned; slid = player.Position.X;
                    if (!player.Sliding) return Say($"{item}: a smash that came down at {nowAt:0.00} m/s does not slide");
                }
                else if (captured)
                {
                    airborne |= !player.OnGround;
                    // only this frame's own footfalls
                    footfalls += steps - stepsThen;
                    walk = MathF.Max(walk, player.WalkIntensity);
                    if (player.Sliding) sticking.Add(nowAt);
                    else { stopFrame = i; stoppedAt = player.Position.X; dustStood = yard.Entities.SlideDustSpawned; }
                }
                else if (stopFrame >= 0 && i - stopFrame <= 30) afterStop = MathF.Max(afterStop, nowAt);
            }
            string who = $"{item}, sprinting";
            // Under 4 m/s into the gather the run is too slow to judge the slide, so the check
            // stops as a floor case.
            if (intoGather < 4f || landFrame < 0 || stopFrame < 0) return Say($"FLOOR: {who}: into the gather at {intoGather:0.00} m/s, landed on frame {landFrame}, stopped on {stopFrame}");
            if (airborne) return Say($"{who}: a jump pressed mid-slide took the body off the ground - the slide is the smash's landing, the keys held");
            if (footfalls > 0 || walk > 0.05f) return Say($"{who}: the slide took {footfalls} footfalls and a walk of {walk:0.00} - the feet are planted, it is no run");

            // one sideways speed through the gather and the dive
            if (squarely.Any(s => Math.Abs(s - intoGather) > 0.02f * intoGather + 0.02f))
                return Say($"{who}: the sideways speed went {squarely.Min():0.00}-{squarely.Max():0.00} m/s through the gather and the dive, it came in at {intoGather:0.00} - it is carried on");
            // Tolerance example: coming in at 6 m/s gives 6·SeekFloatMetres + 0.05.
            if (!Near(landed, intoGather, SeekFloatMetres * intoGather + 0.05f)) return Say($"{who}: it landed at {landed:0.00} m/s, it came into the gather at {intoGather:0.00}");

            // the same brake every frame while it slides
            float perFrame = brake * Frame60, expected = landed;
            foreach (float v in sticking)
            {
                // Each sliding frame's speed must fall by brake * Frame60 from the frame before,
                // to within 2% plus 0.001.
                if (!Near(expected - v, perFrame, 0.02f * perFrame + 0.001f)) return Say($"{who}: a frame of the slide went {expected:0.000} -> {v:0.000} m/s, the brake takes {perFrame:0.000} a frame");
                expected = v;
            }

            // Constant braking gives a duration of v / a and a distance of v² / 2a. If the brake
            // were 12 m/s/s, a landing at 6 m/s would last 0.5 s and cover 36 / 24 = 1.5 m.
            float length = (stopFrame - landFrame) * Frame60, expectedLength = landed / brake;
            float travelled = (stoppedAt - slid) * MetresPerVoxel, expectedTravel = landed * landed / (2f * brake);
            // The duration is allowed to be off by up to one and a half frames.
            if (MathF.Abs(length - expectedLength) > 1.5f * Frame60) return Say($"{who}: the slide lasted {length:0.000} s, {landed:0.00} m/s at {brake:0} m/s/s is {expectedLength:0.000} s");
            if (MathF.Abs(travelled - expectedTravel) > 0.1f * expectedTravel + ImpactSecondsForTheCheck) return Say($"{who}: it slid {travelled:0.00} m, {landed:0.00} m/s braked at {brake:0} m/s/s goes {expectedTravel:0.00} m");
            // The speed must recover to at least 3 m/s within the 30 frames after the stop.
            if (afterStop < 3f) return Say($"{who}: after the slide the held keys took it to {afterStop:0.00} m/s in half a second - the keys have it again");

            // the slide's own dust
            int own = dustStood - dustOwn;
            // Integer division: over 10 sliding frames at least 3 dust cubes are needed, and over
            // 2 frames none.
            if (own < sticking.Count / 3) return Say($"{who}: the slide kicked up {own} cubes of dust over {sticking.Count} frames");
            done.Add($"{item} came in at {intoGather:0.0} m/s, slid {travelled:0.00} m in {length:0.00} s ({own} cubes of dust), running at {afterStop:0.0} m/s within 0.5 s of stopping");
        }

        // standing: what lands does not slide
        using (Yard rig = new(Weapon("stone_shortsword"), startHeightMetres: 5f))
        {
            // SmashAndLand drives no keys, so the body comes down with no horizontal speed.
            SmashAndLand(rig, 120);
            if (rig.Impacts != 1) return Say("FLOOR: the standing smash did not land");
            float landed = rig.Player.Position.X;
            if (rig.Player.Sliding) return Say("a smash made standing slides");
            for (int i = 0; i < 30; i++) rig.Frame(Frame60);
            // After 30 more frames the body may have moved no more than SeekDigMetres.
            if (MathF.Abs(rig.Player.Position.X - landed) * MetresPerVoxel > SeekDigMetres) return Say($"a smash made standing moved {(rig.Player.Position.X - landed) * MetresPerVoxel:0.000} m after its landing");
        }

        // the dial at nought: the ground's own braking alone remains
        if (!Under(With(c => c.AirSmashSlideBrake = 0f), delegate
        {
            using Yard yard = new(Weapon("stone_shortsword"), startHeightMetres: 4f);
            float baseline = -1f;
            int landFrame = -1;
            for (int i = 0; i < 120; i++)
            {
                if (i == 4) yard.Press();
                yard.Frame(Frame60, i is >= 4 and < 70, jump: false, east, null, false, true);
                // With the brake at 0 no frame may enter Sliding at all, before or after the
                // landing.
                if (yard.Player.Sliding) return Say("with airSmashSlideBrake 0 the landing slides");
                if (landFrame < 0 && yard.Impacts == 1) { landFrame = i; baseline = Horizontal(yard.Player.Velocity) * MetresPerVoxel; }
                // Twelve frames after landing the speed must have fallen to a quarter of the
                // landing speed or less. A landing at 6 m/s must be at 1.5 m/s or below.
                if (landFrame >= 0 && i == landFrame + 12)
                {
                    float at = Horizontal(yard.Player.Velocity) * MetresPerVoxel;
                    return at <= 0.25f * baseline || Say($"with airSmashSlideBrake 0 the body still went {at:0.00} m/s 0.2 s after landing at {baseline:0.00} - the ground's own braking");
                }
            }
            // Reached only if no impact came within 120 frames.
            return Say("FLOOR: the unbraked smash never landed");
        })) return false;

        // with airSmashGatherHangs the gather holds its height
        if (!Under(With(c => c.AirSmashGatherHangs = true), delegate
        {
            using Yard rig = new(Weapon("stone_shortsword"), startHeightMetres: 6f);
            List<float> heights = new();
            rig.Press();
            // Frames run until the first impact, or for at most 120, recording the height on each
            // gather frame.
            for (int i = 0; i < 120 && rig.Impacts == 0; i++)
            {
                rig.Frame(Frame60, true);
                if (rig.Player.Smash == SmashPhase.Gather) heights.Add(rig.Player.Position.Y);
            }
            // Fewer than four gather samples are too few to judge whether the height held.
            if (heights.Count < 4) return Say("FLOOR: the hung gather was not seen");
            return heights.Max() - heights.Min() < SeekDigMetres || Say($"with airSmashGatherHangs the gather drifted {(heights.Max() - heights.Min()) * MetresPerVoxel:0.000} m - it hangs");
        })) return false;

        Console.WriteLine("    " + string.Join("; ", done) + "; standing it does not slide; at brake 0 the ground's own braking; airSmashGatherHangs hangs");
        return true;
    }

    /// <summary>A smash fired low meets the ground while it still gathers: one impact,
    /// finished from that gather, its first pose the gather's last.</summary>
    private static bool TheGatherLands()
    {
        // These count whether the gather began from a cut blow or from a wind-up, and both kinds
        // must turn up across the runs.
        int cutBlows = 0, windUps = 0;

        // All of FourWeapons are run, each pressed on the first frame and pressed one frame into
        // the fall.
        foreach ((string item, _) in FourWeapons)
        foreach (bool pressedInFlight in new[] { false, true })
        {
            string who = $"{item}, {(pressedInFlight ? "pressed in the air" : "pressed at the drop")}";
            using Yard yard = new(Weapon(item), startHeightMetres: 1.8f);

            BlowPose? fresh = null, reached = null;
            List<string> walk = new();
            bool passedThroughDive = false;
            SwingCue impactCue = default, gatherCue = default;
            // One frame of falling before the press makes the smash start in the air rather than
            // at the drop.
            if (pressedInFlight) yard.Frame(Frame60);
            yard.Press();

            // The loop stops on the first impact frame, so reached is the impact's first pose.
            // fresh is overwritten on every gather frame, so it is the gather's last pose.
            for (int frame = 0; frame < 90 && reached is null; ++frame)
            {
                yard.Frame(Frame60, true);

                Player player = yard.Player;
                passedThroughDive |= player.Smash == SmashPhase.Dive;
                if (player.Smash != SmashPhase.None)
                    walk.Add($"{player.Smash} {player.SmashProgress:0.000} y{(player.Position.Y - 64) / 2:0.00}");

                if (player.Smash == SmashPhase.Gather)
                {
                    gatherCue = player.Cue;
                    fresh = PoseOf(CharacterState.Of(player));
                }
                if (player.Smash == SmashPhase.Impact)
                {
                    impactCue = player.Cue;
                    reached = PoseOf(CharacterState.Of(player));
                }
            }

            if (fresh is not { } gathered) return Say($"FLOOR: {who}: the low smash never gathered");
            if (reached is not { } impacted)
                return Say($"{who}: the ground came up to the gather and nothing landed - the smash came to nothing");
            // A run that reached the dive started too high to test a landing during the gather, so
            // it fails as a floor case.
            if (passedThroughDive)
                return Say($"FLOOR: {who}: the low smash reached its dive - fire it lower");

            if (yard.Impacts != 1) return Say($"{who}: {yard.Impacts} impacts were latched");

            // the impact's cue is the smash being finished, from the gather it spent at whatever it had got to
            if (impactCue.Entry.Kind != EntryKind.Smash || !(impactCue.Entry.Progress > 0f && impactCue.Entry.Progress < 1f))
                return Say($"{who}: the impact's cue carries {impactCue.Entry.Kind} at {impactCue.Entry.Progress:0.000} - it says how far the gather had got");
            // The impact must carry the same previous entry as the last gather frame.
            if (impactCue.Last != gatherCue.Last)
                return Say($"{who}: the gather was from {gatherCue.Last.Kind}, the impact names {impactCue.Last.Kind} - it finishes from that gather");

            if (gatherCue.Last.Kind == EntryKind.Blow) cutBlows++; else windUps++;

            // PoseApart gives the gap between the gather's last pose and the impact's first. A gap
            // above ImpactSecondsForTheCheck fails.
            float seam = DrawnStruckSelfTest.PoseApart(gathered, impacted).Gap;
            if (seam > ImpactSecondsForTheCheck)
            {
                (string Field, float From, float To)[] apart =
                {
                    ("A", gathered.A, impacted.A), ("Yw", gathered.Yw, impacted.Yw),
                    ("Pitch", gathered.Pitch, impacted.Pitch), ("Twist", gathered.Twist, impacted.Twist),
                    ("Bend", gathered.Bend, impacted.Bend), ("Dip", gathered.DipMetres, impacted.DipMetres),
                    ("Shift", gathered.ShiftMetres, impacted.ShiftMetres),
                    ("StanceL", gathered.StanceLeft, impacted.StanceLeft),
                    ("StanceR", gathered.StanceRight, impacted.StanceRight),
                    ("FreeArm", gathered.FreeArm, impacted.FreeArm),
                    ("Grip", gathered.Grip, impacted.Grip),
                };
                // Only fields that moved by more than 0.02 are listed, so the message names where
                // the jump happened.
                string fields = string.Join(", ", apart
                    .Where(f => MathF.Abs(f.From - f.To) > 0.02f).Select(f => $"{f.Field} {f.From:0.000}->{f.To:0.000}"));
                return Say($"{who}: the impact's first pose is {seam:0.000} from the gather's last " +
                          $"({fields}; the impact's entry at {impactCue.Entry.Progress:0.000}) [{string.Join(" | ", walk)}] " +
                          "- it jumps when the ground comes up to the gather");
            }
        }

        if (cutBlows == 0 || windUps == 0) return Say($"FLOOR: {cutBlows} gathers from a cut blow and {windUps} from a wind-up - both are to be seen");
        Console.WriteLine($"    four sets from 1.8 m, pressed at the drop and in the air: the ground came up to the gather " +
                          $"({cutBlows} from a cut blow, {windUps} from a wind-up), one impact each, finished from the gather as it was drawn");
        return true;
    }
}
