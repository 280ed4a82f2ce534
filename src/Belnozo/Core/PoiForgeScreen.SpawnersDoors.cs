using System;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Farlands;
using Key = Silk.NET.Input.Key;

namespace Belnozo.Core;

/// <summary>
/// Edits the points of interest: their chests, spawner packs, dungeon
/// doors, resources and bosses.
/// </summary>
public sealed partial class PoiForgeScreen : IForgeTab, PoiPieces.IView
{
    private static readonly Vector4 PlotFill = new(0.42f, 0.28f, 0.16f, 0.95f);
    private static readonly Vector4 PlotBoxFill = new(0.62f, 0.45f, 0.25f, 0.8f);

    private static readonly float[] RespawnSteps = { 30f, 60f, 120f, 180f, 300f, 600f, 900f, 1800f, 3600f };

    /// <summary>Assets the picker offers: anything but a chest that matches the filter.</summary>
    private bool MatchesAssetFilter(AssetBlueprint a) =>
        !a.IsChest && AssetCatalogue.Matches(a, _assetFilter);

    /// <summary>Shuts every picker; whether one was open.</summary>
    private bool ClosePickers()
    {
        bool open = AnyPickerOpen;
        _pickingAsset = false;
        _pickingChest = false;
        _pickingShape = false;
        _pickingBuilding = false;
        _pickingInterior = false;
        _pickingLoot = null;
        return open;
    }

    internal static readonly Vector4 SkyStripe = new(0.2f, 0.42f, 0.64f, 1f);
    internal static readonly Vector4 IslandStripe = new(0.85f, 0.25f, 0.8f, 1f);

    private static readonly Vector4 FoeFill = new(0.86f, 0.52f, 0.22f, 0.7f);

    private static readonly Vector4 BossFill = new(0.62f, 0.12f, 0.1f, 0.85f);

    private void SpawnerRow(float formX, float row, PoiSpawner spawner, Vector4 edge)
    {
        var (hot, left) = GmTools.RowStart(_w, formX, row, 398f, "PACK", false, false, true);
        var ink = GmTools.ValueInk(false, true);
        var line = GmTools.BoxEdge(hot, false, true);

        GmTools.MiniPick(_w, left, row + 4, 96, MobLabel(spawner.Mob),
            () => { Snapshot(); spawner.Mob = SpawnerFamilies.Step(_mobs, spawner.Mob, 1); }, line, ink, true);
        GmTools.MiniStepper(_w, left + 102, row + 4, 24, $"X{spawner.Count}",
            () => spawner.Count = Math.Max(1, spawner.Count - 1),
            () => spawner.Count = Math.Min(8, spawner.Count + 1), line, ink, true);
        GmTools.MiniPick(_w, left + 178, row + 4, 56,
            spawner.Respawn == "never" ? "ONCE" : "EVERY",
            () =>
            {
                Snapshot();
                // Toggles only between these two respawn modes; any other stored mode switches to
                // "never" on the first press.
                spawner.Respawn = spawner.Respawn == "never" ? "onReEntry" : "never";
            }, line, ink, true);
    }

    /// <summary>
    /// Steps the pack down the roster of the mobs somebody has named a
    /// FOE - the only things that will play it. When nobody has, it says
    /// so rather than showing a mob that would print nothing.
    /// </summary>
    private void SwitchFamily(PoiSpawner spawner)
    {
        var next = SpawnerFamilies.Switch(_mobs, spawner.Mob);
        // A null result means no mob has been marked a foe; the spawner is left unchanged and no
        // snapshot is taken.
        if (next == null)
        {
            _notice.Show("NO NPC FOES YET - MARK A PERSON AS A FOE AT THE MOB FORGE", 4f);
            return;
        }

        Snapshot();
        spawner.Mob = next;
    }

