using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core;

namespace Belnozo.World.Lightning;

/// <summary>
/// The thunder still on its way: each strike's boom is due when its sound, at the speed of sound,
/// has crossed from the bolt to the listener. A near one cracks, placed a few voxels toward the
/// bolt; a far one rolls, unplaced; both fade with distance.
/// </summary>
public sealed class ThunderQueue
{
    /// <summary>One boom on its way: where it struck, how far from the listener it was heard, and when it is due.</summary>
    public readonly record struct Pending(Vector3 Strike, float Metres, float Due);

    private readonly List<Pending> _pending = new();

    public int Count => _pending.Count;

    public void Clear() => _pending.Clear();

    /// <summary>Queue the boom of a strike flashed at <paramref name="flashTime"/>.</summary>
    public void Enqueue(Vector3 strike, Vector3 listener, float flashTime, WeatherConfig cfg)
    {
        float metres = Vector3.Distance(strike, listener) * WorldScale.MetresPerVoxel;
        float due = flashTime + metres / MathF.Max(1f, cfg.SpeedOfSoundMetresPerSecond);
        _pending.Add(new Pending(strike, metres, due));
    }

    /// <summary>The booms due by <paramref name="now"/>, in the order they were queued.</summary>
    public IEnumerable<Pending> Due(float now)
    {
        foreach (var pending in _pending)
            if (pending.Due <= now) yield return pending;
    }

    /// <summary>Plays every boom due by <paramref name="now"/> and drops it; returns how many played.</summary>
    public int Play(float now, Vector3 listener, WeatherConfig cfg)
    {
        int played = 0;
        for (int i = 0; i < _pending.Count; i++)
        {
            var pending = _pending[i];
            if (pending.Due > now) continue;
            float volume = cfg.WeatherVolume * Math.Clamp(1f - pending.Metres / MathF.Max(1f, cfg.ThunderFarMetres), 0.15f, 1f);
            if (pending.Metres <= cfg.ThunderNearMetres)
            {
                // The crack sits on the bolt's bearing, a few voxels out from the listener.
                Vector3 toward = pending.Strike - listener;
                Vector3 aim = toward.LengthSquared() > 1e-6f ? Vector3.Normalize(toward) : Vector3.UnitX;
                Sfx.PlayAt("thunder_crack", listener + aim * cfg.ThunderPanVoxels, volume);
            }
            else
            {
                Sfx.Play("thunder_roll", volume);
            }
            _pending.RemoveAt(i--);
            played++;
        }
        return played;
    }
}
