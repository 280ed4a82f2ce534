namespace Belnozo.World;

/// <summary>
/// What a pad carries about its own patch of ground: whether it is sitting on one
/// of the standalone isles, and what that isle's sky does.
/// </summary>
internal readonly struct IsleContext
{
    /// <summary>
    /// When false, Sky holds whatever the caller passed and carries no meaning of its own.
    /// </summary>
    public readonly bool Present;
    public readonly BiomeInfo Sky;

    public IsleContext(bool present, BiomeInfo sky)
    {
        Present = present;
        Sky = sky;
    }
}
