using System.Collections.Generic;
using System.Numerics;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Every rule about a boat: the hull rules, standing on the water, banks and beaches, the pace
    /// under sail, grounding, the keeper, drops in a river, the launch, the drawn water, the sail,
    /// the wake and a saved design - followed by the lantern checks.
    /// </summary>
    public static int RunBoatChecks()
    {
        // Each Check result is added into one total, so every check in this chain runs even after
        // an earlier one fails; the lantern checks are added on at the end.
        return
            Check("a boat is a boat: the catboat keeps both of the Gamemaker's rules, and a hull breaking either is refused", () =>
            {
                var cat = Rendering.VehicleBodies.Factory(Rendering.VehicleKind.Boat);
                var problem = Items.BoatRules.Problem(cat);
                if (problem != null) { Console.WriteLine("    the factory catboat fails its own rules: " + problem); return false; }
                var bottom = Items.BoatRules.FindBottom(cat);
                // A bottom whose top is not above its Y has no height to float on.
                if (bottom == null || bottom.Value.Top <= bottom.Value.Y) { Console.WriteLine("    the catboat has no bottom slab to float on"); return false; }

                // the Gamemaker's two rules, and one shape that breaks each of them: one block less
                // of length or of beam, the long way sideways, and a seat up in the air.
                var cases = new (string Name, Items.VehicleBlueprint Bp, bool Boat)[]
                {
                    ("24 long by 12 across", Slab(24, FlaxBlockSize, true), true),
                    ("23 long by 12 across", Slab(23, FlaxBlockSize, true), false),
                    ("24 long by 11 across", Slab(24, 11, true), false),
                    ("12 long by 24 across - the long way sideways", Slab(FlaxBlockSize, 24, true), false),
                    ("a seat in mid-air over a good bottom", Slab(30, 14, false), false),
                };
                foreach (var c in cases)
                {
                    bool boat = Items.BoatRules.Problem(c.Bp) == null;
                    if (boat != c.Boat) { Console.WriteLine($"    {c.Name}: {(boat ? "passed" : "refused")}, wanted {(c.Boat ? "passed" : "refused")}"); return false; }
                }
                // The factory car must pass the boat rules: the rules apply only to boats and may
                // not refuse other vehicles.
                if (Items.BoatRules.Problem(Rendering.VehicleBodies.Factory(Rendering.VehicleKind.Car)) != null)
                {
                    Console.WriteLine("    the boat rules reached a car");
                    return false;
                }

                // no block of the catboat may stand where its sail swings, and the boom has to end
                // on the canvas
                var frame = Items.SailFrame.Of(cat.Sail);
                // KeepOut marks the cells the sail sweeps through. Any hull cell in that sweep
                // fails the check.
                var inside = cat.Cells.FirstOrDefault(c => frame.KeepOut(c.X, c.Y, c.Z));
                if (inside != null)
                {
                    Console.WriteLine($"    the catboat has a block at {inside.X},{inside.Y},{inside.Z} where its sail swings");
                    return false;
                }
                if (frame.AftX < 0)
                {
                    Console.WriteLine($"    the catboat's boom ends at x {frame.AftX}, off the canvas");
                    return false;
                }
                return true;
            }) +

            // a boat stands on the water's top face; a swimmer in the same place sinks
            Check("a boat stands on the water's top face and does not sink - where a swimmer would", () =>
            {
                var water = new Harbour();

                var boat = Captain(water, 5.5f);
                Run(boat, water, 3f);
                // Afloat, the feet must sit within a hundredth of the water top and the boat must
                // count as on ground.
                if (MathF.Abs(boat.Position.Y - water.Surface) > 0.01f || !boat.OnGround)
                {
                    Console.WriteLine($"    afloat for 3 s, the hull's feet are at {boat.Position.Y:0.000}, the water's top at {water.Surface}");
                    return false;
                }
                if (boat.Submersion > 0 || boat.IsSwimming)
                {
                    Console.WriteLine($"    the captain is {boat.Submersion:P0} under water");
                    return false;
                }

                // the control: told to swim instead of ride, the captain goes under - so the
                // floating above is the boat's, not the water's kindness
                var swimmer = Captain(water, 5.5f);
                swimmer.RideFloats = false;
                swimmer.Riding = false;
                swimmer.RideCourse = null;
                Run(swimmer, water, 3f);
                // The swimmer must sink at least half a block below the water top, or the float
                // check proves nothing.
                if (swimmer.Position.Y > water.Surface - 0.5f)
                {
                    Console.WriteLine($"    a swimmer stayed on top of the water at {swimmer.Position.Y:0.00} - the check proves nothing");
                    return false;
                }
                return true;
            }) +

            Check("a boat floats up a step of water, and a bank is a wall it cannot climb", () =>
            {
                // water one block higher from x 20 on
                var stepped = new Harbour();
                // A single layer of water one block above the harbour's own surface makes a
                // one-block step up.
                stepped.Shape = (x, y, z) => x >= 20 && y == stepped.Surface ? BlockType.Water : null;
                var boat = Captain(stepped, 5.5f);
                boat.RideCourse = WorldScale.ToVoxels(4f);
                Run(boat, stepped, 5f);
                if (boat.Position.X < 22 || MathF.Abs(boat.Position.Y - (stepped.Surface + 1)) > 0.01f)
                {
                    Console.WriteLine($"    at the step it reached x {boat.Position.X:0.0}, y {boat.Position.Y:0.00} - not up onto the higher water");
                    return false;
                }

                // the same step in stone: a bank from the bed up to the water's top from x 20 on
                var banked = new Harbour();
                // The stone runs from the bed up to and including the water top, so the bank
                // stands one block above the water a boat floats on.
                banked.Shape = (x, y, z) => x >= 20 && y >= banked.Bed && y <= banked.Surface ? BlockType.Stone : null;
                var cliff = Captain(banked, 5.5f);
                cliff.RideCourse = WorldScale.ToVoxels(4f);
                Run(cliff, banked, 5f);
                if (cliff.Position.X > 20 || cliff.Position.Y > banked.Surface + 0.01f)
                {
                    Console.WriteLine($"    it went up the bank: x {cliff.Position.X:0.00}, y {cliff.Position.Y:0.00}");
                    return false;
                }

                // and a walker takes the same one-block step, so the wall above is the boat's doing
                var wall = Captain(banked, 5.5f);
                wall.RideFloats = false;
                // The walker is placed before the Shape is swapped below. The walker's ground is
                // then stone just under the surface for x below 20, and one block higher from x 20
                // on.
                wall.Position = new Vector3(15.5f, banked.Surface, 0.5f);
                banked.Shape = (x, y, z) => x < 20 && y < banked.Surface ? BlockType.Stone :
                    x >= 20 && y <= banked.Surface ? BlockType.Stone : null;
                wall.RideCourse = WorldScale.ToVoxels(4f);
                Run(wall, banked, 3f);
                // The walker must get past x 21, onto the step. Otherwise the bank test above
                // could pass for any body, not only a boat.
                if (wall.Position.X < 21)
                {
                    Console.WriteLine($"    a walker could not take the one-block step either (x {wall.Position.X:0.0}) - the check proves nothing");
                    return false;
                }
                return true;
            }) +

            Check("a boat runs up a beach flush with the water, and is aground there", () =>
            {
                var beach = new Harbour();
                // The sand stops below the surface, so its top is flush with the water top and
                // does not stand above it as a bank would.
                beach.Shape = (x, y, z) => x >= 20 && y >= beach.Bed && y < beach.Surface ? BlockType.Sand : null;

                var boat = Captain(beach, 5.5f);
                boat.RideCourse = WorldScale.ToVoxels(6f);
                Run(boat, beach, 3f);
                // a beach level with the water is something a boat runs up onto, not a bank it
                // stops at - and once up there it is no longer afloat
                if (boat.Position.X < 21)
                {
                    Console.WriteLine($"    the boat stopped at the water's edge (x {boat.Position.X:0.0}) instead of running up the sand");
                    return false;
                }
                if (BoatWater.AfloatAt(beach, boat.Position))
                {
                    Console.WriteLine("    on the sand, it still reads as afloat");
                    return false;
                }
                return true;
            }) +

            // a boat sails at the pace its body gives it, shift adds a little, gusts push it but
            // never past the cap, and backing off takes it slowly astern
            Check("a boat sails at its own pace: shift adds only a little, and nothing takes it past half the plane's top speed", () =>
            {
                var machine = Rendering.VehicleBodies.Factory(Rendering.VehicleKind.Boat);
                var boat = new Entities.Vehicle { Kind = Rendering.VehicleKind.Boat, Machine = machine, Id = 1, Afloat = true };
                // Cruise is the walk speed scaled by the body's speed multiplier and halved. It is
                // passed to Sail as the pace W is worth.
                float cruise = Player.WalkSpeedVoxels * machine.SpeedMultiplier * 0.5f;
                const float dt = 1f / 60f;

                // plain W - the pace the keys are worth, decided by the body
                for (int i = 0; i < 1200; i++) boat.Sail(dt, true, false, false, cruise);
                // 1200 frames at 1/60 s is twenty seconds. Headway must settle on cruise, but
                // never above the 19 m/s cap.
                if (MathF.Abs(boat.Headway - MathF.Min(cruise, 19f)) > 0.01f)
                {
                    Console.WriteLine($"    twenty seconds under sail settled at {boat.Headway:0.00}, cruising speed {cruise:0.00}");
                    return false;
                }

                // shift is worth a little, not nothing and not a throttle
                float base_ = boat.Headway;
                for (int i = 0; i < 60; i++) boat.Sail(dt, true, false, true, cruise);
                float gained = boat.Headway - base_;
                // One second of shift must gain more than 0.2 and at most 1.2 m/s. A gain of none,
                // or a throttle-sized jump, fails.
                if (gained <= 0.2f || gained > 1.2f)
                {
                    Console.WriteLine($"    a second of shift gained {gained:0.00} m/s - wanted a little, not none and not a throttle");
                    return false;
                }

                // a gale: the gusts push it, the cap holds
                var into = new Vector2(0f, 12f);
                float top = 0f;
                int gusts = 0;
                // 3600 frames is a minute in a 12-unit beam wind with shift held. Trim runs before
                // Sail each frame so a gust can act on that frame's headway.
                for (int i = 0; i < 3600; i++)
                {
                    boat.Trim(dt, into, true);
                    if (boat.GustBegan) gusts++;
                    boat.Sail(dt, true, false, true, cruise);
                    top = MathF.Max(top, boat.Headway);
                }
                // The cap is compared with 0.0001 slack for float rounding. The gust count below
                // proves the cap was actually pushed on.
                if (top > 19.0001f) { Console.WriteLine($"    it reached {top:0.00} m/s, past the cap of {19f}"); return false; }
                if (gusts == 0) { Console.WriteLine($"    a minute in a gale and not one gust - the cap was never pushed on"); return false; }

                // and backing off takes it astern, slowly
                for (int i = 0; i < 900; i++) boat.Sail(dt, false, true, false, cruise);
                // Fifteen seconds of backing must leave headway negative but no faster than 2.5
                // m/s astern.
                if (boat.Headway >= 0f || boat.Headway < -2.5001f)
                {
                    Console.WriteLine($"    fifteen seconds astern left it at {boat.Headway:0.00}");
                    return false;
                }
                Console.WriteLine($"    cruise {cruise:0.0} m/s, shift gains {gained:0.00} in a second, top {top:0.0} of {19f} in {gusts} gusts");
                return true;
            }) +

            // on land the keys do nothing, and the way it had skids off within a second and a half
            Check("aground, a boat answers no key and skids to a stop quickly", () =>
            {
                var machine = Rendering.VehicleBodies.Factory(Rendering.VehicleKind.Boat);
                var boat = new Entities.Vehicle { Kind = Rendering.VehicleKind.Boat, Machine = machine, Id = 1, Afloat = false, Aground = true };

                // W and shift on land: not one rounding, not a metre
                for (int i = 0; i < 180; i++) boat.Sail(1f / 60f, true, false, true, 14f);
                // The comparison is exact: on land W and shift may not move the boat by even a
                // rounding.
                if (boat.Headway != 0f)
                {
                    Console.WriteLine($"    three seconds of W and shift on land moved it at {boat.Headway:0.00} m/s");
                    return false;
                }

                // the way it had when it ran ashore is what the skid is doing
                boat.Headway = 14f;
                const float dt = 1f / 60f;
                float covered = 0f, after15 = 0f;
                for (int i = 0; i < 90; i++)
                {
                    boat.Sail(dt, true, false, false, 14f);
                    // Distance is summed from the headway left after each frame. It must come to
                    // between 1 and 6 m for the skid from 14 m/s.
                    covered += boat.Headway * dt;
                    // When i is 14 the fifteenth frame has run, a quarter second in. Below 2 m/s
                    // by then means the boat stopped like at a wall.
                    if (i == 14) after15 = boat.Headway;
                }
                // fifteen frames on it must still be sliding, and a second and a half on it must be still
                if (after15 < 2f) { Console.WriteLine($"    a quarter second after grounding it was down to {after15:0.00} - a wall, not a skid"); return false; }
                // The comparison is exact: after 90 frames, a second and a half, the boat must be
                // fully still.
                if (boat.Headway != 0f) { Console.WriteLine($"    a second and a half up the beach it was still going {boat.Headway:0.00} m/s"); return false; }
                if (covered < 1f || covered > 6f) { Console.WriteLine($"    it skidded {covered:0.0} m - wanted a short slide"); return false; }
                Console.WriteLine($"    skidded {covered:0.0} m from 14 m/s");
                return true;
            }) +

            // the keeper sails a boat on the pond, grounds it on sand, and stops its bow short of a quay
            Check("the keeper sails a boat on water, freezes it aground, and stops its bow at a quay", () =>
            {
                // A fresh folder under the temp path keeps this library apart from any real save.
                // The finally block deletes it and ignores a failure to do so.
                string dir = Path.Combine(Path.GetTempPath(), "belnozo_boats_" + Guid.NewGuid());
                try
                {
                    var library = new Items.VehicleDatabase(dir);
                    library.Load();
                    var water = new Harbour();
                    var keeper = new Entities.VehicleKeeper(library);
                    var captain = new Player { Position = new Vector3(8.5f, water.Surface + 0.001f, 3.5f) };
                    var boat = keeper.Place(Rendering.VehicleKind.Boat, new Vector3(5.5f, water.Surface + 0.001f, 0.5f), 0f, false);
                    if (boat == null) { Console.WriteLine("    the library had no boat"); return false; }
                    // The second Interact argument is true both here and when stepping out at the
                    // quay.
                    if (!keeper.Interact(captain, true, water) || keeper.Riding != boat)
                    { Console.WriteLine("    could not climb into the boat"); return false; }
                    // climbing in puts the captain where the boat is
                    if (Vector3.Distance(captain.Position, boat.Position) > 0.01f)
                    { Console.WriteLine($"    the captain was put at {captain.Position}, the boat lies at {boat.Position}"); return false; }

                    // two seconds under sail: afloat, on a course, floating, the helm turned, and
                    // moved on past x 8
                    for (int i = 0; i < 120; i++)
                    {
                        keeper.SteerBoat(1f / 60f, captain, water, true, false, false);
                        captain.Update(water, 1f / 60f, Vector3.Zero, false, false);
                        keeper.Update(1f / 60f, captain, 1f);
                    }
                    // FacingFollow is compared exactly with 2.4f, the helm value expected while
                    // sailing on a course.
                    if (!boat.Afloat || captain.RideCourse == null || captain.RideCourse <= 0 || !captain.RideFloats || captain.FacingFollow != 2.4f)
                    { Console.WriteLine($"    two seconds under sail: afloat {boat.Afloat}, course {captain.RideCourse}, floats {captain.RideFloats}, helm {captain.FacingFollow}"); return false; }
                    if (boat.Position.X < 8) { Console.WriteLine($"    two seconds under sail and it has only reached x {boat.Position.X:0.0}"); return false; }

                    // now the bank: the world is all sand at one level, and the boat is frozen
                    // aground - its headway cut, the captain's helm and facing back to zero
                    var sand = new Harbour();
                    sand.Shape = (x, y, z) => y >= sand.Bed && y < sand.Surface ? BlockType.Sand : null;
                    for (int i = 0; i < 120; i++)
                    {
                        keeper.SteerBoat(1f / 60f, captain, sand, true, false, true);
                        captain.Update(sand, 1f / 60f, Vector3.Zero, false, false, false, 1.5f);
                        keeper.Update(1f / 60f, captain, 1f);
                    }
                    // Aground must cut headway to exactly 0 and put the helm back to 0. Facing is
                    // allowed 0.0001 of rounding.
                    if (!boat.Aground || boat.Headway != 0 || captain.FacingFollow != 0 || MathF.Abs(captain.Facing) > 0.0001f)
                    { Console.WriteLine($"    on sand with W held: aground {boat.Aground}, headway {boat.Headway:0.00}, helm {captain.FacingFollow}, facing {captain.Facing:0.00}"); return false; }

                    // a stone quay a block above the water: the boat is brought to rest before it
                    // instead of going through it
                    var quay = new Harbour();
                    // Stone fills from x GroundY up to one block above the water top. Its face is
                    // at x 40, which the bow limits below assume.
                    quay.Shape = (x, y, z) => x >= GroundY && y >= quay.Bed && y <= quay.Surface + 1 ? BlockType.Stone : null;
                    // The flags and headway left from the sand run are reset, so the quay run
                    // starts afloat and from rest.
                    boat.Aground = false; boat.Afloat = true; boat.Headway = 0f;
                    captain.TeleportTo(new Vector3(20.5f, quay.Surface + 0.001f, 0.5f));
                    captain.Facing = 0f;
                    for (int i = 0; i < 480; i++)
                    {
                        keeper.SteerBoat(1f / 60f, captain, quay, true, false, false);
                        captain.Update(quay, 1f / 60f, Vector3.Zero, false, false);
                        keeper.Update(1f / 60f, captain, 1f);
                    }
                    // Item1 of Reach is taken as how far the bow stands ahead of the captain along
                    // x.
                    float reach = Entities.VehicleKeeper.Reach(boat.Machine).Item1;
                    // the bow must come to rest between x 38 and the quay face at 40
                    if (captain.Position.X + reach > 40.3f)
                    { Console.WriteLine($"    the bow reached x {captain.Position.X + reach:0.0}, into the quay at 40"); return false; }
                    if (captain.Position.X + reach < 38f)
                    { Console.WriteLine($"    the bow stopped at x {captain.Position.X + reach:0.0}, well short of the quay"); return false; }

                    // and interacting at the quay steps the captain out, up onto it
                    if (!keeper.Interact(captain, true, quay) || keeper.Riding != null)
                    { Console.WriteLine("    could not step out of the boat"); return false; }
                    // The quay top is one block above the water, so feet on it are at least
                    // Surface + 2. Stepping out must also clear RideFloats and RideCourse.
                    if (!(captain.Position.X >= 40f && captain.Position.Y >= quay.Surface + 2f) || captain.RideFloats || captain.RideCourse != null)
                    { Console.WriteLine($"    stepped out to {captain.Position} (floats {captain.RideFloats}), not up onto the quay"); return false; }
                    return true;
                }
                finally { try { Directory.Delete(dir, true); } catch { } }
            }) +

            // a drop in a river is water that flows on, not a bank: the boat keeps its way over the
            // lip, through the air and down onto the pool below, and nothing calls it aground
            Check("a boat keeps its way over a drop in a river - off the lip, through the air and down on the water below - and nothing calls it aground", () =>
            {
                float cruise = Player.WalkSpeedVoxels * Rendering.VehicleBodies.Factory(Rendering.VehicleKind.Boat).SpeedMultiplier * 0.5f;
                bool allClear = true;
                var cases = new (string Name, Harbour Yard, float Pace, bool Shift, int Drop)[]
                {
                    ("a one-block drop at cruising speed", DrainedHarbour(1), cruise, true, 1),
                    ("a one-block drop, gliding at a crawl", DrainedHarbour(1), 3f, false, 1),
                    ("a four-block fall at cruising speed", DrainedHarbour(4), cruise, true, 4),
                };
                foreach (var c in cases)
                {
                    // A boat with shift starts at x 12.5 and a crawling one at x 17.5. The shorter
                    // run gives the slow boat less water to cover before the lip.
                    var pass = SailAcross(c.Yard, c.Shift ? 12.5f : 17.5f, c.Pace, c.Shift, 2.5f);
                    Console.WriteLine($"    {c.Name}: {pass.AirFrames} frames in the air, {pass.AgroundFrames} aground, {pass.Announced} AGROUND message(s), " +
                        $"worst frame lost {pass.WorstExcess:0.000} m/s beyond a glide, {pass.Splashes} splash(es), ended at x {pass.EndX:0.0} y {pass.EndY:0.00}");
                    // it had to take off and end on the lower pool
                    if (pass.AirFrames == 0 || pass.EndX < 22 || MathF.Abs(pass.EndY - (c.Yard.Surface - c.Drop + 0.001f)) > 0.01f) allClear = false;
                    // none of the three is a bank, so the way it carries is never given up
                    if (pass.AgroundFrames != 0 || pass.Announced != 0 || pass.WorstExcess > 0.0001f) allClear = false;
                }

                // one splash under the bow as it goes down, not one per metre of fall
                if (SailAcross(DrainedHarbour(4), 12.5f, cruise, true, 2.5f).Splashes != 1) allClear = false;

                // a step up is taken the same way, and the boat comes down on the higher water
                var stepped = new Harbour();
                stepped.Shape = (x, y, z) => x >= 20 && y == stepped.Surface ? BlockType.Water : null;
                foreach (var c in new (float, bool)[] { (cruise, true), (3f, false) })
                {
                    var pass = SailAcross(stepped, c.Item2 ? 12.5f : 17.5f, c.Item1, c.Item2, 3f);
                    Console.WriteLine($"    up a one-block step at {c.Item1:0.0} m/s: {pass.AgroundFrames} aground, {pass.Announced} message(s), " +
                        $"worst frame lost {pass.WorstExcess:0.000} m/s beyond a glide, ended at x {pass.EndX:0.0} y {pass.EndY:0.00}");
                    if (pass.AgroundFrames != 0 || pass.Announced != 0 || pass.WorstExcess > 0.0001f || pass.EndX < 21 ||
                        MathF.Abs(pass.EndY - (stepped.Surface + 1.001f)) > 0.01f) allClear = false;
                }

                // and a beach is still aground, so what this spared is the drop and not every
                // hindrance at once - the boat runs up onto the sand and stops there
                var beach = new Harbour();
                beach.Shape = (x, y, z) => x >= 20 && y >= beach.Bed && y < beach.Surface ? BlockType.Sand : null;
                var aground = SailAcross(beach, 12.5f, 6f, true, 3f);
                Console.WriteLine($"    up a beach: {aground.AgroundFrames} frames aground, {aground.Announced} message(s), stopped at x {aground.EndX:0.0} going {aground.EndHeadway:0.00}");
                // The beach is the control for the drops. At least 30 frames aground, exactly one
                // AGROUND message and no headway left show that grounding still works.
                if (aground.AgroundFrames < 30 || aground.Announced != 1 || aground.EndHeadway != 0) allClear = false;

                // the drawn lift holds through a fall and changes by at least 0.3 once aground
                var vessel = new Entities.Vehicle { Kind = Rendering.VehicleKind.Boat, Machine = Rendering.VehicleBodies.Factory(Rendering.VehicleKind.Boat),
                    Id = 9, Afloat = true, Position = new Vector3(0.5f, 92.001f, 0.5f) };
                for (int i = 0; i < 120; i++) vessel.Rock(1f / 60f, 0f);
                float afloat = vessel.DrawLift;
                vessel.Afloat = false;
                // Afloat is cleared but Aground is not set yet, which is the state a boat is in
                // during a fall.
                for (int i = 0; i < 30; i++) vessel.Rock(1f / 60f, 0f);     // half a second out, mid-glide
                float mid = vessel.DrawLift;
                vessel.Aground = true;
                for (int i = 0; i < 120; i++) vessel.Rock(1f / 60f, 0f);    // two seconds on the sand
                float onLand = vessel.DrawLift;
                Console.WriteLine($"    the hull sits {afloat:0.000} voxels down afloat, {mid:0.000} half a second into a fall, {onLand:0.000} on land");
                // The drawn lift must not move by more than 0.001 while falling, so the hull does
                // not bob in mid-air. It must rise by at least 0.3 once aground.
                if (MathF.Abs(mid - afloat) > 0.001f || onLand - afloat < 0.3f) allClear = false;
                return allClear;
            }) +

            // a boat is launched on water within reach of where it is wanted, never on land and
            // never in a puddle
            Check("a boat is put in open water near where it was wanted, and never on land or in a puddle", () =>
            {
                // a pond at 30..45 east of the bank the wanted spot stands on
                var land = new Harbour();
                // Dirt fills from the bed to below the surface everywhere except x 30 to 45, where
                // the harbour's own contents are left as the pond. The wanted spot at x 26.5 is
                // 3.5 blocks from it, inside the radius of 12.
                land.Shape = (x, y, z) => x >= 30 && x <= 45 || y < land.Bed || y >= land.Surface ? null : BlockType.Dirt;
                var moored = Belnozo.World.BoatWater.LaunchSpot(land, new Vector3(26.5f, 92, 0.5f), 92f, 12f);
                if (!moored.HasValue || !Belnozo.World.BoatWater.AfloatAt(land, moored.Value) || moored.Value.X < 30)
                {
                    Console.WriteLine($"    the launch spot was {moored?.ToString() ?? "none"}, not on the pond");
                    return false;
                }
                // x -40.5 is some 70 blocks from the pond, well past the radius, so no spot may be
                // found.
                var lost = Belnozo.World.BoatWater.LaunchSpot(land, new Vector3(-40.5f, 92, 0.5f), 92f, 12f);
                if (lost.HasValue) { Console.WriteLine($"    a boat was put in at {lost.Value}, nowhere near the pond"); return false; }

                // a one-block hole at the wanted spot is a puddle, not water a boat puts in on
                var dry = new Harbour();
                // Only the single column at x 0, z 0 is left open, a one-block hole. A launch must
                // refuse it.
                dry.Shape = (x, y, z) => x == 0 && z == 0 || y < dry.Bed || y >= dry.Surface ? null : BlockType.Dirt;
                var wedged = Belnozo.World.BoatWater.LaunchSpot(dry, new Vector3(0.5f, 92, 0.5f), 92f, 12f);
                if (wedged.HasValue) { Console.WriteLine($"    a boat was wedged into a puddle at {wedged.Value}"); return false; }
                return true;
            }) +

            // the swell the physics floats a boat on is the one voxel.vert draws, line for line
            Check("the water a boat sits in is the water the shader draws", () =>
            {
                string shader = File.ReadAllText(Path.Combine(Paths.Shaders, "voxel.vert"));
                var lines = new List<string>
                {
                    $"const float WaterDrop  = {0.2f:0.00};",
                    $"const float WaterSwell = {0.2f:0.00};",
                    "float swell = sin(still.x * 0.34 + uTime * 0.90) * 0.50",
                    "+ sin(still.z * 0.27 - uTime * 0.70) * 0.50",
                    "+ sin((still.x + still.z) * 0.18 + uTime * 1.30) * 0.35;",
                    "swell *= 1.0 - current.z;",
                    "local.y += offset - WaterDrop + swell * WaterSwell + storm;",
                };
                // Each storm train must appear in the shader with exactly these decimals: 4 for
                // Item3, 2 for the direction pair, 3 for Item4 and 2 for Item5.
                lines.AddRange(WaterSwell.StormTrains.Select(t =>
                    $"sin({t.Item3:0.0000} * dot(still.xz, vec2({t.Item1:0.00}, {t.Item2:0.00})) - uTime * {t.Item4:0.000}) * {t.Item5:0.00}"));
                lines.Add("storm *= 1.0 - current.z;");
                foreach (var line in lines)
                {
                    // This is a plain substring match. A change to spacing, to the number of
                    // decimals, or to the order of terms in voxel.vert fails the check even if the
                    // maths is the same. The constants are formatted "0.00", so 0.2 is looked for
                    // as "0.20".
                    if (!shader.Contains(line)) { Console.WriteLine("    voxel.vert no longer says: " + line); return false; }
                }

                // the same three sines worked by hand
                float wave = WaterSwell.Wave(3.25f, -7.5f, 12.5f);
                // The three sines are worked by hand at x 3.25, z -7.5 and time 12.5. First:
                // 3.25*0.34 + 12.5*0.90 = 12.355. Second: -7.5*0.27 - 12.5*0.70 = -10.775. Third:
                // (3.25 - 7.5)*0.18 + 12.5*1.30 = 15.485. Changing a factor in WaterSwell.Wave or
                // in voxel.vert without changing it here fails the check.
                float byHand = MathF.Sin(12.355f) * 0.5f + MathF.Sin(-10.775f) * 0.5f + MathF.Sin(15.485f) * 0.35f;
                // with the swell turned off the surface is flat, one drop below the block's top
                float river = WaterSwell.SurfaceY(92f, 3.25f, -7.5f, 12.5f, 0f);
                // The last argument scales the swell. At 0 the surface is the block top 92 less
                // the 0.2 drop, so 91.8 wherever the boat is.
                if (MathF.Abs(river - 91.8f) > 1e-5f)
                {
                    Console.WriteLine($"    a river's surface is drawn at {river:0.000}, not flat at {91.8f:0.000}");
                    return false;
                }
                // At full swell the surface is 91.8 plus the wave times the 0.2 swell height. This
                // ties SurfaceY to Wave and to both shader constants.
                return MathF.Abs(wave - byHand) < 1e-5f
                    && MathF.Abs(WaterSwell.SurfaceY(92f, 0f, 0f, 0f, 1f) - (91.8f + WaterSwell.Wave(0f, 0f, 0f) * 0.2f)) < 1e-5f;
            }) +

            Check("a boat sits down in the drawn water to its waterline, and up on its keel aground", () =>
            {
                var design = Rendering.VehicleBodies.Factory(Rendering.VehicleKind.Boat);
                var hull = Items.BoatHull.Of(design);
                float voxel = 0.25f;
                var boat = new Entities.Vehicle { Kind = Rendering.VehicleKind.Boat, Machine = design, Id = 1, Afloat = true, Position = new Vector3(10.5f, 92.001f, 4.5f) };
                // Settle is given three seconds and a wind of 2 along x before the waterline is
                // measured.
                boat.Settle(3f, new Vector2(2f, 0f));

                // settled, its waterline is drawn on the drawn surface
                float surface = WaterSwell.SurfaceY(boat.Position.Y, boat.Position.X, boat.Position.Z, 3f, 1f);
                // Waterline is in the hull's voxels, and 0.25 scales it to the boat's drawn
                // height.
                float waterline = boat.DrawnPosition.Y + hull.Waterline * voxel;
                if (MathF.Abs(waterline - surface) > 0.01f)
                {
                    Console.WriteLine($"    the waterline is drawn at {waterline:0.000}, the water surface at {surface:0.000}");
                    return false;
                }

                // ten seconds on the swell, and it rides up and down with it
                float lowest = float.MaxValue;
                float highest = float.MinValue;
                for (int i = 0; i < 600; i++)
                {
                    // The time runs on from the 3 s used by Settle, so the swell keeps its phase.
                    boat.Rock(1f / 60f, 3f + i / 60f);
                    lowest = MathF.Min(lowest, boat.DrawLift);
                    highest = MathF.Max(highest, boat.DrawLift);
                }
                // Over ten seconds the drawn lift must swing by at least 0.05, or the boat is not
                // following the swell.
                if (highest - lowest < 0.05f)
                {
                    Console.WriteLine($"    ten seconds on the swell moved it {highest - lowest:0.000} voxels - it is not riding the water");
                    return false;
                }

                // aground it comes back up onto its keel
                boat.Afloat = false;
                boat.Aground = true;
                for (int i = 0; i < 120; i++) boat.Rock(1f / 60f, 20f);
                // After two seconds aground the drawn lift must be back within 0.02 of zero,
                // resting on its keel.
                if (MathF.Abs(boat.DrawLift) > 0.02f)
                {
                    Console.WriteLine($"    two seconds on the sand, it is still drawn {boat.DrawLift:0.00} voxels down");
                    return false;
                }
                return true;
            }) +

            Check("a sail goes out to leeward and fills, squares off running, shakes head to wind, and a gust heels her", () =>
            {
                var design = Rendering.VehicleBodies.Factory(Rendering.VehicleKind.Boat);
                var trim = new SailScope { design = design };
                var starboard = Sail(new Vector2(0f, 6f), true, 4f, ref trim);
                var port = Sail(new Vector2(0f, -6f), true, 4f, ref trim);

                // the boom goes out to leeward, the belly fills that way and she heels away from the wind
                if (starboard.SailSwing < 0.2f || starboard.SailPose.Side < 0f || starboard.Heel <= 0f)
                {
                    Console.WriteLine($"    wind to starboard: boom {starboard.SailSwing:0.00}, belly {starboard.SailPose.Side}, heel {starboard.Heel:0.000}");
                    return false;
                }
                if (port.SailSwing > -0.2f || port.SailPose.Side > 0f || port.Heel >= 0f)
                {
                    Console.WriteLine($"    wind to port: boom {port.SailSwing:0.00}, belly {port.SailPose.Side}, heel {port.Heel:0.000}");
                    return false;
                }

                // running before the wind the boom is squared off
                var running = Sail(new Vector2(6f, 0.6f), true, 4f, ref trim);
                // With wind almost dead astern, 6 along x and 0.6 across, the boom must be out at
                // least 1 radian either way.
                if (MathF.Abs(running.SailSwing) < 1f)
                {
                    Console.WriteLine($"    running before the wind the boom is only out {running.SailSwing:0.00} rad");
                    return false;
                }

                // head to wind and drifting the sail shakes; under sail it still fills
                var drifting = Sail(new Vector2(-6f, 0f), false, 4f, ref trim);
                // Head to wind with no sail driving, the sail must luff, the boom stay within 0.15
                // and the fill stay at 0.3 or less. With sail driving it must fill to at least
                // 0.6.
                if (!drifting.Luffing || MathF.Abs(drifting.SailSwing) > 0.15f || drifting.SailFill > 0.3f)
                {
                    Console.WriteLine($"    head to wind, drifting: luffing {drifting.Luffing}, boom {drifting.SailSwing:0.00}, fill {drifting.SailFill:0.00}");
                    return false;
                }
                var sailed = Sail(new Vector2(-6f, 0f), true, 4f, ref trim);
                if (sailed.Luffing || sailed.SailFill < 0.6f)
                {
                    Console.WriteLine($"    head to wind, sailed: luffing {sailed.Luffing}, fill {sailed.SailFill:0.00}");
                    return false;
                }

                // ninety seconds on a steady breeze: the gusts come, and in one she heels further
                var gusted = new Entities.Vehicle { Kind = Rendering.VehicleKind.Boat, Machine = design, Id = 11, Afloat = true };
                float steady = 0f, gusting = 0f, strongest = 0f;
                int gusts = 0;
                for (int i = 0; i < 5400; i++)
                {
                    gusted.Trim(1f / 60f, new Vector2(0f, 6f), true);
                    if (gusted.GustBegan) gusts++;
                    strongest = MathF.Max(strongest, gusted.Gust);
                    if (gusted.Gust > 0.8f) gusting = MathF.Max(gusting, gusted.Heel);
                    else if (gusted.Gust == 0f && i > 600) steady = MathF.Max(steady, gusted.Heel);
                }
                // 5400 frames is 90 s. At least three gusts must come, one must reach 0.95, and
                // heel in a gust must beat steady heel.
                if (gusts < 3 || strongest < 0.95f || gusting <= steady)
                {
                    Console.WriteLine($"    90 s: {gusts} gusts, strongest {strongest:0.00}, heel in a gust {gusting:0.000} vs steady {steady:0.000}");
                    return false;
                }
                Console.WriteLine($"    {gusts} gusts in 90 s; heel steady {steady:0.000}, gusting {gusting:0.000} rad");
                return true;
            }) +

            Check("a moving boat leaves a wake behind it, and a boat at rest leaves none", () =>
            {
                var design = Rendering.VehicleBodies.Factory(Rendering.VehicleKind.Boat);
                var boat = new Entities.Vehicle
                {
                    Kind = Rendering.VehicleKind.Boat, Machine = design, Id = 3, Afloat = true,
                    Position = new Vector3(0.5f, 92.001f, 0.5f), Facing = 0.7f, Headway = 10f,
                };
                // Ahead is the unit heading in x and z for the facing, and the boat is moved along
                // it by hand. Churn only lays ripples; it does not move the boat.
                var ahead = new Vector3(MathF.Cos(boat.Facing), 0f, MathF.Sin(boat.Facing));

                // a second at 10 m/s
                for (int i = 0; i < 60; i++)
                {
                    // 10 m/s is turned into voxels and then into one frame's step. The step is
                    // passed to Churn as the distance covered.
                    float step = WorldScale.ToVoxels(boat.Headway) * (1f / 60f);
                    boat.Position += ahead * step;
                    boat.Churn(1f / 60f, step);
                }
                if (boat.Wake.Count < 10)
                {
                    Console.WriteLine($"    a second at 10 m/s left only {boat.Wake.Count} ripples");
                    return false;
                }
                // A dot product of zero or more means the ripple is level with the boat or ahead
                // of it. Every ripple must lie strictly astern.
                if (boat.Wake.Any(r => Vector3.Dot(r.At - boat.Position, ahead) >= 0f))
                {
                    Console.WriteLine("    a ripple was left AHEAD of the boat");
                    return false;
                }

                // stopped, the wake dies away
                boat.Headway = 0f;
                // Once stopped, 198 frames, 3.3 s, must be enough for every ripple to die away.
                for (int i = 0; i < 198; i++) boat.Churn(1f / 60f, 0f);
                if (boat.Wake.Count != 0)
                {
                    Console.WriteLine($"    {boat.Wake.Count} ripples still on the water long after the boat stopped");
                    return false;
                }
                return true;
            }) +

            Check("a boat design keeps its sail through a save, and its variants are boats too", () =>
            {
                string dir = Path.Combine(Path.GetTempPath(), "belnozo_boatsave_" + Guid.NewGuid());
                try
                {
                    var library = new Items.VehicleDatabase(dir);
                    library.Load();
                    var design = library.ForKind(Rendering.VehicleKind.Boat);
                    if (design?.Sail == null)
                    {
                        Console.WriteLine("    the seeded boat has no sail");
                        return false;
                    }
                    // The boom is moved by 4 and the cloth changed, so the seeded sail differs
                    // from the one read back. A save that dropped the sail would then be caught.
                    design.Sail.Boom -= 4;
                    design.Sail.Cloth = BlockType.AwningRed;
                    library.Save(design);

                    // read back from disk by a fresh library
                    var reread = new Items.VehicleDatabase(dir);
                    reread.Load();
                    var sail = reread.ForKind(Rendering.VehicleKind.Boat)?.Sail;
                    if (sail == null || sail.Boom != design.Sail.Boom || sail.Cloth != BlockType.AwningRed)
                    {
                        Console.WriteLine("    the sail came back from disk changed or missing");
                        return false;
                    }

                    var item = Items.ItemDefinition.NewVehicle(Rendering.VehicleKind.Boat);
                    // The boat item must be named "Boat", sit in the Mount slot and cost the
                    // machine price for its kind.
                    return item.Vehicle == "Boat" && item.Slot == Items.EquipSlot.Mount
                        && item.Price == Items.ItemDefinition.MachinePrice(Rendering.VehicleKind.Boat);
                }
                finally { try { Directory.Delete(dir, true); } catch { } }
            }) +

            RunLanternChecks();
    }
}
