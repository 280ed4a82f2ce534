using System.Globalization;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World.Homesteads;
using static Belnozo.Core.GmTools;

namespace Belnozo.Core;

/// <summary>
/// The land book's page: its groups of dials in the library, what the picked group's dials mean and
/// come to in the middle, and its dials in the form. The page edits a draft of the book's rules;
/// SAVE gives the book the draft, writes it, puts it in force and makes sure the land deeds stand
/// for it.
/// </summary>
public sealed partial class QuestForgeScreen
{
    private const float LineH = 10f;

    private HomesteadRules? _homeOriginal;
    private HomesteadRules? _homeDraft;
    private int _homesteadGroup;

    /// <summary>The land book in force; without one the page is shut and holds no draft.</summary>
    public HomesteadBook? HomesteadBook { get; set; }

    internal HomesteadRules? HomesteadDraftForChecks => _homeDraft;

    /// <summary>The page starts from what the book holds.</summary>
    private void PickHomestead(HomesteadBook land)
    {
        _homeOriginal = land.Rules.Copy();
        _homeDraft = land.Rules.Copy();
    }

    private bool HomesteadChanged() =>
        _homeOriginal is not null && _homeDraft is not null && !_homeDraft.SameAs(_homeOriginal);

    private void SaveHomestead()
    {
        if (HomesteadBook is not { } land || _homeDraft is not { } draft) return;
        ItemDatabase? items = _items;
        land.Set(draft);
        land.Save();
        HomesteadBook.Adopt(land.Rules);
        items?.EnsureLandDeeds();
        PickHomestead(land);
    }

    private void PressDial(HomesteadDial dial, int direction)
    {
        if (_homeDraft is not { } draft) return;
        _homeDraft = dial.Press(draft, direction);
        Touch();
    }

    /// <summary>The shown group's dials back to the code's defaults, the others as they are.</summary>
    private void ResetHomesteadGroup(DialGroup group)
    {
        if (_homeDraft is not { } draft) return;
        _homeDraft = HomesteadDials.ResetGroup(draft, group);
        Touch();
    }

    /// <summary>Every dial back to the code's defaults, whatever the book's file holds.</summary>
    private void ResetHomesteadAll()
    {
        if (_homeDraft is null) return;
        _homeDraft = HomesteadRules.Default;
        Touch();
    }

    private void DrawHomestead(float top)
    {
        if (_homeDraft is not { } draft) return;
        var groups = HomesteadDials.Groups;
        _homesteadGroup = Math.Clamp(_homesteadGroup, 0, groups.Count - 1);
        bool unsaved = HomesteadChanged();

        // A book whose file moves any dial off the code's defaults says so over its groups.
        if (_homeOriginal is { } kept && !kept.SameAs(HomesteadRules.Default))
        {
            _w.Label(LibX + 4f, top + 2f, 1, "SET BY HAND", Widgets.WarnText);
            top += 14f;
        }
        DrawList(top, groups, g => g.Name, g => g.Dials.Count(d => !d.IsDefault(draft)) is var moved and > 0 ? $"{moved} SET" : "",
            g => groups[_homesteadGroup] == g, g => _homesteadGroup = IndexOf(groups, g));

        var group = groups[_homesteadGroup];
        DrawHomesteadWords(group, draft, unsaved);
        DrawHomesteadForm(group, draft, unsaved);
    }

    /// <summary>The middle column: what the group is for, what its dials come to together, and
    /// every dial in words with its note - each sentence whole, wrapped at spaces.</summary>
    private void DrawHomesteadWords(DialGroup group, HomesteadRules draft, bool unsaved)
    {
        float x = ViewX + 8f;
        int chars = Math.Max(8, (int)((ViewW - 16f) / 6f));
        float vy = ViewY;
        Heading(_w, ViewX, vy, ViewW, "WHAT THESE DIALS DO", unsaved ? "UNSAVED" : "", rightColour: Widgets.WarnText);
        vy += 20f;

        float Say(float y, string text, System.Numerics.Vector4 colour)
        {
            foreach (string line in HomesteadDials.Wrap(text, chars))
            {
                _w.Label(x, y, 1, line, colour);
                y += LineH;
            }
            return y;
        }

        _w.Label(x, vy, 1, group.Name, Widgets.White);
        vy += LineH + 4f;
        vy = Say(vy, group.Blurb, Widgets.Dim) + 4f;
        foreach (string sum in GroupSums(group, draft))
            vy = Say(vy, sum, Widgets.White);
        if (_homeOriginal is { } kept
            && (draft.VoxelsPerBlock != kept.VoxelsPerBlock || draft.SquareBlocks != kept.SquareBlocks))
            vy = Say(vy, "THE UNIT OR THE SQUARE'S SIDE IS CHANGED: LAND ALREADY CLAIMED IS RESIZED WITH IT", Widgets.WarnText);
        vy += 8f;

        foreach (var dial in group.Dials)
        {
            bool moved = !dial.IsDefault(draft);
            _w.Label(x, vy, 1, dial.Label + ": " + dial.Words(draft), moved ? Widgets.WarnText : Widgets.White);
            if (moved)
                _w.LabelRight(ViewX + ViewW - 8f, vy, 1, "DEFAULT " + dial.Words(HomesteadRules.Default), Widgets.Dim);
            vy = Say(vy + LineH, dial.Note, Widgets.Dim) + 6f;
        }
    }

