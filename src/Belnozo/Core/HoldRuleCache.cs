namespace Belnozo.Core;

public partial struct HoldRuleCache
{
}
