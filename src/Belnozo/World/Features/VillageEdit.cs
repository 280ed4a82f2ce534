using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.Items;

namespace Belnozo.World.Features;

/// <summary>
/// A player's edit to the settlement at one site: what they pulled down, what
/// they raised and where they drew the roads. Stored apart from the generated
/// base, and tied to that base by its id and fingerprint.
/// </summary>
[JsonConverter(typeof(VillageEditConverter))]
public sealed class VillageEdit
{
    /// <summary>
    /// The record's format. A record of any other version is refused rather
    /// than guessed at.
    /// </summary>
    public const int Version = 1;

    /// <summary>
    /// The size of one wire chunk, which <see cref="FitsOneChunk"/> measures
    /// the record against.
    /// </summary>
    public const int WireChunkBytes = 8192;

    /// <summary>
    /// A read refuses anything larger before it is parsed, so a corrupt record
    /// cannot build a large document out of what should have been a fragment.
    /// </summary>
    public const int MaxJsonBytes = 65536;
    public const int MaxBuildings = 128;
    public const int MaxRoadRuns = 2048;
    public const int MaxRoadCells = 32768;

    /// <summary>
    /// How far from the site's origin a building, a road or the balloon may
    /// stand.
    /// </summary>
    public const int MaxCoordinate = 256;
    public const int MaxRunLength = 513;
    public const int MaxName = 96;

    /// <summary>The site the edit belongs to, and the revision of its base.</summary>
    public int SiteX { get; set; }
    public int SiteZ { get; set; }
    public int Revision { get; set; }

    /// <summary>
    /// Named by base and by fingerprint: the name says which layout the edit
    /// is for, and the fingerprint says the layout is still arranged as it was
    /// when the edit was made.
    /// </summary>
    public string BaseId { get; set; } = "";
    public string BaseFingerprint { get; set; } = "";

    /// <summary>
    /// Buildings taken out of the base and buildings added to it. A moved
    /// building is said as one removal and one addition.
    /// </summary>
    public List<SettlementLayoutBuilding> Removed { get; set; } = new();
    public List<SettlementLayoutBuilding> Added { get; set; } = new();

    /// <summary>
    /// The road a hand drew, as runs of cells. When set it replaces the base's
    /// roads; null is no road edit.
    /// </summary>
    public List<RoadRun>? Roads { get; set; }

    /// <summary>
    /// Null is the balloon where the base put it; a value moves it.
    /// </summary>
    public SettlementLayoutCell? Balloon { get; set; }

    /// <summary>
    /// Empty means applying the edit gives back a copy equal to the base.
    /// </summary>
    public bool IsEmpty => Removed.Count == 0 && Added.Count == 0 && Roads == null && Balloon == null;

    /// <summary>
    /// The edit an unedited copy of <paramref name="baseLayout"/> is the start
    /// of: the same site, named by what it is an edit to, with nothing erased
    /// and nothing raised yet and the base's street where the base put it.
    /// </summary>
    public static VillageEdit Against(SettlementLayout baseLayout, int siteX, int siteZ, int revision = 0) =>
        new()
        {
            SiteX = siteX,
            SiteZ = siteZ,
            BaseId = baseLayout.Id,
            BaseFingerprint = Fingerprint(baseLayout),
            Revision = revision,
        };

    /// <summary>
    /// Null entries are dropped and null lists become empty ones. Buildings and the balloon are new
    /// objects, but Roads is a new list holding the same runs.
    /// </summary>
    public VillageEdit Copy() => new()
    {
        SiteX = SiteX,
        SiteZ = SiteZ,
        BaseId = BaseId,
        BaseFingerprint = BaseFingerprint,
        Revision = Revision,
        Removed = (Removed ?? new List<SettlementLayoutBuilding>()).Where(b => b != null).Select(Same).ToList(),
        Added = (Added ?? new List<SettlementLayoutBuilding>()).Where(b => b != null).Select(Same).ToList(),
        Roads = Roads?.ToList(),
        Balloon = Balloon is { } c ? new SettlementLayoutCell { X = c.X, Z = c.Z } : null,
    };

