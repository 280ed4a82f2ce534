using System.Numerics;
using Belnozo.Items;

namespace Belnozo.Rendering;

/// <summary>
/// Draws item icons into UI slots: the item's loaded thumbnail picture when there is one, otherwise a
/// composition of flat <see cref="UiRenderer.Rect"/> shapes built from the item's data.
/// </summary>
public static class ItemIcon
{
    /// <summary>A paired icon is the two blades overlapping, not side by side: 62% of the slot each.</summary>
    internal const float PairBladeShare = 0.62f;

    /// <summary>A shield in a pair draws at 74% of the slot, beside a blade at the pair share.</summary>
    internal const float ShieldIconShare = 0.74f;

    // Smallest cell a forge icon draws at, so blades stay crisp pixel art.
    private const float MinCellSize = 3f;

    /// <summary>Largest cell a fitted forge icon draws at.</summary>
    internal const float MicroCellMax = 6f;

    /// <summary>The vehicle designs that kinds resolve to.</summary>
    public static VehicleDatabase Machines { get; set; } = null!;

    /// <summary>
    /// Drops one design's cached icon so the next slot draw projects it again.
    /// </summary>
    public static void ForgetVehicle(string designId)
    {
        Thumbs.Remove(designId);
    }

    /// <summary>The measurements of a kind's thumbnail: its spans, its cell count and the cells added beyond the keel.</summary>
    public static (int spanX, int spanY, int cells, int generated) Thumbnail(VehicleKind kind)
    {
        VehicleThumb thumb = Project(kind);
        return (thumb.SpanX, thumb.SpanY, thumb.Columns.Count, thumb.Generated);
    }

    /// <summary>
    /// A vehicle kind's footprint, from the database's design for it when there is one, otherwise from
    /// the factory body.
    /// </summary>
    private static VehicleThumb Project(VehicleKind kind)
    {
        return Project(Machines?.ForKind(kind) ?? VehicleBodies.Factory(kind));
    }

