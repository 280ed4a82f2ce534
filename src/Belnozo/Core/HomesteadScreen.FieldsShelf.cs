using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.Input;
using Silk.NET.OpenGL;

namespace Belnozo.Core
{
    /// <summary>The homestead plan screen: your saved blueprints all at once, and the one underfoot
    /// opened for edit.</summary>
    internal sealed partial class HomesteadScreen
    {
        internal IReadOnlyList<string> PlansShownForChecks
        {
            get
            {
                var r = new List<string>();
				r.AddRange(PlansFiltered().Select(p => p.Id));
                return r.AsReadOnly();
            }
        }

        /// <summary>The blueprint in hand, whether put there by key or picked on the Board (test probe).</summary>
        internal string PlanChosenForChecks => _planChosen;
        internal void ChoosePlanForChecks(string id) => ChoosePlan(id);
        internal bool PlaceBuildingForChecks(int cellX, int cellZ) => PlaceBuilding(cellX, cellZ);
        internal void LiftBuildingForChecks(int index) => LiftBuilding(_work.Buildings[index]);
        internal string HouseGhostReasonForChecks => _houseGhostReason;
        internal IReadOnlyList<string> HouseAdviceForChecks => _houseAdvice;
        internal string PlanFilterForChecks => PlanFilters[_planFilter];
        internal void CyclePlanFilterForChecks() => CyclePlanFilter();
        internal int HouseCostForChecks(string key) => _houseCost.GetValueOrDefault(key);

        /// <summary>The plan's tilled ground, cached until the plan changes: its runs, the boxes cut
        /// from them, the fields sorted biggest first, and the cell size the wash draws them at.</summary>
        private PlotGround PlotNow()
        {
            // The cache is keyed on _planVersion, so any edit has to go through Changed() (which
            // is presumably what advances it) or a stale layout would be drawn.
            if (_plotGround != null && _plotGroundFor == _planVersion) return _plotGround;
            // Building through RunSet gives the runs in its own order, and PlotRectsOf and
            // PlotFieldsOf both rely on rows coming one by one in ascending Z.
            RunSet set = RunSet.FromRuns(_work.Plots, 0, 0);
            var runs = new List<CellRun>(set.Runs);
            List<RectI> rects = PlotRectsOf(runs);
            (List<PlotField> fields, int[] of) = PlotFieldsOf(runs);
            _plotGround = new PlotGround { Runs = runs, Rects = rects, Fields = fields, FieldOfRun = of,
                Cells = set.Cells, Cell = PlotCellSize(rects) };
            _plotGroundFor = _planVersion;
            return _plotGround;
        }

        /// <summary>The field as boxes - greedy rectangles cut from the runs, in the coarsest convenient
        /// pieces: each run grows the boxes that sit directly above it to its width and closes the rest.</summary>
        private static List<RectI> PlotRectsOf(IReadOnlyList<CellRun> runs)
        {
            var closed = new List<RectI>();
            // open boxes by their column extent (the Dictionary is what gives the rectangle to grow);
            // a box that a run's underside no longer reaches is closed.
            var open = new Dictionary<(int, int), RectI>();
            int z0 = int.MinValue;
            int i = 0;
            while (i < runs.Count)
            {
                // Runs are walked in row order, Z ascending and X ascending within a row, so each
                // pass of this loop takes one whole row.
                int z3 = runs[i].Z;
                var grown = new Dictionary<(int, int), RectI>();
                for (; i < runs.Count && runs[i].Z == z3; i++)
                {
                    var run = runs[i];
                    var key = (run.X0, run.X0 + run.Len - 1);
                    // A box only grows when its row sits directly under this one and its column
                    // extent is exactly this run's; a run of a different width starts a new box,
                    // so one run can end up as a box one row high.
                    if (z3 == z0 + 1 && open.Remove(key, out RectI box))
                    {
                        box.MaxZ = z3;
                        grown[key] = box;
                    }
                    else grown[key] = new RectI(key.Item1, z3, key.Item2, z3);
                }
                // Whatever was not taken up by this row has lost its run and can grow no further,
                // so it is closed now; left open, a box could later jump a gap row.
                closed.AddRange(open.Values);
                open = grown;
                z0 = z3;
            }
            // The boxes still open after the last row are complete as they stand.
            closed.AddRange(open.Values);
            return closed;
        }

