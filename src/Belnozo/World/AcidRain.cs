using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core;

namespace Belnozo.World;

/// <summary>The acid downpour's weather sting.</summary>
///
/// Ticks every <see cref="WeatherConfig.AcidTickSeconds"/> while an acid downpour's strength
/// is above 0.2 - plain rain neither pains nor hisses. Only an exposed player takes the tick:
/// the sky over her head must be open. Underground, swimming, flying, or under a roof nothing
/// fires.
///
/// <para>Each tick sears her with piercing damage scaled by the downpour's strength and
/// flashes the sting.</para>
/// <para>The hiss is its own meter: it plays every <see cref="WeatherConfig.AcidHissSeconds"/>
/// of exposure, however weak the downpour. Going under a roof resets it.</para>
public sealed class AcidRain
{
    private float _tick;
    private float _hiss;

    public const string HissSound = "acid_hiss";

    /// <summary>Advances the downpour by one frame; returns true when a sting tick was dealt
    /// to the player.</summary>
    public bool Tick(float dt, IVoxelSource world, Player player, WeatherKind current,
        float strength, bool inDungeon, WeatherConfig cfg)
    {
        // Outside a strong enough acid downpour, both meters restart from zero, so the next
        // downpour begins fresh.
        if (!(current == WeatherKind.AcidRain && strength > 0.2f))
        {
            _tick = 0f;
            _hiss = 0f;
            return false;
        }
        _tick += dt;
        _hiss += dt;
        if (_tick < cfg.AcidTickSeconds)
            return false;
        // Subtracting rather than zeroing carries leftover time into the next interval, so the
        // tick rate stays steady. A long frame still deals at most one tick per call.
        _tick -= cfg.AcidTickSeconds;

        if (!IsExposed(world, player, inDungeon))
        {
            _hiss = 0f;   // a roof resets the meter: open sky again is a fresh hiss
            return false;
        }

        // Damage per tick is the per-second rate times the tick length times strength. For
        // example, 4 per second, 0.25 s ticks and strength 0.5 give 0.5 per tick.
        player.Sear(cfg.AcidDamagePerSecond * cfg.AcidTickSeconds * strength, piercing: true);
        player.Sting(cfg.AcidStingFlash);
        // The hiss meter is only checked on a dealt tick, so the sound lands on the first exposed
        // tick at or after the threshold.
        if (_hiss >= cfg.AcidHissSeconds)
        {
            _hiss -= cfg.AcidHissSeconds;
            Sfx.PlayVaried(HissSound, 0.4f * cfg.WeatherVolume, 0.08f);
        }
        return true;
    }

    /// <summary>Exposed to the acid: alive, not flying, not in a dungeon, above the water,
    /// with open sky over the head.</summary>
    public static bool IsExposed(IVoxelSource world, Player player, bool inDungeon)
    {
        if (!player.IsAlive || player.FlyMode || inDungeon || player.IsUnderwater)
            return false;
        int cx = (int)MathF.Floor(player.Position.X);
        int cz = (int)MathF.Floor(player.Position.Z);
        // The sky is tested from the block holding the head, not the feet.
        return SkyCover.IsOpen(world, cx, (int)MathF.Floor(player.Position.Y + Player.Height), cz);
    }
}
