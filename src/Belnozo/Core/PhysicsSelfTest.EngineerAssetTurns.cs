/*
 * Two command-line checks on shipped content. The first finds the engineer among the shipped NPC
 * types and checks that, for every ring tier, the engineer offers training exactly where machines
 * appear. It repeats that check for a home village at (0, 0) that has bought each tier from 0 to
 * 5, and restores the shared ring and village-tier state afterwards. The second loads every asset
 * design that has cells and rotates it through four quarter turns. For each turn it counts the
 * exposed cell faces per facing and block, and compares those counts with the merged panels that
 * the editor bench's forge builds. Both checks print the first mismatch they find and return
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace Belnozo.Core;

/// <summary>
/// Self-tests run from the command line; each check prints what went wrong
/// and returns whether it passed.
/// </summary>
public static partial class PhysicsSelfTest
{
    /// <summary>
    /// The engineer lives in the garage and teaches exactly where the rings allow machines,
    /// also in a first-ring village that bought a higher tier.
    /// </summary>
    private static bool EngineerTeachesWhereMachinesAppear()
    {
        NpcTypeBlueprint engineer;
        // Takes the first shipped NPC type whose id maps to the engineer teacher; a null result
        // means none was found.
        if ((engineer = NpcTypeDatabase.Shipped().FirstOrDefault((NpcTypeBlueprint t) => Trainings.TeacherOf(t.Id) == Teacher.Engineer)) == null)
        {
            Console.WriteLine("    nobody the world ships is an engineer");
            return false;
        }
        if (!string.Equals(engineer.Building, "engineers_garage", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine("    the engineer lives in '" + engineer.Building + "', not the garage");
            return false;
        }
        bool flag = false;
        bool flag2 = false;
        // For each tier from 1 up to the ring count, machines appearing and the engineer offering
        // at least one training must agree.
        for (int i = 1; i <= WorldRings.Count; i++)
        {
            bool flag3 = RingGear.WrightAppears(i);
            bool flag4 = Trainings.OfferedBy(engineer.Id, i).Any();
            if (flag3 != flag4)
            {
                Console.WriteLine($"    tier {i}: machines={flag3} but the engineer teaches={flag4}");
                return false;
            }
            if (!flag3)
            {
                flag = true;
            }
            else
            {
                flag2 = true;
            }
        }
        if (!flag || !flag2)
        {
            Console.WriteLine($"    no ring refuses machines ({!flag}) or none allows them ({!flag2})");
            return false;
        }
        // Resets the rings before asking which tier the origin lies in.
        WorldRings.Reset();
        try
        {
            if (WorldRings.TierAt(0, 0) != 1)
            {
                Console.WriteLine("    the home is not in the first ring");
                return false;
            }
            // Each purchase is checked at the tier the village trades at, which can differ from
            // the bought tier j. Machines must match the engineer's training, and machines must
            // appear exactly when j >= 3: buying tier 2 expects none, buying tier 3 expects them.
            for (int j = 0; j <= 5; j++)
            {
                VillageTiers.Install(new Dictionary<(int, int), int> { { (0, 0), j } });
                int num = VillageTiers.Of(0, 0);
                bool flag5 = RingGear.WrightAppears(num);
                bool flag6 = Trainings.OfferedBy(engineer.Id, num).Any();
                if (flag5 != flag6 || flag5 != j >= 3)
                {
                    Console.WriteLine($"    a first-ring village that bought tier {j} trades at {num}: machines={flag5}, the engineer teaches={flag6}");
                    return false;
                }
            }
        }
        finally
        {
            // Clears the installed tiers even on an early return, so the village override does not
            // carry into later checks.
            VillageTiers.Clear();
        }
        return true;
    }

    /// <summary>
    /// Every asset with cells, in each of its four turns: the merged panels of the prop
    /// surface cover exactly the exposed cell faces, per facing and block.
    /// </summary>
    private static bool TurnedAssetSurfacesMatchCells()
    {
        // The bench is only needed for its forge, and the finally block disposes it on every path.
        EditorBench editorBench = new EditorBench(new SettlementLayout
        {
            Name = "Surface"
        });
        try
        {
            AssetDatabase assets = new AssetDatabase(Paths.AssetDesigns);
            assets.Load();
            // num counts assets that have cells, num2 the panels built for the unturned asset, and
            // num3 the exposed faces of the unturned asset.
            int num = 0;
            int num2 = 0;
            int num3 = 0;
            foreach (AssetBlueprint item in from a in assets.All
                                            where a.Cells.Count > 0
                                            select a)
            {
                num++;
                // i is the number of quarter turns about the Y axis; Y is kept. A cell at (2, y,
                // 1) moves to (-1, y, 2), (-2, y, -1) and (1, y, -2) for turns 1 to 3. If two
                // cells share a position, the later one overwrites the earlier.
                for (int i = 0; i < 4; i++)
                {
                    Dictionary<(int, int, int), BlockType> dictionary = new Dictionary<(int, int, int), BlockType>();
                    foreach (AssetCellData cell in item.Cells)
                    {
                        (int, int) tuple = i switch
                        {
                            1 => (-cell.Z, cell.X),
                            2 => (-cell.X, -cell.Z),
                            3 => (cell.Z, -cell.X),
                            _ => (cell.X, cell.Z),
                        };
                        (int, int) tuple2 = tuple;
                        int item2 = tuple2.Item1;
                        int item3 = tuple2.Item2;
                        dictionary[(item2, cell.Y, item3)] = cell.Block;
                    }
                    // Keyed by outward normal and block, counting exposed faces.
                    Dictionary<(Vector3, BlockType), int> dictionary2 = new Dictionary<(Vector3, BlockType), int>();
                    (int, int, int)[] array = new(int, int, int)[6] { (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1) };
                    foreach (KeyValuePair<(int, int, int), BlockType> item4 in dictionary)
                    {
                        (int, int, int) key;
                        BlockType item5;
                        item4.Deconstruct(out key, out item5);
                        (int, int, int) tuple3 = key;
                        int item6 = tuple3.Item1;
                        int item7 = tuple3.Item2;
                        int item8 = tuple3.Item3;
                        BlockType item9 = item5;
                        (int, int, int)[] array2 = array;
                        for (int j = 0; j < array2.Length; j++)
                        {
                            (int, int, int) tuple4 = array2[j];
                            int item10 = tuple4.Item1;
                            int item11 = tuple4.Item2;
                            int item12 = tuple4.Item3;
                            // A face is exposed when no cell sits next to it in that direction, so
                            // a lone cell adds six faces.
                            if (!dictionary.ContainsKey((item6 + item10, item7 + item11, item8 + item12)))
                            {
                                var key2 = (new Vector3(item10, item11, item12), item9);
                                dictionary2[key2] = dictionary2.GetValueOrDefault(key2) + 1;
                                // Totals are taken only for turn 0, so the summary is not counted
                                // four times.
                                if (i == 0)
                                {
                                    num3++;
                                }
                            }
                        }
                    }
                    (int, Dictionary<(Vector3, BlockType), int>) tuple5 = editorBench.Forge.PropSurfaceForChecks(item, i);
                    (int, Dictionary<(Vector3, BlockType), int>) tuple6 = tuple5;
                    // Item1 is the forge's panel count; Item2 maps each facing and block to the
                    // number of cell faces its merged panels cover.
                    int item13 = tuple6.Item1;
                    Dictionary<(Vector3, BlockType), int> item14 = tuple6.Item2;
                    if (i == 0)
                    {
                        num2 += item13;
                    }
                    // Uses the union of both key sets so that a key missing on one side counts as
                    // 0 and still mismatches.
                    foreach (var item15 in dictionary2.Keys.Union(item14.Keys))
                    {
                        if (dictionary2.GetValueOrDefault(item15) != item14.GetValueOrDefault(item15))
                        {
                            Console.WriteLine($"    {item.Id} turned {i}: {item15.Item2} faces looking {item15.Item1} - {dictionary2.GetValueOrDefault(item15)} cells of face, merged panels cover {item14.GetValueOrDefault(item15)}");
                            return false;
                        }
                    }
                }
            }
            Console.WriteLine($"    {num} pieces: {num3} cell faces drawn as {num2} panels");
            // Passes only if at least one asset with cells was checked.
            return num > 0;
        }
        finally
        {
            editorBench.Dispose();
        }
    }
}