        /// <summary>The smallest cell size, of 8, 16, 32 and 64, at which the boxes take no more than
        /// 6000 quads to draw - 128 when none of them does.</summary>
        private static int PlotCellSize(IReadOnlyList<RectI> rects)
        {
            foreach (int cell in new int[] { 8, 16, 32, 64 })
            {
                long quads = 0;
                foreach (RectI box in rects)
                    quads += Math.Max(1L, ((long)box.MaxX - box.MinX + cell) / cell)
                             * Math.Max(1L, ((long)box.MaxZ - box.MinZ + cell) / cell);
                // The first size that fits wins, so the wash stays as fine as the quad budget of
                // 6000 allows.
                if (quads <= 6000) return cell;
            }
            return 128;
        }

        /// <summary>The fields in their own boxes, each with its run indexes - one field is every run
        /// that overlaps another on an adjacent row, folded together transitively.</summary>
        private static (List<PlotField> fields, int[] ofRun) PlotFieldsOf(IReadOnlyList<CellRun> runs)
        {
            var parent = new int[runs.Count];
            for (int i = 0; i < runs.Count; i++) parent[i] = i;
            // Path halving keeps the chains short; Join always hangs the larger root under the
            // smaller, so each field's root is its lowest run index.
            int Find(int a) { while (parent[a] != a) { parent[a] = parent[parent[a]]; a = parent[a]; } return a; }
            void Join(int a, int b) { a = Find(a); b = Find(b); if (a != b) parent[Math.Max(a, b)] = Math.Min(a, b); }
            int prev = -1;
            for (int i = 0, k = 0; i < runs.Count; i = k)
            {
                int z = runs[i].Z;
                k = i;
                while (k < runs.Count && runs[k].Z == z) k++;
                // Only a row exactly one below can touch this one; after a gap row, nothing joins
                // across it.
                if (prev >= 0 && runs[prev].Z == z - 1)
                {
                    int a = prev, b = i;
                    // A merge-style sweep over two sorted rows: the run that ends first can
                    // overlap nothing further along, so it is the one that advances. Overlap
                    // counts only shared columns, so diagonal corners do not join.
                    while (a < i && b < k)
                    {
                        // The ends are taken as long so that X0 + Len - 1 cannot overflow int near
                        // the edge of the range.
                        long aEnd = (long)runs[a].X0 + runs[a].Len - 1, bEnd = (long)runs[b].X0 + runs[b].Len - 1;
                        if (runs[a].X0 <= bEnd && runs[b].X0 <= aEnd) Join(a, b);
                        if (aEnd < bEnd) a++; else b++;
                    }
                }
                prev = i;
            }
            var boxes = new Dictionary<int, (int x0, int z0, int x2, int z2, long cells, int runs)>();
            for (int i = 0; i < runs.Count; i++)
            {
                int g = Find(i);
                CellRun run = runs[i];
                int x2 = run.X0 + run.Len - 1;
                boxes[g] = boxes.TryGetValue(g, out var box)
                    ? (Math.Min(box.x0, run.X0), Math.Min(box.z0, run.Z), Math.Max(box.x2, x2), Math.Max(box.z2, run.Z),
                        box.cells + run.Len, box.runs + 1)
                    : (run.X0, run.Z, x2, run.Z, (long)run.Len, 1);
            }
            // Biggest field first, with ties broken by top row then left column, so field numbers
            // stay stable from one rebuild to the next.
            List<int> order = boxes.OrderByDescending(p => p.Value.cells)
                .ThenBy(p => p.Value.z0).ThenBy(p => p.Value.x0).Select(p => p.Key).ToList();
            var groupOf = new Dictionary<int, int>();
            var fields = new List<PlotField>();
            foreach (int g in order)
            {
                var box = boxes[g];
                groupOf[g] = fields.Count;
                fields.Add(new PlotField(new RectI(box.x0, box.z0, box.x2, box.z2), box.cells, box.runs));
            }
            var of = new int[runs.Count];
            // Each run maps through its root to the position of its field in the sorted list, not
            // to the root's index.
            for (int i = 0; i < runs.Count; i++) of[i] = groupOf[Find(i)];
            return (fields, of);
        }

