/*
 * Checks, one bool-returning method per rule, how NPC and creature designs become bodies, outfits,
 * weapons, heights and saved copies. Each check stops at the first broken expectation, prints an
 * indented reason and returns false. Checks that touch disk build a GUID-named folder under the
 * temp path, load fresh databases there, and delete it in a finally block that swallows any delete
 * failure. No state passes between the methods. The last check reads the shipped mob library
 * instead of a temp folder.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    private sealed partial class NpcScaling
    {
        // The NPC template is a person with feet, every cell of it on the canvas, and every block of it
        // is dealt into some part of the avatar drawn from it
        internal bool NpcTemplateDealsIntoEveryPart()
        {
            // Each of the three guards prints its own reason, so a run names only the first broken
            // property of the template.
            var template = MobDatabase.NpcTemplate();
            if (!template.IsNpc) { Console.WriteLine("    the template is not an NPC"); return false; }
            if (template.Cells.Count == 0) { Console.WriteLine("    the template is empty"); return false; }
            if (template.Feet.Count == 0) { Console.WriteLine("    the template has no feet"); return false; }

            // Cells is keyed by (x, y, s) triples, and every key must pass MobDesign.InBounds
            // before any avatar is built from them.
            foreach (var (x, y, s) in template.Cells.Keys)
                if (!MobDesign.InBounds(x, y, s))
                { Console.WriteLine($"    cell ({x},{y},{s}) falls outside the canvas"); return false; }

            // ToBlueprint writes the template into an empty MobBlueprint under the given id.
            // AvatarCells turns that into the cells VillagerBodies deals into parts, with null as
            // FromCells' third argument.
            var blueprint = template.ToBlueprint("npc_probe", new MobBlueprint());
            var avatar = VillagerBodies.FromCells("probe", MobDatabase.AvatarCells(blueprint), null);
            // Hair is the only part allowed to come out empty; any other part with zero cells
            // means the dealing never reached it.
            foreach (var (part, cells) in avatar.Parts)
                if (cells.Count == 0 && part != VillagerBodies.Part.Hair)
                { Console.WriteLine($"    the {part} came out empty — the dealing missed it"); return false; }

            // Beyond every part being reached, the totals must match: a template of N cells must
            // give an avatar of N cells, so no block is dropped or dealt twice.
            return avatar.CellCount == template.Cells.Count;
        }

        // An oversized mob is held to the ceiling, and an NPC always stands at a person's height
        internal bool NpcHeightsDoNotDependOnWhatAMobProperties()
        {
            // A blueprint asking for 500 metres must come out at exactly the 30 metre ceiling,
            // since float equality is used.
            var sixHundredFeet = MobKind.FromBlueprint(new MobBlueprint { Id = "giant", Name = "Giant", HeightMetres = 500 });
            if (sixHundredFeet.HeightMetres != 30f)
            { Console.WriteLine($"    a 500m mob clamped to {sixHundredFeet.HeightMetres}, not the ceiling"); return false; }

            // IsNpc is expected to override the requested 25 metres, giving exactly 1.8 metres
            // whatever height the blueprint carries.
            var man = MobKind.FromBlueprint(new MobBlueprint { Id = "tall_person", Name = "Tall Person", IsNpc = true, HeightMetres = 25 });
            if (man.HeightMetres != 1.8f)
            { Console.WriteLine($"    an NPC came out {man.HeightMetres}m instead of the standard 1.8"); return false; }
            return true;
        }

        /// <summary>
        /// Saves through one MobDatabase and reads back through a second on the same folder, so
        /// what is checked is what survived the file, not the object in memory.
        /// </summary>
        internal bool NpcBodiesSpawnInTheirOwnShape()
        {
            // Tried on a copy, with a disk in between, because that copy is what a spawner carries —
            // a blueprint with only the outfit numbers, and whatever a file preserves of it
            var dir = Path.Combine(Path.GetTempPath(), "belnozo-npctest-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Loading the empty folder first gives a database to save into.
                var db = new MobDatabase(dir);
                db.Load();

                var design = MobDatabase.NpcTemplate();
                // The copy carries only four armour ids and a weapon id; ToBlueprint is expected
                // to fill the body from the template while keeping these outfit fields.
                var copy = new MobBlueprint { ArmourItemIds = new List<string>
                {
                    "villager_mayor_head", "villager_mayor_jacket", "villager_mayor_legs", "villager_mayor_boots"
                }, WeaponItemId = "old_sword" };

                db.Save(design.ToBlueprint("painted_friend", copy));

                // A new database on the same folder forces a read from disk rather than reuse of
                // db's memory.
                var again = new MobDatabase(dir);
                again.Load();
                var back = again.Find("painted_friend");
                if (back == null) { Console.WriteLine("    the NPC vanished from disk"); return false; }
                // Both the count and the weapon id must survive; the message reports how many of
                // the 4 pieces came back.
                if (back.ArmourItemIds.Count != 4 || back.WeaponItemId != "old_sword")
                { Console.WriteLine($"    {back.ArmourItemIds.Count} of 4 pieces came back"); return false; }
                // IsNpc must also persist, and the boots id is checked by name, so four wrong ids
                // would not pass.
                return back.IsNpc && back.ArmourItemIds.Contains("villager_mayor_boots");
            }
            finally { try { Directory.Delete(dir, recursive: true); } catch { } }
        }

        // The blacksmith's outfit previews as cells on the canvas and over his own body; an unknown id
        // previews as nothing, and a plain armour piece with no forge design still previews as something
        internal bool OutfitPreviewSitsOnTheBody()
        {
            var dir = Path.Combine(Path.GetTempPath(), "belnozo-outfit-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Starter content and forge examples are added before the roster loads, because
                // the blacksmith's outfit ids are resolved against this item database.
                var items = new ItemDatabase(dir, true);
                items.Load();
                items.EnsureStarterContent();
                items.EnsureForgeExamples();

                // The roster lives in a mobs subfolder of the same temp folder, so the one finally
                // block cleans up both.
                var roster = new MobDatabase(Path.Combine(dir, "mobs"));
                roster.Load();
                // A freshly loaded, empty folder is expected to hold a seeded blacksmith; a
                // missing one or an empty outfit fails before any preview.
                var smith = roster.ForVillager("blacksmith");
                if (smith == null) { Console.WriteLine("    the blacksmith is missing from the roster"); return false; }
                if (smith.ArmourItemIds.Count == 0) { Console.WriteLine("    the blacksmith is wearing nothing to preview"); return false; }

                // OutfitCells yields (x, y, s, value) tuples; the list is materialised once so the
                // bounds and box checks below read the same cells.
                var worn = MobDatabase.OutfitCells(smith.ArmourItemIds, items).ToList();
                if (worn.Count == 0) { Console.WriteLine("    the outfit resolved to no cells at all"); return false; }

                // The canvas is held here to 0 to 63 in X and Y and 0 to 31 in S.
                foreach (var (x, y, s, _) in worn)
                    if (x < 0 || x >= 64 || y < 0 || y >= 64 || s < 0 || s >= 32)
                    { Console.WriteLine($"    an outfit cell fell outside the canvas at {x},{y},{s}"); return false; }

                // Bounding boxes of body and outfit are compared rather than cells, since armour
                // sits around the body and need not share cells with it.
                int bodyMinX = smith.Cells.Min(c => c.X), bodyMaxX = smith.Cells.Max(c => c.X);
                int bodyMinY = smith.Cells.Min(c => c.Y), bodyMaxY = smith.Cells.Max(c => c.Y);
                int bodyMinS = smith.Cells.Min(c => c.S), bodyMaxS = smith.Cells.Max(c => c.S);
                int wornMinX = worn.Min(c => c.Item1), wornMaxX = worn.Max(c => c.Item1);
                int wornMinY = worn.Min(c => c.Item2), wornMaxY = worn.Max(c => c.Item2);
                int wornMinS = worn.Min(c => c.Item3), wornMaxS = worn.Max(c => c.Item3);

                // Two boxes miss only when one lies wholly past the other on some axis; a worn X
                // of 40-50 against a body X of 10-30 fails because 40 > 30.
                if (wornMaxX < bodyMinX || wornMinX > bodyMaxX || wornMaxY < bodyMinY || wornMinY > bodyMaxY
                    || wornMaxS < bodyMinS || wornMinS > bodyMaxS)
                {
                    Console.WriteLine($"    the outfit sits off the body: worn X {wornMinX}-{wornMaxX} Y {wornMinY}-{wornMaxY} S {wornMinS}-{wornMaxS} vs body X {bodyMinX}-{bodyMaxX} Y {bodyMinY}-{bodyMaxY} S {bodyMinS}-{bodyMaxS}");
                    return false;
                }

                // An id with no item behind it must yield zero cells.
                if (MobDatabase.OutfitCells(["__probe"], items).ToList().Count != 0)
                { Console.WriteLine("    an unknown item id produced cells"); return false; }

                // A head piece is built, its ArmourForge set to null and saved, so the preview has
                // only the plain item to go on.
                var plain = ItemDefinition.NewArmour(EquipSlot.Head);
                plain.Id = "__plain_probe";
                plain.ArmourForge = null;
                items.Save(plain);
                // If the design were filled back in, the case would no longer be an undesigned
                // piece, so that is reported on its own.
                if (plain.ArmourForge != null) { Console.WriteLine("    could not build an armour piece with no design"); return false; }
                // Such a piece must still preview as at least one cell.
                if (!MobDatabase.OutfitCells([plain.Id], items).Any())
                { Console.WriteLine("    " + plain.Id + " has no forge design and previewed as nothing"); return false; }

                // The bounds loop has already held every Y to 0 or above, so reaching here returns
                // true.
                return worn.All(c => c.Item2 >= 0);
            }
            finally { try { Directory.Delete(dir, recursive: true); } catch { } }
        }

        // Every shipped villager is seeded once, as a person with a body and his outfit on, unless his
        // outfit is paint; a saved change to one is kept and does not seed the roster a second time
        internal bool VillagersAreSeededOnceWithTheirOutfits()
        {
            var dir = Path.Combine(Path.GetTempPath(), "belnozo-rostertest-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The folder starts empty, so any villager found after Load is expected to have
                // been seeded by it.
                var roster = new MobDatabase(dir);
                roster.Load();

                // Each shipped type is checked one way or the other: a paint-wearing type must be
                // absent, any other present with a body.
                foreach (var type in NpcTypeDatabase.Shipped())
                {
                    string id = type.Id;
                    // A paint-wearing type passes when ForVillager finds nothing and fails the
                    // test if it finds an entry.
                    if (NpcTypeDatabase.WearsPaint(id))
                    {
                        if (roster.ForVillager(id) == null) continue;
                        Console.WriteLine("    the " + id + " was seeded as a stock body, though his outfit is paint");
                        return false;
                    }

                    var villager = roster.ForVillager(id);
                    if (villager == null) { Console.WriteLine("    the " + id + " is missing from the roster"); return false; }
                    if (!villager.IsNpc) { Console.WriteLine("    the " + id + " was seeded as a mob"); return false; }
                    if (villager.Cells.Count == 0) { Console.WriteLine("    the " + id + " has no body"); return false; }

                    // Every piece VillagerOutfit lists must be among the entry's armour ids; extra
                    // ids are allowed.
                    foreach (var piece in ArmourForgeDesign.VillagerOutfit(id))
                        if (!villager.ArmourItemIds.Contains(piece))
                        { Console.WriteLine("    the " + id + " is missing " + piece); return false; }

                    // The roster body and the VillagerBodies avatar for the same id must have
                    // equal cell totals, summed over all parts.
                    int avatarCells = VillagerBodies.For(id).Parts.Values.Sum(cells => cells.Count);
                    if (villager.Cells.Count != avatarCells)
                    { Console.WriteLine($"    the {id} has {villager.Cells.Count} cells, its avatar has {avatarCells}"); return false; }
                }

                // Seeded entries are recognised by a Source starting with Villager/, compared
                // ordinally, and counted before any edit.
                int seeded = roster.All.Count(m => m.Source.StartsWith("Villager/", StringComparison.Ordinal));
                var mayor = roster.ForVillager("mayor");
                // Clearing the outfit and renaming make the saved mayor differ from the shipped
                // one, so the second load can show whether the edit was kept.
                mayor.ArmourItemIds.Clear();
                mayor.Name = "The Mayor Herself";
                roster.Save(mayor);

                var again = new MobDatabase(dir);
                again.Load();
                // The second load must count the same seeded entries as the first and still read
                // the saved name.
                if (again.All.Count(m => m.Source.StartsWith("Villager/", StringComparison.Ordinal)) != seeded)
                { Console.WriteLine("    the villagers were seeded twice"); return false; }
                return again.ForVillager("mayor").Name == "The Mayor Herself";
            }
            finally { try { Directory.Delete(dir, recursive: true); } catch { } }
        }

        // Dressing a mob from a blueprint with nothing in it takes off everything the last one put on
        internal bool NpcWearsAShapedTemperNotAnUnshapedOne()
        {
            var root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "belnozo-dress-" + System.Guid.NewGuid().ToString("N"));
            var items = new ItemDatabase(root, true);
            items.Load();
            // Forge examples are loaded so the mayor's outfit ids resolve to items Dress can put
            // on.
            items.EnsureForgeExamples();

            var equipment = new Equipment();
            var blueprint = new MobBlueprint { ArmourItemIds = ArmourForgeDesign.VillagerOutfit("mayor").ToList() };
            // Dress puts on pieces from the blueprint's ArmourItemIds, looked up in items; at
            // least one must end up worn.
            MobDatabase.Dress(equipment, blueprint, items);
            if (equipment.Worn.Count() == 0) { Console.WriteLine("    nothing was put on at all"); return false; }

            // The same Equipment is dressed again from an empty blueprint, and Worn must then be
            // empty.
            MobDatabase.Dress(equipment, new MobBlueprint(), items);
            if (equipment.Worn.Any())
            { Console.WriteLine($"    {equipment.Worn.Count()} pieces survived being taken off"); return false; }
            return true;
        }

        // A weapon needs a hand marked on an arm that has a joint to swing from. Two hands on one arm
        // give one grip, at the outer hand, on the arm that owns it.
        internal bool WeaponGoesToTheHandOnAnArm()
        {
            // Each case pairs a label naming the marks the body carries with the answer
            // CanHoldWeapon is expected to give.
            var cases = new (string Label, MobBlueprint Body, bool Armed)[]
            {
                ("a hand on an arm", HandedCreature(true, false, false, true, false, 2f, false), true),
                ("two arms and no hands", HandedCreature(false, false, false, true, false, 2f, false), false),
                ("hands and no arm joints", HandedCreature(true, false, false, false, false, 2f, false), false),
                ("a hand on the trunk", HandedCreature(false, false, true, true, false, 2f, false), false),
                ("a hand and a LEG joint only", HandedCreature(true, false, false, false, true, 2f, false), false),
                ("nothing marked at all", HandedCreature(false, false, false, false, false, 2f, false), false),
            };
            // The first case whose answer differs fails the test, with what the rule said.
            foreach (var (label, body, armed) in cases)
            {
                bool canHold = MobArms.CanHoldWeapon(body);
                if (canHold != armed)
                { Console.WriteLine("    " + label + ": the rule said " + (canHold ? "it can hold one" : "it cannot")); return false; }
            }

            // This body has a second hand on the same arm; WeaponGrip must return a grip, and its
            // HandX must be OuterHandX.
            var twoHanded = HandedCreature(true, true, false, true, false, 2f, false);
            if (MobArms.WeaponGrip(twoHanded) is not { } grip)
            { Console.WriteLine("    a creature with two hands on one arm was given no grip at all"); return false; }
            if (grip.HandX != OuterHandX)
            { Console.WriteLine($"    the weapon went to the hand at x={grip.HandX}, not the outer one at x={OuterHandX}"); return false; }

            // Split is asked on its own which arm owns the grip's hand cell; that arm's Order and
            // pivot must match ArmOrder, ArmPivotX and ArmPivotY.
            var arm = MobParts.Split(twoHanded).Where(p => p.Kind == MobPartKind.Arm).ToList()
                .FirstOrDefault(a => a.Cells.Any(c => c.X == grip.HandX && c.Y == grip.HandY && c.S == grip.HandS));
            if (arm == null || arm.Order != grip.ArmOrder || arm.PivotX != grip.ArmPivotX || arm.PivotY != grip.ArmPivotY)
            { Console.WriteLine("    the grip names an arm that does not own the hand"); return false; }
            return true;
        }

        // A person with no marks may still be armed; a creature with none may not, and the bench
        // gives the creature a reason and the person none
        internal bool PeopleMayBeArmedWithoutMarks()
        {
            // Neither blueprint has any marks and only IsNpc differs, so the result shows the
            // exemption follows IsNpc rather than the body.
            var bandit = new MobBlueprint { Id = "bandit", Name = "Bandit", IsNpc = true, Hostile = true };
            if (!MobArms.CanHoldWeapon(bandit)) { Console.WriteLine("    a person with no marks was refused a weapon"); return false; }

            var blob = new MobBlueprint { Id = "blob", Name = "Blob", IsNpc = false };
            if (MobArms.CanHoldWeapon(blob))
            { Console.WriteLine("    a creature with no marks was armed too - the exemption is not a body check"); return false; }

            // RefusalReason must be non-empty for the refused creature and empty for the person.
            string refusal = MobArms.RefusalReason(blob);
            if (refusal.Length == 0 || MobArms.RefusalReason(bandit).Length != 0)
            {
                Console.WriteLine($"    the bench would say \"{refusal}\" to a creature and " + $"\"{MobArms.RefusalReason(bandit)}\" to a person");
                return false;
            }
            return true;
        }

        // A spawned creature only shoots and carries a weapon when its marks let it hold one, and one
        // that was disarmed does not keep a bowman's notice range
        internal bool SpawnedCreaturesAreArmedByTheirMarks()
        {
            // A world seeded with 4242, an item database in a temp folder and the EntityManager
            // built on them let ApplyDesign dress real mobs.
            var world = new VoxelWorld(null, 4242);
            var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_hold_" + Guid.NewGuid().ToString()), true);
            var entities = new EntityManager(world, items, 5, null);

            var cases = new (string Label, MobBlueprint Body, bool Armed)[]
            {
                ("a creature with a hand on its arm", HandedCreature(true, false, false, true, false, 2f, false), true),
                ("a creature with arms and no hands", HandedCreature(false, false, false, true, false, 2f, false), false),
                ("a creature with a hand on its trunk", HandedCreature(false, false, true, true, false, 2f, false), false),
            };
            foreach (var (label, body, armed) in cases)
            {
                // Every body asks for a bow at 26 metres with a 4 metre aggro range, so whether it
                // shoots is left to its marks.
                body.RangedWeapon = "bow";
                body.RangedRangeMetres = 26f;
                body.AggroRangeMetres = 4f;

                var kind = MobKind.FromBlueprint(body);
                // Ranged must be Bow exactly when the body is armed.
                if ((kind.Ranged == RangedStyle.Bow) != armed)
                { Console.WriteLine($"    {label} came out shooting {kind.Ranged}"); return false; }
                // A disarmed creature's AggroRange must stay within 10 metres in voxels, so the 26
                // metre bow range does not carry over.
                if (!armed && kind.AggroRange > WorldScale.ToVoxels(10f))
                { Console.WriteLine($"    {label} was disarmed but still notices from {kind.AggroRange} voxels"); return false; }

                // The mob stands at height 120 with a fixed Random seed; after ApplyDesign,
                // MainHand must hold something only for armed bodies.
                var mob = new Mob(kind, new Vector3(0f, 120f, 0f), 1, new Random(1));
                entities.ApplyDesign(mob, body);
                bool wielding = mob.Outfit?.MainHand != null;
                if (wielding != armed)
                { Console.WriteLine($"    {label} was dressed {(wielding ? "with" : "without")} a weapon"); return false; }
            }
            return true;
        }

        // A spawner's resized copy keeps the hands, joints and blocks it can shoot with, and editing
        // that copy leaves the library design as it was
        internal bool SpawnerCopyKeepsTheMarksAndLeavesTheDesignAlone()
        {
            // The design is armed and asks for a musket at 22 metres.
            var design = HandedCreature(true, false, false, true, false, 2f, false);
            design.RangedWeapon = "musket";
            design.RangedRangeMetres = 22f;

            // The override sets only a size multiplier of 2, so the copy must keep the marks and
            // double the height: a 2 metre design must come out within 0.01 of 4.
            var placed = new MobStatOverride { SizeMultiplier = 2f }.Apply(design);
            if (!MobArms.CanHoldWeapon(placed))
            {
                Console.WriteLine($"    the overlay dropped the marks: {placed.Hands.Count} hands, {placed.Joints.Count} joints, {placed.Cells.Count} blocks survived");
                return false;
            }
            if (MobKind.FromBlueprint(placed).Ranged != RangedStyle.Musket)
            { Console.WriteLine("    the spawner-placed copy came out unable to shoot"); return false; }
            if (MathF.Abs(placed.HeightMetres - design.HeightMetres * 2f) > 0.01f
                || placed.Hands.Count != design.Hands.Count || placed.Joints.Count != design.Joints.Count)
            { Console.WriteLine("    the overlay carried the marks but stopped resizing, or carried the wrong ones"); return false; }

            // Counts are taken before the copy is edited, so any list shared between copy and
            // design shows as a changed count.
            int hands = design.Hands.Count;
            int joints = design.Joints.Count;
            int blocks = design.Cells.Count;
            placed.Hands.Add(new MobMarkData { X = 1, Y = 5, S = 16 });
            placed.Joints.Add(new MobJointData { Kind = MobJointKind.Arm, X = 1, Y = 5, S = 16, X2 = 1, Y2 = 5 });
            placed.Cells.Add(new MobCellData { X = 1, Y = 5, S = 16, Material = MobMaterial.Bone });
            // Clearing the copy's feet checks the Feet list too; the design must keep at least
            // one.
            placed.Feet.Clear();

            if (design.Hands.Count != hands || design.Joints.Count != joints || design.Cells.Count != blocks || design.Feet.Count == 0)
            {
                Console.WriteLine($"    editing a spawner's copy edited the library design itself: it now has {design.Hands.Count} hands (had {hands}), {design.Joints.Count} joints (had {joints}), {design.Cells.Count} blocks (had {blocks}) and {design.Feet.Count} feet");
                return false;
            }
            return true;
        }

        // A boss renamed by its spawner wears that name on the creature alone
        internal bool NamedBossWearsTheNameNamedOnTheCreatureAlone()
        {
            // Reads the shipped library at Paths.Mobs rather than a temp folder, and nothing here
            // saves to it.
            var roster = new MobDatabase(Paths.Mobs);
            roster.Load();
            var template = roster.Find("brute");
            if (template == null) { Console.WriteLine("    the shipped brute is not in the library"); return false; }
            var original = template.Name;

            // Two overrides are applied to the same template: one renames, the other only resizes.
            var renamed = new MobStatOverride { Name = "The Pale Warden" }.Apply(template);
            var nameless = new MobStatOverride { SizeMultiplier = 2f }.Apply(template);
            if (renamed.Name != "The Pale Warden")
            { Console.WriteLine($"    the renamed boss came out as '{renamed.Name}'"); return false; }
            // FromBlueprint with MobSpecies.Brute must carry the override name onto the creature.
            var wearing = MobKind.FromBlueprint(renamed, MobSpecies.Brute).Name;
            if (wearing != "The Pale Warden") { Console.WriteLine($"    the creature stood up as '{wearing}'"); return false; }

            // The copy is a copy — the design the author placed stays the brute it was,
            // and a second placement with no name of its own still reads as one
            if (template.Name != original || nameless.Name != original)
            { Console.WriteLine($"    the design now reads '{template.Name}' and an unnamed placement '{nameless.Name}', where both were '{original}'"); return false; }

            // Blank in the inspector is no name at all, not an empty one
            foreach (var untyped in new[] { "", "   " })
                if (new MobStatOverride { Name = untyped }.Apply(template).Name != original)
                { Console.WriteLine($"    a name of '{untyped}' took the design's own name off it"); return false; }

            // On success this check also prints a summary line.
            Console.WriteLine($"    '{original}' stands as '{wearing}' where it is named, and as '{original}' everywhere else");
            return true;
        }
    }
}
