using System;
using System.Collections.Generic;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>
/// Checks for the benches package. The bench messages read back as they were written. Spending an attribute point by
/// hand and through AttributeRequests lands the same, and a refusal leaves the sheet as it was. Forging is a life skill
/// whose earned levels open the metals to salvage. The client numbers its bench requests, frames them under the bench
/// ids and queues the answers it hears.
/// </summary>
public static partial class OnlineBenchesSelfTest
{
    public static bool RunFraming()
    {
        // Framing, and the range nothing else may take.
        List<string> bad = new List<string>();
        foreach (Attribute which in Enum.GetValues<Attribute>())
        {
            // Every defined attribute is written and read back, so any value that fails to survive
            // a byte through the frame shows up by name.
            AttributeSpend back = Reread(w => new AttributeSpend { Seq = 41, Attribute = (byte)which }.Write(w), AttributeSpend.Read);
            if (back.Seq != 41 || back.Attribute != (byte)which) bad.Add($"spend {which}");
        }
        AttributeSpent spent = Reread(w => new AttributeSpent { Seq = 42, Outcome = ItemOutcome.Refused, Attribute = 3, Value = 17, Unspent = 4, Line = "NO POINTS TO SPEND" }.Write(w), AttributeSpent.Read);
        if (spent.Seq != 42 || spent.Outcome != ItemOutcome.Refused || spent.Attribute != 3 || spent.Value != 17 || spent.Unspent != 4 || spent.Line != "NO POINTS TO SPEND") bad.Add("spent");
        if (Reread(w => new SleepReport { Seq = 43 }.Write(w), SleepReport.Read).Seq != 43) bad.Add("slept");
        SpawnSet set = Reread(w => new SpawnSet { Seq = 44, Outcome = ItemOutcome.Done, Kind = SpawnKind.Wagon, At = new(1.5f, 2.5f, -3.5f), Line = "SPAWN UPDATED" }.Write(w), SpawnSet.Read);
        if (set.Seq != 44 || set.Outcome != ItemOutcome.Done || set.Kind != SpawnKind.Wagon || set.Line != "SPAWN UPDATED" || set.At != new System.Numerics.Vector3(1.5f, 2.5f, -3.5f)) bad.Add("spawn");
        // A spot read back as not-a-number or infinite becomes zero on each such axis, while a
        // finite axis (the 2 here) is kept as written.
        if (Reread(w => new SpawnSet { At = new(float.NaN, float.PositiveInfinity, 2), Line = "" }.Write(w), SpawnSet.Read).At != new System.Numerics.Vector3(0, 0, 2)) bad.Add("a spot that is not a number was kept");

        // Every field each message holds.
        if (FieldNames(typeof(AttributeSpend)) != "Attribute,Seq") bad.Add($"a spend has fields {FieldNames(typeof(AttributeSpend))}");
        if (FieldNames(typeof(SleepReport)) != "Seq") bad.Add($"a sleep has fields {FieldNames(typeof(SleepReport))}");

        // The four numbers lie in the bench range, and no other package claims them.
        foreach (Msg number in new[] { Msg.BenchAttribute, Msg.BenchAttributed, Msg.BenchSleep, Msg.BenchSlept })
        {
            // The four bench ids must fall in 202 to 205 and be claimed by BenchMsg; an id outside
            // that range fails even if BenchMsg accepts it.
            if ((byte)number is < 202 or > 205 || !BenchMsg.Handles(number)) bad.Add($"{(byte)number} is outside 202-205");
            // No other package's Handles may accept a bench id, or two dispatchers would both
            // consume the same frame.
            if (ItemMsg.Handles(number) || EditMsg.Handles(number) || CombatMsg.Handles(number) || FishMsg.Handles(number) || TownMsg.Handles(number)) bad.Add($"{(byte)number} is claimed by another package");
        }
        foreach (string line in bad) Console.WriteLine("    " + line);
        return bad.Count == 0;
    }