        /// <summary>The rectangle two drag points ask for, corners in either order.</summary>
        private static RectI PlotBoxOf((int x, int z) a, (int x, int z) b) => new(
            Math.Min(a.x, b.x), Math.Min(a.z, b.z), Math.Max(a.x, b.x), Math.Max(a.z, b.z));

        /// <summary>The drag's release: the TILL brush turns its box into ground if the ground under
        /// it allows it; the LIFT brush lifts the tilled ground inside its box.</summary>
        private void PlotFinish((int x, int z) from, (int x, int z) to)
        {
            RectI box = PlotBoxOf(from, to);
            if (_plotBrush == PlotBrush.Lift) PlotLiftBox(box);
            else PlotTillBox(box);
        }

        private void PlotSay(string words) { _plotLast = words; _plotLastFor = _planVersion; }

        /// <summary>What the unworkable cells of a tilling were, in order worth saying - water first,
        /// then the buildings, the desk, the road, and what lies off the land.</summary>
        private static string PlotBareWords(HomesteadPlacement.TillResult result)
        {
            var parts = new List<string>();
            if (result.Wet > 0) parts.Add($"{result.Wet:N0} WET");
            if (result.UnderBuildings > 0) parts.Add($"{result.UnderBuildings:N0} UNDER A BUILDING");
            if (result.ByTheDesk > 0) parts.Add($"{result.ByTheDesk:N0} BY THE DESK");
            if (result.NearStrokes > 0) parts.Add($"{result.NearStrokes:N0} BY A ROAD");
            if (result.OffTheLand > 0) parts.Add($"{result.OffTheLand:N0} OFF YOUR LAND");
            return string.Join(", ", parts);
        }

        private void PlotTillBox(RectI box)
        {
            if (!EditLive) return;
            HomesteadPlacement.TillResult result = HomesteadPlacement.TillableIn(IndexNow(), box);
            if (result == null) { Banner(PlotTooBigWords, 6.0); return; }
            if (result.Tilled == 0)
            {
                Banner(result.Bare == 0 ? "A FIELD NEEDS AT LEAST ONE BLOCK OF GROUND"
                    : "NOTHING THERE CAN BE TILLED - " + PlotBareWords(result), 6.0);
                return;
            }
            HomesteadRules rules = _edit.Host.Rules;
            // The new ground is merged with what is already tilled, so overlapping drags count
            // only the blocks they add.
            RunSet was = RunSet.FromRuns(_work.Plots, 0, 0);
            RunSet now = RunSet.Union([was, RunSet.FromRuns(result.Runs, 0, 0)]);
            long grew = now.Cells - was.Cells;
            // A drag over ground that is all tilled already changes nothing, so it takes no
            // snapshot and does not advance the plan.
            if (grew == 0) { PlotSay("ALREADY TILLED"); return; }
            var runs = new List<CellRun>(now.Runs);
            // Both limits are checked against the merged result before the snapshot, so a refused
            // till leaves neither the plan nor the undo history changed.
            if (runs.Count > rules.MaxRuns) { Banner("THIS LAND HOLDS AS MUCH AS IT MAY", 6.0); return; }
            if (now.Cells > HomesteadPlacement.PlotCellLimit(rules)) { Banner("THIS LAND HOLDS AS MANY FIELDS AS IT MAY", 6.0); return; }
            Snapshot();
            _work.Plots = runs;
            Changed();
            PlotSay(result.Bare == 0 ? $"{grew:N0} BLOCKS TILLED"
                : $"{grew:N0} BLOCKS TILLED - {result.Bare:N0} LEFT BARE: {PlotBareWords(result)}");
        }

