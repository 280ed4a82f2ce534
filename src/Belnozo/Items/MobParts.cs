namespace Belnozo.Items;

/// <summary>One part of a mob blueprint: the body, a leg or an arm, with its cells.</summary>
public sealed class MobPart
{
    public MobPartKind Kind { get; init; }

    /// <summary>The joint's pivot, in blueprint cells, for the parts that move.</summary>
    public int PivotX { get; init; }
    public int PivotY { get; init; }
    public int PivotS { get; init; }

    /// <summary>The part's index among the parts of its kind: legs and arms are counted separately.</summary>
    public int Order { get; init; }

    public List<MobCellData> Cells { get; } = [];
}

/// <summary>Splits a colour-coded mob blueprint back into the parts it was printed from.
/// The legs and arms are the joints, read off of the blueprint's own lines. The body is whatever of the pixels no joint claims.</summary>
public static class MobParts
{
    // The body first, then one part per joint that claimed any cells: legs before arms.
    public static List<MobPart> Split(MobBlueprint print)
    {
        // Blueprints are 64 cells wide per unit of detail, so the centre column is 32 at detail 1
        // and 64 at detail 2.
        int centre = 64 * print.Detail / 2;
        var cells = new Dictionary<(int X, int Y, int S), MobCellData>();
        // A later cell at the same position replaces an earlier one, so each position holds
        // exactly one cell.
        foreach (MobCellData cell in print.Cells) cells[(cell.X, cell.Y, cell.S)] = cell;

        var parts = new List<MobPart>();
        var claimed = new HashSet<(int, int, int)>();

        // Legs are claimed first, then arms from the one nearest the centre line outwards; a cell once claimed is taken by no later joint.
        var joints = print.Joints
            .OrderBy(j => j.Kind).ThenBy(j => Math.Min(j.X, j.X2)).ThenBy(j => j.S).ThenBy(j => Math.Min(j.Y, j.Y2))
            .ToList();
        // The claim order differs from the joint order: legs claim first, then arms nearest the
        // centre line. Indices still point into the sorted joint list, so parts come out in that
        // order.
        var frame = Enumerable.Range(0, joints.Count)
            .OrderBy(i => joints[i].Kind)
            .ThenBy(i => joints[i].Kind == MobJointKind.Arm ? FromCentreLine(joints[i], centre) : 0)
            .ToList();
        var limbs = new List<(int, int, int)>[joints.Count];
        foreach (int i in frame)
        {
            List<(int, int, int)> run = Claim(cells, claimed, joints[i], centre);
            // A joint whose run is empty gets no part here, unless floating pieces are adopted
            // into it below.
            if (run.Count == 0) continue;
            foreach ((int x, int y, int s) in run) claimed.Add((x, y, s));
            limbs[i] = run;
        }

        // Pieces no run reached go to the nearest joint that could own them.
        AdoptFloatingPieces(cells, claimed, joints, limbs, centre);

        int legs = 0, arms = 0;
        for (int i = 0; i < joints.Count; i++)
        {
            List<(int, int, int)>? run = limbs[i];
            if (run == null) continue;

            var joint = joints[i];
            var part = new MobPart
            {
                Kind = joint.Kind == MobJointKind.Leg ? MobPartKind.Leg : MobPartKind.Arm,
                PivotX = joint.X, PivotY = joint.Y, PivotS = joint.S,
                Order = joint.Kind == MobJointKind.Leg ? legs++ : arms++,
            };
            // Every position in a run came from the cells dictionary, so this lookup cannot miss.
            foreach ((int x, int y, int s) at in run) part.Cells.Add(cells[at]);
            parts.Add(part);
        }

        var body = new MobPart { Kind = MobPartKind.Body };
        // The body is added last but inserted at index zero, so it always comes first, even when
        // it holds no cells.
        foreach ((var at, MobCellData cell) in cells) if (!claimed.Contains(at)) body.Cells.Add(cell);
        parts.Insert(0, body);
        return parts;
    }

    // How far the joint's line reaches from the centre column, measured to its outer end.
    private static int FromCentreLine(MobJointData joint, int centre)
    {
        var laid = new MobJoint(joint.Kind, joint.X, joint.Y, joint.S, joint.X2, joint.Y2);
        // An arm that starts left of the centre is measured from its leftmost cell, otherwise from
        // its rightmost. For example, with a centre of 32, MinX 20 gives 12, and MinX 40 with MaxX
        // 44 gives 12.
        return laid.MinX < centre ? centre - laid.MinX : laid.MaxX - centre;
    }