    /// <summary>
    /// A copy of the base with this edit made to it.
    /// </summary>
    public SettlementLayout Apply(SettlementLayout baseLayout)
    {
        // The base is copied first, and the caller's layout is never modified.
        var changed = baseLayout.Copy();
        // Removals run before additions. An edit that removes and adds the same building therefore
        // ends with it standing. A removal whose building is no longer in the base is skipped
        // silently.
        foreach (var gone in Removed ?? new List<SettlementLayoutBuilding>())
        {
            if (gone == null) continue;
            // Only the first match is taken out, so each removal entry accounts for exactly one
            // copy of a building.
            var at = changed.Buildings.FindIndex(b => SameBuilding(b, gone));
            if (at >= 0) changed.Buildings.RemoveAt(at);
        }

        foreach (var raised in Added ?? new List<SettlementLayoutBuilding>())
        {
            // Each building is copied, so the returned layout and this edit share no building
            // objects.
            if (raised != null) changed.Buildings.Add(Same(raised));
        }

        if (Roads is { } runs) changed.Roads = Expand(runs);
        if (Balloon is { } launch) changed.BalloonStation = new SettlementLayoutCell { X = launch.X, Z = launch.Z };
        return changed;
    }

    /// <summary>
    /// The same building: the same structure, where it stands and which way it
    /// faces. Removing one of two identical buildings leaves the other.
    /// </summary>
    public static bool SameBuilding(SettlementLayoutBuilding a, SettlementLayoutBuilding b)
    {
        return string.Equals(a.Structure, b.Structure, StringComparison.Ordinal)
               && a.X == b.X && a.Z == b.Z && a.Rotation == b.Rotation;
    }

    /// <summary>
    /// The cells the runs cover, in row order, each cell once. Runs out of
    /// bounds are skipped, and the list stops at the cell budget.
    /// </summary>
    public static List<SettlementLayoutCell> Expand(IEnumerable<RoadRun> runs)
    {
        var cells = new List<SettlementLayoutCell>();
        var lastZ = int.MinValue;
        var lastX = int.MinValue;
        // Sorting by row and then by start gives a row-major order that does not depend on the
        // order the runs were stored in. Length breaks ties between runs with the same start, so
        // the shorter one comes first.
        foreach (var run in runs
                     .Where(Walkable)
                     .OrderBy(r => r.Z)
                     .ThenBy(r => r.X0)
                     .ThenBy(r => r.Length))
        {
            var x = run.X0;
            // Runs on one row come sorted by start, so a run that overlaps the one before resumes
            // just past the last cell written. Each cell is then listed once, however the runs
            // were drawn over each other.
            if (run.Z == lastZ && x <= lastX) x = lastX + 1;
            for (; x <= run.X1; x++)
            {
                // The budget can stop partway through a run. Whatever is left over is dropped and
                // no error is raised.
                if (cells.Count >= MaxRoadCells) return cells;
                cells.Add(new SettlementLayoutCell { X = x, Z = run.Z });
                lastZ = run.Z;
                lastX = x;
            }
        }

        return cells;
    }

    /// <summary>
    /// A player's road read back as the runs it was drawn in.
    /// </summary>
    public static List<RoadRun> RunsOf(IEnumerable<SettlementLayoutCell> cells)
    {
        var runs = new List<RoadRun>();
        var ordered = cells
            .Where(c => c != null)
            .Select(c => (c.Z, c.X))
            .Distinct()
            .OrderBy(c => c.Z)
            .ThenBy(c => c.X)
            .ToList();
        // Consecutive X values on one row are merged into a run. For example, cells (z0,x0),
        // (z0,x1) and (z0,x3) give runs (0,0,2) and (0,3,1). Repeated cells are removed first, so
        // they cannot break a run.
        for (var i = 0; i < ordered.Count;)
        {
            var z = ordered[i].Z;
            var x = ordered[i].X;
            var length = 1;
            while (i + length < ordered.Count && ordered[i + length].Z == z && ordered[i + length].X == x + length)
                length++;
            runs.Add(new RoadRun(z, x, length));
            i += length;
        }

        return runs;
    }

    /// <summary>
    /// The casts to long come before Math.Abs because Math.Abs(int.MinValue) throws on an int. A
    /// value read from a record could be exactly that.
    /// </summary>
    private static bool Walkable(RoadRun run) =>
        run.Length >= 1 && run.Length <= MaxRunLength
        && Math.Abs((long)run.Z) <= MaxCoordinate && Math.Abs((long)run.X0) <= MaxCoordinate && Math.Abs((long)run.X1) <= MaxCoordinate;

