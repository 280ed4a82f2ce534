/*
 * Defines the wire shapes for homes, town standings, the job board and the podium, each written
 * and read with LiteNetLib's NetDataWriter and NetDataReader. Top-level messages write their code
 * byte first, and their Read starts after it. So the dispatcher reads the code, which
 * TownMsg.Handles can test against 210..219, before calling the matching Read. Nested rows such as
 * FurnitureLine, HomeRecord, JobRef and JobLine carry no code and are written inline by their
 * parent in a fixed field order. Lists are capped by the TownMsg limits on write and read, and the
 * Of and To methods convert between wire rows and the saved or builder types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Entities;
using Belnozo.Items;
using LiteNetLib.Utils;
using NetVector = System.Numerics.Vector3;

namespace Belnozo.Online;

/// <summary>The codes this door adds: ten, from 210 to 219.</summary>
public static class TownMsg
{
    public const Msg HomeRequest = (Msg)210;
    public const Msg HomeView = (Msg)211;
    public const Msg Request = (Msg)212;
    public const Msg State = (Msg)213;
    public const Msg Board = (Msg)214;
    public const Msg Podium = (Msg)215;
    public const Msg Result = (Msg)216;
    public const Msg JobRequest = (Msg)217;
    public const Msg JobAnswer = (Msg)218;
    public const Msg JobTables = (Msg)219;

    /// <summary>
    /// Inclusive bounds for Handles, matching the lowest and highest code above.
    /// </summary>
    public const byte First = 210, Last = 219;

    /// <summary>
    /// Maximum string length passed to GetString when reading names, asset ids and village text;
    /// writers send the strings as given.
    /// </summary>
    public const int MaxText = 96;
    /// <summary>
    /// List caps applied on both write and read: furniture, homes, towns and travel-leg counts
    /// travel as a ushort, and job counts as a byte.
    /// </summary>
    public const int MaxFurniture = 400;
    public const int MaxHomes = 128;
    public const int MaxJobs = 64;
    public const int MaxCells = 64 * 64;
    public const int MaxTop = 5;
    public const int MaxTowns = 256;
    public const int MaxTables = 64;
    public const int MaxHouseName = 24;

    /// <summary>
    /// True for any code byte from 210 through 219 inclusive, so 215 passes and 220 does not.
    /// </summary>
    public static bool Handles(Msg msg)
    { byte b = (byte)msg; return b >= First && b <= Last; }
}

/// <summary>
/// A piece of a home's inside — an asset id and where it sits. One struct,
/// three readings — the builder's item, the saved deed's record, the wire's line.
/// </summary>
public struct FurnitureLine
{
    public string Asset;
    public short X, Z;
    public byte Rotation;
    public bool Upper;

    public readonly void Write(NetDataWriter w)
    { w.Put(Asset ?? ""); w.Put(X); w.Put(Z); w.Put(Rotation); w.Put(Upper); }

    /// <summary>
    /// Asset is read with the MaxText limit, and X and Z come back as shorts, so values outside
    /// short range never reach this struct.
    /// </summary>
    public static FurnitureLine Read(NetDataReader r) => new()
    { Asset = r.GetString(TownMsg.MaxText), X = r.GetShort(), Z = r.GetShort(), Rotation = r.GetByte(), Upper = r.GetBool() };

    /// <summary>
    /// Coordinates are clamped into short range rather than wrapped, so X = 40000 becomes 32767.
    /// Rotation keeps only its low two bits, so 5 becomes 1 and -1 becomes 3.
    /// </summary>
    public static FurnitureLine Of(SavedFurniture f) => new()
    { Asset = f.Asset, X = (short)Math.Clamp(f.X, short.MinValue, short.MaxValue), Z = (short)Math.Clamp(f.Z, short.MinValue, short.MaxValue), Rotation = (byte)(f.Rotation & 3), Upper = f.Upper };

    /// <summary>
    /// Same clamping and rotation mask as the saved-deed overload, applied to a builder item.
    /// </summary>
    public static FurnitureLine Of(BuildingFurnitureItem f) => new()
    { Asset = f.AssetId, X = (short)Math.Clamp(f.X, short.MinValue, short.MaxValue), Z = (short)Math.Clamp(f.Z, short.MinValue, short.MaxValue), Rotation = (byte)(f.Rotation & 3), Upper = f.Upper };

    /// <summary>
    /// A null asset becomes an empty string, and rotation is masked again to 0..3 because a wire
    /// value can be any byte.
    /// </summary>
    public readonly BuildingFurnitureItem ToItem() =>
        new() { AssetId = Asset ?? "", X = X, Z = Z, Rotation = Rotation & 3, Upper = Upper };

    public readonly SavedFurniture ToSaved() =>
        new() { Asset = Asset ?? "", X = X, Z = Z, Rotation = Rotation & 3, Upper = Upper };

    /// <summary>
    /// Shared by HomeRequest and HomeRecord so both carry furniture identically: a ushort count,
    /// then each line.
    /// </summary>
    internal static void WriteList(NetDataWriter w, List<FurnitureLine> lines)
    {
        // A null list writes a zero count, and longer lists are truncated to the first
        // MaxFurniture entries.
        lines ??= new List<FurnitureLine>();
        int count = Math.Min(lines.Count, TownMsg.MaxFurniture);
        w.Put((ushort)count);
        for (int i = 0; i < count; i++) lines[i].Write(w);
    }

    internal static List<FurnitureLine> ReadList(NetDataReader r)
    {
        // The list is allocated with the capped count, so the pre-size never exceeds 400 whatever
        // count the sender claims.
        int count = Math.Min((int)r.GetUShort(), TownMsg.MaxFurniture);
        var lines = new List<FurnitureLine>(count);
        for (int i = 0; i < count; i++) lines.Add(Read(r));
        return lines;
    }
}

/// <summary>What the borderer asks of the town hall.</summary>
public struct HomeRequest
{
    public uint Seq;
    public HomeAsk Kind;
    public int X, Z;
    public string Name;
    public List<FurnitureLine> Furniture;

    /// <summary>
    /// Lets new HomeRequest() start with an empty name and furniture list instead of nulls; a
    /// default(HomeRequest) still has nulls, which Write tolerates.
    /// </summary>
    public HomeRequest()
    {
        Seq = 0; Kind = default; X = 0; Z = 0;
        Name = ""; Furniture = new List<FurnitureLine>();
    }

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.HomeRequest);
        w.Put(Seq);
        w.Put((byte)Kind);
        w.Put(X); w.Put(Z);
        w.Put(Name ?? ""); FurnitureLine.WriteList(w, Furniture);
    }

    /// <summary>
    /// The object initializer fills every field from the reader in Write's order, replacing the
    /// constructor's defaults.
    /// </summary>
    public static HomeRequest Read(NetDataReader r) => new()
    {
        Seq = r.GetUInt(), Kind = (HomeAsk)r.GetByte(), X = r.GetInt(), Z = r.GetInt(),
        Name = r.GetString(TownMsg.MaxText), Furniture = FurnitureLine.ReadList(r),
    };
}

/// <summary>
/// One deed on the wire. The map pin is the full record, and the save
/// file's door and this one cannot disagree about what a deed is.
/// </summary>
public struct HomeRecord
{
    public int X, Z;
    public string Home;
    public int Rotation, GroundY, Paid;
    public string Name;
    public bool Respawn;
    public int SpawnX, SpawnY, SpawnZ;
    public string Owner;
    public bool Mine;
    /// The host's count for this claim — a borrower compares and re-sends.
    public int Version;
    public List<FurnitureLine> Furniture;
    public int DoorsOpen;

    /// <summary>
    /// Seeds every string with empty text and Furniture with an empty list, so a fresh record
    /// writes without null handling.
    /// </summary>
    public HomeRecord()
    {
        X = 0; Z = 0; Rotation = 0; GroundY = 0; Paid = 0;
        Respawn = false; SpawnX = 0; SpawnY = 0; SpawnZ = 0;
        Mine = false; Version = 0; DoorsOpen = 0;
        Home = ""; Name = ""; Owner = "";
        Furniture = new List<FurnitureLine>();
    }

    /// <summary>
    /// Writes no code byte; a record is written inside a parent message, as HomeView does. Read
    /// must follow this exact field order, with Furniture before DoorsOpen.
    /// </summary>
    public readonly void Write(NetDataWriter w)
    {
        w.Put(X); w.Put(Z); w.Put(Home ?? ""); w.Put(Rotation); w.Put(GroundY); w.Put(Paid);
        w.Put(Name ?? ""); w.Put(Respawn); w.Put(SpawnX); w.Put(SpawnY); w.Put(SpawnZ);
        // Version sits between Mine and the furniture list, and inserting a field anywhere here
        // shifts every later read.
        w.Put(Owner ?? ""); w.Put(Mine); w.Put(Version);
        FurnitureLine.WriteList(w, Furniture);
        w.Put(DoorsOpen);
    }

    /// <summary>
    /// Reads strings with the MaxText limit and the furniture list with its 400 cap, in Write's
    /// order.
    /// </summary>
    public static HomeRecord Read(NetDataReader r) => new()
    {
        X = r.GetInt(), Z = r.GetInt(), Home = r.GetString(TownMsg.MaxText),
        Rotation = r.GetInt(), GroundY = r.GetInt(), Paid = r.GetInt(),
        Name = r.GetString(TownMsg.MaxText), Respawn = r.GetBool(),
        SpawnX = r.GetInt(), SpawnY = r.GetInt(), SpawnZ = r.GetInt(),
        Owner = r.GetString(TownMsg.MaxText), Mine = r.GetBool(), Version = r.GetInt(),
        Furniture = FurnitureLine.ReadList(r), DoorsOpen = r.GetInt(),
    };

    /// <summary>
    /// deed.Furniture is enumerated directly, so the deed must hold a list; each piece passes
    /// through FurnitureLine.Of and is clamped.
    /// </summary>
    public static HomeRecord Of(SavedHome deed, string owner, bool mine, int version) => new()
    {
        X = deed.X, Z = deed.Z, Home = deed.Home, Rotation = deed.Rotation, GroundY = deed.GroundY, Paid = deed.Paid,
        Name = deed.Name, Respawn = deed.Respawn, SpawnX = deed.SpawnX, SpawnY = deed.SpawnY, SpawnZ = deed.SpawnZ,
        Owner = owner, Mine = mine, Version = version,
        Furniture = deed.Furniture.Select(FurnitureLine.Of).ToList(),
        DoorsOpen = deed.DoorsOpen,
    };

    /// <summary>
    /// Owner, Mine and Version are not copied into the deed, and null strings or a null furniture
    /// list become empty values.
    /// </summary>
    public readonly SavedHome ToDeed() => new()
    {
        X = X, Z = Z, Home = Home ?? "", Rotation = Rotation, GroundY = GroundY, Paid = Paid,
        Name = Name ?? "", Respawn = Respawn, SpawnX = SpawnX, SpawnY = SpawnY, SpawnZ = SpawnZ,
        Furniture = (Furniture ?? new List<FurnitureLine>()).Select(f => f.ToSaved()).ToList(),
        DoorsOpen = DoorsOpen,
    };
}

/// <summary>The homelist, whole each time.</summary>
public struct HomeView
{
    public HomeViewKind Kind;
    public List<HomeRecord> Homes;
    /// The host's reading of the cells the cache holds that it does not —
    /// a snapshot says what IS, and only deletions say what is GONE.
    public List<(int X, int Z)> Removed;

    /// <summary>
    /// Needed because Read uses an object initializer on new HomeView: this constructor runs first,
    /// so Homes and Removed exist before Read adds to them.
    /// </summary>
    public HomeView()
    {
        Kind = HomeViewKind.Mine;
        Homes = new List<HomeRecord>();
        Removed = new List<(int X, int Z)>();
    }

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.HomeView);
        w.Put((byte)Kind);
        // Null lists go out as zero counts, and both the homes and the removed cells are capped at
        // MaxHomes, each cell sent as two ints.
        var homes = Homes ?? new List<HomeRecord>();
        int count = Math.Min(homes.Count, TownMsg.MaxHomes);
        w.Put((ushort)count);
        for (int i = 0; i < count; i++) homes[i].Write(w);
        var removed = Removed ?? new List<(int, int)>();
        int gone = Math.Min(removed.Count, TownMsg.MaxHomes);
        w.Put((ushort)gone);
        for (int i = 0; i < gone; i++) { w.Put(removed[i].X); w.Put(removed[i].Z); }
    }

    public static HomeView Read(NetDataReader r)
    {
        // Kind is read first, mirroring Write, and then the homes and the removed cells follow,
        // each behind its own ushort count.
        var view = new HomeView { Kind = (HomeViewKind)r.GetByte() };
        int count = Math.Min((int)r.GetUShort(), TownMsg.MaxHomes);
        for (int i = 0; i < count; i++) view.Homes.Add(HomeRecord.Read(r));
        int gone = Math.Min((int)r.GetUShort(), TownMsg.MaxHomes);
        for (int i = 0; i < gone; i++) view.Removed.Add((r.GetInt(), r.GetInt()));
        return view;
    }
}

/// <summary>The town job board, on the wire: the one job shape
/// read from either side, not a parallel struct.</summary>
public struct JobRef
{
    public int VillageX, VillageZ;
    public string Need;
    public int PlaceX, PlaceZ;
    public string OfferedBy;

    /// <summary>
    /// Gives TownRequest a blank job with empty strings rather than nulls.
    /// </summary>
    public JobRef()
    {
        VillageX = 0; VillageZ = 0; PlaceX = 0; PlaceZ = 0;
        Need = ""; OfferedBy = "";
    }

    /// <summary>
    /// Writes no code byte; the block sits inside TownRequest after X and Z.
    /// </summary>
    public readonly void Write(NetDataWriter w)
    {
        w.Put(VillageX); w.Put(VillageZ); w.Put(Need ?? "");
        w.Put(PlaceX); w.Put(PlaceZ); w.Put(OfferedBy ?? "");
    }

    public static JobRef Read(NetDataReader r) => new()
    {
        VillageX = r.GetInt(), VillageZ = r.GetInt(), Need = r.GetString(TownMsg.MaxText),
        PlaceX = r.GetInt(), PlaceZ = r.GetInt(), OfferedBy = r.GetString(TownMsg.MaxText),
    };

    /// <summary>
    /// Copies the identity fields plus OfferedBy. Is ignores OfferedBy and compares Need without
    /// regard to case, so "Wolves" matches "wolves".
    /// </summary>
    public static JobRef Of(SavedTownJob job) =>
        new() { VillageX = job.VillageX, VillageZ = job.VillageZ, Need = job.Need, PlaceX = job.PlaceX, PlaceZ = job.PlaceZ, OfferedBy = job.OfferedBy };

    /// Which job this names, here — matched on village, need and place only.
    public readonly bool Is(SavedTownJob job) =>
        job.VillageX == VillageX && job.VillageZ == VillageZ
        && string.Equals(job.Need, Need, StringComparison.OrdinalIgnoreCase)
        && job.PlaceX == PlaceX && job.PlaceZ == PlaceZ;
}

/// <summary>
/// What a town tab asks of the host — one shape for the client's ask
/// and the server's read.
/// </summary>
public struct TownRequest
{
    public uint Seq;
    public TownAsk Kind;
    public int X, Z;
    public JobRef Job;
    public MerchantRef Person;

    /// <summary>
    /// Job and Person are written for every request regardless of Kind, so both are initialized
    /// here.
    /// </summary>
    public TownRequest()
    {
        Seq = 0; Kind = default; X = 0; Z = 0;
        Job = new JobRef(); Person = new MerchantRef();
    }

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.TownRequest);
        w.Put(Seq);
        w.Put((byte)Kind);
        w.Put(X); w.Put(Z);
        // The nested blocks go inline with no length prefix, so the Write and Read of JobRef and
        // MerchantRef must stay symmetric or every later field misaligns.
        Job.Write(w);
        Person.Write(w);
    }

    public static TownRequest Read(NetDataReader r) => new()
    {
        Seq = r.GetUInt(), Kind = (TownAsk)r.GetByte(), X = r.GetInt(), Z = r.GetInt(),
        Job = JobRef.Read(r), Person = MerchantRef.Read(r),
    };
}

/// <summary>One job, as the ledger and the roadside pin both read it —
/// one struct for both readers.</summary>
public struct JobLine
{
    /// The need's id — one match at both ends.
    public string Need;
    public TownNeedKind Kind;
    public int VillageX, VillageZ;
    public string Village, OfferedBy, Target, Title, TargetName, PlaceName;
    public int Amount, Progress, RewardCoins, RewardReputation;
    public int PlaceX, PlaceZ;

    /// <summary>
    /// Kind defaults to Cull and every string to empty.
    /// </summary>
    public JobLine()
    {
        Kind = TownNeedKind.Cull;
        VillageX = 0; VillageZ = 0;
        Amount = 0; Progress = 0; RewardCoins = 0; RewardReputation = 0;
        PlaceX = 0; PlaceZ = 0;
        Need = Village = OfferedBy = Target = Title = TargetName = PlaceName = "";
    }

    public readonly void Write(NetDataWriter w)
    {
        w.Put(Need ?? ""); w.Put((byte)Kind); w.Put(VillageX); w.Put(VillageZ);
        w.Put(Village ?? ""); w.Put(OfferedBy ?? ""); w.Put(Target ?? ""); w.Put(Title ?? "");
        w.Put(TargetName ?? ""); w.Put(PlaceName ?? "");
        w.Put(Amount); w.Put(Progress); w.Put(RewardCoins); w.Put(RewardReputation);
        w.Put(PlaceX); w.Put(PlaceZ);
    }

    public static JobLine Read(NetDataReader r) => new()
    {
        Need = r.GetString(TownMsg.MaxText), Kind = (TownNeedKind)r.GetByte(),
        VillageX = r.GetInt(), VillageZ = r.GetInt(),
        Village = r.GetString(TownMsg.MaxText), OfferedBy = r.GetString(TownMsg.MaxText),
        Target = r.GetString(TownMsg.MaxText), Title = r.GetString(TownMsg.MaxText),
        TargetName = r.GetString(TownMsg.MaxText), PlaceName = r.GetString(TownMsg.MaxText),
        Amount = r.GetInt(), Progress = r.GetInt(), RewardCoins = r.GetInt(), RewardReputation = r.GetInt(),
        PlaceX = r.GetInt(), PlaceZ = r.GetInt(),
    };

    /// <summary>
    /// Copies the saved job field for field, with Amount as stored; only ToJob applies the floor of
    /// 1.
    /// </summary>
    public static JobLine Of(SavedTownJob j) => new()
    {
        Need = j.Need, Kind = j.Kind, VillageX = j.VillageX, VillageZ = j.VillageZ,
        Village = j.Village, OfferedBy = j.OfferedBy, Target = j.Target, Title = j.Title,
        TargetName = j.TargetName, PlaceName = j.PlaceName, Amount = j.Amount, Progress = j.Progress,
        RewardCoins = j.RewardCoins, RewardReputation = j.RewardReputation, PlaceX = j.PlaceX, PlaceZ = j.PlaceZ,
    };

    /// <summary>
    /// Amount is raised to at least 1, so 0 or -3 becomes 1, while Progress and the rewards pass
    /// through as sent.
    /// </summary>
    public readonly SavedTownJob ToJob() => new()
    {
        Need = Need ?? "", Kind = Kind, VillageX = VillageX, VillageZ = VillageZ,
        Village = Village ?? "", OfferedBy = OfferedBy ?? "", Target = Target ?? "", Title = Title ?? "",
        TargetName = TargetName ?? "", PlaceName = PlaceName ?? "", Amount = Math.Max(1, Amount),
        Progress = Progress, RewardCoins = RewardCoins, RewardReputation = RewardReputation,
        PlaceX = PlaceX, PlaceZ = PlaceZ,
    };

    internal static void WriteList(NetDataWriter w, List<JobLine> lines)
    {
        lines ??= new List<JobLine>();
        // The count travels as one byte, capped at MaxJobs (64), and a null list writes zero.
        int count = Math.Min(lines.Count, TownMsg.MaxJobs);
        w.Put((byte)count);
        for (int i = 0; i < count; i++) lines[i].Write(w);
    }

    internal static List<JobLine> ReadList(NetDataReader r)
    {
        // The reader caps at 64 too, so it never builds more lines than the writer could have
        // sent.
        int count = Math.Min((int)r.GetByte(), TownMsg.MaxJobs);
        var lines = new List<JobLine>(count);
        for (int i = 0; i < count; i++) lines.Add(Read(r));
        return lines;
    }
}

/// <summary><see cref="TownState"/>'s per-town row.</summary>
public struct TownStanding
{
    public int X, Z;
    public string Village;
    public int Reputation;
    public bool Visited, Mayor;

    /// <summary>
    /// Row order is X, Z, Village, Reputation, Visited, Mayor, with no code byte; TownState writes
    /// each row behind its count.
    /// </summary>
    public readonly void Write(NetDataWriter w)
    { w.Put(X); w.Put(Z); w.Put(Village ?? ""); w.Put(Reputation); w.Put(Visited); w.Put(Mayor); }

    public static TownStanding Read(NetDataReader r) => new()
    {
        X = r.GetInt(), Z = r.GetInt(), Village = r.GetString(TownMsg.MaxText),
        Reputation = r.GetInt(), Visited = r.GetBool(), Mayor = r.GetBool(),
    };
}

/// <summary>A leg the travel ledger set.</summary>
public struct TravelStop
{
    public int X, Z;
    public string Name;

    /// <summary>
    /// Writes no code byte; TownState writes each leg behind its own ushort count.
    /// </summary>
    public readonly void Write(NetDataWriter w) { w.Put(X); w.Put(Z); w.Put(Name ?? ""); }

    public static TravelStop Read(NetDataReader r) => new()
    { X = r.GetInt(), Z = r.GetInt(), Name = r.GetString(TownMsg.MaxText) };
}

/// <summary>The receipts and the ledger — everything the Home tab quotes, whole each time.</summary>
public struct TownState
{
    public List<TownStanding> Towns;
    public List<JobLine> Ledger;
    public List<TravelStop> Travel;

    /// <summary>
    /// Read relies on this constructor for non-null Towns and Travel lists before adding rows,
    /// while Ledger is replaced by ReadList's result.
    /// </summary>
    public TownState()
    {
        Towns = new List<TownStanding>();
        Ledger = new List<JobLine>();
        Travel = new List<TravelStop>();
    }

    public readonly void Write(NetDataWriter w)
    {
        // Wire order after the code: the ushort town count and rows, then the job ledger with its
        // byte count, then the ushort travel count and legs.
        w.Put((byte)Msg.TownState);
        var list = Towns ?? new List<TownStanding>();
        int count = Math.Min(list.Count, TownMsg.MaxTowns);
        w.Put((ushort)count);
        for (int i = 0; i < count; i++) list[i].Write(w);
        JobLine.WriteList(w, Ledger);
        var legs = Travel ?? new List<TravelStop>();
        // Travel legs share the MaxTowns cap of 256.
        int hops = Math.Min(legs.Count, TownMsg.MaxTowns);
        w.Put((ushort)hops);
        for (int i = 0; i < hops; i++) legs[i].Write(w);
    }

    public static TownState Read(NetDataReader r)
    {
        var state = new TownState();
        // Town and travel rows are added to the constructor's lists, and each section reads as
        // many rows as its prefix says, up to the cap.
        int count = Math.Min((int)r.GetUShort(), TownMsg.MaxTowns);
        for (int i = 0; i < count; i++) state.Towns.Add(TownStanding.Read(r));
        state.Ledger = JobLine.ReadList(r);
        int hops = Math.Min((int)r.GetUShort(), TownMsg.MaxTowns);
        for (int i = 0; i < hops; i++) state.Travel.Add(TravelStop.Read(r));
        return state;
    }
}

/// <summary>The board, when you stand at one.</summary>
public struct BoardIs
{
    public int SiteX, SiteZ;
    public string Village, OfferedBy;
    /// The board's restock tick — a taker refreshes when it changes.
    public int Epoch;
    public float RestockIn;
    public List<JobLine> Jobs;

    /// <summary>
    /// Initializes Jobs and the strings, so a board built with new BoardIs() writes as an empty
    /// board.
    /// </summary>
    public BoardIs()
    {
        SiteX = 0; SiteZ = 0; Epoch = 0; RestockIn = 0f;
        Village = ""; OfferedBy = "";
        Jobs = new List<JobLine>();
    }

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.Board);
        w.Put(SiteX); w.Put(SiteZ);
        w.Put(Village ?? ""); w.Put(OfferedBy ?? "");
        w.Put(Epoch); w.Put(RestockIn);
        JobLine.WriteList(w, Jobs);
    }

    /// <summary>
    /// Jobs come back through JobLine.ReadList, so the 64-job cap applies to the board as well.
    /// </summary>
    public static BoardIs Read(NetDataReader r) => new()
    {
        SiteX = r.GetInt(), SiteZ = r.GetInt(), Village = r.GetString(TownMsg.MaxText), OfferedBy = r.GetString(TownMsg.MaxText),
        Epoch = r.GetInt(), RestockIn = r.GetFloat(), Jobs = JobLine.ReadList(r),
    };
}

/// <summary>The game-day's top few — a name on the list, and the number under it.</summary>
public struct PodiumRow
{
    public string Name;
    public int Overflow;
    public bool You;

    /// <summary>
    /// Carries no code byte, so an enclosing message frames each row and its count.
    /// </summary>
    public readonly void Write(NetDataWriter w) { w.Put(Name ?? ""); w.Put(Overflow); w.Put(You); }

    public static PodiumRow Read(NetDataReader r) => new()
    { Name = r.GetString(TownMsg.MaxText), Overflow = r.GetInt(), You = r.GetBool() };
}
