using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

public static partial class WorldBossSelfTest
{
    // ---------- the design ---------------------------------------------------

    /// <summary>
    /// A detail-2 canvas boss with a reach to the far corner, a hand and an arm
    /// joint marked there, goes to a blueprint and back with its cells, marks and
    /// card intact; packed for a file it keeps no list and reopens as the same
    /// cells, and a detail-1 design is never packed.
    /// </summary>
    private static bool CanvasRoundTrips()
    {
        MobDesign d = CanvasBoss(2, 7, 40, 8);

        // The reach runs to (127,127,63) so the corner cells exist before they are painted and
        // marked.
        ReachForTheCorner(d, 7, 40, 8);
        d.Paint(127, 127, 63, MobMaterial.HairBlack);
        d.MarkWeakPoint(127, 127, 63);

        d.MarkHand(127, 127, 63);
        // MarkJoint reports false when it cannot place the joint, so the reach must already extend
        // to x 100 on this row.
        if (!d.MarkJoint(MobJointKind.Arm, 100, 127, 63))
        {
            return Say("    no arm joint at the end of the reach");
        }

        MobBlueprint bp = CanvasBossPrint(d, "canvas_boss", 76f);
        MobBlueprint round = MobDesign.FromBlueprint(bp).ToBlueprint("canvas_boss", bp, existing: false);

        // The count is also checked against the design, so a blueprint that lost cells on the way
        // in cannot pass by losing the same cells twice.
        if (!CellSet(bp.Cells).SetEquals(CellSet(round.Cells)) || bp.Cells.Count != d.Cells.Count)
        {
            return Say($"    the cells did not come back whole ({bp.Cells.Count} -> {round.Cells.Count})");
        }

        if (Marks(bp) != Marks(round))
        {
            return Say("    the marks did not come back whole:\n      " + Marks(bp) + "\n      " + Marks(round));
        }

        if (round.WorldBoss is not { Health: 4321f } || round.WorldBoss.SizeMetres != 76f || round.Detail != 2 || !round.IsWorldBoss)
        {
            return Say("    the card or the canvas was lost");
        }

        // Reopening the round-tripped blueprint checks the corner is still filled and that a weak
        // point still sits exactly there.
        if (!MobDesign.FromBlueprint(round).Filled(127, 127, 63) || round.WeakPoints.All(w => w == null! || w.X != 127 || w.Y != 127 || w.S != 63))
        {
            return Say("    the far corner did not survive");
        }

        // Packed for a file: no list left behind, and opening it gives the same cells.
        MobBlueprint packed = d.ToBlueprint("canvas_boss", bp, existing: true);

        // With existing set to true, ToBlueprint packs the cells. The list must then be empty and
        // the string present.
        if (packed.Cells.Count != 0 || string.IsNullOrEmpty(packed.CellsPacked))
        {
            return Say("    a packed blueprint kept a list or packed nothing");
        }

        MobDesign opened = MobDesign.FromBlueprint(packed);

        if (opened.Cells.Count != d.Cells.Count
            || d.Cells.Any(c => !opened.Cells.TryGetValue(c.Key, out MobMaterial m) || m != c.Value))
        {
            return Say("    the packed form did not reopen as the same cells");
        }

        // Detail-1 designs always keep a plain list, even when existing is true.
        MobBlueprint small = CanvasBoss(1, 7, 40, 8).ToBlueprint("p", new MobBlueprint(), existing: true);

        return small is { CellsPacked: null, Cells.Count: > 0 } || Say("    a detail-1 design was packed");
    }

    // ---------- save and load ------------------------------------------------

