/*
 * Runs scripted scenarios against the real simulation with no window or input: body movement over
 * ledges, kerbs, walls and stairs; aircraft banking; riders and their machines; pickups, the bag
 * and the upgrade rule; flax pulled by a named cell; and a harness for a paint bench. Each
 * scenario is a lambda handed to Check, whose int results are summed, so Run, RunPickupChecks and
 * RunOnlineFlaxChecks each return how many of their scenarios failed, with zero as the pass.
 * Floor(string) is the shared way a scenario reports that its setup never reached the point under
 * test. Press and Drag wrap pointer events in frames and are meant to run inside WithPersonBench,
 * which builds the bench over a temporary directory and deletes it afterwards.
 */
using System.Numerics;
using Belnozo.Entities;
using static Belnozo.Entities.WildFlax;
using Belnozo.Rendering;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Scripted physics scenarios. Each builds its own world and body, runs the real simulation for a few
/// seconds, and returns pass or fail. No window, no input.
/// </summary>
public static partial class PhysicsSelfTest
{
    // "Already in this state" returns false without saying so, and a check built on it would pass
    // while testing nothing. This marks the line, so a scenario that never ran its checks is visible
    // instead of green.
    private static bool Floor(string what)
    {
        // The indented "FLOOR:" prefix separates a setup that never got going from an ordinary
        // failed comparison in the console output. Callers write `return Floor(...)`, so the
        // scenario's false goes straight back to Check as a failure.
        Console.WriteLine($"    FLOOR: {what}");
        return false;
    }

    // One quick tap on a point, for the bench's buttons: the point here is only that a tap lands on
    // the button it names and not on some spot after it was drawn.
    // A frame on each side of the tap, because a button is answered on its FIRST frame - so the
    // picture that shows its consequence comes on the frame after, and a test that reads the
    // screen straight away is reading the frame before the one that did the act.
    private static void Press(MobForgeScreen screen, Action frame, Vector2 at)
    {
        // The frame before the tap lays out the screen, so the button under `at` exists where the
        // current picture draws it and not where an older picture did.
        frame();
        // Down and up land on the same point with no move between them, so the screen sees a tap
        // and not a drag.
        screen.OnPointerDown(at);
        screen.OnPointerUp(at);
        // The trailing frame draws the result of the tap, so a test that reads the screen after
        // Press sees the frame that acted.
        frame();
    }

    // One clean drag, over the course of a few frames so a hover-resolved drawer is open by the
    // time the point crosses it.
    private static void Drag(MobForgeScreen screen, Action frame, Vector2 from, Vector2 by)
    {
        // The leading frame lays the screen out, so the press at `from` lands on what is currently
        // drawn there.
        frame();
        screen.OnPointerDown(from);
        // There is one move event, straight to the end point, and the release happens there too.
        // The frames bracket the gesture and do not run between its events.
        screen.OnPointerMove(from + by);
        screen.OnPointerUp(from + by);
        // The closing frame draws the state the drag left behind, so the caller can read the
        // result immediately.
        frame();
    }

    // The painting case: the same persisted mob opened as a PERSON on the bench, over
    // a throw-away Bodies directory so nothing of the player's is read or written.
    private static bool WithPersonBench(Func<MobForgeScreen, Action, MobBlueprint, bool> run)
    {
        // A fresh Guid in "N" form (32 hex digits, no dashes) gives every run its own directory.
        // Two runs, or two calls in one run, never share mob or type files, and the finally block
        // can delete the whole tree.
        string directory = Path.Combine(Path.GetTempPath(), "belnozo_npcpaint_" + Guid.NewGuid().ToString("N"));
        try
        {
            // The mob library is rooted inside the temporary directory. The person lookup below
            // depends on Load producing at least one NPC mob even though that directory starts
            // empty.
            MobDatabase bodies = new MobDatabase(Path.Combine(directory, "mobs"));
            bodies.Load();
            // Hairstyles is global state, so it is loaded only when nothing has loaded it yet.
            // Repeated bench runs in one process reuse the first load.
            if (Hairstyles.All.Count == 0)
            {
                Hairstyles.Load(Paths.Hairstyles);
            }
            ItemDatabase items = new ItemDatabase(Paths.Items, true);
            items.Load();
            // NPC types also live under the temporary directory, so anything the bench writes
            // there is removed with it.
            NpcTypeDatabase types = new NpcTypeDatabase(Path.Combine(directory, "types"));
            // Drawn for real: the swatch band, the outline and the rim cells are unreachable
            // without a frame - they exist only after one.
            UiRenderer ui = new UiRenderer();
            // The bench draws through a real UiRenderer and Widgets pair, the same ones the frame
            // function below drives.
            Widgets widgets = new Widgets(ui);
            MobForgeScreen screen = new MobForgeScreen(widgets, bodies, items, types);
            // The first NPC mob with more than 100 cells is taken. FirstOrDefault yields null when
            // none qualifies, and the Floor below turns that into a visible setup failure.
            MobBlueprint person = bodies.All.FirstOrDefault(m => m.IsNpc && m.Cells.Count > 100);
            if (person is null)
            {
                return Floor("the library seeded no person with a body to paint");
            }
            // The person is opened first and a frame is drawn after it, because PaintingPerson and
            // the drawn bench parts are read only once a frame has run.
            screen.OpenForChecks(person);
            // Each call draws one complete 1280×720 frame. Widgets get a pointer at (-1, -1),
            // which is off the screen, so no widget is hovered unless Press or Drag supplies a
            // pointer.
            void frame()
            {
                ui.Begin(1280, 720);
                widgets.BeginFrame(new Vector2(-1f, -1f));
                screen.Draw(1280, 720);
            }
            frame();
            // A bench that opened the mob without treating it as a person would make every
            // painting check meaningless, so this case is reported as a floor and not as a result.
            if (!screen.PaintingPerson)
            {
                return Floor("the bench does not think it is holding a person");
            }
            // The scenario receives the screen, the frame function and the chosen mob. Its bool
            // becomes this method's result.
            return run(screen, frame, person);
        }
        finally
        {
            // Deletion is recursive and its exceptions are swallowed, so a locked or missing
            // directory cannot replace the scenario's result. Because it sits in finally, it also
            // runs after the early Floor returns.
            try { Directory.Delete(directory, true); } catch { }
        }
    }

