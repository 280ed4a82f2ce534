using System.Numerics;
using System.Runtime.CompilerServices;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>A shot still in the air and everything it carries.</summary>
public sealed class Projectile
{
    public required ProjectileKind Kind;
    public Vector3 Position;
    public Vector3 Velocity;
    /// <summary>
    /// Defaults to one, so a shot given no size keeps its normal scale.
    /// </summary>
    public float Size = 1f;
    public float Gravity;
    public float Age;
    public float MaxAge;
    public float Damage;
    public float KnockbackBlocks;
    public Mob? Shooter;
    public Player? Owner;
    /// <summary>
    /// Marks a shot that is only shown.
    /// </summary>
    public bool Cosmetic;

        /// <summary>Fired against the players.</summary>
        public bool Hostile;

        /// <summary>The item it is, if any.</summary>
        public ItemDefinition? Item;

        public BlockType Block;
        public Vector3[]? Lumps;
        public float Tumble;

        /// <summary>The shooter's tier.</summary>
        public int Tier;

        /// <summary>
        /// These feed the splash, stun and poison it brings, and the puddle it leaves where it
        /// lands.
        /// </summary>
        public float SplashMetres;
        public float StunSeconds;
        public float PoisonSeconds;
        public float PuddleSeconds;
        public float PuddleMetres;
        public bool PuddleSlows;
}
