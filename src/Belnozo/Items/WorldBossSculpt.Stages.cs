using System.Numerics;

namespace Belnozo.Items;

public static partial class WorldBossSculpt
{
    private sealed partial class Sculptor
    {
        // ---------------------------------------------------------- the late stages
        //
        // The storm's veins, the faces cleared, the seams, the moon, the hollowing, the prune and
        // the joints: the passes that finish the print once every part of it is laid.

        /// <summary>How many forks of lightning the storm runs, and how far each runs.</summary>
        private const int StormForks = 7, StormSteps = 34;

        /// <summary>
        /// The storm in its body: forks of lightning that crawl over the torso's skin from near the
        /// heart, outward and up, no higher than the collar. They only relight cells already laid,
        /// and keep off the limbs and the heads.
        /// </summary>
        private void Storm()
        {
            var heart = _weak[3] is { } w ? new Vector3(w.X, w.Y, w.S) : new Vector3(Centre, 64, ChestFront);
            int lit = 0;
            for (int f = 0; f < StormForks; f++)
            {
                float angle = (float)(_r.NextDouble() * MathF.PI);
                var way = new Vector3(MathF.Cos(angle), MathF.Abs(MathF.Sin(angle)) + 0.2f, 0f);
                var at = heart + way * 4f;
                for (int step = 0; step < StormSteps; step++)
                {
                    // Each step wanders off the fork's way by up to half a cell a side.
                    at += Vector3.Normalize(way + new Vector3((float)_r.NextDouble() - 0.5f, (float)_r.NextDouble() - 0.5f, 0f));
                    int x = (int)MathF.Round(at.X), y = (int)MathF.Round(at.Y);
                    if (x < 50 || x > 78 || y > 82) break;
                    int s = FrontOf(x, y, 63);
                    if (s < 0) break;
                    if (!Veinable(x, y, s)) continue;
                    _g.Paint(x, y, s, MobMaterial.Glow);
                    lit++;
                }
            }
            Log($"the storm ran {StormForks} forks, {lit} cells alight");
        }

        /// <summary>
        /// Clears whatever the tentacles and their whips laid over the faces: no limb's cell may
        /// lie within 14 cells of a face's weak point, so each is taken back.
        /// </summary>
        private void ClearFaces()
        {
            const int Reach = 14;
            int cleared = 0;
            for (int f = 0; f < 3; f++)
            {
                if (_weak[f] is not { } w) continue;
                for (int x = Math.Max(0, w.X - Reach); x <= Math.Min(127, w.X + Reach); x++)
                    for (int y = Math.Max(0, w.Y - Reach); y <= Math.Min(127, w.Y + Reach); y++)
                        for (int s = Math.Max(0, w.S - Reach); s <= Math.Min(63, w.S + Reach); s++)
                        {
                            int dx = x - w.X, dy = y - w.Y, ds = s - w.S;
                            if (dx * dx + dy * dy + ds * ds > Reach * Reach) continue;
                            int id = Grid.Index(x, y, s);
                            if (!_g.Has(x, y, s) || Zone(id) == 0) continue;
                            _g.ClearAt(id);
                            cleared++;
                        }
            }
            Log($"cleared {cleared} limb cells from before the faces");
        }

        /// <summary>
        /// The seams of its chest: a glowing line across the chest's front every few rows, on the
        /// skin the front shows, off the limbs.
        /// </summary>
        private void Seams()
        {
            int lit = 0;
            for (int y = 60 + _r.Next(3); y <= 86; y += 6)
                for (int x = 54; x <= 74; x++)
                {
                    int s = FrontOf(x, y, 63);
                    if (s < 0 || !Veinable(x, y, s)) continue;
                    _g.Paint(x, y, s, MobMaterial.Seam);
                    lit++;
                }
            Log($"{lit} seam cells");
        }

        /// <summary>
        /// The moon on it: the first cell the sky meets in every column is moonlit, unless it is
        /// lit already; a cell under a tentacle is in its shadow and stays dark. Moonlight glows,
        /// so it falls only within a face's lit reach - nothing lights far from a mouth.
        /// </summary>
        private void Moonlight()
        {
            int moonlit = 0;
            for (int x = 0; x < 128; x++)
                for (int s = 0; s < 64; s++)
                    for (int y = 127; y >= 0; y--)
                    {
                        if (!_g.Has(x, y, s)) continue;
                        if (_g.At(x, y, s) == Base && NearAFace(x, y, s))
                        {
                            _g.Paint(x, y, s, MobMaterial.Moon);
                            moonlit++;
                        }
                        break;
                    }
            Log($"{moonlit} cells moonlit");
        }

        /// <summary>Whether a cell lies within <see cref="LitReach"/> of one of the three faces' weak points.</summary>
        private bool NearAFace(int x, int y, int s)
        {
            for (int f = 0; f < 3; f++)
            {
                if (_weak[f] is not { } w) continue;
                float dx = x - w.X, dy = y - w.Y, ds = s - w.S;
                if (dx * dx + dy * dy + ds * ds <= LitReach * LitReach) return true;
            }
            return false;
        }

        /// <summary>
        /// Hollows the body: a cell with nothing but print all round it, edges and corners too, can
        /// never be seen, and goes. The skin left is whole, every cell of it meeting the next on a
        /// face. The tentacles stay solid, since the fight cuts them from the body and shows their
        /// insides. Judged on the print as it stood, so one pass takes only what was already inside.
        /// </summary>
        private void Hollow()
        {
            var inside = new List<int>();
            for (int x = 0; x < 128; x++)
                for (int y = 0; y < 128; y++)
                    for (int s = 0; s < 64; s++)
                        if (_g.Has(x, y, s) && _g.Owner[Grid.Index(x, y, s)] == 0 && ShutIn(x, y, s))
                            inside.Add(Grid.Index(x, y, s));
            foreach (int id in inside) _g.ClearAt(id);
            Log($"hollowed {inside.Count} cells");
        }

