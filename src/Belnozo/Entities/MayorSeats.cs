using System;
using Belnozo.Items;

namespace Belnozo.Entities;

/// <summary>
/// The rules for a mayor's seat and chest, kept out of the script so they can be tested and so the
/// script carries no copy of them.
/// </summary>
public static class MayorSeats
{
    /// <summary>
    /// Seat a mayor at a board: a fresh holding with an empty chest whose levy clock starts now.
    /// A town a story runs gets no seat.
    /// </summary>
    public static MayorHolding? Seat(MayorKeeper keeper, int x, int z, string name, long now, bool storyTown = false)
    {
        if (storyTown) return null;
        var holding = new MayorHolding { X = x, Z = z, Chest = 0, LastLevy = now, SeatedAt = now };
        // A refused holding (no authority, or ledger full) means no seat and no log line.
        if (!keeper.SetHolding(holding)) return null;
        Console.WriteLine("Mayor: the seat of " + name + " was taken - the first levy is a day away.");
        return holding.Copy();
    }

    /// <summary>
    /// Give every mayored board without a holding a fresh one, and start the levy clock on a held
    /// chest that never had one; a chest that already has a levy is left alone. Returns how many
    /// holdings were written.
    /// </summary>
    /// <param name="reserved">Boards to skip.</param>
    public static int LegacyFirstSight(MayorKeeper keeper, System.Collections.Generic.IEnumerable<SavedTownBoard> boards,
        long now, Func<int, int, bool>? reserved = null)
    {
        var done = 0;
        foreach (var board in boards)
        {
            // Boards without a mayor, and reserved boards, get no holding written.
            if (!board.Mayor || reserved?.Invoke(board.X, board.Z) == true) continue;
            var existing = keeper.Holding(board.X, board.Z);
            MayorHolding holding;
            if (existing is null)
                holding = new MayorHolding { X = board.X, Z = board.Z, Chest = 0, LastLevy = now, SeatedAt = 0 };
            else if (existing.LastLevy > 0)
                continue;
            else
            {
                // This works on the copy Holding returned, so the stored value only changes
                // through SetHolding.
                holding = existing;
                holding.LastLevy = now;
            }
            if (keeper.SetHolding(holding)) done++;
        }

        return done;
    }

    /// <summary>
    /// Let go every holding that has no mayored board over it, and every holding whose board is
    /// reserved. Returns how many were let go.
    /// </summary>
    public static int LetGo(MayorKeeper keeper, System.Collections.Generic.IEnumerable<SavedTownBoard> boards,
        Func<int, int, bool>? reserved = null)
    {
        var standing = new System.Collections.Generic.HashSet<(int, int)>();
        foreach (var board in boards) if (board.Mayor) standing.Add((board.X, board.Z));

        var done = 0;
        // Holdings gives a snapshot copy, so removing holdings inside the loop is allowed.
        foreach (var holding in keeper.Holdings)
        {
            // A holding is kept only when a mayored board stands over it and that board is not
            // reserved.
            if (standing.Contains((holding.X, holding.Z)) && reserved?.Invoke(holding.X, holding.Z) != true) continue;
            // Without authority nothing is removed and nothing is counted.
            if (!keeper.RemoveHolding(holding.X, holding.Z)) continue;
            Console.WriteLine($"Mayor: the chest at {holding.X},{holding.Z} has no chain of office over it - let go ({holding.Chest} coin in it).");
            done++;
        }
        return done;
    }

    /// <summary>
    /// The start-up pass: vacate the reserved boards, then let go the holdings no board answers for,
    /// then first-sight the rest - boards without an election are treated as reserved throughout.
    /// </summary>
    public static (int rebooked, int lostTheSeat, int appointed) FirstSight(
        TownBoardKeeper boards, MayorKeeper keeper, long now)
    {
        // This runs before LetGo and LegacyFirstSight, so vacated boards are already cleared;
        // NoElection is passed to both so they treat the same boards as reserved.
        var regranted = boards.VacateReserved();
        var lost = LetGo(keeper, boards.Boards, boards.NoElection);
        var appointed = LegacyFirstSight(keeper, boards.Boards, now, boards.NoElection);
        return (regranted, lost, appointed);
    }

    /// <summary>
    /// Settle a chest's levy and store it - one call so the rule stays in Belnozo and the script
    /// only asks for the answer. Returns null if there is no such chest or it could not be stored.
    /// </summary>
    public static MayorHolding? Settle(MayorKeeper keeper, int x, int z, long now, int rate)
    {
        var holding = keeper.Holding(x, z);
        if (holding is null) return null;
        // The tax rule comes from MayorTaxes, and SeatedAt is carried over unchanged.
        var settled = MayorTaxes.Settle(holding.Chest, holding.LastLevy, now, rate);
        var settledHolding = new MayorHolding
        {
            X = x, Z = z, Chest = settled.Banked, LastLevy = settled.LastLevy, SeatedAt = holding.SeatedAt,
        };
        return keeper.SetHolding(settledHolding) ? settledHolding.Copy() : null;
    }

    /// <summary>
    /// Let a seat go outright and return what its chest held once settled at that same moment, so the
    /// caller can say what was left in it. Zero when there was no such chest or it could not be removed.
    /// </summary>
    public static int Unseat(MayorKeeper keeper, int x, int z, long atTime, int rate)
    {
        var holding = keeper.Holding(x, z);
        if (holding is null) return 0;
        // The chest is settled up to atTime before removal, so the amount reported includes the
        // levy due up to that moment.
        var left = MayorTaxes.Settle(holding.Chest, holding.LastLevy, atTime, rate).Banked;
        return keeper.RemoveHolding(x, z) ? left : 0;
    }
}
