using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.World.Homesteads
{
    /// <summary>
    /// One square on the homestead land plan, in grid terms: the square of edge
    /// <c>span</c> centred on its lattice point (<see cref="SquareGeometry"/>).
    /// Value type with value equality — two squares meaning the same place compare equal.
    /// </summary>
    public readonly record struct Lattice(short I, short J);

    /// <summary>
    /// One compacted run of cells inside the layout grid: row <see cref="Z"/>,
    /// columns <see cref="X0"/> (inclusive) through <see cref="X0"/> +
    /// <see cref="Len"/> (exclusive).
    /// </summary>
    public readonly record struct CellRun(int Z, int X0, int Len);

    /// <summary>A single grid cell of the layout (see <see cref="CellRun"/>).</summary>
    public readonly record struct Cell(int X, int Z);

    /// <summary>Where a homestead's desk sits, and its rotation.</summary>
    public sealed class DeskSpot
    {
        public int X { get; set; }
        public int Z { get; set; }
        public int Rotation { get; set; }
        public DeskSpot Copy() => new() { X = X, Z = Z, Rotation = Rotation };
    }

    /// <summary>Where the balloon station stands, and its rotation.</summary>
    public sealed class BalloonStation
    {
        public int X { get; set; }
        public int Z { get; set; }
        public int Rotation { get; set; }
        public BalloonStation Copy() => new() { X = X, Z = Z, Rotation = Rotation };
    }

    /// <summary>One building on the homestead's land, by plan id anchored at a grid cell.</summary>
    public sealed class PlacedBuilding
    {
        public string Plan { get; set; } = "";
        public int X { get; set; }
        public int Z { get; set; }
        public byte Rotation { get; set; }
        public bool Suspended { get; set; }

        public PlacedBuilding Copy() =>
            new() { Plan = Plan, X = X, Z = Z, Rotation = Rotation, Suspended = Suspended };
    }

    /// <summary>One prop placed on the homestead's land, by asset anchored at a grid cell.</summary>
    public sealed class PlacedProp
    {
        public string Asset { get; set; } = "";
        public int X { get; set; }
        public int Z { get; set; }
        public byte Rotation { get; set; }
        public bool Suspended { get; set; }

        /// <summary>
        /// The chest id is left out of the JSON when null, so props without a chest write no field
        /// and read back as null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ChestId { get; set; }

        public PlacedProp Copy() =>
            new() { Asset = Asset, X = X, Z = Z, Rotation = Rotation, Suspended = Suspended, ChestId = ChestId };
    }

    /// <summary>
    /// The geometry a homestead is: its buildings and props plus the free-form
    /// infrastructure (roads, plots, walls, tree clearance), each a plain list.
    /// </summary>
    public sealed class HomesteadPlan
    {
        public List<PlacedBuilding> Buildings { get; set; } = [];

        public List<PlacedProp> Props { get; set; } = [];

        /// <summary>Road runs.</summary>
        public List<CellRun> Roads { get; set; } = [];

        /// <summary>Plot fields.</summary>
        public List<CellRun> Plots { get; set; } = [];

        /// <summary>Village walls.</summary>
        public List<CellRun> Walls { get; set; } = [];

        /// <summary>Ground cleared of trees.</summary>
        public List<CellRun> TreeClear { get; set; } = [];

        public List<CellRun> SuspendedWalls { get; set; } = [];

        public List<Cell> WallGates { get; set; } = [];

        /// <summary>
        /// Null lists become empty and null building or prop entries are dropped, so the copy never
        /// holds nulls; the run and cell lists are copied element by element, since their items are
        /// value types.
        /// </summary>
        public HomesteadPlan Copy() => new()
        {
            Buildings = (Buildings ?? []).Where(b => b != null).Select(b => b.Copy()).ToList(),
            Props = (Props ?? []).Where(p => p != null).Select(p => p.Copy()).ToList(),
            Roads = [.. Roads ?? []],
            Plots = [.. Plots ?? []],
            Walls = [.. Walls ?? []],
            TreeClear = [.. TreeClear ?? []],
            SuspendedWalls = [.. SuspendedWalls ?? []],
            WallGates = [.. WallGates ?? []],
        };
    }

    /// <summary>Where a layout stood against the world — the audit's snapshot of prints and counts.</summary>
    public sealed class WorldStamp
    {
        public int RingPrint { get; set; }
        public int LayoutPrint { get; set; }
        public int Network { get; set; }
        public int PoiPrint { get; set; }
        public int Audit { get; set; }

        public WorldStamp Copy() => new()
        {
            RingPrint = RingPrint, LayoutPrint = LayoutPrint, Network = Network, PoiPrint = PoiPrint, Audit = Audit,
        };
    }

    /// <summary>What a homestead owes its owner: deeds, stone and asset names.</summary>
    public sealed class HomesteadOwed
    {
        public int Deeds { get; set; }
        public int Stone { get; set; }

        public List<string> Assets { get; set; } = [];

        /// <summary>No owed thing in any kind.</summary>
        [JsonIgnore]
        public bool IsEmpty => Deeds <= 0 && Stone <= 0 && (Assets?.Count ?? 0) == 0;

        /// <summary>
        /// Null asset names are dropped, so a copy can be shorter than the source list.
        /// </summary>
        public HomesteadOwed Copy() => new()
        {
            Deeds = Deeds, Stone = Stone,
            Assets = (Assets ?? []).Where(a => a != null).ToList(),
        };
    }

    /// <summary>One remembered village layout, packed, with its name and owner.</summary>
    public sealed class SavedPlan
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public long Owner { get; set; }
        public string Packed { get; set; } = "";

        public SavedPlan Copy() => new() { Id = Id, Name = Name, Owner = Owner, Packed = Packed };
    }

    /// <summary>
    /// One persisted homestead: the owner's own settlement, its founding corner, land
    /// squares, desk, station, audit stamp and plan. Round-trips through compact JSON.
    /// </summary>
    public sealed class HomesteadRecord
    {
        public const int MaxName = 24;
        public const int MaxId = 40;
        private const string NameSuffix = "'S HOMESTEAD";

        /// <summary>
        /// The shared save options are copied, not changed, so only this record's output is written
        /// unindented.
        /// </summary>
        private static readonly JsonSerializerOptions Compact = new(SaveSystem.JsonOptions)
        {
            WriteIndented = false,
        };

        public string Id { get; set; } = "";
        public long Owner { get; set; }
        public string OwnerName { get; set; } = "";
        public string Name { get; set; } = "";
        public int FounderX { get; set; }
        public int FounderZ { get; set; }
        public List<Lattice> Squares { get; set; } = [];
        public DeskSpot Desk { get; set; } = new();

        /// <summary>The balloon station's position, <see cref="BalloonStation"/>. Null until stood.</summary>
        public BalloonStation? Station { get; set; }

        public int Revision { get; set; }
        public long FoundedUtc { get; set; }
        public bool Review { get; set; }
        public WorldStamp Stamp { get; set; } = new();

        /// <summary>The homestead's buildings, props, roads, plots and walls, <see cref="HomesteadPlan"/>.</summary>
        public HomesteadPlan Plan { get; set; } = new();

        /// <summary>
        /// Derived from Id and kept out of the JSON; it changes whenever Id changes.
        /// </summary>
        [JsonIgnore]
        public string LayerKey => "homestead:" + Id;

        /// <summary>
        /// Deep copy: nested objects are copied, and null children are replaced with fresh
        /// defaults, except Station, which stays null when unset.
        /// </summary>
        public HomesteadRecord Copy() => new()
        {
            Id = Id,
            Owner = Owner,
            OwnerName = OwnerName,
            Name = Name,
            FounderX = FounderX,
            FounderZ = FounderZ,
            Squares = [.. Squares ?? []],
            Desk = Desk?.Copy() ?? new DeskSpot(),
            Revision = Revision,
            FoundedUtc = FoundedUtc,
            Stamp = Stamp?.Copy() ?? new WorldStamp(),
            Review = Review,
            Station = Station?.Copy(),
            Plan = Plan?.Copy() ?? new HomesteadPlan(),
        };

        /// <summary>
        /// A stable id per owner, founding corner and founding time, well under
        /// <see cref="MaxId"/>. Built from a stable hash, since HashCode.Combine is
        /// salted per process.
        /// </summary>
        public static string IdFor(long owner, int founderX, int founderZ, long foundedUtc)
        {
            unchecked
            {
                // Owner and founding time are split into low and high 32-bit halves so every bit
                // of each long feeds the hash; the unchecked block lets the uint casts wrap
                // instead of throwing.
                uint first = (uint)StableHash.Of(Lo(owner), Hi(owner), founderX, founderZ, Lo(foundedUtc), Hi(foundedUtc));
                // A second hash over the same inputs in a different order, plus an extra salt
                // constant, so the two parts of the id vary independently rather than repeating
                // the first hash.
                uint second = (uint)StableHash.Of(founderZ, founderX, Hi(foundedUtc), Lo(foundedUtc), Hi(owner), Lo(owner), 0x4853);
                // The id is "hs_" + 8 hex digits + 4 hex digits, 15 characters in all, well inside
                // MaxId; only the top 16 bits of the second hash are kept.
                return "hs_" + first.ToString("x8") + (second >> 16).ToString("x4");
            }
        }

        private static int Lo(long value) => (int)(value & 0xFFFFFFFFL);
        /// <summary>
        /// Arithmetic shift, so a negative value yields a negative high half; Lo keeps the low 32
        /// bits as they stand.
        /// </summary>
        private static int Hi(long value) => (int)(value >> 32);

        public static string DefaultName(string ownerName)
        {
            string clean = (ownerName ?? "").Trim().ToUpperInvariant();
            // A null or blank owner name falls back to a fixed name rather than producing "'S
            // HOMESTEAD".
            if (clean.Length == 0) return "MY HOMESTEAD";
            // Room left for the owner part is 24 − 12 = 12 characters, so the whole name never
            // exceeds MaxName.
            int room = MaxName - NameSuffix.Length;
            // A cut name is trimmed at its end so no space is left before the suffix; for example
            // "ALEXANDRA THE GREAT" becomes "ALEXANDRA TH'S HOMESTEAD", and "BOB" becomes "BOB'S
            // HOMESTEAD".
            return (clean.Length > room ? clean[..room].TrimEnd() : clean) + NameSuffix;
        }

        /// <summary>
        /// The world rect of the square at lattice point <paramref name="at"/> — edge
        /// <c>span</c>, centred on the point (<see cref="SquareGeometry"/>).
        /// </summary>
        public RectI SquareRect(Lattice at, int span) =>
            SquareGeometry.LatticeRect(FounderX, FounderZ, at, span);

        /// <summary>Every square's rect.</summary>
        public List<RectI> SquareRects(int span) =>
            [.. Squares.Select(at => SquareRect(at, span))];

        /// <summary>
        /// True when any square covers the point; with no squares it is always false. Overlapping
        /// squares are tested in list order and stop at the first hit.
        /// </summary>
        public bool Contains(int x, int z, int span)
        {
            foreach (Lattice at in Squares)
                if (SquareRect(at, span).Contains(x, z)) return true;
            return false;
        }

        public string ToJson() => JsonSerializer.Serialize(this, Compact);

        public static HomesteadRecord? FromJson(string json)
        {
            // Malformed JSON gives null instead of an exception; other exceptions still propagate,
            // and a literal "null" document also yields null.
            try { return JsonSerializer.Deserialize<HomesteadRecord>(json, Compact); }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Equality is by serialized form, so it covers every persisted field, while JsonIgnore'd
        /// members such as LayerKey play no part; it compares ordinally, so property order and
        /// formatting must stay the same on both sides.
        /// </summary>
        public bool SameAs(HomesteadRecord other) =>
            string.Equals(ToJson(), other.ToJson(), StringComparison.Ordinal);
    }

    /// <summary>Road advice: the dead ends and bends found, and whether the network is too big.</summary>
    public sealed record RoadAdvice(
        IReadOnlyList<(int X, int Z)> DeadEnds,
        IReadOnlyList<(int X, int Z)> Bends,
        bool TooBig)
    {
        public static RoadAdvice None { get; } = new([], [], false);
        /// <summary>
        /// Total advice items; TooBig is not counted.
        /// </summary>
        public int Count => DeadEnds.Count + Bends.Count;
    }
}
