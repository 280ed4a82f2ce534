using System.Numerics;

namespace Belnozo.Core;

/// <summary>The points a den is laid out by: its lead spot, its two flanks, the way
/// toward it and its side.</summary>
public readonly record struct Den(Vector3 Lead, Vector3 Left, Vector3 Right, Vector3 Toward, Vector3 Side);
