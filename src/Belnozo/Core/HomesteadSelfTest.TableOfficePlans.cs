using System.Text.Json;
using System.Text.RegularExpressions;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>The drafter's office and the plans players draw at its table: ids that are the plan's content, round trips through the pack, refusals, and copies of the plans the drafter sells.</summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>The canonical text of the smallest plan, exactly as <see cref="PlayerPlans"/> writes it: a single floor block at (20, 0, 20). Held as text, asserted, and pinned once.</summary>
    private const string TableTinyText = "{\"v\":1,\"blocks\":[[20,20,0,0,20,20,\"FLOOR\"]],\"detail\":[],\"doors\":[],\"floor\":null}";

    /// <summary>The id that drawing takes. NEVER change this constant to make a failure pass: a change is a different plan.</summary>
    private const string TableTinyId = "hp_b7929551034fcc8d";

    /// <summary>The drafter's office as shipped: filed under C - trades with no role, not for sale and posting no guard, big enough to be an office, with a front door that opens +X and its original kept aside; its forge design is free-form and saves back to exactly the structure; and it holds one drafting table and a spot for the drafter inside its walls.</summary>
    private static int TableOffice()
    {
        int failures = 0;
        failures += Check("the drafter's office is a scripted placeholder with its forge design in step (the Free-form HARD RULE): the structure drafters_office is filed under 'C - trades' with no role, no price, no board and no guards, its front door opens +X, its original is kept aside - and its design village-drafters-office saves back to exactly that structure, so no SAVE in the forge ever changes it", () =>
        {
            StructureDefinition? office = StructureLibrary.Find("drafters_office");
            if (office is null)
            {
                return Say("    the world has no structure 'drafters_office'");
            }

            if (office.Group != "C — trades")
            {
                return Say($"    the office is filed under '{office.Group}', not C - trades");
            }

            // An empty role is the only value accepted, since any role lets a village build it as
            // a house.
            if (office.Role != "")
            {
                return Say($"    the office has the role '{office.Role}': a village would build it as a house");
            }

            if ((office.Price != 0) || (office.SaleSign is not null)
                || (office.GuardPosts is { Count: > 0 }))
            {
                return Say("    the office is for sale, or posts a guard");
            }

            // Below 12 x 6 x 12 (X by Y by Z) the office is reported as too small.
            if ((office.SizeX < 12) || (office.SizeZ < 12) || (office.SizeY < 6))
            {
                return Say($"    the office is {office.SizeX} x {office.SizeY} x {office.SizeZ}: too small to hold a drafter and his table");
            }

            DrafterOffices.Shape? front = DrafterOffices.ShapeOf(office);
            // A front span under 2 is treated as no usable front door, the same as no shape at
            // all.
            if ((front is null) || (front.Value.Span < 2))
            {
                return Say("    the office has no front door that opens +X (a street cannot reach it)");
            }

            // The original is kept aside.
            string original = Path.Combine(Paths.Structures, "originals", "drafters_office.json");
            if (!File.Exists(original))
            {
                return Say("    the delivered original of the office is not kept aside (originals/)");
            }

            // The office's design in the world is in the forge's format, and a SAVE would not change the structure.
            BuildingDatabase forge = new(Paths.Buildings);
            forge.Load();

            // The design is found through its Source, not its own name, which is checked
            // separately at the end.
            BuildingBlueprint? design = forge.All.FirstOrDefault(
                d => string.Equals(d.Source, office.Name, StringComparison.Ordinal));
            if (design is null)
            {
                return Say("    the office has no forge design: a SAVE of a neighbour could never find it, and the forge would not show it");
            }

            if (!design.IsFreeForm)
            {
                return Say("    the office's design is in the old forge's format");
            }

            // An empty difference list means saving this design in the forge would write back the
            // structure unchanged.
            List<string> diff = DesignSync.Differences(design, office);
            if (diff.Count > 0)
            {
                return Say($"    the office's design would change the structure on SAVE: {string.Join("; ", diff)}");
            }

            // The check passes only when the design's own name is exactly "Drafters Office".
            return (design.Name == "Drafters Office") || Say($"    the design is called '{design.Name}'");
        });

        // The drafter and his table are in the office: one drafting table on the ground floor inside the walls, and the drafter's spot is open floor inside the walls, clear of every piece.
        failures += Check("the drafter and his table are IN the office (HR43, HR46): exactly one drafting table stands on the ground floor inside the walls, the bench keeper reads it as a drafting table, and the drafter's spot is open floor inside, clear of every piece", () =>
        {
            BuildingDatabase db = new(Paths.Buildings);
            db.Load();

            BuildingBlueprint? design = db.All.FirstOrDefault(
                d => string.Equals(d.Source, "drafters_office", StringComparison.Ordinal));
            if (design is null)
            {
                return Say("    the office has no forge design");
            }
            List<BuildingFurnitureItem> tables = design.Furniture
                .Where(f => Benches.KindOf(f.AssetId) == BenchKind.Drafting).ToList();

            if (tables.Count != 1)
            {
                return Say($"    the office holds {tables.Count} drafting tables, not one");
            }

            // Exactly one drafting table could still be an upper-floor one or a different asset of
            // the same kind, so both are ruled out here.
            if ((tables[0].AssetId != Benches.AssetOf(BenchKind.Drafting)) || tables[0].Upper)
            {
                return Say("    the table is not the ground floor's bench_drafting");
            }

            FreeBuilding free = FreeBuilding.Open(design);
            (int, int, int, int, int, int)? wallBounds = free.Bounds();
            if (wallBounds is null)
            {
                return Say("    the office is empty");
            }
            (int minX, _, int minZ, int maxX, _, int maxZ) = wallBounds.Value;

            // The inequalities are strict, so a table standing on the wall line itself counts as
            // outside.
            if ((tables[0].X <= minX) || (tables[0].X >= maxX)
                || (tables[0].Z <= minZ) || (tables[0].Z >= maxZ))
            {
                return Say("    the drafting table stands outside the walls");
            }

            (int npcX, int npcZ)? spawn = free.NpcSpawn;
            if (spawn is null)
            {
                return Say("    the drafter has no spot to stand on");
            }

            // Open floor and furniture cover are checked separately, since a cell can be floor and
            // still lie under a piece.
            if (!free.OpenFloor(spawn.Value.npcX, spawn.Value.npcZ))
            {
                return Say($"    the drafter's spot ({spawn.Value.npcX}, {spawn.Value.npcZ}) is not open floor");
            }

            if (free.FurnitureCovers(spawn.Value.npcX, spawn.Value.npcZ))
            {
                return Say($"    the drafter stands inside a piece of furniture");
            }

            // The spot uses the same strict bounds as the table, so the drafter cannot stand in
            // the wall ring either.
            if ((spawn.Value.npcX <= minX) || (spawn.Value.npcX >= maxX)
                || (spawn.Value.npcZ <= minZ) || (spawn.Value.npcZ >= maxZ))
            {
                return Say("    the drafter stands outside the walls");
            }

            NpcTypeBlueprint? drafter = NpcTypeDatabase.Shipped()
                .FirstOrDefault(t => t.Id == "drafter");
            return (string.Equals(drafter?.Building, "drafters_office", StringComparison.Ordinal))
                || Say("    the drafter's type does not live in the office");
        });

        return failures;
    }

    /// <summary>Player plans: a plan's id is its content, so the same drawing has one id whatever its name or the order it was laid in, and any edit makes a new plan; a plan round-trips through its pack and stands as a structure named by its id, in memory only; every drawing a plan may never be kept as is refused with the validator's own reason; and every plan the drafter sells copies into a drawing that can be kept as a plan, without touching the shipped design.</summary>
    private static int TablePlans()
    {
        int failures = 0;
        failures += Check("a plan's id is its content (HR50): hp_ and sixteen hex digits of the canonical text - the same drawing laid in another order is the same plan, ANY edit is a new one, the name is no part of it - and the smallest plan's text and id are pinned for ever", () =>
        {
            FreeBuilding table = TableCottage(8);

            string id = PlayerPlans.IdFor(table);
            // The pattern ends in \z rather than $, because $ would also accept a trailing newline
            // after the sixteen digits.
            if (!HomesteadPlans.IsDraftedId(id) || !Regex.IsMatch(id, "^hp_[0-9a-f]{16}\\z"))
            {
                return Say($"    '{id}' is not hp_ and sixteen lower-case hex digits");
            }

            if (PlayerPlans.IdFor(TableCottage(8)) != id)
            {
                return Say("    the same drawing made twice has two ids");
            }

            if (PlayerPlans.IdOf(PlayerPlans.Canonical(table)) != id)
            {
                return Say("    IdFor is not the address of the canonical text");
            }

            // The same drawing set down in another order is the same drawing: the id is the drawing's contents, not the order it was drawn in.
            FreeBuilding flipped = new();
            // Cells are replayed in reverse order into a fresh drawing, so the id can only match
            // if the canonical text sorts its contents instead of following insertion order.
            foreach ((var at, string mat) in table.BlockCells.Reverse())
            {
                flipped.SetBlock(at.Item1, at.Item2, at.Item3, mat);
            }
            // Doors are copied field by field into new instances, so the second drawing shares no
            // door object with the first.
            foreach (StructureDoor door in table.Doors)
            {
                _ = flipped.AddDoor(new StructureDoor
                {
                    X0 = door.X0,
                    X1 = door.X1,
                    Y0 = door.Y0,
                    Y1 = door.Y1,
                    Z0 = door.Z0,
                    Z1 = door.Z1,
                }, out string? _);
            }

            if (PlayerPlans.IdFor(flipped) != id)
            {
                return Say("    laying the same cells in another order makes another plan");
            }

            // Every other edit is a new plan: a block laid, a block painted, a block taken away, a detail cell, a door, a floor mark - each asserted on its own.
            foreach ((string act, Action<FreeBuilding> edit) in new (string Act, Action<FreeBuilding> Edit)[]
            {
                ("a block laid", d => d.SetBlock(30, 0, 30, "FLOOR")),
                ("a block painted", d => d.SetBlock(10, 1, 10, "FRAME")),
                ("a block taken away", d => d.RemoveBlock(14, 4, 12)),
                ("a detail cell", d => d.SetQuarter(60, 20, 60, "PLANK")),
                ("another door", d => _ = d.AddDoor(new StructureDoor
                {
                    X0 = 10, X1 = 10, Y0 = 1, Y1 = 2, Z0 = 12, Z1 = 13,
                }, out string? _)),
                ("a floor mark", d => _ = d.SetUpperMark(new BuildingFloorMark
                {
                    Y = 4, X0 = 11, X1 = 16, Z0 = 11, Z1 = 14,
                }, out string? _)),
            })
            {
                // Each edit starts from a fresh cottage, so the edits never stack and each one is
                // judged alone against the untouched id.
                FreeBuilding edited = TableCottage(8);
                int versionBefore = edited.Version;
                edit(edited);
                // An edit that leaves Version unchanged did nothing to the drawing. A matching id
                // would then prove nothing, so this is reported as a fixture fault, not as an id
                // fault.
                if (edited.Version == versionBefore)
                {
                    return Say($"    FLOOR: the fixture's edit '{act}' changed nothing, which proves nothing about the id");
                }

                if (PlayerPlans.IdFor(edited) == id)
                {
                    return Say($"    {act} leaves the plan's id as it was: an edit would overwrite the old plan");
                }
            }

            // The name is no part of the address: two plans of one drawing are one file.
            SavedPlan? kept = PlayerPlans.Make(table, "Alpha", 0L, out string? reason);
            // The same out variable is reused, so only the second call's reason survives. The
            // check below looks only at the two results.
            SavedPlan? copy = PlayerPlans.Make(table, "Beta", 0L, out reason);
            // Both names must survive on the plans while the ids stay equal: one file per drawing,
            // whatever it is called.
            if ((kept is null) || (copy is null) || (kept.Id != copy.Id) || (kept.Name == copy.Name))
            {
                return Say("    the name is part of the plan's id, or a plan lost its name");
            }

            if (kept.Id != id)
            {
                return Say("    Make addressed the plan by something other than its canonical text");
            }

            // The smallest plan, pinned: the text and its id never move.
            FreeBuilding small = new();
            // This must stay the only cell, because any extra state would change the pinned text
            // and its id together.
            small.SetBlock(20, 0, 20, "FLOOR");
            if (PlayerPlans.Canonical(small) != TableTinyText)
            {
                return Say($"    the canonical text moved: {PlayerPlans.Canonical(small)}");
            }

            // The id is compared to a constant rather than recomputed, so a change to the hashing
            // or to the canonical text shows here even when the rest of this check stays
            // self-consistent.
            return (PlayerPlans.IdFor(small) == TableTinyId)
                || Say($"    the id of the smallest plan moved: {PlayerPlans.IdFor(small)}");
        });

        failures += Check("a plan round-trips (HR50): made, packed and opened again it is the same drawing - blocks, detail, doors and floor mark - the pack is small, and it stands as a structure named by its id with no role, in memory only", () =>
        {
            FreeBuilding table = TableCottage(8);
            table.SetQuarter(60, 20, 60, "PLANK");
            table.SetQuarter(61, 20, 60, "BRASS");
            _ = table.SetUpperMark(new BuildingFloorMark
            {
                Y = 4, X0 = 11, X1 = 16, Z0 = 11, Z1 = 14,
            }, out string? _);

            // The name's outer spaces are trimmed and its inner run of spaces is kept, so "  My
            // Cottage  " must come back as "My   Cottage". Owner 7 must come back as given.
            SavedPlan? saved = PlayerPlans.Make(table, "  My   Cottage  ", 7L, out string? reason);
            if (saved is null)
            {
                return Say($"    a good drawing was refused: {reason}");
            }

            if ((saved.Owner != 7L) || (saved.Name != "My   Cottage"))
            {
                return Say($"    the plan is '{saved.Name}' of owner {saved.Owner}");
            }

            FreeBuilding? opened = PlayerPlans.Open(saved, out reason);
            if (opened is null)
            {
                return Say($"    a kept plan does not open: {reason}");
            }

            // Comparing canonical texts checks the whole drawing at once. The counts below then
            // name which part was lost.
            if (PlayerPlans.Canonical(opened) != PlayerPlans.Canonical(table))
            {
                return Say("    the plan opens as another drawing");
            }

            if ((opened.BlockCount != table.BlockCount) || (opened.QuarterCount != table.QuarterCount)
                || (opened.Doors.Count != table.Doors.Count) || (opened.UpperMark is null))
            {
                return Say("    the plan lost a count: blocks, detail, doors or the floor mark");
            }

            // An opened plan carries nothing but cells.
            if ((opened.Furniture.Count > 0) || (opened.NpcSpawn is not null)
                || (opened.SaleSign is not null) || (opened.GuardPosts.Count > 0) || (opened.Price != 0))
            {
                return Say("    an opened plan carries something that is not cells");
            }

            // The pack is small and steady.
            if ((saved.Packed.Length > 6000) || (saved.Packed.Length == 0))
            {
                return Say($"    the cottage packs to {saved.Packed.Length} characters");
            }

            // Packing the same drawing again must give the identical string, or equal plans could
            // be stored as different text.
            if (PlayerPlans.Pack(table) != saved.Packed)
            {
                return Say("    packing is not deterministic");
            }

            StructureDefinition? structure = PlayerPlans.Definition(saved, out reason);
            if (structure is null)
            {
                return Say($"    a kept plan has no structure: {reason}");
            }

            // The structure is named by the plan's id and has no role, so no village builds it as a house; it places no villager, sells nothing and posts no guard.
            if ((structure.Name != saved.Id) || (structure.Role != ""))
            {
                return Say($"    the structure is '{structure.Name}' with role '{structure.Role}'");
            }

            // The plan's structure stands in memory only, never in the structure library.
            if (StructureLibrary.Find(saved.Id) is not null)
            {
                return Say("    a plan was put in the structure library: it must stand in memory only");
            }

            if ((structure.SizeX < 8) || (structure.SizeZ < 6))
            {
                return Say($"    the structure is {structure.SizeX} x {structure.SizeZ}");
            }

            if ((structure.NpcSpawnX is not null) || (structure.NpcSpawnZ is not null)
                || (structure.Price != 0) || (structure.SaleSign is not null)
                || (structure.GuardPosts is { Count: > 0 }))
            {
                return Say("    the plan's structure carries a villager, a price, a sign or a guard");
            }

            // A pack that does not read back makes no structure.
            return (PlayerPlans.Definition(new SavedPlan { Id = saved.Id, Name = "x", Packed = "AAAA" }, out reason) is null)
                || Say("    a plan that does not read still stands as a structure");
        });

        // The refusals are the validator's, and Make refuses with the same reason.
        failures += Check("what a plan may never carry (HR50): every drawing that has furniture, a villager, a FOR SALE board, a guard or a price, a hidden wall, hidden light or water, too many blocks, detail, doors or pieces, a door that lost its jamb, or a floor mark with no floor - is REFUSED WHOLE, in the bench's voice, and never clamped", () =>
        {
            foreach ((string act, string limb, Func<FreeBuilding> make) in TableBadDrawings())
            {
                FreeBuilding drawing = make();

                // Problem is the single source of refusal reasons. Make is checked further down to
                // repeat its text exactly.
                string? refusal = PlayerPlans.Problem(drawing);
                if (refusal is null)
                {
                    return Say($"    {act} is accepted as a plan");
                }

                // The match is ordinal and case-sensitive, so the limb fragment must appear in
                // capitals exactly as listed in TableBadDrawings.
                if (!refusal.Contains(limb, StringComparison.Ordinal))
                {
                    return Say($"    {act} is refused with '{refusal}', which does not say {limb}");
                }

                // A refusal passes only if upper-casing it changes nothing, meaning it is written
                // wholly in capitals.
                if (refusal != refusal.ToUpperInvariant())
                {
                    return Say($"    {act} is refused in the wrong voice: '{refusal}'");
                }

                // Make refuses the same drawing with the validator's own reason, word for word.
                if (PlayerPlans.Make(drawing, "x", 0L, out string? withheld) is not null
                    || (withheld != refusal))
                {
                    return Say($"    {act}: Make does not refuse with the validator's own reason ('{withheld}')");
                }
            }

            // The base cottage must itself be accepted. Otherwise every refusal above could be
            // coming from the fixture and not from the limb under test.
            return PlayerPlans.Problem(TableCottage(8)) is null
                || Say($"    FLOOR: the fixture cottage is refused: {PlayerPlans.Problem(TableCottage(8))}");
        });

        // Every plan the drafter sells copies into a drawing that carries only cells - no furniture, villager, board, guard, price, source or forbidden material - can be kept as a plan and opened again, and copying leaves the shipped design as it was.
        failures += Check("a copy of a plan the player owns (HR49): every one of the plans the drafter sells copies into a drawing with no furniture, villager, board, guard, price or hidden block - that can be kept as a plan of its own - and the shipped building is not touched", () =>
        {
            BuildingDatabase forge = new(Paths.Buildings);
            forge.Load();

            foreach (HomesteadPlans.Listing listing in HomesteadPlans.Catalogue)
            {
                BuildingBlueprint? design = forge.All.FirstOrDefault(
                    d => string.Equals(d.Source, listing.Structure, StringComparison.OrdinalIgnoreCase));
                if (design is null)
                {
                    return Say($"    the world has no design of {listing.Structure}: the copy of its plan would not be there");
                }

                // The design is snapshotted as JSON before copying and compared after, so any
                // change Copy makes to the shipped design shows as a text difference.
                string before = JsonSerializer.Serialize(design);

                FreeBuilding copy = PlayerPlans.Copy(design);
                if ((copy.Furniture.Count != 0) || (copy.NpcSpawn is not null) || (copy.SaleSign is not null)
                    || (copy.GuardPosts.Count != 0) || (copy.Price != 0) || (copy.Source is not null))
                {
                    return Say($"    the copy of {listing.Structure} still carries something that is not cells");
                }

                // Only full blocks are scanned for forbidden materials. Detail cells are left to
                // Make's own validation below.
                if (copy.BlockCells.Values.Any(m => PlayerPlans.ForbiddenMaterials.Contains(m)))
                {
                    return Say($"    the copy of {listing.Structure} still has a hidden wall, hidden light or water");
                }

                if (copy.BlockCount == 0)
                {
                    return Say($"    the copy of {listing.Structure} is empty");
                }

                SavedPlan? saved = PlayerPlans.Make(copy, listing.Display, 0L, out string? reason);
                if (saved is null)
                {
                    return Say($"    the copy of {listing.Structure} cannot be kept as a plan: {reason} " +
                        $"({copy.BlockCount:N0} blocks, {copy.QuarterCount:N0} detail)");
                }

                FreeBuilding? reopened = PlayerPlans.Open(saved, out reason);
                // Only the block count is compared after reopening, since the copy's full contents
                // were already checked by Make accepting it.
                if ((reopened is null) || (reopened.BlockCount != copy.BlockCount))
                {
                    return Say($"    the copy of {listing.Structure} does not come back from the shelf");
                }

                if (JsonSerializer.Serialize(design) != before)
                {
                    return Say($"    copying {listing.Structure} changed the shipped design");
                }
            }

            return true;
        });

        return failures;
    }

    /// <summary>The drawings a plan is refused for - one per limb, each with the fragment its refusal must state, built from <see cref="TableCottage"/> or from nothing.</summary>
    private static (string Act, string Limb, Func<FreeBuilding> Make)[] TableBadDrawings()
    {
        return
        [
            ("an empty board", "NOTHING TO SAVE", static () => new FreeBuilding()),
            (
                "a bookshelf",
                "FURNITURE",
                static () =>
                {
                    FreeBuilding drawing = TableCottage(8);

                    drawing.KeepFurniture([new BuildingFurnitureItem
                    {
                        AssetId = "bookshelf_tall", X = 12, Z = 12, Rotation = 0, Upper = false,
                    }]);
                    return drawing;
                }),
            (
                "a villager's spot",
                "VILLAGER",
                static () =>
                {
                    FreeBuilding drawing = TableCottage(8);
                    drawing.KeepNpcSpawn((12, 12));
                    return drawing;
                }),
            (
                "a FOR SALE board",
                "SIGN",
                static () =>
                {
                    FreeBuilding drawing = TableCottage(8);

                    drawing.KeepSaleSign(new StructureSaleSign
                    {
                        X = 20, Y = 0, Z = 12, Face = "+X",
                    });
                    return drawing;
                }),
            (
                "a guard",
                "GUARD",
                static () =>
                {
                    FreeBuilding drawing = TableCottage(8);

                    drawing.KeepGuards([new StructureGuardPost
                    {
                        X = 20, Y = 0, Z = 12, Face = "+X",
                    }]);
                    return drawing;
                }),
            (
                "a price",
                "PRICE",
                static () =>
                {
                    FreeBuilding drawing = TableCottage(8);
                    drawing.Price = 100;
                    return drawing;
                }),
            (
                "a hidden wall",
                "HIDDEN WALL",
                static () =>
                {
                    FreeBuilding drawing = TableCottage(8);
                    drawing.SetBlock(12, 1, 12, "CLIP");
                    return drawing;
                }),
            (
                "hidden light",
                "HIDDEN LIGHT",
                static () =>
                {
                    FreeBuilding drawing = TableCottage(8);
                    drawing.SetBlock(12, 1, 12, "GLOW");
                    return drawing;
                }),
            (
                "water",
                "WATER",
                static () =>
                {
                    FreeBuilding drawing = TableCottage(8);
                    drawing.SetBlock(12, 1, 12, "WATER_BLOCK");
                    return drawing;
                }),
            (
                "12,001 blocks",
                "12,000",
                static () =>
                {
                    // Six levels of 48 x 48 give room for 13,824 cells. The guard stops laying at
                    // 12,001, one past the limit.
                    FreeBuilding? overfull = new();

                    for (int level = 0; level < 6; level++)
                    {
                        for (int z = 0; z < 48; z++)
                        {
                            for (int x = 0; x < 48; x++)
                            {
                                if (overfull.BlockCount < 12_001)
                                {
                                    overfull.SetBlock(x, level, z, "FLOOR");
                                }
                            }
                        }
                    }

                    return overfull;
                }),
            (
                "20,001 detail cells",
                "20,000",
                static () =>
                {
                    FreeBuilding? drawing = TableCottage(8);

                    // The loops stop as soon as the drawing holds one detail cell past the limit.
                    for (int level = 20; (level < 60) && (drawing.QuarterCount < 20_001); level++)
                    {
                        for (int z = 80; (z < 180) && (drawing.QuarterCount < 20_001); z++)
                        {
                            for (int x = 80; (x < 180) && (drawing.QuarterCount < 20_001); x++)
                            {
                                drawing.SetQuarter(x, level, z, "PLANK");
                            }
                        }
                    }

                    return drawing;
                }),
            (
                "a ninth door",
                "DOORS AT MOST",
                static () =>
                {
                    FreeBuilding drawing = new();

                    // A solid wall at x = 5, z 0..39 and levels 0..3 gives every door a frame to
                    // sit in.
                    for (int z = 0; z < 40; z++)
                    {
                        for (int level = 0; level <= 3; level++)
                        {
                            drawing.SetBlock(5, level, z, "WALL");
                        }
                    }

                    for (int index = 0; index < 9; index++)
                    {
                        // Doors stand at z = 2, 6, ..., 34, four apart, so no two share cells, and
                        // the last one still ends inside the 40-long wall.
                        int z = 2 + (index * 4);

                        // The ninth door is kept, not added, so the fixture really holds nine doors.
                        if (index < 8)
                        {
                            _ = drawing.AddDoor(new StructureDoor { X0 = 5, X1 = 5, Y0 = 1, Y1 = 2, Z0 = z, Z1 = z }, out string? _);
                        }
                        else
                        {
                            drawing.KeepDoor(new StructureDoor { X0 = 5, X1 = 5, Y0 = 1, Y1 = 2, Z0 = z, Z1 = z });
                        }
                    }

                    // The throw keeps a fixture that failed to reach nine doors from passing as a
                    // drawing that was never refused.
                    return drawing.Doors.Count != 9
                        ? throw new InvalidOperationException($"the fixture holds {drawing.Doors.Count} doors, not nine")
                        : drawing;
                }),
            (
                "6,001 separate pieces",
                "SEPARATE PIECES",
                static () =>
                {
                    FreeBuilding drawing = new();

                    // Floor cells laid as a checkerboard, no two of which touch, then 2,600 loose detail cells on top.
                    for (int level = 0; level < 3; level++)
                    {
                        for (int z = 0; z < 48; z++)
                        {
                            for (int x = 0; x < 48; x++)
                            {
                                if (((x + z + level) % 2) == 0)
                                {
                                    drawing.SetBlock(x, level * 2, z, "FLOOR");
                                }
                            }
                        }
                    }

                    int loose = 0;
                    // Detail cells two apart from level 40 upward touch neither each other nor the
                    // floor. Adding 2,600 of them to 3,456 gives 6,056 pieces, past 6,001.
                    for (int level = 40; (level < 60) && (loose < 2_600); level += 2)
                    {
                        for (int z = 0; (z < 180) && (loose < 2_600); z += 2)
                        {
                            for (int x = 0; (x < 180) && (loose < 2_600); x += 2)
                            {
                                // Only cells SetQuarter actually accepted are counted, so a
                                // refused cell does not shorten the total.
                                if (drawing.SetQuarter(x, level, z, "PLANK"))
                                {
                                    loose++;
                                }
                            }
                        }
                    }

                    return drawing;
                }),
            (
                "a door that lost its jamb",
                "HINGES",
                static () =>
                {
                    FreeBuilding drawing = TableCottage(8);

                    // One jamb of the cottage's door is taken away.
                    drawing.RemoveBlock(17, 1, 11);
                    return drawing;
                }),
            (
                "a floor mark with no floor",
                "SECOND FLOOR",
                static () =>
                {
                    FreeBuilding drawing = TableCottage(8);

                    // The mark is set on the cottage's own upper floor, then that floor is taken away beneath it.
                    _ = drawing.SetUpperMark(new BuildingFloorMark { Y = 4, X0 = 11, X1 = 16, Z0 = 11, Z1 = 14 }, out string? _);
                    // Clearing x 10..17 and z 10..15 at level 4 removes 48 cells, which covers the
                    // mark's 11..16 by 11..14 with a one-cell margin.
                    for (int z = 10; z <= 15; z++)
                    {
                        for (int x = 10; x <= 17; x++)
                        {
                            drawing.RemoveBlock(x, 4, z);
                        }
                    }

                    return drawing;
                }),
        ];
    }
}
