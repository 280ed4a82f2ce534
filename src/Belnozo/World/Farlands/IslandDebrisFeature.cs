/*
 * Plans a scatter of loose blocks around one island when it is constructed, keeps them as world
 * coordinates, and copies them into chunks on demand. Every draw comes from a hash of the island's
 * cell, an index and the body's far seed, so the same island always yields the same blocks. Each
 * chip lands at a bearing and radius inside the island, and then walks one to three single-block
 * steps from a start height below the island floor. Stamp only fills air, so existing terrain
 * always wins.
 */
using System;
using System.Collections.Generic;
using Belnozo.World.Features;

namespace Belnozo.World.Farlands;

/// <summary>
/// The blocks an island has been carrying away, stamped the way every feature in the game is
/// stamped. Asked of the island body at generation time and kept as plain coordinates.
/// </summary>
internal sealed class IslandDebrisFeature : WorldFeature
{
    private readonly (int X, int Y, int Z, BlockType B)[] _voxels;

    public IslandDebrisFeature(IslandRecord record, FarFault fault = FarFault.None)
    {
        Record = record;
        const int margin = 420;
        Bounds = new RectI(record.CentreX - margin, record.CentreZ - margin,
            record.CentreX + margin, record.CentreZ + margin);
        _voxels = Plan(record, fault);
    }

    public IslandRecord Record { get; }

    public override RectI Bounds { get; }

    public override string Name => "Island Debris";

    internal IReadOnlyList<(int X, int Y, int Z, BlockType B)> Voxels => _voxels;

    private static (int, int, int, BlockType)[] Plan(IslandRecord rec, FarFault fault)
    {
        var body = rec.Body;
        var strata = body.Strata;
        var plan = new List<(int, int, int, BlockType)>();
        int fs = body.FarSeed;
        int cx = rec.CellX, cz = rec.CellZ;
        float Draw(int a, int v) => Noise.Hash2(cx * 131 + a, cz * 131 + v, fs + 67);
        // Debris level 0 gives no chips, level 1 gives 6 plus up to 19, and higher levels give 24
        // plus up to 25; a draw of 0.5 gives 15 or 36.
        int chips = rec.Spec.Debris switch { 0 => 0, 1 => 6 + (int)(Draw(0, 0) * 19f), _ => 24 + (int)(Draw(0, 0) * 25f) };
        for (int k = 0; k < chips; k++)
        {
            FarMath.Turn(Draw(1 + k, 0), out float tx, out float tz);
            // The square root spreads chips evenly by area rather than crowding them toward the
            // centre.
            float rr = 0.85f * rec.Extent * FarMath.SqrtOf(Draw(1 + k, 1));
            int bx = rec.CentreX + (int)MathF.Floor(tx * rr + 0.5f);
            int bz = rec.CentreZ + (int)MathF.Floor(tz * rr + 0.5f);
            var here = body.Sample(rec, bx, bz);
            // A chip is kept only over solid, non-rock ground whose clearance is below -48.
            if (!here.Solid || here.Rock || here.Clearance + 40f > -8f) continue;
            // With the IslandDebrisInBody fault the chip starts just above the floor; otherwise it
            // starts 10 to 80 below it. For example, floor 200 and draw 0.5 give 155.
            int top = (fault & FarFault.IslandDebrisInBody) != 0 ? here.Floor + 1 : here.Floor - 10 - (int)(Draw(1 + k, 2) * 70f);
            if (top < 42) continue;
            int len = 1 + (int)(Draw(1 + k, 3) * 3f);
            int x = bx, y = top, z = bz;
            for (int j = 0; j < len; j++)
            {
                if (j > 0)
                {
                    float d = Draw(1 + k, 4 + j);
                    // The draw is split into six equal slices, each choosing one of ±x, ±y or ±z.
                    if (d < 1f / 3f) x += d < 1f / 6f ? +1 : -1;
                    else if (d < 2f / 3f) y += d < 0.5f ? +1 : -1;
                    else z += d < 5f / 6f ? +1 : -1;
                }
                var seen = body.Sample(rec, x, z);
                // Without the fault, a block that falls inside the body is dropped, but the walk
                // still moves on from that spot.
                if (seen.Solid && (fault & FarFault.IslandDebrisInBody) == 0 && seen.Floor <= y + 1) continue;
                if (y < 42) continue;
                // The block's band is taken from its height minus the island's strata lift.
                var block = strata == null ? BlockType.Stone : strata.BandBlock(FarlandsHeight.BandOf(y - rec.StrataLift, 0f));
                plan.Add((x, y, z, block));
            }
        }
        return plan.ToArray();
    }

    public override void Stamp(Chunk chunk)
    {
        int ox = chunk.OriginX, oy = chunk.OriginY, oz = chunk.OriginZ;
        foreach (var v in _voxels)
        {
            int lx = v.X - ox, ly = v.Y - oy, lz = v.Z - oz;
            // The unsigned cast rejects negative offsets and offsets of 32 or more in one test.
            if ((uint)lx >= 32u || (uint)ly >= 32u || (uint)lz >= 32u) continue;
            if (chunk.Get(lx, ly, lz) == BlockType.Air) chunk.Raw[Chunk.Index(lx, ly, lz)] = v.B;
        }
    }
}