    private static SettlementLayoutBuilding Same(SettlementLayoutBuilding b) =>
        new() { Structure = b.Structure, X = b.X, Z = b.Z, Rotation = b.Rotation };

    /// <summary>
    /// Changes when any of what generation reads of a layout does. Two hashes
    /// of the same values, one of them salted, are written side by side.
    /// </summary>
    public static string Fingerprint(SettlementLayout layout)
    {
        // Buildings are sorted but not deduplicated. Two identical buildings therefore fingerprint
        // differently from one.
        var buildings = (layout.Buildings ?? new List<SettlementLayoutBuilding>())
            .Where(x => x != null)
            .Select(x => (Structure: x.Structure ?? "", x.X, x.Z, x.Rotation))
            .OrderBy(x => x.Structure, StringComparer.Ordinal)
            .ThenBy(x => x.X)
            .ThenBy(x => x.Z)
            .ThenBy(x => x.Rotation)
            .ToList();

        // Each string becomes one word through Exact, which hashes its length along with its
        // characters. A null name and an empty name give the same word.
        var words = new List<int>(64 + buildings.Count * 4) { Exact(layout.Id), Exact(layout.Kind), buildings.Count };
        foreach (var (structure, x, z, rotation) in buildings)
        {
            words.Add(Exact(structure));
            words.Add(x);
            words.Add(z);
            words.Add(rotation);
        }

        foreach (var cells in new[]
                 {
                     layout.Roads, layout.Cliffs, layout.Gates, layout.Walls, layout.WallGates, layout.Plots,
                 })
        {
            var cs = (cells ?? new List<SettlementLayoutCell>())
                .Where(c => c != null)
                .Select(c => (c.Z, c.X))
                .Distinct()
                .Order()
                .ToList();
            // The count is written ahead of each cell list so that list boundaries cannot shift.
            // Without it, a cell moved from the end of Roads to the start of Cliffs would give the
            // same words. Distinct means a repeated cell does not change the fingerprint, and the
            // sort means stored order does not either.
            words.Add(cs.Count);
            foreach (var (z, x) in cs)
            {
                words.Add(x);
                words.Add(z);
            }
        }

        words.Add(layout.WallsRuined ? 1 : 0);
        // The 1 or 0 marker keeps "no station" apart from a station whose coordinates happen to
        // follow in the next words.
        if (layout.BalloonStation is { } launch)
        {
            words.Add(1);
            words.Add(launch.X);
            words.Add(launch.Z);
        }
        else
        {
            words.Add(0);
        }

        var values = words.ToArray();
        // The result is always 16 hex digits, two 8-digit hashes. That fits well inside MaxName,
        // so a fingerprint this method makes always passes Problem.
        return $"{StableHash.Of(values):x8}{StableHash.Of("village-edit-fingerprint", values):x8}";
    }

    private static int Exact(string text)
    {
        if (text == null) text = "";
        var values = new int[text.Length + 1];
        values[0] = text.Length;
        for (var i = 0; i < text.Length; i++) values[i + 1] = text[i];
        return StableHash.Of(values);
    }

    /// <summary>False when this edit belongs to another base: to a name it does
    /// not carry, or to an arrangement of that name it does not remember.</summary>
    public bool Matches(SettlementLayout baseLayout) =>
        baseLayout != null
        && string.Equals(BaseId, baseLayout.Id, StringComparison.Ordinal)
        && string.Equals(BaseFingerprint, Fingerprint(baseLayout), StringComparison.Ordinal);

