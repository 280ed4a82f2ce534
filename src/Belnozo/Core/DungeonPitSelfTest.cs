/*
 * Runs a set of self-checks on dungeon ore pits and returns how many failed. Each check is a
 * lambda handed to Check, which prints pass or FAIL with the check's name and adds one to the
 * count on failure. Most checks build a fresh rig with Stage: two rooms and a tier-3 dungeon saved
 * under a temp directory and registered with DungeonLibrary as an override, then entered by a new
 * player whose keeper holds a ResourceKeeper ledger. Disposing the rig clears the override and
 * deletes the directory. Other checks call ResourceSpots, WorldRings and DungeonKeeper.PitTerms
 * directly, read the shipped mine from Paths.ContentRoot, and reset the global WorldRings before
 * and after use.
 */
using System.Numerics;
using System.Text.Json.Nodes;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The dungeon's ore pits: a <see cref="ResourceKeeper"/> kind, kept by a dungeon's <see cref="DungeonKeeper"/>
/// from the dungeon's own resource list. A pit pays the kind and yield its terms give and waits the respawn the
/// dungeon says, falling back to the kind's default. The checks run against a rig built in code in a throwaway
/// directory, and against the shipped mine read from the content folder.
/// </summary>
public static class DungeonPitSelfTest
{
    /// <summary>
    /// Zero means every check passed. Each check builds its own rig, so one check's worked pits and
    /// ledger state never reach the next.
    /// </summary>
    public static int Run()
    {
        // Failure count. Each Check adds 0 or 1, so with eight checks f ranges from 0 to 8.
        int f = 0;
        f += Check("a dungeon's ore pit is worked from the keeper: it is offered in reach and not out of it, E works "
                   + "it and pays the kind's yield into the bag, it is then offered no more and a second E takes "
                   + "nothing, and it is drawn worked out", () =>
        {
            // The using disposes the rig on every exit: a pass, an early Say, or an exception that
            // Check catches.
            using var rig = Stage();
            var (keeper, dungeon, player) = (rig.Keeper, rig.Feature, rig.Player);

            // The first pit is the copper one.
            Vector3 ore = dungeon.ResourceWorld(dungeon.Blueprint.Resources[0])!.Value;
            player.TeleportTo(new Vector3(ore.X - 1.5f, ore.Y, ore.Z + 0.5f));
            string? near = keeper.Prompt(player);
            player.TeleportTo(new Vector3(ore.X + 10f, ore.Y, ore.Z + 10f));
            string? far = keeper.Prompt(player);

            // Prompt and Interact both work from the player's current position, so the player has
            // to be back in reach before the press.
            player.TeleportTo(new Vector3(ore.X - 1.5f, ore.Y, ore.Z + 0.5f));
            int before = player.MaterialCount(ForgeMaterial.CopperOre);
            bool mined = keeper.Interact(player);
            // Counting the difference makes the result independent of any copper the fresh player
            // might already carry.
            int paid = player.MaterialCount(ForgeMaterial.CopperOre) - before;

            string? after = keeper.Prompt(player);
            bool again = keeper.Interact(player);
            // Subtracts both the starting count and the first payout, so paidAgain counts only
            // what the second press added.
            int paidAgain = player.MaterialCount(ForgeMaterial.CopperOre) - before - paid;

            // The worked-out look is checked on the keeper's visible props: a prop with the pit's
            // asset id must carry the Spent flag.
            bool drawnOut = keeper.VisibleProps().Any(p => p.AssetId == dungeon.Blueprint.Resources[0].AssetFor() && p.Spent);

            // The prompt must match exactly, including the two spaces after E. The yield of 3 is
            // the per-helping amount PitTerms reports for these pits.
            return near == "E  MINE COPPER" && far == null && mined && paid == 3
                   && rig.Ledger.IsWorked(ore) && after == null && !again && paidAgain == 0 && drawnOut
                ? true
                : Say($"    offered '{near}', far off '{far}', took {mined}, paid {paid}, after '{after}', "
                      + $"again {again} paid {paidAgain}, drawn worked out {drawnOut}");
        });

        f += Check("... and it comes back after its OWN seconds (thirty here), counted in the keeper's ledger: "
                   + "still worked a second short of it, offered again at it, drawn whole, and workable for another "
                   + "helping", () =>
        {
            using var rig = Stage();
            var (keeper, dungeon, player) = (rig.Keeper, rig.Feature, rig.Player);
            Vector3 ore = dungeon.ResourceWorld(dungeon.Blueprint.Resources[0])!.Value;
            player.TeleportTo(new Vector3(ore.X - 1.5f, ore.Y, ore.Z + 0.5f));
            keeper.Interact(player);

            // Stage gives the copper pit RespawnSeconds = 30, so after 29 s the ledger must still
            // hold it worked, with no prompt and a spent prop.
            rig.Ledger.Update(29f);
            bool stillWorked = rig.Ledger.IsWorked(ore) && keeper.Prompt(player) == null
                && keeper.VisibleProps().Any(p => p.AssetId == dungeon.Blueprint.Resources[0].AssetFor() && p.Spent);

            // Brings the total to 30.5 s, just past the pit's 30-second wait.
            rig.Ledger.Update(1.5f);
            // Only one pit was worked, so once it returns no visible prop may still be flagged
            // Spent.
            bool backAgain = !rig.Ledger.IsWorked(ore)
                && keeper.Prompt(player) == "E  MINE COPPER"
                && keeper.VisibleProps().All(p => !p.Spent);

            int before = player.MaterialCount(ForgeMaterial.CopperOre);
            // A second helping must pay the same 3 ore, which shows the returned pit is fully
            // workable again.
            bool mined = keeper.Interact(player) && player.MaterialCount(ForgeMaterial.CopperOre) - before == 3;
            return stillWorked && backAgain && mined
                ? true
                : Say($"    still out at 29 s {stillWorked}, back at 30.5 s {backAgain}, worked again {mined}");
        });

        // Checks that the ring of a dungeon's tier, not the kind a pit was drawn as, decides which
        // ore a rock pit gives. Wood and flax are left alone, a change to a ring reaches its
        // dungeons, and art, terms and the shipped mine agree with this.
        f += Check("THE RING DECIDES WHAT A DUNGEON'S ROCK GIVES (the Gamemaker, 2026-10-24: \"The dungeons place "
                   + "rock cluster items that then turn into the ore that spawns in that ring. A dungeon can spawn "
                   + "in any of the 5 rings and so when it spawns in ring 2 it should already spawn aluminum in its "
                   + "clusters\"): in each ring a pit gives one of THAT RING's ores whatever it was drawn as - the "
                   + "same one every time, every ore of the ring turning up across a dungeon's pits - wood and flax "
                   + "are left alone, a ring that gains an ore gives it to its dungeons with no dungeon touched, "
                   + "and the art, the terms and the shipped mine follow", () =>
        {
            // WorldRings is global, so the check starts from the shipped rings. The finally at the
            // end resets them again even when a Say returns early.
            WorldRings.Reset();     // the checks start from the shipped rings
            try
            {
                // The drawing a rock was laid as never chooses it, and each ore lands somewhere.
                ResourceKind[] drawn = { ResourceKind.Stone, ResourceKind.Copper, ResourceKind.Iron, ResourceKind.Aluminum };
                // Every tier from 1 to 5 is tested. Each tier covers 12 rooms by 20 markers, 240
                // pits, the same grid RingOres walks.
                foreach (int tier in new[] { 1, 2, 3, 4, 5 })
                {
                    // The ring's mineable ores for this tier. A tier with no ring throws, and
                    // Check reports the throw as a failure.
                    HashSet<ResourceKind> ore = (WorldRings.SpecForTier(tier)
                                                     ?? throw new InvalidOperationException(
                                                         $"no ring carries tier {tier}")).Ores
                        .Where(ResourceSpots.CanBeMined)
                        .ToHashSet();
                    for (int room = 1; room <= 12; room++)
                        for (int marker = 0; marker < 20; marker++)
                        {
                            // The iron drawing is the reference answer that the other drawings are
                            // compared against.
                            ResourceKind one = ResourceSpots.ForRing(ResourceKind.Iron, tier, room, marker);
                            if (!ore.Contains(one))
                                return Say($"    tier {tier}: the pit at room {room} marker {marker} gave {one}, "
                                           + "which the ring does not hold");
                            // Each of the four rock drawings must give the same ore at the same
                            // pit. What a pit yields depends only on tier, room and marker.
                            if (drawn.Any(drawing => ResourceSpots.ForRing(drawing, tier, room, marker) != one))
                                return Say($"    tier {tier}: the pit at room {room} marker {marker} gave "
                                           + "different ore for a different drawing");
                            // Asking again with identical arguments must give the same ore, so a
                            // pit keeps its ore across calls.
                            if (ResourceSpots.ForRing(ResourceKind.Iron, tier, room, marker) != one)
                                return Say($"    tier {tier}: the same pit gave two ores");
                        }
                    // Over the 240 pits every mineable ore of the ring must turn up, and nothing
                    // else. RingOres walks the same grid with the iron drawing.
                    if (!RingOres(tier).SetEquals(ore))
                        return Say($"    tier {tier}: the ring holds [{string.Join(", ", ore)}] and 240 pits gave "
                                   + $"[{string.Join(", ", RingOres(tier))}]");
                    // Non-rock kinds pass through ForRing unchanged at every tier.
                    if (ResourceSpots.ForRing(ResourceKind.Wood, tier, 1, 1) != ResourceKind.Wood
                        || ResourceSpots.ForRing(ResourceKind.Flax, tier, 1, 1) != ResourceKind.Flax)
                        return Say($"    wood or flax was turned into rock at tier {tier}");
                }

                // The shipped rings: stone alone at tier one; stone, copper and aluminum at tier two; iron at tier three.
                if (!RingOres(1).SetEquals(new[] { ResourceKind.Stone }))
                    return Say("    a tier-1 dungeon gave more than stone");
                // Tier 2 must hold stone, copper and aluminum but not iron. Tier 3 below must hold
                // iron and not aluminum.
                if (!RingOres(2).Contains(ResourceKind.Aluminum) || !RingOres(2).Contains(ResourceKind.Copper)
                    || !RingOres(2).Contains(ResourceKind.Stone) || RingOres(2).Contains(ResourceKind.Iron))
                    return Say("    a tier-2 dungeon gave [" + string.Join(", ", RingOres(2)) + "], not stone, "
                               + "copper and aluminum");
                if (!RingOres(3).Contains(ResourceKind.Iron) || RingOres(3).Contains(ResourceKind.Aluminum))
                    return Say("    a tier-3 dungeon gave [" + string.Join(", ", RingOres(3)) + "]");

                // A tier with no ring to say, and no ring at all, is the ladder and the drawing the keeper took.
                if (ResourceSpots.ForRing(ResourceKind.Iron, 9, 1, 1)
                        != ResourceSpots.ForTier(ResourceKind.Iron, 9)
                    || ResourceSpots.ForRing(ResourceKind.Copper, int.MaxValue, 1, 1) != ResourceKind.Copper
                    || ResourceSpots.ForRing(ResourceKind.Iron, int.MaxValue, 1, 1) != ResourceKind.Iron)
                    return Say("    a tier no ring carries, or none asked, was not left to the ladder and the drawing");

                // A ring that is GIVEN aluminum gives it to its dungeons too.
                string dir = Path.Combine(Path.GetTempPath(),
                    "belnozo_dungeonrings_" + Guid.NewGuid().ToString("N"));
                // Builds a ring database in a fresh temp directory, adds aluminum to ring 4 and
                // adopts it. This shows the change reaches dungeons without editing any dungeon.
                try
                {
                    Directory.CreateDirectory(dir);
                    var rings = new RingDatabase(Path.Combine(dir, "rings.json"));
                    RingSpec four = rings.Book.Rings.First(r => r.Tier == 4);
                    // Precondition: aluminum is not yet in ring 4. Without this, the check after
                    // adoption would prove nothing.
                    if (RingOres(4).Contains(ResourceKind.Aluminum))
                        return Say("    aluminum was in ring 4 before it was ticked");
                    four.Ores.Add(ResourceKind.Aluminum);
                    WorldRings.Adopt(rings);
                    // Ring 4 must now give aluminum and still give iron, so adding an ore does not
                    // push out the existing one.
                    if (!RingOres(4).Contains(ResourceKind.Aluminum) || !RingOres(4).Contains(ResourceKind.Iron))
                        return Say("    a ring that was given aluminum gave its dungeons ["
                                   + string.Join(", ", RingOres(4)) + "]");
                }
                finally
                {
                    // Restores the shipped rings before the art and terms checks that follow.
                    // IOException from the directory cleanup is ignored, so a locked file cannot
                    // fail the check.
                    WorldRings.Reset();
                    try { Directory.Delete(dir, true); } catch (IOException) { }
                }

                // The rock's art follows the ring's ore, a cluster staying a cluster, and the Gamemaker's own
                // art is kept; the terms follow the ring too.
                string cluster = ResourceSpots.PitAsset(ResourceKind.Iron, PitShape.Cluster);
                // The first marker from 0 to 39 whose tier-2 iron pit turns into aluminum. First
                // throws if none does, which fails the check.
                int tieredMarker = Enumerable.Range(0, 40)
                    .First(m => ResourceSpots.ForRing(ResourceKind.Iron, 2, 1, m) == ResourceKind.Aluminum);
                var pit = new DungeonResource { Room = 1, Marker = tieredMarker, Kind = ResourceKind.Iron, Asset = cluster };
                (ResourceKind kind, int wood, float respawn) = DungeonKeeper.PitTerms(pit, 2);
                if (kind != ResourceKind.Aluminum || wood != 3
                    || respawn != ResourceSpots.DefaultRespawnSeconds(ResourceKind.Aluminum))
                    return Say($"    a tier-2 pit that the ring made aluminum pays {DungeonKeeper.PitTerms(pit, 2)}");
                // ArtForTier must map the iron cluster asset to the aluminum cluster asset,
                // keeping the shape while swapping the ore.
                if (ResourceSpots.ArtForTier(pit.AssetFor(), pit.Kind, kind)
                    != ResourceSpots.PitAsset(ResourceKind.Aluminum, PitShape.Cluster))
                    return Say("    the cluster did not stay a cluster in aluminum rock");
                // An asset name the mapping does not know must come back unchanged.
                if (ResourceSpots.ArtForTier("my_own_drawing", ResourceKind.Iron, kind) != "my_own_drawing")
                    return Say("    the Gamemaker's own art was swapped");
                (ResourceKind kind1, int wood1, float respawn1) = DungeonKeeper.PitTerms(pit, 1);
                // The same pit at tier 1 must pay stone, since the tier-1 ring holds stone alone.
                if (kind1 != ResourceKind.Stone || wood1 != 3
                    || respawn1 != ResourceSpots.DefaultRespawnSeconds(ResourceKind.Stone))
                    return Say($"    a tier-1 pit pays {DungeonKeeper.PitTerms(pit, 1)}");

                // The shipped mine: at least thirty pits, and not one drawn as aluminum - its tier-2 clusters
                // get their aluminum from the ring.
                var nodes = JsonNode.Parse(File.ReadAllText(Path.Combine(
                    Paths.ContentRoot, "dungeons", "dungeon_hollowdeep_mine.json")))!["resources"]!.AsArray();
                // Reads room, marker and kind from each entry of the shipped mine's resources
                // array. The kind is parsed case-insensitively. A missing field throws, which
                // Check counts as a failure.
                var pits = nodes.Select(r => (
                    room: r!["room"]!.GetValue<int>(),
                    marker: r["marker"]!.GetValue<int>(),
                    kind: Enum.Parse<ResourceKind>(r["kind"]!.GetValue<string>(), true))).ToList();
                var drawings = pits.Select(p => p.kind).Distinct().ToList();
                // The mine must list at least 30 pits, and none may be drawn as aluminum. Its
                // tier-2 aluminum has to come from the ring.
                if (pits.Count < 30 || drawings.Contains(ResourceKind.Aluminum))
                    return Say($"    the shipped mine stands {pits.Count} pits drawn as [" + string.Join(", ", drawings)
                               + "]: it should hold plenty and no aluminum of its own");
                // RingsOf is a local function declared after the return at the end of this block.
                // It still sees the pits list built above.
                if (!RingsOf(1).SetEquals(new[] { ResourceKind.Stone }))
                    return Say("    the shipped mine at tier 1 gives ["
                               + string.Join(", ", RingsOf(1)) + "]");
                if (!RingsOf(2).Contains(ResourceKind.Aluminum) || !RingsOf(2).Contains(ResourceKind.Copper))
                    return Say("    the shipped mine at tier 2 gives ["
                               + string.Join(", ", RingsOf(2)) + "]: aluminum should be among its clusters beside copper");
                if (RingsOf(3).Contains(ResourceKind.Aluminum) || !RingsOf(3).Contains(ResourceKind.Iron))
                    return Say("    the shipped mine at tier 3 gives ["
                               + string.Join(", ", RingsOf(3)) + "]");
                // Reached only when every tier, ring, art, terms and shipped-mine condition above
                // held.
                return true;

                // What the shipped mine's pits give in the ring of the given tier.
                HashSet<ResourceKind> RingsOf(int tier)
                    => pits.Select(p => ResourceSpots.ForRing(p.kind, tier, p.room, p.marker)).ToHashSet();
            }
            finally { WorldRings.Reset(); }
        });

        // Checks that a pit with no wait of its own falls back to its kind's default. PitTerms is
        // the single source of kind, yield and wait.
        f += Check("a pit whose entry says zero waits its KIND's default (iron: three minutes), not a one-second mine; "
                   + "the terms of a pit are one answer - kind, yield and wait - for the keeper, the server and the "
                   + "checks", () =>
        {
            using var rig = Stage();
            var (keeper, dungeon, player) = (rig.Keeper, rig.Feature, rig.Player);
            (ResourceKind kind, int wood, float respawn) copper =
                DungeonKeeper.PitTerms(dungeon.Blueprint.Resources[0]);
            (ResourceKind kind, int wood, float respawn) iron =
                DungeonKeeper.PitTerms(dungeon.Blueprint.Resources[1]);
            // Tuple equality compares all three fields. Copper carries its own 30 s, and iron,
            // with no RespawnSeconds, takes the iron default.
            if (copper != (ResourceKind.Copper, 3, 30f) || iron != (ResourceKind.Iron, 3, ResourceSpots.DefaultRespawnSeconds(ResourceKind.Iron)))
                return Say($"    terms: copper {copper}, iron {iron}");

            Vector3 ore = dungeon.ResourceWorld(dungeon.Blueprint.Resources[1])!.Value;
            // Stands on the +X side of the iron pit, 1.5 voxels off, within reach.
            player.TeleportTo(new Vector3(ore.X + 1.5f, ore.Y, ore.Z + 0.5f));
            int before = player.MaterialCount(ForgeMaterial.IronOre);
            bool mined = keeper.Interact(player);
            // The ledger is keyed by whole voxel coordinates, so each component is floored. For
            // example, 9.5 becomes 9 and -0.5 becomes -1.
            float? wait = rig.Ledger.RemainingAt(
                (int)MathF.Floor(ore.X), (int)MathF.Floor(ore.Y), (int)MathF.Floor(ore.Z));
            // The wait must be within 0.01 of 180, and the iron default must itself be 180. This
            // ties the recorded wait to the default rather than to a literal alone.
            return mined && player.MaterialCount(ForgeMaterial.IronOre) - before == 3
                   && wait.HasValue && MathF.Abs(wait.Value - 180f) < 0.01f
                   && ResourceSpots.DefaultRespawnSeconds(ResourceKind.Iron) == 180f
                ? true : Say($"    took {mined}, iron paid {player.MaterialCount(ForgeMaterial.IronOre) - before}, "
                             + $"waits {wait}");
        });

        // With a chest and a pit both in reach, the first press must open the chest and the second
        // must work the pit.
        f += Check("E works a pit LAST: with a chest and a pit both in reach the press opens the chest, then (the "
                   + "chest being open) works the pit - a pit comes back, so a press meant for the one-off beside it "
                   + "is never spent on the pit", () =>
        {
            using var rig = Stage();
            var (keeper, dungeon, player) = (rig.Keeper, rig.Feature, rig.Player);
            Vector3 ore = dungeon.ResourceWorld(dungeon.Blueprint.Resources[0])!.Value;
            // Marker 2 of room 1, the hall, is where Stage put the chest.
            Vector3Int chest = dungeon.MarkerWorld(1, dungeon.Layout.Rooms[1].Room.Markers[2]);
            // In the hall the copper pit and the chest share X = 6 and sit at Z = 6 and Z = 12.
            // Standing at the pit's X, halfway along Z, puts both in reach.
            player.TeleportTo(new Vector3(ore.X, ore.Y, (ore.Z + chest.Z + 0.5f) / 2f));

            string? first = keeper.Prompt(player);
            int before = player.MaterialCount(ForgeMaterial.CopperOre);
            bool opened = keeper.Interact(player);
            // The chest holds wood, so an unchanged copper count and an unworked pit show the
            // press went to the chest.
            bool openedTheChest = player.MaterialCount(ForgeMaterial.CopperOre) == before
                                  && !rig.Ledger.IsWorked(ore);

            string? second = keeper.Prompt(player);
            bool mined = keeper.Interact(player);
            // The chest prompt reads "OPEN CHEST  E", with E last, unlike the pit's "E  MINE
            // COPPER".
            return first == "OPEN CHEST  E" && opened && openedTheChest && second == "E  MINE COPPER" && mined
                   && player.MaterialCount(ForgeMaterial.CopperOre) == before + 3
                ? true : Say($"    first '{first}', the chest took the press {opened && openedTheChest}, "
                             + $"second '{second}', worked {mined}");
        });

        // Checks that the press goes to the nearest pit in reach, not to the first pit in the
        // blueprint's list.
        f += Check("the nearest pit is the one worked when two are in reach (a press never goes to the first in "
                   + "the list because it was first)", () =>
        {
            using var rig = Stage();
            var (keeper, dungeon, player) = (rig.Keeper, rig.Feature, rig.Player);
            Vector3 ore = dungeon.ResourceWorld(dungeon.Blueprint.Resources[0])!.Value;   // copper, tier 3
            Vector3 iron = dungeon.ResourceWorld(dungeon.Blueprint.Resources[1])!.Value;  // iron, tier 3
            // Stands 62 % of the way from copper toward iron. For pits 3 voxels apart in X, that
            // puts mid 1.86 from copper and 1.14 from iron, about 2.11 and 1.52 voxels away once
            // the 1-voxel Z offset is added.
            float mid = ore.X + (iron.X - ore.X) * 0.62f;                                 // nearer the iron pit
            player.TeleportTo(new Vector3(mid, ore.Y, ore.Z + 1f));
            // Distances are measured in the XZ plane only. Both pits sit at Y = 1 in the hall.
            float toOre = Vector2.Distance(new Vector2(mid, ore.Z + 1f), new Vector2(ore.X, ore.Z));
            float toIron = Vector2.Distance(new Vector2(mid, ore.Z + 1f), new Vector2(iron.X, iron.Z));
            // Guards the setup itself: both pits must be within 3.4 voxels and iron strictly
            // nearer. Otherwise the result would say nothing about nearest-first.
            if (toOre > 3.4f || toIron > 3.4f || toIron >= toOre)
                return Say($"    the stage is wrong: {toOre:0.0} and {toIron:0.0} voxels from the two pits");

            int before = player.MaterialCount(ForgeMaterial.IronOre);
            string? prompt = keeper.Prompt(player);
            bool mined = keeper.Interact(player);
            // Only the iron pit may end up worked, and the copper pit stays untouched.
            return prompt == "E  MINE IRON" && mined && player.MaterialCount(ForgeMaterial.IronOre) - before == 3
                   && !rig.Ledger.IsWorked(ore) && rig.Ledger.IsWorked(iron)
                ? true : Say($"    offered '{prompt}', took {mined}, copper pit worked {rig.Ledger.IsWorked(ore)}, "
                             + $"iron pit worked {rig.Ledger.IsWorked(iron)}");
        });

        f += Check("a keeper with no ledger offers no pit (nothing to remember a worked pit in), and a pit whose "
                   + "marker is gone is none", () =>
        {
            using var rig = Stage();
            var (keeper, dungeon, player) = (rig.Keeper, rig.Feature, rig.Player);
            Vector3 ore = dungeon.ResourceWorld(dungeon.Blueprint.Resources[0])!.Value;
            player.TeleportTo(new Vector3(ore.X - 1.5f, ore.Y, ore.Z + 0.5f));

            keeper.Resources = null;
            string? noLedger = keeper.Prompt(player);
            keeper.Resources = rig.Ledger;

            // The hall has markers 0 to 15 only, so marker 99 has no position and ResourceWorld
            // must return null.
            var missing = new DungeonResource { Room = 1, Marker = 99, Kind = ResourceKind.Copper };
            return noLedger == null && dungeon.ResourceWorld(missing) == null && keeper.Prompt(player) == "E  MINE COPPER"
                ? true : Say($"    no ledger: '{noLedger}'");
        });

        // Checks that every pit of the shipped mine pays stone at tier 1 and waits 900 s, and that
        // both benches' BACK IN ladders step from 10 MIN to 15 MIN.
        f += Check("THE HOLLOWDEEP MINE'S STONE COMES BACK IN 15 MINUTES (the Gamemaker, 2026-11-04: \"respawns too "
                   + "quick. It should respawn every 15 minutes\"): every pit in the shipped mine says BACK IN 15 MIN "
                   + "- stone, which every one of them is at tier 1, waits 900 seconds, not its one-minute default - "
                   + "and the dungeon and POI benches' BACK IN controls reach 15 MIN from 10 MIN", () =>
        {
            // Read from its file, as the game serves it - not built in code.
            var dungeons = new DungeonDatabase(Path.Combine(Paths.ContentRoot, "dungeons"));
            // Load must run before Find, or the database has nothing to look up.
            dungeons.Load();
            DungeonBlueprint? mine = dungeons.Find("dungeon_hollowdeep_mine");
            if (mine == null)
                return Say("    the shipped mine did not load");
            if (mine.Resources.Count < 30)
                return Say($"    the shipped mine stands {mine.Resources.Count} pits");

            // Every one of the mine's pits should give stone at tier one, three a helping, back in 900 seconds.
            List<(ResourceKind kind, int wood, float respawn)> terms = mine.Resources
                .Select(spot => DungeonKeeper.PitTerms(spot, tier: 1))
                .Where(t => t != (ResourceKind.Stone, 3, 900f)).ToList();
            // terms holds only the pits whose tier-1 terms differ from (Stone, 3, 900). An empty
            // list means every pit matches, and Distinct keeps the failure message short.
            if (terms.Count > 0)
                return Say($"    {terms.Count} of the mine's {mine.Resources.Count} "
                           + $"pits at tier 1 pay and wait {string.Join(", ", terms.Distinct())}");

            // The next step of either bench's ladder is where BACK IN stands and what it reads.
            if (DungeonForgeScreen.NextRespawn(600f) != 900f
                || DungeonForgeScreen.RespawnName(900f) != "15 MIN" || DungeonForgeScreen.NextRespawn(900f) != 1800f)
                return Say("    the dungeon bench steps 10 MIN to "
                           + DungeonForgeScreen.RespawnName(DungeonForgeScreen.NextRespawn(600f))
                           + ", then " + DungeonForgeScreen.RespawnName(DungeonForgeScreen.NextRespawn(900f)));
            // The POI bench must step the same way as the dungeon bench: 600 s to 900 s, named "15
            // MIN", then 900 s to 1800 s.
            return PoiForgeScreen.NextRespawn(600f) == 900f
                   && PoiForgeScreen.RespawnName(900f) == "15 MIN" && PoiForgeScreen.NextRespawn(900f) == 1800f
                ? true : Say("    the POI bench steps 10 MIN to "
                             + PoiForgeScreen.RespawnName(PoiForgeScreen.NextRespawn(600f)));
        });

        // The total number of failed checks.
        return f;
    }

