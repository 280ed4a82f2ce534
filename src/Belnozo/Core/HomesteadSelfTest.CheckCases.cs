/*
 * Small holders of state and helper methods for the homestead self-test, each given its fields by
 * the caller before any method runs; the methods are then passed as delegates or called by the
 * checks. ColdFloorCase drives a travel keeper through updates and reads the feature planner's
 * planned cells and its ColdPlans counter, to show that a station waits until its ground is warmed
 * and never plans cold cells itself. The other classes build expected dot positions, plan-size
 * limits, road runs round a pad, height fields round a well, stance and clearance tests, and UI
 * stepping that runs the room or popup frame before the box frame. Counters and logs record how
 * often hooks ran and in what order.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.Input;

using Keys = Silk.NET.Input.Key;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    // A station is raised only when the height under every one of its columns is written: it reads
    // the height at the neighbouring cells, so the whole 3 x 3 round its ground must be planned.
    private sealed partial class ColdFloorCase
    {
        /// <summary>
        /// Returns null when the case holds, else a message naming the first broken step. The steps
        /// run in order: check that the cells start unplanned, warm one cell, update with no
        /// homestead, update three times with a station on cold ground, then warm the ground and
        /// update once.
        /// </summary>
        internal string? Run(string what, int cx, int sx, int lookX, int lookZ, int coldX)
        {
            for (int dz = -1; dz <= 1; dz++)
            {
                // Precondition, cells from cx-1 to cx+3 in rows 292 to 294 must start unplanned,
                // or the later cold-cell checks would pass or fail for reasons the case does not
                // test.
                for (int dx = -1; dx <= 3; dx++)
                {
                    if (world.Features.IsPlanned(cx + dx, 293 + dz))
                        return $"FLOOR ({what}): the planning cell ({cx + dx}, {293 + dz}) was planned already";
                }
            }
            // A one-cell rectangle: the warmed cell must plan the cell holding sx and leave coldX
            // unplanned, which the next line checks.
            world.Features.Warm(new RectI(lookX, lookZ, lookX, lookZ));
            if (!world.Features.IsPlanned(FeaturePlanner.CellOf(sx), 293) || world.Features.IsPlanned(coldX, 293))
                return $"FLOOR ({what}): the cells are not as the case needs them (the basket's own planned, the one at {coldX} cold)";

            var vehicles = new VehicleKeeper(library);
            var villagers = new List<Villager>();
            // A fresh folder name per run keeps this NPC database apart from any other run's.
            var travel = new TravelKeeper(world, new NpcTypeDatabase(Path.Combine(Path.GetTempPath(), "belnozo_npc_" + Guid.NewGuid())));
            var player = new Vector3(sx + 0.5f, 100f, midZ + 0.5f);
            // The first update has no homestead yet, so any cold plan here would come from the
            // villages' part alone.
            travel.Update(player, vehicles, villagers);
            if (world.Features.IsPlanned(coldX, 293))
                return "FLOOR (" + what + "): the villages' part of an update planned the cold cell";

            // The id carries cx, so each case's station has its own id.
            travel.Homesteads = () => [new HomesteadStation("hs_coldnbr0000" + cx, "COLDHOLM", sx, midZ, 0, true)];
            int coldBefore = world.Features.ColdPlans;
            // Three updates give the frame repeated chances to build, and it must decline each
            // time while the ground is cold.
            for (int i = 0; i < 3; i++) travel.Update(player, vehicles, villagers);
            if (vehicles.All.Any(TravelKeeper.IsHomesteadBalloon) || villagers.Any(TravelKeeper.IsHomesteadPilot))
                return what + ": a station was built while the country round its ground was cold - the height under a column asks the whole 3 x 3";
            // ColdPlans must not move: skipping the station must not plan the cells it would have
            // needed.
            if (world.Features.ColdPlans != coldBefore || world.Features.IsPlanned(coldX, 293))
                return $"{what}: the frame planned {world.Features.ColdPlans - coldBefore} cold cells for a station it did not build";

            // Warms the row from sx to sx+3 along midZ, after which one update must build the
            // station.
            world.Features.Warm(new RectI(sx, midZ, sx + 3, midZ));
            int coldWarmed = world.Features.ColdPlans;
            travel.Update(player, vehicles, villagers);
            // Exactly one balloon and one pilot, so the update neither failed to build nor built
            // twice.
            if (vehicles.All.Count(TravelKeeper.IsHomesteadBalloon) != 1 || villagers.Count(TravelKeeper.IsHomesteadPilot) != 1)
                return "FLOOR (" + what + "): with every cell planned the station was still not built";
            if (world.Features.ColdPlans != coldWarmed)
                return $"{what}: building the station planned {world.Features.ColdPlans - coldWarmed} cold cells";
            return null;
        }
    }

    /// <summary>
    /// Width limit for wrapped text: a line of exactly room characters does not overflow, and a
    /// word of exactly room characters fits.
    /// </summary>
    private sealed class RoomCheck
    {
        public int room;
        public Func<string, bool>? tooLong;

        internal bool Overflows(string line) => line.Length > room;

        internal bool Fits(string word) => word.Length <= room;
    }

    private sealed class WordCheck
    {
        public string word = null!;

        /// <summary>
        /// Whole-word match on single spaces only, so "cat." or a word split by a double space does
        /// not count as "cat".
        /// </summary>
        internal bool HasWord(string line) => line.Split(' ').Contains(word);
    }

    private sealed class DotsCheck
    {
        public DialsRig rig = null!;

        /// <summary>
        /// Returns "" when the dots drawn match the moved dials, else the first mismatch. Each
        /// expected dot sits 7 left of and 2 below its row's text: a row at (300, 200) expects
        /// (293, 202), within 0.5 on each axis.
        /// </summary>
        internal string DotsAgree(params HomesteadDial[] moved)
        {
            var written = rig.Frame(1920, 1080);
            var drawn = DialsDots(rig.Ui);
            var expected = new List<(float X, float Y)>();
            foreach (var dial in moved)
            {
                // The cast to a nullable lets FirstOrDefault give null when no row matches,
                // instead of a default row.
                PhysicsSelfTest.Written? row = written
                    .Where(w => w.Text == dial.Label && rig.InForm(w))
                    .Select(w => (PhysicsSelfTest.Written?)w)
                    .FirstOrDefault();
                if (row is not PhysicsSelfTest.Written found) return "the form has no row '" + dial.Label + "'";
                expected.Add((found.X - 7f, found.Y + 2f));
            }
            // Sorted top to bottom, so the pairing by index below holds only when the drawn dots
            // come in the same order.
            expected = expected.OrderBy(p => p.Y).ToList();
            if (drawn.Count != expected.Count)
            {
                return $"{drawn.Count} dots drawn ({string.Join(" ", drawn.Select(d => $"({d.Item1},{d.Item2})"))}), not the {expected.Count} of [{string.Join(", ", moved.Select(d => d.Name))}]";
            }
            for (int j = 0; j < drawn.Count; j++)
            {
                if (Math.Abs(drawn[j].Item1 - expected[j].X) > 0.5f || Math.Abs(drawn[j].Item2 - expected[j].Y) > 0.5f)
                    return $"a dot stands at ({drawn[j].Item1}, {drawn[j].Item2}), where the row's would be ({expected[j].X}, {expected[j].Y})";
            }
            return "";
        }

        /// <summary>
        /// The leading space in " SET" means a word merely ending in "SET", such as "RESET", is not
        /// matched.
        /// </summary>
        internal bool IsSetInLibrary(PhysicsSelfTest.Written w) =>
            w.Text.EndsWith(" SET", StringComparison.Ordinal) && rig.InLibrary(w);
    }

    private sealed class PlanSizeCheck
    {
        public List<string> wrong = null!;
        public SavedPlan? stored;
        public FreeBuilding noisy = null!;
        public SavedPlan kept = null!;

        /// <summary>
        /// Failures are gathered in wrong rather than ending the check, so one run reports every
        /// limit that misbehaves.
        /// </summary>
        internal void Note(string? what)
        {
            if (what != null) wrong.Add(what);
        }

        /// <summary>
        /// Makes the fixture plan from noisy under the default rules and keeps it in stored; null
        /// means it was accepted.
        /// </summary>
        internal string? StoreFixture()
        {
            stored = PlayerPlans.Make(noisy, "Noisy", 0L, out var why);
            if (stored != null) return null;
            return "FLOOR: the fixture plan is refused at the default book ('" + why + "')";
        }

        /// <summary>
        /// Both opening kept and making from noisy must succeed. The || stops at the first refusal,
        /// so why holds that refusal's reason.
        /// </summary>
        internal string? Admits(string dial)
        {
            string why;
            if (PlayerPlans.Open(kept, out why) == null || PlayerPlans.Make(noisy, "Noisy", 0L, out why) == null)
                return dial + ": a plan of exactly that size is refused ('" + why + "')";
            return null;
        }

        /// <summary>
        /// Passes only if Open refuses with a reason containing phrase and Make refuses as well;
        /// the message quotes Open's reason.
        /// </summary>
        internal string? Refuses(string dial, string phrase)
        {
            if (PlayerPlans.Open(kept, out var why) != null || !why.Contains(phrase, StringComparison.Ordinal)
                || PlayerPlans.Make(noisy, "Noisy", 0L, out _) != null)
                return dial + ": a plan one byte over still opens, is still made, or is refused for another reason ('" + why + "')";
            return null;
        }
    }

    /// <summary>
    /// packed and text are a plan's exact sizes. Limits set equal to them must admit the plan, and
    /// one below must refuse it: for packed 1234, the limit 1233 must give "TOO BIG", labelled
    /// "MaxPackedBytes = 1,233".
    /// </summary>
    private sealed class PlanLimits
    {
        public int packed;
        public int text;
        public PlanSizeCheck plans = null!;

        internal HomesteadRules AtPacked(HomesteadRules r) => r with { MaxPackedBytes = packed };

        internal string? AdmitsAtPacked() => plans.Admits($"MaxPackedBytes = {packed:N0}");

        internal HomesteadRules BelowPacked(HomesteadRules r) => r with { MaxPackedBytes = packed - 1 };

        internal string? RefusesBelowPacked() => plans.Refuses($"MaxPackedBytes = {packed - 1:N0}", "TOO BIG");

        internal HomesteadRules AtText(HomesteadRules r) => r with { MaxUnpackedBytes = text };

        internal string? AdmitsAtText() => plans.Admits($"MaxUnpackedBytes = {text:N0}");

        internal HomesteadRules BelowText(HomesteadRules r) => r with { MaxUnpackedBytes = text - 1 };

        internal string? RefusesBelowText() => plans.Refuses($"MaxUnpackedBytes = {text - 1:N0}", "UNPACKS TO MORE");
    }

    private sealed class CandidateCheck
    {
        public List<SettlementLayout> library = null!;
        public string[] pinned = null!;

        /// <summary>
        /// First throws when no layout has that id. The whole library goes along so the refusal can
        /// be judged against the other layouts.
        /// </summary>
        internal string? WhyNot(string id) =>
            DrafterOffices.NotACandidate(library.First(l => l.Id == id), library);

        internal bool IsPinned(string id) => pinned.Contains(id);
    }

    private sealed class JsonFolder
    {
        public string dir = null!;

        /// <summary>
        /// Snapshot of every .json file under dir, searched recursively and keyed by path relative
        /// to dir, so two snapshots can be compared byte for byte.
        /// </summary>
        internal Dictionary<string, byte[]> ReadAll() =>
            Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories)
                .ToDictionary(f => Path.GetRelativePath(dir, f), File.ReadAllBytes);
    }

    private sealed class RoadSideCheck
    {
        public PlacementContext ctx = null!;
        public PlacedBuilding aside = null!;
        public RectI pad;

        /// <summary>
        /// Each call starts from an empty plan, so no road or building carries over between
        /// judgements; ctx is used unless on is given.
        /// </summary>
        internal string Judge(Action<HomesteadPlan> make, PlacementContext? on = null)
        {
            var plan = new HomesteadPlan();
            make(plan);
            return StationWords(on ?? ctx, plan, 60, 60);
        }

        internal void AddAside(HomesteadPlan p) => p.Buildings.Add(aside);

        internal string JudgeRoadOn(PlacementContext on, string side, int beyond) => Judge(p =>
        {
            // The pad's width plus 10 cells on each side: a pad from x 100 to 109 gives 30, a run
            // from 90 to 119.
            int width = pad.MaxX - pad.MinX + 21;
            switch (side)
            {
                // North and south are one run along a row at beyond cells past the pad's edge;
                // west and east are one-cell runs stacked from MinZ-10 to MaxZ+10.
                case "north":
                    p.Roads.Add(new CellRun(pad.MinZ - beyond, pad.MinX - 10, width));
                    return;
                case "south":
                    p.Roads.Add(new CellRun(pad.MaxZ + beyond, pad.MinX - 10, width));
                    return;
                case "west":
                    for (int z = pad.MinZ - 10; z <= pad.MaxZ + 10; z++)
                        p.Roads.Add(new CellRun(z, pad.MinX - beyond, 1));
                    return;
                // Any side other than north, south or west is treated as east.
                default:
                    for (int z = pad.MinZ - 10; z <= pad.MaxZ + 10; z++)
                        p.Roads.Add(new CellRun(z, pad.MaxX + beyond, 1));
                    return;
            }
        }, on);
    }

    /// <summary>
    /// Height and position functions round a well at (wx, wz). Each Not* is true everywhere except
    /// one cell; each Rise* gives 70 everywhere and a higher value at one cell, 73 for a rise of
    /// three and 72 for two.
    /// </summary>
    private sealed class WellGround
    {
        public int wx;
        public int wz;

        internal bool NotAtEastFourSouthThree(int cx, int cz) => cx != wx + 4 || cz != wz + 3;

        internal bool NotAtEastFive(int cx, int cz) => cx != wx + 5 || cz != wz;

        internal bool NotAtWell(int cx, int cz) => cx != wx || cz != wz;

        internal int RiseOfThreeAtEastThree(int cx, int cz) => cx == wx + 3 && cz == wz ? 73 : 70;

        internal int RiseOfTwoAtEastThree(int cx, int cz) => cx == wx + 3 && cz == wz ? 72 : 70;

        internal int RiseOfThreeAtNorthWest(int cx, int cz) => cx == wx - 1 && cz == wz - 1 ? 73 : 70;

        /// <summary>
        /// One cell 20 above the surrounding 70, three west of the well.
        /// </summary>
        internal int WallAtWestThree(int cx, int cz) => cx == wx - 3 && cz == wz ? 90 : 70;

        /// <summary>
        /// A single obstacle on the well's row, dx cells further east than four from the well.
        /// </summary>
        internal Obstacle[] ObstacleAt(int dx, ObstacleKind kind) => [new Obstacle(wx + 4 + dx, wz, kind)];
    }

    private sealed class DrafterStage
    {
        public OfficeStage stage = null!;
        public List<Vector3> stands = null!;
        public Vector3 drafter;
        public Func<Vector3, bool>? fits;
        public Func<Vector3, bool>? air;

        internal bool Fits(Vector3 f) => StanceFits(stage.World, f);

        internal bool Air(Vector3 p) => StanceAir(stage.World, p);

        /// <summary>
        /// Smaller of two margins on the ground plane: distance past 4.5 from the stage centre, and
        /// distance to the nearest stand. At 6 from the centre with a stand 3 away it gives
        /// min(1.5, 3) = 1.5; an empty stands list makes Min throw.
        /// </summary>
        internal float Clearance(Vector3 at)
        {
            var flat = at with { Y = 0f };
            var middle = stage.Centre with { Y = 0f };
            return MathF.Min(Vector3.Distance(flat, middle) - 4.5f, stands.Min(s => Vector3.Distance(at with { Y = 0f }, s)));
        }

        internal float FromDrafter(Vector3 s) => Vector3.Distance(drafter with { Y = 0f }, s);
    }

    private sealed class TableStanceCheck
    {
        public Vector3 centre;
        public StanceWorld walled = null!;
        public Func<Vector3, bool>? fits;
        public Func<Vector3, bool>? air;

        /// <summary>
        /// Tests in a fixed order and stops at the first failure, filling said with its reason;
        /// said stays "" when all pass. The order is height equals ground exactly, a stand that
        /// fits, a fall that settles within 0.01, facing the table, camera straight behind, then
        /// eye in air.
        /// </summary>
        internal bool StanceHolds(StanceWorld world, BenchStaging.Stance stance, float ground, string where, out string said)
        {
            said = "";
            if (stance.Stand.Y != ground)
            {
                said = $"    {where}, the player is set down at y {stance.Stand.Y}, not on its ground ({ground})";
                return false;
            }
            if (!StanceFits(world, stance.Stand))
            {
                said = $"    {where}, the stand ({stance.Stand.X:0.00}, {stance.Stand.Z:0.00}) is inside the table's collision or off the ground";
                return false;
            }
            float settled = StanceSettle(world, stance.Stand);
            if (MathF.Abs(settled - ground) > 0.01f)
            {
                said = $"    {where}, the body's own fall puts the player {settled - ground:0.00} blocks off its ground";
                return false;
            }
            // Atan2 of the offset to the table centre is the heading toward it, and the facing
            // must match it within 0.001 radians.
            if (MathF.Abs(StanceTurn(stance.Facing, MathF.Atan2(centre.Z - stance.Stand.Z, centre.X - stance.Stand.X))) > 0.001f)
            {
                said = "    " + where + ", the player is not looking at the table";
                return false;
            }
            // The view must be the facing plus pi, meaning the camera looks from directly behind
            // the player.
            if (MathF.Abs(StanceTurn(stance.View, stance.Facing + MathF.PI)) > 0.001f)
            {
                said = $"    {where}, the camera hangs at {stance.View:0.00}, not straight behind the player ({stance.Facing + MathF.PI:0.00}) where there is air";
                return false;
            }
            if (!StanceAir(world, BenchStaging.EyeFor(stance.Stand, stance.View)))
            {
                said = "    " + where + ", the camera's eye is inside a wall";
                return false;
            }
            return true;
        }

        internal bool Fits(Vector3 f) => StanceFits(walled, f);

        internal bool Air(Vector3 p) => StanceAir(walled, p);
    }

    private sealed class DeskPlan
    {
        public EditRig rig = null!;
        public string desk = null!;

        /// <summary>
        /// Single throws unless planning yields exactly one village prop feature; the asset of its
        /// first prop is returned.
        /// </summary>
        internal string PlannedAsset() =>
            HomesteadPlanner.Plan(rig.Record, rig.World, ShippedPlans.Instance, false)
                .OfType<VillagePropFeature>().Single().Props[0].AssetId;

        internal bool IsDesk(PlacedProp p) => p.Asset == desk;

        internal bool IsDeskAgain(PlacedProp p) => p.Asset == desk;
    }

    private sealed class PlaceableCheck
    {
        public Func<string, AssetBlueprint?> read = null!;

        internal bool Placeable(string id) => HomesteadPlacement.PlaceableAsset(id, read);
    }

    private sealed class BlueprintWords
    {
        public Dictionary<string, AssetBlueprint> all = null!;

        /// <summary>
        /// Unknown ids give null rather than throwing, as the blueprint reader passed on expects.
        /// </summary>
        internal AssetBlueprint? Lookup(string id) => all.GetValueOrDefault(id);

        /// <summary>
        /// Words for a single prop at (50, 50) in an edit context with no lattices, whose
        /// blueprints come only from Lookup.
        /// </summary>
        internal string WordsFor(string id) =>
            Words(EditCtx(EditRec(Array.Empty<Lattice>()), null, null, null, Lookup, null, null), Prop(id, 50, 50, 0, false));
    }

    private sealed class BoxAtDiscard
    {
        public AskBox box = null!;
        public EditRoom room = null!;

        internal bool IsUp() => box.Up;

        /// <summary>
        /// The room's frame runs first so the box reads widgets from the same frame. With no mouse
        /// given, the pointer rests on the box's Discard button.
        /// </summary>
        internal void Step(Vector2? mouse = null)
        {
            room.Frame(mouse ?? box.Discard, 0.016f);
            box.Frame(room.Widgets, 1920, 1080);
        }
    }

    private sealed class BoxAtRest
    {
        public AskBox box = null!;
        public EditRoom room = null!;
        public Vector2 away;

        internal bool IsUp() => box.Up;

        internal void Step(Vector2? mouse = null)
        {
            // With no mouse given, the pointer rests at away, off the box.
            room.Frame(mouse.GetValueOrDefault(away), 0.016f);
            box.Frame(room.Widgets, 1920, 1080);
        }
    }

    private sealed class PopupBox
    {
        public AskBox box = null!;
        public Popup popup = null!;
        public HomesteadScreen screen = null!;
        public int span;

        internal bool IsUp() => box.Up;

        internal void Step()
        {
            popup.Frame(box.Discard, 0.016f);
            box.Frame(popup.Widgets, 1920, 1080);
        }

        /// <summary>
        /// Steps a frame first so the square is current, then gives the screen point of its middle:
        /// span 5 gives MinX + 2.5 and MinZ + 2.5.
        /// </summary>
        internal Vector2 SquareMiddle()
        {
            Step();
            var square = screen.SquareForChecks;
            return screen.ScreenOfForChecks(square.MinX + span / 2f, square.MinZ + span / 2f);
        }
    }

    private sealed class AmountButtons
    {
        public EditRoom room = null!;
        public QuestionGame game = null!;

        /// <summary>
        /// Buttons gathered from the drawing done inside the action: one room frame, then the
        /// amount panel at 1920 x 1080.
        /// </summary>
        internal Dictionary<string, Vector2> Buttons(Vector2 mouse) => ButtonsDrawn(() =>
        {
            room.Frame(mouse, 0.016f);
            game.Amount.Draw(1920, 1080);
        });
    }

    private sealed class DrawButtons
    {
        public EditRoom room = null!;
        public QuestionGame game = null!;

        internal Dictionary<string, Vector2> Buttons(string draw, Vector2? mouse = null) => ButtonsDrawn(() =>
        {
            room.Frame(mouse, 0.016f);
            // The draw method is called by name with the screen size as its arguments.
            game.Call(draw, new object[] { 1920, 1080 });
        });

        /// <summary>
        /// A frame is drawn before the move and after each of move, press and release, so hover,
        /// press and release each land on their own frame as a real click would.
        /// </summary>
        internal void Click(Vector2 p, ref Clicker scene)
        {
            Buttons(scene.draw, p);
            scene.hands.Move(p);
            Buttons(scene.draw, p);
            scene.hands.Press(p, MouseButton.Left);
            Buttons(scene.draw, p);
            scene.hands.Release(p, MouseButton.Left);
            Buttons(scene.draw, p);
        }
    }

    private sealed class TapScreen
    {
        public bool asked;
        public EditRoom room = null!;
        public HomesteadScreen screen = null!;
        public bool boxed;

        internal bool WasAsked() => asked;

        /// <summary>
        /// Frame, move, frame, then down and up together and a final frame: the move is seen before
        /// the press, and the last frame shows the tap's result.
        /// </summary>
        internal void Tap(Vector2 p)
        {
            room.Frame(p, 0.016f);
            screen.OnPointerMove(p);
            room.Frame(p, 0.016f);
            screen.OnPointerDown(p);
            screen.OnPointerUp(p);
            room.Frame(p, 0.016f);
        }

        internal bool WasBoxed() => boxed;
    }

    private sealed class ModalLog
    {
        public bool up;
        public List<string> log = null!;
        public bool lets;

        internal bool IsUp() => up;

        /// <summary>
        /// Logs X rounded to a whole number, so answers are compared by position without fractions.
        /// </summary>
        internal void Answer(Vector2 at) => log.Add($"answer {at.X:0}");

        internal void Pointer(Vector2 at) => log.Add("pointer");

        internal void Wheel(float delta) => log.Add($"wheel {delta:0}");

        internal void Decline() => log.Add("decline");

        /// <summary>
        /// Logs the call and returns lets, which decides whether the interruption is allowed.
        /// </summary>
        internal bool Interrupt()
        {
            log.Add("interrupt");
            return lets;
        }

        /// <summary>
        /// Returns the calls since the last drain joined by commas, such as "pointer,wheel
        /// 3,decline", then clears the log.
        /// </summary>
        internal string Drain()
        {
            var said = string.Join(",", log);
            log.Clear();
            return said;
        }
    }

    private sealed class PendingMovePrompt
    {
        public int moves;
        public TableRig rig = null!;
        public int probe;
        public QuestionGame game = null!;
        public int saves;
        public int discards;
        public int stays;
        public Action leave = null!;

        internal void Moved() => moves++;

        /// <summary>
        /// Each frame also marks the whole screen hot, counting in probe. While a move is pending,
        /// the unsaved prompt is drawn: save and discard each count, then go on with the move,
        /// while stay counts and drops the pending move.
        /// </summary>
        internal void Frame(Vector2 mouse)
        {
            rig.Frame(mouse);
            rig.Draw.Hot(0f, 0f, 1920f, 1080f, () => probe++);
            if (game.Get<Action>("_pendingMove") != null)
            {
                ForgeChrome.DrawUnsavedPrompt(rig.Draw, 1920, 1080, "a plan is part-drawn",
                    () =>
                    {
                        saves++;
                        game.Call("GoToPendingMove", Array.Empty<object>());
                    },
                    () =>
                    {
                        discards++;
                        game.Call("GoToPendingMove", Array.Empty<object>());
                    },
                    () =>
                    {
                        stays++;
                        game.Set("_pendingMove", null);
                    });
            }
        }

        /// <summary>
        /// Sets the pending move to leave for a single frame with the pointer away, then clears it
        /// so later frames draw no prompt.
        /// </summary>
        internal void FrameLeaving()
        {
            game.Set("_pendingMove", leave);
            Frame(TableRig.Away);
            game.Set("_pendingMove", null);
        }

        internal void KeyDown(Keys key, bool ctrl) => rig.Forge.OnKeyDown(key, ctrl);
    }

    private sealed class KeepOutStrokes
    {
        public IReadOnlyList<IWildKeepOut> strokes = null!;
        public int footX;
        public int bridgeX;

        internal int CountOf(OffenderKind kind) => strokes.Count(k => k.Kind == kind);

        /// <summary>
        /// A road stroke whose first point lies within 0.5 of footX + 40; strokes with no points
        /// never match.
        /// </summary>
        internal bool IsFootRoad(IWildKeepOut k) =>
            k.Kind == OffenderKind.Road && k.Shape.Points.Count > 0 && Math.Abs(k.Shape.Points[0].X - (footX + 40)) < 0.5f;

        internal bool IsBridge(IWildKeepOut k) =>
            k.Kind == OffenderKind.Bridge && k.Shape.Points.Count > 0 && Math.Abs(k.Shape.Points[0].X - bridgeX) < 0.5f;
    }

    private sealed class OfficeHooks
    {
        public EditRoom room = null!;
        public EditRig rig = null!;

        internal void Close() => room.Closes++;

        internal HomesteadOffice.ArrangeResult Arrange(int revision, HomesteadPlan plan)
        {
            room.Arranges++;
            // Counts every arrange before handing it to the office, which gets no extra argument
            // beyond the plan.
            return HomesteadOffice.Arrange(rig.Host, rig.Id, revision, plan, null);
        }

        internal TerrainPatch Sample(int x, int z)
        {
            // Interlocked keeps the count right if sampling runs on several threads at once.
            Interlocked.Increment(ref room.PatchSamples);
            return TerrainPatch.Sample((Func<int, int, int, (BlockType, int)>)Hills, x, z, rig.Host.Rules);
        }
    }

    private sealed class CountingHeights
    {
        public int made;

        /// <summary>
        /// Counts each height request, so a check can tell how much terrain was read.
        /// </summary>
        internal float Height(int x, int z)
        {
            made++;
            return RollingHeight(x, z);
        }
    }
}
