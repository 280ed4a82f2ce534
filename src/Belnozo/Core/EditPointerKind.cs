namespace Belnozo.Core;

/// <summary>What the build window's pointer just did: pressed, moved, let go, or right-clicked.</summary>
internal enum EditPointerKind
{
    Down,
    Move,
    Up,
    Right,
}
