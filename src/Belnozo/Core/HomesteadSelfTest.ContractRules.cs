/*
 * Runs the contract half of the homestead self-test: pins every default dial of HomesteadRules,
 * checks how the derived lengths follow the voxels-per-block unit, round-trips the rules through
 * HomesteadBook's JSON file and checks what Clamped does to bad values. ContractRules adds up what
 * each Check call returns, and each check body answers true or a Say message. The JSON check and
 * Nudged find the dials by reflection: every public, writable, non-indexer instance property of
 * HomesteadRules. HomesteadBook's in-force rules are shared state, so the JSON check always puts
 * the defaults back in a finally block.
 */
using System.Text.Json.Nodes;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// For whoever changes a map number or the unit that decides the land: that the contract's pinned numbers hold over a
/// grid of units (which dial is dragged and what its job is is on <see cref="HomesteadRules"/>), the book round-tripping
/// onto disk - including every dial nudged apart and written alone, so a dial that did not survive the file proves
/// itself missing - with a garbled, missing or wrong-shaped file the defaults, a left-out dial following its default,
/// and a HAND-EDITED file pulled back to what the code will run (<see cref="HomesteadRules.Clamped"/>), and the clamp
/// itself: a unit of 0 or 9, a negative margin, a NaN share, an off-grid square, forgetting before telling, an enum out
/// of range, a cap below nothing - it corrects.
///
/// AND that the contract ships: the book's name is in <c>TownNeedDatabase.EditableBooks</c>, so the Techfolk's boards do
/// not read it as a need with no name. Only the persistence half: the world, the boots and the gather are the scene.
/// </summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>The first place the two share one object, as a path; two instances of a class with no Equals inherit reference equality, so a "copy" that shares a nested object still compares equal.</summary>
    private static string? Shared(object? a, object? b, string path)
    {
        // A null on either side has nothing to share, so this branch of the walk ends here.
        if (a == null || b == null)
        {
            return null;
        }

        // The type comes from a only, and the walk reads b's properties through a's PropertyInfo
        // objects.
        var type = a.GetType();

        // Leaves and value types are cut off before the reference test, so two records that hold
        // the same string never count as sharing.
        if (IsLeaf(type) || type.IsValueType)
        {
            return null;
        }

        // This comes before the list and property walk, so the path returned is the outermost
        // shared object and not something nested inside it.
        if (ReferenceEquals(a, b))
        {
            return path;
        }

        // Lists are paired by index up to the shorter count, so extra elements in the longer list
        // are never visited.
        if (a is System.Collections.IList la && b is System.Collections.IList lb)
        {
            for (var i = 0; i < Math.Min(la.Count, lb.Count); i++)
            {
                var hit = Shared(la[i], lb[i], $"{path}[{i}]");
                if (hit != null)
                {
                    return hit;
                }
            }

            return null;
        }

        // Any other class is searched depth-first through its readable properties, and the first
        // hit ends the search.
        foreach (var property in Readable(type))
        {
            var hit = Shared(property.GetValue(a), property.GetValue(b), $"{path}.{property.Name}");
            if (hit != null)
            {
                return hit;
            }
        }

        return null;
    }

    /// <summary>
    /// Each Check runs independently and its result is added in, so a later check still runs after
    /// an earlier one fails.
    /// </summary>
    private static int ContractRules()
    {
        var failures = 0;

        failures += Check("HomesteadRules.Default holds section 3.2's numbers - the unit, the square, every margin, the land gate, the reach, the ledger's gaps and caps, the prices, the online switch OFF - each pinned by name", () =>
        {
            var d = HomesteadRules.Default;
            (string Name, object Got, object Expected)[] pinned =
            [
                ("VoxelsPerBlock", d.VoxelsPerBlock, 1), ("SquareBlocks", d.SquareBlocks, 200),
                ("VillageMargin", d.VillageMargin, 100), ("PoiMargin", d.PoiMargin, 100),
                ("RoadMargin", d.RoadMargin, 75), ("BridgeMargin", d.BridgeMargin, 75),
                ("TunnelMargin", d.TunnelMargin, 75), ("TravelMargin", d.TravelMargin, 75),
                ("StoryMargin", d.StoryMargin, 100), ("UnknownMargin", d.UnknownMargin, 100), ("InstanceMargin", d.InstanceMargin, 0),
                ("EdgeMargin", d.EdgeMargin, 64), ("RoadHalfWidth", d.RoadHalfWidth, (double)RoadFeature.HalfWidth),
                ("VillageBorder", d.VillageBorder, VillageBorderMode.CliffFoot),
                ("MinDryShare", d.MinDryShare, 0.6), ("MaxUnstandableShare", d.MaxUnstandableShare, 0.25),
                ("SampleStride", d.SampleStride, 8), ("Snap", d.Snap, 8), ("ClaimReach", d.ClaimReach, 160),
                ("PatchExtent", d.PatchExtent, 400), ("PatchQuadBudget", d.PatchQuadBudget, 32_768),
                ("DeskSearch", d.DeskSearch, 40), ("DeskReserve", d.DeskReserve, 3),
                ("SecondHomesteadGap", d.SecondHomesteadGap, 1000), ("OnlinePlayerGap", d.OnlinePlayerGap, 400),
                ("OnlineMaxSpan", d.OnlineMaxSpan, 2000), ("OnlineMaxHomesteads", d.OnlineMaxHomesteads, 4),
                ("OnlineLapseDays", d.OnlineLapseDays, 0), ("OnlineOpen", d.OnlineOpen, false),
                ("SpMaxSquares", d.SpMaxSquares, 400), ("ObstructPad", d.ObstructPad, 8),
                ("ObstacleClear", d.ObstacleClear, 3), ("IsleCeiling", d.IsleCeiling, 4),
                ("SpawnFence", d.SpawnFence, 8), ("StationFromDesk", d.StationFromDesk, 24),
                ("StationBuildingClear", d.StationBuildingClear, 8), ("StationRoadClear", d.StationRoadClear, 2),
                ("DeedPriceDefault", d.DeedPriceDefault, 5_000), ("BalloonHire", d.BalloonHire, 2_500),
                ("WallStonePer10Blocks", d.WallStonePer10Blocks, 50), ("MaxSownCrops", d.MaxSownCrops, 2048),
                ("HomesteadXp", d.HomesteadXp, 500), ("ContentTell", d.ContentTell, 4096),
                ("ContentForget", d.ContentForget, 5120), ("TellEvery", d.TellEvery, 2.0),
                ("ClaimCooldown", d.ClaimCooldown, 5.0), ("ClaimTimeout", d.ClaimTimeout, 5.0),
                ("OnlineMaxSquares", d.OnlineMaxSquares, 100), ("MaxBuildingsPerSquare", d.MaxBuildingsPerSquare, 24),
                ("MaxBuildings", d.MaxBuildings, 256), ("MaxPropsPerSquare", d.MaxPropsPerSquare, 300),
                ("MaxProps", d.MaxProps, 3000), ("MaxWallCells", d.MaxWallCells, 8000), ("MaxWallGates", d.MaxWallGates, 16),
                ("MaxRuns", d.MaxRuns, 4096), ("MaxRecordBytes", d.MaxRecordBytes, 262_144),
                ("MaxPackedBytes", d.MaxPackedBytes, 65_536), ("MaxUnpackedBytes", d.MaxUnpackedBytes, 262_144),
                ("MaxDraftedPlans", d.MaxDraftedPlans, 24), ("PlanGridX", d.PlanGridX, 48), ("PlanGridZ", d.PlanGridZ, 48),
                ("PlanGridY", d.PlanGridY, 64), ("MaxPlanBlocks", d.MaxPlanBlocks, 12_000),
                ("MaxPlanQuarterCells", d.MaxPlanQuarterCells, 20_000), ("MaxPlanDoors", d.MaxPlanDoors, 8),
                ("MaxPlanBoxes", d.MaxPlanBoxes, 6_000), ("DeedStack", d.DeedStack, 20),
            ];

            // The first mismatch stops the loop, so one run reports only one wrong dial.
            foreach (var (name, got, expected) in pinned)
            {
                if (!got.Equals(expected))
                {
                    return Say($"    {name} is {got}, section 3.2 says {expected}");
                }
            }

            // This turns the table into a complete list: any public writable dial added to
            // HomesteadRules without a row here fails the check by name.
            var named = pinned.Select(t => t.Name).ToHashSet();
            var unpinned = typeof(HomesteadRules).GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0 && !named.Contains(p.Name)).Select(p => p.Name).ToList();
            return unpinned.Count == 0 ? true : Say($"    dials the table does not pin: {string.Join(", ", unpinned)}");
        });

        failures += Check("V() is the one unit function and what is derived follows it: a square is 200 voxels at the default unit and 400 at two voxels a block; every (b) length doubles and the voxel dials do not; the claim window is 432 and grows with the WIDEST margin (any one raised past the village's), the samples 25 a side, the fine patch 264, a wall cell 5 stone", () =>
        {
            // with-expressions copy the record, so one and two differ only in the unit.
            var one = HomesteadRules.Default;
            var two = one with { VoxelsPerBlock = 2 };

            // V(0) must stay 0: a zero-block length has to come out as zero voxels at any unit.
            if (one.V(200) != 200 || two.V(200) != 400 || one.V(0) != 0)
            {
                return Say("    V is not blocks x voxels-per-block");
            }

            if (one.Span != 200 || two.Span != 400)
            {
                return Say($"    the square is {one.Span} / {two.Span} voxels");
            }

            // Traced from the message's own formula: 160 reach + 0.71 × 200 = 142 + the widest
            // margin 100 + 30 = 432.
            if (one.ClaimWindow != 432)
            {
                return Say($"    the claim window is {one.ClaimWindow}, 160 + 0.71 x 200 + 100 + 30 is 432");
            }

            // At the default, the village, poi, story and unknown margins are all 100, so the
            // widest is 100 blocks. At two voxels a block it becomes 200 voxels.
            if (one.WidestMarginVoxels != 100 || two.WidestMarginVoxels != 200)
            {
                return Say($"    the widest margin is {one.WidestMarginVoxels} / {two.WidestMarginVoxels} voxels, not the village's 100 / 200");
            }

            (string Name, HomesteadRules Rules, int Window)[] outgrown =
            [
                ("PoiMargin 300", one with { PoiMargin = 300 }, 632),
                ("StoryMargin 250", one with { StoryMargin = 250 }, 582),
                ("UnknownMargin 101", one with { UnknownMargin = 101 }, 433),
                ("RoadMargin 150 (+ its paved half-width 3)", one with { RoadMargin = 150 }, 485),
                ("RoadHalfWidth 27 at RoadMargin 75", one with { RoadHalfWidth = 27 }, 434),
                ("BridgeMargin 120", one with { BridgeMargin = 120 }, 452),
                ("TunnelMargin 110", one with { TunnelMargin = 110 }, 442),
                ("TravelMargin 200", one with { TravelMargin = 200 }, 532),
                ("InstanceMargin 140", one with { InstanceMargin = 140 }, 472),
                ("VillageMargin 40 (the others still 100)", one with { VillageMargin = 40 }, 432),
            ];

            // Each expected window is 432 plus however far that margin passes 100. PoiMargin 300
            // adds 200 to give 632. RoadMargin 150 plus half-width 3 is 153, which adds 53 to give
            // 485. RoadHalfWidth 27 with RoadMargin 75 gives 102, which adds 2 to give 434.
            // Lowering VillageMargin to 40 leaves the window at 432.
            foreach (var (name, rules, expected) in outgrown)
            {
                if (rules.ClaimWindow != expected)
                {
                    return Say($"    with {name} the claim window is {rules.ClaimWindow}, not {expected}: the scene would be built too small to see what fails a square");
                }
            }

            // 200 voxels at a stride of 8 gives 25 samples a side. The 400-voxel square at unit
            // two gives 50, because the stride is a voxel dial and does not scale.
            if (one.SamplesPerSide != 25 || two.SamplesPerSide != 50)
            {
                return Say($"    a square owns {one.SamplesPerSide} / {two.SamplesPerSide} samples a side");
            }

            if (one.PatchFineExtent != 264 || two.PatchFineExtent != 360)
            {
                return Say($"    the fine patch reaches {one.PatchFineExtent} / {two.PatchFineExtent}");
            }

            // Fifty stone per ten blocks is 5 a block. The test expects a cell to cost half as
            // much at two voxels a block.
            if (one.WallStonePerCell != 5.0 || two.WallStonePerCell != 2.5)
            {
                return Say($"    a wall cell costs {one.WallStonePerCell} / {two.WallStonePerCell} stone");
            }

            (string Name, int OneUnit, int TwoUnits)[] halved =
            [
                ("village", one.VillageMarginVoxels, two.VillageMarginVoxels),
                ("poi", one.PoiMarginVoxels, two.PoiMarginVoxels),
                ("road", one.RoadMarginVoxels, two.RoadMarginVoxels),
                ("bridge", one.BridgeMarginVoxels, two.BridgeMarginVoxels),
                ("tunnel", one.TunnelMarginVoxels, two.TunnelMarginVoxels),
                ("travel", one.TravelMarginVoxels, two.TravelMarginVoxels),
                ("story", one.StoryMarginVoxels, two.StoryMarginVoxels),
                ("unknown", one.UnknownMarginVoxels, two.UnknownMarginVoxels),
                ("second homestead", one.SecondHomesteadGapVoxels, two.SecondHomesteadGapVoxels),
                ("player gap", one.OnlinePlayerGapVoxels, two.OnlinePlayerGapVoxels),
                ("online span", one.OnlineMaxSpanVoxels, two.OnlineMaxSpanVoxels),
            ];

            foreach (var (name, oneUnit, twoUnits) in halved)
            {
                // The oneUnit <= 0 guard matters: a length that is zero at both units would pass
                // the doubling test trivially, because 0 × 2 is 0.
                if (twoUnits != oneUnit * 2 || oneUnit <= 0)
                {
                    return Say($"    the {name} length is {oneUnit} / {twoUnits} voxels: a (b) length must double with the unit");
                }
            }

            // Reach, snap, pad and edge margin are voxel dials, so they must stay the same when
            // the unit changes. The four absolute values pin the block-to-voxel conversion at unit
            // one.
            return one.ClaimReach == two.ClaimReach && one.Snap == two.Snap && one.ObstructPad == two.ObstructPad
                   && one.EdgeMargin == two.EdgeMargin && one.RoadMarginVoxels == 75
                   && one.SecondHomesteadGapVoxels == 1000 && one.OnlinePlayerGapVoxels == 400 && one.OnlineMaxSpanVoxels == 2000
                ? true
                : Say("    a voxel dial moved with the unit, or a margin is not 75 / 1000 / 400 / 2000 voxels at the default");
        });

        failures += Check("the book's JSON: the defaults round-trip; EVERY dial survives the file (each changed, written, read back - and the file holds only the dials changed); the defaults write no file; a missing, garbled or wrong-shaped file is the defaults; a dial left out follows its default; a HAND-EDITED file (a unit of 0, a snap of 0) is clamped as it loads", () =>
        {
            // A fresh folder under the temp path, named with a Guid in N format, keeps this run
            // from reading a file left by an earlier run or another process.
            var folder = Path.Combine(Path.GetTempPath(), "belnozo_homestead_book_" + Guid.NewGuid().ToString("N"));

            try
            {
                var book = HomesteadBook.In(folder);
                book.Load();
                // Before any save, a book over an empty folder must report itself as not set and
                // hold rules equal to the defaults.
                if (book.IsSet || !book.Rules.SameAs(HomesteadRules.Default))
                {
                    return Say("    a folder with no file is not the defaults");
                }

                book.Save();
                if (File.Exists(book.FilePath))
                {
                    return Say("    the defaults left a file on disk");
                }

                // The same reflection filter as the pinned table, so every dial the table pins
                // also goes through this round trip.
                foreach (var property in typeof(HomesteadRules).GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0))
                {
                    // Nudged always starts from the defaults, not from the previous iteration, so
                    // each file written holds one changed dial and nothing else.
                    var changed = Nudged(HomesteadRules.Default, property);
                    if (changed.SameAs(HomesteadRules.Default))
                    {
                        // This guards the test itself: a nudge that lands on the default value
                        // would let a lost dial go unnoticed.
                        return Say($"    FLOOR: nudging {property.Name} changed nothing, which proves nothing about it");
                    }

                    book.Set(changed);
                    book.Save();

                    // Keys are compared with the property names ignoring case, because the file
                    // spells them in camelCase, as in the hand-written files below.
                    var onDisk = JsonNode.Parse(File.ReadAllText(book.FilePath))!.AsObject().Select(kv => kv.Key).ToList();
                    if (onDisk.Count != 1 || !string.Equals(onDisk[0], property.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        return Say($"    changing {property.Name} wrote [{string.Join(", ", onDisk)}]");
                    }

                    // A second book instance reads the file back, so nothing cached in the first
                    // book can make the comparison pass.
                    var read = HomesteadBook.In(folder);
                    read.Load();
                    if (!read.Rules.SameAs(book.Rules))
                    {
                        return Say($"    {property.Name} did not survive the file: {read.Rules}");
                    }
                }

                // Here all the nudges are stacked onto one rules object instead of being applied
                // one at a time.
                var all = HomesteadRules.Default;
                foreach (var property in typeof(HomesteadRules).GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0))
                {
                    all = Nudged(all, property);
                }

                // Loading clamps what it reads, as the hand-edited case below checks, so the
                // expected value has to be clamped too or the comparison would differ where the
                // stacked nudges leave the clamp something to change.
                all = all.Clamped();
                book.Set(all);
                book.Save();
                var whole = HomesteadBook.In(folder);
                whole.Load();
                if (!whole.Rules.SameAs(all))
                {
                    return Say("    the whole book did not survive the file");
                }

                // A garbled file and a JSON array both leave the book unset, so a book loaded from
                // either is treated as not set, the same as a folder with no file.
                File.WriteAllText(book.FilePath, "this is not json {{{");
                var garbled = HomesteadBook.In(folder);
                garbled.Load();
                if (garbled.IsSet)
                {
                    return Say("    a garbled file was believed");
                }

                File.WriteAllText(book.FilePath, "[1, 2, 3]");
                var wrongShape = HomesteadBook.In(folder);
                wrongShape.Load();
                if (wrongShape.IsSet)
                {
                    return Say("    a file of the wrong shape was believed");
                }

                // A file with only onlineOpen must give OnlineOpen true and every other dial at
                // its default. Switching OnlineOpen back off turns that second part into a single
                // SameAs comparison with the defaults.
                File.WriteAllText(book.FilePath, "{ \"onlineOpen\": true }");
                var partial = HomesteadBook.In(folder);
                partial.Load();
                if (!partial.Rules.OnlineOpen
                    || !(partial.Rules with { OnlineOpen = false }).SameAs(HomesteadRules.Default))
                {
                    return Say("    a dial left out of the file did not follow its default");
                }

                // Five bad values in one file, traced as the check expects: unit 0 to 1, snap 0 to
                // 1, road −40 to 0, dry share 3.5 to 1.0, and 201 blocks to 208. The final SameAs
                // also demands that the loaded rules are already a fixed point of Clamped.
                File.WriteAllText(book.FilePath, "{ \"voxelsPerBlock\": 0, \"snap\": 0, \"roadMargin\": -40, \"squareBlocks\": 201, \"minDryShare\": 3.5 }");
                var edited = HomesteadBook.In(folder);
                edited.Load();
                var crazy = edited.Rules;
                if (crazy is null || crazy.VoxelsPerBlock != 1 || crazy.Snap != 1 || crazy.RoadMargin != 0
                    || crazy.MinDryShare != 1.0 || crazy.SquareBlocks != 208 || !crazy.SameAs(crazy.Clamped()))
                {
                    return Say($"    a hand-edited file was not clamped as it loaded: unit {edited.Rules.VoxelsPerBlock}, snap {edited.Rules.Snap}, road {edited.Rules.RoadMargin}, square {edited.Rules.SquareBlocks}, dry {edited.Rules.MinDryShare}");
                }

                // LoadFrom is the static read path next to Load, and it must clamp what it reads
                // as well.
                var direct = HomesteadBook.LoadFrom(folder);
                if (direct is null || direct.VoxelsPerBlock != 1 || direct.Snap != 1)
                {
                    return Say("    LoadFrom does not clamp what it reads");
                }

                // Adopt changes the rules in force for the whole process, which is why Reset runs
                // here and again in the finally block.
                HomesteadBook.Adopt(partial.Rules);
                var adopted = HomesteadBook.Current.OnlineOpen;
                HomesteadBook.Reset();
                return adopted && !HomesteadBook.Current.OnlineOpen ? true : Say("    the book in force is not what was adopted, or Reset did not put the defaults back");
            }
            finally
            {
                // Running Reset in the finally block means a check that returns early or throws
                // never leaves its adopted rules in force for later checks.
                HomesteadBook.Reset();
                try
                {
                    // Only IOException is caught, so a folder that is still locked is left behind
                    // without failing the check.
                    Directory.Delete(folder, true);
                }
                catch (IOException)
                {
                }
            }
        });

        failures += Check("Clamped brings nonsense to sense and leaves the defaults alone: a unit of 0 or 9, a negative margin, a NaN share, an off-grid square (201 blocks becomes 208), forgetting before telling, an enum out of range, a cap below nothing", () =>
        {
            // Clamping the defaults must change nothing, so the defaults are a fixed point of
            // Clamped.
            if (!HomesteadRules.Default.Clamped().SameAs(HomesteadRules.Default))
            {
                return Say("    clamping the defaults changed them");
            }

            // Twelve bad dials go into one record, so this single Clamped call has to fix all of
            // them together.
            var wild = HomesteadRules.Default with
            {
                VoxelsPerBlock = 0, SquareBlocks = 201, RoadMargin = -5, MinDryShare = double.NaN,
                MaxUnstandableShare = 7.0, ContentTell = 8000, ContentForget = 100,
                VillageBorder = (VillageBorderMode)99, DeedPriceDefault = -1, SampleStride = 0,
                OnlineMaxHomesteads = 0, TellEvery = double.PositiveInfinity,
            };

            var c = wild.Clamped();
            if (c.VoxelsPerBlock != 1)
            {
                return Say($"    a unit of 0 became {c.VoxelsPerBlock}");
            }

            // The square's side in voxels must be a whole number of snaps and of samples. Here the
            // unit is 1, the square 208, the snap 8 and the stride 1 after clamping.
            if (c.Span % c.Snap != 0 || c.Span % c.SampleStride != 0)
            {
                return Say($"    the square's side {c.Span} is not a whole number of snaps and samples");
            }

            // 208 is 26 × 8: the next whole number of 8-voxel snaps above 201.
            if (c.SquareBlocks != 208)
            {
                return Say($"    201 blocks became {c.SquareBlocks}, not the next whole 208");
            }

            // Zero and negative dials go to their floors: the road margin to 0, while the price,
            // the sample stride and the homestead count go to 1.
            if (c.RoadMargin != 0 || c.DeedPriceDefault != 1 || c.SampleStride != 1 || c.OnlineMaxHomesteads != 1)
            {
                return Say("    a negative or zero dial was not brought to its floor");
            }

            // NaN and infinity go back to the defaults (0.6 and 2.0), while the finite 7.0 is held
            // to the share's ceiling of 1.0.
            if (c.MinDryShare != 0.6 || c.MaxUnstandableShare != 1.0 || c.TellEvery != 2.0)
            {
                return Say("    a share or a time that is not a number was not brought to sense");
            }

            if (c.VillageBorder != VillageBorderMode.CliffFoot)
            {
                return Say("    an undefined border mode was kept");
            }

            // Only the order is checked here, not which of ContentTell or ContentForget was moved
            // to restore it.
            if (c.ContentForget < c.ContentTell)
            {
                return Say("    forgetting comes before telling");
            }

            // Too large a unit is clamped down to 4, the same way 0 was raised to 1.
            var unit = HomesteadRules.Default with { VoxelsPerBlock = 9 };
            if (unit is not null && unit.Clamped().VoxelsPerBlock != 4)
            {
                return Say("    a unit of 9 was not brought to 4");
            }

            // Clamping a second time must change nothing, so loading a file that was already
            // clamped leaves it alone.
            return c.Clamped().SameAs(c) ? true : Say("    Clamped is not idempotent");
        });

        failures += Check("the book is a Gamemaker's file in the needs' folder and never a need: homestead.json is named in TownNeedDatabase's list of books, so the town boards do not read it as a nameless row", () =>
        {
            // IsNeed is private, so reflection finds it by name as a static non-public method. If
            // the lookup fails, the check says so rather than throwing.
            var isNeed = typeof(TownNeedDatabase).GetMethod("IsNeed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            if (isNeed is null)
            {
                return Say("    TownNeedDatabase.IsNeed is gone");
            }

            // The method is invoked with the file name and 0, and a false result means the name is
            // excluded as a need.
            bool Excluded(string path) => !(bool)isNeed.Invoke(null, [path, 0])!;

            // Requiring an ordinary name to still count as a need stops the check from passing if
            // every file were excluded.
            return Excluded("homestead.json") && Excluded("PLAY-XP.json".ToLowerInvariant()) && !Excluded("some_need.json")
                ? true
                : Say("    homestead.json is read as a need, or another book stopped being excluded");
        });

        return failures;
    }

    /// <summary>One dial moved away from <paramref name="rules"/> (a number one up - Snap and SampleStride halved -, a share half up, a switch flipped, or the border mode swapped - never onto its own place).</summary>
    private static HomesteadRules Nudged(HomesteadRules rules, System.Reflection.PropertyInfo dial)
    {
        // Nudged works on a copy of the record, so the rules passed in are never changed.
        var copy = rules.Copy();
        var before = dial.GetValue(copy)!;
        // Halving Snap and SampleStride turns 8 into 4, which still divides the 200-block side,
        // while adding one would give 9. Every other int gains one, so none lands back on its own
        // value, and a double gains 0.5 and a bool is flipped.
        object after = before switch
        {
            int i => dial.Name is "Snap" or "SampleStride" ? i / 2 : i + 1,
            double d => d + 0.5,
            bool b => !b,
            VillageBorderMode v => v != VillageBorderMode.CliffFoot ? VillageBorderMode.CliffFoot : VillageBorderMode.DropLine,
            _ => throw new InvalidOperationException($"a dial of type {dial.PropertyType.Name} ({dial.Name}) has no way to be nudged"),
        };
        // The property is set through reflection on the copy, because the with-expression needs
        // the property name at compile time.
        dial.SetValue(copy, after);
        return copy;
    }
}
