namespace Belnozo.Core;

/// <summary>
/// The stages of a connection, in the order they are passed: the plate marks a stage below the
/// current one as done, so the order is compared with &lt; and &gt; and must not change.
/// </summary>
public enum OnlineStage
{
    Upgrade,
    Reach,
    Version,
    SignIn,
    Character,
}
