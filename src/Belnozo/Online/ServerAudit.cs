/*
 * Immutable result values for a game server: a status that classifies reachability and version
 * match, plus outcomes of account, identity, name and ticket requests. Decide compares the
 * server's release and protocol with the local pair, and Against repeats that check on a stored
 * status. The failure factories fill text fields with empty strings, not null.
 */
using System;

namespace Belnozo.Online;

public readonly record struct ServerStatus(ServerState State, int Players = 0, int Max = 0, int Release = 0, int Protocol = 0, bool Identity = false)
{
    public static ServerStatus Checking => new(ServerState.Checking);
    public static ServerStatus Offline => new(ServerState.Offline);

    /// <summary>
    /// Offline whenever up is false; otherwise Online only if both numbers match, so release
    /// 3/protocol 5 against 3/6 gives UpdateRequired.
    /// </summary>
    public static ServerStatus Decide(bool up, int release, int protocol, int players, int max, int myRelease, int myProtocol, bool identity = false)
        => !up ? new(ServerState.Offline, players, max, release, protocol, identity)
               : new(release == myRelease && protocol == myProtocol ? ServerState.Online : ServerState.UpdateRequired, players, max, release, protocol, identity);

    /// <summary>
    /// Checking is returned unchanged; any other non-Offline state counts as up and is
    /// reclassified.
    /// </summary>
    public ServerStatus Against(int myRelease, int myProtocol)
        => State is ServerState.Checking ? this : Decide(State is not ServerState.Offline, Release, Protocol, Players, Max, myRelease, myProtocol, Identity);

    public string Line => State switch
    {
        ServerState.Online => Players == 1 ? "SERVER ONLINE - 1 PLAYER" : $"SERVER ONLINE - {Players} PLAYERS",
        ServerState.Offline => "SERVER OFFLINE",
        ServerState.UpdateRequired => "UPDATE REQUIRED",
        _ => "CHECKING THE SERVER...",
    };
}

public readonly record struct AccountResult(bool Ok, string Token, string Name, string Error)
{
    public static AccountResult Fail(string error) => new(false, "", "", error);
}

public readonly record struct IdentityResult(bool Ok, string Secret, string Name, string Error, int Status, DateTimeOffset? Until = null, string Reason = "")
{
    public static IdentityResult Fail(string error, int status = 0) => new(false, "", "", error, status);
}

public readonly record struct NameAnswer(bool Asked, bool Available, string Reason)
{
    public static NameAnswer NotAsked => new(false, false, "");
}

public readonly record struct TicketResult(int Status, string Ticket, string Error, DateTimeOffset? Until = null, string Reason = "")
{
    /// <summary>
    /// Requires both status 200 and a non-empty ticket.
    /// </summary>
    public bool Ok => Status == 200 && Ticket.Length > 0;
}
