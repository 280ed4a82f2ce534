using LiteNetLib.Utils;

namespace Belnozo.Online;

// <summary>
// The chest, POI and settler messages between client and server.
// </summary>
public struct OpenChest
{
    /// <summary>The chest's site.</summary>
    public string Site;
    /// <summary>The clicked switch's index at that site.</summary>
    public int Index;

    /// <summary>
    /// Index is clamped into the ushort range before the cast, so a negative index goes out as 0
    /// and not as a wrapped value.
    /// </summary>
    public readonly void Write(NetDataWriter w) { w.Put((byte)PoiMsg.OpenChest); w.Put(Site ?? ""); w.Put((ushort)Math.Clamp(Index, 0, 65535)); }
    /// <summary>
    /// The site is read with a 120-character cap; a longer site written by the other side is not
    /// read back whole.
    /// </summary>
    public static OpenChest Read(NetDataReader r) => new() { Site = r.GetString(120), Index = r.GetUShort() };
}

/// <summary>
/// The answer to one opening: the site and switch it was for, what the server decided, and up to 16 lines to show.
/// </summary>
public struct ChestResult
{
    public string Site;
    public int Index;
    public ChestOutcome Outcome;
    public string[] Lines;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)PoiMsg.ChestResult);
        w.Put(Site ?? "");
        w.Put((ushort)Math.Clamp(Index, 0, 65535));
        w.Put((byte)Outcome);
        string[] lines = Lines ?? [];
        // At most 16 lines are written and the count fits a byte; the reader caps at 16 as well,
        // so both sides agree.
        int count = Math.Min(lines.Length, 16);
        w.Put((byte)count);
        for (int i = 0; i < count; i++) w.Put(lines[i] ?? "");
    }
    public static ChestResult Read(NetDataReader r)
    {
        ChestResult result = new() { Site = r.GetString(120), Index = r.GetUShort(), Outcome = (ChestOutcome)r.GetByte() };
        int count = Math.Min((int)r.GetByte(), 16);
        result.Lines = new string[count];
        // Each line is read with the 120-character cap; Write does not trim lines, so longer ones
        // rely on the reader's limit.
        for (int i = 0; i < count; i++) result.Lines[i] = r.GetString(120);
        return result;
    }
}

/// <summary>The places this player has chests at, each an id with up to 64 numbers.</summary>
public struct ChestsOpened
{
    /// <summary>Wipe the last list before taking this one.</summary>
    public bool Replace;
    public List<(string, int[])> Places;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)PoiMsg.ChestsOpened);
        w.Put(Replace);
        List<(string, int[])> places = Places ?? [];
        // Up to 4096 places are written with a ushort count, and each place carries up to 64
        // numbers with a byte count.
        int placeCount = Math.Min(places.Count, 4096); w.Put((ushort)placeCount);
        for (int i = 0; i < placeCount; i++)
        {
            // This id is written without the null fallback the other messages use.
            w.Put(places[i].Item1);
            int count = Math.Min(places[i].Item2.Length, 64); w.Put((byte)count);
            // Each number is cast to ushort without a clamp, so a value outside 0 to 65535 wraps.
            for (int k = 0; k < count; k++) w.Put((ushort)places[i].Item2[k]);
        }
    }
    public static ChestsOpened Read(NetDataReader r)
    {
        ChestsOpened msg = new() { Replace = r.GetBool(), Places = [] };
        int placeCount = Math.Min((int)r.GetUShort(), 4096); for (int i = 0; i < placeCount; i++)
        {
            // The id is read with the 120-character cap, and the array size is capped at 64 to
            // match Write.
            string id = r.GetString(120); int[] values = new int[Math.Min((int)r.GetByte(), 64)];
            for (int k = 0; k < values.Length; k++) values[k] = r.GetUShort();
            msg.Places.Add((id, values));
        }
        return msg;
    }
}

