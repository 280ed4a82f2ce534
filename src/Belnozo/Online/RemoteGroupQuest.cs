using System;
using System.Collections.Generic;

namespace Belnozo.Online;

/// <summary>
/// This client's group quest, kept from the messages that describe it. Built on the
/// <see cref="RemoteGroup"/> pattern.
///
/// This class owns only what has been said to it; the caller acts on it.
/// </summary>
public sealed class RemoteGroupQuest
{
    /// <summary>The client's own bound on waiting blows, in case a host's caller is wedged.</summary>
    public const int BlowQueueMax = 256;

    public GqOffer? Offer { get; private set; }
    public double OfferAt { get; private set; }

    /// <summary>An open call to your group's quest.</summary>
    public GqInvited? Invite { get; private set; }
    public double InviteExpiresAt { get; private set; }

    public GqState? State { get; private set; }
    public GqWalls? Walls { get; private set; }

    /// <summary>Ticks up on every change to what the window shows.</summary>
    public int Version { get; private set; }

    public static bool Handles(Msg msg) => GqMsg.ForClient(msg);

    /// <summary>True in a party that quests — host or helping.</summary>
    public bool InParty => State is { Role: not GqRole.None };
    public bool Hosting => State is { Role: GqRole.Host };
    public bool Helping => State is { Role: GqRole.Member };

    public GqInvited? InviteAt(double now) =>
        Invite is { Open: true } i && now < InviteExpiresAt ? i : null;

    public void Receive(Msg msg, LiteNetLib.Utils.NetDataReader r, double now)
    {
        switch (msg)
        {
            case Msg.GqOffer:
                Offer = GqOffer.Read(r);
                OfferAt = now;
                Version++;
                return;

            case Msg.GqInvited:
                GqInvited invite = GqInvited.Read(r);
                Invite = invite.Open ? invite : null;
                // The expiry is set even on a closing message; InviteAt still returns null because
                // Invite is null.
                InviteExpiresAt = now + Math.Clamp(invite.Seconds, 0f, 600f);
                Version++;
                return;

            case Msg.GqState:
                State = GqState.Read(r);
                // Leaving the party also drops the host roster and the walls; the offer and the
                // invite stay.
                if (State is { Role: GqRole.None })
                {
                    // Not part any more — nothing of the old party may leak into the
                    // next: an empty roster and no walls.
                    Present = Array.Empty<GqPerson>();
                    Walls = null;
                }
                Version++;
                return;

            case GqMsg.Walls:
                Walls = GqWalls.Read(r);
                Version++;
                return;

            case Msg.GqHostBlow:
                Blows.Enqueue(GqHostBlow.Read(r));
                while (Blows.Count > BlowQueueMax) Blows.Dequeue();
                return;

            case Msg.GqHostRoster:
                Present = GqHostRoster.Read(r).Present;
                Version++;
                return;
        }
    }

    /// <summary>The offer closed locally.</summary>
    public void CloseOffer()
    {
        Offer = null;
        Version++;
    }

    public void Clear()
    {
        Offer = null;
        // InviteExpiresAt and OfferAt are left as they were; InviteAt stays null because Invite is
        // null.
        Invite = null;
        State = null;
        Present = Array.Empty<GqPerson>();
        Walls = null;
        Blows.Clear();
        Version++;
    }

    /// <summary>Blows waiting to be delivered; the caller drains it.</summary>
    public Queue<GqHostBlow> Blows { get; } = new();

    /// <summary>Everyone present on the host's session.</summary>
    public IReadOnlyList<GqPerson> Present { get; private set; } = Array.Empty<GqPerson>();
}