    /// <summary>What a group's dials come to together, worked by the book itself.</summary>
    private IEnumerable<string> GroupSums(DialGroup group, HomesteadRules r)
    {
        var inv = CultureInfo.InvariantCulture;
        switch (group.Id)
        {
            case "square":
                yield return $"A SQUARE IS {r.Span} X {r.Span} VOXELS - {r.Span / 2} METRES ACROSS. "
                             + $"THE LAND IN IT IS CHECKED AT {r.SamplesPerSide} X {r.SamplesPerSide} POINTS.";
                yield return $"A HOMESTEAD HOLDS UP TO {r.SpMaxSquares} SQUARES ALONE AND {r.OnlineMaxSquares} ONLINE.";
                break;
            case "margins":
                yield return $"A ROAD IS MEASURED FROM ITS PAVED EDGE: {(r.RoadMarginVoxels + r.RoadHalfWidth).ToString("0.##", inv)} VOXELS FROM ITS MIDDLE.";
                yield return $"THE LAND THE WILD TEST READS IS BUILT {r.ClaimWindow} VOXELS ROUND THE PLAYER - THE WIDEST MARGIN, {r.WidestMarginVoxels}, SETS IT.";
                break;
            case "land":
                yield return $"UP TO {(int)Math.Round((1 - r.MinDryShare) * 100)}% OF A SQUARE MAY BE WATER AND UP TO "
                             + $"{(int)Math.Round(r.MaxUnstandableShare * 100)}% OF IT UNSTANDABLE. A SQUARE OWNS {r.SamplesPerSide} X {r.SamplesPerSide} SAMPLES.";
                break;
            case "claiming":
                var (_, _, fine, reach) = TerrainPatch.Strides(r);
                yield return $"THE LAND PICTURE IS DRAWN FINEST OUT TO {fine} VOXELS ROUND THE PLAYER AND REACHES {reach}.";
                break;
            case "more":
                yield return $"A SECOND HOMESTEAD STANDS {r.SecondHomesteadGapVoxels} VOXELS FROM THE FIRST. ONLINE, ANOTHER PLAYER'S LAND STANDS "
                             + $"{r.OnlinePlayerGapVoxels} FROM A CLAIM AND A HOMESTEAD SPANS {r.OnlineMaxSpanVoxels} - {r.OnlineMaxSpanVoxels / Math.Max(1, r.Span)} SQUARES.";
                break;
            case "prices":
                yield return $"A WALL CELL COSTS {r.WallStonePerCell.ToString("0.##", inv)} STONE. "
                             + $"A DEED COSTS {r.DeedPriceDefault.ToString("N0", inv)} COIN UNTIL IT IS PRICED IN THE PORTAL.";
                break;
            case "plans":
                yield return "THE DRAFTING LESSON AND EACH PLAN THE DRAFTER SELLS HAVE PRICES TOO.";
                break;
        }
    }

    /// <summary>The form: the group's dials, each row wearing a dot while it differs from what the
    /// book holds; the prices the code keeps, read only; and the two ways back to the defaults.</summary>
    private void DrawHomesteadForm(DialGroup group, HomesteadRules draft, bool unsaved)
    {
        var inv = CultureInfo.InvariantCulture;
        var kept = _homeOriginal ?? draft;
        float y = FormY;
        y = Group(_w, FormX, y, FormRowW, "THE DIALS");
        foreach (var dial in group.Dials)
        {
            var held = dial;
            bool moved = !Equals(held.Get(draft), held.Get(kept));
            y = held.Unit switch
            {
                DialUnit.Switch => Toggle(_w, FormX, y, FormRowW, held.Label, held.Get(draft) is true,
                    () => PressDial(held, +1), "OPEN", "SHUT", changed: moved),
                DialUnit.Pick => Choice(_w, FormX, y, FormRowW, held.Label, held.Short(draft),
                    () => PressDial(held, -1), () => PressDial(held, +1), changed: moved),
                _ => Stepper(_w, FormX, y, FormRowW, held.Label, held.Short(draft),
                    () => PressDial(held, -1), () => PressDial(held, +1), held.UnitText, moved),
            };
        }

        if (group.Id == "prices" && XpBook is { } xp)
            y = ReadOnly(_w, FormX, y, FormRowW, "A FOUNDING PAYS", xp.Rules.Homestead.ToString(inv), "XP - PLAY XP PAGE");
        if (group.Id == "plans")
        {
            if (Trainings.Find("learn_draft") is { } lesson)
                y = ReadOnly(_w, FormX, y, FormRowW, "LEARN TO DRAFT", lesson.Price.ToString("N0", inv), "COIN - IN CODE");
            foreach (var plan in HomesteadPlans.Catalogue)
                y = ReadOnly(_w, FormX, y, FormRowW, plan.Display.ToUpperInvariant(), plan.Price.ToString("N0", inv), "COIN - IN CODE");
        }

        y = Group(_w, FormX, y, FormRowW, "THE DEFAULTS");
        y = Action(_w, FormX, y, FormRowW, "THIS GROUP", "THIS GROUP TO THE DEFAULTS", () => ResetHomesteadGroup(group),
            enabled: group.Dials.Any(d => !d.IsDefault(draft)));
        y = Action(_w, FormX, y, FormRowW, "EVERY GROUP", "ALL BACK TO THE DEFAULTS", ResetHomesteadAll,
            enabled: !draft.SameAs(HomesteadRules.Default));
        if (unsaved) Note(_w, FormX, y, FormRowW, "UNSAVED", Widgets.WarnText);
    }

    private static int IndexOf(IReadOnlyList<DialGroup> groups, DialGroup group)
    {
        for (int i = 0; i < groups.Count; i++)
            if (groups[i] == group) return i;
        return 0;
    }
}
