namespace Belnozo.Rendering;

/// <summary>A trap's pose at one moment: where it is in its cycle, the axe's angle, the crusher's
/// extension and shake, and the geyser's column height. Each kind reads its own fields.</summary>
public readonly record struct TrapState(double Cycle, float Angle, float Extension, float Shake, float Column);
