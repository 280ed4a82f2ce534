using System.Numerics;
using Belnozo.World;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>the group wire: its tags, its payload caps, and which tags the client hears.</summary>
public static class GroupMsg
{
    // the group tags run from 190 to 199.
    /// <summary>a command the client sends, a payload of <see cref="GroupCommand"/>'s shape.</summary>
    public const Msg Command = (Msg)190;

    /// <summary>group state, on change.</summary>
    public const Msg Roster = (Msg)191;

    /// <summary>a group's health.</summary>
    public const Msg Pulse = (Msg)192;

    /// <summary>an offered group, who offers it, remaining seconds.</summary>
    public const Msg Invite = (Msg)193;

    /// <summary>a player's friends and whether each is online; the player it goes to.</summary>
    public const Msg Friends = (Msg)194;

    /// <summary>a world's players.</summary>
    public const Msg Players = (Msg)195;

    /// <summary>a note for the HUD.</summary>
    public const Msg Note = (Msg)196;

    /// <summary>
    /// the span reserved for group tags; tags 197 to 199 fall inside it but have no name here.
    /// </summary>
    public const byte First = 190;
    public const byte Last = 199;

    /// <summary>the longer end of a name and a character name both.</summary>
    public const int MaxName = 32;
    /// <summary>
    /// MaxText and MaxEntries are caps kept with the other group limits.
    /// </summary>
    public const int MaxText = 120;
    public const int MaxEntries = 256;

    /// <summary>whether a tag is one the client hears.</summary>
    public static bool ForClient(Msg msg) => (byte)msg is >= 191 and <= 196;
}
