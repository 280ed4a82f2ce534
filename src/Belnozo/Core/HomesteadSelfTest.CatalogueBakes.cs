using System;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Sweeps the whole catalogue through the real bakes that make a
    /// house seen. Every listing must name a structure from the
    /// library. The house is baked in the plains' and the forest's
    /// styles, at the first turn and the second. Each bake must hold
    /// meshes and stay inside its turned footprint's canvas. The
    /// second turn must fill exactly the first turn's box, turned by
    /// hand.
    /// </summary>
    private static bool catalogue()
    {
        var baked = 0;
        foreach (var listing in HomesteadPlans.Catalogue)
        {
            // Each listing names a structure the library actually builds.
            var structure = StructureLibrary.Find(listing.Structure);
            if (structure == null) return Say(
                "    FLOOR: the catalogue sells " + listing.Structure +
                " and the library has no such structure");
            foreach (var biome in new[] { Biome.Plains, Biome.Forest })
            {
                var style = BuildStyle.ForBiome(biome);
                // Both bakes get their own ghost prefab, so the turned bake does not reuse the
                // first bake's state.
                var first = SceneRenderer.BakeHouse(structure, style, SceneRenderer.GhostPrefab(structure, style), 0);
                var turned = SceneRenderer.BakeHouse(structure, style, SceneRenderer.GhostPrefab(structure, style), 1);
                baked += 2;
                foreach (var (rotation, model) in new[] { (0, first), (1, turned) })
                {
                    // The bake comes out whole, inside the canvas of
                    // its footprint at that turn.
                    if (!model.Any || model.Meshes.Sum(m => m.OpaqueVertices.Length) == 0) return Say(
                        $"    {listing.Structure} in the {biome}'s style, turned {rotation}: the baked house is empty");
                    // An odd turn swaps the footprint's sides, so the canvas is SizeZ wide and
                    // SizeX deep. Each cell is four quarter cells, so a 5 by 7 footprint turned
                    // once gets a 28 by 20 canvas.
                    var sizeX = (rotation & 1) == 0 ? structure.SizeX : structure.SizeZ;
                    var sizeZ = (rotation & 1) == 0 ? structure.SizeZ : structure.SizeX;
                    if (model.Low.X < 0f || model.Low.Z < 0f
                        || model.Low.Y < 0f
                        || model.High.X > sizeX * 4
                        || model.High.Z > sizeZ * 4
                        || model.High.Y > structure.SizeY * 4) return Say(
                        $"    {listing.Structure} in the {biome}'s style, turned {rotation}: the model " +
                        $"fills {model.Low}..{model.High}, outside the footprint's canvas of " +
                        $"{sizeX * 4} x {structure.SizeY * 4} x {sizeZ * 4} quarter cells");
                }
                // Turned once, the house fills the first turn's box
                // turned by hand.
                var low = first.Low;
                var high = first.High;
                // Turning once maps x to 4*SizeZ - z and z to x, so the second bake must hold the
                // first bake's z span, mirrored across the turned canvas, as its x span. The first
                // bake's x span must come back as its z span. For a structure 5 deep, a first box
                // at z 2..18 must show up at x 2..18 in the turned bake.
                if (!((4 * structure.SizeZ - high.Z, 4 * structure.SizeZ - low.Z, low.X, high.X)
                    == (turned.Low.X, turned.High.X, turned.Low.Z, turned.High.Z)))
                {
                    return Say(
                        $"    {listing.Structure} in the {biome}'s style: turned once it fills x " +
                        $"{turned.Low.X}..{turned.High.X}, z {turned.Low.Z}..{turned.High.Z}; the first " +
                        $"turn, turned by hand, fills x {4 * structure.SizeZ - high.Z}..{4 * structure.SizeZ - low.Z}, " +
                        $"z {low.X}..{high.X}");
                }
            }
        }
        // Each listing bakes twice in each of two styles, so a full sweep counts four bakes a
        // listing. A lower count means the sweep stopped short.
        if (baked < HomesteadPlans.Catalogue.Count * 4)
            return Say($"    FLOOR: only {baked} houses were baked");
        return true;
    }

    /// <summary>
    /// A remote with a cottage plan in hand in the real view, a road
    /// and a field laid beside the desk. The pointer sweeps the land
    /// around the desk. Every cell it lands on must be the cell aimed
    /// at, exactly where the eye sees the ground. The ghost must take
    /// or refuse the cottage as the door's own validation does, in the
    /// door's words where the footprint stands clear of the desk. The
    /// sweep must cross green ground, the road, the field and other
    /// refusals.
    /// </summary>
    private static bool remoteBuilds() => WithParityAssets(() =>
    {
        var rig = NewEditRig(1, 0, 0);
        rig.Host.Player.Learn("plan_cottage_small");
        var record = rig.Record;
        var desk = record.Desk;
        var cottage = StructureLibrary.Find("cottage_small");
        // A road east of the desk and a field of six rows north of it,
        // for the sweep to cross.
        record.Plan.Roads = HomesteadRoads.Canonical(
            HomesteadRoads.Stroke((desk.X + 22, desk.Z + 50), (desk.X + 82, desk.Z + 50), 3))
            .ToList();
        record.Plan.Plots = Enumerable.Range(0, 6)
            .Select(row => new CellRun(desk.Z - 40 + row, desk.X + 32, 14)).ToList();
        rig.Host.Keeper.Upsert(record);
        var extras = RigExtras(rig, null);
        var room = OpenRealRoom(rig, true);
        var screen = room.Screen;
        var camera = screen.RealCamera;
        screen.SetToolForChecks(EditTool.Building);
        screen.ChoosePlanForChecks("cottage_small");
        if (screen.PlanChosenForChecks != "cottage_small") return Say(
            "    FLOOR: the cottage plan could not be put in hand");

        var placement = HomesteadOffice.PlacementFor(rig.Host, rig.Record,
            extras with { Strokes = System.Array.Empty<IWildKeepOut>() });
        var wholeFootprint = HomesteadPlacement.Validate(placement, rig.Record.Plan);
        // If the door already refuses the road or field with no cottage on them, the sweep's
        // refusals would not come from the cottage. The check stops before sweeping.
        if (wholeFootprint is not null) return Say(
            $"    FLOOR: the road and the field laid for the sweep are refused by the door " +
            $"themselves: {wholeFootprint.Kind} {wholeFootprint.Index} '{wholeFootprint.Words}'");

        var centreX = record.FounderX + desk.X + 55;
        var centreZ = record.FounderZ + desk.Z;
        camera.TopView();
        camera.CentreOn(centreX, centreZ, RealGround(centreX, centreZ));
        camera.Zoomed(0.9f);
        // The camera eases; the sweep is measured on the settled one.
        for (var settle = 0; settle < 4; settle++) room.Frame(default, 0.016f);

        var swept = 0;
        var greenCells = 0;
        var roadTile = 0;
        var fieldCell = 0;
        var otherCell = 0;
        var held = 0;
        var eyeSeen = 0;

        // Every footprint in the field, the door's answer to it beside
        // the ghost's.
        for (var dz = -52; dz <= 58; dz += 3)
        {
            for (var dx = 16; dx <= 90; dx += 3)
            {
                var x = record.FounderX + desk.X + dx;
                var z = record.FounderZ + desk.Z + dz;
                var point = room.At(x, z, 0f);
                // Points the settled camera cannot hold are skipped, so off-screen land neither
                // counts nor fails.
                if (!camera.Holds(point)) continue;
                screen.OnPointerMove(point);
                room.Frame(point, 0.016f);
                if (screen.HoverForChecks is not { } hover)
                    return Say($"    a point over the land ({x}, {z}) is over no cell");
                // Every cell may miss the aim by one, since a slanted view can hit a neighbour's
                // ground. Only cells the eye sees must match exactly.
                if (Math.Abs(hover.Item1 - x) > 1 || Math.Abs(hover.Item2 - z) > 1)
                    return Say($"    the pointer aimed at ({x}, {z}) is over ({hover.Item1}, {hover.Item2})");
                if (SeenFrom(camera.Eye, new Vector3(x + 0.5f, RealGround(x, z), z + 0.5f)))
                {
                    eyeSeen++;
                    if (hover != (x, z))
                        return Say($"    the pointer aimed at the cell ({x}, {z}) the eye sees is over ({hover.Item1}, {hover.Item2})");
                }

                // The cottage is validated on a copy, so the record's plan stays as the ghost sees
                // it for the next point.
                var plan = rig.Record.Plan.Copy();
                plan.Buildings.Add(new PlacedBuilding
                {
                    Plan = "cottage_small",
                    X = hover.Item1 - record.FounderX,
                    Z = hover.Item2 - record.FounderZ,
                    Rotation = 0,
                });
                var failure = HomesteadPlacement.Validate(placement, plan);
                var ghost = screen.HouseGhostReasonForChecks;
                swept++;
                // The ghost and the door must agree on take or refuse everywhere, even where their
                // words may differ.
                if ((ghost == null) != (failure is null))
                    return Say($"    a cottage in hand over ({hover.Item1}, {hover.Item2}): the ghost says '{ghost}', the door says '{failure?.Words}' - the one takes it and the other does not");

                // A footprint with standable ground all around it, well
                // inside the homestead and away from the desk, is one
                // whose refusal the ghost must word as the door does.
                var (left, top, width, depth) = StructureFeature.Anchor(hover.Item1, hover.Item2, cottage.SizeX, cottage.SizeZ, 0);
                // Wording is held to the door's only with eight cells of margin around the
                // footprint, inside the homestead's 4..195 edges. Every margin cell must be
                // standable. Near an edge or unstandable ground the two may name a different first
                // cause.
                var clear = left - 8 >= record.FounderX + 4 && top - 8 >= record.FounderZ + 4
                    && left + width + 8 <= record.FounderX + 195 && top + depth + 8 <= record.FounderZ + 195;
                for (var cz = top - 8; cz <= top + depth + 8 && clear; cz++)
                    for (var cx = left - 8; cx <= left + width + 8 && clear; cx++)
                        clear = placement.Standable(cx, cz);
                // Either axis forty cells off the desk counts as away. A footprint beside the desk
                // may be refused for the desk in other words.
                var awayFromDesk = Math.Abs(hover.Item1 - (record.FounderX + desk.X)) >= 40
                    || Math.Abs(hover.Item2 - (record.FounderZ + desk.Z)) >= 40;
                if (clear && awayFromDesk)
                {
                    held++;
                    if (ghost != failure?.Words)
                        return Say($"    a cottage in hand over ({hover.Item1}, {hover.Item2}): the ghost says '{ghost}', the door says '{failure?.Words}'");
                }

                // Road and field refusals are only counted where the footprint is clear. Elsewhere
                // the refusal may come from the surroundings, so it counts as another reason.
                if (failure is null) greenCells++;
                else if (clear && failure.Kind == PieceKind.Road) roadTile++;
                else if (clear && failure.Kind == PieceKind.Plot) fieldCell++;
                else otherCell++;
            }
        }

        Say($"    ({swept} cells swept, {eyeSeen} of them seen by the eye, {held} held to the door's words: {greenCells} green, {roadTile} over the road, {fieldCell} over the field, {otherCell} refused for another reason)");
        // The floors make sure the sweep covered enough cells and crossed each of green ground,
        // road, field and other refusals. A passing check over one kind alone proves nothing.
        return swept > 300 && eyeSeen > 250 && greenCells > 30 && roadTile > 5 && fieldCell > 5 && otherCell > 5
            || Say($"    FLOOR: {swept} cells asked, {eyeSeen} of them seen, {greenCells} green, {roadTile} over the road, {fieldCell} over the field, {otherCell} for another reason (the sweep must cross all four)");
    });

    /// <summary>
    /// While a box asks a question, a camera easing under a still
    /// pointer must give it no hover on any frame. Once nothing asks,
    /// the easing must give the pointer its hover back.
    /// </summary>
    private static bool easingUnderBox() => WithParityAssets(() =>
    {
        var room = OpenRealRoom(NewEditRig(2, 0, 0), false, null, true);
        var screen = room.Screen;
        var camera = screen.RealCamera;
        screen.ChooseForChecks("pp_chair");
        var asked = false;
        screen.Asking = () => asked;
        var middle = new Vector2(camera.Viewport.Item1 + camera.Viewport.Item3 * 0.5f,
            camera.Viewport.Item2 + camera.Viewport.Item4 * 0.5f);
        // A hundred and twenty frames let the camera settle before the hover is measured. An
        // easing camera would move the cell under the pointer.
        for (var settle = 0; settle < 120; settle++) room.Frame(middle, 0.016f);
        screen.OnPointerMove(middle);
        room.Frame(middle, 0.016f);
        if (!screen.HoverForChecks.HasValue)
            return Say("    FLOOR: the pointer in the middle of the canvas is over no cell");

        // The first frame after the wheel starts the ease. The version is read on the next one, so
        // a change proves the camera keeps moving.
        screen.OnScroll(5f);
        room.Frame(middle, 0.016f);
        var version = camera.Version;
        room.Frame(middle, 0.016f);
        if (camera.Version == version)
            return Say("    FLOOR: the wheel did not set the camera easing");

        // The asking box goes up only once the ease is running, so each of the ten frames is a
        // moving camera under a still pointer.
        asked = true;
        var eased = 0;
        version = camera.Version;
        for (var frame = 0; frame < 10; frame++)
        {
            room.Frame(middle, 0.016f);
            // The count is kept so a camera that stopped easing early cannot pass for hiding the
            // hover.
            if (camera.Version != version) eased++;
            version = camera.Version;
            if (screen.HoverForChecks is { } hover)
                return Say($"    frame {frame} of an ease under a box: the pointer has a hover ({hover.Item1}, {hover.Item2}) - a ghost follows it, a piece is lit and the CELL readout is up under a box that asks a question");
        }
        if (eased < 3)
            return Say($"    FLOOR: the camera eased on only {eased} of the 10 frames under the box");

        asked = false;
        // A fresh scroll restarts the ease with nothing asking. Two frames give the hover time to
        // return from the camera's own motion, without a pointer move.
        screen.OnScroll(-3f);
        room.Frame(middle, 0.016f);
        room.Frame(middle, 0.016f);
        return screen.HoverForChecks.HasValue
            || Say("    FLOOR: with nothing asking the camera easing under the pointer gave it no hover");
    });
}
