using System;
using System.Collections.Generic;
using Belnozo.Items;

namespace Belnozo.Online;

/// <summary>
/// One standing figure and its gear per visible remote player.
///
/// Kept apart from the GPU types it holds — the factory builds the rig and this
/// class neither knows nor cares which rig it hands back.
/// </summary>
public sealed class RemoteFigures<TRig> where TRig : class
{
    private readonly Func<RemotePlayer, TRig> _build;
    private readonly Action<TRig> _free;

    private readonly Dictionary<int, Entry> _byId = new();
    private readonly List<int> _gone = new();
    private long _tick;

    public RemoteFigures(Func<RemotePlayer, TRig> build, Action<TRig> free)
    {
        _build = build;
        _free = free;
    }

    public int Count => _byId.Count;

    /// <summary>The figure for <paramref name="player"/>, building on first sight and
    /// on a look change. Call once per visible player per frame.</summary>
    public Figure For(RemotePlayer player)
    {
        // A figure is reused only while the same RemotePlayer instance and the same Version stand
        // behind the id; a new instance under an old NetId rebuilds too.
        if (_byId.TryGetValue(player.NetId, out Entry? entry))
        {
            if (ReferenceEquals(entry.Player, player) && entry.Version == player.Version)
            {
                entry.Seen = _tick;
                return new Figure(entry.Rig, entry.Outfit);
            }

            // The old rig is freed before the new one is built, so at most one rig per NetId is
            // ever alive.
            Release(entry);      // the look changed — rebuild
        }

        // Seen is stamped with the current tick so the Sweep that follows this frame keeps the
        // figure.
        entry = new Entry(player, player.Version, _build(player), OutfitOf(player.Gear)) { Seen = _tick };
        _byId[player.NetId] = entry;
        Builds++;
        return new Figure(entry.Rig, entry.Outfit);
    }

    /// <summary>
    /// Releases every figure whose player is not in <paramref name="present"/>.
    ///
    /// Call once per frame *after* the draw loop that asked. Returns how many were
    /// released — tests use it.
    /// </summary>
    public int Sweep(IEnumerable<RemotePlayer> present)
    {
        // Advancing the tick first makes every Seen from earlier frames stale; only players marked
        // below survive.
        _tick++;

        // Mark everyone still present, so only figures whose player left are released.
        foreach (RemotePlayer player in present)
        {
            // A player object that replaced the one the figure was built from is not marked, so
            // its old rig is released even though the id is present.
            if (_byId.TryGetValue(player.NetId, out Entry? entry) && ReferenceEquals(entry.Player, player))
                entry.Seen = _tick;
        }

        // Ids are gathered first and removed afterwards because a Dictionary cannot be changed
        // while it is enumerated.
        _gone.Clear();
        foreach ((int netId, Entry entry) in _byId)
            if (entry.Seen != _tick)
                _gone.Add(netId);

        foreach (int netId in _gone)
        {
            Release(_byId[netId]);
            _byId.Remove(netId);
        }

        return _gone.Count;
    }

    public void Clear()
    {
        // Frees rises by one per entry here, so after Clear, Builds minus Frees is zero.
        foreach (Entry entry in _byId.Values) Release(entry);
        _byId.Clear();
    }

    private void Release(Entry entry)
    {
        _free(entry.Rig);
        Frees++;
    }

    // ── creations and teardowns, for the tests ───────────────────────────────────

    public int Builds { get; private set; }
    public int Frees { get; private set; }

    // ── outfit ───────────────────────────────────────────────────────────────────

    /// <summary>Pure: the outfit the given gear makes.</summary>
    public static Equipment OutfitOf(IEnumerable<ItemDefinition> gear)
    {
        // Items are equipped in the order given, so a later item in the same slot can replace an
        // earlier one.
        Equipment outfit = new();
        foreach (ItemDefinition item in gear)
            outfit.Equip(item);
        return outfit;
    }

    public readonly record struct Figure(TRig Rig, Equipment Outfit);

    private sealed class Entry
    {
        public readonly RemotePlayer Player;
        public readonly int Version;
        public readonly TRig Rig;
        public readonly Equipment Outfit;
        public long Seen;

        public Entry(RemotePlayer player, int version, TRig rig, Equipment outfit)
        {
            Player = player;
            Version = version;
            Rig = rig;
            Outfit = outfit;
        }
    }
}
