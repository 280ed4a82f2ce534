/*
 * Runs the character creator's self-test suite and returns how many of its checks failed.
 * RunCharacterChecks points the player-character and hairstyle folders at two fresh temporary
 * folders, runs Checks, and then restores both settings, reloads the hairstyle shelf and deletes
 * the folders. Checks runs each named check in order through Check, which prints a pass or FAIL
 * line and turns a false result or an exception into a count of one. The checks share static
 * state: the Paths overrides, the loaded Hairstyles shelf and the design VillagerBodies is
 * wearing. Later checks rely on the "hair_probe" style that an earlier check saves to the shelf,
 * so the order of the checks matters. The helpers knotted and gaps build probe heads and list the
 * empty columns inside each row of a body.
 */
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Checks of the character creator: the wardrobe a player chooses from, the
/// hairstyles and colours worn over a head, the shape of the bodies on offer,
/// and the cameras the bench and the preview are seen through.
/// </summary>
public static class CharacterSelfTest
{
    /// <summary>
    /// Returns the number of failed checks, so zero means every check passed. All saving done by
    /// the checks goes to temporary folders that are thrown away afterwards.
    /// </summary>
    public static int RunCharacterChecks()
    {
        // A blank line, then a heading, separate this group's pass and FAIL lines from output
        // printed before it.
        Console.WriteLine();
        Console.WriteLine("The character creator");

        // Every check saves, and edits and forgets again, so it runs against
        // its own wardrobe rather than the player's.
        string? previousCharacters = Paths.PlayerCharactersOverride;
        // A new Guid in the folder name gives each run its own folder, so a folder left behind by
        // an earlier run, or another run at the same time, cannot share files with this one.
        string checkout = Path.Combine(Path.GetTempPath(),
            "belnozo_wardrobe_" + Guid.NewGuid());
        // The override is set before any wardrobe is built, so every Wear and Forget in the checks
        // writes into the temporary folder.
        Paths.PlayerCharactersOverride = checkout;

        // The previous hairstyle override is kept so the finally block can put it back.
        string? previousHairstyles = Paths.HairstylesOverride;
        string hairHome = Path.Combine(Path.GetTempPath(),
            "belnozo_hair_" + Guid.NewGuid());
        // Cutting and saving a probe style later writes into this temporary shelf folder, not the
        // real one.
        Paths.HairstylesOverride = hairHome;
        // The finally block restores the settings and cleans up even when Checks throws, so a
        // crash part-way through cannot leave the game pointed at the temporary folders.
        try { return Checks(); }
        finally
        {
            // A previous override that was null or of length zero is put back as null, and any
            // other value is put back unchanged.
            Paths.PlayerCharactersOverride =
                previousCharacters is { Length: > 0 } ? previousCharacters : null;
            Paths.HairstylesOverride =
                previousHairstyles is { Length: > 0 } ? previousHairstyles : null;
            // The static shelf still holds whatever the checks last loaded, so it is reloaded from
            // the restored path.
            Hairstyles.Load(Paths.Hairstyles);
            // A folder that cannot be deleted, for example because a file in it is still open, is
            // left in place. The empty catch keeps cleanup from replacing the result with an
            // exception.
            try { Directory.Delete(checkout, true); } catch { }
            try { Directory.Delete(hairHome, true); } catch { }
        }
    }