        private void PlotLiftBox(RectI box)
        {
            if (!EditLive) return;
            RunSet was = RunSet.FromRuns(_work.Plots, 0, 0);
            var lift = new List<CellRun>();
            for (int z = box.MinZ; z <= box.MaxZ; z++)
                lift.Add(new CellRun(z - FounderZ, box.MinX - FounderX, box.MaxX - box.MinX + 1));
            var now0 = new List<CellRun>();
            RunSet.Difference(was, RunSet.FromRuns(lift, 0, 0), now0, new List<CellRun>());
            // The difference is passed through FromRuns again so that the stored runs are in
            // RunSet's order and Cells can be read off.
            RunSet now = RunSet.FromRuns(now0, 0, 0);
            long lifted = was.Cells - now.Cells;
            if (lifted == 0) { PlotSay("NO FIELD THERE"); return; }
            Snapshot();
            _work.Plots = new List<CellRun>(now.Runs);
            Changed();
            PlotSay($"{lifted:N0} BLOCKS LIFTED");
        }

        private void PlotLiftField(int x, int z)
        {
            if (!EditLive) return;
            PlotGround side = PlotNow();
            int rx = x - FounderX, rz = z - FounderZ;
            // The click is shifted to founder-relative coordinates; a click on ground that is not
            // tilled lifts nothing and says nothing.
            int atRun = side.Runs.FindIndex(r => r.Z == rz && rx >= r.X0 && rx < r.X0 + r.Len);
            if (atRun < 0) return;
            int group = side.FieldOfRun[atRun];
            long lifted = side.Fields[group].Cells;
            var now = new List<CellRun>();
            // Every run from other fields is kept as it is; because FieldOfRun is indexed the same
            // way as Runs, the cached ground has to be the current one, which PlotNow ensures.
            for (int i = 0; i < side.Runs.Count; i++) if (side.FieldOfRun[i] != group) now.Add(side.Runs[i]);
            Snapshot();
            _work.Plots = now;
            Changed();
            PlotSay($"A FIELD OF {lifted:N0} BLOCKS LIFTED");
        }

        /// <summary>TILL and LIFT, for the thumb's hand - a key swaps between the two, which is the whole
        /// difference between them once the drag itself means the box in both.</summary>
        private void PlotSwitchBrush()
        {
            _plotBrush = _plotBrush == PlotBrush.Till ? PlotBrush.Lift : PlotBrush.Till;
            // Switching brush drops any drag already under way, so a release can never finish a
            // box with the other brush.
            _plotFrom = null;
            _toolDragging = false;
        }

