/*
 * Builds a fixed test place for the POI bench and checks that drawing it still gives the same
 * quads. The place is built from three structure definitions, six asset blueprints, a walled
 * layout with buildings and props, and a grid of 121 halls. PoiBenchScenarios draws a fixed
 * sequence of scenes through PoiParityRig and records each scene's quad count and fingerprint.
 * EditParity zeroes GmTools' static float layout fields, calls GmTools.Layout(1920, 1080), draws
 * the scenes, and restores the fields in a finally block. It then either prints the results as
 * lines to pin (when BW_HS_RECORD=1) or compares them by index with PoiBenchGolden, after a floor
 * check that reads the last three scenes by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.Items;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Packs one structure operation from its name, three coordinate ranges and a material name;
    /// the ranges match the declared sizes, e.g. pp_hall is 11 wide and its floor box runs x 0 to
    /// 10.
    /// </summary>
    private static StructureOp ParityOp(string op, int x0, int x1, int y0,
        int y1, int z0, int z1, string material)
    {
        return new StructureOp
        {
            Op = op, X0 = x0, X1 = x1, Y0 = y0, Y1 = y1, Z0 = z0, Z1 = z1,
            Material = material,
        };
    }

    /// <summary>
    /// Ops are listed in order, and later ones overlap earlier ones: in pp_hall the clear op sits
    /// on the ring's x=10 face (y 1–3, z 3–5), and the glass box sits on the x=0 face over the same
    /// z span.
    /// </summary>
    private static StructureDefinition[] ParityStructures()
    {
        return
        [
            new StructureDefinition
            {
                // The Size values bound every op below: x reaches 10 of 11, y reaches 7 of 8, z
                // reaches 8 of 9.
                Name = "pp_hall", Group = "PARITY", SizeX = 11, SizeY = 8, SizeZ = 9,
                Ops =
                [
                    ParityOp("box", 0, 10, 0, 0, 0, 8, "STONE"),
                    ParityOp("ring", 0, 10, 1, 4, 0, 8, "PLASTER"),
                    ParityOp("clear", 10, 10, 1, 3, 3, 5, "STONE"),
                    ParityOp("box", 0, 0, 2, 3, 3, 5, "GLASS"),
                    ParityOp("box", 0, 10, 5, 6, 0, 8, "THATCH"),
                    ParityOp("box", 3, 7, 7, 7, 2, 6, "DARK_PLANK"),
                ],
            },
            new StructureDefinition
            {
                Name = "pp_cottage", Group = "PARITY", SizeX = 7, SizeY = 6, SizeZ = 6,
                Ops =
                [
                    ParityOp("box", 0, 6, 0, 0, 0, 5, "COBBLE"),
                    ParityOp("ring", 0, 6, 1, 3, 0, 5, "PLANK"),
                    ParityOp("clear", 6, 6, 1, 2, 2, 3, "STONE"),
                    ParityOp("box", 0, 6, 4, 5, 1, 4, "ROOF_TILE"),
                ],
            },
            new StructureDefinition
            {
                Name = "pp_tower", Group = "PARITY", SizeX = 5, SizeY = 14, SizeZ = 5,
                Ops =
                [
                    ParityOp("ring", 0, 4, 0, 11, 0, 4, "COBBLE"),
                    ParityOp("box", 0, 4, 12, 13, 0, 4, "MOSS_STONE"),
                    ParityOp("clear", 1, 3, 12, 13, 1, 3, "STONE"),
                ],
            },
        ];
    }

    // The bench's props: a chair, a table with one parchment cell on its
    // top, a lamp post, a desk cube under the office bench's asset id, a
    // crate and a long bench.
    private static AssetBlueprint[] ParityAssets()
    {
        // Chair, table and bench are listed cell by cell; the desk and crate are full 4×4×4 cubes
        // generated from an index.
        return
        [
            ParityAsset("pp_chair", "PARITY CHAIR",
            [
                (0, 0, 0, BlockType.Plank),
                (3, 0, 0, BlockType.Plank),
                (0, 0, 3, BlockType.Plank),
                (3, 0, 3, BlockType.Plank),
                (0, 4, 0, BlockType.Plank),
                (1, 4, 0, BlockType.Plank),
                (2, 4, 0, BlockType.Plank),
                (3, 4, 0, BlockType.Plank),
                (0, 4, 1, BlockType.Plank),
                (1, 4, 1, BlockType.Plank),
                (2, 4, 1, BlockType.Plank),
                (3, 4, 1, BlockType.Plank),
                (0, 8, 0, BlockType.Wood),
                (1, 8, 0, BlockType.Wood),
                (2, 8, 0, BlockType.Wood),
                (3, 8, 0, BlockType.Wood),
                (0, 5, 3, BlockType.Plank),
            ]),
            ParityAsset("pp_table", "PARITY TABLE",
            [
                (0, 0, 0, BlockType.Wood),
                (7, 0, 0, BlockType.Wood),
                (0, 0, 5, BlockType.Wood),
                (7, 0, 5, BlockType.Wood),
                (0, 4, 0, BlockType.Plank),
                (1, 4, 0, BlockType.Plank),
                (2, 4, 0, BlockType.Plank),
                (3, 4, 0, BlockType.Plank),
                (4, 4, 0, BlockType.Plank),
                (5, 4, 0, BlockType.Plank),
                (6, 4, 0, BlockType.Plank),
                (7, 4, 0, BlockType.Plank),
                (0, 4, 1, BlockType.Plank),
                (7, 4, 1, BlockType.Plank),
                (0, 4, 2, BlockType.Plank),
                (3, 4, 2, BlockType.Canvas),
                (7, 4, 2, BlockType.Plank),
                (0, 4, 3, BlockType.Plank),
                (7, 4, 3, BlockType.Plank),
                (0, 4, 4, BlockType.Plank),
                (7, 4, 4, BlockType.Plank),
                (0, 4, 5, BlockType.Plank),
                (1, 4, 5, BlockType.Plank),
                (2, 4, 5, BlockType.Plank),
                (3, 4, 5, BlockType.Plank),
                (4, 4, 5, BlockType.Plank),
                (5, 4, 5, BlockType.Plank),
                (6, 4, 5, BlockType.Plank),
                (7, 4, 5, BlockType.Plank),
            ]),
            ParityAsset("pp_lamp", "PARITY LAMP POST",
            [
                (0, 0, 0, BlockType.Stone),
                (0, 1, 0, BlockType.Stone),
                (0, 2, 0, BlockType.Stone),
                (0, 3, 0, BlockType.Stone),
                (0, 4, 0, BlockType.Stone),
                (0, 5, 0, BlockType.Stone),
                (0, 6, 0, BlockType.Stone),
                (0, 7, 0, BlockType.Brass),
                (0, 8, 0, BlockType.CrystalBloom),
            ]),
            ParityAsset(Items.Benches.AssetOf(BenchKind.Office), "PARITY DESK",
                Enumerable.Range(0, 64).Select(i => (i & 3, (i >> 2) & 3, (i >> 4) & 3,
                    BlockType.Wood)).ToArray()),
            ParityAsset("pp_crate", "PARITY CRATE",
                Enumerable.Range(0, 64).Select(i => (i & 3, (i >> 2) & 3,
                    (i >> 4) & 3, BlockType.Plank)).ToArray()),
            ParityAsset("pp_bench", "PARITY BENCH",
            [
                (0, 0, 0, BlockType.Plank), (11, 0, 0, BlockType.Plank),
                (0, 0, 2, BlockType.Plank), (11, 0, 2, BlockType.Plank),
                (0, 3, 0, BlockType.Plank), (1, 3, 0, BlockType.Plank),
                (2, 3, 0, BlockType.Plank), (3, 3, 0, BlockType.Plank),
                (4, 3, 0, BlockType.Plank), (5, 3, 0, BlockType.Plank),
                (6, 3, 0, BlockType.Plank), (7, 3, 0, BlockType.Plank),
                (8, 3, 0, BlockType.Plank), (9, 3, 0, BlockType.Plank),
                (10, 3, 0, BlockType.Plank), (11, 3, 0, BlockType.Plank),
                (0, 3, 1, BlockType.Plank), (6, 3, 1, BlockType.Plank),
                (11, 3, 1, BlockType.Plank), (0, 3, 2, BlockType.Plank),
                (1, 3, 2, BlockType.Plank), (2, 3, 2, BlockType.Plank),
                (3, 3, 2, BlockType.Plank), (4, 3, 2, BlockType.Plank),
                (5, 3, 2, BlockType.Plank), (6, 3, 2, BlockType.Plank),
                (7, 3, 2, BlockType.Plank), (8, 3, 2, BlockType.Plank),
                (9, 3, 2, BlockType.Plank), (10, 3, 2, BlockType.Plank),
                (11, 3, 2, BlockType.Plank),
            ]),
        ];
    }

    /// <summary>
    /// Turns each (X, Y, Z, Block) tuple into an AssetCellData, keeping the tuple order in the
    /// Cells list.
    /// </summary>
    private static AssetBlueprint ParityAsset(string id, string name,
        (int X, int Y, int Z, BlockType Block)[] cells)
    {
        // With the 64-cell generators above, the bits of i give the coordinates: i=37 (binary
        // 100101) gives X=37&3=1, Y=(37>>2)&3=1, Z=(37>>4)&3=2, so each cell of the cube appears
        // once.
        return new AssetBlueprint
        {
            Id = id, Name = name,
            Cells = cells.Select(c => new AssetCellData
            {
                X = c.X, Y = c.Y, Z = c.Z, Block = c.Block,
            }).ToList(),
        };
    }

    // GmTools's layout is held in its public static float fields, so the
    // step that wants a known framing zeroes every settable one for its
    // draw and puts them back afterwards.
    private static List<(System.Reflection.FieldInfo Field, float Was)> ZeroGmLayout()
    {
        // Records each zeroed field with its prior value; the caller must hand this list back to
        // RestoreGmLayout.
        var held = new List<(System.Reflection.FieldInfo, float)>();
        foreach (var f in typeof(GmTools).GetFields(System.Reflection.BindingFlags.Static |
                                                    System.Reflection.BindingFlags.Public))
        {
            // Skips const (IsLiteral) and readonly (IsInitOnly) fields, since SetValue cannot
            // write them, and skips any field that is not a float.
            if (f.FieldType != typeof(float) || f.IsLiteral || f.IsInitOnly) continue;
            // The value is saved before it is zeroed, so a restore puts back exactly what was
            // there before the draw.
            held.Add((f, (float)f.GetValue(null)!));
            f.SetValue(null, 0f);
        }
        return held;
    }

    private static void RestoreGmLayout(List<(System.Reflection.FieldInfo Field, float Was)> held)
    {
        // Writes back only the fields that ZeroGmLayout captured, each to its saved value.
        foreach (var (field, was) in held) field.SetValue(null, was);
    }

    // The POI bench's place: four halls turned each way, two cottages, a
    // tower, a missing building, rows of props turned each way, lamp posts
    // and an unknown prop, a ring of wall with a spur and two gates, trees,
    // a road and plots - standing or in ruin.
    private static PoiBlueprint ParityPlace(bool ruined)
    {
        // The ruined flag only sets WallsRuined; every building, prop, wall, tree, road and plot
        // is the same in both versions.
        var poi = new PoiBlueprint { Id = "parity", Name = "PARITY", Size = PoiSize.Full, WallsRuined = ruined };
        // The four halls take rotations 0, 1, 2 and 3, so every turn of the same structure is
        // drawn.
        poi.Buildings.Add(new PoiBuilding { Structure = "pp_hall", X = -40, Z = -30, Rotation = 0 });
        poi.Buildings.Add(new PoiBuilding { Structure = "pp_hall", X = 0, Z = -30, Rotation = 1 });
        poi.Buildings.Add(new PoiBuilding { Structure = "pp_hall", X = 40, Z = -30, Rotation = 2 });
        poi.Buildings.Add(new PoiBuilding { Structure = "pp_hall", X = -40, Z = 6, Rotation = 3 });
        poi.Buildings.Add(new PoiBuilding { Structure = "pp_cottage", X = 0, Z = 6, Rotation = 0 });
        poi.Buildings.Add(new PoiBuilding { Structure = "pp_cottage", X = 24, Z = 6, Rotation = 3 });
        poi.Buildings.Add(new PoiBuilding { Structure = "pp_tower", X = 56, Z = 8, Rotation = 2 });
        // No ParityStructures entry is named pp_missing, so this building refers to a structure
        // that is not defined here.
        poi.Buildings.Add(new PoiBuilding { Structure = "pp_missing", X = 60, Z = 40, Rotation = 0 });
        // Chairs are spaced 6 apart, tables 12 apart (the table spans x 0–7) and benches 14 apart
        // (the bench spans x 0–11). Each row takes rotation k from 0 to 3.
        for (int k = 0; k < 4; k++)
            poi.Props.Add(new PoiProp { AssetId = "pp_chair", X = -50 + k * 6, Z = 30, Rotation = k });
        for (int k = 0; k < 4; k++)
            poi.Props.Add(new PoiProp { AssetId = "pp_table", X = -50 + k * 12, Z = 40, Rotation = k });
        for (int k = 0; k < 4; k++)
            poi.Props.Add(new PoiProp { AssetId = "pp_bench", X = -50 + k * 14, Z = 50, Rotation = k });
        // Only three lamp posts, so they take rotations 0 to 2.
        for (int k = 0; k < 3; k++)
            poi.Props.Add(new PoiProp { AssetId = "pp_lamp", X = -20 + k * 10, Z = 20, Rotation = k });
        // pp_unknown matches none of the ids in ParityAssets.
        poi.Props.Add(new PoiProp { AssetId = "pp_unknown", X = 10, Z = 10, Rotation = 0 });
        // The four runs chain end to start: (-70,-60) to (70,-60) to (70,70) to (-70,70) and back
        // to the start.
        ParityRun(new(-70, -60), new(70, -60), poi);
        ParityRun(new(70, -60), new(70, 70), poi);
        ParityRun(new(70, 70), new(-70, 70), poi);
        ParityRun(new(-70, 70), new(-70, -60), poi);
        // A diagonal spur that starts on the west run at z=20.
        ParityRun(new(-70, 20), new(-30, 60), poi);
        // The first gate lies on the south run (z=-60), the second on the east run (x=70).
        poi.WallGates.Add(new PoiCell { X = 0, Z = -60 });
        poi.WallGates.Add(new PoiCell { X = 70, Z = 5 });
        // Six trees at x -60, -56, …, -40, all on z=-48.
        for (int i = 0; i < 6; i++)
            poi.Trees.Add(new PoiCell { X = -60 + i * 4, Z = -48 });
        // Thirty road cells from x=-30 to x=-1 along z=-4.
        for (int i = 0; i < 30; i++)
            poi.Roads.Add(new PoiCell { X = -30 + i, Z = -4 });
        // Twelve plots form a 4×3 block: i=5 gives X=20+1=21 and Z=30+1=31.
        for (int i = 0; i < 12; i++)
            poi.Plots.Add(new PoiCell { X = 20 + (i % 4), Z = 30 + (i / 4) });
        return poi;
    }

    // A crowd of buildings - eleven rows of eleven pp_halls, 121 of them,
    // turned by their place in the grid - enough to pass the detail budget
    // so the massing path is drawn.
    private static PoiBlueprint ParityCrowd()
    {
        // Spacing is 14 cells, so the halls' x and z run from -72 (i=0) to -72+140=68 (i=10). The
        // literal -7_2 uses a digit separator and is just -72.
        var poi = new PoiBlueprint { Id = "parity_crowd", Name = "PARITY CROWD", Size = PoiSize.Full };
        for (int j = 0; j < 11; j++)
            for (int i = 0; i < 11; i++)
                poi.Buildings.Add(new PoiBuilding
                {
                    Structure = "pp_hall",
                    X = -7_2 + i * 14,
                    Z = -7_2 + j * 14,
                    Rotation = (i + j) & 3,
                });
        return poi;
    }

    // The bench's scenarios, drawn in the same order every run, each with
    // its quad count and fingerprint.
    internal static List<(string Name, int Quads, ulong Print)> PoiBenchScenarios()
    {
        // The rig is disposed when this method returns. Draw appends one tuple per frame, so the
        // list order is the draw order.
        var scenes = new List<(string, int, ulong)>();
        using var rig = new PoiParityRig();

        void Draw(string name)
        {
            // 1920×1080 matches the GmTools.Layout call that EditParity makes before drawing.
            var (quads, print) = rig.Frame(1920, 1080);
            scenes.Add((name, quads, print));
        }

        // Rig settings carry over from one Draw to the next, so each scene inherits every Set and
        // Tool call made before it.
        rig.Bench.EditForChecks(ParityPlace(false));
        Draw("standing, plain view");
        rig.Set("_yaw", 2.1f);
        rig.Set("_pitch", 0.7f);
        rig.Set("_zoom", 1.4f);
        Draw("standing, turned and zoomed");
        // These view values stay in force for all the remaining scenes, ghosts included.
        rig.Set("_yaw", 0.8f);
        rig.Set("_pitch", 1.0f);
        rig.Set("_zoom", 1f);

        // The ghosts: a building, a tower, a prop, a wide prop, a wall and
        // a gate held under the cursor.
        rig.Set("_held", ("pp_hall", 1));
        rig.Set("_cursor", (14, 22));
        Draw("a building held");
        rig.Set("_held", ("pp_tower", 3));
        Draw("a tower held");
        // The held building is cleared before switching to the Props tool, so the next scene shows
        // only the held prop.
        rig.Set("_held", null);
        rig.Tool("Props");
        rig.Set("_heldAssetId", "pp_chair");
        rig.Set("_heldRotation", 3);
        rig.Set("_cursor", (-12, 8));
        Draw("a prop held");
        rig.Set("_heldAssetId", "pp_bench");
        rig.Set("_heldRotation", 1);
        Draw("a wide prop held");
        rig.Tool("Walls");
        rig.Set("_wallFrom", (-20, 20));
        rig.Set("_cursor", (25, 30));
        Draw("a wall being drawn");
        rig.Tool("WallGates");
        rig.Set("_cursor", (0, -58));
        Draw("a gate being placed");
        // The tool and wall start are reset so the ruin and later scenes carry no ghost.
        rig.Tool("None");
        rig.Set("_wallFrom", null);

        rig.Bench.EditForChecks(ParityPlace(true));
        Draw("a ruin");

        // The crowd must stay third from last: EditParity's floor check reads it at index Count-3.
        rig.Bench.EditForChecks(ParityCrowd());
        Draw("a crowd past the detail budget");

        // An empty place and a single hall: their difference is what one
        // hall in full detail costs, the floor the crowd is held against.
        rig.Bench.EditForChecks(new PoiBlueprint { Id = "parity_none", Name = "NONE", Size = PoiSize.Full });
        // The empty place and the single hall must be the last two scenes, since EditParity reads
        // them at Count-2 and Count-1.
        Draw("an empty place");
        var one = new PoiBlueprint { Id = "parity_one", Name = "ONE", Size = PoiSize.Full };
        one.Buildings.Add(new PoiBuilding { Structure = "pp_hall", X = 0, Z = 0, Rotation = 0 });
        rig.Bench.EditForChecks(one);
        Draw("one hall");

        return scenes;
    }

    // The POI bench's parity check: the scenarios are drawn with a known
    // layout and compared, quad for quad, with the pinned golden. With
    // BW_HS_RECORD=1 the lines to pin are printed instead.
    private static int EditParity()
    {
        int failed = 0;
        if (Environment.GetEnvironmentVariable("BW_HS_RECORD") == "1")
        {
            Console.WriteLine("  (BW_HS_RECORD is set: the POI bench's fingerprints, to be pinned as PoiBenchGolden)");
            // Recording uses the same zeroed layout as the check, so the printed numbers match
            // what a check run would draw.
            var held = ZeroGmLayout();
            GmTools.Layout(1920, 1080);
            try
            {
                foreach (var (name, quads, print) in PoiBenchScenarios())
                    Console.WriteLine($"    (\"{name}\", {quads}, 0x{print:X16}UL),");
            }
            finally
            {
                RestoreGmLayout(held);
            }
            // A recording run counts as skipped and reports no failures.
            _editSkipped++;
            return 0;
        }

        failed += EditCheck("THE POI BENCH DRAWS WHAT IT DREW BEFORE ITS PIECES WERE MOVED OUT (HR15): a fixed place - four halls turned each way, cottages, a tower, a missing building, props turned each way, a wall with two gates and a spur, standing and in ruin, a turned and zoomed view, the ghost of a building, a tower, a prop, a wide prop, a wall and a gate, and a crowd of buildings past the detail budget - fingerprinted, quad for quad", () =>
        {
            var held = ZeroGmLayout();
            // Layout runs after the fields are zeroed, so the frame starts from the same values on
            // every run.
            GmTools.Layout(1920, 1080);
            List<(string Name, int Quads, ulong Print)> scenes;
            try
            {
                scenes = PoiBenchScenarios();
            }
            finally
            {
                // Runs even if a scene throws, so GmTools' fields never stay zeroed.
                RestoreGmLayout(held);
            }

            if (PoiBenchGolden.Length == 0)
                return Say("    no golden is pinned (record one with BW_HS_RECORD=1)");
            // A differing count means the scene list and the golden are out of step, so no
            // index-by-index comparison is attempted.
            if (scenes.Count != PoiBenchGolden.Length)
                return Say($"    {scenes.Count} scenarios were drawn and {PoiBenchGolden.Length} are pinned");

            bool ok = true;
            // One hall's cost is the single-hall scene minus the empty scene. For example, empty
            // 100 and one hall 400 give hall=300, so the crowd, also measured above empty, must
            // stay under 121×300=36300.
            int empty = scenes[scenes.Count - 2].Quads;
            int hall = scenes[scenes.Count - 1].Quads - empty;
            int crowd = scenes[scenes.Count - 3].Quads - empty;
            // A hall cost of zero or less would make this bound meaningless, so it fails too.
            if (hall <= 0 || crowd >= 121 * hall)
                return Say($"    FLOOR: the crowd drew {crowd} quads and 121 halls in full are {121 * hall} - the detail budget was never passed, so the massing path was not drawn");

            // Every scene is compared, not just the first mismatch, so a single run reports all
            // the differences.
            for (int i = 0; i < scenes.Count; i++)
            {
                var (name, quads, print) = scenes[i];
                var (pinName, pinQuads, pinPrint) = PoiBenchGolden[i];
                // A name mismatch is reported alone, because that scene's numbers are being
                // compared with a different scenario.
                if (pinName != name)
                {
                    Console.WriteLine($"    scenario {i} is '{name}' and the pin is for '{pinName}'");
                    ok = false;
                }
                else if (quads != pinQuads || print != pinPrint)
                {
                    Console.WriteLine($"    '{name}': {quads} quads, print {print:X16} - pinned {pinQuads} quads, print {pinPrint:X16}");
                    ok = false;
                }
            }
            return ok;
        });
        return failed;
    }

    /// <summary>
    /// ParityMap.GetValueOrDefault gives AssetBlueprint's default for an id that is not in the map.
    /// </summary>
    private static AssetBlueprint ParityOf(string id)
    {
        return ParityMap.GetValueOrDefault(id);
    }
}
