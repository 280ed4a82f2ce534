/*
 * Self-test checks that the online client hands bench work (crafting, salvage, lessons, attribute
 * points and sleep) to the server rather than doing it locally. RoutesTheWorkshopsToTheServer
 * drives a real OnlineSession whose SentForChecks hook captures each outgoing message, then
 * decodes the bytes. The other checks read the source tree under the given folder, with line
 * endings normalised, and look for exact lines, their order, or their absence. Each failure is
 * either returned at once through Say or collected in a list that is printed one line per entry,
 * and an empty list means the check passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belnozo.Items;
using Belnozo.Online;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>
/// The online server's workshops, checked: a client asks at the bench it stands at, the
/// server does the work, and the client's own source never applies the answer itself.
/// </summary>
public static partial class OnlineBenchesSelfTest
{
    /// <summary>
    /// The order is passed by ref so an edit's assignment lands in the caller's own order variable.
    /// </summary>
    private delegate void Edit(ref BenchOrder order);

    /// <summary>
    /// Sequence numbers are shared by item and bench orders, so the three sends around one bench
    /// order must come back as 1, 2 and 3.
    /// </summary>
    private static bool RoutesTheWorkshopsToTheServer()
    {
        // The orders are numbered in the connection's sequence: ONE order is sent under a
        // fresh number, and nothing at all is sent when there is no connection yet.
        var sent = new System.Collections.Generic.List<byte[]>();
        // Every message the joined session sends is appended to sent, in order, through the
        // capture hook.
        using var joined = Joined(sent);
        var before = joined.SendItem(new() { Kind = ItemKind.Sort });
        var order = BenchRequests.WeaponOrder(Drawing(), null, "Moon Blade");
        // The bench order takes the number after the item order, and it must arrive in the same
        // sequence as the items around it.
        var wrote = joined.SendBench(order);
        var after = joined.SendItem(new() { Kind = ItemKind.Sort });
        // Byte 0 is the message type the sender wrote; the body follows it.
        var reader = new NetDataReader();
        // Index 1 is read as the bench order, which relies on the first SendItem being the only
        // message captured before it.
        reader.SetSource(sent[1]);
        // The type byte is skipped so that BenchOrder.Read starts at the body.
        reader.GetByte();
        var read = BenchOrder.Read(reader);
        // Not joined: a client that has not connected has nothing to send TO.
        using var connecting = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "t", "T"), new RemotePlayers(), null) { SentForChecks = sent.Add };
        // The count is taken first so the test can show that the unjoined session's SendBench
        // added nothing to the shared list.
        var countBefore = sent.Count;
        var refused = connecting.SendBench(order);
        // Passing needs the numbers 1, 2 and 3, type byte 200 on the bench message, a faithful
        // round trip of Seq, Name and cell count, a zero from the unjoined session with no new
        // bytes, and a BenchOrdersSent of 1. Say is only called when any of these fails.
        return before == 1 && wrote == 2 && after == 3 && sent[1][0] == 200 && read.Seq == 2 && read.Name == "Moon Blade"
            && read.Cells.Count == order.Cells.Count && refused == 0 && sent.Count == countBefore && joined.BenchOrdersSent == 1
            || Say($"    numbers {before},{wrote},{after}, read {read.Seq} '{read.Name}' {read.Cells.Count} cells, a waiting session sent {refused}");
    }

    /// <summary>
    /// The predicate holds for a salvage row whose cost differs from the drawing's amount for that
    /// material, and a material absent from the drawing counts as 0. For example, with a drawing of
    /// {Iron:3}, an Iron row costing 3 gives false, and a Wood row costing 2 gives true because 2
    /// != 0.
    /// </summary>
    private static Func<Salvage.Row, bool> CostsOtherThan(Dictionary<ForgeMaterial, int> drawing)
        => r => r.Cost != drawing.GetValueOrDefault(r.Material);

    /// <summary>
    /// The edit replaces the order's DesignId with the given asset name, leaving every other field
    /// as it was.
    /// </summary>
    private static Edit DesignedAs(string gamesAsset) => (ref BenchOrder order) => order.DesignId = gamesAsset;

    /// <summary>
    /// Each call appends its (skill, level) pair to told, so the list keeps the calls in the order
    /// they happened.
    /// </summary>
    private static Action<Attribute, int> Telling(List<(Attribute, int)> told) => (skill, level) => told.Add((skill, level));

    /// <summary>
    /// The Forging XP is read anew on each call, not captured once, so a caller can compare values
    /// from before and after.
    /// </summary>
    private static Func<long> ForgingXpOf(Player smith) => () => smith.Attributes.XpOf(Attribute.Forging);

    /// <summary>
    /// The path parts are joined under the source root, and CRLF becomes LF. The needles that
    /// contain "\n", such as "}\n" and the multi-line salvage line, then match on checkouts with
    /// either line ending.
    /// </summary>
    private static string ReadSource(string source, params string[] path)
        => File.ReadAllText(Path.Combine([source, .. path])).Replace("\r\n", "\n");

    private static bool SpendsAndSleepsByTheServersRule(string? source)
    {
        // There is nothing to read without a source folder, so the check reports a FLOOR instead.
        if (source == null)
            return Say("    FLOOR: no source folder to read");
        var game = ReadSource(source, "Belnozo", "Core", "Game.cs");
        var death = ReadSource(source, "Belnozo", "Core", "GameDeath.cs");
        var benches = ReadSource(source, "Belnozo", "Core", "GameOnlineBenches.cs");
        var story = ReadSource(source, "Belnozo.Server", "ServerStory.cs");
        var host = ReadSource(source, "Belnozo.Server", "GameHost.cs");
        var towns = ReadSource(source, "Belnozo.Server", "GameHost.Towns.cs");
        var attributes = ReadSource(source, "Belnozo.Server", "ServerAttributes.cs");
        var spawns = ReadSource(source, "Belnozo.Server", "ServerSpawns.cs");
        var characters = ReadSource(source, "Belnozo.Server", "Characters.cs");
        // Each tuple pairs a file's text with a line it must contain verbatim, plus the words
        // printed when that line is absent.
        foreach (var (text, line, what) in new (string, string, string)[]
        {
            (game, "if (!AttributeRequests.Spend(_player, which).Done) return;", "the LEVELS screen takes the point by the one rule"),
            (game, "OnlineSpend(which);", "... and asks the server for it"),
            (death, "if (Online) OnlineSlept(kind);", "a nap tells the server it slept"),
            (death, "else _homes.ClearRespawn();", "... and lets the house's mark go itself only at home"),
            (death, "Beds.Nearest(VisibleProps(), _player.Position, BuildingDesign.ResolveAsset, Journey.BedReachMetres)", "the game finds its bed by the rule the server shares"),
            (benches, "session.SendSpend(which)", "the point is sent"),
            (benches, "session.SendSlept()", "the sleep is sent"),
            (benches, "while (session.SpendAnswers.TryDequeue(out var spent))", "the server's word on a point is read"),
            (benches, "while (session.SpawnAnswers.TryDequeue(out var spawn))", "the server's word on a bed is read"),
            (attributes, "AttributeRequests.Spend(s.Player, (Core.Attribute)attribute)", "the server spends the point by the one rule, on its Player"),
            (attributes, "_bags.NoteAnswered(s, ask.Seq);", "... numbered with the bag's requests"),
            (host, "case BenchMsg.Spend: Attributes.OnSpend(s, reader); break;", "the host routes a point asked for"),
            (host, "case BenchMsg.Slept: Spawns.OnSlept(s, reader); break;", "... and a bed slept in"),
            (host, "if ((s.Instance is not null ? Dungeons.RespawnSpot(s) : Spawns.Wake(s, now)) is { } spot)", "a death stands the player up where ServerSpawns says (in a dungeon's copy, in its antechamber), and waits for far ground"),
            (host, "Spawns.Wanted(_centres);", "the host generates round the spot a dead player waits to wake at"),
            (towns, "Story.SetSpawn = Spawns.FromTheStory;", "the story's own spawns are set by the server"),
            (story, "if (StoryGoods.Teach(s.Player, m.Kind, objective, TheGearSet).Count > 0) st.CharacterDue = true;", "the server teaches on the accepted step"),
            (story, "StoryGoods.CatchUp(s.Player, st.Ledger.Keeper, TheGearSet, _library(), spilled => _creatures.Entities.DropLooseFor(s.Player, spilled))", "... and catches up a character past the steps (the library is asked for Wren's jacket, and what it displaces is put down at their feet when the bag is full)"),
            (story, "StoryGoods.SpawnKindFor(m.Kind, objective) is { } spawn", "... and sets the story's own spawns"),
            (spawns, "_benches.BedNear(s,", "the server finds the bed itself"),
            (spawns, "_homes()?.LetGoOfTheMark(s);", "a bed lets go of the house's mark"),
            (spawns, "?? _world.GroundReady(spot))", "a spot is stood at only once its ground is made"),
            (ReadSource(source, "Belnozo", "Core", "SalvageScreen.cs"), "var ordered = ReturnRows(smith, item);", "the salvage panel draws the rule's rows"),
            (ReadSource(source, "Belnozo", "Core", "SalvageScreen.cs"), "if (!GivesSomething(item))\n        {\n            _told = BenchRequests.GivesNothing;", "a piece that would give nothing back is kept, even when pressed"),
            (characters, "data.Spawn = personal.Spawn;", "the character is stored with the spawn the server set"),
        })
        {
            // The match is ordinal and exact, so even a whitespace change in the watched line
            // fails it. The loop stops at the first line that is missing.
            if (!text.Contains(line, StringComparison.Ordinal))
                return Say($"    {what} ({line})");
        }
        // This slices from CopyInto's signature onward.
        var copyInto = characters.Substring(characters.IndexOf("public static void CopyInto(", StringComparison.Ordinal));
        // The slice is cut at the first brace that closes a line, so only text up to that point is
        // searched for Spawn.
        copyInto = copyInto.Substring(0, copyInto.IndexOf("}\n", StringComparison.Ordinal));
        // Any mention of Spawn inside CopyInto counts as copying a client's spawn into the
        // personal record.
        if (copyInto.Contains("Spawn", StringComparison.Ordinal))
            return Say("    the personal record copies a Spawn a client sent");
        // AttributeRequests.Spend( does not contain Attributes.Spend(, so the sanctioned call in
        // these files does not set this off.
        foreach (var file in new[] { "GameOnlineBenches.cs", "GameOnlineSession.cs", "GameOnlineStory.cs" })
        {
            if (ReadSource(source, "Belnozo", "Core", file).Contains("Attributes.Spend(", StringComparison.Ordinal))
                return Say("    " + file + " spends a point on the mirror");
        }
        return true;
    }

    private static bool AsksTheServerAtEveryWorkshop(string? source)
    {
        // Without the source tree no region can be sliced, so the check returns at once through
        // Say.
        if (source == null)
            return Say("    the source tree is not beside the executable, so this check read nothing");
        var game = ReadSource(source, "Belnozo", "Core", "Game.cs");
        // Each region is the text Between gives for a start marker and an end marker in Game.cs.
        var made = Between(game, "private bool MadeAtBench(", "private void CloseScreen()");
        var give = Between(game, "_assetForge.GiveRequested +=", "_assetForge.PlaceRequested +=");
        var craft = Between(game, "_vehicleForge.CraftRequested +=", "// SPAWN at the Gamemaker");
        var salvage = ReadSource(source, "Belnozo", "Core", "SalvageScreen.cs");
        var dialogue = ReadSource(source, "Belnozo", "Core", "DialogueScreen.cs");
        // An empty slice is taken to mean a marker was not found. Checking order inside an empty
        // region would prove nothing, so this is reported as a FLOOR.
        if (made.Length == 0 || give.Length == 0 || craft.Length == 0)
            return Say("    FLOOR: Game.cs has no MadeAtBench, carpenter's GIVE or wright's CRAFT to read");
        var missing = new List<string>();
        // Each MustPrecede call names a region and gives the server request line and the local
        // line it is paired with. Any message from these calls goes into missing.
        MustPrecede("MadeAtBench", made, "OnlineBenchOrder(", "_achievements.OnCrafted(", missing);
        MustPrecede("MadeAtBench", made, "if (Online)", "GrantPlayXp(xp);", missing);
        MustPrecede("the carpenter's CRAFT", give, "OnlineBenchOrder(BenchRequests.AssetOrder(print)", "GrantPlayXp(xp);", missing);
        MustPrecede("the carpenter's CRAFT", give, "if (Online && spent is not null)", "_achievements.OnCrafted(", missing);
        MustPrecede("the wright's CRAFT", craft, "OnlineBenchOrder(BenchRequests.MachineOrder(design)", "Told(GiveToPlayer(made)", missing);
        MustPrecede("the salvage box", salvage, "Report?.Invoke(BenchRequests.SalvageOrder(player, item));", "Salvage.Break(player, item)", missing);
        MustPrecede("the conversation", dialogue, "AskTheServer?.Invoke(villager, offer)", "Trainings.Teach(player, offer, tier)", missing);
        // Every gathered problem is printed before the result, so a single run shows all of them.
        foreach (var line in missing)
            Console.WriteLine("    " + line);
        return missing.Count == 0;
    }

    private static bool MintsTheCarpentersPieceBare(string? source)
    {
        if (source == null)
            return Say("    the source tree is not beside the executable, so this check read nothing");
        // The carpenter's GIVE handler is cut out between its GiveRequested and PlaceRequested
        // hookups.
        var give = Between(ReadSource(source, "Belnozo", "Core", "Game.cs"), "_assetForge.GiveRequested +=", "_assetForge.PlaceRequested +=");
        var rule = ReadSource(source, "Belnozo", "Core", "BenchRequests.cs");
        // Three things must hold. Game.cs falls back to the two-argument NewAsset, the rule mints
        // with the two-argument form, and the rule never calls NewAsset with further arguments.
        if (!give.Contains("?? ItemDefinition.NewAsset(print.Id, print.Name);", StringComparison.Ordinal)
            || !rule.Contains("var made = ItemDefinition.NewAsset(id, name);", StringComparison.Ordinal)
            || rule.Contains("NewAsset(id, name, ", StringComparison.Ordinal))
        {
            // The Game.cs probe drops the leading "?? ", so it still says "bare" when the
            // two-argument call is there without the fallback operator.
            return Say("    Game.cs mints it " + (give.Contains("ItemDefinition.NewAsset(print.Id, print.Name);", StringComparison.Ordinal) ? "bare" : "otherwise")
                + "; the rule " + (rule.Contains("NewAsset(id, name);", StringComparison.Ordinal) ? "bare" : "otherwise"));
        }
        return true;
    }

    private static bool SaysEveryOutcomesWords(string? source)
    {
        var wrong = new List<string>();
        // An empty or null line from the server must give each refusal outcome's stock words. A
        // non-empty line must come through unchanged.
        foreach (var (outcome, words) in new (ItemOutcome, string)[]
        {
            (ItemOutcome.TooFast, "SLOW DOWN"),
            (ItemOutcome.NotNow, "NOT NOW"),
            (ItemOutcome.Stale, "THAT IS NOT WHERE YOU LEFT IT"),
            (ItemOutcome.Refused, "THAT CANNOT BE DONE"),
        })
        {
            if (BenchRequests.Words(outcome, "") != words)
                wrong.Add($"{outcome} with no words says '{BenchRequests.Words(outcome, "")}', not '{words}'");
            if (BenchRequests.Words(outcome, null) != words)
                wrong.Add($"{outcome} with a null line says '{BenchRequests.Words(outcome, null)}'");
            if (BenchRequests.Words(outcome, "YOU ARE NOT AT THAT BENCH") != "YOU ARE NOT AT THAT BENCH")
                wrong.Add($"{outcome} lost the server's own words");
        }
        // Done with an empty line must stay empty, so a quiet success shows no text.
        if (BenchRequests.Words(ItemOutcome.Done, "") != "")
            wrong.Add("a piece made with no line says something of its own");
        if (source == null)
            return Say("    the source tree is not beside the executable, so the handler was not read");
        // The slice runs from TickOnlineBenches to a method close followed by the class close.
        var handler = Between(ReadSource(source, "Belnozo", "Core", "GameOnlineBenches.cs"), "private void TickOnlineBenches(", "\n    }\n}");
        if (!handler.Contains("BenchRequests.Words(result.Outcome, result.Line)", StringComparison.Ordinal))
            wrong.Add("the answer handler does not ask for the outcome's words");
        // Any of these raw uses of result.Line counts as a failure, whatever else the handler
        // does.
        if (handler.Contains("Told(result.Line)", StringComparison.Ordinal)
            || handler.Contains("Said(result.Line)", StringComparison.Ordinal)
            || handler.Contains("_dialogue.Said(result.Line", StringComparison.Ordinal))
            wrong.Add("the answer handler still says the server's line raw, which is empty for a flood");
        foreach (var line in wrong)
            Console.WriteLine("    " + line);
        return wrong.Count == 0;
    }

    private static bool LeavesTheWorkToTheServer(string? source)
    {
        if (source == null)
            return Say("    the source tree is not beside the executable, so this check read nothing");
        var benches = ReadSource(source, "Belnozo", "Core", "GameOnlineBenches.cs");
        // The order slice ends at the send, so the Online guard has to appear before the order
        // leaves.
        var order = Between(benches, "private bool OnlineBenchOrder(", "uint seq = session.SendBench(order);");
        var lesson = Between(benches, "private bool OnlineLesson(", "var order = new BenchOrder");
        var handler = Between(benches, "private void TickOnlineBenches(", "\n    }\n}");
        var wrong = new List<string>();
        if (!order.Contains("if (!Online) return false;", StringComparison.Ordinal))
            wrong.Add("OnlineBenchOrder does not leave a single-player game alone first");
        if (!lesson.Contains("if (!Online) return false;", StringComparison.Ordinal))
            wrong.Add("OnlineLesson does not leave a single-player game alone first");
        // A match on any of these calls in the handler means an answer is being applied on the
        // client. TrySpend has no parenthesis, so every TrySpend variant counts.
        foreach (var call in new[] { "GainExperience(", "GiveOrDrop(", "GiveToPlayer(", "TrySpend", "GiveCoins(", "RelinquishItem(", ".Learn(", "Salvage.Break(", "Trainings.Teach(", "GiveMaterial(" })
        {
            if (handler.Contains(call, StringComparison.Ordinal))
                wrong.Add("the answer handler applies " + call + " locally");
        }
        // Only the top level of Core is searched, because the default search option does not
        // recurse, and it covers every file named Game*.cs.
        foreach (var file in Directory.EnumerateFiles(Path.Combine(source, "Belnozo", "Core"), "Game*.cs"))
        {
            var text = File.ReadAllText(file);
            if (text.Contains("BenchRequests.Apply(", StringComparison.Ordinal) || text.Contains("BenchRequests.Teach(", StringComparison.Ordinal))
                wrong.Add(Path.GetFileName(file) + " runs the server's door on the client");
        }
        // An empty handler would pass the call checks above trivially, so an empty one is recorded
        // as a failure here.
        if (handler.Length == 0)
            wrong.Add("FLOOR: no TickOnlineBenches to read");
        foreach (var line in wrong)
            Console.WriteLine("    " + line);
        return wrong.Count == 0;
    }

    private static bool RoutesTheBenchMessages(string? source)
    {
        if (source == null)
            return Say("    the source tree is not beside the executable, so this check read nothing");
        var session = ReadSource(source, "Belnozo", "Online", "OnlineSession.cs");
        var frame = ReadSource(source, "Belnozo", "Core", "GameOnlineSession.cs");
        // Both routes must be present. One is the session dispatcher passing bench messages to
        // HearBench, and the other is the frame ticking the bench answers.
        return session.Contains("BenchMsg.Handles(msg)) HearBench(msg, r);", StringComparison.Ordinal)
            && frame.Contains("TickOnlineBenches(session);", StringComparison.Ordinal)
            || Say("    the dispatcher or the frame does not route the bench's messages");
    }

    private static bool KeepsTheGamemakersToolsBehindTheFlag(string? source)
    {
        if (source == null)
            return Say("    the source tree is not beside the executable, so this check read nothing");
        var assetForge = ReadSource(source, "Belnozo", "Core", "AssetForgeScreen.cs");
        var vehicleForge = ReadSource(source, "Belnozo", "Core", "VehicleForgeScreen.cs");
        var game = ReadSource(source, "Belnozo", "Core", "Game.cs");
        var wrong = new List<string>();
        // The positions set an order. The flag comes first, the early return after it, and the
        // TAKE and CLONE labels after that. A missing needle gives -1, which breaks the order. For
        // example, if take is -1 it is below any found leaves.
        var gamemaker = assetForge.IndexOf("bool gamemaker = !Items.BenchSession.Active;", StringComparison.Ordinal);
        var leaves = assetForge.IndexOf("if (!gamemaker) return;", StringComparison.Ordinal);
        var take = assetForge.IndexOf("\"TAKE\"", StringComparison.Ordinal);
        var clone = assetForge.IndexOf("\"CLONE\"", StringComparison.Ordinal);
        if (gamemaker < 0 || leaves < gamemaker || take < leaves || clone < leaves)
            wrong.Add("TAKE or CLONE is not behind the Gamemaker's flag");
        // SPAWN IT is drawn only when it comes after the no-session test in the text.
        var noSession = vehicleForge.IndexOf("if (!Items.BenchSession.Active)", StringComparison.Ordinal);
        var spawnIt = vehicleForge.IndexOf("\"SPAWN IT\"", StringComparison.Ordinal);
        if (noSession < 0 || spawnIt < noSession)
            wrong.Add("SPAWN IT is not behind 'no bench session'");
        // The search recurses through every .cs file under Belnozo. It skips files ending in
        // Portal.cs and any path containing SelfTest.
        var drawn = Directory.EnumerateFiles(Path.Combine(source, "Belnozo"), "*.cs", SearchOption.AllDirectories)
            .Where(f => !f.EndsWith("Portal.cs", StringComparison.Ordinal) && !f.Contains("SelfTest", StringComparison.Ordinal))
            .Where(f => File.ReadAllText(f).Contains("\"GEN TIER\"", StringComparison.Ordinal))
            .ToList();
        if (drawn.Count > 0)
            wrong.Add("GEN TIER is drawn outside the Portal: " + string.Join(", ", drawn.Select(f => Path.GetFileName(f))));
        if (!game.Contains("if (Online && screen == Screen.Portal && !OnlineGamemaker) return;", StringComparison.Ordinal))
            wrong.Add("the Portal opens online for anyone the server has not told is the Gamemaker");
        if (!game.Contains("Edition.GamemakerTools && (!Online || OnlineGamemaker)", StringComparison.Ordinal))
            wrong.Add("the Portal's key works online for anyone but the Gamemaker");
        // The sorted names must be exactly these six, so adding, removing or renaming a BenchWork
        // member fails the check.
        var works = Enum.GetNames<BenchWork>().OrderBy(n => n, StringComparer.Ordinal).ToArray();
        if (!works.SequenceEqual(new[] { "Armour", "Asset", "Lesson", "Machine", "Salvage", "Weapon" }))
            wrong.Add("the works are " + string.Join(",", works));
        foreach (var line in wrong)
            Console.WriteLine("    " + line);
        return wrong.Count == 0;
    }
}