        /// <summary>Centres the viewport on the middle of a field, at the ground's height there.</summary>
        private void PlotCentreOn(PlotField field)
        {
            // Bounds are inclusive cell indexes, so the +1 lands the centre in the middle of the
            // cells. For example, MinX 0 and MaxX 3 give 2.0.
            float x = FounderX + (field.Bounds.MinX + field.Bounds.MaxX + 1) * 0.5f;
            float z = FounderZ + (field.Bounds.MinZ + field.Bounds.MaxZ + 1) * 0.5f;
            View.CentreOn(x, z, GroundE(x, z));
        }
        /// <summary>Washes a world box of ground with a colour. On real land the land itself is washed;
        /// otherwise the box, cut to the land being edited, is tiled in cells laid onto the ground and
        /// clipped to the viewport. Returns how many tiles it drew.</summary>
        private int PlotWash(RectI world, Vector4 fill, int cell, float grow = 0f)
        {
            if (_real)
            {
                WashLandReal(world.MinX - grow, world.MinZ - grow, world.MaxX + 1 + grow, world.MaxZ + 1 + grow, fill);
                return 0;
            }
            RectI land = EditLandBounds();
            // The box is cut to the land being edited; if nothing overlaps, the span checks below
            // stop with no tiles.
            world = new RectI(Math.Max(world.MinX, land.MinX), Math.Max(world.MinZ, land.MinZ),
                              Math.Min(world.MaxX, land.MaxX), Math.Min(world.MaxZ, land.MaxZ));
            int spanX = world.MaxX - world.MinX + 1, spanZ = world.MaxZ - world.MinZ + 1;
            if (spanX <= 0 || spanZ <= 0) return 0;
            // The tile count is rounded up so each tile is at most cell wide, and there is one
            // more corner than tiles along each axis.
            int nx = Math.Max(1, (spanX + cell - 1) / cell), nz = Math.Max(1, (spanZ + cell - 1) / cell);
            // The row buffers are reused across calls and only grow, so they can hold more entries
            // than nx + 1.
            if (_plotAbove.Length < nx + 1) { _plotAbove = new Vector2[nx + 1]; _plotBelow = new Vector2[nx + 1]; }
            Vector2[] above = _plotAbove, below = _plotBelow;
            var clip = View.Viewport;
            int tiles = 0;
            for (int j = 0; j <= nz; j++)
            {
                // The grid spans the box pushed out by grow on each side, split evenly into nz
                // strips.
                float z = world.MinZ - grow + (spanZ + 2f * grow) * j / nz;
                for (int i = 0; i <= nx; i++) below[i] = OnLandE(world.MinX - grow + (spanX + 2f * grow) * i / nx, z, 0.45f);
                _plotCorners += nx + 1;
                if (j > 0) for (int i = 0; i < nx; i++)
                {
                    Vector2 a = above[i], b = above[i + 1], c = below[i + 1], d = below[i];
                    // a tile wholly inside the viewport needs no clipping at all; a tile it crosses is
                    // clipped whole to the viewport first.
                    float minX = MathF.Min(MathF.Min(a.X, b.X), MathF.Min(c.X, d.X)), maxX = MathF.Max(MathF.Max(a.X, b.X), MathF.Max(c.X, d.X));
                    float minY = MathF.Min(MathF.Min(a.Y, b.Y), MathF.Min(c.Y, d.Y)), maxY = MathF.Max(MathF.Max(a.Y, b.Y), MathF.Max(c.Y, d.Y));
                    // Tiles wholly off screen are skipped before any clipping or drawing.
                    if (maxX < clip.X || minX > clip.X + clip.W || maxY < clip.Y || minY > clip.Y + clip.H) continue;
                    if (minX >= clip.X && maxX <= clip.X + clip.W && minY >= clip.Y && maxY <= clip.Y + clip.H) tiles += TerrainPatch.EmitCell(_w.Ui, a, b, c, d, fill);
                    else
                    {
                        var poly = View.ClipPolygon([a, b, c, d]);
                        // The clipped polygon is drawn as a fan from its first vertex; each
                        // triangle is sent as a quad with the last corner repeated, and each
                        // counts as one tile.
                        for (int k = 1; k + 1 < poly.Count; k++) { _w.Ui.Polygon(poly[0], poly[k], poly[k + 1], poly[k + 1], fill); tiles++; }
                    }
                }
                (above, below) = (below, above);
            }
            return tiles;
        }

        private static RectI PlotWorld(RectI relative, int founderX, int founderZ) =>
            new(relative.MinX + founderX, relative.MinZ + founderZ, relative.MaxX + founderX, relative.MaxZ + founderZ);