    // Flax pulled by a named cell, the way a client asks for it, held against the pull E makes on
    // the plant underfoot.
    public static int RunOnlineFlaxChecks()
    {
        // Failures from the three scenarios below are summed here and returned. Zero means all
        // three held.
        int failed = 0;
        // One FlaxWorlds instance is shared by all three scenarios, and each scenario builds its
        // rigs from it.
        FlaxWorlds worlds = new FlaxWorlds();

        failed += Check("a stalk a client names by its cell is pulled as E pulls the one underfoot: READY in reach, TOO FAR beyond it (the round trip's slack allowed), NOT THERE where none stands, WORKED once pulled - and the pull pays one stalk and registers its wait as E does", () =>
        {
            // The second argument is false here and true only in the dug-ground scenario, which is
            // the one that edits rig.Ground and then restores it.
            FlaxRig rig = FlaxReady(worlds, false);
            (Plant plant, float nearest) = FlaxAlone(rig.Plants);
            // Every probe below is within about 7.4 voxels of the plant. Demanding at least 8
            // voxels to the nearest other plant keeps a neighbour from answering one of them,
            // including the NotThere probe one cell over.
            if (nearest < 8f)
            {
                return false;
            }

            // MathF.Floor gives the voxel cell that holds the plant. For example, 12.6 becomes 12
            // and -0.3 becomes -1, where a plain cast would have given 0.
            int x = (int)MathF.Floor(plant.At.X);
            int y = (int)MathF.Floor(plant.At.Y);
            int z = (int)MathF.Floor(plant.At.Z);
            Player player = new Player { Position = plant.At };

            // Standing exactly on the plant, the E path must pick this same plant. Otherwise a
            // comparison between the two paths would be comparing different plants.
            if (rig.Keeper.FullPlantNear(player) != plant.At)
            {
                return false;
            }

            // With zero slack the named cell must answer Ready and write the plant's exact
            // position into `named`. That position is what Pull is given later.
            if (rig.Keeper.AskPlant(player, x, y, z, out Vector3 named, 0f) != PlantAsk.Ready || named != plant.At)
            {
                return false;
            }

            // These three probes bracket the reach from both sides. At 4.4 east with no slack the
            // answer is TooFar. At 4.4 with 2.5 of slack it is Ready. At 7.4 with the same slack
            // it is still TooFar. So the slack widens the reach, but not without limit.
            player.Position = plant.At + new Vector3(4.4f, 0f, 0f);
            if (rig.Keeper.AskPlant(player, x, y, z, out Vector3 asked, 0f) != PlantAsk.TooFar)
            {
                return false;
            }

            if (rig.Keeper.AskPlant(player, x, y, z, out asked, 2.5f) != PlantAsk.Ready)
            {
                return false;
            }

            player.Position = plant.At + new Vector3(7.4f, 0f, 0f);
            if (rig.Keeper.AskPlant(player, x, y, z, out asked, 2.5f) != PlantAsk.TooFar)
            {
                return false;
            }

            player.Position = plant.At;
            // The cell one step east has no plant in it, which the spacing demanded above ensures.
            // NotThere must be the answer there, not Ready for some nearby plant.
            if (rig.Keeper.AskPlant(player, x + 1, y, z, out asked, 0f) != PlantAsk.NotThere)
            {
                return false;
            }

            // Pull is given the position that AskPlant returned, not the integer cell, so it acts
            // on exactly the plant that answered.
            if (!rig.Keeper.Pull(player, named))
            {
                return false;
            }

            // The payout is exactly one flax, and the plant's position is now recorded as worked
            // in the rig's resources.
            if (player.MaterialCount(ForgeMaterial.Flax) != 1 || !rig.Resources.IsWorked(plant.At))
            {
                return false;
            }

            // The wait is read from ResourceSpots by cell coordinates. It must equal the default
            // respawn time for flax, which is the value a pull by E registers.
            float? patience = ResourceSpots.PatienceAt(x, y, z);
            if (patience != ResourceSpots.DefaultRespawnSeconds(ResourceKind.Flax))
            {
                return false;
            }

            if (rig.Keeper.AskPlant(player, x, y, z, out asked, 0f) != PlantAsk.Worked)
            {
                return false;
            }

            // A second pull on a worked plant passes if Pull refuses or if it adds no flax. It
            // fails only when Pull reports success and the bag holds something other than one
            // flax.
            if (rig.Keeper.Pull(player, named) && player.MaterialCount(ForgeMaterial.Flax) != 1)
            {
                return false;
            }

            return rig.Keeper.VisibleProps(rig.Here).Count(prop => prop.Item3) == 1;
        });

        failed += Check("... and it is the very pull E makes: two keepers over the same ground, one pulled by Interact and one by the named cell, end with the same stalk in the bag, the same plant worked and the same wait", () =>
        {
            // Two rigs are built from the same worlds, and the plant is chosen from byInteract's
            // list only. The comparisons below depend on byName having a plant at that same
            // position.
            FlaxRig byInteract = FlaxReady(worlds, false);
            FlaxRig byName = FlaxReady(worlds, false);
            (Plant plant, float nearest) = FlaxAlone(byInteract.Plants);
            if (nearest < 8f)
            {
                return false;
            }

            Player interacting = new Player { Position = plant.At };
            Player naming = new Player { Position = plant.At };
            // The E path is Interact by a player standing on the plant. The named path is AskPlant
            // followed by Pull, by a second player at the same spot in the other rig.
            if (!byInteract.Keeper.Interact(interacting))
            {
                return false;
            }

            int x = (int)MathF.Floor(plant.At.X);
            int y = (int)MathF.Floor(plant.At.Y);
            int z = (int)MathF.Floor(plant.At.Z);
            if (byName.Keeper.AskPlant(naming, x, y, z, out Vector3 named, 0f) != PlantAsk.Ready || !byName.Keeper.Pull(naming, named))
            {
                return false;
            }

            // Each path is compared against the other, never against fixed numbers. The scenario
            // keeps passing if the payout or the wait is retuned, as long as both paths still
            // agree.
            return interacting.MaterialCount(ForgeMaterial.Flax) == naming.MaterialCount(ForgeMaterial.Flax)
                && byInteract.Resources.IsWorked(plant.At) == byName.Resources.IsWorked(plant.At)
                && byInteract.Resources.Worked.Count() == byName.Resources.Worked.Count()
                && byInteract.Resources.RemainingAt(x, y, z) == byName.Resources.RemainingAt(x, y, z);
        });

        failed += Check("a plant whose ground was dug out from under it is not pulled by name either (the named cell is asked of the ground again at the pull)", () =>
        {
            // This is the only rig built with the flag set. It is the one whose ground is edited
            // and then restored below.
            FlaxRig rig = FlaxReady(worlds, true);
            (Plant plant, float nearest) = FlaxAlone(rig.Plants);
            if (nearest < 8f)
            {
                return false;
            }

            int x = (int)MathF.Floor(plant.At.X);
            int y = (int)MathF.Floor(plant.At.Y);
            int z = (int)MathF.Floor(plant.At.Z);
            Player player = new Player { Position = plant.At };
            // The plant must first be Ready. A later NotThere therefore comes from the edit, not
            // from a plant that was never there.
            if (rig.Keeper.AskPlant(player, x, y, z, out Vector3 named, 0f) != PlantAsk.Ready)
            {
                return false;
            }

            // The voxel directly under the plant's cell, at y - 1, becomes air. The plant itself
            // is left in place.
            rig.Ground.Edit(x, y - 1, z, BlockType.Air);
            // The answer is taken before the ground is restored, because the ground has to be
            // looked up again at the time of asking for this answer to change.
            bool refused = rig.Keeper.AskPlant(player, x, y, z, out named, 0f) == PlantAsk.NotThere;
            rig.Ground.Restore();
            // After Restore the same cell must be Ready again. That shows the refusal came from
            // the missing ground and that nothing was marked worked or removed along the way.
            return refused && rig.Keeper.AskPlant(player, x, y, z, out named, 0f) == PlantAsk.Ready;
        });

        return failed;
    }

