/*
 * Runs the single-player and scene checks for the online story, and holds small helpers the other
 * parts of this static class share. Most checks read the game's own source text and test that
 * certain lines exist, or that one line comes before another in the file; a few load the item, mob
 * and place databases and roll scene loot with a seeded random. SinglePlayerChecks runs each check
 * through Check and sums what Check returns into one count. The helpers build a river-ready
 * terrain, a ledger played up to a quest, a ledger's quest state, and a Rig: a session and story
 * client whose outgoing messages are caught for reading.
 */
using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.Items;
using Belnozo.Online;
using LiteNetLib;
using LiteNetLib.Utils;
using Belnozo.Core.Intro;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class OnlineStorySelfTest
{
    /// <summary>
    /// Each Check adds its result to bad. A lambda returns true to pass; otherwise it returns what
    /// Say gives back after reporting the reason, either directly or as the right side of an ||.
    /// </summary>
    private static int SinglePlayerChecks()
    {
        int bad = 0;
        bad += Check("single-player: the story's wiring is online only - the client is made by the first session, nothing in the frame asks for a scene offline, and no quest report is made without one", () =>
        {
            string client = Source("Core", "GameOnlineStory.cs");
            string session = Source("Core", "GameOnlineSession.cs");
            string game = Source("Core", "Game.cs");
            if (!client.Contains("internal StoryClient Story => _story ??= new StoryClient(_quests, () => Online,", StringComparison.Ordinal))
                return Say("    the story client is not made lazily with an Online gate");
            if (!session.Contains("HookOnlineStory();", StringComparison.Ordinal))
                return Say("    BeginOnline does not begin the story");
            // Counts the call sites in Game.cs and the session file together, so a second call in
            // either file fails, and so does a call that is gone from both. Exactly one is
            // allowed.
            int ticks = new[] { game, session }.Sum(s => Regex.Matches(s, @"TickOnlineStory\(").Count);
            if (ticks != 1)
                return Say($"    TickOnlineStory is called {ticks} times (once, from TickOnline)");
            return session.Contains("TickOnlineStory(session, dt);", StringComparison.Ordinal)
                || Say("    TickOnline does not run the story's frame");
        });
        bad += Check("single-player: a quest over pays on the client only offline - online the server pays, and the client only marks it paid", () =>
        {
            string shore = Source("Core", "Intro", "GameShore.cs");
            // The order in PayQuest is what is checked: the mark as paid comes first, then the
            // online return, then the experience gain. Online, the client marks the quest paid and
            // leaves before anything is paid out.
            int paid = shore.IndexOf("_quests.MarkPaid(quest.Id);", StringComparison.Ordinal);
            int off = shore.IndexOf("if (Online) return;", paid, StringComparison.Ordinal);
            int gained = shore.IndexOf("_player.GainExperience(reward.Experience);", StringComparison.Ordinal);
            return paid > 0 && off > paid && gained > off
                || Say("    PayQuest does not return online before the pay is made");
        });
        bad += Check("online, the boat intro may always be skipped with ESC held (the Gamemaker, 2026-10-08: \"allow skipping the boat scene with escape (Just for online)\"); single-player keeps its rule (no skip without a save game)", () =>
        {
            string intro = Source("Core", "Intro", "GameIntro.cs");
            // The offline rule must set MaySkip from the save games first, and the online line
            // must come after it so that it overrides. A line that forces false online fails the
            // check.
            int off = intro.IndexOf("session.MaySkip = SaveSystem.AnyGame();", StringComparison.Ordinal);
            int on = intro.IndexOf("if (Online) session.MaySkip = true;", StringComparison.Ordinal);
            return off > 0 && on > off
                && !intro.Contains("if (Online) session.MaySkip = false;", StringComparison.Ordinal)
                || Say($"    the single-player rule at {off}, the online skip at {on}");
        });
        bad += Check("the intro's hand-over tells the server the captain LANDED before SHIPWRECKED begins: the quest's first report must find the captain off the boat, or the server refuses it and the whole beach after it", () =>
        {
            string intro = Source("Core", "Intro", "GameIntro.cs");
            // The landing report must come before the shore quest begins in the intro's text, so
            // the server already sees the captain off the boat when the quest's first report
            // arrives.
            int landed = intro.IndexOf("if (Online) OnlineLanded();", StringComparison.Ordinal);
            int quest = intro.IndexOf("BeginShoreQuest(s);", StringComparison.Ordinal);
            return landed > 0 && quest > landed
                || Say($"    OnlineLanded at {landed}, BeginShoreQuest at {quest}");
        });
        bad += Check("scene online: while a scene plays the creatures are this game's, the server's are not drawn, the sky, the health and the character are the scene's, the doors are local and the bag says nothing to the server - each where it must be in the frame", () =>
        {
            string game = Source("Core", "Game.cs");
            string session = Source("Core", "GameOnlineSession.cs");
            string items = Source("Core", "GameOnlineItems.cs");
            if (!game.Contains("_entities.PuppetsOnly = !InStoryPhase;", StringComparison.Ordinal))
                return Say("    Game.cs does not turn the creatures on for a scene");
            // Both door branches return, so whichever comes first in the file wins. The scene's
            // own door has to come before the online one, or a door in a scene would be sent to
            // the server.
            int sceneDoor = game.IndexOf("if (InStoryPhase) { ToggleDoorInScene(door); return; }", StringComparison.Ordinal);
            int online = game.IndexOf("if (Online) { OnlineDoorPress(door); return; }", StringComparison.Ordinal);
            if (sceneDoor < 0 || online < 0 || sceneDoor > online)
                return Say("    a door in a scene is the server's (the scene's own door must come before the online one)");
            if (!game.Contains("if (!Online || StoryRunsTheCamp) _pois.Update(", StringComparison.Ordinal))
                return Say("    PAYBACK's camp is not run for the scene");
            if (!session.Contains("if (!InStoryPhase && !IntroHoldsTheClock && !WorldBossAllyHoldsTheClock && session.TakeClock() is { } clock)", StringComparison.Ordinal))
                return Say("    the server's clock is taken in a scene, over the boat intro's night or in an ally's world boss fight");
            if (!session.Contains("_entities.PuppetsOnly = !InStoryPhase;", StringComparison.Ordinal))
                return Say("    the session's frame turns the creatures off in a scene");
            if (!session.Contains("if (!InStoryPhase) session.Creatures.Sync(", StringComparison.Ordinal))
                return Say("    the server's creatures are made into puppets in a scene");
            if (!session.Contains("if (session.ServerHealth is { } health && !InStoryPhase) _player.SetHealthFromServer(health);", StringComparison.Ordinal))
                return Say("    the server's health is put on the captain in a scene");
            return items.Contains("if (InStoryPhase) return;", StringComparison.Ordinal)
                || Say("    the bag is said to the server in a scene");
        });
        bad += Check("scene online: a death in a scripted fight is this game's own - the server is told nothing of it and the bag it sends is held - and it takes nothing off the captain: no grave is dug online (what is carried is the server's to say), and the road ambush's and PAYBACK's fights keep the whole kit as the raid's does (the Gamemaker: \"did not respawn with all gear like the player is supposed to during scripted fights\")", () =>
        {
            string death = Source("Core", "GameDeath.cs");
            string session = Source("Core", "GameOnlineSession.cs");
            // The online return and the kit guard are searched from BuryTheDeath onward, and each
            // must come before the items are stripped for a grave. Otherwise a grave could be dug
            // before either guard returns.
            int buried = death.IndexOf("private void BuryTheDeath()", StringComparison.Ordinal);
            int online = death.IndexOf("if (Online) return;", buried, StringComparison.Ordinal);
            int kept = death.IndexOf("if (_diedKeepingTheKit) return;", buried, StringComparison.Ordinal);
            int stripped = death.IndexOf("var items = StripForTheGrave(_player, out int coins);", buried, StringComparison.Ordinal);
            if (buried < 0 || online < 0 || kept < 0 || stripped < 0 || online > stripped || kept > stripped)
                return Say("    a death can dig a grave online or in a scripted fight (BuryTheDeath)");
            if (!death.Contains("if (AmbushTakesTheDeath || PaybackTakesTheDeath) _diedKeepingTheKit = true;", StringComparison.Ordinal))
                return Say("    the ambush's and PAYBACK's deaths do not keep the kit");
            if (!session.Contains("A death only this game knows of (a story's fight) is not shared, and is this game's to answer.", StringComparison.Ordinal))
                return Say("    the session's word on a death only this game knows of is gone");
            // Scans every instance method of OnlineSession, public or not. Any name containing
            // "Died" or "Death" fails the check, because the session must have no way to send a
            // death to the server.
            foreach (var method in typeof(OnlineSession).GetMethods(System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                if (method.Name.Contains("Died", StringComparison.Ordinal)
                    || method.Name.Contains("Death", StringComparison.Ordinal))
                    return Say("    the session has a method that tells a death: " + method.Name);
            return true;
        });
        bad += Check("scene online: the blocks a scene writes are noted from its first frame and put back as it ends (and with the server ending it); the shared world's creatures are not the story's to send away", () =>
        {
            string story = Source("Core", "GameOnlineStory.cs");
            string landing = Source("Core", "Intro", "GameLanding.cs");
            // Noting must begin after the Enter case label. A call found only before it, or none
            // at all, fails.
            int begin = story.IndexOf("BeginSceneEdits();", StringComparison.Ordinal);
            int enter = story.IndexOf("case StoryPhaseTracker.Edge.Enter:", StringComparison.Ordinal);
            if (enter < 0 || begin < enter)
                return Say("    a scene's first frame does not begin noting its blocks");
            if (!story.Contains("_world.OnBlockSet = _sceneEdits.Note;", StringComparison.Ordinal)
                || !story.Contains("_world.OnBlockSet = null;", StringComparison.Ordinal))
                return Say("    the world's sink is not hooked and unhooked");
            // EndSceneEdits must fall between the start of LeaveStorySceneLocal and the later line
            // that turns puppet mode back on. The blocks are put back before the scene's creatures
            // go, and a missing puppet line fails too.
            int leave = story.IndexOf("private void LeaveStorySceneLocal()", StringComparison.Ordinal);
            int finish = story.IndexOf("EndSceneEdits();", leave, StringComparison.Ordinal);
            if (leave < 0 || finish < leave || finish > story.IndexOf("_entities.PuppetsOnly = true;", leave, StringComparison.Ordinal))
                return Say("    the blocks are not put back as the scene's creatures go");
            return landing.Contains("=> !mob.IsPuppet && mob.Kind.Temper == MobTemper.Aggressive", StringComparison.Ordinal)
                || Say("    the landing's sweep can send away the server's creatures");
        });
        bad += Check("scene online: what a fight's creatures dropped is paid by the SERVER's step, not claimed by the client - the ambush's helm, the camp's bandits' loot and the chief's, rolled on the server from the tables the creatures carry, once, into the server's bag; any other step pays none (the Gamemaker: a survivor keeps what the fight gave on the server too)", () =>
        {
            // Loads the real item, mob and place data from disk, so these numbers depend on the
            // shipped tables.
            var items = new ItemDatabase(Paths.Items, true);
            items.Load();
            var mobs = new MobDatabase(Paths.Mobs);
            mobs.Load();
            var pois = new PoiDatabase(Paths.Pois);
            pois.Load();
            var hold = pois.Find("poi_blackstake_hold");
            if (hold is null)
                return Say("    no Blackstake Hold");
            // For each spawner, uses its own override loot table when it has entries; otherwise it
            // uses the mob's loot, or an empty list when the mob is not found. The result is the
            // set of distinct item ids the camp can drop.
            var camp = hold.Spawners
                .SelectMany(s => (s.Override.LootTable is { Count: > 0 } own ? own
                    : mobs.Find(s.Mob)?.Loot ?? new List<LootEntry>()).Select(e => e.ItemId))
                .ToHashSet();
            // Each spawner counts as between 1 and 8 bandits, so a count of 0 counts as 1 and a
            // count of 12 counts as 8.
            int bandits = hold.Spawners.Sum(s => Math.Clamp(s.Count, 1, 8));
            if (bandits < 10 || camp.Count == 0)
                return Say($"    the camp stands {bandits} bandits with {camp.Count} things to drop");
            // A fixed seed, so the statistical bounds below give the same result on every run.
            var rng = new Random(77);

            // The camp's own step pays none: the fight's drops are the chief's fall's, once.
            for (int i = 0; i < 50; i++)
                if (StoryGoods.SceneLoot(StoryKind.Step, "clear_the_bandit_camp", pois, mobs, items, 2, rng).Count > 0)
                    return Say("    the camp step paid the fight's loot - it is the chief's fall that pays");
            // Rolls the chief's fall 200 times. The 2 sits where the server passes its tier, and
            // every single roll must still give at least two things.
            int fromCamp = 0;
            for (int i = 0; i < 200; i++)
            {
                var got = StoryGoods.SceneLoot(StoryKind.Step, "defeat_the_gunslinger", pois, mobs, items, 2, rng);
                fromCamp += got.Count;
                if (got.Count < 2)
                    return Say($"    the chief's fall paid {got.Count} things, his card says two at least");
            }
            // The mean must land between 15 and 40 things per fall. For example, 5000 things over
            // 200 rolls is 25.0, which passes.
            float mean = fromCamp / 200f;
            Console.WriteLine($"    the camp's {bandits} bandits and the chief pay {mean:F1} things on his fall on the server");
            if (mean is < 15f or > 40f)
                return Say($"    the chief's fall pays {mean:F1} things - the camp's bandits carry about 24, the chief's card two and a pistol");

            // The chief's own pistol drops at about his card's 35%.
            int chiefDrops = 0;
            // Uses tier 99 here. Over 400 rolls a 35% drop gives about 140 pistols, and the
            // allowed band of 100 to 180 is 25% to 45%.
            for (int i = 0; i < 400; i++)
            {
                var got = StoryGoods.SceneLoot(StoryKind.Step, "defeat_the_gunslinger", pois, mobs, items, 99, rng);
                if (got.Count < 2)
                    return Say($"    the chief paid {got.Count} things, his card says two at least");
                if (got.Any(d => d.Id == "goldmarch_pistol"))
                    chiefDrops++;
            }
            if (chiefDrops is < 100 or > 180)
                return Say($"    the chief's pistol came {chiefDrops} times in 400 (his card says 35%)");

            // The clearing pays the ambush's one stock helm, once.
            var ambush = StoryGoods.SceneLoot(StoryKind.Step, "survive_the_ambush", pois, mobs, items, 2, rng);
            // The list pattern requires exactly one drop, and its Id must be bandit_helm. Two
            // helms, or a helm with anything else, fail.
            if (ambush is not [{ Id: "bandit_helm" }])
                return Say("    the ambush does not pay the bandit helm");
            // Each pair is a kind of report together with an objective that does pay on a Step.
            // With any other kind the roll must give nothing.
            foreach (var (k, o) in new[] { (StoryKind.Give, "see_the_armorer"), (StoryKind.Give, "survive_the_raid"),
                (StoryKind.Finish, "clear_the_bandit_camp"), (StoryKind.Abandon, "defeat_the_gunslinger"), (StoryKind.Start, "survive_the_ambush") })
                if (StoryGoods.SceneLoot(k, o, pois, mobs, items, 2, rng).Count > 0)
                    return Say($"    {k} {o} paid the fight's drops");

            // And the helm's way into the bag keeps whatever did not fit.
            var survivor = new Player();
            // HandSceneLoot's last argument is a callback; here it only collects what it is handed
            // into made. The returned list must hold one drop, and the helm must be in the bag.
            var made = new List<ItemDefinition>();
            if (StoryGoods.HandSceneLoot(survivor, StoryKind.Step, "survive_the_ambush", pois, mobs, items, 2, rng, made.Add).Count != 1
                || survivor.Inventory.Items.All(i => i.Id != "bandit_helm"))
                return Say("    the helm is not in the bag");
            // Fills a fresh player's bag with the first 38 materials. The check then passes if the
            // helm still got in or the callback was handed something, so the drop is not dropped
            // silently.
            var full = new Player();
            foreach (var raw in items.All.Where(i => i.Category == ItemCategory.Material).Take(38))
                full.Inventory.TryAdd(raw.Clone());
            var lost = new List<ItemDefinition>();
            StoryGoods.HandSceneLoot(full, StoryKind.Step, "survive_the_ambush", pois, mobs, items, 2, rng, lost.Add);
            if (full.Inventory.Items.All(i => i.Id != "bandit_helm") && lost.Count == 0)
                return Say("    a drop the full bag could not hold was lost");

            // The server's step pays the fight's drops once, after the ledger has accepted it.
            var server = File.ReadAllText(Path.Combine(SourceRoot(), "..", "Belnozo.Server", "ServerStory.cs"))
                .Replace("\r\n", "\n");
            // Reads the server project's file beside this source root. Line endings are turned
            // into \n so the needles match on any checkout. The pay call must come after the
            // accepted-verdict test.
            int accepted = server.IndexOf("if (verdict != StoryVerdict.Accepted)", StringComparison.Ordinal);
            int once = server.IndexOf("PayTheFightsDrops(s, m.Kind, objective, feet);", StringComparison.Ordinal);
            if (accepted <= 0 || once <= accepted)
                return Say("    the server's step pays the fight's drops before the ledger has accepted it, or never");
            // The server must roll with its own creature designs, library, tier and loot, through
            // the same HandSceneLoot that the client checks above exercised.
            if (!server.Contains("var dropped = StoryGoods.HandSceneLoot(s.Player, kind, objective, World.Features.PoiPlacementSource.Pois, _creatures.Designs, _library(), tier, _loot,", StringComparison.Ordinal))
                return Say("    the server's pay is not rolled on the server's own tables");
            return File.ReadAllText(Path.Combine(SourceRoot(), "..", "Belnozo.Server", "ServerStory.Party.cs"))
                .Replace("\r\n", "\n").Contains("PayTheFightsDrops(member, StoryKind.Step, objective, member.Player.Position);", StringComparison.Ordinal)
                || Say("    a member credited with the step is paid none of the fight's drops");
        });
        bad += Check("single-player: a game that is not online keeps every manager it had - the manager's puppet mode follows the scene only inside the online branch", () =>
        {
            // The marker comment starts the search. The first "if (Online)" after it is taken as
            // the online branch, and the puppet line must sit after that gate and before the
            // entities' update.
            string game = Source("Core", "Game.cs");
            int offline = game.IndexOf("// Online no wild creature is made here", StringComparison.Ordinal);
            int gate = game.IndexOf("if (Online)", offline, StringComparison.Ordinal);
            int puppets = game.IndexOf("_entities.PuppetsOnly = !InStoryPhase;", StringComparison.Ordinal);
            int update = game.IndexOf("_entities.Update(dt, _player);", gate, StringComparison.Ordinal);
            return offline > 0 && gate > offline && puppets > gate && puppets < update
                || Say("    the puppet mode is set outside the online branch");
        });
        return bad;
    }

    /// <summary>
    /// An ordinal IndexOf from the given start. It gives -1 when the needle is absent.
    /// </summary>
    internal static int IndexIn(string text, string needle, int from = 0)
        => text.IndexOf(needle, from, StringComparison.Ordinal);

    /// <summary>
    /// Builds a generator on seed 4242 and blocks the calling thread, polling every 20 ms, until
    /// its rivers are ready.
    /// </summary>
    internal static TerrainGenerator TerrainWithRivers()
    {
        // A generator on the checks' seed, its rivers ready.
        var terrain = new TerrainGenerator(4242);
        terrain.PrepareRivers();
        while (!terrain.RiversReady) Thread.Sleep(20);
        return terrain;
    }

    /// <summary>One line of a place's made pieces, for a check's report of what it built.</summary>
    internal static string DescribeFarm(StoryFarm f, string stretcher)
        => $"ground {f.Centre} door {f.Door?.Item1} wood {f.Woodpile} flax {f.Flax.Count} "
           + $"range {f.HousePiece("cooking_range")?.Item1} bed {f.HousePiece("bed_double", true)?.Item1} "
           + $"mill {f.MillPiece(stretcher)?.Item1}";

    /// <summary>
    /// Copies the ledger's quests into saved records and turns each into a state entry with its id,
    /// step, paid flag and waiting value. Judged is passed through unchanged.
    /// </summary>
    private static QuestState StateOf(ushort judged, StoryLedger ledger)
    {
        var saved = new List<SavedQuest>();
        ledger.CaptureTo(saved);
        return new QuestState
        {
            Quests = saved.Select(q => new QuestStateEntry(q.Id, q.Step, q.Paid, q.Waiting)).ToList(),
            Judged = judged,
        };
    }
    /// <summary>
    /// Plays every quest before the target, in Quests.All order, through its start, each objective
    /// step in order and its finish, then marks it paid. Each call takes the next time from 1
    /// upward, so a first quest with three objectives uses 1 to start, 2 to 4 for its steps and 5
    /// to finish. If the target is not found, every quest is completed.
    /// </summary>
    private static StoryLedger LedgerUpTo(Quest target, IStoryWorld world)
    {
        var ledger = new StoryLedger(0) { MinScale = 0 };
        double t = 1;
        foreach (var quest in Quests.All)
        {
            if (quest.Id == target.Id) break;
            // Every report is made at Vector3.Zero, so only the world's answers decide where the
            // captain counts as standing.
            ledger.Start(quest.Id, false, t++, Vector3.Zero, world);
            for (int i = 0; i < quest.Objectives.Count; i++)
                ledger.Step(quest.Id, quest.Objectives[i].Id, i, false, t++, Vector3.Zero, world);
            ledger.Finish(quest.Id, t++, out _);
            ledger.Keeper.MarkPaid(quest.Id);
        }
        return ledger;
    }

    /// <summary>How many edible things the bag holds, by the real filter.</summary>
    internal static int EdibleCount(Player p) =>
        p.Inventory.Items.Where(Belnozo.Core.Intro.MealLesson.Edible).Sum(i => i.Count);
    /// <summary>
    /// A fixed door cell and direction for checks that need some door.
    /// </summary>
    internal static (Vector3 Cell, int Direction)? SomeDoor()
        => (new Vector3(1, 2, 3), 1);
    /// <summary>
    /// Applies the setter to default facts at the given stage, and returns the scene those facts
    /// name; null means no scene.
    /// </summary>
    internal static string SceneAt<T>(Func<StoryFacts, T, StoryFacts> @set, T stage)
        where T : struct => @set(default, stage).Scene();
    /// <summary>
    /// Adds one line to bad for each fault. A stage of the enum that is in neither list is a fault.
    /// A scene stage must name id, and a free stage must name no scene at all.
    /// </summary>
    private static void CheckStages<T>(string run, IEnumerable<T> scene, IEnumerable<T> free, string id,
        Func<StoryFacts, T, StoryFacts> @set, ref List<string> bad) where T : struct, Enum
    {
        var classified = scene.Concat(free).ToHashSet();
        foreach (var stage in Enum.GetValues<T>())
            if (!classified.Contains(stage)) bad.Add($"{run}.{stage} is not classified");
        foreach (var stage in scene)
            if (SceneAt(@set, stage) != id) bad.Add($"{run}.{stage} should be '{id}', is '{SceneAt(@set, stage)}'");
        foreach (var stage in free)
            if (SceneAt(@set, stage) is { } narrow) bad.Add($"{run}.{stage} is a free stretch, is '{narrow}'");
    }

    /// <summary>A session and a quest book, for one beat of the story on the client.</summary>
    private sealed class Rig : IDisposable
    {
        /// <summary>
        /// A session pointed at the local loopback address, built only to be joined for checks and
        /// never connected by this code.
        /// </summary>
        public readonly Belnozo.Online.OnlineSession Session =
            new(new OnlineSignIn("127.0.0.1", 1, "t", "T"), new RemotePlayers(), null);
        public readonly StoryClient Client;
        public readonly QuestKeeper Keeper = new();
        public readonly List<byte[]> Sent = new();
        public bool Online = true;
        public bool InPlay = true;
        public Vector3 Feet = new(100, 20, 200);
        public Rig()
        {
            // The send hook is set after joining and before the client begins, so anything Begin
            // sends already lands in Sent.
            Session.JoinForChecks();
            Session.SentForChecks = bytes => Sent.Add(bytes);
            // Each closure reads the Rig's field when called, so a check can flip Online, InPlay
            // or Feet between calls and the client sees the change.
            Client = new StoryClient(Keeper, () => Online, () => InPlay, () => Session, () => Feet);
            Client.Begin();
        }
        /// <summary>
        /// The first byte of each caught message, in the order they were sent.
        /// </summary>
        public List<byte> Ids => Sent.Select(b => b[0]).ToList();
        /// <summary>
        /// Reads the first byte and skips it, so the reader starts at the message's payload.
        /// </summary>
        public NetDataReader Reader(int index)
        {
            var r = new NetDataReader(Sent[index]);
            r.GetByte();
            return r;
        }
        /// <summary>
        /// Disposing the Rig disposes its session.
        /// </summary>
        public void Dispose() => Session.Dispose();
    }

    /// <summary>A world whose regions are chosen here.</summary>
    private sealed class FixedWorld(bool beach, bool town, bool farm = true, bool oldMill = true) : IStoryWorld
    {
        /// <summary>
        /// Each answer ignores the feet and returns the flag it was built with, so a check decides
        /// exactly which regions count as near.
        /// </summary>
        public bool NearBeach(Vector3 feet) => beach;
        public bool NearTown(Vector3 feet) => town;
        public bool NearFarm(Vector3 feet) => farm;
        public bool NearOldMill(Vector3 feet) => oldMill;
    }
}
