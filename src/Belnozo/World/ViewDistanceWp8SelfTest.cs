/*
 * Runs six independent checks on the view-distance and level-of-detail functions and counts how
 * many fail. Run sends each check through Check, which prints pass, FAIL or ERROR for it, and
 * returns the sum of the failures. Each check loops over fixed inputs or over the ladder's stops,
 * prints the first mismatch it finds and stops there. The checks share no state, so their order
 * does not matter.
 */
using Belnozo.Core;
using Belnozo.World.Lod;

namespace Belnozo.World;

/// <summary>
/// WP8's checks: the view distance splits into the detail ring and the far country, and the far
/// country's bands cover the ground between them. The distance a player picks is snapped onto the
/// ladder and held to what the machine can draw; the detail ring stays on its own dial and never
/// past the horizon; the bands run from the detail ring to the horizon with no gap and no overlap,
/// each coarser than the last; and a tile short of its own band waits behind the band's own tiles.
/// No GPU and no world: each check is a predicate on the function under test.
/// </summary>
public static class ViewDistanceWp8SelfTest
{
    /// <summary>
    /// Returns the number of failing checks, from 0 to 6, so zero means every check passed.
    /// </summary>
    public static int Run()
    {
        int bad = 0;
        bad += Check("a picked distance is snapped onto the ladder (a tie takes the further stop, an old 40 opens at 48), and a machine without reversed-Z depth is held to 64", CheckLadderSnap);
        bad += Check("the machine's own distance wins over the save's, and the save's over the default", CheckOpening);
        bad += Check("the detail ring stays on its dial, within the world's detail range and never past the horizon, while the view reaches the whole distance", CheckSplitRadii);
        bad += Check("for every detail and horizon on the ladder, the bands run from the detail ring to the horizon with no gap and no overlap, each coarser than the last", CheckBandsPartition);
        bad += Check("no band at all when the horizon is no farther than the detail ring", CheckNoBands);
        bad += Check("a coarse tile short of its band waits at the band's inner edge, behind the band's own near tiles", CheckStandInPriority);
        return bad;
    }

    private static bool CheckLadderSnap()
    {
        (int Asked, int Want)[] cases = { (1, 8), (40, 48), (56, 64), (100, 96), (999, 384), (384, 384) };
        // Each case pairs an asked distance with the stop it must snap to. For example, 40 must
        // come back as 48 and 999 as 384, and the first mismatch ends the check.
        foreach (var (asked, want) in cases)
        {
            int got = ViewDistance.ClampToLadder(asked);
            if (got != want)
            {
                Console.WriteLine($"    {asked} chunks snaps to {got}, not {want}");
                return false;
            }
        }
        // Asking for Max tests the machine cap. Without reversed-Z depth it must come back as
        // MaxWithoutReversedDepth, and with it Max must pass through unchanged.
        int capped = ViewDistance.ClampForMachine(ViewDistance.Max, reversedDepthCapable: false);
        int free = ViewDistance.ClampForMachine(ViewDistance.Max, reversedDepthCapable: true);
        if (capped == ViewDistance.MaxWithoutReversedDepth && free == ViewDistance.Max) return true;
        Console.WriteLine($"    the furthest distance reads {capped} without reversed-Z and {free} with it");
        return false;
    }

    private static bool CheckOpening()
    {
        // The machine's distance comes first, then the save's. With both null the result only has
        // to be some stop on the ladder, and its exact value is not pinned.
        int both = ViewDistance.Opening(128, 32);
        int saved = ViewDistance.Opening(null, 32);
        int neither = ViewDistance.Opening(null, null);
        if (both == 128 && saved == 32 && ViewDistance.Ladder.Contains(neither)) return true;
        Console.WriteLine($"    machine 128 and save 32 open at {both}; save 32 alone at {saved}; neither at {neither}");
        return false;
    }

