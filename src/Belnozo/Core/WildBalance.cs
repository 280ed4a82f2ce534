namespace Belnozo.Core;

public sealed partial class WildBalance
{
}