    /// <summary>
    /// Save then reload through the mob database: the file packs its cells at
    /// four bytes each, loads back exactly, is not rewritten by loading, saves
    /// back byte-identical, and a file carrying a cell list reads the list.
    /// </summary>
    private static bool SavesAndLoads(string scratch)
    {
        string dir = Path.Combine(scratch, "fine-mobs");
        Directory.CreateDirectory(dir);
        MobDesign d = CanvasBoss(2, 9, 42, 10);
        ReachForTheCorner(d, 9, 42, 10);
        d.Paint(127, 127, 63, MobMaterial.HairBlack);
        d.MarkWeakPoint(127, 127, 63);
        MobBlueprint bp = CanvasBossPrint(d, "canvas_boss", 76f);
        var db = new MobDatabase(dir);
        db.Save(bp);

        string path = Path.Combine(dir, "canvas_boss.json");
        string written = File.ReadAllText(path);

        // The bytes on disk, before anything unpacks them: the cells must be one packed string.
        using (JsonDocument doc = JsonDocument.Parse(written))
        {
            JsonElement o = doc.RootElement;

            if (o.GetProperty("Detail").GetInt32() != 2)
            {
                return Say("    the file does not say it is detail 2");
            }

            if (o.GetProperty("Cells").GetArrayLength() != 0)
            {
                return Say("    the file lists its cells as well as packing them");
            }

            string? packed = o.GetProperty("CellsPacked").GetString();

            if (packed is not { Length: > 0 })
            {
                return Say("    the file has no packed cells");
            }

            // Four bytes per cell is the packed record size, so the decoded length must be exactly
            // four times the count. For example, 1,000 cells decode to 4,000 bytes, and any other
            // length means records were dropped, duplicated or widened.
            int records = System.Convert.FromBase64String(packed).Length;

            if (records != bp.Cells.Count * 4)
            {
                return Say($"    {bp.Cells.Count} cells packed to {records} bytes, not four each");
            }
        }

        long bytes = new FileInfo(path).Length;

        // Base64 turns every 3 bytes into 4 characters, so four bytes a cell costs about 5.3
        // characters a cell. The limit of nine a cell leaves room for the rest of the JSON. For
        // example, 1,000 cells give roughly 5,336 characters of packed text against a ceiling of
        // 9,000 bytes.
        if (bytes > bp.Cells.Count * 9L)
        {
            return Say($"    the file is {bytes:N0} bytes for {bp.Cells.Count:N0} cells - nearly {bytes / bp.Cells.Count} a cell");
        }

        Console.WriteLine($"    {bp.Cells.Count:N0} cells in a {bytes:N0}-byte file ({(double)bytes / bp.Cells.Count:0.0} bytes a cell; a listed cell is about 100)");

        // Save must pack only the copy it writes. The blueprint still in memory keeps its list and
        // gets no packed string.
        if (bp.Cells.Count == 0 || bp.CellsPacked is not null)
        {
            return Say("    SAVE emptied the live blueprint's cells or left a string on it");
        }

        var fresh = new MobDatabase(dir);
        fresh.Load();

        if (fresh.Find("canvas_boss") is not MobBlueprint back)
        {
            return Say("    the saved boss did not load");
        }

        if (back.Detail != 2 || !back.IsWorldBoss || back.CellsPacked is not null)
        {
            return Say("    it loaded on the wrong canvas or still packed");
        }

        if (back.Cells.Count != bp.Cells.Count || !CellSet(bp.Cells).SetEquals(CellSet(back.Cells)))
        {
            return Say("    the cells did not load back exactly");
        }

        if (Marks(bp) != Marks(back))
        {
            return Say("    the marks did not load back whole");
        }

        if (back.WorldBoss!.Health != 4321f || back.WorldBoss.SizeMetres != 76f)
        {
            return Say("    the card did not load back");
        }

        if (back.CanvasVersion != 4)
        {
            return Say($"    it loaded stamped canvas {back.CanvasVersion}");
        }

        // Loading must not have written the file, and saving what was loaded
        // (detail 2, packed) must write identical bytes - the packing is stable.
        if (File.ReadAllText(path) != written)
        {
            return Say("    LOADING rewrote the file");
        }

        fresh.Save(back);

        // A second save of the loaded blueprint must match the first file byte for byte. This
        // holds only if packing orders cells the same way each time.
        if (File.ReadAllText(path) != written)
        {
            return Say("    saving what was loaded wrote different bytes - the packing is not stable");
        }

        // A file that carries both a cell list and a packed string reads the list.
        var mixed = System.Text.Json.Nodes.JsonNode.Parse(written, null, new JsonDocumentOptions()).AsObject();
        mixed["Cells"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject
        {
            ["X"] = 5,
            ["Y"] = 5,
            ["S"] = 5,
            ["Material"] = "Iron"
        });
        mixed["Id"] = "both";
        File.WriteAllText(Path.Combine(dir, "both.json"), mixed.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

        var mix = new MobDatabase(dir);
        mix.Load();

        // When a file carries both forms, the list wins. Here the list holds one iron cell at
        // (5,5,5), while the packed string holds the full boss.
        return mix.Find("both") is { Cells: [{ X: 5, Y: 5, S: 5, Material: MobMaterial.Iron }] }
               || Say("    a file with a list and a packed string did not read the list");
    }

    /// <summary>
    /// The material table is frozen. A packed cell stores its material as a
    /// number, so every packed boss on disk depends on those numbers: reordering
    /// the enum would change every file's colours with no error. Every material
    /// must pack and come back as itself, a packed file with an unknown material
    /// must not load while a sound one beside it does, and a cell of an unknown
    /// material must never be packed.
    /// </summary>
    private static bool MaterialTableIsFrozen(string scratch)
    {
        string[] frozen =
        [
            "Fur", "FurDark", "Hide", "Bone", "Chitin", "SlimeBody", "Eye", "Claw", "Cloth",
            "Iron", "SkinLight", "SkinMid", "SkinDeep", "SkinShade", "HairBlack", "HairBrown",
            "HairGinger", "HairGrey", "EyeDark", "Crystal", "Emberglow", "Frost", "Slate",
            "Denim", "Periwinkle", "Lamp", "Brass", "GridPanel", "GridLine", "GridLineHot",
            "GridLineDim"
        ];

        // The position in this list is the number stored in a packed cell. Appending new materials
        // at the end keeps every old file valid, while inserting or reordering fails here.
        for (int i = 0; i < frozen.Length; i++)
        {
            if (!Enum.IsDefined((MobMaterial)i) || ((MobMaterial)i).ToString() != frozen[i])
            {
                return Say($"    MobMaterial {i} is {(MobMaterial)i}, not {frozen[i]} - every packed boss on disk would change colour");
            }
        }

        // Every material packs and reads back as itself.
        var every = Enum.GetValues<MobMaterial>()
            .Select((m, i) => new MobCellData { X = i, Y = 127, S = 63, Material = m })
            .ToList();
        string? packed = MobCellPacking.Pack(every);

        if (packed is null)
        {
            return Say("    the materials would not pack");
        }

        if (!CellSet(MobCellPacking.Unpack(packed)).SetEquals(CellSet(every)))
        {
            return Say("    a material did not come back as itself");
        }

        // A packed cell whose material byte is 200 must not unpack.
        byte[] raw = System.Convert.FromBase64String(MobCellPacking.Pack(new[]
            { new MobCellData { X = 64, Y = 0, S = 32, Material = MobMaterial.Iron } })!);
        // Index 3 is the material byte of the first packed record. Setting it to 200 gives a value
        // the enum check below proves is undefined.
        raw[3] = 200;
        string torn = System.Convert.ToBase64String(raw);

        bool refused;

        try
        {
            MobCellPacking.Unpack(torn);
            refused = Say("    a packed cell of material 200 was unpacked");
        }
        catch (FormatException)
        {
            refused = true;
        }

        if (!refused)
        {
            return false;
        }

        // and the refusal is per file - one bad file does not take the others:
        string dir = Path.Combine(scratch, "bad-material");
        Directory.CreateDirectory(dir);
        JsonObject bad = System.Text.Json.Nodes.JsonNode.Parse(MobDatabase.Serialize(
            CanvasBossPrint(CanvasBoss(2, 7, 40, 8), "bad_material", 76f)), null, new JsonDocumentOptions()).AsObject();
        bad["CellsPacked"] = torn;
        File.WriteAllText(Path.Combine(dir, "bad_material.json"), bad.ToJsonString());
        // The same object is reused for the second file, so both files differ only in Id and
        // packed cells.
        bad["Id"] = "good_material";
        bad["CellsPacked"] = MobCellPacking.Pack(new[] { new MobCellData { X = 64, Y = 0, S = 32, Material = MobMaterial.Iron } });
        File.WriteAllText(Path.Combine(dir, "good_material.json"), bad.ToJsonString());
        var db = new MobDatabase(dir);
        db.Load();

        if (db.Find("bad_material") is not null)
        {
            return Say("    a file with a packed material the enum does not have was loaded");
        }

        // If this file also failed, the missing bad file would prove nothing, since the folder
        // itself might not load.
        if (db.Find("good_material") is not { Cells: [{ Material: MobMaterial.Iron }] })
        {
            return Say("    the control file did not load, so the check above proves nothing");
        }

        // A cell of a material the enum does not have is never packed, and the
        // blueprint is written to file as it is.
        var odd = new MobBlueprint
        {
            Id = "odd",
            Detail = 2,
            Cells = [new MobCellData { X = 1, Y = 0, S = 1, Material = (MobMaterial)200 }]
        };

        // A design that cannot be packed comes back as null, and ForFile hands back the very same
        // instance, so the file is written with its list rather than a string that would fail to
        // load.
        return MobCellPacking.Pack(odd.Cells) is null && ReferenceEquals(MobCellPacking.ForFile(odd), odd)
               || Say("    a cell of a material the enum does not have was packed - into a file that would then refuse to load");
    }

    // -----------------------------------------------------------------------

    /// <summary>
    /// Reads a text file under <paramref name="root"/> with its line endings
    /// normalised to a single newline.
    /// </summary>
    private static string ReadText(string root, params string[] parts)
    {
        string[] all = [root, .. parts];
        // Line endings are normalised so text comparisons give the same result whichever newline
        // style the file was written with.
        return File.ReadAllText(Path.Combine(all)).Replace("\r\n", "\n");
    }
}