    // Keeps the arms that hang off the body's side: at least a third of an arm's rows must hold a cell resting on a body cell
    // with nothing behind that body cell.
    public static List<MobPart> ArmsCutDownTheirLength(List<MobPart> parts, int detail = 1)
    {
        // Detail is clamped to 1 or 2 here, while Split uses print.Detail unclamped, so the two
        // agree only within that range.
        int centre = 64 * Math.Clamp(detail, 1, 2) / 2;

        var owners = new Dictionary<(int, int, int), MobPart>();
        foreach (MobPart part in parts)
            foreach (MobCellData cell in part.Cells) owners[(cell.X, cell.Y, cell.S)] = part;

        var trimmed = new List<MobPart>();
        foreach (MobPart arm in parts.Where(p => p.Kind == MobPartKind.Arm))
        {
            // The side is taken from the first cell alone, so an arm with no cells would throw
            // here.
            int outward = arm.Cells[0].X >= centre ? 1 : -1;
            var roots = new HashSet<int>();
            foreach (MobCellData cell in arm.Cells)
                if (owners.TryGetValue((cell.X - outward, cell.Y, cell.S), out MobPart? body) && body.Kind == MobPartKind.Body
                    && !owners.ContainsKey((cell.X - 2 * outward, cell.Y, cell.S))) roots.Add(cell.Y);
            // For example, an arm spanning 6 distinct rows is kept when at least 2 of them hold a
            // root.
            if (roots.Count * 3 >= arm.Cells.Select(c => c.Y).Distinct().Count()) trimmed.Add(arm);
        }
        return trimmed;
    }

    // The cells a joint's run starts from: one below each cell of a leg's line, one outward of each cell of an arm's line.
    public static IEnumerable<(int X, int Y, int S)> SeedsOf(MobJoint run, int centre = 32)
    {
        bool leg = run.Kind == MobJointKind.Leg;
        // Leg seeds lie one row below the line. Arm seeds lie one column outward, on the side of
        // the centre the line starts from.
        int outward = leg ? -1 : run.MinX >= centre ? 1 : -1;

        foreach ((int x, int y) in run.Cells())
            yield return leg ? (x, y - 1, run.S) : (x + outward, y, run.S);
    }

    // The run of a joint: every free cell reached from its seeds without crossing back over the joint's line.
    private static List<(int, int, int)> Claim(Dictionary<(int, int, int), MobCellData> cells, HashSet<(int, int, int)> claimed,
        MobJointData joint, int centre)
    {
        bool leg = joint.Kind == MobJointKind.Leg;
        var line = new MobJoint(joint.Kind, joint.X, joint.Y, joint.S, joint.X2, joint.Y2);
        int outward = leg ? -1 : line.MinX >= centre ? 1 : -1;

        var run = new List<(int, int, int)>();
        var seen = new HashSet<(int, int, int)>();
        var queue = new Queue<(int, int, int)>();
        foreach ((int, int, int) at in SeedsOf(line, centre))
            if (cells.ContainsKey(at) && !claimed.Contains(at) && seen.Add(at)) queue.Enqueue(at);

        while (queue.Count > 0)
        {
            (int, int, int) at = queue.Dequeue();
            run.Add(at);
            foreach ((int, int, int) next in Neighbours(at))
            {
                // The flood never reaches the joint's own line or any cell on the inner side of
                // it. Legs stay below MinY, and arms stay strictly outward of their outer seam.
                if (leg ? next.Item2 >= line.MinY : (next.Item1 - (outward > 0 ? line.MaxX : line.MinX)) * outward <= 0) continue;
                if (cells.ContainsKey(next) && !claimed.Contains(next) && seen.Add(next)) queue.Enqueue(next);
            }
        }
        return run;
    }

    // Connected groups of cells that no run touched go to the nearest joint beyond whose line they lie. Left over they would be body, and float.
    private static void AdoptFloatingPieces(Dictionary<(int, int, int), MobCellData> cells,
        HashSet<(int, int, int)> claimed, List<MobJointData> joints, List<(int, int, int)>[] limbs, int centre)
    {
        if (joints.Count == 0) return;

        var seen = new HashSet<(int, int, int)>();
        var strays = new List<List<(int, int, int)>>();
        foreach ((int, int, int) from in cells.Keys)
        {
            // Each stray is a connected group of all cells, claimed or not. Groups that touch a
            // run are skipped further down.
            if (!seen.Add(from)) continue;

            var group = new List<(int, int, int)>();
            var queue = new Queue<(int, int, int)>();
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                (int, int, int) at = queue.Dequeue();
                group.Add(at);
                foreach ((int, int, int) next in Neighbours(at))
                    if (cells.ContainsKey(next) && seen.Add(next)) queue.Enqueue(next);
            }
            strays.Add(group);
        }

        // With a single connected group, nothing is detached from the rest, so nothing can float.
        if (strays.Count < 2) return;

