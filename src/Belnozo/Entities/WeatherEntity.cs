using System;
using System.Numerics;
using Belnozo.Entities.Plugin;
using Belnozo.Physics;
using Belnozo.Weather;

namespace Belnozo.Entities
{
    /// <summary>
    /// ONE weather instance per session (authority §5a) — global, never a region.
    /// EntityPresence (§7a) builds it at session start; it ticks first among the
    /// entities each frame so downstream consumers read fresh state. A created
    /// presence-level entity is not removable, so when Config:Weather is off the
    /// conductor stays constructed (certificate cost only — no RNG, no events)
    /// and every query short-circuits on <see cref="WeatherConductor.Enabled"/>.
    /// </summary>
    public sealed class WeatherEntity : IEntity
    {
        public ushort TypeId => WeatherTypes.TypeId;
        public string Name => WeatherTypes.Name;
        public BehaviorFlags Flags => BehaviorFlags.RunsServer;
        /// <summary>FIRST: the ambient tree ticks before AmbientAudioEntity — the order-proof.</summary>
        public int TickOrder => -1;

        public Vector3 Position { get; set; }
        public FacingData Facing { get; set; }
        public PlayerKinematics Kinematics { get; set; }
        public EntityLifecycleState Lifecycle { get; set; } = EntityLifecycleState.Alive;
        public uint CreatedTick { get; set; }
        public Guid CreatedByPlayerId { get; set; }

        /// <summary>The one weather state — the sole ReadsWorldState consumer.</summary>
        public WeatherConductor Conductor { get; }
        /// <summary>Production presentation consumer (the only LoadDisc caller).</summary>
        public WeatherUploadDriver Driver { get; }
        /// <summary>§7a <c>weatherEnabled</c> — skip-when-false, the presence tab mirror.</summary>
        public bool Enabled { get; set; }

        /// <summary>§7a. Role resolution + seed fork for the global conductor.</summary>
        public bool TryInitialize(EntityCreationContext context)
        {
            // XOR with a fixed tag forks the weather RNG stream from the session seed, so weather
            // draws never share a sequence with other consumers of the same seed; unchecked keeps
            // the mix well defined under any build setting.
            ulong seed = unchecked(context.SessionSeed ^ WeatherTypes.SeedForkTag);
            Conductor.Initialize(seed, WeatherTypes.TypeId,
                context.RoleResolver.IsRoleAssigned(WeatherTypes.ClimateControllerRole));
            Driver.Initialize(context.Role, Conductor);
            return true;
        }

        /// <summary>§7a. Server conduct first, then client presentation.</summary>
        public void Tick()
        {
            // A destroying entity or a disabled conductor skips all work, so a switched-off
            // conductor draws no RNG and raises no events.
            if (Lifecycle != EntityLifecycleState.Destroying && Conductor.Enabled)
            {
                // Server conduct runs only when a network clock is present and before client
                // presentation, so the client reads this tick's state.
                if (Conductor.Network.HasValue) Conductor.ServerTick(Conductor.Network.Value.CurrentTick);
                if (Driver.Role.IsClient) Driver.ClientTick();
            }
        }

        public void Destroy()
        {
            Lifecycle = EntityLifecycleState.Destroyed;
            // Only a client initialized presentation resources, so only a client disposes the
            // driver.
            if (Driver.Role.IsClient) Driver.Dispose();
        }

        /// <summary>
        /// Resync is a no-op here; weather state is neither captured nor restored.
        /// </summary>
        public void PrepareResync(IEntityResyncContext context) { }
        public void ApplyResync(IEntityResyncContext context) { }
    }
}