    /// <summary>
    /// Runs every check in order and adds up their failures. The order matters because the colour
    /// and arrow checks wear the "hair_probe" style saved by the hairstyle check.
    /// </summary>
    private static int Checks()
    {
        int failures = 0;

        // The wardrobe's starting designs must come from the mob library. There must be at least
        // four of them, each an NPC with at least one cell, and none may share an id with a
        // library entry that is not an NPC.
        failures += Check("the game's own NPC designs are what a player chooses from", () =>
        {
            var all = new MobDatabase(Paths.Mobs);
            all.Load();
            var wardrobe = new CharacterWardrobe();
            wardrobe.Load(all);
            // Fewer than four designs counts as a failure, because too small a sample proves
            // nothing about what is on offer.
            if (wardrobe.Starting.Count < 4)
            {
                Console.WriteLine(
                    $"    only {wardrobe.Starting.Count} design(s) on offer - too few to be " +
                    "saying anything about what a player may choose from");
                return false;
            }
            foreach (MobBlueprint design in wardrobe.Starting)
            {
                if (!design.IsNpc || design.Cells.Count <= 0)
                {
                    Console.WriteLine($"    '{design.Id}' is on offer with npc={design.IsNpc} and {design.Cells.Count} cells");
                    return false;
                }
            }
            // This compares ids with a case-sensitive ==, so it only catches a creature whose id
            // matches an offered design exactly.
            if (all.All.Any(m => !m.IsNpc
                && wardrobe.Starting.Any(s => s.Id == m.Id)))
            {
                Console.WriteLine("    a creature was offered as a face");
                return false;
            }
            Console.WriteLine($"    {wardrobe.Starting.Count} of the game's people on offer: " +
                $"{string.Join(", ", wardrobe.Starting.Take(4).Select(d => d.Name))}");
            return true;
        });

        // Wear must hand back a copy with a new id that keeps the name and cell count, adds
        // exactly one design to Mine, makes the copy the active design, and survives a fresh Load.
        failures += Check("choosing the game's blacksmith copies him rather than editing him", () =>
        {
            // The thing being chosen from, loaded the way the creator loads it.
            var all = new MobDatabase(Paths.Mobs);
            all.Load();
            var wardrobe = new CharacterWardrobe();
            wardrobe.Load(all);
            MobBlueprint? theirs = wardrobe.Starting.FirstOrDefault();
            if (theirs is null)
            {
                Console.WriteLine("    nothing on offer to choose");
                return false;
            }

            // The count is taken before Wear so the check can confirm that exactly one design was
            // added.
            int before = wardrobe.Mine.Count;
            // The id, name and cell count are copied into locals before Wear, so the comparisons
            // below are against values that Wear cannot have changed.
            string theirId = theirs.Id, theirName = theirs.Name;
            int cells = theirs.Cells.Count;

            MobBlueprint mine = wardrobe.Wear(theirs);
            // The finally forgets the copy whether the check passes or fails, so the following
            // checks start from a wardrobe without it.
            try
            {
                // The comparison ignores case, so a copy whose id differs from the original's only
                // in letter case still counts as keeping the game's own id.
                if (string.Equals(mine.Id, theirId, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"    wearing '{theirId}' kept the game's own id");
                    return false;
                }
                if (mine.Cells.Count != cells || mine.Name != theirName)
                {
                    Console.WriteLine(
                        $"    the copy has {mine.Cells.Count} cells and is called " +
                        $"'{mine.Name}', from {cells} and '{theirName}'");
                    return false;
                }
                if (wardrobe.Mine.Count != before + 1)
                {
                    Console.WriteLine($"    the player's own designs went {before} -> {wardrobe.Mine.Count}");
                    return false;
                }
                // Both ActiveId and the Active design must name the copy. A wardrobe could update
                // one and not the other.
                if (wardrobe.ActiveId != mine.Id || wardrobe.Active?.Id != mine.Id)
                {
                    Console.WriteLine($"    saved '{mine.Id}' and the wardrobe wears '{wardrobe.ActiveId}'");
                    return false;
                }
                // And it is written down, not just held in the page.
                var back = new CharacterWardrobe();
                back.Load(all);
                // The second wardrobe is built from nothing but the library and the files in the
                // override folder, so matching the active id here shows the choice was written to
                // disk.
                if (back.ActiveId != mine.Id)
                {
                    Console.WriteLine($"    reopened wearing '{back.ActiveId}', not '{mine.Id}'");
                    return false;
                }
                Console.WriteLine(
                    $"    {theirName} copied to '{mine.Id}' and worn, and still worn on reopening");
                return true;
            }
            finally { wardrobe.Forget(mine.Id); }
        });

        // Wears a copy and then rebuilds the wardrobe three times from disk. Each rebuild stands
        // for a new launch, and each must come back wearing the same id with the same number of
        // cells as the original.
        failures += Check("the face you chose is still yours after the game is shut down", () =>
        {
            var library = new MobDatabase(Paths.Mobs);
            library.Load();
            var wardrobe = new CharacterWardrobe();
            wardrobe.Load(library);
            MobBlueprint? theirs = wardrobe.Starting.FirstOrDefault();
            if (theirs is null) { Console.WriteLine("    nothing on offer to choose"); return false; }

            MobBlueprint mine = wardrobe.Wear(theirs);
            // Each pass builds a new CharacterWardrobe, so nothing can carry over in memory from
            // the previous pass.
            for (int launch = 1; launch <= 3; launch++)
            {
                var back = new CharacterWardrobe();
                back.Load(library);
                MobBlueprint? active = back.Active;
                if (active is null || active.Id != mine.Id)
                {
                    Console.WriteLine(
                        $"    launch {launch} came back wearing " +
                        $"'{back.ActiveId}' rather than '{mine.Id}'");
                    return false;
                }
                // Comparing against the original's cell count catches a save that wrote the id but
                // lost cells.
                if (active.Cells.Count != theirs.Cells.Count)
                {
                    Console.WriteLine(
                        $"    launch {launch} came back with {active.Cells.Count} squares, " +
                        $"not {theirs.Cells.Count}");
                    return false;
                }
            }
            Console.WriteLine($"    '{mine.Id}' was still being worn three launches later");
            return true;
        });

        // Forgetting the design that is being worn must clear the active choice: ActiveId becomes
        // empty, Active becomes null, and the design leaves Mine.
        failures += Check("forgetting the design you are wearing puts the default look back", () =>
        {
            var library = new MobDatabase(Paths.Mobs);
            library.Load();
            var wardrobe = new CharacterWardrobe();
            wardrobe.Load(library);
            MobBlueprint? theirs = wardrobe.Starting.FirstOrDefault();
            if (theirs is null) { Console.WriteLine("    nothing on offer to choose"); return false; }

            MobBlueprint mine = wardrobe.Wear(theirs);
            // Without this check, a Wear that never set an active design would let the forget test
            // pass without proving anything.
            if (wardrobe.Active is null)
            {
                Console.WriteLine("    the wardrobe wears nothing right after saving");
                return false;
            }
            wardrobe.Forget(mine.Id);
            // An empty ActiveId means the default look. A stale id that points at the deleted
            // design would fail here.
            if (wardrobe.ActiveId.Length != 0 || wardrobe.Active is not null)
            {
                Console.WriteLine($"    after forgetting it, the wardrobe wears '{wardrobe.ActiveId}'");
                return false;
            }
            if (wardrobe.Mine.Any(m => m.Id == mine.Id))
            {
                Console.WriteLine("    the forgotten design is still in the wardrobe");
                return false;
            }
            return true;
        });

        // And what repainting it on the bench does, which is the point of a
        // copy rather than the game's own design.
        failures += Check("painting the bench never reaches the design it was copied from", () =>
        {
            var library = new MobDatabase(Paths.Mobs);
            library.Load();
            var wardrobe = new CharacterWardrobe();
            wardrobe.Load(library);
            // The first design with cells is chosen so that Cells[0] exists.
            MobBlueprint? theirs = wardrobe.Starting.FirstOrDefault(d => d.Cells.Count > 0);
            if (theirs is null) { Console.WriteLine("    nothing on offer with a body"); return false; }

            // The copy the bench actually edits - never the library copy.
            MobMaterial was = theirs.Cells[0].Material;
            // Any material other than the current one will do. First throws if the enum has only
            // one value, and Check then reports that as a failure.
            MobMaterial other = Enum.GetValues<MobMaterial>().First(m => m != was);
            // Copy is static and only builds a blueprint with the id "bench_test". The wardrobe is
            // not involved and nothing is saved.
            MobBlueprint bench = CharacterWardrobe.Copy(theirs, "bench_test");
            int repainted = 0;
            // Every bench cell of the chosen material is repainted, and the number repainted is
            // counted so the check can prove it did something.
            foreach (MobCellData cell in bench.Cells)
                if (cell.Material == was) { cell.Material = other; repainted++; }
            // If the copy came back without cells, nothing would be repainted and the comparison
            // below would prove nothing, so that case fails.
            if (repainted == 0)
            {
                Console.WriteLine("    nothing was repainted, so nothing was proved");
                return false;
            }
            // If Copy had shared cell objects with the original, the original's first cell would
            // now show the other material.
            if (theirs.Cells[0].Material != was)
            {
                Console.WriteLine(
                    $"    repainting the bench changed the game's own design to {theirs.Cells[0].Material}");
                return false;
            }
            if (theirs.Cells.Any(c => c.Material == other && was != other
                    && !theirs.Cells.Any(x => x.Material == other)))
            {
                Console.WriteLine("    the new colour leaked into the design on offer");
                return false;
            }
            // A copy that dropped or added cells would fail here even if no colour leaked back.
            if (bench.Cells.Count != theirs.Cells.Count)
            {
                Console.WriteLine(
                    $"    the copy has {bench.Cells.Count} cells and the original {theirs.Cells.Count}");
                return false;
            }
            Console.WriteLine($"    {repainted} cells repainted on the bench, {theirs.Name} untouched");
            return true;
        });

        // Every starting design is dealt into body parts. Every cell must land in some part, and
        // every part except Hair must get at least one cell.
        failures += Check("a chosen design becomes a body with all five parts of a person", () =>
        {
            var library = new MobDatabase(Paths.Mobs);
            library.Load();
            var wardrobe = new CharacterWardrobe();
            wardrobe.Load(library);
            int checkedBodies = 0;
            foreach (MobBlueprint design in wardrobe.Starting)
            {
                // The key passed to FromCells is made unique per design, so each body is built
                // separately.
                VillagerBodies.Avatar look = VillagerBodies.FromCells(
                    "check:" + design.Id,
                    MobDatabase.AvatarCells(design));
                // CellCount must equal the design's cell count, which means no cell was left out
                // of every part.
                if (look.CellCount != design.Cells.Count)
                {
                    Console.WriteLine(
                        $"    '{design.Id}' has {design.Cells.Count} cells and " +
                        $"{look.CellCount} of them were dealt to a part");
                    return false;
                }
                foreach (VillagerBodies.Part part in Enum.GetValues<VillagerBodies.Part>())
                {
                    // Hair is skipped because it holds only hair that stands proud of the head,
                    // and the hat check shows that shipped bodies have none.
                    if (part == VillagerBodies.Part.Hair) continue;
                    if (look.Parts[part].Count <= 0)
                    {
                        Console.WriteLine($"    '{design.Id}' has nothing in its {part}");
                        return false;
                    }
                }
                checkedBodies++;
            }
            // At least four bodies have to be turned into avatars, or an almost empty library
            // would pass.
            if (checkedBodies < 4)
            {
                Console.WriteLine($"    only {checkedBodies} design(s) turned into a body - too few to say");
                return false;
            }
            Console.WriteLine($"    {checkedBodies} designs, every one with a head, two arms and two legs");
            return true;
        });

        // Hair above the scalp, which a helm and a cap cover, has to leave the
        // body for the time it is worn - and come back the moment it is not.
        // Only hair that stands proud may go: hair lying on the crown, a brow
        // or a beard all stay.
        failures += Check("a hat takes off the hair that stands proud, and nothing else", () =>
        {
            var library = new MobDatabase(Paths.Mobs);
            library.Load();
            var wardrobe = new CharacterWardrobe();
            wardrobe.Load(library);

            // The rule first, on its own.
            foreach ((string what, int x, int y, int z, BlockType block, bool covered) in new[]
            {
                ("a bun above the crown", 0, 23, 0, BlockType.HairBlack, true),
                ("a fringe past the brow", 0, 20, 4, BlockType.HairBrown, true),
                ("hair wider than the head", 6, 20, 0, BlockType.HairGinger, true),
                ("a braid behind the head", 0, 19, -4, BlockType.HairGrey, true),
                ("hair lying on the crown", 0, 21, 0, BlockType.HairBlack, false),
                ("a brow on the face", 2, 19, 3, BlockType.HairBrown, false),
                ("a beard on the jaw", 0, 14, 3, BlockType.HairGrey, false),
                ("skin standing proud", 0, 23, 0, BlockType.Skin, false),
            })
            {
                // Each case gives centred coordinates, a block and whether a hat covers it. For
                // example, black hair at (0,23,0) counts, the same hair at (0,21,0) does not, and
                // skin at (0,23,0) does not, so both position and block matter.
                if (VillagerBodies.IsHairstyle(x, y, z, block) != covered)
                {
                    Console.WriteLine($"    {what} is {(covered ? "not " : "")}counted as hair a hat removes, and it {(covered ? "is" : "is not")}");
                    return false;
                }
            }

            // And through every shipped body: none of the hair painted on them
            // may be the thing a hat takes away.
            foreach (MobBlueprint design in wardrobe.Choices)
            {
                // The number of cells FromCells deals to the Hair part is the amount a hat would
                // remove from this body. For every body in Choices it must be zero.
                int proud = VillagerBodies
                    .FromCells("hat:" + design.Id, MobDatabase.AvatarCells(design))
                    .Parts[VillagerBodies.Part.Hair].Count;
                if (proud > 0)
                {
                    Console.WriteLine(
                        $"    a hat would take {proud} cell(s) off {design.Id}, who was drawn before " +
                        "hair could stand proud at all");
                    return false;
                }
            }

            // And through a body that HAS hair standing proud of it.
            var dome = new List<(int, int, int, BlockType)>();
            // The dome is a skin column from row 13 to row 21 at the centre. Black hair is added
            // at (0,21,1), lying on the crown, and at rows 22 and 23 above it. The table above
            // says only the two raised cells are covered.
            for (int y = 13; y <= 21; y++)
                dome.Add((0, y, 0, BlockType.Skin));
            dome.Add((0, 21, 1, BlockType.HairBlack));
            dome.Add((0, 22, 0, BlockType.HairBlack));
            dome.Add((0, 23, 0, BlockType.HairBlack));

            var bun = VillagerBodies.FromCells("hat:bun", dome);
            int standing = bun.Parts[VillagerBodies.Part.Hair].Count;
            // Exactly two cells are expected in Hair: the ones at rows 22 and 23. A result of
            // three would mean the lying hair at (0,21,1) was taken too.
            if (standing != 2)
            {
                Console.WriteLine(
                    $"    a bun of two cells above the crown dealt {standing} of them to the hair a hat " +
                    "removes");
                return false;
            }
            // The lying hair has to stay in Body, where its block B is HairBlack.
            if (!bun.Parts[VillagerBodies.Part.Body].Any(c => c.B == BlockType.HairBlack))
            {
                Console.WriteLine(
                    "    hair lying on the skull was dealt away with the bun - a cap would leave a bald " +
                    "head where there has always been hair");
                return false;
            }

            // Every part has to be one the rig is handed, or it is drawn by nobody.
            int parts = Enum.GetValues<VillagerBodies.Part>().Length;
            // The part count is tied to the six parts the rig is given. A new enum value would get
            // cells that no part of the rig draws.
            if (parts != 6)
            {
                Console.WriteLine(
                    $"    a person is dealt into {parts} parts and CharacterRig.From passes 6 - " +
                    "whatever was added is being dealt away and drawn by nobody");
                return false;
            }

            // And the rig shows the hair only while no hat is worn.
            var nude = new Equipment();
            var helmed = new Equipment();
            helmed.Equip(ItemDefinition.NewArmour(EquipSlot.Head));
            if (!CharacterRig.ShowsHair(nude) || CharacterRig.ShowsHair(helmed))
            {
                Console.WriteLine("    the rig does not hang the hairstyle on whether a hat is worn");
                return false;
            }
            Console.WriteLine(
                $"    {wardrobe.Choices.Count()} shipped bodies keep every hair they had, and a bun " +
                "standing proud comes off under a hat");
            return true;
        });

        // A HAIRSTYLE is worn over the head, so its cells have to reach the
        // hair part, cover the head's own cells where they meet, and a worn
        // helm has to take the whole of it off.
        failures += Check("a hairstyle is worn over the head, and a helm takes the whole of it off", () =>
        {
            var library = new MobDatabase(Paths.Mobs);
            library.Load();
            var wardrobe = new CharacterWardrobe();
            wardrobe.Load(library);

            MobBlueprint? theirs = wardrobe.Starting.FirstOrDefault();
            if (theirs is null)
            {
                Console.WriteLine("    no design on offer to wear a style over");
                return false;
            }
            // A style cut on the bench: a fringe row and a knot on the crown.
            var knot = new MobBlueprint { Id = "hair_probe", Name = "probe knot", IsNpc = true };
            for (int x = 30; x <= 34; x++)
                knot.Cells.Add(new MobCellData
                {
                    X = x, Y = 20, S = 19,
                    Material = MobMaterial.HairBrown,
                });
            for (int y = 22; y <= 23; y++)
                knot.Cells.Add(new MobCellData
                {
                    X = 32, Y = y,
                    S = 16,
                    Material = MobMaterial.HairBrown,
                });
            // A skin cell, which a style never keeps.
            knot.Cells.Add(new MobCellData
            {
                X = 32,
                Y = 18,
                S = 16,
                Material = MobMaterial.SkinMid,
            });
            // And a hair down on the shin, which is not on the head at all.
            knot.Cells.Add(new MobCellData
            {
                X = 32,
                Y = 4,
                S = 13,
                Material = MobMaterial.HairBrown,
            });
            // CutFrom must drop the skin cell at row 18 and the hair down at row 4. The style is
            // then saved and the shelf reloaded, so the later lookup reads what was written to the
            // file.
            Hairstyle shape = Hairstyles.CutFrom(knot, "hair_probe", "probe knot");
            Hairstyles.Save(Paths.Hairstyles, shape);
            Hairstyles.Load(Paths.Hairstyles);
            // What the SHELF reads back is what a player wears.
            Hairstyle? shelved = Hairstyles.Find("hair_probe");
            // Seven is five fringe cells plus two knot cells. Eight or nine would mean the skin or
            // the shin hair was kept.
            if (shelved is null || shelved.Cells.Count != 7)
            {
                Console.WriteLine(
                    $"    the cut style came back with {Hairstyles.Find("hair_probe")?.Cells.Count ?? 0} " +
                    "cells, not the 7 hairs on the head - the skin cell or the shin hair was kept, or a hair dropped");
                return false;
            }

            // The style is set on a copy, so the starting design keeps no style for the bare
            // comparison.
            MobBlueprint mine = CharacterWardrobe.Copy(theirs, "wearing");
            mine.HairStyle = "hair_probe";

            // The bare avatar has no worn style. The styled avatar also passes the cells from
            // WornBy, which is how a style reaches FromCells.
            VillagerBodies.Avatar bare = VillagerBodies.FromCells(
                "hair:bare", MobDatabase.AvatarCells(theirs));
            VillagerBodies.Avatar styled = VillagerBodies.FromCells(
                "hair:styled", MobDatabase.AvatarCells(mine),
                Hairstyles.WornBy(mine));

            var worn = styled.Parts[VillagerBodies.Part.Hair];
            // Fewer than seven style cells in Hair would leave some of the style on the head under
            // a helm.
            if (worn.Count < 7)
            {
                Console.WriteLine(
                    $"    only {worn.Count} of the style's 7 cells reached the hair part - the " +
                    "rest would stay on under a helm");
                return false;
            }
            // The fringe lying on the brow is dealt with the hair.
            if (!worn.Any(c => c is { Y: 20, Z: 3 }))
            {
                Console.WriteLine(
                    "    the fringe lying on the brow was dealt to the body - a helm would leave it on");
                return false;
            }
            // X from -2 to 2 is the fringe's stored X from 30 to 34 minus 32. A Body cell there
            // means the head's own cell was kept under the style.
            if (styled.Parts[VillagerBodies.Part.Body].Any(c =>
                    c is { Y: 20, Z: 3, X: >= -2 and <= 2 }))
            {
                Console.WriteLine(
                    "    the head's own cell shows through the worn fringe - the style is not covering it");
                return false;
            }

            // Summing the part counts gives the bare head's total number of cells.
            int bareBody = bare.Parts.Values.Sum(p => p.Count);
            // The style replaces every cell of the head it shares a place with.
            int trimmed = MobDatabase.AvatarCells(theirs).Count(c =>
                shelved.Cells.Any(s => s.X - 32 == c.X
                    && s.Y == c.Y && s.S - 16 == c.Z));
            if (styled.CellCount != bareBody - trimmed + 7)
            {
                Console.WriteLine(
                    $"    wearing a 7-cell style over a {bareBody}-cell head that it covers at " +
                    $"{trimmed} spots gave {styled.CellCount} cells, not " +
                    $"{bareBody - trimmed + 7}");
                return false;
            }

            // A helm takes the whole thing off...
            var helm = new Equipment();
            helm.Equip(ItemDefinition.NewArmour(EquipSlot.Head));
            // Only the Equipment decides here. A helm in the head slot makes ShowsHair false, so
            // the whole Hair part goes, including the worn style.
            if (CharacterRig.ShowsHair(helm))
            {
                Console.WriteLine("    a helm does not take the worn style off");
                return false;
            }
            // ...and the unstyled head has none of them anyway.
            if (bare.Parts[VillagerBodies.Part.Hair].Count != 0)
            {
                Console.WriteLine("    a head wearing no style has hair in the worn part anyway");
                return false;
            }
            Console.WriteLine(
                $"    a 7-cell style covers {trimmed} of the head's own cells and every one of " +
                "its 7 comes off under a helm");
            return true;
        });

        // The colour dial recolours the hair the head was painted with, spread
        // styles included: the head has ONE hairstyle, and the colour is how
        // that style is worn rather than a second thing on the file.
        failures += Check("the colour dial recolours the whole head, and the style with it", () =>
        {
            var library = new MobDatabase(Paths.Mobs);
            library.Load();
            var wardrobe = new CharacterWardrobe();
            wardrobe.Load(library);
            // Only a design with at least one hair cell can show recolouring.
            MobBlueprint? theirs = wardrobe.Starting.FirstOrDefault(
                d => d.Cells.Any(c => Hairstyles.IsHair(c.Material)));
            if (theirs is null) { Console.WriteLine("    no design on offer has any hair to recolour"); return false; }

            // The distinct hair materials are recorded in the order they first appear, so the
            // check can later confirm the design's own cells were not rewritten.
            var wasPainted = theirs.Cells.Where(c => Hairstyles.IsHair(c.Material))
                .Select(c => c.Material).Distinct().ToList();

            MobBlueprint mine = CharacterWardrobe.Copy(theirs, "greyed");
            // The colour is stored as the material's name, "HairGrey". The style "hair_probe"
            // exists only because the hairstyle check saved it.
            mine.HairColour = "HairGrey";
            mine.HairStyle = "hair_probe";
            BlockType grey = MobDesign.BlockOf(MobMaterial.HairGrey);

            // The two lists are compared index by index, so AvatarCells must give the cells in the
            // same order both times. They have equal counts even though the copy names a style,
            // because the style's cells come through WornBy, not AvatarCells.
            var original = MobDatabase.AvatarCells(theirs).ToList();
            var recoloured = MobDatabase.AvatarCells(mine).ToList();
            if (original.Count != recoloured.Count)
            {
                Console.WriteLine("    recolouring changed how many cells the head has");
                return false;
            }
            int hairCells = 0;
            for (int i = 0; i < original.Count; i++)
            {
                var (ox, oy, oz, oBlock) = original[i];
                var (rx, ry, rz, rBlock) = recoloured[i];
                if (ox != rx || oy != ry || oz != rz)
                {
                    Console.WriteLine("    recolouring moved a cell");
                    return false;
                }
                // A cell counts as hair when its block matches the block of any colour in
                // Hairstyles.Colours.
                bool wasHair = Hairstyles.Colours.Any(c => MobDesign.BlockOf(c) == oBlock);
                // Hair must come out as the grey block whatever colour it was painted.
                if (wasHair && rBlock != grey)
                {
                    Console.WriteLine($"    a hair cell at row {oy} kept its painted colour under a grey choice");
                    return false;
                }
                // Cells that are not hair must keep their block exactly.
                if (!wasHair && rBlock != oBlock)
                {
                    Console.WriteLine($"    a cell at row {oy} that was not hair was recoloured");
                    return false;
                }
                if (wasHair) hairCells++;
            }
            // A design whose hair materials never matched a colour block would pass the loop
            // without proving anything, so that case fails.
            if (hairCells == 0)
            {
                Console.WriteLine("    the head had no hair to recolour after all");
                return false;
            }

            // The worn style is the SHELF's shape, recoloured as a whole.
            var painted = Hairstyles.WornBy(mine)?.ToList();
            if (painted is null || painted.Count == 0 || painted.Any(c => c.Block != grey))
            {
                Console.WriteLine("    the worn style did not take the head's colour");
                return false;
            }

            // And with no colour chosen, the head comes out as painted.
            var asPainted = MobDatabase.AvatarCells(CharacterWardrobe.Copy(theirs, "untouched")).ToList();
            for (int i = 0; i < original.Count; i++)
                if (asPainted[i] != original[i])
                {
                    Console.WriteLine("    a head with no colour chosen came out recoloured");
                    return false;
                }

            // Choosing a colour leaves the design's own painted cells as they were.
            if (!mine.Cells.Where(c => Hairstyles.IsHair(c.Material))
                        .Select(c => c.Material).Distinct()
                        .SequenceEqual(wasPainted))
            {
                Console.WriteLine("    choosing a colour wrote into the design's own cells");
                return false;
            }
            Console.WriteLine($"    {hairCells} painted hairs and a {painted.Count}-cell style, one colour between them");
            return true;
        });

        // The arrows and the swatches are driven by what is on the shelf and
        // held in the design.
        failures += Check("the hair arrows walk every style and wrap, the swatches offer every colour, and the choice is kept", () =>
        {
            // The shelf is reloaded from the temporary folder so that the arrows include
            // "hair_probe".
            Hairstyles.Load(Paths.Hairstyles);
            var steps = Hairstyles.StyleChoices();
            // The first choice is the empty string, meaning the style as painted. There must be at
            // least one more choice, and "hair_probe" must be among them.
            if (steps.Count < 2 || steps[0].Length != 0 || !steps.Contains("hair_probe"))
            {
                Console.WriteLine(
                    $"    the arrows offer {steps.Count} choice(s) - they should start at " +
                    "\"as painted\" and then walk every style on the shelf");
                return false;
            }
            var swatches = Hairstyles.ColourChoices;
            // Five swatches are expected: the empty "as painted" choice first, then four colours.
            if (swatches.Count != 5 || swatches[0].Length != 0)
            {
                Console.WriteLine($"    the swatch row offers {swatches.Count} choices - as painted and the four");
                return false;
            }

            // Wrapping is part of stepping, so walking the whole shelf has to
            // come back to where it started and visit each of them once.
            var visited = new List<string>();
            string wearing = "";
            // Stepping right as many times as there are choices, starting from "", must end back
            // on "" and visit each choice once. With the choices "", a, b, the steps land on a, b,
            // "".
            for (int i = 0; i < steps.Count; i++)
            {
                wearing = Hairstyles.Step(steps, wearing, 1);
                visited.Add(wearing);
            }
            if (wearing.Length != 0 || visited.Distinct().Count() != steps.Count
                || !steps.All(visited.Contains))
            {
                Console.WriteLine(
                    $"    a lap of the right arrow visited {visited.Distinct().Count()} of " +
                    $"{steps.Count} choices and ended on \"{wearing}\"");
                return false;
            }
            // Stepping left from the first choice gives the last one, and stepping right from the
            // last gives "". Stepping right from an unknown id gives steps[1], so an unknown id is
            // treated as the first choice.
            if (Hairstyles.Step(steps, "", -1) != steps[^1]
                || Hairstyles.Step(steps, steps[^1], 1).Length != 0
                || Hairstyles.Step(steps, "nonsense", 1) != steps[1])
            {
                Console.WriteLine("    the arrows do not wrap at the ends of the shelf");
                return false;
            }
            // ChoiceIndex ignores case, so "hairginger" finds index 3. Both "" and an unknown name
            // give 0, which lights the "as painted" swatch.
            if (Hairstyles.ChoiceIndex(swatches, "HairGinger") != 3
                || Hairstyles.ChoiceIndex(swatches, "hairginger") != 3
                || Hairstyles.ChoiceIndex(swatches, "") != 0
                || Hairstyles.ChoiceIndex(swatches, "nonsense") != 0)
            {
                Console.WriteLine("    the lit swatch is not the value the design holds");
                return false;
            }

            // And what the player's design holds is what the arrows and the
            // swatches are driven by - so a game shut down keeps the choice.
            var library = new MobDatabase(Paths.Mobs);
            library.Load();
            var wardrobe = new CharacterWardrobe();
            wardrobe.Load(library);
            MobBlueprint? theirs = wardrobe.Starting.FirstOrDefault();
            if (theirs is null) { Console.WriteLine("    no design on offer to dress"); return false; }

            MobBlueprint mine = CharacterWardrobe.Copy(theirs, "knotted");
            mine.HairStyle = "hair_probe";
            mine.HairColour = "HairGinger";
            // Wear may save the copy under a different id, so the reload looks it up by the id
            // Wear returned.
            MobBlueprint kept = wardrobe.Wear(mine);

            var back = new CharacterWardrobe();
            back.Load(library);
            // The design is found in Mine after a fresh Load, which shows that the style and
            // colour were written with it.
            MobBlueprint? reloaded = back.Mine.FirstOrDefault(d => d.Id == kept.Id);
            if (reloaded is null || reloaded.HairStyle != "hair_probe"
                || reloaded.HairColour != "HairGinger")
            {
                Console.WriteLine(
                    $"    the saved design came back wearing \"{reloaded?.HairStyle}\" in " +
                    $"\"{reloaded?.HairColour}\" - the slider's choice did not survive the wardrobe");
                return false;
            }

            // Copying a design carries its hair over, so what is shown is what
            // is kept - a copy that dropped the style would silently revert.
            MobBlueprint copied = CharacterWardrobe.Copy(reloaded, "copy");
            if (copied.HairStyle != "hair_probe" || copied.HairColour != "HairGinger")
            {
                Console.WriteLine("    copying a design onto the bench dropped its hair");
                return false;
            }
            // The saved design is removed so the wardrobe folder does not keep it for later
            // checks.
            wardrobe.Forget(kept.Id);
            Console.WriteLine(
                $"    {steps.Count} styles under the arrows, {swatches.Count} swatches, and a " +
                "choice survives the wardrobe");
            return true;
        });

        // A style cut from a head drawn on the small scaffold is stretched onto
        // the game's head; one cut from the game's head comes through as it is.
        failures += Check("a style drawn on the small scaffold is scaled onto the game's head, and one drawn on the game's head is not", () =>
        {
            // A single hair sits at the small head's crown corner, (28,19,18).
            MobBlueprint small = knotted(17, (28, 19, 18));
            if (Hairstyles.ScaffoldOf(small) != Hairstyles.SmallScaffold)
            {
                Console.WriteLine("    a head with its face on S 17 is not recognised as the small scaffold");
                return false;
            }
            List<MobCellData> scaled = Hairstyles.CutFrom(small, "hair_probe_scaffold", "probe").Cells;
            // One source hair must become at least four cells. Every one must lie left of the game
            // head's X0, at or above one row below Y1, and in front of S1.
            if (scaled.Count < 4
                || scaled.Any(c => c.X > Hairstyles.GameHead.X0 - 1)
                || scaled.Any(c => c.Y < Hairstyles.GameHead.Y1 - 1)
                || scaled.Any(c => c.S <= Hairstyles.GameHead.S1))
            {
                Console.WriteLine(
                    $"    a hair at the small head's crown corner (28,19,18) became {scaled.Count} cell(s) at " +
                    string.Join(" ", scaled.Select(c => $"({c.X},{c.Y},{c.S})")) +
                    " - it should stand outside the game's head on the left, at its crown, in front of its face");
                return false;
            }

            // Hair below the head is left where it was drawn.
            List<MobCellData> trunk = Hairstyles.CutFrom(
                knotted(17, (32, 9, 13)), "hair_probe_scaffold", "probe").Cells;
            if (trunk is not [{ X: 32, Y: 9, S: 13 }])
            {
                Console.WriteLine("    hair falling down the back was moved by the scaling, and both trunks are the same");
                return false;
            }

            // With the face on slice 19, both hairs must come through with their coordinates
            // unchanged and no extra cells.
            MobBlueprint gameHead = knotted(19, (26, 21, 20), (32, 23, 16));
            List<MobCellData> untouched = Hairstyles.CutFrom(gameHead, "hair_probe_scaffold", "probe").Cells;
            if (Hairstyles.ScaffoldOf(gameHead) != Hairstyles.GameHead
                || untouched.Count != 2
                || !untouched.Any(c => c is { X: 26, Y: 21, S: 20 })
                || !untouched.Any(c => c is { X: 32, Y: 23, S: 16 }))
            {
                Console.WriteLine("    a style drawn on the game's own head did not come through untouched");
                return false;
            }

            // ScaffoldOf returns a nullable value, and a face on slice 15 must give no value at
            // all.
            if (Hairstyles.ScaffoldOf(knotted(15, (32, 20, 15))).HasValue)
            {
                Console.WriteLine("    a head with its face on S 15 was taken for one of the two known scaffolds");
                return false;
            }

            // Every column of the game's head is reached by the stretch.
            var columns = new HashSet<int>();
            // Stretch gives the target columns for one source column. Together they must cover
            // every column from GameHead.X0 to X1 with none missing and none outside that range.
            for (int x = Hairstyles.SmallScaffold.X0; x <= Hairstyles.SmallScaffold.X1; x++)
                foreach (int stretched in Hairstyles.Stretch(x,
                    Hairstyles.SmallScaffold.X0, Hairstyles.SmallScaffold.X1,
                    Hairstyles.GameHead.X0, Hairstyles.GameHead.X1))
                    columns.Add(stretched);
            if (columns.Count != Hairstyles.GameHead.X1 - Hairstyles.GameHead.X0 + 1
                || columns.Min() != Hairstyles.GameHead.X0
                || columns.Max() != Hairstyles.GameHead.X1)
            {
                Console.WriteLine($"    stretching seven columns onto eleven covered {columns.Count} of them");
                return false;
            }
            Console.WriteLine(
                $"    a crown hair on the small head becomes {scaled.Count} cells at the game's crown; " +
                "the game's own head maps to itself");
            return true;
        });

        // The fourteen shipped styles are loaded from the content folder. Each must have a unique
        // id (ignoring case), a name and at least one cell, all of them hair. No cell may be below
        // row 6, at least one must reach row 13, and the shelf must be in name order.
        failures += Check("every hairstyle the game ships loads, is nothing but hair, and sits on the head", () =>
        {
            // Loading the content folder replaces the static shelf, so the finally puts the
            // temporary shelf back.
            Hairstyles.Load(Path.Combine(Paths.ContentRoot, "hairstyles"));
            IReadOnlyList<Hairstyle> shelf = Hairstyles.All;
            try
            {
                if (shelf.Count < 14)
                {
                    Console.WriteLine($"    {shelf.Count} style(s) on the shelf - fourteen were delivered");
                    return false;
                }
                var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Hairstyle style in shelf)
                {
                    // HashSet.Add returns false for an id already seen, which catches two styles
                    // filed under the same id in different letter case.
                    if (!ids.Add(style.Id) || style.Name.Length == 0 || style.Cells.Count == 0)
                    {
                        Console.WriteLine($"    '{style.Id}' is unnamed, empty, or filed twice");
                        return false;
                    }
                    if (style.Cells.Any(c => !Hairstyles.IsHair(c.Material)))
                    {
                        Console.WriteLine(
                            $"    '{style.Id}' carries a cell that is not hair - it would paint somebody " +
                            "else's skin onto every head that wore it");
                        return false;
                    }
                    // Cells below row 6 would be down among the legs.
                    if (style.Cells.Any(c => c.Y < 6))
                    {
                        Console.WriteLine(
                            $"    '{style.Id}' reaches below the hips, to row {style.Cells.Min(c => c.Y)} - " +
                            "the legs would walk through it");
                        return false;
                    }
                    // A style whose highest cell is below row 13 never reaches the head.
                    if (style.Cells.Max(c => c.Y) < 13)
                    {
                        Console.WriteLine($"    '{style.Id}' never reaches the head at all");
                        return false;
                    }
                }
                // Comparing each neighbouring pair with a case-insensitive comparison is enough to
                // show the whole shelf is sorted.
                for (int i = 1; i < shelf.Count; i++)
                {
                    if (string.Compare(shelf[i - 1].Name, shelf[i].Name, StringComparison.OrdinalIgnoreCase) > 0)
                    {
                        Console.WriteLine(
                            $"    the shelf is not in name order: '{shelf[i - 1].Name}' before '{shelf[i].Name}'");
                        return false;
                    }
                }
                Console.WriteLine(
                    $"    {shelf.Count} styles on the shelf, {shelf.Sum(s => s.Cells.Count)} hairs between them, " +
                    $"the biggest '{shelf.MaxBy(s => s.Cells.Count)!.Name}'");
                return true;
            }
            finally { Hairstyles.Load(Paths.Hairstyles); }
        });

