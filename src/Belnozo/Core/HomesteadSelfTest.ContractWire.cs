/*
 * Self-test checks for the homestead features, summed into one count through Check, where each
 * lambda either returns true or reports a failure through Say. The first check pins the wire ids
 * of HsMsg and its ask kinds, and uses reflection over the whole assembly to prove that no other
 * message family or core message shares the 40-49 block. The others check how land deeds are
 * recognised and who sells them, WorldFeature.Homestead and FeaturePlanner's clearing strokes, and
 * how Game.MarksOf turns homestead records into map marks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Belnozo.Online;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    private static int ContractWire() =>
        0
        + Check("the wire ids are reserved (HR67): HsMsg is 40-47 as written, 48-49 held, the block's First 40 and Last 49; it claims exactly its own ids, speaks to the client with the five that go that way, and shares no id with any other family or with the core's messages", () =>
        {
            // Each message is paired with the byte it must cast to, so a renumbered member is
            // named in the failure.
            var expected = new (Msg, byte)[] { (HsMsg.Ask, 40), (HsMsg.Result, 41), (HsMsg.Ledger, 42),
                (HsMsg.Content, 43), (HsMsg.PlanIs, 44), (HsMsg.PlanAsk, 45), (HsMsg.PlanUpload, 46), (HsMsg.PlanResult, 47) };
            foreach (var (message, id) in expected)
                if ((byte)message != id) return Say($"    {message} is {(byte)message}, not {id}");
            const byte hsFirst = HsMsg.First, hsLast = HsMsg.Last;
            if (hsFirst != 40 || hsLast != 49) return Say("    the block is not 40-49");
            // Every byte 0-255 is cast to Msg and probed, so Handles must be true for all ten ids
            // in 40-49, the two held ones included, and false everywhere else.
            if (Enumerable.Range(0, 256).Where(i => HsMsg.Handles((Msg)(byte)i)).Any(i => i < 40 || i > 49)
                || !Enumerable.Range(40, 10).All(i => HsMsg.Handles((Msg)(byte)i)))
                return Say("    Handles claims other ids than 40-49, or misses one");
            // Only the eight declared messages are filtered through ForClient, so the held 48-49
            // never reach this list.
            var toClient = expected.Select(i => i.Item1).Where(HsMsg.ForClient).Select(m => (byte)m).OrderBy(i => i).ToArray();
            if (!toClient.SequenceEqual(new byte[] { 41, 42, 43, 44, 47 })) return Say($"    the server-to-client ids are [{string.Join(", ", toClient)}], not 41 42 43 44 47");

            var that = typeof(HsMsg).Assembly;
            // Static classes appear to reflection as both abstract and sealed, so this finds every
            // static family in HsMsg's namespace that declares constant First and Last fields.
            var others = that.GetTypes().Where(t => t.IsAbstract && t.IsSealed && t != typeof(HsMsg) && t.Namespace == typeof(HsMsg).Namespace)
                .Select(t => (t.Name, First: t.GetField(nameof(HsMsg.First), BindingFlags.Public | BindingFlags.Static), Last: t.GetField(nameof(HsMsg.Last), BindingFlags.Public | BindingFlags.Static)))
                .Where(f => f.First is { IsLiteral: true } && f.Last is { IsLiteral: true })
                .Select(f => (f.Name, First: Convert.ToInt32(f.First!.GetRawConstantValue()), Last: Convert.ToInt32(f.Last!.GetRawConstantValue()))).ToList();
            // Without this floor, a reflection query that found nothing would pass the overlap
            // loop vacuously.
            if (others.Count < 10) return Say($"    FLOOR: only {others.Count} other families were found, which proves nothing about being apart from them");
            foreach (var (name, first, last) in others)
                if (first <= hsLast && last >= hsFirst) return Say($"    {name} ({first}-{last}) overlaps the homesteads' {hsFirst}-{hsLast}");
            if (Enum.GetValues<Msg>().Any(m => { byte id = (byte)m; return id >= hsFirst && id <= hsLast; })) return Say("    a core message sits in 40-49");

            // Every static literal of type Msg in every type of the assembly is collected with its
            // declaring type, so the next lines can tell HsMsg's constants from other families'.
            var declarations = that.GetTypes().SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
                .Where(f => f.IsLiteral && f.FieldType == typeof(Msg)).Select(f => (f.DeclaringType!, Id: Convert.ToInt32(f.GetRawConstantValue()))).ToList();
            // The count of at least 40 is a floor like the one above, and any constant outside
            // HsMsg that falls in the block fails.
            if (declarations.Count < 40 || declarations.Where(c => c.Item1 != typeof(HsMsg)).Any(c => c.Id is >= hsFirst and <= hsLast)) return Say("    another family declares a message in 40-49");
            if (declarations.Count(c => c.Item1 == typeof(HsMsg)) != 8) return Say("    HsMsg does not declare exactly its eight messages");
            // && binds tighter than ||, so Say runs only when an ask kind has a number other than
            // its listed one or the enum no longer has exactly ten members.
            return (new (HsAskKind, byte)[] { (HsAskKind.Claim, 1), (HsAskKind.Arrange, 2), (HsAskKind.Rename, 3), (HsAskKind.Hire, 4), (HsAskKind.Relinquish, 5), (HsAskKind.BuyDeed, 6), (HsAskKind.TakeBack, 7), (HsAskKind.GiveUpSquare, 8), (HsAskKind.Collect, 9), (HsAskKind.PutStoneBy, 10) }).All(k => (byte)k.Item1 == k.Item2)
                && Enum.GetValues<HsAskKind>().Length == 10 || Say("    an ask kind moved, or one was added without a number being decided");
        })
        + Check("the land deed's two tests (HR68): Is is true for the item whose id is land_deed and for nothing else (null, other ids, a lookalike, another case); SoldBy is true for the town's mayor AND for the mayor's assistant, whatever the case, and for nobody else", () =>
        {
            if (Items.LandDeeds.Id != "land_deed") return Say("    the deed's id is not land_deed");
            if (!Items.LandDeeds.Is(new Items.ItemDefinition { Id = "land_deed" })) return Say("    the deed is not a deed");
            // Both matching and non-matching ids are probed: a plural, a different case and an
            // empty id must all be rejected, which makes the match exact and case-sensitive.
            if (Items.LandDeeds.Is(null) || Items.LandDeeds.Is(new Items.ItemDefinition { Id = "fishing_pole" }) || Items.LandDeeds.Is(new Items.ItemDefinition { Id = "land_deeds" })
                || Items.LandDeeds.Is(new Items.ItemDefinition { Id = "Land_Deed" }) || Items.LandDeeds.Is(new Items.ItemDefinition { Id = "" }))
                return Say("    something else is taken for a deed");
            if (!Items.LandDeeds.SoldBy("mayor") || !Items.LandDeeds.SoldBy("mayor_assistant") || !Items.LandDeeds.SoldBy("MAYOR") || !Items.LandDeeds.SoldBy("Mayor_Assistant"))
                return Say("    the mayor or his assistant does not sell land");
            // A trailing space, a partial name and a plural must all fail, so SoldBy ignores case
            // but takes no prefix, suffix or trimming.
            if (Items.LandDeeds.SoldBy(null) || Items.LandDeeds.SoldBy("") || Items.LandDeeds.SoldBy("mayors") || Items.LandDeeds.SoldBy("armorer") || Items.LandDeeds.SoldBy("drafter") || Items.LandDeeds.SoldBy("assistant") || Items.LandDeeds.SoldBy("mayor "))
                return Say("    somebody else sells land");
            // This ties the seller test to real data: a shipped NPC type must have the exact id
            // that SoldBy accepts.
            var shipped = Items.NpcTypeDatabase.Shipped().FirstOrDefault(t => t.Id == "mayor");
            return shipped is not null && Items.LandDeeds.SoldBy(shipped.Id) || Say("    there is no shipped NPC type with the id the seller test names");
        })
        + Check("WorldFeature.Homestead (HR28): null on a feature nothing laid for a homestead, a string? the assembly can set, beside WildPoi; and FeaturePlanner.ClearingStrokes lists the story's strokes in the order they were set, as a snapshot a later Clear does not change", () =>
        {
            // SetMethod.IsAssembly is reflection's mark of an internal setter, so the property
            // must be readable everywhere but set only inside this assembly.
            if (typeof(World.Features.WorldFeature).GetProperty(nameof(World.Features.WorldFeature.Homestead)) is not { PropertyType: var type, GetMethod.IsPublic: true, SetMethod.IsAssembly: true }
                || type != typeof(string))
                return Say("    WorldFeature.Homestead is not a public-get, internal-set string");
            if (new Mark(new World.Features.RectI(0, 0, 1, 1)).Homestead != null) return Say("    a new feature belongs to a homestead");
            var mark = new Mark(new World.Features.RectI(0, 0, 1, 1)) { Homestead = "hs_abc" };
            if (mark.Homestead != "hs_abc" || mark.WildPoi != null) return Say("    Homestead was not kept, or moved WildPoi");

            var planner = new World.Features.FeaturePlanner(7, new Flat());
            if (planner.ClearingStrokes.Count != 0) return Say("    a new planner has clearings");
            planner.Clear(0f, 0f, 100f, 0f, 40f);
            // The list is captured before the second Clear, so its count staying at 1 below shows
            // ClearingStrokes hands out a snapshot and not a live view.
            var first = planner.ClearingStrokes;
            planner.Clear(-50f, 20f, -50f, 220f, 12f);
            var second = planner.ClearingStrokes;
            if (first.Count != 1 || second.Count != 2) return Say($"    the strokes are {first.Count} then {second.Count}, not 1 then 2");
            // Clear's five arguments become the two ends of a stroke and its radius, in that
            // order.
            if (second[0] != new World.Features.FeaturePlanner.ClearingStroke(new(0f, 0f), new(100f, 0f), 40f)
                || second[1] != new World.Features.FeaturePlanner.ClearingStroke(new(-50f, 20f), new(-50f, 220f), 12f))
                return Say("    the strokes are not in the order set, with their radii");
            // Clearings must count the same strokes the list shows.
            return planner.Clearings == 2 || Say("    the count of clearings and the strokes disagree");
        })
        + Check("the map carries the land: MapScreen.Homesteads is a list the game hands in when the map opens (empty until it does), of centre, name, owner, squares and whose it is; the game's marks (Game.MarksOf) put each at its founding square's CENTRE, count its squares and say whose it is", () =>
        {
            if (typeof(MapScreen).GetProperty(nameof(MapScreen.Homesteads)) is not { PropertyType: var type, CanWrite: true } || type != typeof(IReadOnlyList<MapHomestead>))
                return Say("    MapScreen.Homesteads is not a settable IReadOnlyList<MapHomestead>");
            var mark = new MapHomestead(10, -20, "A", "B", 3, true);
            if (mark.X != 10 || mark.Z != -20 || mark.Name != "A" || mark.Owner != "B" || mark.Squares != 3 || !mark.Mine)
                return Say("    MapHomestead is not (X, Z, Name, Owner, Squares, Mine)");

            var mine = FullRecord();
            // Owner 0 matches the viewer id passed to MarksOf below, so this record must come back
            // marked as the player's own.
            mine.Owner = 0L;
            var them = Small("hs_theirs", 9L, 3);
            // The middle argument is the square's side and the last is the viewing account, so the
            // marks are centred with half of 200 added to each corner.
            var all = Game.MarksOf(new[] { mine, them }, 200, 0L);
            if (all.Count != 2) return Say($"    {all.Count} marks for two homesteads");
            var first = all[0];
            if (first.X != -12345572 || first.Z != 8000108 || first.Name != "MIRA'S HOMESTEAD" || first.Owner != "MIRA"
                || first.Squares != 4 || !first.Mine) return Say($"    the first mark is {all[0]}: the founding square's centre (corner + 100), its name, owner, 4 squares, the player's own");
            // The same record gives X 900 with side 200 and 1000 with side 400 below, and Z -1500
            // then -1400: each moves by half the change in side, so the corner is 800, -1600.
            if (all[1].X != 900 || all[1].Z != -1500 || all[1].Squares != 3 || all[1].Mine) return Say($"    the second mark is {all[1]}: another account's land is not the player's own");
            // With viewer 9, the record that was someone else's above is now Mine, and an empty
            // input must give no marks.
            var theirs = Game.MarksOf(new[] { them }, 400, 9L);
            if (theirs is not { Count: 1 } || theirs[0].X != 1000 || theirs[0].Z != -1400 || !theirs[0].Mine
                || Game.MarksOf(Array.Empty<World.Homesteads.HomesteadRecord>(), 200, 0L).Count != 0) return Say("    the centre does not follow the square's side, or an owner's own land is not theirs");
            return true;
        });
}
