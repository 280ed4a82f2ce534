/*
 * Runs the title screen's self-test: a series of named checks over the scenes the title plans, and
 * it returns how many failed. Each check is a lambda handed to Check, which turns a thrown
 * exception into a failure and prints pass or FAIL. Inside a check, a failing condition is written
 * as `condition || Say(reason)`, so the reason is printed only when the condition is false. Most
 * checks share one plan that the local Plan function builds and prepares on first use. The real
 * game's view of every pinned spot is captured before that first build, so the last check can
 * compare a fresh game after the title against it. Several checks also read Game.cs from the
 * source tree found beside the solution file.
 */
namespace Belnozo.Core;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Silk.NET.OpenGL;

using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Rivers;

/// <summary>
/// Every scene the title's show puts up, on the live content: the order of the show,
/// the seed that brings each scene up, the bridge, the village framed between two
/// mountains, the Gamemaker's spots, their creatures, and a real game left untouched
/// by the title having run.
/// </summary>
public static class TitleWorldSelfTest
{
    /// <summary>
    /// Every framing check in this class passes 70 to VistaFraming.Aim and Project and frames
    /// against a 16:9 screen, except the first check, which also tries square and 7:3 screens.
    /// </summary>
    private const float Fov = 70f, Aspect = 16f / 9f;
    /// <summary>
    /// How far, along X, the last check shifts a spot's pin site when it needs to prove that the
    /// before-and-after comparison can notice a pin at all.
    /// </summary>
    private const int MovedPin = 64;

