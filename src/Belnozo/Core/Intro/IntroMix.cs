using System;

namespace Belnozo.Core.Intro;

/// <summary>
/// How loud the intro's song and effects play against the player's own volume settings.
/// </summary>
public static class IntroMix
{
    public const float SongCeiling = 1.5f;

    public static float SongGain(float musicVolume, IntroConfig c)
    {
        // A volume of zero, a negative value or NaN would break the division, so the configured
        // gain is used unchanged.
        if (!(musicVolume > 0f))
            return c.SongVolume;
        // This caps gain times music volume at 1.5, so at a music volume of 1.0 the gain is at
        // most 1.5.
        return MathF.Min(c.SongVolume, SongCeiling / musicVolume);
    }

    public static float EffectsShare(IntroConfig c, IntroMoment moment)
    {
        if (moment.Part == IntroPart.Done)
            return 1f;
        // During the get-up shot, effects ease from the intro share up to full volume.
        if (moment.Part == IntroPart.Landing && moment.Shot == IntroShot.GetUp)
            return float.Lerp(c.EffectsVolume, 1f, IntroShots.Ease(moment.Through));
        return c.EffectsVolume;
    }
}
