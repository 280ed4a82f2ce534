/*
 * Self-checks for creature behaviour. Each gsw method builds players, an EntityManager and
 * creatures on the arena reached through brfd, and steps the manager with fixed ticks. It returns
 * true, or the result of Say with a line describing what it saw. Several checks write blocks into
 * that shared world. RandomCreaturesRunClean carries its database, manager and random source in a
 * gta struct that it passes by ref to FarSpot and SpawnGenerated. Bench supplies the arena, ground
 * heights and a wait-until-hit loop, and gtg builds a sword-armed player beside a wolf and returns
 * the player's starting health.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using LiteNetLib.Utils;

namespace Belnozo.Core;

public static partial class OnlineCreaturesSelfTest
{
    private sealed partial class gsw
    {
        /// <summary>
        /// A shackle slows the player it binds and the partner beside them, and lets the
        /// bound player go once they are dead while the partner stays slowed.
        /// </summary>
        internal bool ShackleSlowsThePartner()
        {
            // Both players stand on the ground near nearA, 5 units apart along X, and the binder
            // is placed between them at +2.
            Player first = Stand(brfd.Ground(nearA));
            Player second = Stand(brfd.Ground(new Vector3(nearA.X + 5f, 0f, nearA.Z)));
            List<Player> players = [first, second];
            EntityManager entities = new(brfd.arena.World, brfd.arena.Items, 17, null)
            {
                SuppressWildSpawns = true,
            };
            Mob binder = new(MobKind.Skeleton, brfd.Ground(new Vector3(nearA.X + 2f, 0f, nearA.Z)), 1, new Random(1));
            // The ability is stored as the enum member's string, the same form
            // RandomCreaturesRunClean uses for every special.
            binder.Abilities.Add(MobSpecialAttack.Shackle.ToString());
            entities.AddMobForChecks(binder);
            // One update with both players runs before ShackleForChecks binds the first player, so
            // the manager has already seen the pair.
            entities.UpdateMany(0.05f, players);
            entities.ShackleForChecks(binder, first);
            bool firstSlowed = first.ActiveStatuses.Contains(StatusKind.Slowed);
            bool secondSlowed = second.ActiveStatuses.Contains(StatusKind.Slowed);
            // Health is written directly through reflection, so the first player counts as dead at
            // the next update without any damage being dealt; if no Health property is found,
            // SetValue is called on null and throws.
            typeof(Player).GetProperty("Health")!.SetValue(first, 0f);
            entities.UpdateMany(0.05f, players);
            bool firstFreed = !first.ActiveStatuses.Contains(StatusKind.Slowed);
            bool secondStillSlowed = second.ActiveStatuses.Contains(StatusKind.Slowed);
            // & evaluates all four flags and binds tighter than ||, so Say runs only when at least
            // one is false, and its message reports each flag.
            return firstSlowed & secondSlowed & firstFreed & secondStillSlowed
                || Say($"    slowed after the shackle: first {firstSlowed}, second {secondSlowed}; after the first died: first slowed {!firstFreed}, second slowed {secondStillSlowed}");
        }

        /// <summary>
        /// The wandering population is made well away from every player in the party.
        /// </summary>
        internal bool WanderersKeepTheirDistance()
        {
            // The players are 90 units apart along X, and every creature is measured against both
            // of them.
            Player first = Stand(brfd.Ground(farA));
            Player second = Stand(brfd.Ground(new Vector3(farA.X + 90f, 0f, farA.Z)));
            List<Player> players = [first, second];
            // Unlike every other manager in this file, this one does not suppress wild spawns,
            // because the creatures counted come from its own spawning. AssignNetIds gives each
            // creature the NetId that the seen set is keyed on.
            EntityManager entities = new(brfd.arena.World, brfd.arena.Items, 24, null)
            {
                AssignNetIds = true,
            };
            HashSet<int> seen = [];
            int made = 0;
            // Starts at float.MaxValue, so if no creature is made it stays there, and the made >=
            // 100 test fails the check.
            float nearest = float.MaxValue;
            for (int pass = 0; pass < 60; pass++)
            {
                // Each of the 60 passes starts from an emptied mob list, so the spawning runs 60
                // times over a fresh population.
                entities.ClearMobs();
                for (int tick = 0; tick < 16; tick++)
                {
                    first.Heal(10000f);
                    second.Heal(10000f);
                    entities.UpdateMany(0.05f, players);
                    foreach (Mob mob in entities.Mobs)
                    {
                        // A creature counts once, at the first tick its NetId appears, and its
                        // distance is taken there, before it has moved further.
                        if (seen.Add(mob.NetId))
                        {
                            made++;
                            foreach (Player player in players)
                            {
                                // The distance is flat, from X and Z only, so height differences
                                // do not count; offsets of 60 and 25 give sqrt(3600 + 625) = 65.
                                nearest = MathF.Min(
                                    nearest,
                                    MathF.Sqrt(
                                        MathF.Pow(mob.Position.X - player.Position.X, 2f)
                                        + MathF.Pow(mob.Position.Z - player.Position.Z, 2f)));
                            }
                        }
                    }
                }
            }
            // Passes when at least 100 creatures appeared over the 60 passes and none was first
            // seen closer than 62 units. The message prints the nearest distance halved, so 62
            // would read 31.0.
            return made >= 100 && nearest >= 62f
                || Say($"    {made} creatures made in sixty passes; the nearest to either player when first seen was {nearest / 2f:F1} m (the ring keeps 32 m clear)");
        }

        /// <summary>
        /// Every design and every special, spawned and run against a party, resolves with
        /// nothing thrown, and every creature's pose can be written for the snapshot.
        /// </summary>
        internal bool RandomCreaturesRunClean()
        {
            // gta is a struct: it starts as default and its fields are assigned in place. FarSpot
            // and SpawnGenerated take it by ref, so they read and draw from this scope rather than
            // from a copy.
            gta scope = default;
            scope.designs = new MobDatabase(Paths.Mobs);
            // The designs are loaded before the manager is built with them and before
            // scope.designs.All is walked.
            scope.designs.Load();
            Player first = Stand(brfd.Ground(farA));
            Player second = Stand(brfd.Ground(new Vector3(farA.X + 14f, 0f, farA.Z + 6f)));
            Player third = Stand(brfd.Ground(new Vector3(farA.X - 9f, 0f, farA.Z + 12f)));
            List<Player> players = [first, second, third];
            // TearsTheGround = false is the setting that ScarsHealInAGameOnly shows leaves blocks
            // unchanged when Scar is called.
            scope.entities = new EntityManager(brfd.arena.World, brfd.arena.Items, 41, scope.designs)
            {
                AssignNetIds = true,
                SuppressWildSpawns = true,
                CacheKinds = true,
                TearsTheGround = false,
            };
            // Seed 7 fixes the draws made in this method: positions, levels, boss flags, victims
            // and refills.
            scope.rng = new Random(7);
            List<string> notes = [];
            // Spawns one creature per design; SpawnGenerated skips world bosses and ids that
            // ResolveNamed cannot map.
            foreach (MobBlueprint design in scope.designs.All)
            {
                SpawnGenerated(design, ref scope);
            }
            // Every MobSpecialAttack member is also tried once, each on a level-3 Brute flagged as
            // a boss.
            foreach (MobSpecialAttack special in Enum.GetValues<MobSpecialAttack>())
            {
                Mob boss = scope.entities.SpawnAt(MobKind.Brute, FarSpot(ref scope), 3, true);
                boss.Abilities.Add(special.ToString());
                boss.IsBoss = true;
            }
            NetDataWriter scratch = new();
            // Runs at most 1200 ticks of 0.033 s, about 40 s, and stops early once three notes
            // exist. The count is checked only at the start of a tick, so one tick's pose failures
            // can push it past three.
            for (int tick = 0; tick < 1200 && notes.Count < 3; tick++)
            {
                foreach (Player body in players)
                {
                    body.Heal(10000f);
                    // Each player drifts by up to half a unit in X and Z per tick and is set back
                    // onto the ground height.
                    body.Position = brfd.Ground(
                        new Vector3(
                            body.Position.X + ((float)scope.rng.NextDouble() - 0.5f),
                            0f,
                            body.Position.Z + ((float)scope.rng.NextDouble() - 0.5f)));
                }
                // At ticks 200, 600 and 1000 the second player's health is set to zero; the next
                // tick's loop calls Heal on that player again.
                if (tick % 400 == 200)
                {
                    typeof(Player).GetProperty("Health")!.SetValue(second, 0f);
                }
                // At tick 10 and every 25 ticks after it, one random creature that is still alive
                // takes twice its maximum health, credited to a random one of the three players.
                if (tick % 25 == 10 && scope.entities.Mobs.Count > 0)
                {
                    Mob dead = scope.entities.Mobs[scope.rng.Next(scope.entities.Mobs.Count)];
                    if (dead != null && dead.IsAlive)
                    {
                        dead.ApplyDamage(dead.MaxHealth * 2f, Vector3.Zero, players[scope.rng.Next(3)]);
                    }
                }
                // Tops the population up toward 60 with one random design per tick; when
                // SpawnGenerated skips that design, nothing is added and the refill tries again
                // next tick. The Count > 0 test keeps Next(0) from indexing an empty list.
                if (scope.entities.Mobs.Count < 60 && scope.designs.All.Count > 0)
                {
                    SpawnGenerated(scope.designs.All[scope.rng.Next(scope.designs.All.Count)], ref scope);
                }
                // An exception from UpdateMany is recorded with its tick and the run continues, so
                // later ticks still exercise the manager.
                try
                {
                    scope.entities.UpdateMany(0.033f, players);
                }
                catch (Exception fault)
                {
                    notes.Add($"tick {tick}: {fault}");
                }
                foreach (Mob body in scope.entities.Mobs)
                {
                    // One writer is reused for every pose; Reset before each write keeps the
                    // previous pose's bytes out of the next.
                    scratch.Reset();
                    try
                    {
                        body.NetPose().Write(scratch);
                    }
                    catch (Exception fault)
                    {
                        notes.Add($"a pose at tick {tick}: {fault}");
                    }
                }
            }
            if (notes.Count != 0)
            {
                // Each note is cut to its first 900 characters and the notes are joined one per
                // indented line.
                return Say("    " + string.Join("\n    ", notes.Select(f => f.Length > 900 ? f[..900] : f)));
            }
            return true;
        }

        /// <summary>
        /// Returns a grounded spot within 14 units of farA on X and Z; Next(-14, 15) excludes 15,
        /// so the offsets run from -14 to 14.
        /// </summary>
        internal Vector3 FarSpot(ref gta scope)
        {
            return brfd.Ground(
                new Vector3(farA.X + scope.rng.Next(-14, 15), 0f, farA.Z + scope.rng.Next(-14, 15)));
        }

        internal void SpawnGenerated(MobBlueprint design, ref gta scope)
        {
            // `is not { } kind` is true when ResolveNamed yields null, so designs with no
            // resolvable kind are skipped just as world bosses are.
            if (design.IsWorldBoss || EntityManager.ResolveNamed(scope.designs, design.Id) is not { } kind)
            {
                return;
            }
            // The level is 1 + Next(4), so between 1 and 4, and ApplyDesign then runs on the
            // creature just spawned.
            Mob made = scope.entities.SpawnAt(kind, FarSpot(ref scope), 1 + scope.rng.Next(4), true);
            scope.entities.ApplyDesign(made, design);
            // About one creature in three becomes a boss, because Next(3) returns 0 for one of its
            // three results.
            made.IsBoss = scope.rng.Next(3) == 0;
        }

        /// <summary>
        /// With one player behind a wall and one in the open, the wolf hunts the one in the open.
        /// </summary>
        internal bool WolfHuntsTheOneInTheOpen()
        {
            // gtb holds the patch's base column and the ground height there, and ozi receives it
            // by ref.
            gtb wall = default;
            Vector3 centre = brfd.Ground(nearA);
            wall.baseX = (int)centre.X;
            // The patch is centred 60 units in Z from nearA's column, and top is the generator's
            // height at that centre.
            wall.baseZ = (int)centre.Z - 60;
            wall.top = brfd.arena.World.Generator.GetHeight(wall.baseX, wall.baseZ);
            List<(int, int, int, BlockType)> blocks = [];
            // Rebuilds a 29 by 29 patch with four grass layers up to top. The ten layers above are
            // air, except the plane at dx 3, which is stone, so a wall ten blocks high spans the
            // patch's full width in Z.
            for (int dx = -14; dx <= 14; dx++)
            {
                for (int dz = -14; dz <= 14; dz++)
                {
                    for (int y = wall.top - 3; y <= wall.top; y++)
                    {
                        blocks.Add((wall.baseX + dx, y, wall.baseZ + dz, BlockType.GrassPlains));
                    }
                    for (int y = wall.top + 1; y <= wall.top + 10; y++)
                    {
                        blocks.Add((wall.baseX + dx, y, wall.baseZ + dz, dx == 3 ? BlockType.Stone : BlockType.Air));
                    }
                }
            }
            // All the blocks go to the world in one SetBlocks call, before any player or creature
            // is placed.
            brfd.arena.World.SetBlocks(blocks);
            // The check expects the player at ozi(6, 0) to be screened by the wall and the player
            // at ozi(0, 10) to be in the open.
            Player hidden = Stand(ozi(6f, 0f, ref wall));
            Player open = Stand(ozi(0f, 10f, ref wall));
            List<Player> players = [hidden, open];
            EntityManager entities = new(brfd.arena.World, brfd.arena.Items, 25, null)
            {
                SuppressWildSpawns = true,
            };
            Mob wolf = new(MobKind.Wolf, ozi(0f, 0f, ref wall), 1, new Random(1));
            entities.AddMobForChecks(wolf);
            // 40 ticks of 0.05 s give the wolf two seconds to pick its target, and both players
            // are healed on every tick.
            for (int tick = 0; tick < 40; tick++)
            {
                hidden.Heal(10000f);
                open.Heal(10000f);
                entities.UpdateMany(0.05f, players);
            }
            // Engaged means chasing, attacking or retreating; the check needs both the open player
            // as the target and one of these states.
            bool engaged = wolf.State is MobState.Chasing or MobState.Attacking or MobState.Retreating;
            if (!(ReferenceEquals(wolf.Hunting, open) & engaged))
            {
                return Say($"    the wolf hunts {(ReferenceEquals(wolf.Hunting, open) ? "the one in the open" : "the one behind the wall")} and is {wolf.State}");
            }
            return true;
        }

        /// <summary>
        /// A charge at one player strikes the other player standing in its path.
        /// </summary>
        internal bool ChargeStrikesItsPath()
        {
            gtc field = default;
            Vector3 centre = brfd.Ground(nearA);
            field.baseX = (int)centre.X;
            // The patch is 70 units in Z from nearA, so its rows (+58 to +82) never overlap the
            // wolf patch's rows (-74 to -46).
            field.baseZ = (int)centre.Z + 70;
            field.top = brfd.arena.World.Generator.GetHeight(field.baseX, field.baseZ);
            List<(int, int, int, BlockType)> blocks = [];
            // Clears a flat field of 39 by 25 columns with four grass layers and ten of air. It
            // reaches 24 columns along +X but only 14 back, which matches the +X direction the
            // charge is set to run.
            for (int dx = -14; dx <= 24; dx++)
            {
                for (int dz = -12; dz <= 12; dz++)
                {
                    for (int y = field.top - 3; y <= field.top; y++)
                    {
                        blocks.Add((field.baseX + dx, y, field.baseZ + dz, BlockType.GrassPlains));
                    }
                    for (int y = field.top + 1; y <= field.top + 10; y++)
                    {
                        blocks.Add((field.baseX + dx, y, field.baseZ + dz, BlockType.Air));
                    }
                }
            }
            brfd.arena.World.SetBlocks(blocks);
            // The offsets -7 and 12 lie on either side of the charger's 0.
            Player quarry = Stand(ozj(-7f, ref field));
            Player bystander = Stand(ozj(12f, ref field));
            List<Player> players = [quarry, bystander];
            EntityManager entities = new(brfd.arena.World, brfd.arena.Items, 21, null)
            {
                SuppressWildSpawns = true,
            };
            Mob charger = new(MobKind.Stag, ozj(0f, ref field), 1, new Random(1));
            charger.Abilities.Add(MobSpecialAttack.Charge.ToString());
            // The charger is Scripted and takes a zero-damage hit from the quarry before it is
            // added; the check later requires its Prey to be the quarry.
            charger.Scripted = true;
            charger.ApplyDamage(0f, Vector3.Zero, quarry);
            entities.AddMobForChecks(charger);
            // The direction and time are set by hand after the charger is added, giving a +X
            // charge with 0.9 s to run; the 16 ticks of 0.05 s cover 0.8 s of it.
            charger.ChargeDirection = Vector3.UnitX;
            charger.ChargeTime = 0.9f;
            // The bystander's health is read before any tick and is never healed, so any strike
            // shows up as a drop; only the quarry is healed.
            float before = bystander.Health;
            for (int tick = 0; tick < 16; tick++)
            {
                quarry.Heal(10000f);
                entities.UpdateMany(0.05f, players);
            }
            bool onQuarry = ReferenceEquals(charger.Prey, quarry);
            return onQuarry && bystander.Health < before
                || Say($"    the first player is its quarry {onQuarry}; the second player in the charge's path: health {before}->{bystander.Health}; the charger at {charger.Position} (started {ozj(0f, ref field)}), charge left {charger.ChargeTime}, struck {charger.ChargeStruck}");
        }

        /// <summary>
        /// A server's scar leaves the ground alone; a game's tears it and heals it again.
        /// </summary>
        internal bool ScarsHealInAGameOnly()
        {
            Vector3 spot = brfd.Ground(nearA);
            int x = (int)spot.X;
            // y is one below the standing height that Ground returns, because Ground adds 1 to
            // GetHeight; that is the column's top block.
            int y = (int)spot.Y - 1;
            int z = (int)spot.Z;
            BlockType ground = brfd.arena.World.GetBlock(x, y, z);
            // With air here there is no block to tear or to compare a heal against, so the check
            // stops with a note.
            if (ground == BlockType.Air)
            {
                return Say("    no solid ground to tear at the check's column");
            }
            List<(int, int, int, BlockType)> tear = [(x, y, z, BlockType.Air)];
            // This first manager is used only to call Scar with TearsTheGround false. It runs
            // before the game manager because both act on the same block and the second one tears
            // it.
            new EntityManager(brfd.arena.World, brfd.arena.Items, 22, null)
            {
                SuppressWildSpawns = true,
                TearsTheGround = false,
            }.Scar(tear, 0.2f);
            bool serverLeftIt = brfd.arena.World.GetBlock(x, y, z) == ground;
            EntityManager game = new(brfd.arena.World, brfd.arena.Items, 23, null)
            {
                SuppressWildSpawns = true,
            };
            // TearsTheGround keeps its default here, and the check expects this Scar to turn the
            // block into air at once.
            game.Scar(tear, 0.2f);
            bool gameTore = brfd.arena.World.GetBlock(x, y, z) == BlockType.Air;
            // Eight ticks of 0.05 s make 0.4 s, twice the 0.2 passed to Scar, before the block is
            // expected back as its original type.
            for (int tick = 0; tick < 8; tick++)
            {
                game.TickScars(0.05f);
            }
            bool healed = brfd.arena.World.GetBlock(x, y, z) == ground;
            return serverLeftIt & gameTore & healed
                || Say($"    a server's scar left the ground alone {serverLeftIt}; a game's tore it {gameTore} and healed it {healed}");
        }

        /// <summary>
        /// Clearing for one player keeps a party's creatures and throws a single player's away.
        /// </summary>
        internal bool ClearKeepsThePartysCreatures()
        {
            Player first = Stand(brfd.Ground(nearA));
            Player second = Stand(brfd.Ground(nearB));
            List<Player> players = [first, second];
            EntityManager party = new(brfd.arena.World, brfd.arena.Items, 18, null)
            {
                SuppressWildSpawns = true,
            };
            // Each manager gets its own wolf 10 units along +X from the first player.
            party.AddMobForChecks(new Mob(MobKind.Wolf, brfd.Ground(first.Position + new Vector3(10f, 0f, 0f)), 1, new Random(1)));
            // The party manager is updated once with both players before the clear and the single
            // manager never is; that update is the only difference between them before
            // ClearMobsFor.
            party.UpdateMany(0.05f, players);
            party.ClearMobsFor(first);
            EntityManager single = new(brfd.arena.World, brfd.arena.Items, 19, null)
            {
                SuppressWildSpawns = true,
            };
            single.AddMobForChecks(new Mob(MobKind.Wolf, brfd.Ground(first.Position + new Vector3(10f, 0f, 0f)), 1, new Random(1)));
            single.ClearMobsFor(first);
            // Passes when the party manager still holds its wolf and the single manager holds
            // none.
            return party.Mobs.Count == 1 && single.Mobs.Count == 0
                || Say($"    the party's creatures after a respawn: {party.Mobs.Count}; the single player's: {single.Mobs.Count}");
        }

        /// <summary>
        /// A single-player kill pays the player, drops unnumbered loot nobody owns, and the
        /// player can pick it up.
        /// </summary>
        internal bool SinglePlayerKillIsPaid()
        {
            Player player = Stand(brfd.Ground(nearA));
            EntityManager entities = new(brfd.arena.World, brfd.arena.Items, 20, null)
            {
                SuppressWildSpawns = true,
            };
            // The prize's Id is how both the drop and the inventory entry are found later.
            ItemDefinition prize = Felt(brfd.arena);
            Mob wolf = new(MobKind.Wolf, brfd.Ground(new Vector3(player.Position.X + 10f, 0f, player.Position.Z)), 1, new Random(1))
            {
                // The prize is the only loot entry, with Chance 100f, and the check treats a
                // missing drop as a failure.
                LootTable = [new LootEntry { ItemId = prize.Id, Chance = 100f }],
            };
            entities.AddMobForChecks(wolf);
            // Uses the single-player Update, not UpdateMany, and the check later expects Party to
            // be null. The experience is read after this first update and before the kill.
            entities.Update(0.05f, player);
            int xpBefore = player.Experience;
            // Damage of MaxHealth + 1 from the player kills the wolf in one hit and credits the
            // player; the drop and the experience are looked for after the following update.
            wolf.ApplyDamage(wolf.MaxHealth + 1f, Vector3.Zero, player);
            entities.Update(0.05f, player);
            DroppedItem? drop = entities.Drops.FirstOrDefault(d => d.Item.Id == prize.Id);
            if (drop == null)
            {
                return Say("    the kill left no loot");
            }
            // In single player nothing is numbered: the creature and the drop both keep NetId 0,
            // and the drop has no owner.
            if (entities.Party != null || wolf.NetId != 0 || drop.NetId != 0 || drop.Owner != null)
            {
                return Say($"    party {entities.Party != null}, creature number {wolf.NetId}, drop number {drop.NetId}, owner {drop.Owner != null}");
            }
            if (player.Experience <= xpBefore)
            {
                return Say("    the player was not paid");
            }
            // The player is moved onto the drop and four updates run before the inventory is
            // searched for the prize's Id.
            player.Position = drop.Position;
            for (int tick = 0; tick < 4; tick++)
            {
                entities.Update(0.05f, player);
            }
            if (!player.Inventory.Items.Any(i => i.Id == prize.Id))
            {
                return Say("    the player could not pick up their own kill's loot");
            }
            return wolf.NetId == 0 || Say("    a single-player creature was numbered");
        }
    }

    /// <summary>
    /// Holds the arena the checks run in, along with helpers that read its world: ground height,
    /// chunk loading and waiting for a hit.
    /// </summary>
    private sealed class Bench
    {
        public Arena arena;

        internal bool ReportLoading()
        {
            // Reports chunk loading through Say, using the world's loaded and pending counts.
            return Say($"    {arena.World.LoadedChunks} chunks loaded, {arena.World.PendingJobs} still pending");
        }

        internal Vector3 Ground(Vector3 p)
        {
            // Keeps X and Z and puts Y one above the generator height at the truncated column.
            // Casting to int truncates toward zero, so p = (10.7, 0, -3.2) reads GetHeight(10, -3)
            // and, for a height of 40, returns (10.7, 41, -3.2).
            return new Vector3(p.X, arena.World.Generator.GetHeight((int)p.X, (int)p.Z) + 1f, p.Z);
        }

        /// <summary>
        /// Runs the player and the creatures until the player has been hurt, or for fifteen seconds.
        /// </summary>
        internal void WaitForHit(Player player, EntityManager entities, bool party, float start)
        {
            // The one-player list is built once and reused by every UpdateMany call.
            List<Player> players = [player];
            // Stops after 300 ticks of 0.05 s, which is 15 s, or as soon as health falls more than
            // 0.1 below start.
            for (int tick = 0; tick < 300 && player.Health >= start - 0.1f; tick++)
            {
                // The player is updated with a zero vector and false flags before the creatures
                // take their step.
                player.Update(arena.World, 0.05f, Vector3.Zero, false, false, false, 0f);
                // party selects the many-player update; otherwise the single-player update is
                // used.
                if (party)
                {
                    entities.UpdateMany(0.05f, players);
                }
                else
                {
                    entities.Update(0.05f, player);
                }
            }
        }
    }

    private sealed partial class gtg
    {
        public Vector3 land;
        public ItemDefinition sword;
        public Bench bench;

        internal (Player Player, Mob Wolf, EntityManager Entities, float Health) Setup(bool party)
        {
            // Builds a fresh player and manager on every call, with the player at land and a clone
            // of sword equipped.
            Player player = Stand(bench.Ground(land));
            player.Equipment.Equip(sword.Clone());
            // AssignNetIds follows party, and wild spawns are off.
            EntityManager entities = new(bench.arena.World, bench.arena.Items, 7, new MobDatabase(Paths.Mobs))
            {
                SuppressWildSpawns = true,
                AssignNetIds = party,
            };
            Mob wolf = new(MobKind.Wolf, bench.Ground(new Vector3(player.Position.X + 3f, 0f, player.Position.Z)), 1, new Random(1));
            entities.AddMobForChecks(wolf);
            // The health returned is read after equipping, so it can serve as the start that
            // WaitForHit compares against.
            return (player, wolf, entities, player.Health);
        }
    }
}
