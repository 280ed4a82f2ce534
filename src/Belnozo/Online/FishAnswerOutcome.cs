namespace Belnozo.Online;

/// <summary>
/// How the host answered a fishing ask, read the way the line reads it: a cast let go, a strike
/// that held, a fish landed. The wire carries <see cref="FishOutcome"/>, whose zero is done.
/// </summary>
public static class FishAnswerOutcome
{
    /// <summary>The ask went through: the cast is in the water, the strike held, the fish is landed.</summary>
    public const FishOutcome Caught = FishOutcome.Done;
}
