using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Belnozo.Core;
using Belnozo.Audio;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.Items;
namespace Belnozo.Core
{
    internal static partial class HomesteadSelfTest
    {
        /// <summary>
        /// The first writing of SpecialCatalogue's office check, kept as it stood. It asks the same
        /// things as TheDraftersOffice (HomesteadSelfTest.DraftersOffice.cs) of a catalogue the game does not
        /// have (VillageCatalogue.Church, Bank, Hall, ClassifyFolder, ChurchDollingFeature,
        /// BlockEntityPlacement, MayorLessons, MayorBook.Current() ...), so the suite runs that
        /// check in its place and this piece stays out of the build.
        /// </summary>
        static bool SpecialCatalogueOffice()
            {
                // while this is true, the catalogue is everything the garage was, and the mayor system's offer is empty
                if (!VillageCatalogue.SpecialNames.Contains(SpecialOffice, StringComparer.Ordinal)
                    || VillageCatalogue.SpecialNames.Count(n => n == SpecialOffice) != 1)
                    return Say($"    the catalogue's {VillageCatalogue.SpecialNames.Count} Special names do not name the office exactly once");
                if (VillageCatalogue.Classify(SpecialOffice) != VillageClass.Special
                    || VillageCatalogue.ClassifyFolder(SpecialOffice) != VillageClass.Special)
                    return Say("    the catalogue does not class the office Special (the tax would miss it, and the desk would offer it in the wrong table)");
                if (StructureLibrary.Find(SpecialOffice) == null)
                    return Say($"    the structure library has no '{SpecialOffice}': the desk could not offer it");
                if (VillageCatalogue.Classify(VillageCatalogue.Engineers) != VillageClass.Special)
                    return Say("    the garage stopped being Special: the mayor's houses would hold it");
                foreach (string hall in VillageCatalogue.HallNames)
                {
                    if (VillageCatalogue.Classify(hall) != VillageClass.Hall)
                        return Say($"    the hall '{hall}' left its class");
                }
                // classed by the scanner, written by hand on the land: the library and the disk agree, so their old marker files still meet the rule
                if (VillageCatalogue.ClassifyFolder(SpecialOffice) != VillageCatalogue.Classify(SpecialOffice))
                    return Say("    the catalogue and the folder scanner disagree about the office");

                // the price: the church's, in both books
                int churchCost = StructureCosts.CostOf(VillageCatalogue.Church);
                if (StructureCosts.CostOf(SpecialOffice) != churchCost || MayorBook.Current().Special.Cost != churchCost)
                    return Say($"    the office costs {StructureCosts.CostOf(SpecialOffice)} (mayor {MayorBook.Current().Special.Cost}) but the church costs {churchCost}");
                // The book is swapped for one whose Special price is 2222 and is reset in finally,
                // so the price check cannot leave that book in force for the checks after it.
                var bookBefore = MayorBook.Current().Special.Cost;
                MayorBook.Set(new MayorBook(bookBefore, bookBefore, 2222));
                try
                {
                    if (StructureCosts.CostOf(SpecialOffice) != 2222)
                        return Say("    the office's price does not follow the book's Special entry (decision R14: one table's turn, the desk's another)");
                }
                finally { MayorBook.Reset(); }

                // exactly the church's reward (decision R16): a catalogue that paid more here would pay everythere
                var block = StructureLibrary.BlockEntityWatcherAt(ChurchDollingFeature.RewardFolder);
                if (block == null)
                    return Say($"    '{ChurchDollingFeature.RewardFolder}' has no reward of its own on disk");
                var reward = block.Invoke(BlockEntityPlacement.TypeOf(ChurchDollingFeature.RewardSpec));
                // Each of the three reward grids is checked on its own for the church's item
                // count; the comparison below then also asks that all three totals are equal.
                foreach (var drop in new[] { reward.Inventory, reward.Outputs, reward.Owed })
                {
                    int got = BlockEntityPlacement.DropTotal(drop);
                    if (got != ChurchDollingFeature.RewardItems)
                        return Say($"    the office pays {got} in a grid that should pay {ChurchDollingFeature.RewardItems}");
                }
                if (BlockEntityPlacement.DropTotal(reward.Inventory) != BlockEntityPlacement.DropTotal(reward.Outputs)
                    || BlockEntityPlacement.DropTotal(reward.Inventory) != BlockEntityPlacement.DropTotal(reward.Owed))
                    return Say("    the office's reward is not in all three grids: one sign would count it and the others would not");
                // and never the Special REWARD table: that is a tollbooth's nine coins (decision R8)
                if (VillageCatalogue.SpecialRewardFolder.Equals(ChurchDollingFeature.RewardFolder, StringComparison.OrdinalIgnoreCase))
                    return Say("    the office's reward is the Special reward table's (the tollbooth's nine coins), not its own");

                // The desk's listing: the THIRD shelf of the body, under the spaces a rook reaches (R17, R24)
                var shelves = MayorDeskFixture.CatalogueShelves();
                // Shelf 0 ends with the hot bath, shelf 1 with the smith, and shelf 2, the special
                // shelf, runs from the drafter's office to the tollbooth.
                if (shelves.Count != 3)
                    return Say($"    the desk's body has {shelves.Count} shelves (the allowance was one: three)");
                if (shelves[2] != VillageCatalogue.Shelf(VillageClass.Special)
                    || shelves[2].First() != str("OBJECT", "DRAFTERS OFFICE") || shelves[2].Last() != str("OBJECT", "TOLLBOOTH"))
                    return Say("    the special buildings shelf does not open with the drafter's office");
                if (shelves[1].Last() != str("OBJECT", "SMITH") || shelves[0].Last() != str("OBJECT", "HOT BATH"))
                    return Say("    a build shelf was reordered for the office: the other rows' places have to be left alone");

                // sold at EVERY tier, by either book: the garage's wright (decision R30), without the garage's tier or carpentry clause
                Inventory bag = new Inventory();
                HomesteadWorld world = new HomesteadWorld(4242, WorldGenerator.SurfaceY, 0) { SettlementRing = 6 };
                // The same bag, world and fresh copy of the lessons are passed at every tier, so
                // only the tier changes from call to call.
                if (!DrafterOfficeTierClause(VillageTiers.House, bag, world, MayorLessons.DefinitionCopy()).kind.IsFailure())
                    return Say("    the office is refused at to-be-very-decent (the book has no wright's offer: the tier of the village does not take it)");
                if (!DrafterOfficeTierClause(VillageTiers.Village, bag, world, MayorLessons.DefinitionCopy()).kind.IsFailure())
                    return Say("    the office is refused at bare to be: the desk's reward would be unreal two doors from where it stands");
                // Above the bare village tier the clause must also carry no text, not just pass.
                foreach (int rung in VillageTiers.Ladder.Where(r => r > VillageTiers.Village))
                {
                    var clause = DrafterOfficeTierClause(rung, bag, world, MayorLessons.DefinitionCopy());
                    if (clause.kind.IsFailure() || clause.text != null)
                        return Say($"    the office is refused at tier {rung} by the book's copy: the mayor system sells it wherever a village stands");
                }

                // nothing else wears the badge: every other shipped place keeps its class
                MayorDeskFixture.Reset();
                var offered = MayorDeskFixture.LibraryItems.Where(item => item.Badge().Text == VillageCatalogue.SpecialBadge).Select(item => item.Label).ToList();
                if (offered.Count != 1 || offered[0] != "DRAFTERS OFFICE")
                    return Say($"    the SPECIAL badge is worn by [{string.Join(", ", offered)}] rather than the office alone");
                foreach (var (name, want) in new[] { (VillageCatalogue.Hall, VillageClass.Hall), (VillageCatalogue.Town, VillageClass.Hall),
                    (VillageCatalogue.Salvagers, VillageClass.Home), (VillageCatalogue.Rogues, VillageClass.Home),
                    (VillageCatalogue.Bank, VillageClass.Amenity), (VillageCatalogue.PublicBath, VillageClass.Amenity),
                    ("bakery", VillageClass.Stall), ("dye_shop", VillageClass.Stall), ("well", VillageClass.NotABuilding), ("someones_tent", VillageClass.NotABuilding) })
                {
                    if (VillageCatalogue.Classify(name) != want)
                        return Say($"    '{name}' is {VillageCatalogue.Classify(name)}, not {want}");
                    if (StructureLibrary.Find(name) == null)
                        return Say($"    the shelf's structure '{name}' is not on disk");
                }
                return true;
            }
    }
}
