namespace Belnozo.Core;

/// <summary>What applying the pending update came to.</summary>
public sealed record UpdateApplied(bool Ok, string Reason);

/// <summary>
/// Settings for one apply run; the defaults retry with UpdateRetry.Default and report no steps.
/// </summary>
public sealed class ApplyOptions
{
    /// <summary>How writes are retried.</summary>
    public UpdateRetry Retry { get; init; } = UpdateRetry.Default;

    /// <summary>Called before each step, with what the step is doing.</summary>
    public Action<string>? BeforeStep { get; init; }

    /// <summary>Whether the caller had to kill the game before applying, rather than finding it
    /// gone already.</summary>
    public bool Killed { get; init; }
}
