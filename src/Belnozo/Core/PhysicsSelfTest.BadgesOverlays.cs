/*
 * Runs self-test checks that each return true on success, or print an indented reason and return
 * false at the first mismatch. The checks cover which badge an NPC type wears given its trade,
 * teaching, jobs and land sales. They also cover how icons and badges rasterise into quads, sight
 * lines past solid cells and toward tutorial charts, how saved mob overlays take the place of
 * shipped villager records, how furniture adds to a home's value, and which buildings village
 * types claim. Checks that need databases load them afresh. The two mob checks work in a fresh
 * temporary folder that is deleted afterwards, and the furniture check swaps the static asset
 * resolver and restores it.
 */
using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{

    [Serializable]
    private sealed partial class Checks
    {
        /// <summary>
        /// Checks every NPC type in the loaded database, then hand-built blueprints, then every
        /// shipped type. Traders must wear the merchant badge with the icon of their shop, teachers
        /// the teacher badge, job-givers the work badge and land sellers the deed. Types that
        /// neither trade nor teach pass the first loop unchecked.
        /// </summary>
        internal bool NpcBadgesMatchTheirRoles()
        {
            var db = new Items.NpcTypeDatabase(Paths.NpcTypes);
            db.Load();

            // An empty database would let every later loop pass vacuously, so it counts as a
            // failure.
            if (db.All.Count == 0)
            {
                Console.WriteLine("    no npc types at all");
                return false;
            }

            foreach (var type in db.All)
            {
                var badge = Items.NpcBadges.For(type, type.Id, true);

                if (type.Merchant.Trades)
                {
                    if (badge is null || badge.Value.Kind != Items.BadgeKind.Merchant)
                    {
                        Console.WriteLine($"    '{type.Id}' sells {type.Merchant.Kind} and wears "
                                          + $"{badge?.Kind.ToString() ?? "nothing"}");
                        return false;
                    }

                    // Maps the shop kind to the icon its badge must show; any kind not listed here
                    // must show the coin.
                    var shop = type.Merchant.Kind switch
                    {
                        Items.MerchantKind.Weapons => Rendering.Icon.Weapon,
                        Items.MerchantKind.Armour => Rendering.Icon.Armour,
                        Items.MerchantKind.Ammo => Rendering.Icon.Ammunition,
                        Items.MerchantKind.Assets => Rendering.Icon.Furniture,
                        Items.MerchantKind.Vehicles => Rendering.Icon.Vehicle,
                        _ => Rendering.Icon.Coin,
                    };

                    // The badge is known to be present here, because a missing badge already
                    // returned above.
                    if (badge.Value.Mark != shop)
                    {
                        Console.WriteLine($"    a {type.Merchant.Kind} merchant wears {badge.Value.Mark}, "
                                          + $"not {shop}");
                        return false;
                    }

                    continue;
                }

                // Only the badge kind is checked for teachers; their mark is not compared.
                if (Items.Trainings.TeacherOf(type.Id) != Items.Teacher.Nobody)
                {
                    if (badge is null || badge.Value.Kind != Items.BadgeKind.Teacher)
                    {
                        Console.WriteLine($"    '{type.Id}' teaches and wears {badge?.Kind.ToString() ?? "nothing"}");
                        return false;
                    }

                    continue;
                }
            }

            // Somebody without a shop, a school or jobs wears nothing; one handing out work wears the board's icon.
            var handout = new Items.NpcTypeBlueprint { Id = "wanderer", Name = "Wanderer" };
            var unemployed = new Items.NpcTypeBlueprint { Id = "wanderer", Name = "Wanderer", Jobs = ["clear_camp"] };

            // The handout blueprint has no jobs, so it must get no badge at all.
            if (Items.NpcBadges.For(handout, handout.Id, true) is { } onlyPersonName)
            {
                Console.WriteLine($"    somebody who neither trades, teaches nor hires wears a {onlyPersonName.Mark}");
                return false;
            }

            // The unemployed blueprint carries one job, so it must get the work kind together with
            // the jobs icon.
            if (Items.NpcBadges.For(unemployed, unemployed.Id, true) is not { } worker
                || worker.Kind != Items.BadgeKind.Work
                || worker.Mark != Rendering.Icon.Jobs)
            {
                Console.WriteLine("    somebody handing out work does not wear the work badge");
                return false;
            }

            // A land seller keeps the deed whether or not it also hands out jobs.
            foreach (var id in new[] { "mayor", "mayor_assistant" })
            {
                // Each id is tried with no jobs and with two jobs, so the deed must win over the
                // work badge in both cases.
                foreach (var jobs in new[] { new List<string>(), new List<string> { "clear_camp", "deliver_post" } })
                {
                    var seller = new Items.NpcTypeBlueprint { Id = id, Name = "Seller", Jobs = jobs };

                    if (Items.NpcBadges.For(seller, id, true) is { } sellerBadge
                        && sellerBadge.Kind == Items.BadgeKind.Merchant && sellerBadge.Mark == Rendering.Icon.Deed)
                    {
                        continue;
                    }

                    Console.WriteLine($"    a '{id}' with {jobs.Count} job(s) wears "
                                      + $"{Items.NpcBadges.For(seller, id, true)?.Mark.ToString() ?? "nothing"} and not the deed");
                    return false;
                }
            }

            // Every shipped type wears the deed exactly when it sells land.
            foreach (var shipped in Items.NpcTypeDatabase.Shipped())
            {
                // A shipped type fails whenever the two flags differ: a land seller without the
                // deed, or a deed on a type that sells no land.
                bool sellsLand = Items.LandDeeds.SoldBy(shipped.Id);
                bool wearsDeed = Items.NpcBadges.For(shipped, shipped.Id, true) is { } shippedBadge
                                 && shippedBadge.Mark == Rendering.Icon.Deed;

                if (sellsLand != wearsDeed)
                {
                    Console.WriteLine("    '" + shipped.Id + "' "
                                      + (sellsLand ? "sells land and wears no deed" : "sells no land and wears the deed"));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Rasterises every icon, plain and grown by one to four cells, and compares them cell by
        /// cell. It then scans badge pixels for stray dark plates and for glyphs hanging below
        /// their anchor, and finally checks that the work badge is the board's notice moved to a
        /// new place.
        /// </summary>
        internal bool IconsAndBadgesDrawCleanly()
        {
            foreach (var icon in Enum.GetValues<Rendering.Icon>())
            {
                // The plain figure is drawn at (20,20) with size 12, so cells 20 through 31 hold
                // it, and growing by g widens the scanned window by g on every side.
                var baked = QuadsOf(ui => Rendering.Icons.Draw(ui, icon, 20f, 20f, 12f, System.Numerics.Vector4.One));

                for (int grow = 1; grow <= 4; grow++)
                {
                    var grown = QuadsOf(ui => Rendering.Icons.DrawGrown(ui, icon, 20f, 20f, 12f, grow, System.Numerics.Vector4.One));

                    for (int y = 20 - grow; y < 32 + grow; y++)
                    {
                        for (int x = 20 - grow; x < 32 + grow; x++)
                        {
                            // A cell belongs to the grown figure when the plain figure covers a
                            // cell within reach of it, with the corners rounded off past one.
                            bool expected = false;
                            for (int dy = -grow; dy <= grow && !expected; dy++)
                            {
                                for (int dx = -grow; dx <= grow && !expected; dx++)
                                {
                                    // The corner rule only applies from grow 2 on. For grow 2 the
                                    // limit is 5, so offset (2,1) with 4+1=5 counts, while offset
                                    // (2,2) with 8 does not. Each cell is sampled at its centre,
                                    // x+0.5.
                                    expected = (grow == 1 || dx * dx + dy * dy <= grow * grow + 1)
                                               && baked.Any(q => x + dx + 0.5f >= q.X && x + dx + 0.5f < q.X + q.W
                                                                 && y + dy + 0.5f >= q.Y && y + dy + 0.5f < q.Y + q.H);
                                }
                            }

                            // And no pixel is covered twice - two layers drawn on top put a
                            // dark seam down every edge they share.
                            int covers = grown.Count(q => x + 0.5f >= q.X && x + 0.5f < q.X + q.W
                                                          && y + 0.5f >= q.Y && y + 0.5f < q.Y + q.H);

                            // An expected cell must be covered exactly once and any other cell in
                            // the window not at all, so both gaps and overlaps fail.
                            if (covers != (expected ? 1 : 0))
                            {
                                Console.WriteLine($"    {icon} grown {grow}: cell ({x - 20},{y - 20}) covered "
                                                  + $"{covers} times, wanted {(expected ? 1 : 0)}");
                                return false;
                            }
                        }
                    }
                }
            }

            // Every badge kind, with every mark, at both ends of the animation and halfway:
            // its glyph must show in the kind's colour, with no dark plate around it.
            var badgeKinds = new[] { Items.BadgeKind.Merchant, Items.BadgeKind.Teacher };
            var badgeMarks = new[]
            {
                Rendering.Icon.Weapon, Rendering.Icon.Armour, Rendering.Icon.Ammunition, Rendering.Icon.Furniture,
                Rendering.Icon.Vehicle, Rendering.Icon.Coin, Rendering.Icon.Forging, Rendering.Icon.Craft,
                Rendering.Icon.Deed, Rendering.Icon.Piece,
            };

            foreach (var kind in badgeKinds)
            {
                foreach (var mark in badgeMarks)
                {
                    // Steps near through 0, 0.5 and 1; the bound sits a little above 1 so that
                    // float drift cannot drop the last step.
                    for (float near = 0f; near <= 1.0001f; near += 0.5f)
                    {
                        // The badge is anchored at (100,140), and the 100 by 100 window scanned
                        // below, x 50 to 149 and y 60 to 159, surrounds that point.
                        var jitter = QuadsOf(ui => Hud.DrawBadge(ui, 100f, 140f, new Items.Badge(mark, kind), near, 1f, 0f));
                        var want = Items.NpcBadges.Colour(kind);

                        // How far a dark pixel may sit from the glyph and still be its outline.
                        var reach = (int)MathF.Ceiling(Hud.GlyphMarkSize(near) / 12f) + 2;
                        var drawn = new List<(int X, int Y)>();

                        // Pixels dark enough to be neither the glyph nor its shaded side.
                        var dark = new List<(int X, int Y)>();

                        for (int y = 60; y < 160; y++)
                        {
                            for (int x = 50; x < 150; x++)
                            {
                                var pixel = ColourAt(jitter, x, y);

                                // A pixel whose brightest channel is under 0.3 counts as dark. A
                                // pixel within 0.02 of the kind's colour, or of that colour scaled
                                // to 65%, counts as glyph. Every other pixel is ignored.
                                if (MathF.Max(pixel.X, MathF.Max(pixel.Y, pixel.Z)) < 0.3f)
                                {
                                    dark.Add((x, y));
                                }
                                else if (Vector3.Distance(pixel, new(want.X, want.Y, want.Z)) < 0.02f
                                         || Vector3.Distance(pixel, new Vector3(want.X, want.Y, want.Z) * 0.65f) < 0.02f)
                                {
                                    drawn.Add((x, y));
                                }
                            }
                        }

                        if (drawn.Count == 0)
                        {
                            Console.WriteLine($"    a {kind} {mark} badge draws no glyph at all");
                            return false;
                        }

                        foreach (var (x, y) in dark)
                        {
                            // Distance here is the larger of the x and y gaps, so reach describes
                            // a square around each glyph pixel.
                            if (!drawn.Any(d => Math.Max(Math.Abs(d.X - x), Math.Abs(d.Y - y)) <= reach))
                            {
                                Console.WriteLine($"    a {kind} {mark} badge at near {near} draws dark at "
                                                  + $"({x},{y}), more than {reach}px from its glyph - a plate behind it");
                                return false;
                            }
                        }

                        // Not over its own sprite either.
                        if (drawn.Max(d => d.Y) >= 140)
                        {
                            Console.WriteLine($"    a {kind} {mark} badge hangs below its foot, into the title under it");
                            return false;
                        }
                    }
                }
            }

            // The work badge must draw exactly the quads of the board's notice, only moved.
            foreach (var near in new[] { 0f, 1f })
            {
                // The badge is drawn at (100,140) and the board mark at (100,100), so the quad
                // lists differ by an offset that is measured from the first quad rather than
                // assumed.
                var alone = QuadsOf(ui => Hud.DrawBadge(ui, 100f, 140f,
                    new Items.Badge(Rendering.Icon.Jobs, Items.BadgeKind.Work), near, 1f, 0f));
                var onBoard = QuadsOf(ui => Hud.DrawBoardMark(ui, 100f, 100f, near, 1f, 0f));

                // Zero quads on both sides would pass the loop trivially, so an empty drawing also
                // fails.
                if (alone.Count != onBoard.Count || alone.Count == 0)
                {
                    Console.WriteLine($"    the work badge draws {alone.Count} quads and the board's notice {onBoard.Count}");
                    return false;
                }

                // Every quad is shifted by the same amount as the first one.
                var shiftX = alone[0].X - onBoard[0].X;
                var shiftY = alone[0].Y - onBoard[0].Y;

                for (int i = 0; i < alone.Count; i++)
                {
                    // Quads are paired by index, so the two drawings must also emit their quads in
                    // the same order.
                    var (a, b) = (alone[i], onBoard[i]);

                    if (MathF.Abs(a.X - b.X - shiftX) > 0.01f || MathF.Abs(a.Y - b.Y - shiftY) > 0.01f
                        || MathF.Abs(a.W - b.W) > 0.01f || MathF.Abs(a.H - b.H) > 0.01f
                        || a.Colour != b.Colour)
                    {
                        Console.WriteLine($"    the work badge and the board's notice part at quad {i}");
                        return false;
                    }
                }

                // Paper, not a box: the notice is light in its middle.
                var middle = ColourAt(onBoard, 94, 96);

                if ((middle.X + middle.Y + middle.Z) / 3f < 0.7f)
                {
                    Console.WriteLine($"    the board's notice is dark in its middle ({middle.X:0.00},{middle.Y:0.00},{middle.Z:0.00}) - a box, not paper");
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Sight runs along a straight line six units long in x, at height 2. The lambda that
        /// reports no solid cell must leave it clear, and ColumnThree must block it.
        /// </summary>
        internal bool HedgeBlocksSightLine()
        {
            var from = new Vector3(0f, 2f, 0f);
            var toward = new Vector3(6f, 2f, 0f);

            // An open space between them sees.
            if (!Entities.EntityManager.Sighted(from, toward, (_, _, _) => false))
            {
                Console.WriteLine("    an open room already blocks the sight line");
                return false;
            }

            // But not once something stands between them.
            var behind = Entities.EntityManager.Sighted(from, toward, ColumnThree);

            return !behind;
        }

        /// <summary>
        /// The player stands at x=8 and the chart at x=2.5 on the same row. FirstThreeColumns must
        /// block the direct line, yet pass the line to the target that Tutorials.SightTarget
        /// computes, while FirstThreeColumnsAndSix must block that target as well.
        /// </summary>
        internal bool TutorialChartSightTarget()
        {
            var facing = new Vector3(8f, 3.5f, 22f);
            var notice = new Vector3(2.5f, 3.5f, 22f);

            // Aimed straight at the chart, the sight line is blocked.
            if (Entities.EntityManager.Sighted(facing, notice, FirstThreeColumns))
            {
                Console.WriteLine("    the naive sight line already passes, so this proves nothing");
                return false;
            }

            // A chart on an open wall is seen at its sight target.
            if (!Entities.EntityManager.Sighted(facing, Tutorials.SightTarget(notice, facing, 1.5f), FirstThreeColumns))
            {
                Console.WriteLine("    a chart on an open wall is still reported as out of sight");
                return false;
            }

            // And a wall standing between the player and it still blocks it.
            if (Entities.EntityManager.Sighted(facing, Tutorials.SightTarget(notice, facing, 1.5f), FirstThreeColumnsAndSix))
            {
                Console.WriteLine("    a wall standing between the player and the chart no longer blocks it");
                return false;
            }

            // The target never lands farther from the chart than half the player's distance to it.
            var nearer = new Vector3(3.2f, 3.5f, 22f);

            return Vector3.Distance(Tutorials.SightTarget(nearer, facing, 1.5f), nearer)
                   <= Vector3.Distance(facing, nearer) * 0.5f + 0.001f;
        }
        /// <summary>
        /// A saved overlay for a villager type is what that type spawns as.
        /// </summary>
        internal bool VillagerOverlayWinsOverShippedType()
        {
            // A unique temporary folder keeps the saved overlay away from real data and from other
            // runs, and the finally block removes it even when the check fails.
            var home = Path.Combine(Path.GetTempPath(), "belnozo_npc_" + Guid.NewGuid());

            try
            {
                var mobs = new Items.MobDatabase(home);
                mobs.Load();

                // Loading an empty folder must still yield the shipped carpenter, so shipped
                // records come from somewhere other than this folder.
                if (mobs.ForVillager("carpenter") is null)
                {
                    Console.WriteLine("    no shipped carpenter at all");
                    return false;
                }

                // A saved overlay under the same type id wins, and is still what ForVillager finds.
                mobs.Save(new Items.MobBlueprint { Id = "painted_carpenter", Name = "Painted", PersonName = "Yarrow Greaves", IsNpc = true, NpcType = "carpenter" });

                // The overlay has its own id but names carpenter as its NpcType, so ForVillager
                // must find it by type and return it rather than the shipped record.
                if (mobs.ForVillager("carpenter") is not { } overlay || overlay.Id != "painted_carpenter")
                {
                    Console.WriteLine("    the carpenter spawns as '" + (mobs.ForVillager("carpenter")?.Id ?? "nothing") + "'");
                    return false;
                }

                // Saving the carpenter overlay must not hide other shipped types.
                return mobs.ForVillager("blacksmith") is not null;
            }
            finally
            {
                if (Directory.Exists(home))
                {
                    Directory.Delete(home, true);
                }
            }
        }

        /// <summary>
        /// A trader saved under another role serves that role, and an overlay named for the
        /// role wins over it.
        /// </summary>
        internal bool RoleOverlayKeepsTrade()
        {
            // Uses a fresh temporary folder, removed in finally, as the villager overlay check
            // does.
            var home = Path.Combine(Path.GetTempPath(), "belnozo_role_" + Guid.NewGuid());

            try
            {
                var mobs = new Items.MobDatabase(home);
                mobs.Load();

                var mayorTrader = mobs.ForVillager("merchant");

                if (mayorTrader is null)
                {
                    Console.WriteLine("    no shipped merchant");
                    return false;
                }

                // Save the trader under the mayor's role.
                mayorTrader.NpcType = "mayor";
                mobs.Save(mayorTrader);

                if (mobs.ForVillager("mayor") is not { } exchange
                    || Items.MobDatabase.TradeOfSource(exchange) != "mayor")
                {
                    Console.WriteLine("    the mayor's house holds '" + (mobs.ForVillager("mayor")?.Id ?? "nobody") + "'");
                    return false;
                }

                // The merchant is still found as the same record.
                if (mobs.ForVillager("merchant")?.Id != mayorTrader.Id)
                {
                    return false;
                }

                // And an overlay named for the mayor wins.
                mobs.Save(new Items.MobBlueprint { Id = "painted_mayor", Name = "Painted", IsNpc = true, NpcType = "mayor" });

                // A later save aimed at the mayor's type must replace the moved trader in the
                // mayor lookup.
                return mobs.ForVillager("mayor")?.Id == "painted_mayor";
            }
            finally
            {
                if (Directory.Exists(home))
                {
                    Directory.Delete(home, true);
                }
            }
        }

        /// <summary>
        /// A house's value counts the furniture kept in it.
        /// </summary>
        internal bool FurnitureCountsTowardHomeValue()
        {
            // ResolveAsset is static, so it is saved here and put back in finally; otherwise later
            // code would keep resolving through this test's database.
            var existing = Items.BuildingDesign.ResolveAsset;
            var furniture = new Items.AssetDatabase(Paths.AssetDesigns);
            furniture.Load();

            // Homes look furniture up through this resolver, which is why it must point at the
            // loaded asset database before any value is computed.
            Items.BuildingDesign.ResolveAsset = furniture.Find;

            try
            {
                // A free-standing piece, not an ore and not a second state.
                var first = furniture.All.FirstOrDefault(a => !a.IsOre && !Items.AssetBlueprint.IsSecondStateId(a.Id));

                if (first is null)
                {
                    Console.WriteLine("    no furniture at all");
                    return false;
                }

                // An empty house is worth what it cost.
                var home = new Entities.SavedHome { X = 0, Z = 0, Home = ChestTestStructure };
                int empty = Entities.HomeKeeper.ValueOf(home);

                if (empty != Entities.HomeKeeper.CostOf(ChestTestStructure))
                {
                    Console.WriteLine($"    an empty house is worth {empty}, not its {Entities.HomeKeeper.CostOf(ChestTestStructure)} cost");
                    return false;
                }

                // Three copies of the same piece at x 0, 1 and 2 make the expected total simply
                // three times one price.
                home.Furniture.Add(new() { Asset = first.Id, X = 0, Z = 0 });
                home.Furniture.Add(new() { Asset = first.Id, X = 1, Z = 0 });
                home.Furniture.Add(new() { Asset = first.Id, X = 2, Z = 0 });

                int fetched = Entities.HomeKeeper.ValueOf(home);
                int furnishings = first.PriceOrFloor() * 3;

                if (Entities.HomeKeeper.FurnishingsIn(home) != furnishings)
                {
                    Console.WriteLine($"    three pieces valued at {Entities.HomeKeeper.FurnishingsIn(home)}, not {furnishings}");
                    return false;
                }

                // Furnished, the house is worth its cost plus twice its furnishings.
                if (fetched != empty + furnishings * 2)
                {
                    Console.WriteLine($"    furnished it is worth {fetched}, not {empty + furnishings * 2}");
                    return false;
                }

                // Given the equality just checked, this can only hold when furnishings is
                // positive, so a piece priced at zero fails.
                return fetched > empty + furnishings;
            }
            finally
            {
                Items.BuildingDesign.ResolveAsset = existing;
            }
        }

        /// <summary>
        /// Every building the settlement asks for must be one the library can resolve, and no
        /// building is claimed by two villager types, the mayor and the mayor's assistant excepted.
        /// </summary>
        internal bool VillageBuildingsResolveAndAreUnshared()
        {
            // Every stall, home and corner building the settlement lists must be found in the
            // structure library.
            foreach (var building in SettlementSource.StreetStalls.Concat(SettlementSource.StreetHomes).Concat(SettlementSource.CornerBuildings))
            {
                if (StructureLibrary.Find(building) is null)
                {
                    Console.WriteLine($"    the village asks for '{building}' and the library has no such building");
                    return false;
                }
            }

            var troupes = new Items.NpcTypeDatabase(Paths.NpcTypes);
            troupes.Load();

            // Maps each building to the first type id that claimed it; names compare without
            // regard to case.
            var places = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var troupe in troupes.All)
            {
                if (troupe.Building.Length == 0)
                {
                    continue;
                }

                // These two building names are skipped when the library lacks them, instead of
                // failing the check.
                if (troupe.Building == "drafters_office" && StructureLibrary.Find(troupe.Building) is null)
                {
                    continue;
                }

                if (troupe.Building == "block_bank" && StructureLibrary.Find(troupe.Building) is null)
                {
                    continue;
                }

                if (StructureLibrary.Find(troupe.Building) is null)
                {
                    Console.WriteLine($"    '{troupe.Id}' wants to stand in '{troupe.Building}', which does not exist");
                    return false;
                }

                if (places.TryGetValue(troupe.Building, out string? taken))
                {
                    // The mayor and the mayor's assistant share a building.
                    var pair = (troupe.Id, taken);

                    // The pair passes in either order. The map keeps the first claimant's id, so
                    // any third claimant is compared against that first id.
                    if (pair is ("mayor", "mayor_assistant") or ("mayor_assistant", "mayor"))
                    {
                        continue;
                    }

                    Console.WriteLine($"    '{troupe.Id}' and '{taken}' both want '{troupe.Building}'");
                    return false;
                }

                places[troupe.Building] = troupe.Id;
            }

            return true;
        }
    }
}
