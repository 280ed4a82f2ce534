namespace Belnozo.Core;

/// <summary>Where the online screen is: shut, choosing a server, confirming, naming, carrying a
/// character over, connecting, or stopped with a failure.</summary>
public enum OnlineStep
{
    Closed,
    Servers,
    Confirm,
    Name,
    Carry,
    Connecting,
    Failed,
}
