using System;
using System.Linq;
using System.Numerics;
using Belnozo.Core.WorldBoss;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The online world boss's rules, shared by the host and the client: what it
/// pays, when a win counts, and what 2, 3 or 4 extra players do to the fight.
/// </summary>
public static class WorldBossOnline
{
    public const string SceneId = "worldboss";

    /// <summary>How long a summon stays takeable once it has been seen.</summary>
    public const double TicketSeconds = 120;

    /// <summary>How long a fight may run before its scenes are collected.</summary>
    public const double SceneSeconds = 2700;

    /// <summary>The fight scene's speed, in metres per second.</summary>
    public const float SceneSpeedMetres = 60f;

    /// <summary>
    /// Slack added past the arena radius and the card's leash before the host
    /// counts the ship as out of reach.
    /// </summary>
    public const float ReachSlackMetres = 300f;

    /// <summary>
    /// A win in under these, counted from entering the fight and from reaching
    /// the isle, is judged too fast.
    /// </summary>
    public const double FightLeastSeconds = 50;
    public const double IsleLeastSeconds = 20;

    public const int MostFights = 8;

    /// <summary>Besides the host.</summary>
    public const int MostAllies = 4;

    public const double AllyInviteSeconds = 30;

    public const double AllyReadySeconds = 30;

    public const double AllyLeastSeconds = 15;

    public const double AllyRespawnSeconds = 3;

    public const float TellEverySeconds = 0.1f;
    /// <summary>How long an accepted ally may take to stand on the deck before
    /// the wait gives up.</summary>
    public const float AllyArriveSeconds = 10f;
    /// <summary>After this long an arriving ally is shown whatever has been heard.</summary>
    public const float AllyGroundSeconds = 20f;

    /// <summary>PARTY SCALING. Each player past the first adds these shares to
    /// the boss's health and damage: more players make the fight larger and
    /// meaner.</summary>
    public const float PartyHealthShare = 0.05f, PartyDamageShare = 0.10f;
    /// <summary>Each player past the first adds this share to the hound count.</summary>
    public const float PartyHoundShare = 0.65f;

    /// <summary>Whether a player's feet are on the arena: finite, within 1.2
    /// arena radii across, and within 12 metres up or down of its floor.</summary>
    public static bool AllyOnTheDeck(Vector3 feet, Belnozo.Core.WorldBoss.WorldBossArena arena)
        => float.IsFinite(feet.X + feet.Y + feet.Z)
           && Belnozo.Core.WorldBoss.WorldBossMath.Flat(feet, arena.Middle) <= arena.Radius * 1.2f
           && MathF.Abs(feet.Y - arena.Floor) <= WorldScale.ToVoxels(12f);

    /// <summary>
    /// GiveUp comes only once waited is strictly past AllyArriveSeconds. Being on the deck wins
    /// even when the wait is late.
    /// </summary>
    public enum AllyWait { Wait, OnTheIsland, GiveUp }

    /// <summary>One beat of the wait for an accepted ally: go once they are on
    /// the deck, give up once they have taken longer than AllyArriveSeconds,
    /// otherwise keep waiting.</summary>
    public static AllyWait WaitingToBeStood(Vector3 feet,
                                            Belnozo.Core.WorldBoss.WorldBossArena arena,
                                            float waited)
        => AllyOnTheDeck(feet, arena) ? AllyWait.OnTheIsland
            : waited > AllyArriveSeconds ? AllyWait.GiveUp : AllyWait.Wait;

    /// <summary>Whether an arriving ally may be shown: the ground is there and
    /// at least one telling has been heard, or the ground window is over.</summary>
    public static bool AllyMayShow(bool groundThere, int tellingsHeard, float arriving)
        => (groundThere && tellingsHeard > 0) || arriving > AllyGroundSeconds;

    /// <summary>The newest fight state, if a telling has arrived since the last
    /// one taken and it belongs to this ticket; otherwise null.</summary>
    public static WorldBossFight.IsleState NewTelling(int heard, ref int taken,
                                                      BossFrame? latest, uint ticket)
    {
        // Equal counts mean nothing new has arrived, and latest is not looked at.
        if (heard == taken) return null;
        // The count is marked as taken before the frame is checked, so a frame for another ticket,
        // or one with no data, is passed over once and not retried until the count moves.
        taken = heard;
        if (latest is not { } f || f.Ticket != ticket || f.Data == null) return null;
        return WorldBossFight.ReadState(new LiteNetLib.Utils.NetDataReader(f.Data));
    }

