namespace Belnozo.Core;

/// <summary>How a body is carried through the world: on its own legs, or flown as an aeroplane.</summary>
public enum MovementMode
{
    Walking,
    Airplane,
}