    /// <summary>Spending a point by hand and through AttributeRequests lands the same; with no point, at the ceiling,
    /// in a life skill or in an attribute that does not exist, nothing moves.</summary>
    public static bool RunSpend()
    {
        Player direct = new Player();
        Player viaRules = new Player();
        // Both characters start with exactly three points, which the three spends below use up.
        // That leaves Unspent at 0 for the no-point check.
        direct.Attributes.Unspent = viaRules.Attributes.Unspent = 3;
        foreach (Attribute which in new[] { Attribute.Health, Attribute.Health, Attribute.Damage })
        {
            bool byHand = direct.Attributes.Spend(which);
            AttributeRequests.Verdict ruled = AttributeRequests.Spend(viaRules, which);
            // The rule's success line is the attribute's display name followed by its new value,
            // for example "HEALTH 1" after the first spend.
            if (!byHand || !ruled.Done || ruled.Line != $"{PlayerAttributes.NameOf(which)} {viaRules.Attributes.Get(which)}") return Say($"    {which}: direct {byHand}, the rule {ruled}");
        }
        if (viaRules.Attributes.Health != 2 || viaRules.Attributes.Damage != 1 || viaRules.Attributes.Unspent != 0 ||
            viaRules.Attributes.Health != direct.Attributes.Health || viaRules.Attributes.Unspent != direct.Attributes.Unspent)
            return Say($"    health {viaRules.Attributes.Health}, damage {viaRules.Attributes.Damage}, unspent {viaRules.Attributes.Unspent}");

        // No point: nothing moves, and the line is the one the players see.
        string before = $"{viaRules.Attributes.Health}/{viaRules.Attributes.Damage}/{viaRules.Attributes.Unspent}";
        AttributeRequests.Verdict nothing = AttributeRequests.Spend(viaRules, Attribute.Stamina);
        if (nothing.Done || nothing.Line != "NO POINTS TO SPEND" || $"{viaRules.Attributes.Health}/{viaRules.Attributes.Damage}/{viaRules.Attributes.Unspent}" != before || viaRules.Attributes.Stamina != 0) return Say($"    with no points: {nothing}");

        // At the ceiling nothing moves, and no point goes into a life skill.
        viaRules.Attributes.Unspent = 5;
        // 99 is treated as the ceiling. A spend there must be refused with the AtTheTop line and
        // must leave both the value and the five points alone.
        viaRules.Attributes.Damage = 99;
        AttributeRequests.Verdict blocked = AttributeRequests.Spend(viaRules, Attribute.Damage);
        if (blocked.Done || blocked.Line != AttributeRequests.AtTheTop(Attribute.Damage) || viaRules.Attributes.Damage != 99 || viaRules.Attributes.Unspent != 5) return Say($"    at the ceiling: {blocked}, damage {viaRules.Attributes.Damage}, unspent {viaRules.Attributes.Unspent}");
        // Life skills refuse a point through the rule and by hand alike, and neither path takes a
        // point from Unspent.
        foreach (Attribute which in LifeSkills.All) { AttributeRequests.Verdict v = AttributeRequests.Spend(viaRules, which); if (v.Done || v.Line != "LIFE SKILLS LEVEL UP BY DOING" || viaRules.Attributes.Get(which) != 0 || viaRules.Attributes.Unspent != 5 || viaRules.Attributes.Spend(which)) return Say($"    a point in {which}: {v}, level {viaRules.Attributes.Get(which)}, unspent {viaRules.Attributes.Unspent}"); }

        // 77 is not a defined Attribute, so the rule must reject it by value rather than index
        // into anything.
        AttributeRequests.Verdict bogus = AttributeRequests.Spend(viaRules, (Attribute)77);
        return (bogus.Done || bogus.Line != "THAT IS NOT AN ATTRIBUTE" || viaRules.Attributes.Unspent != 5) ? Say($"    a made-up attribute: {bogus}") : true;
    }

