using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Items;

/// <summary>
/// The built-in world boss designs, seeded into any mob database that lacks
/// them.
/// </summary>
public static class WorldBossSeeds
{
    public const string TempestId = "hollow_tempest";
    public const string ShardwingId = "shardwing";
    public const string HoundId = "hollow_hound";

    /// <summary>
    /// Source tags that mark rows made from these seeds.
    /// </summary>
    public const string TempestSource = "WorldBoss/hollow_tempest/round";
    public const string SnoutSource = "WorldBoss/hollow_tempest/snout";
    public const string FirstCutSource = "WorldBoss/hollow_tempest";
    public const string FineCutSource = "WorldBoss/hollow_tempest/fine";
    public const string ShardwingSource = "WorldBoss/shardwing";
    public const string HoundSource = "WorldBoss/hollow_hound";

    /// <summary>The fine cut's drawing print (DrawingPrint): fine-cut rows
    /// that still carry it are redrawn from the current cut.</summary>
    public const ulong FineCutPrint = 5_148_834_554_399_620_581UL;

    /// <summary>The snout cut's drawing print: snout rows that still carry
    /// it are redrawn from the current cut.</summary>
    public const ulong SnoutPrint = 4_803_712_323_157_080_953UL;

    public const string GunshipId = "warbird";

    /// <summary>
    /// Whether a blueprint carries one of the world boss source tags.
    /// </summary>
    public static bool IsSeed(MobBlueprint print)
        => print.Source.StartsWith("WorldBoss/", StringComparison.Ordinal);

    public static void SeedInto(MobDatabase database)
    {
        // A seed is skipped if any row carries its source tag or any row already uses its id, so a
        // renamed copy or a user design that took the id is never overwritten.
        if (!database.All.Any(m => m.Source == ShardwingSource)
            && database.Find(ShardwingId) == null) database.Save(Shardwing());
        if (!database.All.Any(m => m.Source == HoundSource)
            && database.Find(HoundId) == null) database.Save(HollowHound());

        // First-cut rows are removed.
        foreach (var obsolete in database.All.Where(m => m.Source == FirstCutSource).ToList())
            database.Delete(obsolete.Id);

        // Rows that still carry a known older print are redrawn from the
        // current cut.
        foreach (var stale in database.All.Where(m =>
            (m.Source == FineCutSource && DrawingPrint(m) == FineCutPrint)
            || (m.Source == SnoutSource && DrawingPrint(m) == SnoutPrint)).ToList())
            database.Save(Redraw(stale, Tempest()));

        // This runs after the redraw pass on purpose: a redrawn row now carries TempestSource, so
        // no second Tempest is saved next to it.
        if (!database.All.Any(m => m.Source == TempestSource)
            && database.Find(TempestId) == null) database.Save(Tempest());
    }

    /// <summary>
    /// Copies the drawing (cells, weak points, joints, feet, hands, detail,
    /// canvas version) and the source tag of <paramref name="drawn"/> onto
    /// <paramref name="design"/>, which keeps all its other fields.
    /// </summary>
    public static MobBlueprint Redraw(MobBlueprint design, MobBlueprint drawn)
    {
        design.Cells = drawn.Cells;
        design.WeakPoints = drawn.WeakPoints;
        design.Joints = drawn.Joints;
        design.Feet = drawn.Feet;
        design.Hands = drawn.Hands;
        design.Detail = drawn.Detail;
        design.CanvasVersion = drawn.CanvasVersion;
        design.Source = drawn.Source;
        return design;
    }

    /// <summary>
    /// The shape identity of a blueprint: 64-bit FNV-1a over the name, the
    /// cells, the weak points and the joints, and nothing else.
    /// </summary>
    public static ulong DrawingPrint(MobBlueprint print)
    {
        // 64-bit FNV-1a offset basis; the multiplier below is the 64-bit FNV prime, and the
        // multiply wraps silently outside a checked context.
        ulong hash = 14695981039346656037UL;
        // Negative values are cast to ulong as their two's-complement bits, so -1 mixes in as all
        // ones.
        void Mix(long value) { hash = (hash ^ (ulong)value) * 1099511628211UL; }
        foreach (char c in print.Name) Mix(c);
        // The -1 ends the name, so a name's last characters can never be read as the first cell's
        // coordinates.
        Mix(-1);
        // Cells are sorted before mixing so the print does not depend on the stored order; weak
        // points and joints are mixed in stored order, so reordering them changes the print.
        foreach (var cell in print.Cells.OrderBy(c => c.X).ThenBy(c => c.Y).ThenBy(c => c.S))
        { Mix(cell.X); Mix(cell.Y); Mix(cell.S); Mix((int)cell.Material); }
        foreach (var mark in print.WeakPoints) { Mix(mark.X); Mix(mark.Y); Mix(mark.S); }
        foreach (var joint in print.Joints)
        { Mix((int)joint.Kind); Mix(joint.X); Mix(joint.Y); Mix(joint.S); Mix(joint.X2); Mix(joint.Y2); }
        return hash;
    }

