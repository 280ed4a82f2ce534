using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;

namespace Belnozo.Online;

/// <summary>
/// The gravestones this client can see, and the drops worth picking up.
///
/// Pure: feed it messages, read its state. No graphics, sockets, or clocks — the
/// renderer draws from <see cref="Props"/>, <see cref="InReach"/> and
/// <see cref="Marks"/> ask where you can stand.
/// </summary>
public sealed class RemoteGraves
{
    private readonly Dictionary<uint, GraveEntry> _graves = new();

    public IReadOnlyCollection<GraveEntry> All => _graves.Values;
    public int Count => _graves.Count;
    public int NewsHeard { get; private set; }

    public bool Contains(uint id) => _graves.ContainsKey(id);
    public bool TryGet(uint id, out GraveEntry entry) => _graves.TryGetValue(id, out entry);

    // ── network ──────────────────────────────────────────────────────────────────

    public void Receive(Msg msg, LiteNetLib.Utils.NetDataReader r)
    {
        // Other message kinds are ignored without touching the reader.
        if (msg is not Msg.GraveNews) return;
        Apply(GraveNews.Read(r));
    }

    /// <summary>The boundary on its own — the tests call this.</summary>
    public void Apply(in GraveNews news)
    {
        // Counts every news item, including removals of unknown ids and resets.
        NewsHeard++;

        switch (news.Kind)
        {
            case GraveNewsKind.Add:
                foreach (GraveEntry e in news.Added)
                    _graves[e.Id] = e;        // a duplicate just refreshes the place
                break;

            case GraveNewsKind.Remove:
                // Removing an id that is not held does nothing.
                foreach (uint id in news.Removed) _graves.Remove(id);
                break;

            case GraveNewsKind.Reset:
                // Reset empties the set without adding anything; any adds must arrive as separate
                // news.
                _graves.Clear();
                break;
        }
    }

    public void Clear() => _graves.Clear();

    // ── what the renderer reads ──────────────────────────────────────────────────

    /// <summary>Every grave worth drawing near <paramref name="near"/>.</summary>
    public IEnumerable<(string AssetId, Vector3 Position, bool Open, int Rotation)> Props(Vector3 near, float radius)
    {
        foreach (GraveEntry g in _graves.Values)
        {
            if (g.MapOnly) continue;
            // Distance is measured on X and Z only, so height never hides a grave; comparing
            // squares avoids a square root.
            float dx = g.At.X - near.X, dz = g.At.Z - near.Z;
            if (dx * dx + dz * dz > radius * radius) continue;

            // Every grave is drawn with the same mesh and no hue; only position and turn vary.
            yield return ("gravestone_large", g.At, false, g.Turn);
        }
    }

    /// <summary>The nearest pickup this client can use, or <c>null</c>.</summary>
    public GraveEntry? InReach(Vector3 feet)
    {
        GraveEntry? best = null;
        float bestDist = float.MaxValue;

        foreach (GraveEntry g in _graves.Values)
        {
            // Only this client's own graves can be picked up, and map-only entries never can.
            if (!g.Mine || g.MapOnly) continue;
            if (!GraveRules.Within(g.At, feet)) continue;

            float dx = g.At.X - feet.X, dz = g.At.Z - feet.Z;
            // Among graves within reach, the smallest squared horizontal distance wins; ties keep
            // the first met.
            float d = dx * dx + dz * dz;
            if (d < bestDist) { bestDist = d; best = g; }
        }

        return best;
    }

    /// <summary>Column centres of this client's own graves, for the map's death markers.</summary>
    public List<(int X, int Z)> Marks() =>
        _graves.Values.Where(g => g.Mine)
                      .Select(g => ((int)g.At.X, (int)g.At.Z))
                      .ToList();
}
