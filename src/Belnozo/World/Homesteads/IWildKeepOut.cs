namespace Belnozo.World.Homesteads;

/// <summary>
/// One wild placement's keep-out, as the book reads it.
/// </summary>
public interface IWildKeepOut
{
    /// <summary>
    /// Kind, on the KeepOutKind enum, tells which shape this is.
    /// </summary>
    KeepOutShape Shape { get; }
    /// <summary>The margin this keep-out needs, or <see cref="UseBook"/> to take the book's margin for its kind rather than its own.</summary>
    int Margin { get; }
    /// <summary>
    /// UseBook is -1, below any real margin, so it cannot be mistaken for a stored one.
    /// </summary>
    const int UseBook = -1;
    OffenderKind Kind { get; }
    string Label { get; }
}