        internal bool PlotLiftingForChecks
        {
            get => _plotBrush == PlotBrush.Lift;
            set => _plotBrush = value ? PlotBrush.Lift : PlotBrush.Till;
        }
        internal static Vector4 PlotFillForChecks => PlotFill;
        internal static Vector4 PlotRefusedWashForChecks => PlotRefusedWash;
        internal static string PlotBareWordsForChecks(HomesteadPlacement.TillResult result) => PlotBareWords(result);
        internal string PlotLastForChecks =>
            _plotLast.Length > 0 && _plotLastFor == _planVersion ? _plotLast : "";
        internal int PlotFieldCountForChecks => PlotNow().Fields.Count;
        internal IReadOnlyList<RectI> PlotRectsForChecks => PlotNow().Rects;
        internal int PlotCellSizeForChecks => PlotNow().Cell;
        internal void PlotChangedForChecks() => Changed();
        internal long PlotCornersForChecks => _plotCorners;

        /// <summary>The shelf: one row per placeable piece the player holds or the saved plan uses, with
        /// what is in stock, what the plan in hand uses and what is left - filtered and sorted by name,
        /// rebuilt when the plan changes or half a second has gone by.</summary>
        private List<ShelfEntry> ShelfNow()
        {
            // The shelf is rebuilt when the plan changes and also once it is half a second old, so
            // stock changes made outside the plan still reach it.
            if (_shelf != null && _shelfFor == _planVersion && _eclock - _shelfMade < 0.5) return _shelf;
            EditSession edit = _edit;
            PlacementContext placement = Placement();
            // Asset keys are matched without regard to case, and the same asset held in more than
            // one stack is added up.
            var held = new Dictionary<string, (int count, string name)>(StringComparer.OrdinalIgnoreCase);
            foreach (ItemDefinition item in edit.Host.Player.Inventory.Items)
            {
                if (item.Category != ItemCategory.Asset || item.Count <= 0 || string.IsNullOrEmpty(item.Asset)) continue;
                held.TryGetValue(item.Asset, out var had);
                held[item.Asset] = (had.count + item.Count, item.Name);
            }
            var saved = HomesteadOffice.PieceCounts(_editRecord.Plan);
            var placed = HomesteadOffice.PieceCounts(_work);
            string filter = ShelfFilters[_shelfFilter];
            var shelf = new List<ShelfEntry>();
            foreach (string asset in held.Keys.Concat(saved.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                AssetBlueprint blueprint = placement.AssetOf(asset);
                if (blueprint == null || blueprint.Cells.Count == 0 || !placement.Placeable(asset)) continue;
                int stock = held.TryGetValue(asset, out var inHand) ? inHand.count : 0;
                int used = placed.GetValueOrDefault(asset);
                // What the saved plan already uses counts as available, because it is returned
                // when the plan in hand replaces it; a piece with nothing left is not listed.
                int left = stock + saved.GetValueOrDefault(asset) - used;
                if (left <= 0) continue;
                if (filter != "ALL" && AssetCatalogue.CategoryOf(blueprint) != filter) continue;
                // The blueprint's own name is preferred, then the held item's name, then the raw
                // asset key.
                string name = blueprint.Name.Length > 0 ? blueprint.Name
                    : held.TryGetValue(asset, out var named) ? named.name : asset;
                shelf.Add(new ShelfEntry(asset, name, blueprint, stock, used, left));
            }
            shelf.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            _shelf = shelf;
            _shelfFor = _planVersion;
            _shelfMade = _eclock;
            return shelf;
        }

        private void ShelfScroll(float wheel)
        {
            // Every row is 28 high, so this is how many rows fit in the list.
            int rows = (int)(GmTools.ListH / 28f);
            // Scrolling stops once the last row is on screen; with fewer rows than fit, it stays
            // at 0.
            int most = Math.Max(0, (_shelf?.Count ?? 0) - rows);
            _shelfScroll = Math.Clamp(_shelfScroll - MathF.Sign(wheel) * 2, 0, most);
        }

        private void CycleShelfFilter()
        {
            _shelfFilter = (_shelfFilter + 1) % ShelfFilters.Length;
            _shelfScroll = 0;
            // Clearing the cache makes the next ShelfNow apply the new filter right away rather
            // than after the half second.
            _shelf = null;
        }
    }
}