    /// <summary>
    /// Each entry is the muzzle X with the barrel's Y and Z; the breech always starts at X=31, so a
    /// muzzle X below 38 leaves a breech with no bore.
    /// </summary>
    public static readonly (int X, int Y, int Z)[] GunMuzzles =
    {
        (48, 10, 16), (48, 10, 44),
    };

    /// <summary>
    /// Fits a biplane with one gun barrel per muzzle: an iron breech block,
    /// copper rings on top of it, and an iron bore wrapped in steel running
    /// out to the muzzle, with two iron bands along it.
    /// The muzzle coordinates live here with the pieces: one edit moves both.
    /// </summary>
    public static VehicleBlueprint Gunship(VehicleBlueprint biplane)
    {
        biplane.Id = GunshipId;
        biplane.Name = "Gunship Biplane";

        // Keyed by position so a gun piece replaces whatever biplane cell sat there instead of
        // adding a second cell at the same spot.
        var cells = biplane.Cells.ToDictionary(c => (c.X, c.Y, c.Z));
        void Put(int cx, int cy, int cz, BlockType block)
        {
            cells[(cx, cy, cz)] = new VehicleCellData { X = cx, Y = cy, Z = cz, Block = block };
        }

        foreach (var (muzzleX, gunY, gunZ) in GunMuzzles)
        {
            // Breech block: a 7-long, 3-by-3 iron box from X=31 to 37 around the barrel line.
            for (int x = 31; x <= 37; x++)
                for (int y = gunY - 1; y <= gunY + 1; y++)
                    for (int z = gunZ - 1; z <= gunZ + 1; z++)
                        Put(x, y, z, BlockType.ForgeIron);
            // Copper rings along the top of the breech.
            for (int x = 32; x <= 35; x++)
                for (int z = gunZ - 1; z <= gunZ + 1; z++)
                    Put(x, gunY + 2, z, BlockType.ForgeCopper);
            // The bore runs from 38 up to and including the muzzle X, so (48, ...) gives an
            // 11-cell barrel.
            for (int x = 38; x <= muzzleX; x++)
            {
                Put(x, gunY, gunZ, BlockType.ForgeIron);
                // The four corner offsets are steel on every slice; the two side offsets only on
                // even X, so the sides read as ribbing and odd slices show the iron bore at the
                // sides.
                foreach (var (dy, dz) in new[]
                    { (-1, -1), (-1, 1), (1, -1), (1, 1), (0, -1), (0, 1) })
                    if (dy != 0 || x % 2 != 1) Put(x, gunY + dy, gunZ + dz, BlockType.ForgeSteel);
            }
            // The bands are put after the bore, so at X=41 and 46 the full 3-by-3 becomes iron,
            // covering the steel there.
            foreach (var x in new[] { 41, 46 })
                for (int dy = -1; dy <= 1; dy++)
                    for (int dz = -1; dz <= 1; dz++)
                        Put(x, gunY + dy, gunZ + dz, BlockType.ForgeIron);
        }

        biplane.Cells = cells.Values.ToList();
        // Widens SpanX to reach past the furthest muzzle: with 48 that is at least 50. SpanX is
        // never narrowed.
        biplane.SpanX = Math.Max(biplane.SpanX, GunMuzzles.Max(m => m.X) + 2);
        return biplane;
    }

    private readonly record struct HeadBox(int X0, int X1, int Y0, int Y1, int S0, int S1);

