/*
 * Checks the experience paid for the story's fights and returns how many checks failed. Each check
 * is a lambda passed to Check, which prints pass or FAIL and counts a thrown exception as a
 * failure. Say prints a reason and returns false, so `condition || Say(...)` fails with a message.
 * The checks share the loaded mob designs, the POI library and one point, `at`, where every fight
 * is priced. They compare FightXp's table with creatures built as the game builds them, compare
 * FightXp.Pay with banking kills one by one, test the allowance on Player and through
 * EntityManager, and finally pin lines in source files read from disk.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>The experience the story's fights are worth (<see cref="FightXp"/>): the server
/// pays the six steps that END a scripted fight (the pack, the skeleton, the road's ambush,
/// the raid, the camp's clearing and the chief it closes with); the game's copy of the
/// captain earns what those fights are worth - no more.</summary>
public static class FightXpSelfTest
{
    /// <summary>
    /// Every check runs even when an earlier one fails; a return of 0 means all passed.
    /// </summary>
    public static int Run()
    {
        // Only the last check reads sources through this root.
        string root = SourceRoot();
        // One loaded design set serves every check; where a design is missing, some checks fall
        // back to a built-in MobKind and others count it as a failure.
        MobDatabase mobs = new(Paths.Mobs); mobs.Load();
        PoiDatabase pois = PoiPlacementSource.Pois;
        // The single point every fight is priced at; its X and Z, cast to int, pick the ring
        // scales and tier through WorldRings.
        var at = new Vector3(120f, 100f, -80f);
        // The six fight objective ids; the ring check also uses their positions here to index the
        // before and after arrays.
        string[] fights =
        [
            "kill_the_pack", "defeat_the_skeleton", "survive_the_ambush",
            "survive_the_raid", "clear_the_bandit_camp", "defeat_the_gunslinger",
        ];
        // Each Check adds 0 on pass and 1 on failure.
        int failed = 0;
        failed += Check("the fights the server pays for are the six steps that END a scripted fight"
            + " - the pack, the skeleton, the road's ambush, the raid, the camp and the chief -"
            + " each a step of its own quest, remembered paid under a mark of its own that fits"
            + " the wire; the fights the leave rule knows are among them; nothing else is a fight",
            () =>
        {
            // Sorting both sides makes this an order-free comparison; a missing, extra or doubled
            // id still fails.
            if (!fights.OrderBy(x => x).SequenceEqual(FightXp.Objectives.OrderBy(x => x)))
                return Say("    the fights are not the six");
            foreach (string fight in fights)
            {
                // The quest found by QuestOf must exist and list the fight as one of its
                // objectives.
                Quest? card = Quests.Find(FightXp.QuestOf(fight));
                if (!FightXp.Is(fight) || card is null
                    || !card.Objectives.Any(o => o.Id == fight))
                    return Say($"    {fight} is not a step of '{FightXp.QuestOf(fight)}'");
                // The paid mark is the step id plus "#xp", so "kill_the_pack" is remembered paid
                // as "kill_the_pack#xp", a key apart from the step's own.
                if (FightXp.MarkOf(fight) != fight + "#xp"
                    || FightXp.MarkOf(fight) == fight)
                    return Say("    " + fight + "'s mark is its own step's");
                // The key the keeper builds from the quest id and the mark may be at most 48
                // characters long.
                if (QuestKeeper.StepKey(card.Id, FightXp.MarkOf(fight)).Length > 48)
                    return Say($"    {fight}'s mark does not fit the wire's {48}");
            }
            // Only one direction is required: every fight the leave rule names must be paid here,
            // but not every paid fight must be in the leave rule.
            foreach (string fight in FightPoints.FightObjectives)
                if (!FightXp.Is(fight)) return Say("    the leave rule's fight " + fight + " is not paid here");
            // Negative cases: null, empty and three non-fight steps are not fights, a non-fight
            // has no foes, and paying one to a new Player returns 0.
            if (FightXp.Is(null) || FightXp.Is("") || FightXp.Is("sleep_in_the_big_bed")
                || FightXp.Is("loot_the_chest") || FightXp.Is("harvest_the_old_mills_flax")
                || FightXp.Foes("sleep_in_the_big_bed", at, pois, mobs).Count != 0
                || FightXp.Pay(new Player(), "sleep_in_the_big_bed", at, pois, mobs) != 0)
                return Say("    a step that is no fight is one, or pays");
            return true;
        });
        failed += Check("the rosters ARE what the game's creatures are worth: the pack's three"
            + " wolves and the skeleton at the ring's trim, the camp's twenty bandits and the chief"
            + " at the local tier, the road's field and the raid's at the field's own mix and weak"
            + " measure - made as the game makes them, their rewards summed, are the table's"
            + " (Mob.RewardFor is the one formula)", () =>
        {
            // The ring scales and the tier are read at `at` once, before any creature is built.
            var ring = WorldRings.MobScalesAt((int)at.X, (int)at.Z);
            int tier = WorldRings.TierAt((int)at.X, (int)at.Z);
            // Seeded, so any randomness in building the creatures repeats from run to run; the
            // same generator is shared by every creature in this check.
            Random rng = new(11);
            MobBlueprint? wolfDesign = mobs.Find("wolf");
            // With no "wolf" design, the built-in MobKind.Wolf is used.
            var wolfKind = wolfDesign is null ? MobKind.Wolf : MobKind.FromBlueprint(wolfDesign);
            // Three wolves at level 1 with the pack's ring-derived scales; their summed rewards
            // are the pack's worth.
            int wolfWorth = Enumerable.Range(0, 3).Sum(_ => new Mob(wolfKind, at, 1, rng, WolfPack.Scales(ring)).ExperienceReward);
            // A worth of zero fails too, so that an empty table can't match an empty roster.
            if (wolfWorth != Kill("kill_the_pack") || wolfWorth == 0)
                return Say($"    the pack is worth {wolfWorth}, the table's {Kill("kill_the_pack")}");
            MobBlueprint? skeletonDesign = mobs.Find("skeleton");
            var skeletonKind = skeletonDesign is null ? MobKind.Skeleton : MobKind.FromBlueprint(skeletonDesign);
            int skeletonWorth = new Mob(skeletonKind, at, 1, rng, SkeletonFight.Scales(ring)).ExperienceReward;
            if (skeletonWorth != Kill("defeat_the_skeleton") || skeletonWorth == 0)
                return Say($"    the skeleton is worth {skeletonWorth}, the table's {Kill("defeat_the_skeleton")}");
            // FieldWorth returns -1 when a design is missing; 64 bandits price the ambush and 320
            // the raid.
            int ambushWorth = FieldWorth(64); int raidWorth = FieldWorth(320);
            if (ambushWorth < 0 || ambushWorth != Kill("survive_the_ambush") || ambushWorth == 0)
                return Say($"    the ambush's field is worth {ambushWorth}, the table's {Kill("survive_the_ambush")}");
            if (raidWorth != Kill("survive_the_raid") || raidWorth == 0)
                return Say($"    the raid's field is worth {raidWorth}, the table's {Kill("survive_the_raid")}");
            PoiBlueprint? camp = pois.Find("poi_blackstake_hold");
            if (camp is null) return Say("    the library has no Blackstake Hold");
            // Each spawner builds between one and eight bandits (a Count of 0 builds one, a Count
            // of 12 builds eight) at the local tier with no ring scales; a missing design adds 0.
            int tentWorth = camp.Spawners.Sum(s =>
            {
                MobBlueprint? card = mobs.Find(s.Mob);
                if (card is null) return 0;
                MobKind kind = MobKind.FromBlueprint(s.Override.Apply(card));
                return Enumerable.Range(0, Math.Clamp(s.Count, 1, 8))
                    .Sum(_ => new Mob(kind, at, tier, rng).ExperienceReward);
            });
            if (tentWorth != Kill("clear_the_bandit_camp") || tentWorth == 0)
                return Say($"    the camp's packs are worth {tentWorth}, the table's {Kill("clear_the_bandit_camp")}");
            // The chief is priced like the camp, with the boss card's override applied to its
            // design at the local tier; unlike the other fights, a chief worth of zero is not
            // itself a failure.
            int chiefWorth = camp.Bosses.Sum(b =>
            {
                MobBlueprint? card = mobs.Find(b.Card.Mob);
                return card is null ? 0 : new Mob(MobKind.FromBlueprint(b.Card.Override.Apply(card)), at,
                    tier, rng).ExperienceReward;
            });
            if (chiefWorth != Kill("defeat_the_gunslinger"))
                return Say($"    the chief is worth {chiefWorth}, the table's {Kill("defeat_the_gunslinger")}");
            // One in four of each field is a blacksmith_2 (Ambush.ArrivalDesign).
            int roundBrutes = Enumerable.Range(0, 64)
                .Count(n => Ambush.ArrivalDesign(n) == "blacksmith_2");
            int raidBrutes = Enumerable.Range(0, 320)
                .Count(n => Ambush.ArrivalDesign(n) == "blacksmith_2");
            // One in four of 64 is 16 and one in four of 320 is 80; the mix is counted again here
            // apart from the worth.
            return roundBrutes == 16 && raidBrutes == 80
                || Say($"    the fields' mix is not the table's: {roundBrutes} brutes of the"
                    + $" ambush's {16}, {raidBrutes} of the raid's {80}");

            // Builds bandits 0 to bandits-1 with the design ArrivalDesign gives each index, at
            // level 1, scaled by Ambush.ScalesFor from the design's health and damage, and sums
            // their rewards.
            int FieldWorth(int bandits)
            {
                int full = 0;
                // The mix is Ambush.ArrivalDesign's.
                for (int n = 0; n < bandits; n++)
                {
                    string design = Ambush.ArrivalDesign(n);
                    MobBlueprint? card = mobs.Find(design);
                    // The first missing design ends the sum with -1, which the caller reports.
                    if (card is null) return -1;
                    full += new Mob(MobKind.FromBlueprint(card), at, 1, rng,
                        Ambush.ScalesFor(design, card.HealthPoints, card.DamagePoints)).ExperienceReward;
                }
                return full;
            }

            // The table's worth of a fight is the sum of the Reward of each kill FightXp.Kills
            // lists at `at`.
            int Kill(string fight) => FightXp.Kills(fight, at, pois, mobs).Sum(k => k.Reward);
        });

        failed += Check("paying a fight is banking its kills one by one through Player.BankKill,"
            + " the door a kill's experience goes in by: the captain paid ends at the level and"
            + " experience (and the attribute points) of one who banked every kill himself"
            + " - from a new captain, from one at the top of a level, and across a tier"
            + " (level 10 to 11) - and the sum banked is what the table says", () =>
        {
            // Four starting points per fight: a new captain, one deep into level 1, one at level
            // 2, and one at level 10 so the pay may carry him into level 11.
            foreach (string fight in fights)
                foreach ((int level, int experience) in (IEnumerable<(int, int)>)
                    [(1, 0), (1, 499), (2, 600), (10, 4500)])
                {
                    // Two identical captains: one is paid in a lump by FightXp.Pay, the other
                    // banks each listed (reward, tier) through BankKill. Level, experience,
                    // unspent attribute points and the totals must all agree.
                    Player paid = At(level, experience);
                    Player banked = At(level, experience);
                    int worth = FightXp.Pay(paid, fight, at, pois, mobs);
                    int got = 0;
                    foreach ((int reward, int tier) in FightXp.Kills(fight, at, pois, mobs))
                        got += banked.BankKill(reward, tier);
                    if (paid.Level != banked.Level || paid.Experience != banked.Experience
                        || paid.Attributes.Unspent != banked.Attributes.Unspent || worth != got)
                        return Say($"    {fight} from level {level} / {experience}:"
                            + $" paid level {paid.Level} / {paid.Experience} (+{worth}),"
                            + $" banked one by one level {banked.Level} / {banked.Experience}"
                            + $" (+{got})");
                }
            return true;
        });

        failed += Check("the allowance IS the pay: for every fight, from a new captain and from"
            + " one far on, the experience a game's copy of the captain may bank"
            + " (FightXp.Allowance) is the experience the server's pay banks on an identical"
            + " captain - a roster fight is never cut by it", () =>
        {
            // Each captain is built anew by At, so the allowance is never read from a captain that
            // Pay has already changed.
            foreach (string fight in fights)
                foreach ((int level, int experience) in (IEnumerable<(int, int)>)
                    [(1, 0), (2, 600), (10, 4500)])
                {
                    int allowance = FightXp.Allowance(At(level, experience), fight, at, pois, mobs);
                    int worth = FightXp.Pay(At(level, experience), fight, at, pois, mobs);
                    // The second clause also fails an allowance of zero for a fight that has at
                    // least one foe with a positive reward.
                    if (allowance != worth
                        || allowance == 0 && FightXp.Foes(fight, at, pois, mobs).Any(f => f.Reward > 0))
                        return Say($"    {fight} from level {level} / {experience}: the allowance"
                            + $" is {allowance}, the pay {worth}");
                }
            return true;
        });

        failed += Check("a captain with an ALLOWANCE (Player.KillXpLeft) banks no more than it:"
            + " a kill is banked in full while the allowance holds, only what is left of it when"
            + " it is the last, nothing when it is spent - and the allowance is spent as it goes;"
            + " a captain with NONE (single-player, the shared world: the default) banks every"
            + " kill in full", () =>
        {
            // A null KillXpLeft means no limit; three kills of 14 must bank 42 and leave it null.
            Player free = new();
            if (free.KillXpLeft is not null) return Say("    a new captain carries an allowance");
            int a = free.BankKill(14, 1), b = free.BankKill(14, 1), c = free.BankKill(14, 1);
            if (a != 14 || b != 14 || c != 14 || free.Experience != 42 || free.KillXpLeft is not null)
                return Say($"    with no allowance the kills banked {a}, {b}, {c}"
                    + $" (experience {free.Experience})");
            // With 20 left: the first kill banks 14 (6 left), the second is cut to 6 (0 left), the
            // third banks 0, so the experience is 20.
            Player paid = new() { KillXpLeft = 20 };
            int x = paid.BankKill(14, 1), y = paid.BankKill(14, 1), z = paid.BankKill(14, 1);
            if (x != 14 || y != 6 || z != 0 || paid.Experience != 20 || paid.KillXpLeft != 0)
                return Say($"    with 20 left the kills banked {x}, {y}, {z}"
                    + $" (experience {paid.Experience}, left {paid.KillXpLeft})");
            Player spent = new() { KillXpLeft = 0 };
            if (spent.BankKill(500, 1) != 0 || spent.Experience != 0)
                return Say("    a spent allowance banked a kill");
            // A negative allowance is treated as spent: nothing is banked and the allowance stays
            // at or below zero.
            Player negative = new() { KillXpLeft = -5 };
            if (negative.BankKill(14, 1) != 0 || negative.Experience != 0
                || negative.KillXpLeft is not <= 0)
                return Say("    a negative allowance paid");
            return true;
        });

        // The game's own kill, through the real EntityManager: a captain whose allowance is the
        // pack's bank is paid for three wolves and told over each; killed past it they bank
        // nothing and say nothing; a captain with no allowance is paid and told as ever.
        failed += Check("the game's own kill, through the real EntityManager: three wolves of the"
            + " pack killed by a captain whose allowance is the pack's bank exactly what the"
            + " server pays (the allowance spent to the point), and say '+N XP' over each;" +
            " killed past it they bank nothing and say NOTHING (no '+0 XP'); a captain with no"
            + " allowance is paid and told as ever", () =>
        {
            // A fresh world and an item database in a temp folder with a unique name, so the check
            // builds on no saved state.
            VoxelWorld container = new(null, 4242);
            var scrolls = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_fightxp_"
                + Guid.NewGuid()), true);
            // Wild spawns are suppressed so that the texts counted below are meant to come only
            // from the wolves this check adds.
            var entities = new EntityManager(container, scrolls, 7) { SuppressWildSpawns = true };
            var ring = WorldRings.MobScalesAt((int)at.X, (int)at.Z);
            MobBlueprint? wolfCard = mobs.Find("wolf");
            var kind = wolfCard is not null ? MobKind.FromBlueprint(wolfCard) : MobKind.Wolf;
            // Each wolf gets its own generator seeded 3, so every wolf is built alike, at level 1
            // with the pack's ring scales.
            Mob Wolf() => new(kind, at, 1, new Random(3), WolfPack.Scales(ring));
            void Kill(Player player, Mob wolf)
            {
                // Damage one point past full health makes sure the blow kills, credited to the
                // player; one 1/60 s Update then handles the death and the banking.
                entities.AddMobForChecks(wolf); wolf.ApplyDamage(wolf.Health + 1f, Vector3.Zero, player);
                entities.Update(1f / 60f, player);
            }
            // Counts the texts holding "XP" so far; the count grows across every kill on this
            // manager, so later checks compare differences.
            int Texts() => entities.Texts.Count(t => t.Text.Contains("XP", StringComparison.Ordinal));

            Player online = new() { Position = at };
            // The allowance is the pack's full worth, so three kills should spend it to exactly 0
            // and bank what the server pays a new captain.
            online.KillXpLeft = FightXp.Allowance(online, "kill_the_pack", at, pois, mobs);
            for (int i = 0; i < 3; i++) Kill(online, Wolf());
            Player serverPay = At(1, 0);
            int pack = FightXp.Pay(serverPay, "kill_the_pack", at, pois, mobs);
            if (online.Experience != pack || online.Level != serverPay.Level
                || online.KillXpLeft != 0 || Texts() != 3)
                return Say($"    the pack killed in play banked {online.Experience} (left"
                    + $" {online.KillXpLeft}, {Texts()} said), the server's pay is {pack}");
            int said = Texts();
            // A fourth kill must bank nothing and add no text.
            Kill(online, Wolf()); // spent - no more experience, and quiet
            if (online.Experience != pack || Texts() != said)
                return Say($"    a kill past the allowance banked {online.Experience - pack} or"
                    + $" said something ({Texts() - said} texts)");
            // A captain with no allowance must bank something and add exactly one text.
            Player single = new() { Position = at };
            int singleSaid = Texts();
            Kill(single, Wolf());
            return single.Experience > 0 && Texts() == singleSaid + 1
                || Say($"    a captain with no allowance banked {single.Experience},"
                    + $" {Texts() - singleSaid} texts");
        });

        // The ring's experience trim is on the creatures the rings own: with the trim at two
        // the pack's wolves, the skeleton, the camp's bandits and the chief are worth more, and
        // the two fields are worth what they were.
        failed += Check("the ring's experience trim is on the creatures the rings own - the"
            + " pack's wolves, the skeleton, the camp's bandits, the chief - and NOT on the two"
            + " fields (the weak measure: no ring's share on top): with the home ring's trim at"
            + " two, those four fights are worth exactly what the game's creatures of that ring"
            + " are worth, and the road's field and the raid's are what they were", () =>
        {
            // The worth of every fight under the current ring book, taken before the trim is
            // doubled.
            int[] before = fights.Select(Solo).ToArray();
            string dir = Path.Combine(Path.GetTempPath(), "belnozo_fightxp_rings_"
                + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(dir);
                RingDatabase rings = new(Path.Combine(dir, "rings.json"));
                // The book loaded from a new path in an empty folder gets every ring's experience
                // trim set to 2, and WorldRings adopts it.
                foreach (RingSpec ring in rings.Book.Rings) ring.MobXpScale = 2f;
                WorldRings.Adopt(rings);
                var trim = WorldRings.MobScalesAt((int)at.X, (int)at.Z);
                int tier = WorldRings.TierAt((int)at.X, (int)at.Z);
                Random rng = new(5);
                // If the trim at `at` doesn't read 2, the book wasn't adopted and the comparisons
                // below would mean nothing.
                if (trim.Xp != 2f) return Say("    the book's trim did not take (" + trim.Xp + ")");
                int wolfPack = Enumerable.Range(0, 3).Sum(_ => new Mob(KindOf("wolf"),
                    at, 1, rng, WolfPack.Scales(trim)).ExperienceReward);
                int skeleton = new Mob(KindOf("skeleton"), at, 1, rng,
                    SkeletonFight.Scales(trim)).ExperienceReward;
                // The `!` here assumes the camp and designs exist; a null then throws, which Check
                // reports as a failure.
                PoiBlueprint camp = pois.Find("poi_blackstake_hold")!;
                int tents = camp.Spawners.Sum(s => Enumerable.Range(0, Math.Clamp(s.Count, 1, 8))
                    .Sum(_ => new Mob(MobKind.FromBlueprint(s.Override.Apply(mobs.Find(s.Mob)!)),
                        at, tier, rng).ExperienceReward));
                int chief = camp.Bosses.Sum(b => new Mob(MobKind.FromBlueprint(
                        b.Card.Override.Apply(mobs.Find(b.Card.Mob)!)), at, tier, rng)
                    .ExperienceReward);
                if (wolfPack != Solo("kill_the_pack") || skeleton != Solo("defeat_the_skeleton")
                    || tents != Solo("clear_the_bandit_camp") || chief != Solo("defeat_the_gunslinger"))
                    return Say($"    with the trim at two the game's creatures are worth"
                        + $" {wolfPack}/{skeleton}/{tents}/{chief}, the table's"
                        + $" {Solo("kill_the_pack")}/{Solo("defeat_the_skeleton")}/{Solo("clear_the_bandit_camp")}"
                        + $"/{Solo("defeat_the_gunslinger")}");
                int[] after = fights.Select(Solo).ToArray();
                // Positions of the four ring-owned fights, which must rise, and of the two fields,
                // which must stay as they were.
                int[] scaledFights = [Array.IndexOf(fights, "kill_the_pack"),
                    Array.IndexOf(fights, "defeat_the_skeleton"),
                    Array.IndexOf(fights, "clear_the_bandit_camp"),
                    Array.IndexOf(fights, "defeat_the_gunslinger")];
                int[] unscaled = [Array.IndexOf(fights, "survive_the_ambush"),
                    Array.IndexOf(fights, "survive_the_raid")];
                return scaledFights.All(i => after[i] > before[i])
                    && unscaled.All(i => after[i] == before[i])
                    || Say("    the trim moved the fights " + string.Join(",", before) + " -> "
                        + string.Join(",", after));
            }
            finally
            {
                // Runs even when the check returns early or throws, so the doubled trim does not
                // outlive this check; a folder that can't be deleted is ignored.
                WorldRings.Reset();
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }

            // Same sum as Kill in the roster check, recomputed after each change of the book.
            int Solo(string fight) => FightXp.Kills(fight, at, pois, mobs).Sum(k => k.Reward);

            MobKind KindOf(string design) => MobKind.FromBlueprint(mobs.Find(design)!);
        });

        failed += Check("the allowance is decided by the table: none single-player or in the"
            + " shared world; in an online scene the worth of the fight the objective on (or held"
            + " back) is - and none of it once the server has paid it, nor for a step that is no"
            + " fight; a scene with no fight to pay carries an allowance of nothing", () =>
        {
            string pack = "kill_the_pack";
            string ambush = "survive_the_ambush";
            // The first two arguments are online and in a story scene, as the pinned call below
            // passes them. Null means no allowance; a fight id means an allowance of that fight's
            // worth; "" means an allowance of nothing. Only online in a scene gives anything but
            // null, and there a paid fight, a non-fight step or no objective give "".
            return FightXp.AllowanceFor(false, false, ambush, false) == null
                && FightXp.AllowanceFor(false, true, ambush, false) == null
                && FightXp.AllowanceFor(true, false, ambush, false) == null
                && FightXp.AllowanceFor(true, true, ambush, false) == ambush
                && FightXp.AllowanceFor(true, true, pack, false) == pack
                && FightXp.AllowanceFor(true, true, ambush, true) == ""
                && FightXp.AllowanceFor(true, true, "sleep_in_the_big_bed", false) == ""
                && FightXp.AllowanceFor(true, true, null, false) == ""
                || Say("    the decision table is not as ruled");
        });

        failed += Check("the story's beat the live server took away: a new captain paid the"
            + " pack, the skeleton and the road's ambush - what the first three fights are"
            + " worth - is at LEVEL 2, and a captain paid only the first two is not (the"
            + " armorer's asking lifts the rest to it)", () =>
        {
            // After the pack and the skeleton the captain must still be level 1; after the ambush
            // he must be at least level 2.
            Player asleep = At(1, 0);
            FightXp.Pay(asleep, "kill_the_pack", at, pois, mobs);
            FightXp.Pay(asleep, "defeat_the_skeleton", at, pois, mobs);
            bool notYet = asleep.Level == 1;
            FightXp.Pay(asleep, "survive_the_ambush", at, pois, mobs);
            if (!notYet || asleep.Level < 2)
                return Say($"    after the pack and the skeleton level {(notYet ? 1 : 2)};"
                    + $" after the ambush level {asleep.Level}, experience {asleep.Experience}");
            return true;
        });
        failed += Check("the server pays at the step and the game limits its copy: the server's"
            + " Judge pays the fight a step ends (once, by the mark), the sign-in catches up the"
            + " fights a character won before, a party member credited the step is paid, a"
            + " staged character is paid as a played one is; the game sets the allowance every"
            + " frame online and fills it again when a death stands the kit back; a kill's"
            + " experience is banked through the one door and says nothing for one it has no"
            + " more for", () =>
        {
            // Server sources are read from the folder next to root; CRLF is changed to LF so
            // needles holding "\n" match whatever line endings the files use.
            string story = File.ReadAllText(Path.Combine(root, "..", "Belnozo.Server", "ServerStory.cs")).Replace("\r\n", "\n");
            string party = File.ReadAllText(Path.Combine(root, "..", "Belnozo.Server", "ServerStory.Party.cs")).Replace("\r\n", "\n");
            string staging = File.ReadAllText(Path.Combine(root, "..", "Belnozo.Server", "Staging.cs")).Replace("\r\n", "\n");
            string online = Source("Core", "GameOnlineStory.cs");
            string death = Source("Core", "GameDeath.cs");
            string entities = Source("Entities", "EntityManager.cs");
            string mob = Source("Entities", "Mob.cs");
            string player = Source("Core", "Player.cs");
            string game = Source("Core", "GameFightXp.cs");
            // Each needle must appear as an exact ordinal substring; the first miss prints what is
            // missing and stops the chain. The "\n" plus eight spaces before TickFightXp and
            // RefillFightXp asks for the call at the start of an indented line, so a commented-out
            // call does not match. TickFightXp( must appear exactly twice across the four files,
            // and Game.cs must not mention KillXpLeft.
            return Pin(story, "PayTheFightsXp(s, quest, m.Kind, objective, feet);",
                      "Judge pays the fight's experience")
                && Pin(story, "if (CatchUpFightXp(s) > 0) st.CharacterDue = true;",
                      "the sign-in catches up the fights won before")
                && Pin(story, "FightXp.Pay(s.Player, objective, feet, World.Features.PoiPlacementSource.Pois, _creatures.Designs);",
                      "the pay is FightXp.Pay on the server's own character")
                && Pin(story, "keeper.MarkStepPaid(quest, mark);", "the pay is remembered")
                && Pin(party, "PayTheFightsXp(member, quest.Id, StoryKind.Step, objective, member.Player.Position);",
                      "a credited member is paid")
                && Pin(staging, "FightXp.Pay(player, objective, at, World.Features.PoiPlacementSource.Pois, mobs);",
                      "a staged character is paid")
                && Pin(online, "\n        TickFightXp();", "the allowance is set every frame online (a call, not a comment)")
                && Pin(death, "\n        RefillFightXp();", "the kit stood back fills the allowance again (a call, not a comment)")
                && Pin(entities, "earner.BankKill(mob.ExperienceReward, mob.Tier)", "a kill banks through BankKill")
                && Pin(entities, "if (gained > 0 || earner.KillXpLeft is not 0)", "a kill with no more to give says nothing")
                && Pin(mob, "public int ExperienceReward => RewardFor(Kind.ExperienceReward, Tier, _ringScales.Xp);",
                      "a creature is worth Mob.RewardFor")
                && Pin(player, "gained = Math.Min(gained, Math.Max(0, left));", "BankKill stops at the allowance")
                && Pin(game, "string? now = FightXp.AllowanceFor(Online, InStoryPhase, on?.Id, paid);",
                      "the allowance is decided by the table, online and in a scene")
                && Pin(game, "_quests.StepPaid(quest.Id, FightXp.MarkOf(on.Id))",
                      "a fight the server has paid has no allowance")
                && Count(online + death + game + entities, "TickFightXp(") == 2
                && !Source("Core", "Game.cs").Contains("KillXpLeft", StringComparison.Ordinal);
        });

        return failed;

        // Reads a file under root/src/Belnozo with line endings normalized like the server
        // sources.
        string Source(params string[] parts)
            => File.ReadAllText(Path.Combine([root, .. parts])).Replace("\r\n", "\n");

        // Grants levels until Level reaches `level`, then adds `experience`; At(10, 4500) grants
        // levels up to 10 and then gains 4500.
        static Player At(int level, int experience)
        {
            Player player = new();
            while (player.Level < level) player.GrantLevel();
            player.GainExperience(experience);
            return player;
        }

        // True when the needle is found; otherwise Say prints what was looked for and returns
        // false.
        static bool Pin(string source, string needle, string what)
            => source.Contains(needle, StringComparison.Ordinal) || Say($"    not in the source: {what} ({needle})");

        static int Count(string source, string needle)
        {
            int n = 0;
            // After a match the search resumes past the whole needle, so matches don't overlap:
            // "aa" is found once in "aaa".
            for (int i = source.IndexOf(needle, StringComparison.Ordinal); i >= 0;
                i = source.IndexOf(needle, i + needle.Length, StringComparison.Ordinal)) n++;
            return n;
        }

        // Walks up from the running binary to the folder holding Belnozo.slnx; if none is found
        // it falls back to the working directory, and the source reads then fail.
        static string SourceRoot()
        {
            DirectoryInfo? dir = new(AppContext.BaseDirectory);
            while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
                dir = dir.Parent;
            // From a solution folder X this yields X/src/Belnozo; with none found it yields
            // ./src/Belnozo.
            return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
        }

        // Always returns false, so it can end an `||` chain as the failing branch.
        static bool Say(string why)
        {
            Console.WriteLine(why);
            return false;
        }

        static int Check(string name, Func<bool> test)
        {
            bool ok;
            // Any exception fails the check, with its type name and message printed first.
            try { ok = test(); }
            catch (Exception exception) { Console.WriteLine("    threw " + exception.GetType().Name + ": "
                + exception.Message); ok = false; }
            Console.WriteLine(ok ? "  pass  " + name : "  FAIL  " + name);
            return ok ? 0 : 1;
        }
    }
}