    // --- The rig ---

    /// <summary>Two fight rooms - an ante with the exit portal and a hall with a chest at marker 2 and two pits,
    /// copper and iron, at the first markers the ring leaves as those ores - in a tier-3 dungeon saved to a
    /// throwaway directory, built as a copy and entered by a fresh player with a ledger on the keeper.</summary>
    private static Rig Stage()
    {
        // Ante: a 12 by 8 by 12 interior with a socket 6 along its north wall.
        var ante = Room("dp_ante", 12, 8, 12, ("north", 6));
        ante.Markers.Add(new RoomMarker { Kind = "exitPortal", X = 6, Y = 1, Z = 2 });
        // The pit markers below are chosen from the shipped rings, so any ring change left by an
        // earlier check is undone first.
        WorldRings.Reset();     // the pits are chosen against the shipped rings
        // Candidate markers 0 to 15, without 2, which is kept for the chest.
        var others = Enumerable.Range(0, 16).Where(m => m != 2).ToList();
        // Picks the first marker where the tier-3 ring leaves a copper drawing as copper, and
        // likewise iron below. Either First throws if no marker qualifies.
        int copperMarker = others.First(m => ResourceSpots.ForRing(ResourceKind.Copper, 3, 1, m) == ResourceKind.Copper);
        int ironMarker = others.First(m => ResourceSpots.ForRing(ResourceKind.Iron, 3, 1, m) == ResourceKind.Iron);
        // Hall: a 24 by 8 by 24 interior with a socket 12 along its south wall.
        var hall = Room("dp_hall", 24, 8, 24, ("south", 12));
        // Adds 16 hall markers. Marker 2 is the chest at (6,1,12), copper is at (6,1,6) and iron
        // at (9,1,6). The rest form a grid at X = 12 + (m % 6) × 2 and Z = 18 + (m / 6) × 2, so
        // marker 7 lands at (14,1,20), well clear of the two pits.
        for (int m = 0; m < 16; m++)
            hall.Markers.Add(m == 2
                ? new RoomMarker { Kind = "chest", X = 6, Y = 1, Z = 12 }
                : new RoomMarker
                {
                    Kind = "resource",
                    X = m == copperMarker ? 6 : m == ironMarker ? 9 : 12 + m % 6 * 2,
                    Y = 1,
                    Z = m == copperMarker || m == ironMarker ? 6 : 18 + m / 6 * 2,   // the rest in a grid clear of the two pits
                });
        // A tier-3 blueprint. The ante's north socket links to room index 1, the hall, which is
        // why the pits and the chest all use Room = 1.
        var dungeon = new DungeonBlueprint
        {
            Id = "dp_probe",
            Name = "Pit Probe",
            Tier = 3,
            Rooms =
            [
                new DungeonRoomRef { Ref = ante.Id, Sockets = { ["north"] = 1 } },
                new DungeonRoomRef { Ref = hall.Id },
            ],
            // A chest holding one wood, near the copper pit.
            Chests = [ new DungeonChest { Room = 1, Marker = 2, Loot = [ new LootEntry
            {
                // One wood at 100 chance, so opening the chest never adds copper, which the
                // chest-first check relies on.
                ItemId = ItemDefinition.MaterialId(ForgeMaterial.Wood),
                Chance = 100,
                CountMin = 1,
                CountMax = 1,
            } ] } ],
            // The copper pit waits its own thirty seconds; the iron pit waits its kind's default.
            Resources =
            [
                new DungeonResource { Room = 1, Marker = copperMarker, Kind = ResourceKind.Copper, RespawnSeconds = 30f },
                new DungeonResource { Room = 1, Marker = ironMarker, Kind = ResourceKind.Iron },
            ],
        };
        // A unique temp directory per rig, so rigs never share saved rooms or dungeons.
        string game = Path.Combine(Path.GetTempPath(), "belnozo-dungeonpits-" + Guid.NewGuid().ToString("N"));
        // Each database loads before it saves, and both sit under the rig's directory.
        var rooms = new DungeonRoomDatabase(Path.Combine(game, "rooms"));
        rooms.Load();
        foreach (var room in new[] { ante, hall })
            rooms.Save(room);
        var dungeons = new DungeonDatabase(Path.Combine(game, "dungeons"));
        dungeons.Load();
        dungeons.Save(dungeon);
        // Points dungeon lookups at these two databases so DungeonCopies.Build can find
        // "dp_probe". Rig.Dispose clears the override.
        DungeonLibrary.UseOverride(rooms, dungeons);

        var mobs = new MobDatabase(Path.Combine(game, "mobs"));
        mobs.Load();
        var items = new ItemDatabase(Path.Combine(game, "items"), true);
        items.Load();
        var volume = new VoxelWorld(gl: null, 6);      // no GPU work runs
        // Wild spawns are suppressed so the only entities around are the ones the checks place.
        var entities = new EntityManager(volume, items, 2, mobs) { SuppressWildSpawns = true };
        var keeper = new DungeonKeeper(volume, entities, items, mobs, 2);

        // Held supplies the item the player is taken to hold. A pickaxe lets the pits be worked.
        var ledger = new ResourceKeeper(volume)
        {
            // The player holds a pickaxe.
            Held = () => new ItemDefinition { Archetype = Archetype.Pickaxe },
        };
        // The keeper needs this ledger to offer and remember pits. The no-ledger check sets it to
        // null and then restores it.
        keeper.Resources = ledger;

        // Builds the playable copy of the saved blueprint, so it must come after the override.
        var copy = DungeonCopies.Build("dp_probe", 60_000, 60_000, 97,
            11, 13, 11, 13, true, out _)!;
        var player = new Player();
        // Entering with the player is what lets Prompt and Interact act on this copy.
        keeper.Enter(copy, player);
        return new Rig { Dir = game, Keeper = keeper, Feature = copy, Ledger = ledger, Player = player };
    }

