using System.Numerics;
using Belnozo.Items;

namespace Belnozo.Rendering;

/// <summary>A limb cut into a chain of locally rigid links: each cell belongs to the band of stem
/// distance (from the cells touching the rest of the body) it falls in, and each link also carries an
/// overlap of its parent's cells so the joins stay covered while the links swing.</summary>
public sealed class TentacleChain
{
    /// <summary>Stem-distance cells one link spans at detail 1.</summary>
    public const int LinkCells = 4;

    /// <summary>Layers of its parent a link also carries at detail 1.</summary>
    public const int OverlapCells = 1;

    /// <summary>The limb's whole bend while it has no more than <see cref="FullBendLinks"/> links.</summary>
    public const float WholeBend = 2.2f;

    /// <summary>Radians of phase each link trails the one above it by, toward the tip.</summary>
    public const float Lag = 0.2f;

    /// <summary>
    /// Sway strength while stunned, used as the strength argument to Pose.
    /// </summary>
    public const float StunnedSway = 0.3f;

    /// <summary>
    /// Sway strength while dying.
    /// </summary>
    public const float DyingSway = 1.2f;

    /// <summary>Fewest links the bend is divided over.</summary>
    public const int FewestLinks = 6;

    /// <summary>Links for the whole bend.</summary>
    public const int FullBendLinks = 12;

    /// <summary>The links, parents before children.</summary>
    private readonly List<Link> _links;

    /// <summary>The primary sweep.</summary>
    public const float FirstBeat = 1.45f;

    /// <summary>The secondary beat, on the cross axis.</summary>
    public const float SecondBeat = 1.05f;

    /// <summary>A higher-frequency ripple running out toward the tip.</summary>
    public const float Ripple = 2.6f;

    /// <summary>
    /// Weight of the tip ripple on non-arm limbs. Arms get none.
    /// </summary>
    public const float RippleShare = 0.35f;

    /// <summary>
    /// Scale of the bend that trails the limb behind its drift.
    /// </summary>
    public const float TrailBend = 2f;

    /// <summary>How much drift adds to a non-arm limb's sway, and to the trail toward the tip.</summary>
    public const float DriftWrithe = 0.6f;

    /// <summary>
    /// Ripple weight for arms, which take no tip ripple.
    /// </summary>
    public const float ArmRipple = 0f;

    /// <summary>Base weight of the trail bend behind the drift.</summary>
    public const float ArmTrail = 0.4f;

    /// <summary>The links, parents before children.</summary>
    public IReadOnlyList<Link> Links => _links;

    /// <summary>The part's kind.</summary>
    public MobPartKind Kind { get; }

    /// <summary>The part's order, which offsets its phase.</summary>
    public int Order { get; }

    /// <summary>The deepest link's band depth.</summary>
    public int Deepest { get; }

    private TentacleChain(List<Link> links, MobPartKind kind, int order)
    {
        _links = links;
        Kind = kind;
        Order = order;
        // An empty chain has depth 0, so Pose still divides by at least one link.
        Deepest = links.Count == 0 ? 0 : links.Max(l => l.Depth);
    }

    /// <summary>A cell's centre.</summary>
    private static Vector3 Centre(MobCellData c) => new(c.X + 0.5f, c.Y + 0.5f, c.S + 0.5f);

    /// <summary>Neighbours touch along one axis of the unit grid.</summary>
    private static readonly (int, int, int)[] Six =
        [(1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1)];

