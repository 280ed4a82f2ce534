namespace Belnozo.Core;

/// <summary>The townsfolk's own beats, which the footage of a summoning is timed against.</summary>
public static class Townsfolk
{
    /// <summary>Seconds into a summoning that the called kin stand up with their arms still
    /// hanging - the moment the cast lands, before they are seen to come about.</summary>
    public const float WomanArmHangSeconds = 2.2f;
}
