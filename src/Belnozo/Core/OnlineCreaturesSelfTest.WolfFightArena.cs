/*
 * Self-test checks for creatures in the online game. They compare a wolf's bite in a party with
 * the same bite run alone, and replay its cues on a client-side manager. They also replay mirrored
 * arrows on a client, and measure how the calm changes hunting, removal and spawning of wild
 * creatures. Each check builds its own players and EntityManager, steps it in ticks of 0.05 s, and
 * returns true when every condition holds; otherwise it returns what Say gives back for a line
 * naming the values seen. CalmCheckRig reaches the arena and the ground height through its
 * ArenaChecks field outer, and the wolf checks use brgp for the arena, Ground and WaitForHit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using static Belnozo.Core.OnlineCombatSelfTest;

namespace Belnozo.Core
{
    public static partial class OnlineCreaturesSelfTest
    {
        private sealed partial class WolfFightChecks
        {
            /// <summary>A wolf's bite, its snarl and the number over it reach the party the way the game alone makes them.</summary>
            internal bool NumberIsShownToTheStriker()
            {
                // -- The bite as the game alone makes it --
                var (gamePlayer, _, gameEntities, gameStart) = WolfFight(false);
                // The run with no party is the reference: the sounds and damage texts it produces
                // are what the party run and the client are measured against.
                List<Heard> gameHeard = Listen(() => brgp.WaitForHit(gamePlayer, gameEntities, false, gameStart));
                // A damage number is a text made of a minus sign and digits only, such as "-7";
                // any other text, such as "+3" or a name, is left out.
                var gameNumbers = gameEntities.Texts.Where(t => Regex.IsMatch(t.Text, @"^-\d+$")).Select(t => t.Text).ToList();

                // -- The same bite with a party, its cues and texts caught on the way out --
                var (partyPlayer, _, partyEntities, partyStart) = WolfFight(true);
                // The handlers are attached before WaitForHit, so each cue and each line said
                // during the bite is recorded; Only and Except keep whom a cue was aimed at or
                // kept from.
                var told = new List<(Cue Cue, Player? Only, Player? Except)>();
                partyEntities.Cued += (cue, only, except) => told.Add((cue, only, except));
                var spoken = new List<(Player Who, Vector3 At, string Text, Vector4 Colour)>();
                partyEntities.PlayerSaid += (who, at, text, colour) => spoken.Add((who, at, text, colour));
                // grunt holds the last hurt report raised on the party player and stays null if
                // none came, which the check below counts as no bite.
                HurtReport? grunt = null;
                partyPlayer.Hurt += r => grunt = r;
                // The sounds of this run are not kept; the party run is judged by the cues and
                // speech caught by the handlers.
                Listen(() => brgp.WaitForHit(partyPlayer, partyEntities, true, partyStart));

                if (gameHeard.All(s => s.Name != "wolf_snarl"))
                    return Say($"    the game itself never snarled: [{Describe(gameHeard)}]");
                // Both players must have lost health and a hurt report must exist, or there is no
                // bite to compare.
                if (gamePlayer.Health >= gameStart || partyPlayer.Health >= partyStart || !grunt.HasValue)
                    return Say($"    no bite landed (game {gamePlayer.Health}/{gameStart}, party {partyPlayer.Health}/{partyStart}, hurt told {grunt.HasValue})");

                // The snarl goes to everyone, at the game's volume.
                var snarlCues = told.Where(t => t.Cue.Kind == CueKind.Sound && t.Cue.Name == "wolf_snarl").ToList();
                // Every snarl cue needs no Only and no Except, and an A within 0.011 of 0.85, so
                // 0.845 passes and 0.83 fails; with no snarl cue at all the check fails.
                bool gameHeardIt = snarlCues.Count >= 1 && snarlCues.All(t => t.Only == null && t.Except == null && MathF.Abs(t.Cue.A - 0.85f) < 0.011f);

                // And the number is said once, by the bitten player, and reads as the game's.
                var shownHere = spoken.Where(s => Regex.IsMatch(s.Text, @"^-\d+$")).ToList();
                // If the game run showed no number, FirstOrDefault gives null, no spoken text
                // equals it, and the check fails.
                bool gameHeardNumber = shownHere.Count == 1
                    && ReferenceEquals(shownHere[0].Who, partyPlayer)
                    && shownHere[0].Text == gameNumbers.FirstOrDefault();

                // -- And what a client makes of it --
                var world = new VoxelWorld(null!, Seed);
                var captain = new Player();
                var client = new EntityManager(world, brgp.arena.Items, 7, null!)
                    { SuppressWildSpawns = true, PuppetsOnly = true };

                // grunt has a value here, because the earlier check returns when it does not.
                HurtReport report = grunt.Value;
                // The hurt cue is built from the report at the party player's position and goes
                // through OnTheWire, the same as the sound cues below.
                Cue hurtCue = OnTheWire(Cue.Hurt(in report, partyPlayer.Position, true));
                List<Heard> clientHeard = Listen(() =>
                {
                    // Only sound cues are replayed, in the order they were told, and the hurt cue
                    // comes after them, so the client's last named sound should be player_hurt.
                    foreach (var t in told.Where(t => t.Cue.Kind == CueKind.Sound))
                        { Cue cue = OnTheWire(t.Cue); client.ShowCue(in cue, captain); }
                    client.ShowCue(in hurtCue, captain);
                });
                // The spoken number is added to the client by hand, at the place and in the colour
                // it was said.
                if (shownHere.Count > 0) client.AddText(shownHere[0].At, shownHere[0].Text, shownHere[0].Colour);
                var clientNumbers = client.Texts.Select(t => t.Text).ToList();
                // Only snarl and hurt sounds are compared; any other sound in either list is
                // ignored.
                var gameNames = gameHeard.Where(s => s.Name is "wolf_snarl" or "player_hurt").ToList();
                var clientNames = clientHeard.Where(s => s.Name is "wolf_snarl" or "player_hurt").ToList();
                // In the reference run the first of these must be the snarl and the last the hurt.
                bool gameBothCues = gameNames.Count >= 2 && gameNames[0].Name == "wolf_snarl" && gameNames[^1].Name == "player_hurt";
                // Only the first and last of each filtered list are compared, so game [snarl,
                // snarl, hurt] and client [snarl, hurt] both reduce to [snarl, hurt] and match.
                bool clientSameNames = SameSounds(gameNames.Take(1).Concat(gameNames.TakeLast(1)).ToList(),
                                                  clientNames.Take(1).Concat(clientNames.TakeLast(1)).ToList());
                // client.Texts is not filtered, so any other text on the client, or a second
                // number, makes this false.
                bool clientNumberSame = gameNumbers.SequenceEqual(clientNumbers);
                // The client's last sound must be the hurt, and it must carry no position.
                bool clientHurt = clientNames.Count > 0 && clientNames[^1].Name == "player_hurt" && !clientNames[^1].At.HasValue;

                if (gameHeardIt && gameHeardNumber && gameBothCues && clientSameNames && clientNumberSame && clientHurt) return true;
                return Say($"    snarl made {gameHeardIt} ({snarlCues.Count}), number made {gameHeardNumber} " +
                    $"({shownHere.Count}: [{string.Join(", ", spoken.Select(s => s.Text))}] vs game [{string.Join(", ", gameNumbers)}]), " +
                    $"game [{Describe(gameNames)}] (in order {gameBothCues}) vs client [{Describe(clientNames)}] (same {clientSameNames}), " +
                    $"client number {string.Join("/", clientNumbers)} (same {clientNumberSame}), hurt on her ears {clientHurt}");
            }

            /// <summary>A mirrored arrow lands on the ground with its sound and dust, and one flying at the captain does him no harm.</summary>
            internal bool ProjectilesMirror()
            {
                // The client manager runs over the arena's own world, so the arrows meet real
                // ground.
                var world = brgp.arena.World;
                var captain = Stand(brgp.Ground(land));
                var client = new EntityManager(world, brgp.arena.Items, 7, null!)
                    { SuppressWildSpawns = true, PuppetsOnly = true };

                // The first arrow starts 20 blocks back in x, 6 up and 30 along z, and moves only
                // in x and down, so it stays about 30 blocks from the captain along z and comes
                // down on the ground.
                Vector3 from = captain.Position + new Vector3(-20f, 6f, 30f);
                client.AddMirroredShot(ProjectileKind.Arrow, from, new Vector3(20f, -40f, 0f), 0f, 3f, true, null);
                List<Heard> ground = Listen(() =>
                {
                    // At most 100 steps of 0.05 s (5 s), ending early once the client holds no
                    // projectile.
                    for (int i = 0; i < 100 && client.Projectiles.Count > 0; i++) client.Update(0.05f, captain);
                });
                // A landing needs both the arrow_hit sound and at least one particle on the
                // client.
                bool groundMirrored = ground.Any(s => s.Name == "arrow_hit") && client.Particles.Count > 0;

                // The second arrow starts 10 blocks behind the captain, 1 up, and flies at 40
                // along x straight at him, so it reaches him after about 0.25 s, five ticks.
                client.AddMirroredShot(ProjectileKind.Arrow, captain.Position + new Vector3(-10f, 1f, 0f), new Vector3(40f, 0f, 0f), 0f, 3f, true, null);
                List<Heard> onMe = Listen(() =>
                {
                    for (int i = 0; i < 40 && client.Projectiles.Count > 0; i++) client.Update(0.05f, captain);
                });
                // Passes only if the arrow is gone, no sound of any kind was heard, and the
                // captain lost no more than 0.01 health.
                bool onCaptainMirrored = client.Projectiles.Count == 0 && onMe.Count == 0 && captain.Health >= captain.MaxHealth - 0.01f;

                if (groundMirrored && onCaptainMirrored) return true;
                return Say($"    ground [{Describe(ground)}], dust {client.Particles.Count}; on the captain [{Describe(onMe)}], ended {client.Projectiles.Count == 0}");
            }
        }

        private sealed class ArenaChecks
        {
            /// <summary>
            /// Set by the caller; every helper reads the world and items from it.
            /// </summary>
            public Arena arena;

            /// <summary>
            /// Reports how many chunks are loaded and how many jobs are pending; its result is
            /// whatever Say returns.
            /// </summary>
            internal bool NotStreamed()
            {
                return Say($"    {arena.World.LoadedChunks} chunks loaded, {arena.World.PendingJobs} still pending");
            }

            /// <summary>The point one block above the ground at the given column.</summary>
            internal Vector3 Ground(Vector3 p)
            {
                // The cast to int truncates toward zero, so x = -3.7 reads column -3, not -4;
                // adding 1 puts the point on top of that column's height.
                return new Vector3(p.X, arena.World.Generator.GetHeight((int)p.X, (int)p.Z) + 1f, p.Z);
            }

            /// <summary>A mob of the given kind set down beside the player, along the x axis.</summary>
            internal Mob Beside(Player player, EntityManager entities, MobKind kind, float dx, bool ally = false, bool kept = false)
            {
                // The mob stands dx blocks along x from the player, on the ground; the fixed
                // Random(7) gives the same mob on every run.
                var mob = new Mob(kind, Ground(new Vector3(player.Position.X + dx, 0f, player.Position.Z)), 1, new System.Random(7))
                    { Ally = ally, Kept = kept };
                entities.AddMobForChecks(mob);
                return mob;
            }

            /// <summary>How much a charging boar takes off the player ahead of it, with or without the calm on that player.</summary>
            internal float ChargeDamage(bool calm, int seed, ref ChargeLine line)
            {
                // Along places each body on the charge line: the player behind 7 back, the one
                // ahead 12 forward, and the boar at 0.
                Player behind = Stand(Along(-7f, ref line));
                Player ahead = Stand(Along(12f, ref line));
                var players = new List<Player> { behind, ahead };
                var entities = new EntityManager(arena.World, arena.Items, seed, null!) { SuppressWildSpawns = true };
                // Only the player ahead gets the calm, so the two results differ only by the calm
                // on the one who is measured.
                if (calm)
                    entities.SetCalm([ahead]);
                var boar = new Mob(MobKind.Boar, Along(0f, ref line), 1, new System.Random(1));
                // The charge ability is added by its name string; the boar is scripted and set
                // charging along +x for 0.9 s.
                boar.Abilities.Add(MobSpecialAttack.Charge.ToString());
                boar.Scripted = true;
                entities.AddMobForChecks(boar);
                boar.ChargeDirection = Vector3.UnitX;
                boar.ChargeTime = 0.9f;
                float before = ahead.Health;
                // 16 ticks of 0.05 s give 0.8 s, within the 0.9 s charge; the player behind is
                // healed every tick, while the one ahead is not, so its losses add up.
                for (int i = 0; i < 16; i++)
                {
                    behind.Heal(10000f);
                    entities.UpdateMany(0.05f, players);
                }
                // The health lost by the player ahead; 0 if the charge never reached them.
                return before - ahead.Health;
            }
        }

        private sealed partial class CalmCheckRig
        {
            /// <summary>
            /// farA is the column the first player stands on; farB is another column, used for the
            /// second player in CalmKeepsTheWildAway.
            /// </summary>
            public Vector3 farA;
            public Vector3 farB;
            public ArenaChecks outer;
            public Func<int, Player> standAt;

            /// <summary>Two players ten blocks apart and a wolf three blocks from the first.</summary>
            internal (Player First, Player Second, Mob Wolf, EntityManager Entities, List<Player> Players) Pair(int seed)
            {
                // The second player stands 10 blocks along +x and the wolf 3 blocks along -x, so
                // the wolf is 3 blocks from the first and 13 from the second.
                Player first = Stand(outer.Ground(farA));
                Player second = Stand(outer.Ground(new Vector3(farA.X + 10f, 0f, farA.Z)));
                var entities = new EntityManager(outer.arena.World, outer.arena.Items, seed, new MobDatabase(Paths.Mobs))
                    { SuppressWildSpawns = true, AssignNetIds = true };
                var wolf = new Mob(MobKind.Wolf, outer.Ground(new Vector3(first.Position.X - 3f, 0f, first.Position.Z)), 1, new System.Random(1));
                entities.AddMobForChecks(wolf);
                return (first, second, wolf, entities, new List<Player> { first, second });
            }

            /// <summary>Without the calm the wolf hunts the nearer player; with it, the other one.</summary>
            internal bool CalmTurnsTheWolfToTheOther()
            {
                // The runs with and without the calm use different seeds, 30 and 31.
                var (first, _, wolf, entities, players) = Pair(30);
                float health = first.Health;
                RunTicks(entities, players, 100);
                // Without the calm the wolf must hunt the nearer player and hurt them.
                if (!ReferenceEquals(wolf.Hunting, first) || first.Health >= health)
                    return Say($"    with no calm the wolf hunts {(ReferenceEquals(wolf.Hunting, first) ? "the first (not bitten?)" : "the other")}, health {health}->{first.Health}");

                var (calmOne, other, hunter, calmEntities, calmPlayers) = Pair(31);
                calmEntities.SetCalm([calmOne]);
                float calmHealth = calmOne.Health;
                float otherHealth = other.Health;
                int preyTicks = 0;
                // Prey is checked on every one of the 100 ticks, so a single tick with the calm
                // player as prey fails the check, even if the wolf turns away later.
                for (int tick = 0; tick < 100; tick++)
                {
                    calmEntities.UpdateMany(0.05f, calmPlayers);
                    if (ReferenceEquals(hunter.Prey, calmOne))
                        preyTicks++;
                }
                // The calm player's health must be exactly unchanged, the other player must be
                // hurt, and this wolf must still be in Mobs.
                if (preyTicks != 0 || !ReferenceEquals(hunter.Hunting, other) || calmOne.Health != calmHealth || !(other.Health < otherHealth) || !calmEntities.Mobs.Contains(hunter))
                    return Say($"    the wolf hunts {(ReferenceEquals(hunter.Hunting, calmOne) ? "the CALM player" : ReferenceEquals(hunter.Hunting, other) ? "the other" : "no one")} and had the calm player for its prey on {preyTicks} of 100 ticks; " +
                        $"the calm player {calmHealth}->{calmOne.Health}, the other {otherHealth}->{other.Health}; the wolf {(calmEntities.Mobs.Contains(hunter) ? "stands" : "is gone")}");
                return true;
            }

            /// <summary>The calm sends hunters near the player away but leaves the sheep; lifted, the next wolf hunts again.</summary>
            internal bool CalmSendsHuntersAway()
            {
                Player player = Stand(outer.Ground(farA));
                var entities = new EntityManager(outer.arena.World, outer.arena.Items, 32, new MobDatabase(Paths.Mobs))
                    { SuppressWildSpawns = true, AssignNetIds = true };
                var players = new List<Player> { player };
                // The wolf stands 4 blocks along +x, the boar 5 along -x and the sheep 8 along +x.
                Mob wolf = outer.Beside(player, entities, MobKind.Wolf, 4f);
                Mob boar = outer.Beside(player, entities, MobKind.Boar, -5f);
                Mob sheep = outer.Beside(player, entities, MobKind.Sheep, 8f);
                // The calm is set after the mobs are placed, so they are already beside the player
                // when it takes effect.
                entities.SetCalm([player]);
                float health = player.Health;
                RunTicks(entities, players, 40);
                // After 40 ticks (2 s) both hunters must be gone from Mobs.
                if (entities.Mobs.Contains(wolf) || entities.Mobs.Contains(boar))
                    return Say($"    a hunter stood on beside the calm player: wolf {entities.Mobs.Contains(wolf)}, boar {entities.Mobs.Contains(boar)}");
                if (!entities.Mobs.Contains(sheep))
                    return Say("    the sheep, which does not hunt, was sent away");
                // Exact equality, so any loss of health fails.
                if (player.Health != health)
                    return Say($"    the calm player was hurt: {health}->{player.Health}");

                // An empty array lifts the calm from every player.
                entities.SetCalm(Array.Empty<Player>());
                // A fresh wolf is placed 3 blocks away, since the first one was removed; health is
                // still measured against the value taken before the calm.
                Mob next = outer.Beside(player, entities, MobKind.Wolf, 3f);
                RunTicks(entities, players, 120);
                if (!ReferenceEquals(next.Hunting, player) || !(player.Health < health))
                    return Say($"    the calm lifted, the next wolf hunts {(ReferenceEquals(next.Hunting, player) ? "them (but did not bite)" : "no one")}, health {health}->{player.Health}");
                return true;
            }

            /// <summary>A kept wolf and one spared from the calm still hunt the calm player; a wild one is sent away.</summary>
            internal bool KeptAndSparedWolvesStillHunt()
            {
                Player player = Stand(outer.Ground(farA));
                var entities = new EntityManager(outer.arena.World, outer.arena.Items, 33, new MobDatabase(Paths.Mobs))
                    { SuppressWildSpawns = true, AssignNetIds = true };
                var players = new List<Player> { player };
                // The kept wolf is also Persistent; the spared wolf is only marked through
                // SpareFromCalm, which is called before SetCalm.
                var kept = new Mob(MobKind.Wolf, outer.Ground(new Vector3(player.Position.X + 3f, 0f, player.Position.Z)), 1, new System.Random(1))
                    { Kept = true, Persistent = true };
                var spared = new Mob(MobKind.Wolf, outer.Ground(new Vector3(player.Position.X - 3f, 0f, player.Position.Z)), 1, new System.Random(2));
                var wild = new Mob(MobKind.Wolf, outer.Ground(new Vector3(player.Position.X, 0f, player.Position.Z + 3f)), 1, new System.Random(3));
                entities.AddMobForChecks(kept);
                entities.AddMobForChecks(spared);
                entities.AddMobForChecks(wild);
                entities.SpareFromCalm(spared);
                entities.SetCalm([player]);
                float health = player.Health;
                RunTicks(entities, players, 60);
                // Kept and spared wolves must both hunt the player, the spared one must still
                // stand, the wild one must be gone, and the player must be hurt; whether the kept
                // wolf still stands is not checked.
                if (!ReferenceEquals(kept.Hunting, player) || !ReferenceEquals(spared.Hunting, player) || !entities.Mobs.Contains(spared) || entities.Mobs.Contains(wild) || !(player.Health < health))
                    return Say($"    the keeper's wolf hunts {(ReferenceEquals(kept.Hunting, player) ? "them" : "no one")}, the Gamemaker's {(ReferenceEquals(spared.Hunting, player) ? "hunts them" : "does not")} " +
                        $"and {(entities.Mobs.Contains(spared) ? "stands" : "is gone")}, the wild one {(entities.Mobs.Contains(wild) ? "STANDS" : "is gone")}; health {health}->{player.Health}");
                return true;
            }

            /// <summary>Wild creatures gather round the other player but not the calm one, until the calm is lifted.</summary>
            internal bool CalmKeepsTheWildAway()
            {
                Player calmOne = Stand(outer.Ground(farA));
                Player other = Stand(outer.Ground(farB));
                var players = new List<Player> { calmOne, other };
                // SuppressWildSpawns is left unset here, so wild creatures can appear.
                var entities = new EntityManager(outer.arena.World, outer.arena.Items, 34, new MobDatabase(Paths.Mobs))
                    { AssignNetIds = true };
                entities.SetCalm([calmOne]);
                // Up to 2400 ticks (120 s), with both players healed every tick; the loop ends
                // early only after tick 600 (30 s), once 12 or more wild creatures are near the
                // other player.
                for (int tick = 0; tick < 2400; tick++)
                {
                    calmOne.Heal(10000f);
                    other.Heal(10000f);
                    entities.UpdateMany(0.05f, players);
                    if (tick > 600 && entities.WildNear(other.Position) >= 12)
                        break;
                }
                int nearCalm = entities.WildNear(calmOne.Position);
                int nearOther = entities.WildNear(other.Position);
                // The pass needs 8, less than the 12 that ends the loop, so a run that reaches 8
                // to 11 by tick 2400 still passes.
                if (nearCalm != 0 || nearOther < 8)
                    return Say($"    {nearCalm} round the calm player (wanted none), {nearOther} round the other (wanted a good many)");

                entities.SetCalm(Array.Empty<Player>());
                // Runs until 8 wild creatures are near the first player, or for at most 2400
                // ticks.
                for (int tick = 0; tick < 2400 && entities.WildNear(calmOne.Position) < 8; tick++)
                {
                    calmOne.Heal(10000f);
                    other.Heal(10000f);
                    entities.UpdateMany(0.05f, players);
                }
                int nearLifted = entities.WildNear(calmOne.Position);
                return nearLifted >= 8 || Say($"    with the calm lifted {nearLifted} stand round the first player");
            }

            /// <summary>With the calm on a player, nothing is spawned within a hundred metres of them.</summary>
            internal bool CalmKeepsSpawnsAway()
            {
                // Both columns, the first player's and one 160 blocks along +x, must be streamed
                // in before any spawning is counted.
                if (!outer.arena.Stream([outer.Ground(farA), outer.Ground(new Vector3(farA.X + 160f, 0f, farA.Z))], 120))
                    return Say("    the ground round the second player did not stream in");
                var (made, nearest) = Spawned(false, 42);
                var (calmMade, calmNearest) = Spawned(true, 43);
                // Distances are in blocks and the message halves them to give metres, so 198
                // blocks reads as 99 m and 190 as 95 m; && binds tighter than ||, so Say runs only
                // when the whole condition fails.
                return made >= 60 && nearest < 190f && calmMade >= 30 && calmNearest >= 198f
                    || Say($"    with no calm {made} were made, the nearest {nearest / 2f:F0} m from the first player; " +
                        $"with the calm on them {calmMade} were made, the nearest {calmNearest / 2f:F0} m from them (wanted none within 100 m)");
            }

            /// <summary>How many creatures spawn round two players over many short rounds, and how near the first the nearest came.</summary>
            internal (int Made, float Nearest) Spawned(bool calm, int seed)
            {
                Player first = Stand(outer.Ground(farA));
                // The second player stands 160 blocks away along +x, but the nearest distance is
                // measured from the first player only.
                Player second = Stand(outer.Ground(new Vector3(farA.X + 160f, 0f, farA.Z)));
                var players = new List<Player> { first, second };
                var entities = new EntityManager(outer.arena.World, outer.arena.Items, seed, new MobDatabase(Paths.Mobs))
                    { AssignNetIds = true };
                if (calm)
                    entities.SetCalm([first]);
                // NetIds are recorded, so a mob seen on many ticks is counted once.
                var seen = new HashSet<int>();
                int made = 0;
                float nearest = float.MaxValue;
                // 80 rounds of 16 ticks (0.8 s each); the mob list is cleared at the start of each
                // round, so each round's mobs are new spawns.
                for (int round = 0; round < 80; round++)
                {
                    entities.ClearMobs();
                    for (int tick = 0; tick < 16; tick++)
                    {
                        first.Heal(10000f);
                        second.Heal(10000f);
                        entities.UpdateMany(0.05f, players);
                        foreach (Mob mob in entities.Mobs)
                        {
                            if (seen.Add(mob.NetId))
                            {
                                made++;
                                // The distance is horizontal only: a mob 120 blocks off in x and
                                // 160 in z counts as 200, whatever its height.
                                nearest = MathF.Min(nearest, MathF.Sqrt(MathF.Pow(mob.Position.X - first.Position.X, 2f) + MathF.Pow(mob.Position.Z - first.Position.Z, 2f)));
                            }
                        }
                    }
                }
                // If nothing spawned, nearest stays float.MaxValue, which fails nearest < 190 and
                // passes calmNearest >= 198.
                return (made, nearest);
            }
        }
    }
}
