using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using LiteNetLib;
using NAudio.Wave;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// THE BANK: draws a village from its own layout and proves a village without a
    /// bank has no teller; on a copy of that layout with the bank placed by hand at
    /// the chain's spot, proves the bank STANDS AT THE SPOT and ITS TELLER STANDS
    /// INSIDE, the desk greys a second (THE VILLAGE HAS ONE ALREADY) and the tax
    /// counts it; then proves the same for EVERY shipped layout that lists one, and
    /// that every shipped NPC type that lives in a building ships its own file.
    /// </summary>
    private static int SpecialBank()
    {
        int problems = 0;
        problems += SpecialCheck(
            "THE BLOCK BANK STANDS WITH ITS TELLER: a village whose layout lists one has the teller inside it, the desk greys a second (THE VILLAGE HAS ONE ALREADY), the tax counts it - and a village without one has no teller",
            () =>
            {
                string bank = "block_bank";
                if (StructureLibrary.Find(bank) == null)
                    return Say($"    FLOOR: the structure library has no '{bank}'");
                var a = SpecialTown.Stand(out var e, null);
                if (a == null)
                    return Say($"    FLOOR: {e}");
                SettlementLayout hand;
                try
                {
                    // THE SPAWN HALF: a village without the bank has no banker at all
                    if (!a.Effective.Buildings.Any(b => b.Structure == bank)
                        && a.Spawner.For(a.Site).Any(v => v.TypeId == "banker"))
                        return Say("    a teller stands in a village with no bank");
                    var spot = a.Spot;
                    // the chain's own layout, its banks left out and one bank placed
                    // by hand at the chain's spot
                    hand = SettlementLayouts.ById(a.LayoutId).Copy();
                    hand.Id += "--hand-bank";
                    // Every bank the layout already lists is removed first, so the village holds
                    // exactly the one placed at the chain's spot.
                    hand.Buildings.RemoveAll(b => b.Structure == bank);
                    hand.Buildings.Add(SpecialB(bank, spot.X, spot.Z, spot.Rotation));
                }
                finally
                {
                    // Letting the chain's village go here, and leaving a problem text behind,
                    // means SpecialRig returns null with that message and stands nothing new until
                    // SpecialChain clears both fields again.
                    a.Dispose();
                    _specialRig = null;
                    _specialProblem = "the chain's village was let go for the hand-placed bank's";
                }

                // the plan half: a real village stood from THAT layout stands the
                // bank at its layout spot, with exactly one teller inside it
                using var t = SpecialTown.Stand(out e, hand);
                if (t == null)
                    return Say($"    FLOOR: {e}");
                var feats = new List<WorldFeature>();
                // The search square reaches 220 blocks each way from the village centre, 440
                // across.
                t.Generator.Features.Collect(new RectI(t.X - 220, t.Z - 220, t.X + 220, t.Z + 220), feats);
                var bankFeat = feats.OfType<StructureFeature>().FirstOrDefault(f => f.Name == bank);
                if (bankFeat == null)
                    return Say("    the planner stands no bank the layout lists");
                var tellers = t.Spawner.For(t.Site).Where(v => v.TypeId == "banker").ToList();
                // Short-circuit matters here: tellers[0] is read only when exactly one teller
                // exists. The margin of 4 lets a teller standing in the doorway's mouth, just
                // outside the wall, still count as inside.
                if (tellers.Count != 1 || !SpecialInside(bankFeat.Footprint, tellers[0].Feet, 4))
                    return Say($"    {tellers.Count} tellers stand in the bank (at {string.Join(", ", tellers.Select(d => d.Feet))}, the bank at {bankFeat.Footprint})");
                var offer = VillageCatalogue.Offered(t.Site, t.Tier, t.Effective)
                    .FirstOrDefault(r => r.Structure == bank);
                if (offer == null || offer.Buyable || offer.Reason != "THE VILLAGE HAS ONE ALREADY")
                    return Say("    the desk does not grey a second bank in a village whose layout lists one");
                var sans = t.Effective.Copy();
                sans.Buildings.RemoveAll(b => b.Structure == bank);
                // Say runs only when the counts differ. The tax must count exactly one building
                // more with the bank than without it.
                return VillageBuildings.Count(t.Effective, t.Tier) == VillageBuildings.Count(sans, t.Tier) + 1
                    || Say("    the tax does not count the bank");
            })
          + SpecialCheck(
            "EVERY LAYOUT THAT LISTS A BLOCK BANK STANDS IT WITH ITS TELLER: each shipped layout with a bank in it, drawn as a village, has the bank standing and exactly one teller inside it",
            () =>
            {
                // a copy of every shipped layout that lists the bank, stood as a
                // village through the same walk the game runs - the bank STANDING in
                // its footprint with EXACTLY ONE teller in it
                string bank = "block_bank";
                var wired = SettlementLayouts.All
                    .Where(l => l.Buildings.Any(b => b.Structure == bank))
                    .ToList();
                if (wired.Count == 0)
                {
                    Console.WriteLine("    (no shipped layout lists a Block Bank yet - the Gamemaker places them in the Settlement Forge)");
                    return true;
                }
                int stood = 0, unreachable = 0;
                foreach (var layout in wired)
                {
                    // Each layout is copied and suffixed, so standing it as a village never alters
                    // the shipped list being walked.
                    var w = layout.Copy();
                    w.Id += "--bank-check";
                    using var rig = SpecialTown.Stand(out string err, w);
                    if (rig == null)
                    {
                        // a layout that stands no village for this proof is counted,
                        // so a world where EVERY one is unreachable fails loudly
                        unreachable++;
                        Console.WriteLine($"    ({layout.Id}: no village to stand it in - {err})");
                        continue;
                    }
                    var feats = new List<WorldFeature>();
                    rig.Generator.Features.Collect(
                        new RectI(rig.X - 220, rig.Z - 220, rig.X + 220, rig.Z + 220), feats);
                    var bk = feats.OfType<StructureFeature>().FirstOrDefault(f => f.Name == bank);
                    if (bk == null)
                        return Say($"    {layout.Id}: the planner stands no bank the layout lists");
                    var tellers = rig.Spawner.For(rig.Site).Where(v => v.TypeId == "banker").ToList();
                    if (tellers.Count != 1 || !SpecialInside(bk.Footprint, tellers[0].Feet, 4))
                        return Say($"    {layout.Id}: {tellers.Count} tellers stand in the bank (at {string.Join(", ", tellers.Select(d => d.Feet))}, the bank at {bk.Footprint})");
                    stood++;
                    Console.WriteLine($"    {layout.Id}: the bank stands and its teller is inside");
                }
                // The proof passes only if at least one layout was really stood. When every listed
                // layout was unreachable, it fails.
                return stood > 0 || Say($"    FLOOR: {wired.Count} layouts list a bank and none could be drawn as a village ({unreachable} unreachable)");
            })
          + SpecialCheck(
            "EVERY SHIPPED NPC TYPE THAT LIVES IN A BUILDING HAS ITS FILE IN content/npc-types: the library seeds only a BRAND NEW folder (NpcTypeDatabase.Seed), so a type whose file is not shipped never stands in an install that already has people - the Block Bank stood empty in the Gamemaker's own game for this",
            () =>
            {
                // THE PACKAGING FLOOR: the library seeds a folder only when it is
                // brand new, so every shipped type that lives in a building must ship
                // as its own file - else an install that already has people never
                // gains him
                foreach (var t in NpcTypeDatabase.Shipped().Where(t => t.Building.Length > 0))
                {
                    // The file is named after the type's id, so a shipped type counts as packaged
                    // only when content/npc-types holds the matching json file.
                    string file = Path.Combine(Paths.NpcTypes, t.Id + ".json");
                    if (!File.Exists(file))
                        return Say($"    '{t.Id}' lives in '{t.Building}' and has no file ({file}): an existing install would never be seeded with him");
                }
                return true;
            });
        return problems;
    }

    /// <summary>The village the chain stands on: stood once and kept for every step;
    /// a village that could not be stood is remembered as the problem.</summary>
    private static SpecialTown? SpecialRig()
    {
        if (_specialRig != null)
            return _specialRig;
        // A remembered problem is final: once a village could not be stood, or was let go by the
        // bank check, every later step floors on that message instead of trying to stand another
        // village.
        if (_specialProblem.Length > 0)
            return null;
        _specialRig = SpecialTown.Stand(out string err);
        if (_specialRig == null)
            _specialProblem = err ?? "the village could not be stood";
        else
            Console.WriteLine($"    (the chain's village: {_specialRig.Site.Name} at {_specialRig.X},{_specialRig.Z} drawn from {_specialRig.LayoutId}; the office goes at ({_specialRig.Spot.X},{_specialRig.Spot.Z}) turned {_specialRig.Spot.Rotation})");
        return _specialRig;
    }

    /// <summary>
    /// Only villagers of this village's site, keyed by its X and Z, are counted. Villagers of other
    /// villages with the same type do not match.
    /// </summary>
    private static bool SpecialHas(SpecialTown t, string type) =>
        t.Villagers.Any(v => v.Site == (t.X, t.Z) && v.TypeId == type);

    private static BuildingDatabase SpecialDesigns()
    {
        // The designs are loaded once and kept until SpecialChain clears them, so every table
        // search in one run reads the same data.
        if (_specialDesigns == null)
        {
            var designs = new BuildingDatabase(Paths.Buildings);
            designs.Load();                                   // THE GAME'S OWN DESIGNS
            _specialDesigns = designs;
        }
        return _specialDesigns;
    }

    /// <summary>True when a drafting table stands within the footprint, found by the
    /// furniture search from the footprint's centre just above its ground.</summary>
    private static bool SpecialTableStands(SpecialTown t, RectI footprint, int groundY)
    {
        // The 0.5 aims at the middle of the centre cell. The 2 lifts the search point just above
        // the footprint's ground, so it starts in the room rather than in the floor.
        var a = new Vector3(footprint.CentreX + 0.5f, groundY + 2f, footprint.CentreZ + 0.5f);
        var near = new BuildingFurniture(t.World, SpecialDesigns()).Near(a);
        // Floor rather than a cast keeps negative coordinates in the right cell. -0.5 floors to
        // -1, while a cast would give 0 and shift the cell by one.
        return near.Any(p => Benches.KindOf(p.Asset) == BenchKind.Drafting && footprint.Contains(
            (int)MathF.Floor(p.Position.X), (int)MathF.Floor(p.Position.Z)));
    }

    /// <summary>A second spot in the same village for one more copy of the same
    /// building: one the placer accepts against the village without the first copy,
    /// and clear of the first copy's footprint grown by 8.
    /// Null when no spot fits one more copy.</summary>
    private static SettlementLayoutBuilding? SpecialSecondSpot(SpecialTown t, SettlementLayoutBuilding first)
    {
        string structure = SpecialOffice;
        var extended = t.Effective.Copy();
        // The first copy is taken out before placing, so the placer judges the second spot against
        // the village without it. The grown footprint below keeps the two copies apart instead.
        extended.Buildings.RemoveAll(b => VillageEdit.SameBuilding(b, first));
        var sdef = StructureLibrary.Find(structure);
        var (bx0, bz0, bx1, bz1) = StructureFeature.Anchor(
            t.X + first.X, t.Z + first.Z, sdef.SizeX, sdef.SizeZ, first.Rotation);
        // The first copy's footprint is grown by 8 on every side, so the second copy also keeps
        // clear of the ground right around the first.
        var firstFootprint = RectI.FromSize(bx0, bz0, bx1, bz1).Expanded(8);
        var candidates = new List<(int x, int z, int rot)>();
        // The grid is 47 steps on each axis from -140 to 140, times 4 turns, for 8,836 candidates.
        // OrderBy is stable, so spots at equal distance keep their x, z, turn order.
        for (int x = -140; x <= 140; x += 6)
            for (int z = -140; z <= 140; z += 6)
                for (int rot = 0; rot < 4; rot++)
                    candidates.Add((x, z, rot));
        // NEAREST the village's own ground first
        foreach (var (x, z, rot) in candidates.OrderBy(s => s.x * s.x + s.z * s.z))
        {
            // CanAdd returns a reason when it refuses the spot and null when it accepts it, so any
            // non-null result skips the candidate.
            if (VillagePlacement.CanAdd(t.Site, extended, t.Base, t.Tier, structure,
                    x, z, rot, t.Generator) != null)
                continue;
            var (ax, az, bx, bz) = StructureFeature.Anchor(
                t.X + x, t.Z + z, sdef.SizeX, sdef.SizeZ, rot);
            if (!RectI.FromSize(ax, az, bx, bz).Overlaps(firstFootprint))
                return new SettlementLayoutBuilding { Structure = structure, X = x, Z = z, Rotation = rot };
        }
        return null;
    }

    /// <summary>True when the feet's cell sits inside the footprint, grown by the given
    /// margin (a doorway's mouth stands just outside the door).</summary>
    private static bool SpecialInside(RectI footprint, Vector3 feet, int margin) =>
        footprint.Expanded(margin).Contains((int)MathF.Floor(feet.X), (int)MathF.Floor(feet.Z));

    /// <summary>THE CHAIN: every step's own proof, in the order a player earns the right.</summary>
    private static int SpecialChain()
    {
        int problems = 0;
        // Both fields are cleared first, so a problem text left behind by the bank check cannot
        // floor every step of the chain before it starts.
        _specialRig = null;
        _specialProblem = "";
        try
        {
            problems += SpecialBuy();             // buy -> judged -> committed -> drawn -> tax counts it
            problems += SpecialPeople();          // the spawner stands the built office's NPC
            problems += SpecialTurns();
            problems += SpecialTable();
            problems += SpecialSecond();
            problems += SpecialRemoval();
            problems += SpecialStory();
            problems += SpecialHand();
        }
        finally
        {
            _specialRig?.Dispose();
            _specialRig = null;
            _specialProblem = "";
            _specialDesigns = null;
            // Village tiers and the mayor book are global. They are reset even when a step throws,
            // so the next phase starts clean.
            VillageTiers.Clear();                 // the static-state floor: a run left partway cannot bleed
                                                  // its global registrations into the next suite phase
            MayorBook.Reset();                    // and the accounting answer goes back to neutral
        }
        return problems;
    }

    private static int SpecialBuy()
    {
        int problems = 0;
        problems += SpecialCheck(
            "THE MAYOR BUYS THE OFFICE INTO A VILLAGE THAT HAS NONE (decisions R19, R20, R51-R54, through the shared MayorOffice over a real village): JUDGED it is exactly the special price and its reward and changes nothing; COMMITTED it takes that price once, files revision 1 with the town's special high-water mark raised, pays the reward through OnMayorWork once the town is filed and BEFORE the world is told, tells the world once - the engine first, then the people - and the planner stands the office where the plan put it (one building came, none went, none moved) and the tax counts one building more",
            () =>
            {
                var t = SpecialRig();
                if (t == null) return Say("    FLOOR: " + _specialProblem);
                if (t.Bought != null) return Say("    FLOOR: the office is bought already");
                string office = SpecialOffice;

                // THE GATES, before anything is written: neither the base layout nor
                // the village as it stands has an office, the planner stands none and
                // no drafter stands
                var spot = t.Spot;
                var fullLayout = MayorBook.Current;
                var onBase = t.Base;
                if (onBase.Buildings.Any(b => b.Structure == office)
                    || t.Effective.Buildings.Any(b => b.Structure == office))
                    return Say("    FLOOR: the village is drawn with an office already");
                if (t.OfficeFeature() != null)
                    return Say("    FLOOR: the planner stands an office in a village that has none");
                if (t.Spawner.For(t.Site).Any(v => v.TypeId == "drafter"))
                    return Say("    FLOOR: a drafter stands in a village with no office");
                var edit = t.Plan(l => l.Buildings.Add(spot));
                int before = VillageBuildings.Count(t.Effective, t.Tier);
                // The high-water mark is checked against the base layout's counts. Only Specials
                // may go up by exactly one; Homes and Stalls must stay equal.
                var resetDrawn = MayorRewards.CountsOf(onBase);
                string snap = t.Snapshot();
                int coins = t.Player.Coins;
                int standingBefore = t.Boards.ReputationAt(t.X, t.Z);

                // JUDGED: the price and the reward at revision 1, and nothing changed
                var judged = t.Office.Judge(t.X, t.Z, edit);
                if (!judged.Ok || judged.Spent != fullLayout.SpecialPrice
                    || judged.Reputation != fullLayout.RepSpecial || judged.Revision != 1)
                    return Say($"    judged: {judged.Outcome} '{judged.Line}' {judged.Spent} coin, +{judged.Reputation}, revision {judged.Revision} (want {fullLayout.SpecialPrice}, +{fullLayout.RepSpecial}, revision 1)");
                // A judge must leave the whole snapshot as it was. Any write, even one the later
                // commit would repeat, fails this step.
                if (t.Snapshot() != snap) return Say("    JUDGE changed something");

                // COMMITTED once
                int worldBefore = t.Generator.Features.Version;
                // These counts are taken before the commit because later steps compare against the
                // village as it stood before the buy.
                t.CountBeforeBuy = before;
                t.BuildingsBeforeBuy = t.Buildings();
                var outcome = t.Office.Commit(t.X, t.Z, edit, t.Revision);
                // Bought is set only on an Ok commit, and before the result is checked, so later
                // steps see the office as bought even when this step goes on to report a wrong
                // price or revision.
                if (outcome.Ok) t.Bought = spot;
                if (!outcome.Ok || outcome.Spent != fullLayout.SpecialPrice
                    || outcome.Reputation != fullLayout.RepSpecial || outcome.Revision != 1
                    || !outcome.Line.EndsWith($"+{fullLayout.RepSpecial} REPUTATION", StringComparison.Ordinal))
                    return Say($"    committed: {outcome.Outcome} '{outcome.Line}' {outcome.Spent} coin, +{outcome.Reputation}, revision {outcome.Revision}");
                if (t.Player.Coins != coins - fullLayout.SpecialPrice)
                    return Say($"    the purse went from {coins} to {t.Player.Coins}, not down by {fullLayout.SpecialPrice}");

                // the filing: revision 1 with the spot added, and the town's
                // high-water mark the base's with one special building more
                var town = t.Keeper.Town(t.X, t.Z);
                if (town == null || town.Revision != 1 || town.Edit is not { Added: { Count: 1 } } e
                    || e.Removed is not { Count: 0 } || e.Added[0].Structure != office)
                    return Say("    the town is not filed at revision 1 with the office added");
                var high = town.HighWater;
                if (high == null || high.Specials != resetDrawn.Specials + 1
                    || high.Homes != resetDrawn.Homes || high.Stalls != resetDrawn.Stalls)
                    return Say("    the high-water mark is not the base's with one special building more");

                // the host told the WORLD once: the engine first, then the people
                if (t.Told != 1) return Say($"    the world was told {t.Told} times");
                // The single award must read revision 1 filed, 0 for the world not yet told, and
                // the special reputation.
                if (t.Awards.Count != 1 || t.Awards[0] != (1, 0, fullLayout.RepSpecial))
                    return Say($"    the award came {string.Join(", ", t.Awards)} (want once: revision 1 filed, the world not yet told, {fullLayout.RepSpecial} points)");
                if (t.Boards.ReputationAt(t.X, t.Z) != standingBefore + fullLayout.RepSpecial)
                    return Say($"    the mayor's standing went from {standingBefore} to {t.Boards.ReputationAt(t.X, t.Z)}");
                if (t.Heard.Count != 2 || !t.Heard[0].StartsWith("engine", StringComparison.Ordinal)
                    || !t.Heard[1].StartsWith("people", StringComparison.Ordinal))
                    return Say("    the world heard: " + string.Join(" | ", t.Heard));
                // The people's message carries the feature version they saw. It must equal the
                // version after the swap, and the version must have moved, which shows the engine
                // swapped first.
                if (t.Heard[1] != $"people v{t.Generator.Features.Version}" || t.Generator.Features.Version == worldBefore)
                    return Say("    the people heard before the engine had swapped the village (" + string.Join(" | ", t.Heard) + ")");
                if (t.Saves != 1) return Say($"    the host saved {t.Saves} times");

                // the office stands WHERE THE PLAN PUT IT, at the structure's own size
                if (!t.Stands(spot)) return Say("    the office does not stand where the plan put it");
                var feature = t.OfficeFeature();
                // Comparing areas rather than sides lets a turned office pass. A 5 by 7 structure
                // turned a quarter stands 7 by 5, and both give 35.
                if (feature == null || feature.WorldSizeX * feature.WorldSizeZ
                    != StructureLibrary.Find(office).SizeX * StructureLibrary.Find(office).SizeZ)
                    return Say("    the planner's office is not the structure's size");
                var swap = t.LastSwap;
                if (swap == null || swap.Gone.Count != 0 || swap.Came.Count != 1 || swap.Moved.Count != 0)
                    return Say($"    the engine's swap: {t.LastSwap?.Gone.Count} gone, {t.LastSwap?.Came.Count} come, {t.LastSwap?.Moved.Count} moved");
                if (!t.Effective.Buildings.Any(b => b.Structure == office)
                    || t.Base.Buildings.Any(b => b.Structure == office))
                    return Say("    the village as it stands lacks the office, or the base layout was changed");
                int after = VillageBuildings.Count(t.Effective, t.Tier);
                var view = t.Office.ViewOf(t.X, t.Z);
                if (after != before + 1 || view.Buildings != after)
                    return Say($"    the tax counts {after} buildings (the view says {view.Buildings}); there were {before}");
                var row = view.Offered.First(r => r.Structure == office);
                if (row.Buyable || row.Reason != "THE VILLAGE HAS ONE ALREADY")
                    return Say("    the desk's view still offers the office");

                Console.WriteLine($"    bought for {outcome.Spent} (+{outcome.Reputation} reputation); {before} -> {after} buildings pay the tax; the swap brought a building to {swap.Came[0]}");
                return true;
            });
        return problems;
    }

    private static int SpecialPeople()
    {
        return 0 + SpecialCheck(
            "THE DRAFTER STANDS IN THE OFFICE A MAYOR BOUGHT (the spawner puts the NPC type whose Building is the structure's name): the village that had no drafter stands exactly one, named, at the office - inside its footprint, or at its door - and the live path (the village stood again from what the world now is) stands him too, with the lessons Trainings gives the drafter",
            () =>
            {
                var t = SpecialRig();
                if (t == null) return Say("    FLOOR: " + _specialProblem);
                // An empty answer means the office is bought, whether just now or already. Any
                // text is the reason it could not be.
                string bought = t.EnsureBought();
                if (bought is { Length: > 0 }) return Say("    FLOOR: " + bought);
                var office = t.OfficeFeature();
                if (office == null) return Say("    the planner stands no office");

                var drafters = t.Spawner.For(t.Site).Where(v => v.TypeId == "drafter").ToList();
                if (drafters.Count != 1)
                    return Say($"    {drafters.Count} drafters stand in the village that bought the office, not one");
                var d = drafters[0];
                // A name made only of spaces counts as no name.
                if (d.Name.Trim().Length == 0 || d.Site != (t.X, t.Z))
                    return Say($"    the drafter is '{d.Name}' of {d.Site}");
                if (!SpecialInside(office.Footprint, d.Feet, 4))
                    return Say($"    the drafter stands at {d.Feet}, not at the office {office.Footprint}");

                // THE LIVE PATH: the village stood again from what the world now is - the
                // office found on its plot, the drafter standing in it
                t.Villagers.Clear();
                t.Spawner.Populate(t.Well, t.Villagers);
                if (!SpecialHas(t, "drafter"))
                    return Say("    the village stood again has [" + string.Join(", ", t.Villagers
                        .Where(v => v.Site == (t.X, t.Z)).Select(v => v.TypeId).Distinct().Order()) + "] - no drafter");
                // Exactly one drafter must come back on the second stand. Two would mean the
                // office was staffed twice.
                if (t.Villagers.Count(v => v.Site == (t.X, t.Z) && v.TypeId == "drafter") != 1)
                    return Say("    two drafters stand in one office");

                // the lessons he teaches are his NPC type's, offered by that type itself
                if (Trainings.TeacherOf(d.TypeId) != Teacher.Drafter
                    || !Trainings.OfferedBy(d.TypeId, t.Tier).Any(o => o.Id == "learn_draft"))
                    return Say("    the person who stands in the office does not teach drafting");

                Console.WriteLine($"    {d.Name} stands at {d.Feet.X:0},{d.Feet.Z:0} in the office {office.Footprint}; he teaches {Trainings.OfferedBy(d.TypeId, t.Tier).Count()} lessons");
                return true;
            });
    }
}
