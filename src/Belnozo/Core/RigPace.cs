using System.Text.Json;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// How quickly the rig on show swings. <see cref="DrawnSeconds"/> works out a swing's duration from
/// its attack speed and the tuning in force. An item can pin its attack speed. The picture ignores
/// that pin, so the swing's pace comes from the item's blocks (<see cref="AsDrawn"/>).
/// </summary>
internal static class RigPace
{
    /// <summary>The swing speed scale that the picture's rigs were fitted under.</summary>
    public const float MeasuredSwingSpeedScale = 1.1f;
    /// <summary>The cap on swing duration that the picture's rigs were fitted under.</summary>
    public const float MeasuredMaxSwingSeconds = 1f;

    /// <summary>The item the picture draws.</summary>
    /// <returns>The item itself. If the item pins attack speed and has forge blocks, the result is a
    /// copy without that pin, redrawn from its blocks (<see cref="ItemDatabase.RefreshDrawn"/>).</returns>
    public static ItemDefinition AsDrawn(ItemDefinition item)
    {
        if (!item.IsPinned(StatKind.AttackSpeed) || item.Forge is not { Cells.Count: > 0 })
            return item;
        // The clone carries the pin removal, so the caller's item keeps its pinned attack speed.
        var drawn = item.Clone();
        drawn.PinnedStats.Remove("AttackSpeed");
        // Without a redraw the copy would still hold the pinned value, and its swing pace would
        // not come from its blocks.
        ItemDatabase.RefreshDrawn(drawn);
        return drawn;
    }

    /// <summary>How long the drawn form of an item swings under the live tuning.</summary>
    public static float DrawnSeconds(ItemDefinition item)
    {
        var drawn = AsDrawn(item);
        // The attack speed is read from the drawn copy, so a pinned value never sets the picture's
        // pace.
        return Player.SwingSecondsFor(drawn, drawn.Stat(StatKind.AttackSpeed));
    }

    /// <summary>The measured swing speed scale divided by the live one. It is 1.0 at the shipped tuning.</summary>
    public static float PaceRatio =>
        MeasuredSwingSpeedScale / CombatTuning.Current.SwingSpeedScale;

    /// <summary><see cref="DrawnSeconds"/> read under the tuning that the picture was fitted to
    /// (<see cref="MeasuredSwingSpeedScale"/> and <see cref="MeasuredMaxSwingSeconds"/>). The live
    /// tuning is put back afterwards.</summary>
    public static float DrawnSecondsAtMeasuredDials(ItemDefinition item)
    {
        // A JSON round trip gives a separate config, so the changes below never reach the live
        // tuning object.
        var measured = JsonSerializer.Deserialize<CombatConfig>(JsonSerializer.Serialize(CombatTuning.Current))!;
        measured.SwingSpeedScale = MeasuredSwingSpeedScale;
        measured.MaxSwingDurationSeconds = MeasuredMaxSwingSeconds;
        // Swap hands back the config that was live, so the finally block can restore it even if
        // DrawnSeconds throws.
        var previous = CombatTuning.Swap(measured);
        try
        {
            return DrawnSeconds(item);
        }
        finally
        {
            CombatTuning.Swap(previous);
        }
    }

    /// <summary>How long the item itself swings, with its pins included.</summary>
    public static float ShippedSeconds(ItemDefinition item) =>
        Player.SwingSecondsFor(item, item.Stat(StatKind.AttackSpeed));

    /// <summary>Whether drawing the item gives a different object whose swing duration differs from
    /// the item's own.</summary>
    public static bool Repaced(ItemDefinition item) =>
        !ReferenceEquals(AsDrawn(item), item) &&
        Math.Abs(DrawnSeconds(item) - ShippedSeconds(item)) > 0.0001f;
}
