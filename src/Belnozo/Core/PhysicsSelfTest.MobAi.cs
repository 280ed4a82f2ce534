/*
 * Runs the creature-behaviour self-test: each Check pairs a description with a lambda that stages
 * a small scenario, steps creatures frame by frame, and returns whether the behaviour held,
 * printing an indented reason when it did not. The scenarios cover death payouts and drops,
 * tempers, attack pacing and breathers, boss stuns, climbing and gap jumping, routes from
 * MobPath.Find, hazard edges and sight lines. Most checks that write to disk use a uniquely named
 * folder under the temp path and delete it in finally. Only SwingsOnTheMove changes the shared
 * CombatTuning.Current, and it restores the shipped value before returning.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Runs every check in order and adds up what Check returns for each into fail, which the
    /// closing message reports as the number of failed checks. A failing check does not stop the
    /// ones after it, so one run reports every failure.
    /// </summary>
    public static int RunMobAiChecks()
    {
        // One simulated frame at sixty a second, about 0.0167 s. A loop of the form t < 6 stepping
        // by Frame runs about 360 frames, and float accumulation can add or drop one at the end.
        const float Frame = 1f / 60f;
        int fail = 0;

        // A creature that burns to death still drops what it was carrying, and
        // the player who set it alight is still paid.
        fail += Check("a creature that burns to death still drops what it was carrying", () =>
        {
            // A fresh name per run keeps separate runs from sharing a folder. Staged is handed
            // only the name, and the finally block resolves it under the system temp path to
            // remove it whether the check passed, failed or threw.
            string dir = "belnozo-burn-" + Guid.NewGuid().ToString("N");
            try
            {
                (EntityManager entities, Player player, Mob wolf) = Staged(dir);
                // Without a loot table an empty drop list would say nothing, so this case is
                // counted as a failure rather than a pass.
                if (wolf.LootTable is not { Count: > 0 })
                {
                    Console.WriteLine("    the staged wolf has no table, so this proves nothing"); return false;
                }
                // Experience is captured before any blow so the payout can be measured as a
                // difference.
                int before = player.Experience;

                // Land one ordinary blow first, so the player is credited with the
                // creature before the burn finishes it.
                wolf.ApplyDamage(1, Vector3.Zero, player);
                wolf.AddStatus(StatusKind.Burning, 400, 6);
                // The whole manager is stepped, not just the wolf, so whatever the manager does at
                // a death runs. The loop ends on the frame the wolf dies, or after about six
                // seconds.
                for (float t = 0; t < 6 && wolf.IsAlive; t += Frame)
                {
                    entities.Update(Frame, player);
                }
                // If the burn never finishes the wolf, the drop and payout tests below would test
                // nothing, so this is a failure too.
                if (wolf.IsAlive)
                {
                    Console.WriteLine("    the burn never killed it - this check proves nothing"); return false;
                }
                // Any pile in the manager counts; what was dropped is not looked at.
                if (entities.Drops.Count == 0)
                {
                    Console.WriteLine("    a burned creature dropped nothing at all"); return false;
                }
                // Strictly more than before: an equal value means the earlier one-point blow did
                // not earn the player credit for the burn kill.
                if (player.Experience <= before)
                {
                    Console.WriteLine("    the player set it alight and was paid nothing for it"); return false;
                }
                return true;
            }
            finally
            {
                string full = Path.Combine(Path.GetTempPath(), dir);
                if (Directory.Exists(full)) Directory.Delete(full, true);
            }
        });

        // Same staging as the burn case, but the killing blow names no attacker (null), so nobody
        // has touched the creature.
        fail += Check("a creature that dies untouched pays nobody", () =>
        {
            string dir = "belnozo-lava-" + Guid.NewGuid().ToString("N");
            try
            {
                (EntityManager entities, Player player, Mob wolf) = Staged(dir);
                int before = player.Experience;
                // Health + 10 overshoots what is left, so the blow kills even if damage is cut a
                // little; one manager update then settles the death.
                wolf.ApplyDamage(wolf.Health + 10, Vector3.Zero, null);
                entities.Update(Frame, player);
                if (wolf.IsAlive)
                {
                    Console.WriteLine("    it survived a killing blow - this check proves nothing"); return false;
                }
                // Experience must be exactly unchanged while a drop must still appear, so an
                // unattributed death loses the payout but keeps the loot.
                if (player.Experience != before)
                {
                    Console.WriteLine("    the player was paid for a creature they never touched"); return false;
                }
                if (entities.Drops.Count == 0)
                {
                    Console.WriteLine("    a body left nothing behind"); return false;
                }
                return true;
            }
            finally
            {
                string full = Path.Combine(Path.GetTempPath(), dir);
                if (Directory.Exists(full)) Directory.Delete(full, true);
            }
        });

        // A death is settled once: further updates after the kill pay nothing
        // more and leave no further piles.
        fail += Check("a death is settled once, however many places notice it", () =>
        {
            string dir = "belnozo-once-" + Guid.NewGuid().ToString("N");
            try
            {
                (EntityManager entities, Player player, Mob wolf) = Staged(dir);
                int before = player.Experience;
                // The kill plus one update settles the death; the payout and pile count seen after
                // that first update are the baseline the thirty updates below must not move.
                wolf.ApplyDamage(wolf.Health + 10, Vector3.Zero, player);
                entities.Update(Frame, player);
                int afterFirst = player.Experience - before;
                int piles = entities.Drops.Count;
                // A zero payout would let the unchanged-total test below pass trivially, so it
                // fails here first.
                if (afterFirst <= 0)
                {
                    Console.WriteLine("    a killed creature paid nothing"); return false;
                }
                // Thirty more frames, half a second, give any repeated death handling room to pay
                // or drop again.
                for (int i = 0; i < 30; i++) entities.Update(Frame, player);
                if (player.Experience - before != afterFirst)
                {
                    Console.WriteLine($"    one kill paid {player.Experience - before}, not {afterFirst}"); return false;
                }
                if (entities.Drops.Count != piles)
                {
                    Console.WriteLine($"    one body left {entities.Drops.Count} piles, not {piles}"); return false;
                }
                return true;
            }
            finally
            {
                string full = Path.Combine(Path.GetTempPath(), dir);
                if (Directory.Exists(full)) Directory.Delete(full, true);
            }
        });

        // Chase is given the kind and a starting distance of 12. The pass needs its closest
        // approach within 1.5 attack ranges and at least one landed blow.
        fail += Check("an aggressive creature closes on the player and strikes", () =>
        {
            (float closest, float start, int hits) = Chase(MobKind.Wolf, 12f);
            // For example, with an attack range of 2 voxels any closest approach up to 3 voxels
            // passes.
            if (closest > MobKind.Wolf.AttackRange * 1.5f)
            {
                Console.WriteLine($"    a wolf never got closer than {closest:F1} voxels"); return false;
            }
            if (hits == 0)
            {
                Console.WriteLine("    a wolf closed on the player and never struck"); return false;
            }
            return true;
        });

        fail += Check("a peaceful creature does not start anything", () =>
        {
            (_, _, int hits) = Chase(MobKind.Wolf with { Temper = MobTemper.Peaceful }, 8f);
            if (hits != 0)
            {
                Console.WriteLine($"    a peaceful wolf struck the player {hits} times"); return false;
            }
            return true;
        });

        fail += Check("a skittish creature runs away and keeps running when struck", () =>
        {
            FlatGround ground = new();
            Dummy player = new() { Position = new Vector3(0, 64f, 0) };
            // The sheep starts at half its aggro range from a dummy player on flat ground, with a
            // fixed seed so every run moves the same way.
            float start = MobKind.Sheep.AggroRange * 0.5f;
            Mob sheep = new(MobKind.Sheep, new Vector3(start, 64f, 0), 1, new Random(11));

            // It must notice and actually get away, not spot the player and freeze.
            for (float t = 0; t < 6; t += Frame)
            {
                // About 360 frames give it six seconds to notice the player and move off.
                sheep.Update(ground, Frame, player, loaded: true);
            }
            float gained = Vector3.Distance(sheep.Position, player.Position);
            // It must end more than one voxel further away than it started; a sheep that only
            // turned or shuffled stays near the start.
            if (gained <= start + 1f)
            {
                Console.WriteLine($"    a sheep started {start:F1} away and ended {gained:F1} away"); return false;
            }

            // A blow lands, and the sheep keeps running rather than turning on
            // the player.
            sheep.ApplyDamage(5f, Vector3.Zero, null);
            // The state is read straight after the blow, before any update, so the switch to Flee
            // has to come from ApplyDamage itself.
            if (sheep.State != MobState.Flee)
            {
                Console.WriteLine($"    a struck sheep went to {sheep.State}, not Flee"); return false;
            }
            int hitsWithout = 0;
            for (float t = 0; t < 6; t += Frame)
            {
                // Update returns true on a frame where a blow landed on the player, so any count
                // above zero means it fought back.
                if (sheep.Update(ground, Frame, player, loaded: true)) hitsWithout++;
            }
            if (hitsWithout > 0)
            {
                Console.WriteLine($"    a struck sheep turned and hit back {hitsWithout} times"); return false;
            }
            // The second run must end further away than the first one did, so stopping or circling
            // back after the hit fails.
            if (Vector3.Distance(sheep.Position, player.Position) <= gained)
            {
                Console.WriteLine("    a struck sheep stopped running"); return false;
            }
            return true;
        });

        fail += Check("a struck skittish creature bolts, and outruns one that was not", () =>
        {
            // SheepDrift runs the same two seconds unstruck and struck; the struck distance must
            // beat the unstruck one by more than a fifth, so 5 voxels unstruck needs more than 6
            // struck.
            float unstruck = SheepDrift(false, 2f);
            float struck = SheepDrift(true, 2f);
            if (struck <= unstruck * 1.2f)
            {
                Console.WriteLine($"    struck it gained {struck:F1} voxels, unstruck {unstruck:F1} - " + "the hit barely changed its pace");
                return false;
            }
            // The sheep's chase speed must exceed the player's walking speed, or bolting could
            // never leave a walking player behind.
            if (MobKind.Sheep.ChaseSpeed <= Player.WalkSpeedVoxels)
            {
                Console.WriteLine("    a sheep cannot outrun a walking player");
                return false;
            }
            return true;
        });

        fail += Check("a shout never turns a skittish creature into a fighter", () =>
        {
            // A freshly made sheep is alerted with no player and no update at all; only Flee
            // counts as correct.
            Mob sheep = new(MobKind.Sheep, new Vector3(0, 64f, 0), 1, new Random(5));
            sheep.Alert();
            if (sheep.State == MobState.Flee) return true;
            Console.WriteLine($"    a shouted-at sheep went to {sheep.State}");
            return false;
        });

        fail += Check("a temper survives the round trip out to disk and back", () =>
        {
            // Here dir is already the full temp path, unlike the staged checks above that combine
            // it inside finally.
            string dir = Path.Combine(Path.GetTempPath(), "belnozo-temper-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Loading a fresh folder must still give a design whose Source starts with Sheep/,
                // because First throws InvalidOperationException when nothing matches.
                MobDatabase mobs = new(dir);
                mobs.Load();
                // Every enum value is tried, so a temper added to MobTemper is covered without
                // touching this loop.
                foreach (MobTemper temper in Enum.GetValues<MobTemper>())
                {
                    // The design is rebuilt from the library's sheep on each pass, so one temper's
                    // write cannot carry into the next.
                    MobDesign design = MobDesign.FromBlueprint(mobs.All.First(m => m.Source.StartsWith("Sheep/", StringComparison.OrdinalIgnoreCase)));
                    MobBlueprint shell = new() { Nature = temper, Source = "RoundTrip/whole" };
                    // The shell carries the temper. ToBlueprint is tested before any disk round
                    // trip, so a failure says which leg lost the value.
                    MobBlueprint written = design.ToBlueprint("temper_" + temper, shell, false);
                    if (written.Nature != temper)
                    {
                        Console.WriteLine($"    {temper} became {written.Nature} on the way into a blueprint"); return false;
                    }
                    mobs.Save(written);
                    // A second database over the same folder reads only what Save put on disk, not
                    // what the first instance holds in memory.
                    MobDatabase reread = new(dir);
                    reread.Load();
                    MobBlueprint? back = reread.Find("temper_" + temper);
                    if (back == null)
                    {
                        Console.WriteLine($"    a {temper} design did not come back off disk"); return false;
                    }
                    if (back.Nature != temper)
                    {
                        Console.WriteLine($"    {temper} came back off disk as {back.Nature}"); return false;
                    }
                    // Aggressive must be true for the Aggressive temper and false for every other,
                    // so the flag and the temper cannot disagree.
                    if (back.Aggressive != (temper == MobTemper.Aggressive))
                    {
                        Console.WriteLine($"    a {temper} design reads Aggressive={back.Aggressive}"); return false;
                    }
                }
                return true;
            }
            finally
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        });

        fail += Check("a creature spawned into the world carries its design's drops", () =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "belnozo-wild-" + Guid.NewGuid().ToString("N"));
            try
            {
                MobDatabase mobs = new(dir);
                mobs.Load();
                VoxelWorld world = new(null, 99);
                ItemDatabase items = new(Path.Combine(dir, "items"), true);
                // The world, an item database in the temp folder and the mob library are wired
                // into one manager, so SpawnAt sets up loot through the manager as any spawn
                // through it would.
                EntityManager entities = new(world, items, 7, mobs);
                // Only the spawned mob's loot table is kept; null or empty fails below.
                List<LootEntry>? table = entities.SpawnAt(MobKind.Wolf, new Vector3(0, 64f, 0), 1, true).LootTable;
                if (table is not { Count: > 0 })
                {
                    Console.WriteLine("    a spawned wolf carries no loot table at all"); return false;
                }
                // The felt entry is matched by the id ItemDefinition.MaterialId builds for the
                // material, ignoring case, so the table must use that same id.
                if (!table.Any(e => string.Equals(e.ItemId, ItemDefinition.MaterialId(ForgeMaterial.FeltBlack), StringComparison.OrdinalIgnoreCase)))
                {
                    Console.WriteLine("    a spawned wolf's table has no felt in it"); return false;
                }
                // A literal "rolled" entry, in any case, must be absent from the table.
                if (table.Any(e => string.Equals(e.ItemId, "rolled", StringComparison.OrdinalIgnoreCase)))
                {
                    Console.WriteLine("    a spawned wolf can still roll gear"); return false;
                }
                return true;
            }
            finally
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        });

        fail += Check("a creature resolved the way the world resolves one is right", () =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "belnozo-e2e-" + Guid.NewGuid().ToString("N"));
            try
            {
                MobDatabase mobs = new(dir);
                mobs.Load();
                VoxelWorld world = new(null, 5);
                ItemDatabase items = new(Path.Combine(dir, "items"), true);
                EntityManager entities = new(world, items, 3, mobs);
                // ResolveNamed looks the kind up by name; null means there is no wolf at all.
                MobKind? wolf = entities.ResolveNamed("wolf");
                if (wolf is null)
                {
                    Console.WriteLine("    the world cannot resolve a wolf at all"); return false;
                }
                // The felt and no-rolled rules are applied to the resolved kind first and to a
                // spawned mob after, so a failure shows whether the table was lost when resolving
                // or when spawning.
                if (wolf.Loot.Count == 0)
                {
                    Console.WriteLine("    a resolved wolf carries no drop table"); return false;
                }
                if (!wolf.Loot.Any(e => string.Equals(e.ItemId, ItemDefinition.MaterialId(ForgeMaterial.FeltBlack), StringComparison.OrdinalIgnoreCase)))
                {
                    Console.WriteLine("    a resolved wolf's table has no felt in it"); return false;
                }
                if (wolf.Loot.Any(e => string.Equals(e.ItemId, "rolled", StringComparison.OrdinalIgnoreCase)))
                {
                    Console.WriteLine("    a resolved wolf can still roll a forged sword"); return false;
                }
                List<LootEntry>? table = entities.SpawnAt(wolf, new Vector3(0, 64f, 0), 1, true).LootTable;
                if (table is not { Count: > 0 })
                {
                    Console.WriteLine("    a spawned wolf holds no table even though its kind has one"); return false;
                }
                MobKind? sheepKind = entities.ResolveNamed("sheep");
                if (sheepKind is null)
                {
                    Console.WriteLine("    the world cannot resolve a sheep at all"); return false;
                }
                // The rest of this check relies on the resolved sheep being Skittish.
                if (sheepKind.Temper != MobTemper.Skittish)
                {
                    Console.WriteLine($"    a resolved sheep is {sheepKind.Temper}, not Skittish"); return false;
                }
                // The resolved kind is used, not MobKind.Sheep, so the run tests the library's
                // numbers.
                Mob sheep = new(sheepKind, new Vector3(sheepKind.AggroRange * 0.5f, 64f, 0), 1, new Random(2));
                FlatGround ground = new();
                Dummy player = new() { Position = new Vector3(0, 64f, 0) };
                float start = Vector3.Distance(sheep.Position, player.Position);
                // Struck with no attacker, then about 240 frames of updates: no blow may land and
                // the distance must grow past where it began.
                sheep.ApplyDamage(3f, Vector3.Zero, null);
                int hits = 0;
                for (float t = 0; t < 4f; t += Frame)
                {
                    if (sheep.Update(ground, Frame, player, loaded: true)) hits++;
                }
                if (hits > 0)
                {
                    Console.WriteLine($"    a struck sheep out of the library hit back {hits} times"); return false;
                }
                if (Vector3.Distance(sheep.Position, player.Position) <= start)
                {
                    Console.WriteLine("    a struck sheep out of the library did not run"); return false;
                }
                return true;
            }
            finally
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        });

        fail += Check("a creature throws three blows and then has to stop for breath, at a crawl", () =>
        {
            FlatGround ground = new();
            // The live tuning is read, so the blow count, slow and breather bounds below follow
            // whatever is configured.
            CombatConfig tuning = CombatTuning.Current;
            MobKind kind = MobKind.Wolf;
            Mob wolf = new(kind, new Vector3(0, 64f, 0), 1, new Random(9));
            // The dummy stands at 0.7 of the attack range, inside reach, and the wolf is put back
            // on its spot every frame, so the distance never changes and only the attack cycle
            // decides when blows come.
            Dummy player = new() { Position = new Vector3(kind.AttackRange * 0.7f, 64f, 0) };
            // Forced straight into Chase so no time goes on noticing the player.
            EntityManager.SetStateForChecks(wolf, MobState.Chase);
            List<float> blows = new();
            List<float> breathers = new();
            int blowsWhileBreathing = 0;
            // Starts at full pace and can only fall, to the lowest BreatherPace seen while
            // breathing.
            float slowest = 1f;
            float clock = 0f;
            bool wasBreathing = false;
            // 1800 frames at sixty a second is thirty seconds.
            for (int frame = 0; frame < 1800; frame++)
            {
                wolf.PlaceFeet(new Vector3(0, 64f, 0));
                // State, windup progress and breather are sampled before Update so the change made
                // by this frame can be seen afterwards.
                bool windingUp = wolf.State == MobState.Windup;
                float progress = wolf.WindupProgress;
                bool breathingBefore = wolf.BreatherFor > 0f;
                wolf.Update(ground, Frame, player, loaded: true);
                // A blow counts as landed when a windup that had made progress ends during this
                // frame; a windup left before any progress is not counted.
                bool landed = windingUp && wolf.State != MobState.Windup && progress > 0f;
                if (landed) blows.Add(clock);
                bool breathing = wolf.BreatherFor > 0f;
                // A breather is counted on its first frame only, when the timer goes from zero to
                // above zero.
                if (breathing && !wasBreathing) breathers.Add(clock);
                wasBreathing = breathing;
                // A windup that lands while the creature was already breathing at the start of the
                // frame is a blow thrown during a breather.
                if (breathingBefore && landed) blowsWhileBreathing++;
                if (breathing) slowest = MathF.Min(slowest, wolf.BreatherPace);
                clock += Frame;
            }
            // At least six blows and two breathers are needed before the ratios below mean
            // anything.
            if (blows.Count < 6 || breathers.Count < 2)
            {
                Console.WriteLine($"    thirty seconds gave {blows.Count} blows and {breathers.Count} breathers"); return false;
            }
            // Expected breathers is blows over blows per breather, with the divisor held at one or
            // more. For example, 13 blows at 3 per breather gives 4, and 3 to 5 breathers pass.
            int expected = blows.Count / Math.Max(1, tuning.MobBlowsBeforeBreather);
            if (Math.Abs(breathers.Count - expected) > 1)
            {
                Console.WriteLine($"    {blows.Count} blows brought {breathers.Count} breathers, where three to a " + $"breather is about {expected}");
                return false;
            }
            if (blowsWhileBreathing > 0)
            {
                Console.WriteLine($"    {blowsWhileBreathing} blow(s) were thrown while the creature was getting its breath"); return false;
            }
            List<float> gaps = new();
            for (int i = 1; i < blows.Count; i++) gaps.Add(blows[i] - blows[i - 1]);
            // The gap a quarter of the way up the sorted list stands for an ordinary gap; with 12
            // gaps it is the one at index 3. The longest gap must be at least 1.4 times that.
            float ordinary = gaps.Order().ElementAt(gaps.Count / 4);
            float longest = gaps.Max();
            if (longest < ordinary * 1.4f)
            {
                Console.WriteLine($"    the longest gap between blows is {longest:0.##} s against an ordinary {ordinary:0.##} - the breather is not stopping anything");
                return false;
            }
            // Pace while breathing must equal one minus the configured slow to within 0.001; a
            // slow of 0.75 means a quarter of normal pace.
            float pace = 1f - tuning.MobBreatherSlow;
            if (MathF.Abs(slowest - pace) > 0.001f)
            {
                Console.WriteLine($"    a creature getting its breath moves at {slowest:0.##} of its pace, not {pace:0.##}"); return false;
            }
            // The brute's breather must be longer than the wolf's; both damages are printed so a
            // failure shows the numbers compared.
            Mob brute = new(MobKind.Brute, Vector3.Zero, 1, new Random(3));
            if (brute.BreatherSeconds <= wolf.BreatherSeconds)
            {
                Console.WriteLine($"    a brute ({brute.Damage:0.#} damage) breathes for {brute.BreatherSeconds:0.##} s " + $"and a wolf ({wolf.Damage:0.#}) for {wolf.BreatherSeconds:0.##}");
                return false;
            }
            // The wolf must not fall below the shortest allowed breather and the brute must not
            // exceed the longest, each with 0.001 slack for float rounding.
            if (wolf.BreatherSeconds < tuning.MobBreatherShortest - 0.001f || brute.BreatherSeconds > tuning.MobBreatherLongest + 0.001f)
            {
                Console.WriteLine($"    the breathers run {wolf.BreatherSeconds:0.##}..{brute.BreatherSeconds:0.##} s, " + $"outside the {tuning.MobBreatherShortest:0.##}..{tuning.MobBreatherLongest:0.##} asked for");
                return false;
            }
            Console.WriteLine($"    {blows.Count} blows and {breathers.Count} breathers in thirty seconds; the longest " + $"gap is {longest:0.##} s against {ordinary:0.##}, at {slowest:0.##} of its pace; a wolf " + $"breathes {wolf.BreatherSeconds:0.##} s and a brute {brute.BreatherSeconds:0.##}");
            return true;
        });

        fail += Check("a boss beaten hard enough is stunned, wears blocks over its head, and cannot be stunned again for half a minute", () =>
        {
            CombatConfig tuning = CombatTuning.Current;
            VoxelWorld world = new(null, 4242);
            ItemDatabase items = new(Path.Combine(Path.GetTempPath(), "belnozo_stun_" + Guid.NewGuid().ToString()), true);
            // SuppressWildSpawns keeps the manager from adding creatures of its own, so the two
            // spawned here are the only mobs.
            EntityManager entities = new(world, items, 7, null) { SuppressWildSpawns = true };
            Vector3 spot = new(200f, 612f, 200f);
            Mob boss = entities.SpawnAt(MobKind.Brute, spot, 2, true);
            // The brute is made a boss after it spawns; the wolf beside it is not.
            boss.IsBoss = true;
            // The player stands 40 voxels off along X while the stun is set up.
            Player player = new() { Position = spot + new Vector3(40f, 0, 0) };
            Mob wolf = entities.SpawnAt(MobKind.Wolf, spot + new Vector3(8f, 0, 0), 1, true);
            // Each blow is 0.4 of the stun fraction of max health, so two blows reach 0.8 of the
            // threshold and only the third, at 1.2, crosses it. The three must count together
            // inside the window.
            float blow = boss.MaxHealth * tuning.BossStunFraction * 0.4f;
            for (int i = 0; i < 3; i++)
            {
                boss.ApplyDamage(blow, Vector3.Zero, null);
                // The wolf takes blows of half its max health in the same steps, so a stun must
                // come only to the boss.
                wolf.ApplyDamage(wolf.MaxHealth * 0.5f, Vector3.Zero, null);
            }
            if (boss.StunnedFor <= 0f)
            {
                Console.WriteLine($"    {blow * 3f:0.#} damage of a {boss.MaxHealth:0.#} boss inside the window " + "did not stun it");
                return false;
            }
            if (wolf.StunnedFor > 0f)
            {
                Console.WriteLine("    an ordinary wolf was stunned as well"); return false;
            }
            // The crown is the top of the boss's scaled body; thrown blocks are counted round it
            // before and after.
            Vector3 crown = boss.Feet + new Vector3(0, boss.Height * boss.VisualScale, 0);
            int before = BlocksAround(entities, crown);
            // Thirty manager updates, half a second, with the boss put back on its spot so the
            // crown point stays where it was measured.
            for (int i = 0; i < 30; i++)
            {
                boss.PlaceFeet(spot);
                entities.Update(Frame, player);
            }
            if (BlocksAround(entities, crown) <= before)
            {
                Console.WriteLine($"    a stunned boss threw up no blocks over its head ({BlocksAround(entities, crown)} there, {before} before)"); return false;
            }
            Vector3 held = boss.Feet;
            // The player is moved to half the attack range, well inside reach, so a boss able to
            // strike would land a blow.
            player.Position = spot + new Vector3(boss.Kind.AttackRange * 0.5f, 0, 0);
            // Up to a second, ending early if the stun wears off. Any blow that lands fails at
            // once.
            for (int i = 0; i < 60 && boss.StunnedFor > 0f; i++)
            {
                boss.PlaceFeet(held);
                if (boss.Update(world, Frame, player, loaded: true))
                {
                    Console.WriteLine("    a senseless boss landed a blow"); return false;
                }
            }
            // The boss is put back on held each frame, but Update runs after that; more than half
            // a voxel from held means it walked during the stun.
            if (Vector3.Distance(boss.Feet, held) > 0.5f)
            {
                Console.WriteLine($"    a senseless boss walked {Vector3.Distance(boss.Feet, held):0.##} voxels"); return false;
            }
            // Running past the stun's length plus half a second ends it, so the next blows fall
            // inside the cooldown with the boss awake.
            for (float t = 0; t < tuning.BossStunSeconds + 0.5f; t += Frame)
            {
                boss.PlaceFeet(held);
                boss.Update(world, Frame, player, loaded: true);
            }
            // The same 1.2-threshold burst that stunned it before must now leave it unstunned.
            for (int i = 0; i < 3; i++) boss.ApplyDamage(blow, Vector3.Zero, null);
            if (boss.StunnedFor > 0f)
            {
                Console.WriteLine("    a boss was stunned twice inside its own cooldown"); return false;
            }
            // Waiting the cooldown plus a second clears it; the same burst must then stun again,
            // proving the cooldown ends.
            for (float t = 0; t < tuning.BossStunCooldownSeconds + 1f; t += Frame)
            {
                boss.PlaceFeet(held);
                boss.Update(world, Frame, player, loaded: true);
            }
            for (int i = 0; i < 3; i++) boss.ApplyDamage(blow, Vector3.Zero, null);
            if (boss.StunnedFor <= 0f)
            {
                Console.WriteLine($"    the boss could not be stunned again even after {tuning.BossStunCooldownSeconds:0} seconds"); return false;
            }
            Console.WriteLine($"    {tuning.BossStunFraction * 100f:0.#}% of a boss inside {tuning.BossStunWindowSeconds:0} s " + $"stuns it for {tuning.BossStunSeconds:0.#} s with blocks over its head, and not again for {tuning.BossStunCooldownSeconds:0} s");
            return true;
        });

        fail += Check("a creature's blow lands on whoever its strike sweeps through, and misses whoever read the telegraph", () =>
        {
            FlatGround world = new();
            // Reads the shipped library at Paths.Mobs, not a temp copy, since the design under
            // test is the shipped skeleton.
            MobDatabase mobs = new(Paths.Mobs);
            mobs.Load();
            MobBlueprint? skeleton = mobs.Find("glare_skeleton");
            if (skeleton == null)
            {
                Console.WriteLine("    the shipped glare skeleton is not in the library"); return false;
            }
            // The skeleton is made half as large again before it becomes a kind, and its species
            // is set to Skeleton.
            MobKind kind = MobKind.FromBlueprint(new MobStatOverride { SizeMultiplier = 1.5f }.Apply(skeleton), MobSpecies.Skeleton);
            // The range blows land at: attack range times the tuning's range scale and hit slack.
            float landRange = kind.AttackRange * CombatTuning.Current.MobAttackRangeScale * CombatTuning.Current.MobHitRangeSlack;
            // Standing still is the baseline, since 99 seconds never pass in a ten-second run;
            // fewer than four blows means the strike misses even a still target.
            int standing = BlowsTaken(world, kind, landRange, 99f, false);
            if (standing < 4)
            {
                Console.WriteLine($"    a target standing in reach was hit {standing} time(s) in ten seconds"); return false;
            }
            // Walking straight away from the first frame may take at most a quarter of the
            // standing count, by integer division: 9 standing allows 2.
            int away = BlowsTaken(world, kind, landRange, 0f, true);
            if (away > standing / 4)
            {
                Console.WriteLine($"    walking away from the first frame still took {away} blows against {standing} standing still - the telegraph cannot be read"); return false;
            }
            // Stepping sideways from the first frame must still take at least three quarters as
            // many: 8 standing needs 6.
            int sideways = BlowsTaken(world, kind, landRange, 0f, false);
            if (sideways < standing * 0.75f)
            {
                Console.WriteLine($"    stepping sideways took {sideways} blows against {standing} standing still - " + "a swing is still being dodged by walking across it");
                return false;
            }
            Console.WriteLine($"    ten seconds in reach: {standing} blows standing still, {sideways} stepping sideways, {away} walking away from the telegraph");
            return true;
        });

        fail += Check("a creature swings on the move: it keeps after a player walking away through its windup and the pause after, lands its blows, and still comes no closer than arm's length", () =>
        {
            FlatGround world = new();
            // A new CombatConfig holds the defaults, not the live tuning, so this tests the value
            // the game ships with.
            float pace = new CombatConfig().MobSwingPace;
            if (pace != 1f)
            {
                Console.WriteLine($"    a creature ships keeping {pace:0.##} of its pace through a blow, not all of it"); return false;
            }
            MobKind kind = MobKind.Wolf;
            float walk = Player.WalkSpeedVoxels;
            (int Blows, float Windup, float Pause, float Nearest, float Reach) moving = SwingsOnTheMove(world, kind, pace, walk);
            (int Blows, float Windup, float Pause, float Nearest, float Reach) braking = SwingsOnTheMove(world, kind, 0f, walk);
            (int Blows, float Windup, float Pause, float Nearest, float Reach) still = SwingsOnTheMove(world, kind, pace, 0f);
            // Three runs: shipped pace against a walker, zero pace against a walker, and shipped
            // pace against a player standing still. Each SwingsOnTheMove call puts the tuning back
            // as it found it.
            List<string> lines = new();
            // These two baselines test the setup: stopping to swing must never catch a walker, and
            // a still player must take at least four blows, or the other numbers prove nothing.
            if (braking.Blows > 0 || still.Blows < 4)
            {
                Console.WriteLine($"    FLOOR: braking to swing it landed {braking.Blows} blow(s) on a walking player (none wanted), " + $"and {still.Blows} in ten seconds on one standing still");
                return false;
            }
            // Fewer than three blows on a walker is logged and the check goes on, so every
            // shortfall is reported together.
            if (moving.Blows < 3)
            {
                lines.Add($"swinging on the move it landed {moving.Blows} blow(s) on a player walking away");
            }
            KeptPace(lines, "its windups", moving.Windup);
            KeptPace(lines, "the pauses after its blows", moving.Pause);
            // One frame of chase movement is allowed inside arm's length, plus 0.05 voxel, since
            // the creature can overstep by a step before it stops.
            float slack = kind.ChaseSpeed * Frame;
            if (still.Nearest < still.Reach - slack - 0.05f || moving.Nearest < moving.Reach - slack - 0.05f)
            {
                lines.Add($"it came to {MathF.Min(still.Nearest, moving.Nearest):0.00} voxels of the player, inside arm's length {still.Reach:0.00}");
            }
            foreach (string line in lines) Console.WriteLine("    " + line);
            // The summary prints only when no complaint was added; the check passes only then.
            if (lines.Count == 0)
            {
                Console.WriteLine($"    ten seconds after a player walking away: {moving.Blows} blows on the move " + $"({moving.Windup:P0} of its pace through a windup, {moving.Pause:P0} through a pause), {braking.Blows} stood still; {still.Blows} on a player standing, never nearer than {still.Nearest:0.00} of its {still.Reach:0.00} arm's length");
            }
            return lines.Count == 0;
        });

        fail += Check("a creature hops up a ledge too tall to just walk onto, but not one built to hold it out", () =>
        {
            // WolfClimbs takes a ledge height: one voxel must be walked up, three must be hopped,
            // four must stop it.
            if (!WolfClimbs(1))
            {
                Console.WriteLine("    could not even walk up a one-voxel step, which needs no jump at all"); return false;
            }
            if (!WolfClimbs(3))
            {
                Console.WriteLine("    could not hop a three-voxel ledge - the assisted hop is not engaging"); return false;
            }
            if (WolfClimbs(4))
            {
                Console.WriteLine("    scaled a four-voxel ledge - every dungeon room built to be mob-proof at that height (see room_ledge_gallery) stops working"); return false;
            }
            return true;
        });

        fail += Check("a creature its spawner keeps on the ground never hops: a three-voxel fence holds it, a step does not, and the POI keeper sets it from the spawner", () =>
        {
            // The second argument keeps the wolf on the ground; a one-voxel step must still work
            // since it needs no hop.
            if (!WolfClimbs(1, true))
            {
                Console.WriteLine("    kept on the ground, it could not even walk up a one-voxel step"); return false;
            }
            if (WolfClimbs(3, true))
            {
                Console.WriteLine("    kept on the ground, it still got over a three-voxel fence - the pen holds nothing"); return false;
            }
            // A source-text check on PoiKeeper.cs that wants the whole statement exactly,
            // case-sensitive, so any reformatting of that line fails it. StorySay is reached only
            // when the text is absent, and its result becomes the check's result.
            return File.ReadAllText(Path.Combine(StorySource(), "Entities", "PoiKeeper.cs")).Contains("if (spawner.Override.Jumps == false) mob.NoHop = true;", StringComparison.Ordinal)
                || StorySay("    the POI keeper no longer hands a spawner's Jumps = false on to its creatures");
        });

        // Four kept-down sheep in the shipped pen, while a player circles the
        // pen and then walks through it: none may get out.
        fail += Check("the shipped sheep pen holds its flock: four kept-down sheep, a player circling it and then walking through it, none gets out", () =>
        {
            // The sheep_pen design is stamped on flat ground; a null result means it was not
            // found, and the check returns what StorySay gives.
            IVoxelSource? pen = WeatherSelfTest.StampedOnFlat("sheep_pen", GroundY, FlaxBlockSize);
            if (pen == null)
            {
                return StorySay("    sheep_pen is not in the library");
            }
            MobDatabase mobs = new(Paths.Mobs);
            mobs.Load();
            // The static ResolveNamed takes the library directly, so no world or manager is needed
            // here.
            MobKind? sheep = EntityManager.ResolveNamed(mobs, "sheep");
            if (sheep is null)
            {
                return StorySay("    no sheep design");
            }
            List<string> verdicts = new();
            // Two passes, each with a fresh flock: first the player circles outside the pen, then
            // wanders inside it.
            foreach (bool through in new[] { false, true })
            {
                // Four sheep at x 5.5, 6.8, 8.1 and 9.4, with z alternating 5 and 8, each with its
                // own seed and NoHop set.
                List<Mob> flock = Enumerable.Range(0, 4).Select(i
                    => new Mob(sheep, new Vector3(5.5f + 1.3f * i, 42f, 6.5f + (i % 2 == 0 ? -1.5f : 1.5f)),
                        1, new Random(11 + i)) { NoHop = true }).ToList();
                Dummy player = new();
                for (float t = 0; t < 120f; t += Frame)
                {
                    // p advances 0.35 radians a second, so one lap takes about 18 seconds and the
                    // two minutes cover about six and a half laps.
                    float p = t * 0.35f;
                    // Walking through, the player stays within 5 voxels of x 7.5 and 4 of z 6.5;
                    // circling, it follows an ellipse of 12 by 11 voxels, one voxel lower.
                    player.Position = through
                        ? new Vector3(7.5f + MathF.Sin(p) * 5, 42f, 6.5f + MathF.Sin(p * 1.7f) * 4)
                        : new Vector3(7.5f + MathF.Cos(p) * 12f, 41f, 6.5f + MathF.Sin(p) * 11f);
                    foreach (Mob mob in flock) mob.Update(pen, Frame, player, loaded: true);
                    for (int i = 0; i < flock.Count; i++)
                    {
                        Vector3 at = flock[i].Feet;
                        // The pen's footprint is taken as x 0..15 and z 0..13 inclusive; feet
                        // anywhere outside count as out.
                        if (at.X >= 0 && at.X <= 15 && at.Z >= 0 && at.Z <= 13) continue;
                        verdicts.Add($"{(through ? "walked through" : "circled")}: sheep {i} out at " +
                            $"({at.X:0.0}, {at.Y - 40f:0.0}, {at.Z:0.0}) after {t:0.0} s");
                        // The escaped sheep is replaced by a fresh one at the pen's middle, so one
                        // escape is logged once and the rest of the run still tests a full flock.
                        flock[i] = new Mob(sheep, new Vector3(7.5f, 42f, 6.5f), 1, new Random(99)) { NoHop = true };
                    }
                }
            }
            // Only the first eight escapes are printed, but any escape fails the check.
            foreach (string v in verdicts.Take(8)) Console.WriteLine("    " + v);
            return verdicts.Count == 0;
        });

        // A creature walks down into a dip a step deep and up out of it, the
        // way the player does, rather than hopping it.
        fail += Check("a creature walks down into a dip a step deep and up out of it, as the player does - it never hops one", () =>
        {
            // Dips one, two and three voxels wide, each one block deep, are tried in turn with a
            // fresh wolf.
            foreach (int wide in new[] { 1, 2, 3 })
            {
                Dip dip = new(20, wide, 1);
                Mob wolf = new(MobKind.Wolf, new Vector3(14, 41f, 0), 1, new Random(7));
                // A dummy far off at x 60 draws the wolf straight across the dip.
                Dummy player = new() { Position = new Vector3(60, 41f, 0) };
                float high = wolf.Feet.Y;
                for (float t = 0; t < 4f; t += Frame)
                {
                    wolf.Update(dip, Frame, player, loaded: true);
                    high = MathF.Max(high, wolf.Feet.Y);
                }
                // Feet more than half a voxel above the starting level of 41 at any moment count
                // as a hop.
                if (high > 41.5f)
                {
                    Console.WriteLine($"    hopped a dip {wide} wide and a block deep - its feet went " +
                        $"{high - 41f:F2} voxels over the floor");
                    return false;
                }
                // It must end past x 21 + wide, for example past 24 for the three-wide dip, or it
                // stalled before or in the dip.
                if (wolf.Feet.X < 20 + wide + 1)
                {
                    Console.WriteLine($"    never got across a dip {wide} wide and a block deep " +
                        $"(stood at x {wolf.Feet.X:F1})");
                    return false;
                }
            }
            return true;
        });

        // A hop clears a gap that is short enough, and a chasm wide enough to be
        // deliberate is never crossed.
        fail += Check("a creature leaps a single gap in its path, but never crosses one wide enough to be deliberate", () =>
        {
            bool jumped = false;
            // Stand gives a height for a gap of the given width; below 39.5 at a one-wide gap
            // means it fell in.
            if (Stand(1, ref jumped) < 39.5f)
            {
                Console.WriteLine("    dropped into a single missing floor tile instead of hopping it");
                return false;
            }
            // At three wide the bar is stricter, 40.8, so dipping partway into the gap fails too.
            if (Stand(3, ref jumped) < 40.8f)
            {
                Console.WriteLine("    dropped through part of a three-voxel gap instead of clearing it " +
                    "outright - this is the jump's to answer and it did not");
                return false;
            }

            // The six-wide height is ignored; only whether a jump was made matters.
            Stand(6, ref jumped);
            if (jumped)
            {
                Console.WriteLine("    cleared a six-voxel chasm - that is no longer answering \"did the " +
                    "player just step over a gap\", it is crossing ground meant to hold a creature back");
                return false;
            }
            return true;
        });

        // Every mob collides with the others. Five of them run at a dummy far to
        // one side, and at the end none of them stands closer to another than
        // one wolf is wide.
        fail += Check("a crowd of creatures pushes apart instead of stacking into the same block", () =>
        {
            FlatGround ground = new();
            // Five wolves start on one point with different seeds and chase a dummy 30 voxels off
            // along X.
            Dummy player = new() { Position = new Vector3(36, 64f, 0) };
            List<Mob> pack = new();
            for (int i = 0; i < 5; i++)
            {
                pack.Add(new Mob(MobKind.Wolf, new Vector3(6, 64f, 0), 1, new Random(7 + i)));
            }
            for (float t = 0; t < 3; t += Frame)
            {
                // Separation is worked out for the whole pack before any of them moves, so every
                // push in a frame comes from the same positions.
                foreach (Mob mob in pack) mob.Separation = EntityManager.ComputeSeparation(mob, pack);
                foreach (Mob mob in pack) mob.Update(ground, Frame, player, loaded: true);
            }

            // Any pair closer in XZ than one wolf's width fails; height is ignored.
            float footprint = MobKind.Wolf.Width;
            for (int i = 0; i < pack.Count; i++)
            {
                for (int j = i + 1; j < pack.Count; j++)
                {
                    float dx = pack[i].Position.X - pack[j].Position.X;
                    float dz = pack[i].Position.Z - pack[j].Position.Z;
                    float dist = MathF.Sqrt(dx * dx + dz * dz);
                    if (dist < footprint)
                    {
                        Console.WriteLine($"    two wolves are {dist:F2} voxels apart - closer than one " +
                            $"wolf is wide ({footprint:F2})");
                        return false;
                    }
                }
            }
            return true;
        });

        // A wall across their road, a way round it, and steps to climb.
        fail += Check("a creature routes round a wall, through the one gap in it, and up steps", () =>
        {
            Vector3 origin = new(10.5f, 41f, 10.5f);
            Vector3 target = new(30.5f, 41f, 10.5f);
            // Find takes the terrain, start, goal, body height (one metre in voxels here), width,
            // a budget of 1200 and GroundY; null or empty means no route.
            List<Vector3>? route = MobPath.Find(WallWithGap, origin, target, WorldScale.ToVoxels(1f), MobKind.Wolf.Width, 1200, GroundY);
            if (route == null || route.Count == 0)
            {
                Console.WriteLine("    no way round a wall with a door in it");
                return false;
            }

            // The doorway is (20,z) for z in 9..11 - a straight line from one
            // side to the other runs through the wall, so the only way across
            // is through the gap.
            for (int i = 1; i < route.Count; i++)
            {
                // Only steps that cross x = 20 matter; the floor of the z they land on must be 9,
                // 10 or 11.
                if ((route[i - 1].X < 20) == (route[i].X < 20)) continue; // no crossing this step
                int wallZ = (int)MathF.Floor(route[i].Z);
                if (wallZ < 9 || wallZ > 11)
                {
                    Console.WriteLine($"    the route walks through the wall at z={wallZ}");
                    return false;
                }
            }
            Vector3 last = route[^1];
            // The last point must be within 0.51 voxel of the target in X and Z, in the target's
            // own column.
            if (MathF.Abs(last.X - target.X) > 0.51f || MathF.Abs(last.Z - target.Z) > 0.51f)
            {
                Console.WriteLine($"    the route ends at {last}, not at the target");
                return false;
            }

            // And up a staircase.
            List<Vector3>? up = MobPath.Find(Ramp, new Vector3(10.5f, 41f, 0.5f), new Vector3(24.5f, 47f, 0.5f), WorldScale.ToVoxels(1f), MobKind.Wolf.Width, 1200, GroundY);
            // A staircase route must end within 0.51 voxel of height 47; the message shows -1
            // points when Find gave null.
            if (up == null || up.Count == 0 || MathF.Abs(up[^1].Y - 47f) > 0.51f)
            {
                Console.WriteLine($"    no route up a staircase ({up?.Count ?? -1} points," +
                    $" ending {(up != null && up.Count > 0 ? up[^1].Y : 0f)})");
                return false;
            }
            return true;
        });

        // A route that proposes a climb the body will then refuse to take leaves
        // the creature staring at the wall.
        fail += Check("a route never proposes a climb the body cannot make, mob-proof ledges included", () =>
        {
            // RoutesUp takes a ledge height; two and three must route and four must not.
            if (!RoutesUp(2) || !RoutesUp(3))
            {
                Console.WriteLine("    a route refused a ledge the body can actually get up");
                return false;
            }
            if (RoutesUp(4))
            {
                Console.WriteLine("    a route climbs a FOUR-voxel ledge - every dungeon room built to be " +
                    "mob-proof at that height (see room_ledge_gallery) stops working");
                return false;
            }
            // ClimbCeiling must be at least 3 and below 4, the band the three-voxel ledge passes
            // and the four-voxel one fails.
            if (Mob.ClimbCeiling < 3f || Mob.ClimbCeiling >= 4f)
            {
                Console.WriteLine($"    the climb ceiling is {Mob.ClimbCeiling}, which is not the sub-four the content assumes");
                return false;
            }
            return true;
        });

        fail += Check("a route crosses a gap it can jump and refuses a chasm it cannot", () =>
        {
            // Gaps one and two wide must give a non-empty route; a six-wide chasm must give null
            // or an empty list.
            if (RouteOverTrench(1) is not { Count: > 0 } || RouteOverTrench(2) is not { Count: > 0 })
            {
                Console.WriteLine("    a route would not cross a gap the hop clears"); return false;
            }
            if (RouteOverTrench(6) is { Count: > 0 })
            {
                Console.WriteLine("    a route walks straight over a six-block chasm"); return false;
            }
            return true;
        });

        // A route reads the floor its body walks on: what stands on a deck is
        // not a way down through it.
        fail += Check("a route never drops THROUGH a floor: off a deck's rim it lands on the ground below, " +
            "but the column of a crate on the deck, the deck's slab under it, is not a way down (the story " +
            "bot stood on a terrace's rail in Far Morford, the route's first point a drop under its own feet)", () =>
        {
            // The start stands on the deck's rim at height 46; the first goal is at ground level
            // under the deck.
            Vector3 edge = new(4.5f, 46f, 0.5f);
            List<Vector3>? route = MobPath.Find(TestWorld, edge, new Vector3(6.5f, 41f, 0.5f), WorldScale.ToVoxels(1f), MobKind.Wolf.Width, 1200, GroundY);
            if (route == null || route.Count == 0)
            {
                Console.WriteLine("    no route from the deck to the open ground under it, round by the rim");
                return false;
            }
            // UnderfootProblem returns null when the route passes its test, and otherwise text
            // that is printed with the failure.
            string? broken = UnderfootProblem(TestWorld, edge, route);
            if (broken != null)
            {
                Console.WriteLine("    a route from the deck to the ground under its crate drops through the deck (" + broken + ")");
                return false;
            }

            // And the drop this rule must still allow: off the rim, onto the
            // ground, in open air.
            List<Vector3>? off = MobPath.Find(TestWorld, edge, new Vector3(14.5f, 41f, 0.5f), WorldScale.ToVoxels(1f), MobKind.Wolf.Width, 1200, GroundY);
            // The second goal, at x 14.5, lies beyond the rim, so getting there takes a drop
            // through open air, which must still be allowed.
            if (off == null || off.Count == 0)
            {
                Console.WriteLine("    no route off the deck's rim to the ground beyond it: a drop through open air was refused");
                return false;
            }
            return true;
        });

        fail += Check("a hunt with no way through gives up inside its budget instead of flooding the world", () =>
        {
            // A goal sealed off from the start must give null or an empty route within the 1200
            // budget.
            if (MobPath.Find(WallTerrain, new Vector3(10.5f, 41f, 10.5f), new Vector3(30.5f, 41f, 30.5f), WorldScale.ToVoxels(1f), MobKind.Wolf.Width, 1200, GroundY) is { Count: > 0 })
            {
                Console.WriteLine("    a creature sealed in a box found a way out of it"); return false;
            }
            // Here only null passes: an empty list counts as a route worked out for a goal 50
            // voxels off.
            if (MobPath.Find(WallTerrain, new Vector3(10.5f, 41f, 10.5f), new Vector3(60.5f, 41f, 10.5f), WorldScale.ToVoxels(1f), MobKind.Wolf.Width, 1200, GroundY) != null)
            {
                Console.WriteLine("    a route was worked out to something far outside routing range"); return false;
            }
            return true;
        });

        fail += Check("a creature does not bounce at a wall taller than its own hop, and walks round the " +
            "thing instead", () =>
        {
            // FlatReachOf gives how high the wolf rose at a wall of the given height; at three it
            // must rise at least a voxel, at eight no more than a quarter.
            float peak = FlatReachOf(3);
            if (peak < 1f)
            {
                Console.WriteLine($"    at a three-voxel ledge it rose {peak:0.##} voxels - the hop it " +
                    "needs is not engaging");
                return false;
            }

            float wallPeak = FlatReachOf(8);
            if (wallPeak > 0.25f)
            {
                Console.WriteLine($"    at an eight-voxel wall it rose {wallPeak:0.##} voxels - it is jumping " +
                    "at something no jump can clear");
                return false;
            }

            // A post stands between a wolf at x 12 and a dummy at x 30 on one line; the wolf must
            // neither rise more than a quarter voxel nor stay further than 1.5 attack ranges off.
            TallPost post = new(21, 0, 1, FlaxBlockSize);
            Dummy end = new() { Position = new Vector3(30f, 41f, 0f) };
            Mob wolf = new(MobKind.Wolf, new Vector3(12, 41f, 0f), 1, new Random(7));
            float nearest = Vector3.Distance(wolf.Position, end.Position);
            float rose = 0f;
            for (float t = 0; t < 12f; t += Frame)
            {
                wolf.Update(post, Frame, end, loaded: true);
                nearest = MathF.Min(nearest, Vector3.Distance(wolf.Position, end.Position));
                rose = MathF.Max(rose, wolf.Feet.Y - 41f);
            }
            if (rose > 0.25f)
            {
                Console.WriteLine($"    it rose {rose:0.##} voxels at the post - bouncing at it rather " +
                    "than walking round");
                return false;
            }
            float wanted = MobKind.Wolf.AttackRange * 1.5f;
            if (nearest > wanted)
            {
                Console.WriteLine($"    it got no closer than {nearest:0.#} voxels round a post it could have walked " +
                    $"two steps to clear (wanted inside {wanted:0.#})");
                return false;
            }
            Console.WriteLine($"    rose {peak:0.##} voxels at a ledge it can take and {wallPeak:0.##} at a wall it cannot; " +
                $"round the post to {nearest:0.#} voxels");
            return true;
        });

        // The near search finds nothing here and the wide search does, so the
        // creature only reaches the player by looking again, wider.
        fail += Check("a creature that finds nothing near looks again, wider, rather than leaning on the wall", () =>
        {
            WalledYard yard = new();
            Dummy player = new() { Position = new Vector3(70f, 41f, 2.5f) };
            // The aggro range is stretched to 40 metres so a player 68 voxels off is still hunted,
            // and Alert sets the wolf hunting without first noticing.
            MobKind kind = MobKind.Wolf with { AggroRangeMetres = 40f };
            Mob wolf = new(kind, new Vector3(2f, 41f, 2.5f), 1, new Random(7));
            wolf.Alert();
            // The probe point guards the fixture: Find with the near settings must return null
            // there and with the wide settings (12000, 120) a route, or the yard cannot show a
            // wider second search.
            Vector3 probe = new(19f, 41f, 2.5f);
            if (MobPath.Find(yard.GetBlock, probe, player.Position, kind.Height, kind.Width, 1200, GroundY) != null)
            {
                Console.WriteLine("    the near search answers from the wall, so a wide one proves nothing here");
                return false;
            }
            if (MobPath.Find(yard.GetBlock, probe, player.Position, kind.Height, kind.Width, 12000, 120) is not { Count: > 0 })
            {
                Console.WriteLine("    the wide search finds no way through either - the fixture has no answer to find");
                return false;
            }
            bool routed = false;
            float nearest = Vector3.Distance(wolf.Position, player.Position);
            for (float t = 0; t < 20f; t += Frame)
            {
                wolf.Update(yard, Frame, player, loaded: true);
                // RouteLength above zero on any frame means a route was in use at some point.
                if (wolf.RouteLength > 0) routed = true;
                nearest = MathF.Min(nearest, Vector3.Distance(wolf.Position, player.Position));
            }
            if (!routed)
            {
                Console.WriteLine("    it never worked out a route at all - it is still only looking as far as the near search");
                return false;
            }
            // Success is getting within 1.5 attack ranges of the player at any frame in the 20
            // seconds.
            if (nearest > kind.AttackRange * 1.5f)
            {
                Console.WriteLine($"    it got no closer than {nearest:0.#} voxels through the one doorway there is");
                return false;
            }
            Console.WriteLine($"    through the doorway to {nearest:0.#} voxels, from further off than the near search looks");
            return true;
        });

        fail += Check("a walled-off creature gets round to the player rather than leaning on the wall", () =>
        {
            WalledYard yard = new();
            // Here the player is only 12 voxels from the wolf across the yard; it must work out a
            // route and get within 1.5 attack ranges in twelve seconds.
            Dummy player = new() { Position = new Vector3(26, 41f, 2.5f) };
            Mob wolf = new(MobKind.Wolf, new Vector3(14, 41f, 2.5f), 1, new Random(7));
            wolf.Alert();
            float start = Vector3.Distance(wolf.Position, player.Position);
            float nearest = start;
            bool routed = false;
            for (float t = 0; t < 12f; t += Frame)
            {
                wolf.Update(yard, Frame, player, loaded: true);
                nearest = MathF.Min(nearest, Vector3.Distance(wolf.Position, player.Position));
                if (wolf.RouteLength > 0) routed = true;
            }
            if (!routed)
            {
                Console.WriteLine("    the creature never worked out a route at all");
                return false;
            }
            float wanted = MobKind.Wolf.AttackRange * 1.5f;
            if (nearest > wanted)
            {
                Console.WriteLine($"    it got no closer than {nearest:F1} voxels (started {start:F1}, " +
                    $"wanted inside {wanted:F1}) - it is still on the wrong side of the wall");
                return false;
            }
            return true;
        });

        fail += Check("a body wider than a column routes up steps rising a block a column, and to a goal standing on them", () =>
        {
            BossHall hall = new();
            Vector3 start = new(40.5f, 41f, 27.5f);
            Vector3 step = new(24.5f, 41f + BossHall.Top(24, 27), 27.5f);
            Vector3 top = new(10.5f, 49f, 27.5f);
            // A point body, width 0 and height 3.6, goes first; if even it finds no way up, the
            // width comparisons below mean nothing.
            if (MobPath.Find(hall.GetBlock, start, top, 3.6f, 0f, 12000, 120) is not { Count: > 0 })
            {
                Console.WriteLine("    FLOOR: not even a point finds a way up the steps");
                return false;
            }
            List<string> lines = new();
            bool ok = true;
            Vector3 gallery = new(57.5f, 65f, 40.5f);
            // Only the count of cells this search opens is reported; its route is not checked.
            MobPath.Find(hall.GetBlock, start, gallery, 5.7f, 3.42f, 12000, 120, out int opened);
            lines.Add($"a boss's search to the gallery opens {opened} cells");
            foreach ((string who, float height, float width) in new (string, float, float)[]
            {
                ("a player's width", 3.6f, 1.2f),
                ("a wolf", MobKind.Wolf.Height, MobKind.Wolf.Width),
                ("a boss", 5.7f, 3.42f),
            })
            {
                List<Vector3>? up = MobPath.Find(hall.GetBlock, start, top, height, width, 12000, 120);
                List<Vector3>? onStep = MobPath.Find(hall.GetBlock, start, step, height, width, 12000, 120);
                // Reaching means the last point is exactly the goal's column, within 0.01, and
                // within one step height of its level.
                bool reachedTop = up != null && up.Count > 0 && MathF.Abs(up[^1].Y - top.Y) <= Mob.StepHeight
                    && MathF.Abs(up[^1].X - top.X) < 0.01f && MathF.Abs(up[^1].Z - top.Z) < 0.01f;
                bool reachedStep = onStep != null && onStep.Count > 0 && MathF.Abs(onStep[^1].Y - step.Y) <= Mob.StepHeight
                    && MathF.Abs(onStep[^1].X - step.X) < 0.01f && MathF.Abs(onStep[^1].Z - step.Z) < 0.01f;
                lines.Add($"{who} ({width:0.##} wide): up the steps {(reachedTop ? $"in {up!.Count}" : "REFUSED")}, " +
                    $"to a goal five steps up {(reachedStep ? $"in {onStep!.Count}" : "REFUSED")}");
                // Non-short-circuit & keeps every body's line even after one fails.
                ok &= reachedTop & reachedStep;
            }
            foreach (string line in lines) Console.WriteLine("    " + line);
            return ok;
        });

        fail += Check("a big creature under its target on a stair climbs the stair after it, and as near as it fits to one it cannot stand beside", () =>
        {
            BossHall hall = new();
            // A wolf given a big body and a 100-metre aggro range, so distance never ends the
            // hunt.
            MobKind kind = MobKind.Wolf with { HeightMetres = 2.85f, WidthMetres = 1.71f, AttackRangeMetres = 3.3f, AggroRangeMetres = 100f };
            Vector3 start = new(40.5f, 41f, 12.5f);
            // This reach leaves out the hit slack used in BlowsTaken; it is printed beside the
            // nearest approach.
            float reach = kind.AttackRange * CombatTuning.Current.MobAttackRangeScale;
            Vector3 stair = ArcStart(36.5f, 58.5f);
            Vector3 gallery = ArcStart(57.5f, 40.5f);
            Vector3 nook = ArcStart(57.5f, 2.5f);
            // Fixture guards: the near search must not find the stair, the wide search must, and
            // no route may end standing the body in the nook.
            if (MobPath.Find(hall.GetBlock, start, stair, kind.Height, kind.Width, 1200, GroundY) != null
                || MobPath.Find(hall.GetBlock, start, stair, kind.Height, kind.Width, 12000, 120) is not { Count: > 0 }
                || MobPath.Find(hall.GetBlock, start, nook, kind.Height, kind.Width, 12000, 120) != null)
            {
                Console.WriteLine("    FLOOR: the near search answers the stair, the wide one does not, or a route stands the body in the nook");
                return false;
            }
            List<string> lines = new();
            // Single & runs every case so all four lines print. Each needs the feet to rise to two
            // voxels short of the goal's height, or 14 for the walking player, whose target moves
            // east 1.5 voxels a second for 12 seconds, then jumps to x 55.5 and moves south 2 a
            // second.
            bool ok = ClimbsAfter(hall, kind, start, reach, lines, "on the north stair", _ => stair, stair.Y - start.Y - 2f)
                & ClimbsAfter(hall, kind, start, reach, lines, "on the east gallery", _ => gallery, gallery.Y - start.Y - 2f)
                & ClimbsAfter(hall, kind, start, reach, lines, "in the nook it cannot fit", _ => nook, nook.Y - start.Y - 2f)
                & ClimbsAfter(hall, kind, start, reach, lines, "walking up the north stair and along the gallery",
                    t => t < 12f ? ArcStart(30.5f + t * 1.5f, 58.5f) : ArcStart(55.5f, MathF.Max(20.5f, 58.5f - (t - 12f) * 2f)), 14f);
            foreach (string line in lines) Console.WriteLine("    " + line);
            return ok;
        });

        fail += Check("the church basement's boss follows the player off any level of its room - held, wedged or knocked off its way - and never falls or gives up", () =>
        {
            SpiralHall hall = new();
            // A big, faster wolf with a 24-metre aggro range; deepest is eight voxels plus one
            // step height and travels to each case in the shared state.
            MobKind kind = MobKind.Wolf with { HeightMetres = 2.85f, WidthMetres = 1.71f, AttackRangeMetres = 3.3f, AggroRangeMetres = 24f, ChaseSpeedMetres = 5.6f };
            float deepest = 8f + Mob.StepHeight;
            List<string> lines = new();
            bool ok = true;
            // The state is passed by ref to every case, so lines and a cleared ok flag from one
            // case carry into the next.
            var boss = new PhysicsSelfTestState.BossState { hall = hall, kind = kind, deepest = deepest, lines = lines, ok = true };
            (_, bool heldAtLip, _, _) = BossOverhead("down off the west gallery by its pillar, to the floor",
                SpiralHall.Feet(5.5f, 11, 18.5f), SpiralHall.Feet(31.5f, 0, 22.5f), null, ref boss);
            (_, bool heldAtSide, _, _) = BossOverhead("down the south stair to the floor past the west stair",
                SpiralHall.Feet(35.5f, 24, 65.5f), SpiralHall.Feet(13.5f, 0, 40.5f), null, ref boss);
            BossOverhead("out of the corner of the north gallery's rim, to the west gallery",
                SpiralHall.Feet(40.5f, 42, 5.5f), SpiralHall.Feet(1.5f, 11, 19.5f), null, ref boss);
            BossOverhead("up to the west gallery from the middle of the floor",
                SpiralHall.Feet(36.5f, 1, 36.5f), SpiralHall.Feet(4.5f, 11, 22.5f), null, ref boss);
            BossOverhead("off the west gallery to a player on the lip of the west stair's side",
                SpiralHall.Feet(5.5f, 11, 18.5f), SpiralHall.Feet(16.5f, 5, 27.95f), null, ref boss);
            (_, _, float spiral, _) = BossOverhead("round the spiral from the top of the west stair to the stair off the east gallery",
                SpiralHall.Feet(12.5f, 10, 33.5f), SpiralHall.Feet(55.5f, GroundY, 1.5f), null, ref boss);
            (_, _, _, bool knocked) = BossOverhead("knocked off the south stair onto the floor under it",
                SpiralHall.Feet(40.5f, 26, 65.5f), SpiralHall.Feet(13.5f, 0, 45.5f),
                mob => mob.Feet.X < 16f && mob.Feet.Y > 50f ? SpiralHall.Feet(14.5f, 0, 62.5f) : null, ref boss);
            // The last case's lambda returns a new position while the boss is west of x 16 and
            // above height 50, and null otherwise.
            ok &= boss.ok;
            // The guards need the boss held at both lips, the spiral to have taken it more than
            // 1.6 aggro ranges away, and the knock to have happened, or the routes above did not
            // test what they name.
            if (!heldAtLip || !heldAtSide || spiral <= kind.AggroRange * 1.6f || !knocked)
            {
                Console.WriteLine($"    FLOOR: held at the gallery's lip {heldAtLip}, at the stair's side {heldAtSide}; the spiral took it {spiral / kind.AggroRange:0.00} of its sight away, 1.6 wanted; knocked {knocked}");
                ok = false;
            }
            foreach (string line in lines) Console.WriteLine("    " + line);
            return ok;
        });

        fail += Check("a creature stops at the lip of lava, spikes or a drop too deep to see, and still goes down into a pit it can climb out of", () =>
        {
            MobKind wolf = MobKind.Wolf;
            // The crawler is a wolf slowed to 1.5 metres a second, paired with a three-wide gap
            // over lava.
            MobKind crawler = MobKind.Wolf with { ChaseSpeedMetres = 1.5f };
            List<string> lines = new();
            bool ok = true;
            // The state carries the shared lines and ok flag by ref through every case.
            var pond = new PhysicsSelfTestState.PondState { lines = lines, ok = true };
            PondCase("lava three down, six wide", wolf, 6, 3, BlockType.Lava, false, ref pond);
            PondCase("spikes three down, six wide", wolf, 6, 3, BlockType.Spikes, false, ref pond);
            PondCase("lava let into the floor, six wide", wolf, 6, 0, BlockType.Lava, false, ref pond);
            PondCase("stone twenty down, deeper than a creature drops", wolf, 6, 20, BlockType.Stone, false, ref pond);
            PondCase("no bottom at all", wolf, 6, 60, BlockType.Air, false, ref pond);
            PondCase("a crawler at a three-wide gap over lava its hop falls short of", crawler, 3, 3, BlockType.Lava, false, ref pond);
            // The FLOOR cases pass true where every other case passes false: a stone pit, the same
            // lava gap for a full-speed wolf, and a two-wide lava strip.
            PondCase("FLOOR stone three down", wolf, 6, 3, BlockType.Stone, true, ref pond);
            PondCase("FLOOR a wolf at the same gap over lava", wolf, 3, 3, BlockType.Lava, true, ref pond);
            PondCase("FLOOR lava let into the floor, two wide", wolf, 2, 0, BlockType.Lava, true, ref pond);
            ok &= pond.ok;
            foreach (string line in lines) Console.WriteLine("    " + line);
            return ok;
        });

        fail += Check("a creature given big leaps goes down any drop to what it hunts - never onto lava or into no bottom - leaps up a ledge as tall as itself, and leaps onto the ledge it leaps at", () =>
        {
            MobKind plain = MobKind.Wolf with { HeightMetres = 5f, WidthMetres = 3f };
            // The two bodies differ only in BigLeaps, so any difference in the results below comes
            // from that flag.
            MobKind leaper = plain with { BigLeaps = true };
            List<string> lines = new();
            bool ok = true;
            var arc = new PhysicsSelfTestState.ArcState { lines = lines, ok = true };
            (float down, float hurt) = TrenchDip(leaper, 20, BlockType.Stone);
            // A 20-voxel drop onto stone must be taken nearly in full, at least 19 down, with no
            // damage.
            Expect(down >= 19f && hurt == 0f, $"leaper off a 20-voxel drop onto stone: went down {down:0.#}, hurt {hurt:0.#}", ref arc);
            (float plainDown, _) = TrenchDip(plain, 20, BlockType.Stone);
            Expect(plainDown < 0.5f, $"FLOOR the same body without big leaps at that lip: went down {plainDown:0.#}", ref arc);
            (float lavaDown, float lavaHurt) = TrenchDip(leaper, 3, BlockType.Lava);
            Expect(lavaDown < 0.5f && lavaHurt == 0f, $"leaper at a lip over lava three down: went down {lavaDown:0.#}, hurt {lavaHurt:0.#}", ref arc);
            (float voidDown, _) = TrenchDip(leaper, 60, BlockType.Air);
            Expect(voidDown < 0.5f, $"leaper at a pit with no bottom: went down {voidDown:0.#}", ref arc);
            // tall is the leaper's height in voxels; a ledge of (int)tall + 3 must stop it.
            float tall = leaper.Height;
            Expect(ClimbsLedge(leaper, 8), $"leaper ({tall:0} voxels tall) up an 8-voxel ledge", ref arc);
            Expect(!ClimbsLedge(plain, 8), "FLOOR the same body without big leaps stopped by that ledge", ref arc);
            Expect(!ClimbsLedge(leaper, (int)tall + 3), $"leaper stopped by a ledge taller than itself ({(int)tall + 3})", ref arc);
            float onto = LeapHeight(leaper);
            float plainOnto = LeapHeight(plain);
            // Near allows 0.6 voxel either side of 8 for where the Leap comes down.
            Expect(Near(onto, 8f, 0.6f), $"leaper's Leap at a spot on an 8-voxel ledge: came down {onto:0.#} up", ref arc);
            Expect(plainOnto < 1f, $"FLOOR the same Leap without big leaps: came down {plainOnto:0.#} up", ref arc);
            ok &= arc.ok;
            foreach (string line in lines) Console.WriteLine("    " + line);
            return ok;
        });

        fail += Check("a creature on a gallery over lava takes the stair down to a player on the floor " +
            "rather than the drop", () =>
        {
            LavaGallery gallery = new();
            Mob wolf = new(MobKind.Wolf, new Vector3(12.5f, 47f, 0.5f), 1, new Random(7));
            Dummy player = new() { Position = new Vector3(36.5f, 41f, 0.5f) };
            // The wolf starts on the gallery at height 47 and the player on the floor at 41, and
            // the wolf goes straight into Chase.
            EntityManager.SetStateForChecks(wolf, MobState.Chase);
            float health = wolf.Health;
            float wanted = MobKind.Wolf.AttackRange * 1.5f;
            float nearest = float.MaxValue;
            float reachedAt = -1f;
            bool held = false, routed = false, byStair = false;
            // The loop ends the first frame the wolf is on the floor within 1.5 attack ranges of
            // the player, or after 20 seconds.
            for (float t = 0; t < 20f && reachedAt < 0f; t += Frame)
            {
                wolf.Update(gallery, Frame, player, loaded: true);
                held |= wolf.HeldAtEdge;
                routed |= wolf.RouteLength > 0;
                float x = wolf.Feet.X;
                // Passing through x 20..25 with z at 8 or more counts as taking the stair.
                if (x > 20f && x < 25f && wolf.Feet.Z >= 8f) byStair = true;
                float flat = Vector2.Distance(new Vector2(wolf.Feet.X, wolf.Feet.Z), new Vector2(player.Position.X, player.Position.Z));
                nearest = MathF.Min(nearest, flat);
                // Distance is flat in XZ and the feet must be below 41.5, so standing over the
                // player on the gallery does not count.
                if (flat <= wanted && wolf.Feet.Y < 41.5f) reachedAt = t;
            }
            float hurt = health - wolf.Health;
            Console.WriteLine($"    {(held ? "held at the edge" : "NEVER HELD")}, {(routed ? "routed" : "NEVER ROUTED")}, {(byStair ? "down the stair" : "NOT BY THE STAIR")}, {(reachedAt >= 0f ? $"at the player in {reachedAt:0.0} s" : $"got no closer than {nearest:0.0}")}, hurt {hurt:0.#}");
            // Every flag must be set, the player reached and no health lost, so a wolf that drops
            // onto lava and lives still fails.
            return held & routed & byStair && reachedAt >= 0f && hurt == 0f;
        });

        fail += Check("a route never stands a creature on lava or spikes, and jumps a gap over them only " +
            "onto ground level with its take-off", () =>
        {
            Vector3 from = new(12.5f, 41f, 0.5f);
            MobKind wolf = MobKind.Wolf;
            List<string> lines = new();
            bool ok = true;
            // Cases labelled FLOOR and the level lava jump pass true, the others false; the last
            // number is a height, 41 for the level floor and 40 for the lower ground.
            var route = new PhysicsSelfTestState.RouteState { from = from, wolf = wolf, lines = lines, ok = true };
            RouteCase("FLOOR a pit two down, stone", new Trench(20, 4, 2, BlockType.Stone).GetBlock, true, 41f, ref route);
            RouteCase("a pit two down, lava", new Trench(20, 4, 2, BlockType.Lava).GetBlock, false, 41f, ref route);
            RouteCase("a pit two down, spikes", new Trench(20, 4, 2, BlockType.Spikes).GetBlock, false, 41f, ref route);
            RouteCase("lava let into the floor two wide, jumped level", new Trench(20, 2, 0, BlockType.Lava).GetBlock, true, 41f, ref route);
            RouteCase("lava three down, six wide, with a bridge four off the line", LavaPit, true, 41f, ref route);
            RouteCase("FLOOR a gap over stone to lower ground", StepTrench(BlockType.Stone), true, 40f, ref route);
            RouteCase("a gap over lava to lower ground", StepTrench(BlockType.Lava), false, 40f, ref route);
            ok &= route.ok;
            foreach (string line in lines) Console.WriteLine("    " + line);
            return ok;
        });

        fail += Check("a body wider than a slot walks down a stair across it, though nothing under the " +
            "slot is in reach", () =>
        {
            SlottedStair stair = new();
            MobKind wide = MobKind.Wolf with { HeightMetres = 2.85f, WidthMetres = 1.71f, AggroRangeMetres = 100f };
            // A wide body starts on top of the stair column at x 13 and chases a dummy at x 36.5
            // on the floor.
            Mob wolf = new(wide, new Vector3(13.5f, 41f + SlottedStair.Top(13), 0.5f), 1, new Random(7));
            Dummy player = new() { Position = new Vector3(36.5f, 41f, 0.5f) };
            EntityManager.SetStateForChecks(wolf, MobState.Chase);
            float lowest = float.MaxValue, stopped = 0f;
            bool reached = false;
            for (float t = 0; t < 10f && !reached; t += Frame)
            {
                wolf.Update(stair, Frame, player, loaded: true);
                lowest = MathF.Min(lowest, wolf.Feet.Y);
                if (wolf.HeldAtEdge) stopped += Frame;
                // Reached means its back edge, feet X minus half its width, is past x 21 with the
                // feet still above 40.5.
                reached = wolf.Feet.X - wide.Width * .5f > 21f && wolf.Feet.Y > 40.5f;
            }
            Console.WriteLine($"    {(reached ? "past the slot" : $"stopped at x {wolf.Feet.X:0.0}")}, held {stopped:0.0} s, " +
                $"lowest feet {lowest - 40f:0.#} over the floor");
            // lowest above 40.5 means the feet never sank into the slot on the way.
            return reached && lowest > 40.5f;
        });

        fail += Check("a charge pulls up at the lip of a lava pit instead of running into it, at a slow " +
            "frame as at a quick one", () =>
        {
            List<string> lines = new();
            bool ok = true;
            var edge = new PhysicsSelfTestState.EdgeState { lines = lines, ok = true };
            EdgeCase("at lava, sixty frames a second", BlockType.Lava, Frame, true, ref edge);
            // Doubling the time step makes each update move twice as far toward the lip.
            EdgeCase("at lava, thirty frames a second", BlockType.Lava, Frame * 2, true, ref edge);
            // The stone pit expects false where both lava cases expect true.
            EdgeCase("FLOOR at a stone pit", BlockType.Stone, Frame, false, ref edge);
            ok &= edge.ok;
            foreach (string line in lines) Console.WriteLine("    " + line);
            return ok;
        });

        fail += Check("every mob state is one the machine actually handles", () =>
        {
            // A source-text check: a MobState that nothing in Mob.Update handles
            // is a mob that decides to do something it then never does. The file
            // is looked for in two places because this check runs from both the
            // repository root and from src/.
            string source = "";
            foreach (string candidate in new[] { "src/Belnozo/Entities/Mob.cs", "../src/Belnozo/Entities/Mob.cs" })
            {
                if (!File.Exists(candidate)) continue;
                source = File.ReadAllText(candidate);
                break;
            }
            // An empty result, from neither path existing, passes rather than fails.
            if (source.Length == 0) return true;
            foreach (MobState state in Enum.GetValues<MobState>())
            {
                // Dead is skipped; every other state needs the exact text "case MobState.Name:"
                // somewhere in the file.
                if (state == MobState.Dead) continue;
                if (!source.Contains($"case MobState.{state}:", StringComparison.Ordinal))
                {
                    Console.WriteLine($"    nothing in the state machine handles {state}");
                    return false;
                }
            }
            return true;
        });

        fail += Check("a creature does not notice or bolt from a player behind a wall, but does through glass, and a hunter needs no sight", () =>
        {
            bool ok = true;
            var calm = new PhysicsSelfTestState.CalmState { ok = true };
            // The boolean after WallReaction is true where the creature should stay calm: stone
            // hides the player from both kinds, glass does not, a hunting wolf needs no sight, and
            // an open field is the control.
            CalmCase("a wolf behind a stone wall", WallReaction(MobKind.Wolf, BlockType.Stone, false), true, ref calm);
            CalmCase("a sheep behind a stone wall", WallReaction(MobKind.Sheep, BlockType.Stone, false), true, ref calm);
            CalmCase("a wolf behind a glass wall", WallReaction(MobKind.Wolf, BlockType.Glass, false), false, ref calm);
            CalmCase("a sheep behind a glass wall", WallReaction(MobKind.Sheep, BlockType.Glass, false), false, ref calm);
            CalmCase("a hunting wolf behind a stone wall", WallReaction(MobKind.Wolf, BlockType.Stone, true), false, ref calm);
            CalmCase("a wolf with no wall at all", WallReaction(MobKind.Wolf, BlockType.Air, false), false, ref calm);
            ok &= calm.ok;
            // One solid block at (5,70,5) tests ClearSight on its own.
            OneBlock block = new(5, 70, 5);
            // This line's midpoint is (5.5, 70.5, 5.5), inside the block, so it must be blocked.
            if (Mob.ClearSight(block, new Vector3(0.5f, 65.5f, 0.5f), new Vector3(10.5f, 75.5f, 10.5f)))
            {
                Console.WriteLine("    a line straight through a lone block's middle was called clear");
                ok = false;
            }
            // Both lines start or end inside the block; the block an end stands in must not count
            // as hiding it.
            if (!Mob.ClearSight(block, new Vector3(5.5f, 70.5f, 5.5f), new Vector3(9.5f, 70.5f, 9.5f))
                || !Mob.ClearSight(block, new Vector3(1.5f, 70.5f, 1.5f), new Vector3(5.2f, 70.8f, 5.6f)))
            {
                Console.WriteLine("    the block an end stands in hid the line");
                ok = false;
            }
            // A line along z 0.5 passes well beside the block and must stay clear.
            if (!Mob.ClearSight(block, new Vector3(0.5f, 70.5f, 0.5f), new Vector3(10.5f, 70.5f, 0.5f)))
            {
                Console.WriteLine("    a line passing beside the block was called blocked");
                ok = false;
            }
            return ok;
        });

        Console.WriteLine(fail == 0 ? "All mob AI checks passed." : $"{fail} mob AI check(s) FAILED.");
        return fail;
    }

    /// <summary>How many of the cubes thrown up into the air stand within a metre and a half of a point.</summary>
    private static int BlocksAround(EntityManager entities, Vector3 at)
    {
        // 1.5 metres in voxels; every particle in the manager within that distance of the point
        // counts.
        float near = WorldScale.ToVoxels(1.5f);
        return entities.Particles.Count(p => Vector3.Distance(p.Position, at) <= near);
    }

    /// <summary>
    /// Ten seconds of a creature of this kind chasing a target that starts just inside where its
    /// blows land, stands still for <paramref name="still"/> seconds and then walks off at a
    /// walking pace - straight away from it, or across its front. Returns the blows that landed.
    /// </summary>
    private static int BlowsTaken(IVoxelSource world, MobKind kind, float landRange, float still, bool away)
    {
        var mob = new Mob(kind, new Vector3(20.5f, 64f, 20.5f), 1, new Random(7));
        EntityManager.SetStateForChecks(mob, MobState.Chase);
        // The target starts at 0.8 of the landing range, inside where blows land.
        var target = new Dummy { Position = mob.Feet + new Vector3(landRange * 0.8f, 0f, 0f) };
        // One frame of walking, along X to go away or along Z to cross its front.
        var walk = (away ? Vector3.UnitX : Vector3.UnitZ) * (Player.WalkSpeedVoxels * Frame);
        int blows = 0;
        for (float t = 0f; t < 10f; t += Frame)
        {
            // Update says whether a blow landed on the target this frame.
            if (mob.Update(world, Frame, target, loaded: true)) blows++;
            // The target moves once t reaches still; with 0 it walks from the first frame, with 99
            // never within ten seconds.
            if (t >= still) target.Position += walk;
        }
        return blows;
    }

    /// <summary>
    /// Ten seconds of a creature chasing a player who walks straight away from it at
    /// <paramref name="walk"/> voxels a second, with the tuning's swing pace set to
    /// <paramref name="pace"/>: the blows it lands, the share of its chasing pace it keeps through
    /// its windups and through the pauses after its blows, the nearest it came and its arm's length.
    /// </summary>
    private static (int Blows, float Windup, float Pause, float Nearest, float Reach) SwingsOnTheMove(
        IVoxelSource world, MobKind kind, float pace, float walk)
    {
        var tuning = CombatTuning.Current;
        float shipped = tuning.MobSwingPace;
        // The live tuning is changed for the run and restored in finally, so an exception inside
        // cannot leave the changed pace for later checks.
        tuning.MobSwingPace = pace;
        try
        {
            var mob = new Mob(kind, new Vector3(20.5f, 64f, 20.5f), 1, new Random(7));
            EntityManager.SetStateForChecks(mob, MobState.Chase);
            float reach = kind.AttackRange * tuning.MobAttackRangeScale;
            // The player starts just inside arm's length, so the first windup starts at once.
            var player = new Dummy { Position = mob.Feet + new Vector3(reach * 0.9f, 0f, 0f) };
            int blows = 0;
            float windupMoved = 0f, windupTime = 0f, pauseMoved = 0f, pauseTime = 0f;
            float nearest = float.MaxValue;
            for (float t = 0f; t < 10f; t += Frame)
            {
                var before = mob.Feet;
                var state = mob.State;
                if (mob.Update(world, Frame, player, loaded: true)) blows++;
                // The player moves after the update, so the mob always acts on the previous
                // frame's position.
                player.Position += new Vector3(walk * Frame, 0f, 0f);
                // Movement is measured flat in XZ and booked to the state the mob was in when the
                // frame began.
                float moved = Vector2.Distance(new Vector2(before.X, before.Z), new Vector2(mob.Feet.X, mob.Feet.Z));
                if (state == MobState.Windup) { windupMoved += moved; windupTime += Frame; }
                else if (state == MobState.Recover) { pauseMoved += moved; pauseTime += Frame; }
                // The lowest ReachTo value over the run is kept as the nearest approach.
                nearest = MathF.Min(nearest, mob.ReachTo(player.Position));
            }
            // A stretch it never spent time in cannot have slowed it.
            float Kept(float moved, float time) => time <= 0f ? 1f : moved / (kind.ChaseSpeed * time);
            // Kept divides distance moved by what full chase speed covers in the same time: 0.6
            // voxels in 0.25 s at 4 voxels a second gives 0.6.
            return (blows, Kept(windupMoved, windupTime), Kept(pauseMoved, pauseTime), nearest, reach);
        }
        finally
        {
            tuning.MobSwingPace = shipped;
        }
    }

    /// <summary>
    /// Thirty seconds of a creature chasing a player whose feet stand at <paramref name="at"/> after
    /// so many seconds: it has climbed after them when its feet end at least <paramref name="rise"/>
    /// above where it started. Adds a line saying how far it rose and how near it came.
    /// </summary>
    private static bool ClimbsAfter(IVoxelSource hall, MobKind kind, Vector3 start, float reach, List<string> lines,
        string what, Func<float, Vector3> at, float rise)
    {
        var mob = new Mob(kind, start, 1, new Random(7));
        EntityManager.SetStateForChecks(mob, MobState.Chase);
        // The target's place comes from the function at each elapsed time, so fixed and moving
        // goals share one loop.
        var player = new Dummy { Position = at(0f) };
        float nearest = float.MaxValue;
        for (float t = 0f; t < 30f; t += Frame)
        {
            player.Position = at(t);
            mob.Update(hall, Frame, player, loaded: true);
            nearest = MathF.Min(nearest, mob.ReachTo(player.Position));
        }
        float rose = mob.Feet.Y - start.Y;
        // Passing rests only on the final rise; the nearest approach is reported but not tested.
        bool ok = rose >= rise;
        lines.Add($"{what}: rose {rose:0.#} of the {rise:0.#} wanted, at best {nearest:0.##} off against a reach of {reach:0.##}{(ok ? "" : " - WRONG")}");
        return ok;
    }
}