    private static bool CheckSplitRadii()
    {
        foreach (int view in ViewDistance.Ladder)
        {
            // The values 0 and 1000 fall outside the world's detail range on purpose, so the clamp
            // is tested at both ends as well as at the bounds themselves.
            foreach (int detail in new[] { 0, VoxelWorld.MinDetailChunks, 24, VoxelWorld.MaxDetailChunks, 1000 })
            {
                var (render, reach) = ViewDistance.SplitRadii(view, detail);
                // The expected ring is the detail clamped into the world's range and then capped
                // by the view. For example, detail 0 at view 8 expects Math.Min(MinDetailChunks,
                // 8).
                int held = Math.Clamp(detail, VoxelWorld.MinDetailChunks, VoxelWorld.MaxDetailChunks);
                // Whatever the detail, the reach must equal the whole view.
                if (reach != view || render > view || render != Math.Min(held, view))
                {
                    Console.WriteLine($"    view {view} with detail {detail} splits into a detail ring of {render} and a view of {reach}");
                    return false;
                }
            }
        }
        return true;
    }

    private static bool CheckBandsPartition()
    {
        foreach (int horizon in ViewDistance.Ladder)
        {
            foreach (int detail in new[] { VoxelWorld.MinDetailChunks, 16, 24, VoxelWorld.MaxDetailChunks })
            {
                // A horizon no farther than the detail ring has no bands, and CheckNoBands covers
                // that case.
                if (horizon <= detail) continue;
                var bands = LodField.BandsFor(detail, horizon);
                // The outer ends are checked first, so the loop below can rely on at least one
                // band. The message prints -1 for an end that does not exist.
                if (bands.Count == 0 || bands[0].InnerChunks != detail || bands[^1].OuterChunks != horizon)
                {
                    Console.WriteLine($"    detail {detail}, horizon {horizon}: {bands.Count} bands from {(bands.Count > 0 ? bands[0].InnerChunks : -1)} to {(bands.Count > 0 ? bands[^1].OuterChunks : -1)}");
                    return false;
                }
                for (int i = 0; i < bands.Count; i++)
                {
                    var band = bands[i];
                    // Band 0 has nothing before it, so it only has to be non-empty. Every later
                    // band must start exactly where the one before it ended.
                    bool joined = i == 0 || band.InnerChunks == bands[i - 1].OuterChunks;
                    // Coarser means both a higher level and a larger stride than the band before.
                    bool coarser = i == 0 || (band.Level > bands[i - 1].Level && band.Stride > bands[i - 1].Stride);
                    if (!joined || !coarser || band.OuterChunks <= band.InnerChunks)
                    {
                        Console.WriteLine($"    detail {detail}, horizon {horizon}: band {band.Level} runs {band.InnerChunks}..{band.OuterChunks} at stride {band.Stride} after {(i > 0 ? $"{bands[i - 1].Level} {bands[i - 1].InnerChunks}..{bands[i - 1].OuterChunks} at stride {bands[i - 1].Stride}" : "nothing")}");
                        return false;
                    }
                }
            }
        }
        return true;
    }

    private static bool CheckNoBands()
    {
        foreach (int detail in new[] { 16, 24 })
        {
            // Horizon 8 lies inside both details, and horizon equal to the detail is the boundary
            // case. Both must select no bands.
            foreach (int horizon in new[] { 8, detail })
            {
                int count = LodField.BandsFor(detail, horizon).Count;
                if (count != 0)
                {
                    Console.WriteLine($"    detail {detail} with horizon {horizon} selects {count} bands");
                    return false;
                }
            }
        }
        return true;
    }

    private static bool CheckStandInPriority()
    {
        // This is the band's inner edge in chunks, shared by all three calls below.
        const int inner = 48;
        // A still eye: no pull forward.
        double standIn = LodField.BuildPriorityForTest(LodLevel.L3, 20, inner, 1, 0, 0, 0, 0);
        double ownNear = LodField.BuildPriorityForTest(LodLevel.L3, inner + 2, inner, 1, 0, 0, 0, 0);
        double fine = LodField.BuildPriorityForTest(LodLevel.L1, 20, inner, 1, 0, 0, 0, 0);
        if (standIn == inner && ownNear < standIn && fine == 20) return true;
        Console.WriteLine($"    an L3 stand-in at 20 ranks {standIn}, an own L3 tile at {inner + 2} ranks {ownNear}, an L1 tile at 20 ranks {fine}");
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool pass;
        // A thrown exception is printed as ERROR and counted as a failure, so Run still goes on to
        // the next check.
        try { pass = test(); }
        catch (Exception e) { Console.WriteLine($"  ERROR  {name}: {e}"); return 1; }
        Console.WriteLine("  " + (pass ? "pass" : "FAIL") + "  " + name);
        return pass ? 0 : 1;
    }
}
