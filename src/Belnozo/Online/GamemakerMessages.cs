/*
 * Game-master panel codes, limits and client link: GmWhat names the action, GmSendKind and
 * GmAskKind its variant, GmRules holds caps and refusal texts, and IGamemakerLink the calls a
 * panel makes.
 */
using System.Collections.Generic;

namespace Belnozo.Online;

public enum GmWhat : byte { Send = 0, Start = 1, Mute = 2, Ask = 3, Announce = 4 }
public enum GmSendKind : byte { Item = 0, Coins = 1, Levels = 2 }
public enum GmAskKind : byte { Players = 0, Options = 1 }

public static class GmRules
{
    public const int Burst = 12;
    public const double PerSecond = 6.0;
    public const int ForgedStrikes = 5;
    public const double ListEvery = 3.0;
    /// <summary>
    /// Upper bounds for one send: 9999 items, 1000000 coins, 100 levels.
    /// </summary>
    public const int MaxItems = 9999;
    public const int MaxCoins = 1000000;
    public const int MaxLevels = 100;
    public const string NotGamemaker = "YOU ARE NOT THE GAMEMAKER";
    public const string TooFast = "TOO FAST - WAIT A MOMENT";
}

public interface IGamemakerLink
{
    IReadOnlyList<GmPlayer> Players { get; }
    int PlayersVersion { get; }
    IReadOnlyList<GmKind> Kinds { get; }
    double Now { get; }

    void AskPlayers();
    void AskOptions();
    /// <summary>
    /// Each send returns a ushort sequence number, the key that ResultFor takes to give back a
    /// nullable GmResult.
    /// </summary>
    ushort SendItem(string player, string itemId, int count);
    ushort SendCoins(string player, int amount);
    ushort SendLevels(string player, int levels);
    ushort Start(string kind, string id, string player);
    ushort Mute(string player, bool mute);
    GmResult? ResultFor(ushort seq);
}