    /// <summary>
    /// Runs the checks in the order written and returns how many failed, so zero means all passed.
    /// The checks share the lazily built plan, so a check further down sees scenes that an earlier
    /// check prepared. A check that throws counts as one failure, and the checks after it still
    /// run.
    /// </summary>
    public static int Run()
    {
        // Each Check call adds 0 when it passes or 1 when it fails.
        int failures = 0;

        // Tests Aim and Project as a round trip. Aim picks a yaw and pitch that put a world point
        // at a chosen screen fraction, and Project maps the point back. Over random eyes, targets,
        // frame positions and aspects, the two must agree to within a thousandth of the screen on
        // both axes.
        failures += Check("a shot's subject lands where the shot puts it on the screen, at any pitch and any aspect", () =>
        {
            // Random shots over every aspect the game uses: aimed with VistaFraming.Aim,
            // then projected back with VistaFraming.Project.
            var rng = new Random(20260926);
            // The largest error seen on either axis over every sample that was not skipped.
            float worst = 0f;

            // Two thousand iterations; the skipped samples below are not replaced, so fewer than
            // 2000 may be measured.
            for (int i = 0; i < 2000; i++)
            {
                // Eye somewhere within ±500 voxels horizontally, at a height from 60 to 299,
                // because Random.Next excludes its upper bound.
                var eye = new Vector3(
                    rng.Next(-500, 500), rng.Next(60, 300), rng.Next(-500, 500));
                // The target's horizontal offset from the eye, up to ±900 on each axis; the
                // vector's Y component is used as world Z further down.
                var target = new Vector2(rng.Next(-900, 900), rng.Next(-900, 900));

                // Targets closer than 20 voxels horizontally are skipped, because the height below
                // is scaled by this distance and a tiny distance leaves the direction poorly
                // defined.
                if (target.Length() < 20f)
                    continue;

                // Picks an elevation uniformly in ±40 degrees, since (NextDouble − 0.5) × 80 spans
                // −40 to 40, and turns it into a height offset. For example, at 100 voxels out and
                // 40 degrees, tan 40° ≈ 0.839 gives 83.9 voxels up.
                float targetY = target.Length() * MathF.Tan(
                    float.DegreesToRadians(80f * ((float)rng.NextDouble() - 0.5f)));
                // The world point to frame: the eye plus the horizontal offset on X and Z and the
                // height offset on Y.
                var at = eye + new Vector3(target.X, targetY, target.Y);

                // The requested screen position stays between 0.1 and 0.9 on each axis, so the
                // subject is never asked to sit on the screen's edge.
                float frameX = 0.1f + 0.8f * (float)rng.NextDouble();
                float frameY = 0.1f + 0.8f * (float)rng.NextDouble();
                // Cycles through three aspects in turn: square, 16:9 and 7:3.
                float aspect = (i % 3) switch { 0 => 1f, 1 => 16f / 9f, _ => 7f / 3f };

                // Aim returns the yaw and pitch that place the target at (frameX, frameY).
                var (yaw, pitch) = VistaFraming.Aim(eye, at, frameX, frameY, Fov, aspect);

                // Aims that look straight up or down, or past that, are skipped, and only ordinary
                // views are measured.
                if (MathF.Abs(pitch) >= MathF.PI / 2f)
                    continue;

                // Project maps the same world point back to screen fractions from that pose.
                var (sx, sy) = VistaFraming.Project(eye, yaw, pitch, at, Fov, aspect);

                // A NaN from Project is treated here as the point being behind the camera, which
                // fails the check immediately.
                if (float.IsNaN(sx))
                    return Say($"    aimed at ({frameX:F2}, {frameY:F2}) and the target ended up behind the camera");

                // Keeps the worst of both axes, so one bad axis is enough to fail.
                worst = MathF.Max(worst, MathF.Max(
                    MathF.Abs(sx - frameX), MathF.Abs(sy - frameY)));
            }

            // Printed in exponent form, for example 2.4E-006, because a healthy round trip misses
            // by far less than a pixel.
            Console.WriteLine($"    worst miss over 2000 aims: {worst:E1} of a screen");
            // Passes when the worst miss is under 1e-3 of a screen. Say prints its text and
            // returns false, so the `||` fails the check with a reason.
            return worst < 1e-3f || Say($"    a subject landed away from where its shot put it");
        });

        // A real game's view of every pinned spot, taken before the title has built anything.
        var untouched = TitleSpot.All
            .Where(s => s.Pin != null || s.VillageLayout != null)
            .ToDictionary(s => s.Id, s => RealView(s, Fresh(s.Seed)));

        // The one shared plan. It stays null until a check first calls Plan, which is why the
        // snapshot just above is taken before any scene is planned or prepared.
        TitleWorld? built = null;

        // Built once: every scene planned and prepared.
        TitleWorld Plan()
        {
            // The first call plans every scene and prepares each one in turn on the calling
            // thread, so whichever check first calls Plan pays the whole preparation time; later
            // calls return the cached plan.
            if (built == null)
            {
                // The plan lists the scenes in show order; preparing them here is what makes
                // Generator, Subject and Showable meaningful to the checks that follow.
                built = TitleWorld.Plan();

                foreach (TitleScene scene in built.Scenes)
                    scene.Prepare();
            }

            // The same instance is returned on each call, so state set on a scene by one check is
            // visible to the next.
            return built;
        }

        // Looks up the first scene of a kind in the shared plan; if none exists, First throws, and
        // Check counts that as a failure.
        TitleScene Scene(TitleSceneKind kind) =>
            Plan().Scenes.First(s => s.Kind == kind);

        // First asks a plan that has not been prepared whether it opens on the bridge. Then it
        // requires every scene of the shared, prepared plan to be Showable. A scene found on a
        // different seed from its chosen one is reported but does not fail. Last, it checks that a
        // launch build prepares the bridge alone.
        failures += Check("the title opens on the bridge, and every one of its scenes is found - " +
            "on the seed chosen for it, or the village on the first seed after it that frames on " +
            "the content in force", () =>
        {
            // A plan from TitleWorld.Plan rather than the shared one, so only the order is looked
            // at and nothing is prepared.
            var plan = TitleWorld.Plan();

            // The rotation check below shows that BW_TITLE_FIRST changes which scene comes first,
            // so this expects that variable to be unset when the suite starts.
            if (plan.Scenes[0].Kind != TitleSceneKind.Bridge)
                return Say($"    the title opens on the {plan.Scenes[0].Kind}, not the bridge");

            foreach (TitleScene scene in Plan().Scenes)
            {
                // One line per scene: its seed, how long preparing took, and a note when the seed
                // it was found on is not the one chosen for it.
                Console.WriteLine($"    {scene.Name} on seed {scene.Seed}: " +
                    $"{(scene.Showable ? $"found, prepared in {scene.PreparedMs:F0} ms" : "NOT FOUND")}" +
                    (scene.Seed != scene.ChosenSeed ? $" (none frames on its chosen seed {scene.ChosenSeed} with this content)" : ""));

                // Stops at the first scene that could not be found, naming it.
                if (!scene.Showable)
                    return Say($"    the {scene.Name} scene was not found on seed {scene.Seed}");
            }

            // Builds the title the way the game launches it, which is expected to prepare the
            // first scene only.
            var launch = TitleWorld.Build();

            // The bridge must be Showable and the second scene still unprepared; indexing
            // Scenes[1] assumes the show holds at least two scenes.
            return launch.Scenes[0].Showable && !launch.Scenes[1].IsPrepared
                || Say("    the launch did not prepare the bridge first, and only the bridge");
        });

        // Holds a scene inside its Prepare using the static Preparing hook, then asks IsPrepared
        // and Showable from another thread. Both answers must come within five seconds and both
        // must be false. After Abandon, the released preparation must return false and leave the
        // scene with no generator.
        failures += Check("the frame's questions of a scene never wait on its preparation, " +
            "and a title left mid-preparation calls it off", () =>
        {
            // A scene held in the middle of its preparation must answer "not yet" at once,
            // and notice that it was abandoned.
            var scene = new TitleScene(TitleSceneKind.Bridge, 86, 1);

            // Set by the hook once Prepare has reached it, so the questions below are asked while
            // the preparation is really in progress.
            using var inside = new ManualResetEventSlim();
            // Keeps the preparation parked inside the hook until the check lets it go.
            using var release = new ManualResetEventSlim();
            // The hook receives each scene being prepared; only this scene is held, and any other
            // scene passes straight through. Because the hook is static, it is cleared in the
            // finally block.
            TitleScene.Preparing = s => { if (s == scene) { inside.Set(); release.Wait(); } };

            // Whatever happens below, the finally block releases the held thread and clears the
            // hook.
            try
            {
                // LongRunning gives the preparation its own thread, so parking it on the release
                // event does not tie up a thread-pool worker.
                var prepare = Task.Factory.StartNew(
                    scene.Prepare, TaskCreationOptions.LongRunning);

                // Waits up to thirty seconds for Prepare to reach the hook.
                if (!inside.Wait(TimeSpan.FromSeconds(30)))
                    return Say("    the preparation never began");

                // Asked on a worker with its own deadline, so a refusal to answer
                // fails this check rather than hanging the whole suite.
                var asked = Task.Factory.StartNew(
                    () => (scene.IsPrepared, scene.Showable), TaskCreationOptions.LongRunning);

                // answered is false if reading the two properties takes longer than five seconds,
                // which means they waited on the preparation.
                bool answered = asked.Wait(TimeSpan.FromSeconds(5));
                // Abandon comes before the release, so when the held preparation resumes it can
                // see that it was called off.
                scene.Abandon();
                // Lets the held preparation continue past the hook.
                release.Set();
                // Blocks until Prepare returns; its result says whether it went on to build the
                // world.
                bool built = prepare.Result;

                // Reported only after the preparation has been released, so a hung query never
                // leaves the preparing thread parked.
                if (!answered)
                    return Say("    asking whether a scene is prepared waited on its preparation - " +
                        "the title freezes while the next scene prepares");

                // The two values captured mid-preparation; either one being true means a scene
                // still preparing claimed to be ready.
                if (asked.Result.IsPrepared || asked.Result.Showable)
                    return Say("    a scene in the middle of its preparation answered prepared");

                // An abandoned scene must count as prepared (its preparation is over) yet be
                // neither Showable nor holding a generator, and Prepare must have returned false.
                return !built && scene.IsPrepared && !scene.Showable && scene.Generator == null
                    || Say("    a scene abandoned mid-preparation went on to build its world");
            }
            finally
            {
                // Sets the event again on every exit path, so the preparing thread is never left
                // waiting; setting an event that is already set does nothing.
                release.Set();
                // Clears the static hook, so later preparations are not handed to a check that has
                // finished.
                TitleScene.Preparing = null;
            }
        });

        // For each showable scene, the river network must cover ±16384 voxels if the scene is a
        // spot and ±4096 otherwise. A spot's network must hold at most a fifth of the full world's
        // lattice nodes, and any other scene's at most a hundredth. A VoxelWorld built on the
        // generator must then be able to generate at once, with no new network built.
        failures += Check("each title world's rivers are drawn over its own small box before its " +
            "world stands, never the world's", () =>
        {
            foreach (TitleScene scene in Plan().Scenes)
            {
                if (!scene.Showable)
                    continue;

                // The river network the scene's generator drew for the current world rings.
                RiverNetwork network = scene.Generator!.RiversFor(WorldRings.Snapshot);

                bool framed = scene.Spot != null;
                // A spot scene, which has a Spot, gets the wider box; the bridge and the village
                // get the narrower one.
                int wantedHalf = framed ? 16384 : 4096;

                // The lattice's half extent must match exactly, not merely fall within a range.
                if (network.Lattice.HalfExtent != wantedHalf)
                    return Say($"    the {scene.Kind} world's rivers cover +-{network.Lattice.HalfExtent} voxels, not +-{wantedHalf}");

                // The lattice the whole world would use for the same rings, to measure the title's
                // against.
                RiverLattice world = RiverLattice.For(WorldRings.Snapshot);

                // Multiplying by a long keeps the product from overflowing. For example, a bridge
                // network with 20,000 nodes passes only if the world lattice has at least
                // 2,000,000.
                if (network.Lattice.NodeCount * (framed ? 5L : 100L) > world.NodeCount)
                    return Say($"    {network.Lattice.NodeCount:N0} nodes against the world's {world.NodeCount:N0}");

                // Standing the world up must find its rivers already waiting.
                int before = RiverNetworkCache.Builds;
                // A world with no graphics context, standing on the scene's generator at the
                // title's detail ring.
                var world2 = new VoxelWorld(null!, scene.Generator, Game.TitleDetailChunksForTests);

                // CanGenerate must already be true, because the rivers it depends on were drawn
                // during preparation.
                if (!world2.CanGenerate)
                    return Say($"    a world on the {scene.Kind} generator had to wait for its rivers");

                // Any rise in the shared build counter means the world built its own network
                // instead of using the one waiting for it.
                if (RiverNetworkCache.Builds != before)
                    return Say("    standing the world up built a river network");
            }

            // After the loop, the bridge world's network must contain at least one segment,
            // because the bridge needs a river to cross.
            return Plan()
                .Scenes.First(s => s.Kind == TitleSceneKind.Bridge)
                .Generator!.RiversFor(WorldRings.Snapshot)
                .Segments.Length > 0
                || Say("    the bridge's world has no rivers at all");
        });

        // Checks that each showable scene plans no more than it shows. Scenes that are not spots
        // carry no road, POI or dungeon sources at all. The bridge plans no open cells and has a
        // bridge but no village within 600 voxels of its eye. A spot plans nine cells with the
        // same village and road sources a game has. The village plans one cell with at least three
        // buildings.
        failures += Check("a title world plans only what its scene shows - no road anywhere, " +
            "one village at most", () =>
        {
            foreach (TitleScene scene in Plan().Scenes)
            {
                if (!scene.Showable)
                    continue;

                // Only showable scenes reach this point, so the generator is set.
                TerrainGenerator gen = scene.Generator!;
                // Where the scene's camera stands; the features gathered below are looked for
                // around it.
                Vector3 eye = TitleShow.EyeFor(gen, scene.Subject);

                // Every feature touching a 1200-voxel square centred on the eye.
                var around = new List<WorldFeature>();
                gen.Features.Collect(
                    new RectI((int)eye.X - 600, (int)eye.Z - 600, (int)eye.X + 600, (int)eye.Z + 600),
                    around);

                // Spots are exempt here, because they must plan as a real game does; any other
                // scene holding one of these sources fails.
                if (scene.Spot == null &&
                    gen.Features.Sources.Any(s => s is RoadSource or PoiPlacementSource or DungeonPlacementSource))
                    return Say($"    the {scene.Kind} world plans roads, camps or dungeons");

                // Each kind of scene has its own expected count of open cells and its own
                // contents.
                switch (scene.Kind)
                {
                    // The bridge world must not plan any open cell; the probe at the end shows
                    // that a played world on this seed does plan some.
                    case TitleSceneKind.Bridge:
                        if (gen.Features.OpenPlans != 0)
                            return Say($"    the bridge's world planned {gen.Features.OpenPlans} open cell(s)");

                        // A bridge must be among the features near the eye.
                        if (!around.OfType<BridgeFeature>().Any())
                            return Say("    the bridge scene has no bridge in view");

                        // Buildings or village roads near the eye mean a village has come into the
                        // bridge shot.
                        if (around.Any(f => f is StructureFeature or VillageRoadFeature))
                            return Say("    the bridge scene has a village in it");

                        break;

                    // A spot's world plans as a game does, so it must have the full count of open
                    // cells its fence holds.
                    case TitleSceneKind.Spot:
                        const int wantedRing = 9;

                        if (gen.Features.OpenPlans != wantedRing)
                            return Say($"    the {scene.Name} spot's world planned {gen.Features.OpenPlans} open cells, not its fence's {wantedRing}");

                        // The generator's Plans flag, a road source and a settlement source must
                        // all be present.
                        if (!gen.Plans ||
                            !gen.Features.Sources.Any(s => s is RoadSource) ||
                            !gen.Features.Sources.Any(s => s is SettlementSource))
                            return Say($"    the {scene.Name} spot's world does not plan villages and roads as a game's does");

                        break;

                    // The village scene plans exactly one open cell, the one holding its village.
                    case TitleSceneKind.Village:
                        if (gen.Features.OpenPlans != 1)
                            return Say($"    the village's world planned {gen.Features.OpenPlans} open cells, not its village's one");

                        // Fewer than three buildings near the eye does not read as a village.
                        if (around.OfType<StructureFeature>().Count() < 3)
                            return Say("    the village scene has fewer than three buildings");

                        break;
                }
            }

            // A played world on the bridge's seed, so the bridge's empty plan proves something.
            TitleScene bridge = Scene(TitleSceneKind.Bridge);
            // A generator on the bridge's seed without the title's limits, drawing from the
            // bridge's own rivers so that no second network is built.
            var probe = new TerrainGenerator(bridge.Seed);
            probe.DrawFrom(bridge.Generator!.RiversFor(WorldRings.Snapshot));

            // The same eye the bridge scene uses, worked out on the bridge's generator.
            Vector3 bridgeEye = TitleShow.EyeFor(bridge.Generator!, bridge.Subject);

            // The height is thrown away; the call is made so that the probe plans the cells around
            // the eye.
            probe.GetHeight((int)bridgeEye.X, (int)bridgeEye.Z);
            // If even an unrestricted world planned nothing here, the bridge's zero above would
            // prove nothing.
            return probe.Features.OpenPlans > 0
                || Say("    a played world on the bridge's seed planned nothing either, so the check proves nothing");
        });

        // Checks the bridge shot at both ends and the middle of the drift. There must be river
        // under the deck and plains at both banks, and both deck ends must land in the clear band
        // of the screen. The anchor must sit right of centre, few sight lines behind the bridge
        // may be blocked, and the lens must look down on the deck. Flowers must grow in front of
        // the lens.
        failures += Check("the bridge shot: a bridge over a river on flowering plains, the whole deck " +
            "right of the middle and clear of the menu and the turning figure", () =>
        {
            TitleScene bridge = Scene(TitleSceneKind.Bridge);

            // A scene that is not showable, or that has no bridge recorded, cannot be framed.
            if (!bridge.Showable || bridge.Bridge == null)
                return Say($"    the bridge scene was not found on seed {bridge.Seed}");

            TerrainGenerator gen = bridge.Generator!;
            VistaSubject subject = bridge.Subject;
            // The deck's two ends (Near, Far) and its height (Deck) used below.
            TitleBridge b = bridge.Bridge;
            // Only the first shot of the subject is checked.
            VistaShot shot = subject.Shots[0];

            // The point halfway between the two deck ends, in X and Z.
            var mid = (b.Near + b.Far) * 0.5f;

            // Coordinates are floored rather than cast, so negative positions fall into the column
            // they are in.
            if (!gen.IsRiver((int)MathF.Floor(mid.X), (int)MathF.Floor(mid.Y)))
                return Say("    no river under the middle of the bridge");

            // Both banks of the bridge must be plains.
            foreach (Vector2 end in new[] { b.Near, b.Far })
                if (gen.NaturalBiome((int)MathF.Floor(end.X), (int)MathF.Floor(end.Y)) != Biome.Plains)
                    return Say("    a bank of the bridge is not on the plains");

            // −1, 0 and 1 are the two ends of the drift and its middle.
            foreach (float along in new[] { -1f, 0f, 1f })
            {
                // The drift swings the camera's bearing around the anchor by up to SweepRadians
                // either side of the shot's bearing.
                float bearing = shot.Bearing + along * shot.SweepRadians;
                // The standing point lies on a circle of radius StandOff around the anchor, in the
                // direction of the bearing.
                var stand = new Vector2(
                    subject.Anchor.X + MathF.Cos(bearing) * shot.StandOff,
                    subject.Anchor.Z + MathF.Sin(bearing) * shot.StandOff);

                // The eye stands EyeLift voxels above the ground at the standing point.
                var eye = new Vector3(
                    stand.X,
                    gen.GetHeight((int)MathF.Floor(stand.X), (int)MathF.Floor(stand.Y)) + shot.EyeLift,
                    stand.Y);

                // Aims from that eye so that the anchor lands where the shot frames it.
                var (yaw, pitch) = VistaFraming.Aim(eye, subject.Anchor, shot.FrameX, shot.FrameY, Fov, Aspect);

                // Both deck ends, taken one voxel above the deck, are projected.
                foreach (Vector2 end in new[] { b.Near, b.Far })
                {
                    var (sx, sy) = VistaFraming.Project(eye, yaw, pitch, new Vector3(end.X, b.Deck + 1, end.Y), Fov, Aspect);

                    // The clear band is x from 0.26 to 0.73 and y from 0.12 to 0.55; anything
                    // outside it is off screen or under the menu or the turning figure, and a NaN
                    // counts as behind the camera.
                    if (float.IsNaN(sx) || sx < 0.26f || sx > 0.73f || sy < 0.12f || sy > 0.55f)
                        return Say($"    at {along:+0;-0} of the drift an end of the deck lands at ({sx:F2}, {sy:F2}), outside the clear part of the screen");
                }

                // Only the screen x of the anchor matters here.
                var (anchorX, _) = VistaFraming.Project(eye, yaw, pitch, subject.Anchor, Fov, Aspect);

                if (anchorX <= 0.5f)
                    return Say($"    the bridge sits at {anchorX:F2} across the screen - not right of the middle");

                // Trees within 400 voxels of the anchor, handed to Backed.
                var trees = TitleSight.TreesAround(gen, (int)subject.Anchor.X, (int)subject.Anchor.Z, 400, true);
                // Backed counts how many of its sight lines past the bridge, eighteen according to
                // the message, end on a tree or the distance instead of land.
                int backed = b.Backed(gen, trees, eye);

                // Up to three blocked lines are tolerated.
                if (backed > 3)
                    return Say($"    at {along:+0;-0} of the drift {backed} of eighteen lines past the " +
                        "bridge meet a tree or the distance, not the land behind it");

                // The angle down to the deck's middle: the height above the deck plus one, over
                // the horizontal distance. For example, 10 voxels up at 100 out gives atan 0.1 ≈
                // 5.7 degrees and passes, while 6 up gives about 3.4 degrees and fails.
                float down = float.RadiansToDegrees(MathF.Atan2(
                    eye.Y - (b.Deck + 1), Vector2.Distance(stand, (b.Near + b.Far) * 0.5f)));

                // Under four degrees, the deck is seen almost edge-on.
                if (down < 4f)
                    return Say($"    at {along:+0;-0} of the drift the lens looks down on the deck at only {down:F1} " +
                        "deg - it will read as a line");
            }

            // Flowers on the ground in front of the lens.
            float flowers = 0f;
            // How many ground points were sampled, so the printed share is an average.
            int asked = 0;

            // Item1 is the yaw of the shot at its resting eye; it serves as the bearing for the
            // fan of ground samples.
            float bloomBearing = VistaFraming.Aim(
                TitleShow.EyeFor(gen, subject), subject.Anchor, shot.FrameX, shot.FrameY, Fov, Aspect).Item1;

            // A fan of sample points from 8 to 44 voxels out in steps of 6, at angles stepping
            // 0.15 radian either side of that bearing, centred on the subject's foot.
            for (float reach = 8f; reach <= 44f; reach += 6f)
                for (float fan = -0.45f; fan <= 0.45f; fan += 0.15f)
                {
                    // BloomAt amounts are summed over the fan; the check needs only a non-zero
                    // total.
                    flowers += gen.BloomAt(
                        (int)(subject.Foot.X + MathF.Cos(bloomBearing + fan) * reach),
                        (int)(subject.Foot.Z + MathF.Sin(bloomBearing + fan) * reach));
                    // Counted alongside, so the printed percentage is the mean bloom per sampled
                    // point.
                    asked++;
                }

            // Prints the bridge's span, the stand-off distance and the share of flowered ground.
            Console.WriteLine($"    bridge {Vector2.Distance(b.Near, b.Far):0} voxels across, seen from " +
                $"{shot.StandOff:0} out; flowers {flowers / asked:P1} of the ground in front");
            // Passes if at least one sample has any bloom.
            return flowers > 0f || Say("    not a flower in front of the lens");
        });

        // Checks the Wyngate spot scene against its fixed pose. It must be on the expected seed,
        // with the eye near the pose and the pose's own yaw and pitch aimed at the anchor. There
        // must be a cable bridge with its deck at the expected height and at least three
        // buildings. Across five drift points, the camera must stay over the sea and both deck
        // ends and the village must stay in the clear band, with the bridge right of the village.
        failures += Check("the Old Wyngate shot: the Gamemaker's cable bridge over the sea with the village's wall " +
            "behind it, both in the clear part of the screen from every point of the drift", () =>
        {
            // The spot is looked up by name in the spot table.
            TitleSpot spot = TitleSpot.Named("Wyngate");
            // The scene of the shared plan built for that spot.
            TitleScene scene = Plan().Scenes.First(s => s.Spot?.Id == spot.Id);

            if (!scene.Showable)
                return Say($"    the {spot.Id} scene was not found on seed {scene.Seed}");

            TerrainGenerator gen = scene.Generator!;
            VistaSubject subject = scene.Subject;
            VistaShot shot = subject.Shots[0];

            // The camera position the scene actually uses.
            Vector3 eye = TitleShow.EyeFor(gen, subject);
            // How far, horizontally, the scene's eye stands from the pose recorded for the spot.
            float separation = Vector2.Distance(
                new Vector2(eye.X, eye.Z), new Vector2(spot.Eye.X, spot.Eye.Z));

            // The scene must be on the seed recorded for this spot, not on one found by searching.
            if (scene.Seed != 557494309)
                return Say($"    the scene is on seed {scene.Seed}, not the Gamemaker's 557494309");

            // The eye may stand back from the pose by up to Back plus one voxel, and up to 1.5
            // voxels above or below it.
            if (separation > spot.Back + 1f || MathF.Abs(eye.Y - spot.Eye.Y) > 1.5f)
                return Say($"    the eye stands {separation:0} voxels and {eye.Y - spot.Eye.Y:+0.0;-0.0} high of the Gamemaker's pose");

            // The anchor aimed at the screen's centre from the recorded pose itself, to compare
            // with the yaw and pitch the pose stores.
            var (yaw, pitch) = VistaFraming.Aim(spot.Eye, subject.Anchor, 0.5f, 0.5f, Fov, Aspect);

            // Yaw is compared through the sine of the difference, so angles a whole turn apart
            // still match; pitch is compared directly. Both allow 0.01.
            if (MathF.Abs(MathF.Sin(yaw - spot.Yaw)) > 1e-2f || MathF.Abs(pitch - spot.Pitch) > 1e-2f)
                return Say($"    the pose's own look ({spot.Yaw:F3}, {spot.Pitch:F3}) does not " +
                    $"aim at the anchor ({yaw:F3}, {pitch:F3})");

            // Features are gathered in a fixed rectangle, X 1200 to 3600 and Z −2600 to −700, the
            // country this shot looks across.
            var around = new List<WorldFeature>();
            gen.Features.Collect(new RectI(1200, -2600, 3600, -700), around);
            // The first bridge found there is the one tested.
            var bridge = around.OfType<BridgeFeature>().FirstOrDefault();
            // Distinct keeps a building from counting twice if the collected list holds it more
            // than once.
            var buildings = around.OfType<StructureFeature>().Distinct().ToList();

            if (bridge == null)
                return Say("    no bridge in the country the shot looks at");

            if (buildings.Count < 3)
                return Say($"    {buildings.Count} building(s) in the village the shot looks at");

            // A wall is needed only when the spot pins a village layout, as shown below.
            var wall = around.OfType<VillageWallFeature>().FirstOrDefault();
            TitleLayoutPin? layoutPin = spot.VillageLayout;

            if (layoutPin != null)
            {
                // The settlement nearest the layout pin's position, searching within 2.
                var site = gen.Settlements.Nearest(layoutPin.X, layoutPin.Z, 2);

                // The pattern fails when no site is found, and also when the found site does not
                // wear the pinned layout.
                if (site is not { } pinnedSite || !TitleLayouts.Wears(pinnedSite, layoutPin.Layout))
                    return Say($"    Old Wyngate is not built from the title's copy of {layoutPin.Layout} " +
                        $"(it wears {site?.Layout ?? "the library's own draw"})");

                if (wall == null)
                    return Say("    no village wall in the country the shot looks at");

                Console.WriteLine($"    {pinnedSite.Name} at ({pinnedSite.X}, {pinnedSite.Z}) built from the title's " +
                    $"{layoutPin.Layout}; its wall at {wall.Bounds}");
            }

            // The village point sits at height 75: the wall's centre if there is a wall, otherwise
            // the mean of the building footprints' centres.
            Vector3 village = wall != null
                ? new Vector3(wall.Bounds.CentreX, 75f, wall.Bounds.CentreZ)
                : new Vector3(
                    buildings.Average(b => (b.Footprint.MinX + b.Footprint.MaxX) * 0.5f), 75f,
                    buildings.Average(b => (b.Footprint.MinZ + b.Footprint.MaxZ) * 0.5f));

            // The bridge must be a cable bridge with at least three towers.
            if (!bridge.IsCable || bridge.Towers.Count < 3)
                return Say($"    the bridge is not a cable bridge hung from towers ({bridge.Length:0} voxels, {bridge.Towers.Count} tower(s))");

            // The deck height is compared exactly against 95.
            if (bridge.DeckY != 95)
                return Say($"    the deck stands at {bridge.DeckY}, not the Gamemaker's 95");

            // The deck's two ends in X and Z.
            var (near, far) = bridge.Span;
            // Both ends are tested 16 voxels above the deck.
            var head = new Vector3(near.X, bridge.DeckY + 16, near.Y);
            var tail = new Vector3(far.X, bridge.DeckY + 16, far.Y);

            // Five points across the drift, both ends included.
            foreach (float along in new[] { -1f, -0.5f, 0f, 0.5f, 1f })
            {
                float bearing = shot.Bearing + along * shot.SweepRadians;
                // The eye the show puts at this bearing.
                var started = TitleShow.EyeAtShot(gen, subject.Anchor, shot, bearing);
                string where = $"at {along:+0.0;-0.0} of the drift";

                // Five ground samples 8 voxels apart along X, from 16 voxels one side of the eye
                // to 16 the other.
                for (int reach = -2; reach <= 2; reach++)
                {
                    // Floored, so a negative coordinate stays in its own column.
                    int cx = (int)MathF.Floor(started.X + reach * 8f);
                    int cz = (int)MathF.Floor(started.Z);

                    // Ground higher than 92 under the camera fails.
                    if (gen.GetHeight(cx, cz) > 92)
                        return Say($"    {where} the ground at ({cx}, {cz}) stands over the sea under the camera");
                }

                // The eye must hold the recorded height to within 1.5 voxels at every point of the
                // drift.
                if (MathF.Abs(started.Y - spot.Eye.Y) > 1.5f)
                    return Say($"    {where} the eye stands at {started.Y:F1}, not the Gamemaker's {spot.Eye.Y:F1}");

                // Re-aims at each point of the drift, because the camera moves.
                var (aimYaw, aimPitch) = VistaFraming.Aim(
                    started, subject.Anchor, shot.FrameX, shot.FrameY, Fov, Aspect);

                // Uses the same clear band as the plains bridge.
                foreach (var end in new[] { head, tail })
                {
                    var (sx, sy) = VistaFraming.Project(started, aimYaw, aimPitch, end, Fov, Aspect);

                    if (float.IsNaN(sx) || sx < 0.26f || sx > 0.73f || sy < 0.12f || sy > 0.55f)
                        return Say($"    {where} an end of the deck lands at ({sx:F2}, {sy:F2}), " +
                            "outside the clear part of the screen");
                }

                // The village may sit further left than the deck, down to 0.04 across, but must
                // stay clear of the right side and of the top and bottom bands.
                var (vx, vy) = VistaFraming.Project(started, aimYaw, aimPitch, village, Fov, Aspect);

                if (float.IsNaN(vx) || vx < 0.04f || vx > 0.73f || vy < 0.12f || vy > 0.55f)
                    return Say($"    {where} the village lands at ({vx:F2}, {vy:F2}), out of the frame " +
                        "or under the menu or the figure");

                // The deck's midpoint must project further right than the village point.
                if (VistaFraming.Project(started, aimYaw, aimPitch, (head + tail) * 0.5f, Fov, Aspect).Item1 <= vx)
                    return Say($"    {where} the bridge is not to the right of the village");
            }

            // Prints the bridge's length, the building count, whether there is a wall, and where
            // the camera stands.
            Console.WriteLine($"    {bridge.Length:0} voxels of cable bridge, {buildings.Count} buildings" +
                $"{(wall == null ? "" : " inside a wall")}; " +
                $"seen from {shot.StandOff:0} out, {shot.EyeLift:0} up, {separation:0} voxels back from the Gamemaker's pose");
            // Every test above has passed.
            return true;
        });

        // For every spot scene, checks that the eye is within Back of the recorded pose and at its
        // exact height, and that the pose aims at the anchor. At 81 points along the drift, the
        // eye must not sit inside a solid block or, for a trucking shot, inside a POI prop. The
        // anchor and every mark must land in the clear band at nine drift points. Last, it checks
        // that Game.cs holds the fixed eye height.
        failures += Check("every Gamemaker's spot frames what they framed: the eye at their pose, the anchor and every mark in the clear part of the screen across the whole drift, the eye clear of the ground", () =>
        {
            foreach (TitleScene scene in Plan().Scenes.Where(s => s.Spot != null))
            {
                TitleSpot spot = scene.Spot!;
                TerrainGenerator gen = scene.Generator!;
                VistaSubject subject = scene.Subject;
                VistaShot shot = subject.Shots[0];
                Vector3 eye = TitleShow.EyeFor(gen, subject);
                // The same horizontal distance from the recorded pose that the Wyngate check
                // measures.
                float separation = Vector2.Distance(new Vector2(eye.X, eye.Z), new Vector2(spot.Eye.X, spot.Eye.Z));

                // The same tolerance as in the Wyngate check: Back plus one voxel horizontally,
                // 1.5 voxels vertically.
                if (separation > spot.Back + 1f || MathF.Abs(eye.Y - spot.Eye.Y) > 1.5f)
                    return Say($"    {spot.Id}: the eye stands {separation:0} voxels and {eye.Y - spot.Eye.Y:+0.0;-0.0} high of the Gamemaker's pose");

                var (yaw, pitch) = VistaFraming.Aim(spot.Eye, subject.Anchor, 0.5f, 0.5f, Fov, Aspect);

                // Yaw is compared through the sine of the difference, as above, with a tolerance
                // of 0.01 on both angles.
                if (MathF.Abs(MathF.Sin(yaw - spot.Yaw)) > 1e-2f || MathF.Abs(pitch - spot.Pitch) > 1e-2f)
                    return Say($"    {spot.Id}: the pose's own look ({spot.Yaw:F3}, {spot.Pitch:F3}) does not aim at the anchor ({yaw:F3}, {pitch:F3})");

                // The shot must fix the eye at exactly the pose's height; a missing FixedEyeY also
                // fails, because a null never equals a float.
                if (shot.FixedEyeY != spot.Eye.Y)
                    return Say($"    {spot.Id}: the shot does not hold the Gamemaker's eye height ({shot.FixedEyeY} against {spot.Eye.Y})");

                // The eye along the whole drift, against the generated blocks and the props.
                var chunks = new Dictionary<(int, int, int), Chunk>();

                // 81 samples, i from 0 to 80, giving drift positions from −1 to 1 in steps of
                // 0.025.
                for (int i = 0; i <= 80; i++)
                {
                    // For example, i = 20 gives −1 + 40/80 = −0.5.
                    float along = -1f + 2f * i / 80f;
                    // The eye at that point of the drift.
                    Vector3 at = TitleShow.EyeAlong(gen, subject.Anchor, shot, along);

                    // Exact equality is required, because a fixed eye height is not meant to
                    // follow the ground.
                    if (at.Y != spot.Eye.Y)
                        return Say($"    {spot.Id} at {along:+0.00;-0.00} of the drift: the eye stands at {at.Y:F2}, not the Gamemaker's {spot.Eye.Y:F2}");

                    // Flooring finds the voxel the eye is in, including at negative coordinates.
                    int x = (int)MathF.Floor(at.X);
                    int y = (int)MathF.Floor(at.Y);
                    int z = (int)MathF.Floor(at.Z);
                    // Chunks are 32 voxels on a side and FloorDiv rounds down, so x = −1 falls in
                    // chunk −1 at local position 31.
                    var key = (VoxelWorld.FloorDiv(x, 32), VoxelWorld.FloorDiv(y, 32), VoxelWorld.FloorDiv(z, 32));

                    // Each chunk the eye passes through is generated only once per spot and then
                    // reused from the dictionary.
                    if (!chunks.TryGetValue(key, out Chunk? chunk))
                    {
                        chunk = new Chunk(new ChunkPos(key.Item1, key.Item2, key.Item3));
                        gen.Generate(chunk);
                        chunks[key] = chunk;
                    }

                    // Converts the world voxel to the chunk's local coordinates by subtracting the
                    // chunk's origin.
                    BlockType block = chunk.Get(x - chunk.OriginX, y - chunk.OriginY, z - chunk.OriginZ);

                    // An eye inside any solid block fails, and the message names the block.
                    if (Blocks.IsSolid(block))
                        return Say($"    {spot.Id} at {along:+0.00;-0.00} of the drift: the eye at ({at.X:0.0}, {at.Y:0.0}, {at.Z:0.0}) is inside {block}");

                    // Only shots that truck are tested against props.
                    if (!shot.Trucks)
                        continue;

                    // The POI this spot shows, if its generator plans one.
                    PoiFeature? poi = TitleCreatures.FeatureOf(spot, gen);

                    if (poi == null)
                        continue;

                    // Each prop footprint of the POI, tested against the eye.
                    foreach (TitleCreatures.Footprint foot in TitleCreatures.Footprints(poi))
                    {
                        // The eye fails if it is within 1.5 voxels of a footprint horizontally and
                        // no more than a voxel above the prop's top. The prop's top counts from
                        // one voxel above the POI's ground.
                        if (PropTop(foot.Asset) + poi.GroundY + 1f > at.Y - 1f &&
                            at.X > foot.MinX - 1.5f && at.X < foot.MaxX + 1.5f &&
                            at.Z > foot.MinZ - 1.5f && at.Z < foot.MaxZ + 1.5f)
                            return Say($"    {spot.Id} at {along:+0.00;-0.00} of the truck: the eye at ({at.X:0.0}, {at.Z:0.0}) is in {foot.Asset}'s footprint");
                    }
                }

                // The anchor is tested along with each mark the spot lists.
                var marks = new List<Vector3> { subject.Anchor };
                marks.AddRange(spot.Marks);
                // Screen positions at the middle of the drift, collected for the printed line.
                string centre = "";

                // Nine points evenly spaced from −1 to 1.
                foreach (float along in new[] { -1f, -0.75f, -0.5f, -0.25f, 0f, 0.25f, 0.5f, 0.75f, 1f })
                {
                    // PoseAt returns the eye and its aim at that point of the drift.
                    var (pose, poseYaw, posePitch) = TitleShow.PoseAt(gen, subject.Anchor, shot, along, Fov, Aspect);
                    string where = $"{spot.Id} at {along:+0.00;-0.00} of the {(shot.Trucks ? "truck" : "drift")}";

                    foreach (Vector3 mark in marks)
                    {
                        // Each mark is projected from that pose.
                        var (sx, sy) = VistaFraming.Project(pose, poseYaw, posePitch, mark, Fov, Aspect);

                        // Uses the same band the Wyngate village had to stay in: x 0.04 to 0.73, y
                        // 0.12 to 0.55.
                        if (float.IsNaN(sx) || sx < 0.04f || sx > 0.73f || sy < 0.12f || sy > 0.55f)
                            return Say($"    {where}: ({mark.X:0}, {mark.Y:0}, {mark.Z:0}) lands at ({sx:F2}, {sy:F2}), out of the frame or under the menu or the figure");

                        // Only the middle of the drift is recorded for printing.
                        if (along == 0f)
                            centre += $" ({sx:F2},{sy:F2})";
                    }
                }

                // Prints each spot's caption, distances and the centre positions collected above.
                Console.WriteLine($"    {spot.Id}: {spot.Caption}; seen from {shot.StandOff:0} out, {shot.EyeLift:0} up, {separation:0} voxels back from the Gamemaker's pose; anchor{(spot.Marks.Length != 0 ? " and marks" : "")} at{centre}");
            }

            // Null when no solution file with a src folder sits above the executable; the text
            // test below is then skipped and the check passes.
            string? source = SourceTree();

            // Looks for this exact text in Game.cs, with an ordinal match.
            if (source != null && !File.ReadAllText(Path.Combine(source, "Belnozo", "Core", "Game.cs"))
                    .Contains("from.FixedEyeY is { } fromY", StringComparison.Ordinal))
                return Say("    VistaCamera does not hold a shot's fixed eye height");

            // Every spot has passed.
            return true;
        });

        // Compares each spot scene with a real generator on the spot's seed, rivers prepared and
        // the spot's pin applied. It checks that pins and Shows agree and that the pinned POI
        // stands at its site with nothing overlapping it. Every mark must sit on a building, and
        // no unlaid feature may claim a column under a laid building. The feature keys in the
        // spot's window must match as sets, and so must the ground heights in front of the pose.
        failures += Check("every Gamemaker's spot is their real spot, not a look-alike: a real world on its seed, with the spot's pin applied, plans the same features and stands the same ground", () =>
        {
            foreach (TitleScene scene in Plan().Scenes.Where(s => s.Spot != null))
            {
                TitleSpot spot = scene.Spot!;
                TerrainGenerator gen = scene.Generator!;

                // A generator built the way a game builds one, with no title limits.
                TerrainGenerator real = new TerrainGenerator(spot.Seed);
                // Blocks until the rivers are ready, so the feature and height queries below do
                // not wait on them.
                real.PrepareRivers().Wait();

                // A spot that shows a POI must also pin one.
                if (spot.Shows != null && spot.Pin == null)
                    return Say($"    {spot.Id}: the spot shows {spot.Shows} but pins no site, so any content change can lose it");

                TitlePin? pin = spot.Pin;

                // The pin's POI id must equal what the spot says it shows.
                if (pin != null && pin.Poi != spot.Shows)
                    return Say($"    {spot.Id}: pins {pin.Poi} but shows {spot.Shows}");

                // ApplyPin returning null means the pinned POI could not be planned at its site.
                if (spot.Pin != null && spot.ApplyPin(real) == null)
                    return Say($"    {spot.Id}: the pinned POI plans nothing at its site on the content in force");

                // A spot that pins only a village layout still has the layout applied; the result
                // is not checked.
                if (spot.Pin == null && spot.VillageLayout != null)
                    spot.ApplyPin(real);

                // The area the comparison covers, fixed by the spot.
                RectI window = TitleSpotCheck.Window(spot);
                var foundIn = new List<WorldFeature>();
                var found = new List<WorldFeature>();
                // The same window is collected from the scene's generator and the real one.
                gen.Features.Collect(window, foundIn);
                real.Features.Collect(window, found);

                // Features are compared by TitleSpotCheck.Key, as sets, so order and repeats do
                // not matter.
                var inTheScene = foundIn.Select(TitleSpotCheck.Key).ToHashSet();
                var inTheWorld = found.Select(TitleSpotCheck.Key).ToHashSet();

                // An empty real window would make the set comparison pass trivially.
                if (inTheWorld.Count == 0)
                    return Say($"    {spot.Id}: the real world plans nothing at the Gamemaker's spot, so the check proves nothing");

                string? poiId = spot.Shows;

                if (poiId != null)
                {
                    // The POI must have the shown blueprint and stand at exactly the pin's X and
                    // Z.
                    var poi = found.OfType<PoiFeature>().FirstOrDefault(p =>
                        p.Blueprint.Id == poiId &&
                        p.SiteX == spot.Pin!.X && p.SiteZ == spot.Pin.Z);

                    if (poi == null)
                        return Say($"    {spot.Id}: {poiId} does not stand at its pinned site ({spot.Pin!.X}, {spot.Pin.Z})");

                    // Any other POI whose bounds overlap the pinned one's.
                    var through = found.OfType<PoiFeature>()
                        .Where(p => p != poi && p.Bounds.Overlaps(poi.Bounds)).ToList();

                    if (through.Count > 0)
                        return Say($"    {spot.Id}: a natural POI stands through the pinned {poiId}: {string.Join("; ", through.Select(p => $"{p.Blueprint.Id} site ({p.SiteX}, {p.SiteZ}) {p.Bounds} vs {poi.Bounds}"))}");

                    // Each mark's ±4 box must touch a building that also overlaps the POI's
                    // bounds.
                    foreach (Vector3 mark in spot.Marks)
                        if (!found.Any(f => f is StructureFeature && poi.Bounds.Overlaps(f.Bounds) && f.Bounds.Overlaps(MarkBox(mark))))
                            return Say($"    {spot.Id}: no building of {poiId} stands at the mark ({mark.X:0}, {mark.Z:0})");

                    // No feature of the scene's own plan may claim a column under the pinned buildings.
                    var laid = gen.Features.Overlaid.ToHashSet();
                    // Every feature in the scene's plan that touches the POI's bounds.
                    var under = new List<WorldFeature>();
                    gen.Features.Collect(poi.Bounds, under);

                    // Each laid building's footprint is walked column by column, both edges
                    // included, against every feature that was not laid.
                    foreach (StructureFeature building in laid.OfType<StructureFeature>())
                    {
                        RectI fp = building.Footprint;

                        for (int z = fp.MinZ; z <= fp.MaxZ; z++)
                            for (int x = fp.MinX; x <= fp.MaxX; x++)
                                foreach (WorldFeature other in under)
                                {
                                    if (laid.Contains(other))
                                        continue;

                                    // Each column starts from a blank shape with zero height.
                                    var shape = new ColumnShape { Height = 0 };

                                    // Fails when another feature both shapes the column and claims
                                    // it.
                                    if (other.ShapeColumn(x, z, ref shape) && shape.Claimed)
                                        return Say($"    {spot.Id}: {other.GetType().Name} {other.Name} claims ({x}, {z}) under the pinned {poiId}'s {building.Name}");
                                }
                    }
                }
                else
                {
                    // With no POI shown, any real feature touching a mark's box is enough.
                    foreach (Vector3 mark in spot.Marks)
                        if (!found.Any(f => f.Bounds.Overlaps(MarkBox(mark))))
                            return Say($"    {spot.Id}: nothing the real world plans stands at the mark ({mark.X:0}, {mark.Z:0})");
                }

                // A summary such as "3 BridgeFeature, 12 StructureFeature", grouped by type and
                // sorted by type name.
                var shown = string.Join(", ", found.GroupBy(f => f.GetType().Name)
                    .OrderBy(g => g.Key).Select(g => $"{g.Count()} {g.Key}"));

                // Prints how many distinct feature keys the real world and the scene each hold.
                Console.WriteLine($"    {spot.Id}: {inTheWorld.Count} features in the real world's view of it ({shown}), {inTheScene.Count} in the scene's");

                // Set equality. On a mismatch, up to four of the differing keys are listed,
                // missing ones first.
                if (!inTheScene.SetEquals(inTheWorld))
                    return Say($"    {spot.Id}: {inTheWorld.Except(inTheScene).Count()} feature(s) the real world plans are missing from the scene, {inTheScene.Except(inTheWorld).Count()} are extra: {string.Join("; ", inTheWorld.Except(inTheScene).Concat(inTheScene.Except(inTheWorld)).Take(4))}");

                // The ground in front of the pose.
                int compared = 0;
                // The pose's forward direction in X and Z, used to keep only the ground in front
                // of it.
                float cos = MathF.Cos(spot.Yaw), sin = MathF.Sin(spot.Yaw);

                // Every 8th column of the window, Z in the outer loop; the window's maximum edges
                // are excluded.
                for (int z = window.MinZ; z < window.MaxZ; z += 8)
                    for (int x = window.MinX; x < window.MaxX; x += 8)
                    {
                        // A negative dot product with the forward direction means the column is
                        // behind the pose. For example, with a yaw of 0 the forward direction is
                        // +X, so columns with x below the eye are skipped.
                        if ((x - spot.Eye.X) * cos + (z - spot.Eye.Z) * sin < 0f)
                            continue;

                        // Counted before the comparison, so the printed total is the number of
                        // columns checked.
                        compared++;
                        // Heights must match exactly.
                        if (gen.GetHeight(x, z) != real.GetHeight(x, z))
                            return Say($"    {spot.Id}: the ground at ({x}, {z}) stands at {gen.GetHeight(x, z)} in the scene and {real.GetHeight(x, z)} in the real world");
                    }

                // Reached only when every compared column matched.
                Console.WriteLine($"    {spot.Id}: {compared:N0} columns of ground, all the same height");
            }

            return true;
        });

        // Checks the spot table against the show. There must be one scene per entry, with distinct
        // ids and distinct, non-blank captions, and each scene prepared within 45 s. Each scene's
        // view distance, hour and shot name must match its entry, and its whole view must already
        // be planned. Scenes that are not spots must carry no spot settings, no kind may be named
        // for mountains, and BW_TITLE_FIRST must rotate the show.
        failures += Check("every Gamemaker's spot loads inside the title's budget, is drawn as far as it says, opens at its hour, is named, and takes its turn in the show", () =>
        {
            // The prepared spot scenes of the shared plan.
            var spotScenes = Plan().Scenes.Where(s => s.Spot != null).ToList();

            // One scene per entry in the spot table.
            if (spotScenes.Count != TitleSpot.All.Count)
                return Say($"    the show has {spotScenes.Count} spot scenes for {TitleSpot.All.Count} entries in the table");

            // Ids are compared ignoring case, so two ids differing only in case count as shared.
            if (TitleSpot.All.Select(s => s.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != spotScenes.Count)
                return Say("    two spots share an id");

            // Captions must be distinct and not blank.
            if (TitleSpot.All.Select(s => s.Caption).Distinct().Count() != spotScenes.Count || TitleSpot.All.Any(s => string.IsNullOrWhiteSpace(s.Caption)))
                return Say("    a spot has no caption or shares one");

            foreach (TitleScene scene in spotScenes)
            {
                TitleSpot spot = scene.Spot!;
                // Prints each spot's preparation time against the 45-second cap.
                Console.WriteLine($"    {spot.Id}: prepared in {scene.PreparedMs:F0} ms (the budget is the {45f:0} s cap)");

                // The cap is in milliseconds here: 45000 ms is 45 s.
                if (scene.PreparedMs > 45000.0)
                    return Say("    " + spot.Id + ": preparing took longer than the title waits for any scene");

                // The entry must give between 8 and 384 chunks, and the scene must use the same
                // number.
                if (scene.ViewChunks != spot.ViewChunks || spot.ViewChunks < 8 || spot.ViewChunks > 384)
                    return Say($"    {spot.Id}: the scene is drawn to {scene.ViewChunks} chunks, its entry says {spot.ViewChunks}");

                // The hour is a fraction of the day between 0 and 1, and the scene must open at
                // exactly that value.
                if (scene.TimeOfDay != spot.Hour || spot.Hour < 0f || spot.Hour > 1f)
                    return Say($"    {spot.Id}: the scene does not open at its hour {spot.Hour}");

                // The shot carries the spot's caption as its name.
                if (scene.Subject.Shots[0].Name != spot.Caption)
                    return Say($"    {spot.Id}: the shot is named {scene.Subject.Shots[0].Name}, not {spot.Caption}");

                // The whole view must already be planned.
                var eye = TitleShow.EyeFor(scene.Generator!, scene.Subject);
                // ColdPlans counts cells planned on demand; taking it before and after the collect
                // below shows whether anything new was planned.
                int before = scene.Generator!.Features.ColdPlans;
                var found = new List<WorldFeature>();
                // The view distance in voxels at 32 voxels a chunk. For example, 12 chunks reaches
                // 384 voxels each way from the eye.
                int reach = spot.ViewChunks * 32;
                scene.Generator.Features.Collect(new RectI(
                    (int)eye.X - reach, (int)eye.Z - reach,
                    (int)eye.X + reach, (int)eye.Z + reach), found);

                // Any rise means part of the farthest view had not been planned during
                // preparation.
                if (scene.Generator.Features.ColdPlans != before)
                    return Say($"    {spot.Id}: the longest view asked for {scene.Generator.Features.ColdPlans - before} cell(s) nobody had planned");
            }

            // No scene kind's name may contain "Mountain".
            if (Enum.GetNames<TitleSceneKind>().Any(n => n.Contains("Mountain", StringComparison.Ordinal)))
                return Say("    a scene kind is called a mountain");

            // A fresh, unprepared plan; scenes that are not spots must leave ViewChunks and
            // TimeOfDay unset.
            if (TitleWorld.Plan().Scenes.Any(s => s.Spot == null && (s.ViewChunks != null || s.TimeOfDay != null)))
                return Say("    a scene that is no spot carries a spot's view distance or hour");

            // The names of a fresh plan, in the order it will show them.
            var names = TitleWorld.Plan().Scenes.Select(s => s.Name).ToArray();
            // The expected order is Bridge, then the spots marked BeforeVillage, then Village,
            // then the other spots, each group in table order.
            var expected = (new[] { "Bridge" }).Concat(TitleSpot.All.Where(s => s.BeforeVillage).Select(s => s.Id))
                .Concat(new[] { "Village" }).Concat(TitleSpot.All.Where(s => !s.BeforeVillage).Select(s => s.Id)).ToArray();

            // Fails on any difference in order or membership.
            if (!names.SequenceEqual(expected))
                return Say("    the show runs " + string.Join(", ", names) + ", not " + string.Join(", ", expected));

            // Prints the order on success.
            Console.WriteLine("    the show runs " + string.Join(", ", names));

            // The variable's current value is saved here and restored in the finally block, so the
            // loop below leaves the environment as it found it.
            var first = Environment.GetEnvironmentVariable("BW_TITLE_FIRST");

            try
            {
                // One run for each name in the expected order, starting the show there.
                for (int start = 0; start < expected.Length; start++)
                {
                    // The value is lower-cased, so the plan's lookup of this variable must ignore
                    // case.
                    Environment.SetEnvironmentVariable("BW_TITLE_FIRST", expected[start].ToLowerInvariant());

                    // The order a plan gives with the variable set.
                    var order = TitleWorld.Plan().Scenes.Select(s => s.Name).ToArray();
                    // The expected order rotated. For example, [Bridge, A, Village, B] started at
                    // index 2 gives [Village, B, Bridge, A].
                    var rotated = expected.Skip(start).Concat(expected.Take(start)).ToArray();

                    // The failure message names the start and the order that was actually planned.
                    if (!order.SequenceEqual(rotated))
                        return Say("    BW_TITLE_FIRST=" + expected[start] + " starts the show " + string.Join(", ", order));
                }
            }
            finally { Environment.SetEnvironmentVariable("BW_TITLE_FIRST", first); }

            // Every rotation matched.
            return true;
        });

        // Takes the Woods spot, renames it, and lowers its eye to height 100, where the name and
        // the check say it sits inside the ground. Preparing must return false and report the
        // spot's id with the word "inside" on the console. Every real spot in the shared plan must
        // still be showable.
        failures += Check("a spot whose numbers put the camera inside the ground is left out of the " +
            "show with a line on the console, never shown or thrown", () =>
        {
            // A record copy with only the id changed, so the real entry stays as it is.
            TitleSpot holder = TitleSpot.Named("Woods") with { Id = "Buried" };
            // Vector3 is a value type, so this is a copy; it is changed and then written back with
            // a second with-expression.
            var buried = holder.Eye;
            buried.Y = 100f;
            holder = holder with { Eye = buried };

            // A scene made directly from the altered spot, outside the show.
            var scene = new TitleScene(holder);
            // The console is redirected to a StringWriter so the message Prepare prints can be
            // inspected.
            var console = new StringWriter();
            var was = Console.Out;
            Console.SetOut(console);
            bool prepared;

            // The console is restored in the finally block, so a throwing Prepare cannot swallow
            // the rest of the suite's output.
            try { prepared = scene.Prepare(); }
            finally { Console.SetOut(was); }

            // Echoes whatever was captured, indented like the other lines.
            Console.WriteLine($"    {console.ToString().Trim()}");

            // The scene must have finished preparing without being showable, and Prepare must have
            // returned false.
            if (prepared || scene.Showable || !scene.IsPrepared)
                return Say("    the buried spot was prepared as a scene the show would put up");

            // Both the spot's id and the word "inside" must appear, matched ordinally.
            if (!console.ToString().Contains(holder.Id, StringComparison.Ordinal) ||
                !console.ToString().Contains("inside", StringComparison.Ordinal))
                return Say("    the buried spot was left out without saying why");

            // The gate must not reject any spot in the shared plan.
            return Plan().Scenes.Where(s => s.Spot != null).All(s => s.Showable)
                || Say("    a real spot was turned away by the gate");
        });

        // Drives TitleShow.ClockFor through a run of scene changes. The title's clock starts at
        // 0.25 and must not move for a scene without an hour. Each spot must set its own hour,
        // even after the clock has run on, and the next scene without an hour must bring back
        // 0.25.
        failures += Check("the title's clock goes to a spot's own hour and comes back to the title's for the next scene that has none, through any run of spots", () =>
        {
            // The title's own time of day. `before` is the state ClockFor keeps between calls,
            // passed by reference.
            float clock = 0.25f;
            float? before = null;

            // One scene change, the way the show hands the clock on.
            void Next(float? hour)
            {
                // ClockFor returns a value only when the clock should change; a null leaves the
                // clock as it is.
                if (TitleShow.ClockFor(hour, clock, ref before) is float value)
                    clock = value;
            }

            // A scene with no hour at the start must leave 0.25 alone.
            Next(null);

            if (clock != 0.25f)
                return Say("    a scene with no hour moved the clock");

            // The first spot sets its own hour.
            Next(0.607f);

            if (clock != 0.607f)
                return Say("    the first spot did not set its hour");

            // Set by hand as if time had passed during the spot; the next spot must still get its
            // own hour.
            clock = 0.7f;
            Next(0.303f);

            if (clock != 0.303f)
                return Say("    a spot after a spot did not set its own hour");

            // After a run of two spots, a scene with no hour must return to 0.25, the title's
            // clock before the first spot, not the last value in use.
            Next(0.8f);
            Next(null);

            if (clock != 0.25f)
                return Say($"    the scene after a run of spots got {clock} on the clock, not the title's own 0.25");

            // A second scene with no hour in a row must not move the clock again.
            Next(null);
            return clock == 0.25f || Say("    a second scene with no hour moved the clock");
        });

        // Checks the village scene. It must be on its fixed seed, wearing the pinned layout, with
        // two mountains at least nine degrees up and a clear dip between them. At the middle and
        // both ends of the drift, both peaks must be in the clear band and the camera outside
        // every building. No building may span too much of the frame, no tree crown may block a
        // peak, and at least three roofs must show in the band above the menu.
        failures += Check("the village shot: two mountains over the village, both in the frame " +
            "and clear of the menu and the figure, its roofs under them", () =>
        {
            TitleScene village = Scene(TitleSceneKind.Village);

            // Without a village choice there are no peaks or site to test.
            if (!village.Showable || village.Village == null)
                return Say($"    the village scene was not found on seed {village.Seed}");

            TerrainGenerator gen = village.Generator!;
            VistaSubject subject = village.Subject;
            // The chosen village with its two peaks and their angles.
            TitleVillage.Choice choice = village.Village;
            VistaShot shot = subject.Shots[0];
            // The layout pin the title uses for this village.
            TitleLayoutPin pin = TitleWorld.VillageLayout;

            // The village scene must be on seed 479, the one that matches its pinned layout.
            if (village.Seed != 479)
                return Say($"    the village was found on seed {village.Seed}, not on {479} with its pinned layout");

            // The settlement cell the choice was made in.
            var (cellX, cellZ) = choice.Cell;

            // Fails if the cell holds no site, or if the site does not wear the pinned layout.
            if (gen.Settlements.In(cellX, cellZ) is not { } site || !TitleLayouts.Wears(site, pin.Layout))
                return Say($"    {choice.Site.Name} is not built from the title's copy of {pin.Layout}");

            // Prints how high each peak stands above the village in degrees, the height of the
            // gap, and where the camera stands.
            Console.WriteLine($"    {choice.Site.Name}: mountains {choice.LeftElevation:F0} and " +
                $"{choice.RightElevation:F0} deg over it, the gap between them at " +
                $"{choice.GapElevation:F0}; seen from {shot.StandOff:0} out, {shot.EyeLift:0} up");

            // The lower of the two peaks must stand at least nine degrees above the village.
            if (MathF.Min(choice.LeftElevation, choice.RightElevation) < 9f)
                return Say("    a mountain stands under nine degrees over the village");

            // The gap must be no higher than 60% of the lower peak. For example, peaks of 12 and
            // 15 degrees allow a gap of at most 7.2 degrees.
            if (choice.GapElevation > 0.6f * MathF.Min(choice.LeftElevation, choice.RightElevation))
                return Say("    no gap between the two mountains");

            // Features within 300 voxels of the site in each direction.
            var around = new List<WorldFeature>();
            gen.Features.Collect(
                new RectI(
                    (int)choice.Site.X - 300, (int)choice.Site.Z - 300,
                    (int)choice.Site.X + 300, (int)choice.Site.Z + 300),
                around);

            // Each building is counted once.
            var buildings = around.OfType<StructureFeature>().Distinct().ToList();

            // The middle of the drift and both its ends.
            foreach (float along in new[] { 0f, -1f, 1f })
            {
                // As in the bridge check, the bearing swings by up to SweepRadians either side.
                float bearing = shot.Bearing + along * shot.SweepRadians;
                // The eye the show puts at this bearing.
                Vector3 eye = TitleShow.EyeAtShot(gen, subject.Anchor, shot, bearing);
                var (yaw, pitch) = VistaFraming.Aim(
                    eye, subject.Anchor, shot.FrameX, shot.FrameY, Fov, Aspect);
                // Names the drift position for the failure messages.
                string where = along == 0f ? "at the middle of the drift" : "at an end of the drift";

                // Peaks are allowed a little further up the screen than the deck ends: x 0.05 to
                // 0.74, y 0.06 to 0.55.
                foreach (Vector3 peak in new[] { choice.LeftPeak, choice.RightPeak })
                {
                    var (px, py) = VistaFraming.Project(eye, yaw, pitch, peak, Fov, Aspect);

                    if (float.IsNaN(px) || px < 0.05f || px > 0.74f || py < 0.06f || py > 0.55f)
                        return Say($"    {where}, a mountain lands at ({px:F2}, {py:F2}), out of the frame or under the menu or the figure");
                }

                foreach (var building in buildings)
                {
                    // The footprint's maximum is inclusive, so its far edge is at Max + 1.
                    var fp = building.Footprint;

                    // The camera is inside a building if it is within the footprint horizontally
                    // and no higher than the top of the building's prefab.
                    if (eye.X >= fp.MinX && eye.X <= fp.MaxX + 1 && eye.Z >= fp.MinZ && eye.Z <= fp.MaxZ + 1 &&
                        eye.Y <= building.GroundY + building.Prefab.SizeY)
                        return Say("    " + where + ", the camera stands inside a building");

                    // One building must not read as a slab spanning the screen.
                    var xs = new[]
                    {
                        (fp.MinX, fp.MinZ), (fp.MaxX + 1, fp.MinZ),
                        (fp.MinX, fp.MaxZ + 1), (fp.MaxX + 1, fp.MaxZ + 1)
                    }.Select(c => VistaFraming.Project(eye, yaw, pitch,
                        new Vector3(c.Item1, building.GroundY + building.Prefab.SizeY, c.Item2), Fov, Aspect).Item1).ToList();

                    // The footprint's four top corners are projected; if none is behind the camera
                    // and the building is at least partly on screen, it must span no more than 30%
                    // of the screen's width.
                    if (!xs.Any(float.IsNaN) && xs.Max() >= 0f && xs.Min() <= 1f &&
                        xs.Max() - xs.Min() > 0.3f)
                        return Say($"    {where}, one building spans {xs.Max() - xs.Min():P0} of the frame's width");
                }

                // No crown may stand across the line to a mountain.
                var trees = new List<TerrainGenerator.GrownTree>();
                // Trees in a square 740 voxels each way from the eye, a little beyond the
                // 700-voxel sight lines tested below.
                int reach = 740;
                // Fills the list with grown trees in that square.
                gen.GrownTrees(new RectI((int)eye.X - reach, (int)eye.Z - reach, (int)eye.X + reach, (int)eye.Z + reach), trees, true);

                foreach (Vector3 peak in new[] { choice.LeftPeak, choice.RightPeak })
                {
                    // The line to each peak is cut at 700 voxels. For example, a peak 1400 voxels
                    // away is tested only to the halfway point.
                    Vector3 toward = peak - eye;
                    Vector3 end = eye + toward * MathF.Min(1f, 700f / toward.Length());

                    // Crowned reports whether a crown crosses the line from the eye to the end
                    // point.
                    if (TitleSight.Crowned(trees, eye, end))
                        return Say("    " + where + ", a crown stands across the line to a mountain");
                }

                // Counts buildings whose roof centre lands in the strip x 0.05 to 0.74, y 0.36 to
                // 0.64, with no crown between it and the eye.
                int roofs = buildings.Count(b =>
                {
                    // The roof centre is taken at the middle of the footprint, from the minimum
                    // edges to the maximum edges plus one.
                    RectI fp = b.Footprint;
                    var top = new Vector3(
                        (fp.MinX + fp.MaxX + 1) * 0.5f,
                        b.GroundY + b.Prefab.SizeY,
                        (fp.MinZ + fp.MaxZ + 1) * 0.5f);

                    // The roof centre is projected from this drift pose.
                    var (rx, ry) = VistaFraming.Project(eye, yaw, pitch, top, Fov, Aspect);
                    // NaN means behind the camera, and so not seen.
                    return !float.IsNaN(rx) && rx >= 0.05f && rx <= 0.74f && ry >= 0.36f && ry <= 0.64f &&
                        !TitleSight.Crowned(trees, eye, top);
                });

                // At least three roofs must show at each of the three drift positions.
                if (roofs < 3)
                    return Say($"    {where}, only {roofs} roof(s) seen in the clear strip over the menu's band");
            }

            // All three drift positions passed.
            return true;
        });

        // First tests ShouldChange on fixed inputs. It then streams a real world for a spot until
        // Loaded reports true, and last checks in Game.cs that the scene fade is started in one
        // place only, right after a ShouldChange call.
        failures += Check("no scene is ever shown before it is fully loaded, nor held on the screen for ever by one that never loads", () =>
        {
            // With the first argument at 27, a ready scene must not change yet; at 28 it must.
            if (TitleShow.ShouldChange(27f, ready: true, 5f))
                return Say("    a scene changed before it had been up long enough");

            // A scene that is not ready must not be brought in at 88 when the third argument is 5.
            if (TitleShow.ShouldChange(88f, ready: false, 5f))
                return Say("    a scene changed to one still loading");

            if (!TitleShow.ShouldChange(28f, ready: true, 5f))
                return Say("    a loaded scene was not brought in");

            // With the third argument at 45, the change must go ahead at 28 even though the scene
            // is not ready.
            if (!TitleShow.ShouldChange(28f, ready: false, 45f))
                return Say("    a scene that will never load held the title for ever");

            // A real world streamed until it reads as loaded.
            TitleScene scene = Plan().Scenes.First(s => s.Spot != null);
            // The eye of the first spot scene in the plan.
            Vector3 eye = TitleShow.EyeFor(scene.Generator!, scene.Subject);
            // A world with no graphics context, at 8 chunks; the empty upload emulator lets chunks
            // stream without any GPU.
            var world = new VoxelWorld((GL)null!, scene.Generator, 8)
            {
                UploadEmulator = (_, _) => { }
            };
            // The view radius is set to the render radius, so loading covers everything that would
            // be drawn.
            world.ViewRadius = world.RenderRadius;

            // Before any update, nothing is streamed, so the world must not read as loaded.
            if (TitleShow.Loaded(world, null, eye))
                return Say("    a world with nothing streamed read as loaded");

            Stopwatch stopwatch = Stopwatch.StartNew();

            // Updates for up to 120 seconds, yielding each time so background work can run.
            while (!TitleShow.Loaded(world, null, eye) && stopwatch.Elapsed.TotalSeconds < 120.0)
            {
                world.Update(eye);
                Thread.Yield();
            }

            // Still not loaded after the time limit fails.
            if (!TitleShow.Loaded(world, null, eye))
                return Say("    a world streamed for two minutes never read as loaded");

            string? source = SourceTree();

            // Unlike the spot framing check, a missing source tree fails this check.
            if (source == null)
                return Say("    the source tree is not beside the executable, so this check read nothing");

            // Game.cs is read as text for the search below.
            string game = File.ReadAllText(Path.Combine(source, "Belnozo", "Core", "Game.cs"));
            var slots = new List<int>();
            {
                // Every occurrence of the fade's start is collected, using an ordinal search.
                int i = game.IndexOf("_titleFading = 1;", StringComparison.Ordinal);

                while (i >= 0)
                {
                    slots.Add(i);
                    // Starting one past the last match finds the next occurrence, not the same one
                    // again.
                    i = game.IndexOf("_titleFading = 1;", i + 1, StringComparison.Ordinal);
                }
            }

            // The fade must start in exactly one place.
            if (slots.Count != 1)
                return Say($"    the dip between scenes starts in {slots.Count} places, not one");

            // The line before the one that starts the dip must ask TitleShow.ShouldChange.
            int lineTop = game.LastIndexOf('\n', slots[0]);
            // The newline that begins the line before the one with the fade start. The substring
            // from there to the match covers that whole line plus the start of the fade's own
            // line.
            int sectionTop = game.LastIndexOf('\n', lineTop - 1);

            // For example, with "\n  if (TitleShow.ShouldChange(t, r, w))\n    _titleFading = 1;",
            // the substring runs from the newline before the if and so contains the call.
            return game.Substring(sectionTop, slots[0] - sectionTop).Contains("TitleShow.ShouldChange(", StringComparison.Ordinal) ||
                Say("    the dip between scenes starts without asking TitleShow.ShouldChange");
        });

        // The title's view distance, clamped for the machine, must reach past its detail ring.
        // Each showable scene's whole swing must stay under 96 voxels. The far-country gate in
        // Game.cs must not depend on the title's vista flag.
        failures += Check("the title is drawn out past its detail ring, and no scene's drift leaves the ground it streamed", () =>
        {
            // Passing false to ClampForMachine gives the distance the title would actually draw on
            // this machine.
            if (ViewDistance.ClampForMachine(Game.TitleViewChunksForTests, false) <= Game.TitleDetailChunksForTests)
                return Say("    the title's view distance does not reach past its detail ring");

            foreach (TitleScene scene in Plan().Scenes.Where(s => s.Showable))
            {
                VistaShot shot = scene.Subject.Shots[0];
                // SwingVoxels is how far the camera travels across one whole swing of the drift.
                float swing = shot.SwingVoxels;

                // A swing of 96 voxels or more fails.
                if (swing >= 96f)
                    return Say($"    a whole swing of the {scene.Kind} scene's drift is {swing:0} voxels");
            }

            string? source = SourceTree();

            // A missing source tree fails this check.
            if (source == null)
                return Say("    the source tree is not beside the executable, so this check read nothing");

            string game = File.ReadAllText(Path.Combine(source, "Belnozo", "Core", "Game.cs"));
            // Finds where the gate is declared, by its exact text.
            int at = game.IndexOf("bool farCountryGated =", StringComparison.Ordinal);

            // A missing declaration fails, so the check cannot pass on code it does not see.
            if (at < 0)
                return Say("    RenderFrame no longer declares farCountryGated - this check has to follow it");

            // The declaration up to the first semicolon after it.
            string gate = game[at..game.IndexOf(';', at)];

            // The gate must not mention _menuVista.
            return !gate.Contains("_menuVista", StringComparison.Ordinal) ||
                Say("    the far country is gated on the title screen again: " + gate.Trim());
        });

        // For each spot with creatures, stands the POI's own creatures on the spot's route using
        // title-side managers. It checks their count, kind and tier, that the route is clear, and
        // that every waypoint is framed. It then ticks them for 90 s beside a dummy target, checks
        // their removal, and compares what a real game wakes at the POI before and after. Last, it
        // checks in Game.cs where the title's creatures are cleared and ticked.
        failures += Check("a spot with a patrol stands its POI's own creatures on a route: peaceful, on the route, clear of every prop, in the shot - and none anywhere else, nor after the scene", () =>
        {
            // Both databases are loaded from the game's own item and mob paths, so the real
            // content is tested.
            var items = new ItemDatabase(Paths.Items, true);
            items.Load();
            var mobs = new MobDatabase(Paths.Mobs);
            mobs.Load();

            // Counts the spots whose creatures were tested; if none were, a skip line is printed
            // at the end.
            int plans = 0;
            // One real generator per spot id, so the before and after calls for a spot read the
            // same generator, with its pin applied once.
            var reals = new Dictionary<string, TerrainGenerator>();

            // What a fresh real game on the spot's seed wakes at the pinned POI, described line by line.
            List<string>? Woken(TitleSpot spot)
            {
                // The first call for a spot builds the generator, waits for its rivers and applies
                // the pin.
                if (!reals.TryGetValue(spot.Id, out TerrainGenerator? real))
                {
                    reals[spot.Id] = real = new TerrainGenerator(spot.Seed);
                    real.PrepareRivers().Wait();
                    spot.ApplyPin(real);
                }

                // WorldRings.BiomeAt is static; it is pointed at the real generator's biomes while
                // the keeper wakes the POI, and restored in the finally block.
                Func<int, int, Biome> biomeAt = WorldRings.BiomeAt;
                WorldRings.BiomeAt = real.NaturalBiome;

                try
                {
                    // No POI means there is nothing to wake, which is reported by returning null.
                    PoiFeature? poi = TitleCreatures.FeatureOf(spot, real);

                    if (poi == null)
                        return null;

                    // A world with no graphics context, at 4 chunks, on the real generator.
                    var realWorld = new VoxelWorld(null!, real, 4);
                    var realManager = new EntityManager(realWorld, items, spot.Seed, mobs);
                    var realKeeper = new PoiKeeper(realWorld, realManager, items, mobs, spot.Seed);
                    // Wakes the POI's creatures as a game's approach would, then records what the
                    // keeper would save.
                    realKeeper.WakeForChecks(poi);
                    var remembered = new List<SavedPoi>();
                    realKeeper.CaptureTo(remembered);

                    // One line per creature. The "R" float format keeps full precision, so the
                    // smallest difference in position, facing or health shows up in the
                    // comparison.
                    var woken = realManager.Mobs.Select(m =>
                        $"{m.Kind.Species}/{m.Kind.DesignId} tier {m.Tier} at " +
                        $"({m.Feet.X:R}, {m.Feet.Y:R}, {m.Feet.Z:R}) facing {m.Facing:R} " +
                        $"health {m.Health:R}/{m.MaxHealth:R} {m.State} " +
                        $"route {(m.Patrol == null ? "none" : "SET")} " +
                        $"loot [{string.Join(", ", m.LootTable?.Select(l => $"{l.ItemId} {l.Chance:R}% {l.CountMin}-{l.CountMax}") ?? Array.Empty<string>())}] " +
                        $"wears [{string.Join(", ", m.Outfit?.Worn.Select(w => w.Item2.Id) ?? Array.Empty<string>())}] off {m.OffHand?.Id ?? "-"}").ToList();

                    // One line for each site the keeper remembers, with its opened chests and
                    // cleared packs.
                    woken.AddRange(remembered.Select(s => $"keeper remembers {s.Poi} ({s.X}, {s.Z}): " +
                        $"chests [{string.Join(",", s.OpenedChests)}] packs [{string.Join(",", s.ClearedPacks)}]"));
                    // The last line is how many creatures the blueprint owes, with each spawner's
                    // count clamped to between 1 and 8. For example, counts of 0, 3 and 12 give 1
                    // + 3 + 8 = 12.
                    woken.Add($"{poi.Blueprint.Spawners.Sum(s => Math.Clamp(s.Count, 1, 8))} owed by the blueprint");
                    // The lines, in order, are compared with SequenceEqual later.
                    return woken;
                }
                finally
                {
                    // Restores the biome lookup on every exit path.
                    WorldRings.BiomeAt = biomeAt;
                }
            }

            // What a real game wakes is recorded before any title creatures are stood up; calling
            // Plan here also makes sure every scene has been prepared.
            var plannedBy = Plan().Scenes.Where(s => s.Spot is { Creatures: true })
                .ToDictionary(s => s.Spot!.Id, s => Woken(s.Spot!));

            foreach (TitleScene scene in Plan().Scenes)
            {
                // Scenes left without a generator are skipped.
                TerrainGenerator? gen = scene.Generator;

                if (gen == null)
                    continue;

                // Each scene gets its own world, manager and keeper, and wild spawns are turned
                // off, so any creature found was stood up by the title.
                var world = new VoxelWorld(null!, gen, 4);
                var manager = new EntityManager(world, items, scene.Seed, mobs) { SuppressWildSpawns = true };
                var keeper = new PoiKeeper(world, manager, items, mobs, scene.Seed);
                // Creatures are stood up only for spots that ask for them; every other scene gets
                // null.
                var stood = scene.Spot is { Creatures: true }
                    ? TitleCreatures.Stand(scene.Spot, gen, manager, keeper, 0f) : null;

                // A scene without creatures must end with no creatures in its manager.
                if (scene.Spot is not { Creatures: true })
                {
                    if (stood == null && manager.Mobs.Count == 0)
                        continue;

                    return Say($"    {scene.Name}: a scene with no patrol has creatures");
                }

                TitleSpot spot = scene.Spot;

                // A spot that asks for creatures but whose POI is not planned fails.
                if (stood == null)
                    return Say($"    {spot.Id}: the pinned {spot.Shows} is not planned at the spot, so no creatures are stood up");

                plans++;
                // A spot with creatures is expected to carry a patrol.
                TitlePatrol patrol = spot.Patrol!;
                PoiFeature poi = TitleCreatures.FeatureOf(spot, gen)!;

                // Both the walkers list and the manager must hold exactly the patrol's count.
                if (stood.Walkers.Count != patrol.Walkers || manager.Mobs.Count != patrol.Walkers)
                    return Say($"    {spot.Id}: {stood.Walkers.Count} walkers and {manager.Mobs.Count} creatures in the manager, the spot asks for {patrol.Walkers}");

                // Only skeletons and designed mobs are accepted as the POI's own creatures.
                if (stood.Walkers.Any(m => m.Kind.Species != MobSpecies.Skeleton && m.Kind.Species != MobSpecies.Designed))
                    return Say($"    {spot.Id}: a walker is not one of the POI's own");

                // The mob names the POI's spawners ask for, compared ignoring case; a walker
                // matches by its design id or by its species name.
                var asked = poi.Blueprint.Spawners.Select(s => s.Mob).ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (Mob walker in stood.Walkers)
                    if (!asked.Contains(walker.Kind.DesignId) && !asked.Contains(walker.Kind.Species.ToString()))
                        return Say($"    {spot.Id}: a walker is a '{walker.Kind.DesignId}' ({walker.Kind.Species}), and the POI's spawners are {string.Join(", ", asked)}");

                // A tier below 1 means the walker was not stood up as a pack.
                if (stood.Walkers.Any(m => m.Tier < 1))
                    return Say($"    {spot.Id}: a walker has no tier, so it was not stood up the way the game stands up a pack");

                var ground = new GeneratedGround(gen);
                List<TitleCreatures.Footprint> foots = TitleCreatures.Footprints(poi);
                // Clearance is tested for the widest and tallest walker.
                float reach = stood.Walkers.Max(m => m.Kind.Width);
                float height = stood.Walkers.Max(m => m.Kind.Height);
                // Check returns null when the route is clear, and otherwise a reason.
                string? verdict = TitleCreatures.Check(ground, foots, patrol.Route, reach, height);

                if (verdict != null)
                    return Say($"    {spot.Id}: the route is not clear: {verdict}");

                // A route through a prop must be refused, or the check above proves nothing.
                var doubled = new List<Vector3>(patrol.Route);
                // The first waypoint is moved onto the centre of the first prop, a route the check
                // must refuse.
                var first = foots[0];
                doubled[0] = new Vector3((first.MinX + first.MaxX) * 0.5f, patrol.Route[0].Y,
                    (first.MinZ + first.MaxZ) * 0.5f);

                // If the check accepts a route through a prop, the clear verdict above proves
                // nothing.
                if (TitleCreatures.Check(ground, foots, doubled, reach, height) == null)
                    return Say($"    {spot.Id}: the route check passes a route through {first.Asset}");

                // Every waypoint in the clear part of the screen across the whole drift.
                VistaSubject subject = scene.Subject;
                // The first shot only, as in the other framing checks.
                VistaShot shot = subject.Shots[0];
                // Nine points across the drift.
                foreach (float along in new[] { -1f, -0.75f, -0.5f, -0.25f, 0f, 0.25f, 0.5f, 0.75f, 1f })
                {
                    var (eye, eyeYaw, eyePitch) = TitleShow.PoseAt(
                        gen, subject.Anchor, shot, along, Fov, Aspect);

                    foreach (Vector3 waypoint in patrol.Route)
                    {
                        // Each waypoint is lifted by half the tallest walker's height, so a
                        // walker's middle is what is framed.
                        var (sx, sy) = VistaFraming.Project(eye, eyeYaw, eyePitch,
                            waypoint + new Vector3(0f, height * 0.5f, 0f), Fov, Aspect);

                        // The same clear band the spot marks use.
                        if (float.IsNaN(sx) || sx < 0.04f || sx > 0.73f ||
                            sy < 0.12f || sy > 0.55f)
                            return Say($"    {spot.Id} at {along:+0;-0;0} of the drift: " +
                                $"the waypoint ({waypoint.X:0}, {waypoint.Z:0}) lands at ({sx:F2}, {sy:F2}), " +
                                "out of the clear part of the screen");
                    }
                }

                // Ninety seconds of ticks beside a dummy target.
                var dummy = new PatrolDummy();
                // Horizontal distance walked by each walker.
                float[] walk = new float[stood.Walkers.Count];
                var last = stood.Walkers.Select(m => m.Feet).ToList();
                // The closest any two walkers come over the run.
                float pairClosest = float.MaxValue;
                float farthest = 0f;
                // 5400 ticks of 1/60 s make 90 seconds.
                int ticks = 5400;
                // Tick time in stopwatch units, summed over the run.
                long spent = 0;

                for (int step = 0; step < ticks; step++)
                {
                    // The dummy stands on the first walker each tick, right where an aggressive
                    // creature would react to it.
                    dummy.Position = stood.Walkers[0].Position;
                    // Only the Tick call is timed.
                    long started = Stopwatch.GetTimestamp();
                    stood.Tick(ground, 1f / 60f, dummy);
                    spent += Stopwatch.GetTimestamp() - started;

                    // No walker may disappear during the run.
                    if (stood.Walkers.Count != patrol.Walkers)
                        return Say($"    {spot.Id}: a walker was lost at {step / 60f:0.0} s");

                    for (int i = 0; i < stood.Walkers.Count; i++)
                    {
                        Mob walker = stood.Walkers[i];

                        // Chasing, attacking, strafing or fleeing means a walker has turned
                        // hostile or afraid.
                        if (walker.State is MobState.Chase or MobState.Attack or MobState.Strafe or MobState.Flee)
                            return Say($"    {spot.Id}: a walker is in {walker.State} at {step / 60f:0.0} s");

                        // Aiming or reloading also fails.
                        if (walker.Aiming || walker.ReloadProgress > 0f)
                            return Say($"    {spot.Id}: a walker is aiming or loading at {step / 60f:0.0} s");

                        // Damage to a walker, or any blow landed on the dummy, fails.
                        if (walker.Health < walker.MaxHealth || dummy.Blows > 0)
                            return Say($"    {spot.Id}: something was hurt at {step / 60f:0.0} s");

                        // Distance is measured in X and Z only.
                        walk[i] += Vector2.Distance(
                            new Vector2(walker.Feet.X, walker.Feet.Z),
                            new Vector2(last[i].X, last[i].Z));
                        last[i] = walker.Feet;

                        // The first 30 ticks, half a second, are not held to the route, so the
                        // walkers can settle onto it.
                        if (step < 30)
                            continue;

                        // The route point the walker's patrol clock says it should be at.
                        Vector3 aim = walker.Patrol!.At(walker.PatrolClock).Item1;
                        float off = Vector2.Distance(
                            new Vector2(walker.Feet.X, walker.Feet.Z), new Vector2(aim.X, aim.Z));
                        farthest = MathF.Max(farthest, off);

                        // A walker may be no more than a voxel off its route point.
                        if (off > 1f)
                            return Say($"    {spot.Id}: walker {i} is {off:0.0} voxels off its route at {step / 60f:0.0} s");

                        // The walker's feet may be no more than 1.5 voxels above or below the
                        // route's height.
                        if (MathF.Abs(walker.Feet.Y - aim.Y) > 1.5f)
                            return Say($"    {spot.Id}: walker {i} stands at height {walker.Feet.Y:0.0}, the route says {aim.Y:0.0}");

                        foreach (TitleCreatures.Footprint footprint in foots)
                        {
                            // Strictly inside a prop's footprint fails; standing exactly on its
                            // edge does not.
                            bool inside = walker.Feet.X > footprint.MinX && walker.Feet.X < footprint.MaxX &&
                                walker.Feet.Z > footprint.MinZ && walker.Feet.Z < footprint.MaxZ;

                            if (inside)
                                return Say($"    {spot.Id}: walker {i} stands on {footprint.Asset} at {step / 60f:0.0} s");
                        }

                        // Each pair is measured once, by looking only at later walkers.
                        for (int j = i + 1; j < stood.Walkers.Count; j++)
                            pairClosest = MathF.Min(pairClosest, Vector2.Distance(
                                new Vector2(walker.Feet.X, walker.Feet.Z),
                                new Vector2(stood.Walkers[j].Feet.X, stood.Walkers[j].Feet.Z)));
                    }
                }

                // Each walker must cover at least 40 voxels in the 90 seconds.
                if (walk.Any(d => d < 40f))
                    return Say($"    {spot.Id}: a walker covered only {walk.Min():0} voxels in 90 s");

                // Two walkers closer than 2 voxels fails.
                if (pairClosest < 2f)
                    return Say($"    {spot.Id}: two walkers came within {pairClosest:0.0} voxels of each other");

                // Time per tick is spent × 1e6 / Frequency / ticks. For example, 27,000,000 units
                // at 10 MHz over 5400 ticks is 2.7 s and 500 µs per tick.
                Console.WriteLine($"    {spot.Id}: {stood.Walkers.Count} of the POI's creatures walked " +
                    $"{walk.Min():0}-{walk.Max():0} voxels in 90 s, " +
                    $"never more than {farthest:0.00} off the route, " +
                    $"never nearer each other than {pairClosest:0.0}; a tick of all of them costs " +
                    $"{spent * 1e6 / Stopwatch.Frequency / ticks:0.0} us");

                // The title's creatures end with the scene.
                stood.Remove();

                // Removing the creatures must empty both the walker list and the manager.
                if (stood.Walkers.Count != 0 || manager.Mobs.Count != 0)
                    return Say($"    {spot.Id}: {manager.Mobs.Count} creatures remain after the scene");

                // The title's keeper must have nothing to save.
                var left = new List<SavedPoi>();
                keeper.CaptureTo(left);

                if (left.Count != 0)
                    return Say($"    {spot.Id}: the title's keeper would save {left.Count} site(s) as beaten or opened");

                // A fresh real game must wake the same creatures after the title as before it.
                List<string>? earlier = plannedBy[spot.Id];

                // A null means the real world had no POI to wake.
                if (earlier == null)
                    return Say($"    {spot.Id}: a real world with the pinned {spot.Shows} laid has " +
                        "nothing to wake, so the leak is not checked");

                // The same generator as before, queried again now that the title's creatures have
                // come and gone.
                List<string>? later = Woken(spot);
                // Keeper lines and the closing blueprint line are not creatures, so they are left
                // out of the creature count.
                int bookkeeping = earlier.Count(f =>
                    f.StartsWith("keeper", StringComparison.Ordinal) || f.EndsWith("blueprint", StringComparison.Ordinal));

                // A real game that wakes no creatures cannot show a leak.
                if (earlier.Count - bookkeeping == 0)
                    return Say($"    {spot.Id}: a real game's approach wakes nobody, so the leak check proves nothing");

                // The lines must match exactly and in order; up to eight differing lines are
                // shown.
                if (!earlier.SequenceEqual(later!))
                    return Say($"    {spot.Id}: a real game on seed {spot.Seed} after the title is not the game before it:\n" +
                        string.Join("\n", earlier.Except(later!).Select(f => "      before: " + f)
                            .Concat(later!.Except(earlier).Select(f => "      after:  " + f)).Take(8)));

                // A keeper line before the title means a fresh game already remembered the site.
                if (earlier.Any(f => f.StartsWith("keeper", StringComparison.Ordinal)))
                    return Say($"    {spot.Id}: a fresh real game already remembers the site: " +
                        earlier.First(f => f.StartsWith("keeper", StringComparison.Ordinal)));

                // The last line recorded is the blueprint's count, which is printed with the
                // result.
                Console.WriteLine($"    {spot.Id}: a real game on seed {spot.Seed} wakes the same " +
                    $"{earlier.Count - bookkeeping} creatures ({earlier[earlier.Count - 1]}) " +
                    "before and after the title's, nothing remembered");
            }

            // Where the game itself takes the title's creatures down.
            string? source = SourceTree();

            // Without a source tree, these text tests are skipped.
            if (source != null)
            {
                string game = File.ReadAllText(Path.Combine(source, "Belnozo", "Core", "Game.cs"));
                // In BeginWorld, RemoveTitleCreatures must come before the first new EntityManager
                // after it.
                int beginWorld = game.IndexOf("private void BeginWorld(", StringComparison.Ordinal);
                int newManager = game.IndexOf("new EntityManager(", beginWorld, StringComparison.Ordinal);
                int cleared = game.IndexOf("RemoveTitleCreatures();", beginWorld, StringComparison.Ordinal);

                // A missing call, or a call after the manager is built, fails.
                if (cleared < 0 || cleared > newManager)
                    return Say("    BeginWorld does not clear the title's creatures before it builds the world's own manager");

                // The span checked runs from EndTitleShow to the next DrawTitleFade declaration.
                int endShow = game.IndexOf("private void EndTitleShow()", StringComparison.Ordinal);

                if (!game[endShow..game.IndexOf("private void DrawTitleFade", endShow, StringComparison.Ordinal)].Contains("RemoveTitleCreatures();", StringComparison.Ordinal))
                    return Say("    EndTitleShow does not clear the title's creatures");

                // The tick call must sit under an `if (_menuVista)` that comes after the last
                // TickIntro( before it.
                int ticked = game.IndexOf("_titleCreatures?.Tick(", StringComparison.Ordinal);

                if (ticked < 0 || game.LastIndexOf("if (_menuVista)", ticked, StringComparison.Ordinal) < game.LastIndexOf("TickIntro(", ticked, StringComparison.Ordinal))
                    return Say("    the title's creatures are ticked outside the title's own branch");
            }

            // Passing without testing any spot is allowed, but it is reported.
            if (plans == 0)
                Console.WriteLine("  skip  no spot stands creatures on the content in force");

            return true;
        });

        // Checks that the title leaves the real game alone. For each spot with a pin or a village
        // layout, a fresh real generator made after the title must hold no laid features or
        // clearings and wear no title layout. It must plan the same features and ground as the
        // snapshot taken before the title. If applying the pin changes nothing, a moved pin must
        // show up. Last, the village's rim and layout must not keep the title's pin.
        failures += Check("a pinned spot's POI stands in the title's world alone: after every scene, a fresh real game on its seed plans and stands as one built before the title ever ran", () =>
        {
            // No spot pins anything, so there is nothing to compare.
            if (untouched.Count == 0)
            {
                Console.WriteLine("  skip  no spot pins a POI");
                return true;
            }

            // Makes sure every scene has been planned and prepared before the fresh games are
            // compared.
            Plan();

            foreach (TitleSpot spot in TitleSpot.All.Where(s => s.Pin != null || s.VillageLayout != null))
            {
                // A new generator, with its rivers ready.
                TerrainGenerator real = Fresh(spot.Seed);

                // A fresh game must start with no laid features and no clearings.
                if (real.Features.Overlaid.Count != 0 || real.Features.Clearings != 0)
                    return Say($"    {spot.Id}: a fresh real world holds {real.Features.Overlaid.Count} laid feature(s) and {real.Features.Clearings} clearing(s)");

                TitleLayoutPin? layoutPin = spot.VillageLayout;

                if (layoutPin != null)
                {
                    // The nearest settlement within 2 must not wear any of the title's layouts.
                    string? worn = real.Settlements.Nearest(layoutPin.X, layoutPin.Z, 2)?.Layout;

                    if (worn != null)
                        return Say("    " + spot.Id + ": a fresh real game's village wears the title's layout " + worn);
                }

                // The view taken before any scene was planned.
                var (features, columns) = untouched[spot.Id];
                // The same view from the game built after the title.
                var (featuresAfter, columnsAfter) = RealView(spot, real);

                // Feature keys compared as sets, with up to four differences listed.
                if (!features.SetEquals(featuresAfter))
                    return Say($"    {spot.Id}: a real game after the title plans {featuresAfter.Except(features).Count()} feature(s) more and {features.Except(featuresAfter).Count()} fewer: " +
                        string.Join("; ", featuresAfter.Except(features).Concat(features.Except(featuresAfter)).Take(4)));

                // Ground heights compared in order.
                if (!columns.SequenceEqual(columnsAfter))
                    return Say("    " + spot.Id + ": a real game after the title stands different ground over the spot's country");

                // A pin that reads the same as no pin: the comparison must still be able to see one.
                TerrainGenerator pinned = Fresh(spot.Seed);
                // The pin applied to a separate fresh generator, to see whether it changes
                // anything.
                spot.ApplyPin(pinned);

                // If the pinned view equals the unpinned one, the comparison above could not have
                // told a pin from no pin, so the following lines prove it could.
                if (RealView(spot, pinned).Item1.SetEquals(features))
                {
                    TitlePin? pin = spot.Pin;

                    // That sameness is accepted only if the natural plan already stands the POI at
                    // the site and the pin has no turn.
                    if (pin != null && (TitleCreatures.FeatureOf(spot, Fresh(spot.Seed)) == null || pin.Turn != 0))
                        return Say($"    {spot.Id}: a real world with the pin laid reads the same as one without, yet the natural plan does not stand {spot.Shows} at ({pin.X}, {pin.Z}) - the check proves nothing");

                    // A village pin is tested by swapping in another layout from the title's
                    // folder.
                    string? other = spot.VillageLayout != null ? OtherTitleLayout(spot.VillageLayout.Layout) : null;

                    if (spot.VillageLayout != null && other == null)
                        return Say("    " + spot.Id + ": its village pin changes nothing and the title holds no other layout to prove the comparison with");

                    // The pin shifted MovedPin voxels along X, and the village pin given the other
                    // layout.
                    TitleSpot moved = spot with
                    {
                        Pin = spot.Pin == null ? null : spot.Pin with { X = spot.Pin.X + MovedPin },
                        VillageLayout = spot.VillageLayout == null ? null : spot.VillageLayout with { Layout = other! },
                    };

                    TerrainGenerator movedWorld = Fresh(spot.Seed);

                    // && binds tighter than ||, so this fails when a moved POI pin plans nothing,
                    // or when the moved view still equals the unpinned one.
                    if (moved.ApplyPin(movedWorld) == null && moved.Pin != null || RealView(moved, movedWorld).Item1.SetEquals(features))
                        return Say("    " + spot.Id + ": the pin moved reads the same as no pin at all - the comparison cannot see a pin, so it proves nothing");

                    // Explains why the unchanged pin was accepted.
                    Console.WriteLine("    " + spot.Id + ": the natural planner already builds what the pin holds, so it changes nothing there today (it holds the shot against a later content change); moved, the comparison sees it");
                }

                // The feature and column counts compared for this spot.
                Console.WriteLine($"    {spot.Id}: a real game on seed {spot.Seed} plans the same {features.Count} features and {columns.Count:N0} columns before and after the title");
            }

            // The village scene is checked separately, below.
            TitleScene village = Scene(TitleSceneKind.Village);

            if (village.Showable && village.Village is { } choice)
            {
                var (cellX, cellZ) = choice.Cell;

                // Only a site that wears a layout is tested.
                if (village.Generator!.Settlements.In(cellX, cellZ) is { } site && site.Layout != null)
                {
                    // The site with its layout cleared, for comparing rims.
                    SettlementSite unpinned = site;
                    unpinned.Layout = null;
                    // The rim is worked out once, the rim cache is cleared, and the rim is worked
                    // out again; any difference means a rim worked out for the pinned layout was
                    // cached and reused.
                    float rim = VillageGroundFeature.MaxRim(in unpinned);
                    VillageGroundFeature.ForgetRims();

                    if (VillageGroundFeature.MaxRim(in unpinned) != rim)
                        return Say($"    the village's rim, unpinned, reads {rim:0.0} after the title and {VillageGroundFeature.MaxRim(in unpinned):0.0} built fresh - the pinned rim leaked");

                    // Without the pin, the site must not be given the title's layout object.
                    SettlementLayout? layout = SettlementLayouts.LayoutOf(unpinned);

                    if (layout != null && ReferenceEquals(layout, SettlementLayouts.Pinned(site.Layout)))
                        return Say("    the village's site, unpinned, is still drawn the title's copy");
                }

                // The same pin the village scene uses.
                TitleLayoutPin pin = TitleWorld.VillageLayout;
                // A fresh generator on seed 479, searching within 6 of the pin for a site that
                // wears any layout.
                string? worn = Fresh(479).Settlements.Nearest(pin.X, pin.Z, 6)?.Layout;

                if (worn != null)
                    return Say($"    a fresh real game on seed {479} hands out a village wearing the title's layout {worn}");

                // Printed when no fresh village wears a title layout.
                Console.WriteLine($"    Village: a real game on seed {479} draws its own layouts; the title's copy stays the title's");
            }

            // Every spot and the village passed.
            return true;
        });

        // The total the suite reports.
        return failures;
    }

    // Any settlement layout in the title's folder other than the given one.
    private static string? OtherTitleLayout(string layout)
    {
        // Loads every layout in the title's layout folder.
        var files = new SettlementLayoutDatabase(TitleLayouts.Folder);
        files.Load();

        // The first id that differs from the given one, ignoring case; null if the folder holds no
        // other layout.
        return files.All.Select(l => l.Id).FirstOrDefault(id =>
            !string.Equals(id, layout, StringComparison.OrdinalIgnoreCase));
    }

    // A real game's generator on the seed, its rivers ready.
    private static TerrainGenerator Fresh(int seed)
    {
        // A new generator on the seed; its rivers are prepared before it is returned.
        var generator = new TerrainGenerator(seed);
        // Blocks until the rivers are ready.
        generator.PrepareRivers().Wait();
        return generator;
    }

    /// <summary>
    /// Builds the real game's view of a spot's window: a set of feature keys, with a POI's
    /// blueprint id appended after a bar so a different POI at the same key counts as a different
    /// feature. It also builds a list of ground heights sampled every 16 voxels, Z in the outer
    /// loop, with the window's maximum edges excluded. Callers compare the heights with
    /// SequenceEqual, so the sampling order matters.
    /// </summary>
    private static (HashSet<string> features, List<int> columns) RealView(
        TitleSpot spot, TerrainGenerator world)
    {
        // The same window the real-spot check uses.
        RectI window = TitleSpotCheck.Window(spot);
        var features = new List<WorldFeature>();

        // Collecting may plan cells in the world it is given.
        world.Features.Collect(window, features);

        var columns = new List<int>();

        // The window is walked in steps of 16, rows of Z outside and X inside.
        for (int z = window.MinZ; z < window.MaxZ; z += 16)
            for (int x = window.MinX; x < window.MaxX; x += 16)
                columns.Add(world.GetHeight(x, z));

        // Returned as a named tuple: features first, then columns.
        return (
            features.Select(f => TitleSpotCheck.Key(f) +
                (f is PoiFeature p ? "|" + p.Blueprint.Id : "")).ToHashSet(),
            columns);
    }

    // The source tree beside the solution file above the executable.
    private static string? SourceTree()
    {
        // Walks up from the executable's folder. The first folder holding a .slnx or .sln file
        // decides the result: its src folder if that exists, otherwise null, without searching any
        // higher.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            // A folder with neither kind of solution file is passed over.
            if (!dir.EnumerateFiles("*.slnx").Any() && !dir.EnumerateFiles("*.sln").Any())
                continue;

            // The source tree is expected at src beside the solution file.
            string source = Path.Combine(dir.FullName, "src");
            return Directory.Exists(source) ? source : null;
        }

        // No solution file was found anywhere above the executable.
        return null;
    }

    // The height of an asset's top above its ground, four cells to a voxel.
    private static float PropTop(string asset)
    {
        // Resolves the asset's placed cells.
        var placed = BuildingDesign.ResolveAsset(asset);
        // An asset with no cells is given 99 voxels, so any eye near its footprint counts as
        // inside it.
        if (placed?.Cells is not { Count: > 0 })
            return 99f;

        // Cells are a quarter of a voxel, so a top cell at Y 11 gives (11 + 1) / 4 = 3 voxels.
        return (placed.Cells.Max(c => c.Y) + 1) / 4f;
    }

    /// <summary>
    /// Prints the reason and returns false, so a check can end in `condition || Say(reason)`.
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    /// <summary>
    /// Runs one check. An exception is printed with its type and message and counted as a failure.
    /// The pass or FAIL line comes after the check's own indented lines, and the result is 1 for a
    /// failure and 0 otherwise.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception ex) { Console.WriteLine($"    threw {ex.GetType().Name}: {ex.Message}"); ok = false; }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    // Four voxels each way around a mark.
    internal static RectI MarkBox(Vector3 mark) => new((int)mark.X - 4, (int)mark.Z - 4,
        (int)mark.X + 4, (int)mark.Z + 4);

    /// <summary>
    /// A combat target for the patrol check that never loses health and never dies. ApplyDamage
    /// only counts blows, so any attack by a walker shows up as a non-zero Blows; Heal and
    /// AddStatus do nothing.
    /// </summary>
    private sealed class PatrolDummy : ICombatTarget
    {
        /// <summary>
        /// Set each tick to the first walker's position.
        /// </summary>
        public Vector3 Position
        {
            get;
            set;
        }

        /// <summary>
        /// Health and MaxHealth are fixed at 100, so the target never appears hurt.
        /// </summary>
        public float Health => 100f;

        public float MaxHealth => 100f;

        /// <summary>
        /// Always alive, so walkers never lose interest in it because it died.
        /// </summary>
        public bool IsAlive => true;

        /// <summary>
        /// Number of times ApplyDamage was called.
        /// </summary>
        public int Blows
        {
            get; private set;
        }

        /// <summary>
        /// Damage amount, knockback and source are ignored; only the call is counted.
        /// </summary>
        public void ApplyDamage(float amount, Vector3 knockback, ICombatTarget? source)
        {
            Blows++;
        }

        public void Heal(float amount)
        {
        }

        public void AddStatus(StatusKind kind, float magnitude, float duration)
        {
        }
    }
}
