using System.Numerics;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// What the listener's surroundings are, as one value - so "has anything changed?" is a single
/// struct compare.
/// </summary>
public readonly record struct NatureMoment(
    Vector3 Listener,
    float Yaw,
    float TimeOfDay,
    float SunHeight,
    WeatherKind Weather,
    float WeatherStrength,
    float Shelter,
    bool Underground);
