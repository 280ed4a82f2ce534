/*
 * Checks the homesteading content and rules. The drafter's four outfit pieces are checked in
 * memory and then seeded into a scratch library, the shipped content tree is checked for his
 * files, and the plan catalogue and the ownership rules for plans are checked. The helpers at the
 * end serve the drafting-table checks: a temp folder name, quiet cleanup, a small walled cottage,
 * a read-back of a plan, a before-and-after file listing, and source text with comment lines
 * removed. Each case is a description and a lambda that returns true when every step passes. At
 * the first failing step it returns what Say gives back for a message. The int values from Check
 * are added, so every Check in a sum runs whatever the others return.
 */
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// The homesteading checks: the drafter's scripted outfit (HR43), and the
/// plan catalogue (HR49-HR51).
/// </summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Two cases. The first compares the wardrobe designs in memory, and the second seeds a
    /// throwaway library and dresses the drafter from it. The leading 0 lets every Check be joined
    /// the same way with +.
    /// </summary>
    private static int DrafterOutfit() => 0 + Check(
        "the drafter's scripted outfit (HR43): four pieces in slot order, drawn clean and whole, and his own - no piece is a copy of another trade's",
        () =>
        {
            // SequenceEqual is order-sensitive, so the right four ids in a swapped order fail as
            // well.
            if (!ArmourForgeDesign.VillagerOutfit("drafter").SequenceEqual(DrafterOutfitIds))
            {
                return Say("    VillagerOutfit(\"drafter\") is not head, jacket, legs, boots");
            }

            // Materialised once, because the list is read several times below: for the id count,
            // for the drafter filter, and once more for each piece in the copy search.
            var designs = ArmourForgeDesign.VillagersSets().ToList();
            // If there are fewer distinct ids than designs, at least two designs carry the same
            // id.
            if (designs.Select(s => s.Id).Distinct().Count() != designs.Count)
            {
                return Say("    two wardrobe pieces share an id");
            }

            // The ordinal prefix filter keeps the order VillagersSets gives. The equality on the
            // next line then pins both the order and the count to DrafterOutfitIds, and the loop
            // below indexes that list by position.
            var drafter = designs.Where(s => s.Id.StartsWith("villager_drafter_", StringComparison.Ordinal)).ToList();
            if (!drafter.Select(s => s.Id).SequenceEqual(DrafterOutfitIds))
            {
                return Say($"    the wardrobe holds {string.Join(", ", drafter.Select(s => s.Id))} for him");
            }

            // The expected kind for each position: the head piece must be a Helmet, the jacket a
            // Chest, then Legs and Boots.
            var slots = new[] { ArmourPieceKind.Helmet, ArmourPieceKind.Chest, ArmourPieceKind.Legs, ArmourPieceKind.Boots };
            for (var i = 0; i < 4; i++)
            {
                var (id, name, design) = drafter[i];
                // A piece with an empty name fails here as well as one in the wrong slot. The
                // message prints both values so either cause shows.
                if (name.Length == 0 || design.Kind != slots[i])
                {
                    return Say($"    {id} is a {design.Kind} named '{name}'");
                }

                // Any nonzero count fails, even if the cells that remain look right.
                if (design.RejectedPaintCells != 0)
                {
                    return Say($"    {id}: {design.RejectedPaintCells} cells were refused by the shell rules");
                }

                if (!design.IsFullySupported())
                {
                    return Say($"    {id} has unsupported cells");
                }

                // The shape is computed once per drafter piece. It is compared with == only
                // against designs of the same Kind from other trades, so a match across different
                // slots is never called a copy.
                var shape = DrafterPiece(design);
                foreach (var (otherId, _, other) in designs.Where(s => !s.Id.StartsWith("villager_drafter_", StringComparison.Ordinal)))
                {
                    if (other.Kind == design.Kind && DrafterPiece(other) == shape)
                    {
                        return Say($"    {id} is a copy of {otherId}");
                    }
                }
            }
            // Reached only after all four pieces pass the kind, paint, support and copy steps.
            return true;
        })
        + Check(
        "the drafter's person and clothes seed into a library (HR43): the four pieces are items the wardrobe seeds once and marks his own, and the roster seeds him dressed in them on a merchant's body",
        () =>
        {
            // A fresh GUID in "N" form (32 hex digits, no hyphens) gives each run its own folder,
            // so runs never see each other's seeded files.
            var folder = Path.Combine(Path.GetTempPath(), "bw_r1_outfit_" + Guid.NewGuid().ToString("N"));
            try
            {
                // The library is loaded, seeded with the forge examples and then settled for
                // uniqueness, in that order, before any lookup. Find below sees only what these
                // calls produced.
                var items = new ItemDatabase(folder, true);
                items.Load();
                items.EnsureForgeExamples();
                items.SettleUnique();

                var pieces = new List<ItemDefinition>();
                foreach (var id in DrafterOutfitIds)
                {
                    var item = items.Find(id);
                    if (item == null)
                    {
                        return Say($"    {id} was not seeded");
                    }
                    // Being found is not enough: each piece must also carry the Unique flag.
                    if (!item.Unique)
                    {
                        return Say($"    {id} is not marked unique: it would roll as loot");
                    }
                    pieces.Add(item);
                }
                // Four ids could still share a slot. Four distinct Slot values mean each piece
                // fills its own slot.
                if (pieces.Select(p => p.Slot).Distinct().Count() != 4)
                {
                    return Say("    the four pieces do not fill four slots");
                }

                // The roster lives in a mobs subfolder of the same scratch folder, so the finally
                // block removes it too.
                var mobs = new MobDatabase(Path.Combine(folder, "mobs"));
                mobs.Load();
                var person = mobs.ForVillager("drafter");
                if (person == null)
                {
                    return Say("    the roster seeded no drafter");
                }
                // All three must hold together. A design with the right NpcType but another Source
                // fails.
                if (!person.IsNpc || person.NpcType != "drafter" || person.Source != "Villager/drafter")
                {
                    return Say($"    the drafter's design is '{person.NpcType}' from '{person.Source}'");
                }
                if (!person.ArmourItemIds.SequenceEqual(DrafterOutfitIds))
                {
                    return Say("    the drafter's design wears " + string.Join(", ", person.ArmourItemIds));
                }

                // The body's size is the sum of the cell counts of all its parts. For example,
                // parts of 40, 20 and 20 cells give 80, and the design must then hold exactly 80
                // cells. A zero body fails on its own, so an empty design cannot match an empty
                // body.
                var body = VillagerBodies.For("drafter").Parts.Values.Sum(cells => cells.Count);
                if (body == 0 || person.Cells.Count != body)
                {
                    return Say($"    the drafter's design has {person.Cells.Count} cells, his body {body}");
                }

                // The person is dressed into a new, empty Equipment, so every worn piece counted
                // comes from Dress.
                var dressed = new Equipment();
                MobDatabase.Dress(dressed, person, items);
                return dressed.Worn.Count() == 4
                    || Say($"    dressed, he wears {dressed.Worn.Count()} pieces");
            }
            finally
            {
                // Cleanup errors of any kind are swallowed, so a folder that cannot be deleted
                // never replaces the case's result with an exception.
                try
                {
                    Directory.Delete(folder, recursive: true);
                }
                catch
                {
                }
            }
        });

    /// <summary>
    /// Unlike the seeding case, this reads the real content folders through Paths, because the
    /// package's files must exist in the tree itself.
    /// </summary>
    private static int DrafterContent() => 0 + Check(
        "the content the package delivers is in the tree, because the server reads the same files (house rule 12): the drafter's type file, his person's design, his four pieces and their once-only marker, and the table's art",
        () =>
        {
            if (!File.Exists(Path.Combine(Paths.NpcTypes, "drafter.json")))
            {
                return Say("    content/npc-types/drafter.json is missing");
            }
            var types = new NpcTypeDatabase(Paths.NpcTypes);
            types.Load();
            var drafter = types.Find("drafter");
            if (drafter == null)
            {
                return Say("    drafter.json does not load as a type");
            }
            // Information only. Nothing printed here decides the result.
            Console.WriteLine($"    (drafter.json: building '{drafter.Building}', {drafter.Jobs.Count} job(s), counter {(drafter.Merchant.Trades ? "yes" : "no")}, {drafter.Dialogue.Count} lines)");

            // His person's design: an NPC design of NpcType "drafter" wins; one
            // from the "Villager/drafter" source is taken only while none is found.
            string? designFile = null;
            // Stays 0 when the chosen design has no ArmourItemIds array. It is printed, not
            // checked.
            var worn = 0;
            if (!Directory.Exists(Paths.Mobs))
            {
                return Say("    there is no content/mobs folder");
            }
            // Ordinal ordering makes the choice repeatable when several files fall back to the
            // Source match: the same file wins on every run.
            foreach (var path in Directory.EnumerateFiles(Paths.Mobs, "*.json").OrderBy(p => p, StringComparer.Ordinal))
            {
                var text = File.ReadAllText(path);
                // A cheap case-insensitive text test skips files that never mention the drafter
                // before any JSON is parsed.
                if (!text.Contains("drafter", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                System.Text.Json.JsonDocument doc;
                try
                {
                    // A file that does not parse is skipped, not failed, so one broken mob file
                    // does not stop the search.
                    doc = System.Text.Json.JsonDocument.Parse(text);
                }
                catch (System.Text.Json.JsonException)
                {
                    continue;
                }
                // Disposes the parsed document on every path out of the block, including continue
                // and break.
                using (doc)
                {
                    var root = doc.RootElement;
                    // IsNpc must be the JSON literal true, and NpcType must be a string equal to
                    // "drafter" ignoring case.
                    var isNpc = root.TryGetProperty("IsNpc", out var isNpcEl)
                        && isNpcEl.ValueKind == System.Text.Json.JsonValueKind.True
                        && root.TryGetProperty("NpcType", out var npcType)
                        && npcType.ValueKind == System.Text.Json.JsonValueKind.String
                        && string.Equals(npcType.GetString(), "drafter", StringComparison.OrdinalIgnoreCase);
                    // This comparison is exact and case-sensitive, unlike the NpcType match above.
                    var fromGear = root.TryGetProperty("Source", out var source)
                        && source.ValueKind == System.Text.Json.JsonValueKind.String
                        && source.GetString() == "Villager/drafter";
                    if (!isNpc && !fromGear)
                    {
                        continue;
                    }
                    // Once a design is held, a later Source-only match cannot replace it. For
                    // example, if a.json matches by Source and b.json is an NPC design, b wins; if
                    // a.json is the NPC design, the loop stops there.
                    if (designFile != null && !isNpc)
                    {
                        continue;
                    }
                    designFile = Path.GetFileName(path);
                    worn = root.TryGetProperty("ArmourItemIds", out var ids) && ids.ValueKind == System.Text.Json.JsonValueKind.Array
                        ? ids.GetArrayLength()
                        : 0;
                    // The first NPC design ends the search, so no later file can override it.
                    if (isNpc)
                    {
                        break;
                    }
                }
            }
            if (designFile == null)
            {
                return Say("    content/mobs holds no design of the drafter's person (no NPC design of NpcType drafter, none from Villager/drafter)");
            }
            Console.WriteLine($"    (his person: content/mobs/{designFile}, wearing {worn} piece(s))");

            // The marker is read one id per line, trimmed and matched ignoring case. If the marker
            // is missing, the set is empty and the first id fails the marker test.
            var marker = Path.Combine(Paths.Items, ".seeded");
            var wardrobe = File.Exists(marker)
                ? new HashSet<string>(File.ReadAllLines(marker).Select(l => l.Trim()), StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in DrafterOutfitIds)
            {
                // Each id needs both its item file and its line in the marker. Either one alone
                // fails.
                if (!File.Exists(Path.Combine(Paths.Items, id + ".json")))
                {
                    return Say($"    content/items/{id}.json is missing");
                }
                if (!wardrobe.Contains(id))
                {
                    return Say($"    content/items/.seeded does not list {id}");
                }
            }

            // The last step: the table's art file must be present.
            return File.Exists(Path.Combine(Paths.AssetDesigns, "bench_drafting.json"))
                || Say("    content/assets/bench_drafting.json (the drafting table) is missing");
        });

    /// <summary>
    /// Two cases. The first checks the catalogue's contents and how plans are found, and the second
    /// checks who owns a plan.
    /// </summary>
    private static int DrafterPlans() => 0 + Check(
        "the plan catalogue (HR49-HR51, and the homes of package HP): the six plans the spec ruled keep their code-constant prices among the rest of the shelf - the street houses, the homes, the windmills, never the farmhouse - each a building the library ships and a plan_ id of its own, found again by name and by training id, no two alike",
        () =>
        {
            // The six are fixtures: the spec rules their prices, so the check
            // names them rather than reading its expectation from the same
            // table it is checking.
            var ruled = new (string Building, int Price)[]
            {
                ("cottage_small", 1000), ("cottage_wide", 1250),
                ("house_tall", 1750), ("house_gable", 2000),
                ("farm_windmill", 3000), ("farm_windmill_great", 4500),
            };

            // Six is the floor. The catalogue may hold more plans than the ruled ones.
            var catalogue = HomesteadPlans.Catalogue;
            if (catalogue.Count < ruled.Length)
            {
                return Say($"    the catalogue holds {catalogue.Count} plans, fewer than the {ruled.Length} the spec ruled");
            }
            foreach (var (building, price) in ruled)
            {
                // The property pattern catches a missing plan and a wrong price in one test. The
                // message looks the plan up again to print its price, or "not sold".
                if (HomesteadPlans.Find(building) is not { } plan || plan.Price != price)
                {
                    return Say($"    {building} is {HomesteadPlans.Find(building)?.Price.ToString() ?? "not sold"}, not the ruled {price}");
                }
            }

            foreach (var listing in catalogue)
            {
                // The id must be "plan_" followed by the structure name exactly. For example,
                // cottage_small must carry plan_cottage_small.
                if (listing.Display.Length == 0 || listing.Id != "plan_" + listing.Structure)
                {
                    return Say($"    plan {listing.Structure} has the id '{listing.Id}' and the name '{listing.Display}'");
                }
                if (StructureLibrary.Find(listing.Structure) == null)
                {
                    return Say($"    the library ships no structure '{listing.Structure}'");
                }
                // Find is expected to match names ignoring case, so the upper-cased name must
                // return this same listing. The training id must return it too.
                if (HomesteadPlans.Find(listing.Structure.ToUpperInvariant()) != listing
                    || HomesteadPlans.FindByTrainingId(listing.Id) != listing)
                {
                    return Say($"    {listing.Structure} is not found again by name and by training id");
                }
                if (!HomesteadPlans.IsPlanTraining(listing.Id))
                {
                    return Say($"    {listing.Id} is not a plan training");
                }
                if (listing.Price <= 0)
                {
                    return Say($"    {listing.Structure} is free");
                }
            }

            // Display names are compared with the default, case-sensitive comparer.
            if (catalogue.Select(l => l.Display).Distinct().Count() != catalogue.Count)
            {
                return Say("    two plans share a name");
            }
            // Structures are compared ignoring case, so "Cottage_Small" and "cottage_small" would
            // count as one building listed twice.
            if (catalogue.Select(l => l.Structure).Distinct(StringComparer.OrdinalIgnoreCase).Count() != catalogue.Count)
            {
                return Say("    a building is listed twice");
            }

            // The farmhouse is not offered, no plan is taken for it, and
            // nothing that is not a plan is taken for one.
            if (catalogue.Any(l => l.Structure.Contains("farmhouse", StringComparison.Ordinal)))
            {
                return Say("    the farmhouse is for sale: it is not offered");
            }
            // Four negatives: the farmhouse by name, the farmhouse's would-be plan id, a training
            // id that is not a plan, and a null name. Each must come back empty or false.
            if (HomesteadPlans.Find("farm_farmhouse") != null
                || HomesteadPlans.IsPlanTraining("plan_farm_farmhouse")
                || HomesteadPlans.IsPlanTraining("learn_draft")
                || HomesteadPlans.Find(null) != null)
            {
                return Say("    something that is not a plan is taken for one");
            }

            // Every street house is on the shelf, priced inside the spec's band.
            foreach (var home in SettlementSource.StreetHomes)
            {
                // The band is inclusive: a home priced 2,000 passes, and 2,001 fails.
                if (HomesteadPlans.Find(home) is not { } plan || plan.Price < 1000 || plan.Price > 2000)
                {
                    return Say($"    the street house {home} is not on the shelf at a price in the spec's 1,000-2,000 band");
                }
            }

            // Every plan_ training must map back to a catalogue plan at the same price, be taught
            // by the Drafter, and have a bench other than Drafting.
            foreach (var offer in Trainings.All.Where(o => o.Id.StartsWith("plan_", StringComparison.Ordinal)))
            {
                if (HomesteadPlans.FindByTrainingId(offer.Id) is not { } plan || offer.Price != plan.Price
                    || offer.Teacher != Teacher.Drafter || offer.Bench == BenchKind.Drafting)
                {
                    return Say($"    the offer {offer.Id} is not the catalogue's plan");
                }
            }
            // The reverse direction: every listing must have a training offer, so the catalogue
            // and the trainings match both ways.
            foreach (var listing in catalogue)
            {
                var offer = Trainings.Find(listing.Id);
                if (offer == null)
                {
                    return Say($"    the drafter sells no plan of {listing.Structure}");
                }
            }
            return true;
        })
        + Check(
        "who owns a plan (HR50): a prefab plan by what was BOUGHT or UNLOCK ALL, a drafted plan by its OWNER in the store - never Trainings.MayMake (true outside a bench session), never a shipped name vouched for by a stored plan, never a training id",
        () =>
        {
            // Closing any open session makes the MayMake guard below test the state outside a
            // session.
            BenchSession.Close();
            var nobody = new Player();
            // MayMake reports every structure permitted outside a bench session, by design.
            if (!Trainings.MayMake("plan_cottage_small"))
            {
                return Say("    FLOOR: MayMake no longer says yes outside a session - this check was built on that trap");
            }

            // A fresh player has learned nothing and does not have UNLOCK ALL, so every listing
            // must come back unowned.
            if (HomesteadPlans.Owns(nobody, "cottage_small", 0, null))
            {
                return Say("    a player who bought nothing owns the small cottage's plan");
            }

            // The buyer also learns the farmhouse's plan id. Because the farmhouse is not in the
            // catalogue, learning that id must still grant nothing (checked below).
            var buyer = new Player();
            buyer.Learn("plan_cottage_small");
            buyer.Learn("plan_farm_farmhouse");
            if (!HomesteadPlans.Owns(buyer, "cottage_small", 0, null))
            {
                return Say("    a bought plan is not owned");
            }
            // The structure library is case-sensitive, so a case variant of a
            // bought plan's name is not owning it.
            if (StructureLibrary.Find("cottage_small") == null || StructureLibrary.Find("COTTAGE_SMALL") != null)
            {
                return Say("    FLOOR: the structure library is not case-sensitive - this line would prove nothing");
            }
            // Find matches names ignoring case, but Owns must not: only the exact name of a bought
            // plan counts.
            if (HomesteadPlans.Owns(buyer, "COTTAGE_SMALL", 0, null)
                || HomesteadPlans.Owns(buyer, "Cottage_Small", 0, null))
            {
                return Say("    a case variant of a bought plan's name is owned, and the library would find no such building");
            }
            if (HomesteadPlans.Owns(buyer, "cottage_wide", 0, null))
            {
                return Say("    one plan bought another");
            }
            // Owns takes a structure name. Passing the training id that was actually learned must
            // not count as owning.
            if (HomesteadPlans.Owns(buyer, "plan_cottage_small", 0, null))
            {
                return Say("    a training id is taken for a plan's name");
            }
            if (HomesteadPlans.Owns(buyer, "farm_farmhouse", 0, null))
            {
                return Say("    the farmhouse, which is not sold, is owned");
            }
            // Both null and the empty string must be refused, even for a player who owns plans.
            if (HomesteadPlans.Owns(buyer, null, 0, null) || HomesteadPlans.Owns(buyer, "", 0, null))
            {
                return Say("    nothing is owned");
            }

            // A single toggle on a fresh player is the UNLOCK ALL state the following steps rely
            // on.
            var admiral = new Player();
            admiral.ToggleUnlockAll();
            foreach (var listing in HomesteadPlans.Catalogue)
            {
                if (!HomesteadPlans.Owns(admiral, listing.Structure, 0, null))
                {
                    return Say($"    UNLOCK ALL does not open the {listing.Structure} plan");
                }
            }
            // UNLOCK ALL covers only catalogue names. A building outside the catalogue and a
            // well-formed drafted id with no stored plan are both refused.
            if (HomesteadPlans.Owns(admiral, "town_hall", 0, null)
                || HomesteadPlans.Owns(admiral, "hp_0123456789abcdef", 0, null))
            {
                return Say("    UNLOCK ALL opens a building that is no plan, or a drafted plan nobody drew");
            }
            if (HomesteadPlans.Owns(admiral, "FARM_WINDMILL", 0, null))
            {
                return Say("    UNLOCK ALL opens a case variant of a plan's name");
            }

            // A drafted plan is owned by its owner, through the store.
            var stored = new List<SavedPlan>
            {
                new() { Id = "hp_0123456789abcdef", Name = "MY HOUSE", Owner = 5 },
                new() { Id = "farm_windmill", Name = "NOT A DRAFT", Owner = 0 },
            };
            // The stored entry's Owner is 5, so asking as owner 5 must succeed without any
            // purchase.
            if (!HomesteadPlans.Owns(nobody, "hp_0123456789abcdef", 5, stored))
            {
                return Say("    the owner does not own the plan he drew");
            }
            // A different owner id is refused, and so is 0.
            if (HomesteadPlans.Owns(nobody, "hp_0123456789abcdef", 6, stored)
                || HomesteadPlans.Owns(nobody, "hp_0123456789abcdef", 0, stored))
            {
                return Say("    somebody else owns a plan another player drew");
            }
            // With no store, or an empty one, the same id and owner are refused: ownership of a
            // drafted plan comes only from the store.
            if (HomesteadPlans.Owns(nobody, "hp_0123456789abcdef", 5, null)
                || HomesteadPlans.Owns(nobody, "hp_0123456789abcdef", 5, Array.Empty<SavedPlan>()))
            {
                return Say("    a plan nobody stored is owned");
            }
            // The stored entry with a shipped building's id and Owner 0 must not make that
            // building owned for owner 0.
            if (HomesteadPlans.Owns(nobody, "farm_windmill", 0, stored))
            {
                return Say("    a stored plan named like a shipped building vouched for the shipped building");
            }

            // A well-formed drafted id is "hp_" followed by sixteen lowercase hex digits.
            var minted = new[] { "hp_0123456789abcdef", "hp_fedcba9876543210", "hp_0000000000000000" };
            // Each entry breaks the form in one way: null, empty, a bare prefix, fifteen or
            // seventeen digits, a non-hex letter, uppercase hex, an uppercase prefix, a shipped
            // name, a trailing newline, or a leading space.
            var refused = new string?[]
            {
                null, "", "hp_", "hp_0123456789abcde", "hp_0123456789abcdef0",
                "hp_0123456789abcdeg", "hp_0123456789ABCDEF", "HP_0123456789abcdef",
                "cottage_small", "hp_0123456789abcdef\n", " hp_0123456789abcdef",
            };
            if (minted.Any(id => !HomesteadPlans.IsDraftedId(id)))
            {
                return Say("    a well-formed drafted id is refused");
            }
            // First runs only when some malformed id was accepted, because || short-circuits. So
            // it always finds a match and never throws.
            return !refused.Any(HomesteadPlans.IsDraftedId)
                || Say("    a malformed drafted id is accepted: " + refused.First(HomesteadPlans.IsDraftedId));
        });

    /// <summary>
    /// The eleven table checks run in this order. Because the results are added, every one runs
    /// even when an earlier one fails.
    /// </summary>
    internal static int RunDraftingTable() => 0
        + TableStaging()
        + TableStance()
        + TableWiring()
        + TablePlans()
        + TableHostile()
        + TableShelf()
        + TableDials()
        + TableScreen()
        + TableNothingReachesTheWorld()
        + TableOffice()
        + TableLayouts();

    /// <summary>One folder per check, under the system temp path.</summary>
    private static string TableTemp(string tag) =>
        Path.Combine(Path.GetTempPath(), "bw_table_" + tag + "_" + Guid.NewGuid().ToString("N"));

    /// <summary>Removes a check's scratch folder, quietly: the machine may be busy.</summary>
    private static void TableClean(string folder)
    {
        // Only IO and access errors are swallowed. Any other exception still propagates to the
        // caller.
        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// A small test building: a six-by-`length` floor, walls three high on
    /// all four sides, a flat roof, and a two-block door in the far x wall.
    /// </summary>
    private static FreeBuilding TableCottage(int length = 8)
    {
        // The floor spans x from 10 to x1 and z from 10 to 15, which is six cells across z, at
        // height 0.
        var design = new FreeBuilding();
        // The floor.
        const int z0 = 10, z1 = 15, y0 = 0;
        // For example, length 8 gives x1 = 17, so the floor is 8 by 6 cells.
        var x1 = 10 + length - 1;
        for (var z = z0; z <= z1; z++)
        {
            for (var x = 10; x <= x1; x++)
            {
                design.SetBlock(x, y0, z, "FLOOR");
            }
        }
        var doorZ0 = 12;
        var doorZ1 = 13;
        for (var y = 1; y <= 3; y++)
        {
            for (var z = z0; z <= z1; z++)
            {
                for (var x = 10; x <= x1; x++)
                {
                    // Interior cells are skipped, so only the outer ring at x 10 or x1, or z 10 or
                    // 15, gets a wall or door block.
                    if (x != 10 && x != x1 && z != z0 && z != z1)
                    {
                        continue;
                    }
                    // The door is cut into the middle of the x1 wall, two blocks high.
                    var hole = x == x1 && z >= doorZ0 && z <= doorZ1 && y <= 2;
                    design.SetBlock(x, y, z, hole ? "DOOR" : "WALL");
                }
            }
        }
        // The roof at height 4 covers the whole footprint, including the columns above the walls.
        for (var z = z0; z <= z1; z++)
        {
            for (var x = 10; x <= x1; x++)
            {
                design.SetBlock(x, 4, z, "ROOF");
            }
        }
        // The registered door uses the same box as the DOOR blocks. A refusal throws, because
        // every later case expects a valid building.
        if (!design.AddDoor(new StructureDoor
        {
            X0 = x1,
            X1 = x1,
            Y0 = 1,
            Y1 = 2,
            Z0 = doorZ0,
            Z1 = doorZ1,
        }, out var refused))
        {
            throw new InvalidOperationException("the fixture's door was refused: " + refused);
        }
        return design;
    }

    /// <summary>Reads a plan's bytes back into the design they are, for later cases.</summary>
    private static FreeBuilding TableReopen(FreeBuilding design) =>
        PlayerPlans.Read(PlayerPlans.Canonical(design), out var refusal)
        ?? throw new InvalidOperationException("the fixture does not read back: " + refusal);

    /// <summary>
    /// What a table check compares before and after: every file's path, size
    /// and last-write time, ordered - so a check that wrote a file would show
    /// in it.
    /// </summary>
    private static string TableListing(params string[] folders)
    {
        // One line per file, so any added, removed, resized or rewritten file changes the joined
        // string.
        var lines = new List<string>();
        foreach (var folder in folders)
        {
            if (!Directory.Exists(folder))
            {
                // A missing folder still adds a line, so a folder created between two listings
                // changes the result.
                lines.Add(folder + ": (none)");
                continue;
            }
            // The recursive search is sorted ordinally, so two listings of unchanged folders give
            // the same string.
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .OrderBy(f => f, StringComparer.Ordinal))
            {
                var info = new FileInfo(file);
                // Path, size in bytes and last-write ticks in UTC: a rewrite of the same length
                // still differs by its time.
                lines.Add($"{file}|{info.Length}|{info.LastWriteTimeUtc.Ticks}");
            }
        }
        return string.Join("\n", lines);
    }

    /// <summary>The code of a source file without its comment lines - read as text, never executed.</summary>
    private static string TableCode(string source) =>
        string.Join("\n", source.Split('\n').Where(line => !line.TrimStart().StartsWith("//", StringComparison.Ordinal)));
}
