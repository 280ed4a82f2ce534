using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;

namespace Belnozo.Entities;

/// <summary>A thrown spear, in flight or stuck: its definition, its position, its velocity, and whether it has stopped.</summary>
public sealed class ThrownSpear
{
    /// <summary>
    /// Required, so a spear always knows which item it is.
    /// </summary>
    public required ItemDefinition Item;
    public Vector3 Position;
    public Vector3 Velocity;
    public bool Stuck;
    public float Age;
    public Player? Owner;
    public int NetId;
    /// <summary>
    /// Mirror and Mine are separate flags, so each can be set alone.
    /// </summary>
    public bool Mirror;

        public bool Mine;

        /// <summary>Which way it points.</summary>
        public Vector3 Direction = Vector3.UnitY;

        /// <summary>Its place in the order things are laid down.</summary>
        public readonly long Serial = PutDown.Issue();
}
