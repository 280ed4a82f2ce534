/*
 * Self-test checks that read the road tool's source and the mayor system's special buildings. The
 * road check strips comments and string literals from five source files, then matches plain names
 * in them, so that a word inside a message or a comment can neither fail nor pass a rule.
 * RunSpecial resets the shared world rings, village tiers and mayor's book before and after its
 * checks. It adds up the failures the checks return, and SpecialCheck lets the BW_HS_ONLY variable
 * narrow which checks run. The catalogue checks walk the NPC types, the tier ladder and a grid of
 * office placements, print tables to the console, and fail through Say with the reason.
 */
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Belnozo.Core;
using Belnozo.Audio;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.Items;
namespace Belnozo.Core
{
    internal static partial class HomesteadSelfTest
    {
        /// <summary>
        /// Moves the pointer over each cell in the order given and runs one frame after each move,
        /// so the screen handles every step of the drag before the next one arrives.
        /// </summary>
        static void RoadsDragMore(EditRoom room, params (int x, int z)[] cells)
        {
            foreach (var c in cells)
            {
                room.Screen.OnPointerMove(room.At(c.x, c.z));
                room.Frame();
            }
        }

        /// <summary>
        /// Removes block comments first, across lines because of Singleline and lazily so two
        /// comments don't merge, then line comments. Comments go first so a quote inside a comment
        /// cannot open a string. Last, every plain or $-prefixed literal becomes "", with escaped
        /// quotes kept inside the match. For example `x = "Inventory"; // Player` comes out as `x =
        /// "";`, which names neither word.
        /// </summary>
        static string RoadsCode(string source)
        {
            string code = Regex.Replace(source, @"/\*.*?\*/", "", RegexOptions.Singleline);
            code = Regex.Replace(code, @"//[^\n]*", "");
            return Regex.Replace(code, @"\$?""(?:[^""\\\n]|\\.)*""", "\"\"");
        }

