using System;
using Belnozo.Items;

namespace Belnozo.World.Farlands;

/// <summary>
/// The plan of an authored island, at rest and in the same size it is built and found at... one value
/// the build reads when it lays blocks and the places a character stands, and one the map reads when
/// it draws the island, so the two cannot tell different stories about where the ground is.
/// </summary>
public sealed class IslandGhost
{
    /// <summary>One sample is this many blocks across, the resolution the body is sampled at rather
    /// than the resolution it is built at.</summary>
    public const int Step = 8;

    /// <summary>Half of a drawing, in samples.</summary>
    public const int Half = 44;

    /// <summary>The side of a drawing in samples.</summary>
    public const int Side = Half * 2;

    public const byte Sky = 0;
    public const byte Ground = 1;
    public const byte Rock = 2;
    public const byte MoatMark = 4;

    /// <summary>Which of the three samples is drawn.</summary>
    public int Sample { get; private init; }

    /// <summary>The signature of the hull the body was drawn around, so a log can say whether two plans agree.</summary>
    public ulong Signature { get; private init; }

    public int HullR { get; private init; }
    public int PadR { get; private init; }

    /// <summary>What the island measures across, in blocks, rounded to tens, and the range the
    /// three samples lie between.</summary>
    public int Across { get; private init; }
    public int AcrossMin { get; private init; }
    public int AcrossMax { get; private init; }

    public IslandRecord Record { get; private init; }

    public byte[] Cells { get; private init; } = Array.Empty<byte>();

    public (float DX, float DZ)[] PadRing { get; private init; } = Array.Empty<(float DX, float DZ)>();

    public (float DX, float DZ)[] HullRing { get; private init; } = Array.Empty<(float DX, float DZ)>();

    public IslandGhost()
    {
    }

    /// <summary>The hull of an authored blueprint, this session's read of it.</summary>
    public static ulong SignatureOf(PoiBlueprint place) => IslandHulls.Spec(place).Signature;

    private static IslandRecord Make(IslandBody body, IslandSpec spec, int sample)
    {
        // Each sample sits in its own cell, 11,5 then 18,8 then 25,11, with the centre 500 blocks
        // into that 1024-block cell.
        int icx = 11 + 7 * sample, icz = 5 + 3 * sample;
        int cx = icx * 1024 + 500, cz = icz * 1024 + 500;
        return body.Build(icx, icz, cx, cz, spec, body.PadHeight(icx, icz, cx, cz, spec.Altitude));
    }

    /// <summary>The extent of the island's solid ground in one sample, in blocks.</summary>
    private static int Measure(IslandBody body, IslandRecord rec)
    {
        int minX = int.MaxValue, maxX = int.MinValue, minZ = int.MaxValue, maxZ = int.MinValue;
        for (int gz = -Half; gz < Half; gz++)
        {
            for (int gx = -Half; gx < Half; gx++)
            {
                var h = body.Sample(rec, rec.CentreX + gx * Step, rec.CentreZ + gz * Step);
                if (!h.Solid) continue;
                if (gx < minX) minX = gx;
                if (gx > maxX) maxX = gx;
                if (gz < minZ) minZ = gz;
                if (gz > maxZ) maxZ = gz;
            }
        }

        // With no solid sample the size is 0. Otherwise it is the wider of the two spans in
        // samples, times 8, so 30 samples give 240 blocks.
        return maxX < minX ? 0 : (Math.Max(maxX - minX + 1, maxZ - minZ + 1) * Step);
    }

    /// <summary>Rounds to the nearest ten.</summary>
    private static int Round10(int v) => (v + 5) / 10 * 10;

    public static IslandGhost Build(PoiBlueprint place, int sample)
    {
        // Samples outside 1 to 3 are pulled to the nearest end, so the drawn sample is always one
        // of the three measured below.
        sample = Math.Clamp(sample, 1, 3);
        var spec = IslandHulls.Spec(place);
        // A fixed seed with no strata gives every session the same preview of the same blueprint.
        var body = new IslandBody(20261025, null);
        var ghost = Make(body, spec, sample);
        var cells = new byte[Side * Side];
        // The body says what stands, and a cell wears the moat tint where its clearance is within
        // four blocks.
        for (int gz = -Half; gz < Half; gz++)
        {
            for (int gx = -Half; gx < Half; gx++)
            {
                var h = body.Sample(ghost, ghost.CentreX + gx * Step, ghost.CentreZ + gz * Step);
                byte b = !h.Solid ? Sky : h.Rock ? Rock : Ground;
                // The moat bit is ORed onto the ground kind, so readers must mask with MoatMark
                // before comparing against Sky, Ground or Rock.
                if (h.Record != null && MathF.Abs(h.Clearance) < 4f) b |= MoatMark;
                // Rows run in z order and x runs within a row, with sample offset -44 landing at
                // index 0.
                cells[(gz + Half) * Side + gx + Half] = b;
            }
        }

        const int Bearings = 128;
        var pad = new (float DX, float DZ)[Bearings];
        var hull = new (float DX, float DZ)[Bearings];
        for (int k = 0; k < Bearings; k++)
        {
            FarMath.Turn(k / (float)Bearings, out float x, out float z);
            float r = IslandBody.HullAt(ghost.HullNodes, x, z);
            hull[k] = (x * r, z * r);
            // The pad ring lies on the same bearings as the hull ring, pushed outward by the pad
            // margin.
            pad[k] = (x * (r + ghost.PadMargin), z * (r + ghost.PadMargin));
        }

        int across = Measure(body, ghost);
        int lo = across, hi = across;
        // The two samples not drawn are measured too, so the min and max cover all three
        // placements while Across stays the drawn one.
        for (int j = 1; j <= 3; j++)
        {
            if (j == sample) continue;
            int a = Measure(body, Make(body, spec, j));
            if (a < lo) lo = a;
            if (a > hi) hi = a;
        }

        return new IslandGhost
        {
            Sample = sample, Signature = spec.Signature, Cells = cells, PadRing = pad, HullRing = hull, HullR = spec.MaxHull, PadR = spec.MaxHull + spec.PadMargin, Across = Round10(across), AcrossMin = Round10(lo), AcrossMax = Round10(hi), Record = ghost,
        };
    }
}
