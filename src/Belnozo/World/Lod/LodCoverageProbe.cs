using System.Diagnostics;
using System.Numerics;

namespace Belnozo.World.Lod;

/// <summary>
/// `--vdcoverage visible cx0 cz0 cx1 cz1 [workers] [rebuilds=250]`: how well the far field keeps
/// the view covered while the eye travels. The eye walks from chunk (cx0, cz0) to (cx1, cz1) in
/// <c>rebuilds</c> steps over a world whose detail ring has streamed nothing, so every column out
/// to the horizon is the far field's to draw. At each step the field selects and builds its tiles
/// on its real workers and source; a built mesh is taken up at once (no window: the card is a
/// stand-in that only marks the tile as drawn), and the columns nothing draws are counted by band.
/// </summary>
public static class LodCoverageProbe
{
    /// <summary>The seed of the world the eye walks.</summary>
    public const int Seed = 4242;

    // How long a step waits for its builds before it counts, at most.
    private static readonly TimeSpan StepWait = TimeSpan.FromMilliseconds(250);

    public static void Run(int visible, int cx0, int cz0, int cx1, int cz1, int workers, int rebuilds)
    {
        visible = Math.Clamp(visible, 8, 512);
        rebuilds = Math.Max(1, rebuilds);
        var generator = new TerrainGenerator(Seed);
        generator.PrepareRivers().Wait();
        var world = new VoxelWorld(gl: null, generator);
        using var field = new LodField(new LodSource(generator), Math.Max(1, workers));
        int detail = Math.Clamp(visible / 4, 4, 32);
        Console.WriteLine($"vdcoverage: seed {Seed}, horizon {visible} chunks, detail ring {detail}, {field.ThreadCount} worker(s);" +
            $" the eye walks ({cx0},{cz0}) -> ({cx1},{cz1}) chunks in {rebuilds} step(s)");

        var clock = Stopwatch.StartNew();
        long holes = 0, worst = 0, doubled = 0, uncovered = 0;
        var byBand = new long[6];
        for (int step = 0; step <= rebuilds; step++)
        {
            float f = step / (float)rebuilds;
            int ex = (int)MathF.Round(cx0 + (cx1 - cx0) * f), ez = (int)MathF.Round(cz0 + (cz1 - cz0) * f);
            var eye = new Vector3((ex * Chunk.Size) + (Chunk.Size / 2f), 160f, (ez * Chunk.Size) + (Chunk.Size / 2f));
            double now = clock.Elapsed.TotalSeconds;
            field.Update(generator, world, eye, detail, visible, now, 0f);
            var waited = Stopwatch.StartNew();
            while (waited.Elapsed < StepWait && field.Tiles.Values.Any(e => e.Selected && e.Status is LodTileStatus.Queued or LodTileStatus.Building))
                Thread.Sleep(5);
            TakeUp(field, clock.Elapsed.TotalSeconds);
            field.InvalidateDraw();
            field.ResolveIfDirty();

            var count = field.CountUndrawnColumnsByBand(world, new ChunkPos(ex, 0, ez), visible);
            holes += count.Total;
            worst = Math.Max(worst, count.Total);
            doubled += count.Doubled;
            if (count.Total > 0) uncovered++;
            byBand[0] += count.UnderD;
            byBand[1] += count.L1;
            byBand[2] += count.L2;
            byBand[3] += count.L3;
            byBand[4] += count.L4;
            byBand[5] += count.L5;
            if (step % Math.Max(1, rebuilds / 10) == 0 || count.Total > 0 && count.Total == worst)
                Console.WriteLine($"  step {step,4} eye ({ex},{ez}): undrawn {count.Total} (under D {count.UnderD}, L1 {count.L1}, L2 {count.L2}," +
                    $" L3 {count.L3}, L4 {count.L4}, L5 {count.L5}), doubled {count.Doubled}, {field.Tiles.Count} tiles held");
        }
        Console.WriteLine($"  {rebuilds + 1} steps in {clock.Elapsed.TotalSeconds:F1} s: {uncovered} with a hole, worst {worst} columns," +
            $" {holes / (double)(rebuilds + 1):F1} undrawn a step on average (under D {byBand[0]}, L1 {byBand[1]}, L2 {byBand[2]}," +
            $" L3 {byBand[3]}, L4 {byBand[4]}, L5 {byBand[5]} in all), {doubled} doubly drawn");
    }

    // The stand-in card: every built mesh is taken up at once, as the renderer's upload would
    // take it, and the tile is marked drawn from now.
    private static void TakeUp(LodField field, double now)
    {
        foreach (var entry in field.Tiles.Values)
        {
            using (entry.BuildLock.EnterScope())
            {
                if (entry.Status != LodTileStatus.ReadyToUpload) continue;
                bool empty = entry.PendingMesh is null || entry.PendingMesh.IsEmpty;
                entry.PendingMesh = null;
                entry.Status = LodTileStatus.Uploaded;
                if (empty) continue;
                if (entry.Gpu is null) entry.ReadySinceTime = now;
                entry.Gpu = new object();
                entry.CurrentIsQuick = entry.PendingIsQuick;
            }
        }
    }
}