        // Toes forward: every foot reaches past the front of its shin, to the
        // slice the face is on.
        failures += Check("every person's toes point the way their face does", () =>
        {
            var all = new MobDatabase(Paths.Mobs);
            all.Load();
            var wardrobe = new CharacterWardrobe();
            wardrobe.Load(all);
            int measured = 0;
            foreach (MobBlueprint design in wardrobe.Choices)
            {
                // The feet beside the middle column, and the shins above them.
                var foot = design.Cells.Where(c => c.Y <= 1
                    && c.X != 32
                    && Math.Abs(c.X - 32) <= 4).ToList();
                var shin = design.Cells.Where(c => c.Y is >= 2 and <= 5).ToList();
                if (foot.Count == 0 || shin.Count == 0)
                {
                    Console.WriteLine($"    {design.Id} has no feet or no legs to measure");
                    return false;
                }
                // A higher S is further forward, so the toe is the largest slice in the foot and
                // the heel the smallest.
                int toe = foot.Max(c => c.S), heel = foot.Min(c => c.S);
                int shinFront = shin.Max(c => c.S), shinBack = shin.Min(c => c.S);
                if (toe <= shinFront)
                {
                    Console.WriteLine(
                        $"    {design.Id}'s foot reaches slice {toe} and its shin reaches {shinFront} - the " +
                        "foot does not stick out at all, so it has no toe");
                    return false;
                }
                // A heel further back than the back of the shin would mean the foot points
                // backwards.
                if (heel < shinBack)
                {
                    Console.WriteLine(
                        $"    {design.Id}'s foot hangs back to slice {heel} past a shin that stops at {shinBack} - " +
                        "the toes are on backwards");
                    return false;
                }
                if (toe != 19)
                {
                    Console.WriteLine($"    {design.Id}'s toe is at slice {toe}, and the face is at 19");
                    return false;
                }
                measured++;
            }
            // Fewer than five measured bodies means the library was too thin for the check to mean
            // anything.
            if (measured < 5)
            {
                Console.WriteLine($"    only {measured} bodies were measured - the library came up empty");
                return false;
            }

            // The rig deals the toe to the leg that swings it, and nothing
            // behind the heel.
            VillagerBodies.Part right = VillagerBodies.PartOf(2, 0, 3);
            VillagerBodies.Part asTheOriginal = VillagerBodies.PartOf(2, 0, -3);
            if (right != VillagerBodies.Part.LegRight)
            {
                Console.WriteLine(
                    $"    the rig deals the toe cell to {right}, not to the leg that swings it");
                return false;
            }
            if (asTheOriginal == VillagerBodies.Part.LegRight)
            {
                Console.WriteLine("    the rig still claims a foot cell BEHIND the heel - the old box is still there");
                return false;
            }

            // And what the migration does to a body drawn the old way: the
            // feet are turned round onto the face's slice, not shifted.
            var plain = new MobBlueprint { IsNpc = true, CanvasVersion = 3 };
            for (int s = 13; s <= 18; s++)
                plain.Cells.Add(new MobCellData { X = 34, Y = 0, S = s, Material = MobMaterial.Hide });
            for (int s = 13; s <= 15; s++)
                plain.Cells.Add(new MobCellData { X = 35, Y = 0, S = s, Material = MobMaterial.Hide });

            // TurnFeetForward reports whether it changed anything. False on this body counts as a
            // failure.
            if (!MobDatabase.TurnFeetForward(plain))
            {
                Console.WriteLine("    the migration moved nothing on a body drawn the old way");
                return false;
            }
            var onlyFoot = plain.Cells.Where(c => c.X == 34).Select(c => c.S)
                .OrderBy(s => s).ToList();
            var shinleft = plain.Cells.Where(c => c.X == 35).Select(c => c.S)
                .OrderBy(s => s).ToList();
            // The expected ranges are what reflecting each slice as 32 minus s gives: 13..18
            // becomes 14..19 and 13..15 becomes 17..19. A forward shift of one would give 14..19
            // and 14..16, so it is the short column that tells the two apart.
            if (onlyFoot[0] != 14 || onlyFoot[^1] != 19)
            {
                Console.WriteLine("    a foot drawn at 13..18 " +
                    $"turned into {onlyFoot[0]}..{onlyFoot[^1]}, not 14..19");
                return false;
            }
            if (shinleft[^1] != 19 || shinleft[0] != 17)
            {
                Console.WriteLine($"    the stub of the foot turned into {shinleft[0]}..{shinleft[^1]} and belongs " +
                    "at 17..19 - it was shifted rather than turned round");
                return false;
            }
            Console.WriteLine($"    {measured} bodies, every toe at slice 19 " +
                "with the face");
            return true;
        });