    /// <summary>
    /// One machine's footprint: the keel column by column, keeping the cell nearest the middle depth,
    /// then wheels, propeller, sail and lanterns. A part past the span's edge grows it. Cached by the
    /// design's id (see <see cref="Thumbs"/>).
    /// </summary>
    private static VehicleThumb Project(VehicleBlueprint machine)
    {
        // The cache is keyed by design id alone, so a design edited under the same id keeps its
        // old footprint until ForgetVehicle drops it.
        if (Thumbs.TryGetValue(machine.Id, out VehicleThumb cached))
        {
            return cached;
        }
        // The declared spans are widened by any cell past them, so a cell at X=12 in a design
        // declared 10 wide makes the span 13.
        int spanX = machine.SpanX, spanY = machine.SpanY;
        foreach (VehicleCellData cell in machine.Cells)
        {
            spanX = Math.Max(spanX, cell.X + 1);
            spanY = Math.Max(spanY, cell.Y + 1);
        }
        // The keel's middle depth is half the declared Z span. Where cells stack at one X,Y, the
        // one closest to this depth wins, so the icon shows the hull's centreline rather than a
        // side face.
        float spineZ = machine.SpanZ * 0.5f;
        Dictionary<(int, int), (float Depth, Belnozo.World.BlockType Block)> best = [];
        foreach (VehicleCellData cell in machine.Cells)
        {
            float depth = MathF.Abs(cell.Z - spineZ);
            // A strict less-than keeps the first cell met when two cells are equally deep, so ties
            // follow the order of machine.Cells.
            if (!best.TryGetValue((cell.X, cell.Y), out (float Best, Belnozo.World.BlockType) stored) || depth < stored.Best)
            {
                best[(cell.X, cell.Y)] = (depth, cell.Block);
            }
        }
        var columns = new List<(int X, int Y, Vector4 Colour)>(best.Count);
        foreach (((int x, int y), (_, Belnozo.World.BlockType block)) in best)
        {
            columns.Add((x, y, new Vector4(Belnozo.World.Blocks.Palette[(int)block], 1f)));
        }
        // Everything added after this point is counted as generated rather than keel. That is why
        // the keel has to be fully projected before wheels, propeller, sail and lanterns are
        // added.
        int keelCells = columns.Count;

        void Mark(int cx, int cy, Vector4 colour)
        {
            // Negative coordinates are dropped rather than shifted, because the projection has no
            // origin offset and every column must land at zero or above.
            if (cx < 0 || cy < 0)
            {
                return;
            }
            spanX = Math.Max(spanX, cx + 1);
            spanY = Math.Max(spanY, cy + 1);
            columns.Add((cx, cy, colour));
        }

        // Wheels and propeller draw in one frame colour.
        Vector4 frame = new(Belnozo.World.Blocks.Palette[(int)Belnozo.World.BlockType.MatSecondary], 1f);
        foreach (VehicleWheelData wheel in machine.Wheels)
        {
            // A radius of zero or less still draws one ring, so every wheel shows up in the icon.
            int radius = Math.Max(1, wheel.Radius);
            for (int dy = -radius; dy <= radius; dy++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    // Only cells inside the disc are kept. For radius 1 the 3x3 square keeps 5
                    // cells (the centre and its four neighbours), and the corners fall outside.
                    if (dx * dx + dy * dy <= radius * radius)
                    {
                        int wx = wheel.X + dx, wy = wheel.Y + dy;
                        if (wx >= 0 && wy >= 0)
                        {
                            spanX = Math.Max(spanX, wx + 1);
                            spanY = Math.Max(spanY, wy + 1);
                            columns.Add((wx, wy, frame));
                        }
                    }
                }
            }
        }
        // Wheels and the propeller share the frame colour and are appended after the keel, so
        // DrawThumb paints them over any keel cell in the same column.
        if (machine.Propeller != null)
        {
            int radius = Math.Max(1, machine.Propeller.Radius);
            for (int dy = -radius; dy <= radius; dy++)
            {
                int cy = machine.Propeller.Y + dy;
                // The propeller is one vertical strip at its X, 2*radius+1 cells tall. Only the Y
                // span grows here, so a propeller X past the span is drawn at the right edge of
                // the fitted area.
                if (cy >= 0)
                {
                    spanY = Math.Max(spanY, cy + 1);
                    columns.Add((machine.Propeller.X, cy, frame));
                }
            }
        }
        if (machine.Sail != null)
        {
            SailFrame sail = SailFrame.Of(machine.Sail);
            Vector4 cloth = new(Belnozo.World.Blocks.Palette[(int)machine.Sail.Cloth], 1f);
            Vector4 hardware = new(Belnozo.World.Blocks.Palette[(int)Belnozo.World.BlockType.MatAccent], 1f);
            // Mast, then boom and gaff per rank, then the cloth between them; Mark paints nothing negative.
            for (int r = sail.StepY; r <= sail.Masthead; r++)
            {
                Mark(sail.MastX, r, hardware);
            }
            for (int radius = 1; radius <= sail.Boom; radius++)
            {
                Mark(sail.XAt(radius), sail.BoomY, hardware);
                if (radius <= sail.PeakU)
                {
                    Mark(sail.XAt(radius), sail.GaffY(radius), hardware);
                }
                for (int r = sail.BoomY + 1; r < sail.PeakY; r++)
                {
                    if (sail.Cloth(radius, r))
                    {
                        Mark(sail.XAt(radius), r, cloth);
                    }
                }
            }
        }
        foreach (VehicleLanternData lantern in machine.Lanterns)
        {
            // A separate set per lantern stops one lantern adding a column twice. Two lanterns may
            // still overlap, and the later one paints over the earlier.
            var seen = new HashSet<(int, int)>();
            foreach ((int x, int y, _, Belnozo.World.BlockType block) in ShipLantern.Cells(lantern))
            {
                if (x >= 0 && y >= 0 && seen.Add((x, y)))
                {
                    spanX = Math.Max(spanX, x + 1);
                    spanY = Math.Max(spanY, y + 1);
                    columns.Add((x, y, new Vector4(Belnozo.World.Blocks.Palette[(int)block], 1f)));
                }
            }
        }
        // Generated counts everything after the keel: wheel disc cells, propeller cells, sail
        // cells and lantern cells. A design with 20 keel columns and one wheel of radius 1 (5 disc
        // cells) gives 5. Spans are floored at 1 so DrawVehicleIcon never divides by zero.
        var thumb = new VehicleThumb(Math.Max(1, spanX), Math.Max(1, spanY), columns, columns.Count - keelCells);
        Thumbs[machine.Id] = thumb;
        return thumb;
    }

    /// <summary>
    /// The small-asset database that placeable pieces and meat designs are read from.
    /// </summary>
    public static AssetDatabase Pieces { get; set; } = null!;

    /// <summary>Drops one piece's cached icon so its next slot draw re-reads the database.</summary>
    public static void ForgetAsset(string id)
    {
        PieceThumbs.Remove(id);
    }

    private static void DrawAssetIcon(UiRenderer ui, float x, float y, float size, string assetId)
    {
        DrawAsset(ui, x, y, size, assetId);
    }

    /// <summary>Draws a piece's projected footprint in its palette colours; false when the database has no such piece.</summary>
    public static bool DrawAsset(UiRenderer ui, float x, float y, float size, string assetId)
    {
        if (!PieceThumbs.TryGetValue(assetId, out VehicleThumb? piece))
        {
            AssetBlueprint? blueprint = Pieces?.Find(assetId);
            if (blueprint == null)
            {
                return false;
            }
            piece = ProjectPiece(blueprint, block => new Vector4(Belnozo.World.Blocks.Palette[(int)block], 1f));
            PieceThumbs[assetId] = piece;
        }
        DrawThumb(ui, x, y, size, piece);
        return true;
    }

    /// <summary>
    /// Projected pieces and meat designs, keyed by asset id (meat by design id and item id).
    /// </summary>
    private static readonly Dictionary<string, VehicleThumb> PieceThumbs = [];

	private static readonly Dictionary<string, VehicleThumb> FishThumbs = [];

    /// <summary>
    /// Vehicle projections, keyed by design id.
    /// </summary>
    private static readonly Dictionary<string, VehicleThumb> Thumbs = [];

    /// <summary>
    /// A projected footprint: its spans, one coloured cell per column, and how many cells were added
    /// beyond the keel.
    /// </summary>
    private sealed record VehicleThumb(int SpanX, int SpanY, List<(int X, int Y, Vector4 Colour)> Columns, int Generated);

    /// <summary>
    /// A piece's footprint: normalised to the corner of its own cells, and where several cells stack at
    /// one footprint cell the one nearest the piece's middle depth wins - the same rule the vehicle
    /// thumbnail uses.
    /// </summary>
    private static VehicleThumb ProjectPiece(AssetBlueprint piece, Func<Belnozo.World.BlockType, Vector4> colourOf)
    {
        // Unlike vehicles, a piece is normalised to the corner of its own cells, so negative
        // coordinates are kept and the footprint starts at 0,0.
        int minX = int.MaxValue, maxX = int.MinValue, minY = int.MaxValue, maxY = int.MinValue;
        float zSum = 0f;
        int zCount = 0;
        foreach (AssetCellData cell in piece.Cells)
        {
            minX = Math.Min(minX, cell.X);
            maxX = Math.Max(maxX, cell.X);
            minY = Math.Min(minY, cell.Y);
            maxY = Math.Max(maxY, cell.Y);
            zSum += cell.Z;
            zCount++;
        }
        // A piece with no cells becomes an empty 1x1 thumb. DrawThumb draws nothing for it, but
        // the empty thumb is still cached.
        if (zCount == 0)
        {
            return new VehicleThumb(1, 1, [], 0);
        }
        int spanX = maxX - minX + 1, spanY = maxY - minY + 1;
        // The middle depth here is the mean Z of all cells, not half a declared span. For cells at
        // Z 0, 0 and 3 it is 1, so the two Z=0 cells (depth 1) beat the Z=3 cell (depth 2).
        float spineZ = zSum / zCount;
        Dictionary<(int, int), (float Depth, Belnozo.World.BlockType Block)> best = [];
        foreach (AssetCellData cell in piece.Cells)
        {
            float depth = MathF.Abs(cell.Z - spineZ);
            if (!best.TryGetValue((cell.X, cell.Y), out (float Best, Belnozo.World.BlockType) stored) || depth < stored.Best)
            {
                best[(cell.X, cell.Y)] = (depth, cell.Block);
            }
        }
        var columns = new List<(int X, int Y, Vector4 Colour)>(best.Count);
        foreach (((int x, int y), (_, Belnozo.World.BlockType block)) in best)
        {
            columns.Add((x - minX, y - minY, colourOf(block)));
        }
        return new VehicleThumb(spanX, spanY, columns, 0);
    }

    /// <summary>
    /// One raw catch, projected from the fish's own model: where several cells share a column the
    /// nearest one wins, and material cells take the item's colours. Cached per item.
    /// </summary>
    private static void DrawFishIcon(UiRenderer ui, float x, float y, float size, ItemDefinition item, FishSpecies fish, Vector4 primary, Vector4 secondary, Vector4 accent)
    {
        // These plans are modelled deep along Z, so their front view swaps axes.
        bool transpose = fish.Plan is FishPlan.Crab or FishPlan.Eel or FishPlan.TinyCrab or FishPlan.SmallCrab or FishPlan.Squid or FishPlan.Lobster;
        // The cache is keyed by item id, so the colours captured on first draw stay with that item
        // until the process ends. There is no forget call for fish.
        if (!FishThumbs.TryGetValue(item.Id, out VehicleThumb? thumb))
        {
            Dictionary<(int, int), (int Z, Belnozo.World.BlockType Block)> cells = [];
            int minX = int.MaxValue, maxX = int.MinValue, minY = int.MaxValue, maxY = int.MinValue;
            foreach ((int px, int py, int pz, Belnozo.World.BlockType block) in FishModels.Cells(fish))
            {
                // For the swapped plans, model Z becomes screen X, model X becomes screen Y, and
                // model Y is the depth.
                int sx = transpose ? pz : px, sy = transpose ? px : py, depth = transpose ? py : pz;
                // The greatest depth wins a column here, the reverse of the vehicle and piece
                // rule. The bounds grow only from cells that win, which is enough because every
                // occupied column wins at least once.
                if (!cells.TryGetValue((sx, sy), out (int BestZ, Belnozo.World.BlockType) stored) || stored.BestZ < depth)
                {
                    cells[(sx, sy)] = (depth, block);
                    minX = Math.Min(minX, sx);
                    maxX = Math.Max(maxX, sx);
                    minY = Math.Min(minY, sy);
                    maxY = Math.Max(maxY, sy);
                }
            }
            var columns = new List<(int X, int Y, Vector4 Colour)>(cells.Count);
            foreach (((int sx, int sy), (_, Belnozo.World.BlockType block)) in cells)
            {
                Vector4 colour = block switch
                {
                    Belnozo.World.BlockType.MatPrimary => primary,
                    Belnozo.World.BlockType.MatSecondary => secondary,
                    Belnozo.World.BlockType.MatAccent => accent,
                    _ => new Vector4(Belnozo.World.Blocks.Palette[(int)block], 1f),
                };
                columns.Add((sx - minX, sy - minY, colour));
            }
            // A fish with no model cells would give a span of int.MinValue - int.MaxValue + 1. It
            // only reaches drawing safely because DrawThumb returns early on zero columns.
            thumb = new VehicleThumb(maxX - minX + 1, maxY - minY + 1, columns, 0);
            FishThumbs[item.Id] = thumb;
        }
        DrawThumb(ui, x, y, size, thumb);
    }

    /// <summary>A seed is a little grain sack in the crop's colours.</summary>
    private static void DrawSeedIcon(UiRenderer ui, float cx, float y, float unit, Vector4 primary, Vector4 secondary, Vector4 accent)
    {
        Vector4 sack = new(0.86f, 0.78f, 0.6f, 1f), cordcol = new(0.7f, 0.6f, 0.42f, 1f);
        ui.Rect(cx - unit * 4, y + unit * 2, unit * 8, unit * 10, sack);
        ui.Rect(cx - unit * 4, y + unit * 2, unit * 8, unit * 2, cordcol);
        ui.Rect(cx - unit * 3, y + unit * 6, unit * 6, unit * 3.5f, primary);
        ui.Rect(cx - unit * 2, y + unit * 7, unit * 4, unit * 1.5f, secondary);
        ui.Rect(cx - unit * 2.5f, y + unit * 12.5f, unit * 1.2f, unit * 1.2f, accent);
        ui.Rect(cx - unit * 0.5f, y + unit * 13, unit * 1.2f, unit * 1.2f, accent);
        ui.Rect(cx + unit * 1.5f, y + unit * 12.5f, unit * 1.2f, unit * 1.2f, accent);
    }

    /// <summary>One per body plan, in the crop's own colours: spinach a leafy stand, corn a stalk with
    /// ears, the rest a small generic plant.</summary>
    private static void DrawCropIcon(UiRenderer ui, float cx, float y, float unit, CropKind kind, Vector4 primary, Vector4 secondary, Vector4 accent)
    {
        switch (kind)
        {
            case CropKind.Spinach:
                ui.Rect(cx - unit * 0.7f, y + unit * 9, unit * 1.4f, unit * 5, accent);
                ui.Rect(cx - unit * 4.5f, y + unit * 4, unit * 9, unit * 6, primary);
                ui.Rect(cx - unit * 3.5f, y + unit * 2.5f, unit * 7, unit * 2, primary);
                ui.Rect(cx - unit * 5.5f, y + unit * 6, unit * 2, unit * 3, secondary);
                ui.Rect(cx + unit * 3.5f, y + unit * 6, unit * 2, unit * 3, secondary);
                ui.Rect(cx - unit * 0.6f, y + unit * 3, unit * 1.2f, unit * 8, accent);
                break;
            case CropKind.Corn:
                ui.Rect(cx - unit * 5, y + unit * 6, unit * 3, unit * 8, accent);
                ui.Rect(cx + unit * 2, y + unit * 6, unit * 3, unit * 8, accent);
                ui.Rect(cx - unit * 3, y + unit * 2, unit * 6, unit * 11, primary);
                ui.Rect(cx - unit * 2, y + unit * 1, unit * 4, unit * 2, primary);
                for (int g = 0; g < 4; g++)
                {
                    ui.Rect(cx - unit * 2, y + unit * (3.5f + (g * 2.3f)), unit * 1.5f, unit * 1.2f, secondary);
                    ui.Rect(cx + unit * 0.5f, y + unit * (4.5f + (g * 2.3f)), unit * 1.5f, unit * 1.2f, secondary);
                }
                break;
            default:
                ui.Rect(cx - unit * 5, y + unit * 5, unit * 10, unit * 8, primary);
                ui.Rect(cx - unit * 4, y + unit * 4, unit * 8, unit * 10, primary);
                ui.Rect(cx - unit * 3.5f, y + unit * 5.5f, unit * 3, unit * 2.5f, secondary);
                ui.Rect(cx - unit * 3, y + unit * 3, unit * 6, unit * 1.5f, accent);
                ui.Rect(cx - unit, y + unit * 2, unit * 2, unit * 2, accent);
                break;
        }
    }

    /// <summary>
    /// Draws the item's loaded thumbnail picture when there is one, otherwise the hand-built composition.
    /// </summary>
    public static void Draw(UiRenderer ui, float x, float y, float size, ItemDefinition? item, float alpha = 1f)
    {
        // A thumbnail set that answers with a null picture still returns. That item then draws
        // nothing at all instead of the hand-built composition.
        if (item != null && ItemThumbnails.Current is { } thumbnails && thumbnails.TryGet(item, size, out UiPicture? picture))
        {
            if (picture != null)
            {
                // Floored so the picture sits on the whole-pixel grid.
                ui.Picture(MathF.Floor(x), MathF.Floor(y), size, size, picture, 0f, 0f, 1f, 1f, alpha);
            }
            return;
        }
        // Only items with no loaded picture reach the pair and single compositions.
        DualPair? pair = item?.Pair;
        if (pair != null)
        {
            DrawPair(ui, x, y, size, pair);
            return;
        }
        DrawOne(ui, x, y, size, item, false);
    }

    /// <summary>
    /// A paired weapon as itself rather than two tiles: both blades drawn as ordinary single icons, the
    /// mirrored left one first, so the right blade paints over the overlap.
    /// </summary>
    private static void DrawPair(UiRenderer ui, float x, float y, float size, DualPair pair)
    {
        // A shield on the left draws at its own share, unmirrored, beside the blade.
        if (Shields.IsShield(pair.Left))
        {
            // Example in a 48 px slot: the shield is 35.52 px at the left, the blade 29.76 px at
            // the right, and each is centred vertically on its own height.
            float shieldside = size * ShieldIconShare, gripside = size * PairBladeShare;
            DrawOne(ui, x, y + ((size - shieldside) * 0.5f), shieldside, pair.Left, false);
            DrawOne(ui, x + size - gripside, y + ((size - gripside) * 0.5f), gripside, pair.Right, false);
            return;
        }
        // At 0.62 of the slot each, the two blades overlap by 24% of the slot. DrawOne draws the
        // mirrored left one first, so the right one paints over the overlap.
        float side = size * PairBladeShare;
        float startY = y + ((size - side) * 0.5f);
        DrawOne(ui, x, startY, side, pair.Left, true);
        DrawOne(ui, x + size - side, startY, side, pair.Right, false);
    }

    private static void DrawOne(UiRenderer ui, float x, float y, float size, ItemDefinition? item, bool mirror)
    {
        if (item == null)
        {
            ui.RectOutline(x + (size * 0.28f), y + (size * 0.28f), size * 0.44f, size * 0.44f, 1f,
                            new Vector4(0.2f, 0.22f, 0.26f, 1f));
            return;
        }
        // A weapon with a forge blueprint never reaches the colour parsing or the archetype shapes
        // below.
        if (item.Category == ItemCategory.Weapon && item.Forge is { } forged)
        {
            // Micro-scale weapons and shields are fitted to the slot rather than drawn at a fixed cell size.
            DrawForgeIcon(ui, x, y, size, forged, mirror, DualPairs.MicroFamily(item) != BladeFamily.None || Shields.IsShield(item));
            return;
        }
        System.Numerics.Vector4 primary = new System.Numerics.Vector4(SceneRenderer.ParseHex(item.Visual.Primary), 1f);
        System.Numerics.Vector4 secondary = new System.Numerics.Vector4(SceneRenderer.ParseHex(item.Visual.Secondary), 1f);
        System.Numerics.Vector4 accent = new System.Numerics.Vector4(SceneRenderer.ParseHex(item.Visual.Accent), 1f);
        float cx = x + (size * 0.5f);
        float unit = size / 16f;

        // A seed is a grain sack in the crop's colours; a crop is a small picture of its plant.
        if (Farm.OfSeed(item) != null)
        {
            DrawSeedIcon(ui, cx, y, unit, primary, secondary, accent);
            return;
        }
        if (Farm.OfCrop(item) is CropSpec crop)
        {
            DrawCropIcon(ui, cx, y, unit, crop.Kind, primary, secondary, accent);
            return;
        }

        if (item.Category == ItemCategory.Armour)
        {
            // A crude torso silhouette: shoulders, chest, waistband.
            ui.Rect(cx - (unit * 5f), y + (unit * 3f), unit * 10f, unit * 3f, primary);
            ui.Rect(cx - (unit * 4f), y + (unit * 6f), unit * 8f, unit * 6f, primary);
            ui.Rect(cx - (unit * 4f), y + (unit * 9f), unit * 8f, unit * 2f, accent);
            ui.Rect(cx - (unit * 3f), y + (unit * 12f), unit * 6f, unit * 2f, secondary);
            return;
        }

        // A vehicle's icon is its design's footprint; a kind with no design keeps a hand-built glyph.
        if (item.Category == ItemCategory.Vehicle)
        {
            DrawVehicleIcon(ui, x, y, size, item.Vehicle);
            return;
        }

        // A placeable is the footprint of the piece it builds.
        if (item.Category == ItemCategory.Asset)
        {
            DrawAssetIcon(ui, x, y, size, item.Asset);
            return;
        }

        // A material gets a glyph per material kind.
        if (item.Category == ItemCategory.Material)
        {
            DrawMaterialIcon(ui, cx, y, unit, item.Material, primary);
            return;
        }

        // A land deed - a parchment with a seal on it.
        if (LandDeeds.Is(item))
        {
            DrawDeedIcon(ui, cx, y, unit, primary, secondary, accent);
            return;
        }

        // A fishing pole is a diagonal rod with its reel and line, so it never reads as a sword.
        if (Tackle.IsPole(item))
        {
            DrawPoleIcon(ui, x, y, unit, primary, secondary, accent);
            return;
        }

        // Bait is a tin with the bait in it.
        if (item is { Category: ItemCategory.Ammo, Ammo: AmmoKind.Bait })
        {
            DrawBaitIcon(ui, cx, y, unit, primary, secondary, accent);
            return;
        }

        // A fish is its own model, projected small in the species' colours.
        if (FishBook.SpeciesOf(item) is { } fish)
        {
            DrawFishIcon(ui, x, y, size, item, fish, primary, secondary, accent);
            return;
        }

        // A cut of meat is drawn from its design; other food keeps the generic joint.
        if (item.Category == ItemCategory.Food)
        {
            if (!DrawMeatIcon(ui, x, y, size, item, primary, accent))
            {
                DrawJoint(ui, cx, y, unit, primary, secondary, accent);
            }
            return;
        }

        // Ammunition: an arrow (point / shaft / fletching) or a round pellet.
        if (item.Category == ItemCategory.Ammo)
        {
            if (item.Ammo == AmmoKind.Arrow)
            {
                ui.Rect(cx - unit, y + (unit * 2), unit * 2, unit * 2.5f, primary);
                ui.Rect(cx - (unit * 0.5f), y + (unit * 4.5f), unit, unit * 7.5f, secondary);
                ui.Rect(cx - (unit * 1.5f), y + (unit * 12), unit * 3, unit * 2, accent);
            }
            else
            {
                ui.Rect(cx - (unit * 2.5f), y + (unit * 6), unit * 5, unit * 5, primary);
                ui.Rect(cx - (unit * 1.5f), y + (unit * 5), unit * 3, unit * 7, primary);
                ui.Rect(cx - (unit * 3), y + (unit * 7), unit * 6, unit * 3, primary);
                ui.Rect(cx - (unit * 1.5f), y + (unit * 6.5f), unit, unit, accent);
            }
            return;
        }

        // A bow: limbs, grip and string.
        if (item.Archetype == Archetype.Bow)
        {
            ui.Rect(cx - (unit * 2.5f), y + (unit * 2), unit * 1.5f, unit * 3, primary);
            ui.Rect(cx - (unit * 3.5f), y + (unit * 5), unit * 1.5f, unit * 6, primary);
            ui.Rect(cx - (unit * 3.5f), y + (unit * 6.5f), unit * 1.8f, unit * 3, secondary);
            ui.Rect(cx - (unit * 2.5f), y + (unit * 11), unit * 1.5f, unit * 3, primary);
            ui.Rect(cx + (unit * 0.5f), y + (unit * 2.5f), unit * 0.7f, unit * 11, accent);
        }
        else if (item.Archetype == Archetype.Musket)
        {
            ui.Rect(cx - (unit * 5f), y + (unit * 11), unit * 3, unit * 3, secondary);
            ui.Rect(cx - (unit * 3f), y + (unit * 9.5f), unit * 3, unit * 2.5f, secondary);
            ui.Rect(cx - unit, y + (unit * 5), unit * 2, unit * 6, primary);
            ui.Rect(cx + (unit * 0.2f), y + (unit * 2), unit * 1.6f, unit * 4, primary);
            ui.Rect(cx - (unit * 1.5f), y + (unit * 8.5f), unit, unit, accent);
        }
        else
        {
            // Melee blade shapes: grip, pommel, guard and a blade sized per archetype.
            (float bladeWidth, float bladeTop, float guardWidth) blade = item.Archetype switch
            {
                Archetype.Dagger => (1.5f, 6f, 3f),
                Archetype.Greatsword => (3f, 2f, 8f),
                Archetype.Axe => (4.5f, 3f, 2f),
                Archetype.Hammer => (5f, 3.5f, 2f),
                Archetype.Spear => (1.5f, 1.5f, 3f),
                Archetype.Staff => (1.5f, 2f, 2f),
                _ => (2.5f, 3f, 6f),
            };
            ui.Rect(cx - (unit * 1), y + (unit * 11), unit * 2, unit * 4, secondary);
            ui.Rect(cx - (unit * 1.5f), y + (unit * 14.5f), unit * 3, unit * 1.5f, accent);
            ui.Rect(cx - (unit * blade.guardWidth * 0.5f), y + (unit * 10), unit * blade.guardWidth, unit * 1.5f, accent);
            if (item.Archetype is Archetype.Axe or Archetype.Hammer)
            {
                ui.Rect(cx - (unit * 0.75f), y + (unit * blade.bladeTop), unit * 1.5f, unit * (10f - blade.bladeTop), secondary);
                ui.Rect(cx - (unit * blade.bladeWidth * 0.5f), y + (unit * blade.bladeTop), unit * blade.bladeWidth, unit * 3.5f, primary);
            }
            else
            {
                ui.Rect(cx - (unit * blade.bladeWidth * 0.5f), y + (unit * blade.bladeTop), unit * blade.bladeWidth, unit * (10f - blade.bladeTop), primary);
            }
        }
    }

    /// <summary>
    /// A forged weapon from its blueprint's cells, middle-layer cells winning a shared column. Fitted icons
    /// scale the occupied cells to the slot; others draw at a fixed minimum cell size, cropped to the slot.
    /// </summary>
    private static void DrawForgeIcon(UiRenderer ui, float x, float y, float size, ForgeBlueprint blueprint, bool mirror = false, bool fit = false)
    {
        Dictionary<(int, int), ForgeMaterial> cells = [];
        // Cells are sorted so middle-layer cells come first, and TryAdd keeps the first cell per
        // X,Y. A middle cell therefore always wins its column, and among the rest the blueprint's
        // order decides.
        foreach (ForgeCellData forgeCell in blueprint.Cells.OrderByDescending(c => c.Layer == ForgeLayer.Middle))
        {
            cells.TryAdd((forgeCell.X, forgeCell.Y), forgeCell.Material);
        }
        if (fit && cells.Count > 0)
        {
            int minX = cells.Keys.Min(k => k.Item1);
            int maxX = cells.Keys.Max(k => k.Item1);
            int minY = cells.Keys.Min(k => k.Item2);
            int maxY = cells.Keys.Max(k => k.Item2);
            int spanX = maxX - minX + 1, spanY = maxY - minY + 1;
            // The occupied cells fill 86% of the slot, with the cell size floored to whole pixels
            // and kept between 2 and MicroCellMax. A 48 px slot and a 7-cell span give
            // floor(41.28/7) = 5. An 80 px slot and a 5-cell span would give 13, capped to 6.
            float fitCell = Math.Clamp(MathF.Floor(size * 0.86f / Math.Max(spanX, spanY)), 2f, MicroCellMax);
            float fitX = x + ((size - (spanX * fitCell)) * 0.5f);
            float fitY = y + ((size - (spanY * fitCell)) * 0.5f);
            foreach (((int cx, int cy), ForgeMaterial material) in cells)
            {
                // Mirroring flips columns within the occupied span, so a mirrored blade stays in
                // the same box.
                int column = mirror ? spanX - 1 - (cx - minX) : cx - minX;
                Vector4 colour = new(SceneRenderer.ParseHex(ForgeMaterials.Get(material).SwatchHex), 1f);
                // Each cell is drawn half a pixel smaller than its pitch, leaving a thin gap so
                // the icon reads as pixel art. It never goes below 1 px.
                float side = MathF.Max(1f, fitCell - 0.5f);
                // Forge rows grow upward, so Y is flipped to keep the blade's tip at the top.
                ui.Rect(fitX + (column * fitCell), fitY + ((spanY - 1 - (cy - minY)) * fitCell), side, side, colour);
            }
            return;
        }
        // Unfitted icons use the whole blueprint, not its occupied cells, and never go below
        // MinCellSize. A 32 px slot with a 16-cell blueprint gives a cell of 3 (not 2), so only 10
        // of the 16 columns show.
        float cellSize = MathF.Max(MinCellSize, size / Math.Max(blueprint.Width, blueprint.Height));
        int shownX = Math.Min(blueprint.Width, Math.Max(1, (int)(size / cellSize)));
        int shownY = Math.Min(blueprint.Height, Math.Max(1, (int)(size / cellSize)));
        // The crop is centred in X, but in Y it keeps rows from 0 up. Since rows are flipped, the
        // bottom of the blueprint stays and the top is cut off.
        int offsetX = (blueprint.Width - shownX) / 2;
        float originX = x + ((size - (shownX * cellSize)) * 0.5f);
        float originY = y + ((size - (shownY * cellSize)) * 0.5f);
        foreach (((int cx, int cy), ForgeMaterial material) in cells)
        {
            if (cx >= offsetX && cx < offsetX + shownX && cy < shownY)
            {
                int column = mirror ? shownX - 1 - (cx - offsetX) : cx - offsetX;
                Vector4 colour = new(SceneRenderer.ParseHex(ForgeMaterials.Get(material).SwatchHex), 1f);
                float side = MathF.Max(1f, cellSize - 0.5f);
                ui.Rect(originX + (column * cellSize), originY + ((shownY - 1 - cy) * cellSize), side, side, colour);
            }
        }
    }

    /// <summary>A cut of meat drawn from its larder design, red and cream awning cells taking the item's colours; false when it has none.</summary>
    private static bool DrawMeatIcon(UiRenderer ui, float x, float y, float size, ItemDefinition item, Vector4 primary, Vector4 accent)
    {
        string? designId = Items.Larder.DesignIdFor(item.Id);
        if (designId == null)
        {
            return false;
        }

        // The key joins the design id and the item id, so two items sharing a meat design cache
        // their own recoloured footprints apart from the plain asset entry under the bare design
        // id.
        string key = designId + "|" + item.Id;
        if (!PieceThumbs.TryGetValue(key, out VehicleThumb? piece))
        {
            AssetBlueprint? meat = Pieces?.Find(designId);
            // A design that is missing or not a meat design is not cached, so the lookup is
            // repeated on every draw and the food falls back to the generic joint.
            if (meat == null || !Items.Larder.IsMeatDesign(meat))
            {
                return false;
            }
            piece = ProjectPiece(meat, block => block switch
            {
                Belnozo.World.BlockType.AwningRed => primary,
                Belnozo.World.BlockType.AwningCream => accent,
                _ => new Vector4(Belnozo.World.Blocks.Palette[(int)block], 1f),
            });
            PieceThumbs[key] = piece;
        }
        DrawThumb(ui, x, y, size, piece);
        return true;
    }

    /// <summary>
    /// Draws a projected footprint into an icon box - one cell per column, the whole footprint fitted and
    /// centred, rows flipped so the footprint's top is drawn at the top.
    /// </summary>
    private static void DrawThumb(UiRenderer ui, float x, float y, float size, VehicleThumb thumb)
    {
        if (thumb.Columns.Count == 0)
        {
            return;
        }
        // Cells are square and sized to the longer span, so a 10x4 footprint in a 40 px slot gets
        // 4 px cells and is centred vertically with 12 px above and below.
        float cellSize = size / Math.Max(thumb.SpanX, thumb.SpanY);
        float originX = x + ((size - (thumb.SpanX * cellSize)) * 0.5f);
        float originY = y + ((size - (thumb.SpanY * cellSize)) * 0.5f);
        // Cells of at least 1 px keep a footprint larger than the slot visible, at the cost of
        // cells spilling past their pitch.
        float rectSize = MathF.Max(1f, cellSize);
        foreach ((int cx, int cy, Vector4 colour) in thumb.Columns)
        {
            ui.Rect(originX + (cx * cellSize), originY + ((thumb.SpanY - 1 - cy) * cellSize), rectSize, rectSize, colour);
        }
    }

    private static void DrawVehicleIcon(UiRenderer ui, float x, float y, float size, string kind)
    {
        // A designed vehicle, or a known kind, draws its projected footprint.
        VehicleBlueprint? designed = VehicleDatabase.Resolve(kind);
        // A kind string that names neither a design nor a VehicleKind enum value falls through to
        // the glyph. The enum match ignores case.
        if (designed != null || System.Enum.TryParse(kind, true, out VehicleKind parsed))
        {
            // The kind is parsed again here because parsed is unused. Both parses ignore case, so
            // they agree.
            VehicleThumb thumb = designed != null ? Project(designed) : Project(System.Enum.Parse<VehicleKind>(kind, true));
            // Project floors both spans at 1, so this division is always by a positive count.
            float cellSize = size / Math.Max(thumb.SpanX, thumb.SpanY);
            float originX = x + ((size - (thumb.SpanX * cellSize)) * 0.5f);
            float originY = y + ((size - (thumb.SpanY * cellSize)) * 0.5f);
            float rectSize = MathF.Max(1f, cellSize);
            foreach ((int cx, int cy, Vector4 colour) in thumb.Columns)
            {
                // Footprint rows grow upward; icon y grows downward, so flip.
                ui.Rect(originX + (cx * cellSize), originY + ((thumb.SpanY - 1 - cy) * cellSize), rectSize, rectSize, colour);
            }
            return;
        }

        // Anything else gets a hand-built glyph.
        DrawVehicleGlyph(ui, x, y, size, kind);
    }

    private static void DrawVehicleGlyph(UiRenderer ui, float x, float y, float size, string kind)
    {
        float cx = x + (size * 0.5f);
        float unit = size / 16f;
        System.Numerics.Vector4 hull = new System.Numerics.Vector4(0.16f, 0.17f, 0.2f, 1f);
        System.Numerics.Vector4 body = new System.Numerics.Vector4(0.42f, 0.44f, 0.48f, 1f);
        System.Numerics.Vector4 wood = new System.Numerics.Vector4(0.55f, 0.4f, 0.24f, 1f);
        System.Numerics.Vector4 sail = new System.Numerics.Vector4(0.8f, 0.78f, 0.7f, 1f);
        System.Numerics.Vector4 fabric = new System.Numerics.Vector4(0.66f, 0.24f, 0.22f, 1f);
        System.Numerics.Vector4 metal = new System.Numerics.Vector4(0.72f, 0.56f, 0.26f, 1f);
        System.Numerics.Vector4 gold = new System.Numerics.Vector4(1f, 0.62f, 0.24f, 1f);

        // Kind names are matched ignoring case. Anything that is neither a balloon nor a plane
        // gets the wheeled glyph.
        if (string.Equals(kind, "Balloon", System.StringComparison.OrdinalIgnoreCase))
        {
            // An envelope over a burner and a basket.
            ui.Rect(cx - (unit * 4), y + (unit * 2), unit * 8, unit * 6, fabric);
            ui.Rect(cx - (unit * 1.5f), y + (unit * 1.5f), unit * 3, unit * 7, sail);
            ui.Rect(cx - (unit * 5), y + (unit * 4), unit * 10, unit * 2.5f, fabric);
            ui.Rect(cx - (unit * 1.5f), y + (unit * 4), unit * 3, unit * 2.5f, sail);
            ui.Rect(cx - (unit * 2f), y + (unit * 8), unit * 4, unit * 1.5f, sail);
            ui.Rect(cx - unit, y + (unit * 9.5f), unit * 2, unit * 1.5f, gold);
            ui.Rect(cx - (unit * 2.5f), y + (unit * 11), unit * 5, unit * 3, wood);
        }
        else if (string.Equals(kind, "Plane", System.StringComparison.OrdinalIgnoreCase))
        {
            // Two wings with struts, a fuselage, a tail fin and a propeller.
            ui.Rect(cx - (unit * 6), y + (unit * 4), unit * 12, unit * 1.5f, sail);
            ui.Rect(cx - (unit * 6), y + (unit * 9), unit * 12, unit * 1.5f, sail);
            ui.Rect(cx - (unit * 4), y + (unit * 5.5f), unit, unit * 3.5f, wood);
            ui.Rect(cx + (unit * 3), y + (unit * 5.5f), unit, unit * 3.5f, wood);
            ui.Rect(cx - (unit * 2), y + (unit * 6), unit * 7, unit * 3, body);
            ui.Rect(cx + (unit * 4), y + (unit * 3.5f), unit * 1.5f, unit * 3, sail);
            ui.Rect(cx - (unit * 3), y + (unit * 3), unit * 1.2f, unit * 9, hull);
        }
        else
        {
            // A body and cab over a chassis, on two spoked wheels.
            ui.Rect(cx - (unit * 6), y + (unit * 5), unit * 5, unit * 3.5f, hull);
            ui.Rect(cx - (unit * 1.5f), y + (unit * 2.5f), unit * 6, unit * 6, hull);
            ui.Rect(cx - unit, y + (unit * 3.5f), unit * 4, unit * 2, metal);
            ui.Rect(cx - (unit * 6), y + (unit * 8.5f), unit * 11, unit * 1.2f, body);
            float[] hubs = [cx - (unit * 4.2f), cx + (unit * 3.2f)];
            foreach (float hx in hubs)
            {
                ui.Rect(hx - (unit * 2), y + (unit * 9.5f), unit * 4, unit * 4, hull);
                ui.Rect(hx - (unit * 1.2f), y + (unit * 10.3f), unit * 2.4f, unit * 2.4f, wood);
                ui.Rect(hx - (unit * 0.4f), y + (unit * 9.5f), unit * 0.8f, unit * 4, wood);
                ui.Rect(hx - (unit * 2), y + (unit * 11.1f), unit * 4, unit * 0.8f, wood);
            }
        }
    }

    /// <summary>A forge material's icon: its loaded picture when there is one, otherwise its glyph in its swatch colour.</summary>
    public static void DrawMaterial(UiRenderer ui, float x, float y, float size, ForgeMaterial material)
    {
        if (ItemThumbnails.Current is { } thumbnails && thumbnails.TryGet(ItemThumbnails.OfMaterial(material), size, out UiPicture? picture))
        {
            if (picture != null)
            {
                ui.Picture(MathF.Floor(x), MathF.Floor(y), size, size, picture, 0f, 0f, 1f, 1f, 1f);
            }
            return;
        }
        Vector4 swatch = new(SceneRenderer.ParseHex(ForgeMaterials.Get(material).SwatchHex), 1f);
        DrawMaterialIcon(ui, x + (size * 0.5f), y, size / 16f, material.ToString(), swatch);
    }

    /// <summary>One glyph per material kind: wood is log ends, flax a bundle of stems, cloth a folded block, leather a stretched hide, ore a rough lump, metal a pair of bars, and anything else a shaded heap.</summary>
    private static void DrawMaterialIcon(UiRenderer ui, float cx, float y, float unit, string material, Vector4 tint)
    {
        // Shaded is 68% and lit 128% of the tint per channel, with lit clamped at 1. A tint of 0.8
        // gives 0.544 and 1.0.
        Vector4 shaded = new(tint.X * 0.68f, tint.Y * 0.68f, tint.Z * 0.68f, 1f);
        Vector4 lit = new(MathF.Min(1f, tint.X * 1.28f), MathF.Min(1f, tint.Y * 1.28f), MathF.Min(1f, tint.Z * 1.28f), 1f);

        if (string.Equals(material, "Wood", StringComparison.OrdinalIgnoreCase))
        {
            // Three log ends, stacked, each with a lighter core.
            ui.Rect(cx - (unit * 5), y + (unit * 8), unit * 4.5f, unit * 4.5f, tint);
            ui.Rect(cx + (unit * 0.5f), y + (unit * 8), unit * 4.5f, unit * 4.5f, tint);
            ui.Rect(cx - (unit * 2.25f), y + (unit * 3.5f), unit * 4.5f, unit * 4.5f, tint);
            ui.Rect(cx - (unit * 3.9f), y + (unit * 9.1f), unit * 2.2f, unit * 2.2f, lit);
            ui.Rect(cx + (unit * 1.6f), y + (unit * 9.1f), unit * 2.2f, unit * 2.2f, lit);
            ui.Rect(cx - (unit * 1.1f), y + (unit * 4.6f), unit * 2.2f, unit * 2.2f, lit);
            return;
        }
        if (string.Equals(material, "Flax", StringComparison.OrdinalIgnoreCase))
        {
            // Five stems and a binding across them.
            for (int stem = -2; stem <= 2; stem++)
            {
                float sx = cx + (stem * unit * 1.6f);
                ui.Rect(sx - (unit * 0.45f), y + (unit * 3.5f), unit * 0.9f, unit * 9, stem % 2 == 0 ? tint : shaded);
                ui.Rect(sx - (unit * 0.8f), y + (unit * 2.2f), unit * 1.6f, unit * 1.6f, lit);
            }
            ui.Rect(cx - (unit * 4.4f), y + (unit * 8), unit * 8.8f, unit * 1.4f, shaded);
            return;
        }
        // Cloths share one glyph: a folded block.
        if (material is "LinenCream" or "WoolRust" or "WoolBlue" or "WoolGreen" or "FeltBlack" or "VelvetCrimson")
        {
            ui.Rect(cx - (unit * 5.5f), y + (unit * 5), unit * 11, unit * 6, tint);
            ui.Rect(cx - (unit * 5.5f), y + (unit * 6.2f), unit * 11, unit * 1.0f, lit);
            ui.Rect(cx - (unit * 5.5f), y + (unit * 8.8f), unit * 11, unit * 1.0f, lit);
            ui.Rect(cx + (unit * 4f), y + (unit * 5), unit * 1.5f, unit * 6, shaded);
            return;
        }
        // Leather is a hide stretched to dry: a body with its four limbs off it.
        if (material == "Leather" || material == "LeatherTan" || material == "LeatherDark")
        {
            ui.Rect(cx - (unit * 4f), y + (unit * 4), unit * 8, unit * 8, tint);
            ui.Rect(cx - (unit * 6), y + (unit * 3f), unit * 2.5f, unit * 2.5f, shaded);
            ui.Rect(cx + (unit * 3.5f), y + (unit * 3f), unit * 2.5f, unit * 2.5f, shaded);
            ui.Rect(cx - (unit * 6), y + (unit * 10.5f), unit * 2.5f, unit * 2.5f, shaded);
            ui.Rect(cx + (unit * 3.5f), y + (unit * 10.5f), unit * 2.5f, unit * 2.5f, shaded);
            ui.Rect(cx - (unit * 1.5f), y + (unit * 2.5f), unit * 3f, unit * 1.5f, shaded);
            ui.Rect(cx - (unit * 1.5f), y + (unit * 5.5f), unit * 3f, unit * 5f, lit);
            return;
        }

        if (material is "CopperOre" or "IronOre" or "AluminumOre")
        {
            Vector4 want = new(0.5f, 0.50f, 0.52f, 1f);   // dull undressed rock
            Vector4 chip = new(0.33f, 0.33f, 0.36f, 1f);  // shadow fracture lines
            Vector4 glint = new(0.64f, 0.64f, 0.66f, 1f); // broken-face glitter
            // Rough main mass - wider at the base, chipped flat tops.
            ui.Rect(cx - (unit * 5f),    y + (unit * 8.5f), unit * 10f, unit * 4f,   chip);
            ui.Rect(cx - (unit * 4f),    y + (unit * 5f),   unit * 8f,  unit * 4.5f, want);
            ui.Rect(cx - (unit * 2.5f),  y + (unit * 3f),   unit * 5f,  unit * 3f,   want);
            ui.Rect(cx - (unit * 2f),    y + (unit * 4f),   unit * 3f,  unit * 3f,   glint);  // a chipped corner
            // A detached nugget to the lower left, a small knot to the lower right.
            ui.Rect(cx - (unit * 7f),    y + (unit * 10.5f),unit * 2.5f,unit * 2f,   chip);
            ui.Rect(cx + (unit * 4.7f),  y + (unit * 11f),  unit * 2.5f,unit * 1.6f, want);
            // The metal's own tint showing through the rock.
            ui.Rect(cx - (unit * 3.5f),  y + (unit * 6.5f), unit * 1.5f,unit * 1.4f, tint);
            ui.Rect(cx + (unit * 1f),    y + (unit * 5.6f), unit * 1.4f,unit * 1.4f, tint);
            ui.Rect(cx - (unit * 0.5f),  y + (unit * 9.5f), unit * 1.7f,unit * 1.4f, tint);
            ui.Rect(cx + (unit * 2.6f),  y + (unit * 8f),   unit * 1.3f,unit * 1.2f, tint);
            ui.Rect(cx - (unit * 4.5f),  y + (unit * 10f),  unit * 1.2f,unit * 1.2f, glint);
            return;
        }

        // Metals are two bars, each a lit top face over a tapering body with a shaded edge and a shine line.
        if (material is "Copper" or "Iron" or "Steel" or "Brass" or "Skysteel" or "Aluminum")
        {
            Vector4 white = new(1f, 1f, 1f, 1f);
            Vector4 topFace = Vector4.Lerp(tint, white, 0.38f);
            // PairBladeShare is reused here only as a blend weight, so the shine is 62% of the way
            // to white. Changing the pair share also changes this shine.
            Vector4 shine = Vector4.Lerp(tint, white, PairBladeShare);
            Vector4 edge = new(tint.X * 0.58f, tint.Y * 0.58f, tint.Z * 0.58f, 1f);
            void Bar(float middle, float top, float widthTop, float widthBottom, float height, float rise)
            {
                float halfTop = widthTop * 0.5f, halfBottom = widthBottom * 0.5f;
                float insetTop = widthTop * 0.36f;
                // Screen y grows downward, so subtracting rise puts the top face above the bar.
                // The inset narrows the far edge to 72% of the top width.
                ui.Polygon(new Vector2(middle - halfTop, top), new Vector2(middle + halfTop, top),
                    new Vector2(middle + insetTop, top - rise), new Vector2(middle - insetTop, top - rise), topFace);
                ui.Polygon(new Vector2(middle - halfTop, top), new Vector2(middle + halfTop, top),
                    new Vector2(middle + halfBottom, top + height), new Vector2(middle - halfBottom, top + height), tint);
                ui.Rect(middle - halfBottom, top + height - unit * 0.9f, widthBottom, unit * 0.9f, edge);
                ui.Rect(middle - halfTop + (unit * 0.7f), top + (unit * 0.35f), widthTop - (unit * 1.4f), unit * 0.55f, shine);
            }

            Bar(cx - (unit * 0.5f), y + (unit * 9.2f), unit * 11.5f, unit * 13.5f, unit * 4f, unit * 2.2f);
            Bar(cx + (unit * 0.8f), y + (unit * 4.9f), unit * 7.5f, unit * 9f, unit * 3.1f, unit * 1.8f);
            return;
        }

        ui.Rect(cx - (unit * 5f), y + (unit * 8.5f), unit * 10f, unit * 4f, shaded);
        ui.Rect(cx - (unit * 4f), y + (unit * 5f), unit * 8f, unit * 4.5f, tint);
        ui.Rect(cx - (unit * 2.5f), y + (unit * 3f), unit * 5f, unit * 3f, tint);
        ui.Rect(cx - (unit * 2f), y + (unit * 4f), unit * 3f, unit * 3f, lit);
        ui.Rect(cx + (unit * 1f), y + (unit * 9f), unit * 2.5f, unit * 2f, lit);
    }

    /// <summary>A generic raw joint of meat in fixed colours.</summary>
    public static void DrawMeat(UiRenderer ui, float x, float y, float size)
    {
        DrawJoint(ui, x + (size * 0.5f), y, size / 16f, new Vector4(0.72f, 0.28f, 0.24f, 1f), new Vector4(0.86f, 0.74f, 0.62f, 1f), new Vector4(0.93f, 0.91f, 0.84f, 1f));
    }

    private static void DrawJoint(UiRenderer ui, float cx, float y, float unit, Vector4 flesh, Vector4 fat, Vector4 bone)
    {
        // The flesh, with a band of fat along its lower edge.
        ui.Rect(cx - (unit * 3.5f), y + (unit * 5.5f), unit * 7, unit * 6, flesh);
        ui.Rect(cx - (unit * 4.5f), y + (unit * 7), unit * 9, unit * 3, flesh);
        ui.Rect(cx - (unit * 2.5f), y + (unit * 4), unit * 5, unit * 2, flesh);
        ui.Rect(cx - (unit * 2.5f), y + (unit * 11), unit * 5, unit * 1.5f, fat);
        // The bone's end proud of the top edge.
        ui.Rect(cx - unit, y + (unit * 1.5f), unit * 2, unit * 3, bone);
        ui.Rect(cx - (unit * 1.8f), y + (unit * 0.5f), unit * 3.6f, unit * 1.6f, bone);
    }

    /// <summary>
    /// A deed is a sheet of parchment between two rolled ends, a few lines written on it and a seal with
    /// its ribbon tails.
    /// </summary>
    private static void DrawDeedIcon(UiRenderer ui, float cx, float y, float unit, Vector4 parchment, Vector4 rod, Vector4 seal)
    {
        // The writing lines use the rod colour at 55% alpha, so they blend into the parchment.
        Vector4 faint = new(rod.X, rod.Y, rod.Z, 0.55f);
        // The rolled ends, capped top and bottom.
        for (int end = 0; end < 2; end++)
        {
            float fx = end == 0 ? cx - (unit * 7.2f) : cx + (unit * 4.6f);
            ui.Rect(fx, y + (unit * 3.8f), unit * 2.6f, unit * 8.6f, parchment);
            ui.Rect(fx - (unit * 0.3f), y + (unit * 3.0f), unit * 3.2f, unit * 1.1f, rod);
            ui.Rect(fx - (unit * 0.3f), y + (unit * 12.1f), unit * 3.2f, unit * 1.1f, rod);
        }
        ui.Rect(cx - (unit * 4.6f), y + (unit * 4.4f), unit * 9.2f, unit * 7.4f, parchment);
        for (int line = 0; line < 3; line++)
        {
            ui.Rect(cx - (unit * 3.2f), y + (unit * (5.6f + (line * 1.6f))), unit * (line == 2 ? 3.6f : 6.4f), unit * 0.6f, faint);
        }
        ui.Rect(cx + (unit * 0.9f), y + (unit * 9.2f), unit * 3.0f, unit * 3.0f, seal);
        ui.Rect(cx + (unit * 1.6f), y + (unit * 12.2f), unit * 0.9f, unit * 2.4f, seal);
        ui.Rect(cx + (unit * 2.5f), y + (unit * 12.2f), unit * 0.9f, unit * 1.8f, seal);
    }

    /// <summary>
    /// A fishing pole: a rod running from lower left to top right, thicker at the butt, a reel where the
    /// hand grips, and a float on the line hanging from the tip - a diagonal, so it never reads as a sword.
    /// </summary>
    private static void DrawPoleIcon(UiRenderer ui, float x, float y, float unit, Vector4 rod, Vector4 reel, Vector4 brass)
    {
        // The rod is 13 steps, each one unit right and one unit up from the last. The four butt
        // cells are 1.6 units and the rest 1.1, so the rod is thicker at the grip.
        for (int seg = 0; seg < 13; seg++)
        {
            float cellX = x + (unit * (2 + seg));
            float cellY = y + (unit * (13.2f - seg));
            float cell = unit * (seg < 4 ? 1.6f : 1.1f);
            ui.Rect(cellX, cellY, cell, cell, rod);
        }
        ui.Rect(x + (unit * 4.6f), y + (unit * 9.4f), unit * 2.4f, unit * 2.4f, reel);
        ui.Rect(x + (unit * 6.6f), y + (unit * 10.6f), unit, unit, brass);
        // The float and line are in fixed colours, not the item's, so they read the same for every
        // pole.
        ui.Rect(x + (unit * 14.4f), y + (unit * 0.8f), unit * 1.2f, unit * 1.2f, new Vector4(0.86f, 0.18f, 0.14f, 1f));
        ui.Rect(x + (unit * 14.8f), y + (unit * 2.0f), unit * 0.35f, unit * 8f, new Vector4(0.92f, 0.92f, 0.86f, 0.8f));
    }

    /// <summary>
    /// A bait tin with the bait in it: a shallow wide box, its rim, and the bait heaped above and
    /// spilling over the side.
    /// </summary>
    private static void DrawBaitIcon(UiRenderer ui, float cx, float y, float unit, Vector4 bait, Vector4 tin, Vector4 shine)
    {
        ui.Rect(cx - (unit * 5), y + (unit * 7), unit * 10, unit * 7, tin);
        ui.Rect(cx - (unit * 5.5f), y + (unit * 6.2f), unit * 11, unit * 1.2f, tin);
        ui.Rect(cx - (unit * 4), y + (unit * 4.5f), unit * 3, unit * 2, bait);
        ui.Rect(cx - (unit * 0.5f), y + (unit * 3.6f), unit * 3.2f, unit * 2.8f, bait);
        ui.Rect(cx + (unit * 2.6f), y + (unit * 5), unit * 1.8f, unit * 1.6f, shine);
        ui.Rect(cx + (unit * 4.2f), y + (unit * 6.4f), unit * 1.2f, unit * 3.5f, bait);
    }
}
