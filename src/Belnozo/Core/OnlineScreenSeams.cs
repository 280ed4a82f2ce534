using System;
using System.Collections.Generic;
using System.Threading;
using Belnozo.Online;

namespace Belnozo.Core;

/// <summary>
/// Injectable seams for <see cref="OnlineScreen"/>. The screen's contract is "build once, then
/// transplant on every open" (sibling panels survive as instance state), so every runtime
/// collaborator is captured at construction. This bundle is the seam: tests supply temp-dir
/// stores and a fake directory with no console host, and the players screen passes its
/// stores/directory straight through. Mirrors the PlayerScreenSeams shape.
/// <para>The host path of the old console-era screen — a console-owned store recreated per
/// open — is retired: the players screen owns the instances and passes them down.</para>
/// </summary>
public sealed record OnlineScreenSeams
{
    /// <summary>
    /// Account id -> the per-identity token store. The caller decides the account scope:
    /// the players screen injects its own function (a local account's id in most cases) so
    /// online tokens follow the local account rather than the verified online account id.
    /// </summary>
    public Func<string, OnlineIdentityStore>? Identities { get; init; }

    /// <summary>The legacy v0.2 token file — used only by migration, on verified sessions.</summary>
    public OnlineLoginStore? Legacy { get; init; }

    /// <summary>
    /// Non-null = the players screen is hosting. Targeting picks a server per OPEN (never per world —
    /// that would race the server's single reply slot) by passing its entry to this factory: all
    /// Online-surface HTTP goes to that server, players and practice alike; lookup calls are stamped
    /// with its address as the world-ref server hint. Null = the console host: endpointless requests,
    /// legacy v0.2 tokens still active.
    /// </summary>
    public Func<ServerEntry, OnlineAccounts>? AccountsFor { get; init; }

    /// <summary>
    /// The verified directory catalogue, most-recently-seen first. When set the Connect column is a
    /// server dropdown; when null (console host) it stays an inert text box for a hand-typed tunnel.
    /// </summary>
    public Func<CancellationToken, System.Threading.Tasks.Task<List<ServerEntry>>>? Directory { get; init; }

    /// <summary>
    /// The developer's localhost override ("same as Player List"): when it yields a host, the
    /// selected server entry is ignored — a Local World client has no directory identity, so the
    /// override (and a hand-typed tunnel) wins.
    /// </summary>
    public Func<string>? HostOverride { get; init; }
}