    /// <summary>
    /// A seeded voxel canvas the boss designs are carved on.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Security", "CA5394", Justification = "Deterministic cosmetic cave painting for a checked-in asset definition, not a security boundary.")]
    private sealed class Sculpt(int seed, int detail = 1)
    {
        private readonly Dictionary<(int X, int Y, int S), MobMaterial> _cells = new();
        /// <summary>
        /// Every random draw comes from this one generator, so any added, removed or reordered
        /// random call changes every later cell of the design.
        /// </summary>
        private readonly Random _random = new(seed);
        private readonly MobDesign _canvas = new(detail);

        public int Detail => _canvas.Detail;

        public void Set(int x, int y, int s, MobMaterial material)
        {
            // Cells outside the canvas are dropped silently, so shapes may run past the edges and
            // just get clipped.
            if (_canvas.Fits(x, y, s)) _cells[(x, y, s)] = material;
        }

        /// <summary>
        /// The frontmost (highest s) cell at (x, y), or the canvas middle
        /// where that column is empty.
        /// </summary>
        public int FrontAt(int x, int y)
        {
            // Scans every cell, so each call costs a pass over the whole canvas.
            int front = -1;
            foreach (var key in _cells.Keys)
                if (key.X == x && key.Y == y && key.S > front) front = key.S;
            return front < 0 ? _canvas.CanvasMiddle : front;
        }

        public void Box(int x0, int x1, int y0, int y1, int s0, int s1, MobMaterial material, bool onlyOver = false)
        {
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    for (int s = s0; s <= s1; s++)
                        if (!onlyOver || _cells.ContainsKey((x, y, s))) Set(x, y, s, material);
        }

        public void Blob(float cx, float cy, float cs, float rx, float ry, float rs,
            MobMaterial material, float rough)
        {
            // The scan box is two cells wider than the radius on each side so that rough edges
            // pushed outward still fall inside it.
            for (int x = (int)(cx - rx - 2); x <= cx + rx + 2; x++)
                for (int y = (int)(cy - ry - 2); y <= cy + ry + 2; y++)
                    for (int s = (int)(cs - rs - 2); s <= cs + rs + 2; s++)
                    {
                        float dx = (x - cx) / rx, dy = (y - cy) / ry, ds = (s - cs) / rs;
                        float d = dx * dx + dy * dy + ds * ds;
                        // Edge wobbles around 1 by up to rough: with rough 0.22 a cell counts as
                        // inside anywhere from d 0.78 to 1.22. One draw is taken for every cell in
                        // the box, even empty ones.
                        float edge = 1 + ((float)_random.NextDouble() - 0.5f) * 2 * rough;
                        if (d <= edge) Set(x, y, s, material);
                    }
        }

        /// <summary>
        /// A rounded box head: edge and corner cells dropped at random (55%),
        /// face cells other than the front plate pitted (8%), and a dark eye
        /// band just in front of it.
        /// </summary>
        public HeadBox Head(int x0, int x1, int y0, int y1, int s0, int s1)
        {
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    for (int s = s0; s <= s1; s++)
                    {
                        // cut counts how many of the three axes sit on a face; 2 means an edge, 3
                        // a corner, 1 a plain face cell.
                        int cut = (x == x0 || x == x1 ? 1 : 0) + (y == y0 || y == y1 ? 1 : 0)
                            + (s == s0 || s == s1 ? 1 : 0);
                        if (cut >= 2 && _random.NextDouble() < 0.55) continue;
                        // The front plate (s1) is never pitted, so the face painted later always
                        // has cells behind it.
                        if (cut == 1 && s != s1 && _random.NextDouble() < 0.08) continue;
                        Set(x, y, s, MobMaterial.HairBlack);
                    }

            // A dark eye band in front of the head, near its top.
            for (int x = x0 + 1; x <= x1 - 1; x++)
                if (_random.NextDouble() < 0.7) Set(x, y1 - 3, s1 + 1, MobMaterial.EyeDark);
            return new HeadBox(x0, x1, y0, y1, s0, s1);
        }

