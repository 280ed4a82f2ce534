/*
 * Self-test checks for two-sided armour (leggings and boots), each returning false after printing
 * a reason, or true. They cover moving old blueprints onto the separate left and right legs,
 * clicking inside faces on the bench view, splitting worn pieces between body and legs, letting a
 * shirt's block win over a trouser block at the same spot, and the armorer's job pattern. Several
 * checks share one rule: a block at x 0 or below belongs on the left leg, and anything further
 * right belongs on the right leg.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.Items;
namespace Belnozo.Core;
public static partial class PhysicsSelfTest
{
/// <summary>
/// Runs every item file on disk through two routes: the blueprint's own Migrate, and loading into
/// an ArmourForgeDesign. Both must give the same block count and the same material tally, and every
/// block must sit on the leg its x chooses. Files that fail to parse, have no forge blueprint, have
/// no cells, are not a two-sided kind or already have canvas version 3 or above are skipped.
/// </summary>
private static bool OldLegPiecesMigrateOntoLegs()
{
var options = new JsonSerializerOptions
{
PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
Converters = { new JsonStringEnumConverter() }
};
var pieces = 0;
var blocks = 0;
var centre = 0;
var unsupported = 0;
// Ordinal ordering makes the order of files, and so which failure is reported first, the same on
// every machine.
foreach (var file in Directory.EnumerateFiles(Paths.Items, "*.json")
.OrderBy(f => f, StringComparer.Ordinal))
{
ItemDefinition item;
try
{
item = JsonSerializer.Deserialize<ItemDefinition>(File.ReadAllText(file), options);
}
catch (JsonException)
{
continue;
}
var blueprint = item?.ArmourForge;
if (blueprint is null)
{
continue;
}
var cells = blueprint.Cells;
if (cells is null || cells.Count == 0
|| !ArmourForgeDesign.IsTwoSidedKind(blueprint.Kind)
|| blueprint.CanvasVersion >= 3)
{
continue;
}
var name = Path.GetFileName(file);
// Each route gets its own clone, so Migrate changing the blueprint in place cannot affect the
// design built alongside it.
var migrated = blueprint.Clone();
var design = new ArmourForgeDesign(blueprint.Clone());
migrated.Migrate();
// Counts distinct positions, so duplicate cells at one spot in the migrated list count once, as
// they would on the legs.
var drawn = migrated.Cells.Select(c => (c.X, c.Y, c.Z)).Distinct().Count();
if (design.BlockCount() != drawn)
{
Console.WriteLine($"    {name}: {drawn} blocks drawn, {design.BlockCount()} on the legs");
return false;
}
// When one position is listed more than once, the last cell's material is taken, which is what the
// design is expected to keep.
if (MaterialTally(migrated.Cells.GroupBy(c => (c.X, c.Y, c.Z))
.Select(g => g.Last().Material))
!= MaterialTally(design.FilledCells().Select(c => c.Item4)))
{
Console.WriteLine("    " + name + ": the materials changed on the way across");
return false;
}
foreach (var cell in design.SidedCells())
{
var side = cell.Item1;
var x = cell.Item2;
// For example, a block at x 0 must be on the left leg and a block at x 1 on the right.
var expected = x <= 0 ? ArmourSide.Left : ArmourSide.Right;
if (side != expected)
{
Console.WriteLine($"    {name}: a block at x {x} rides the {side} leg");
return false;
}
}
// Only blocks that the single box held are checked for support on their own leg, so being moved
// onto a leg may not leave a once-supported block loose.
var heldBefore = HeldInOneBox(design);
var loose = design.SidedCells()
.Where(c => heldBefore.Contains((c.Item2, c.Item3, c.Item4)))
.Where(c => !HeldOnItsLeg(design, c.Item1, c.Item2, c.Item3, c.Item4))
.ToList();
if (loose.Count > 0)
{
Console.WriteLine($"    {name}: {loose.Count} block(s) held under the one box are " +
$"loose on their leg, the first at ({loose[0].Item2}, {loose[0].Item3}, {loose[0].Item4})");
return false;
}
pieces++;
blocks += design.BlockCount();
centre += design.FilledCells().Count(c => c.Item1 == 0);
// An unsupported piece is counted and printed but does not fail the check.
if (!design.IsFullySupported())
{
unsupported++;
Console.WriteLine("    " + name + " has blocks nothing held under the one box either");
}
}
// Too few qualifying pieces on disk fails the check, because a pass over a handful of files says
// little.
if (pieces < FlaxBlockSize)
{
Console.WriteLine($"    only {pieces} old leggings and boots found on disk, so this proves little");
return false;
}
Console.WriteLine($"    {pieces} pieces, {blocks} blocks, all of them on a leg; {centre} centre-column " +
$"blocks now worn on the left leg; {unsupported} piece(s) with a block its own leg does not hold");
return true;
}
/// <summary>
/// For each kind, side and layer 0 to 3, builds a row of leather blocks inward from x 0 up to that
/// layer. It then turns the bench view step by step until the face that would take the next block
/// is the top target, and a click there places exactly one iron block on that face.
/// </summary>
private static bool InsideFacesClickableAtBenchTilt()
{
var panel = (200f, 120f, 1100f, 800f);
var renderer = new UiRenderer();
var widgets = new Widgets(renderer);
var view = new ArmourShellView(widgets);
// Turns are tried smallest first, so the turn that gets recorded is the smallest that works.
var turns = new[] { 0.3f, 0.5f, 0.7f, 0.9f, 1.1f, 1.3f, 1.6f, 2f, 2.4f, 2.8f };
var seen = 0;
var widest = 0f;
foreach (var kind in new[] { ArmourPieceKind.Legs, ArmourPieceKind.Boots })
{
foreach (var side in new[] { ArmourSide.Left, ArmourSide.Right })
{
for (var layer = 0; layer < 4; layer++)
{
var design = new ArmourForgeDesign(kind);
var body = design.BodyOf(side);
var midY = (body.Item3 + body.Item4) / 2;
var midZ = (body.Item5 + body.Item6) / 2;
// Inward is toward the other leg: +x for the left leg and -x for the right.
var inward = side == ArmourSide.Left ? 1 : -1;
var faceX = inward * layer;
// The probe point is half a unit inward from behindX, on the face of the block behind the target
// cell. For example, left leg layer 2 places blocks at x 0 and 1, so faceX is 2, behindX is 1 and
// the point is at x 1.5. For layer 0 there is no block yet, so a bound of the body box stands in
// for behindX.
var behindX = layer == 0
? (side == ArmourSide.Left ? body.Item2 : body.Item1)
: inward * (layer - 1);
for (var x = 0; x < layer; x++)
{
if (!design.TryPlace(side, inward * x, midY, midZ, ForgeMaterial.Leather))
{
return false;
}
}
if (!design.CanPlace(side, faceX, midY, midZ))
{
Console.WriteLine($"    the {side} {kind}'s layer {layer + 1} inside face at ({faceX}, {midY}, {midZ}) is not buildable");
return false;
}
var blueprint = design.ToBlueprint();
float? turned = null;
foreach (var turn in turns)
{
// Each turn gets a fresh design from the blueprint, so a click that landed in the wrong place on
// an earlier turn does not carry over.
var probe = new ArmourForgeDesign(blueprint.Clone());
view.TurnForChecks(-inward * turn, 0.3f);
renderer.Begin(TalkWidth, TalkHeight);
widgets.BeginFrame(new Vector2(-1f, -1f));
view.Draw(probe, ForgeMaterial.Iron, panel, () => { }, () => { }, true);
var at = view.ScreenOfForChecks(side, new Vector3(behindX + inward * 0.5f, midY, midZ));
if (view.TopTargetForChecks(at) == (side, faceX, midY, midZ))
{
widgets.Click(at, false);
// The click must have placed iron exactly at the face cell, and only that one block added to the
// layer's leather row.
if (probe.At(side, faceX, midY, midZ).GetValueOrDefault() == ForgeMaterial.Iron
&& probe.BlockCount() == layer + 1)
{
turned = -inward * turn;
break;
}
}
}
if (!turned.HasValue)
{
Console.WriteLine($"    turning the bench at its own tilt never shows the face that builds the {side} {kind}'s " +
$"layer {layer + 1} inside block at ({faceX}, {midY}, {midZ}) for a click to reach");
return false;
}
seen++;
widest = MathF.Max(widest, MathF.Abs(turned.Value));
}
}
}
Console.WriteLine($"    {seen} inside faces seen and clicked - both legs, both feet, all four layers - " +
$"at the bench's own tilt, turned {widest:F1} rad at most");
return true;
}
/// <summary>
/// Checks that WornArmour.Deal puts helmet blocks on the body and each leg's blocks on that leg,
/// and that an old single-canvas plate is split by x.
/// </summary>
private static bool WornLegsDealtToBothLegs()
{
var legs = new ArmourForgeDesign(ArmourPieceKind.Legs);
legs.TryPlace(ArmourSide.Left, 0, 3, 2, ForgeMaterial.Iron);
legs.TryPlace(ArmourSide.Left, 1, 3, 2, ForgeMaterial.Iron);
legs.TryPlace(ArmourSide.Right, 0, 3, 2, ForgeMaterial.Leather);
var helmet = new ArmourForgeDesign(ArmourPieceKind.Helmet);
helmet.TryPlace(0, helmet.LayerBox(0).Item4, 0, ForgeMaterial.Iron);
var (body, left, right) = WornArmour.Deal([
(EquipSlot.Legs, legs.ToBlueprint()),
(EquipSlot.Head, helmet.ToBlueprint())
]);
// Expected counts: the helmet's single block on the body, left-leg blocks at x 0 and 1, and the
// one right-leg block at x 0.
if (body.Count != 1 || left.Count != 2 || right.Count != 1)
{
Console.WriteLine($"    dealt {body.Count} to the body, {left.Count} to the left leg and {right.Count} to " +
"the right - not 1, 2 and 1");
return false;
}
if (!left.Any(c => c.Item1 == 1) || right.Any(c => c.Item1 == 1))
{
return false;
}
if (!left.Any(c => c.Item1 == 0) || !right.Any(c => c.Item1 == 0))
{
return false;
}
// Old plate with blocks at x -2, 0 and 2: by the x rule, -2 and 0 go left and 2 goes right, giving
// 2 and 1.
var old = new ArmourBlueprint
{
Kind = ArmourPieceKind.Legs,
CanvasVersion = 2,
Cells =
[
new ArmourCellData { X = -2, Y = 3, Z = 3, Material = ForgeMaterial.Leather },
new ArmourCellData { X = 0, Y = 3, Z = 3, Material = ForgeMaterial.Leather },
new ArmourCellData { X = 2, Y = 3, Z = 3, Material = ForgeMaterial.Leather }
]
};
var (_, oldLeft, oldRight) = WornArmour.Deal([(EquipSlot.Legs, old)]);
if (oldLeft.Count != 2 || oldRight.Count != 1 || !oldLeft.Any(c => c.Item1 == 0))
{
Console.WriteLine($"    an old three-block plate was worn as {oldLeft.Count} on the left and {oldRight.Count} on the right");
return false;
}
return true;
}
/// <summary>
/// Builds a shirt and trousers that both fill (-5, 6, 0). The body must get the shirt's iron there
/// whichever slot is dealt first, the left leg must keep only the trousers' other block, and the
/// outfit preview must show iron at that spot.
/// </summary>
private static bool ShirtWinsSharedBlock()
{
var shirt = new ArmourForgeDesign(ArmourPieceKind.Chest);
var trousers = new ArmourForgeDesign(ArmourPieceKind.Legs);
// The non-short-circuit & attempts all four placements even if an earlier one fails.
if (!(shirt.TryPlace(-5, 6, 0, ForgeMaterial.Iron)
& shirt.TryPlace(-5, 9, 0, ForgeMaterial.Iron)
& trousers.TryPlace(ArmourSide.Left, -5, 6, 0, ForgeMaterial.Leather)
& trousers.TryPlace(ArmourSide.Left, -5, 3, 0, ForgeMaterial.Leather)))
{
Console.WriteLine("    could not build the probe shirt and trousers");
return false;
}
var iron = ForgeMaterials.Get(ForgeMaterial.Iron).Block;
var leather = ForgeMaterials.Get(ForgeMaterial.Leather).Block;
var shirtFirst = new[]
{
(EquipSlot.Chest, shirt.ToBlueprint()),
(EquipSlot.Legs, trousers.ToBlueprint())
};
var trousersFirst = new[]
{
(EquipSlot.Legs, trousers.ToBlueprint()),
(EquipSlot.Chest, shirt.ToBlueprint())
};
foreach (var order in new[] { shirtFirst, trousersFirst })
{
var (body, left, right) = WornArmour.Deal(order);
if (body.Count == 2 && body.Contains((-5, 6, 0, iron)) && left.Count == 1
&& left[0] == (-5, 3, 0, leather) && right.Count == 0)
{
continue;
}
Console.WriteLine($"    dealt {body.Count} to the body and {left.Count} to the left leg - the shared " +
"block should be the shirt's alone, 2 and 1");
return false;
}
// A unique temporary folder keeps the saved probe items apart from real items and from other runs.
var root = Path.Combine(Path.GetTempPath(), "belnozo_shirtwins_" + Guid.NewGuid());
try
{
var items = new ItemDatabase(root, true);
var shirtItem = shirt.ToItemDefinition();
shirtItem.Id = "shirt_probe";
items.Save(shirtItem);
var trousersItem = trousers.ToItemDefinition();
trousersItem.Id = "trousers_probe";
items.Save(trousersItem);
// Preview coordinates for the shared block as this check reads them from OutfitCells.
var sharedX = 27;
var sharedZ = 16;
// The last matching cell is taken as the one the preview shows when several cells share the spot.
var shown = MobDatabase.OutfitCells([shirtItem.Id, trousersItem.Id], items)
.LastOrDefault(c => c.Item1 == sharedX && c.Item2 == 6 && c.Item3 == sharedZ);
if (shown.Item4 != iron)
{
Console.WriteLine($"    the preview shows {shown.Item4} on the shared block, not the shirt's {iron}");
return false;
}
}
finally
{
// Errors while deleting the temporary folder are swallowed, so cleanup cannot change the result.
try
{
Directory.Delete(root, true);
}
catch
{
}
}
return true;
}
/// <summary>
/// Checks that the armorer's job pattern keeps the two x 0 plates as separate blocks, one per leg.
/// It also checks that BlocksOff counts a plate laid on the wrong leg as one block off.
/// </summary>
private static bool LegJobKeepsPlatesOnTheirLegs()
{
var design = new ArmourForgeDesign(ArmourPieceKind.Legs);
design.TryPlace(ArmourSide.Left, 0, 3, 2, ForgeMaterial.Iron);
design.TryPlace(ArmourSide.Right, 0, 3, 2, ForgeMaterial.Iron);
design.TryPlace(ArmourSide.Left, -5, 3, 0, ForgeMaterial.Iron);
var item = design.ToItemDefinition();
item.Id = "leg_job_probe";
var assets = new AssetDatabase(Path.Combine(Path.GetTempPath(),
"belnozo_legjob_" + Guid.NewGuid()));
var piece = TradeJobs.Read(item, assets, JobTrade.Armorer);
if (piece is null)
{
Console.WriteLine("    the armorer would not set leggings with a plate between the legs");
return false;
}
if (piece.Cells.Count != 3
|| piece.Cells.Count(c => c.X == 0 && c.Y == 3 && c.Z == 2) != 2
|| !piece.Cells.Any(c => c.Side == ArmourSide.Left && c.X == 0)
|| !piece.Cells.Any(c => c.Side == ArmourSide.Right && c.X == 0))
{
Console.WriteLine($"    the pattern asks for {piece.Cells.Count} blocks, not the three on two legs");
return false;
}
var laidRight = piece.Cells.ToList();
// Moving every cell to the left leg changes only the right plate, so exactly one block should be
// off.
var wrongLeg = piece.Cells.Select(c =>
{
var moved = c with { Side = ArmourSide.Left };
return moved;
}).ToList();
var rightOff = TradeJobs.BlocksOff(piece.Cells, laidRight);
var wrongOff = TradeJobs.BlocksOff(piece.Cells, wrongLeg);
if (rightOff != 0 || wrongOff != 1)
{
Console.WriteLine($"    laid right it is {rightOff} off and with a plate on the wrong leg {wrongOff} - not 0 and 1");
return false;
}
return true;
}

/// <summary>Each material with how many blocks of it there are, in a fixed order, so two tallies compare as text.</summary>
private static string MaterialTally(IEnumerable<ForgeMaterial> materials) =>
    string.Join(", ", materials.GroupBy(m => m).OrderBy(g => g.Key).Select(g => $"{g.Key} x{g.Count()}"));
}