    /// <summary>A fight room of the given interior size with a socket on each named wall; the markers are added
    /// by the caller.</summary>
    private static DungeonRoomBlueprint Room(string id, int x, int y, int z, params (string wall, int offset)[] sockets) =>
        new()
        {
            Id = id,
            Name = id,
            Type = "fight",
            InteriorX = x,
            InteriorY = y,
            InteriorZ = z,
            Sockets = sockets.Select(s => new RoomSocket { Wall = s.wall, Offset = s.offset }).ToList(),
        };

    /// <summary>What is said when a check fails: the line names the check and what it found.</summary>
    private static bool Say(string line)
    {
        // Returning false lets a check write "return Say(...)" to both explain and fail in one
        // step.
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// A thrown exception counts as a failure and its type and message are printed. The return
    /// value is 0 on pass and 1 on failure, which Run adds up.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool pass;
        try { pass = test(); }
        catch (Exception e) { Console.WriteLine("    threw " + e.GetType().Name + ": " + e.Message); pass = false; }
        Console.WriteLine("  " + (pass ? "pass" : "FAIL") + "  " + name);
        return pass ? 0 : 1;
    }

    /// <summary>Every ore the ring of the given tier gives over twelve rooms of twenty markers each, asked with
    /// an iron drawing.</summary>
    internal static HashSet<ResourceKind> RingOres(int tier)
    {
        // The set removes duplicates, so 240 lookups reduce to the distinct ores the ring gives.
        // Asking with iron matches the reference drawing used in the ring check.
        var ores = new HashSet<ResourceKind>();
        for (int room = 1; room <= 12; room++)
            for (int marker = 0; marker < 20; marker++)
                ores.Add(ResourceSpots.ForRing(ResourceKind.Iron, tier, room, marker));
        return ores;
    }

    /// <summary>
    /// Holds what Stage built. Every field is required, so a rig cannot be made half-filled.
    /// </summary>
    private sealed class Rig : IDisposable
    {
        public required string Dir;
        public required DungeonKeeper Keeper;
        public required DungeonFeature Feature;
        public required ResourceKeeper Ledger;
        public required Player Player;

        public void Dispose()
        {
            // Clears the dungeon override before deleting the directory, so later code returns to
            // the normal library. IOException during deletion is ignored.
            DungeonLibrary.UseOverride(null, null);
            if (Directory.Exists(Dir))
                try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