        /// <summary>
        /// Paints a face on a head's front plate: a dark plate, two slanted
        /// crystal eyes and an arch of bone teeth. Returns the weak point at
        /// the mouth.
        /// </summary>
        public MobMarkData Face(HeadBox head, bool big)
        {
            int plane = head.S1;
            int width = head.X1 - head.X0 + 1;
            int centre = (head.X0 + head.X1) / 2;

            // A dark plate across the head's front.
            Box(head.X0 + 1, head.X1 - 1, head.Y0 + 1, head.Y1 - 1,
                plane, plane, MobMaterial.EyeDark);

            int eyeY = head.Y1 - (big ? 5 : 4);
            int eyeReach = big ? 3 : 2;
            int eyeWidth = big ? 3 : 2;
            for (int side = -1; side <= 1; side += 2)
            {
                // Eyes sit eyeReach either side of the centre; on an even width the right eye
                // moves one cell right, since centre rounds down. With width 15 and big, the left
                // eye spans centre-5 to centre-3.
                int start = centre + side * eyeReach + (side > 0 ? 0 : -eyeWidth + 1)
                    + (side > 0 && width % 2 == 0 ? 1 : 0);
                for (int cell = 0; cell < eyeWidth; cell++)
                {
                    // along runs from the inner end outward on both sides, so each eye slopes down
                    // toward the outside by along/2.
                    int along = side > 0 ? cell : eyeWidth - 1 - cell;
                    Set(start + cell, eyeY - along / 2, plane, MobMaterial.Crystal);
                    Set(start + cell, eyeY - along / 2 + 1, plane, MobMaterial.Crystal);
                }
            }

            int gap = head.Y0 + (big ? 4 : 3);
            int reach = big ? 5 : 4;
            for (int offset = -reach; offset <= reach; offset++)
            {
                // The teeth rise with distance from the middle, forming an arch: with big, offset
                // 5 sits round(2.75) = 3 rows above the gap.
                int height = (int)MathF.Round(MathF.Abs(offset) * (big ? 0.55f : 0.5f));
                int y = gap + height;
                // Even offsets sit on the arch; odd ones, except at the very ends, hang two rows
                // lower, so the upper and lower teeth interleave.
                if ((offset & 1) == 0)
                    Set(centre + offset, y, plane, MobMaterial.Bone);
                else if (Math.Abs(offset) < reach)
                    Set(centre + offset, y - 2, plane, MobMaterial.Bone);
            }
            Set(centre - 2, gap - 1, plane, MobMaterial.Bone);
            Set(centre + 2, gap - 1, plane, MobMaterial.Bone);
            // The weak point is the mouth gap on the front plate, at the head's centre column.
            return new MobMarkData { X = centre, Y = gap, S = plane };
        }

        public void Tube(Vector3 a, Vector3 b, float r0, float r1, MobMaterial material)
            => Path(new[] { a, b }, r0, r1, material);

        public void Path(IReadOnlyList<Vector3> points, float r0, float r1, MobMaterial material)
        {
            float total = 0;
            for (int i = 1; i < points.Count; i++) total += Vector3.Distance(points[i - 1], points[i]);
            float done = 0;
            for (int i = 1; i < points.Count; i++)
            {
                var from = points[i - 1];
                var to = points[i];
                float length = Vector3.Distance(from, to);
                // About three samples per unit of length, and at least one, so the balls overlap
                // without holes.
                int steps = Math.Max(1, (int)MathF.Ceiling(length * 3));
                for (int i2 = 0; i2 <= steps; i2++)
                {
                    float t = (float)i2 / steps;
                    var point = Vector3.Lerp(from, to, t);
                    // The radius tapers over the whole path length, not each segment; a
                    // zero-length path keeps r0.
                    float ramp = total <= 0 ? 0 : (done + length * t) / total;
                    float radius = r0 + (r1 - r0) * ramp;
                    Ball(point, radius, material);
                }
                done += length;
            }
        }

        private void Ball(Vector3 p, float r, MobMaterial material)
        {
            int reach = (int)MathF.Ceiling(r);
            for (int x = (int)MathF.Floor(p.X) - reach; x <= MathF.Ceiling(p.X) + reach; x++)
                for (int y = (int)MathF.Floor(p.Y) - reach; y <= MathF.Ceiling(p.Y) + reach; y++)
                    for (int s = (int)MathF.Floor(p.Z) - reach; s <= MathF.Ceiling(p.Z) + reach; s++)
                    {
                        // Distances are taken to cell centres, hence the +0.5.
                        float dx = x + 0.5f - p.X, dy = y + 0.5f - p.Y, ds = s + 0.5f - p.Z;
                        if (dx * dx + dy * dy + ds * ds <= r * r) Set(x, y, s, material);
                    }
        }

