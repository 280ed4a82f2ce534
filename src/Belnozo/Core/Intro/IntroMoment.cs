using System;

namespace Belnozo.Core.Intro;

/// A point in the cutscene: the part, the shot, and how far into the shot it is.
public readonly record struct IntroMoment(IntroPart Part, IntroShot Shot, float ShotSeconds, float ShotLength)
{
    /// 0..1 through the shot; a shot without length counts as finished.
    public float Through => ShotLength > 0f ? Math.Clamp(ShotSeconds / ShotLength, 0f, 1f) : 1f;
}