    /// <summary>
    /// Why the record cannot be kept, or null. The same checks a read ends in.
    /// It does not decide that the moves fit the settlement: what was erased
    /// may be gone already, and what was raised may need ground the village
    /// no longer has.
    /// </summary>
    public string? Problem()
    {
        if (BaseId == null || BaseId.Length > MaxName) return "THE BASE ID IS TOO LONG";
        if (BaseFingerprint == null || BaseFingerprint.Length > MaxName) return "THE FINGERPRINT IS TOO LONG";
        if (!Spellable(BaseId) || !Spellable(BaseFingerprint)) return "THE BASE ID CANNOT BE WRITTEN";
        if (Revision < 0) return "THE REVISION IS NEGATIVE";
        if (Removed == null || Added == null) return "A LIST IS MISSING";
        if (Removed.Count > MaxBuildings || Added.Count > MaxBuildings) return "TOO MANY BUILDINGS";
        foreach (var b in Removed.Concat(Added))
        {
            // A null building also fails this pattern, so the checks below can dereference b.
            if (b?.Structure is not ({ Length: > 0 } and { Length: <= MaxName }))
                return "A BUILDING HAS NO NAME OR A LONG ONE";
            if (!Spellable(b.Structure)) return "A BUILDING'S NAME CANNOT BE WRITTEN";
            if (b.Rotation is < 0 or > 3) return "A BUILDING IS TURNED BEYOND A QUARTER TURN";
            if (Math.Abs((long)b.X) > MaxCoordinate || Math.Abs((long)b.Z) > MaxCoordinate)
                return "A BUILDING STANDS BEYOND THE REACH";
        }

        if (Roads is { } roads)
        {
            if (roads.Count > MaxRoadRuns) return "TOO MANY ROAD RUNS";
            // The total is a long so that adding up to MaxRoadRuns lengths cannot overflow before
            // it is compared.
            long cells = 0;
            foreach (var run in roads)
            {
                if (!Walkable(run)) return "A ROAD RUN IS EMPTY OR BEYOND THE REACH";
                cells += run.Length;
            }

            if (cells > MaxRoadCells) return "TOO MUCH ROAD";
        }

        if (Balloon is { } launch && (Math.Abs((long)launch.X) > MaxCoordinate || Math.Abs((long)launch.Z) > MaxCoordinate))
            return "THE BALLOON STANDS BEYOND THE REACH";
        // This check runs last, so it only sees records that already pass every other limit.
        if (EstimateBytes() > MaxJsonBytes) return "THE RECORD WOULD BE TOO BIG";
        return null;
    }

    private static bool Spellable(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            // A surrogate pair is a valid character and is skipped as one. Any surrogate left on
            // its own cannot be encoded as UTF-8, so the name is refused.
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                i++;
                continue;
            }

