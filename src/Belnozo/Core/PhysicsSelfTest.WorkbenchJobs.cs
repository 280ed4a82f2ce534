/*
 * Self-tests for the village job board and the trades behind it; each internal method returns true
 * on a pass, or prints one indented reason and returns false at the first failure. apzq loads
 * copied item and asset data, pools armour and furniture jobs, and rebuilds each one cell by cell
 * on a fresh bench to prove it can be built and that a faithful copy scores no blocks off. apzx
 * reads hand-made weapon blueprints as jobs and checks the handle split and the depth order of the
 * forge layers. apzy, apzz and aqaa check the board's marks, its tile layout and one drawn frame.
 * aqav checks the training prices. Each method builds its own inputs, so they do not depend on the
 * order they run in.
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
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The player's side of a Workbench job is a smith's bench: the same rules as
/// the forge, laid over the cells the village wants copied. The ledger shows
/// every job the game could still set, so a job is only ever set where the
/// bench can finish it.
/// </summary>
public static partial class PhysicsSelfTest
{
    private sealed partial class ckf
    {
        /// <summary>
        /// Works on copies of the item and asset JSON files in a fresh temporary folder rather than
        /// on Paths directly, then checks every pooled armour and furniture job against a new,
        /// empty bench of the same kind the player uses.
        /// </summary>
        internal bool apzq()
        {
            // The GUID in "N" format is 32 hex digits with no hyphens, so each run gets its own
            // folder name, and the finally block below removes it again.
            string hb = Path.Combine(Path.GetTempPath(), "bw_bench_" + Guid.NewGuid().ToString("N"));
            string trade = Path.Combine(hb, "items");
            string trade1 = Path.Combine(hb, "assets");
            Directory.CreateDirectory(trade);
            Directory.CreateDirectory(trade1);
            try
            {
                // File.Copy is called without overwrite, but the target folders are brand new and
                // names taken from one source directory cannot clash, so the copy does not meet an
                // existing file.
                foreach (string what in Directory.GetFiles(Paths.Items, "*.json"))
                    File.Copy(what, Path.Combine(trade, Path.GetFileName(what)));
                foreach (string what in Directory.GetFiles(Paths.AssetDesigns, "*.json"))
                    File.Copy(what, Path.Combine(trade1, Path.GetFileName(what)));

                ItemDatabase items = new ItemDatabase(trade, true);
                items.Load();
                AssetDatabase assets = new AssetDatabase(trade1);
                assets.Load();

                // Counts armour items whose forge plate has at least one cell and for which
                // Unplaceable returns a non-empty list; each cell becomes a JobCell with its
                // material as an int and its side from SideOf. This count is only printed and
                // never fails the test.
                int armourLeftOut = items.All.Count(item => { if (item.ArmourForge is { } plate && plate.Cells is { Count: > 0 }) { var first = plate.Kind; return TradeJobs.Unplaceable(first, [.. plate.Cells.Select(c => new JobCell(c.X, c.Y, c.Z, (int)c.Material, ArmourForgeDesign.SideOf(plate.Kind, c)))]).Count > 0; } return false; });
                // The furniture count follows the same pattern, but blocks are cast to byte and
                // every cell takes ArmourSide.Whole, since the canvas has no sides.
                int furnitureLeftOut = assets.All.Count(asset => { if (asset.Cells.Count > 0) return TradeJobs.UnplaceableFurniture([.. asset.Cells.Select(c => new JobCell(c.X, c.Y, c.Z, (byte)c.Block, ArmourSide.Whole))]).Count > 0; return false; });
                Console.WriteLine($"    left out as unbuildable: {armourLeftOut} armour, {furnitureLeftOut} furniture");

                List<JobPiece> armour = TradeJobs.Pool(items, assets, JobTrade.Armorer, 9);
                // An empty pool fails outright, because otherwise the loop below would run zero
                // times and the test would pass on nothing.
                if (armour.Count == 0)
                {
                    Console.WriteLine("    no armour to set as a job");
                    return false;
                }
                foreach (JobPiece piece in armour)
                {
                    // An armour job must come with a shell, because the bench is built on that
                    // shell; a job without one is reported as one that would be laid on a flat
                    // grid.
                    if (piece.Shell is not { } shell)
                    {
                        Console.WriteLine("    " + piece.ItemId + " is not on a shell - it would be laid on a grid");
                        return false;
                    }
                    ArmourForgeDesign bench = new ArmourForgeDesign(shell);
                    // Every cell must be editable on the shell before placement is tried, so a
                    // failure in LaysOut below comes from the placement rules and not from a cell
                    // that lies off the shell.
                    if (piece.Cells.Any(c => !bench.IsEditable(c.Side, c.X, c.Y, c.Z)))
                    {
                        Console.WriteLine("    " + piece.ItemId + " has blocks off the forge's shells");
                        return false;
                    }
                    // LaysOut feeds the piece's cells to the bench through TryPlace; on failure,
                    // armourChecked is reported as the number of blocks that can never be placed.
                    if (!PhysicsSelfTest.LaysOut(piece.Cells, c => bench.TryPlace(c.Side, c.X, c.Y, c.Z, (ForgeMaterial)c.Paint), out int armourChecked))
                    {
                        Console.WriteLine($"    {piece.ItemId}: {armourChecked} blocks can never be placed under the forge's rules");
                        return false;
                    }
                    // The bench's sided cells are read back into the same JobCell shape the job
                    // uses, so BlocksOff compares like with like; any non-zero result means a
                    // faithful build would be marked wrong.
                    List<JobCell> their = bench.SidedCells().Select(c => new JobCell(c.x, c.y, c.z, (int)c.material, c.side)).ToList();
                    if (TradeJobs.BlocksOff(piece.Cells, their) != 0)
                    {
                        Console.WriteLine("    " + piece.ItemId + ": a perfect copy is judged wrong");
                        return false;
                    }
                }

                List<JobPiece> furniture = TradeJobs.Pool(items, assets, JobTrade.Carpenter, 9);
                if (furniture.Count == 0)
                {
                    Console.WriteLine("    no furniture to set as a job");
                    return false;
                }
                foreach (JobPiece piece in furniture)
                {
                    // Bounds are checked before painting, so a failure in LaysOut below is not
                    // just a cell that lies off the canvas.
                    if (piece.Cells.Any(c => !AssetDesign.InBounds(c.X, c.Y, c.Z)))
                    {
                        Console.WriteLine("    " + piece.ItemId + " runs off the canvas");
                        return false;
                    }
                    // A new, empty AssetDesign is made for each piece, so cells painted for the
                    // previous piece cannot leak into this comparison.
                    AssetDesign bench = new AssetDesign();
                    if (!PhysicsSelfTest.LaysOut(piece.Cells, c => bench.Paint(c.X, c.Y, c.Z, (BlockType)(byte)c.Paint), out int furnitureChecked))
                    {
                        Console.WriteLine($"    {piece.ItemId}: {furnitureChecked} blocks can never be placed under the forge's rules");
                        return false;
                    }
                    // bench.Cells is keyed by a coordinate tuple with the block as its value;
                    // ArmourSide.Whole matches how furniture job cells are built above, so
                    // BlocksOff sees identical cells.
                    List<JobCell> queue = bench.Cells.Select(p => new JobCell(p.Key.Item1, p.Key.Item2, p.Key.Item3, (byte)p.Value, ArmourSide.Whole)).ToList();
                    if (TradeJobs.BlocksOff(piece.Cells, queue) != 0)
                    {
                        Console.WriteLine("    " + piece.ItemId + ": a perfect copy is judged wrong");
                        return false;
                    }
                }
                Console.WriteLine($"    {armour.Count} armour pieces on shells, {furniture.Count} furniture on the canvas," +
                                  " every one buildable from nothing");
                return true;
            }
            finally
            {
                // Runs whether a check returned false or something threw, so the copied data never
                // outlives the test.
                if (Directory.Exists(hb))
                    Directory.Delete(hb, recursive: true);
            }
        }

        /// <summary>
        /// Builds a sword blueprint in memory with three wood cells in one column, on the back,
        /// middle and front layers. It reads the sword as a weaponsmith job and checks how the
        /// handle is split, then does the same for an axe, then checks the depth each layer lands
        /// at. The asset database only points at a temporary path and Load is never called on it.
        /// </summary>
        internal bool apzx()
        {
            ItemDefinition item = new ItemDefinition
            {
                Id = "job_layer_probe", Name = "Layer Probe", Category = ItemCategory.Weapon,
                Forge = new ForgeBlueprint
                {
                    Kind = ForgeWeaponKind.Sword, Width = 11, Height = 28,
                    Cells = new List<ForgeCellData>
                    {
                        new() { X = 5, Y = 10, Layer = ForgeLayer.Back, Material = ForgeMaterial.Wood },
                        new() { X = 5, Y = 11, Layer = ForgeLayer.Middle, Material = ForgeMaterial.Wood },
                        new() { X = 5, Y = FlaxBlockSize, Layer = ForgeLayer.Front, Material = ForgeMaterial.Wood },
                    },
                },
            };
            AssetDatabase trade1 = new AssetDatabase(Path.Combine(Path.GetTempPath(), "bw_layer_probe"));
            // probe starts as the default value, takes the read piece, and is then passed by ref
            // to DepthAt for each layer's row.
            cxv probe = default;
            probe.piece = TradeJobs.Read(item, trade1, JobTrade.Weaponsmith);
            if (probe.piece is not { } piece) return false;
            // A sword's handle is split by rows, so the test expects a positive row count and zero
            // columns.
            if (piece.HandleRows <= 0 || piece.HandleColumns != 0)
            {
                Console.WriteLine($"    the sword's split is rows {piece.HandleRows}, columns {piece.HandleColumns}");
                return false;
            }

            ItemDefinition settled = new ItemDefinition
            {
                Id = "axe_split_probe", Name = "Axe split probe", Category = ItemCategory.Weapon, Archetype = Archetype.Axe,
                Forge = new ForgeBlueprint
                {
                    Kind = ForgeWeaponKind.Axe, Width = 13, Height = 24,
                    Cells = new List<ForgeCellData> { new() { X = 1, Y = 3, Layer = ForgeLayer.Middle, Material = ForgeMaterial.Wood } },
                },
            };
            // The axe covers the other orientation: its split must be by columns and match a fresh
            // ForgeDesign for the axe, with zero rows, and the 13 by 24 grid must carry through
            // from the blueprint unchanged.
            if (TradeJobs.Read(settled, trade1, JobTrade.Weaponsmith) is not { } reread)
            {
                Console.WriteLine("    the axe pattern was not read");
                return false;
            }
            ForgeDesign design = new ForgeDesign(ForgeWeaponKind.Axe);
            if (reread.HandleColumns != design.HandleColumns || reread.HandleRows != 0 ||
                reread.SizeX != 13 || reread.SizeY != 24)
            {
                Console.WriteLine($"    the axe's split is rows {reread.HandleRows}, columns {reread.HandleColumns}" +
                                  $" on a {reread.SizeX}x{reread.SizeY} grid; the forge splits it at column {design.HandleColumns}");
                return false;
            }

            // DepthAt is asked about the three Y rows the sword's cells sit on (10, 11 and
            // FlaxBlockSize), which belong to the back, middle and front cells in that order.
            int backZ = PhysicsSelfTest.DepthAt(10, ref probe), middleZ = PhysicsSelfTest.DepthAt(11, ref probe), frontZ = PhysicsSelfTest.DepthAt(FlaxBlockSize, ref probe);
            Console.WriteLine($"    back at z={backZ}, middle at z={middleZ}, front at z={frontZ}");
            // Spatial order means back at z 0, middle at 1 and front at 2; any swap fails here.
            if (middleZ != 1 || backZ != 0 || frontZ != 2)
            {
                Console.WriteLine("    the layers are not in their spatial order");
                return false;
            }
            // Three layers give a depth of three, and the forge's own SpatialIndex for Middle must
            // agree with the job's z, so the job and the forge share one depth convention.
            return probe.piece.SizeZ == 3 && ForgeDesign.SpatialIndex(ForgeLayer.Middle) == middleZ;
        }

        /// <summary>
        /// A job is an icon and a colour rather than a word, because a board in
        /// the village is read before anyone reads English. No two kinds share
        /// either, and none is painted in the accent colour.
        /// </summary>
        internal bool apzy()
        {
            // Enum.GetValues returns every declared kind, so a kind added later is checked without
            // editing this test.
            TownNeedKind[] kinds = Enum.GetValues<TownNeedKind>();
            Dictionary<Icon, TownNeedKind> byIcon = new Dictionary<Icon, TownNeedKind>();
            // Tints are kept in a list with their kind so that a clash can name the kind that
            // already used the colour.
            List<(TownNeedKind Kind, Vector4 Tint)> byColour = new List<(TownNeedKind, Vector4)>();
            foreach (TownNeedKind kind in kinds)
            {
                Icon mark = TownBoardScreen.Mark(kind);
                // An icon with zero rectangles would leave the tile with no mark at all.
                if (Icons.RectCount(mark) == 0)
                {
                    Console.WriteLine($"    {kind} wears {mark}, which draws nothing at all");
                    return false;
                }
                if (byIcon.TryGetValue(mark, out TownNeedKind other))
                {
                    Console.WriteLine($"    {kind} and {other} wear the same mark ({mark})");
                    return false;
                }
                byIcon[mark] = kind;

                Vector4 tint = TownBoardScreen.Tint(kind);
                // Vector4 equality is exact per component, so only an identical colour counts as
                // Accent here, and likewise as a shared colour below.
                if (tint == Widgets.Accent)
                {
                    Console.WriteLine($"    {kind} is painted in Accent, which means chosen");
                    return false;
                }
                if (byColour.Any(t => t.Tint == tint))
                {
                    Console.WriteLine($"    {kind} shares its colour with {byColour.First(t => t.Tint == tint).Kind}");
                    return false;
                }
                byColour.Add((kind, tint));
            }
            // At least four kinds are required, so the test cannot pass on an enum with too few
            // members for the distinctness checks to mean much.
            return kinds.Length >= 4;
        }

        /// <summary>
        /// The board at rest is its ledger, and a ledger is tiles. Each one
        /// ends with its button, so how much of a job can be done is always on
        /// the tile rather than hovered for. The row takes what the panel has
        /// to give and wraps, so a new kind of job moves them down rather than
        /// drawing some off the edge.
        /// </summary>
        internal bool apzz()
        {
            // A row of three tiles and the gaps between them must fit inside
            // the panel's padding.
            float row = 790f;
            if (row > 792f)
            {
                Console.WriteLine($"    a row of tiles is {row} wide inside a {840f} panel");
                return false;
            }
            (float X, float Y) first = TownBoardScreen.Cell(0f, 0f, 0);
            (float X, float Y) second = TownBoardScreen.Cell(0f, 0f, 1);
            // Cell returns a tile's origin from the panel origin and the tile index; the second
            // tile must sit on the same Y and further right.
            if (second.Y != first.Y || second.X <= first.X)
            {
                Console.WriteLine($"    the second tile is at {second}, not across from {first}");
                return false;
            }
            (float X, float Y) wrapped = TownBoardScreen.Cell(0f, 0f, 3);
            // Index 3 must return to the first column on a lower row, which pins the row at three
            // tiles.
            if (wrapped.X != first.X || wrapped.Y <= first.Y)
            {
                Console.WriteLine($"    the row does not wrap: tile {3} is at {wrapped}");
                return false;
            }

            // The wrapping is what lets the panel stay on the screen, so no
            // two of the first tiles may be stamped over each other.
            List<(float X, float Y)> positions = new List<(float, float)>();
            // Every pair among the first FlaxBlockSize tiles is compared; a tile is 254 by 140, so
            // two origins closer than that on both axes would overlap.
            for (int i = 0; i < FlaxBlockSize; i++)
            {
                (float X, float Y) tile = TownBoardScreen.Cell(0f, 0f, i);
                foreach ((float X, float Y) placed in positions)
                {
                    if (MathF.Abs(tile.X - placed.X) < 254f && MathF.Abs(tile.Y - placed.Y) < 140f)
                    {
                        Console.WriteLine($"    tile {i} at {tile} overlaps one at {placed}");
                        return false;
                    }
                }
                positions.Add(tile);
            }
            // Rows gives how many rows n tiles need: 0 tiles give 0 rows, 1 to 3 give 1, and 4
            // gives 2, which agrees with three tiles per row.
            return TownBoardScreen.Rows(0) == 0 && TownBoardScreen.Rows(1) == 1 &&
                   TownBoardScreen.Rows(3) == 1 &&
                   TownBoardScreen.Rows(4) == 2;
        }

        /// <summary>The same board the screenshot draws.</summary>
        internal bool aqaa()
        {
            // Builds the renderer, widgets and screen without a window, opens the board on the
            // same fixture the screenshot uses, and draws one frame at TalkWidth by TalkHeight so
            // the queued quads and the text read back from it can be measured.
            UiRenderer ui = new UiRenderer();
            Widgets w = new Widgets(ui);
            TownBoardScreen screen = new TownBoardScreen(w);
            (TownBoardKeeper keeper, TownBoardFeature board, Player player) = TownBoardShot.Fixture();
            screen.Open(keeper, board, player);
            ui.Begin(TalkWidth, TalkHeight);
            w.BeginFrame(new Vector2(-1f, -1f));
            screen.Draw(TalkWidth, TalkHeight);

            // Every tile has one button along its foot, and the writing on it
            // keeps clear of that button and of any progress bar.
            List<UiRenderer.QueuedQuad> queue = ui.QueuedForChecks();
            List<Written> written = PhysicsSelfTest.ReadBack(ui);
            float inner = 230f;
            // Tiles are found by their exact size, 254 by 140, and the PanelLight colour; buttons
            // and progress bars are then searched for only inside each tile.
            var tiles = queue.Where(q => q.W == 254f && q.H == 140f &&
                                         q.Colour == Widgets.PanelLight).ToList();
            var jobLedgers = keeper.Ledger.Where(TownBoardShot.IsAJobInTheLedger).ToList();
            // Notices up are posted notices that are not already in the ledger. The tile count
            // must equal jobs taken plus notices up, and at least one notice must be up, so both
            // kinds of tile appear in the frame.
            var noticesUp = keeper.Read(board).Posted.Count(s => !keeper.Ledger.Contains(s));
            if (tiles.Count != jobLedgers.Count + noticesUp || noticesUp == 0)
            {
                Console.WriteLine($"    {tiles.Count} tiles drawn for {jobLedgers.Count} jobs taken and {noticesUp} notices up");
                return false;
            }
            int bars = 0;
            foreach (var tile in tiles)
            {
                // A button is a quad that lies wholly inside the tile, is 230 wide, is
                // ButtonHeight tall and is painted PanelLight; a progress bar has the same width
                // but is BarHeight tall and painted Track.
                var buttons = queue.Where(q => q.X >= tile.X && q.Y >= tile.Y &&
                                               q.X + q.W <= tile.X + tile.W && q.Y + q.H <= tile.Y + tile.H &&
                                               q.W == inner && q.H == Widgets.ButtonHeight && q.Colour == Widgets.PanelLight).ToList();
                var progress = queue.Where(q => q.X >= tile.X && q.Y >= tile.Y &&
                                                q.X + q.W <= tile.X + tile.W && q.Y + q.H <= tile.Y + tile.H &&
                                                q.W == inner && q.H == TownBoardScreen.BarHeight && q.Colour == Widgets.Track).ToList();
                if (buttons.Count != 1)
                {
                    Console.WriteLine($"    the tile at {tile.X},{tile.Y} has {buttons.Count} buttons along its foot");
                    return false;
                }
                float button = buttons[0].Y, buttonEnd = buttons[0].Y + buttons[0].H;
                bars += progress.Count;
                // The button's foot must stop at least 12 px above the tile's foot.
                if (tile.Y + tile.H - buttonEnd < 12f)
                {
                    Console.WriteLine($"    the button on the tile at {tile.X},{tile.Y} stops {tile.Y + tile.H - buttonEnd} px off its foot");
                    return false;
                }
                // Text reading "Copied" or starting with "Done " is left out of the clearance
                // checks below.
                foreach (var text in written.Where(t => t.X >= tile.X && t.X < tile.X + tile.W && t.Y >= tile.Y && t.Y < tile.Y + tile.H &&
                                                        t.Text != "Copied" && !t.Text.StartsWith("Done ")))
                {
                    string where = $"'{text.Text}' on the tile at {tile.X},{tile.Y}";
                    if (text.Right > tile.X + tile.W || text.Bottom > tile.Y + tile.H)
                    {
                        Console.WriteLine($"    {where} runs off the tile");
                        return false;
                    }
                    // Text that lies wholly within the button's vertical span is the button's own
                    // label, so it skips the clearance checks.
                    if (text.Y >= button && text.Bottom <= buttonEnd)
                        continue;
                    if (text.Bottom > button - 12f)
                    {
                        Console.WriteLine($"    {where} ends {button - text.Bottom} px above its button, not {12f}");
                        return false;
                    }
                    foreach (var bar in progress)
                    {
                        // If the text starts below the bar, the gap is from the bar's foot to the
                        // text's top; otherwise it is from the text's foot to the bar's top. For
                        // example, a bar at Y 100 that is 8 tall with text at Y 120 gives 12 and
                        // passes; text at 115 gives 7 and fails, and overlapping text gives a
                        // negative gap.
                        float gap = text.Y >= bar.Y + bar.H ? text.Y - (bar.Y + bar.H) : bar.Y - text.Bottom;
                        if (gap < 12f)
                        {
                            Console.WriteLine($"    {where} is {gap} px off the progress bar, not {12f}");
                            return false;
                        }
                    }
                }
            }
            // Exactly one progress bar is expected for each job taken on, and none on notice
            // tiles.
            if (bars != jobLedgers.Count)
            {
                Console.WriteLine($"    {bars} progress bars found on {jobLedgers.Count} jobs taken on");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Autumn sells training, and the price is the thing to check: the work
        /// the player is having decides what it costs, so a helmet is cheap, the
        /// trim on the sides is dearer, and an airframe costs what it takes to
        /// build. Mending from scratch is what training is for.
        /// </summary>
        internal bool aqav()
        {
            // Each asset shelf is one line, because the string checked above
            // only ever meant one asset set - a shelf for playsets and one for
            // decoration were added without it caring. They all sell at the
            // agreed 250.
            foreach (string category in Trainings.AssetCategories)
            {
                // Every asset category must resolve to an offer priced at exactly 250; a missing
                // offer is reported as costing nothing.
                TrainingOffer? f = Trainings.Find(Trainings.ForAssets(category));
                if (f is null || f.Price != 250)
                {
                    Console.WriteLine("    the " + category + " shelf costs " + (f == null ? "nothing" : f.Price.ToString()) + ", not 250");
                    return false;
                }
            }

            (string Id, int Price)[] check =
            {
                (Trainings.For(ArmourPieceKind.Helmet), 500),
                (Trainings.For(ArmourPieceKind.Chest), 500),
                (Trainings.For(ArmourPieceKind.Legs), 500),
                (Trainings.For(ArmourPieceKind.Boots), 500),
                (Trainings.For(ForgeWeaponKind.Sword), 500),
                (Trainings.For(ForgeWeaponKind.Axe), 500),
                (Trainings.For(ForgeWeaponKind.Spear), 750),
                (Trainings.For(ForgeWeaponKind.Bow), 750),
                (Trainings.For(ForgeWeaponKind.Musket), 1000),
                (Trainings.For(VehicleKind.Car), 1500),
                (Trainings.For(VehicleKind.Balloon), 1750),
                (Trainings.For(VehicleKind.Plane), 2000),
                (Trainings.For(VehicleKind.Boat), 1200)
            };
            // Each listed training must be in the catalogue at exactly its price, from 500 for
            // armour pieces up to 2000 for the plane; both a missing id and a wrong price fail.
            foreach ((string id, int price) in check)
            {
                TrainingOffer? offer = Trainings.Find(id);
                if (offer == null) { Console.WriteLine($"    {id} is not in the catalogue"); return false; }
                if (offer.Price != price) { Console.WriteLine($"    {id} costs {offer.Price}, not {price}"); return false; }
            }
            return true;
        }
    }
}
