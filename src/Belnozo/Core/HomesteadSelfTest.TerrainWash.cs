using System.Numerics;
using System.Text.Json;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.Input;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    private static bool ChecksTerrainWash()
    {
        LandScene scene = new();
        int made = 0;

        // Counts every height asked, so a wash laid again from its table can be told from one measured anew.
        float Wave(int x, int z) { made++; return x / 4 + z / 4 % 7; }

        // The same heights, asked without counting.
        static float Height(int x, int z) { return x / 4 + z / 4 % 7; }

        Vector4 ink = new(1f, 0f, 0f, 0.5f);

        // A 16 x 2 strip at x 0..16, z 0..2, lifted 0.07: sixteen columns, every four a quad.
        scene.WashRect(Wave, 1, 0f, 0f, 16f, 2f, ink, 0.07f);
        // Sixteen columns in steps of four over two rows give eight quads only if each row of a
        // step is a quad of its own, so the count also fixes how the strip is split.
        if (scene.Decals.Count != 8)
        {
            return Say($"    a 16 x 2 wash over steps of four columns is {scene.Decals.Count} quads, not 8");
        }

        foreach (SceneDecal quad in scene.Decals)
        {
            float at = (quad.A.X + quad.B.X) * 0.5f;
            // With z at 0, Height is x / 4 in whole steps, so column 5 reads 1 and columns 0..3
            // read 0.
            float ground = Height((int)MathF.Floor(at), 0);
            // The quad must stand 0.07 over its ground within a ten-thousandth, and never under
            // it.
            if (MathF.Abs(quad.A.Y - (ground + 0.07f)) > 0.0001f || quad.A.Y < ground)
            {
                return Say($"    a quad over x {at} stands at {quad.A.Y}, the surface is {ground}");
            }
        }

        // The same wash asked again is laid from its table, without asking for a height.
        int lefts = made;
        scene.Clear();
        scene.WashRect(Wave, 1, 0f, 0f, 16f, 2f, ink, 0.07f);
        // The count of heights asked must not move at all, and the quad count must still be 8.
        if (made != lefts || scene.Decals.Count != 8)
        {
            return Say($"    the same wash asked again made {made - lefts} more heights and {scene.Decals.Count} quads");
        }

        // A change of the ground's number makes the wash forget its table and ask the ground again.
        scene.Clear();
        // The ground's number changes from 1 to 2 with the same heights, so only the number can
        // make the wash measure again.
        scene.WashRect(Wave, 2, 0f, 0f, 16f, 2f, ink, 0.07f);
        if (made == lefts)
        {
            return Say("    a wash was kept across a change of the ground");
        }

        // Steps of 64 between blocks of four columns, and a slope of one within each block.
        static float Towers(int x, int z)
        {
            // Columns 0..3 read 0, 1, 2, 3; columns 4..7 read 64..67 in the first row of blocks,
            // so a quad joining two blocks would sink under the taller one.
            return 64f * (((x / 4) + (z / 4)) % 2) + x % 4;
        }

        // A 400 x 400 wash stays within the budget of 85 333 quads.
        scene.Clear();
        // Forgetting the tables keeps the earlier strip's washes from being laid again, so the
        // count below is of this wash only.
        scene.ForgetWashes();
        scene.WashRect(Towers, 3, 0f, 0f, 400f, 400f, new Vector4(0f, 1f, 0f, 0.4f), 0.07f);
        // A floor of 1000 quads catches a wash cut short: with steps of 64 between blocks of four,
        // the wash cannot merge the land into a few large quads and still sit on the ground.
        if (scene.Decals.Count > 85333 || scene.Decals.Count < 1000)
        {
            return Say($"    a 400 x 400 wash is {scene.Decals.Count} quads (the budget is {85333})");
        }

        // ...and each quad stands at or above the highest column it covers.
        foreach (SceneDecal quad in scene.Decals.Take(500))
        {
            // The corners A and C span the quad, and floor and ceiling widen it to every whole
            // column it touches, even in part.
            int loX = (int)MathF.Floor(MathF.Min(quad.A.X, quad.C.X));
            int loZ = (int)MathF.Floor(MathF.Min(quad.A.Z, quad.C.Z));
            int hiX = (int)MathF.Ceiling(MathF.Max(quad.A.X, quad.C.X));
            int hiZ = (int)MathF.Ceiling(MathF.Max(quad.A.Z, quad.C.Z));
            float over = float.MinValue;
            for (int z1 = loZ; z1 < hiZ; z1++)
            {
                for (int x1 = loX; x1 < hiX; x1++)
                {
                    over = MathF.Max(over, Towers(x1, z1));
                }
            }

            // A quad may stand above the ground it covers but never beneath its highest column, or
            // the tint would be buried in the block.
            if (quad.A.Y < over - 0.001f)
            {
                return Say($"    a coarse block over ({loX}..{hiX}, {loZ}..{hiZ}) stands at {quad.A.Y}, under a column of {over}");
            }
        }

        // Forty large washes in one frame are held together at the budget.
        scene.Clear();
        scene.ForgetWashes();
        for (int k = 0; k < 40; k++)
        {
            // The lambda does not count its heights; forty strips of 300 x 300 would far pass the
            // budget on their own, so an exact 85 333 shows the frame's washes are cut off at the
            // budget rather than each wash being held alone.
            scene.WashRect((x, z) => (x / 4 + z / 4) % 7, 4, k * 500f, 0f, (k * 500f) + 300f, 300f, new Vector4(0f, 0f, 1f, 0.4f), 0.07f);
        }

        if (scene.Decals.Count != 85333)
        {
            return Say($"    forty big washes are {scene.Decals.Count} quads: the frame's washes must stop at the budget of {85333}");
        }

        return true;
    }

    /// <summary>DONE while the land is still being made holds the screen open with the camera back on
    /// the desk, and closes it once the land is made; a DONE that changed nothing closes at once and
    /// leaves the camera where it was.</summary>
    private static bool ChecksDoneWhileMade()
    {
        EditRig rig = NewEditRig(2, 0, 0, null, 0);
        bool made = false;
        EditRoom room = OpenRealRoom(rig, false, null, false, () => made, null);
        HomesteadScreen screen = room.Screen;
        WorldLandView camera = screen.RealCamera;
        HomesteadRecord record = rig.Record;
        int deskX = record.FounderX + record.Desk.X;
        int deskZ = record.FounderZ + record.Desk.Z;
        // Shift-D fourteen times moves the view away from the desk, so the later check shows the
        // camera was brought back rather than left there.
        for (int step = 0; step < 14; step++)
        {
            screen.KeyForChecksEdit(Key.D, false, true);
        }

        // The view is tilted and zoomed away from its opening state, so a camera that held at the
        // desk must have been reset to zoom 1.6 and tilt 0.95.
        camera.PerspectiveView();
        camera.Zoomed(0.2f);
        if (Vector2.Distance(new Vector2(camera.Focus.X, camera.Focus.Z), new Vector2(deskX, deskZ)) < 40f)
        {
            return Say("    FLOOR: fourteen Shift-D left the view at the desk");
        }

        screen.ChooseForChecks("pp_chair");
        room.ClickRel(rig.Cells[0]);
        if (screen.WorkForChecks.Props.Count != 1)
        {
            return Say("    FLOOR: a click on free ground put nothing down");
        }

        screen.DoneForChecks();
        // One frame is enough for DONE to decide; with the land unmade it must keep the screen
        // open and not close.
        room.Frame(null, 0.016f);
        if (!screen.BuildingForChecks || room.Closes != 0)
        {
            return Say($"    FLOOR: DONE with the land unmade did not hold the screen (building {screen.BuildingForChecks}, closes {room.Closes})");
        }

        Vector3 focus = camera.Focus;
        if (Vector2.Distance(new Vector2(focus.X, focus.Z), new Vector2(deskX, deskZ)) > 1f
            || MathF.Abs(camera.Zoom - 1.6f) > 0.0001f || camera.IsTop || MathF.Abs(camera.Pitch - 0.95f) > 0.0001f)
        {
            return Say($"    while the land is made the camera looks at ({focus.X:F0}, {focus.Z:F0}) at zoom {camera.Zoom:F2}, tilt {camera.Pitch:F2}: it should be on the desk ({deskX}, {deskZ}) as it opened");
        }

        made = true;
        // Two frames allow one to see the land made and one to close; a count other than one means
        // it closed twice or not at all.
        room.Frame(null, 0.016f);
        room.Frame(null, 0.016f);
        if (room.Closes != 1)
        {
            return Say($"    the land was made and the screen closed {room.Closes} times");
        }

        // A room with nothing placed: DONE here has nothing to build, so it must close at once
        // with the camera untouched.
        EditRoom idle = OpenRealRoom(NewEditRig(1, 0, 0, null, 0), false, null, false, () => false, null);
        for (int step = 0; step < 6; step++)
        {
            idle.Screen.KeyForChecksEdit(Key.D, false, true);
        }

        Vector3 before = idle.Screen.RealCamera.Focus;
        idle.Screen.DoneForChecks();
        idle.Frame(null, 0.016f);
        if (idle.Closes != 1 || idle.Screen.RealCamera?.Focus != before)
        {
            return Say($"    a DONE that changed nothing closed {idle.Closes} times, or moved the camera");
        }

        return true;
    }

    /// <summary>A right-click over a laid chair lifts it into the hand without touching the world's
    /// hidden list; bare ground lifts nothing, the desk stays, and of two chairs on one ray the
    /// nearer is lifted.</summary>
    private static bool ChecksLiftingAChair()
    {
        return WithParityAssets(() =>
        {
            EditRig rig = NewEditRig(4, 0, 0, null, 0);
            HomesteadPlan plan = rig.Plan();
            plan.Props.Add(ChairAt(rig, 0, 0));
            plan.Props.Add(ChairAt(rig, 1, 0));
            if (!rig.Arrange(plan, null, null).Ok)
            {
                return Say("    FLOOR: the laid chairs were not filed");
            }

            EditRoom room = OpenRealRoom(rig, false, null, false, null, null);
            HomesteadScreen screen = room.Screen;
            WorldLandView camera = screen.RealCamera;
            LandScene scene = screen.RealScene;
            HomesteadRecord record = rig.Record;
            // The world's hidden list is copied before the lift, so any change to it by lifting
            // can be seen.
            HashSet<(string, int, int)> hidden = screen.RealHiddenProps.ToHashSet();
            (int chairX, int chairZ) = room.World(rig.Cells[0]);
            float height = LandScene.PropExtent("pp_chair", 0).Item2;
            Vector2 overChair = room.At(chairX, chairZ, height * 0.5f);
            (Vector3 origin, Vector3 direction) = camera.Ray(overChair);
            // The pick box must be a prop centred on the chair's column, half a block in from its
            // corner.
            if (scene.PickBox(origin, direction) is not { } box || box.Item3 != "prop"
                || MathF.Abs(((box.Item1.X + box.Item2.X) * 0.5f) - (chairX + 0.5f)) > 0.01f)
            {
                return Say("    the pointer over a chair does not light the chair's box");
            }

            screen.OnPointerRightDown(overChair);
            room.Frame(null, 0.016f);
            if (screen.WorkForChecks.Props.Count != 1 || screen.ChosenForChecks != "pp_chair")
            {
                return Say($"    a right-click over a chair left {screen.WorkForChecks.Props.Count} chairs in the plan and '{screen.ChosenForChecks}' in hand");
            }

            if (!screen.RealHiddenProps.SetEquals(hidden))
            {
                return Say("    lifting a laid chair changed what is hidden of the world's own list: it would be drawn twice");
            }

            (int bareX, int bareZ) = room.World(rig.Cells[2]);
            // Lifting over the bare third cell must leave the one chair still in the plan.
            screen.OnPointerRightDown(room.At(bareX, bareZ, 0f));
            if (screen.WorkForChecks.Props.Count != 1)
            {
                return Say("    a right-click over bare ground lifted something");
            }

            Vector2 overDesk = room.At(record.FounderX + record.Desk.X, record.FounderZ + record.Desk.Z, 0.5f);
            (Vector3 deskOrigin, Vector3 deskDirection) = camera.Ray(overDesk);
            // The desk answers the right-click as a pick but has no box, so it can never be lit as
            // a piece to lift.
            if (scene.PickRight(deskOrigin, deskDirection) is not { } deskPick || deskPick.Item3 != "pick"
                || scene.PickBox(deskOrigin, deskDirection).HasValue)
            {
                return Say("    the desk is not answered as the desk, or it is lit as a piece that can be lifted");
            }

            screen.OnPointerRightDown(overDesk);
            if (screen.BannerForChecks != "THE PROPERTY DESK STAYS WHERE IT STANDS" || screen.WorkForChecks.Props.Count != 1)
            {
                return Say("    the desk answered '" + screen.BannerForChecks + "'");
            }

            LandScene pair = new();
            int lifted = 0;
            // Two chairs on one line of x, at z 20 and z 30; a ray from z 0 toward z meets the
            // nearer first.
            pair.AddProp("pp_chair", 10f, 0f, 20f, 0, 1f, () => { lifted = 1; }, null);
            pair.AddProp("pp_chair", 10f, 0f, 30f, 0, 1f, () => { lifted = 2; }, null);
            Vector3 along = new(10f, 0.2f, 0f);
            Vector3 ahead = new(0f, 0f, 1f);
            if (pair.PickRight(along, ahead) is not { } nearest)
            {
                return Say("    the ray met neither chair");
            }

            nearest.Item2();
            // A ray at x 14 passes beside both chairs, which stand at x 10, and must meet neither.
            if (lifted != 1 || pair.PickRight(new Vector3(14f, along.Y, along.Z), ahead).HasValue)
            {
                return Say("    of two chairs on one ray " + (lifted == 2 ? "the farther" : "neither") + " was lifted, or a ray beside both hit one");
            }

            return true;
        });
    }

    /// <summary>A laid cottage is not drawn again by the desk; the cottage in hand follows the pointer
    /// untinted, a lifted cottage hides its detail and is curtained in red, and an undo takes the
    /// curtain down.</summary>
    private static bool ChecksLiftingACottage()
    {
        return WithParityAssets(() =>
        {
            EditRig rig = NewEditRig(1, 0, 0, null, 0);
            rig.Host.Player.Learn("plan_cottage_small");
            List<RectI> taken = new();
            List<(int, int, int)> spots = HouseSpots(rig, "cottage_small", 2, 0, 4, taken);
            if (spots.Count < 2)
            {
                return Say($"    FLOOR: the rig's land has room for {spots.Count} cottages");
            }

            HomesteadPlan plan = rig.Plan();
            plan.Buildings.Add(House("cottage_small", spots[0].Item1, spots[0].Item2, 0, false));
            if (!rig.Arrange(plan, null, RigExtras(rig, null)).Ok)
            {
                return Say("    FLOOR: the laid cottage was not filed");
            }

            EditRoom room = OpenRealRoom(rig, true, null, false, null, null);
            HomesteadScreen screen = room.Screen;
            LandScene scene = screen.RealScene;
            HomesteadRecord record = rig.Record;
            // A cottage already laid is drawn by the world, so the scene must add no house, face
            // or hidden entry for it.
            if (scene.Houses.Count != 0 || scene.Quads.Count != 0 || screen.RealHiddenBuildings.Count != 0)
            {
                return Say($"    the laid cottage is drawn again: {scene.Houses.Count} houses, {scene.Quads.Count} faces, {screen.RealHiddenBuildings.Count} hidden");
            }

            screen.SetToolForChecks(EditTool.Building);
            screen.ChoosePlanForChecks("cottage_small");
            (int handX, int handZ) = room.World((spots[1].Item1, spots[1].Item2));
            screen.OnPointerMove(room.At(handX, handZ, 0f));
            room.Frame(null, 0.016f);
            // The cottage in hand is centred on the pointer's column and has no tint.
            if (scene.Houses.Count != 1 || scene.Houses[0].Key != "cottage_small" || scene.Houses[0].CentreX != handX
                || scene.Houses[0].CentreZ != handZ || scene.Houses[0].Tint.HasValue)
            {
                return Say($"    the cottage in hand is {scene.Houses.Count} houses ({scene.Houses.FirstOrDefault()?.Key} at {scene.Houses.FirstOrDefault()?.CentreX}, {scene.Houses.FirstOrDefault()?.CentreZ})");
            }

            screen.LiftBuildingForChecks(0);
            room.Frame(null, 0.016f);
            StructureDefinition cottage = StructureLibrary.Find("cottage_small");
            (int anchorX, int anchorZ, _, _) = StructureFeature.Anchor(record.FounderX + spots[0].Item1, record.FounderZ + spots[0].Item2, cottage.SizeX, cottage.SizeZ, 0);
            IReadOnlyList<(string, int, int, int)> hiddenNow = screen.RealHiddenBuildings;
            if (hiddenNow.Count != 1 || hiddenNow[0] != ("cottage_small", anchorX, anchorZ, 0))
            {
                return Say("    the lifted cottage's detail is hidden as [" + string.Join(", ", hiddenNow) + "]");
            }

            // Five red faces curtain the lifted cottage: red above 0.8 and alpha no more than 0.5.
            if (scene.Quads.Count != 5 || scene.Quads.Any(q => q.Fill.X < 0.8f || q.Fill.W > 0.5f))
            {
                return Say($"    the lifted cottage is not curtained in red: {scene.Quads.Count} faces");
            }

            screen.UndoForChecks();
            room.Frame(null, 0.016f);
            return (screen.RealHiddenBuildings.Count == 0 && scene.Quads.Count == 0) || Say("    the curtain stood after the lift was undone");
        });
    }

    /// <summary>A filed road and field are washed over exactly their cells at the height of the ground;
    /// taking the road up marks its cells as taken up and leaves the field.</summary>
    private static bool ChecksRoadWash()
    {
        return WithParityAssets(() =>
        {
            EditRig rig = NewEditRig(0, 0, 0, null, 0);
            HomesteadRecord record = rig.Record;
            DeskSpot desk = record.Desk;
            // A road stroke three wide across fifty columns gives well over a hundred cells, which
            // the check below also asks for.
            record.Plan.Roads = HomesteadRoads.Canonical(HomesteadRoads.Stroke((desk.X - 25, desk.Z + 20), (desk.X + 25, desk.Z + 20), 3)).ToList();
            // Three rows of twelve cells make the field of 36 cells.
            record.Plan.Plots = new List<CellRun>
            {
                new(desk.Z - 25, desk.X - 10, 12),
                new(desk.Z - 24, desk.X - 10, 12),
                new(desk.Z - 23, desk.X - 10, 12),
            };
            rig.Host.Keeper.Upsert(record);
            double roadCells = record.Plan.Roads.Sum(run => (double)run.Len);
            EditRoom room = OpenRealRoom(rig, false, null, false, null, null);
            HomesteadScreen screen = room.Screen;
            LandScene scene = screen.RealScene;
            double roadWashed = DecalArea(scene, HomesteadScreen.RoadInkForChecks);
            double fieldWashed = DecalArea(scene, HomesteadScreen.PlotFillForChecks);
            // Washed area must match the road's cells to within half a column; a road under a
            // hundred cells means the stroke itself went wrong.
            if (roadCells < 100d || Math.Abs(roadWashed - roadCells) > 0.5)
            {
                return Say($"    the road of {roadCells} cells is washed over {roadWashed:F1} columns; the washes are [{string.Join("; ", scene.Decals.GroupBy(decal => decal.Fill).Select(group => $"{group.Key} x{group.Count()}"))}]; the working plan has {screen.WorkForChecks.Roads.Count} road runs");
            }

            // The field may be washed up to 54 columns, a half more than its 36 cells, but never
            // less than its cells.
            if (fieldWashed < 35.5 || fieldWashed > 54d)
            {
                return Say($"    the field of 36 cells is washed over {fieldWashed:F1} columns");
            }

            foreach (SceneDecal quad in scene.Decals.Where(decal => decal.Fill == HomesteadScreen.RoadInkForChecks))
            {
                float ground = RealGround((int)MathF.Floor(quad.A.X), (int)MathF.Floor(quad.A.Z));
                if (MathF.Abs(quad.A.Y - (ground + 0.07f)) > 0.001f)
                {
                    return Say($"    a road quad at ({quad.A.X}, {quad.A.Z}) stands at {quad.A.Y}, the surface there is {ground}");
                }
            }

            // Before any change, nothing should be in the taken-up ink.
            if (DecalArea(scene, HomesteadScreen.RemovedInkForChecks) != 0d)
            {
                return Say("    something is marked as taken up before anything was");
            }

            // Clearing the roads in the working plan and saying it changed stands for taking the
            // road up; the filed record still has it.
            screen.WorkForChecks.Roads = new List<CellRun>();
            screen.PlanChangedForChecks();
            room.Frame(null, 0.016f);
            double takenUp = DecalArea(scene, HomesteadScreen.RemovedInkForChecks);
            // The taken-up wash must cover the road's old cells and no road ink may remain.
            if (Math.Abs(takenUp - roadCells) > 0.5 || DecalArea(scene, HomesteadScreen.RoadInkForChecks) != 0d)
            {
                return Say($"    the road taken up is marked over {takenUp:F1} columns of {roadCells} and {DecalArea(scene, HomesteadScreen.RoadInkForChecks):F1} of it is still drawn as a road");
            }

            if (!(DecalArea(scene, HomesteadScreen.PlotFillForChecks) >= 35.5))
            {
                return Say("    taking the road up took the field away");
            }

            return true;
        });
    }
}
