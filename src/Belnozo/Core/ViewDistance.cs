using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The view distance, in chunks: one ladder of stops that the menu steps along, graphics.json and
/// a save are snapped onto, and a machine is capped against. The same rule is read by the settings
/// page, the world's radii and the opening of a world, so they never disagree on a rung.
/// </summary>
public static class ViewDistance
{
    /// <summary>
    /// Every distance the game offers, ascending. The old step-of-4 values in between (40, 44...)
    /// are gone; one read from an old file is snapped onto the nearest stop here.
    /// </summary>
    public static readonly int[] Ladder = { 8, 16, 24, 32, 48, 64, 80, 96, 128, 192, 256, 384 };

    /// <summary>The shortest distance, the ladder's first stop.</summary>
    public const int Min = 8;

    /// <summary>The furthest distance, the ladder's last stop: 6 km of far lands.</summary>
    public const int Max = 384;

    /// <summary>
    /// The ceiling on a machine without reversed-Z depth (no clip control): past it the standard
    /// depth buffer's steps grow wider than a voxel and far faces fight. Itself a ladder stop.
    /// </summary>
    public const int MaxWithoutReversedDepth = 64;

    /// <summary>The distance a world opens at when neither the machine nor the save has one.</summary>
    private const int Default = 16;

    /// <summary>Held inside <see cref="Min"/>..<see cref="Max"/>, but not moved onto a stop.</summary>
    public static int Clamp(int chunks) => Math.Clamp(chunks, Min, Max);

    /// <summary>
    /// The nearest ladder stop to <paramref name="chunks"/>; a value halfway between two stops
    /// takes the further one, so an old 40 opens at 48.
    /// </summary>
    public static int ClampToLadder(int chunks)
    {
        int wanted = Clamp(chunks);
        int best = Ladder[0];
        foreach (int stop in Ladder)
        {
            // The ladder is ascending, so on a tie the later (further) stop wins.
            if (Math.Abs(stop - wanted) <= Math.Abs(best - wanted)) best = stop;
        }
        return best;
    }

    /// <summary>
    /// The distance this machine may draw: onto the ladder, and no further than
    /// <see cref="MaxWithoutReversedDepth"/> where reversed-Z depth is not available.
    /// </summary>
    public static int ClampForMachine(int chunks, bool reversedDepthCapable) =>
        ClampToLadder(Math.Min(chunks, reversedDepthCapable ? Max : MaxWithoutReversedDepth));

    /// <summary>
    /// The distance a world opens at: the machine's own choice from graphics.json wins, the save's
    /// stands only where the machine has never chosen, and neither gives the default. Either is
    /// snapped onto the ladder.
    /// </summary>
    public static int Opening(int? machine, int? saved) => ClampToLadder(machine ?? saved ?? Default);

    /// <summary>The first stop past <paramref name="chunks"/>; the top stays at the top.</summary>
    public static int Next(int chunks)
    {
        foreach (int stop in Ladder)
        {
            if (stop > chunks) return stop;
        }
        return Max;
    }

    /// <summary>The last stop short of <paramref name="chunks"/>; the bottom stays at the bottom.</summary>
    public static int Prev(int chunks)
    {
        for (int i = Ladder.Length - 1; i >= 0; i--)
        {
            if (Ladder[i] < chunks) return Ladder[i];
        }
        return Min;
    }

    /// <summary>How far <paramref name="chunks"/> reaches from the eye, in metres.</summary>
    public static float Metres(int chunks) => chunks * Chunk.Size * WorldScale.MetresPerVoxel;

    /// <summary>The menu's caption for a distance: its chunks and how far that is.</summary>
    public static string Label(int chunks)
    {
        float metres = Metres(chunks);
        return metres >= 1000f
            ? $"{chunks} CHUNKS - {metres / 1000f:0.#} KM"
            : $"{chunks} CHUNKS - {metres:0} M";
    }

    /// <summary>
    /// Splits a view distance into the two radii the world keeps apart: the detail ring
    /// (<c>Render</c>) stays on the detail dial, held to the world's own detail range and never past
    /// the horizon, while <c>View</c> reaches the whole distance, drawn by the far country.
    /// </summary>
    public static (int Render, int View) SplitRadii(int viewChunks, int detailChunks)
    {
        int render = Math.Clamp(detailChunks, VoxelWorld.MinDetailChunks, VoxelWorld.MaxDetailChunks);
        return (Math.Min(render, viewChunks), viewChunks);
    }
}
