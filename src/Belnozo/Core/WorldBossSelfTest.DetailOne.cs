/*
 * Exercises creature designs at detail 1 and detail 2 end to end: disk round trips through
 * MobDatabase, drawing a packed file with BossShot, text probes of the rig and frame sources,
 * keeping world bosses off every roster and resolver, and a scripted editing session on
 * MobForgeScreen. Each check returns true when every step passes, and otherwise returns what Say
 * gives for the first failure it reaches, so one broken step ends that check. Each check writes
 * into its own subfolder of the shared scratch directory. Private members of benches and keepers
 * are reached through reflection by name and signature. FineBench runs in a fixed order, and later
 * steps depend on the state earlier ones left, such as the file that SAVE wrote.
 */
using System.Numerics;
using Belnozo.Core.WorldBoss;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class WorldBossSelfTest
{
    private sealed partial class State
    {
        // Detail 1 still reads the creatures the library has always had: a load and a
        // save leaves every detail-1 file byte for byte as it was, and none of them
        // gains the fine-grid fields.
        internal bool CanvasDiff()
        {
            // Loading this folder has to leave at least ten files in it. With fewer, the check
            // fails before any comparison is made.
            var dir = Path.Combine(scratch, "plain-mobs");
            var mobs = new MobDatabase(dir);
            mobs.Load();

            // Paths of designs above detail 1 are rebuilt as folder plus Id plus .json and matched
            // ignoring case. Every other .json file's bytes become the baseline that the round
            // trip must reproduce.
            var fine = mobs.All.Where(m => m.Detail > 1)
                .Select(m => Path.Combine(dir, m.Id + ".json")).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var before = Directory.GetFiles(dir, "*.json")
                .Where(f => !fine.Contains(f)).ToDictionary(f => f, File.ReadAllBytes);
            if (before.Count < 10)
                return Say($"    only {before.Count} files in a fresh library");
            foreach (var (file, bytes) in before)
            {
                // Each baseline file is read as UTF-8 text. Neither the quoted Detail key nor
                // CellsPacked may appear, even before any save has run.
                var text = System.Text.Encoding.UTF8.GetString(bytes);
                if (text.Contains("\"Detail\"", StringComparison.Ordinal) ||
                    text.Contains("CellsPacked", StringComparison.Ordinal))
                    return Say($"    {Path.GetFileName(file)} gained a line a detail-1 file never had");
            }

            // A second database parses the folder, so the saves start from what was read off disk
            // and not from the instance that wrote the files.
            var loaded = new MobDatabase(dir);
            loaded.Load();
            // All is copied with ToList, so the loop walks a fixed list even if Save changes the
            // database's collection.
            foreach (var mob in loaded.All.ToList()) loaded.Save(mob);

            // The comparison is byte for byte, so a change in whitespace, key order or number
            // formatting fails here.
            foreach (var (file, bytes) in before)
                if (!File.ReadAllBytes(file).AsSpan().SequenceEqual(bytes))
                    return Say($"    {Path.GetFileName(file)} is different after a load and a save");
            // The count has to match exactly. For example, 12 plain files and 1 fine file before
            // means 13 .json files after; one more or one fewer fails.
            return Directory.GetFiles(dir, "*.json").Length == before.Count + fine.Count ||
                Say("    a load and a save added or removed files");
        }

        // Drawn from the file it was saved as, so the in-memory handoff cannot
        // hide a pack that came out wrong.
        internal bool ReadbackDraws()
        {
            // Builds the blueprint from CanvasBoss(2, 7, 40, 8) with the id canvas_boss, the same
            // call StaysOffTheRoster makes.
            var boss = WorldBossSelfTest.CanvasBossPrint(WorldBossSelfTest.CanvasBoss(2, 7, 40, 8), "canvas_boss", 76.0f);
            var dir = Path.Combine(scratch, "shot-mobs");
            Directory.CreateDirectory(dir);
            new MobDatabase(dir).Save(boss);

            // The file is found by the Id plus .json convention and read by BossShot on its own,
            // without going through MobDatabase.
            var read = BossShot.Load(Path.Combine(dir, "canvas_boss.json"));
            if (read == null) return Say("    BossShot could not read the packed file");
            // The bytes on disk hold the same cells as the design they were saved from.
            if (read.Cells.Count != boss.Cells.Count || read.Detail != 2 ||
                !WorldBossSelfTest.CellSet(read.Cells).SetEquals(WorldBossSelfTest.CellSet(boss.Cells)))
                return Say("    BossShot read different cells from the file");

            // Renders at 600 by 260 and steps through the buffer in threes as colour triples. A
            // pixel counts when its first or second channel is above 40. For example, 600 x 260 is
            // 156,000 pixels, and just over 100 lit ones are enough to pass.
            var flat = BossShot.Render(read, 600, 260, null);
            var drawn = 0;
            for (var i = 0; i < flat.Length; i += 3)
                if (flat[i] > 40 || flat[i + 1] > 40) drawn++;
            // The PNG is written only when BW_CANVAS_SHOTS names a non-empty folder. Its output
            // has no effect on the result.
            if (Environment.GetEnvironmentVariable("BW_CANVAS_SHOTS") is { Length: > 0 } at)
                BossShot.Write(read, Path.Combine(at, "canvas_boss.png"), 1800, 760);
            return drawn > 100 || Say("    BossShot drew the packed design as an empty sky");
        }

        // By reading the source of the rig and the frame rather than loading them.
        internal bool RigReadsTheFrame()
        {
            // Each token has to appear verbatim in the rig's source. Reformatting, renaming a
            // variable or splitting one of these expressions fails the check even if behaviour is
            // unchanged.
            var rig = ReadSource("Rendering", "WorldBossRig.cs");
            foreach (var token in new[]
            {
                "MobDesign.ModelChunks(detail)",
                "BaseFaceReach * Frame.Detail",
                "Detail = Frame.Detail",
                "Matrix4x4.CreateTranslation(-Frame.Pivot)",
                "MobDesign.Width * Frame.Detail / 2",
            })
                if (!rig.Contains(token, StringComparison.Ordinal))
                    return Say($"    the rig does not do: {token}");
            // The frame passes only while its source lacks the ModelChunksX product. A pivot that
            // still uses that detail-1 constant is caught here.
            return !ReadSource("Core", "WorldBoss", "WorldBossFrame.cs").Contains(
                       "MobDesign.ModelChunksX * ", StringComparison.Ordinal) ||
                Say("    the frame still measures its pivot off the detail-1 constants");
        }

        // World bosses stay off every roster a spawner, a bench or a keeper reads
        // from, and yield no meat.
        internal bool StaysOffTheRoster()
        {
            // The library folder is expected to hold hollow_tempest, wolf and shardwing. The !
            // after Find assumes the tempest exists, and the tempest is treated as the second
            // world boss next to canvas_boss.
            var dir = Path.Combine(scratch, "roster");
            var mobs = new MobDatabase(dir);
            mobs.Load();
            var boss = WorldBossSelfTest.CanvasBossPrint(WorldBossSelfTest.CanvasBoss(2, 7, 40, 8), "canvas_boss", 76.0f);
            mobs.Save(boss);

            var tempest = mobs.Find("hollow_tempest")!;
            var bosses = new[] { tempest.Id, boss.Id };

            // The roster must exclude both bosses and still list wolf and shardwing, so a filter
            // that empties the roster cannot pass.
            var roster = SpawnerFamilies.Creatures(mobs);
            if (bosses.Any(roster.Contains))
                return Say("    a spawner's creature roster lists a world boss");
            if (!roster.Contains("shardwing") || !roster.Contains("wolf"))
                return Say("    the roster lost the creatures it should list");

            // Step past every creature twice and see none lands on a boss.
            var pick = "wolf";
            // Starts from wolf and steps roster.Count * 2 times. For example, a 9-creature roster
            // gives 18 steps, two full passes if Step wraps.
            for (var i = 0; i < roster.Count * 2; i++)
            {
                pick = SpawnerFamilies.Step(mobs, pick, 1);
                if (bosses.Contains(pick))
                    return Say("    pressing through the creatures landed on a world boss");
            }

            // ...and ResolveNamed refuses one though the name arrives from outside.
            foreach (var id in bosses)
                if (EntityManager.ResolveNamed(mobs, id) != null)
                    return Say($"    ResolveNamed stood up {id}");
            // Positive cases for ResolveNamed, so the null results for the bosses cannot come from
            // a resolver that refuses everything.
            if (EntityManager.ResolveNamed(mobs, "wolf") == null ||
                EntityManager.ResolveNamed(mobs, "shardwing") == null)
                return Say("    ResolveNamed no longer stands up a creature");

            // A control: a plain copy of the tempest resolves, so the nulls above are
            // the boss filter and not a check that no longer reaches.
            var mirror = MobDesign.FromBlueprint(tempest).ToBlueprint("tempest_copy", new MobBlueprint(), false);
            // Once saved, tempest_copy also serves as a creature that must appear on the biome
            // shelf and the POI roster, and that the keepers must resolve.
            mobs.Save(mirror);
            if (EntityManager.ResolveNamed(mobs, "tempest_copy") == null)
                return Say("    the control creature does not resolve, so the check above proves nothing");

            // No meat from a world boss: the same body cuts as a beast and not as a
            // boss, so the refusal rests on the card alone.
            var plain = new MobDesign(2) { Flies = true };
            // Both blueprints below come from this one design. The first Fill uses 30 as its fifth
            // argument, and the loop repeats the call for 31 through 35, giving six fills in all.
            plain.Fill(40, 0, 70, 30, 30, MobMaterial.Fur);
            for (var y = 31; y < 36; y++) plain.Fill(40, 0, 70, 30, y, MobMaterial.Fur);
            var fleshBoss = plain.ToBlueprint("flesh_boss",
                new MobBlueprint { WorldBoss = new WorldBossCard(), HeightMetres = 8.0f }, false);
            var beast = plain.ToBlueprint("flesh_beast",
                new MobBlueprint { HeightMetres = 8.0f }, false);

            if (Meat.CutFrom(fleshBoss) != null) return Say("    a world boss made of fur yields meat");
            if (Meat.CutFrom(beast) == null)
                return Say("    the control beast yields no meat, so the check above proves nothing");

            // Mint receives the fur boss, the tempest and the canvas boss together. Producing any
            // item at all fails the check.
            if (Larder.Mint([fleshBoss, tempest, boss]).Any())
                return Say("    the larder mints food from a world boss");

            // The dungeon, biome and POI benches' rosters and both keepers.
            var widgets = new Widgets(new UiRenderer());

            // Every bench is built over subfolders of this directory and shares the mobs database,
            // so its roster sees the saved boss and the control copy.
            var dungeon = new DungeonForgeScreen(widgets,
                new DungeonDatabase(Path.Combine(dir, "dungeons")),
                new DungeonRoomDatabase(Path.Combine(dir, "rooms")),
                mobs, new ItemDatabase(Path.Combine(dir, "items"), false),
                new AssetDatabase(Path.Combine(dir, "assets")));
            // MobRoster is private and found by name. The ! operators and the cast mean a renamed
            // method or a changed return type throws here rather than returning a message.
            var fromSpawners = (List<string>)typeof(DungeonForgeScreen)
                .GetMethod("MobRoster", System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic)!.Invoke(dungeon, null)!;
            if (bosses.Any(fromSpawners.Contains))
                return Say("    the dungeon bench's spawner roster lists a world boss");
            if (!fromSpawners.Contains("wolf") || !fromSpawners.Contains("shardwing"))
                return Say("    the dungeon bench's roster lost its creatures");

            var biomes = new BiomeForgeScreen(widgets,
                new BiomeDatabase(Path.Combine(dir, "biomes")), mobs,
                new PoiDatabase(Path.Combine(dir, "pois")),
                new RingDatabase(Path.Combine(dir, "rings.json")),
                new ItemDatabase(Path.Combine(dir, "items"), false),
                new AssetDatabase(Path.Combine(dir, "assets")));
            // PickerChoices is called with true. The first item of each tuple is matched as the
            // creature id.
            var shelf = (List<(string, string)>)typeof(BiomeForgeScreen)
                .GetMethod("PickerChoices", System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic)!.Invoke(biomes, new object[] { true })!;
            if (shelf.Any(c => bosses.Contains(c.Item1)))
                return Say("    the biome bench's creature shelf offers a world boss");
            if (!shelf.Any(c => c.Item1 == "wolf") ||
                !shelf.Any(c => c.Item1 == "shardwing") ||
                !shelf.Any(c => c.Item1 == "tempest_copy"))
                return Say("    the biome bench's creature shelf lost the creatures it should offer");

            var poi = new PoiForgeScreen(widgets,
                new PoiDatabase(Path.Combine(dir, "pois")),
                new DungeonDatabase(Path.Combine(dir, "dungeons")), mobs,
                new ItemDatabase(Path.Combine(dir, "items"), false),
                new AssetDatabase(Path.Combine(dir, "assets")));
            // BossRoster must hold ordinary creatures, including the control copy, while leaving
            // out both world bosses.
            var named = (List<string>)typeof(PoiForgeScreen)
                .GetMethod("BossRoster", System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic)!.Invoke(poi, null)!;
            if (bosses.Any(named.Contains))
                return Say("    the POI bench's boss walk lists a world boss");
            if (!named.Contains("wolf") || !named.Contains("shardwing") ||
                !named.Contains("tempest_copy"))
                return Say("    the POI bench's boss walk lost its creatures");

            var items2 = new ItemDatabase(Path.Combine(dir, "keeper-items"), false);
            // Both keepers get null! for their first two constructor arguments. The checks rely on
            // ResolveMob not touching them.
            object[] keepers = { new DungeonKeeper(null!, null!, items2, mobs, 2), new PoiKeeper(null!, null!, items2, mobs, 1) };
            foreach (var keeper in keepers)
            {
                // The lookup uses the exact parameter list: string, MobStatOverride and a by-ref
                // MobBlueprint. An overload or a changed signature gives null, and the ! then
                // throws.
                var resolve = keeper.GetType().GetMethod("ResolveMob",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                    new[] { typeof(string), typeof(MobStatOverride), typeof(MobBlueprint).MakeByRefType() })!;
                foreach (var id in bosses)
                {
                    // Invoke copies the by-ref MobBlueprint back into args[2]. A boss fails the
                    // check if either the return value or that slot is non-null.
                    var args = new object?[] { id, null, null };
                    if (resolve.Invoke(keeper, args) != null || args[2] != null)
                        return Say($"    the {keeper.GetType().Name} stood up {id} from a spawner's name");
                }
                // Each call gets its own array, because the call writes into the by-ref slot.
                var answered = new object?[] { "tempest_copy", null, null };
                var usable = new object?[] { "wolf", null, null };
                if (resolve.Invoke(keeper, answered) == null || resolve.Invoke(keeper, usable) == null)
                    return Say($"    the {keeper.GetType().Name} no longer stands up a creature, so the check above proves nothing");
            }
            // The last check is textual: SceneRenderer.cs must contain this exact early-return
            // line, spacing included.
            return ReadSource("Rendering", "SceneRenderer.cs").Contains(
                       "if (print.IsWorldBoss) return;", StringComparison.Ordinal) ||
                Say("    the scene builds a standing-creature model for a world boss");
        }

        // The MOB and PERSON rosters on the creature canvas, and a boss built on the
        // fine canvas from an empty one, saved, reopened and fought.
        internal bool FineBench()
        {
            // Mobs, items and NPC types each load from their own subfolder before the forge is
            // built over all three.
            var dir = Path.Combine(scratch, "forge-fine");
            var ui = new UiRenderer();
            var widgets = new Widgets(ui);
            var mobs = new MobDatabase(Path.Combine(dir, "mobs"));
            mobs.Load();
            var items = new ItemDatabase(Path.Combine(dir, "items"), false);
            items.Load();
            var npcs = new NpcTypeDatabase(Path.Combine(dir, "npc-types"));
            npcs.Load();

            var forge = new MobForgeScreen(widgets, mobs, items, npcs);
            // A frame of the forge at rest, and a press and release on a point of it.
            var drive = new ixo { ui = ui, widgets = widgets, screen = forge };
            void NextFrame() => drive.cibu();
            void ClickAt(Vector2 at) => drive.cibv(at);
            // The flag pairs (false, false), (true, false) and (false, true) are expected to open
            // a mob, a person and a boss in turn. DesignForChecks is read again after each
            // StartNewForChecks.
            forge.PickRosterForChecks(false, false);
            forge.StartNewForChecks();
            var now = forge.DesignForChecks;
            if (now == null || now.Detail != 1 || now.CanvasWidth != 64)
                return Say("    NEW MOB is not on the creature canvas");

            // The person roster, then the boss roster.
            forge.PickRosterForChecks(true, false);
            forge.StartNewForChecks();
            now = forge.DesignForChecks;
            if (now == null || now.Detail != 1 || !now.IsNpc)
                return Say("    NEW PERSON is not on the creature canvas");

            forge.PickRosterForChecks(false, true);
            forge.StartNewForChecks();
            var boss = forge.DesignForChecks;
            // At detail 2 the canvas width doubles from 64 to 128, with a height of 128 and 64
            // slices.
            if (boss == null || boss.Detail != 2 ||
                boss.CanvasWidth != 128 ||
                boss.CanvasHeight != 128 ||
                boss.CanvasSlices != 64 || !boss.Flies)
                return Say("    NEW BOSS did not open a 128 x 128 x 64 canvas that flies");
            if (forge.StatsForChecks.WorldBoss == null || forge.StatsForChecks.Detail != 2)
                return Say("    NEW BOSS carries no card, or its stats do not know the canvas");

            // A fresh boss canvas opens on its middle slice, with one slice either side.
            if (forge.SliceForChecks != 32)
                return Say($"    the buildable plane opens on slice {forge.SliceForChecks}, not the fine canvas's middle (32)");
            if (forge.SliceRangeForChecks != (31, 33))
                return Say($"    an empty fine canvas opens slices {forge.SliceRangeForChecks}");

            // The grid's drawn area: every cell picked below has to land inside it.
            NextFrame();
            // Two frames run before any cell position is measured. The hole is Gm's rectangle
            // pulled in by 4 on each side, so a width W becomes W - 8, and a cell must land clear
            // of the border.
            NextFrame();
            var hole = (x: Gm.CanvasX + 4f, y: Gm.BodyY + 4f,
                w: Gm.CanvasWidth(1920f) - 8f,
                h: Gm.BodyHeight - 8f);

            forge.PickColourForChecks(MobMaterial.HairBlack);
            // The press is expected to fill (64, 5, 32), which shows that a click writes into the
            // current slice, 32.
            var middle = forge.CellScreenForChecks(64, 5);
            if (middle.X < hole.x || middle.X > hole.x + hole.w ||
                middle.Y < hole.y || middle.Y > hole.y + hole.h)
                return Say($"    the middle of the fine canvas is at {middle}, off the hole {hole}");
            ClickAt(middle);
            if (!boss.Filled(64, 5, 32))
                return Say("    a press on the starter grid of the fine canvas did not lay the first block");

            // Round-trips a cell the canvas really has.
            NextFrame();
            // The count must go back to 0, which shows the earlier press laid exactly one block.
            forge.OnPointerRightDown(forge.CellScreenForChecks(64, 5));
            if (boss.Cells.Count != 0) return Say("    a right press did not take the only block back");

            // Lay the canvas boss's body, weak points and joints on the bench's design.
            var table = WorldBossSelfTest.CanvasBoss(2, 7, 40, 8);
            // Every cell of the table is painted onto the emptied design. Equal counts mean each
            // table cell produced a block.
            foreach (var ((x, y, s), material) in table.Cells) boss.Paint(x, y, s, material);
            if (boss.Cells.Count != table.Cells.Count)
                return Say($"    the boss has {boss.Cells.Count} blocks, not {table.Cells.Count} - the body was not laid");
            foreach (var (x, y, s) in table.WeakPoints) boss.MarkWeakPoint(x, y, s);
            foreach (var joint in table.Joints)
                boss.MarkJoint(joint.Kind, joint.X, joint.Y, joint.S, joint.X2, joint.Y2);

            // Grow the body out toward the far corner, which stays empty.
            WorldBossSelfTest.ReachForTheCorner(boss, 7, 40, 8);
            // (127, 127, 63) is the last index on every axis. It must still be empty so the later
            // press has something to paint.
            if (boss.Filled(127, 127, 63))
                return Say("    the reach already holds the corner");
            // The top slice has to be reachable.
            forge.SliceForChecks = 63;
            if (forge.SliceForChecks != 63 || forge.SliceRangeForChecks.Item2 != 63)
                return Say($"    slice 63 is not reachable ({forge.SliceForChecks}, range {forge.SliceRangeForChecks})");

            // A press on the far corner paints it.
            NextFrame();
            var corner = forge.CellScreenForChecks(127, 127);
            if (corner.X < hole.x || corner.X > hole.x + hole.w ||
                corner.Y < hole.y || corner.Y > hole.y + hole.h)
                return Say($"    the far corner is at {corner}, off the hole {hole}: the fine canvas does not fit it");
            ClickAt(corner);
            if (!boss.Filled(127, 127, 63)) return Say("    a press on the far corner did not paint (127,127,63)");

            // Weak point, hand and arm joint through the bench's own tools.
            NextFrame();
            // Tools are picked by name, and marks land on the current slice, 63. The hand is
            // expected at (120, 127, 63), and the arm joint is checked by its kind, x and slice.
            forge.PickToolForChecks("WeakPoint");
            ClickAt(forge.CellScreenForChecks(127, 127));
            if (!boss.WeakPoints.Contains((127, 127, 63)))
                return Say("    the WEAK tool did not mark the far corner");
            NextFrame();
            forge.PickToolForChecks("Hand");
            ClickAt(forge.CellScreenForChecks(120, 127));
            if (!boss.Hands.Contains((120, 127, 63)))
                return Say("    the HAND tool did not mark a hand out on the reach");
            NextFrame();
            forge.PickToolForChecks("ArmJoint");
            ClickAt(forge.CellScreenForChecks(100, 127));
            if (!boss.Joints.Any(j => j.Kind == MobJointKind.Arm && j.X == 100 && j.S == 63))
                return Say("    the ARM tool did not mark a joint at x=100 (a limb lies outward of it)");

            // A right press on a marked cell sheds the mark first, a second one cuts
            // the block; then the block is laid back and marked again.
            NextFrame();
            forge.PickToolForChecks("Paint");
            // The count is taken before the right presses, so the cut can be checked as exactly
            // one block removed.
            var cells = boss.Cells.Count;
            forge.OnPointerRightDown(forge.CellScreenForChecks(127, 127));
            if (!boss.Filled(127, 127, 63) || boss.WeakPoints.Contains((127, 127, 63)))
                return Say("    a right press on the marked far corner did not shed its mark and keep the block");
            NextFrame();
            forge.OnPointerRightDown(forge.CellScreenForChecks(127, 127));
            if (boss.Filled(127, 127, 63) || boss.Cells.Count != cells - 1)
                return Say("    a second right press at the far corner did not cut it away");
            NextFrame();
            // The tool is still Paint here, so this press lays the block back. WeakPoint is picked
            // only afterwards to mark it again.
            ClickAt(forge.CellScreenForChecks(127, 127));
            forge.PickToolForChecks("WeakPoint");
            ClickAt(forge.CellScreenForChecks(127, 127));
            if (!boss.WeakPoints.Contains((127, 127, 63)))
                return Say("    the corner could not be marked again after it was cut and laid back");

            // SAVE, and everything after it reads the file rather than the memory.
            if (!forge.UnsavedForChecks)
                return Say("    a drawing that has never been saved reads as saved");
            // UnsavedForChecks must go from true to false across SaveForChecks, which returns the
            // saved blueprint.
            var saved = forge.SaveForChecks();
            if (saved == null || saved.Detail != 2 || saved.Cells.Count != boss.Cells.Count)
                return Say("    SAVE did not write the fine design whole");
            if (forge.UnsavedForChecks)
                return Say("    the bench reads UNSAVED straight after SAVE");

            // A fine design must be written with CellsPacked, the key that CanvasDiff forbids in
            // every detail-1 file.
            var path = Path.Combine(dir, "mobs", saved.Id + ".json");
            if (!File.Exists(path) ||
                !File.ReadAllText(path).Contains("CellsPacked", StringComparison.Ordinal))
                return Say("    the saved file is not the packed form");

            // A fresh database rereads the folder, so the comparison uses parsed cells and not the
            // bench's memory.
            var reloaded = new MobDatabase(Path.Combine(dir, "mobs"));
            reloaded.Load();
            var read = reloaded.Find(saved.Id);
            if (read == null || read.Detail != 2 || read.Cells.Count != saved.Cells.Count ||
                !WorldBossSelfTest.CellSet(read.Cells).SetEquals(WorldBossSelfTest.CellSet(saved.Cells)))
                return Say("    the saved boss did not come back from the disk");

            // The saved boss is on the bench's boss roster, and reopens on the fine
            // canvas with nothing unsaved.
            var reopened = new MobForgeScreen(widgets, reloaded, items, npcs);
            // The new forge works over the reloaded database, so its roster and the reopened
            // design both come from disk.
            reopened.PickRosterForChecks(false, true);
            if (!reopened.RosterListForChecks().Any(m => m.Id == saved.Id))
                return Say("    the saved boss is not on the WORLD BOSSES roster");

            reopened.OpenForChecks(read);
            var again = reopened.DesignForChecks;
            if (again == null || again.Detail != 2 || again.Cells.Count != saved.Cells.Count)
                return Say("    the boss reopened on the wrong canvas");
            if (reopened.UnsavedForChecks)
                return Say("    a boss just opened reads as unsaved");

            // START FIGHT from the reopened bench, then the guns down to the grab.
            var fighting = reopened.StartFightForChecks();
            // The fight must ask for a detail-2 world boss whose Id the reloaded database can
            // still find.
            if (fighting == null || fighting.Detail != 2 || !fighting.IsWorldBoss ||
                reloaded.Find(fighting.Id) == null)
                return Say("    START FIGHT asked for no fine boss");

            // The radius comes from RadiusMetresFor(76.0f), converted to voxels and truncated by
            // the int cast; for example, 12.9 becomes 12.
            var arena = new WorldBossArena(new Vector3(0.5f, 401f, 0.5f),
                400, (int)WorldScale.ToVoxels(WorldBossArena.RadiusMetresFor(76.0f)),
                Vector3.UnitX, null);
            // A null result fails the check as weak points the guns could not break. Otherwise the
            // frame must read detail 2 and 128 rows, the boss canvas height.
            var alive = WorldBossSelfTest.AtTheGrab(fighting, arena);
            if (alive == null)
                return Say("    the guns could not break a hand-made detail-2 boss's weak points down to the grab");
            if (alive.Frame.Detail != 2 || alive.Frame.UnitsTall != 128)
                return Say($"    the fight reads the boss as detail {alive.Frame.Detail}, {alive.Frame.UnitsTall} rows");

            // The weak radius scales with the boss's size in the world.
            const float Radius = 0.0726f;
            // The expected radius is 0.0726 times the boss size in voxels; for example, a size of
            // 1000 voxels expects 72.6. The tolerance is an absolute 0.001.
            var expectedRadius = Radius * WorldScale.ToVoxels(fighting.WorldBoss!.SizeMetres);
            var drawn = alive.WeakRadius;
            return Math.Abs(drawn - expectedRadius) < 0.001f || Say(
                $"    the weak radius in the world is {drawn:0.000}, not {expectedRadius:0.000}");
        }
    }
}