/// <summary>
/// One POI's modal text: a kind, a title and up to 16 lines.
/// </summary>
public struct PoiAnnounce
{
    public AnnounceKind Kind;
    public string Title;
    public string[] Lines;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)PoiMsg.Announce);
        w.Put((byte)Kind);
        w.Put(Title ?? "");
        string[] lines = Lines ?? [];
        int count = Math.Min(lines.Length, 16);
        w.Put((byte)count);
        for (int i = 0; i < count; i++) w.Put(lines[i] ?? "");
    }
    public static PoiAnnounce Read(NetDataReader r)
    {
        // Kind and Title are read in the order Write put them; the two must change together.
        PoiAnnounce msg = new() { Kind = (AnnounceKind)r.GetByte(), Title = r.GetString(120) };
        int count = Math.Min((int)r.GetByte(), 16);
        msg.Lines = new string[count];
        for (int i = 0; i < count; i++) msg.Lines[i] = r.GetString(120);
        return msg;
    }
}

/// <summary>
/// Changes to the POI sites a client holds. <see cref="Added"/> are sites to add and <see cref="Lost"/> are sites to release;
/// <see cref="Replace"/> wipes the held set first.
/// </summary>
public struct PoiHolds
{
    public bool Replace;
    public List<(int x, int z)> Added;
    public List<(int x, int z)> Lost;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)PoiMsg.Holds);
        w.Put(Replace);
        // Added is written before Lost, and Read takes them in that same order.
        WriteSites(w, Added);
        WriteSites(w, Lost);
    }
    private static void WriteSites(NetDataWriter w, List<(int x, int z)>? sites)
    {
        sites ??= [];
        // The count is capped at 4096, so only the first 4096 sites of a larger list are sent.
        int count = Math.Min(sites.Count, 4096);
        w.Put((ushort)count);
        for (int i = 0; i < count; i++) { w.Put(sites[i].x); w.Put(sites[i].z); }
    }
    private static List<(int, int)> ReadSites(NetDataReader r)
    {
        int count = Math.Min((int)r.GetUShort(), 4096);
        List<(int, int)> sites = new(count);
        for (int i = 0; i < count; i++) sites.Add((r.GetInt(), r.GetInt()));
        return sites;
    }
    public static PoiHolds Read(NetDataReader r) => new()
    {
        Replace = r.GetBool(),
        Added = ReadSites(r),
        Lost = ReadSites(r),
    };
}

/// <summary>Gives a settler, by id, to a square of the target with this net id.</summary>
public struct GiveSettler
{
    public int NetId;
    /// <summary>
    /// Written as a signed short; GetShort on the reader keeps the same width.
    /// </summary>
    public short Square;
    public string Id;

    /// <summary>
    /// The order is NetId, Square, Id, and Read must follow it field for field.
    /// </summary>
    public readonly void Write(NetDataWriter w) { w.Put((byte)PoiMsg.GiveSettler); w.Put(NetId); w.Put(Square); w.Put(Id ?? ""); }
    public static GiveSettler Read(NetDataReader r) => new() { NetId = r.GetInt(), Square = r.GetShort(), Id = r.GetString(120) };
}

/// <summary>Takes back the settler in one slot of the target with this net id.</summary>
public struct TakeBackSettler
{
    public int NetId;
    public byte Slot;

    public readonly void Write(NetDataWriter w) { w.Put((byte)PoiMsg.TakeBackSettler); w.Put(NetId); w.Put(Slot); }
    public static TakeBackSettler Read(NetDataReader r) => new() { NetId = r.GetInt(), Slot = r.GetByte() };
}

/// <summary>The answer to a settler give or take-back.</summary>
public struct SettlerResult
{
    public SettlerOutcome Outcome;
    public bool TakeBack;

    public readonly void Write(NetDataWriter w) { w.Put((byte)PoiMsg.SettlerResult); w.Put((byte)Outcome); w.Put(TakeBack); }
    public static SettlerResult Read(NetDataReader r) => new() { Outcome = (SettlerOutcome)r.GetByte(), TakeBack = r.GetBool() };
}