    /// <summary>Forging is a life skill: a point does not raise it, a new character has the metals closed, level 49
    /// opens iron but not steel, and level 50 opens every metal and salvage itself.</summary>
    public static bool RunSalvage()
    {
        Player player = new Player();
        player.Attributes.Unspent = 60;
        // TooHardFor counts 1 for each closed metal, so a sum of 3 means copper, iron and steel are
        // all closed on a new character.
        if (TooHardFor(ForgeMaterial.Copper, player) + TooHardFor(ForgeMaterial.Iron, player) + TooHardFor(ForgeMaterial.Steel, player) != 3) return Say("    FLOOR: a new character has the metals open");
        if (AttributeRequests.Spend(player, Attribute.Forging).Done || player.Attributes.Forging != 0 || player.Attributes.Unspent != 60) return Say("    a point opened a bench: Forging is a life skill");
        // XpForLevel gives the total experience for a level, so granting it from zero lands
        // exactly on level 49.
        player.GainSkillXp(Attribute.Forging, LifeSkills.XpForLevel(49));
        if (player.Attributes.Forging != 49 || TooHardFor(ForgeMaterial.Steel, player) != 1 || TooHardFor(ForgeMaterial.Iron, player) != 0)
            return Say($"    at Forging {player.Attributes.Forging}: iron {TooHardFor(ForgeMaterial.Iron, player)}, steel {TooHardFor(ForgeMaterial.Steel, player)}");
        // Granting only the gap between the two totals lifts Forging from 49 to exactly 50.
        player.GainSkillXp(Attribute.Forging, LifeSkills.XpForLevel(50) - LifeSkills.XpForLevel(49));
        // Unspent must still be 60, because skill experience never draws on attribute points.
        return (TooHardFor(ForgeMaterial.Copper, player) + TooHardFor(ForgeMaterial.Iron, player) + TooHardFor(ForgeMaterial.Steel, player) == 0 && player.Attributes.Unspent == 60 && Salvage.UnlockedFor(player))
            || Say($"    forging {player.Attributes.Forging}, copper {TooHardFor(ForgeMaterial.Copper, player)}, iron {TooHardFor(ForgeMaterial.Iron, player)}, steel {TooHardFor(ForgeMaterial.Steel, player)}");
    }

    /// <summary>The client numbers its spend and sleep requests each in their own sequence, frames them under the bench
    /// ids, sends nothing before it holds a character, and queues the answers it hears without touching a local
    /// character's sheet.</summary>
    public static bool Leaves()
    {
        List<byte[]> sent = new List<byte[]>();
        using OnlineSession session = Joined(sent);
        // Spend requests share a counter with item requests: the item takes 1, and the spends take
        // 2 and 3. Sleep requests count on their own, taking 1 and 2.
        uint spendSeq = session.SendItem(new ItemRequest { Kind = ItemKind.Sort }), spend = session.SendSpend(Attribute.Forging), slept = session.SendSlept(),
            health = session.SendSpend(Attribute.Health), restedAgain = session.SendSlept();
        NetDataReader asked = new NetDataReader();
        // The first frame sent is the item request, so the spend is the second.
        asked.SetSource(sent[1]);
        // The first byte is the message id; the body starts after it.
        asked.GetByte();
        AttributeSpend request = AttributeSpend.Read(asked);
        bool held = session.HoldingCharacter;
        using OnlineSession blind = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "t", "T"), new RemotePlayers(), null);
        blind.SentForChecks = sent.Add;
        int beforeTheSheet = sent.Count;
        bool blank = blind.SendSpend(Attribute.Cooking) == 0 && blind.SendSlept() == 0 && sent.Count == beforeTheSheet;
        Player bench = Swordsmith(50);
        string holding = Holdings(bench);
        int forging = bench.Attributes.Forging;
        // The server's writes, parsed by the client as the bytes a peer sent.
        Hear(session, w => new AttributeSpent { Seq = spend, Outcome = ItemOutcome.Done, Attribute = 3, Value = 9, Unspent = 1, Line = "FORGING 9" }.Write(w));
        Hear(session, w => new SpawnSet { Seq = slept, Outcome = ItemOutcome.Refused, Kind = SpawnKind.Bed, Line = "THERE IS NO BED HERE TO SLEEP IN" }.Write(w));
        bool client = session.SpendsSent == 2 && session.SleepsSent == 2
            && session.SpendAnswers.TryDequeue(out AttributeSpent heard) && heard.Seq == spend && heard.Value == 9 && heard.Unspent == 1
            && session.SpawnAnswers.TryDequeue(out SpawnSet asleep) && asleep.Outcome == ItemOutcome.Refused
            && Holdings(bench) == holding && bench.Attributes.Forging == forging;
        // The sleep frame is the third sent, after the item and the first spend.
        return (spendSeq == 1 && spend == 2 && slept == 1 && health == 3 && restedAgain == 2
            && sent[1][0] == (byte)Msg.BenchAttribute && request.Seq == 2 && request.Attribute == 3 && sent[2][0] == (byte)Msg.BenchSleep && held && blank && client) ? true
            : Say($"    numbers {spendSeq},{spend},{slept},{health},{restedAgain}; held {held}; nothing from a waiting session {blank}; ids {sent[1][0]},{sent[2][0]}");
    }
}
