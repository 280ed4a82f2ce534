namespace Belnozo.Core.WorldBoss;

public sealed partial class ArenaWorld
{
}