        public void Speckle(MobMaterial material, float share)
        {
            // The keys are copied first because the loop writes back into the dictionary.
            foreach (var key in _cells.Keys.ToList())
            {
                var material_here = _cells[key];
                // Bone and crystal, the teeth, eyes and chest patches, are never speckled over.
                if (material_here == MobMaterial.Bone || material_here == MobMaterial.Crystal)
                    continue;
                if (_random.NextDouble() < share) _cells[key] = material;
            }
        }

        public List<MobCellData> Cells()
        {
            var design = MobDesign.FromBlueprint(new MobBlueprint
            {
                Detail = _canvas.Detail,
                Cells = _cells.Select(kv => new MobCellData
                { X = kv.Key.X, Y = kv.Key.Y, S = kv.Key.S, Material = kv.Value }).ToList(),
            });
            // Floaters are cut only here, after all painting, so cells left unattached by the
            // random carving are dropped from the result.
            design.PruneFloaters();
            return design.Cells.Select(kv => new MobCellData
            { X = kv.Key.X, Y = kv.Key.Y, S = kv.Key.S, Material = kv.Value })
                .OrderBy(c => c.Y).ThenBy(c => c.X).ThenBy(c => c.S).ToList();
        }
    }

    public static MobBlueprint Tempest() => WorldBossSculpt.Tempest();