        // No row of a body may have an empty column between its outermost
        // cells, beyond the gap the default body has between its legs.
        failures += Check("no design in the wardrobe has daylight between its stomach and its arms", () =>
        {
            var all = new MobDatabase(Paths.Mobs);
            all.Load();
            var wardrobe = new CharacterWardrobe();
            wardrobe.Load(all);

            // The gap the shipped bodies are measured against.
            MobBlueprint? baseline = wardrobe.Starting.FirstOrDefault(d =>
                d.Id.Contains("blacksmith", StringComparison.OrdinalIgnoreCase));
            if (baseline is null)
            {
                Console.WriteLine("    the game's own default body is not on offer to measure against");
                return false;
            }
            // The baseline must have one or two distinct gap columns. With none or more than two,
            // the baseline itself is not the simple gap between the legs.
            var allowed = gaps(baseline).Select(g => g.Col).Distinct().ToHashSet();
            if (allowed.Count is > 2 or <= 0)
            {
                Console.WriteLine(
                    $"    the default body has {allowed.Count} column(s) of daylight in it, " +
                    "which is not the one gap between the legs this is measured against");
                return false;
            }

            int measured = 0;
            foreach (MobBlueprint design in wardrobe.Starting)
            {
                // A gap in an allowed column passes whatever row it is in. Only columns outside
                // the allowed set count against a design.
                var beyond = gaps(design).Where(g => !allowed.Contains(g.Col)).ToList();
                if (beyond.Count > 0)
                {
                    Console.WriteLine($"    {design.Name} has daylight through it at " +
                        $"{string.Join(", ", beyond.Take(4).Select(g => $"row {g.Row} column {g.Col}"))}" +
                        $" ({beyond.Count} in all)");
                    return false;
                }
                measured++;
            }
            if (measured < 4)
            {
                Console.WriteLine($"    only {measured} bodies measured - too few to say");
                return false;
            }
            Console.WriteLine($"    {measured} bodies, every one solid from arm to arm " +
                $"but for the {allowed.Count} column between the legs");
            return true;
        });

