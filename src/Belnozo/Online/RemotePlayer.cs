using System.Collections.Generic;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Online;

/// <summary>
/// Another person's character, as far as this game is concerned.
/// </summary>
public sealed class RemotePlayer
{
    /// <summary>
    /// Fixed when first added and the dictionary key in RemotePlayers, so it never changes.
    /// </summary>
    public int NetId { get; init; }
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public MobBlueprint Look { get; set; }
    public int Version { get; set; }
    public CharacterState State { get; set; }
    /// <summary>
    /// Read from State, so it moves only when State is replaced.
    /// </summary>
    public Vector3 Feet => State.Position;
    public List<ItemDefinition> Gear { get; set; } = new List<ItemDefinition>();
    public bool Visible { get; set; }
    /// <summary>
    /// The vehicle this player is sitting in right now.
    /// </summary>
    public int RidingVehicle { get; set; }
    /// <summary>
    /// True while this person is speaking.
    /// </summary>
    public bool Speaking { get; set; }
    /// <summary>
    /// What this person is working at right now, or null for nothing.
    /// </summary>
    public JobTrade? Working { get; set; }
}

public sealed class RemotePlayers
{
    private readonly Dictionary<int, RemotePlayer> _byId = new Dictionary<int, RemotePlayer>();

    public IReadOnlyCollection<RemotePlayer> All => _byId.Values;
    public int Count => _byId.Count;

    /// <summary>
    /// Returns null for an unknown id rather than throwing.
    /// </summary>
    public RemotePlayer Get(int netId) => _byId.GetValueOrDefault(netId);
    /// <summary>
    /// Repeated calls for the same id return the same instance; a new player starts with only NetId
    /// set.
    /// </summary>
    public RemotePlayer GetOrAdd(int netId)
    {
        if (_byId.TryGetValue(netId, out RemotePlayer p)) return p;
        p = new RemotePlayer() { NetId = netId };
        _byId[netId] = p;
        return p;
    }

    /// <summary>
    /// False when the id was not present.
    /// </summary>
    public bool Remove(int netId) => _byId.Remove(netId);
    public void Clear() => _byId.Clear();
}

public sealed record OnlineSignIn(string Host, int UdpPort, string Token, string Name);
