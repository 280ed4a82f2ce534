/*
 * Turns tiered ability numbers into effects on mobs and players: chains that drag and stun held
 * mobs, a charge run that strikes what it passes and may end in a stunning shockwave, and a tiered
 * rage. ChargeAsTier stores the tier row on the player and starts the run. TickPlayerCharge then
 * advances the run each frame, calling RunIntoThem while it runs and ChargeShockwave once the
 * player reports it has ended. The per-player sets ChainStunned and ChargeStruck gate the chain
 * stun and the charge strike, so each mob gets at most one per use. The file also declares small
 * holders for hooks, chain links, terrain scars, delayed rings and blade sampling.
 */
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>Mobs alive in the world: where they spawn, how they move, and their
/// shove back off the player.</summary>
public sealed partial class EntityManager
{
    /// <summary>
    /// Spawn and despawn distances are converted to voxels once, when the type initialises. Mobs
    /// spawn in a ring between the minimum and maximum, and the despawn distance lies well beyond
    /// that ring.
    /// </summary>
    private static readonly float SpawnMinRange = WorldScale.ToVoxels(32f);
    private static readonly float SpawnMaxRange = WorldScale.ToVoxels(70f);
    private static readonly float DespawnRange = WorldScale.ToVoxels(140f);
    internal static readonly float SpawnFenceMargin = WorldScale.ToVoxels(4f);

    public static readonly float PickupRange = WorldScale.ToVoxels(1.8f);
    private static readonly BlockType[] SnakeBurst = { BlockType.GridPanel, BlockType.GridPanel, BlockType.GridLine, BlockType.GridLineDim };
    private static readonly float ShoutRange = WorldScale.ToVoxels(24f);
    private static readonly float ArrowGravity = WorldScale.ToVoxels(10f);

    public static readonly float SpearGravity = WorldScale.ToVoxels(10f);
    public static readonly float SpearRetrieveRange = WorldScale.ToVoxels(2.4f);
    private static readonly float SnakeForgive = WorldScale.ToVoxels(0.15f);
    private static readonly float CalmReach = WorldScale.ToVoxels(100f);
    internal static readonly Vector3[] VenomLumps = { Vector3.Zero, new(0.12f, 0.1f, 0f), new(-0.1f, 0.06f, 0.1f) };
    private static readonly Vector3 VenomGreen = new(0.35f, 0.85f, 0.25f);
    internal static readonly Vector3 WailGreen = new(0.55f, 1f, 0.72f);

    /// <summary>
    /// Heading offsets run centre first, then alternate left and right at a growing angle.
    /// SuperLeapTurns and HomeLeapTurns below follow the same pattern.
    /// </summary>
    internal static readonly float[] GunslingerLeapTurns = { 0f, .6f, -.6f, 1.15f, -1.15f, 1.65f, -1.65f };

    internal static readonly float[] SuperLeapMetres = { 13f, 10f, 16f };
    internal static readonly float[] SuperLeapTurns = { 0f, .55f, -.55f, 1.1f, -1.1f, 1.6f, -1.6f, 2.1f, -2.1f };
    internal static readonly float[] HomeLeapMetres = { 10f, 13f, 7f, 16f };
    internal static readonly float[] HomeLeapTurns = { 0f, .35f, -.35f, .7f, -.7f };

    /// <summary>Chains numbers per player tier: reveal and pull shape in the shared
    /// animation, stun here.</summary>
    private void ChainsAsTier(in AnimCaster caster, Core.Player player, int tier)
    {
        var c = caster.Clock;
        var row = AbilityTiers.At(AbilityTiers.Chains, tier);
        // Each caster fires from its own chest and drags what it holds; the human
        // player is the fallback.
        var caught = caster.Player ?? player;
        // Seconds left in the "chain" window drive how far the pull has travelled.
        float reveal = c.SecondsLeftInWindow("chain");
        float stop = WorldScale.ToVoxels(1.5f);
        // Only true in the last 1/30 s of the window, roughly the final frame at 30 fps, so a mob
        // still being pulled gets its stun at the very end.
        bool stunTick = reveal <= 1f / 30f;
        var links = 0;
        // Loops over a snapshot, so the target set can change while the pulls and stuns run.
        foreach (Mob mob in caught.ChainTargets.ToArray())
        {
            if (mob.IsAlive && _mobs.Contains(mob))
            {
                links++;
                _chains.Add(new ChainLink(caster.Chest, mob.Position, c.Progress));
                var pull = SpecialMoves.ChainPull(caster.Feet, mob.Feet, reveal, stop);
                if (pull is { } displacement) mob.Yank(displacement);
                // The stun lands once the pull gives no displacement or on the final tick. It only
                // happens when adding the mob to ChainStunned succeeds, so a mob is stunned once
                // per cast, and puppets are never stunned.
                if (row.StunSeconds > 0f && (pull is null || stunTick) && caught.ChainStunned.Add(mob)
                    && !mob.IsPuppet && !PuppetsOnly)
                    mob.StunByAbility(row.StunSeconds);
            }
        }
        // Once no living target remains, the clock's target is cleared.
        if (links == 0) c.Target = null;
    }

