/*
 * Self-test cases for loot rarity and forged armour. Each case builds its own inputs, then drives
 * the real loot roll, forge rating, save round trip, model painting or design-grid rules, printing
 * an indented reason and returning false when a rule does not hold. The rarity case measures each
 * band's chance by feeding the roll evenly spaced draws (RollChances with EvenDraws). It then
 * compares those chances with drop shares counted from scratch libraries (MakeLibrary), scoring
 * them through CheckShares and a shared stray counter. The armour-rating case rates every mix
 * through Smelt, which merges counts per material before asking the forge's per-block rule.
 */
using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
	private sealed partial class Cases
	{
		/// <summary>
		/// Passes only when drops from real libraries land within one point of the roll's own
		/// chances, including when a rarity has no piece to drop.
		/// </summary>
		internal bool RaritySpread()
{
string tempDir = Path.GetTempPath();
string prefix = "belnozo_rarity_";
System.Guid id = Guid.NewGuid();
// A fresh Guid-named folder keeps each run's scratch libraries apart from any other run's files.
var scratch = Path.Combine(tempDir, prefix + id.ToString());
try
{
var lines = new List<string>();
// One stray counter is threaded through every MakeLibrary and CheckShares call, and any stray at
// all fails the case.
int strays = 0;
Rarity[] rarities = Enum.GetValues<Rarity>();
Dictionary<Rarity, double> weights1 = RollChances(1);
Dictionary<Rarity, double> weights5 = RollChances(5);
// Four libraries: every rarity at tier 1, every rarity at tier 5, one without Legendary and one
// without Rare, the last two both at tier 1.
var madeAll = MakeLibrary(1, rarities, scratch, lines, ref strays);
var highTier = MakeLibrary(5, rarities, scratch, lines, ref strays);
var middleRing = MakeLibrary(1, new[] { Rarity.Common, Rarity.Uncommon, Rarity.Rare, Rarity.Epic }, scratch, lines, ref strays);
var lowRing = MakeLibrary(1, new[] { Rarity.Common, Rarity.Uncommon, Rarity.Epic, Rarity.Legendary }, scratch, lines, ref strays);
// A null library means the ring allowed no weapon shape. The chances must also fall from Common to
// Uncommon and from Epic to Legendary at tier 1, and tier 5 must add at least 0.2 to Legendary's
// tier-1 chance.
if (madeAll == null || highTier == null || middleRing == null || lowRing == null || !(weights1[Rarity.Common] > weights1[Rarity.Uncommon]) || !(weights1[Rarity.Epic] > weights1[Rarity.Legendary]) || weights5[Rarity.Legendary] < weights1[Rarity.Legendary] + 0.2D)
{
Console.WriteLine("    FLOOR: a library could not be made the ring allows, or the roll's chances are not a spread");
return false;
}
bool ok = CheckShares(madeAll, weights1, "one of each at tier 1", lines, ref strays);
ok &= CheckShares(highTier, weights5, "one of each at tier 5", lines, ref strays);
Dictionary<Rarity, double> noLegendary = new Dictionary<Rarity, double>();
// With no Legendary piece, Legendary's band is expected to fold into Epic: if Epic were 0.08 and
// Legendary 0.02, Epic should drop near 0.10. Only the rarities named here are compared.
noLegendary[Rarity.Epic] = weights1[Rarity.Epic] + weights1[Rarity.Legendary];
ok &= CheckShares(middleRing, noLegendary, "no legendary made", lines, ref strays);
Dictionary<Rarity, double> noRare = new Dictionary<Rarity, double>();
// Likewise a missing Rare is expected to fold into Uncommon's share.
noRare[Rarity.Uncommon] = weights1[Rarity.Uncommon] + weights1[Rarity.Rare];
ok &= CheckShares(lowRing, noRare, "no rare made", lines, ref strays);
ok &= strays == 0;
// The collected lines are printed whether the case passed or not, so a failure shows its whole
// table.
foreach (string line in lines)
{
Console.WriteLine("    " + line);
}
if (ok)
{
// Indexing madeAll by every rarity is sound because MakeLibrary seeds its result with each rarity
// it was given.
Console.WriteLine($"    one of each at tier 1: {string.Join(", ", rarities.Select((Rarity r) => r + " " + madeAll[r].ToString("P1")))}; at tier 5 legendary {highTier[Rarity.Legendary]:P1}");
}
return ok;
}
finally
{
try
{
// A failed delete is swallowed so cleanup can neither throw out of the case nor change its result.
Directory.Delete(scratch, recursive: true);
}
catch
{
}
}
}
		/// <summary>
		/// Checks the forge's mix rule: a lone material rates its table value, lining and mixing
		/// pay a little but not too much, and the mix bonus climbs toward the cap without reaching
		/// it.
		/// </summary>
		internal bool ArmourMixRating()
{
// At least eight wearable materials are needed for the mix checks to mean anything.
List<ForgeMaterialInfo> wearable = ForgeMaterials.All.Where((ForgeMaterialInfo m) => m.ForArmour).ToList();
if (wearable.Count < 8)
{
Console.WriteLine($"    only {wearable.Count} materials can be worn, so this proves little");
return false;
}
foreach (ForgeMaterialInfo info in wearable)
{
// A lone material must rate its table ArmourPerBlock at any block count, within 5E-07, so pile
// size alone earns nothing.
foreach (int count in new int[4] { 1, GroundY, 370, 3748 })
{
float rate = Smelt((info.Material, count));
if (!(MathF.Abs(rate - info.ArmourPerBlock) <= 5E-07f))
{
Console.WriteLine($"    {count} blocks of {info.Display} rate {rate:0.#####} a block, where the table says {info.ArmourPerBlock:0.#####}");
return false;
}
}
}
float leather = Smelt((ForgeMaterial.Leather, 1000));
float worstLining = float.MaxValue;
float bestLining = 0f;
int worstAt = 0;
// Sweeps the linen share in steps of 5 percent of a thousand blocks; at 20 percent that is 800
// leather and 200 linen.
for (int percent = 5; percent <= GroundY; percent += 5)
{
float lined = Smelt((ForgeMaterial.Leather, 1000 - percent * 10), (ForgeMaterial.LinenCream, percent * 10));
float ratio = lined / leather;
// Every lining must rate strictly above plain leather, and no lining may exceed 1.25 times it.
if (ratio <= 1f)
{
Console.WriteLine($"    leather lined {percent}% with linen rates {lined:0.#####} against plain leather's {leather:0.#####} - lining it still costs armour");
return false;
}
if (ratio < worstLining)
{
worstLining = ratio;
worstAt = percent;
}
bestLining = MathF.Max(bestLining, ratio);
}
if (bestLining > 1.25f)
{
Console.WriteLine($"    linen-lined leather reaches {bestLining:0.##} times plain leather - that is not \"a little more\"");
return false;
}
// A single linen block among a thousand must stay within 1% of plain leather, so a trace does not
// count as a mix.
float stitch = Smelt((ForgeMaterial.Leather, 999), (ForgeMaterial.LinenCream, 1));
if (stitch > leather * 1.01f)
{
Console.WriteLine($"    one block of linen in a thousand of leather rates {stitch:0.#####} against plain leather's {leather:0.#####} - a single stitch is being paid as a mix");
return false;
}
float linenLined = Smelt((ForgeMaterial.Leather, 800), (ForgeMaterial.LinenCream, 200));
List<ForgeMaterialInfo> tierOne = wearable.Where((ForgeMaterialInfo m) => m.RequiredForgingLevel == 0).ToList();
if (tierOne.Count < 5)
{
Console.WriteLine($"    only {tierOne.Count} materials need no forging level");
return false;
}
// Integer division splits a thousand blocks evenly: with 6 materials each gets 166, for 996 in
// all. The rate is per block, so the short total is harmless.
int each = 1000 / tierOne.Count;
float tierOneMix = Smelt(tierOne.Select((ForgeMaterialInfo m) => (m.Material, each)).ToArray());
float bestAlone = tierOne.Max((ForgeMaterialInfo m) => m.ArmourPerBlock);
// The tier-one mix must beat the best tier-one material alone, yet stay below plain steel and
// skysteel.
if (tierOneMix <= bestAlone)
{
Console.WriteLine($"    all {tierOne.Count} tier-one materials mixed rate {tierOneMix:0.#####}, under the {bestAlone:0.#####} of the best one alone");
return false;
}
ForgeMaterial[] hardMetals = new ForgeMaterial[2]
{
ForgeMaterial.Steel,
ForgeMaterial.Skysteel
};
for (int i = 0; i < hardMetals.Length; i++)
{
float plain = Smelt((hardMetals[i], 1000));
if (!(tierOneMix < plain))
{
Console.WriteLine($"    tier-one mixed rates {tierOneMix:0.#####} against plain {hardMetals[i]}'s {plain:0.#####}");
return false;
}
}
float armourMixCap = CombatTuning.Current.ArmourMixCap;
// Materials are added weakest first, and the bonus is the mix's rate over the plain average of
// what was taken.
List<ForgeMaterialInfo> byRating = wearable.OrderBy((ForgeMaterialInfo m) => m.ArmourPerBlock).ToList();
// The starting 1 is never compared, since the rising check starts at the second material.
float bonus = 1f;
for (int j = 1; j <= byRating.Count; j++)
{
List<ForgeMaterialInfo> taken = byRating.Take(j).ToList();
float mixBonus = Smelt(taken.Select((ForgeMaterialInfo m) => (m.Material, 100)).ToArray()) / taken.Average((ForgeMaterialInfo m) => m.ArmourPerBlock);
// Every mix must stay strictly under the tuned cap, and each added material must strictly raise
// the bonus.
if (mixBonus >= armourMixCap)
{
Console.WriteLine($"    {j} materials evenly rate {mixBonus:0.####} times their average, at or past the cap's {armourMixCap:0.####}");
return false;
}
if (j > 1 && mixBonus <= bonus)
{
Console.WriteLine($"    going from {j - 1} materials to {j} moved the bonus from {bonus:0.####} to {mixBonus:0.####} - taking in another material did not pay");
return false;
}
bonus = mixBonus;
}
// With every material in, the bonus must reach at least 95% of the cap, so the cap is nearly used.
if (bonus < armourMixCap * 0.95f)
{
Console.WriteLine($"    every material at once rates {bonus:0.####} times its average, nowhere near the cap's {armourMixCap:0.####}");
return false;
}
float everything = Smelt(wearable.Select((ForgeMaterialInfo m) => (m.Material, 100)).ToArray());
Console.WriteLine($"    leather {leather:0.####} a block, linen-lined {linenLined:0.####} (+{(linenLined / leather - 1f) * 100f:0.#}%), worst of any lining +{(worstLining - 1f) * 100f:0.#}% at {worstAt}%; all {tierOne.Count} tier-one mixed {tierOneMix:0.####} (+{(tierOneMix / bestAlone - 1f) * 100f:0.#}% on leather) against steel's {Smelt((ForgeMaterial.Steel, 1000)):0.####} and skysteel's {Smelt((ForgeMaterial.Skysteel, 1000)):0.####}; every material at once {everything:0.####}, {bonus:0.###}x its average against the cap's {armourMixCap:0.##}");
return true;
}
		/// <summary>
		/// The miners' set boot has a sole below row 0. Painted on an unlifted leg canvas it must
		/// vanish entirely, and with LegLift every sole block must show.
		/// </summary>
		internal bool BootSoleSurvivesLift()
{
ArmourForgeDesign boots = ArmourForgeDesign.MinersSet().Single(p => p.Item3.Kind == ArmourPieceKind.Boots).Item3;
// The sole is the boot's filled cells whose Y is negative.
List<(int X, int Y, int Z, ForgeMaterial Material)> sole = boots.FilledCells().Where(c => c.Item2 < 0).ToList();
if (sole.Count == 0)
{
Console.WriteLine("    the shipped boot has no sole to lose, so this proves nothing");
return false;
}
int unlifted = SoleSurvivors(0, boots, sole);
int lifted = SoleSurvivors(WornArmour.LegLift, boots, sole);
if (unlifted != 0)
{
Console.WriteLine($"    {unlifted} of the boot's {sole.Count} sole blocks land on an unlifted canvas, so the lift is not what is saving them");
return false;
}
if (lifted != sole.Count)
{
Console.WriteLine($"    {lifted} of the boot's {sole.Count} sole blocks survive the lift");
return false;
}
// The lift must cover the rows the outermost layer's floor reaches below the foot: if
// DesignRowFloor returned -4, LegLift must be at least 4.
int shellFloor = ModelLibrary.DesignRowFloor(new ArmourForgeDesign(ArmourPieceKind.Boots).LayerBox(3).MinY);
if (WornArmour.LegLift < -shellFloor)
{
Console.WriteLine($"    the canvas is lifted {WornArmour.LegLift} rows where the outermost shell reaches {-shellFloor} below the foot");
return false;
}
Console.WriteLine($"    all {sole.Count} blocks of the boot's underside are lost on the canvas as it was and land on one lifted {WornArmour.LegLift} rows, enough for the {-shellFloor} an outermost shell reaches");
return true;
}
		/// <summary>
		/// A worn piece saved with a stale armour stat must come back out of the save re-rated from
		/// its own blocks.
		/// </summary>
		internal bool WornPieceRatedOnLoad()
{
string dir = Path.Combine(Path.GetTempPath(), "belnozo_worn_" + Guid.NewGuid().ToString());
Directory.CreateDirectory(dir);
string path = Path.Combine(dir, "save.json");
try
{
ArmourForgeDesign design = new ArmourForgeDesign(ArmourPieceKind.Boots);
(int MinX, int MaxX, int MinY, int MaxY, int MinZ, int MaxZ) box = design.LayerBox(0);
int placed = 0;
for (int x = box.MinX; x <= box.MaxX; x++)
{
for (int z = box.MinZ; z <= box.MaxZ; z++)
{
// Short-circuiting means placed only counts successful leather placements, and each third one is
// overwritten with linen at the same cell.
if (design.TryPlace(x, box.MinY, z, ForgeMaterial.Leather) && ++placed % 3 == 0)
{
design.TryPlace(x, box.MinY, z, ForgeMaterial.LinenCream);
}
}
}
ItemDefinition probe = design.ToItemDefinition();
probe.Id = "worn_probe";
float armour = probe.Stat(StatKind.Armour);
// Halving the stored stat makes it disagree with the blocks, so a load that kept it would fail the
// check.
probe.SetStat(StatKind.Armour, armour * 0.5f);
Player player = new Player
{
Position = Vector3.Zero
};
player.Equipment.Equip(probe);
SaveSystem.Write(SaveSystem.Capture(player, 0f, 0f, 7, 1f, "Worn", Array.Empty<(ItemDefinition, Vector3)>(), null, 16), path);
SaveData saveData = SaveSystem.Read(path);
if (saveData == null)
{
Console.WriteLine("    the save would not read back");
return false;
}
ItemDefinition loaded = saveData.Equipment.Select((SavedEquip e) => e.Item).FirstOrDefault((ItemDefinition i) => i.Id == "worn_probe");
if (loaded == null)
{
Console.WriteLine("    the worn piece did not come back out of the save");
return false;
}
float loadedArmour = loaded.Stat(StatKind.Armour);
// The loaded value must match the block rating within 0.01, not the halved value that was saved.
if (!Near(loadedArmour, armour, 0.01f))
{
Console.WriteLine($"    a worn piece carrying {armour * 0.5f:0.##} came back as {loadedArmour:0.##}, where its own blocks say {armour:0.##} - the rule never reached it");
return false;
}
Console.WriteLine($"    a worn piece carrying a stale {armour * 0.5f:0.##} comes out of the save worth the {loadedArmour:0.##} its blocks say");
return true;
}
finally
{
Directory.Delete(dir, recursive: true);
}
}
		/// <summary>
		/// Every piece in the shipped library drawn with cells must carry the armour its blocks
		/// compute, and at least 20 such pieces must exist.
		/// </summary>
		internal bool DrawnPiecesMatchBlocks()
{
ItemDatabase itemDatabase = new ItemDatabase(Paths.Items, true);
itemDatabase.Load();
int drawn = 0;
int off = 0;
float worstShare = 0f;
string worst = "";
foreach (ItemDefinition item in itemDatabase.All)
{
ArmourBlueprint armourForge = item.ArmourForge;
if (armourForge == null || armourForge.Cells == null || armourForge.Cells.Count <= 0)
{
continue;
}
drawn++;
float carried = item.Stat(StatKind.Armour);
float computed = new ArmourForgeDesign(armourForge).ComputeArmour();
// The tolerance is 0.1% of the computed rating with a floor of 0.01: a rating of 40 allows 0.04.
if (!(MathF.Abs(carried - computed) <= MathF.Max(0.01f, computed * 0.001f)))
{
off++;
float share = MathF.Abs(carried - computed) / MathF.Max(0.01f, computed);
// Written as a negated comparison, so a NaN share also replaces the recorded worst.
if (!(share <= worstShare))
{
worstShare = share;
worst = $"{item.Id} carries {carried:0.##} where its blocks say {computed:0.##}";
}
}
}
if (drawn < 20)
{
Console.WriteLine($"    only {drawn} drawn pieces in the library, so this proves little");
return false;
}
if (off > 0)
{
Console.WriteLine($"    {off} of {drawn} drawn pieces carry a rating their blocks no longer agree with, the worst out by {worstShare * 100f:0.#}%: {worst}");
return false;
}
Console.WriteLine($"    all {drawn} drawn pieces in the library are worth exactly what their blocks say");
return true;
}
		/// <summary>
		/// Across the outermost layer's box, a cell must have no layer exactly when it lies inside
		/// the body box, and a layer everywhere else.
		/// </summary>
		internal bool HelmetBodyHasNoLayer()
{
ArmourForgeDesign armourForgeDesign = new ArmourForgeDesign(ArmourPieceKind.Helmet);
(int MinX, int MaxX, int MinY, int MaxY, int MinZ, int MaxZ) box = armourForgeDesign.LayerBox(3);
for (int x = box.MinX; x <= box.MaxX; x++)
{
for (int y = box.MinY; y <= box.MaxY; y++)
{
for (int z = box.MinZ; z <= box.MaxZ; z++)
{
bool inBody = x >= armourForgeDesign.BodyMinX && x <= armourForgeDesign.BodyMaxX && y >= armourForgeDesign.BodyMinY && y <= armourForgeDesign.BodyMaxY && z >= armourForgeDesign.BodyMinZ && z <= armourForgeDesign.BodyMaxZ;
if (!armourForgeDesign.LayerOf(x, y, z).HasValue != inBody)
{
return false;
}
}
}
}
return true;
}
		/// <summary>
		/// Each of layers 1 to 3 must be the layer below it grown by exactly one cell on every
		/// side.
		/// </summary>
		internal bool HelmetLayersGrowByOne()
{
ArmourForgeDesign armourForgeDesign = new ArmourForgeDesign(ArmourPieceKind.Helmet);
for (int i = 1; i < 4; i++)
{
(int MinX, int MaxX, int MinY, int MaxY, int MinZ, int MaxZ) inner = armourForgeDesign.LayerBox(i - 1);
(int MinX, int MaxX, int MinY, int MaxY, int MinZ, int MaxZ) outer = armourForgeDesign.LayerBox(i);
if (outer.MinX != inner.MinX - 1 || outer.MaxX != inner.MaxX + 1)
{
return false;
}
if (outer.MinY != inner.MinY - 1 || outer.MaxY != inner.MaxY + 1)
{
return false;
}
if (outer.MinZ != inner.MinZ - 1 || outer.MaxZ != inner.MaxZ + 1)
{
return false;
}
}
return true;
}
		/// <summary>
		/// On the innermost bottom row, the middle is closed, the two cells at MinX and MinX+1 are
		/// editable, MinX+2 is closed, and the corner is editable.
		/// </summary>
		internal bool HelmetUndersideEditable()
{
ArmourForgeDesign armourForgeDesign = new ArmourForgeDesign(ArmourPieceKind.Helmet);
(int MinX, int MaxX, int MinY, int MaxY, int MinZ, int MaxZ) box = armourForgeDesign.LayerBox(0);
int midX = (box.MinX + box.MaxX) / 2;
int midZ = (box.MinZ + box.MaxZ) / 2;
if (armourForgeDesign.IsEditable(midX, box.MinY, midZ))
{
return false;
}
if (!armourForgeDesign.IsEditable(box.MinX + 2 - 1, box.MinY, midZ))
{
return false;
}
if (armourForgeDesign.IsEditable(box.MinX + 2, box.MinY, midZ))
{
return false;
}
if (!armourForgeDesign.IsEditable(box.MinX, box.MinY, box.MinZ))
{
return false;
}
return true;
}
		/// <summary>
		/// Each case is a piece kind with its top-rim and bottom-rim flags. A true flag means that
		/// row's middle is closed while its corner stays editable; a false flag means the middle
		/// must be editable.
		/// </summary>
		internal bool SideRimsEditable()
{
(ArmourPieceKind, bool, bool)[] cases = new (ArmourPieceKind, bool, bool)[4]
{
(ArmourPieceKind.Helmet, false, true),
(ArmourPieceKind.Chest, true, true),
(ArmourPieceKind.Legs, true, true),
(ArmourPieceKind.Boots, true, false)
};
for (int i = 0; i < cases.Length; i++)
{
(ArmourPieceKind, bool, bool) entry = cases[i];
ArmourPieceKind kind = entry.Item1;
bool topRim = entry.Item2;
bool bottomRim = entry.Item3;
ArmourForgeDesign armourForgeDesign = new ArmourForgeDesign(kind);
IReadOnlyList<ArmourSide> sides = armourForgeDesign.Sides;
foreach (ArmourSide armourSide in sides)
{
(int MinX, int MaxX, int MinY, int MaxY, int MinZ, int MaxZ) box = armourForgeDesign.LayerBox(armourSide, 0);
int x = (box.MinX + box.MaxX) / 2;
int z = (box.MinZ + box.MaxZ) / 2;
if (armourForgeDesign.IsEditable(armourSide, x, box.MaxY, z) == topRim)
{
return false;
}
if (armourForgeDesign.IsEditable(armourSide, x, box.MinY, z) == bottomRim)
{
return false;
}
if (topRim && !armourForgeDesign.IsEditable(armourSide, box.MinX, box.MaxY, box.MinZ))
{
return false;
}
if (bottomRim && !armourForgeDesign.IsEditable(armourSide, box.MinX, box.MinY, box.MinZ))
{
return false;
}
}
}
return true;
}
		/// <summary>
		/// Each kind must map to its own slot through both SlotFor and its item definition, with a
		/// non-empty body box, editable cells on layer 0, and a body box no other kind shares.
		/// </summary>
		internal bool PieceKindsHaveOwnSlotAndBody()
{
(ArmourPieceKind, EquipSlot)[] pairs = new (ArmourPieceKind, EquipSlot)[4]
{
(ArmourPieceKind.Helmet, EquipSlot.Head),
(ArmourPieceKind.Chest, EquipSlot.Chest),
(ArmourPieceKind.Legs, EquipSlot.Legs),
(ArmourPieceKind.Boots, EquipSlot.Feet)
};
List<(int MinX, int MaxX, int MinY, int MaxY, int MinZ, int MaxZ)> bodies = new List<(int, int, int, int, int, int)>();
for (int i = 0; i < pairs.Length; i++)
{
(ArmourPieceKind, EquipSlot) pair = pairs[i];
ArmourPieceKind kind = pair.Item1;
EquipSlot slot = pair.Item2;
if (ArmourForgeDesign.SlotFor(kind) != slot)
{
return false;
}
ArmourForgeDesign armourForgeDesign = new ArmourForgeDesign(kind);
if (armourForgeDesign.ToItemDefinition().Slot != slot)
{
return false;
}
if (armourForgeDesign.BodyMaxX < armourForgeDesign.BodyMinX || armourForgeDesign.BodyMaxY < armourForgeDesign.BodyMinY || armourForgeDesign.BodyMaxZ < armourForgeDesign.BodyMinZ)
{
return false;
}
if (armourForgeDesign.EditableCellCount(0) <= 0)
{
return false;
}
bodies.Add((armourForgeDesign.BodyMinX, armourForgeDesign.BodyMaxX, armourForgeDesign.BodyMinY, armourForgeDesign.BodyMaxY, armourForgeDesign.BodyMinZ, armourForgeDesign.BodyMaxZ));
}
// Value tuples compare by their fields, so a repeated body box makes Distinct shorter than the
// list.
return bodies.Distinct().Count() == bodies.Count;
}
		/// <summary>
		/// The outer layer's top cell above the helmet's centre is placeable only once the inner
		/// layer's top cell there is filled.
		/// </summary>
		internal bool OuterLayerNeedsInner()
{
ArmourForgeDesign armourForgeDesign = new ArmourForgeDesign(ArmourPieceKind.Helmet);
int innerTop = armourForgeDesign.LayerBox(0).MaxY;
int outerTop = armourForgeDesign.LayerBox(1).MaxY;
if (!armourForgeDesign.CanPlace(0, innerTop, 0))
{
return false;
}
if (armourForgeDesign.CanPlace(0, outerTop, 0))
{
return false;
}
armourForgeDesign.TryPlace(0, innerTop, 0, ForgeMaterial.Iron);
return armourForgeDesign.CanPlace(0, outerTop, 0);
}
		/// <summary>
		/// Front face (0, 0) and Left face (0, depth-1), both with final argument 3, must name one
		/// grid cell, and a block placed through one must read back through the other.
		/// </summary>
		internal bool FacesShareCornerCell()
{
ArmourForgeDesign armourForgeDesign = new ArmourForgeDesign(ArmourPieceKind.Helmet);
(int MinX, int MaxX, int MinY, int MaxY, int MinZ, int MaxZ) box = armourForgeDesign.LayerBox(0);
int depth = box.MaxZ - box.MinZ + 1;
var (X, Y, Z) = armourForgeDesign.FaceCell(ArmourFace.Front, 0, 0, 3);
var (X2, Y2, Z2) = armourForgeDesign.FaceCell(ArmourFace.Left, 0, depth - 1, 3);
if (X != X2 || Y != Y2 || Z != Z2)
{
return false;
}
armourForgeDesign.TryPlace(X2, Y2, Z2, ForgeMaterial.Steel);
return armourForgeDesign.At(X, Y, Z) == ForgeMaterial.Steel;
}
	}

	/// <summary>What one block of this mix rates, by the forge's own per-block rule.</summary>
	private static float Smelt(params (ForgeMaterial Material, int Count)[] mix)
	{
		// Repeated materials are summed first, so (Leather, 500) twice rates the same as (Leather,
		// 1000).
		var counts = new Dictionary<ForgeMaterial, int>();
		foreach (var (material, count) in mix)
			counts[material] = counts.GetValueOrDefault(material) + count;
		return ArmourForgeDesign.PerBlockRate(counts);
	}

	/// <summary>Each rarity's chance at a tier, read off the loot roll itself by feeding it evenly spaced draws.</summary>
	private static Dictionary<Rarity, double> RollChances(int tier)
	{
		// Each of the 100000 steps adds 1/100000 to the rarity drawn, so each share measures that
		// band's width and the shares sum to about 1.
		const int steps = 100000;
		var chances = Enum.GetValues<Rarity>().ToDictionary(r => r, _ => 0d);
		var draws = new EvenDraws(steps);
		for (int i = 0; i < steps; i++)
			chances[LootGenerator.RollRarity(tier, draws)] += 1d / steps;
		return chances;
	}

	/// <summary>A Random whose NextDouble walks 0, 1/n, 2/n ... so each band of a roll is met in its exact share.</summary>
	private sealed class EvenDraws(int steps) : Random
	{
		private int _next;
		/// <summary>
		/// The counter wraps at steps, so values stay in [0, 1): with 4 steps they run 0, 0.25,
		/// 0.5, 0.75, then 0 again.
		/// </summary>
		public override double NextDouble() => _next++ % steps / (double)steps;
	}

	/// <summary>
	/// A scratch library of one weapon of each rarity given, in a shape the tier's ring allows,
	/// rolled at that tier as a kill's loot is; each rarity's share of the drops. Null when the
	/// ring allows no weapon shape. A drop that is none of the library's pieces is a stray.
	/// </summary>
	private static Dictionary<Rarity, double>? MakeLibrary(int tier, Rarity[] rarities, string scratch, List<string> lines, ref int strays)
	{
		// The first Archetype, in enum order, that the ring allows for a main-hand weapon at this
		// tier gives every piece its shape.
		var probe = new ItemDefinition { Category = ItemCategory.Weapon, Slot = EquipSlot.MainHand };
		Archetype? shape = null;
		foreach (var archetype in Enum.GetValues<Archetype>())
		{
			probe.Archetype = archetype;
			if (RingGear.Allowed(probe, tier)) { shape = archetype; break; }
		}
		if (shape == null)
		{
			lines.Add($"tier {tier}: the ring allows no weapon shape");
			return null;
		}
		// The folder is named from the tier and rarity list, so each library gets its own files;
		// seedDerived is false.
		var library = new ItemDatabase(Path.Combine(scratch, $"tier{tier}_" + string.Join("_", rarities)), seedDerived: false);
		foreach (var rarity in rarities)
			library.Save(new ItemDefinition { Id = "rarity_probe_" + rarity.ToString().ToLowerInvariant(), Name = rarity + " Probe", Category = ItemCategory.Weapon, Archetype = shape.Value, Slot = EquipSlot.MainHand, Rarity = rarity });
		// Read back from the files, as the game's library is.
		library.Load();
		const int rolls = 40000;
		// The fixed seed is offset by tier and rarity count, so rolls repeat from run to run;
		// libraries at the same tier with equal rarity counts draw the same sequence.
		var random = new Random(20260829 + tier * 31 + rarities.Length);
		var shares = rarities.ToDictionary(r => r, _ => 0d);
		for (int i = 0; i < rolls; i++)
		{
			var drop = LootGenerator.Roll(library, tier, random);
			// A drop is a stray when it is null, is missing from the library, has a rarity that
			// differs from the stored piece, or has a rarity not made here.
			if (drop == null || library.Find(drop.Id) is not { } made || made.Rarity != drop.Rarity || !shares.ContainsKey(drop.Rarity))
			{
				strays++;
				continue;
			}
			// Shares are taken over all rolls, strays included, so strays pull the counted shares
			// down.
			shares[drop.Rarity] += 1d / rolls;
		}
		return shares;
	}

	/// <summary>Whether each expected rarity's share of the drops lies within a point of its chance; a line for each.</summary>
	private static bool CheckShares(Dictionary<Rarity, double> shares, Dictionary<Rarity, double> expected, string label, List<string> lines, ref int strays)
	{
		bool ok = true;
		foreach (var (rarity, chance) in expected)
		{
			// An expected rarity with no share entry is counted as a stray and fails the check.
			if (!shares.TryGetValue(rarity, out var share))
			{
				strays++;
				lines.Add($"{label}: no {rarity} piece was made to drop");
				ok = false;
				continue;
			}
			// Passing means within 0.01 absolute: a share of 0.112 against a chance of 0.105
			// passes.
			bool near = Math.Abs(share - chance) <= 0.01;
			lines.Add($"{label}: {rarity} dropped {share:P1} against a chance of {chance:P1}{(near ? "" : " - OFF")}");
			ok &= near;
		}
		return ok;
	}

	/// <summary>How many of the sole's blocks show when the whole boot is painted on a leg canvas lifted this many rows.</summary>
	private static int SoleSurvivors(int lift, ArmourForgeDesign boots, List<(int X, int Y, int Z, ForgeMaterial Material)> sole)
	{
		// A fresh canvas sized like the player model is used on each call, so the two lifts never
		// see each other's paint.
		var canvas = new MicroCanvas(ModelLibrary.PlayerChunksX, ModelLibrary.PlayerChunksY, ModelLibrary.PlayerChunksZ);
		foreach (var (x, y, z, material) in boots.FilledCells())
			ModelLibrary.PaintDesignVoxel(canvas, x, y, z, ForgeMaterials.Get(material).Block, lift);
		int kept = 0;
		foreach (var cell in sole)
		{
			// Each design cell maps to a box of canvas cells under the lift; a sole cell counts as
			// shown if any cell in its box is not air, and the loops stop at the first hit.
			var (x0, x1, y0, y1, z0, z1) = ModelLibrary.DesignVoxelBox(cell.X, cell.Y, cell.Z, lift);
			bool shows = false;
			for (int y = y0; y <= y1 && !shows; y++)
				for (int z = z0; z <= z1 && !shows; z++)
					for (int x = x0; x <= x1 && !shows; x++)
						shows = canvas.Get(x, y, z) != Belnozo.World.BlockType.Air;
			if (shows) kept++;
		}
		return kept;
	}
}