        /// <summary>Whether all 26 cells round (x, y, s) are filled.</summary>
        private bool ShutIn(int x, int y, int s)
        {
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    for (int ds = -1; ds <= 1; ds++)
                        if ((dx | dy | ds) != 0 && !_g.Has(x + dx, y + dy, s + ds)) return false;
            return true;
        }

        /// <summary>
        /// The print's cells: only the largest 6-connected piece is kept, so the print is one
        /// body. <paramref name="laid"/> is what was on the canvas, <paramref name="pruned"/> what
        /// was dropped and <paramref name="litPruned"/> how many of those were lit.
        /// </summary>
        private List<MobCellData> Prune(out int laid, out int pruned, out int litPruned)
        {
            var bytes = _g.Bytes;
            var piece = new int[bytes.Length];
            int pieces = 0, best = 0, bestSize = 0;
            laid = 0;
            var queue = new Queue<int>();
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] == 0) continue;
                laid++;
                if (piece[i] != 0) continue;
                piece[i] = ++pieces;
                int size = 0;
                queue.Enqueue(i);
                while (queue.Count > 0)
                {
                    int c = queue.Dequeue();
                    size++;
                    var (x, y, s) = Grid.Decode(c);
                    foreach (var d in Six)
                    {
                        if (!_g.Has(x + d.x, y + d.y, s + d.s)) continue;
                        int n = Grid.Index(x + d.x, y + d.y, s + d.s);
                        if (piece[n] != 0) continue;
                        piece[n] = pieces;
                        queue.Enqueue(n);
                    }
                }
                if (size > bestSize) (best, bestSize) = (pieces, size);
            }

            var cells = new List<MobCellData>(bestSize);
            pruned = 0;
            litPruned = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] == 0) continue;
                var (x, y, s) = Grid.Decode(i);
                var material = _g.At(x, y, s);
                if (piece[i] == best)
                {
                    cells.Add(new MobCellData { X = x, Y = y, S = s, Material = material });
                    continue;
                }
                pruned++;
                if (Burns(material)) litPruned++;
            }
            return cells;
        }

        /// <summary>
        /// The limbs' joints: each leg's run across its row and each arm's up its column, on the
        /// slice the strand crosses there, spanning the kept cells it crosses. Arms first, then legs.
        /// </summary>
        private List<MobJointData> Joints(List<MobCellData> cells)
        {
            var skin = new HashSet<(int X, int Y, int S)>(cells.Select(c => (c.X, c.Y, c.S)));
            var joints = new List<MobJointData>();
            for (int a = 0; a < _arms.Length; a++)
            {
                if (_arms[a] is not { } arm) continue;
                int column = _armColumn[a];
                int? at = arm.CrossX(column, column < 64);
                if (at is not { } i) continue;
                var p = arm.Points[i];
                if (Run(skin, column, (int)MathF.Floor(p.Y), (int)MathF.Floor(p.Z), vertical: true) is { } run)
                    joints.Add(new MobJointData { Kind = MobJointKind.Arm, X = column, Y = run.From, S = run.S, X2 = column, Y2 = run.To });
            }
            for (int l = 0; l < _legs.Length; l++)
            {
                if (_legs[l] is not { } leg) continue;
                int row = _legRow[l];
                var p = leg.Points[leg.IndexAt(18f)];
                if (Run(skin, (int)MathF.Floor(p.X), row, (int)MathF.Floor(p.Z), vertical: false) is { } run)
                    joints.Add(new MobJointData { Kind = MobJointKind.Leg, X = run.From, Y = row, S = run.S, X2 = run.To, Y2 = row });
            }
            return joints;
        }

        /// <summary>
        /// The run of kept cells across the strand where it meets its joint: along a row, or up a
        /// column, from the first to the last kept cell within six of (x, y), on the slice nearest
        /// <paramref name="s"/> that has any (a hollowed strand is a ring, so its middle may be
        /// gone); null when none within three slices does.
        /// </summary>
        private static (int From, int To, int S)? Run(HashSet<(int X, int Y, int S)> skin, int x, int y, int s, bool vertical)
        {
            const int Across = 6;
            int centre = vertical ? y : x;
            foreach (int ds in new[] { 0, -1, 1, -2, 2, -3, 3 })
            {
                int slice = s + ds, from = int.MaxValue, to = int.MinValue;
                for (int d = -Across; d <= Across; d++)
                {
                    if (!skin.Contains(vertical ? (x, centre + d, slice) : (centre + d, y, slice))) continue;
                    from = Math.Min(from, centre + d);
                    to = Math.Max(to, centre + d);
                }
                if (from <= to) return (from, to, slice);
            }
            return null;
        }

        /// <summary>
        /// Whether a vein or seam may light (x, y, s): a cell of the body's dark skin, not a head's,
        /// with no limb's cell beside it.
        /// </summary>
        private bool Veinable(int x, int y, int s)
        {
            if (!_g.Has(x, y, s) || _g.At(x, y, s) != Base || InHeadCells(x, y, s)) return false;
            if (Zone(Grid.Index(x, y, s)) != 0) return false;
            foreach (var d in Six)
                if (_g.Has(x + d.x, y + d.y, s + d.s) && Zone(Grid.Index(x + d.x, y + d.y, s + d.s)) != 0) return false;
            return true;
        }
    }
}