    /// <summary>Charge numbers per player tier: distance and super armour, run
    /// along the given heading at the charge speed.</summary>
    private void ChargeAsTier(in AnimCaster caster, Core.Player player, int tier, Vector3 run)
    {
        var row = AbilityTiers.At(AbilityTiers.Charge, tier);
        var caught = caster.Player ?? player;
        caught.ChargeRow = row;
        caught.BeginChargeRun(run, row.Metres, ChargeRunMetresPerSecond, row.SuperArmour);
    }

    public void DazePlayer(Core.Player target, float seconds)
    {
        target.ApplyDaze(seconds);
        var tell = Cue.Daze(seconds);
        Tell(in tell, target);
    }

    /// <summary>Advance a running charge: damage in the box, end on distance /
    /// held-up / death, and a shockwave once it has ended.</summary>
    private void TickPlayerCharge(Core.Player player, float dt)
    {
        var row = player.ChargeRow;
        if (player.IsChargeRunning)
        {
            var was = player.ChargeFrom;
            var now = player.Position;
            // Distance is measured only in the horizontal plane, so rising or falling does not
            // spend charge distance.
            float moved = MathF.Sqrt((now.X - was.X) * (now.X - was.X) + (now.Z - was.Z) * (now.Z - was.Z));

            // A jump far beyond what the run could cover is a snap, not a step of
            // the charge: end the run without counting it.
            if (moved > player.ChargeVoxelsPerSecond * MathF.Max(dt, ReloadAfterRecoil) * 3f + 2f)
            {
                player.EndChargeRun(completed: false);
                // The start point is reset so the next tick does not measure from before the snap.
                player.ChargeFrom = now;
                return;
            }

            player.ChargeFrom = now;
            player.SpendChargeRun(moved);
            // The held-up count grows on each tick that covers under a quarter of the expected
            // step and resets on any normal step. Three slow ticks in a row end the run below.
            player.ChargeHeldUp = moved < player.ChargeVoxelsPerSecond * dt * 0.25f ? player.ChargeHeldUp + 1 : 0;

            if (row.DamageScale > 0f && !PuppetsOnly) RunIntoThem(player, row);

            if (player.ChargeVoxelsLeft <= 0.001f || player.ChargeHeldUp >= 3 || !player.IsAlive)
                player.EndChargeRun(player.IsAlive);
        }

        // This is checked even when no run is active, and the flag is cleared first, so the
        // shockwave fires once per ended run.
        if (player.ChargeEnded)
        {
            player.ChargeEnded = false;
            if (row.EndStunSeconds > 0f) ChargeShockwave(player, row.EndStunSeconds);
        }
    }

    /// <summary>Strike what the run drives through, once each. A Bowl row also
    /// shoves each one off to the side it stands on and stuns it.</summary>
    private void RunIntoThem(Core.Player player, AbilityTiers.ChargeTier row)
    {
        // The hit reach is half the player's width plus one metre's worth of voxels, measured to
        // the mob's box.
        float hit = Core.Player.Width * 0.5f + WorldScale.ToVoxels(1f);
        var heading = player.ChargeDirection;
        // This is the heading turned a quarter turn in the ground plane. For example, a heading of
        // (1,0,0) gives (0,0,1).
        var right = new Vector3(-heading.Z, 0f, heading.X);
        float damage = PlayerBaseDamage(player) * row.DamageScale;
        foreach (Mob mob in _mobs.ToArray())
        {
            if (!mob.IsAlive || mob.Defends || mob.Ally || mob.Spared || mob.IsPuppet) continue;
            if (DistanceToBox(player.Position, mob) > hit) continue;
            // ChargeStruck makes each mob take the blow only once per run.
            if (!player.ChargeStruck.Add(mob)) continue;
            FxSound("hit_hard", mob.Position, ChestReveal, ReloadAfterRecoil);
            PuffAt(mob.Position, 10, new Vector3(0.75f, 0.7f, 0.65f), 4f, 0.7f, 0.06f, false);
            if (!row.Bowl)
            {
                StrikeMobFromPlayer(mob, damage, heading * WorldScale.ToVoxels(3f), player);
                continue;
            }

            // The sign picks the side of the run the mob's feet are on. A mob exactly on the line
            // goes to the right.
            float sign = Vector3.Dot(mob.Feet - player.Position, right) >= 0f ? 1f : -1f;
            // The shove is 3 metres' worth along the run plus 5 sideways, away from the charger's
            // path.
            var push = heading * WorldScale.ToVoxels(3f) + right * (sign * WorldScale.ToVoxels(5f));
            StrikeMobFromPlayer(mob, damage, push, player);
            if (mob.IsAlive) mob.StunByAbility(1.2f);
        }
    }