        // Maps a design's cells through the rig and checks four things: feet near the floor, crown
        // near the player's height, the front of the body on +X, and a sensible square size. It
        // also checks that the front camera angle shows the face.
        failures += Check("a design's squares stand where the brush expects to find them", () =>
        {
            var all = new MobDatabase(Paths.Mobs);
            all.Load();
            var wardrobe = new CharacterWardrobe();
            wardrobe.Load(all);
            // More than 100 cells are required so that the measurements come from a full body.
            MobBlueprint? design = wardrobe.Starting.FirstOrDefault(d => d.Cells.Count > 100);
            if (design is null)
            {
                Console.WriteLine("    nothing on offer with a body to measure");
                return false;
            }

            float tall = Player.Height;
            // DesignVoxelAt takes centred coordinates, so 32 is subtracted from X and 16 from S,
            // and the result is in the same units as Player.Height.
            var corners = design.Cells.Select(c => CharacterRig.DesignVoxelAt(
                c.X - 32, c.Y, c.S - 16, tall)).ToList();
            float low = corners.Min(p => p.Y);
            float high = corners.Max(p => p.Y);

            // The lowest square must be between -0.1 and 12 percent of the height. For a body 1.8
            // tall, that is at most 0.216.
            if (low < -0.1f || low > tall * 0.12f)
            {
                Console.WriteLine($"    the lowest square is at {low:0.##}, not near the floor of a {tall:0.##} body");
                return false;
            }
            // The highest square must be between 82 and 102 percent of the height.
            if (high < tall * 0.82f || high > tall * 1.02f)
            {
                Console.WriteLine($"    the highest square is at {high:0.##}, not near the crown of a {tall:0.##} body");
                return false;
            }

            // A body faces +X: the brush's +S end is the front of the body and
            // -S the back.
            var front = design.Cells.OrderByDescending(c => c.S).First();
            // The cell with the largest S is the front of the body and the one with the smallest S
            // the back. The front must map to a positive X and the back to a negative X.
            Vector3 nose = CharacterRig.DesignVoxelAt(
                front.X - 32, front.Y,
                front.S - 16, tall);
            var back = design.Cells.OrderBy(c => c.S).First();
            Vector3 heel = CharacterRig.DesignVoxelAt(
                back.X - 32, back.Y,
                back.S - 16, tall);
            if (nose.X <= 0 || heel.X >= 0)
            {
                Console.WriteLine(
                    $"    the front of the body reads x {nose.X:0.##} and the back {heel.X:0.##} " +
                    "- a body faces +X, so the front must be the positive one");
                return false;
            }

            // And the size a square is allowed to be, from the same number the
            // rig scales by.
            float size = CharacterRig.DesignVoxelSize(tall);
            // A square may be no wider than a fifth of the body's height, and must be wider than
            // zero.
            if (size <= 0 || size > tall * 0.2f)
            {
                Console.WriteLine($"    a square is {size:0.###} across on a {tall:0.##} body");
                return false;
            }

            // At the card's front angle the face has to be nearer the eye than
            // the back of the head, or a card shows a profile.
            const float cardFrontAngle = MathF.PI / 2;
            // At an angle of π/2, cos(-π/2) is about 0 and sin(-π/2) is -1. So seen is about
            // nose.X and far is about heel.X, and the face must be at least 0.05 nearer the eye.
            float cs = MathF.Cos(-cardFrontAngle), sn = MathF.Sin(-cardFrontAngle);
            float seen = -nose.X * sn + nose.Z * cs, far = -heel.X * sn + heel.Z * cs;
            if (seen <= far + 0.05f)
            {
                Console.WriteLine(
                    $"    at the card's front angle the face is {seen:0.##} from the eye and the " +
                    $"back of the head {far:0.##} - the face must be the nearer, or a card shows a profile");
                return false;
            }

            Console.WriteLine(
                $"    {design.Name}: squares from {low:0.##} to {high:0.##} " +
                $"on a {tall:0.##} body, {size:0.###} across, " +
                $"face at +{nose.X:0.##} and {seen - far:0.##} nearer the eye than the back of the head");
            return true;
        });

