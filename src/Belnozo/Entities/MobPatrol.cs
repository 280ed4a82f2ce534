using System.Numerics;

namespace Belnozo.Entities;

/// <summary>
/// A lap the mob cycles on its own clock. The waypoints are the lap's corners, and the
/// pauses are how long the lap rests at each, so a mob reads as a mob that is guarding.
/// Nothing here is a random number: the lap is a function of time, and the spawn's offset
/// into it is the only per-mob data.
/// </summary>
public sealed class MobPatrol
{
    private readonly Vector3[] _points;
    private readonly float[] _pauses;        // seconds held before each leg
    private readonly float[] _legSeconds;    // seconds of travel per leg, at Speed

    /// <param name="points">The laps' corners; the last joins back to the first.</param>
    /// <param name="pauses">Seconds resting at each corner, parallel to <paramref name="points"/>.</param>
    /// <param name="speed">Metres a second, measured on the ground plane.</param>
    /// <param name="phase">Seconds into the lap at time zero.</param>
    public MobPatrol(IReadOnlyList<Vector3> points, IReadOnlyList<float> pauses, float speed, float phase = 0f)
    {
        if (points.Count < 2) throw new ArgumentException("a route has at least two waypoints", nameof(points));
        // The negated test also rejects NaN.
        if (!(speed > 0f)) throw new ArgumentOutOfRangeException(nameof(speed));

        _points = points.ToArray();
        Speed = speed;
        Phase = phase;
        _pauses = new float[_points.Length];
        // Missing or negative pauses are taken as zero.
        for (int i = 0; i < _pauses.Length; i++) _pauses[i] = i < pauses.Count ? MathF.Max(0f, pauses[i]) : 0f;

        _legSeconds = new float[_points.Length];
        float total = 0f;
        for (int leg = 0; leg < _points.Length; leg++)
        {
            // Legs are timed on the ground plane, so a change in height adds no time even though
            // Lerp still moves the mob through it.
            _legSeconds[leg] = Flat(_points[(leg + 1) % _points.Length] - _points[leg]).Length() / speed;
            total += _pauses[leg] + _legSeconds[leg];
        }
        CycleSeconds = total;
    }

    public float Speed { get; }
    public float Phase { get; }
    public float CycleSeconds { get; }
    public IReadOnlyList<Vector3> Points => _points;

    private static Vector3 Flat(Vector3 v) => new(v.X, 0f, v.Z);

    /// <summary>Where the lap has the mob at <paramref name="seconds"/>.</summary>
    /// <returns><c>Position</c> the mob's feet; <c>Heading</c> the way it faces, unit and in
    /// the ground plane; <c>Moving</c> whether it is travelling rather than resting.</returns>
    public (Vector3 Position, Vector3 Heading, bool Moving) At(float seconds)
    {
        // The C# % keeps the sign of seconds + Phase, so a negative time is wrapped back into [0,
        // CycleSeconds).
        float t = (seconds + Phase) % CycleSeconds;
        if (t < 0f) t += CycleSeconds;

        for (int leg = 0; leg < _points.Length; leg++)
        {
            Vector3 from = _points[leg];
            Vector3 toward = _points[(leg + 1) % _points.Length];
            // If two corners share X and Z, this heading comes out as NaN.
            Vector3 heading = Vector3.Normalize(Flat(toward - from));

            if (t < _pauses[leg]) return (from, heading, false);
            t -= _pauses[leg];

            if (t < _legSeconds[leg])
            {
                // A leg of zero length would give a division by zero here; it goes straight to its
                // end.
                float along = _legSeconds[leg] > 0f ? t / _legSeconds[leg] : 1f;
                return (Vector3.Lerp(from, toward, along), heading, true);
            }
            t -= _legSeconds[leg];
        }

        // Reached only through rounding at the end of the lap: rest at the first corner.
        Vector3 first = _points[0];
        return (first, Vector3.Normalize(Flat(_points[1 % _points.Length] - first)), false);
    }
}
