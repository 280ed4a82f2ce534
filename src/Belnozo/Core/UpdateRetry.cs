namespace Belnozo.Core;

/// <summary>How a stable window retries before counting a real failure; the ordinary call is
/// 20 x 300 ms and <see cref="Quick"/> exists only for checks that assert pauses bite at once.</summary>
public readonly record struct UpdateRetry(int Tries, int DelayMs)
{
    /// <summary>
    /// 20 tries 300 ms apart give about six seconds before a failure counts.
    /// </summary>
    public static UpdateRetry Default => new(20, 300);
    /// <summary>
    /// Three tries at 5 ms keep the checks fast.
    /// </summary>
    public static UpdateRetry Quick => new(3, 5);
}
