using Belnozo.Online;

namespace Belnozo.Core;

// Login-to-game handoff: the accounts signed in and a ticket that can be taken once.
public sealed class OnlineHandoff(OnlineAccounts accounts, TicketResult? ticket)
{
    /// <summary>
    /// Holds the ticket until the first TakeTicket; after that it is always null.
    /// </summary>
    private TicketResult? _ticket = ticket;
    private readonly object _gate = new();
    /// <summary>The accounts this game launch signed into.</summary>
    public OnlineAccounts Accounts { get; } = accounts;

    public TicketResult? TakeTicket()
    {
        // The read and the clear happen under one lock, so of two concurrent callers only one gets
        // the ticket.
        lock (_gate)
        {
            var ticket = _ticket;
            _ticket = null;
            return ticket;
        }
    }
}
