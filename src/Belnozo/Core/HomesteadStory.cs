using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core.Intro;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// The homestead's view of the story's two places: the camp and the landing beach. Each one that
/// reaches the window is kept out of the wild with the story margin, so no homestead is claimed on it.
/// </summary>
public sealed class HomesteadStory : IWildSource
{
    public const string CampLabel = "BLACKSTAKE HOLD";
    public const string BeachLabel = "THE LANDING BEACH";

    SavedStorySite? camp;
    LandingRecord? landing;

    public HomesteadStory(SavedStorySite? camp, LandingRecord? landing)
    {
        this.camp = camp;
        this.landing = landing;
    }

    public SavedStorySite? Camp => camp;
    public LandingRecord? Landing => landing;

    /// <summary>The story's places for a saved world: the camp site among the saved sites, and no
    /// landing.</summary>
    public static HomesteadStory ForSave(IEnumerable<SavedStorySite>? sites) =>
        new(sites?.FirstOrDefault(s => StoryCamp.Owns(s.Poi)), null);

    /// <summary>The story's places from a world's story record: its camp site and its
    /// landing.</summary>
    public static HomesteadStory ForWorld(StoryWorldRecord? record) =>
        new(record?.Camp, record?.Landing);

    public void Contribute(WildContext context, List<IWildKeepOut> into)
    {
        var rules = context.Rules;
        // The camp is kept out only when its area exists and overlaps the window; the margin is
        // applied around the rectangle.
        if (camp is { } site && StoryCamp.Area(context.Generator, site) is { } area &&
            area.Overlaps(context.Window))
            into.Add(new WildKeepOut(KeepOutShape.Rect(area), rules.StoryMarginVoxels,
                OffenderKind.Story, CampLabel));
        if (landing is { } sound && sound.IsSound())
        {
            double x = sound.Landing[0], z = sound.Landing[2];
            // The beach is a disc of radius 120 plus the story margin, so the window is widened by
            // that reach on each side before the test. A beach just outside the window still
            // counts if its margin reaches in.
            double reach = 120f + rules.StoryMarginVoxels;
            if (x >= context.Window.MinX - reach && x <= context.Window.MaxX + reach &&
                z >= context.Window.MinZ - reach && z <= context.Window.MaxZ + reach)
                into.Add(new WildKeepOut(KeepOutShape.Disc(x, z, 120d),
                    rules.StoryMarginVoxels, OffenderKind.Story, BeachLabel));
        }
    }

    /// <summary>The keep-outs the story's places give over the context's window, as
    /// <see cref="Contribute"/> adds them.</summary>
    public List<IWildKeepOut> KeepOuts(WildContext context)
    {
        var into = new List<IWildKeepOut>();
        Contribute(context, into);
        return into;
    }

    /// <summary>The story places in fixed format: the camp site, then the landing. Absent places
    /// print as '-'.</summary>
    public string Print
    {
        get
        {
            string home = FormattableString.Invariant(
                $"story:camp={(camp is { } c ? $"{c.Poi}@{c.X},{c.Z},{c.Turn}" : "-")};landing=");
            // A landing that is present but not sound prints as '-', the same as a missing one.
            bool sound = landing is { } l && l.IsSound();
            // :R and the invariant culture make the coordinates print in a fixed form on every
            // machine.
            return home + (sound ? FormattableString.Invariant($"{landing!.Landing[0]:R},{landing.Landing[2]:R}") : "-");
        }
    }
}
