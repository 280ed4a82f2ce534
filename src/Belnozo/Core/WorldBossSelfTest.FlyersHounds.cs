/*
 * Runs four self-tests for the world boss fight, each driving a WorldBossFight in 1/60 s ticks
 * with scripted SkyFrame or IsleFrame input, reading its Events and clearing them after every
 * tick. The flyer test fires at the nearest live flyer and checks that hits match rounds and knock
 * flyers along the round's path. The head test checks how WorldBossFrame binds cells to each
 * face's head, then watches a throw, a sweep beam and a stun. The hound tests check that hounds
 * are spat near a mouth and land legally on the deck up to the card's limit, and that the hound
 * blueprint and the game source are wired as expected; each failure is reported through Say and
 * its result returned.
 */
using System;
using System.Linq;
using System.Numerics;
using Silk.NET.Input;
using Belnozo.Core.WorldBoss;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class WorldBossSelfTest
{
    private sealed partial class Patch
    {
        /// <summary>
        /// Holds the plane 26 m above the arena middle for up to 90 s (5400 ticks), stopping once
        /// two flyers have burst.
        /// </summary>
        internal bool FlyersHitWhereTheVictimsRound()
        {
            var fight = new WorldBossFight(Sturdy(boss), wing, arena, seed: 8);
            Vector3 plane = arena.Middle + new Vector3(0, WorldScale.ToVoxels(26f), 0);
            int strikes = 0, bursts = 0, matched = 0, contacts = 0;

            for (int i = 0; i < 90 * 60 && bursts < 2; i++)
            {
                // Targets the live flyer nearest the plane; with none left, the aim point is one
                // unit above the plane and the frame's fourth argument is false.
                WorldBossFight.Flyer? flyer = fight.Flyers.Where(f => !f.Dead).OrderBy(f => Vector3.Distance(f.Position, plane)).FirstOrDefault();
                Vector3 victim = flyer?.Position ?? plane + Vector3.UnitY;
                // Only the keys of this snapshot are used below, so a flyer that first appears
                // during this tick is never counted as struck.
                var before = fight.Flyers.ToDictionary(f => f, f => f.Velocity);
                int rounds = fight.RoundsOnFlyer;
                fight.Tick(1f / 60f, new SkyFrame(plane, Vector3.Zero, Vector3.UnitX, flyer != null, victim, plane, plane, true), IsleFrame.None);
                var hits = fight.Events.Where(e => e.Kind == FightEventKind.FlyerHit).ToList();
                strikes += hits.Count;
                bursts += fight.Events.Count(e => e.Kind == FightEventKind.FlyerDie);
                // Every round that lands on a flyer must raise exactly one FlyerHit event in the
                // same tick, or the test stops at that tick.
                if (fight.RoundsOnFlyer - rounds != hits.Count)
                    return Say($"    {fight.RoundsOnFlyer - rounds} rounds into flyers in a frame, {hits.Count} strikes");

                // A flyer is counted each tick its Flash is above 0.1, so one whose Flash stays
                // high across several ticks adds several contacts.
                foreach (WorldBossFight.Flyer struck in fight.Flyers.Where(f => f.Flash > 0.1f && before.ContainsKey(f)))
                {
                    contacts++;
                    // A contact matches when its Knock, projected on the unit direction from the
                    // plane out to the flyer, exceeds half of FlyerKnock. The length test skips a
                    // flyer sitting on the plane, where Normalize of a zero vector would give NaN.
                    Vector3 away = struck.Position - plane;
                    if (away.LengthSquared() > 1e-4f &&
                        Vector3.Dot(struck.Knock, Vector3.Normalize(away)) > WorldBossFight.FlyerKnock * 0.5f) matched++;
                }
                fight.ClearEvents();
            }

            // Requiring at least one strike and one burst stops a run where nothing was hit from
            // passing on zero contacts.
            if (bursts == 0 || strikes == 0) return Say($"    {strikes} strikes, {bursts} burst");
            // At least half of the contacts must match: 3 of 6 passes because 6 >= 6, while 2 of 5
            // fails because 4 < 5.
            return matched * 2 >= contacts || Say($"    {matched} of {contacts} struck flyers knocked the way the round was going");
        }

        internal bool HeadsBindPerFaceAndTurnApart()
        {
            // First checks the static head binding, then a 30 s fight for the throw and the beam,
            // then a stunned fight at the island.
            var frame = new WorldBossFrame(boss, heads: true);

            // Cells and heads, every one accounted for. A head took a whole face's cells or it is empty, as must
            // the heart. Nothing of a limb may lie in one: that cell would hang in the air as its head turns.
            var limbs = TentacleChain.Chains(boss).SelectMany(c => c.Links).SelectMany(l => l.Cells)
                .Select(c => (c.X, c.Y, c.S)).ToHashSet();
            // The limb set holds the (X, Y, S) of every cell in every link of every tentacle
            // chain; a head cell that is also in it fails the test.
            if (frame.HeadCells.Keys.Any(limbs.Contains)) return Say("    a head took a limb's cells");
            // Four pivots are expected, and the last one, index 3, belongs to the heart and must
            // be null.
            if (frame.HeadPivots.Count != 4 || frame.HeadPivots[3] != null)
                return Say("    its heart has a head (or the weak points are not four)");

            // The search radius grows with detail: at detail 2 a lit cell must lie within 28 of
            // the face's mark.
            float reach = 14f * boss.Detail;
            foreach (int face in frame.Faces)
            {
                if (frame.HeadPivots[face] is not Vector3 neck) return Say($"    face {face} has no neck");
                Vector3 mouth = frame.WeakPoints[face];

                int count = frame.HeadCells.Count(p => p.Value == face);
                MobMarkData mark = boss.WeakPoints[face];
                int detail = boss.Detail;
                // Lit cells near the mark must fall inside the reach sphere and inside a box
                // scaled by detail: at most 11 either way in X, from 7 below to 16 above in Y, and
                // from 23 below to 3 above in S.
                var lit = boss.Cells.Where(c => WorldBossRig.Lit(c.Material) &&
                          (c.X - mark.X) * (c.X - mark.X) + (c.Y - mark.Y) * (c.Y - mark.Y) + (c.S - mark.S) * (c.S - mark.S) < reach * reach &&
                          Math.Abs(c.X - mark.X) <= 11 * detail && c.Y - mark.Y <= 16 * detail && mark.Y - c.Y <= 7 * detail &&
                          c.S - mark.S <= 3 * detail && mark.S - c.S <= 23 * detail).ToList();
                // A cell is stray when no head owns it or another face's head does.
                int stray         = lit.Count(c => !frame.HeadCells.TryGetValue((c.X, c.Y, c.S), out int owner) || owner != face);
                // Setting BW_HEADPROBE to any value prints each stray cell and a summary per face;
                // the checks below run either way.
                if (Environment.GetEnvironmentVariable("BW_HEADPROBE") is not null)
                    foreach (MobCellData c in lit.Where(c => !frame.HeadCells.TryGetValue((c.X, c.Y, c.S), out int o) || o != face))
                        Console.WriteLine($"    probe: face {face} lit cell outside its head at ({c.X},{c.Y},{c.S}) {c.Material}, the mouth at ({mark.X},{mark.Y},{mark.S}), head of {(frame.HeadCells.TryGetValue((c.X,c.Y,c.S), out int o) ? o : -1)}");
                if (Environment.GetEnvironmentVariable("BW_HEADPROBE") is not null)
                    Console.WriteLine($"    probe: face {face}: {count} cells, neck {neck.X - mouth.X:0} along, {neck.Y - mouth.Y:0} up, {neck.Z - mouth.Z:0} across from the mouth; {stray} of {lit.Count} lit cells outside it");
                if (count < 1500) return Say($"    face {face}'s head is {count} cells");
                // The neck must sit at least 4 times detail lower in X than the mouth: at detail 2
                // with the mouth at X 100, the neck must be below 92.
                if (neck.X >= mouth.X - 4f * boss.Detail) return Say($"    face {face}'s neck stands {neck.X - mouth.X:0.0} units along from its mouth - not behind it");
                if (stray > 0) return Say($"    {stray} lit cells of face {face} are not in its head - they would hang in the air as it turns");
            }

            // Runs without a wing, with seed 21, and with the plane held still 150 m along
            // negative Z from the middle and 26 m up.
            var fight = new WorldBossFight(Sturdy(boss), null, arena, seed: 21);
            Vector3 ahead = arena.Middle + new Vector3(0, WorldScale.ToVoxels(26f),
                                                          WorldScale.ToVoxels(-150f));
            var steady = new SkyFrame(ahead, Vector3.Zero, Vector3.UnitX, false, ahead, ahead, ahead, true);
            int   thrower = -1;
            var   most = new float[4];
            float redHandSince = -1f;
            bool beamRose = false, headLeaned = false;

            for (int i = 0; i < 30 * 60; i++)
            {
                fight.Tick(1f / 60f, steady, IsleFrame.None);
                // The face whose current weak point is nearest the first Throw's position counts
                // as the thrower, and the clock then opens a half-second window.
                if (thrower < 0)
                {
                    FightEvent made = fight.Events.FirstOrDefault(e => e.Kind == FightEventKind.Throw);
                    if (made.Kind == FightEventKind.Throw)
                    {
                        thrower       = fight.Frame.Faces.MinBy(f => Vector3.Distance(fight.WeakAt(f), made.At));
                        redHandSince = fight.Clock;
                    }
                }
                // Within that window each face keeps its largest distance between WeakAt and its
                // rest weak point mapped through the pose, divided by the pose's scale.
                if (thrower >= 0 && fight.Clock - redHandSince < 0.5f)
                    foreach (int f in fight.Frame.Faces)
                        most[f] = MathF.Max(most[f], Vector3.Distance(fight.WeakAt(f), fight.Pose.World(fight.Frame.WeakPoints[f])) / fight.Pose.Scale);

                // A burning sweep beam sets headLeaned, which is used only to show that some beam
                // burned; beamRose needs that beam's face to lean more than 0.9.
                foreach (WorldBossFight.Beam beam in fight.Beams.Where(b => b.Burning && b.Kind == WorldBossFight.BeamKind.Sweep))
                {
                    beamRose |= fight.HeadLean(beam.Face) > 0.9f;
                    headLeaned = true;
                }
                fight.ClearEvents();
            }
            if (thrower < 0) return Say("    nothing was thrown in thirty seconds");
            // The thrower has to beat the largest movement of the other three faces and also reach
            // at least 4 times detail.
            float besthow = fight.Frame.Faces.Where(f => f != thrower).Max(f => most[f]);
            if (Environment.GetEnvironmentVariable("BW_HEADPROBE") is not null)
                Console.WriteLine($"    probe: face {thrower} threw: its weak point {most[thrower]:0.0} cells from rest, the others {besthow:0.0} at most");
            if (most[thrower] < 4f * boss.Detail || most[thrower] <= besthow)
                return Say($"    the throwing head moved {most[thrower]:0.0} cells, the others {besthow:0.0}");
            if (!headLeaned)  return Say("    no beam burned in thirty seconds");
            if (!beamRose)    return Say("    the beaming head never leaned all the way into its beam");

            // Stunned, every head lies back at its rest.
            WorldBossFight? atIsle = AtTheIsle(boss, null, arena);
            // AtTheIsle yields null when the fight never reaches the island.
            if (atIsle is null) return Say("    never reached the island");
            atIsle.SkipToFall();
            var feetUp = new IsleFrame(arena.Middle + new Vector3(0, WorldScale.ToVoxels(4f), 0),
                                       false, true, 0);
            // Ticks for up to 12 s with the captain 4 m above the middle until the stun opens,
            // then for 2 s more (120 ticks) before the heads are measured.
            for (int i = 0; i < 60 * 12 && !atIsle.StunOpen; i++)
            {
                atIsle.Tick(1f / 60f, SkyFrame.None, feetUp);
                atIsle.ClearEvents();
            }
            for (int i = 0; i < 120; i++)
            {
                atIsle.Tick(1f / 60f, SkyFrame.None, feetUp);
                atIsle.ClearEvents();
            }
            if (!atIsle.StunOpen) return Say("    it never lay stunned");
            foreach (int face in atIsle.Frame.Faces)
            {
                // Each rest weak point turned by its HeadTurn must stay within half a detail of
                // where it started.
                var turned = Vector3.Transform(atIsle.Frame.WeakPoints[face], atIsle.HeadTurn(face));
                float moved = Vector3.Distance(turned, atIsle.Frame.WeakPoints[face]);
                if (moved > 0.5f * boss.Detail)
                    return Say($"    lying stunned, face {face} stands {moved:0.0} cells from its rest");
            }

            return true;
        }

        internal bool HoundsComeOffThePitAndCountToEight()
        {
            // Plays up to 150 s of the island stage with the captain 4 m above the middle and
            // feeds deckFull back as the IsleFrame's count, so every landed hound stays counted as
            // up.
            WorldBossFight? found = AtTheIsle(boss, wing, arena);
            if (found == null) return Say("    never reached the island");
            var fight = found;

            // The card must send hollow_hound and allow at least two at once.
            if (fight.Card.HoundDesign != "hollow_hound" || fight.Card.HoundsAtOnce < 2)
                return Say($"    the card sends '{fight.Card.HoundDesign}', {fight.Card.HoundsAtOnce} at once");

            Vector3 feet = arena.Middle + new Vector3(0, WorldScale.ToVoxels(4f), 0);
            int capacity = fight.Card.HoundsAtOnce;
            int spat = 0, landed = 0, deckFull = 0;
            float spatAt = -1f, fullAt = -1f;

            for (int i = 0; i < 150 * 60 && fight.Stage == FightStage.Isle; i++)
            {
                fight.Tick(1f / 60f, SkyFrame.None, new IsleFrame(feet, false, true, deckFull));
                // No flyer may be up during the island stage.
                if (fight.Flyers.Count > 0) return Say($"    a flyer is up over the island at {fight.Clock:0.0} s");
                foreach (FightEvent e in fight.Events)
                {
                    if (e.Kind == FightEventKind.Spit)
                    {
                        spat++; spatAt = fight.Clock;
                        // Each spit must come within 4 m, through ToVoxels, of the nearest mouth.
                        float nearest = fight.Frame.Faces.Min(f => Vector3.Distance(e.At, fight.Mouth(f)));
                        if (nearest > WorldScale.ToVoxels(4))
                            return Say($"    a hound was spat {nearest / 2f:0} m from any mouth");
                    }
                    if (e.Kind == FightEventKind.HoundLand)
                    {
                        // deckFull only grows in this loop, so fullAt records the first tick the
                        // deck reaches capacity.
                        landed++; deckFull++;
                        if (deckFull > capacity) return Say($"    {deckFull} hounds on a deck that may hold {capacity}");
                        if (deckFull == capacity && fullAt < 0) fullAt = fight.Clock;
                        // A landing must be on bare floor, at least 5 m less half a voxel from the
                        // captain's feet, within 70% of the arena radius and within half a voxel
                        // of floor height.
                        if (fight.GroundAt(e.At.X, e.At.Z) > arena.Floor + 0.5f) return Say("    a hound came down on a pillar");
                        if (WorldBossMath.Flat(e.At, feet) < WorldScale.ToVoxels(5f) - 0.5f)
                            return Say("    a hound came down on the captain");
                        if (WorldBossMath.Flat(e.At, arena.Middle) > arena.Radius * 0.7f)
                            return Say("    a hound came down by the rim");
                        if (MathF.Abs(e.At.Y - arena.Floor) > 0.5f)
                            return Say($"    a hound came down {e.At.Y - arena.Floor:0.0} voxels off the deck");
                    }
                }
                fight.ClearEvents();
            }

            Console.WriteLine($"    ({spat} spat, {landed} landed in two and a half minutes; the deck full at {fullAt:0.0} s, the last spat at {spatAt:0.0} s)");
            if (landed < capacity) return Say($"    only {landed} hounds landed in two and a half minutes");
            if (spat != landed) return Say($"    {spat} spat but {landed} landed");
            // No hound may be spat after the deck filled; the 0.01 s allowance absorbs a spit in
            // the same tick.
            if (spatAt > fullAt + 0.01f) return Say($"    a hound was spat at {spatAt:0.0} s with the deck full since {fullAt:0.0} s");

            // All put down: with the deck empty again the spitting resumes.
            float quietSince = fight.Clock;
            for (int i = 0; i < 40 * 60 && fight.Stage == FightStage.Isle; i++)
            {
                fight.Tick(1f / 60f, SkyFrame.None, new IsleFrame(feet, false, true, 0));
                bool cameBack = fight.Events.Any(e => e.Kind == FightEventKind.Spit);
                fight.ClearEvents();
                if (cameBack) { Console.WriteLine($"    (all put down, the next spat {fight.Clock - quietSince:0.0} s later)"); return true; }
            }
            return Say("    all put down, and none came for forty seconds");
        }

        internal bool HoundIsHoundShaped()
        {
            // Looks up the hound blueprint in the mobs library and checks its seed source, its
            // four legs, its temper, its range, its colours and its cell count.
            MobBlueprint? found = mobs.Find("hollow_hound");
            if (found == null) return Say("    the library holds no Hollow Hound");
            var hound = found;

            if (hound.Source != "WorldBoss/hollow_hound" || !WorldBossSeeds.IsSeed(hound) || hound.IsWorldBoss || hound.IsNpc)
                return Say("    it is seeded as '" + hound.Source + "'");

            if (hound.Joints.Count(j => j.Kind == MobJointKind.Leg) != 4) return Say($"    it has {hound.Joints.Count(j => j.Kind == MobJointKind.Leg)} leg joints");
            if (hound.Nature != MobTemper.Aggressive) return Say($"    it is {hound.Nature}");
            if (hound.AggroRangeMetres < 60f) return Say($"    it notices the captain only within {hound.AggroRangeMetres} m");

            // Crystal cells with S of 24 or more count as eyes, and those below 22 as the ridge;
            // crystal at S 22 or 23 counts as neither.
            int eyes  = hound.Cells.Count(c => c.Material == MobMaterial.Crystal && c.S >= 24);
            int teeth = hound.Cells.Count(c => c.Material == MobMaterial.Bone);
            int ridge = hound.Cells.Count(c => c.Material == MobMaterial.Crystal && c.S < 22);
            int black = hound.Cells.Count(c => c.Material is MobMaterial.HairBlack or MobMaterial.EyeDark);
            // At least 85% of the cells must be black: a 400-cell hound needs 340.
            if (eyes < 2 || teeth < 4 || ridge < 4 || black < hound.Cells.Count * 0.85f)
                return Say($"    eyes {eyes}, jaw {teeth}, ridge {ridge}, black {black} of {hound.Cells.Count}");

            // The hound must have exactly as many cells as the lifted Wolf model.
            MobBlueprint wolf = MobDatabase.LiftDesign(ModelLibrary.Wolf).ToBlueprint("w", new MobBlueprint(), false);
            if (wolf.Cells.Count != hound.Cells.Count) return Say($"    the wolf has {wolf.Cells.Count} cells, the hound {hound.Cells.Count}");

            // The sweep sends a wild hound away and leaves a kept one alone.
            var here  = new System.Numerics.Vector3(0.5f, 100f, 0.5f);
            // A wild hound must be cleared by the sweep, or the kept case below would prove
            // nothing; setting Kept must then make it stay.
            var enemy = new Mob(MobKind.FromBlueprint(hound), here, 1, new System.Random(1));
            if (!WolfPack.Clears(enemy, [], here)) return Say("    the sweep would not send a wild one away - the check proves nothing");
            enemy.Kept = true;
            if (WolfPack.Clears(enemy, [], here)) return Say("    a scene's sweep sends a kept hound away");

            // The game keeps a landed hound, sets it on the captain, counts the hounds up and calls them off.
            string game = ReadSource("Core", "GameWorldBossFight.cs");
            return game.Contains("hound.Kept = true;", StringComparison.Ordinal)
                && game.Contains("case FightEventKind.HoundLand:", StringComparison.Ordinal)
                && game.Contains("_entities.SpawnAt(MobKind.FromBlueprint(print)", StringComparison.Ordinal)
                && game.Contains("hound.Alert();", StringComparison.Ordinal)
                && game.Contains("new IsleFrame(_player.Position, _player.OnGround, _player.IsAlive, HoundsUp(run))", StringComparison.Ordinal)
                && game.Split("CallOffTheHounds(run);", StringSplitOptions.None).Length - 1 >= 2
                || Say("    the game does not stand, set on, count or call off the hounds");
        }
    }
}
