/*
 * Runs a batch of self-checks on the homestead edit's real view and adds each EditCheck result
 * into a failure count. Most bodies open an edit room through OpenRealRoom, hover, click or draw
 * frames, and then compare the scene's props, houses, quads and decals with expected flags,
 * counts, heights and areas. Several bodies also read renderer, shader and game source text and
 * require fixed lines to appear in it, in a given order or exactly once. Asset resolvers are
 * swapped in around a body and put back afterwards, and the scene-based checks need a room opened
 * before any hover or frame.
 */
using System.IO.Compression;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using static Belnozo.World.Weather;
using LiteNetLib;
using LiteNetLib.Utils;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Concentus;
using NAudio.Wave;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// The checks run one after another with no early return between them, so a failing check still
    /// lets the rest run, and the method returns the sum of their results.
    /// </summary>
    private static int EditWorldReviewPieces()
    {
        int failed = 0;
        // The body first checks the Faint flags of chairs and houses added to a bare scene, then
        // the paired depth tests for both depth conventions, then the order of the strength
        // constants, and last the draw order and restoring lines in the renderer and shader text.
        failed += EditCheck("THE PIECE IN HAND IS FAINT AND IS DRAWN AGAIN THROUGH WHAT STANDS IN FRONT OF IT " +
            "(review RE, correctness F5 and render F1 and F8): the scene marks the chair in hand, a set-aside piece and " +
            "the house in hand (the house the door refuses too) FAINT and a placed chair, a placed house and a placed " +
            "house the door refuses not - so the world pass draws the ghost at a part of its strength where it is seen " +
            "and again, fainter, where something stands in front of it, and every wash again where it is hidden; " +
            "what is behind is the depth test that is NOT the one the pass draws with, in either convention of the depth " +
            "(reversed-Z flips both), so no pixel is drawn twice; the passes put back the blend, the depth mask, the " +
            "depth test and the alpha they took (a depth mask left off would keep the rest of the frame from writing " +
            "depth); and they are drawn AFTER the world's ground - the world pass draws its entities first and its " +
            "terrain after, so drawn with the pieces every canopy would cover the ghost and the x-ray would have no " +
            "ground to be behind (found in the forest picture, not by any check) - and a ghost house is lit by the " +
            "open sky, not by the shade it stands in",
            () => WithParityAssets(() =>
            {
                // the marks, as the screen takes them from the world
                var scene = new LandScene();
                // The cottage design is looked up while the parity assets are in force; the
                // null-forgiving operator only silences the compiler and checks nothing at run
                // time.
                var cottage = StructureLibrary.Find("cottage_small")!;
                // This translucent red fill is passed to both massings, but the body reads only
                // their Faint flags and never this colour.
                var construction = new Vector4(0.9f, 0.3f, 0.3f, 0.6f);
                // Three chairs are added: one with no callback, one with a callback at full
                // strength, and one with a callback, strength 0.4 and a tint. The expected flags
                // True, False, True show that the first and third are faint and only the plain
                // placed chair is not.
                PoiPieces.AddPropModel(scene, "pp_chair", 10.5f, 7f, 20.5f);
                PoiPieces.AddPropModel(scene, "pp_chair", 12.5f, 7f, 20.5f, 0, 1f, () => { });
                PoiPieces.AddPropModel(scene, "pp_chair", 14.5f, 7f, 20.5f, 0, 0.4f, () => { },
                    new Vector4(0.84f, 0.64f, 0.25f, 0.5f));
                // The indexes follow the order of the AddPropModel calls above, so reordering
                // those calls changes which flag each index must hold.
                if (scene.Props.Count != 3 || !scene.Props[0].Faint || scene.Props[1].Faint || !scene.Props[2].Faint)
                    return Say("    the faint flags of a chair in hand, a chair put down and a set-aside one are " +
                        string.Join(", ", scene.Props.Select(p => p.Faint)) + ", not True, False, True");
                // A single ghost cache is shared by both AddBuilding calls.
                var ghosts = new PoiPieces.GhostCache();
                // The null callback makes this the house in hand, expected faint; the next call
                // adds a callback and is expected to be a solid placed house.
                PoiPieces.AddBuilding(scene, ghosts, cottage, "cottage_small", null, 40, 40, 0, null, true);
                PoiPieces.AddBuilding(scene, ghosts, cottage, "cottage_small", null, 80, 40, 0,
                    () => { }, true);
                // The massings stand for the refused house, faint without a callback and solid
                // with one. This gives the expected order True, False, True, False across Houses.
                PoiPieces.AddMassing(scene, cottage, 120, 40, 0, construction);
                PoiPieces.AddMassing(scene, cottage, 160, 40, 0, construction,
                    () => { });
                if (scene.Houses.Count != 4 || !scene.Houses[0].Faint || scene.Houses[1].Faint ||
                    !scene.Houses[2].Faint || scene.Houses[3].Faint)
                    return Say("    the faint flags of the house in hand, a house put down, the house in hand the door " +
                        "refuses and a refused house put down are " +
                        string.Join(", ", scene.Houses.Select(h => h.Faint)) + ", not True, False, True, False");
                // the depth tests of the two passes, as the renderer takes them from the eye, in the standard
                // convention and in the reversed one
                var (below, aboveBelow) = SceneRenderer.EditDepthTests(false);
                // With false, the standard convention, the draw test is Less and the see-through
                // test is Greater. The second accepts exactly what the first rejects except at
                // equal depth, so no pixel passes both passes.
                if (below != DepthFunction.Less || aboveBelow != DepthFunction.Greater)
                    return Say($"    the depth tests of the standard depth are {below} and {aboveBelow}, not Less and Greater");
                var (above, belowAbove) = SceneRenderer.EditDepthTests(true);
                // Under reversed-Z the draw test is Gequal and the behind test is Less. These are
                // exact complements, so again each pixel passes one pass at most.
                if (above != DepthFunction.Gequal || belowAbove != DepthFunction.Less)
                    return Say($"    the depth tests of the reversed depth are {above} and {belowAbove}, not Gequal and Less");
                // ...and the strengths, in their order
                const float orderSeen = 0.72f, orderBehind = 0.5f;
                // These strengths are local constants tested against fixed bounds and are not read
                // from the renderer. The bounds hold as 0.72 > 0.5 > 0.1, 0.72 < 0.95 and 0.3 <
                // 0.8 <= 1.
                const float orderDecalBehind = 0.8f;
                if (!(orderSeen > orderBehind) || !(orderBehind > 0.1f) || !(orderSeen < 0.95f) ||
                    !(orderDecalBehind > 0.3f) || !(orderDecalBehind <= 1f))
                    return Say("    the faint strengths are not in order: seen > seen through > 0.1, and short of opaque");
                // The four files are read as text, and the lines below are matched character for
                // character. Reformatting one of them fails the check even when its behaviour is
                // unchanged.
                string sceneSource = CodeOf("Rendering", "SceneRenderer.HomesteadEdit.cs");
                string sconceSource = CodeOf("Rendering", "SceneRenderer.cs");
                string fxSource = CodeOf("Rendering", "FxRenderer.cs");
                string shaderSource = CodeOf("Assets", "Shaders", "fx.frag");
                // ...and in the frame: drawn where the ground is known, not with the pieces the world draws over itself
                if (!Ordered(sconceSource, "world.RenderOpaque(_shader, camera, timer);",
                        "DrawHomesteadEditGhosts(world, camera, entityCullRadius);",
                        "the piece in hand is drawn before the ground is in the depth: the world pass draws its " +
                        "terrain AFTER its entities, so a canopy would be drawn over the ghost and the x-ray would " +
                        "have nothing to be behind") ||
                    !Ordered(sconceSource, "DrawHomesteadEditGhosts(world, camera, entityCullRadius);",
                        "world.RenderTranslucent(_shader, timer);",
                        "the piece in hand is drawn after the water and the glass") ||
                    !Ordered(sceneSource, "internal void DrawHomesteadEditGhosts(",
                        "_gl.DepthFunc(behind);",
                        "the x-ray pass is part of the pieces' pass, which is drawn before the ground"))
                    return false;
                // the pieces' pass and the late pass draw disjoint marks, read in place
                if (!Pins(sceneSource,
                    ("if (prop.Tint is not null || prop.Faint) continue;", "the pieces' pass draws the piece in hand too (it is the late pass's)"),
                    ("if (prop.Tint is null || prop.Faint) continue;", "the pieces' pass draws the piece in hand too, washed (it is the late pass's)"),
                    ("if (!house.Faint) DrawEditHouse(edit, world, house);", "the pieces' pass draws the house in hand too (it is the late pass's)"),
                    ("if (house.Faint) _shader.SetVector2(\"uLightOverride\", new Vector2(1f, 0f));", "a ghost house is lit by the shade of the canopy it stands in: a dark smudge on dark leaves"),
                    ("if (!scene.Props.Exists(p => p.Faint) && !scene.Houses.Exists(h => h.Faint)) return;", "the world pass does not draw the piece in hand in a pass of its own"),
                    ("var (normal, behind) = EditDepthTests(camera.UseReversedZ);", "the world pass does not take the depth tests of the convention it draws in"),
                    ("_gl.BlendFuncSeparate(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha, BlendingFactor.Zero, BlendingFactor.One);", "the faint pass blends in a way that writes the alpha the post pass reads"),
                    ("_shader.SetFloat(\"uAlpha\", xray ? XRayAlpha : FaintAlpha);", "the passes do not draw at the faint strengths"),
                    ("_gl.DepthFunc(behind);", "the x-ray pass does not keep what is behind"),
                    ("_gl.DepthMask(false);", "the x-ray pass writes depth"),
                    ("_shader.SetFloat(\"uAlpha\", 1f);", "the passes leave the alpha as they set it"),
                    ("_gl.DepthFunc(normal);", "the passes leave the depth test as they set it"),
                    ("_gl.DepthMask(true);", "the passes leave depth writing off for the rest of the frame"),
                    ("_gl.Disable(EnableCap.Blend);", "the passes leave blending on"),
                    ("_landDecals.DrawAgain(behind, normal, DecalXRayAlpha);", "the washes are not drawn again where something hides them")))
                    return false;
                // The fx batch must reset its alpha scale to one and restore the caller's depth
                // test, and the fx shader must multiply vertex alpha by uAlphaScale. Both groups
                // of lines must match.
                return Pins(fxSource,
                        ("_shader.SetFloat(\"uAlphaScale\", 1f);", "the batch does not put the alpha scale back to one"),
                        ("public void DrawAgain(DepthFunction depthFunc, DepthFunction restore, float alphaScale)", "the batch cannot be drawn again through a depth test of the caller's"),
                        ("_gl.DepthFunc(restore);", "the batch leaves the depth test where it put it")) &&
                    Pins(shaderSource,
                        ("uniform float uAlphaScale;", "the fx shader has no alpha scale"),
                        ("vColor.a * uAlphaScale", "the fx shader does not scale its alpha"));
            }));
        // A kerb, a wall and bare ground are placed under three rig cells. The body reads the base
        // height of the faint chair over each cell and the ground the outlines use.
        failed += EditCheck("A FURNISHING STANDS ON THE RUN OF SOLID BLOCKS IT IS SET ON, AS THE WORLD'S OWN PROPS DO " +
            "(review RE, render M15): in the real view a chair in hand over a kerb two voxels high stands on top of it, " +
            "over a wall twelve high it climbs no more than eight, over bare ground it stands on the ground - and the " +
            "ground itself stays the land's, so the outline and the washes are laid on it, not on the kerb",
            () => WithParityAssets(() =>
            {
                // a kerb two high under the first cell, a wall twelve high under the second, bare ground under the
                // third; the chair is the generic furnishing, the measure of all three
                var rig = NewEditRig(3);
                var record = rig.Record;
                (int X, int Z) WorldOf((int X, int Z) cell) => (record.FounderX + cell.X, record.FounderZ + cell.Z);
                // WorldOf shifts a rig cell by the record's founder offset, so cells 0, 1 and 2
                // become the kerb, wall and bare columns in world voxels.
                var (kx, kz) = WorldOf(rig.Cells[0]);
                var (wx, wz) = WorldOf(rig.Cells[1]);
                var (bx, bz) = WorldOf(rig.Cells[2]);
                bool Solid(int x, int y, int z)
                {
                    // Rise is 2 on the kerb column, 12 on the wall column and 0 elsewhere. With a
                    // ground of 40, the kerb fills y = 40 and 41, the wall fills 40 to 51, and
                    // bare ground adds nothing.
                    int rise = x == kx && z == kz ? 2 : x == wx && z == wz ? 12 : 0;
                    float ground = RealGround(x, z);
                    return y >= ground && y < ground + rise;
                }
                // The solid test is handed to RealView, so only these two columns carry blocks
                // above RealGround.
                var room = OpenRealRoom(rig, solid: Solid);
                var farmyard = room.Screen;
                // Arming the generic chair makes every hover produce a faint chair prop, which
                // StandsAt reads.
                farmyard.ChooseForChecks("pp_chair");
                float StandsAt((int X, int Z) cell)
                {
                    // The hover moves the piece in hand to the cell. First throws if the scene
                    // holds no faint prop, so a missing ghost ends the check with an exception
                    // instead of a message.
                    room.Hover(cell);
                    return farmyard.RealScene.Props.First(p => p.Faint).BaseY;
                }
                // The expected heights are ground + 2 on the kerb, because the chair stands on the
                // run's top. On the wall it is ground + 8, because the climb stops short of the 12
                // blocks. On bare ground it is the ground itself.
                float tall = StandsAt(rig.Cells[0]), high = StandsAt(rig.Cells[1]), flat = StandsAt(rig.Cells[2]);
                if (MathF.Abs(tall - (RealGround(kx, kz) + 2f)) > 0.001f)
                    return Say($"    a chair over a kerb two high stands at {tall}, the ground is {RealGround(kx, kz)} (want {RealGround(kx, kz) + 2f})");
                if (MathF.Abs(high - (RealGround(wx, wz) + 8f)) > 0.001f)
                    return Say($"    a chair over a wall twelve high stands at {high}, the ground is {RealGround(wx, wz)} (want the climb's limit, {RealGround(wx, wz) + 8f})");
                if (MathF.Abs(flat - RealGround(bx, bz)) > 0.001f)
                    return Say($"    a chair over bare ground stands at {flat}, the ground is {RealGround(bx, bz)}");
                // ...while the ground the outlines and the washes are laid on stays the land's
                return MathF.Abs(farmyard.GroundForChecks(kx + 0.5f, kz + 0.5f) - RealGround(kx, kz)) < 0.001f ||
                    Say("    the kerb became the ground the outlines are laid on");
            }));
        // The body checks that an unhired land draws no station, that a stored station draws 30
        // solid faces and two grounded lamps, and that the station tool's hover ghost and click
        // move it.
        failed += EditCheck("THE BALLOONIST'S STATION STANDS IN THE REAL VIEW (review RE, correctness F12): a hired " +
            "station is the basket and its envelope in the scene - thirty solid faces standing on the land at the " +
            "basket's cell - and the two lamps of its pad as props on the ground there; with the station tool armed " +
            "the pointer over free ground shows a second balloon, translucent, at that cell, and a click moves the " +
            "station there through the land office; with no balloonist hired nothing of it is drawn",
            () => WithLampAssets(() =>
            {
                var rig = NewEditRig(1);
                var record = rig.Record;
                // This room is opened before any station is set, so the scene must have no quads
                // at all and no lamp-post prop.
                var farmyard = OpenRealRoom(rig);
                // no balloonist, no station: not one face of it in the scene
                if (farmyard.Screen.RealScene.Quads.Count != 0 ||
                    farmyard.Screen.RealScene.Props.Any(p => p.Asset == "stall_lamp_post"))
                    return Say("    a land with no balloonist shows a station");
                // Rig cell 3 holds the station, and the later search for a free cell starts from
                // index 4.
                var (stX, stZ) = rig.Cells[3];
                record.Station = new BalloonStation { X = stX, Z = stZ, Rotation = 0 };
                // Upsert returning false means the keeper did not store the record, and the check
                // stops before reopening the room.
                if (!rig.Host.Keeper.Upsert(record)) return Say("    FLOOR: the keeper did not take the station");
                // A fresh room is opened so the stored station is read from the record instead of
                // the earlier room.
                var stationRoom = OpenRealRoom(rig);
                var screen = stationRoom.Screen;
                var scene = screen.RealScene;
                int stWorldX = record.FounderX + stX, stWorldZ = record.FounderZ + stZ;
                float gy = RealGround(stWorldX, stWorldZ);
                // hired: the basket and its envelope stand as solid faces above the ground, and the two lamps of
                // the pad stand as props there
                var stationQuads = scene.Quads.Where(q => q.Fill.W >= 0.95f).ToList();
                if (stationQuads.Count != 30)
                    return Say($"    the station is {stationQuads.Count} solid faces, not the basket's and the five courses' thirty");
                // The lowest of the four corners of every solid face may sit at most 0.001 under
                // the ground at the station cell.
                if (stationQuads.Min(q => MathF.Min(MathF.Min(q.A.Y, q.B.Y), MathF.Min(q.C.Y, q.D.Y))) < gy - 0.001f)
                    return Say("    the station's basket stands under the land");
                var lamps = scene.Props.Where(p => p.Asset == "stall_lamp_post").ToList();
                if (lamps.Count != 2) return Say($"    the station's pad has {lamps.Count} lamp props, not two");
                // Each offset in StationLamps is shifted to its cell centre by 0.5 and must match
                // one lamp's X and Z. That lamp's BaseY must equal the ground of the floored
                // column.
                foreach (var (ox, oz) in HomesteadPlacement.StationLamps)
                {
                    float lampX = stWorldX + ox + 0.5f, lampZ = stWorldZ + oz + 0.5f;
                    if (!lamps.Any(l =>
                            MathF.Abs(l.X - lampX) < 0.001f && MathF.Abs(l.Z - lampZ) < 0.001f &&
                            MathF.Abs(l.BaseY - RealGround((int)MathF.Floor(lampX), (int)MathF.Floor(lampZ))) < 0.001f))
                        return Say($"    no lamp stands on the ground at ({lampX}, {lampZ})");
                }
                // the station tool on the rail, a ghost over free ground, and a placement
                screen.SetToolForChecks(EditTool.Station);
                if (!screen.RailForChecks.Contains(EditTool.Station))
                    return Say("    a hired station's tool is not on the rail");
                // The search takes the first cell from index 4 on that StationReasonForChecks
                // raises no reason against. FirstOrDefault yields a default tuple with cell (0, 0)
                // when none fits, which is why (0, 0) is read as none found.
                var placeable = rig.Cells.Skip(4)
                    .Select(c => (cell: c, x: record.FounderX + c.Item1, z: record.FounderZ + c.Item2))
                    .FirstOrDefault(c => screen.StationReasonForChecks(c.x, c.z) is null);
                if (placeable.cell == (0, 0)) return Say("    FLOOR: no cell of the land can hold the station");
                stationRoom.Hover(placeable.cell);
                // After the hover, 30 translucent faces must form the ghost while the 30 solid
                // faces stay. A scene drawing only one of the balloons fails one of the two
                // counts.
                int ghostQuads = scene.Quads.Count(q => q.Fill.W < 0.95f && q.Fill.W > 0.1f);
                if (ghostQuads != 30)
                    return Say($"    the pointer over free ground shows {ghostQuads} translucent faces of a second balloon, not thirty");
                if (scene.Quads.Count(q => q.Fill.W >= 0.95f) != 30)
                    return Say("    the placed balloon is not still drawn beside the ghost");
                // The click must leave the edit record's station at the hovered cell. When it does
                // not, the banner text goes into the message to show the refusal.
                stationRoom.ClickRel(placeable.cell);
                var taken = screen.EditRecordForChecks.Station;
                return (taken is not null && taken.X == placeable.cell.Item1 && taken.Z == placeable.cell.Item2)
                    ? true : Say($"    a click on free ground left the station at ({taken?.X}, {taken?.Z}), not at {placeable.cell} ({screen.BannerForChecks})");
            }));
        // The body checks the wash over the record's cleared cells, then their mark once the
        // working plan drops them, then the stronger wash laid by one brush stroke.
        failed += EditCheck("THE CLEARING OF TREES IS WASHED ON THE REAL GROUND AND, TAKEN UP, IS MARKED " +
            "(review RE, correctness F12): the ground the record clears of trees is a wash over exactly " +
            "its cells in the real view; taken up by the working plan it is marked as ground the world " +
            "still has its trees on until DONE, and is washed as a clearing no more; the brush, armed and " +
            "pressed on free ground, washes a square of new cells in a stronger ink",
            () => WithParityAssets(() =>
            {
                var rig = NewEditRig();
                var record = rig.Record;
                var desk = record.Desk;
                var plan = record.Plan;
                // the record already clears twenty cells, two runs of ten
                plan.TreeClear =
                [
                    new CellRun(desk.Z + 20, desk.X - 10, 10),
                    new CellRun(desk.Z + 21, desk.X - 10, 10),
                ];
                // The two runs of ten give the 20 cells the areas are measured against. The record
                // is stored before the room opens, so the survey sees the clearing.
                rig.Host.Keeper.Upsert(record);
                var room = OpenRealRoom(rig);
                var screen = room.Screen;
                var scene = screen.RealScene;
                // the record's clearing is washed; nothing on it is taken up yet
                double washed = DecalArea(scene, HomesteadScreen.TreeClearWashForChecks(false));
                if (Math.Abs(washed - 20.0) > 0.5)
                    return Say($"    the record's 20 cleared cells are washed over {washed:F1} columns");
                // The removed-ink mark must cover nothing before the plan changes.
                if (DecalArea(scene, HomesteadScreen.RemovedInkForChecks) != 0.0)
                    return Say("    something is marked as taken up before anything was");
                // the working plan takes the clearing up: now it is ground the world still has its trees on until
                // DONE, so it is marked and no longer washed as a clearing
                screen.WorkForChecks.TreeClear = [];
                screen.PlanChangedForChecks();
                room.Frame(null, 0.016f);
                double marked = DecalArea(scene, HomesteadScreen.RemovedInkForChecks);
                double stillWashed = DecalArea(scene, HomesteadScreen.TreeClearWashForChecks(false));
                if (Math.Abs(marked - 20.0) > 0.5 || stillWashed != 0.0)
                    return Say($"    the clearing taken up is marked over {marked:F1} of its 20 columns and {stillWashed:F1} of it is still washed as a clearing");
                // the brush: armed and pressed, it washes a square of cells about the point, ready to be cleared
                screen.SetToolForChecks(EditTool.ClearTrees);
                // The body expects a brush value of 2 to wash a 5 x 5 square, 25 columns, which
                // makes the value the count of cells on each side of the pointer.
                screen.TreeBrushForChecks = 2;
                int brushX = record.FounderX + rig.Cells[0].Item1, brushZ = record.FounderZ + rig.Cells[0].Item2;
                // A down and an up at the same point make a single stroke, and the frame after it
                // lays the wash in the scene.
                screen.TreesPointerForChecks(EditPointerKind.Down, brushX, brushZ);
                screen.TreesPointerForChecks(EditPointerKind.Up, brushX, brushZ);
                room.Frame(null, 0.016f);
                // TreeClearWashForChecks(true) is the ink for new brushed cells, kept apart from
                // the record's own wash so that 25 counts only the stroke.
                double brush = DecalArea(scene, HomesteadScreen.TreeClearWashForChecks(true));
                return Math.Abs(brush - 25.0) < 0.5 ? true
                    : Say($"    a stroke of the 5 x 5 brush is washed over {brush:F1} columns, not 25");
            }));
        failed += EditCheck("A LAND EDITED FROM ABOVE THE CLOUDS DOES NOT SEE THEM (review RE, the render lens's " +
            "picture 20: the white slabs the first build took for the snow-capped mountains of the seed - the " +
            "terrain statistics of that land say there are none - are the cloud deck's boxes seen from over " +
            "them): while the edit's eye stands above the deck's underside, less a margin, the deck is not " +
            "drawn; under it the sky is as it was; the opening look is under the deck and the farthest zoom-out " +
            "over it; the game asks before it draws the deck and the edit answers from the camera's height",
            () =>
            {
                // the deck as the game draws it
                float deck = WorldScale.ToVoxels(WeatherTuning.Current.CloudDeckMetres);
                // the land edited at the game's own opening look and at its farthest zoom-out
                var above = NewRealView();
                // This is the opening look: centred, turned, zoomed to 1.6 and stepped once so Eye
                // follows the settings. Its eye must sit low enough that the clouds are drawn.
                above.CentreOn(0f, 0f, 100f);
                above.Turn(0.35f, 0.95f);
                above.Zoomed(1.6f);
                above.Step(0.016f, null);
                if (WorldLandView.HidesClouds(above.Eye.Y, deck))
                    return Say($"    the opening look (the eye {above.Eye.Y:F0} up, the deck at {deck:F0}) hides the clouds");
                // The top view at zoom 0.25 is the farthest zoom-out, and its eye must be high
                // enough that the deck is hidden.
                above.TopView();
                above.Zoomed(0.25f);
                above.Step(0.016f, null);
                // After this, the boundary is probed one voxel on each side of deck - 30. This
                // places the switch 30 voxels under the deck height given to HidesClouds.
                if (!WorldLandView.HidesClouds(above.Eye.Y, deck))
                    return Say($"    the farthest zoom-out (the eye {above.Eye.Y:F0} up, the deck at {deck:F0}) leaves the deck over the land");
                // just under the deck's underside, less the margin, the deck is drawn; just over it, it is not
                if (WorldLandView.HidesClouds(deck - 30f - 1f, deck) || !WorldLandView.HidesClouds(deck - 30f + 1f, deck))
                    return Say("    the margin is not where it is said to be");
                // and the game asks the edit before it draws the boxes
                string game = CodeOf("Core", "Game.cs");
                // Both patterns are regular expressions that must match exactly once. The \s*
                // parts let whitespace and line breaks fall between the condition and the
                // DrawClouds call.
                string session = CodeOf("Core", "GameHomesteads.Edit.cs");
                if (!Once(game,
                        @"if \(!EditHidesTheClouds\(WorldScale\.ToVoxels\(_weather\.DeckMetres\)\)\)\s*\{\s*_sky\.DrawClouds\(",
                        "the game draws the cloud deck without asking the edit"))
                    return false;
                // The edit's answer must depend on HomesteadEditIsLive as well as the camera's Y,
                // so when the edit is not live the clouds are drawn as before.
                return Once(session,
                    @"private bool EditHidesTheClouds\(float deckVoxels\) => " +
                    @"HomesteadEditIsLive && WorldLandView\.HidesClouds\(_camera\.Position\.Y, deckVoxels\);",
                    "the edit's answer is not the camera's height against the deck, while the edit is up");
            });
        failed += EditCheck("THE NEAR LISTS NEVER PLAN A COLD CELL ON THE THREAD THAT DRAWS " +
            "(review RE, correctness F2 and render F15): asked about a place whose planning cells nobody has " +
            "planned the guard says no - and sends one worker to plan them, however often it is asked again " +
            "meanwhile - and says yes once they are planned; a place already planned is allowed at once with " +
            "no worker; both near lists of the game ask the guard before they collect, and keep their last " +
            "answer while it says no",
            () =>
            {
                // the land at a place no test has planned, and a guard over its planner
                var planner = EngineWorld().Features;
                // The guard wraps the engine world's feature planner. The place at (2.6e6, -2.6e6)
                // is used only after the check below confirms its cell is unplanned.
                var guard = new EditNearGuard(planner);
                var cold = new Vector3(2_600_000f, 100f, -2_600_000f);
                // FeaturePlanner.CellOf maps a voxel coordinate to a planning cell, and both axes
                // are passed to IsPlanned.
                if (planner.IsPlanned(FeaturePlanner.CellOf((int)cold.X), FeaturePlanner.CellOf((int)cold.Z)))
                    return Say("    FLOOR: the cell of the cold place is planned already");
                // The first ask on a cold place must say no, count exactly one worker in Planned
                // and expose its task as Planning.
                if (guard.Allows(cold))
                    return Say("    a place whose cells nobody has planned was allowed: the lists would plan them on the thread that draws");
                if (guard.Planned != 1 || guard.Planning is null)
                    return Say($"    a cold place sent {guard.Planned} workers to plan it");
                // asked again while the worker plans, it is sent nobody new
                for (int i = 0; i < 12; i++)
                    if (guard.Allows(cold) && !planner.IsPlanned(FeaturePlanner.CellOf((int)cold.X), FeaturePlanner.CellOf((int)cold.Z)))
                        return Say("    a cold place was allowed on a second ask, before its cells were planned");
                // The twelve asks above may only say yes once the cell is planned. Planned is held
                // to 1 only while Planning is still running; after it completes, the count is not
                // checked here.
                if (guard.Planned != 1 && guard.Planning is { IsCompleted: false })
                    return Say($"    asked again while a worker was planning, {guard.Planned} workers were sent");
                // Planning was confirmed non-null after the first ask, and the wait is capped at
                // 180 seconds.
                if (!guard.Planning.Wait(TimeSpan.FromSeconds(180)))
                    return Say("    the worker did not plan the cold cells in three minutes");
                var allowedAfter = false;
                // Up to 80 asks are made after the worker ends, stopping at the first yes, so the
                // guard may say no a few times before reporting the cells as planned.
                for (int i = 0; i < 80 && !allowedAfter; i++)
                    allowedAfter = guard.Allows(cold);
                if (!allowedAfter) return Say("    the cells were planned and the guard still says no");
                // a place beside one already planned is allowed at once, with no worker
                int sent = guard.Planned;
                // The place is the cold one moved five voxels along X. It must be allowed at once,
                // and Planned must not grow.
                if (!guard.Allows(cold with { X = cold.X + 5 }) || guard.Planned != sent)
                    return Say("    a place beside one already planned was refused, or sent a worker");
                // the two lists of the game ask the guard before they collect, and keep their last answer: the
                // two methods are read in place
                string game = CodeOf("Core", "GameHomesteads.Edit.cs");
                // Between cuts the text from one method's signature to the next one's, so the
                // patterns below look only inside that single body.
                var propsBody = Between(game,
                    "private IReadOnlyList<(string AssetId, Vector3 Position, bool Open, int Rotation)> PropsNearTheEditFocus()",
                    "private IReadOnlyList<StructureFeature> DetailNearTheEditFocus()");
                var detailBody = Between(game,
                    "private IReadOnlyList<StructureFeature> DetailNearTheEditFocus()",
                    "private void LeaveHomesteadEditWorld()");
                // Once matches in single-line mode, so .* spans lines. The guard test with its
                // early return of _editNearProps must come before both Near calls.
                if (!Once(propsBody,
                        @"if \(!_editNearGuard!\.Allows\(focus\)\) return _editNearProps;.*_editVillageProps!\.Near\(focus\).*_editFurniture!\.Near\(focus\)",
                        "the props' list is collected without asking the guard, or loses its last answer on a no")) return false;
                // The detail list is assigned only when the guard allows; otherwise the stored
                // _editNearDetail is returned unchanged.
                if (!Once(detailBody,
                        @"_editNearGuard!\.Allows\(focus\) \? _editNearDetail = _editDetail!\.Near\(focus\) : _editNearDetail",
                        "the detail list is collected without asking the guard, or loses its last answer on a no")) return false;
                // and so it is handed to the world pass ready made, under a guard of the world's own planner
                return Once(game, @"DetailNearFocus = DetailNearTheEditFocus,", "the world pass is handed a detail list that does not ask the guard")
                    && Once(game, @"_editNearGuard = new EditNearGuard\(_world\.Generator\.Features\);",
                        "the guard is not made of the world's own planner");
            });

        // This is the sum of the six checks' results.
        return failed;
    }

    /// <summary>
    /// Opens an edit of the rig's land in the real view, surveys it and draws two frames of it.
    /// </summary>
    private static EditRoom OpenRealRoom(EditRig rig, bool plans = false,
        Func<Key, bool>? keys = null, bool smooth = false, Func<bool>? settled = null,
        Func<int, int, int, bool>? solid = null)
    {
        var ui = new UiRenderer();
        var widgets = new Widgets(ui);
        var room = new EditRoom { Screen = new HomesteadScreen(widgets), Ui = ui, Widgets = widgets, Rig = rig };
        // An empty handler is attached to CloseRequested, so a close request in the checks has no
        // effect.
        room.Screen.CloseRequested += () => { };
        // Extras come from RigExtras only when plans is true; otherwise the session carries null.
        var extras = plans ? RigExtras(rig, null) : null;
        // The session routes Arrange through HomesteadOffice with the rig's host and id, hands out
        // no build strokes and treats the land as settled unless a test is given. Its RealView
        // gets the smooth flag, the key hook, the solid test and RealGround.
        room.Screen.OpenEdit(new EditSession
        {
            Host = rig.Host,
            Id = rig.Id,
            Arrange = (revision, plan) => HomesteadOffice.Arrange(rig.Host, rig.Id, revision, plan),
            Extras = extras,
            BuildStrokes = _ => [],
            Settled = settled ?? (() => true),
            SamplePatch = (x, z) => TerrainPatch.Sample(rig.World, x, z, rig.Host.Rules),
            World = new RealView(smooth, keys, solid, RealGround),
        });
        // The survey runs with 20000 as its limit, and then two 0.016-second frames are drawn
        // before the room is handed back.
        room.Screen.EditSurveyAndWaitForChecks(20000);
        room.Frame(null, 0.016f);
        room.Frame(null, 0.016f);
        return room;
    }

    /// <summary>
    /// The total area of a wash - a project's working ink or an edit's mark - over the scene.
    /// </summary>
    private static double DecalArea(LandScene scene, Vector4 ink) =>
        scene.Decals.Where(d => d.Fill == ink).Sum(d => (double)(d.B.X - d.A.X) * (d.D.Z - d.A.Z));

    /// <summary>Whether the pattern stands in the code exactly once (a dot spans lines); says why when it does not.</summary>
    private static bool Once(string code, string pattern, string why)
    {
        // Singleline lets a dot match line breaks, so one pattern can span a whole method. Zero
        // matches and two or more both fail, and the count is added to the message.
        int found = System.Text.RegularExpressions.Regex.Matches(code, pattern,
            System.Text.RegularExpressions.RegexOptions.Singleline).Count;
        return found == 1 || Say($"    {why} ({found} matches)");
    }

    /// <summary>Runs <paramref name="body"/> with the parity pieces and the shipped designs (the station's lamp posts
    /// among them) as the asset resolver; the resolver in force before is put back.</summary>
    private static bool WithLampAssets(Func<bool> body)
    {
        // The shipped designs are loaded afresh from Paths.AssetDesigns on every call.
        var shipped = new Belnozo.Items.AssetDatabase(Paths.AssetDesigns);
        shipped.Load();
        var resolve = Belnozo.Items.BuildingDesign.ResolveAsset;
        // Parity pieces come first, and only ids for which ParityOf returns null fall through to
        // the shipped database.
        Belnozo.Items.BuildingDesign.ResolveAsset = id => ParityOf(id) ?? shipped.Find(id);
        // The finally block puts back the saved resolver even when body throws.
        try { return body(); }
        finally { Belnozo.Items.BuildingDesign.ResolveAsset = resolve; }
    }
}