        /// <summary>
        /// Passes only if every rule holds. Each loop returns at the first forbidden name it finds,
        /// and the report names the file that holds it. The later tests look for exact call text in
        /// the stripped code.
        /// </summary>
        static int RoadsWiring()
        {
            return RoadCheck("THE ROAD TOOL NEVER REACHES THE BAG, THE PURSE OR THE WORLD (HR36, HR38, HR54, E1's rule): a road is free, so the tool's code names no inventory, purse, coin or stone; it is a tool of the edit, so it lays and remakes nothing itself - no layer, no regeneration, no feature planner - and it makes no road of the world; the planner's hook and the placement rule are pure (no world, no bag)", () =>
            {
                string tool = RoadsCode(Read("Core", "HomesteadScreen.Tools.Road.cs"));
                string plan = RoadsCode(Read("World", "Homesteads", "HomesteadPlanner.Roads.cs"));
                string place = RoadsCode(Read("World", "Homesteads", "HomesteadPlacement.Roads.cs"));
                string brush = RoadsCode(Read("World", "Homesteads", "HomesteadRoads.cs"));
                string advice = RoadsCode(Read("World", "Homesteads", "HomesteadRoadAdvice.cs"));
                // These names are forbidden in the tool alone: the planner's hook and the
                // placement rule are checked for a different list below.
                foreach (string forbidden in new[] { "Inventory", "TrySpend", "ConsumeOne", "GiveOrDrop", "GiveMaterial", "Owed", "SetOwed", "Keeper", "Player" })
                {
                    if (tool.Contains(forbidden, StringComparison.Ordinal))
                        return Say($"    the road tool's code names '{forbidden}': a road is free and the tool reaches neither the bag nor the purse");
                }
                // Edits of the world are forbidden in the tool, the planner's hook and the
                // placement rule; for each word the three bodies are tried in that order.
                foreach (string edits in new[] { "SetLayer", "Regenerate", "FeaturePlanner", "HomesteadWorks", "InvalidateArea", "new RoadFeature", "RoadSource" })
                {
                    foreach (var (name, body) in new[] { ("the tool", tool), ("the planner's hook", plan), ("the placement rule", place) })
                    {
                        if (body.Contains(edits, StringComparison.Ordinal))
                            return Say($"    {name} names '{edits}': the engine's door is the one door");
                    }
                }
                // Runtime reach is forbidden in the four pure parts; the tool is not in this list
                // because it runs on the screen.
                foreach (string runtime in new[] { "Inventory", "Player", "TrySpend", "GiveOrDrop", "Console.", "Task.Run" })
                {
                    foreach (var (name, body) in new[] { ("the brush", brush), ("the advice", advice), ("the planner's hook", plan), ("the placement rule", place) })
                    {
                        if (body.Contains(runtime, StringComparison.Ordinal))
                            return Say($"    {name} names '{runtime}': it is pure arithmetic");
                    }
                }
                // Matched as exact text, spacing included, so reformatting the tool's lambdas
                // fails the check even when the behaviour is unchanged.
                if (!tool.Contains("() => RoadStepBrush(-1), () => RoadStepBrush(1)", StringComparison.Ordinal))
                    return Say("    the form's WIDTH choice does not step the brush back and on");
                // At least two lambdas must flip _roadErase, one for each arrow of the form's
                // brush choice.
                if (Regex.Matches(tool, @"\(\) => _roadErase = !_roadErase").Count < 2)
                    return Say("    the form's brush choice does not flip painting and taking up from either arrow");
                if (!plan.Contains("RoadFeatureFor(context, into)", StringComparison.Ordinal))
                    return Say("    the planner's hook does not hand the road the features planned before it");
                if (!place.Contains("rules.ObstructPad", StringComparison.Ordinal))
                    return Say("    the pad is not read from the book");
                if (!place.Contains("rules.MaxRuns", StringComparison.Ordinal) || !place.Contains("rules.Span", StringComparison.Ordinal))
                    return Say("    the door's ceiling on the ground is not the book's runs times the book's square");
                // && binds tighter than ||, so the check passes only when both texts are present;
                // otherwise it returns through Say.
                return tool.Contains("rules.MaxRuns", StringComparison.Ordinal) && tool.Contains("RoadCellsMost(rules)", StringComparison.Ordinal)
                    || Say("    the brush's ceiling is not read from the book");
            });
        }

        /// <summary>
        /// Returns the total failure count of the section's checks; checks filtered out by
        /// BW_HS_ONLY add nothing to it.
        /// </summary>
        internal static int RunSpecial()
        {
            int bad = 0;
            // every check of the section starts from the default rings, tiers and mayor's book, and leaves them so
            WorldRings.Reset();
            VillageTiers.Clear();
            MayorBook.Reset();
            try
            {
                bad += SpecialCatalogue();
                bad += SpecialDesk();
                bad += SpecialChain();
                bad += SpecialBank();
                bad += SpecialWiring();
            }
            finally
            {
                // a check's aftermath is not another check's inherited world
                WorldRings.Reset();
                VillageTiers.Clear();
                MayorBook.Reset();
            }
            // Skipped checks are reported so that a filtered run is not read as a full pass.
            if (_specialSkipped > 0)
                Console.WriteLine($"  (BW_HS_ONLY is set: {_specialSkipped} checks of this section were SKIPPED - a red-proof run, not a clean one)");
            // The counter is cleared so that a later call of RunSpecial counts its own skips from
            // zero.
            _specialSkipped = 0;
            return bad;
        }

        /// <summary>
        /// With BW_HS_ONLY unset or empty, every check runs. Otherwise the value is split on '|',
        /// and a check runs only if its name contains one of the parts, ignoring case. For example
        /// "office|tier" runs the checks whose names contain OFFICE or TIER. A check that does not
        /// run is counted as skipped and returns 0 failures.
        /// </summary>
        static int SpecialCheck(string name, Func<bool> test)
        {
            string only = Environment.GetEnvironmentVariable("BW_HS_ONLY");
            if (!string.IsNullOrEmpty(only)
                && !only.Split('|').Any(part => name.Contains(part, StringComparison.OrdinalIgnoreCase)))
            {
                _specialSkipped++;
                return 0;
            }
            return Check(name, test);
        }

