using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;

namespace Belnozo.Core;

/// <summary>The game's one-time hints: the data for each tip and the rules for finding and placing it.
/// When each is shown, and how, is the renderer's business.</summary>
public static class Tutorials
{
    // The registered ids. Their ids also key the save: what the player has seen.
    public const string WallMapId = "wall_map";
    public const string FarmId = "public_farm";

    /// <summary>"PUBLIC FARM": the shared farm's tip, its words built from the farm's own rules
    /// ([FarmKeeper.PublicShare], [FarmKeeper.RotAfter]).</summary>
    public static Tutorial Farm
    {
        get
        {
            // The words come from the constants themselves, so they can't drift.
            string bite = $"WITH SEEDS IN YOUR HAND TO PLANT. THIS FARM IS SHARED: YOU CAN GROW {FarmKeeper.PublicShare} CROPS HERE " +
                $"AND ONLY YOU CAN HARVEST THEM. HARVEST WITHIN {RotWords(FarmKeeper.RotAfter)} OF RIPENING OR THEY ROT. ";

            return new Tutorial(FarmId, "", "PUBLIC FARM", "PRESS E", bite + "A HOMESTEAD OF YOUR OWN HAS NO LIMIT!", 6f);
        }
    }

    /// <summary>A duration as a player reads it: "A DAY", "1.5 HOURS", "20 MINUTES".</summary>
    private static string RotWords(System.TimeSpan after)
    {
        // An exact day reads as "A DAY"; the 0.01-hour tolerance (about 36 seconds) absorbs
        // floating error in TotalHours.
        if (System.Math.Abs(after.TotalHours - 24) < 0.01) return "A DAY";
        // One decimal place, so 90 minutes reads "1.5 HOURS" and 25 hours "25 HOURS".
        if (after.TotalHours >= 1) return $"{System.Math.Round(after.TotalHours, 1)} HOURS";
        // Anything under an hour rounds to whole minutes, floored at 1 so a few seconds never
        // reads "0 MINUTES".
        var minutes = System.Math.Max(1, (int)System.Math.Round(after.TotalMinutes));
        return $"{minutes} MINUTES";
    }

    /// <summary>The tip for an asset, if it's one of the game's tutorials (match is by the asset's id, however
    /// many copies of it are in the level).</summary>
    public static Tutorial? For(string assetId)
    {
        // Only tips in All are found; Farm is built on each read and is never returned by this
        // search.
        foreach (var tip in All)
            if (string.Equals(tip.AssetId, assetId, StringComparison.OrdinalIgnoreCase))
                return tip;
        return null;
    }

    /// <summary>Where the words stand: [standOff] from the mark toward the eye, but never more than halfway
    /// there. An eye on the mark itself leaves the words at the mark.</summary>
    public static Vector3 SightTarget(Vector3 mark, Vector3 eye, float standOff = 1.5f)
    {
        var gaze = eye - mark;                // from the mark toward the player's eye
        var off = gaze.Length();
        if (off < 1e-3f) return mark;         // nowhere to set off from: an eye on the mark
        // Worked example: mark at origin, eye 10 away gives words 1.5 toward the eye; eye 2 away
        // gives 1, halfway, so close players don't get text in their face.
        return mark + gaze / off * MathF.Min(standOff, off * 0.5f);            // no farther, but never past halfway
    }

    /// <summary>
    /// Order sets priority: For returns the first tip whose asset id matches.
    /// </summary>
    public static IReadOnlyList<Tutorial> All { get; } = new[]
    {
        new Tutorial(WallMapId, "wall_map", "HANGING MAP", "PRESS E",
            "TO REVEAL THE REGION SURROUNDING THIS VILLAGE. THE VILLAGERS HAVE EXPLORED FOR YOU! " +
            "FIND ANOTHER VILLAGE AND THEY SHOULD HAVE A SIMILAR MAP TO SHOW YOU!", 16f),

    };
}

/// <summary>Which tutorials have been shown this game. Only those that have been shown are remembered; the
/// renderer decides what a tip looks like, and when to ask this.</summary>
public sealed class TutorialKeeper
{
    /// <summary>
    /// Lookups ignore case, matching the comparer on the set, so a save with different casing still
    /// counts.
    /// </summary>
    public bool Done(string id) => _done.Contains(id);

    /// <summary>Marks it shown; false if it already was. The renderer calls this the moment a tip appears, so
    /// two of the same trigger (two maps in one building) don't both say it.</summary>
    public bool Finish(string id) => _done.Add(id);

    /// <summary>The save's slice of this: which have been shown.</summary>
    public List<string> Save() => _done.ToList();

    public void Load(IEnumerable<string> ids)
    {
        // Clearing first makes a reload replace the set rather than merge into it; a null list
        // still leaves it empty.
        _done.Clear();                                  // as a save, no leftovers: setup may run twice (reload)
        if (ids is null) return;
        foreach (var id in ids) _done.Add(id);
    }

    /// <summary>The tip for this asset, if it's one of the game's tutorials and hasn't been shown yet.</summary>
    public Tutorial? Pending(string assetId)
    {
        // Asset ids match without regard to case, as in For.
        if (Tutorials.For(assetId) is not { } tip) return null;
        return Done(tip.Id) ? null : tip;
    }

    /// <summary>The ids of the tips already shown.</summary>
    private readonly System.Collections.Generic.HashSet<string> _done = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>A tip placed in the world: where it stands, its half extent, and the tip itself.</summary>
public readonly record struct LiveTutorial(Vector3 At, Vector2 Half, Tutorial Tip);