    public static MobBlueprint FirstCut()
    {
        var sculpt = new Sculpt(32319);

        // The body: two blobs banded with dark rings, three necks, three
        // heads, and a crystal patch on the chest.
        sculpt.Blob(32, 29, 15, 9.5f, 12.5f, 7.5f, MobMaterial.HairBlack, .22f);
        sculpt.Blob(32, 22, 15, 6.5f, 5.5f, 6, MobMaterial.HairBlack, .25f);
        for (int i = 0; i < 4; i++)
            sculpt.Box(23, 41, 24 + i * 4, 24 + i * 4, 9 + (i & 1), 21 - (i & 1),
                MobMaterial.EyeDark, true);
        sculpt.Tube(new Vector3(25, 35, 15f), new Vector3(16, 39, 16), 3.2f, 2.6f,
            MobMaterial.HairBlack);
        sculpt.Tube(new Vector3(39, 35, 15f), new Vector3(48, 39, 16), 3.2f, 2.6f,
            MobMaterial.HairBlack);
        sculpt.Tube(new Vector3(32, 37, 15f), new Vector3(32, 43, 17), 4.2f, 3.6f,
            MobMaterial.HairBlack);
        var frontHead = sculpt.Head(25, 39, 41, 55, 10, 24);
        var leftHead = sculpt.Head(6, 19, 33, 46, 9, 22);
        var rightHead = sculpt.Head(45, 58, 33, 46, 9, 22);
        // Taken before the crystal patch is painted, so the chest weak point marks the body's
        // front surface at (32, 30).
        int frontOutsideZ = sculpt.FrontAt(32, 30);
        for (int dx = -2; dx <= 2; dx++)
            for (int dy = -2; dy <= 2; dy++)
                if (Math.Abs(dx) + Math.Abs(dy) <= 3)
                    sculpt.Set(32 + dx, 30 + dy, sculpt.FrontAt(32 + dx, 30 + dy),
                        MobMaterial.Crystal);
        foreach (var (tx, ty) in new[] { (29, 33), (28, 35), (35, 33), (36, 35), (30, 26), (34, 26), (31, 24) })
            sculpt.Set(tx, ty, sculpt.FrontAt(tx, ty), MobMaterial.Crystal);

        // Four winding legs from the belly down to the floor.
        var finCurves = new[]
        {
            (Root: new Vector3(25.5f, 18, 13), Amp: 4f, Phase: 0f),
            (Root: new Vector3(30, 16, 18), Amp: 3f, Phase: 1.7f),
            (Root: new Vector3(35, 16, 12), Amp: 3f, Phase: 3.1f),
            (Root: new Vector3(39.5f, 18, 17), Amp: 4f, Phase: 4.4f),
        };
        var finTips = new List<(int X, int Y, int Z)>();
        var feet = new List<MobMarkData>();
        foreach (var fin in finCurves)
        {
            var points = new List<Vector3>();
            for (int step = 0; step <= 16; step++)
            {
                float t = step / 16f;
                // Each leg drops from its root height to y 0 at the tip while swinging outward by
                // 4 away from the middle column 32.
                float y = fin.Root.Y * (1 - t);
                float x = fin.Root.X + MathF.Sin(fin.Phase + t * 4.2f) * fin.Amp * t
                    + (fin.Root.X < 32 ? -4 : 4) * t;
                float z = fin.Root.Z + MathF.Cos(fin.Phase * 0.7f + t * 3.1f) * 2.2f * t;
                points.Add(new Vector3(x, y, z));
            }
            sculpt.Path(points, 2.7f, 1.0f, MobMaterial.HairBlack);
            var tip = points[^1];
            int tipX = (int)MathF.Round(tip.X), tipZ = (int)MathF.Round(tip.Z);
            // A foot cell and mark on the floor under the tip.
            sculpt.Set(tipX, 0, tipZ, MobMaterial.HairBlack);
            feet.Add(new MobMarkData { X = tipX, Y = 0, S = tipZ });
            // The leg joint is cut near the root.
            var early = points[3];
            finTips.Add(((int)MathF.Round(early.X), (int)MathF.Round(early.Y), (int)MathF.Round(early.Z)));
        }

        // Four winding arms: two from the side heads, two from the body.
        var spineCurves = new[]
        {
            (Root: new Vector3(6, 39, 15), Last: new Vector3(0.5f, 58, 13), Amp: 5f, Phase: 0.4f),
            (Root: new Vector3(58, 39, 15), Last: new Vector3(63.5f, 58, 17), Amp: 5f, Phase: 2.2f),
            (Root: new Vector3(23, 27, 15), Last: new Vector3(2, 12, 16), Amp: 4f, Phase: 1.1f),
            (Root: new Vector3(41, 27, 15), Last: new Vector3(62, 10, 14), Amp: 4f, Phase: 3.6f),
        };
        var handTips = new List<(int X, int Y, int Z)>();
        foreach (var spine in spineCurves)
        {
            var points = new List<Vector3>();
            for (int step = 0; step <= 16; step++)
            {
                float t = step / 16f;
                var point = Vector3.Lerp(spine.Root, spine.Last, t);
                point.Y += MathF.Sin(spine.Phase + t * MathF.PI * 1.5f) * spine.Amp * t;
                point.Z += MathF.Cos(spine.Phase + t * 5f) * 1.8f * t;
                points.Add(point);
            }
            sculpt.Path(points, 2.3f, 0.9f, MobMaterial.HairBlack);
            // The arm joint is cut near the root.
            var marker = points[2];
            handTips.Add(((int)MathF.Round(marker.X), (int)MathF.Round(marker.Y), (int)MathF.Round(marker.Z)));
        }
        // Iron is speckled first; the dark fur pass can then paint over some iron cells.
        sculpt.Speckle(MobMaterial.Iron, .05f);
        sculpt.Speckle(MobMaterial.FurDark, .08f);

        // Faces are painted after speckling so the eyes and teeth keep their exact colours.
        var weakPoints = new List<MobMarkData>
        {
            sculpt.Face(frontHead, true),
            sculpt.Face(leftHead, false),
            sculpt.Face(rightHead, false),
            new MobMarkData { X = 32, Y = 30, S = frontOutsideZ },
        };

        // Prune floaters, once.
        var cells = sculpt.Cells();

        var blueprint = new MobBlueprint
        {
            Id = TempestId,
            Name = "The Hollow Tempest",
            Cells = cells,
            Feet = feet,
            WeakPoints = weakPoints,
        };
        blueprint.Joints = finTips.Select(c => JointRun(cells, MobJointKind.Leg, c))
            .OfType<MobJointData>().Where(j => Limbs(cells, j, sculpt.Detail)).Take(4).ToList();
        blueprint.Joints.AddRange(handTips.Select(c => JointRun(cells, MobJointKind.Arm, c))
            .OfType<MobJointData>().Where(j => Limbs(cells, j, sculpt.Detail)).Take(4));
        blueprint.HealthPoints = 2000;
        blueprint.DamagePoints = 40;
        blueprint.HeightMetres = 30;
        blueprint.WalkSpeedMetres = 2;
        blueprint.ChaseSpeedMetres = 4;
        blueprint.AttackRangeMetres = 6;
        blueprint.AggroRangeMetres = 60;
        blueprint.ExperienceReward = 500;
        blueprint.DropChance = 0;
        blueprint.Source = FirstCutSource;
        blueprint.WorldBoss = new WorldBossCard();
        blueprint.CanvasVersion = 4;

        return MobDesign.FromBlueprint(blueprint)
            .ToBlueprint(TempestId, blueprint, learnLimbs: false);
    }

