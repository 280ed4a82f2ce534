using System;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// One application's worth of the client half: the book of words it has
/// heard, the swaps it is building, and the host that serves it when this PC
/// is the one hosting.
/// </summary>
public sealed class OnlineMayorClient
{
    public OnlineMayorClient(OnlineMayorBook? told = null)
    {
        Told = told ?? new OnlineMayorBook();
        Swaps = new OnlineVillageSwaps();
    }

    public OnlineMayorBook Told { get; }
    public OnlineVillageSwaps Swaps { get; }

    /// <summary>This PC's host while it is the one answering; null as a guest.</summary>
    public MayorHostOnline? Host { get; private set; }

    /// <summary>Built in Begin together with the host; null otherwise.</summary>
    public OnlineMayorAdopter? Adopter { get; private set; }

    /// <summary>Replies the host took, and replies that arrived with no host
    /// to receive them.</summary>
    public int RepliesHandedOn { get; private set; }
    public int RepliesLost { get; private set; }

    /// <summary>Starts this PC's host and adopter, ending any previous ones.</summary>
    public MayorHostOnline Begin(
        Player player, MayorKeeper mirror, TerrainGenerator generator,
        Func<int, int, bool> isStoryTown, IMayorWire wire, Func<string>? me = null, Func<long>? millis = null)
    {
        // Ending first resets any earlier host and clears its swaps before new ones start.
        End();
        Adopter = new OnlineMayorAdopter(Told, mirror, Swaps, generator);
        // The host and the adopter share the same book and keeper, so the host's view matches what
        // is adopted.
        Host = new MayorHostOnline(player, mirror, generator, Told, isStoryTown, wire, millis, me);
        return Host;
    }

    /// <summary>Resets this PC's host, drops it and the adopter, and clears
    /// the swaps.</summary>
    public void End()
    {
        Host?.Reset();
        Host = null;
        Adopter = null;
        Swaps.Clear();
    }

    /// <summary>Leaves the lobby entirely: what was heard is forgotten too.</summary>
    public void Forget()
    {
        End();
        Told.Clear();
    }

    /// <summary>Fold the session's waiting words into the book, adopt the
    /// rules if they are new, and hand the waiting replies to the host;
    /// replies with no host are counted as lost.</summary>
    public void TakeWords(OnlineSession session)
    {
        Told.Hear(session);
        // Taking the rules clears RulesNew, so the same rules are adopted once per word heard.
        if (Told.RulesNew && Told.TakeRules() is { } rules)
            MayorBook.Adopt(rules);
        // Replies are always drained, so none pile up while there is no host; a reply the host
        // declines is counted neither handed on nor lost.
        while (session.MayorReplies.TryDequeue(out var reply))
            if (Host is not null)
            {
                if (Host.Hear(in reply))
                    RepliesHandedOn++;
            }
            else RepliesLost++;
    }

    /// <summary>Ticks the host, passes on the seat news and, when adopt is
    /// set, collects and steps the adopter.</summary>
    public void Tick(
        Action<bool, int, int>? seatNews = null,
        bool adopt = true)
    {
        Host?.Tick();
        // The seat news is drained even with no listener, and so it is lost then.
        while (Told.SeatNews.TryDequeue(out var news))
            seatNews?.Invoke(news.wanted, news.x, news.z);
        // With adopt off, changed towns stay in the book and are collected on a later tick.
        if (!adopt) return;
        Adopter?.Collect();
        Adopter?.Step();
    }

    /// <summary>Final adoption: the rules and every town the book knows go
    /// to the keeper, and whatever was waiting is dropped.</summary>
    public int AdoptAll(MayorKeeper mirror)
    {
        // The rules are adopted here whether or not they are new.
        if (Told.Rules is { } rules)
            MayorBook.Adopt(rules);
        var towns = OnlineMayorMirror.AdoptAll(Told, mirror);
        // Every town is already adopted, so the changed flags are dropped rather than handed on
        // again.
        Told.TakeChanged();
        Adopter?.Clear();
        return towns;
    }
}
