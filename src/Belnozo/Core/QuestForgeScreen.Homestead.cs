using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World.Homesteads;
using static Belnozo.Core.GmTools;

namespace Belnozo.Core;

/// <summary>
/// The land book's page: its groups of dials in the library, the picked group's dials in the form.
/// The page edits a draft of the book's rules; SAVE gives the book the draft, writes it, puts it in
/// force and makes sure the land deeds stand for it.
/// </summary>
public sealed partial class QuestForgeScreen
{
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

    private void DrawHomestead(float top)
    {
        if (_homeDraft is not { } draft) return;
        var groups = HomesteadDials.Groups;
        _homesteadGroup = Math.Clamp(_homesteadGroup, 0, groups.Count - 1);
        DrawList(top, groups, g => g.Name, g => g.Dials.Count(d => !d.IsDefault(draft)) is var moved and > 0 ? $"{moved} SET" : "",
            g => groups[_homesteadGroup] == g, g => _homesteadGroup = IndexOf(groups, g));

        var group = groups[_homesteadGroup];
        float y = FormY;
        y = Group(_w, FormX, y, FormRowW, group.Name);
        y = Note(_w, FormX, y, FormRowW, group.Blurb);
        foreach (var dial in group.Dials)
        {
            var held = dial;
            bool changed = !held.IsDefault(draft);
            y = held.Unit switch
            {
                DialUnit.Switch => Toggle(_w, FormX, y, FormRowW, held.Label, held.Get(draft) is true,
                    () => PressDial(held, +1), "OPEN", "SHUT", changed: changed),
                DialUnit.Pick => Choice(_w, FormX, y, FormRowW, held.Label, held.Short(draft),
                    () => PressDial(held, -1), () => PressDial(held, +1), changed: changed),
                _ => Stepper(_w, FormX, y, FormRowW, held.Label, held.Short(draft),
                    () => PressDial(held, -1), () => PressDial(held, +1), held.UnitText, changed),
            };
            if (y > FootY - FootGap - RowH) break;
        }

        // The picked group's values in words, in the view.
        float vy = ViewY;
        Heading(_w, ViewX, vy, ViewW, group.Name, "");
        vy += 20f;
        foreach (var dial in group.Dials)
        {
            _w.Label(ViewX + 8f, vy, 1, dial.Label, Widgets.Dim);
            _w.LabelRight(ViewX + ViewW - 8f, vy, 1, dial.Words(draft), Widgets.White);
            vy += 14f;
            if (vy > RailY + RailH - 14f) break;
        }
    }

    private static int IndexOf(IReadOnlyList<DialGroup> groups, DialGroup group)
    {
        for (int i = 0; i < groups.Count; i++)
            if (groups[i] == group) return i;
        return 0;
    }
}
