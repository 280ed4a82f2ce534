namespace Belnozo.Items;

/// <summary>How a deposit, withdrawal or collection ended.</summary>
public enum StorageMove
{
    Done,
    Partial,
    NoRoom,
    NotThere,
    Fight,
}