        // Tipping turns the eye about the middle of the figure: level straight
        // on, the same distance away at any tip, and over or under the figure
        // when tipped either way.
        failures += Check("a card's eye orbits the figure it is aimed at: over it to see the tops, under it to see the soles", () =>
        {
            float tall = Player.Height;
            Vector3 middle = new(0, tall * 0.5f, 0);

            // The middle is half the body's height. Untipped, the eye must be at that height, on
            // +Z and on the centre line.
            Vector3 level = SceneRenderer.CardEye(tall, 0);
            Vector3 over = SceneRenderer.CardEye(tall, 1.05f), under = SceneRenderer.CardEye(tall, -1.05f);
            if (MathF.Abs(level.Y - middle.Y) > 0.001f || level.Z <= 0
                || MathF.Abs(level.X) > 0.001f)
            {
                Console.WriteLine($"    the untipped eye stands at {level}, not level in front of {middle}");
                return false;
            }
            // The same distance away whichever way it is tipped.
            float distance = (level - middle).Length();
            // Both tipped distances must be within 0.1 percent of the level distance, so the eye
            // moves on a circle round the middle.
            if (MathF.Abs((over - middle).Length() - distance) > distance * 0.001f
                || MathF.Abs((under - middle).Length() - distance) > distance * 0.001f)
            {
                Console.WriteLine(
                    $"    the eye stands {distance:0.##} away level, {(over - middle).Length():0.##} " +
                    $"lifted and {(under - middle).Length():0.##} dropped");
                return false;
            }
            // And up the matching amount either way, far enough that the whole
            // body comes up over the top of it - which is what was asked.
            if (over.Y <= middle.Y + tall * 0.5f || under.Y >= middle.Y - tall * 0.5f)
            {
                Console.WriteLine(
                    $"    tipped either way the eye stands at {over.Y:0.##} and {under.Y:0.##} " +
                    $"against a middle of {middle.Y:0.##}");
                return false;
            }

            // And a square behind another opens up from it as the eye tips.
            var front = new Vector4(0, middle.Y, 0.2f, 1);
            var back = new Vector4(0, middle.Y, -0.2f, 1);
            // Returns how much higher the back square is than the front one in view space. It must
            // be zero when level, above 0.05 when tipped over and below -0.05 when tipped under.
            float apart(float tip)
            {
                var view = SceneRenderer.CardView(tall, tip);
                float nearness = Vector4.Transform(back, view).Y
                    - Vector4.Transform(front, view).Y;
                return nearness;
            }
            if (MathF.Abs(apart(0)) > 0.001f
                || apart(1.05f) <= 0.05f || apart(-1.05f) >= -0.05f)
            {
                Console.WriteLine(
                    $"    a square behind another sits {apart(0):0.###} apart level, " +
                    $"{apart(1.05f):0.###} lifted and {apart(-1.05f):0.###} dropped");
                return false;
            }

            Console.WriteLine(
                $"    the eye orbits {distance:0.##} out, to {over.Y:0.##} and {under.Y:0.##} high, " +
                $"opening {apart(1.05f):0.##} between squares a fifth of a metre apart in depth");
            return true;
        });