    /// <summary>
    /// The joint across the solid run of cells through a cut point: along X
    /// for legs, along Y for arms. The run starts at the nearest solid cell
    /// within five of the cut; null when there is none.
    /// </summary>
    private static MobJointData? JointRun(List<MobCellData> cells, MobJointKind kind, (int X, int Y, int S) cut)
    {
        var lookup = cells.Select(c => (c.X, c.Y, c.S)).ToHashSet();
        bool Solid(int a) => kind == MobJointKind.Leg ? lookup.Contains((a, cut.Y, cut.S))
            : lookup.Contains((cut.X, a, cut.S));
        int cutAlong = kind == MobJointKind.Leg ? cut.X : cut.Y;
        int? plane = null;
        // Searches outward from the cut, trying below before above at each distance, up to five
        // cells away.
        for (int shift = 0; shift <= 5 && plane == null; shift++)
            if (Solid(cutAlong - shift)) plane = cutAlong - shift;
            else if (Solid(cutAlong + shift)) plane = cutAlong + shift;
        if (plane == null) return null;

        int low = plane.Value, high = plane.Value;
        while (Solid(low - 1)) low--;
        while (Solid(high + 1)) high++;
        return kind == MobJointKind.Leg
            ? new MobJointData { Kind = kind, X = low, Y = cut.Y, S = cut.S, X2 = high, Y2 = cut.Y }
            : new MobJointData { Kind = kind, X = cut.X, Y = low, S = cut.S, X2 = cut.X, Y2 = high };
    }

    /// <summary>
    /// Whether a joint touches the cells and has limb cells to split off.
    /// </summary>
    private static bool Limbs(List<MobCellData> cells, MobJointData run, int detail = 1)
    {
        var lookup = cells.Select(c => (c.X, c.Y, c.S)).ToHashSet();
        var joint = new MobJoint(run.Kind, run.X, run.Y, run.S, run.X2, run.Y2);
        return joint.Cells().Any(c => lookup.Contains((c.Item1, c.Item2, run.S)))
            && MobParts.SeedsOf(joint, 64 * Math.Clamp(detail, 1, 2) / 2).Any(seed => lookup.Contains(seed));
    }

