namespace Belnozo.Items;

public static partial class MobArms
{
}