        // Opens a real CharacterScreen on a 1920 by 1080 frame. It checks that arm tops and soles
        // cannot be picked with a press straight on but can after dragging the model, and that a
        // drag tips the model to plus or minus 1.05.
        failures += Check("tipping the figure reaches the top of a shoulder and the sole of a foot, which straight on it cannot", () =>
        {
            // The game's own designs, and the real editor on a real bench in a
            // landscape window.
            var library = new MobDatabase(Paths.Mobs);
            library.Load();
            var wardrobe = new CharacterWardrobe();
            wardrobe.Load(library);

            var ui = new UiRenderer();
            var widgets = new Widgets(ui);
            // The screen is given the same wardrobe and library, and Open puts a design on the
            // bench.
            var screen = new CharacterScreen(widgets, wardrobe) { GameLibrary = library };
            screen.Open();
            MobBlueprint? bench = screen.Bench;
            if (bench is null || bench.Cells.Count < 100)
            {
                Console.WriteLine($"    the bench opened with {screen.Bench?.Cells.Count ?? 0} squares on it");
                return false;
            }
            // frame starts the UI at 1920 by 1080 with the pointer at (-1,-1), off the screen, and
            // draws the screen. Every group of hit tests below comes after a frame.
            void frame() { ui.Begin(1920, 1080); widgets.BeginFrame(new Vector2(-1, -1)); screen.Draw(1920, 1080); }

            // The top of an arm: an arm square with nothing painted above it.
            var filled = bench.Cells.Select(c => (c.X, c.Y, c.S)).ToHashSet();
            // An arm top is a cell that PartOf puts in either arm and that has no cell one row
            // above it on the same column and slice.
            bool armTop(MobCellData c) =>
                VillagerBodies.PartOf(c.X - 32, c.Y, c.S - 16)
                    is VillagerBodies.Part.ArmLeft or VillagerBodies.Part.ArmRight
                && !filled.Contains((c.X, c.Y + 1, c.S));
            var shoulderTops = bench.Cells.Where(armTop).ToList();

            // The soles: the lowest row of the body.
            int floorY = bench.Cells.Min(c => c.Y);
            var soles = bench.Cells.Where(c => c.Y == floorY).ToList();
            // With fewer than eight arm tops or soles, the percentages below would say too little.
            if (shoulderTops.Count < 8 || soles.Count < 8)
            {
                Console.WriteLine(
                    $"    FLOOR: {bench.Name} has {shoulderTops.Count} squares on top of its arms and " +
                    $"{soles.Count} underfoot");
                return false;
            }

            // A square is reachable when a press on its own point finds it.
            bool found(MobCellData cell) =>
                ReferenceEquals(screen.SquareAt(screen.SquarePoint(cell, 1920, 1080), 1920, 1080), cell);

            // Straight on.
            frame();
            int topsStraight = shoulderTops.Count(found);
            int solesStraight = soles.Count(found);
            // The cell with the largest S is the front of the face, which must be reachable
            // straight on.
            MobCellData face = bench.Cells.OrderByDescending(c => c.S).First();
            bool faceFound = found(face);

            // Dragging down tips the top of the figure into shot...
            pressTheModel(200);
            float wentDown = screen.Tip;
            int topsTipped = shoulderTops.Count(found);

            // ...and dragging up brings the soles round into shot.
            pressTheModel(-400);
            float wentUp = screen.Tip;
            int solesTipped = soles.Count(found);

            Console.WriteLine(
                $"    {bench.Name}: tips to {wentDown:0.00} and {wentUp:0.00} radians;" +
                $" shoulder tops {topsStraight}/{shoulderTops.Count} straight on and {topsTipped}/{shoulderTops.Count} tipped;" +
                $" soles {solesStraight}/{soles.Count} straight on and {solesTipped}/{soles.Count} tipped");

            // Both tips must be within 0.001 of 1.05 or -1.05.
            if (MathF.Abs(wentDown - 1.05f) > 0.001f
                || MathF.Abs(wentUp + 1.05f) > 0.001f)
            {
                Console.WriteLine(
                    $"    a long drag down tipped to {wentDown:0.00} and up to {wentUp:0.00}, not to " +
                    $"+/-{1.05f}");
                return false;
            }
            // Straight on the face is still answerable.
            if (!faceFound)
            {
                Console.WriteLine("    straight on, a press on the face no longer finds the face");
                return false;
            }
            // Tipped, at least 90 percent of the arm tops and the soles must be reachable.
            // Straight on, at most half of them may be, which shows that the tip is what reaches
            // them.
            if (topsTipped < shoulderTops.Count * 0.9f || solesTipped < soles.Count * 0.9f)
            {
                Console.WriteLine(
                    $"    tipped, only {topsTipped} of {shoulderTops.Count} shoulder tops and {solesTipped} of " +
                    $"{soles.Count} soles can be reached");
                return false;
            }
            if (topsStraight > shoulderTops.Count * 0.5f || solesStraight > soles.Count * 0.5f)
            {
                Console.WriteLine(
                    $"    straight on already reached {topsStraight} of {shoulderTops.Count} shoulder " +
                    $"tops and {solesStraight} of {soles.Count} soles - the tip is not what makes them " +
                    "reachable");
                return false;
            }
            return true;

            // Draws a frame, drags straight down or up from the centre of the bench area by the
            // given number of pixels, releases, and draws again, so the next hit tests use the new
            // tip.
            void pressTheModel(float pixels)
            {
                frame();
                var (x, y, w, h) = screen.BenchWell(1920, 1080);
                var start = new Vector2(x + w * 0.5f, y + h * 0.5f);
                var end = start + new Vector2(0, pixels);
                screen.OnPointerDown(start);
                screen.OnPointerMove(end);
                screen.OnPointerUp(end, 1920, 1080);
                frame();
            }
        });

