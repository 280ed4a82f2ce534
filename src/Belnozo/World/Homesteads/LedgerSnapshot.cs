using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Belnozo.World.Features;
using System.Numerics;

namespace Belnozo.World.Homesteads;

/// <summary>
/// An immutable set of homesteads, with an index on the feature map's cells.
///
/// Built once, on records that are already sorted by id, and never modified.
/// Every answer it gives is then a pure function of the coordinates asked for
/// and this snapshot, so any number of readers can share it without a lock.
/// </summary>
public sealed class LedgerSnapshot
{
    private readonly Dictionary<string, LedgerEntry> _byId;
    private readonly LedgerEntry[] _entries;
    private readonly Dictionary<long, List<(int entry, int rect)>> _byCell = new();

    public const string BookChangedWords = "THE LAND OFFICE'S BOOK HAS CHANGED - OPEN IT AGAIN";

    /// <summary>
    /// Records are taken in ordinal id order, so the entry indices, the Ids list and the index
    /// built below come out the same for the same set of records, whatever order they were given
    /// in.
    /// </summary>
    internal LedgerSnapshot(int span, long version, IEnumerable<HomesteadRecord> records)
    {
        Span = span;
        Version = version;

        var kept = new List<LedgerEntry>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var record in records.OrderBy(r => r.Id, StringComparer.Ordinal))
        {
            // A record with no id or no squares is dropped here rather than refused, so one bad
            // record cannot stop a whole book from loading.
            if (string.IsNullOrEmpty(record.Id)) continue;
            var squares = record.Squares;
            if (squares is null || squares.Count == 0) continue;
            if (!ids.Add(record.Id)) continue;    // a duplicate id keeps only its first record

            // Repeated squares are collapsed so that a square is never bucketed, counted in
            // SquareCount or tested twice.
            var distinct = squares.Distinct().ToArray();

            RectI[] rects;
            try
            {
                rects = distinct
                    .Select(at => SquareGeometry.LatticeRect(record.FounderX, record.FounderZ, at, span))
                    .ToArray();
            }
            catch (OverflowException)
            {
                continue;   // a homestead off in nowhere cannot be located at all
            }

            kept.Add(new LedgerEntry
            {
                Id = record.Id,
                Owner = record.Owner,
                OwnerName = record.OwnerName ?? "",
                Name = record.Name ?? "",
                FounderX = record.FounderX,
                FounderZ = record.FounderZ,
                Squares = distinct,
                Rects = rects,
                Boxes = rects.Select(SquareBox.OfRect).ToArray(),
                Set = new HashSet<Lattice>(distinct),
            });
        }
        // The dictionary cannot meet a duplicate key, because the loop above kept only the first
        // record of each id.
        _entries = kept.ToArray();
        _byId = _entries.ToDictionary(e => e.Id, StringComparer.Ordinal);

