/*
 * Checks the homestead save contract by building a fully populated record, copying it, writing it
 * to JSON and reading it back, then comparing each result against the original property by
 * property. ContractRecords runs six Check blocks, adds each block's result to a running failure
 * count and returns that count. Each block is a delegate that returns true when it passes, or
 * otherwise Say's result with a message. The blocks cover record and whole-save round trips, the
 * exact keys each contract class writes, Copy's independence from its source and its handling of
 * nulls, the defaults read from a save without the four homestead keys, the pinned id and the
 * default name rules. FullRecord is the shared source for most of the comparisons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// The homesteads' checks against a save that already exists: the round trips
/// and the cloning at the save boundary.
/// </summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>A homestead with every property filled — the square run packed, every value non-default, a full plan and a full stamp: if a property is left out of <see cref="HomesteadRecord.Copy"/> or the JSON, a round trip over it comes back changed.</summary>
    internal static HomesteadRecord FullRecord()
    {
        // Some values are chosen so that a lossy path would show. Owner 4000000001 is above
        // int.MaxValue (2147483647), so narrowing it to int would change it. The founder
        // coordinates and one square are negative, and one road run is 400000 long.
        var record = new HomesteadRecord
        {
            Id = "hs_0123456789ab",
            Owner = 4000000001L,
            OwnerName = "MIRA",
            Name = "MIRA'S HOMESTEAD",
            FounderX = -12345672,
            FounderZ = 8000008,
            Squares = new List<Lattice>(4)
                { new Lattice(0, 0), new Lattice(1, 0), new Lattice(1, 1), new Lattice(-2, 3) },
            Desk = new DeskSpot { X = 100, Z = 100, Rotation = 3 },
            Revision = 7,
            FoundedUtc = 1800000000L,
            Stamp = new WorldStamp
                { RingPrint = 11, LayoutPrint = 22, Network = 33, PoiPrint = 44, Audit = 55 },
            Review = true,
            Station = new BalloonStation { X = 130, Z = 90, Rotation = 2 },
            Plan = new HomesteadPlan
            {
                Buildings = new List<PlacedBuilding>(2)
                {
                    new PlacedBuilding { Plan = "cottage_small", X = 40, Z = 50, Rotation = 1,
                        Suspended = true },
                    // A saved plan has its own hp_ id.
                    new PlacedBuilding { Plan = "hp_0123456789abcdef",
                        X = 60, Z = 150, Rotation = 3, Suspended = false }
                },
                Props = new List<PlacedProp>(2)
                {
                    new PlacedProp { Asset = "table_oak", X = 41, Z = 52, Rotation = 2,
                        Suspended = true },
                    new PlacedProp { Asset = "chair_oak", X = 44, Z = 52, Rotation = 0 }
                },
                Roads = new List<CellRun>(2)
                    { new CellRun(5, 10, 20), new CellRun(6, 12, 400000) },
                Plots = new List<CellRun> { new CellRun(30, 30, 40) },
                Walls = new List<CellRun>(2) { new CellRun(0, 0, 200), new CellRun(199, 0, 200) },
                TreeClear = new List<CellRun> { new CellRun(70, 80, 9) },
                SuspendedWalls = new List<CellRun> { new CellRun(SurfaceFloor, 1, 2) },
                WallGates = new List<Cell> { new Cell(100, 0), new Cell(-1, 199) }
            }
        };

        return record;
    }

    /// <summary>
    /// Returns how many of its checks failed, so 0 means every contract check passed.
    /// </summary>
    private static int ContractRecords()
    {
        int failed = 0;

        // The fixture's completeness is checked first. A property left at its default on both
        // sides would compare equal even if Copy or the JSON dropped it.
        failed += Check("a homestead round-trips the save's JSON whole - copied, written, read back, and every property says what it did (FLOOR: the fixture has every property filled; a Copy that forgets a field makes this red); every class of the contract writes EXACTLY its settable properties - nothing worked out (a LayerKey or an IsEmpty in the JSON is weight in the 256 KB cap and the server row)", delegate {
            var original = FullRecord();
            // A non-null result names the first property still at its default, and the check stops
            // before any comparison.
            string unfilled = Unfilled(original, "record");
            if (unfilled != null)
                return Say("    FLOOR: the fixture leaves " + unfilled + " at its default, which proves nothing about it");
            // The copy is what gets serialized, not the original. That puts both Copy and the JSON
            // on one path, and a field dropped by either one differs from the original.
            var copy = original.Copy();
            string lostInCopy = Differs(original, copy, "copy");
            if (lostInCopy != null) return Say("    Copy lost " + lostInCopy);
            string blob = copy.ToJson();
            var read = HomesteadRecord.FromJson(blob);
            if (read == null) return Say("    the record's own JSON was not read back");
            string lost = Differs(original, read, "back");
            if (lost != null) return Say("    the JSON lost " + lost);
            // The blob is parsed a second time to check its raw key names, which are camelCase as
            // written by the record's own ToJson.
            var json = JsonNode.Parse(blob).AsObject();
            var carries = new[]
                { "id", "owner", "ownerName", "name", "founderX", "founderZ", "squares",
                    "desk", "revision", "foundedUtc", "stamp", "review", "station", "plan" };
            // When a key is missing, the message lists every key actually present so the missing
            // one can be spotted.
            if (carries.Any(key => !json.ContainsKey(key)))
                return Say("    a key is missing from " + string.Join(", ",
                    json.Select(kv => kv.Key)));
            // The JSON writes exactly the object's settable properties, for every class of the
            // contract.
            var coats = new object[] { original, original.Desk, original.Station,
                original.Plan.Buildings[0], original.Plan.Props[0], original.Plan,
                original.Stamp, new HomesteadOwed { Deeds = 1, Stone = 2, Assets = new List<string> { "lamp_post" } },
                new SavedPlan { Id = "hp_x", Name = "N", Owner = 1, Packed = "P" } };
            // The written keys of each object are compared with its publicly settable properties.
            // A get-only or derived property that gets serialized appears in the written list but
            // not in the settable list, so the check fails.
            foreach (object coat in coats)
            {
                // Serializing with the runtime type writes the concrete class's properties. Using
                // SaveSystem.JsonOptions keeps the key naming the same as in the real save.
                // Ordinal sorting makes the comparison independent of declaration order.
                var written = JsonNode.Parse(JsonSerializer.Serialize(coat, coat.GetType(), SaveSystem.JsonOptions)).AsObject()
                    .Select(kv => kv.Key).OrderBy(k => k, StringComparer.Ordinal).ToList();
                // A property with a non-public setter is not counted as settable.
                var writable = Readable(coat.GetType()).Where(p => p.CanWrite && p.SetMethod.IsPublic).Select(p => ToCamel(p.Name))
                    .OrderBy(k => k, StringComparer.Ordinal).ToList();
                // Both lists are sorted, so SequenceEqual fails on an extra key as well as on a
                // missing one.
                if (!written.SequenceEqual(writable))
                    return Say($"    {coat.GetType().Name} writes [{string.Join(", ", written)}], its settable properties are [{string.Join(", ", writable)}]");
            }
            // Writing the read-back record a second time must give the identical text, which shows
            // the JSON is stable across a full cycle and not merely equal in value.
            return original.SameAs(read) && blob == read.ToJson()
                ? true : Say("    the record's text is not the same the second time round");
        });

        // Each class's Copy is checked on its own for value equality and for sharing no reference
        // with its source, and then against null members.
        failed += Check("every class of the contract has a Copy that keeps every property and shares nothing - the desk, the station, a building, a prop, the plan, the stamp, the purse, a drafted plan, the record - and copes with the nulls a hand-written save may hold", delegate {
            var full = FullRecord();
            var cases = new (string name, object source, object copy)[]
            {
                ("DeskSpot", full.Desk, full.Desk.Copy()),
                ("BalloonStation", full.Station, full.Station.Copy()),
                ("PlacedBuilding", full.Plan.Buildings[0], full.Plan.Buildings[0].Copy()),
                ("PlacedProp", full.Plan.Props[0], full.Plan.Props[0].Copy()),
                ("HomesteadPlan", full.Plan, full.Plan.Copy()),
                ("WorldStamp", full.Stamp, full.Stamp.Copy()),
                ("HomesteadOwed", OwedFixture(), OwedFixture().Copy()),
                ("SavedPlan", SavedPlanFixture(), SavedPlanFixture().Copy()),
                ("HomesteadRecord", full, full.Copy())
            };
            foreach (var (name, source, copy) in cases)
            {
                // Copy returning its own source would pass Differs trivially, so identity is
                // rejected first.
                if (ReferenceEquals(source, copy))
                    return Say("    " + name + ".Copy returned the same object");
                string lost = Differs(source, copy, name);
                if (lost != null) return Say("    " + name + ".Copy lost " + lost);
                // A non-null result names a member that both the source and the copy reach through
                // the same reference.
                string shared = Shared(source, copy, name);
                if (shared != null) return Say($"    {name}.Copy shares {shared} with its source");
            }
            // A hand-written save may hold a null where a homestead's lists or a plan's objects
            // should be: never an exception in the write path, an empty-but-usable value in the
            // copy.
            var holed = FullRecord();
            // The four members are nulled on a full record, so everything else stays filled while
            // only the null handling is tested.
            holed.Squares = null; holed.Desk = null; holed.Stamp = null; holed.Plan = null;
            var clearedCopy = holed.Copy();
            // Copy is expected to turn null into usable empties: an empty squares list, and
            // non-null desk, stamp and plan objects, with the plan's road list present and empty.
            if (clearedCopy.Squares.Count != 0 || clearedCopy.Desk == null
                || clearedCopy.Stamp == null || clearedCopy.Plan == null
                || clearedCopy.Plan.Roads.Count != 0)
                return Say("    a record with null lists and objects did not copy to empty ones");
            // A list holding a single null building must copy to an empty list, so Copy drops null
            // elements rather than copying them. Null Props and Walls lists must come back empty.
            var holedPlan = new HomesteadPlan { Buildings = new List<PlacedBuilding>(1) { null },
                Props = null, Walls = null };
            var planCopy = holedPlan.Copy();
            return planCopy.Buildings.Count == 0 && planCopy.Props.Count == 0
                   && planCopy.Walls.Count == 0
                ? true : Say("    a plan with a null building and null lists did not copy to empty ones");
        });

        failed += Check("a save with no homesteads writes the keys it always wrote plus the four new ones at their defaults - homesteads [], homesteadPlans [], an empty purse (deeds, stone and assets, and no other key), a high-water mark of 0 - and the property list gained those four and nothing else the base had; a purse is empty only with no deed, no stone and no asset", delegate {
            // Property names are camelCased to match the JSON keys. The check then confirms that
            // no base property was removed and that all four new ones exist.
            var properties = typeof(SaveData).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Select(p => ToCamel(p.Name)).ToHashSet();
            var lost = BaseSaveKeys.Where(k => !properties.Contains(k)).ToList();
            if (lost.Count > 0) return Say("    SaveData lost: " + string.Join(", ", lost));
            if (NewSaveKeys.Any(k => !properties.Contains(k)))
                return Say("    SaveData lacks one of the four new properties");
            // A default SaveData is serialized to see what a save with no homesteads writes.
            var json = JsonNode.Parse(SaveSystem.ToJson(new SaveData())).AsObject();
            if (json["homesteads"] is not JsonArray { Count: 0 })
                return Say("    homesteads is not written as an empty list");
            if (json["homesteadPlans"] is not JsonArray { Count: 0 })
                return Say("    homesteadPlans is not written as an empty list");
            // owed is bound only when the node is an object. Casting a missing node to int? gives
            // null, which is not 0, so an absent deeds or stone key also fails.
            if (json["homesteadOwed"] is not JsonObject owed || (int?)owed["deeds"] != 0
                || (int?)owed["stone"] != 0 || owed["assets"] is not JsonArray { Count: 0 })
                return Say("    the purse is not written empty");
            // Exactly the three keys, and no other.
            if (owed.Select(kv => kv.Key).OrderBy(k => k, StringComparer.Ordinal)
                    .SequenceEqual(new[] { "assets", "deeds", "stone" }) is not true)
                return Say("    the purse is written as [" + string.Join(", ",
                    owed.Select(kv => kv.Key)) + "], not deeds, stone and assets alone");
            // A deed, a stone or an asset owed is each enough to make the purse not empty.
            if (new HomesteadOwed { Assets = new List<string> { "lamp_post" } }.IsEmpty
                || new HomesteadOwed { Stone = 1 }.IsEmpty
                || new HomesteadOwed { Deeds = 1 }.IsEmpty
                || !new HomesteadOwed().IsEmpty || !new HomesteadOwed { Deeds = -2 }.IsEmpty)
                return Say("    IsEmpty is not 'no deed, no stone and no asset'");
            // The pattern `is not 0` on int? also fails when the key is absent, because the null
            // cast never matches 0.
            if ((int?)json["homesteadsHeldMost"] is not 0)
                return Say("    the high-water mark is not written as 0");
            // These are the keys a default save wrote before homesteads existed, and each must
            // still appear.
            var written = new[] { "dungeons", "pois", "homes", "homesBought", "travel", "explored",
                "posts", "vehicles", "learned", "townBoards", "townJobs", "merchants",
                "achievements", "quests", "graves", "version", "name", "seed", "player",
                "inventory", "blocks", "resources", "crops" };
            var gone = written.Where(k => !json.ContainsKey(k)).ToList();
            return gone.Count == 0 ? true : Say("    a default save no longer writes: " + string.Join(", ", gone));
        });

        failed += Check("the homesteads travel the save and come back: a save that holds land, a drafted plan, a purse and a mark reads back exactly through ToJson and FromJson - and a save from before the system (the four keys cut out) reads the defaults", delegate {
            var save = new SaveData { Name = "homestead round trip", Homesteads = new List<HomesteadRecord> { FullRecord() },
                HomesteadPlans = new List<SavedPlan>
                    { new SavedPlan { Id = "hp_0123456789abcdef", Name = "MY BARN",
                        Owner = 9, Packed = "H4sIAAAAAAAA" } },
                HomesteadOwed = new HomesteadOwed { Deeds = 3, Stone = 400,
                    Assets = new List<string> { "bench_carpenter" } },
                HomesteadsHeldMost = 2 };
            // first is the same object as save, so the comparisons below are between the source
            // and what FromJson built.
            var first = save;
            string json = SaveSystem.ToJson(first);
            var read = SaveSystem.FromJson(json);
            if (read == null) return Say("    the save was not read back");
            string lostHome = Differs(first.Homesteads, read.Homesteads, "homesteads");
            if (lostHome != null) return Say("    " + lostHome);
            string lostPlan = Differs(first.HomesteadPlans, read.HomesteadPlans, "plans");
            if (lostPlan != null) return Say("    " + lostPlan);
            string lostOwed = Differs(first.HomesteadOwed, read.HomesteadOwed, "owed");
            if (lostOwed != null) return Say("    " + lostOwed);
            if (read.HomesteadsHeldMost != 2) return Say("    the high-water mark was lost");
            // Removing the four homestead keys from the written text imitates a save made before
            // the system existed.
            var noKeys = JsonNode.Parse(json).AsObject();
            foreach (string key in NewSaveKeys) noKeys.Remove(key);
            var defaults = SaveSystem.FromJson(noKeys.ToJsonString());
            // The property pattern also fails when FromJson returns null, or when any list or the
            // purse is null, because a null never matches a nested Count or IsEmpty.
            return defaults is { Homesteads.Count: 0, HomesteadPlans.Count: 0, HomesteadsHeldMost: 0,
                HomesteadOwed.IsEmpty: true }
                ? true : Say("    a save with none of the four keys did not read as no land and an empty purse");
        });

        failed += Check("a homestead's id is 'hs_' and twelve hex digits of a hash that is the same in every process: the same founding is the same id, a different owner, square or time is another, and the value is pinned", delegate {
            string id = HomesteadRecord.IdFor(42, -1024, 2048, 1800000000L);
            // A length of 15 is the 3-character prefix plus 12 digits. Comparing with the
            // lower-cased id rejects upper-case hex.
            if (id.Length != 15 || !id.StartsWith("hs_", StringComparison.Ordinal)
                || id.Substring(3).Any(c => !Uri.IsHexDigit(c)) || id != id.ToLowerInvariant())
                return Say("    '" + id + "' is not hs_ and twelve lower-case hex digits");
            if (id != HomesteadRecord.IdFor(42, -1024, 2048, 1800000000L))
                return Say("    the same founding gave two ids");
            // Each founding changes exactly one input: the owner by 1, x or z by 8, or the time by
            // 1. The case 42 + 2^32 differs only above the low 32 bits of the owner, so a hash of
            // a truncated owner would collide with the fixed founding.
            var others = new[] { HomesteadRecord.IdFor(43, -1024, 2048, 1800000000L),
                HomesteadRecord.IdFor(42, -1016, 2048, 1800000000L),
                HomesteadRecord.IdFor(42, -1024, 2056, 1800000000L),
                HomesteadRecord.IdFor(42, -1024, 2048, 1800000001L),
                HomesteadRecord.IdFor(42 + 0x1_0000_0000L, -1024, 2048, 1800000000L),
                HomesteadRecord.IdFor(0, 0, 0, 0) };
            // All seven ids are expected to be distinct, so the Distinct count must equal
            // others.Length + 1.
            if (others.Append(id).Distinct().Count() != others.Length + 1)
                return Say("    two different foundings share an id");
            // Pinned, or it is not pinned: the server, another process and the next build say
            // the same id for the same founding.
            return id == "hs_0759c5772f4d" ? true
                : Say($"    the id of the fixed founding is '{id}', pinned '{"hs_0759c5772f4d"}'");
        });

        failed += Check("a name: the default is 'OWNER'S HOMESTEAD' in capitals and never longer than 24 (a long owner is cut, not the suffix), 'MY HOMESTEAD' for nobody", delegate {
            // Lower-case input comes back in capitals, and both whitespace-only and null owners
            // fall back to the same generic name.
            if (HomesteadRecord.DefaultName("mira") != "MIRA'S HOMESTEAD"
                || HomesteadRecord.DefaultName("  ") != "MY HOMESTEAD"
                || HomesteadRecord.DefaultName(null) != "MY HOMESTEAD")
                return Say("    the default names are wrong");
            // The suffix "'S HOMESTEAD" is 12 characters, which leaves room for 12 characters of
            // the owner. For this 26-letter owner, requiring the first 12 letters plus the suffix
            // within 24 characters pins the result at exactly 24, cut from the owner's end.
            string long24 = HomesteadRecord.DefaultName("abcdefghijklmnopqrstuvwxyz");
            return long24 != null && long24.Length <= 24 && long24.EndsWith("'S HOMESTEAD", StringComparison.Ordinal)
                   && long24.StartsWith("ABCDEFGHIJKL", StringComparison.Ordinal)
                ? true : Say("    the default names are wrong");
        });

        // The result is the sum of the six Check results.
        return failed;
    }

    /// <summary>camelCase: first letter lower, the rest untouched.</summary>
    private static string ToCamel(string name)
    {
        // Only the first character is lowered. For example, "HomesteadsHeldMost" becomes
        // "homesteadsHeldMost", and "ID" becomes "iD". An empty name is returned unchanged so that
        // name[0] is never read.
        return name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name.Substring(1);
    }
}