    public static MobBlueprint Shardwing()
    {
        // A small round core with two wings.
        var sculpt = new Sculpt(23085);
        sculpt.Blob(32, 9, 16, 3.6f, 3.6f, 3.6f, MobMaterial.HairBlack, 0.15f);
        // A stalk from the floor up to the core.
        for (int y = 0; y <= 6; y++) sculpt.Set(32, y, 16, MobMaterial.EyeDark);

        // The wings: stacked cells that thin out toward the tips.
        for (int side = -1; side <= 1; side += 2)
        {
            for (int i = 0; i <= 9; i++)
            {
                int x = 32 + side * (4 + i);
                // Wing cells thin from 3 high near the core to 1 at the tip, the base steps up one
                // row every four cells, and the outer three lose their backmost row.
                int stack = i < 3 ? 3 : i < 7 ? 2 : 1;
                int baseY = i / 4;
                for (int dy = 0; dy < stack; dy++)
                    for (int z = -2 + (i > 6 ? 1 : 0); z <= 2; z++)
                        sculpt.Set(x, 9 + baseY + dy, 16 + z,
                            i % 3 == 2 ? MobMaterial.FurDark : MobMaterial.Eye);
            }
            for (int j = 0; j < 3; j++) sculpt.Set(32 + side * 3, 9 + j, 16, MobMaterial.HairBlack);
        }

        // The crystal eye row uses the front of the middle column for all three cells, so they
        // form a flat strip even where the core bulges.
        int frontZ = sculpt.FrontAt(32, 10);
        sculpt.Set(31, 10, frontZ, MobMaterial.Crystal);
        sculpt.Set(32, 10, frontZ, MobMaterial.Crystal);
        sculpt.Set(33, 10, frontZ, MobMaterial.Crystal);
        sculpt.Set(31, 8, sculpt.FrontAt(31, 8), MobMaterial.Bone);
        sculpt.Set(33, 8, sculpt.FrontAt(33, 8), MobMaterial.Bone);

        var cells = sculpt.Cells();
        var blueprint = new MobBlueprint
        {
            Id = ShardwingId,
            Name = "Shardwing",
            Cells = cells,
            Feet = [new MobMarkData { X = 32, Y = 0, S = 16 }],
        };
        // One arm joint per wing, next to the core.
        blueprint.Joints = new[] { (35, 10, 16), (29, 10, 16) }
            .Select(c => JointRun(cells, MobJointKind.Arm, c)).OfType<MobJointData>().ToList();
        blueprint.HealthPoints = 40;
        blueprint.DamagePoints = 12;
        blueprint.HeightMetres = 1.6f;
        blueprint.WalkSpeedMetres = 4;
        blueprint.ChaseSpeedMetres = 9;
        blueprint.AggroRangeMetres = 40;
        blueprint.ExperienceReward = 15;
        blueprint.DropChance = 0;
        blueprint.Source = ShardwingSource;
        blueprint.CanvasVersion = 4;

        // Keep only the joints that have a limb to split off.
        blueprint.Joints = blueprint.Joints.Where(j => Limbs(cells, j, sculpt.Detail)).ToList();

        return MobDesign.FromBlueprint(blueprint)
            .ToBlueprint(ShardwingId, blueprint, learnLimbs: false);
    }

    public static MobBlueprint HollowHound()
    {
        // The shipped wolf repainted: a black coat, dark fur turned dark,
        // crystal eyes, a bone jaw and a crystal stripe down the back.
        var blueprint = MobDatabase.LiftDesign(ModelLibrary.Wolf)
            .ToBlueprint(HoundId, new MobBlueprint(), learnLimbs: false);
        var cells = new List<MobCellData>();
        foreach (var cell in blueprint.Cells)
        {
            var material = cell.Material == MobMaterial.FurDark ? MobMaterial.EyeDark
                : cell.Material == MobMaterial.Eye ? MobMaterial.Crystal
                : MobMaterial.HairBlack;
            // Cells at row 8 with S from 26 forward become the bone jaw.
            if (cell.Y == 8 && cell.S >= 26) material = MobMaterial.Bone;
            // The back stripe is every other cell along S from 10 to 20 on the two middle columns
            // at row 12.
            if (cell.Y == 12 && cell.S is >= 10 and <= 20 && cell.X is >= 31 and <= 32 && cell.S % 2 == 0)
                material = MobMaterial.Crystal;
            cells.Add(new MobCellData { X = cell.X, Y = cell.Y, S = cell.S, Material = material });
        }

        var hound = new MobBlueprint
        {
            Id = HoundId,
            Name = "Hollow Hound",
            Cells = cells,
            // Hand-placed leg splits: front legs at Y=7, rear legs at Y=6.
            Joints = new List<MobJointData>
            {
                new() { Kind = MobJointKind.Leg, X = 29, Y = 7, S = 12, X2 = 29, Y2 = 7 },
                new() { Kind = MobJointKind.Leg, X = 34, Y = 7, S = 12, X2 = 34, Y2 = 7 },
                new() { Kind = MobJointKind.Leg, X = 34, Y = 6, S = 21, X2 = 34, Y2 = 6 },
                new() { Kind = MobJointKind.Leg, X = 30, Y = 6, S = 21, X2 = 30, Y2 = 6 },
            },
            HealthPoints = 160,
            DamagePoints = 30,
            HeightMetres = 1.5f,
            WalkSpeedMetres = 3,
            ChaseSpeedMetres = 7.5f,
            AttackRangeMetres = 2.4f,
            AttackInterval = 1,
            AggroRangeMetres = 90,
            ExperienceReward = 20,
            DropChance = 0,
            Nature = MobTemper.Aggressive,
            Source = HoundSource,
            CanvasVersion = 4,
        };

        return MobDesign.FromBlueprint(hound)
            .ToBlueprint(HoundId, hound, learnLimbs: false);
    }
}