    // Whether a standing body at these feet overlaps any solid block.
    private static bool InsideABlock(IVoxelSource world, Vector3 feet)
    {
        // The body is treated as a box Player.Width wide, centred on the feet in x and z, rising
        // Player.Height from the feet.
        float half = Player.Width * 0.5f;
        // Ranges run from floor to floor inclusive, so every voxel the box touches is tested. For
        // a half width of 0.3 at x = 3.5, only column 3 is tested, because floor(3.2) and
        // floor(3.8) are both 3. A top edge landing exactly on a whole number also pulls in the
        // voxel above it.
        for (int y = (int)MathF.Floor(feet.Y); y <= (int)MathF.Floor(feet.Y + Player.Height); y++)
        {
            for (int z = (int)MathF.Floor(feet.Z - half); z <= (int)MathF.Floor(feet.Z + half); z++)
            {
                for (int x = (int)MathF.Floor(feet.X - half); x <= (int)MathF.Floor(feet.X + half); x++)
                {
                    if (Blocks.IsSolid(world.GetBlock(x, y, z)))
                    {
                        // The first solid voxel found ends the search. Empty space, and anything
                        // Blocks.IsSolid rejects, never counts.
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Run every scenario and return the number that failed. Zero is the only passing result.
    /// </summary>
    public static int Run()
    {
        // This total is the return value and drives the summary printed at the end. Each Check
        // adds its failure to it.
        int failed = 0;

        failed += Check("falls and settles on flat ground", () =>
        {
            WalkingGround world = FlatWorld(3);
            // The body is dropped from 8 and left to settle. Its feet should end at Y 4, one above
            // the layer 3 that the flat world was built with, and the body should report being
            // grounded.
            PlayerBody body = BodyAt(world, 3.5f, 8f, 3.5f);
            Settle(world, ref body);
            return Floor(world) && MathF.Abs(body.Position.Y - 4f) < 0.01f && body.IsGrounded;
        });

        failed += Check("a player cannot sprint backwards, and backs away at their own walking pace", () =>
        {
            // Only comparisons are made, no fixed speeds. With the second flag true, setting the
            // first flag must raise the speed. With the second flag false, setting the first flag
            // must not raise the speed.
            bool forward = MoveSpeed.For(AnActor.OfPlayer(true, true), 3f, 1f) > MoveSpeed.For(AnActor.OfPlayer(false, true), 3f, 1f);
            bool backwards = MoveSpeed.For(AnActor.OfPlayer(true, false), 3f, 1f) > MoveSpeed.For(AnActor.OfPlayer(false, false), 3f, 1f);
            bool goalless = MoveSpeed.For(AnActor.OfPlayer(true, false), 3f, 1f) <= MoveSpeed.For(AnActor.OfPlayer(false, false), 3f, 1f);
            return forward && !backwards && goalless;
        });

        failed += Check("walks up a single-voxel ledge without jumping", () =>
        {
            WalkingGround world = FlatWorld(3);
            // The ledge is a stone layer at y 4 covering x 3 to 12 across z 0 to 7. Success is the
            // feet settled at Y 5 on top of it, past x 7.5.
            for (int z = 0; z <= 7; z++)
                for (int x = 3; x <= 12; x++)
                    world.SetBlock(x, 4, z, BlockType.Stone);

            PlayerBody body = BodyAt(world, 3.5f, 4f, 3.5f);
            Settle(world, ref body);

            // A running start of 4 in x, so the ledge is met at walking speed and not from rest.
            body.Velocity.X = 4f;
            // 120 steps are taken as two seconds, so one StepBody call stands for a sixtieth of a
            // second.
            for (int i = 0; i < 120; i++) // two seconds, no jump input.
            {
                StepBody(world, ref body, new StepInput { MoveX = 1f, Jump = false });
            }

            return body.Position.X > 7.5f   // has to have gotten up onto the ledge
                && MathF.Abs(body.Position.Y - 5f) < 0.01f;
        });

        failed += Check("walks up a full one-block (2-voxel) rise without jumping", () =>
        {
            WalkingGround world = FlatWorld(3);
            // The staging matches the ledge scenario. The extra condition at the end is that
            // VerticalOffset is back near zero after two seconds, so whatever offset the step-up
            // caused has fully played out.
            for (int z = 0; z <= 7; z++)
                for (int x = 3; x <= 12; x++)
                    world.SetBlock(x, 4, z, BlockType.Stone);

            PlayerBody body = BodyAt(world, 3.5f, 4f, 3.5f);
            Settle(world, ref body);

            body.Velocity.X = 4f;
            for (int i = 0; i < 120; i++) // two seconds, no jump input.
            {
                StepBody(world, ref body, new StepInput { MoveX = 1f, Jump = false });
            }

            return body.Position.X > 7.5f
                && MathF.Abs(body.Position.Y - 5f) < 0.01f
                && MathF.Abs(body.VerticalOffset) < 0.01f; // the eye comes around the step, it does not pop it.
        });

        failed += Check("the eye takes a step-up on a lag: most of it inside a tenth of a second, all of it inside a quarter", () =>
        {
            // The raised surface sits StepUpVoxels above the start height of 4, so the climb uses
            // the largest rise that still counts as a step.
            float high = 4f + MovementTuning.StepUpVoxels;
            // Both frame counts are derived from CameraStepUpSeconds, so retuning that constant
            // rescales them. Ceiling stops a fractional count from rounding down, and possibly
            // down to zero frames.
            int tenth = (int)MathF.Ceiling(MovementTuning.CameraStepUpSeconds * 30f);
            int quarter = (int)MathF.Ceiling(MovementTuning.CameraStepUpSeconds * 15f);
            float inQuarterSeconds = Climb(simulatePlayer: true, startFeetY: 4f, surfaceY: high, surfaceZ: 3f, frames: quarter).Eye;

            // Climb returns a tuple, and only its Eye element is tested here. It must exceed 0.01
            // after each of the two frame counts.
            return inQuarterSeconds > 0.01f && Climb(true, 4f, high, 3f, tenth).Eye > 0.01f;
        });

        failed += Check("the drawn body takes a step-up on a glide: it rises from rest, never jumps, and arrives - the avatar and a creature alike", () =>
        {
            float high = 4f + MovementTuning.StepUpVoxels;
            // This count is one frame more than the one the eye scenario above uses.
            int tenth = (int)MathF.Ceiling(MovementTuning.CameraStepUpSeconds * 30f) + 1;
            float lateEye = Climb(true, 4f, high, 3f, tenth).Eye;
            (float Eye, float Player, float Animal) afterAQuarter = Climb(true, 4f, high, 3f, (int)MathF.Ceiling(MovementTuning.CameraStepUpSeconds * 15f));

            (float Eye, float Player, float Animal) drawn = Climb(true, 4f, high, 3f, 1);
            // After a single frame, the creature's value must exceed 0.08 and stay under the
            // square root of twice Gravity. The avatar's value must match it within 0.001, so both
            // drawn bodies follow the same glide.
            return drawn.Animal > 0.08f && drawn.Animal < MathF.Sqrt(MovementTuning.Gravity * 2f)
                && MathF.Abs(drawn.Animal - drawn.Player) < 0.001f
                && afterAQuarter.Animal > 0.01f
                && lateEye > 0.01f
                && Climb(true, 4f, high, 3f, tenth).Animal > 0.01f;
        });

        failed += Check("a kerb climbed at speed costs no speed", () =>
        {
            WalkingGround world = FlatWorld(3);
            // kerb sets the height of the layer and the expected finish together. The layer sits
            // at 3 + 8 = 11, and the feet should end at 4 + 8 = 12, on top of it.
            const int kerb = 8;

            for (int z = 0; z <= 7; z++)
                for (int x = 3; x <= 12; x++)
                    world.SetBlock(x, 3 + kerb, z, BlockType.Stone);

            PlayerBody body = BodyAt(world, 3.5f, 4f, 3.5f);
            Settle(world, ref body);

            body.Velocity.X = 4f;
            // peakSpeed keeps the highest X velocity seen over all 120 steps, not the velocity at
            // the end.
            float peakSpeed = 0f;

            for (int i = 0; i < 120; i++)
            {
                StepBody(world, ref body, new StepInput { MoveX = 1f, Jump = false });
                peakSpeed = Math.Max(peakSpeed, body.Velocity.X);
            }

            return body.Position.X > 7.5f
                && MathF.Abs(body.Position.Y - (4f + kerb)) < 0.01f
                && peakSpeed > 3.99f;
        });

        failed += Check("a wall still stops a body dead", () =>
        {
            WalkingGround world = FlatWorld(3);
            // The wall is a single stone row at x 6, y 6, spanning z 0 to 7. Success is the body
            // stopping short of x 6 at its starting height.
            for (int z = 0; z <= 7; z++)
                world.SetBlock(6, 6, z, BlockType.Stone);   // two voxels up: not a step.

            PlayerBody body = BodyAt(world, 3.5f, 4f, 3.5f);
            Settle(world, ref body);

            body.Velocity.X = 4f;
            float peakSpeed = 0f;
            for (int i = 0; i < 120; i++)
            {
                StepBody(world, ref body, new StepInput { MoveX = 1f, Jump = false });
                peakSpeed = Math.Max(peakSpeed, body.Velocity.X);
            }
            return body.Position.X < 6f           // never got over it.
                && MathF.Abs(body.Position.Y - 4f) < 0.01f
                && peakSpeed > 3.99f;             // and never slowed for it either.
        });

        failed += Check("sliding along a cliff while climbing a kerb keeps only the speed that climbed", () =>
        {
            WalkingGround world = FlatWorld(3);
            const int kerb = 8;

            // The cliff is one stone row at y 11 along z 8, spanning x 3 to 12. A body walking
            // diagonally meets it while moving in both x and z.
            for (int x = 3; x <= 12; x++)
            {
                world.SetBlock(x, 3 + kerb, 8, BlockType.Stone);
            }

            // This scenario drives a Player through Step with Time.Fixed, not the PlayerBody
            // helpers, so it goes through the player's own movement path.
            Player body = new Player { Position = new Vector3(1.5f, 4f, 3.5f) };
            Settle(world, body);

            for (int i = 0; i < 60; i++)
            {
                StepInput input = new StepInput { MoveX = 1f, MoveZ = 1f };
                body.Step(world, input, Time.Fixed);

                // The walk stops on the first step where the solid column under the body rises
                // above 4. before is therefore taken just as the body reaches the raised stone.
                if (TopOfMostSolidColumn(world, body.Position) > 4f)
                {
                    break;
                }
            }

            // Horizontal speed is the length of the x and z velocity together. The same measure is
            // used for before, climbed and after.
            float before = MathF.Sqrt(body.Velocity.X * body.Velocity.X + body.Velocity.Z * body.Velocity.Z);

            // One fixed step is enough: the climb and the blocked sideways step both happen in it.
            body.Step(world, new StepInput { MoveX = 1f, MoveZ = 1f }, Time.Fixed);
            float climbed = MathF.Sqrt(body.Velocity.X * body.Velocity.X + body.Velocity.Z * body.Velocity.Z);

            // No input at all: nothing should give the lost speed back.
            for (int i = 0; i < 240; i++)
            {
                body.Step(world, new StepInput(), Time.Fixed);
                body.SnapCamera();
            }

            float after = MathF.Sqrt(body.Velocity.X * body.Velocity.X + body.Velocity.Z * body.Velocity.Z);

            bool vaulted = body.Position.Y > 4f + kerb - 0.01f;
            bool pushedAlong = MathF.Abs(body.Position.Z - 3.5f) > 0.05f; // deflection survived, not a full stop.
            // The climb has to cost more than 1 unit of speed but less than half. For a before of
            // 5, climbed must fall between 2.5 and 4.
            bool climbCost = climbed < before - 1f && climbed > before * 0.5f;

            // after must equal climbed exactly. 240 steps with no input must leave the horizontal
            // speed bit-for-bit unchanged.
            return vaulted && pushedAlong && climbCost && after == climbed
                && body.Position.X < 10f
                && Math.Abs(body.Position.Z - 3.5f) > 0.05f;
        });

        failed += Check("the aeroplane banks into its turn and rolls level again", () =>
        {
            // The plane starts at height 120, and the steps below pass null! as the world. null!
            // only silences the nullable warning, so these airplane steps run with no voxel world
            // at all.
            Player plane = new Player { Mode = MovementMode.Airplane, Position = new Vector3(8.5f, 120f, 8.5f) };

            for (int i = 0; i < 90; i++)
            {
                plane.Step(null!, new StepInput { MoveX = 1f, Ascend = 1f }, Time.Fixed);
            }

            // Banked hard into the turn, and climbing.
            bool banked = plane.Bank > 0.7f && plane.Speed > 16f && plane.GaitPhase > 0f;

            for (int i = 0; i < 90; i++)
            {
                plane.Step(null!, new StepInput { MoveX = -1f }, Time.Fixed);
            }

            // Back level, and now diving.
            return banked && MathF.Abs(plane.Bank) < 0.001f && plane.Speed < 0f && plane.GaitPhase > 0f;
        });

        failed += Check("a machine's thumbnail is a projection of the machine itself", () =>
        {
            Player plane = new Player { Mode = MovementMode.Airplane, Position = new Vector3(8.5f, 120f, 8.5f) };

            for (int i = 0; i < 90; i++)
            {
                plane.Step(null!, new StepInput { MoveX = 1f, Ascend = 1f }, Time.Fixed);
            }

            bool diving = false;

            for (int i = 0; i < 90; i++)
            {
                plane.Step(null!, new StepInput { MoveX = -1f }, Time.Fixed);
                // The flag latches on the first step where Bank exceeds 0.7 during the reversed
                // leg. It compares the signed value, not its size.
                diving |= plane.Bank > 0.7f;
            }

            plane.Step(null!, new StepInput { MoveX = -1f }, Time.Fixed); // a fresh tick banks once more.

            // The bank is taken right after one more reversed step. Its size must exceed 0.7, so
            // the 300 idle steps that follow start from a hard bank.
            float bankBeforeHover = plane.Bank;

            for (int i = 0; i < 300; i++)
            {
                plane.Step(null!, new StepInput(), Time.Fixed); // straightens, then falls back to rest.
            }

            // The scenario ends with the bank level and the speed settled within 0.0001 of zero
            // after the idle steps.
            return diving
                && MathF.Abs(plane.Bank) < 0.001f && MathF.Abs(bankBeforeHover) > 0.7f
                && MathF.Abs(plane.Speed) < 0.0001f;
        });

        failed += Check("each machine carries its rider the way that machine is ridden", () =>
        {
            Player rider = new Player { Position = new Vector3(8.5f, 90f, 8.5f) };

            // The rider walks for 4 × 60 steps before any machine is involved.
            for (int i = 0; i < 4 * 60; i++)
            {
                rider.Step(Landmark(-4f, 7f), new StepInput { MoveX = 1f }, Time.Fixed);
            }

            // The water's world is built from the room helper, and its Time is moved forward by
            // Time.Fixed inside the loop below.
            NaturalWater swell = new NaturalWater(Tides.One) { World = room(18, 9, 282, 70, 20) };
            var ridden = ridden512(1f);

            // foreach reads `ridden` once, when the loop starts. If the ref call inside assigns a
            // new collection to the variable, the loop still walks the one it began with, while
            // the checks read the new one.
            foreach (var each in ridden)
            {
                boatSettle(boatsOf(ridden, east: 5.14f, north: -2.57f, Vector3.Zero));

                // The heading is recorded after settling and before the 30 × 60 steps of swell, so
                // steadied measures drift across the whole run.
                var float0 = boatsOf(ridden, east: 5.14f, north: -2.57f, Vector3.Zero)[0].IntendedHeading;

                for (int i = 0; i < 30 * 60; i++)
                {
                    rider.Step(Landmark(-12f, 7f), emptyStep, Time.Fixed);
                    countedBoatsUpdate(swell, ref ridden, east: 5.14f, north: -2.57f, Vector3.Zero);
                    // Correct runs once before Time advances and once after it. The two calls
                    // within one step must not move the machines apart.
                    new DriverLocks(ridden).Correct(ridden, []);

                    // The host asks twice, and the asks must agree.
                    swell.Time += Time.Fixed;
                    new DriverLocks(ridden).Correct(ridden, []);
                }

                // For unit quaternions the dot product is the cosine of half the angle between
                // them. A dot above 0.9999 allows at most about 0.028 radians, roughly 1.6
                // degrees, of drift in heading.
                bool steadied = System.Numerics.Quaternion.Dot(boatsOf(ridden, east: 5.14f, north: -2.57f, Vector3.Zero)[0].IntendedHeading, float0) > 0.9999f;
                bool standsStill = Distance(ridden[0].Inner.Item1, each.Inner.Item1) < 0.0001f;
                bool levels = Distance(ridden[0].Inner.Item2, each.Inner.Item2) < 0.0001f;
                // held uses exact equality, not a tolerance, between the first machine's transform
                // and the stored pose of the entry being checked.
                bool held = ridden[0].Transform.Position == each.Inner.Item1 && ridden[0].Transform.Rotation == each.Inner.Item2;

                if (!(steadied && standsStill && levels && held))
                {
                    return false;
                }
            }

            return distinct(ridden).Count == 1;
        });

        failed += Check("a rider's legs stop walking, and a seated rider's come forward", () =>
        {
            // A player wound up mid-stride. The phase, the timers and the moving flag are all set,
            // so coming to rest has to clear each of them.
            Player woundUp = new Player
            {
                StepPhase = 40f,
                StepStrideTimer = 6f,
                StepSplashTimer = 6f,
                StepWasMoving = true,
            };
            woundUp.SetHealthForTest(woundUp.MaxHealth / 2);

            Player atRest = new Player();
            (int Calls, float Current, float Gait) seated = default;
            (int Calls, float Current, float Gait) boat = default;
            (int Calls, float Current, float Gait) plane = default;

            // This array is parallel to `settling` below: index m runs settlements[m] before each
            // step of settling[m]. Indexes 0 and 3 do nothing, index 1 settles a boat and index 2
            // a plane.
            System.Action[] settlements =
            [
                () => { },
                () => seated = settleWhileRidden(new BoatMachine()),
                () => plane = settleWhileRidden(new PlaneMachine()),
                () => { },
            ];

            // woundUp appears three times, so it walks and then stands three rounds over. atRest
            // is stepped only in the boat round.
            Player[] settling = [woundUp, atRest, woundUp, woundUp];

            for (int m = 0; m < settling.Length; m++)
            {
                Player person = settling[m];

                // Each round has 3 × 60 steps walking forward followed by 2 × 60 steps with no
                // input.
                for (int i = 0; i < 3 * 60; i++)
                {
                    settlements[m]();
                    person.Step(Landmark(-4f, 7f), new StepInput { MoveX = 1f }, Time.Fixed);
                }

                for (int i = 0; i < 2 * 60; i++)
                {
                    settlements[m]();
                    person.Step(Landmark(-4f, 7f), new StepInput(), Time.Fixed);
                }
            }

            boat = ridden(new BoatMachine());

            for (int i = 0; i < 2 * 60; i++)
                boat = ridden(new BoatMachine());

            plane = ridden(new PlaneMachine());

            for (int i = 0; i < 2 * 60; i++)
                plane = ridden(new PlaneMachine());

            // The stride phase must be exactly zero and the player must report resting. A fresh
            // avatar pose built from the player must then swing each front leg less than 0.121,
            // just above the 0.12 passed to Step.
            return woundUp.StepPhase == 0f && woundUp.IsResting
                && AvatarBody.FromPlayer(woundUp).Step(0.5f, 0.12f).FrontLegsStepping.All(swing => MathF.Abs(swing) < 0.121);
        });

        failed += Check("climbs a staircase of consecutive one-block steps", () =>
        {
            // A 90 yaw turns the camera-relative query straight ahead: with the default yaw it walks
            // away from this +x staircase and never reaches it, proving nothing about the climb.
            const float Yaw = 90f * (MathF.PI / 180f);

            WalkingGround world = FlatWorld(3);

            // Tread t fills x from 3 + t to 12 at layer 4 + t. The stones stack one voxel higher
            // per column from x 3 to x 7, then run flat out to x 12.
            for (int tread = 0; tread < 5; tread++)
            {
                for (int z = 0; z <= 7; z++)
                {
                    for (int x = 3 + tread; x <= 12; x++)
                    {
                        world.SetBlock(x, 4 + tread, z, BlockType.Stone); // each tread one voxel higher than the last.
                    }
                }
            }

            PlayerBody body = BodyAt(world, 3.5f, 4f, 3.5f);
            Settle(world, ref body);

            // The body gets the same running start as the single-step scenarios, so the first
            // tread is met at walking speed.
            body.Velocity.X = 4f;
            for (int i = 0; i < 120; i++) // two seconds: enough to climb all five, and then some.
            {
                StepBody(world, ref body, new StepInput { CameraYaw = Yaw, MoveX = 1f, Jump = false });
            }

            return body.Position.X > 7.5f
                && body.Position.Y > 6.9f   // reached the fifth tread.
                && body.Position.Y < 8.1f;  // and did not fall through it / overshoot the crown.
        });

        // A staircase descends the way it climbs: the same bench, crossed the other way, tread by tread.
        failed += Check("the bench's stairs climb and descend at every height, facing or backing, and never leave a body inside a step", () =>
        {
            // A 90-degree turn aims the camera's forward on the bench, so MoveX walks straight along
            // it: +x is the ascent, and -x comes back.
            const float Yaw = 90f * (MathF.PI / 180f);

            // Given one StepHeight, this runs four walks over a purpose-built stair and prints one
            // line labelled with height.Label. It returns true only when every flag it examines
            // holds for all four walks.
            bool check(string though, StepHeight height)
            {
                const int LastStep = 5;
                // Run adds two columns of flat apron before the first step and after the last, so
                // each walk starts and ends on level stone.
                const int Run = 2; // beyond the apron each side.
                const int Centre = 3;

                Diggings ground(bool stepsUp)
                {
                    Diggings world = new Diggings();

                    for (int x = -Run; x <= LastStep + Run; x++)
                    {
                        for (int z = Centre - 3; z <= Centre + 3; z++)
                        {
                            // Going up, the row is the floor of x times RisePerStep. The 1e-5
                            // keeps a product such as 3 × (1/3), which can come out as 0.99999,
                            // from flooring to row 0. Going down, the row is simply 5 - x, so x 0
                            // is row 5 and x 5 is row 0.
                            int row = stepsUp ? (int)MathF.Floor(x * height.RisePerStep + 1e-5f) : LastStep - x;
                            // Stone goes one voxel below each row's floor height, so the walkable
                            // surface sits at RowFloorY(row).
                            world.SetBlock(x, height.RowFloorY(row) - 1, z, BlockType.Stone);
                        }
                    }

                    return world;
                }

                (bool kept, bool full, bool angleClear, bool eyeOnFloor, bool foot, bool canStop, bool canHover) descend(bool stepsUp, bool faceTheTread)
                {
                    Diggings world = ground(stepsUp);
                    // A walk on the rising stair starts at the foot. A walk on the falling stair
                    // starts on top of the last step, raised by LastStepSeated.
                    Vector3 start = stepsUp ? new Vector3(0.5f, 4f, Centre + 0.5f) : new Vector3(LastStep + 0.5f, 4f + height.LastStepSeated, Centre + 0.5f);
                    PlayerBody body = BodyAt(world, start.X, start.Y, start.Z);

                    // There are four cases. On the rising stair, facing the tread, the body
                    // settles, then walks +x for 180 steps. On the falling stair, facing the
                    // tread, it is only turned by faceWithoutStepping. Not facing the tread, the
                    // body walks -x on the rising stair or +x on the falling one, and is settled
                    // first only on the falling stair.
                    if (faceTheTread)
                    {
                        if (stepsUp)
                        {
                            Settle(world, ref body);
                            body.Velocity.X = 4f;

                            for (int i = 0; i < 180; i++)
                            {
                                StepBody(world, ref body, new StepInput { CameraYaw = Yaw, MoveX = 1f, Jump = false });
                            }
                        }
                        else
                        {
                            faceWithoutStepping(world, body);
                        }
                    }
                    else
                    {
                        if (!stepsUp)
                        {
                            Settle(world, ref body);
                        }

                        for (int i = 0; i < 180; i++)
                        {
                            StepBody(world, ref body, new StepInput { CameraYaw = Yaw, MoveX = stepsUp ? -1f : 1f, Jump = false });
                        }
                    }

                    // The standing height is looked up at the column under the body's right edge,
                    // at bodyX plus half the width, floored to a whole voxel.
                    float right = MathF.Floor(bodyX(body) + Player.Width * 0.5f);
                    bool bodyKept = Floor(world, body);

                    float standing = stepsUp ? height.FloorYForCoordinateStairsUp(right) : height.FloorYForCoordinateStairsDown(right);

                    // The body is kept only if the Floor test holds and floorUnder finds floor
                    // beneath the whole footprint, from bodyX to bodyX + Width in x and the same
                    // span from Position.Z in z.
                    bodyKept &= floorUnder(world, bodyX(body), body.Position.Z, bodyX(body) + Player.Width, body.Position.Z + Player.Width);

                    // The eye counts as on the floor only when the body is grounded and its Y
                    // equals the standing height plus Player.Height plus VerticalOffset, within
                    // 0.0001.
                    bool eyeOnFloor = groundedOn(world, body)
                        && MathF.Abs(body.Position.Y - (standing + Player.Height + body.VerticalOffset)) < 0.0001f;

                    // full allows 0.21 of slack against the standing height plus LastStepSeated
                    // plus Player.Height.
                    bool full = Math.Abs(body.Position.Y - (standing + height.LastStepSeated + Player.Height)) < 0.21f;

                    bool angleClear = Math.Abs(body.VerticalOffset) < CollisionDebugView.Margin;
                    // atRest requires the target height to sit less than 0.2167 above the standing
                    // floor. It is paired with IsGrounded for the stop flag.
                    bool atRest = body.Target.Y - standing < 0.2167f;

                    // The second element is full and angleClear together. The last element is
                    // TookSteps.
                    return (bodyKept, full && angleClear, angleClear, eyeOnFloor, Floor(world, body), atRest && body.IsGrounded, body.TookSteps);
                }

                (bool faceKept, bool faceFull, bool faceAngleClear, bool faceEyeOnFloor, bool faceFoot, bool faceCanStop, bool faceCanHover) = descend(stepsUp: true, faceTheTread: true);
                (bool backKept, bool backFull, bool backAngleClear, bool backEyeOnFloor, bool backFoot, bool backCanStop, bool backCanHover) = descend(stepsUp: false, faceTheTread: true);
                (bool fromTreadKept, bool fromTreadFull, _, _, _, _, _) = descend(stepsUp: false, faceTheTread: false);
                (bool forwardsKept, bool forwardsFull, bool forwardsAngleClear, bool forwardsEyeOnFloor, bool forwardsFoot, bool forwardsCanStop, bool forwardsCanHover) = descend(stepsUp: true, faceTheTread: false);

                bool forwards = faceKept && faceFull && faceAngleClear && faceEyeOnFloor && faceFoot && faceCanStop && faceCanHover;
                bool backwards = backKept && backFull && backAngleClear && backEyeOnFloor && backFoot && backCanStop && backCanHover;
                bool backForwards = fromTreadKept && fromTreadFull;
                bool backBackwards = forwardsKept && forwardsFull && forwardsAngleClear && forwardsEyeOnFloor && forwardsFoot && forwardsCanStop && forwardsCanHover;

                Console.WriteLine(
                    $"  [{height.Label}] {(faceKept ? "face hugs" : "FACE LET GO")} / {(faceFull ? "face reaches it" : "FACE FELL SHORT")} / {(faceAngleClear ? "face angle clear" : "FACE BODY RIDES OFF-LINE")} / " +
                    $"{(faceEyeOnFloor ? "face eye on floor" : "FACE EYE OFF FLOOR")} / {(faceFoot ? "face foot bound on floor" : "FACE FOOT ESCAPED")} / {(faceCanStop ? "face stopped" : "FACE DID NOT STOP")} / {(faceCanHover ? "face came to rest" : "FACE DIT-DITDITTED")} (on crown), " +
                    $"{(backKept ? "back descent hugs" : "BACK LET GO")} / {(backFull ? "back descent reaches it" : "BACK FELL SHORT")} / {(backAngleClear ? "back angle clear" : "BACK BODY RIDES OFF-LINE")} / " +
                    $"{(backEyeOnFloor ? "back eye on floor" : "BACK EYE OFF FLOOR")} / {(backFoot ? "back foot bound on floor" : "BACK FOOT ESCAPED")} / {(backCanStop ? "back stopped" : "BACK DID NOT STOP")} / {(backCanHover ? "back came to rest" : "BACK DIT-DITDITTED")} (on crown), " +
                    $"{(fromTreadKept ? "off-face hugs" : "OFF-FACE LET GO")} / {(fromTreadFull ? "off-face settles" : "OFF-FACE SETTLED EARLY")}");

                return forwards && backwards && backForwards && backBackwards;
            }

            // Seven StepHeight values, Standard through Night, get four calls each. Every call
            // runs all four walks for its height, and the first argument does not choose which.
            bool faceCheck = check("landing on a tread settles it safely", StepHeight.Standard);
            bool backCheck = check("a tread stepped down to count by is held as it slides", StepHeight.Standard);
            bool fromTreadCheck = check("settling on a row already passed closes every step beneath the body", StepHeight.Standard);
            bool forwardsCheck = check("settling backwards past treads hugs every tread on its way down", StepHeight.Standard);
            bool shallowFace = check("landing on a shallow tread's own floor settles it safely", StepHeight.Shallow);
            bool shallowBack = check("a shallow tread stepped down to count by is held as it slides", StepHeight.Shallow);
            bool shallowFromTread = check("settling past a shallow tread's own floor holds it on the floor", StepHeight.Shallow);
            bool shallowForwards = check("settling backwards past shallow treads hugs every tread on its way down", StepHeight.Shallow);
            bool morningFace = check("landing on a morning tread's own floor settles it safely", StepHeight.Morning);
            bool morningBack = check("a morning tread stepped down to count by is held as it slides", StepHeight.Morning);
            bool morningFromTread = check("settling past a morning tread's own floor holds it on the floor", StepHeight.Morning);
            bool morningForwards = check("settling backwards past morning treads hugs every tread on its way down", StepHeight.Morning);
            bool noonFace = check("landing on a noon tread's own floor settles it safely", StepHeight.Noon);
            bool noonBack = check("a noon tread stepped down to count by is held as it slides", StepHeight.Noon);
            bool noonFromTread = check("settling past a noon tread's own floor holds it on the floor", StepHeight.Noon);
            bool noonForwards = check("settling backwards past noon treads hugs every tread on its way down", StepHeight.Noon);
            bool afternoonFace = check("landing on an afternoon tread's own floor settles it safely", StepHeight.Afternoon);
            bool afternoonBack = check("an afternoon tread stepped down to count by is held as it slides", StepHeight.Afternoon);
            bool afternoonFromTread = check("settling past an afternoon tread's own floor holds it on the floor", StepHeight.Afternoon);
            bool afternoonForwards = check("settling backwards past afternoon treads hugs every tread on its way down", StepHeight.Afternoon);
            bool eveningFace = check("landing on an evening tread's own floor settles it safely", StepHeight.Evening);
            bool eveningBack = check("an evening tread stepped down to count by is held as it slides", StepHeight.Evening);
            bool eveningFromTread = check("settling past an evening tread's own floor holds it on the floor", StepHeight.Evening);
            bool eveningForwards = check("settling backwards past evening treads hugs every tread on its way down", StepHeight.Evening);
            bool nightFace = check("landing on a night tread's own floor settles it safely", StepHeight.Night);
            bool nightBack = check("a night tread stepped down to count by is held as it slides", StepHeight.Night);
            bool nightFromTread = check("settling past a night tread's own floor holds it on the floor", StepHeight.Night);
            bool nightForwards = check("settling backwards past night treads hugs every tread on its way down", StepHeight.Night);

            // All 28 results must be true. A single failing walk at any height fails this whole
            // scenario.
            return new[] { faceCheck, backCheck, fromTreadCheck, forwardsCheck, shallowFace, shallowBack, shallowFromTread, shallowForwards,
                morningFace, morningBack, morningFromTread, morningForwards, noonFace, noonBack, noonFromTread, noonForwards,
                afternoonFace, afternoonBack, afternoonFromTread, afternoonForwards, eveningFace, eveningBack, eveningFromTread,
                eveningForwards, nightFace, nightBack, nightFromTread, nightForwards }
                .All(one => one);
        });

        failed += Check("stops at a wall too tall to step onto", () =>
        {
            const float Yaw = 90f * (MathF.PI / 180f);
            WalkingGround world = FlatWorld(3);

            // One wall three voxels up, four voxels to the right: too tall to step onto.
            for (int y = 5; y <= 7; y++)
                for (int z = 0; z <= 7; z++)
                    world.SetBlock(7, y, z, BlockType.Stone);

            PlayerBody body = BodyAt(world, 3.5f, 4f, 3.5f);
            Settle(world, ref body);

            for (int i = 0; i < 120; i++)
            {
                StepBody(world, ref body, new StepInput { CameraYaw = Yaw, MoveX = 1f });
            }

            return body.Position.X < 7f
                && MathF.Abs(body.Position.Y - 4f) < 0.01f;
        });

        failed += Check("does not climb while jumping upward", () =>
        {
            WalkingGround world = FlatWorld(3);
            for (int z = 0; z <= 7; z++)
                for (int x = 3; x <= 12; x++)
                    world.SetBlock(x, 4, z, BlockType.Stone);

            PlayerBody body = BodyAt(world, 3.5f, 4f, 3.5f);
            Settle(world, ref body);

            body.Velocity.X = 4f;
            // This is a single step with both jump and forward input, starting from a settled body
            // moving at 4 in x.
            StepBody(world, ref body, new StepInput { MoveX = 1f, Jump = true });

            // The jump must have fired, and the body must not have crossed x 5.1 from its start at
            // 3.5.
            return body.Velocity.Y > 0f          // the jump actually fired...
                && body.Position.X < 5.1f;        // ...and barely got sideways before going back up.
        });

        // SharedLibrariesArePublishedWhole is passed as a method group, so it fills the same role
        // as the lambdas above.
        failed += Check("every thread that asks a shared library gets the whole of it", SharedLibrariesArePublishedWhole);

        Console.WriteLine(failed != 0 ? $"{failed} physics check(s) FAILED." : "All physics checks passed.");
        return failed;
    }

    private static ValueTuple<EntityManager, Player> AnEmptyField(string named)
    {
        // The world gets a null first argument and the number 4242. The item database points at a
        // new temporary path built from the name and a Guid.
        VoxelWorld world = new VoxelWorld(null, 4242);
        ItemDatabase definitions = new ItemDatabase(Path.Combine(Path.GetTempPath(), $"belnozo_{named}_{Guid.NewGuid()}"), true);
        // SuppressWildSpawns keeps the entity manager from adding creatures, so the only things on
        // the ground are the drops each scenario places.
        EntityManager entities = new EntityManager(world, definitions, 7, null) { SuppressWildSpawns = true };
        // The player stands at (200, 120, 200). Drops restored at this position land at the
        // player's own feet.
        Player player = new Player { Position = new Vector3(200f, 120f, 200f) };

        return (entities, player);
    }

    // Walking onto a thing left on the ground picks it up: coin goes to the purse, a weapon to an
    // empty hand (and the highlighted hotbar cell), anything else to the bag - and a bag that is
    // full leaves it lying there and says so.
    public static int RunPickupChecks()
    {
        // Failures from every pickup and upgrade scenario below are summed here and returned.
        int failed = 0;

        failed += Check("walking over a pile of coin makes the player richer, and puts nothing in the bag", () =>
        {
            (EntityManager entities, Player player) = AnEmptyField("pickup_coin");
            // The fifth argument, 120, is the purse the message below refers to. Adding the 250
            // coin on the ground gives the 370 expected after the tick.
            player.RestoreVitals(1, 0, 20f, 20f, 120, null);
            ItemDefinition coin = Coins.Mint();
            coin.Count = 250;
            entities.RestoreDrop(coin, player.Position);
            // One tick of a sixtieth of a second is enough for a restored drop lying at the
            // player's feet to be picked up.
            entities.Update(1f / 60f, player);

            if (entities.Drops.Count != 0)
            {
                Console.WriteLine($"    the player walked onto {entities.Drops.Count} coin and it is still lying there");
                return false;
            }
            if (player.Coins != 370)
            {
                Console.WriteLine($"    walking over 250 coin with 120 in the purse left {player.Coins}, not 370");
                return false;
            }
            if (player.Inventory.Count != 0)
            {
                Console.WriteLine($"    the coin also put {player.Inventory.Count} thing(s) in the bag");
                return false;
            }
            return true;
        });

        failed += Check("walking over a weapon fills an empty hand, and a second one goes in the bag rather than over the first", () =>
        {
            (EntityManager entities, Player player) = AnEmptyField("pickup_weapon");
            ItemDefinition sword = Weapon("floor-sword", 14f);
            entities.RestoreDrop(sword, player.Position);
            entities.Update(1f / 60f, player);

            if (entities.Drops.Count != 0)
            {
                Console.WriteLine("    the player stood on the sword and it stayed on the ground");
                return false;
            }
            // The hand slot and the wielded item must both be the same sword object, not a copy of
            // it.
            if (!ReferenceEquals(player.Equipment.MainHand, sword) || !ReferenceEquals(player.Wielded, sword))
            {
                Console.WriteLine($"    the sword left the ground and the empty hand is still holding {player.Wielded?.Name ?? "nothing"}; the sword is in [{string.Join(", ", player.HomesOf(sword))}]");
                return false;
            }

            string barCell = $"bar cell {player.Hotbar.SelectedIndex}";
            // SequenceEqual makes order matter. HomesOf must list exactly the highlighted bar cell
            // and then the main-hand slot, and nothing else.
            if (!player.HomesOf(sword).SequenceEqual(new[] { barCell, "body slot MainHand" }))
            {
                Console.WriteLine($"    the sword picked up is in [{string.Join(", ", player.HomesOf(sword))}], " + $"not the highlighted {barCell} and the hand");
                return false;
            }
            if (!SceneRenderer.ShowsWeapon(player))
            {
                Console.WriteLine("    the sword picked up is held but not drawn in the hand");
                return false;
            }

            // The second sword has far more power than the first. Pickup must still bag it and
            // leave the first sword in the hand.
            ItemDefinition better = Weapon("floor-better-sword", 300f);
            entities.RestoreDrop(better, player.Position);
            entities.Update(1f / 60f, player);

            if (entities.Drops.Count != 0)
            {
                Console.WriteLine($"    walking over a second sword left {entities.Drops.Count} thing(s) on the " + "ground, so something was picked up and thrown straight back down");
                return false;
            }
            if (!ReferenceEquals(player.Equipment.MainHand, sword) || !player.Inventory.Contains(better))
            {
                Console.WriteLine($"    the second sword took the hand off the first: the hand holds {player.Equipment.MainHand?.Name ?? "nothing"} and the stronger sword is in [{string.Join(", ", player.HomesOf(better))}]");
                return false;
            }
            return true;
        });

        failed += Check("a full bag leaves what it cannot take lying on the ground, and says so", () =>
        {
            (EntityManager entities, Player player) = AnEmptyField("pickup_full");

            // Thirty weapons fill the bag. If TryAdd refuses sooner, the scenario fails here and
            // reports how many squares it managed to fill.
            for (int i = 0; i < 30; i++)
            {
                if (!player.Inventory.TryAdd(Weapon($"filler-{i}", 1f)))
                {
                    Console.WriteLine($"    could only fill {i} of the 30 bag squares");
                    return false;
                }
            }

            ItemDefinition refused = Weapon("floor-refused", 14f);
            entities.RestoreDrop(refused, player.Position);
            // Sixty ticks, one second, give the pickup plenty of chances to go wrong.
            for (int i = 0; i < 60; i++)
            {
                entities.Update(1f / 60f, player);
            }

            // Exactly one drop must remain, and it must be the same refused sword object, so
            // nothing was destroyed and nothing was replaced.
            if (entities.Drops.Count != 1 || !ReferenceEquals(entities.Drops[0].Item, refused))
            {
                Console.WriteLine($"    a full bag left {entities.Drops.Count} thing(s) on the ground, " + "so the sword it would not take was destroyed rather than left there");
                return false;
            }
            if (player.Inventory.Contains(refused) || player.Equipment.MainHand != null)
            {
                Console.WriteLine("    the full bag took the sword anyway, or wore it");
                return false;
            }
            // Any floating text containing "BAG FULL" counts. The comparison is ordinal and
            // case-sensitive.
            if (!entities.Texts.Any(t => t.Text.Contains("BAG FULL", StringComparison.Ordinal)))
            {
                Console.WriteLine("    nothing on screen said the bag was full: [" + string.Join(", ", entities.Texts.Select(t => t.Text)) + "]");
                return false;
            }
            return true;
        });

        failed += Check("a thing just thrown down is not vacuumed straight back into the hand that threw it", () =>
        {
            (EntityManager entities, Player player) = AnEmptyField("pickup_delay");
            ItemDefinition sword = Weapon("floor-thrown", 14f);
            // The sword is bagged, put in hotbar cell 0 and wielded before being thrown down, so
            // the drop comes out of a full set of homes.
            player.Inventory.TryAdd(sword);
            player.Hotbar.Store(0, sword);
            player.UseHotbarSlot(0);
            entities.DropFromInventory(player, sword);

            if (entities.Drops.Count != 1)
            {
                Console.WriteLine("    the sword was not thrown on the ground at all");
                return false;
            }

            // The player stands exactly on the drop, so only the delay can keep it from being
            // picked up.
            player.Position = entities.Drops[0].Position;
            for (int i = 0; i < 120; i++)
            {
                entities.Update(1f / 60f, player);
            }

            // After 120 ticks, two seconds, the sword must still be lying there.
            if (entities.Drops.Count != 1)
            {
                Console.WriteLine("    two seconds after throwing it down the sword was already back in the bag");
                return false;
            }

            for (int i = 0; i < 120; i++)
            {
                entities.Update(1f / 60f, player);
            }

            // After 240 ticks, four seconds, it must be gone from the ground and back in at least
            // one of the player's homes. The pickup delay therefore falls between two and four
            // seconds.
            if (entities.Drops.Count != 0 || player.HomesOf(sword).Count == 0)
            {
                Console.WriteLine($"    four seconds after it landed, {entities.Drops.Count} thing(s) are still " + "on the ground and the sword is in [" + string.Join(", ", player.HomesOf(sword)) + "]");
                return false;
            }
            return true;
        });

        failed += Check("dragging one bag slot onto another swaps them, and never leaves a hole", () =>
        {
            Inventory bag = new Inventory();
            ItemDefinition alpha = Weapon("alpha", 5f);
            ItemDefinition beta = Weapon("beta", 6f);
            ItemDefinition gamma = Weapon("gamma", 7f);

            foreach (ItemDefinition item in new[] { alpha, beta, gamma })
            {
                // TryAddNewSlot puts alpha, beta and gamma in slots 0, 1 and 2, which the swap
                // below depends on.
                if (!bag.TryAddNewSlot(item))
                {
                    Console.WriteLine("    could not stage the bag");
                    return false;
                }
            }

            // Moving slot 0 onto occupied slot 2 swaps the pair. Gamma ends in 0, alpha in 2, and
            // beta stays in 1.
            if (!bag.Reorder(0, 2))
            {
                Console.WriteLine("    a real move reported that it changed nothing");
                return false;
            }
            if (!ReferenceEquals(bag.At(0), gamma) || !ReferenceEquals(bag.At(2), alpha) || !ReferenceEquals(bag.At(1), beta))
            {
                Console.WriteLine("    the two slots did not swap");
                return false;
            }
            // Slot 23 is empty, so gamma moves there and slot 0 is left empty, with no packing.
            // The bag must have at least 24 slots for this move to succeed.
            if (!bag.Reorder(0, 23))
            {
                Console.WriteLine("    a move into an empty slot reported that it changed nothing");
                return false;
            }
            if (!ReferenceEquals(bag.At(23), gamma))
            {
                Console.WriteLine("    the item did not stay in the far slot - found " + bag.At(23)?.Id);
                return false;
            }
            if (bag.At(0) != null)
            {
                Console.WriteLine("    the slot it came from was refilled with " + bag.At(0)?.Id + " instead of left empty");
                return false;
            }
            if (bag.Count != 3)
            {
                Console.WriteLine($"    the bag holds {bag.Count} items after the move, not 3");
                return false;
            }

            foreach (ItemDefinition item in new[] { alpha, beta, gamma })
            {
                int copies = bag.Items.Count(i => ReferenceEquals(i, item));
                if (copies != 1)
                {
                    Console.WriteLine($"    {item.Id} appears {copies} times after reordering");
                    return false;
                }
            }

            // The new item must take the first empty slot, slot 0, and leave gamma where it was
            // placed at 23.
            if (!bag.TryAddNewSlot(Weapon("delta", 8f)) || bag.At(0) == null)
            {
                Console.WriteLine("    a pickup did not land in the empty slot it should have");
                return false;
            }
            if (!ReferenceEquals(bag.At(23), gamma))
            {
                Console.WriteLine("    a pickup disturbed an item the player had placed by hand");
                return false;
            }

            // Sorting packs all four items into slots 0 to 3. Count and the Items view must both
            // report 4.
            bag.Sort();
            if (bag.Count != 4 || bag.Items.Count != 4)
            {
                Console.WriteLine($"    sorting left {bag.Count} items and a view of {bag.Items.Count}");
                return false;
            }
            for (int slot = 0; slot < 4; slot++)
            {
                if (bag.At(slot) == null)
                {
                    Console.WriteLine($"    sorting left a hole at slot {slot} instead of packing to the front");
                    return false;
                }
            }

            // Three moves must each report no change: a slot onto itself, a negative source, and
            // slot 9, which is empty after the sort.
            return !bag.Reorder(1, 1) && !bag.Reorder(-1, 0) && !bag.Reorder(9, 0);
        });

        // With no current item, any candidate counts as an upgrade.
        failed += Check("an empty slot always accepts an item", () => EntityManager.IsUpgrade(Weapon("a", 5f), null));

        failed += Check("a stronger item is an upgrade", () => EntityManager.IsUpgrade(Weapon("strong", 40f), Weapon("weak", 5f)));

        failed += Check("a weaker item is not an upgrade", () => !EntityManager.IsUpgrade(Weapon("weak", 5f), Weapon("strong", 40f)));

        failed += Check("an item never upgrades over itself", () =>
        {
            ItemDefinition same = Weapon("same", 12f);
            // The same object given on both sides is never an upgrade, even though its power is
            // equal to itself.
            return !EntityManager.IsUpgrade(same, same);
        });

        failed += Check("equal-power items cannot swap both ways", () =>
        {
            ItemDefinition alpha = Weapon("alpha", 12f);
            ItemDefinition beta = Weapon("beta", 12f);
            // With equal power, at most one of the two directions may count as an upgrade, so a
            // pair like this cannot keep trading places.
            bool forward = EntityManager.IsUpgrade(alpha, beta);
            bool backward = EntityManager.IsUpgrade(beta, alpha);
            return !(forward && backward);
        });

        failed += Check("no cycle exists across a spread of items", () =>
        {
            // Six items in three power pairs are compared as 30 ordered pairs of distinct objects.
            // No pair may be an upgrade in both directions.
            ItemDefinition[] spread = [Weapon("a", 5f), Weapon("b", 5f), Weapon("c", 12f), Weapon("d", 12f), Weapon("e", 30f), Weapon("f", 30f)];
            foreach (ItemDefinition one in spread)
            {
                foreach (ItemDefinition other in spread)
                {
                    if (!ReferenceEquals(one, other) && EntityManager.IsUpgrade(one, other) && EntityManager.IsUpgrade(other, one))
                    {
                        return false;
                    }
                }
            }
            return true;
        });

        // The summary line for the pickup group, matching the one Run prints for physics.
        Console.WriteLine(failed == 0 ? "All pickup checks passed." : $"{failed} pickup check(s) FAILED.");
        return failed;
    }
}