        var boxes = new (bool Leg, int Outward, int Seam, (int MinX, int MaxX, int MinY, int MaxY, int MinS, int MaxS) Box)?[joints.Count];
        for (int i = 0; i < joints.Count; i++)
        {
            var line = new MobJoint(joints[i].Kind, joints[i].X, joints[i].Y, joints[i].S, joints[i].X2, joints[i].Y2);
            bool leg = line.Kind == MobJointKind.Leg;
            int outward = leg ? -1 : line.MinX >= centre ? 1 : -1;
            int seam = leg ? line.MinY : outward > 0 ? line.MaxX : line.MinX;
            // A joint that has a run is boxed by that run. A joint with no run is boxed by its
            // line alone.
            boxes[i] = (leg, outward, seam, limbs[i] != null ? BoxOf(limbs[i]!) : (line.MinX, line.MaxX, line.MinY, line.MaxY, line.S, line.S));
        }

        foreach (List<(int, int, int)> group in strays)
        {
            if (group.Any(claimed.Contains)) continue; // Touches a run: body, as printed.

            (int GX0, int GX1, int GY0, int GY1, int GS0, int GS1) = BoxOf(group);

            // Only joints whose line the group lies wholly beyond are candidates; nearness is the largest gap between the boxes on any axis.
            int owner = -1, best = int.MaxValue;
            for (int i = 0; i < joints.Count; i++)
            {
                if (boxes[i] is not (var leg, var outward, var seam, (var LX0, var LX1, var LY0, var LY1, var LS0, var LS1))) continue;
                // The group must lie entirely beyond the seam: below it for legs, and past it on
                // the outward side for arms.
                if (leg ? GY1 >= seam : outward > 0 ? GX0 <= seam : GX1 >= seam) continue;
                int gap = Math.Max(Math.Max(Gap(GX0, GX1, LX0, LX1), Gap(GY0, GY1, LY0, LY1)), Gap(GS0, GS1, LS0, LS1));
                // On a tie, the joint with the lower index keeps the group.
                if (gap >= best) continue;
                best = gap;
                owner = i;
            }
            if (owner < 0) continue;

            (limbs[owner] ?? (limbs[owner] = new List<(int, int, int)>())).AddRange(group);
            foreach ((int, int, int) at in group) claimed.Add(at);
        }
    }

    // A part floats when none of its cells touches a cell of another part.
    private static bool Floats(System.Collections.Generic.IReadOnlyList<MobPart> parts, int index,
        System.Collections.Generic.Dictionary<(int, int, int), int> owners)
    {
        var part = parts[index];
        // An empty part never counts as floating.
        if (part.Cells.Count == 0) return false;

        foreach (MobCellData cell in part.Cells)
            foreach ((int x, int y, int s) in Neighbours((cell.X, cell.Y, cell.S)))
                if (owners.TryGetValue((x, y, s), out int other) && other != index) return false;
        return true;
    }

    public static bool Floats(System.Collections.Generic.IReadOnlyList<MobPart> parts, int index) =>
        Floats(parts, index, OwnersOf(parts));
    public static int FloatingFists(System.Collections.Generic.IReadOnlyList<MobPart> parts)
    {
        var owners = OwnersOf(parts);
        int floating = 0;
        for (int i = 0; i < parts.Count; i++)
        {
            if (parts[i].Kind != MobPartKind.Arm) continue;

            // One attached arm makes the result zero. The count is non-zero only when every arm
            // floats.
            if (!Floats(parts, i, owners)) return 0;
            floating++;
        }
        return floating;
    }

    private static System.Collections.Generic.Dictionary<(int, int, int), int> OwnersOf(
        System.Collections.Generic.IReadOnlyList<MobPart> parts)
    {
        var owners = new System.Collections.Generic.Dictionary<(int, int, int), int>();
        for (int i = 0; i < parts.Count; i++)
            foreach (MobCellData cell in parts[i].Cells) owners[(cell.X, cell.Y, cell.S)] = i;
        return owners;
    }

    private static (int MinX, int MaxX, int MinY, int MaxY, int MinS, int MaxS) BoxOf(List<(int X, int Y, int S)> cells) =>
        (cells.Min(c => c.X), cells.Max(c => c.X), cells.Min(c => c.Y), cells.Max(c => c.Y), cells.Min(c => c.S), cells.Max(c => c.S));

    /// <summary>
    /// Overlapping or touching ranges give 0. For example, ranges 2..4 and 7..9 give 3.
    /// </summary>
    private static int Gap(int a0, int a1, int b0, int b1) => Math.Max(0, Math.Max(b0 - a1, a0 - b1));

    /// <summary>
    /// Six face neighbours, with no diagonals, so pieces that meet only at an edge or a corner
    /// count as separate.
    /// </summary>
    private static IEnumerable<(int, int, int)> Neighbours((int X, int Y, int S) at)
    {
        yield return (at.X + 1, at.Y, at.S);
        yield return (at.X - 1, at.Y, at.S);
        yield return (at.X, at.Y + 1, at.S);
        yield return (at.X, at.Y - 1, at.S);
        yield return (at.X, at.Y, at.S + 1);
        yield return (at.X, at.Y, at.S - 1);
    }
}
