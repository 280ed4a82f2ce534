using Belnozo.Entities;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>Applies the edits a host has committed to the local world, and decides what a client
/// saves of its block overrides.</summary>
public static class OnlineEdits
{
    /// <summary>Apply a host's committed edits and the pit changes that came with them. The edits
    /// go through the world's one writer.
    /// <para>Before an edit is written it asks <paramref name="hold"/> whether it should be held
    /// back. An edit that the test holds is dropped here.</para>
    /// <para>An edit whose cell already holds that block as an override is skipped, since it would
    /// write nothing new.</para></summary>
    public static void Apply(VoxelWorld world, ResourceKeeper? resources, EditBatch batch,
        Func<int, int, int, BlockType, bool>? hold = null)
    {
        if (batch.Edits.Count > 0)
        {
            var overrides = world.Overrides;
            // Held edits are filtered before the override check, so a held edit is never written
            // even when it differs.
            world.SetBlocks(batch.Edits.Where(e => hold is null || !hold(e.X, e.Y, e.Z, e.Block))
                .Where(e => !overrides.TryGet(e.X, e.Y, e.Z, out var already) || already != e.Block)
                .Select(e => (e.X, e.Y, e.Z, e.Block)));
        }

        // Without a resource keeper the pit changes have nowhere to go and are dropped.
        if (resources is null) return;
        if (batch.IsColumn && batch.ReplacesPits)
        {
            // Column edits replace what was there. A column that had been emptied shows no pits in
            // the batch at all, and would otherwise keep the old ones it no longer has.
            var ox = batch.Cx * 32;
            var oz = batch.Cz * 32;
            // A column covers 32 by 32 cells, so column 2 clears x from 64 to 95.
            resources.ForgetWorkedPitsIn(ox, oz, ox + 32 - 1,
                oz + 32 - 1);
        }
        // Pits are set after the column is cleared, so the batch's own pits survive the clear.
        foreach (var pit in batch.Pits)
            resources.SetWorkedFromServer(pit.X, pit.Y, pit.Z, pit.Worked);
    }

    /// <summary>What a client saves about its whole-world block overrides. In an online session the
    /// overrides come from the host, and writing those into the player's own save would keep a
    /// private copy of the host's world. Nothing needs to persist then: the overrides are rebuilt
    /// from the host's edits at every join.</summary>
    public static IEnumerable<KeyValuePair<(int X, int Y, int Z), BlockType>> Saved(
        bool online, IEnumerable<KeyValuePair<(int X, int Y, int Z), BlockType>> overrides)
    {
        // Online, nothing is saved, even when overrides exist.
        var none = Array.Empty<KeyValuePair<(int X, int Y, int Z), BlockType>>();
        return online ? none : (IEnumerable<KeyValuePair<(int X, int Y, int Z), BlockType>>)overrides;
    }
}