    /// <summary>Cuts a part into links by stem distance from its cells that touch the rest of the body,
    /// or from the cell nearest the joint when none do.</summary>
    public static TentacleChain Cut(MobPart part, Func<int, int, int, bool> rest, int detail)
    {
        // Maps each cell coordinate to its index so neighbour lookups are constant time. A
        // duplicate coordinate keeps the later index.
        Dictionary<(int, int, int), int> cellAt = new(part.Cells.Count);

        for (int i = 0; i < part.Cells.Count; i++)
        {
            cellAt[(part.Cells[i].X, part.Cells[i].Y, part.Cells[i].S)] = i;
        }
        // Seeds: the cells touching the rest of the body.
        List<int> seed = new();

        for (int i = 0; i < part.Cells.Count; i++)
        {
            MobCellData c = part.Cells[i];

            foreach ((int dx, int dy, int ds) in Six)
            {
                int nx = c.X + dx, ny = c.Y + dy, ns = c.S + ds;

                // A neighbour counts as body contact only if it lies outside this part, so the
                // part's own cells never seed it.
                if (!cellAt.ContainsKey((nx, ny, ns)) && rest(nx, ny, ns))
                {
                    seed.Add(i);

                    break;
                }
            }
        }
        // With no contact, the cell nearest the joint seeds the limb.
        Vector3 joint = new(part.PivotX + 0.5f, part.PivotY + 0.5f, part.PivotS + 0.5f);

        if (seed.Count == 0 && part.Cells.Count > 0)
        {
            // Squared distance is enough because only the order matters. Ties go to the lowest
            // index.
            seed.Add(Enumerable.Range(0, part.Cells.Count).MinBy(i => Vector3.DistanceSquared(Centre(part.Cells[i]), joint)));
        }

        // Stem distance: breadth-first from every seed.
        int[] steps = new int[part.Cells.Count];
        Array.Fill(steps, -1);
        Queue<int> queue = new();

        foreach (int s in seed)
        {
            steps[s] = 0;
            queue.Enqueue(s);
        }

        while (queue.Count > 0)
        {
            int i = queue.Dequeue();
            MobCellData c = part.Cells[i];

            foreach ((int dx, int dy, int ds) in Six)
            {
                // The first visit sets the step count, so breadth-first order gives each cell its
                // shortest stem distance from any seed.
                if (cellAt.TryGetValue((c.X + dx, c.Y + dy, c.S + ds), out int n) && steps[n] < 0)
                {
                    steps[n] = steps[i] + 1;
                    queue.Enqueue(n);
                }
            }
        }
        // Bands of stem distance, four cells wide per unit of detail; cells never reached fall in band 0.
        int bandWidth = 4 * Math.Max(1, detail);
        int[] band = new int[part.Cells.Count];

        for (int i = 0; i < band.Length; i++)
        {
            // Example at detail 1 (width 4): steps 0 to 3 fall in band 0, and steps 4 to 7 fall in
            // band 1.
            band[i] = steps[i] < 0 ? 0 : steps[i] / bandWidth;
        }
        // Groups: cells of one band lying within two cells of each other.
        int[] part_ = new int[part.Cells.Count];
        Array.Fill(part_, -1);
        List<List<int>> members = new();
        List<int> bandOf = new();

        // Groups are started in band order, then by stem distance, so group indices rise with
        // band. The link-building loop relies on this ordering.
        foreach (int seedOfGroup in Enumerable.Range(0, part.Cells.Count).OrderBy(i => band[i]).ThenBy(i => steps[i]))
        {
            if (part_[seedOfGroup] >= 0)
            {
                continue;
            }
            int group = members.Count;
            List<int> seen = new() { seedOfGroup };

            part_[seedOfGroup] = group;
            members.Add(seen);
            bandOf.Add(band[seedOfGroup]);

            for (int g = 0; g < seen.Count; g++)
            {
                MobCellData c = part.Cells[seen[g]];

                // The 5×5×5 reach joins same-band cells up to two apart, including diagonals, so
                // small gaps do not split a link.
                for (int dx = -2; dx <= 2; dx++)
                {
                    for (int dy = -2; dy <= 2; dy++)
                    {
                        for (int ds = -2; ds <= 2; ds++)
                        {
                            if (cellAt.TryGetValue((c.X + dx, c.Y + dy, c.S + ds), out int n) && part_[n] < 0 && band[n] == band[seedOfGroup])
                            {
                                part_[n] = group;
                                seen.Add(n);
                            }
                        }
                    }
                }
            }
        }
        // Cells the seeds never reached join the largest band-0 group.
        int rootGroup = members.Count == 0 ? -1 : Enumerable.Range(0, members.Count).Where(m => bandOf[m] == 0).OrderByDescending(m => members[m].Count).First();

        for (int i = 0; i < part.Cells.Count; i++)
        {
            // Moving cells can leave a group empty. Such groups are skipped below rather than
            // becoming empty links.
            if (steps[i] < 0 && part_[i] != rootGroup && rootGroup >= 0)
            {
                members[part_[i]].Remove(i);
                members[rootGroup].Add(i);
                part_[i] = rootGroup;
            }
        }
        // A group's parent is the group one band up that it touches most; groups without one pivot at
        // the seeds' centre.
        Vector3 restCentre = seed.Count > 0 ? seed.Aggregate(Vector3.Zero, (sum, i) => sum + Centre(part.Cells[i])) / seed.Count : joint;
        List<Link> chain = new();
        Dictionary<int, int> chainOfGroup = new();

        // Parents are visited first. This ensures chainOfGroup holds every band-above group before
        // its children look it up, and keeps Links in parent-before-child order.
        foreach (int group in Enumerable.Range(0, members.Count).Where(m => members[m].Count > 0).OrderBy(m => bandOf[m]))
        {
            int parent = -1, contact = -1;
            List<int> overlap = new(), overlapParents = new();

            if (bandOf[group] > 0)
            {
                Dictionary<int, int> touching = new();

                foreach (int i in members[group])
                {
                    MobCellData c = part.Cells[i];

                    foreach ((int dx, int dy, int ds) in Six)
                    {
                        if (cellAt.TryGetValue((c.X + dx, c.Y + dy, c.S + ds), out int n))
                        {
                            int m = part_[n];

                            // Only groups one band up that already have a link can be parents. A
                            // group with none falls back to pivoting at the seeds' centre as a
                            // root.
                            if (m != group && bandOf[m] == bandOf[group] - 1 && chainOfGroup.ContainsKey(m))
                            {
                                touching[m] = touching.GetValueOrDefault(m) + 1;
                            }
                        }
                    }
                }

                if (touching.Count > 0)
                {
                    // Ties in touch count go to whichever group the dictionary enumerates first.
                    int winner = touching.MaxBy(p => p.Value).Key;

                    contact = winner;
                    parent = chainOfGroup[winner];

                    foreach (int i in members[group])
                    {
                        MobCellData c = part.Cells[i];

                        foreach ((int dx, int dy, int ds) in Six)
                        {
                            if (cellAt.TryGetValue((c.X + dx, c.Y + dy, c.S + ds), out int n) && part_[n] == winner)
                            {
                                // A child cell is added once per parent neighbour it touches, so
                                // it weighs more in the pivot average the more contacts it has.
                                overlap.Add(i);

                                if (!overlapParents.Contains(n))
                                {
                                    overlapParents.Add(n);
                                }
                            }
                        }
                    }
                }
            }
            // The pivot sits midway between the touching cells on both sides of the join.
            Vector3 pivot = parent < 0 || overlap.Count == 0
                ? restCentre
                : (overlap.Aggregate(Vector3.Zero, (sum, i) => sum + Centre(part.Cells[i])) / overlap.Count
                + overlapParents.Aggregate(Vector3.Zero, (sum, i) => sum + Centre(part.Cells[i])) / overlapParents.Count) * 0.5f;
            // The link's axis runs from its pivot to its cells' centroid.
            Vector3 along = members[group].Aggregate(Vector3.Zero, (sum, i) => sum + Centre(part.Cells[i])) / members[group].Count - pivot;

            // When the centroid sits on the pivot, the axis falls back to straight down.
            along = along.LengthSquared() > 1e-4f ? Vector3.Normalize(along) : -Vector3.UnitY;

            Link link = new() { Parent = parent, Depth = bandOf[group], Pivot = pivot, Along = along };

            foreach (int i in members[group])
            {
                link.Cells.Add(part.Cells[i]);
            }
            // The overlap: the parent cells touched, grown `detail` layers into the parent group.
            HashSet<int> transition = new(overlapParents);
            List<int> front = new(overlapParents);

            // Detail 1 keeps only the touched parent cells. Each extra level of detail adds one
            // more layer, staying inside the contact group.
            for (int layer = 1; layer < Math.Max(1, detail) && contact >= 0; layer++)
            {
                List<int> next = new();

                foreach (int i in front)
                {
                    MobCellData c = part.Cells[i];

                    foreach ((int dx, int dy, int ds) in Six)
                    {
                        if (cellAt.TryGetValue((c.X + dx, c.Y + dy, c.S + ds), out int n) && part_[n] == contact && transition.Add(n))
                        {
                            next.Add(n);
                        }
                    }
                }
                front = next;
            }

            foreach (int n in transition)
            {
                link.Overlap.Add(part.Cells[n]);
            }
            // Record the index before adding, so it equals the link's position in the chain.
            chainOfGroup[group] = chain.Count;
            chain.Add(link);
        }

        return new TentacleChain(chain, part.Kind, part.Order);
    }

