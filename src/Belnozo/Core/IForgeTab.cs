namespace Belnozo.Core;

/// <summary>
/// A bench of the forge, as the game guards it when the player moves off it: whether something
/// is half-made there, and keeping or throwing away that work.
/// </summary>
public interface IForgeTab
{
    /// <summary>Whether leaving now would lose work.</summary>
    bool HasUnsavedWork { get; }

    /// <summary>Keeps the work; false when it cannot be kept as it stands.</summary>
    bool TrySaveWork();

    /// <summary>Throws the work away.</summary>
    void DiscardWork();
}
