using System.Numerics;
using System.Reflection;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>
/// Headless checks for the animals and monsters when more than one person is playing: the
/// roaming population fills round each person, a wolf hunts the person nearest and keeps to its
/// choice, a kill is counted to the one who landed it and told to them alone, and what a creature
/// drops is its killer's alone, kept for their account while they are away.
/// </summary>
public static partial class OnlineCreaturesSelfTest
{
    public static bool RunLive()
    {
        using var arena = new Arena(151);
        var world = arena.World;

        Console.WriteLine("live creatures, several people at once:");

        Vector3 StandFloor(Vector3 p) => new(p.X, world.Generator.GetHeight((int)p.X, (int)p.Z) + 1f, p.Z);

        Vector3 nearA = new(12f, 0f, 8f);
        Vector3 nearB = new(-14f, 0f, 6f);
        Vector3 farA = new(220f, 0f, 8f);
        Vector3 farB = new(-230f, 0f, 8f);
        // The ground under each of the four spots is streamed in before any creature is checked;
        // generation runs in the background, and the check fails rather than test creatures on
        // half-loaded ground.
        if (!arena.Stream([StandFloor(nearA), StandFloor(nearB), StandFloor(farA), StandFloor(farB)]))
            return Say($"    {arena.World.LoadedChunks} chunks loaded, {arena.World.PendingJobs} still pending");

        // Two people well apart: the roaming population caps at twenty-two for each person, so the
        // whole draws on both and goes past a single cap, and every creature still out of reach
        // of both has gone.
        {
            Player farPlayerA = Stand(farA);
            Player farPlayerB = Stand(farB);
            var farPlayers = new List<Player> { farPlayerA, farPlayerB };
            var farApart = new EntityManager(world, arena.Items, 5, new MobDatabase(Paths.Mobs)) { AssignNetIds = true };
            for (int tick = 0; tick < 2400; tick++)
            {
                // Heal every tick so neither person dies to the creatures and drops out of the
                // list being filled round.
                farPlayerA.Heal(10_000f);
                farPlayerB.Heal(10_000f);
                farApart.UpdateMany(0.05f, farPlayers);
                // Leave early only once both people have at least 18 round them and 600 ticks have
                // passed, so a quick early count cannot end the fill.
                if (farApart.WildNear(farPlayerA.Position) >= 18 && farApart.WildNear(farPlayerB.Position) >= 18 && tick > 600) break;
            }
            int forFirst = farApart.WildNear(farPlayerA.Position);
            int forSecond = farApart.WildNear(farPlayerB.Position);
            int total = farApart.Mobs.Count(m => m.IsAlive && !m.Persistent);
            // Anything farther than this from both people should have been let go. The 140 is
            // turned into voxels before it is compared.
            float reach = WorldScale.ToVoxels(140f);
            bool bothFilled = forFirst >= 8 && forSecond >= 8;
            bool nobodyOvershot = forFirst <= 22 && forSecond <= 22;
            // More than 22 in all can only happen if the cap of 22 applies to each person rather
            // than to the whole world.
            bool sumHeld = total > 22;
            bool allNearAPlayer = farApart.Mobs.All(m => Vector3.Distance(m.Position, farPlayerA.Position) <= reach || Vector3.Distance(m.Position, farPlayerB.Position) <= reach);
            // With AssignNetIds on, every creature must carry a positive number and no two may
            // share one.
            bool numbered = farApart.Mobs.All(m => m.NetId > 0) && farApart.Mobs.Select(m => m.NetId).Distinct().Count() == farApart.Mobs.Count;
            if (!(bothFilled && nobodyOvershot && sumHeld && allNearAPlayer && numbered))
                return Say($"    {forFirst} round the first, {forSecond} round the second, {total} in all (cap {22} each); all within the range {allNearAPlayer}; numbered and distinct {numbered}");
        }

        // Five people standing together: the creatures round them fill, but never past a single cap.
        {
            var crowd = Enumerable.Range(0, 5).Select(i => Stand(farA + new Vector3(i * 3f, 0f, 0f))).ToList();
            var manyPeople = new EntityManager(world, arena.Items, 6, new MobDatabase(Paths.Mobs));
            for (int tick = 0; tick < 1200; tick++)
            {
                foreach (var player in crowd) player.Heal(10_000f);
                manyPeople.UpdateMany(0.05f, crowd);
            }
            // The five stand three apart, so a count round the first covers them all. It must not
            // exceed one cap of 22.
            int round = manyPeople.WildNear(crowd[0].Position);
            if (round < 5 || round > 22)
                return Say($"    {round} wild creatures round five players standing together");
        }

        // A wolf between two people goes for the one nearest, turns to the other when the nearer
        // dies, and does not change its mind as it is nudged about in between.
        {
            Player playerA = Stand(StandFloor(nearA));
            Player playerB = Stand(StandFloor(nearB));
            var pair = new List<Player> { playerA, playerB };
            var duel = new EntityManager(world, arena.Items, 7, null) { SuppressWildSpawns = true };
            // The wolf starts 8 west of the second person, at about (-22, 6). The first person is
            // at about (12, 8), some 34 away, so the second is plainly the nearer.
            var nearerB = new Mob(MobKind.Wolf, StandFloor(new Vector3(playerB.Position.X - 8f, 0f, playerB.Position.Z)), 1, new System.Random(1));
            duel.AddMobForChecks(nearerB);
            duel.UpdateMany(0.05f, pair);
            if (!ReferenceEquals(nearerB.Hunting, playerB))
                return Say($"    the wolf nearer the second player hunts {(ReferenceEquals(nearerB.Hunting, playerA) ? "the first" : "someone else")}");
            // The nearer one dying switches it to the other at once.
            typeof(Player).GetProperty(nameof(Player.Health))!.SetValue(playerB, 0f);
            duel.UpdateMany(0.05f, pair);
            if (!ReferenceEquals(nearerB.Hunting, playerA))
                return Say("    with the nearer player dead the wolf does not hunt the living one");
            // Midway between both, the choice stays steady however the wolf is nudged about.
            playerB.Heal(10_000f);
            nearerB.PlaceFeet(StandFloor(new Vector3((playerA.Position.X + playerB.Position.X) * 0.5f, 0f, playerA.Position.Z)));
            duel.UpdateMany(0.05f, pair);
            var fixedOn = nearerB.Hunting;
            for (int i = 0; i < 40; i++)
            {
                // Steps alternate +0.5 and -0.5. The wolf rocks across the midpoint and is back
                // where it began after each pair of steps.
                nearerB.PlaceFeet(StandFloor(new Vector3(nearerB.Feet.X + (i % 2 == 0 ? 0.5f : -0.5f), 0f, nearerB.Feet.Z)));
                duel.UpdateMany(0.05f, pair);
            }
            if (!ReferenceEquals(nearerB.Hunting, fixedOn))
                return Say("    a wolf midway between two players switched quarry as it was nudged about");
        }

        // A sheep struck turns on its striker; a wolf struck by one person still hunts the nearer one.
        {
            Player playerA = Stand(StandFloor(nearA));
            Player playerB = Stand(StandFloor(nearB));
            var pair = new List<Player> { playerA, playerB };
            var label = new EntityManager(world, arena.Items, 8, null) { SuppressWildSpawns = true };
            var sheep = new Mob(MobKind.Sheep, StandFloor(new Vector3(playerB.Position.X - 6f, 0f, playerB.Position.Z)), 1, new System.Random(1));
            var wolf = new Mob(MobKind.Wolf, StandFloor(new Vector3(playerB.Position.X - 6f, 0f, playerB.Position.Z + 3f)), 1, new System.Random(2));
            label.AddMobForChecks(sheep);
            label.AddMobForChecks(wolf);
            // Both creatures are struck by the first person, who is about 32 away. The sheep must
            // turn on its striker, while the wolf must keep to the second person about 6 away.
            sheep.ApplyDamage(1f, Vector3.Zero, playerA);
            wolf.ApplyDamage(1f, Vector3.Zero, playerA);
            label.UpdateMany(0.05f, pair);
            if (!ReferenceEquals(sheep.Hunting, playerA) || !ReferenceEquals(wolf.Hunting, playerB))
                return Say($"    the sheep struck by the first player hunts {(ReferenceEquals(sheep.Hunting, playerA) ? "them" : "the other")}; the wolf struck by them hunts {(ReferenceEquals(wolf.Hunting, playerB) ? "the nearer" : "the one who struck it")}");
        }

        // A creature is kept while any person is near it and let go once it is far from all of
        // them: one near only the second person stays though it is far from the first.
        {
            Player playerA = Stand(StandFloor(farA));
            Player playerB = Stand(StandFloor(farB));
            var pair = new List<Player> { playerA, playerB };
            var held = new EntityManager(world, arena.Items, 9, null) { SuppressWildSpawns = true };
            // Offsets are multiplied by this and the gap is divided by it, so gap is compared on
            // the same scale as the 140.
            float twoBlocks = 2f;
            var farAhead = new Mob(MobKind.Slime, StandFloor(new Vector3(playerB.Position.X + 30f * twoBlocks, 0f, playerB.Position.Z)), 1, new System.Random(1));
            // The slime is 800 off to the side at the midway x, so it is far from both and must be
            // let go.
            var equidistant = new Mob(MobKind.Slime, StandFloor(new Vector3((playerA.Position.X + playerB.Position.X) * 0.5f, 0f, playerA.Position.Z + 400f * twoBlocks)), 1, new System.Random(2));
            var close = new Mob(MobKind.Slime, StandFloor(new Vector3(playerA.Position.X - 30f * twoBlocks, 0f, playerA.Position.Z)), 1, new System.Random(3));
            held.AddMobForChecks(farAhead);
            held.AddMobForChecks(equidistant);
            held.AddMobForChecks(close);
            // The first person stands near x 220 and the second near x -230, with this slime 60
            // beyond the second. The gap is then about (450 + 60) / 2 = 255, well past 140.
            float gap = Vector3.Distance(farAhead.Position, playerA.Position) / twoBlocks;
            held.UpdateMany(0.05f, pair);
            if (!(gap > 140f && held.Mobs.Contains(farAhead) && held.Mobs.Contains(close) && !held.Mobs.Contains(equidistant)))
                return Say($"    the one near only the second player is {gap:F0} m from the first and was {(held.Mobs.Contains(farAhead) ? "kept" : "LET GO")}; the one far from both was {(held.Mobs.Contains(equidistant) ? "KEPT" : "let go")}");
        }

        // A wild creature goes when nobody is about, while one placed there stays.
        {
            Player playerA = Stand(StandFloor(farA));
            var quiet = new EntityManager(world, arena.Items, 10, null) { SuppressWildSpawns = true };
            var stray = new Mob(MobKind.Wolf, StandFloor(playerA.Position), 1, new System.Random(1));
            var placed = quiet.SpawnAt(MobKind.Wolf, StandFloor(playerA.Position + new Vector3(5f, 0f, 0f)), 1, true);
            quiet.AddMobForChecks(stray);
            // With no players at all, the non-persistent stray must go. The wolf from SpawnAt with
            // true as its last argument must stay.
            quiet.UpdateMany(0.05f, Array.Empty<Player>());
            if (quiet.Mobs.Contains(stray) || !quiet.Mobs.Contains(placed))
                return Say("    the wild stood on with nobody there, or the placed creature went");
        }

        // A kill is counted to the one who landed the blow and told to them alone; a death
        // nobody caused pays nobody.
        {
            Player playerA = Stand(StandFloor(nearA));
            Player playerB = Stand(StandFloor(nearB));
            var pair = new List<Player> { playerA, playerB };
            var kills = new EntityManager(world, arena.Items, 11, null) { SuppressWildSpawns = true };
            var toldOf = new List<Player>();
            // Collect every player the manager reports as changed, so the test can see who was
            // told of the kill.
            kills.PlayerChanged += toldOf.Add;
            var wolf = new Mob(MobKind.Wolf, StandFloor(new Vector3(playerA.Position.X + 6f, 0f, playerA.Position.Z)), 1, new System.Random(1));
            kills.AddMobForChecks(wolf);
            int firstBefore = playerA.Experience; int secondBefore = playerB.Experience;
            // One more than full health kills in a single blow, credited to the second person.
            wolf.ApplyDamage(wolf.MaxHealth + 1f, Vector3.Zero, playerB);
            kills.UpdateMany(0.05f, pair);
            if (!(playerB.Experience > secondBefore && playerA.Experience == firstBefore && toldOf.Count == 1 && ReferenceEquals(toldOf[0], playerB) && !kills.Mobs.Contains(wolf)))
                return Say($"    experience: first {firstBefore}->{playerA.Experience}, second {secondBefore}->{playerB.Experience}; {toldOf.Count} told");
            var unclaimed = new EntityManager(world, arena.Items, 12, null) { SuppressWildSpawns = true };
            var wolf2 = new Mob(MobKind.Wolf, StandFloor(new Vector3(playerA.Position.X + 6f, 0f, playerA.Position.Z)), 1, new System.Random(1));
            unclaimed.AddMobForChecks(wolf2);
            int firstAfter = playerA.Experience; int secondAfter = playerB.Experience;
            // A killing blow with no striker must pay nobody.
            wolf2.ApplyDamage(wolf2.MaxHealth + 1f, Vector3.Zero, null);
            unclaimed.UpdateMany(0.05f, pair);
            if (playerA.Experience != firstAfter || playerB.Experience != secondAfter)
                return Say("    a kill nobody made paid someone");
        }

        // A creature's loot falls to its killer alone: the other player standing on it leaves it
        // lying, the killer standing on it takes it and is told alone.
        {
            Player other = Stand(StandFloor(nearA));
            Player killer = Stand(StandFloor(nearB));
            var pair = new List<Player> { other, killer };
            var lives = new EntityManager(world, arena.Items, 13, null) { SuppressWildSpawns = true, AssignNetIds = true };
            var prize = Felt(arena);
            var boss = new Mob(MobKind.Wolf, StandFloor(new Vector3(other.Position.X + 6f, 0f, other.Position.Z)), 1, new System.Random(1))
            {
                // A chance of 100 makes the prize certain to drop, so exactly one is expected.
                LootTable = new List<LootEntry> { new() { ItemId = prize.Id, Chance = 100f } }
            };
            lives.AddMobForChecks(boss);
            boss.ApplyDamage(boss.MaxHealth + 1f, Vector3.Zero, killer);
            lives.UpdateMany(0.05f, pair);
            var drops = lives.Drops.Where(d => d.Item.Id == prize.Id).ToList();
            if (drops.Count != 1)
                return Say($"    the kill left {drops.Count} of the prize on the ground");
            var drop = drops[0];
            if (!ReferenceEquals(drop.Owner, killer))
                return Say("    the drop is not the killer's");
            if (drop.NetId == 0)
                return Say("    the drop was given no number");
            // the other player stands on it: hands off
            other.Position = drop.Position;
            // Move the killer 60 away so only the other person is on the drop while the hand-off
            // rule is checked.
            killer.Position = StandFloor(new Vector3(drop.Position.X + 60f, 0f, drop.Position.Z));
            for (int i = 0; i < 6; i++) lives.UpdateMany(0.05f, pair);
            if (!lives.Drops.Contains(drop) || other.Inventory.Items.Any(i => i.Id == prize.Id))
                return Say("    the other player took the killer's loot");
            // the killer stands on it now: they take it
            killer.Position = drop.Position;
            var toldOf = new List<Player>();
            lives.PlayerChanged += toldOf.Add;
            // Subscribe only now, so the kill announcement earlier does not count as the pickup
            // announcement.
            for (int i = 0; i < 6; i++) lives.UpdateMany(0.05f, pair);
            if (lives.Drops.Contains(drop) || !killer.Inventory.Items.Any(i => i.Id == prize.Id))
                return Say("    the killer could not take their own loot");
            if (toldOf.Count != 1 || !ReferenceEquals(toldOf[0], killer))
                return Say("    the pickup was not announced for the killer alone");
            // and a drop nobody owns is anyone's to take
            lives.DropAt(prize.Clone(), StandFloor(new Vector3(other.Position.X + 80f, 0f, other.Position.Z)));
            // The drop from DropAt is the last in the list. The other person is put on it.
            other.Position = lives.Drops[^1].Position;
            for (int i = 0; i < 6; i++) lives.UpdateMany(0.05f, pair);
            // Afterwards no unowned drop may remain, because someone standing on it must have
            // taken it.
            if (!lives.Drops.All(d => d.Owner != null))
                return Say("    a thing nobody owned stayed on the ground under a player");
        }

        // A person leaving takes the drops they own with them and nobody else's; an owned drop
        // still expires after ten minutes.
        {
            Player alive = Stand(StandFloor(nearA));
            Player leaving = Stand(StandFloor(nearB));
            var pair = new List<Player> { alive, leaving };
            var lives = new EntityManager(world, arena.Items, 14, null) { SuppressWildSpawns = true };
            var item = arena.Items.Weapons.First();
            var at = StandFloor(new Vector3(alive.Position.X + 400f, 0f, alive.Position.Z));
            for (int i = 0; i < 3; i++) lives.RestoreDrop(item.Clone(), at);
            // This is the manager's own list, not a copy, so the checks below see the removals
            // made by ForgetPlayer and by expiry.
            var placed = lives.Drops;
            placed[0].Owner = alive; placed[1].Owner = leaving; placed[2].Owner = leaving;
            // Two of the three drops belong to the leaving person, so exactly one must be left,
            // and it must be the one owned by the person who stays.
            lives.ForgetPlayer(leaving);
            bool movedAway = placed.Count == 1 && ReferenceEquals(placed[0].Owner, alive);
            // One 0.05 step takes 599.99 past 600 seconds, which is ten minutes, so an owned drop
            // must still expire.
            placed[0].Age = 599.99f;
            lives.UpdateMany(0.05f, pair);
            bool outlolived = placed.Count == 0;
            if (!(movedAway && outlolived))
                return Say($"    forgetting the second player left {(movedAway ? "the right" : "the wrong")} drops; an owned drop of ten minutes {(outlolived ? "expired" : "stayed")}");
        }

        // A drop is keyed to its owner's account and stays when they leave; nobody else may take
        // it meanwhile, signing back in on the same account hands it back once, and it still
        // expires after ten minutes.
        {
            Player keeper = Stand(StandFloor(nearA));
            Player tourist = Stand(StandFloor(nearB));
            // Account keys are boxed longs. Equals below compares them by value, not by reference.
            var keys = new Dictionary<Player, object> { [keeper] = 101L, [tourist] = 202L };
            var lives = new EntityManager(world, arena.Items, 15, null) { SuppressWildSpawns = true };
            lives.OwnerKeyOf = player => keys.TryGetValue(player, out var key) ? key : null;
            var item = arena.Items.Weapons.First();
            var spot = StandFloor(new Vector3(keeper.Position.X + 3f, 0f, keeper.Position.Z));
            lives.RestoreDrop(item.Clone(), spot);
            var pair = new List<Player> { keeper, tourist };
            var one = lives.Drops[0];
            one.Owner = tourist;
            // An age of 5 is far from expiry. The update must stamp the owner's account key on the
            // drop.
            one.Age = 5f;
            lives.UpdateMany(0.05f, pair);
            if (!Equals(one.OwnerKey, 202L))
                return Say($"    the drop was keyed {one.OwnerKey ?? "null"}, not to its owner's account");
            // They leave: the drop stays where it fell.
            lives.ForgetPlayer(tourist);
            if (!lives.Drops.Contains(one))
                return Say("    the drop went with its owner's sign-off");
            // Another player standing on it may not take it.
            keeper.TeleportTo(spot);
            // Forty steps of 0.05 give the keeper two seconds standing on the drop, with the owner
            // absent from the list.
            for (int i = 0; i < 40; i++) lives.UpdateMany(0.05f, new List<Player> { keeper });
            if (!lives.Drops.Contains(one) || keeper.Inventory.Items.Any(i => i.Id == item.Id))
                return Say("    another player took the absent owner's drop");
            // They return in a fresh session on the same account: the drop is handed back to
            // them, once.
            var returned = Stand(StandFloor(nearB));
            keys[returned] = 202L;
            // AdoptDrops returns how many drops it handed over. Exactly one must come back, now
            // owned by the new session.
            int handed = lives.AdoptDrops(returned, 202L);
            if (handed != 1 || !ReferenceEquals(one.Owner, returned))
                return Say($"    signing back in handed back {handed} drops");
            one.Age = 599.99f;
            lives.UpdateMany(0.05f, new List<Player> { keeper, returned });
            if (lives.Drops.Contains(one))
                return Say("    the drop outlived its ten minutes");
        }

        // A brute's slam hurts both people beside it and not a third far off; an arrow hurts the
        // one in its path and not the one beside it.
        {
            Player playerA = Stand(StandFloor(nearA));
            Player playerB = Stand(StandFloor(new Vector3(nearA.X + 6f, 0f, nearA.Z)));
            // The bystander is 120 off along z, far outside the slam, so their health must not
            // change.
            Player bystander = Stand(StandFloor(new Vector3(nearA.X, 0f, nearA.Z + 120f)));
            var pair = new List<Player> { playerA, playerB, bystander };
            var melee = new EntityManager(world, arena.Items, 15, null) { SuppressWildSpawns = true };
            var brute = new Mob(MobKind.Brute, StandFloor(new Vector3(nearA.X + 3f, 0f, nearA.Z)), 1, new System.Random(1));
            brute.Abilities.Add(MobSpecialAttack.GroundSlam.ToString());
            melee.AddMobForChecks(brute);
            EntityManager.SetStateForChecks(brute, MobState.Chase);
            // SlamTime is set below the 0.05 step so that the slam lands within the single update
            // that follows.
            brute.SlamTime = 0.04f;
            float firstBefore = playerA.Health; float secondBefore = playerB.Health; float bystanderBefore = bystander.Health;
            melee.UpdateMany(0.05f, pair);
            if (!(playerA.Health < firstBefore && playerB.Health < secondBefore && bystander.Health == bystanderBefore))
                return Say($"    health after the slam: first {firstBefore}->{playerA.Health}, second {secondBefore}->{playerB.Health}, the far third {bystanderBefore}->{bystander.Health}");
            Player besideArrow = Stand(StandFloor(nearA));
            // The path runs along this z. The person beside the arrow stands 24 away from it at
            // the starting z.
            Player inPath = Stand(StandFloor(new Vector3(nearA.X, 0f, nearA.Z + 24f)));
            var shotAt = new List<Player> { besideArrow, inPath };
            var shooting = new EntityManager(world, arena.Items, 16, null) { SuppressWildSpawns = true };
            var wolf = new Mob(MobKind.Wolf, StandFloor(new Vector3(nearA.X - 40f, 0f, nearA.Z + 24f)), 1, new System.Random(1));
            shooting.AddMobForChecks(wolf);
            var target = inPath.Position + new Vector3(0f, Player.Height * 0.5f, 0f);
            // The arrow starts 30 short of the target and flies at 60 per second, so it arrives in
            // 0.5 s, or 10 steps. Twenty steps cover a full second, well within a MaxAge of 3.
            shooting.AddProjectileForChecks(new Projectile { Kind = ProjectileKind.Arrow, Position = target + new Vector3(-30f, 0f, 0f), Velocity = new Vector3(60f, 0f, 0f), Damage = 9f, MaxAge = 3f, Shooter = wolf });
            float firstHealth = besideArrow.Health; float secondHealth = inPath.Health;
            for (int i = 0; i < 20; i++) shooting.UpdateMany(0.05f, shotAt);
            if (!(inPath.Health < secondHealth && besideArrow.Health == firstHealth))
                return Say($"    health: the one in its path {secondHealth}->{inPath.Health}, the one beside it {firstHealth}->{besideArrow.Health}");
        }
        return true;
    }
}
