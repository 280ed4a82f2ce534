/*
 * Defines the progress channel's wire format for full achievement state, single unlocks and
 * patch-note reward claims. Each struct's Write puts its ProgressMsg id byte and then its fields,
 * and each static Read starts after that id, so a dispatcher reads the byte, checks Handles or
 * ForClient, then calls the matching Read. A list goes out as a one-byte count clamped to its Max
 * bound, followed by that many entries, and null lists or strings are written as empty. Read
 * clamps the count by the same bound and reads each string with a length limit.
 */
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>The achievements and patch-notes payloads, on Msg ids `80-89`.</summary>
public static class ProgressMsg
{
    public const Msg State = (Msg)80;
    public const Msg Unlocked = (Msg)81;
    public const Msg NotesPending = (Msg)82;
    public const Msg NotesClaim = (Msg)83;
    public const Msg NotesPaid = (Msg)84;

    /// <summary>
    /// First and Last set the range Handles claims, so ids 85 to 89 belong to this channel although
    /// only 80 to 84 are declared.
    /// </summary>
    public const byte First = 80;
    public const byte Last = 89;

    /// <summary>Bounds on the counts and string lengths a packet may carry.</summary>
    public const int MaxEarned = 128;
    /// <summary>
    /// Each list count is written as a single byte, so every count bound here has to stay at or
    /// below 255.
    /// </summary>
    public const int MaxCounts = 8;
    /// <summary>The bosses felled, by full boss name.</summary>
    public const int MaxBosses = 128;
    public const int MaxVersions = 32;
    public const int MaxLines = 12;
    /// <summary>
    /// These string bounds are only passed as read limits to GetString; Write puts strings at
    /// whatever length they have.
    /// </summary>
    public const int MaxId = 64;
    public const int MaxKey = 128;
    public const int MaxVersion = 32;
    public const int MaxLine = 120;

    public static bool Handles(Msg msg)
    {
        byte op = (byte)msg;
        // Example: 85 returns true although no message uses it, and 90 returns false.
        return op is >= First and <= Last;
    }

    public static bool ForClient(Msg msg)
        => msg is State or Unlocked or NotesPending or NotesPaid;
}

/// <summary>S->C: the whole progress block. Earned = cleared achievement ids; Counts = the ones that
/// carry a tally; Bosses = felled boss names.</summary>
public struct AchievementState
{
    public List<string> Earned;
    public List<(string Id, int Count)> Counts;
    public List<string> Bosses;

    public readonly void Write(NetDataWriter w)
    {
        var e = Earned ?? [];
        var c = Counts ?? [];
        var b = Bosses ?? [];
        w.Put((byte)ProgressMsg.State);
        // With 300 earned ids this writes a count of 128, and the loop's second condition stops
        // after the first 128 ids so the entries match the count.
        w.Put((byte)Math.Min(e.Count, ProgressMsg.MaxEarned));
        for (int i = 0; i < e.Count && i < ProgressMsg.MaxEarned; i++)
            w.Put(e[i] ?? "");
        w.Put((byte)Math.Min(c.Count, ProgressMsg.MaxCounts));
        for (int i = 0; i < c.Count && i < ProgressMsg.MaxCounts; i++)
        {
            w.Put(c[i].Id ?? "");
            w.Put(c[i].Count);
        }
        w.Put((byte)Math.Min(b.Count, ProgressMsg.MaxBosses));
        for (int i = 0; i < b.Count && i < ProgressMsg.MaxBosses; i++)
            w.Put(b[i] ?? "");
    }

    public static AchievementState Read(NetDataReader r)
    {
        // The three sections must be read in the order Write emits them: earned ids, then ids each
        // followed by an int tally, then boss names.
        int n = Math.Min((int)r.GetByte(), ProgressMsg.MaxEarned);
        var earned = new List<string>(n);
        for (int i = 0; i < n; i++) earned.Add(r.GetString(ProgressMsg.MaxId));
        int k = Math.Min((int)r.GetByte(), ProgressMsg.MaxCounts);
        var counts = new List<(string, int)>(k);
        for (int i = 0; i < k; i++) counts.Add((r.GetString(ProgressMsg.MaxId), r.GetInt()));
        int m = Math.Min((int)r.GetByte(), ProgressMsg.MaxBosses);
        var bosses = new List<string>(m);
        // Boss names use the larger MaxKey limit, not MaxId.
        for (int i = 0; i < m; i++) bosses.Add(r.GetString(ProgressMsg.MaxKey));
        return new AchievementState { Earned = earned, Counts = counts, Bosses = bosses };
    }

    public readonly Dictionary<string, int> CountsByName()
        => (Counts ?? []).GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.Last().Count);
}

/// <summary>S->C: one achievement earned, with the rewards it paid.</summary>
public struct AchievementUnlocked
{
    public string Id;
    public int Experience, Points, Coins;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)ProgressMsg.Unlocked);
        w.Put(Id ?? "");
        w.Put(Experience);
        w.Put(Points);
        w.Put(Coins);
    }

    /// <summary>
    /// Fields come back in write order: the id, then experience, points and coins as ints.
    /// </summary>
    public static AchievementUnlocked Read(NetDataReader r) => new()
    {
        Id = r.GetString(ProgressMsg.MaxId),
        Experience = r.GetInt(),
        Points = r.GetInt(),
        Coins = r.GetInt(),
    };
}

/// <summary>S->C: the patch-note versions whose reward the caller hasn't claimed.</summary>
public struct NotesPending
{
    public List<string> Versions;

    public readonly void Write(NetDataWriter w)
    {
        var v = Versions ?? [];
        w.Put((byte)ProgressMsg.NotesPending);
        w.Put((byte)Math.Min(v.Count, ProgressMsg.MaxVersions));
        for (int i = 0; i < v.Count && i < ProgressMsg.MaxVersions; i++)
            w.Put(v[i] ?? "");
    }

    public static NotesPending Read(NetDataReader r)
    {
        int n = Math.Min((int)r.GetByte(), ProgressMsg.MaxVersions);
        var v = new List<string>(n);
        for (int i = 0; i < n; i++) v.Add(r.GetString(ProgressMsg.MaxVersion));
        return new NotesPending { Versions = v };
    }
}

/// <summary>C->S: take the reward for this version.</summary>
public struct NotesClaim
{
    public string Version;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)ProgressMsg.NotesClaim);
        w.Put(Version ?? "");
    }

    public static NotesClaim Read(NetDataReader r) => new() { Version = r.GetString(ProgressMsg.MaxVersion) };
}

/// <summary>S->C: the reward, paid, with the notes' lines for that version.</summary>
public struct NotesPaid
{
    public string Version;
    public List<string> Lines;

    public readonly void Write(NetDataWriter w)
    {
        var l = Lines ?? [];
        w.Put((byte)ProgressMsg.NotesPaid);
        w.Put(Version ?? "");
        // The version is written before the line count, so Read takes the version string first.
        w.Put((byte)Math.Min(l.Count, ProgressMsg.MaxLines));
        for (int i = 0; i < l.Count && i < ProgressMsg.MaxLines; i++)
            w.Put(l[i] ?? "");
    }

    public static NotesPaid Read(NetDataReader r)
    {
        string version = r.GetString(ProgressMsg.MaxVersion);
        int n = Math.Min((int)r.GetByte(), ProgressMsg.MaxLines);
        var lines = new List<string>(n);
        // At most MaxLines lines are read, each with MaxLine as its limit.
        for (int i = 0; i < n; i++) lines.Add(r.GetString(ProgressMsg.MaxLine));
        return new NotesPaid { Version = version, Lines = lines };
    }
}
