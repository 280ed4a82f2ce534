/*
 * Builds the boss print from a fixed seed and checks it against a set of shape rules. Limbs splits
 * the dark cells into body and limb reaches by flood-filling outward from each joint's run.
 * ArmsCutDown and LitOnALimb read the resulting cell-to-joint map. Report prints cell counts,
 * connectivity, weak-point placement, limb claims and the lit-cell spread, and gathers every rule
 * that breaks into one closing line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;

namespace Belnozo.Items;

/// <summary>
/// The world boss, The Tempest, and the rules its print must pass. The report lists what the sculptor built and
/// which rules break.
/// </summary>
public static partial class WorldBossSculpt
{
    public const int Wide = 128;
    public const int Tall = 128;
    public const int Deep = 64;
    public const int Centre = Wide / 2;

    /// <summary>Build the print.</summary>
    public static MobBlueprint Tempest()
    {
        // Clearing the log first means each build starts its log afresh instead of adding to the
        // previous one.
        BuildLog = "";
        return new Sculptor(32343).Build();
    }

    /// <summary>
    /// Every line gets a trailing newline, so the log is a plain newline-separated text.
    /// </summary>
    private static void Log(string line) => BuildLog += line + "\n";

    // --- the print after the carving --------------------------------------------------------------

    /// <summary>
    /// What is left of the print once every lit cell has been burned away, in joint order, and the owner of each
    /// remaining skin cell.
    /// </summary>
    public static List<Limb> Limbs(MobBlueprint print, out Dictionary<(int X, int Y, int S), int> owner, out int bodyCells)
    {
        // Skin here holds only the dark cells, so lit cells are never claimed and never block a
        // flood.
        var skin = new HashSet<(int X, int Y, int S)>((from c in print.Cells where !Burns(c.Material) select (c.X, c.Y, c.S)));
        owner = new Dictionary<(int X, int Y, int S), int>();
        // The second orderby re-sorts the list with a stable sort. Joints end up grouped by kind,
        // with arms ordered by how far their outer end lies from the centre. Ties keep the first
        // ordering by kind, lowest x, slice and lowest y. Joints that come first claim shared
        // cells first.
        var order = (from p in print.Joints.Select((j, i) => (Joint: j, Id: i))
                     orderby p.Joint.Kind, Math.Min(p.Joint.X, p.Joint.X2), p.Joint.S,
                             Math.Min(p.Joint.Y, p.Joint.Y2)
                     orderby p.Joint.Kind, p.Joint.Kind == MobJointKind.Arm ? FromCentre(p.Joint) : 0
                     select p).ToList();
        // Results go in by joint index, not by processing order, so the returned list lines up
        // with print.Joints.
        var limbs = new Limb[print.Joints.Count];
        foreach (var (joint, id) in order)
        {
            bool leg = joint.Kind == MobJointKind.Leg;
            int minX = Math.Min(joint.X, joint.X2), maxX = Math.Max(joint.X, joint.X2);
            int minY = Math.Min(joint.Y, joint.Y2), maxY = Math.Max(joint.Y, joint.Y2);
            // An arm whose run starts at or right of Centre grows toward +x, and any other arm
            // toward -x. Legs ignore this value.
            int forward = leg ? -1 : minX >= Centre ? 1 : -1; // the arms run one way only
            var queued = new HashSet<(int, int, int)>();
            var queue = new Queue<(int, int, int)>();
            for (int x = minX; x <= maxX; x++)
            for (int y = minY; y <= maxY; y++)
            {
                // A leg is seeded one row below each run cell, and an arm one step forward of it.
                // Seeds already owned by an earlier joint are skipped.
                var at = leg ? (x, y - 1, joint.S) : (x + forward, y, joint.S);
                if (skin.Contains(at) && !owner.ContainsKey(at) && queued.Add(at)) queue.Enqueue(at);
            }
            var claimed = new List<(int, int, int)>();
            while (queue.Count > 0)
            {
                var c = queue.Dequeue();
                claimed.Add(c);
                foreach (var n in Around(c))
                {
                    // The limb runs away from the body and hangs below it, nothing else.
                    if (leg ? n.Item2 >= minY : (n.Item1 - (forward > 0 ? maxX : minX)) * forward <= 0) continue;
                    if (skin.Contains(n) && !owner.ContainsKey(n) && queued.Add(n)) queue.Enqueue(n);
                }
            }
            // Ownership is written after the flood ends. Within one joint the queued set alone
            // prevents repeats.
            foreach (var c in claimed) owner[c] = id;
            // An arm or leg that claims nothing gets a (0,0,0) box on both corners, since Min and
            // Max would throw on an empty list.
            limbs[id] = new Limb(joint, claimed.Count,
                claimed.Count == 0 ? (0, 0, 0) : (claimed.Min(c => c.Item1), claimed.Min(c => c.Item2), claimed.Min(c => c.Item3)),
                claimed.Count == 0 ? (0, 0, 0) : (claimed.Max(c => c.Item1), claimed.Max(c => c.Item2), claimed.Max(c => c.Item3)));
        }
        // Whatever dark cell no joint claimed counts as body.
        bodyCells = skin.Count - owner.Count;
        return limbs.ToList();
    }

    /// <summary>Lit cells, the ones the player can burn.</summary>
    private static bool Burns(MobMaterial m) => m is MobMaterial.Bone or MobMaterial.Eye or MobMaterial.Glow or MobMaterial.Seam;

    /// <summary>Lit cells that touch a cell owned by a limb.</summary>
    public static int LitOnALimb(MobBlueprint print, Dictionary<(int X, int Y, int S), int> owner) =>
        print.Cells.Count(c => Burns(c.Material) && Around((c.X, c.Y, c.S)).Any(owner.ContainsKey));

    /// <summary>
    /// For each arm, the rows on which a thin strip of body lies right beside its reach, and how many rows the arm
    /// spans.
    /// </summary>
    public static List<(MobJointData Joint, int Lost, int Rows)> ArmsCutDown(MobBlueprint print, Dictionary<(int X, int Y, int S), int> owner)
    {
        // Like in Limbs, only dark cells count as skin, so the strip test ignores lit cells.
        var skin = new HashSet<(int X, int Y, int S)>((from c in print.Cells where !Burns(c.Material) select (c.X, c.Y, c.S)));
        var result = new List<(MobJointData, int, int)>();
        for (int j = 0; j < print.Joints.Count; j++)
        {
            if (print.Joints[j].Kind != MobJointKind.Arm) continue;
            var reach = (from p in owner where p.Value == j select p.Key).ToList();
            if (reach.Count == 0) { result.Add((print.Joints[j], 0, 0)); continue; }
            // The side is taken from the first claimed cell's x against Centre.
            int forward = reach[0].Item1 >= Centre ? 1 : -1;
            var rows = new HashSet<int>();
            foreach (var c in reach)
            {
                // The limb's cells mostly overlap the strip's in x, so the check is on the row of cells beyond them.
                var beyond = (c.Item1 - forward, c.Item2, c.Item3);
                // A row counts when the cell one step back toward the body is unowned dark skin
                // and the cell two steps back is not skin. That marks a body strip only one cell
                // thick beside the arm.
                if (skin.Contains(beyond) && !owner.ContainsKey(beyond) && !skin.Contains((c.Item1 - 2 * forward, c.Item2, c.Item3))) rows.Add(c.Item2);
            }
            // Rows are distinct y values over all slices the arm covers, so both counts ignore the
            // slice.
            result.Add((print.Joints[j], rows.Count, reach.Select(c => c.Item2).Distinct().Count()));
        }
        return result;
    }

    private static int FromCentre(MobJointData joint)
    {
        int minX = Math.Min(joint.X, joint.X2), maxX = Math.Max(joint.X, joint.X2);
        // Gives the distance from Centre to the run's outer end. A left run with minX 40 gives 24,
        // and a right run from x 70 to 90 gives 26.
        return minX < Centre ? Centre - minX : maxX - Centre;
    }

    /// <summary>
    /// These are the six face neighbours, with no bounds check. Lookups simply miss outside the
    /// print.
    /// </summary>
    private static IEnumerable<(int, int, int)> Around((int X, int Y, int S) at)
    {
        yield return (at.X + 1, at.Y, at.S); yield return (at.X - 1, at.Y, at.S);
        yield return (at.X, at.Y + 1, at.S); yield return (at.X, at.Y - 1, at.S);
        yield return (at.X, at.Y, at.S + 1); yield return (at.X, at.Y, at.S - 1);
    }

    /// <summary>How many separate pieces of 6-connected cells there are, and how big the largest is.</summary>
    private static int Pieces(MobBlueprint print, out int largest)
    {
        var left = new HashSet<(int X, int Y, int S)>(print.Cells.Select(c => (c.X, c.Y, c.S)));
        int pieces = 0; largest = 0;
        var stack = new Stack<(int, int, int)>();
        // Cells are removed from the set as they are discovered, so each is counted in exactly one
        // piece. An empty print gives 0 pieces and a largest of 0.
        while (left.Count > 0)
        {
            var start = left.First();
            left.Remove(start); stack.Push(start);
            int size = 0;
            while (stack.Count > 0)
            {
                var c = stack.Pop(); size++;
                foreach (var n in Around(c)) if (left.Remove(n)) stack.Push(n);
            }
            pieces++; largest = Math.Max(largest, size);
        }
        return pieces;
    }

    public static string Report(MobBlueprint print)
    {
        var sb = new StringBuilder();
        var fails = new List<string>();
        sb.AppendLine($"{print.Name}: {print.Cells.Count} cells, {print.WeakPoints.Count} weak points, {print.Joints.Count} joints");
        foreach (var g in from c in print.Cells group c by c.Material into g orderby g.Count() descending select g)
            sb.AppendLine($"  {g.Key,-10} {g.Count()}");
        if (print.Cells.Count is < 30000 or > 90000) fails.Add($"{print.Cells.Count} cells is outside 30k..90k");

        int pieces = Pieces(print, out int largest);
        sb.AppendLine($"  pieces (6-connected): {pieces}, the largest {largest}");
        if (pieces != 1) fails.Add($"{pieces} pieces, not one");

        // Unlike the skin in Limbs, this set includes lit cells, because weak points and joint
        // starts may sit on any filled cell.
        var skin = new HashSet<(int X, int Y, int S)>(print.Cells.Select(c => (c.X, c.Y, c.S)));
        var frontMost = new Dictionary<(int X, int Y), int>();
        foreach (var c in print.Cells)
            if (!frontMost.TryGetValue((c.X, c.Y), out int best) || c.S > best) frontMost[(c.X, c.Y)] = c.S;
        for (int i = 0; i < print.WeakPoints.Count; i++)
        {
            var w = print.WeakPoints[i];
            bool solid = skin.Contains((w.X, w.Y, w.S));
            // The lookup happens only when the cell is solid, so its column is already present in
            // frontMost.
            bool front = solid && frontMost[(w.X, w.Y)] == w.S;
            sb.AppendLine($"  weak point {i}: ({w.X},{w.Y},{w.S}) solid={solid} frontmost={front}");
            if (!front) fails.Add($"weak point {i} is not a filled frontmost cell");
        }
        if (print.WeakPoints.Count != 4) fails.Add($"{print.WeakPoints.Count} weak points, not four");
        else
        {
            var w = print.WeakPoints;
            // Weak point 0 must lie strictly higher than weak points 1 and 2.
            if (w[0].Y <= w[1].Y || w[0].Y <= w[2].Y) fails.Add("the crown's mouth is not the highest");
            int lowest = Math.Min(w[0].Y, Math.Min(w[1].Y, w[2].Y));
            sb.AppendLine($"  the heart lies {lowest - w[3].Y} under the lowest face");
            // The heart passes at 8 or more below. If the lowest face is at 60, a heart at 52
            // passes and one at 53 fails.
            if (w[3].Y > lowest - 8) fails.Add("the heart is not 8 or more under the lowest face");
        }

        var boss = WorldBossSculpt.Limbs(print, out var owner, out int bodyCells);
        sb.AppendLine($"  body keeps {bodyCells} dark cells");
        for (int i = 0; i < boss.Count; i++)
        {
            // The limb list is indexed by joint, so boss[i] belongs to print.Joints[i].
            var l = boss[i]; var j = print.Joints[i];
            bool startsOnSkin = skin.Contains((j.X, j.Y, j.S));
            sb.AppendLine($"  {l.Joint.Kind,-3} run ({j.X},{j.Y})-({j.X2},{j.Y2}) slice {j.S}: claims {l.Cells} cells, x {l.Min.Item1}..{l.Max.Item1}, y {l.Min.Item2}..{l.Max.Item2}, s {l.Min.Item3}..{l.Max.Item3}{(startsOnSkin ? "" : "  RUN STARTS ON AIR")}");
            if (!startsOnSkin) fails.Add($"joint {i} starts on an empty cell");
            if (l.Cells == 0) fails.Add($"joint {i} claims nothing");
        }
        foreach (var (j, lost, rows) in WorldBossSculpt.ArmsCutDown(print, owner))
        {
            // An arm fails when a third or more of its rows have the thin strip. With 10 rows, 4
            // lost gives 12 ≥ 10 and fails, while 3 lost gives 9 and passes. An arm with no rows
            // never counts as cut.
            bool cut = rows > 0 && lost * 3 >= rows;
            sb.AppendLine($"  arm at x={j.X} slice {j.S}: body strip on {lost} of {rows} rows ({(cut ? "CUT DOWN ITS LENGTH" : "swings whole")})");
            if (cut) fails.Add($"the arm at x={j.X} is cut down its length");
        }
        // No limb cell may lie within 14 of any of the first three weak points.
        for (int i = 0; i < Math.Min(3, print.WeakPoints.Count); i++)
        {
            var w = print.WeakPoints[i];
            // Compares squared integer distances against 196, so no square root is needed.
            int dark = owner.Keys.Count(k => (k.Item1 - w.X) * (k.Item1 - w.X) + (k.Item2 - w.Y) * (k.Item2 - w.Y) + (k.Item3 - w.S) * (k.Item3 - w.S) <= 14 * 14);
            sb.AppendLine($"  face {i}: {dark} limb cells within 14 of its mouth");
            if (dark > 0) fails.Add($"a limb reaches face {i}");
        }

        int owned = print.WeakPoints.Count(w => owner.ContainsKey((w.X, w.Y, w.S)));
        int nearLimb = LitOnALimb(print, owner);
        sb.AppendLine($"  weak points owned by a limb: {owned}");
        sb.AppendLine($"  lit cells touching a limb: {nearLimb}");
        if (owned > 0) fails.Add("a weak point is on a limb");
        if (nearLimb > 0) fails.Add("lit cells touch a limb");

        // Min and Max need at least one cell in the print.
        int minX = print.Cells.Min(c => c.X), maxX = print.Cells.Max(c => c.X);
        int minY = print.Cells.Min(c => c.Y), maxY = print.Cells.Max(c => c.Y);
        int minS = print.Cells.Min(c => c.S), maxS = print.Cells.Max(c => c.S);
        sb.AppendLine($"  extent x {minX}..{maxX}, y {minY}..{maxY}, s {minS}..{maxS}");
        if (minX < 0 || maxX >= Wide || minY < 0 || maxY >= Tall || minS < 0 || maxS >= Deep) fails.Add("cells outside the 128 x 128 x 64 canvas");

        // Each lit cell counts for the nearest weak point within 14 units, scaled by the print's detail.
        var lit = new int[print.WeakPoints.Count + 1];
        foreach (var c in print.Cells.Where(c => Burns(c.Material)))
        {
            // The radius grows with Detail, and a Detail below 1 still gives 14. A Detail of 2
            // gives a radius of 28.
            int nearest = print.WeakPoints.Count; double best = 14f * Math.Max(1, print.Detail);
            for (int i = 0; i < print.WeakPoints.Count; i++)
            {
                var w = print.WeakPoints[i];
                double d = Math.Sqrt((c.X - w.X) * (c.X - w.X) + (c.Y - w.Y) * (c.Y - w.Y) + (c.S - w.S) * (c.S - w.S));
                // The strict comparison hands a tie to the earlier weak point.
                if (d < best) { best = d; nearest = i; }
            }
            lit[nearest]++;
        }
        sb.AppendLine($"  lit cells by face: {string.Join(", ", Enumerable.Range(0, print.WeakPoints.Count).Select(i => $"weak point {i} {lit[i]}"))}, near none {lit[^1]}");

        // All failures are joined into a single line, so the report always ends with the verdict.
        sb.AppendLine(fails.Count == 0 ? "  RULES: all pass" : "  RULES FAILED: " + string.Join("; ", fails));
        return sb.ToString();
    }
}