            if (char.IsSurrogate(text[i])) return false;
        }

        return true;
    }

    /// <summary>
    /// What the text runs to, without making it: a fixed allowance, the names
    /// with a plain ASCII character counted at one byte and any other at six,
    /// a fixed allowance per building and per road run.
    /// </summary>
    public int EstimateBytes()
    {
        // MaxBuildings doubles as the fixed allowance for the record's keys and numbers. The 20
        // per building and 16 per run cover the brackets and numbers of each entry.
        var total = MaxBuildings + TextBytes(BaseId) + TextBytes(BaseFingerprint);
        foreach (var b in (Removed ?? new List<SettlementLayoutBuilding>())
                 .Concat(Added ?? new List<SettlementLayoutBuilding>()))
        {
            total += TextBytes(b?.Structure) + 20;
        }

        if (Roads is { } walkable) total += walkable.Count * 16;
        return total;
    }

    private static int TextBytes(string? text)
    {
        var total = 0;
        foreach (var c in text ?? "")
        {
            total += c is >= ' ' and <= '~' and not ('"' or '&' or '\'' or '+' or '<' or '>' or '\\' or '`')
                ? 1
                : 6;
        }

        return total;
    }

    /// <summary>
    /// True when the whole text fits one wire chunk. Only a record whose
    /// estimate is over the chunk is encoded for the answer.
    /// </summary>
    public bool FitsOneChunk()
    {
        // When the estimate is within the chunk, the check takes it at its word and encodes
        // nothing. Only a larger estimate pays for a real encoding and byte count.
        if (EstimateBytes() <= WireChunkBytes) return true;
        return System.Text.Encoding.UTF8.GetByteCount(ToJson()) <= WireChunkBytes;
    }

    /// <summary>
    /// The record as text, in writer order and the encoder's escaping, so what
    /// is authored and what crosses a wire are the same bytes.
    /// </summary>
    public string ToJson()
    {
        // The estimate is only a starting capacity. The buffer grows if the text turns out longer.
        var output = new System.Buffers.ArrayBufferWriter<byte>(EstimateBytes());
        using (var writer = new Utf8JsonWriter(output, default(JsonWriterOptions)))
        {
            writer.WriteStartObject();
            writer.WriteNumber("v", Version);
            writer.WriteNumber("x", SiteX);
            writer.WriteNumber("z", SiteZ);
            // Null names are written as empty strings, so the writer never has to write a null for
            // these fields.
            writer.WriteString("base", BaseId ?? "");
            writer.WriteString("fp", BaseFingerprint ?? "");
            writer.WriteNumber("rev", Revision);
            WriteBuildings(writer, "rm", Removed);
            WriteBuildings(writer, "add", Added);
            if (Roads is { } roads)
            {
                writer.WriteStartArray("roads");
                foreach (var run in roads)
                {
                    writer.WriteStartArray();
                    writer.WriteNumberValue(run.Z);
                    writer.WriteNumberValue(run.X0);
                    writer.WriteNumberValue(run.Length);
                    writer.WriteEndArray();
                }

                writer.WriteEndArray();
            }

            if (Balloon is { } launch)
            {
                writer.WriteStartArray("balloon");
                writer.WriteNumberValue(launch.X);
                writer.WriteNumberValue(launch.Z);
                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }

        return System.Text.Encoding.UTF8.GetString(output.WrittenSpan);
    }

    private static void WriteBuildings(Utf8JsonWriter writer, string name, List<SettlementLayoutBuilding>? buildings)
    {
        writer.WriteStartArray(name);
        foreach (var b in buildings ?? new List<SettlementLayoutBuilding>())
        {
            // Null entries are left out of the text, which matches how Copy and Apply skip them.
            if (b == null) continue;
            writer.WriteStartArray();
            writer.WriteStringValue(b.Structure ?? "");
            writer.WriteNumberValue(b.X);
            writer.WriteNumberValue(b.Z);
            writer.WriteNumberValue(b.Rotation);
            writer.WriteEndArray();
        }

        writer.WriteEndArray();
    }

    public static VillageEdit? FromJson(string json) => TryParse(json, out var edit, out _) ? edit : null;

    /// <summary>
    /// Read a record, refusing rather than clamping: what comes back is what
    /// the text says, or a reason it was refused.
    /// </summary>
    public static bool TryParse(string? json, out VillageEdit? edit, out string refusal)
    {
        edit = null;
        refusal = "";
        if (string.IsNullOrWhiteSpace(json)) { refusal = "NO TEXT"; return false; }
        // The character count is checked first because it costs nothing. The UTF-8 count can be up
        // to three times larger, so it is still needed.
        if (json.Length > MaxJsonBytes || System.Text.Encoding.UTF8.GetByteCount(json) > MaxJsonBytes)
        {
            refusal = "THE RECORD IS TOO BIG";
            return false;
        }

        try
        {
            // A valid record nests at most three deep: object, list, entry. Depth 8 leaves room to
            // spare and still stops deeply nested junk.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            return TryRead(document.RootElement, out edit, out refusal);
        }
        catch (Exception ex)
        {
            edit = null;
            // Any failure is turned into a refusal, so a caller never sees an exception from this
            // method.
            refusal = ex is JsonException ? "NOT JSON" : "THE TEXT CANNOT BE READ";
            return false;
        }
    }

    /// <summary>
    /// One record, whether it came as a whole file or as an element of a
    /// ledger: a listing keeps its reason to itself and continues.
    /// </summary>
    internal static bool TryRead(JsonElement root, out VillageEdit? edit, out string refusal)
    {
        try
        {
            return ReadCore(root, out edit, out refusal);
        }
        catch (Exception)
        {
            edit = null;
            refusal = "THE RECORD CANNOT BE READ";
            return false;
        }
    }

    private static bool ReadCore(JsonElement root, out VillageEdit? edit, out string refusal)
    {
        edit = null;
        refusal = "";
        if (root.ValueKind != JsonValueKind.Object) { refusal = "NOT A RECORD"; return false; }
        var result = new VillageEdit();
        var version = false;
        var siteX = false;
        var siteZ = false;
        // Unknown properties are ignored. If a name appears twice, the last value wins. If "rm" or
        // "add" is missing, the list stays empty.
        foreach (var property in root.EnumerateObject())
        {
            var value = property.Value;
            switch (property.Name)
            {
                case "v":
                    if (!Whole(value, out var v) || v != Version) { refusal = "ANOTHER VERSION"; return false; }
                    version = true;
                    break;
                case "x":
                    if (!Whole(value, out var x)) { refusal = "THE SITE IS NOT A NUMBER"; return false; }
                    result.SiteX = x;
                    siteX = true;
                    break;
                case "z":
                    if (!Whole(value, out var z)) { refusal = "THE SITE IS NOT A NUMBER"; return false; }
                    result.SiteZ = z;
                    siteZ = true;
                    break;
                case "base":
                    if (value.ValueKind != JsonValueKind.String || value.GetString() is not { } id)
                    {
                        refusal = "THE BASE ID IS NOT TEXT";
                        return false;
                    }

                    result.BaseId = id;
                    break;
                case "fp":
                    if (value.ValueKind != JsonValueKind.String || value.GetString() is not { } fp)
                    {
                        refusal = "THE FINGERPRINT IS NOT TEXT";
                        return false;
                    }

                    result.BaseFingerprint = fp;
                    break;
                case "rev":
                    if (!Whole(value, out var revision)) { refusal = "THE REVISION IS NOT A NUMBER"; return false; }
                    result.Revision = revision;
                    break;
                case "rm":
                    if (!ReadBuildings(value, out var removed))
                    {
                        refusal = "A REMOVED BUILDING IS NOT ONE";
                        return false;
                    }

                    result.Removed = removed;
                    break;
                case "add":
                    if (!ReadBuildings(value, out var added))
                    {
                        refusal = "AN ADDED BUILDING IS NOT ONE";
                        return false;
                    }

                    result.Added = added;
                    break;
                case "roads":
                    if (!ReadRuns(value, out var runs))
                    {
                        refusal = "A ROAD RUN IS NOT ONE";
                        return false;
                    }

                    result.Roads = runs;
                    break;
                case "balloon":
                    if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 2
                                                              || !Whole(value[0], out var bx) || !Whole(value[1], out var bz))
                    {
                        refusal = "THE BALLOON IS NOT A CELL";
                        return false;
                    }

                    result.Balloon = new SettlementLayoutCell { X = bx, Z = bz };
                    break;
            }
        }

        // Version and site are required, but base, fingerprint and revision may be absent. Missing
        // ones keep their defaults, empty text and zero, and Problem then judges them.
        if (!version || !siteX || !siteZ) { refusal = "THE RECORD IS INCOMPLETE"; return false; }
        // The checks a writer uses are run here as well, so a record that is read back obeys the
        // same limits.
        if (result.Problem() is { } problem) { refusal = problem; return false; }
        edit = result;
        return true;
    }

    private static bool Whole(JsonElement value, out int number)
    {
        number = 0;
        // TryGetInt32 rejects fractions and values outside the int range, so 1.5 and 1e12 both
        // fail.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out number);
    }

    private static bool ReadBuildings(JsonElement list, out List<SettlementLayoutBuilding> buildings)
    {
        buildings = new List<SettlementLayoutBuilding>();
        // The length is checked before enumerating, so an oversized list is refused without
        // building any of it.
        if (list.ValueKind != JsonValueKind.Array || list.GetArrayLength() > MaxBuildings) return false;
        foreach (var element in list.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() != 4
                || element[0].ValueKind != JsonValueKind.String
                || !Whole(element[1], out var x)
                || !Whole(element[2], out var z)
                || !Whole(element[3], out var rotation))
            {
                return false;
            }

            // Rotation and coordinates are stored as read here. Their ranges are enforced later,
            // by Problem.
            buildings.Add(new SettlementLayoutBuilding
            {
                Structure = element[0].GetString() ?? "",
                X = x,
                Z = z,
                Rotation = rotation,
            });
        }

        return true;
    }

    private static bool ReadRuns(JsonElement list, out List<RoadRun> runs)
    {
        runs = new List<RoadRun>();
        if (list.ValueKind != JsonValueKind.Array || list.GetArrayLength() > MaxRoadRuns) return false;
        foreach (var element in list.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() != 3
                || !Whole(element[0], out var z) || !Whole(element[1], out var x0) || !Whole(element[2], out var length))
                return false;
            runs.Add(new RoadRun(z, x0, length));
        }

        return true;
    }
}

public sealed class VillageEditConverter : JsonConverter<VillageEdit>
{
    public override VillageEdit Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        // A refused record deserializes as null instead of throwing, and the reason is discarded.
        return VillageEdit.TryRead(document.RootElement, out var edit, out _) ? edit! : null!;
    }

    public override void Write(Utf8JsonWriter writer, VillageEdit value, JsonSerializerOptions options) =>
        writer.WriteRawValue(value.ToJson(), true);
}
