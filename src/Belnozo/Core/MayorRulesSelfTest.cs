/*
 * Declares one part of a static partial class holding a private integer constant.
 */
namespace Belnozo.Core;


public static partial class MayorRulesSelfTest
{
    /// <summary>
    /// Private, so only code within this class's partial declarations can read it.
    /// </summary>
    private const int Radius = 150;
}
