using System.Numerics;

namespace Belnozo.Core;

/// <summary>The build window's free pointer: where the cursor aims and
/// which cell it addresses, read once per frame.</summary>
internal readonly record struct EditPointer(
    EditPointerKind Kind,
    Vector2 Screen,             // the cursor
    bool OnLand,
    int X, int Z,               // the cell the pointer addresses
    float Gx, float Gz,
    bool Dragged);