    /// <summary>The party's share: `players` is clamped to 1..MostAllies + 1,
    /// and each player past the first adds to health, damage and the hound
    /// count, the hounds rounded up.</summary>
    public static (float Health, float Damage, int Hounds) PartyScale(int players, int houndsAtOnce)
    {
        // Player counts below 1 act as 1, and counts above MostAllies + 1 act as 5. For example, 3
        // players with 4 hounds gives extra = 2, health 1.10, damage 1.20 and hounds Ceiling(4 *
        // 2.3 = 9.2) = 10.
        int extra = Math.Clamp(players, 1, WorldBossOnline.MostAllies + 1) - 1;
        return (1 + PartyHealthShare * extra,
                1 + PartyDamageShare * extra,
                (int)MathF.Ceiling(houndsAtOnce * (1 + PartyHoundShare * extra)));
    }

    /// <summary>The distance from the centre the host accepts: arena radius
    /// plus the card's leash plus the slack.</summary>
    public static float ReachRadiusMetres(float arenaMetres, WorldBossCard card)
        => arenaMetres + card.LeashMetres + ReachSlackMetres;

    /// <summary>What a won boss pays: the card's multiple of the experience for
    /// the player's level, capped at a million, then the card's coins and its
    /// first ten items, leaving out any with a blank id.</summary>
    public static QuestReward PayFor(WorldBossCard card, int level)
    {
        // A level below 1 is paid as level 1.
        int atLevel = Player.ExperienceForLevel(Math.Max(1, level));
        // CLAMP THE FACTOR FIRST: a huge factor would make the product infinite,
        // and a reward must never be able to name a negative pay.
        float factor = float.IsFinite(card.RewardLevels)
            ? Math.Clamp(card.RewardLevels, 0f, 10f) : 0f;
        // Experience is rounded first and then held to 0..1,000,000. For example, a factor of 2.5
        // with 400 experience at that level pays 1000. Coins are held to 0..100,000.
        return new QuestReward
        {
            Experience = (int)Math.Clamp(MathF.Round(atLevel * factor),
                                         0f, 1_000_000f),
            Coins = Math.Clamp(card.RewardCoins, 0, 100_000),
            Items = card.RewardItems
                .Take(10)
                .Where(i => !string.IsNullOrWhiteSpace(i.ItemId))
                .Select(i => new QuestRewardItem
                {
                    ItemId = i.ItemId, Count = Math.Clamp(i.Count, 1, 999)
                })
                .ToList(),
        };
    }

    /// <summary>The verdict on a win: out of order if the isle was never
    /// reached, too fast if under either least time, otherwise paid.</summary>
    public static BossVerdict JudgeWin(double sinceEntered, double? sinceIsle)
        => sinceIsle is not { } isle ? BossVerdict.OutOfOrder
            : sinceEntered < FightLeastSeconds || isle < IsleLeastSeconds
                ? BossVerdict.TooFast
                : BossVerdict.Paid;

    public static bool Finite(Vector3 v)
        => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    /// <summary>Why a boss the player asked for is refused, or null if it is
    /// not.</summary>
    public static string WhyNot(bool inTheFight, bool worldReady, bool alive,
                               bool inAScene, bool busy, bool underground, bool knowsTheBoss)
        => inTheFight ? "YOU ARE IN THE FIGHT ALREADY"
            : !worldReady ? "YOUR WORLD IS NOT READY"
            : !alive ? "YOU ARE DEAD"
            : inAScene ? "YOU ARE IN A SCENE OF YOUR OWN"
            : busy ? "YOU ARE BUSY"
            : underground ? "YOU ARE UNDERGROUND"
            : !knowsTheBoss ? "THIS GAME HAS NO SUCH BOSS"
            : (string?)null;

    /// <summary>Which reports this fight still owes, given its stage and
    /// whether each has already been sent.</summary>
    public static System.Collections.Generic.IReadOnlyList<BossReportKind> ReportsDue(
        FightStage stage, bool toldIsle, bool toldWon)
    {
        var owed = new System.Collections.Generic.List<BossReportKind>(2);
        // Stages whose numeric value is 3 to 5 count as having reached the isle. This leans on
        // FightStage's numbering, so reordering that enum changes which stages owe the isle
        // report.
        if (!toldIsle && (int)stage is >= 3 and <= 5) owed.Add(BossReportKind.IsleReached);
        // Each report is owed only until its flag is set, so calling this again after sending does
        // not list it twice.
        if (!toldWon && stage == FightStage.Victory) owed.Add(BossReportKind.Won);
        return owed;
    }
}
