/*
 * Runs five self-checks of the achievement journal and returns the sum of the values `Check` gives
 * back for them. Each check is a lambda that sets up its own scene, prints an indented reason and
 * returns false on the first mismatch. A message starting with FLOOR means a setup step failed,
 * not the counting under test. The kill and crafting checks call the journal directly. The wiring
 * check reads `Game.cs` as text, and the two dungeon checks drive a staged dungeon or saved
 * dungeon records through `AchievementKeeper`. The only shared state is the static `Sfx.Override`,
 * which the live-dungeon check sets and always clears in `finally` blocks.
 */
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>Checks that the achievement journal counts kills, things made at a
    /// bench, finished dungeons, felled bosses, a boss's lesson and villages.</summary>
    public static int RunAchievementCountChecks()
    {
        // Each `Check` result is added here, and the total is what the method returns.
        int failures = 0;

        // The kill tally starts two short of the target. Three uncounted deaths must leave it
        // where it is, a counted blow must move it one step without the milestone, and a sword
        // swing must reach the target.
        failures += Check("every creature the player brings down counts toward five hundred, with a weapon or without - and no other death does", () =>
        {
            var (words, entities, _) = AchievementRig();
            const int target = 500;
            // Nothing is earned yet and the kills tally is 498. That means the bare blow should
            // take it to 499 and the brute's death to exactly 500.
            words.RestoreFrom([], new Dictionary<string, int> { ["kills"] = target - 2 });
            var forward = new Vector3(1, 0, 0);
            // A long way from everything, so the brute's own chase does nothing to
            // the player the blow under test was meant for.
            var player = new Player { Position = new Vector3(200, 64, 200) };
            // The sword is equipped before any kill so that the swing through the brute has a
            // sword to earn `KillWith(Archetype.Sword)` with.
            player.Equipment.Equip(ItemDefinition.NewWeapon(Archetype.Sword));
            const int killerSeed = 10;
            // The scope is passed by `ref` to every `KillsTestWolf` call, so the same player, seed
            // and entity holder serve each death in turn.
            var kills = new KillScope { player = player, seed = killerSeed, entities = entities };

            // A death nothing was meant to cost: lava underfoot, a shot that was a
            // rival's, a blow on an ally.
            Mob slain = new(MobKind.Wolf, new Vector3(0, 120, 900), 1, new Random(3))
            {
                Settles = true,
            };
            // These follow the deaths named above, in order: no killer, the far wolf as killer,
            // and the player with the second argument true. The `||` stops at the first death that
            // did not happen. A false here means the death itself failed, which is a setup
            // failure.
            if (!KillsTestWolf(null, false, ref kills) ||
                !KillsTestWolf(slain, false, ref kills) ||
                !KillsTestWolf(player, true, ref kills))
            {
                Console.WriteLine("    FLOOR: a death under test did not happen");
                return false;
            }
            // All three deaths happened, yet none may have touched the tally, which must still
            // read 498.
            if (words.Tally("kills") != target - 2)
            {
                Console.WriteLine($"    lava, a rival and an ally's death moved the count from {target - 2} to {words.Tally("kills")}");
                return false;
            }
            // Unlike the ally case above, the player with false must be counted, so the tally
            // should go from 498 to 499.
            if (!KillsTestWolf(player, false, ref kills))
            {
                Console.WriteLine("    FLOOR: the bare blow did not kill");
                return false;
            }
            // At 499 the milestone must not be earned yet. This catches a milestone that fires one
            // kill early.
            if (words.Tally("kills") != target - 1 || words.Has("milestone.kills"))
            {
                Console.WriteLine($"    a weaponless kill left the count at {words.Tally("kills")} of {target}");
                return false;
            }
            // The brute stands 1.5 world units, converted to voxels, ahead along +X, which is the
            // direction the swing is made in.
            Mob brute = OnLastLegs(entities, MobKind.Brute, player.Position + forward * WorldScale.ToVoxels(1.5f));
            SwingThrough(entities, player, forward);
            // A living brute means the swing never landed, so the count is not judged.
            if (brute.IsAlive)
            {
                Console.WriteLine("    FLOOR: the swing did not kill the brute");
                return false;
            }

            // `Find` returns a nullable result; the `!` asserts that the kills milestone exists in
            // the table.
            Achievement milestone = Achievements.Find("milestone.kills")!;
            // Kill 500 must earn three things at once: the milestone, the sword kill, and progress
            // that reads exactly (500, 500).
            if (!words.Has("milestone.kills") ||
                !words.Has(Achievements.KillWith(Archetype.Sword)) ||
                words.Progress(milestone) != (target, target))
            {
                Console.WriteLine($"    kill {target}: many {words.Has("milestone.kills")}, sword {words.Has(Achievements.KillWith(Archetype.Sword))}, " +
                    $"progress {words.Progress(milestone)}");
                return false;
            }
            return true;
        });

        // Crafting is checked through `CraftRun.Craft` against a fresh keeper. It covers each
        // weapon shape, metals counted from the bill rather than the design, a vehicle bill, a
        // refit, armour, a bill the bag cannot pay, and furniture counted to fifty.
        failures += Check("a thing made at a player's own bench earns its shape, its armour, its furniture to fifty and every metal its bill spent - the bill, not the drawing", () =>
        {
            // An empty dungeon list is enough here, because no crafting achievement in this check
            // depends on dungeons.
            var keeper = new AchievementKeeper(ScratchBook()) { Dungeons = () => [] };
            var player = new Player();
            foreach (var material in (ForgeMaterial[])[
                    ForgeMaterial.Wood, ForgeMaterial.Leather, ForgeMaterial.Brass,
                    ForgeMaterial.Copper, ForgeMaterial.Iron, ForgeMaterial.Steel])
            {
                // 400 of each listed material means no bill below runs short. Skysteel is never
                // given, so the skysteel helm further down must fail.
                player.GiveMaterial(material, 400);
            }
            // The array holds two default-valued materials. It is the bill for every weapon in the
            // loop and the tail of the refit bill later.
            ForgeMaterial[] settled = new ForgeMaterial[2];
            var bench = new CraftRun { player = player };

            foreach (var archetype in Achievements.Weapons)
            {
                // Any archetype not matched falls through to Sword. The category and archetype
                // check right after catches a mapping whose forged item comes out as a different
                // archetype.
                ForgeWeaponKind kind = archetype switch
                {
                    Archetype.Axe => ForgeWeaponKind.Axe,
                    Archetype.Spear => ForgeWeaponKind.Spear,
                    Archetype.Bow => ForgeWeaponKind.Bow,
                    Archetype.Musket => ForgeWeaponKind.Musket,
                    _ => ForgeWeaponKind.Sword,
                };
                ItemDefinition made = new ForgeDesign(kind).ToItemDefinition();
                if (made.Category != ItemCategory.Weapon || made.Archetype != archetype)
                {
                    Console.WriteLine($"    FLOOR: the forge's {kind} came out a {made.Category} {made.Archetype}");
                    return false;
                }
                // `Craft` returns null when the bag cannot pay the bill, as the skysteel case
                // below relies on. Here null means even the two-entry bill was short.
                if (bench.Craft(keeper, BenchKind.Weapon, made, settled) is null)
                {
                    Console.WriteLine("    FLOOR: two wood was short");
                    return false;
                }
                if (!keeper.Has(Achievements.Craft(archetype)))
                {
                    Console.WriteLine($"    a {archetype} made at the bench did not earn {Achievements.Craft(archetype)}");
                    return false;
                }
            }

            // Every wooden weapon's bill was wood alone, so nothing above may have
            // earned a single metal.
            List<ForgeMaterial> earned = [.. Achievements.Metals.Where(m => keeper.Has(Achievements.CraftWith(m)))];
            // Every weapon so far was billed from `settled` alone, so any metal achievement here
            // was earned from the design rather than the bill.
            if (earned.Count > 0)
            {
                Console.WriteLine("    wooden weapons earned " + string.Join(", ", earned.Select(Achievements.CraftWith)));
                return false;
            }
            // The same sword design serves both the iron sword and the refit below it.
            ItemDefinition sword = new ForgeDesign(ForgeWeaponKind.Sword).ToItemDefinition();

            // An iron sword's bill is one wood and three iron, and the bill is what
            // is counted and spent.
            int ironWas = player.MaterialCount(ForgeMaterial.Iron);
            // Both halves must hold: the craft returns a bill, and the bag's iron count falls
            // below `ironWas`, the count taken just before.
            if (bench.Craft(keeper, BenchKind.Weapon, sword,
                    [ForgeMaterial.Wood, ForgeMaterial.Iron, ForgeMaterial.Iron, ForgeMaterial.Iron]) is null ||
                player.MaterialCount(ForgeMaterial.Iron) >= ironWas)
            {
                Console.WriteLine("    FLOOR: an iron sword's bill took no iron out of the bag");
                return false;
            }
            if (!keeper.Has(Achievements.CraftWith(ForgeMaterial.Iron)))
            {
                Console.WriteLine("    iron spent at the bench did not earn the iron achievement");
                return false;
            }

            // A vehicle's bill of two iron at the wright's bench earns the iron
            // achievement and nothing else.
            var wright = new AchievementKeeper(ScratchBook()) { Dungeons = () => [] };
            // A separate keeper is used so that `Count` measures only what this one car earned.
            if (bench.Craft(wright, BenchKind.Vehicle, ItemDefinition.NewVehicle(VehicleKind.Car),
                    [ForgeMaterial.Iron, ForgeMaterial.Iron]) is null)
            {
                Console.WriteLine("    FLOOR: a car's bill of two iron was short at the wright's bench");
                return false;
            }
            // `Count` must be exactly 1, so the car may earn the iron achievement and nothing
            // else, not even a vehicle achievement.
            if (!wright.Has(Achievements.CraftWith(ForgeMaterial.Iron)) || wright.Count != 1)
            {
                Console.WriteLine($"    a car made of iron earned {wright.Count} (iron: {wright.Has(Achievements.CraftWith(ForgeMaterial.Iron))}), not the iron achievement alone");
                return false;
            }

            // Re-forging a sword over the iron grip it already has bills only the
            // rest: no iron, and the wood earns no metal.
            var modifier = new AchievementKeeper(ScratchBook()) { Dungeons = () => [] };
            // `newGrip` is passed twice: once as the front of the bill, and once as the last
            // argument naming parts the sword already carries. The bill is [iron, iron, iron,
            // settled, settled], and only the settled part should be billed.
            ForgeMaterial[] newGrip = [ForgeMaterial.Iron, ForgeMaterial.Iron, ForgeMaterial.Iron];
            List<ForgeMaterial>? refit = bench.Craft(modifier, BenchKind.Weapon, sword,
                [.. newGrip, .. settled], newGrip);
            // `refit` is the list of materials actually billed. The check expects it to contain no
            // iron and to contain wood, which is what the settled entries must come back as.
            if (refit is null || refit.Contains(ForgeMaterial.Iron) || !refit.Contains(ForgeMaterial.Wood))
            {
                Console.WriteLine("    FLOOR: modifying an iron sword did not bill wood alone");
                return false;
            }
            // The `modifier` keeper is fresh, so it must hold the sword achievement from this
            // refit and no iron.
            if (modifier.Has(Achievements.CraftWith(ForgeMaterial.Iron)) || !modifier.Has(Achievements.Craft(Archetype.Sword)))
            {
                Console.WriteLine("    a new grip on an iron sword earned iron, or not the sword");
                return false;
            }

            // A helm of leather, brass, copper and steel earns the armour and each
            // of its metals.
            ItemDefinition helmet = new ArmourForgeDesign(ArmourPieceKind.Helmet).ToItemDefinition();
            // Without an armour-category item the armour achievement could not be judged, so this
            // is a setup check.
            if (helmet.Category != ItemCategory.Armour)
            {
                Console.WriteLine($"    FLOOR: the armour forge's helm is a {helmet.Category}");
                return false;
            }
            if (bench.Craft(keeper, BenchKind.Armour, helmet,
                    [ForgeMaterial.Leather, ForgeMaterial.Brass, ForgeMaterial.Copper, ForgeMaterial.Steel]) is null)
            {
                Console.WriteLine("    FLOOR: the helm's bill was short");
                return false;
            }
            // The armour achievement and three metals are asserted. Leather is part of the bill
            // but is not checked here.
            foreach (string milestone in (string[])
                    ["craft.armour", Achievements.CraftWith(ForgeMaterial.Brass), Achievements.CraftWith(ForgeMaterial.Copper), Achievements.CraftWith(ForgeMaterial.Steel)])
            {
                if (!keeper.Has(milestone))
                {
                    Console.WriteLine($"    a leather, brass, copper and steel helm did not earn {milestone}");
                    return false;
                }
            }

            // A piece the bag cannot pay for is not made, earns nothing, and costs
            // nothing.
            int copperWas = player.MaterialCount(ForgeMaterial.Copper);
            // All three must hold for an unpayable bill: a null result, copper left at `copperWas`
            // (no partial charge), and no skysteel achievement.
            if (bench.Craft(keeper, BenchKind.Armour, helmet, [ForgeMaterial.Copper, ForgeMaterial.Skysteel]) is not null ||
                player.MaterialCount(ForgeMaterial.Copper) != copperWas ||
                keeper.Has(Achievements.CraftWith(ForgeMaterial.Skysteel)))
            {
                Console.WriteLine("    a skysteel helm the bag could not pay for was charged or earned something");
                return false;
            }

            // Furniture: the first piece earns one achievement, the fiftieth the
            // other, one bill of wood each.
            var chair = ItemDefinition.NewAsset("achievement_probe_chair", "Probe Chair");
            const int lots = 50;
            // After chair 1 the single-piece achievement must already hold. The fifty-piece one
            // must stay unearned through chair 49 and may appear only when `made` reaches 50.
            for (int made = 1; made <= lots; made++)
            {
                if (bench.Craft(keeper, BenchKind.Carpenter, chair, [ForgeMaterial.Wood]) is null)
                {
                    Console.WriteLine($"    FLOOR: chair {made} was short of wood");
                    return false;
                }
                if (!keeper.Has("craft.furniture") || (made < lots && keeper.Has("craft.furniture.many")))
                {
                    Console.WriteLine($"    after chair {made}: one piece {keeper.Has("craft.furniture")}, {lots} pieces {keeper.Has("craft.furniture.many")}");
                    return false;
                }
            }
            // Beyond the fifty-piece achievement, the furniture tally must be exactly 50, one per
            // chair with none counted twice.
            return keeper.Has("craft.furniture.many") && keeper.Tally("furniture") == lots;
        });

        // The game's wiring is checked by reading `Game.cs` as text and searching for exact lines,
        // not by running the game.
        failures += Check("the game tells the journal what all the player's benches made (the smith's, the carpenter's and the wright's), a boss's fall, a finished dungeon and the villages, and saves the counts", () =>
        {
            // When the source tree cannot be found, the check fails instead of passing on nothing.
            string? root = SourceTree();
            if (root is null)
            {
                Console.WriteLine("    the source tree is not beside the executable, so this check read nothing");
                return false;
            }
            // `nameof` gives "Belnozo" and "Core", so the path is `root/Belnozo/Core/Game.cs`.
            string game = File.ReadAllText(Path.Combine(root, nameof(Belnozo), nameof(Belnozo.Core), "Game.cs"));
            // The scope is passed by `ref` to each `Between` call, and all three slices are cut
            // from the same file text.
            var source = new GameTextScope { game = game };
            // Each slice runs between two marker strings. An empty result is treated below as a
            // missing marker.
            string made = Between("private bool MadeAtBench(", "private void CloseScreen()", ref source);
            string carpenter = Between("_assetForge.GiveRequested +=", "_assetForge.PlaceRequested +=", ref source);
            string wright = Between("_vehicleForge.CraftRequested +=", "_vehicleForge.SpawnRequested +=", ref source);
            if (made.Length == 0 || carpenter.Length == 0 || wright.Length == 0)
            {
                Console.WriteLine("    FLOOR: Game.cs has no MadeAtBench, no carpenter's GIVE or no wright's CRAFT to read");
                return false;
            }

            // Each bench settles its bill and tells the journal what it spent, and
            // none of them spends outside Settle.
            List<string> gaps = [];
            // Bench lines are searched only inside their own slice, so a call moved outside its
            // bench's block counts as missing. Game-wide lines are searched in the whole file.
            foreach (var (site, body, expected) in new[]
            {
                ("MadeAtBench", made, "BenchSession.HandOver(_player, item)"),
                ("MadeAtBench", made, "_achievements.OnCrafted(_player, item, spent.Select(line => line.Material));"),
                ("the carpenter's GIVE", carpenter, "Ledger.Settle(_player)"),
                ("the carpenter's GIVE", carpenter, "if (spent is not null) _achievements.OnCrafted(_player, carried, spent.Select(line => line.Material));"),
                ("the carpenter's GIVE", carpenter, "GiveToPlayer(carried)"),
                ("the wright's CRAFT", wright, "Ledger.Settle(_player)"),
                ("the wright's CRAFT", wright, "if (bill is not null) _achievements.OnCrafted(_player, made, bill.Select(line => line.Material));"),
                ("Game", game, "_dungeons.BossFelled += _achievements.OnBossFelled;"),
                ("Game", game, "_dungeons.Completed += _achievements.OnDungeonCompleted;"),
                ("Game", game, "_boards.Boards.Count(b => b.Visited), _dungeons.Memories);"),
                ("Game", game, "_achievements.CaptureTo(data.Achievements, data.AchievementCounts, data.BossesFelled);"),
                ("Game", game, "_achievements.RestoreFrom(save.Achievements, save.AchievementCounts, save.BossesFelled);"),
            })
            {
                // The match is an exact ordinal substring, so any change of spacing, names or
                // casing in these lines shows up as a gap.
                if (!body.Contains(expected, StringComparison.Ordinal)) gaps.Add($"{site} never says {expected}");
            }
            // `Ledger.Spend(` in any of the three bench slices means materials are spent somewhere
            // other than `Settle`.
            if (made.Contains("Ledger.Spend(", StringComparison.Ordinal) ||
                carpenter.Contains("Ledger.Spend(", StringComparison.Ordinal) ||
                wright.Contains("Ledger.Spend(", StringComparison.Ordinal)) gaps.Add("a bench's door still spends outside Settle");
            // Every gap is collected before reporting, so one run lists all missing lines rather
            // than only the first.
            if (gaps.Count == 0) return true;
            foreach (string gap in gaps) Console.WriteLine($"    {gap}");
            return false;
        });

        // A real dungeon run is checked: two one-boss dungeons with the same creature as boss,
        // followed by a bossless den whose single room is cleared.
        failures += Check("a boss felled in a real dungeon finishes it for the journal once, and counts toward every boss - the same creature in another dungeon is another boss", () =>
        {
            // The "N" format gives 32 hex digits with no hyphens, keeping the name unique per run.
            // The `finally` blocks look for it, and for its "-den" sibling, under
            // `Path.GetTempPath()`.
            string directory = "belnozo-achdungeon-" + Guid.NewGuid().ToString("N");
            try
            {
                var (dungeons, player, entities) = StagedDungeon(directory);
                DungeonRoomBlueprint room = AchievementRoom();
                // Both dungeons have a brute as boss. Only the vault's passes "chains", the
                // ability the player is later expected to know.
                DungeonBlueprint vault = OneBossDungeon("d_ach_vault", "Probe Vault", "brute", "chains");
                DungeonBlueprint crypt = OneBossDungeon("d_ach_crypt", "Probe Crypt", "brute", "");

                // The keeper sees both dungeons, so the total number of bosses is 2.
                var keeper = new AchievementKeeper(ScratchBook()) { Dungeons = () => [vault, crypt] };
                dungeons.BossFelled += keeper.OnBossFelled;
                dungeons.Completed += keeper.OnDungeonCompleted;
                int finished = 0;
                // This counter listens to `Completed` on its own, so it can prove the event fired
                // exactly once per dungeon whatever the keeper recorded.
                dungeons.Completed += (_, _) => finished++;

                var run = new DungeonRun { room = room, dungeons = dungeons, player = player, entities = entities };
                var griefSounds = new SoundLog();
                // Sounds go to a throwaway log while the runs play. The `finally` below resets
                // `Override` to null even on an early return.
                Sfx.Override = griefSounds;
                string? failure;
                try
                {
                    // `ClearBoss` returns null on success or a message describing what went wrong.
                    failure = run.ClearBoss(vault, 12_000);
                    if (failure is not null) { Console.WriteLine($"    FLOOR: {failure}"); return false; }
                    if (!keeper.Has("dungeon.complete") || finished != 1)
                    {
                        Console.WriteLine($"    the vault's fall: complete {keeper.Has("dungeon.complete")}, finished {finished} times");
                        return false;
                    }
                    // `Bosses()` reads as (felled, total), so one of two must read (1, 2) without
                    // the every-boss milestone.
                    if (keeper.Has("milestone.bosses") || keeper.Bosses() != (1, 2))
                    {
                        Console.WriteLine($"    one boss of two felled reads {keeper.Bosses()}, every boss {keeper.Has("milestone.bosses")}");
                        return false;
                    }
                    if (!player.Knows("chains"))
                    {
                        Console.WriteLine($"    FLOOR: the vault's boss taught nothing");
                        return false;
                    }
                    // The boss's lesson is earned the next time the journal looks.
                    keeper.Watch(player, null, false, false, 0);
                    if (!keeper.Has("dungeon.ability"))
                    {
                        Console.WriteLine("    a boss's lesson did not earn Learn a Boss Ability");
                        return false;
                    }
                    // The player leaves the vault before entering the crypt.
                    dungeons.Leave(player);

                    // Felling the other one, the same creature in another dungeon,
                    // makes every boss.
                    failure = run.ClearBoss(crypt, 16_000);
                    if (failure is not null) { Console.WriteLine($"    FLOOR: {failure}"); return false; }
                    // The crypt's brute must count as a second boss, making (2, 2), and the crypt
                    // must add a second `Completed`.
                    if (!keeper.Has("milestone.bosses") || keeper.Bosses() != (2, 2) || finished != 2)
                    {
                        Console.WriteLine($"    the crypt's brute after the vault's: {keeper.Bosses()}, every boss {keeper.Has("milestone.bosses")}, finished {finished}");
                        return false;
                    }
                }
                finally { Sfx.Override = null; }

                // A dungeon with no boss: clearing its only room finishes it.
                DungeonRoomBlueprint den = AchievementRoom();
                // The den gets its own room id and a spawner marker. Its blueprint has no
                // `Bosses`, so only clearing its room can finish it.
                den.Id = "room_ach_den";
                den.Markers.Add(new RoomMarker { Kind = "spawner", X = 5, Y = 1, Z = 5 });
                DungeonBlueprint figures = new() { Id = "d_ach_den", Name = "Probe Den", Rooms = [new DungeonRoomRef { Ref = den.Id }], Spawners = [new DungeonSpawner { Room = 0, Marker = 0, Mob = "wolf", Count = 1 }] };
                // The den uses a directory of its own, which the inner `finally` deletes.
                var (denYard, denPlayer, denHolder) = StagedDungeon(directory + "-den");
                var denKeeper = new AchievementKeeper(ScratchBook()) { Dungeons = () => [figures] };
                denYard.Completed += denKeeper.OnDungeonCompleted;
                // The lambda returns the den for every room ref; any assembly problem is a setup
                // failure.
                var desk = DungeonLayout.Assemble(figures, _ => den);
                if (desk.Problems.Count > 0) { Console.WriteLine("    FLOOR: the den would not assemble"); return false; }
                Sfx.Override = new SoundLog();
                try
                {
                    denYard.Enter(new DungeonFeature(figures, desk, 20_000, 20_000, 120, false, false, null, null), denPlayer);
                    // One frame at 1/60 s runs before the first test, and the den must not be
                    // finished while its wolf lives.
                    denYard.Update(1f / 60f, denPlayer);
                    if (denKeeper.Has("dungeon.complete"))
                    {
                        Console.WriteLine($"    a den with its wolf still in it counted as finished");
                        return false;
                    }
                    Mob? wolf = denHolder.Mobs.FirstOrDefault(m => m.IsAlive);
                    if (wolf is null) { Console.WriteLine("    FLOOR: the den staged no wolf"); return false; }
                    // Damage of `Health` + 1 is always more than the wolf has left.
                    wolf.ApplyDamage(wolf.Health + 1, Vector3.Zero);
                    // Six more frames of 1/60 s each let the yard's update run after the wolf's
                    // death before completion is checked.
                    for (int frame = 0; frame < 6; frame++) denYard.Update(1f / 60f, denPlayer);
                    if (!denKeeper.Has("dungeon.complete"))
                    {
                        Console.WriteLine($"    clearing a bossless dungeon's only room did not finish it");
                        return false;
                    }
                }
                finally
                {
                    Sfx.Override = null;
                    // The den's directory is removed here, and the vault's by the outer `finally`,
                    // so a failed check leaves no temp folder.
                    string denDirectory = Path.Combine(Path.GetTempPath(), directory + "-den");
                    if (Directory.Exists(denDirectory)) Directory.Delete(denDirectory, true);
                }
                return true;
            }
            finally
            {
                string vaultDirectory = Path.Combine(Path.GetTempPath(), directory);
                if (Directory.Exists(vaultDirectory)) Directory.Delete(vaultDirectory, true);
            }
        });

        // The journal is checked when it learns everything by looking: saved dungeon records, a
        // known ability and a village count passed to `Watch`, with no events at all.
        failures += Check("an old save's beaten dungeons, a boss's lesson and the villages on the map are earned by looking - and every boss needs there to be one", () =>
        {
            // Three bosses: the vault's and the two twins'.
            DungeonBlueprint vault = OneBossDungeon("d_old_vault", "Old Vault", "brute", "");
            // Three room refs and two bosses, in rooms 1 and 2. With the vault's one boss, the
            // total is three.
            DungeonBlueprint twins = new()
            {
                Id = "d_old_twins",
                Name = "Old Twins",
                Rooms = [new() { Ref = "room_ach_probe" }, new() { Ref = "room_ach_probe" }, new() { Ref = "room_ach_probe" }],
                Bosses = [new() { Room = 1, Mob = "skeleton" }, new() { Room = 2, Mob = "slime" }],
            };
            var keeper = new AchievementKeeper(ScratchBook()) { Dungeons = () => [vault, twins] };
            var alex = new Player();
            // 10 is the village target, as the progress check of (9, 10) below confirms.
            int villages = 10;

            // A new character a village short of the milestone earns nothing.
            keeper.Watch(alex, null, false, false, villages - 1);
            // A fresh player, no saved dungeons and nine villages must earn nothing at all.
            if (keeper.Count != 0)
            {
                Console.WriteLine($"    a new character with {villages - 1} villages earned {keeper.Count}");
                return false;
            }
            // A save that beat the vault and one of the twins.
            var beaten = new List<SavedDungeon>
            {
                new() { X = 1, Z = 1, Dungeon = vault.Id, KilledBosses = [0], ClearedRooms = [0] },
                new() { X = 2, Z = 2, Dungeon = twins.Id, KilledBosses = [1], ClearedRooms = [1] },
            };
            // Nothing earned and null counts; the saved dungeons passed to `Watch` are the only
            // source of progress.
            var reopened = new AchievementKeeper(ScratchBook()) { Dungeons = () => [vault, twins] };
            reopened.RestoreFrom([], null);
            reopened.Watch(alex, null, false, false, villages - 1, beaten);

            // A finished dungeon, two bosses of three, a village short of the
            // milestone and no lesson yet.
            Achievement bosses = Achievements.Find("milestone.bosses")!;
            Achievement villageMilestone = Achievements.Find("milestone.villages")!;
            // One fully beaten dungeon earns completion, and two of three bosses felled must read
            // (2, 3) without the milestone.
            if (!reopened.Has("dungeon.complete") || reopened.Has("milestone.bosses") ||
                reopened.Progress(bosses) != (2, 3))
            {
                Console.WriteLine($"    a save that beat the vault and one twin: complete {reopened.Has("dungeon.complete")}, " +
                    $"every boss {reopened.Has("milestone.bosses")}, bosses {reopened.Progress(bosses)}");
                return false;
            }
            if (reopened.Has("milestone.villages") || reopened.Progress(villageMilestone) != (villages - 1, villages) ||
                reopened.Has("dungeon.ability"))
            {
                Console.WriteLine($"    {villages - 1} villages and no lesson read as villages {reopened.Progress(villageMilestone)}, " +
                    $"discovered {reopened.Has("milestone.villages")}, lesson {reopened.Has("dungeon.ability")}");
                return false;
            }
            // Only the other twin still stands.
            if (!reopened.BossesStanding().SequenceEqual(["SLIME - OLD TWINS"]))
            {
                Console.WriteLine($"    still standing: {string.Join(", ", reopened.BossesStanding())}");
                return false;
            }
            // The rest are earned in play.
            reopened.OnBossFelled(twins, twins.Bosses![1], alex);
            alex.LearnAbility("chains");
            // Ten villages now meets the target, and the learned ability earns the lesson on this
            // look.
            reopened.Watch(alex, null, false, false, villages, beaten);
            foreach (string milestone in (string[])["milestone.bosses", "dungeon.ability", "milestone.villages"])
            {
                if (!reopened.Has(milestone))
                {
                    Console.WriteLine($"    the last twin, a lesson and the tenth village did not earn {milestone}");
                    return false;
                }
            }

            // With no dungeons at all there is no boss to count.
            var later = new AchievementKeeper(ScratchBook()) { Dungeons = () => [] };
            // Both the keeper's dungeon list and the saved list are empty.
            later.Watch(new Player(), null, false, false, 0, []);
            // With no boss anywhere, progress must be null rather than a (0, 0) that would read as
            // complete.
            if (later.Has("milestone.bosses") || later.Progress(bosses) is not null)
            {
                Console.WriteLine($"    no boss anywhere earned every boss");
                return false;
            }
            return true;
        });

        // Zero means every check here passed.
        return failures;
    }
}