    /// <summary>Two writable numbers on one line, each its own steps.</summary>
    private void OverridePair(float formX, float row, string label,
        string leftName, float? leftValue, Action<float?> setLeft, float leftSmall, float leftBig,
        string rightName, float? rightValue, Action<float?> setRight, float rightSmall, float rightBig,
        Vector4 edge, string? rightNote = null)
    {
        var (hot, left) = GmTools.RowStart(_w, formX, row, 398f, label, false, false, true);
        var line = GmTools.BoxEdge(hot, false, true);

        GmTools.MiniStepper(_w, left, row + 4, 44, $"{leftName} {leftValue?.ToString("0.#") ?? "-"}",
            () =>
            {
                // Stepping down to zero or below clears the override to null rather than storing a
                // non-positive number.
                if (leftValue is { } n) { Snapshot(); setLeft(n - leftSmall <= 0 ? null : n - leftSmall); }
            },
            () => { Snapshot(); setLeft(leftValue.HasValue ? leftValue.Value + leftSmall : leftBig); }, line,
            leftValue == null ? Widgets.Dim : Widgets.White, true);

        // With a note, the right stepper is replaced by plain text and cannot be edited.
        if (rightNote != null)
        {
            _w.Label(left + 100, row + 10, 1, rightNote, Widgets.Dim);
            return;
        }

        GmTools.MiniStepper(_w, left + 100, row + 4, 44, $"{rightName} {rightValue?.ToString("0.#") ?? "-"}",
            () =>
            {
                if (rightValue is { } n) { Snapshot(); setRight(n - rightSmall <= 0 ? null : n - rightSmall); }
            },
            () => { Snapshot(); setRight(rightValue.HasValue ? rightValue.Value + rightSmall : rightBig); }, line,
            rightValue == null ? Widgets.Dim : Widgets.White, true);
    }

    /// <summary>Steps a door through the save's dungeons, wrapping around.</summary>
    private void WalkDoor(PoiDungeonDoor door, int step)
    {
        var dungeons = _dungeons.All;
        // Checked before Snapshot so an empty list records no undo step and avoids a modulo by
        // zero.
        if (dungeons.Count == 0)
        {
            _notice.Show("NO DUNGEONS BUILT YET", 4f);
            return;
        }

        Snapshot();
        var now = dungeons.ToList().FindIndex(d =>
            string.Equals(d.Id, door.Dungeon, StringComparison.OrdinalIgnoreCase));
        // Double modulo keeps the index in range for a negative step; a door naming no known
        // dungeon starts from -1, so step 1 lands on the first and step -1 on the second-to-last.
        // Example with 3 dungeons: now 0, step -1 gives ((-1 % 3) + 3) % 3 = 2.
        door.Dungeon = dungeons[((now + step) % dungeons.Count + dungeons.Count) % dungeons.Count].Id;
    }

    /// <summary>
    /// How many entries of the open point differ from its saved copy.
    /// A brand new point is saved nowhere, so every entry in it counts.
    /// </summary>
    private int ChangedCount()
    {
        if (_open == null)
        {
            return 0;
        }

        if (_editingId == null)
        {
            // With no saved copy, every entry across all five lists is a change.
            return _open.Chests.Count + _open.Spawners.Count + _open.Doors.Count + _open.Resources.Count + _open.Bosses.Count;
        }

        var saved = _pois.Find(_editingId);
        // For a saved point this counts only differences in entry counts per list, so an edited
        // entry that leaves every count unchanged adds nothing. A point whose id no longer
        // resolves counts 0.
        return saved == null
            ? 0
            : Math.Abs(_open.Chests.Count - saved.Chests.Count)
              + Math.Abs(_open.Spawners.Count - saved.Spawners.Count)
              + Math.Abs(_open.Doors.Count - saved.Doors.Count)
              + Math.Abs(_open.Resources.Count - saved.Resources.Count)
              + Math.Abs(_open.Bosses.Count - saved.Bosses.Count);
    }

    /// <summary>Reads a whole span of seconds as the largest tidy unit it fits.</summary>
    internal static string RespawnName(float seconds) =>
        seconds < 60 ? $"{(int)seconds} SEC"
        : seconds < 3600 ? $"{(int)(seconds / 60)} MIN" : $"{(int)(seconds / 3600)} HOUR";

    /// <summary>The step after the one nearest the given span, wrapping back to the shortest.</summary>
    internal static float NextRespawn(float seconds)
    {
        var at = 0;
        for (var i = 1; i < RespawnSteps.Length; i++)
        {
            // Strict less-than keeps the earlier step on a tie, so 45 s (equally near 30 and 60)
            // counts as 30 and advances to 60.
            if (MathF.Abs(RespawnSteps[i] - seconds) < MathF.Abs(RespawnSteps[at] - seconds))
            {
                at = i;
            }
        }

        // Past the last step it wraps to the first: 3600 gives 30, and anything above 3600 also
        // counts as nearest to 3600.
        return RespawnSteps[(at + 1) % RespawnSteps.Length];
    }
}