        // The Drafter's Office, this file's own field spelling
        static string SpecialOffice => "drafters_office";

        /// <summary>
        /// Builds one layout entry; the rotation defaults to 0 when no turn is given.
        /// </summary>
        static SettlementLayoutBuilding SpecialB(string structure, int x, int z, int turn = 0) =>
            new SettlementLayoutBuilding { Structure = structure, X = x, Z = z, Rotation = turn };

        // A village a mind may stand in: the village of Mayor_Integration's finger block (six houses, a smith, a tavern, the garage, and a well in the square), THE
        // CLASS STAMPED ON IT (implied six is a village no more the day Thorn stands), with or without the office already among them
        static SettlementLayout SpecialVillage(bool withOffice = false)
        {
            // The office, when asked for, is appended at (-100, 100) after the fixture's own
            // buildings.
            SettlementLayout lay = MayorDeskFixture.SmallVillage();
            if (withOffice) lay.Buildings.Add(SpecialB(SpecialOffice, -100, 100));
            return lay;
        }

        // THE DRAFTER'S OFFICE AMONG THE SPECIAL BUILDINGS, AND NOTHING ELSE WEARS THE BADGE (decisions R16, R17, R24, R51). The office is a village building
        // the mayor fits: Special in the catalogue (so it is for sale and it is a building - the tax counts it), its price the church's, its reward the church's,
        // and the desk's shelf after the Mayor's Houses and before the Assistant's Stalls (each a Category it already has - R17's allowance for a shelf)
        static int SpecialCatalogue()
        {
            // The four SpecialCheck results are added together, so the method returns how many of
            // the four failed.
            return SpecialCheck("THE DRAFTER'S OFFICE IS A SPECIAL BUILDING OF THE MAYOR SYSTEM (decisions R16, R17, R24, R51): VillageCatalogue.SpecialNames names it beside the engineer's garage, both Classify overloads say Special, it is for sale and a building (the tax counts it), it costs exactly what the church costs - the book's special price, whichever book is in force - and pays the church's reward, the desk lists it on the SPECIAL BUILDINGS shelf after every home and before every stall, labelled DRAFTERS OFFICE, buyable at EVERY tier (only the garage needs a wright), and a village that already has one greys the row THE VILLAGE HAS ONE ALREADY", TheDraftersOffice)
            + SpecialCheck("A BUILDING THAT HOUSES A UNIQUE NPC IS A SPECIAL BUILDING (the rule of 2026-10-17): every NPC type the code ships (NpcTypeDatabase.Shipped) that lives in a building lives in the town hall (the mayor and his assistant, one person in two coats) or in a building VillageCatalogue.SpecialNames names - so a new trade's building cannot be forgotten by the mayor system - and no two types share one doorway; and so does every type of the library the game loads (content/npc-types, where the Gamemaker authors his own), a merchant's stall being a building the mayor system sells too", () =>
            {
                var homes = new List<(string id, string building, VillageClass cls)>();
                Console.WriteLine("    type            building                class");
                foreach (var type in NpcTypeDatabase.Shipped())
                {
                    // A shipped type with a blank building lives nowhere and is skipped; one that
                    // names a missing structure fails the check.
                    string building = type.Building.Trim();
                    if (building.Length == 0) continue;
                    if (StructureLibrary.Find(building) == null)
                        return Say($"    FLOOR: the library has no structure '{building}' for the {type.Id}");
                    VillageClass cls = VillageCatalogue.Classify(building);
                    homes.Add((type.Id, building, cls));
                    Console.WriteLine($"    {type.Id,-15} {building,-23} {cls}");
                    // Only Special passes, except Hall for the mayor and his assistant. A Stall is
                    // not accepted for a shipped type.
                    if (cls != VillageClass.Special && !(cls == VillageClass.Hall && (type.Id is "mayor" or "mayor_assistant")))
                        return Say($"    the {type.Id} lives in '{building}', which is {cls} to the mayor system - add the building to VillageCatalogue.SpecialNames (and prove the chain in a check like this section's)");
                }
                // A floor of six housed types, so an empty or shrunken shipped list cannot pass by
                // finding nothing to refuse.
                if (homes.Count < 6)
                    return Say($"    FLOOR: only {homes.Count} types live in a building");
                if (!homes.Any(h => h.id == "drafter" && h.building == "drafters_office")
                    || !homes.Any(h => h.id == "engineer" && h.building == "engineers_garage"))
                    return Say("    FLOOR: the drafter or the engineer is not among the people who live in a building");
                // A building shared by two or more types fails the check. The one exception is
                // town_hall, when its residents, sorted, are exactly mayor and mayor_assistant.
                foreach (var shared in homes.GroupBy(h => h.building).Where(g => g.Count() > 1))
                {
                    if (shared.Key == "town_hall" && shared.Select(h => h.id).Order().SequenceEqual(new[] { "mayor", "mayor_assistant" }))
                        continue;
                    return Say($"    '{shared.Key}' is the home of {string.Join(" and ", shared.Select(h => h.id))}");
                }
                // Classify saying Special is not enough: the building must also be spelled exactly
                // as it appears in SpecialNames, compared ordinally.
                foreach (var (id, building, _) in homes.Where(h => h.cls == VillageClass.Special))
                {
                    if (!VillageCatalogue.SpecialNames.Contains(building, StringComparer.Ordinal))
                        return Say($"    the {id}'s building '{building}' is Special but not named by the catalogue");
                }

                // The library is loaded from disk here, so this half reads whatever types the
                // content folder holds, authored ones included.
                var loaded = new NpcTypeDatabase(Paths.NpcTypes);
                loaded.Load();
                var shipped = NpcTypeDatabase.Shipped().Select(t => t.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var libraryOnly = new List<string>();
                int housed = 0;
                foreach (var type in loaded.All)
                {
                    // Unlike the shipped half, a null or blank building and a structure the
                    // library lacks are both skipped, not failed.
                    string building = (type.Building ?? "").Trim();
                    if (building.Length == 0 || StructureLibrary.Find(building) == null) continue;
                    housed++;
                    VillageClass cls = VillageCatalogue.Classify(building);
                    // Types found only in the loaded library are collected for the log line alone;
                    // they don't change the verdict.
                    if (!shipped.Contains(type.Id))
                        libraryOnly.Add($"{type.Id} ({building}: {cls})");
                    // Stall is allowed here and not for the shipped types, because a merchant's
                    // stall in the loaded library is also something the mayor system sells.
                    if (cls is not (VillageClass.Special or VillageClass.Stall)
                        && !(cls == VillageClass.Hall && (type.Id is "mayor" or "mayor_assistant")))
                        return Say($"    the {type.Id} of the library the game loads (content/npc-types) lives in '{building}', which is {cls} to the mayor system - add the building to VillageCatalogue.SpecialNames (and prove the chain in a check like this section's)");
                }
                // If no loaded type lives in a building, the loop above proved nothing, so the
                // check fails.
                if (housed == 0)
                    return Say("    FLOOR: no type of the library the game loads lives in a building");
                Console.WriteLine($"    the library the game loads: {loaded.All.Count} types, {housed} living in a building; in the library alone: {(libraryOnly.Count == 0 ? "none" : string.Join(", ", libraryOnly))}");
                return true;
            })
            + SpecialCheck("THE TIER CLIMB NAMES EVERY TEACHER WHOSE SYLLABUS GROWS WITH THE TIER (TierUnlocks.Teachers): each lesson a teacher gains at a step of the ladder is on the climb's LESSONS TAUGHT page for that step, so the next trade's teacher cannot be left off it - the DRAFTER is not on the list because his lessons (to draft, the plans) are taught at every tier alike (Trainings.TaughtIn asks no ring about them); the table in the log says which teachers grow", () =>
            {
                // Rings are reset here so the lessons read below don't depend on rings left by the
                // check that ran before this one.
                WorldRings.Reset();

                var trainers = new List<string>();
                Console.WriteLine("    teacher          lessons taught at tier 1 .. 5");
                foreach (var type in NpcTypeDatabase.Shipped().Where(t => Trainings.TeacherOf(t.Id) != Teacher.Nobody))
                {
                    // Counts of lessons at each tier of the ladder, used only for the logged
                    // table.
                    var table = VillageTiers.Ladder.Select(tier => Trainings.OfferedBy(type.Id, tier).Count()).ToList();
                    var first = Trainings.OfferedBy(type.Id, VillageTiers.Ladder[0]).Select(o => o.Id).ToHashSet();
                    // The test compares sets of lesson ids, not counts, so a tier that swaps one
                    // lesson for another still counts as growing.
                    bool grows = VillageTiers.Ladder.Skip(1).Any(tier => !Trainings.OfferedBy(type.Id, tier).Select(o => o.Id).ToHashSet().SetEquals(first));
                    Console.WriteLine($"    {type.Id,-16} {string.Join(" ", table)}{(grows ? "   (grows with the tier)" : "")}");
                    if (grows) trainers.Add(type.Id);
                }
                if (trainers.Count == 0)
                    return Say("    FLOOR: no teacher's syllabus grows with the tier - the climb's lessons would be empty");
                if (!trainers.Contains("blacksmith"))
                    return Say("    FLOOR: the blacksmith's syllabus does not grow with the tier");

                foreach (string id in trainers)
                {
                    // Every integer from the first rung of the ladder to the last is tried. A
                    // value whose Next is not higher is skipped, such as a number that is not
                    // itself a rung.
                    for (int rung = VillageTiers.Ladder[0]; rung < VillageTiers.Ladder[^1]; rung++)
                    {
                        int up = VillageTiers.Next(rung);
                        if (up <= rung) continue;
                        var known = Trainings.OfferedBy(id, rung).Select(o => o.Id).ToHashSet();
                        // The skills of the lessons offered at the higher tier that were not
                        // offered at the lower one; they must all appear on the climb's page for
                        // that step.
                        var gained = Trainings.OfferedBy(id, up).Where(o => !known.Contains(o.Id)).Select(Trainings.Skill).ToList();
                        // Without a LESSONS TAUGHT section the named list is empty, so any gained
                        // skill fails the step.
                        var named = TierUnlocks.Between(rung, up).FirstOrDefault(u => u.Heading == "LESSONS TAUGHT")?.Items ?? [];
                        if (gained.Any(skill => !named.Contains(skill)))
                            return Say($"    {rung} to {up}: the {id} teaches [{string.Join(", ", gained)}] and the climb's page says [{string.Join(", ", named)}] - TierUnlocks.Teachers does not name him");
                    }
                }
                if (!Trainings.TaughtBy("drafter").Any())
                    return Say("    FLOOR: the drafter teaches nothing");
                Console.WriteLine("    the drafter " + (trainers.Contains("drafter") ? "grows with the tier and the climb names him" : "teaches the same at every tier: the climb has nothing of his to promise"));
                return true;
            })
            + SpecialCheck("THE OFFICE (19 x 23) FITS THE MAYOR'S PLACEMENT RULES IN THE SHIPPED LAYOUTS (decisions R19): VillagePlacement.CanAdd, asked of every spot of the desk's plane (a grid of eight voxels, four turns) over dry land in each of the six shipped layouts, finds legal spots - the table is in the log; a layout with none is named (the footprint rule refuses it THERE; no check can promise a spot in a village the Gamemaker drew full)", () =>
            {
                // The structure's size is read from the library and logged, not taken from the
                // check's name.
                var structure = StructureLibrary.Find(SpecialOffice);
                if (structure == null) return Say($"    FLOOR: the structure library has no '{SpecialOffice}'");
                Console.WriteLine($"    the office is {structure.SizeX} x {structure.SizeZ} voxels; spots over a grid of 8 voxels, four turns, to 160 each way");
                Console.WriteLine("    layout                              buildings  legal spots  nearest to the well");
                var land = new MayorIntegrationSelfTest.DryLand();                 // the same dry grid Mayor_Integration stands on: NOTHING but the pad's reason underfoot
                int worlds = 0, fits = 0, legal = 0;
                var doesNotFit = new List<string>();
                foreach (string file in SpecialShippedLayouts)
                {
                    // Each layout is stood with the same seed, 4242. A layout that yields no
                    // village is logged and left out of both the world count and the verdict.
                    var village = VillageEditHarness.Stand(4242, file);
                    if (village == null) { Console.WriteLine($"    {file,-35} (no village)"); continue; }
                    var layout = SettlementLayouts.BaseLayoutOf(village.Site);
                    var handed = village.Generator.Settlements.Handed(village.Site);   // the village the game lets the mind see
                    worlds++;
                    int turns = 0;
                    (int x, int z, int rotation)? nearest = null;
                    var refusals = new Dictionary<string, int>();
                    // A square grid from -160 to 160 in steps of 8, which is 41 values on each
                    // axis, so 41 x 41 x 4 = 6724 placements are asked per layout.
                    for (int x = -160; x <= 160; x += 8)
                        for (int z = -160; z <= 160; z += 8)
                            for (int rotation = 0; rotation < 4; rotation++)
                            {
                                // CanAdd returns null for a legal spot and otherwise a reason
                                // string.
                                var reason = VillagePlacement.CanAdd(handed, layout, layout, 5, SpecialOffice, x, z, rotation, land);
                                // Each refusal reason is tallied so that a layout with no spot can
                                // log its most common reasons.
                                if (reason != null) { refusals[reason] = refusals.GetValueOrDefault(reason) + 1; continue; }
                                turns++;
                                // Nearness is the squared distance from the origin. The comparison
                                // is strict, so among equal distances the first spot found is
                                // kept, which has the lowest x, then z, then turn.
                                if (nearest == null || x * x + z * z < nearest.Value.x * nearest.Value.x + nearest.Value.z * nearest.Value.z)
                                    nearest = (x, z, rotation);
                            }
                    // A layout with legal spots logs the nearest one; a layout with none logs its
                    // three most frequent refusals, highest count first.
                    Console.WriteLine($"    {file,-35} {layout.Buildings.Count,9}  {turns,11}  " + (nearest is var n && n.HasValue
                        ? $"({n.Value.x},{n.Value.z}) turned {n.Value.rotation}"
                        : "none - " + string.Join("; ", refusals.OrderByDescending(p => p.Value).Take(3).Select(p => $"{p.Value} x {p.Key}"))));
                    legal += turns;
                    if (turns > 0) fits++; else doesNotFit.Add(file);
                }
                // If no layout could be stood at all, the check fails rather than passing on no
                // evidence.
                if (worlds == 0) return Say("    FLOOR: none of the shipped layouts could be stood");
                if (doesNotFit.Count > 0)
                    Console.WriteLine($"    (the footprint rule leaves no spot in {string.Join(", ", doesNotFit)}: there a mayor cannot buy the office until the village has room)");
                // One layout with a legal spot is enough, because the rule may fairly refuse a
                // full village. Layouts without a spot were logged above but don't fail the check.
                return fits >= 1 && legal > 0 || Say("    the office fits NOWHERE in any shipped layout - the mayor's forge could never place it");
            });
        }
    }
}
