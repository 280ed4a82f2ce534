/*
 * A byte-backed enum naming four geyser stages: Idle, Sputter, Erupt and Die.
 */
namespace Belnozo.World.Features;

public enum GeyserStage : byte
{
    Idle,
    Sputter,
    Erupt,
    Die,
}
