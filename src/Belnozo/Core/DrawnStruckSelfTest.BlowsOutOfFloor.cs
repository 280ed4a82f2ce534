using Belnozo.Rendering;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Belnozo.Core
{
    // ----------------------------------------------------------------------
    //  Drawn struck - the swing poses place the weapon exactly where the
    //  blade volume and the hit test are.
    // ----------------------------------------------------------------------
    public static partial class DrawnStruckSelfTest
    {
        /// <summary>
        /// The wind apex on every one of the 14 swing sets, after whichever blow
        /// actually played: the sample the hit test makes of the swing equals
        /// CharacterRig.FightingPose at the same state. They cannot drift apart,
        /// because both read the one SwingStages.At and the one SwingSets.Shape
        /// (Phase 14, items 29 and 64) - this is the proof the player's blade is
        /// inside the volume before it lands wherever it lands.
        /// </summary>
        static bool SampleDoesNotDependOnTheStart()
        {
            var tuning = CombatTuning.Current;
            float worst = 0f;
            int frames = 0;
            // The wind apex and the chained start it, on ALL FOURTEEN sets
            // (SwingSets.Sets): a blow in a chain is struck from where its
            // predecessor left off (CharacterState.SwingFrom), so the
            // sample is taken from both carries (item 29, the settings push).
            foreach (var entry in EveryBlow())
            {
                var set = entry.set;
                int blow = entry.blow;
                var kit = KitFor(set);
                int chainLength = SwingContact.BlowCount(set);
                float windAt = SwingContact.WindFraction(set, blow);
                // The SAME carry the player's blade uses (RealChain.CarryFor):
                // the wind of the predecessor (item 48), never its END - the
                // ending leaves the shape at a different time.
                var fromPrior = new BlowEntry(EntryKind.Blow, set,
                    (blow + chainLength - 1) % chainLength, 1f, SheathSlot.None, 0f, 0f);
                foreach (bool airborne in new[] { false, true })
                    foreach (float walk in new[] { 0f, 0.8f })
                        foreach (BlowEntry? from in new BlowEntry?[] { null, fromPrior })
                        {
                            // Each sample is compared across both carries (from rest and chained
                            // from the previous blow), standing and aloft, still and walking, so
                            // every combination must agree with the rig.
                            var blade = new EntityManager.PlayerBlade(
                                CueFor(set, blow, airborne, from),
                                new BodyContext(walk, airborne, false, null),
                                tuning);
                            for (int i = 0; i <= 40; i++)
                            {
                                // Samples run from the wind apex to the end of the blow in 41 even
                                // steps; for a wind fraction of 0.4, step 20 lands at 0.4 + 0.6 *
                                // 20 / 40 = 0.7.
                                float at = windAt + (1f - windAt) * i / 40f;
                                var s = blade.At(at);
                                var state = StateOf(kit, set, blow, at, walk, airborne, from);
                                var pose = CharacterRig.FightingPose(in state, holdingItem: true);
                                // A missing fighting pose is a failure in its own right, since
                                // there would be nothing to measure the hit test's sample against.
                                if (pose is not { } p)
                                    return Fail($"{Name(set, blow)} at {at:0.000}: the rig draws no fighting pose");
                                float gap = PoseGap(in s, in p);
                                worst = MathF.Max(worst, gap);
                                frames++;
                                // The tolerance is float noise only: any real gap means the drawn
                                // blade and the hit-test blade have parted.
                                if (gap > 1e-6f)
                                {
                                    return Fail($"{Name(set, blow)} at {at:0.000} " +
                                        $"({(from.HasValue ? "chained" : "from the carry")}, {(airborne ? "aloft" : "standing")}, walk {walk}): " +
                                        $"the hit test's sample is {gap:0.000000} from the rig's " +
                                        $"(A {s.A:0.0000} / {p.A:0.0000}, Yw {s.Yw:0.0000} / {p.Yw:0.0000}, shift {s.ShiftMetres:0.0000} / {p.ShiftMetres:0.0000})");
                                }
                            }
                        }
            }
            Console.WriteLine($"    {frames} samples of the 14 blows, from the wind apex on, from the carry and chained, standing and aloft, still and walking: worst gap {worst:0.0e+0}");
            // Returning false when no sample ran stops an empty set list from passing quietly.
            return frames > 0;
        }

        // ------------------------------------------------------------------
        //  The blade surface draws where the hit test says - the collider is
        //  the blade's Minkowski sum with the cross-section (CollisionSelfTest
        //  .BladeAndCollider), so the collider cannot reach what is not drawn.
        //  The bug was one metre: the body is drawn with the displacement and
        //  the weapon was not.
        // ------------------------------------------------------------------
        static bool OriginIsTheDrawnDisplacement()
        {
            var kit = KitFor(SwingSet.Sword1H);
            CharacterRig.RigMatrices Drawn(CharacterState state, CharacterRig.Pose pose) =>
                kit.Rig.Matrices(state, pose, kit.Equipment, holdingItem: true, kit.InHand, null);
            var held = kit.InHand.Frame.LocalPivot;
            // The probes include points off the pivot and at the joints, so a rotation about the
            // wrong centre would show up as a gap that varies from probe to probe.
            var probes = new[]
            {
                held,
                held + new Vector3(3f, 10f, 2f),
                ModelLibrary.HandRight,
                ModelLibrary.HandLeft,
                ModelLibrary.HipLeft,
                ModelLibrary.ShoulderRight,
            };
            float worst = 0f;
            int checks = 0;
            foreach (float facing in new[] { Facing, -1.2f, 2.5f })
                foreach (float turn in new[] { 0.5f, 0f, -0.4f })
                    foreach (float shift in new[] { 0.245f, 0.07f, -0.05f })
                    {
                        var state = new CharacterState(Vector3.Zero, facing, 0.04f, 0.9f, 0f, false, 0f,
                            SwingStyle.Stab, 0f, false, null, 0f, 0f, 0f, false, 0f, 0f,
                            RidePose.None, 0f, 0f, default, 0f, 0f, SheathSlot.None, false, 0f, 1f, false, 0f,
                            Repose.Standing, 0f, default, false, default, false, 1f, false);
                        var pose = new CharacterRig.Pose { WaistTwist = 0.25f, WaistBend = 0.30f, WaistSide = 0.1f, Turn = turn };
                        var still = Drawn(state, pose);
                        var posed = Drawn(state, new CharacterRig.Pose
                        {
                            WaistTwist = pose.WaistTwist, WaistBend = pose.WaistBend, WaistSide = pose.WaistSide,
                            Turn = turn, Shift = WorldScale.ToVoxels(shift),
                        });
                        // The facing unit vector lies in the XZ plane, with angle 0 pointing along
                        // +X.
                        var unit = new Vector3(MathF.Cos(facing), 0f, MathF.Sin(facing));
                        var origin = EntityManager.SwingOrigin(Vector3.Zero, unit, shift);
                        // The weapon is checked alongside the body parts because it is the one
                        // that must carry the same displacement as the body it is held by.
                        foreach (var (part, still4, posed4) in new[]
                        {
                            ("body", still.Body, posed.Body),
                            ("left leg", still.LegLeft, posed.LegLeft),
                            ("right leg", still.LegRight, posed.LegRight),
                            ("left arm", still.ArmLeft, posed.ArmLeft),
                            ("right arm", still.ArmRight, posed.ArmRight),
                            ("weapon", still.Weapon!.Value, posed.Weapon!.Value),
                        })
                            foreach (var p in probes)
                            {
                                // Under a pure shift, every point of every part should move by the
                                // same vector, so the per-probe difference must equal the hit
                                // test's origin offset whatever the pose.
                                var gap = Vector3.Transform(p, posed4) - Vector3.Transform(p, still4);
                                float error = Vector3.Distance(gap, origin);
                                worst = MathF.Max(worst, error);
                                checks++;
                                // The tolerance is 1e-3 voxel, loose enough for matrix rounding
                                // yet far below the one-metre displacement this test guards
                                // against.
                                if (error > 1e-3f)
                                    return Fail($"facing {facing}, turn {turn}, shift {shift} m: the {part} is drawn {gap} further on, the hit test's origin moved {origin}");
                            }
                    }
            Console.WriteLine($"    {checks} drawn parts (turns 0.5, 0 and -0.4; facings 0.7, -1.2 and 2.5): worst gap to the hit test's origin {worst:0.0e+0} voxel");
            return true;
        }

        static Kit KitOfItem(ItemDefinition weapon)
        {
            // The rig is built once and shared by every kit, because building it is costly and its
            // state does not depend on the weapon.
            _rig ??= RigGolden.NewRig();
            var equipment = new Equipment();
            equipment.Equip(weapon);
            var frame = HeadlessModels.Weapon(weapon).Frame;
            var inHand = new CharacterRig.WeaponInHand(
                frame,
                RangedHold.ItemScaleFor(weapon),
                CharacterRig.RestStyleFor(weapon),
                false, 0f, false, null);
            return new Kit(_rig, equipment, weapon, inHand, weapon.Archetype);
        }

        /// <summary>
        /// A floor weapon of the given item: its kit, its swing set (the item's
        /// own unless one is given) and its drawn half-length.
        /// </summary>
        static FloorWeapon FloorWeaponOf(ItemDefinition item, SwingSet? set = null)
        {
            var kit = KitOfItem(item);
            float length = CharacterRig.DrawnLength(kit.InHand.Frame, kit.InHand.ItemScale, kit.InHand.Style) / 2f;
            return new FloorWeapon(item.Id, item, kit,
                set ?? SwingSets.Of(item), length);
        }

        /// <summary>
        /// Every weapon the THROWABLE catalog's chains use, each with the kit
        /// and frame its swing is drawn with and its half-length in whole
        /// metres - the whole chain-reference set, then the longest
        /// full-length one in the catalog. Never a ranged weapon: none is in
        /// a chain, and the carried/ready roles are the other tests' business.
        /// </summary>
        static List<FloorWeapon> FloorWeapons()
        {
            // The catalog is loaded only once; later calls return the same cached list.
            if (_floorWeapons != null) return _floorWeapons;
            var database = new ItemDatabase(Paths.Items, seedDerived: true);
            database.Load();
            FloorWeapon longest = null;
            foreach (var item in database.Weapons)
            {
                // Ranged weapons are skipped, so they can never count as the longest.
                if (Archetypes.IsRanged(item.Archetype)) continue;
                var w = FloorWeaponOf(item);
                if (longest == null || w.LengthMetres > longest.LengthMetres) longest = w;
            }
            var list = ReferenceIds.Select(id => FloorWeaponOf(Reference(id))).ToList();
            // The longest full-length weapon in the catalog on top of the references.
            if (list.All(w => w.Id != longest.Id)) list.Add(longest);
            // The pairs on a floor set: their table path is behind Phase 14 item 63,
            // and each is struck with both blades (SwingSets.BothHands) - the arena
            // measures the shapes the floor swings.
            list.Add(list.First(w => w.Id == DaggerId && w.Set == SwingSet.Dagger) with { Set = SwingSet.DualDaggers });
            list.Add(list.First(w => w.Id == HatchetId && w.Set == SwingSet.Axe1H) with { Set = SwingSet.DualAxes });
            return _floorWeapons = list;
        }

        /// <summary>The drawn height of the weapon's filled tip, in metres.</summary>
        static float TipHeight(Kit kit, CharacterRig.RigMatrices m)
        {
            var f = kit.InHand.Frame;
            // The tip keeps the pivot's X and Z and takes the top of the filled box on Y, the
            // spine, so it is the end of the blade along its own axis.
            var tip = new Vector3(f.LocalPivot.X, f.FilledHigh.Y, f.LocalPivot.Z);
            // The weapon-space point is transformed and then offset by WeaponOrigin; the division
            // by two converts the drawn height into metres, the same scale PrintExtents uses.
            return (Vector3.Transform(tip, m.Weapon!.Value) + m.WeaponOrigin).Y / 2f;
        }

        /// <summary>The lowest any of the weapon's eight corners of its filled box is drawn - the corner is what the aligned collision box covers, which can sit below the centreline of its own object (PhysicsWorld.IsStaticSolid).</summary>
        static float LowestCorner(Kit kit, CharacterRig.RigMatrices m)
        {
            var f = kit.InHand.Frame;
            float lowest = float.MaxValue;
            foreach (float x in new[] { f.FilledLow.X, f.FilledHigh.X })
                foreach (float y in new[] { f.FilledLow.Y, f.FilledHigh.Y })
                    foreach (float z in new[] { f.FilledLow.Z, f.FilledHigh.Z })
                        lowest = MathF.Min(lowest,
                            (Vector3.Transform(new Vector3(x, y, z), m.Weapon!.Value) + m.WeaponOrigin).Y / 2f);
            return lowest;
        }

        /// <summary>
        /// Per floor weapon: the extent of its filled box from its pivot, in
        /// metres.
        /// </summary>
        static void PrintExtents()
        {
            foreach (var w in FloorWeapons())
            {
                var f = w.Kit.InHand.Frame;
                // The factor is scale times item scale halved, giving metres from frame units, the
                // same halving the height helpers apply.
                float factor = f.Scale * w.Kit.InHand.ItemScale / 2f;
                var low = (f.FilledLow - f.LocalPivot) * factor;
                var high = (f.FilledHigh - f.LocalPivot) * factor;
                Console.WriteLine($"    (extent of {w.Id} from its pivot, metres: x {low.X:0.00}..{high.X:0.00}, y (the spine) {low.Y:0.00}..{high.Y:0.00}, z {low.Z:0.00}..{high.Z:0.00})");
            }
        }

        /// <summary>The lowest any corner of the weapon's head box is drawn - float.MaxValue for a weapon without a head box</summary>
        static float LowestHeadCorner(Kit kit, CharacterRig.RigMatrices m)
        {
            var f = kit.InHand.Frame;
            // A weapon without both head bounds returns float.MaxValue, so it can never be the
            // lowest when minima are taken.
            if (f.HeadLow is not { } lo || f.HeadHigh is not { } hi) return float.MaxValue;
            float lowest = float.MaxValue;
            foreach (float x in new[] { lo.X, hi.X })
                foreach (float y in new[] { lo.Y, hi.Y })
                    foreach (float z in new[] { lo.Z, hi.Z })
                        lowest = MathF.Min(lowest,
                            (Vector3.Transform(new Vector3(x, y, z), m.Weapon!.Value) + m.WeaponOrigin).Y / 2f);
            return lowest;
        }

        /// <summary>The height the weapon's grip holds it at - the same draw decision the matrix makes</summary>
        static float HandHeight(Kit kit, CharacterRig.RigMatrices m)
        {
            var f = kit.InHand.Frame;
            float factor = f.Scale * kit.InHand.ItemScale;
            float grip = CharacterRig.GripOffset(kit.InHand.Style, f, kit.InHand.ItemScale);
            // The grip offset is in drawn units, so it is divided by the frame and item scale to
            // bring it back into frame-local coordinates before it is added to the pivot.
            var held = new Vector3(f.LocalPivot.X, f.LocalPivot.Y + grip / factor, f.LocalPivot.Z);
            return (Vector3.Transform(held, m.Weapon!.Value) + m.WeaponOrigin).Y / 2f;
        }

        /// <summary>
        /// The guard sweep's own bite (SmashBiteMetres) - pushed far out of
        /// range, so the keys alone are measured, under the one contract the
        /// keys are raised for (CombatTuning.SetFloorClearance). The whole
        /// sweep is one pass: the keys are the only thing left to hold the
        /// pommel off the floor.
        /// </summary>
        static CombatConfig GuardOff() => With(c => { c.FloorClearanceMetres = -100f; c.SmashBiteMetres = 100f; });

        /// <summary>The cue of a blow in a chain of the given length, struck from the carry or chained from the blow before it.</summary>
        static SwingCue BlowCueAt(SwingSet set, int blow, int length, int? from)
        {
            // A chained cue carries the previous blow at full weight 1; a cue from rest carries a
            // default entry and weight 0.
            var prior = from is { } previous
                ? new BlowEntry(EntryKind.Blow, set, previous, 1f, SheathSlot.None, 0f, 0f)
                : default;
            return new SwingCue(true, set, blow, prior, from.HasValue ? 1f : 0f, default, 0f, 0f,
                default(SmashPhase), 0f, 1f, false, 0f, length, null, null, null);
        }

        /// <summary>The chain lengths a set is struck in - two-handed sets never chain four.</summary>
        static int[] ChainLengthsOf(SwingSet set) =>
            SwingSets.TwoHanded(set) ? new[] { 3, 2 } : new[] { 4, 3, 2 };

        static CharacterState BlowStateAt(FloorWeapon w, int blow, int length, int? from, float walk, float progress)
        {
            // Sets struck with both hands sheathe on the back and all others at the hip, so the
            // state matches what the floor swing draws.
            var sheath = SwingSets.BothHands(w.Set) ? SheathSlot.Back : SheathSlot.Hip;
            return new CharacterState(Vector3.Zero, Facing, 0f, 0.9f, walk, true, progress,
                SwingSets.ContactClass(w.Set, blow), 0f, false, w.Kit.Held, 0f, 0f, 0f, false, 0f, 0f,
                RidePose.None, 0f, 0f, default, 0f, 0f, sheath, false, 0f, 1f, false, 0f,
                Repose.Standing, 0f, BlowCueAt(w.Set, blow, length, from), false, default, false, 1f, false);
        }

        static (float, string, int) LowestInBlows(FloorWeapon w, CombatConfig tuning, int steps = 240) =>
            LowestInBlows(w, tuning, out _, steps);

        /// <summary>
        /// The lowest the weapon's tip is drawn through every blow of every
        /// chain length, chained and from the carry, standing and walking -
        /// with the lowest tip per blow, and the lowest box corner overall and
        /// per blow on the side.
        /// </summary>
        static (float, string, int) LowestInBlows(FloorWeapon w, CombatConfig tuning,
            out Dictionary<int, (float Tip, string Label)> perBlow, int steps = 240)
        {
            float lowest = float.MaxValue;
            string label = "";
            int frames = 0;
            perBlow = new Dictionary<int, (float Tip, string Label)>();
            // The corner statistics live in shared fields and are reset on every call, so what
            // they hold afterwards describes only the weapon last measured; the callers print them
            // immediately for that reason.
            _cornerByBlow.Clear();
            _lowestCorner = float.MaxValue;
            foreach (int length in ChainLengthsOf(w.Set))
                foreach (bool chained in new[] { false, true })
                    foreach (float walk in new[] { 0f, 1f })
                        for (int step = 0; step < length; step++)
                        {
                            int blow = SwingSets.BlowAt(w.Set, step, length);
                            // In a chained run, each step is struck from the blow one step earlier
                            // in the same chain, wrapping around so the first step follows the
                            // last.
                            int? from = chained ? SwingSets.BlowAt(w.Set, (step + length - 1) % length, length) : null;
                            for (int i = 0; i <= steps; i++)
                            {
                                // With the default 240 steps, progress covers 0 to 1 inclusive in
                                // 241 samples per blow.
                                float progress = (float)i / steps;
                                var state = BlowStateAt(w, blow, length, from, walk, progress);
                                // The draw runs under the given tuning, so the guard-off
                                // configuration applies only inside this call.
                                var m = Under(tuning, () => Draw(w.Kit, state));
                                float tip = TipHeight(w.Kit, m);
                                float corner = LowestCorner(w.Kit, m);
                                if (corner < _lowestCorner) _lowestCorner = corner;
                                if (!_cornerByBlow.TryGetValue(blow, out float known) || corner < known)
                                    _cornerByBlow[blow] = corner;
                                frames++;
                                if (!perBlow.TryGetValue(blow, out var best) || tip < best.Tip)
                                    perBlow[blow] = (tip, $"of {length}, {(chained ? "chained" : "from the carry")}, walking {walk:0}, at {progress:0.000}");
                                if (tip < lowest)
                                {
                                    lowest = tip;
                                    label = $"{Name(w.Set, blow)} of {length}, {(chained ? "chained" : "from the carry")}, walking {walk:0}, at {progress:0.000}";
                                }
                            }
                        }
            return (lowest, label, frames);
        }

        static bool BlowsStayOutOfTheFloor()
        {
            var tuning = CombatTuning.Current;
            int frames = 0;
            float lowest = float.MaxValue;
            foreach (var w in FloorWeapons())
            {
                var (tip, label, count) = LowestInBlows(w, tuning);
                frames += count;
                lowest = MathF.Min(lowest, tip);
                Console.WriteLine($"    {w.Id} ({w.Set}, {w.LengthMetres:0.00} m): lowest tip {tip:0.000} m ({label}); lowest corner of the weapon's box {_lowestCorner:0.000} m");
                // A tip up to 5 mm below zero is still accepted as floor contact within drawing
                // tolerance.
                if (tip < -0.005f)
                    return Fail($"{w.Id}: in {label} the tip is {tip:0.000} m - {-tip:0.000} m into the floor");
            }
            // Every set must have at least one measured weapon, or its blows would pass this check
            // with nothing measured.
            foreach (var set in Sets)
                if (!FloorWeapons().Any(w => w.Set == set))
                    return Fail($"FLOOR: no weapon of the {set} set is measured here - its blows are held off the floor on nothing");
            Console.WriteLine($"    {frames} frames through every blow of every chain length, chained and from the carry, standing and walking: the lowest tip anywhere is {lowest:0.000} m");
            return true;
        }

        static bool TablesAloneStayOutOfTheFloor()
        {
            var guardOff = GuardOff();
            int frames = 0;
            string failure = "";
            foreach (var w in FloorWeapons().Where(r => ReferenceIds.Contains(r.Id)))
            {
                var (tip, label, count) = LowestInBlows(w, guardOff, out var perBlow);
                frames += count;
                Console.WriteLine($"    {w.Id} ({w.Set}, {w.LengthMetres:0.00} m): with the guard removed the lowest tip is {tip:0.000} m ({label})");
                Console.WriteLine("      by blow: " + string.Join("; ", perBlow.OrderBy(b => b.Key).Select(b =>
                    $"{SwingContact.BlowName(w.Set, b.Key)} {b.Value.Tip:0.000} (box corner {_cornerByBlow.GetValueOrDefault(b.Key):0.00}; {b.Value.Label})")));
                // Only the first failing weapon is recorded, but the loop goes on so every
                // reference still prints its per-blow margins.
                if (tip < TablesAlone && failure.Length == 0)
                    failure = $"{w.Id}: with the guard removed the table alone puts the tip {tip:0.000} m ({label}) - under the {TablesAlone:0.00} m the retuned keys keep it above";
            }
            if (failure.Length > 0) return Fail(failure);
            Console.WriteLine($"    {frames} frames with the guard removed (floorClearanceMetres -100): the retuned keys alone keep all five reference weapons above {TablesAlone:0.00} m in a blow");
            return true;
        }

        /// <summary>The least height of the weapon's tip over each case's floor, with the case it is found in and the number of cases.</summary>
        static (float, string, int) LeastMargin(FloorWeapon w, IEnumerable<FloorCase> cases, CombatConfig tuning)
        {
            float least = float.MaxValue;
            string label = "";
            int count = 0;
            foreach (var c in cases)
            {
                // The margin is measured against the case's own floor, so cases over raised or
                // lowered ground compare fairly.
                float margin = Under(tuning, () => TipHeight(w.Kit, Draw(w.Kit, c.State))) - c.Floor;
                count++;
                if (margin < least)
                {
                    least = margin;
                    label = c.Label;
                }
            }
            return (least, label, count);
        }

        /// <summary>
        /// The lead out of every blow back to the carry - the guard cut at any
        /// point of the blow, or the blow run out to its end - sampled over the
        /// whole lead, standing and walking, over a level floor.
        /// </summary>
        static IEnumerable<FloorCase> LeadOutCases(FloorWeapon w, CombatConfig tuning)
        {
            float ranOut = LeadSecondsOf(w.Set, tuning);
            foreach (float walk in new[] { 0f, 1f })
                for (int blow = 0; blow < SwingContact.BlowCount(w.Set); blow++)
                    foreach (float progress in new[] { 0.3f, 0.5f, 0.7f, 0.85f, 1f })
                        foreach (bool cut in new[] { false, true })
                        {
                            // A run-out lead only starts from the end of the blow, while a guard
                            // cut can start at any sampled point of it.
                            if (!cut && progress < 1f) continue;
                            float seconds = cut ? tuning.SwingCutLeadSeconds : ranOut;
                            for (int i = 0; i <= 12; i++)
                            {
                                // Each lead is sampled at 13 even ages; for a 0.24 s lead these
                                // are 0, 0.02 up to 0.24 s.
                                float age = seconds * i / 12f;
                                var state = IdleOf(w.Kit, w.Set, LeadCue(w.Set, blow, progress, age, seconds, 1f), cut ? 1f : 0f, walk);
                                // The floor of every lead-out case is level at zero.
                                yield return new FloorCase($"{(cut ? "guard cut" : "ran out")} {Name(w.Set, blow)} at {progress:0.00}, walking {walk:0}, lead age {age:0.000}", state, 0f);
                            }
                        }
        }
    }
}