    /// <summary>A charge ending in a shockwave: every foe in reach is stunned,
    /// dust of the ground's colour all round.</summary>
    private void ChargeShockwave(Core.Player player, float stunSeconds)
    {
        var at = player.Position;
        // The shockwave reaches a fixed 6 metres, converted to voxels.
        float reach = WorldScale.ToVoxels(6f);
        FxSound("slam_boom", at, 1f, 0.06f);
        PuffAt(at, 30, GroundColourUnder(at), 7f, 0.9f, WailCubeMetres, ring: true);
        Kick(at, ReloadAfterRecoil);
        // Sound, dust and camera kick still play when only puppets are present, but no mob is
        // stunned.
        if (PuppetsOnly) return;
        foreach (Mob mob in _mobs.ToArray())
        {
            if (!mob.IsAlive || mob.Defends || mob.Ally || mob.Spared || mob.IsPuppet) continue;
            if (DistanceToBox(at, mob) > reach) continue;
            mob.StunByAbility(stunSeconds);
        }
    }

    private void EnrageAsTier(in AnimCaster caster, Core.Player player, int tier)
    {
        var who = caster.Player ?? player;
        // The rage tier row is handed to the caster's player, or to the human player when the
        // caster has none.
        who.BeginTieredRage(AbilityTiers.At(AbilityTiers.Enrage, tier));
        FxText(who.Position + new Vector3(0f, Core.Player.Height, 0f), "ENRAGED",
            new Vector4(1f, 0.35f, 0.2f, 1f));
    }

    /// <summary>
    /// These are the charge figures carried as one immutable value.
    /// </summary>
    private readonly record struct ChargeNumbers(float Power, float Damage, float Knock, float Reach, float Stagger, bool Full);

    private sealed class ChargeHook
    {
        public Mob Mob;
        public Core.Player Player;
        public ItemDefinition Weapon;
        public float Left;
        public float Damage;
        public float Knock;
        public float Stagger;
        public float Reach;
    }

    public readonly record struct ChainLink(Vector3 From, Vector3 To, float Progress);

    private sealed class TerrainScar
    {
        /// <summary>
        /// Cells and Life are required, so every scar is built with both set.
        /// </summary>
        public required List<(int, int, int, BlockType)> Cells;
        public float Age;
        public required float Life;
    }

    private sealed class PendingRing
    {
        public Vector3 Centre;
        public float Delay;
        public float Radius;
        public float Damage;
        public Mob Caster;
        public bool FromPlayer;
        public bool First;
        public float SpikeSeconds;
        public int Tier;
        public Core.Player Owner;
        public float RootSeconds;
        public bool Launches;
    }

    private readonly record struct StruckBlow(float Damage, float Knock, bool Finisher);

    internal readonly record struct PlayerBlade(SwingCue Cue, BodyContext Body, CombatConfig Tuning)
    {
        public BlowContact Contact => SwingContact.ContactOf(Cue.Set, Cue.Blow, Tuning);

        /// <summary>
        /// When the swing enters from a chain (entry &gt; 0), sampling blends from the cue's start
        /// pose. Otherwise it blends from a default pose.
        /// </summary>
        public BlowPose At(float progress)
        {
            var cue = Cue;
            var body = Body;
            float entry = SwingContact.EntryChain(in cue);
            var from = entry > 0f ? SwingContact.StartPose(in cue, default, default, Tuning, in body) : default(BlowPose);
            return SwingContact.Sample(cue.Set, cue.Blow, progress, in from, entry, Tuning, in body, cue.ChainLength);
        }

        /// <summary>
        /// This samples the main blade at the same progress, then maps that pose to the off-hand
        /// blade.
        /// </summary>
        public BlowPose OffAt(float progress)
        {
            var pose = At(progress);
            return SwingContact.OffBlade(in pose);
        }

        public BladeStrikes Strikes => SwingSets.StrikesOf(Cue.Set, Cue.Blow);
    }
}