    /// <summary>The poses for every link at one instant. <paramref name="strength"/> scales the sway;
    /// <paramref name="drift"/> adds to it and bends the limb to trail behind the motion.</summary>
    public void Pose(float time, float strength, Span<Matrix4x4> into, Vector3 drift = default)
    {
        // Fixed per-part phase offset, so limbs of one creature are out of step. Arms get an extra
        // shift.
        float hold = Order * 1.37f + (Kind == MobPartKind.Arm ? 0.7f : 0f);
        // Limbs with more than FullBendLinks links get a proportionally smaller total bend.
        // Example: Deepest 23 gives 2.2 × 12/24 = 1.1.
        float amplitude = WholeBend * MathF.Min(1f, FullBendLinks / (Deepest + 1f));
        // Drift speed is capped at 1.5, so fast motion stops adding writhe.
        float wind = MathF.Min(1.5f, drift.Length());
        float tipWave = Kind == MobPartKind.Arm ? 0f : RippleShare;

        // Per-link angle: the bend divided over at least FewestLinks links. Example: Deepest 2
        // divides by 6, not 3.
        float swell = amplitude / Math.Max(FewestLinks, Deepest + 1) * strength * (1f + (Kind == MobPartKind.Arm ? 0f : DriftWrithe) * wind);
        Vector3 from = -drift;

        // The trail direction never points along +Z. For arms it also never points up.
        if (from.Z > 0f) { from.Z = 0f; }
        bool write = Kind == MobPartKind.Arm;

        if (write && from.Y > 0f) { from.Y = 0f; }
        float length = MathF.Min(1.5f, from.Length());

        // Normalize only above a small length, so a near-zero drift leaves a zero direction rather
        // than dividing by zero.
        if (length > 1e-3f) { from /= from.Length(); }
        // Trail bend per link scales with capped drift length and is spread like the sway. Arms
        // use only ArmTrail of it.
        float brush = 2f * (write ? ArmTrail : 1f) * length * MathF.Min(1f, FullBendLinks / (Deepest + 1f)) / Math.Max(FewestLinks, Deepest + 1);

        for (int i = 0; i < _links.Count; i++)
        {
            Link l = _links[i];
            float depth = l.Depth;
            float share = depth / Math.Max(1, Deepest);
            // Links near the seeds swing at 0.55 of the angle, and the deepest at 1.45.
            float angle = swell * (0.55f + 0.9f * share);

            // Two axes across the link, each waving at its own frequency and lagging with depth.
            Vector3 axis = l.Along;
            // Choose a reference axis not near-parallel to the link axis, so the cross products
            // below stay non-zero.
            Vector3 u = MathF.Abs(axis.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX;
            Vector3 v = Vector3.Normalize(Vector3.Cross(axis, u));
            Vector3 w = Vector3.Normalize(Vector3.Cross(axis, v));
            float beat = MathF.Sin(time * FirstBeat - depth * Lag + hold);
            float beatAlt = MathF.Sin(time * SecondBeat - depth * Lag * 0.85f + hold * 1.9f + 1.3f);
            float wave = MathF.Sin(time * Ripple - depth * Lag * WholeBend + hold * DriftWrithe + ArmTrail);
            Matrix4x4 sway = Matrix4x4.CreateFromAxisAngle(v, angle * (beat + tipWave * wave)) * Matrix4x4.CreateFromAxisAngle(w, angle * 0.8f * beatAlt);
            Vector3 trail = Vector3.Cross(axis, from);
            float height = trail.Length();

            // Bend the link to trail behind the drift, more toward the tip.
            if (height > 1e-3f)
            {
                // Rotate about the axis perpendicular to both the link and the trail direction, so
                // the link leans toward the trail.
                sway *= Matrix4x4.CreateFromAxisAngle(trail / height, brush * height * (ArmTrail + DriftWrithe * share));
            }
            // Rotate about the pivot: move it to the origin, rotate, then move back.
            Matrix4x4 posed = Matrix4x4.CreateTranslation(-l.Pivot) * sway * Matrix4x4.CreateTranslation(l.Pivot);

            // Compose with the parent's already-written pose, so swings accumulate down the limb.
            // This requires parents earlier in the list.
            into[i] = l.Parent < 0 ? posed : posed * into[l.Parent];
        }
    }

    /// <summary>Cuts every moving part of a blueprint into a chain, leaving lit cells out.</summary>
    public static List<TentacleChain> Chains(MobBlueprint print)
    {
        // Lit cells are dropped before splitting, so they neither join a link nor count as body
        // contact.
        List<MobCellData> dark = print.Cells.Where(c => !WorldBossRig.Lit(c.Material)).ToList();
        MobBlueprint shadow = new() { Cells = dark, Joints = print.Joints, Feet = print.Feet, Hands = print.Hands, Detail = Math.Max(1, print.Detail) };
        HashSet<(int, int, int)> filled = new(dark.Select(c => (c.X, c.Y, c.S)));

        // The first split part is skipped and never becomes a chain. Contact tests use only the
        // remaining dark cells.
        return MobParts.Split(shadow).Skip(1).Where(p => p.Cells.Count > 0).Select(p => Cut(p, (x, y, s) => filled.Contains((x, y, s)), shadow.Detail)).ToList();
    }

    /// <summary>One instant's transform for every cell a set of chains owns. A cell no chain owns is
    /// absent.</summary>
    public static Dictionary<(int, int, int), Matrix4x4> PoseCells(IEnumerable<TentacleChain> chains, float time, float strength, Vector3 drift = default)
    {
        Dictionary<(int, int, int), Matrix4x4> posed = new();

        foreach (TentacleChain chain in chains)
        {
            Matrix4x4[] pose = new Matrix4x4[chain.Links.Count];

            chain.Pose(time, strength, pose, drift);

            for (int i = 0; i < pose.Length; i++)
            {
                foreach (MobCellData c in chain.Links[i].Cells)
                {
                    // A cell in more than one chain takes the pose of the last chain listed.
                    // Overlap cells are not posed here.
                    posed[(c.X, c.Y, c.S)] = pose[i];
                }
            }
        }

        return posed;
    }

    /// <summary>Maps design canvas coordinates to model cell coordinates.</summary>
    public static Matrix4x4 CanvasToModel
    {
        get
        {
            (int ox, int oy, int os) = MobDesign.ChunkCellOf(0, 0, 0);
            (int xx, int xy, int xs) = MobDesign.ChunkCellOf(1, 0, 0);
            (int yx, int yy, int ys) = MobDesign.ChunkCellOf(0, 1, 0);
            (int sx, int sy, int ss) = MobDesign.ChunkCellOf(0, 0, 1);

            // Columns come from the images of the unit steps and the origin, so the mapping is
            // affine only if ChunkCellOf is.
            return new Matrix4x4(
                xx - ox, xy - oy, xs - os, 0f,
                yx - ox, yy - oy, ys - os, 0f,
                sx - ox, sy - oy, ss - os, 0f,
                ox, oy, os, 1f);
        }
    }

    /// <summary>One link of a limb: its cells, the parent cells it overlaps, and its joint.</summary>
    public sealed class Link
    {
        /// <summary>Index of the parent link, or -1 at a seed.</summary>
        public int Parent { get; init; }

        /// <summary>Band depth below the seeds.</summary>
        public int Depth { get; init; }

        /// <summary>The swing joint, between this link's cells and its parent's.</summary>
        public Vector3 Pivot { get; init; }

        /// <summary>The link's own axis, from its pivot toward its cells.</summary>
        public Vector3 Along { get; init; }

        /// <summary>The link's own cells, rigid while it swings about <see cref="Pivot"/>.</summary>
        public List<MobCellData> Cells { get; } = new List<MobCellData>();

        /// <summary>The parent cells this link rides over.</summary>
        public List<MobCellData> Overlap { get; } = new List<MobCellData>();
    }
}
