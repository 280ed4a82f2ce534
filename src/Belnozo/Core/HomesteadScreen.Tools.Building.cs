namespace Belnozo.Core;

using System.Numerics;
using Belnozo.Rendering;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

/// <summary>The buildings tool's door to the rail: the house in hand as a ghost under the pointer,
/// the pane of plans the player holds, and the press that puts a house down or lifts one.</summary>
internal sealed partial class HomesteadScreen
{
    /// <summary>The house in hand under the pointer, green where it may stand and red where it may
    /// not, with the reason as the hint and the guide's words about where it stands. The verdict is
    /// worked out again only when the cell, the facing, the plan or the draft moves.</summary>
    partial void BuildingGhost()
    {
        HouseSessionCheck();
        if (_hover is not { } cell || string.IsNullOrEmpty(_planChosen)) return;
        var candidate = CandidateBuilding(cell.X, cell.Z);
        var key = (cell.X, cell.Z, candidate.Rotation & 3, _planChosen, _planVersion, 0d);
        if (_houseGhostFor != key)
        {
            _houseGhostFor = key;
            if (_strokesFailed)
            {
                _houseGhostReason = "THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED - CLOSE THIS AND OPEN IT AGAIN";
                _houseGhostAdvice = [];
            }
            else
            {
                var index = IndexNow();
                _houseGhostReason = HomesteadPlacement.CheckBuildingCandidate(index, _work, candidate);
                _houseGhostAdvice = _houseGhostReason is null
                    ? HomesteadPlacement.AdviceFor(index, _work, candidate)
                    : [];
            }
        }
        _reason = _houseGhostReason;
        _houseAdvice = _houseGhostAdvice;
        if (Placement().Plans.Structure(_planChosen) is not { } definition) return;
        var tint = _houseGhostReason is null ? GhostGreen with { W = 0.45f } : GhostRed;
        PoiPieces.AddMassing(Pieces, definition, cell.X, cell.Z, candidate.Rotation & 3, tint, null,
            GroundE(cell.X + 0.5f, cell.Z + 0.5f));
    }

    /// <summary>The plans the player holds, filtered ALL, SHIPPED or DRAWN, a click choosing one;
    /// the house in hand with its facing; and the guide's words on where it stands.</summary>
    partial void BuildingPanel(EditPanel panel)
    {
        var plans = PlansFiltered();
        float x = panel.LibX;
        GmTools.Heading(_w, x, GmTools.HeadY, 420f, "YOUR PLANS", plans.Count == 1 ? "1 PLAN" : $"{plans.Count} PLANS");
        GmTools.Search(_w, x, GmTools.SearchY, 420f, PlanFilters[_planFilter], plans.Count.ToString(), CyclePlanFilter);
        GmTools.ListGround(_w, x, GmTools.ListY, 420f, GmTools.ListH);
        int rows = (int)(GmTools.ListH / 28f);
        _planScroll = Math.Clamp(_planScroll, 0, Math.Max(0, plans.Count - rows));
        if (plans.Count == 0)
        {
            _w.Label(x + 14f, GmTools.ListY + 14f, 1, "YOU HOLD NO PLAN OF A HOUSE", Widgets.Dim);
            _w.Label(x + 14f, GmTools.ListY + 32f, 1, "A DRAFTER SELLS THEM; YOUR OWN DRAWINGS COME HERE", Widgets.Dim);
        }
        float ly = GmTools.ListY;
        for (int i = _planScroll; i < Math.Min(plans.Count, _planScroll + rows); i++)
        {
            var plan = plans[i];
            // The id is copied so each row's click chooses its own plan.
            string id = plan.Id;
            GmTools.ListRow(_w, x, ly, 410f, Icon.Piece, GmTools.Fit(plan.Name.ToUpperInvariant(), 2, 260f),
                plan.Drafted ? "DRAWN" : $"{plan.Definition.SizeX} X {plan.Definition.SizeZ}",
                string.Equals(id, _planChosen, StringComparison.Ordinal), null, true);
            _w.Hot(x, ly, 410f, 28f, () => ChoosePlan(id));
            ly += 28f;
        }
        GmTools.Track(_w, x + 410f - 8f, GmTools.ListY, GmTools.ListH, rows, plans.Count, _planScroll);

        float fx = panel.FormX, fw = panel.FormW - 10f;
        float y = GmTools.Group(_w, fx, panel.Row, fw, "THE HOUSE IN HAND");
        var chosen = PlansNow().FirstOrDefault(p => string.Equals(p.Id, _planChosen, StringComparison.Ordinal));
        if (chosen is null)
        {
            _w.Label(fx + 12f, y + 6f, 1, "CHOOSE A PLAN FROM YOUR LIST, LEFT.", Widgets.Dim);
            y += 18f;
        }
        else
        {
            y = GmTools.ReadOnly(_w, fx, y, fw, "PLAN", GmTools.Fit(chosen.Name.ToUpperInvariant(), 2, fw - 200f));
            y = GmTools.ReadOnly(_w, fx, y, fw, "SIZE", $"{chosen.Definition.SizeX} X {chosen.Definition.SizeZ}", "BLOCKS");
            y = GmTools.ReadOnly(_w, fx, y, fw, "FACING", $"{(_rotation & 3) * 90}", "DEGREES");
            y = GmTools.ReadOnly(_w, fx, y, fw, "ON YOUR LAND",
                _work.Buildings.Count(b => string.Equals(b.Plan, chosen.Id, StringComparison.Ordinal)).ToString());
        }
        foreach (string advice in _houseAdvice ?? [])
            foreach (string line in Wrap(advice, (int)((fw - 24f) / 6f)))
            {
                _w.Label(fx + 12f, y + 4f, 1, line, Widgets.WarnText);
                y += 14f;
            }
        y += 8f;
        foreach (string line in new[] {
            "CLICK THE LAND TO PUT THE HOUSE DOWN. R TURNS IT.",
            "CLICK A HOUSE, OR RIGHT-CLICK IT, TO LIFT IT.",
            "A HOUSE FROM A PLAN YOU HOLD COSTS NOTHING MORE."})
        {
            _w.Label(fx + 12f, y + 4f, 1, line, Widgets.Dim);
            y += 14f;
        }
        panel.Row = y + 8f;
    }

    /// <summary>A click on the land puts the house in hand down; the right button lifts the house
    /// standing on the cell.</summary>
    partial void BuildingPointer(in EditPointer pointer, ref bool handled)
    {
        if (!pointer.OnLand) return;
        switch (pointer.Kind)
        {
            case EditPointerKind.Up when !pointer.Dragged:
                PlaceBuilding(pointer.X, pointer.Z);
                break;
            case EditPointerKind.Right:
                if (BuildingAt(pointer.X, pointer.Z) is { } standing) LiftBuilding(standing);
                break;
        }
    }

    // The house of the draft whose footprint holds a cell, if any.
    private PlacedBuilding? BuildingAt(int x, int z)
    {
        var context = Placement();
        foreach (var building in _work.Buildings)
            if (building is not null && HomesteadPlacement.FootprintOf(context, building) is { } footprint
                && footprint.Contains(x, z))
                return building;
        return null;
    }
}
