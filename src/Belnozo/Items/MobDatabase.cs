namespace Belnozo.Items;

public sealed partial class MobDatabase
{
}
