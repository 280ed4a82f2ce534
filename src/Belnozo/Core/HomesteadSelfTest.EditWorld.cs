/*
 * Checks the homestead edit in two ways: by reading the game's own source files as text, and by
 * driving a real WorldLandView over rolling hills. The wiring checks pin literal lines, regex
 * shapes, orderings and file counts, so the desk, the land office, the screen routing and the
 * shared POI pieces cannot drift apart unnoticed. The world checks use seeded random looks and
 * compare the view against the game's Camera, its own unprojection, the ground clearance, the
 * easing and the clipping. RealGround, RealSurface and SeenFrom give those checks the ground and
 * the line of sight. Each EditCheck pairs a title with a bool lambda whose failures report through
 * Say, and the int results are summed.
 */
using System.Numerics;

using Belnozo.Audio;
using Belnozo.Rendering;
using Belnozo.World;

using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.Windowing;

namespace Belnozo.Core;

/// <summary>The land's own stance in a whole world (package RE, six
/// corrections): the land camera measured against the GAME's camera rather
/// than against a matched one - a world point lands where the camera both
/// draw through put it for 400 random looks; a pointer is a ray and a ray
/// meets the ground under it - on rolling hills a screen point turns back
/// into the very column the eye is looking at for 800 random looks, and no
/// pointer is turned into a place the eye cannot see; the camera never goes
/// below that same ground - 3,000 looks of turn, tilt, zoom and place, over
/// hills of up to 25 voxels, and a camera already clear of the ground is
/// left exactly as it was asked; the camera eases and its presets are two
/// looks - asked for a zoom it closes the gap smoothly (never past it, never
/// at once) and TOP is straight down where the perspective's other corner is
/// not; a camera that has settled moves nothing (the version does not move,
/// so nothing cached on it is made again); behind the eye is nowhere - a
/// point behind the eye projects to NaN and is cut from a segment the window
/// holds, from a polygon and from a ray; what crosses the window's edge is
/// cut to it.</summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Every check here matches source text rather than running the game, so the whitespace and
    /// spelling of a pinned line matter as much as its meaning.
    /// </summary>
    private static int EditWiring()
    {
        return 0 +
               EditCheck("EDIT THIS LAND IS WIRED IN THE GAME (HR21, HR34, HR36, HR30): the Property Desk's EditRequested opens the edit - refused while the online land office is shut (the server's edit is O2's), in a fight, and away from the land's own desk - after the desk's bench session is closed, with the engine's plan resolver and the hold at BUILDING...; DONE settles through the office on the game's own host over the strokes the edit surveyed and that resolver (the owner seen at the desk when the edit opened) and lays the filed record as the engine does (planned on a worker, saved when no screen is up) - never a SetLayer or a Regenerate of its own; a wound is put to the edit before the claim popup's close, so the popup shuts and the edit stays", static () =>
               {
                   // Read supplies whole files as text; the slices taken below narrow later
                   // matches to one method each.
                   string game     = Read("Core", "GameHomesteads.Edit.cs");
                   string claim    = Read("Core", "GameHomesteads.Claim.cs");
                   // Slicing from the method header to the next doc summary means a regex below
                   // only passes if its shape appears inside OpenHomesteadEdit itself, not
                   // elsewhere in the file.
                   string open     = Between(game, "private void OpenHomesteadEdit(string id)", "/// <summary>The public strokes near a homestead's land");
                   // The slice ends at the first newline followed by a brace in column zero, which
                   // is the first unindented closing brace after ArrangeNow's header.
                   string arrange  = Between(game, "private HomesteadOffice.ArrangeResult ArrangeNow(", "\n}");
                   // Each pair is a literal line and the message that reports its absence; the
                   // block returns at the first group that fails.
                   if (!Pins(game, new (string, string)[]
                   {
                       ("_properties.EditRequested += OpenHomesteadEdit;", "the Property Desk's EDIT THIS LAND is not heard"),
                       ("if (ScriptedFightOn || _player.FightHolds)", "the edit is not refused in a fight"),
                       ("if (!HomesteadOffice.AtOwnDesk(record, _player.Position))", "the edit is not refused away from the land's own desk"),
                       ("Settled = () => _homesteadLaying.Count == 0 && !_homesteadGroundWait,", "the session does not hold the screen at BUILDING... until the ground is made"),
                       ("_homesteadLaying.Enqueue(PrepareHomestead(result.Record!));", "the filed record is not planned on a worker to be laid"),
                       ("_homesteadSaveDue = true;", "the land is not saved after an edit")
                   }))
                   {
                       return false;
                   }
                   // The pattern accepts any condition that starts with Online, but inside the
                   // braces it allows only a single Told call followed by return, so any other
                   // statement there fails the match.
                   if (!Matches(open, @"if \(Online[^)]*\)\s*\{\s*Told\([^;]*\);\s*return;\s*\}", "the edit is not refused (told, then returned) while the online land office is shut"))
                   {
                       return false;
                   }
                   // This slice comes through CodeOf rather than Read and ends at SolidAt. The
                   // regex allows only whitespace between CloseScreen, OpenEdit and OpenScreen, so
                   // the three calls must stay adjacent and in that order.
                   if (!Matches(Between(CodeOf("Core", "GameHomesteads.Edit.cs"), "private void OpenHomesteadEdit(string id)", "private bool SolidAt("),
                                @"CloseScreen\(\);\s*_homestead\.OpenEdit\(session[^;]*\);\s*OpenScreen\(Screen\.Homestead\);",
                                "the desk's session is not closed, the land screen opened in EDIT mode and then SHOWN with OpenScreen(Screen.Homestead): EDIT THIS LAND would close the desk and open nothing"))
                   {
                       return false;
                   }
                   // The lazy .*? lets other initialisers sit between new EditSession and its
                   // Extras, but Plans must appear inside the PlacementExtras braces, because
                   // [^}]* cannot cross a closing brace.
                   if (!Matches(open, @"new EditSession\s*\{.*?Extras = new HomesteadOffice\.PlacementExtras\s*\{[^}]*Plans = ResolverForHomesteads\(\)", "the session's extras do not carry the engine's plan resolver (the ghost would judge a drafted plan the engine can stand as unknown)"))
                   {
                       return false;
                   }
                   // The three regexes on the arrange slice each require their field inside the
                   // same PlacementExtras initialiser that follows the Arrange call's arguments.
                   if (!Matches(arrange, @"HomesteadOffice\.Arrange\(HomesteadHostNow, id, baseRevision, plan, new HomesteadOffice\.PlacementExtras\s*\{[^}]*Strokes = strokes", "DONE does not settle through the office on the game's host over the surveyed strokes"))
                   {
                       return false;
                   }
                   if (!Matches(arrange, @"PlacementExtras\s*\{[^}]*Plans = ResolverForHomesteads\(\)", "DONE does not judge plans with the engine's resolver"))
                   {
                       return false;
                   }
                   if (!Matches(arrange, @"PlacementExtras\s*\{[^}]*DeskChecked = true", "DONE does not say the owner was seen at the desk when the edit was opened (a knock-back would strand the work)"))
                   {
                       return false;
                   }
                   // This scans the whole Edit file, not just the opening slice, so even a helper
                   // there that calls SetLayer or Regenerate fails the check.
                   if (game.Contains("SetLayer(", StringComparison.Ordinal) || game.Contains("Regenerate(", StringComparison.Ordinal))
                   {
                       return Say("    the edit lays the world itself - the engine's PrepareHomestead / ApplyHomestead is the one door (the union-rect trap)");
                   }
                   // The pinned text is also a prefix of a bare partial declaration, so
                   // GameHomesteads.cs is left out of the count. Only the implementing files among
                   // GameHomesteads*.cs in Core are counted.
                   int wired = Directory.EnumerateFiles(Path.Combine(SourceRoot(), "Core"), "GameHomesteads*.cs")
                                        .Count(path => File.ReadAllText(path).Contains("partial void WireHomesteadEdit()", StringComparison.Ordinal) &&
                                                       !path.EndsWith("GameHomesteads.cs", StringComparison.Ordinal));
                   // Zero means the edit is never wired, and two or more would not compile as one
                   // partial implementation; either way the count is reported.
                   if (wired != 1)
                   {
                       return Say($"    {wired} files implement WireHomesteadEdit");
                   }
                   // The hurt handler is sliced from its subscription to the land card assignment,
                   // so the pins and the order below are judged only inside it.
                   string hurt = Between(claim, "_player.Hurt += _ =>", "_hud.LandCard = _landCard;");
                   // Both lines must exist, and the edit's wound test must come before the screen
                   // close; if the order were reversed, the close would end the edit before the
                   // edit could absorb the wound.
                   return Pins(hurt, new (string, string)[]
                          {
                              ("&& _homestead.WoundedInEdit()) return;", "a wound is not put to the edit before it can close the screen"),
                              ("if (_screen == Screen.Homestead && _homestead.IsOpen) CloseScreen();", "the CLAIM popup no longer shuts on a wound")
                          }) &&
                          Ordered(hurt, "_homestead.WoundedInEdit()", "CloseScreen();", "the wound closes the screen before the edit is asked");
               }) +
               EditCheck("THE SMALL SEAMS THE CLAIM SLICE LEFT (the handoff's list, section 7): the held-item panel draws the deed with the deed's own icon, the HUD's badge loop hands NpcBadges.For the land switch (!Online || OnlineOpen), and Game.TryAttack reads PoleInHand || DeedInHand - a land deed in the hand is a hand no blow comes of, whoever asks", static () =>
               {
                   string game    = Read("Core", "Game.cs");
                   string hud     = Read("Core", "Hud.cs");
                   string claim   = Read("Core", "GameHomesteads.Claim.cs");
                   string combat  = Read("Core", "GameCombat.cs");
                   // The && chain stops at the first failing Pins. The Icon.Journal test in the
                   // middle fails silently, with no message of its own, if that icon name appears
                   // anywhere in Hud.cs.
                   return Pins(game, new (string, string)[]
                          {
                              ("PlayerCombat.Attack(_player, CombatAimNow(default), PoleInHand || DeedInHand);", "TryAttack does not know a deed in the hand")
                          }) &&
                          Pins(hud, new (string, string)[]
                          {
                              ("deed ? Icon.Deed : Icon.Weapon", "the held deed does not wear the deed's icon"),
                              ("NpcBadges.For(villager.Type, villager.TypeId, LandOpen)", "the badge loop ignores the land switch")
                          }) &&
                          !hud.Contains("Icon.Journal", StringComparison.Ordinal) &&
                          Pins(claim, new (string, string)[]
                          {
                              ("_hud.LandOpen = !Online || HomesteadBook.Current.OnlineOpen;", "the HUD's land switch is not set from the online switch")
                          }) &&
                          Pins(combat, new (string, string)[]
                          {
                              ("Pole: PoleInHand || DeedInHand,", "the combat hands do not know a deed in the hand")
                          });
               }) +
               EditCheck("THE POI BENCH'S PIECES WERE MOVED, NOT COPIED (HR15): the ghost voxel cache, the building emitter, the prop model emitter, the castle wall preview, the box and the facet emission live in Core/PoiPieces.cs and nowhere in the bench; the bench draws through them; the edit's own files call the shared pieces and hold no emitter of their own", static () =>
               {
                   string bench = Read("Core", "PoiForgeScreen3D.cs");
                   string pieces = Read("Core", "PoiPieces.cs");
                   string homestead = Read("Core", "HomesteadScreen.Edit.cs");
                   string tools = Read("Core", "HomesteadScreen.Tools.Prop.cs");
                   // These tokens are the moved pieces' own declarations and the expressions only
                   // such an emitter would write; any of them still in the bench counts as a copy
                   // left behind.
                   var forks = new[]
                   {
                       "GhostVoxels(", "private int AddVoxels(", "private void AddVoxelCell(",
                       "UnrotateNormal(", "private void AddFacingMark(", "private void AddMassing(",
                       "new VillageBuildingImport.PrefabVolume", "VillageWall.Runs(",
                       "DungeonFeature.PropScale", "_facets.Sort(", "private static bool InQuad",
                       "CellFaces =", "WallFill =", "GatewayFill ="
                   };
                   foreach (string source in forks)
                   {
                       if (bench.Contains(source, StringComparison.Ordinal))
                       {
                           return Say($"    the POI bench still holds a piece that moved out: {source}");
                       }
                   }
                   // The shared file must declare every piece as internal, since the bench and the
                   // edit both call them from outside PoiPieces.
                   if (!Pins(pieces, new (string, string)[]
                   {
                       ("internal sealed class GhostCache", "the ghost voxel cache is not in PoiPieces"),
                       ("internal static int AddVoxels(", "the building emitter is not in PoiPieces"),
                       ("internal static int AddVoxelCell(", "the voxel faces are not in PoiPieces"),
                       ("internal static void AddFacingMark(", "the facing mark is not in PoiPieces"),
                       ("internal static void AddMassing(", "the massing is not in PoiPieces"),
                       ("internal static void AddPropModel(", "the prop model emitter is not in PoiPieces"),
                       ("internal static void AddCastleWall(", "the wall preview is not in PoiPieces"),
                       ("internal static void EmitFacets(", "the facet emission is not in PoiPieces"),
                       ("internal static void AddBox(", "the box is not in PoiPieces")
                   }))
                   {
                       return false;
                   }
                   // The bench's pinned calls include the exact argument lists, so renaming a
                   // local in the bench breaks these pins.
                   if (!Pins(bench, new (string, string)[]
                   {
                       ("PoiPieces.AddPropModel(this, assetId, cx, baseY, cz, rotation, alpha, rightClick);", "the bench does not draw a prop through the shared model"),
                       ("PoiPieces.AddCastleWall(this,", "the bench does not draw a wall through the shared preview"),
                       ("PoiPieces.AddBuilding(this, _ghost, structure, cx, cz, rotation, rightClick, detailed, baseY, coarse);", "the bench does not draw a building through the shared emitter"),
                       ("PoiPieces.EmitFacets(_w, _facets);", "the bench does not emit through the shared facets"),
                       ("PoiPieces.AddBox(this,", "the bench does not draw a box through the shared piece")
                   }))
                   {
                       return false;
                   }
                   // Both edit files are searched for face tables, shading, the voxel cell, an
                   // eight-corner stackalloc and the unrotation; finding any of them means the
                   // edit does its own geometry instead of calling PoiPieces.
                   foreach (string edit in new[] { homestead, tools })
                   {
                       foreach (string source in new[] { "CellFaces", "FaceShade(", "AddVoxelCell", "stackalloc Vector3[8]", "UnrotateNormal" })
                       {
                           if (edit.Contains(source, StringComparison.Ordinal))
                           {
                               return Say($"    the edit holds a copy of the shared pieces' arithmetic: {source}");
                           }
                       }
                   }
                   // The edit's two pins differ in the first argument they pass (Pieces for the
                   // prop tool and the desk, _w for the facets), matching the members each file
                   // draws through.
                   return Pins(tools, new (string, string)[]
                          {
                              ("PoiPieces.AddPropModel(Pieces,", "the edit does not draw a prop through the shared model")
                          }) &&
                          Pins(homestead, new (string, string)[]
                          {
                              ("PoiPieces.EmitFacets(_w, _facets, Clip);", "the edit does not emit through the shared facets"),
                              ("PoiPieces.AddPropModel(Pieces, asset,", "the desk is not drawn through the shared model")
                          });
               }) +
               EditCheck("THE EDIT IS ROUTED THROUGH THE LAND SCREEN (HR34, HR35): every input arm of HomesteadScreen has its edit line - the wheel, the keys with their modifiers, the press, the move, the release, the right press, the tick and the draw - and Open and Close reset and let go of the edit's state; the --homesteadshot flag's edit arm is the edit's picture", static () =>
               {
                   string screen = Read("Core", "HomesteadScreen.cs");
                   string shot = Read("Core", "HomesteadShot.cs");
                   // Several pins carry a literal newline and eight spaces of indentation, so
                   // reformatting HomesteadScreen.cs fails this check even if the routing is
                   // unchanged.
                   return Pins(screen, new (string, string)[]
                          {
                              ("if (EditLive) EditScroll(wheel);", "the wheel does not reach the edit"),
                              ("if (EditLive && _rename is null)\n        {\n            EditKey(key, ctrl, shift);\n            return;\n        }", "the keys (Escape = DONE, R, Ctrl-Z, the view's keys) do not reach the edit"),
                              ("else if (EditLive) EditDown(position);", "the press does not reach the edit"),
                              ("if (EditLive) EditMove(position);", "the move does not reach the edit"),
                              ("if (EditLive) EditUp(position);", "the release does not reach the edit"),
                              ("if (EditLive) EditRightDown(position);", "the right press (lift) does not reach the edit"),
                              ("if (EditLive) EditUpdate(dt);", "the tick does not reach the edit"),
                              ("if (EditLive)\n        {\n            DrawEdit(width, height);\n            return;\n        }", "the draw does not reach the edit"),
                              ("_edit = null;\n    }", "Open does not let go of the last edit"),
                              ("CloseClaim();\n        CloseEdit();", "Close does not discard the edit")
                          }) &&
                          Pins(shot, new (string, string)[]
                          {
                              ("if (what == \"edit\") return HomesteadEditShot.RunReal(args);", "the --homesteadshot edit arm is not the edit's picture (the real game's, package RE)"),
                              ("if (what == \"edit-patch\") return HomesteadEditShot.Run(args);", "the picture without a window (the patch) is gone from --homesteadshot")
                          });
               });
    }

    /// <summary>The ground under a position, exactly as a player at rest
    /// stands on it: the rolling hills.</summary>
    private static float RealGround(int x, int z)
    {
        (_, int top) = Hills(x, z, 1);
        // The first element of the Hills tuple is ignored. A column whose top voxel is 12 gives
        // ground 13, the upper face a player stands on.
        return top + 1f;
    }

    /// <summary>
    /// Floor rather than a cast matters for negatives: x = -0.5 must fall in column -1, while
    /// (int)(-0.5f) would give column 0.
    /// </summary>
    private static float RealSurface(float x, float z) =>
        RealGround((int)MathF.Floor(x), (int)MathF.Floor(z));

    /// <summary>
    /// With Smooth left false, every Turn, Zoomed and CentreOn takes effect at once. The field of
    /// view, aspect and 1920×1080 canvas match the Camera the first camera check builds, so the two
    /// can be compared pixel for pixel.
    /// </summary>
    private static WorldLandView NewRealView(bool smooth = false)
    {
        var view = new WorldLandView
        {
            Smooth = smooth,
            BaseDistance = 175f,
            FovDegrees = 70f,
            Aspect = 16f / 9f
        };
        view.Canvas(1920f, 1080f);
        // Framing into RealHole puts the land's target at that hole's middle rather than the
        // window's, which the first camera check relies on.
        view.Frame(RealHole);
        return view;
    }

    /// <summary>Is a point seen from an eye clear of the hills between them?
    /// (The same walk the wade uses.)</summary>
    private static bool SeenFrom(Vector3 eye, Vector3 point)
    {
        // The walk runs from the point toward the eye. If the two coincide the loop never runs and
        // the point counts as seen.
        Vector3 between = eye - point;
        float distance = between.Length();
        Vector3 along = between / distance;
        // Starting 0.04 past the point keeps the ground the point stands on from hiding it.
        float at = 0.04f;
        while (at < distance)
        {
            Vector3 sample = point + along * at;
            // The small tolerance keeps a sample lying exactly on a flat top from counting as
            // under the ground.
            if (sample.Y < RealSurface(sample.X, sample.Z) - 0.0001f) return false;
            // Steps grow with distance: 0.08 up to 12 units, 0.5 up to 100, then 1. A ray 150
            // units long takes about 150 + 176 + 50 samples.
            at += at < 12f ? 0.08f : at < 100f ? 0.5f : 1f;
        }
        return true;
    }

    private static int EditWorld()
    {
        // The three groups run in order and their results are summed; the pieces group is defined
        // elsewhere in this partial class.
        return 0 + EditWorldCamera() + EditWorldGround() + EditWorldPieces();
    }

    private static int EditWorldCamera()
    {
        return 0 +
               EditCheck("THE LAND CAMERA SPEAKS THE GAME'S CAMERA (package RE): for 400 random looks - any turn, any tilt, any zoom, a target anywhere, the world drawn into a hole off the window's middle - a world point lands where the GAME'S OWN Camera (the one the world pass is drawn through) puts it, within half a pixel (the game's own matrix is built from an eye and a point one unit on, which is as good as a float is at a thousand voxels out), and the target lands in the middle of the hole", static () =>
               {
                   // Each world check uses a fixed seed, so a failure reproduces the same looks
                   // when run again.
                   var random = new Random(11);
                   float worst = 0f;
                   float focus = 0f;
                   int projected = 0;
                   for (int looked = 0; looked < 400; looked++)
                   {
                       var view = NewRealView();
                       float across = random.Next(-400, 400);
                       float along = random.Next(-400, 400);
                       view.CentreOn(across, along, RealGround((int)across, (int)along));
                       // The yaw covers a full turn, and the tilt runs from 0.2 up to just short
                       // of 1.553, the same value TOP is later held to.
                       view.Turn((float)(random.NextDouble() * Math.Tau), 0.2f + (float)random.NextDouble() * (1.553f - 0.2f));
                       view.Zoomed(0.35f + (float)random.NextDouble() * 4f);
                       (Vector3 eye, float yawLook, float tilt) = view.GameCamera;
                       var camera = new Camera { Position = eye, Yaw = yawLook, Pitch = tilt, FovDegrees = 70f, AspectRatio = 16f / 9f };
                       Vector3 focusPoint = view.Focus;
                       // The test point lies within 40 units of the target across and along, and
                       // between 9 below and 21 above it.
                       Vector3 point = focusPoint + new Vector3((float)(random.NextDouble() - 0.5) * 80f,
                                                                (float)(random.NextDouble() - 0.3) * 30f,
                                                                (float)(random.NextDouble() - 0.5) * 80f);
                       Vector4 clip = Vector4.Transform(new Vector4(point, 1f), camera.ViewProjection);
                       // A clip W below 1 is behind or very near the eye, where dividing by W
                       // would blow up, so those points are skipped and not counted.
                       if (clip.W < 1f) continue;
                       // Clip space becomes pixels with y flipped: normalised (0, 0) maps to (960,
                       // 540), and +1 on y maps to the top row.
                       var reference = new Vector2((clip.X / clip.W * 0.5f + 0.5f) * 1920f,
                                                   (0.5f - clip.Y / clip.W * 0.5f) * 1080f);
                       Vector2 projection = view.Project(point);
                       projected++;
                       worst = MathF.Max(worst, Vector2.Distance(reference, projection));
                       // Besides agreeing with the Camera, the target must sit at RealHole's
                       // middle (left + width/2, top + height/2); both must hold at once for the
                       // same looks.
                       focus = MathF.Max(focus, Vector2.Distance(view.Project(focusPoint),
                                                                 new Vector2(RealHole.Item1 + RealHole.Item3 * 0.5f, RealHole.Item2 + RealHole.Item4 * 0.5f)));
                   }
                   // && binds tighter than ||, so Say runs only when a condition fails. More than
                   // 300 of the 400 looks must project, which caps the skipped points at 99.
                   return projected > 300 && worst < 0.5f && focus < 0.5f ||
                          Say($"    over {projected} looks the view and the game's camera differ by {worst:F3} pixels at worst; the target is {focus:F3} pixels from the hole's middle");
               }) +
               EditCheck("A POINTER IS A RAY AND A RAY MEETS THE REAL GROUND (package RE): on rolling hills, the screen point of a place on the ground that the eye can see is turned back into that very column - the land's own steps, not a patch's smooth mesh - for 800 random looks at every tilt, turn and zoom", static () =>
               {
                   var random = new Random(23);
                   int seen = 0;
                   int exact = 0;
                   string miss = "";
                   for (int looked = 0; looked < 800; looked++)
                   {
                       var view = NewRealView();
                       float across = random.Next(-300, 300);
                       float along = random.Next(-300, 300);
                       view.CentreOn(across, along, RealGround((int)across, (int)along));
                       view.Turn((float)(random.NextDouble() * Math.Tau), 0.2f + (float)random.NextDouble() * (1.553f - 0.2f));
                       view.Zoomed(0.5f + (float)random.NextDouble() * 2.5f);
                       // One Step with the real surface lets the view apply its ground rules
                       // before projecting, so the eye used is the one a player would get.
                       view.Step(0.016f, RealSurface);
                       // The probe column lies within 45 columns of the target, and the place is
                       // that column's centre at standing height.
                       int column = (int)across + random.Next(-45, 45);
                       int other = (int)along + random.Next(-45, 45);
                       var place = new Vector3(column + 0.5f, RealGround(column, other), other + 0.5f);
                       Vector2 at = view.Project(place);
                       // Places off the window or hidden behind hills are skipped: an unprojected
                       // pointer can only land on ground the eye can see.
                       if (!view.Holds(at) || !SeenFrom(view.Eye, place)) continue;
                       seen++;
                       if (!view.Unproject(at, RealSurface, out float hitX, out float hitZ))
                       {
                           return Say($"    a ray through the place ({column}, {other}), which the eye sees, met no ground");
                       }
                       // A hit counts only when its floored coordinates name the same column. A
                       // miss keeps the first example, with its tilt, for the failure message.
                       if ((int)MathF.Floor(hitX) == column && (int)MathF.Floor(hitZ) == other) exact++;
                       else if (miss.Length == 0) miss = $"({column}, {other}) came back as ({hitX:F2}, {hitZ:F2}) at tilt {view.Now.Item2:F2}";
                   }
                   // At least 99% of seen places must come back exactly: with 600 seen, 594 hits
                   // are needed.
                   return seen > 300 && exact >= seen * 0.99f ||
                          Say($"    of {seen} places the eye can see the very column came back {exact} times; the first miss: {miss}");
               }) +
               EditCheck("THE CAMERA NEVER GOES BELOW THE GROUND (package RE): 3,000 random turns, tilts, zooms and places - over hills of up to 25 voxels - leave the eye at least the clearance above the surface under it every time, and a camera already clear of the ground is left exactly as it was asked", static () =>
               {
                   var random = new Random(37);
                   // One view is reused across all 3,000 looks, so each look starts from the
                   // previous one's state.
                   var view = NewRealView();
                   int asked = 0;
                   int unchanged = 0;
                   for (int looked = 0; looked < 3000; looked++)
                   {
                       float across = random.Next(-500, 500);
                       float along = random.Next(-500, 500);
                       view.CentreOn(across, along, RealGround((int)across, (int)along));
                       float tilt = 0.2f + (float)random.NextDouble() * (1.553f - 0.2f);
                       view.Turn((float)(random.NextDouble() * Math.Tau), tilt);
                       view.Zoomed(0.2f + (float)random.NextDouble() * 3f);
                       view.Step(0.016f, RealSurface);
                       Vector3 eye = view.Eye;
                       float surface = RealSurface(eye.X, eye.Z);
                       // The eye must stay at least 3 units above the surface under it, with 0.01
                       // of slack for float error.
                       if (eye.Y < surface + 3f - 0.01f)
                       {
                           return Say($"    the eye is {eye.Y - surface:F2} above the ground at ({eye.X:F0}, {eye.Z:F0}) after asking for tilt {tilt:F2} at zoom {view.Zoom:F2}");
                       }
                       // A look counts as unchanged only when both the tilt and the target's
                       // height are what was asked. Any change to either counts toward asked, the
                       // looks the ground rule altered.
                       if (MathF.Abs(view.Now.Item2 - tilt) < 0.00001f && MathF.Abs(view.Target.Y - RealGround((int)across, (int)along)) < 0.0001f) unchanged++;
                       else asked++;
                   }
                   // Both kinds must occur often enough, or the clearance rule was never
                   // exercised, or it altered everything.
                   return unchanged > 300 && asked > 20 ||
                          Say($"    {unchanged} looks were left as asked and {asked} were made steeper - one of the two never happened, so the check proved nothing");
               }) +
               EditCheck("THE CAMERA EASES AND ITS PRESETS ARE TWO LOOKS (package RE): asked for a zoom it closes the gap smoothly - never past it, never at once - and settles on it; TOP is straight down and SIDE a perspective; a camera that has settled moves nothing (the version stands still, so nothing that is cached on it is made again); a camera that is not smooth goes at once", static () =>
               {
                   // This view is smooth, unlike NewRealView's default, and Snap settles it at
                   // once, so the first Step below starts from rest.
                   var view = new WorldLandView { Smooth = true, BaseDistance = 175f };
                   view.Canvas(1920f, 1080f);
                   view.Frame(RealHole);
                   view.CentreOn(0f, 0f, 100f);
                   view.Snap();
                   float start = view.Now.Item3;
                   // Zooming by 3 divides the base distance, so the goal is 175 / 3 ≈ 58.3.
                   float wanted = 175f / 3f;
                   view.Zoomed(3f);
                   view.Step(DeedFrame, null);
                   (_, _, float once) = view.Now;
                   // The first frame must move strictly between the start and the goal, which
                   // rules out both standing still and jumping straight there.
                   if (!(once < start) || !(once > wanted))
                   {
                       return Say($"    one frame took the distance from {start:F1} to {once:F1}, wanted {wanted:F1}: it must be eased, not held and not jumped");
                   }
                   float last = once;
                   for (int frame = 0; frame < 119; frame++)
                   {
                       view.Step(DeedFrame, null);
                       (_, _, float at) = view.Now;
                       // Every later frame may only move toward the goal, never back up (beyond
                       // 0.0001) and never past it (beyond 0.001).
                       if (at > last + 0.0001f || at < wanted - 0.001f) return Say($"    the distance went {last:F2} then {at:F2}: it overshot or turned back (wanted {wanted:F2})");
                       last = at;
                   }
                   // After 120 frames in all, the distance must be within 0.1 of the goal.
                   if (MathF.Abs(last - wanted) > 0.1f) return Say($"    two seconds on the distance is {last:F2}, wanted {wanted:F2}");
                   view.TopView();
                   for (int frame = 0; frame < 200; frame++) view.Step(DeedFrame, null);
                   // Now holds yaw, tilt and distance in that order. TOP must end at tilt 1.553;
                   // SIDE, below, at yaw 0.55 and tilt 0.8.
                   if (!view.IsTop || MathF.Abs(view.Now.Item2 - 1.553f) > 0.001f) return Say("    TOP did not look straight down");
                   view.PerspectiveView();
                   for (int frame = 0; frame < 200; frame++) view.Step(DeedFrame, null);
                   if (view.IsTop || MathF.Abs(view.Now.Item2 - 0.8f) > 0.001f || MathF.Abs(view.Now.Item1 - 0.55f) > 0.001f)
                   {
                       return Say("    SIDE did not look across the land");
                   }
                   // Version is a counter that caches key on; ten more frames at rest must leave
                   // it where it is.
                   int moved = view.Version;
                   for (int frame = 0; frame < 10; frame++) view.Step(DeedFrame, null);
                   if (view.Version != moved)
                   {
                       return Say("    a camera at rest moved the version: whatever is cached on it would be made again every frame");
                   }
                   // A view that is not smooth applies each call at once: zoom 2 gives distance
                   // 87.5. CentreOn(10, 20, 30) puts the target at (10, 30, 20), since its third
                   // argument is the height.
                   var at1 = NewRealView();
                   at1.Turn(1.2f, 0.7f);
                   at1.Zoomed(2f);
                   at1.CentreOn(10f, 20f, 30f);
                   (float, float, float) set = at1.Now;
                   // Exact float equality is fair here, because nothing was eased.
                   return set == (1.2f, 0.7f, 175f / 2f) && at1.Target == new Vector3(10f, 30f, 20f) ||
                          Say("    a camera that is not smooth did not go at once");
               }) +
               EditCheck("BEHIND THE EYE IS NOWHERE, AND WHAT STRADDLES THE WINDOW IS CUT TO IT (package RE): a point behind the eye projects to NaN, which no window holds, no segment or polygon survives and no ray is cast from; a segment half out of the window is cut at its edge, a polygon with a corner behind the eye is dropped whole", static () =>
               {
                   var view = NewRealView();
                   view.CentreOn(100f, 100f, 100f);
                   view.Turn(0.3f, 1f);
                   view.Zoomed(1f);
                   // Stepping 5 units back along the look direction places the point behind the
                   // eye.
                   Vector2 behind = view.Project(view.Eye - view.Look * 5f);
                   Vector2 inside = view.Project(view.Focus);
                   if (!float.IsNaN(behind.X) || !float.IsNaN(behind.Y) || view.Holds(behind))
                   {
                       return Say($"    a point behind the eye projects to {behind}, and the window holds it: {view.Holds(behind)}");
                   }
                   if (!view.Holds(inside)) return Say("    the target is not in the window");
                   Vector2 from = behind, to = inside;
                   // Clip changes its endpoints through ref, which is why copies are passed, and
                   // it returns false when nothing of the segment survives.
                   if (view.Clip(ref from, ref to))
                   {
                       return Say("    a segment from behind the eye survived the cut");
                   }
                   // A single NaN corner must drop the whole polygon; no partial shape is kept.
                   if (view.ClipPolygon([behind, inside, inside + new Vector2(30f, 0f)]).Count != 0)
                   {
                       return Say("    a polygon with a corner behind the eye survived the cut");
                   }
                   if (view.Unproject(behind, RealSurface, out _, out _))
                   {
                       return Say("    a ray was cast from NaN");
                   }
                   var crossA = inside;
                   // This endpoint lies 300 pixels left of the hole at the target's height, so the
                   // cut must land exactly on the hole's left edge with y unchanged.
                   var crossB = new Vector2(RealHole.Item1 - 300f, inside.Y);
                   if (!view.Clip(ref crossA, ref crossB) || MathF.Abs(crossB.X - RealHole.Item1) > 0.001f || MathF.Abs(crossB.Y - inside.Y) > 0.001f)
                   {
                       return Say($"    a segment leaving by the left was cut to ({crossB.X:F2}, {crossB.Y:F2}), the window's edge is at {RealHole.Item1}");
                   }
                   // This square overhangs the hole's top-left corner by StanceFloor on both axes.
                   // After clipping it must keep at least four corners, none left of or above the
                   // hole.
                   List<Vector2> held = view.ClipPolygon([
                       new Vector2(RealHole.Item1 - StanceFloor, RealHole.Item2 - StanceFloor),
                       new Vector2(RealHole.Item1 + 100f, RealHole.Item2 - StanceFloor),
                       new Vector2(RealHole.Item1 + 100f, RealHole.Item2 + 100f),
                       new Vector2(RealHole.Item1 - StanceFloor, RealHole.Item2 + 100f)
                   ]);
                   return held.Count >= 4 && held.All(p => p.X >= RealHole.Item1 - 0.001f && p.Y >= RealHole.Item2 - 0.001f) ||
                          Say("    a polygon over the window's corner was not cut to the window");
               });
    }

    private static int EditWorldGround()
    {
        // Both ground checks delegate to CheckLandGround and ChecksTerrainWash; the titles state
        // what those methods are held to.
        return 0 +
               EditCheck("THE GROUND UNDER THE EDIT IS THE WORLD'S OWN (package RE): before the survey a column is the landform's height plus the surface above it; once the survey has planned the land it is the SHAPED ground (what a feature raised) inside the window and the landform's outside it; the version moves when the ground may have changed, so a wash laid on it is made again, and no height of the cheap kind outlives the exact one", () =>
                   CheckLandGround()) +
               EditCheck("WASHES LAID ON THE GROUND FOLLOW ITS STEPS (package RE): over land that steps, a wash is a row of quads each at the height of the columns under it (a little above the top, never below), equal heights joined into one quad; the same wash asked again every frame is made once and the same; the wash over a vast land is made of coarser blocks that are never below the highest column under them, and the frame's washes never pass the batch's budget", () =>
                   ChecksTerrainWash());
    }
}