        // Bucket every keep‑out rectangle under every feature map cell it overlaps.
        for (var i = 0; i < _entries.Length; i++)
            for (var r = 0; r < _entries[i].Rects.Length; r++)
            {
                // A rectangle that crosses cell borders is listed under each cell it touches, so a
                // lookup needs only the cells its point or box falls in.
                var rect = _entries[i].Rects[r];
                for (var cz = FeaturePlanner.CellOf(rect.MinZ); cz <= FeaturePlanner.CellOf(rect.MaxZ); cz++)
                    for (var cx = FeaturePlanner.CellOf(rect.MinX); cx <= FeaturePlanner.CellOf(rect.MaxX); cx++)
                    {
                        var key = CellKey(cx, cz);
                        if (!_byCell.TryGetValue(key, out var list)) _byCell[key] = list = new List<(int, int)>();
                        list.Add((i, r));
                    }
            }
    }

    /// <summary>
    /// The cx value fills the high 32 bits, and cz is cast to uint so that a negative cz cannot
    /// sign-extend over them. For example, cx = 1 and cz = -1 give 0x1_FFFFFFFF.
    /// </summary>
    private static long CellKey(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;

    /// <summary>The voxels per square this ledger was built for.</summary>
    public int Span { get; }

    /// <summary>A number that only ever grows, one per publish.</summary>
    public long Version { get; }

    /// <summary>How many homesteads are on it.</summary>
    public int Count => _entries.Length;

    /// <summary>How many squares are on it in all.</summary>
    public int SquareCount => _entries.Sum(e => e.Squares.Length);

    /// <summary>The ids on it, sorted.</summary>
    public IReadOnlyList<string> Ids
    {
        // A fresh list is built on each call, so a caller can hold it without it ever changing
        // under them.
        get
        {
            var ids = new List<string>();
            ids.AddRange(_entries.Select(e => e.Id));
            return ids.AsReadOnly();
        }
    }

    /// <summary>
    /// Is the voxel inside any keep‑out rectangle, widened by
    /// <paramref name="margin"/> voxels?
    /// </summary>
    public bool Contains(int x, int z, int margin)
    {
        // A negative margin counts as zero, so it can never shrink a rectangle.
        margin = Math.Max(0, margin);
        // Every cell the widened point could reach is searched, because a rectangle near a cell
        // border is bucketed only under the cells it really overlaps.
        for (var cz = FeaturePlanner.CellOf(z - margin); cz <= FeaturePlanner.CellOf(z + margin); cz++)
            for (var cx = FeaturePlanner.CellOf(x - margin); cx <= FeaturePlanner.CellOf(x + margin); cx++)
                if (_byCell.TryGetValue(CellKey(cx, cz), out var hits))
                    foreach (var (e, r) in hits)
                    {
                        var rect = _entries[e].Rects[r];
                        if (x >= rect.MinX - margin && x <= rect.MaxX + margin
                            && z >= rect.MinZ - margin && z <= rect.MaxZ + margin)
                            return true;
                    }
        return false;
    }

    /// <summary>The id of the homestead's square that covers this voxel, or null.</summary>
    public string? HomesteadAt(int x, int z)
    {
        // With no margin, only the one cell holding the voxel can have a rectangle covering it.
        if (!_byCell.TryGetValue(CellKey(FeaturePlanner.CellOf(x), FeaturePlanner.CellOf(z)), out var hits)) return null;
        foreach (var (e, r) in hits)
            if (_entries[e].Rects[r].Contains(x, z)) return _entries[e].Id;
        return null;
    }

    /// <summary>
    /// May <paramref name="owner"/> hold <paramref name="square"/>?
    ///
    /// A square off the grid or overlapping somebody's land is refused at once.
    /// Otherwise every distance and size objection the square offends is stated
    /// rather than stopping at the first; the first objection fixes the verdict's
    /// refusal and its facts, since a verdict has only the one of each.
    /// </summary>
    public LedgerVerdict Judge(SquareKey square, long owner, ClaimMode mode, HomesteadRules rules)
    {
        // Refused before anything else is asked of the square: a ledger built for
        // another span has no way to compare this one against.
        if (rules.Span != Span)
            return Refuse(ClaimKind.FirstHomestead, null, LedgerRefusal.BookChanged, BookChangedWords);

        // The value is floored at 1 so that turning voxels into blocks can never divide by zero.
        var per = Math.Max(1, rules.VoxelsPerBlock);    // voxels per block, for the words
        var box = square.Box(Span);

        // Grid and overlap problems end the judgement at once. Every later check assumes a square
        // that could legally sit here.
        if (!square.OnGrid(rules.Snap))
            return Refuse(ClaimKind.FirstHomestead, null, LedgerRefusal.OffGrid,
                "THAT SQUARE IS NOT ON THE LAND OFFICE'S GRID");

        // An overlap with somebody's square names whose it is and where.
        foreach (var (e, r) in Near(box, 0d))
            if (SquareGeometry.OverlapsInterior(box, _entries[e].Boxes[r]))
            {
                // The two nearest points are kept so that a refusal can show where the overlap is.
                var where = KeepOutShape.Rect(_entries[e].Boxes[r]).Nearest(box);
                return Refuse(ClaimKind.FirstHomestead, null, LedgerRefusal.Overlaps,
                    "THIS LAND IS ALREADY SOMEBODY'S")
                    with { OtherHomestead = _entries[e].Id, OtherOwner = _entries[e].OwnerName,
                           OnOther = where.OnShape, OnSquare = where.OnSquare };
            }

        var reasons = new List<string>();
        var first = LedgerRefusal.None;
        LedgerVerdict? detail = null;
        // Each objection adds its words, but only the first one sets the refusal and the facts the
        // verdict carries.
        void Say(LedgerRefusal why, string words, LedgerVerdict? facts = null)
        {
            reasons.Add(words);
            if (first == LedgerRefusal.None) { first = why; detail = facts; }
        }

        // Whether the claim is a first homestead, an add-on or a new homestead depends only on the
        // land this owner already holds.
        var own = _entries.Where(e => e.Owner == owner).ToArray();
        LedgerEntry? target;
        ClaimKind intended;
        if (own.Length == 0)
        {
            intended = ClaimKind.FirstHomestead;
            target = null;
        }
        else if ((target = AddOnTarget(own, square)) is not null)
        {
            intended = ClaimKind.AddOn;
        }
        else
        {
            intended = ClaimKind.NewHomestead;
            var nearest = Nearest(own, box);
            var needed = rules.SecondHomesteadGapVoxels;
            if (nearest.distance < needed)
            {
                // The gap is turned from voxels into blocks for the words. The test just above
                // compares raw voxels against the voxel rule.
                var gap = SquareGeometry.Reported(nearest.distance / per);
                var min = rules.SecondHomesteadGap;
                Say(LedgerRefusal.TooNearOwnLand,
                    $"TOO NEAR YOUR LAND TO START A NEW HOMESTEAD - {gap.ToString("N0", CultureInfo.InvariantCulture)} BLOCKS, NEEDS {min.ToString("N0", CultureInfo.InvariantCulture)} (OR JOIN IT)",
                    new LedgerVerdict(false, intended, null, LedgerRefusal.TooNearOwnLand, "")
                        { Gap = gap, Needed = min, OtherHomestead = nearest.entry.Id, OtherOwner = nearest.entry.OwnerName,
                          OnOther = nearest.toOther, OnSquare = nearest.toSquare });
            }
        }

        if (mode == ClaimMode.Online)
        {
            // Every other player's land counts, whatever the claim: nothing may
            // come nearer to it than the online gap.
            var gap = rules.OnlinePlayerGapVoxels;
            (LedgerEntry entry, double distance, Vector2 toOther, Vector2 toSquare)? closest = null;
            // The search reaches as far as the online gap, because land farther off cannot offend.
            foreach (var (e, r) in Near(box, gap))
            {
                var entry = _entries[e];
                if (entry.Owner == owner) continue;
                var d = SquareGeometry.Gap(box, entry.Boxes[r]);
                if (d >= gap) continue;
                // Only the closest other player is named. Ties keep the first one found.
                if (closest is not null && d >= closest.Value.distance) continue;
                var pick = KeepOutShape.Rect(entry.Boxes[r]).Nearest(box);
                closest = (entry, d, pick.OnShape, pick.OnSquare);
            }
            if (closest is not null)
            {
                var (entry, distance, toOther, toSquare) = closest.Value;
                var yardage = SquareGeometry.Reported(distance / per);
                var min = rules.OnlinePlayerGap;
                var name = string.IsNullOrWhiteSpace(entry.OwnerName) ? "ANOTHER PLAYER" : entry.OwnerName.Trim().ToUpperInvariant();
                Say(LedgerRefusal.TooNearAnotherPlayer,
                    $"TOO NEAR {name}'S LAND - {yardage.ToString("N0", CultureInfo.InvariantCulture)} BLOCKS, NEEDS {min.ToString("N0", CultureInfo.InvariantCulture)}",
                    new LedgerVerdict(false, intended, null, LedgerRefusal.TooNearAnotherPlayer, "")
                        { Gap = yardage, Needed = min, OtherHomestead = entry.Id, OtherOwner = entry.OwnerName,
                          OnOther = toOther, OnSquare = toSquare });
            }

            if (intended == ClaimKind.AddOn && target is not null)
            {
                // The extent is measured with the new square included, because the check is on the
                // homestead as it would be.
                var (width, height) = SquareGeometry.Extent(target.Squares.Append(LatticeOf(target, square)));
                // The product is computed in long so that a wide lattice extent times Span cannot
                // overflow int.
                if (Math.Max(width, height) * (long)Span > rules.OnlineMaxSpanVoxels)
                    Say(LedgerRefusal.TooWide, "A HOMESTEAD MAY NOT BE WIDER THAN " +
                        rules.OnlineMaxSpan.ToString("N0", CultureInfo.InvariantCulture) + " BLOCKS");
                // A homestead already at the limit refuses one more square. Equal counts as full.
                if (target.Squares.Length >= rules.OnlineMaxSquares)
                    Say(LedgerRefusal.HomesteadFull, "THIS HOMESTEAD IS AS BIG AS THE WORLD ALLOWS");
            }
            if (intended == ClaimKind.NewHomestead && own.Length >= rules.OnlineMaxHomesteads)
                Say(LedgerRefusal.TooManyHomesteads, "YOU HOLD AS MANY HOMESTEADS AS THE WORLD ALLOWS");
        }
        else if (intended == ClaimKind.AddOn && target is not null
            && target.Squares.Length >= rules.SpMaxSquares)
        {
            Say(LedgerRefusal.HomesteadFull, "THIS HOMESTEAD IS AS BIG AS IT CAN BE");
        }

        if (first == LedgerRefusal.None)
            return new LedgerVerdict(true, intended, target?.Id, LedgerRefusal.None, "");

        // When the first objection carried no facts, a bare verdict is built. Either way the kind,
        // homestead, refusal and every reason are stamped on it.
        var fail = detail ?? new LedgerVerdict(false, intended, target?.Id, first, "");
        return fail with { Kind = intended, Homestead = target?.Id, Refusal = first,
                           Reason = reasons[0], Reasons = reasons };
    }

    private static LedgerVerdict Refuse(ClaimKind kind, string? homestead, LedgerRefusal why, string words)
        => new(false, kind, homestead, why, words) { Reasons = [words] };

    /// <summary>The lattice cell of a claim, relative to this homestead's founder.</summary>
    private Lattice LatticeOf(LedgerEntry entry, SquareKey square)
        => new((short)((square.MinX - entry.FounderX) / Span), (short)((square.MinZ - entry.FounderZ) / Span));

    /// <summary>
    /// The owner's homestead that this claim would extend, if it would extend one:
    /// a square snug against one of its squares, on its grid.
    ///
    /// "Snug against" is three things at once - the square is on the homestead's
    /// grid, is not already one of its squares, and its lattice address is one
    /// step from one of the homestead's own - which is what keeps two claims a
    /// block apart from counting as joined.
    /// </summary>
    private LedgerEntry? AddOnTarget(LedgerEntry[] own, SquareKey square)
    {
        foreach (var entry in own)
        {
            // The subtraction is done in long so that coordinates near the ends of the int range
            // cannot wrap.
            var ox = (long)square.MinX - entry.FounderX;
            var oz = (long)square.MinZ - entry.FounderZ;
            // A nonzero remainder means the square is not on this homestead's grid, so it cannot
            // join it.
            if (ox % Span != 0 || oz % Span != 0) continue;
            var lx = ox / Span;
            var lz = oz / Span;
            // A lattice address is a pair of shorts, so an offset beyond that range cannot name
            // one of this homestead's squares.
            if (lx < short.MinValue || lx > short.MaxValue || lz < short.MinValue || lz > short.MaxValue) continue;
            var at = new Lattice((short)lx, (short)lz);
            if (entry.Set.Contains(at)) continue;    // another claim at the same address
            // The square joins only if a neighbour is already owned. A square a block apart has no
            // such neighbour.
            foreach (var near in SquareGeometry.Neighbours(at))
                if (entry.Set.Contains(near)) return entry;
        }
        return null;
    }

    /// <summary>The owner's nearest square to <paramref name="box"/>, and the distance to it.</summary>
    /// <returns>
    /// the entry, the distance, and the gap's two ends: the point on the
    /// homestead's own land and the point on this square, so that a refusal can
    /// show a player both the distance and the thread it was measured along.
    /// </returns>
    private static (LedgerEntry entry, double distance, Vector2 toOther, Vector2 toSquare) Nearest(
        LedgerEntry[] entries, SquareBox box)
    {
        var best = (entries[0], double.PositiveInfinity, default(Vector2), default(Vector2));
        foreach (var entry in entries)
            for (var r = 0; r < entry.Boxes.Length; r++)
            {
                var d = SquareGeometry.Gap(box, entry.Boxes[r]);
                if (d >= best.PositiveInfinity) continue;
                var pick = KeepOutShape.Rect(entry.Boxes[r]).Nearest(box);
                best = (entry, d, pick.OnShape, pick.OnSquare);
            }
        return best;
    }

    /// <summary>Homesteads whose keep‑out band is within <paramref name="reach"/> voxels of <paramref name="box"/>.</summary>
    private IEnumerable<(int entry, int rect)> Near(SquareBox box, double reach)
    {
        // Floor on the low side and Ceiling on the high side make sure a fractional reach still
        // covers every cell it touches.
        var cx0 = FeaturePlanner.CellOf((int)Math.Floor(box.MinX - reach));
        var cx1 = FeaturePlanner.CellOf((int)Math.Ceiling(box.MaxX + reach));
        var cz0 = FeaturePlanner.CellOf((int)Math.Floor(box.MinZ - reach));
        var cz1 = FeaturePlanner.CellOf((int)Math.Ceiling(box.MaxZ + reach));
        // One rectangle can sit in several of the cells scanned, so each is yielded only once.
        var seen = new HashSet<(int, int)>();
        for (var cz = cz0; cz <= cz1; cz++)
            for (var cx = cx0; cx <= cx1; cx++)
                if (_byCell.TryGetValue(CellKey(cx, cz), out var hits))
                    foreach (var hit in hits)
                        if (seen.Add(hit)) yield return hit;
    }
}