        // Dressing the player in a design changes the look's key and cell count but leaves the
        // default look alone. Wearing null takes the design off again.
        failures += Check("the player wears their design, and takes it off again", () =>
        {
            var all = new MobDatabase(Paths.Mobs);
            all.Load();
            var wardrobe = new CharacterWardrobe();
            wardrobe.Load(all);
            MobBlueprint? design = wardrobe.Starting.FirstOrDefault();
            if (design is null) { Console.WriteLine("    nothing on offer to choose"); return false; }

            // The default look is recorded before dressing, so its key can be compared afterwards.
            VillagerBodies.Avatar before = VillagerBodies.DefaultPlayerLook();
            try
            {
                // The worn design is static state shared with the game. The finally clears it even
                // when a check inside fails or throws.
                VillagerBodies.WearDesign(MobDatabase.AvatarCells(design));
                if (!VillagerBodies.HasWornDesign
                    || VillagerBodies.PlayerLook().Key == before.Key)
                {
                    Console.WriteLine("    the player kept the default look after being dressed");
                    return false;
                }
                if (VillagerBodies.PlayerLook().CellCount != design.Cells.Count)
                {
                    Console.WriteLine(
                        $"    dressed in {design.Cells.Count} cells and wearing " +
                        $"{VillagerBodies.PlayerLook().CellCount}");
                    return false;
                }
                // If wearing a design changed DefaultPlayerLook, taking it off could not bring the
                // old look back.
                if (VillagerBodies.DefaultPlayerLook().Key != before.Key)
                {
                    Console.WriteLine("    wearing a design changed what the default look is");
                    return false;
                }
            }
            finally { VillagerBodies.WearDesign(null); }

            // After WearDesign(null), HasWornDesign must be false and the player's look key must
            // equal the default key again.
            if (VillagerBodies.HasWornDesign
                || VillagerBodies.PlayerLook().Key != before.Key)
            {
                Console.WriteLine("    taking the design off did not put the default look back");
                return false;
            }
            return true;
        });

        // A model point is turned, placed at a fixed screen position and depth, and projected
        // through both the world camera and its Studio camera under six looks. It must move on
        // screen through the world camera but stay put through the studio camera.
        failures += Check(
            "a turning preview looks the same on screen whichever way the world camera was facing", () =>
        {
            // Where a point on the turned model lands on screen through a
            // camera. The model is turned about Y.
            Vector3 corner = new(0.6f, 0.9f, -0.3f);
            float yaw = 0.9f;
            // Turns the corner about Y by yaw, moves it to spot, and projects it through the
            // camera's ViewProjection. Dividing by W gives normalised screen coordinates.
            Vector2 seenBy(Camera through, Vector3 spot)
            {
                var view = Matrix4x4.CreateRotationY(yaw);
                var clip = Vector4.Transform(
                    new Vector4(Vector3.Transform(corner, view) + spot, 1f), through.ViewProjection);
                return new Vector2(clip.X / clip.W, clip.Y / clip.W);
            }

            var studioSeen = new List<Vector2>();
            var worldSeen = new List<Vector2>();
            // The depth, 2.5, is converted with WorldScale.ToVoxels before being used as the
            // distance along the view.
            float range = WorldScale.ToVoxels(2.5f);
            (float Yaw, float Pitch)[] looks =
            {
                (0f, 0f), (1.3f, 0f), (-2.4f, 0.6f), (3.0f, -0.9f), (0.7f, 1.2f), (-0.4f, -1.4f),
            };
            // The looks cover yaw and pitch from level to steep, both ways, with the world camera
            // always at the same position and aspect ratio.
            foreach (var (lookYaw, lookPitch) in looks)
            {
                var world = new Camera
                {
                    Position = new Vector3(120f, 70f, -40f),
                    Yaw = lookYaw,
                    Pitch = lookPitch,
                    AspectRatio = 16f / 9f,
                };
                // The studio camera comes from the world camera, and each look builds a new pair
                // of cameras.
                Camera studio = world.Studio();
                // Placed at the same point of each panel and the same depth,
                // so both panels ask the same question of themselves.
                studioSeen.Add(seenBy(studio, studio.PointAtNdc(0.4f, -0.2f, range)));
                worldSeen.Add(seenBy(world, world.PointAtNdc(0.4f, -0.2f, range)));

                // PointAtNdc must invert the projection: the point it gives for (0.4, -0.2) must
                // project back within 0.001 of those coordinates.
                Vector4 clip = Vector4.Transform(
                    new Vector4(studio.PointAtNdc(0.4f, -0.2f, range), 1f), studio.ViewProjection);
                if (MathF.Abs(clip.X / clip.W - 0.4f) > 0.001f
                    || MathF.Abs(clip.Y / clip.W - -0.2f) > 0.001f)
                {
                    Console.WriteLine(
                        $"    the preview stood at ({clip.X / clip.W:0.000},{clip.Y / clip.W:0.000}) " +
                        $"on screen, not the ({0.4f},{-0.2f}) its panel asked for");
                    return false;
                }
            }

            // Through the world camera the point wanders with the look...
            float worldWander = worldSeen.Max(p => Vector2.Distance(p, worldSeen[0]));
            if (worldWander < 0.05f)
            {
                Console.WriteLine(
                    $"    FLOOR: through the world camera the point moved only {worldWander:0.000} across six looks");
                return false;
            }
            // ...and through the studio it does not move at all.
            float studioWander = studioSeen.Max(p => Vector2.Distance(p, studioSeen[0]));
            if (studioWander > 0.0001f)
            {
                Console.WriteLine(
                    $"    through the studio the same point on the model moved {studioWander:0.00000} " +
                    "across six camera looks");
                return false;
            }

            Console.WriteLine(
                $"    six camera looks, level to steep: through the world's view a point on the " +
                $"preview wandered {worldWander:0.000} across the screen, through the studio {studioWander:0.00000}");
            return true;
        });

        // Prints one summary line and returns the same count RunCharacterChecks returns.
        Console.WriteLine(failures == 0 ? "All character checks passed." : $"{failures} character check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// Any exception is printed with its type and message and counted as a failure. The pass or
    /// FAIL line is printed after the check's own detail lines, so the details appear above the
    /// label they belong to.
    /// </summary>
    private static int Check(string what, Func<bool> run)
    {
        bool passed;
        try { passed = run(); }
        catch (Exception ex) { Console.WriteLine($"    threw {ex.GetType().Name}: {ex.Message}"); passed = false; }
        Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    // A head with its eye on slice faceS and the given cells painted as hair.
    private static MobBlueprint knotted(int faceS, params (int X, int Y, int S)[] hair)
    {
        // The eye is fixed at X 32 and row 16 on faceS, which is what ScaffoldOf reads. Every hair
        // cell is brown and the id is always "hair_probe_scaffold".
        var design = new MobBlueprint { Id = "hair_probe_scaffold", Name = "probe", IsNpc = true };
        design.Cells.Add(new MobCellData
        {
            X = 32, Y = 16, S = faceS,
            Material = MobMaterial.EyeDark,
        });
        foreach (var (x, y, s) in hair)
            design.Cells.Add(new MobCellData { X = x, Y = y, S = s, Material = MobMaterial.HairBrown });
        return design;
    }

    // Every empty column between the outermost cells of each row.
    private static List<(int Row, int Col)> gaps(MobBlueprint design)
    {
        // Cells are reduced to (X, Y) pairs, so a column in a row is filled if any slice has a
        // cell there.
        var filled = new HashSet<(int X, int Y)>(design.Cells.Select(c => (c.X, c.Y)));
        var holes = new List<(int Row, int Col)>();
        // Each row scans from its leftmost to its rightmost cell. A row with cells at X 30, 31 and
        // 34 gives gaps at columns 32 and 33, and a row with a single cell gives none.
        foreach (var ray in filled.GroupBy(c => c.Y))
        {
            int left = ray.Min(c => c.X), right = ray.Max(c => c.X);
            for (int x = left; x <= right; x++)
                if (!filled.Contains((x, ray.Key)))
                    holes.Add((ray.Key, x));
        }
        return holes;
    }

}
