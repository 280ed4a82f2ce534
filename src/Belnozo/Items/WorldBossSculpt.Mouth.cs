namespace Belnozo.Items;

public static partial class WorldBossSculpt
{
    private sealed partial class Sculptor
    {
        // The mouth's outline and opening. Positions are relative to the snout: x from CentreX and
        // s forward of Front. The outline is a U: k from -Span to Span runs up one side from the
        // back, across the front (|k| ≤ Half) and back down the other side.
        private sealed partial class Mouth
        {
            /// <summary>The bridge's height <paramref name="j"/> steps forward of the head: it drops
            /// by the snout's Drop from its top to the tip.</summary>
            public int BridgeAt(int j) => Top - (int)MathF.Round(Snout.Drop * (float)j / Math.Max(1, Reach));

            /// <summary>Where outline position <paramref name="k"/> of the upper jaw lies.</summary>
            public (int X, int S) Upper(int k) => Along(k, Half, Reach);

            /// <summary>Where outline position <paramref name="k"/> of the lower jaw lies: one cell
            /// inside the upper.</summary>
            public (int X, int S) Lower(int k) => Along(k, LowHalf, LowReach);

            private static (int X, int S) Along(int k, int half, int reach)
            {
                int a = Math.Abs(k);
                return a <= half ? (k, reach) : (Math.Sign(k) * half, reach - (a - half));
            }

            /// <summary>How far round the outline <paramref name="k"/> is, 0 at the front's middle
            /// and 1 at the back corners.</summary>
            private float Round(int k) => Span > 0 ? Math.Min(1f, Math.Abs(k) / (float)Span) : 0f;

            /// <summary>The middle row of the opening at <paramref name="k"/>: the face's mid
            /// height, lifted toward the corners by its grin and leant by its tilt.</summary>
            private float Mid(int k)
            {
                float t = Round(k);
                return Bottom + Spec.MidV + Spec.Grin * t * t + Spec.Tilt * Upper(k).X;
            }

            /// <summary>How tall the opening is at <paramref name="k"/>: the face's open height at
            /// the front, closing to half of it at the corners.</summary>
            private float Height(int k)
            {
                float t = Round(k);
                return MathF.Max(2f, Spec.Open * (1f - 0.5f * t * t));
            }

            /// <summary>The lowest open row at <paramref name="k"/>, never under the jaw's floor.</summary>
            public int RowFrom(int k) => Math.Max(Bottom + 2, (int)MathF.Round(Mid(k) - Height(k) * 0.5f));

            /// <summary>The highest open row at <paramref name="k"/>, under the bridge there.</summary>
            public int RowTo(int k)
            {
                var (_, s) = Upper(k);
                int top = Math.Min(BridgeAt(Math.Max(1, s)) - 2, (int)MathF.Round(Mid(k) + Height(k) * 0.5f) - 1);
                return Math.Max(RowFrom(k), top);
            }

            /// <summary>The upper lip's row: just over the opening.</summary>
            public int LipRow(int k) => RowTo(k) + 1;

            /// <summary>Opens one cell of the mouth and notes the rows open at its place.</summary>
            public void Hollow(int x, int y, int s)
            {
                Owner.Carve(CentreX + x, CentreX + x, y, y, Front + s, Front + s);
                Open[(x, s)] = Open.TryGetValue((x, s), out var rows)
                    ? (Math.Min(rows.Item1, y), Math.Max(rows.Item2, y))
                    : (y, y);
            }

            /// <summary>The fewest open rows anywhere from <paramref name="from"/> to
            /// <paramref name="to"/> along an outline: what room a tooth there has.</summary>
            public float Room(Func<int, (int, int)> outline, int from, int to)
            {
                int least = int.MaxValue;
                for (int k = from; k <= to; k++)
                {
                    var at = outline(k);
                    int rows = Open.TryGetValue(at, out var open) ? open.Item2 - open.Item1 + 1 : 0;
                    least = Math.Min(least, rows);
                }
                return least == int.MaxValue ? 0f : least;
            }

            /// <summary>
            /// A tooth across <paramref name="from"/>..<paramref name="to"/> of an outline,
            /// <paramref name="length"/> rows of bone: hanging from the top of the opening for the
            /// upper jaw, rising from its bottom for the lower. The upper jaw's centre tooth is the
            /// mouth's weak point, at its root on the snout's front.
            /// </summary>
            public void Teeth(Func<int, (int, int)> outline, int from, int to, int length, bool upper, bool centre)
            {
                for (int k = from; k <= to; k++)
                {
                    var at = outline(k);
                    if (!Open.TryGetValue(at, out var open)) continue;
                    var (x, s) = at;
                    for (int i = 0; i < length; i++)
                    {
                        int y = upper ? open.Item2 - i : open.Item1 + i;
                        Owner.Put(CentreX + x, y, Front + s, MobMaterial.Bone);
                    }
                    if (upper && centre && x == 0)
                        Weak = new MobMarkData { X = CentreX, Y = open.Item2, S = Front + s };
                }
            }
        }
    }
}
