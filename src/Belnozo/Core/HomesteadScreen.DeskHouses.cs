using System.Numerics;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.Items;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>Your homestead, from the desk at the Office.</summary>
internal sealed partial class HomesteadScreen
{
    private void DrawDesk()
    {
        string asset = Items.Benches.AssetOf(Items.BenchKind.Office);
        var desk = _editRecord.Desk;
        int lx = FounderX + desk.X, lz = FounderZ + desk.Z;
        if (!OnScreen(lx + 0.5f, lz + 0.5f))
            return;
        if (_real)
        {
            // Only the low two bits of the rotation are used, giving four facings.
            var (ex, ey, ez) = LandScene.PropExtent(asset, desk.Rotation & 3);
            float hx = lx + 0.5f, hz = lz + 0.5f, hy = GroundE(hx, hz);
            // The pick box is centred on the cell and stands on the ground there, as wide and deep
            // as the prop's turned extent.
            _landScene.AddPick(new Vector3(hx - ex * 0.5f, hy, hz - ez * 0.5f),
                new Vector3(hx + ex * 0.5f, hy + ey, hz + ez * 0.5f), () =>
                {
                    Banner("THE PROPERTY DESK STAYS WHERE IT STANDS", 6);
                });
            return;
        }
        PoiPieces.AddPropModel(Pieces, asset, lx + 0.5f, GroundE(lx + 0.5f, lz + 0.5f),
            lz + 0.5f, desk.Rotation & 3, 1f,
            () => Banner("THE PROPERTY DESK STAYS WHERE IT STANDS", 6));
    }

    private bool OnScreen(float x, float z)
    {
        var point = OnLandE(x, z);
        (float ox, float oy, float w, float h) = View.Viewport;
        // A 90 pixel margin round the viewport so props near the edge are drawn before they come
        // into view.
        return point.X >= ox - 90 && point.X <= ox + w + 90 && point.Y >= oy - 90 && point.Y <= oy + h + 90;
    }

    // -- edit mode ---------------------------------------------------------------

    /// <summary>The foot: set down by the form, taken while a stroke is surveying, forbidden
    /// once anything is broken - exactly the rule for choosing a tool.</summary>
    private void DrawEditFoot(float x)
    {
        const float ButtonW = 206;
        // Done is offered only once the survey is Ready and nothing is settling; discard is
        // refused only while settling.
        bool saving = !_eSettling && _ephase == EditPhase.Ready;
        GmTools.Foot(_w, x, GmTools.FootY, ButtonW, "DONE", PressDone, enabled: saving, tint: Widgets.Good);
        GmTools.HoldFoot(_w, "discard-edit", x + ButtonW + 8, GmTools.FootY, ButtonW,
            "HOLD TO DISCARD", PressDiscard, enabled: !_eSettling);
    }

    /// <summary>The land's own details, and what Done will do to them: how many pieces leave
    /// the bag and how many come back, whether the foothold stone grows a course or gives one
    /// back. Read from the numbers, not from guesswork.</summary>
    private void DrawEditForm(float x, float y, float w, float h)
    {
        var host = _edit.Host;
        float fw = w - 10;
        _w.Ui.Rect(x, y, w, h, Widgets.PanelLight);
        _w.Ui.RectOutline(x, y, w, h, 1, Widgets.Border);
        GmTools.Heading(_w, x, GmTools.HeadY, w, "THE LAND",
            $"REVISION {_baseRevision}", rightColour: Widgets.Accent);

        float fy = GmTools.Group(_w, x, y, fw, "THIS LAND");
        fy = GmTools.ReadOnly(_w, x, fy, fw, "NAME", _editRecord.Name);
        fy = GmTools.ReadOnly(_w, x, fy, fw, "SQUARES",
            _editRecord.Squares.Count.ToString(), $"{host.Rules.SquareBlocks} X {host.Rules.SquareBlocks}");
        // What is being laid, not what is possible - the number that changes as you work.
        fy = GmTools.ReadOnly(_w, x, fy, fw, "PIECES",
            _work.Props.Count.ToString(), $"OF {host.Rules.MaxProps}");
        fy += 10;

        fy = GmTools.Group(_w, x, fy, fw, "WHAT DONE DOES");
        if (_ephase == EditPhase.Ready)
        {
            HomesteadOffice.ArrangeBill bill = BillNow();
            const string Pieces = "TAKES FROM BAG";
            fy = GmTools.ReadOnly(_w, x, fy, fw, Pieces, bill.PiecesUsed.ToString(),
                bill.PiecesUsed == 1 ? "PIECE" : "PIECES",
                bill.PiecesUsed > 0 ? Widgets.WarnText : Widgets.White);
            fy = GmTools.ReadOnly(_w, x, fy, fw, "GIVES BACK", bill.PiecesBack.ToString(),
                bill.PiecesBack == 1 ? "PIECE" : "PIECES");
            // Only when the foothold grows or shrinks - otherwise it is noise on every form.
            if (bill.WallCellsBefore != bill.WallCellsAfter ||
                bill.StoneToPay > 0 || bill.StoneBack > 0)
            {
                fy = GmTools.ReadOnly(_w, x, fy, fw, "STONE",
                    bill.StoneToPay > 0 ? $"-{bill.StoneToPay}" :
                    bill.StoneBack > 0 ? $"+{bill.StoneBack}" : "0", "",
                    bill.StoneToPay > bill.StoneHeld ? Widgets.DangerText : Widgets.White);
                // About 6 pixels a character, so the wrap width is the field less 24 pixels of
                // margin, divided by 6.
                foreach (string line in Wrap(HomesteadOffice.StoneLine(bill.StoneHeld, bill.StoneToPay), (int)((fw - 24) / 6f)))
                {
                    _w.Label(x + 12, fy + 4, 1, line, bill.StoneToPay > bill.StoneHeld ? Widgets.DangerText : Widgets.Dim);
                    fy += 14;
                }
            }
            // Not a rule - the same wording the survey gave, so the reason this will not
            // settle is on the form and not only after the attempt.
            if (bill.Short is { } notEnough && bill.StoneToPay <= bill.StoneHeld)
            {
                foreach (string line in Wrap(notEnough, (int)((fw - 24) / 6f)))
                {
                    _w.Label(x + 12, fy + 4, 1, line, Widgets.DangerText);
                    fy += 14;
                }
            }
        }
        fy += 10;

        if (_ephase == EditPhase.Ready)
            ArmedPanel(new EditPanel(GmTools.LibX, GmTools.HeadY,
                420, GmTools.FootY - GmTools.HeadY - 8, x, w, fy));

        if (_banner.Length > 0)
        {
            float by = y + h - 70;
            // Each extra wrapped line moves the banner up 15 pixels, keeping its last line at the
            // same height above the foot.
            var lines = Wrap(_banner, (int)((fw - 36) / 6f));
            by -= (lines.Count - 1) * 15;
            foreach (string line in lines)
            {
                _w.Ui.Rect(x + 12, by + 1, 3, 11, Widgets.Danger);
                _w.Label(x + 22, by + 3, 1, line, Widgets.DangerText);
                by += 15;
            }
        }
        _w.Label(x + 12, y + h - 28, 1, "DONE SETTLES EVERYTHING ONCE. ESCAPE IS DONE.", Widgets.Dim);
    }

    // -- the chosen land, in the world --------------------------------------------

    /// <summary>The editor's own camera, for the world draw to move to. Real-view only.</summary>
    internal WorldLandView? RealCamera => EditLive && _real ? _land : null;

    /// <summary>The editor's own land, for the draw to move to.</summary>
    internal LandScene? RealScene => EditLive && _real ? _landScene : null;

    internal Vector3 RealFocus => _land?.Target ?? Vector3.Zero;

    /// <summary>Pieces the Office has on the ground, in this draft's absolute cells - matched
    /// in full, because two different pieces can stand in the same cell. Empty unless the
    /// survey is done. Cached, since this is asked each frame.</summary>
    internal IReadOnlySet<(string Asset, int X, int Z)> RealHiddenProps
    {
        get
        {
            // Before the survey is done nothing is hidden, so the world is drawn as it stands.
            if (_ephase != EditPhase.Ready)
                return NoHiddenProps;
            if (_hiddenProps is not null)
                return _hiddenProps;
            // Keyed by asset as well as cell: two different pieces can share a cell, and hiding by
            // cell alone would hide the wrong one.
            var set = new HashSet<(string, int, int)>();
            foreach (var prop in _editRecord.Plan.Props)
            {
                // Suspended or assetless props are left out, so they are never hidden from the
                // world view.
                if (prop is null || prop.Suspended || string.IsNullOrEmpty(prop.Asset))
                    continue;
                set.Add((prop.Asset, FounderX + prop.X, FounderZ + prop.Z));
            }
            // The cache is never cleared in this getter; whatever resets _hiddenProps must do so
            // when the record's plan changes.
            return _hiddenProps = set;
        }
    }

    /// <summary>Is the draft's building kept in the draft - exactly as it is laid - rather than
    /// lifted off the ground.</summary>
    private bool LaidHouse(string key, int cx, int cz, int rotation)
    {
        foreach (var placed in _editRecord.Plan.Buildings)
        {
            // Rotation is compared in its low two bits only, so 4 and 0 are the same facing.
            if (placed is not null && !placed.Suspended &&
                placed.X == cx - FounderX && placed.Z == cz - FounderZ &&
                (placed.Rotation & 3) == (rotation & 3) &&
                string.Equals(placed.Plan, key, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>Is the draft's wall piece - keyed by where and what it sits against - kept in
    /// the draft as it is laid? Cached, since this is asked once for every wall in frame.</summary>
    private bool LaidWall(string key) =>
        (_laidWalls ??= new(System.Linq.Enumerable.Select(
            WallLine.Pieces(_editRecord, _editRecord.Plan, _edit.Host.Rules), static p => p.Key))).Contains(key);

    /// <summary>The Office's houses that the draft's lifted pieces are hidden against — by
    /// plan, place AND facing, one-to-one, drawn as the shutter. The same multiset of
    /// pieces, so a lifted duplicate does not hide a different one; an untouched draft hides
    /// nothing. Cached for as long as the plan version is unchanged.</summary>
    private IReadOnlyList<(PlacedBuilding Building, StructureDefinition Definition, int X, int Z, int Width, int Depth)> RemovedHouses()
    {
        // Reused until the plan version moves; every edit that goes through Changed() is expected
        // to bump that version, or this list goes stale.
        if (_removedFor == _planVersion)
            return _removed;

        var theirs = new List<PlacedBuilding>(_work.Buildings.Where(static b => b is not null));
        var removed = new List<(PlacedBuilding, StructureDefinition, int, int, int, int)>();
        IPlanResolver plans = Placement().Plans;
        foreach (var laid in _editRecord.Plan.Buildings)
        {
            if (laid is null || laid.Suspended)
                continue;
            // Match one-to-one against the Office's houses by plan, cell and facing; each match is
            // removed from the list so a second identical laid house cannot pair with the same one
            // and is left to be hidden.
            int at = theirs.FindIndex(w => string.Equals(w.Plan, laid.Plan, StringComparison.Ordinal) &&
                w.X == laid.X && w.Z == laid.Z &&
                (w.Rotation & 3) == (laid.Rotation & 3) && !w.Suspended);
            if (at >= 0)
            {
                theirs.RemoveAt(at);
                continue;
            }
            // A laid house whose plan no longer resolves is skipped rather than hidden, since
            // there is no size to anchor a curtain on.
            StructureDefinition? definition = plans.Structure(laid.Plan ?? "");
            if (definition is not null)
            {
                // The anchor turns the footprint with the facing, so a 3 by 5 plan turned a
                // quarter comes back as a 5 by 3 box at its own minimum corner.
                var (minX, minZ, sizeX, sizeZ) = StructureFeature.Anchor(FounderX + laid.X, FounderZ + laid.Z,
                    definition.SizeX, definition.SizeZ, laid.Rotation & 3);
                removed.Add((laid, definition, minX, minZ, sizeX, sizeZ));
            }
        }
        _removed = removed;
        _removedFor = _planVersion;
        return removed;
    }

    /// <summary>The lifted-off houses the draft hides, as plan + cell + facing - cached with
    /// <see cref="RemovedHouses"/>, which is the one place they are worked out.</summary>
    internal IReadOnlyList<(string Plan, int X, int Z, int Rotation)> RealHiddenBuildings =>
        _ephase == EditPhase.Ready
            ? [.. RemovedHouses().Select(r => (r.Building.Plan ?? "", r.X, r.Z, r.Building.Rotation & 3))]
            : [];

    private void DrawRemovedHouses()
    {
        foreach (var (placed, definition, lx, lz, sx, sz) in RemovedHouses())
        {
            float baseY = HouseBase(placed);
            _landScene.AddCurtain(new Vector3(lx, baseY, lz),
                new Vector3(lx + sx, baseY + Math.Max(2, definition.SizeY), lz + sz),
                new Vector4(0.95f, 0.3f, 0.26f, 0.3f));
        }
    }

    // -- for the checks -------------------------------------------------------------

    internal bool EditLiveForChecks => EditLive;

    internal int ToolPointersForChecks => _toolPointers;

    internal bool PressedForChecks => _edrag != default || _toolDragging;

    internal bool EditSurveyedForChecks => _ephase == EditPhase.Ready;

    internal HomesteadPlan WorkForChecks => _work;

    internal HomesteadRecord EditRecordForChecks => _editRecord;

    internal int BaseRevisionForChecks => _baseRevision;

    internal TerrainPatch EditPatchForChecks => _epatch;

    internal PatchView EditViewForChecks => _eview;

    internal EditTool ToolForChecks => _tool;

    internal HashSet<EditTool> ForcedToolsForChecks
    {
        get => _forcedTools;
        set => _forcedTools = value;
    }

    internal IReadOnlyList<EditTool> RailForChecks => ToolsOnTheRail();

    internal int EditQuadsForChecks => _equadsDrawn;

    internal int EditFacetsForChecks => _efacetsDrawn;

    internal string BannerForChecks => _banner;

    internal bool BuildingForChecks => _eBuilding;

    internal bool AskingForChecks => _eAsking;

    internal string HintForChecks => HintNow().Item1;

    internal bool SurveyFailedForChecks => _strokesFailed;

    internal (PieceKind, int)? FailedForChecks => _failed;

    internal int UndoDepthForChecks => _undo.Count;

    internal int PlanVersionForChecks => _planVersion;

    internal (int, int)? HoverForChecks => _hover;

    internal int RotationForChecks => _rotation;

    internal void SetToolForChecks(EditTool tool) => SetTool(tool);

    internal void KeyForChecksEdit(Silk.NET.Input.Key key, bool ctrl = false, bool shift = false) =>
        EditKey(key, ctrl, shift);

    internal void DoneForChecks() => PressDone();

    internal void DiscardForChecks() => PressDiscard();

    internal void UndoForChecks() => Undo();

    internal void TickForChecks(float dt) => EditUpdate(dt);

    internal PlacementIndex IndexForChecks => IndexNow();

    internal Vector2 ScreenOfEditForChecks(float x, float z, float lift = 0f) => OnLandE(x, z, lift);

    internal float GroundForChecks(float x, float z) => GroundE(x, z);

    internal static Vector4 RemovedInkForChecks => RemovedInk;

    /// <summary>Runs the edit loop until the survey is over, or the time is up.</summary>
    internal void EditSurveyAndWaitForChecks(int milliseconds = 60000)
    {
        DateTime until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        // Each step is a 16 ms tick; the sleep is skipped once the survey ends so the call returns
        // at once.
        while (_ephase == EditPhase.Surveying && DateTime.UtcNow < until)
        {
            EditUpdate(0.016f);
            if (_ephase == EditPhase.Surveying)
                Thread.Sleep(10);
        }
    }

    // -- houses ---------------------------------------------------------------------

    /// <summary>A new edit session starts the house state over.</summary>
    private void HouseSessionCheck()
    {
        // The session is the edit object itself by reference; a new one resets every house field
        // below, and the same one leaves them alone.
        if (ReferenceEquals(_houseSession, _edit))
            return;
        _houseSession = _edit;
        _planChosen = "";
        _planScroll = 0;
        _planFilter = 0;
        _plansHeld = null;
        _plansFor = -1;
        _houseGhostFor = null;
        _houseGhostReason = null;
        _houseGhostAdvice = [];
        _houseAdvice = [];
        _houseFloors.Clear();
        _houseCost.Clear();
    }

    /// <summary>The plans this player holds - from the host when it keeps them, otherwise the
    /// whole catalogue. Kept for half a second while the draft is unchanged.</summary>
    private IReadOnlyList<HeldPlan> PlansNow()
    {
        HouseSessionCheck();
        // Held plans are reused for half a second of edit clock and only while the plan version is
        // unchanged; either one running out rebuilds the list.
        if (_plansHeld is not null && _plansFor == _planVersion && _eclock - _plansMade < 0.5)
            return _plansHeld;
        IPlanResolver plans = Placement().Plans;
        IReadOnlyList<HeldPlan> held;
        // A host that keeps plans answers for itself; otherwise every catalogue listing whose
        // structure resolves counts as held, marked not drafted.
        if (plans is IPlanHost host)
            held = host.Held();
        else
            held = [.. HomesteadPlans.Catalogue
                .Select(l => (Listing: l, Definition: plans.Structure(l.Structure)))
                .Where(t => t.Definition is not null)
                .Select(t => new HeldPlan(t.Listing.Structure, t.Listing.Display, false, t.Definition))];
        _plansHeld = held;
        _plansFor = _planVersion;
        _plansMade = _eclock;
        return held;
    }

    private IReadOnlyList<HeldPlan> PlansFiltered()
    {
        IReadOnlyList<HeldPlan> all = PlansNow();
        // Filter 1 keeps plans not drafted, 2 keeps drafted ones, any other value shows all.
        return _planFilter switch
        {
            1 => [.. all.Where(p => !p.Drafted)],
            2 => [.. all.Where(p => p.Drafted)],
            _ => all,
        };
    }

    private void CyclePlanFilter()
    {
        // Wraps round the filter list, and scrolls back to the top because the list length
        // changes.
        _planFilter = (_planFilter + 1) % PlanFilters.Length;
        _planScroll = 0;
    }

    private void ChoosePlan(string id)
    {
        _planChosen = id;
        SetTool(EditTool.Building);
        _houseGhostFor = null;
    }

    /// <summary>The floor a house stands on: its placed floor, or the ground under its anchor.
    /// Cached by plan, cell and facing.</summary>
    private float HouseBase(PlacedBuilding building)
    {
        var key = (building.Plan ?? "", building.X, building.Z, building.Rotation & 3);
        if (_houseFloors.TryGetValue(key, out float floor))
            return floor;
        // A placed floor wins; failing that, the ground is read at the middle of the anchor cell.
        floor = HomesteadPlacement.FloorOf(Placement(), building) is int placed
            ? placed
            : GroundE(FounderX + building.X + 0.5f, FounderZ + building.Z + 0.5f);
        // Cached by plan, cell and facing, so a moved or turned house gets its own entry.
        _houseFloors[key] = floor;
        return floor;
    }

    private bool HouseOnScreen(RectI footprint, float baseY, int height)
    {
        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;
        // The footprint is inclusive, so the far corners sit at Max + 1 to cover the last cell.
        var corners = new[]
        {
            (footprint.MinX, footprint.MinZ), (footprint.MaxX + 1, footprint.MinZ),
            (footprint.MinX, footprint.MaxZ + 1), (footprint.MaxX + 1, footprint.MaxZ + 1),
        };
        foreach (var (cx, cz) in corners)
        {
            // Both base and roof height are projected so a tall house whose base is off-screen
            // still counts as visible.
            foreach (float lift in new float[] { 0, height })
            {
                Vector2 point = View.Project(cx, baseY + lift, cz);
                minX = Math.Min(minX, point.X);
                maxX = Math.Max(maxX, point.X);
                minY = Math.Min(minY, point.Y);
                maxY = Math.Max(maxY, point.Y);
            }
        }
        (float ox, float oy, float w, float h) = View.Viewport;
        // A 90 pixel margin on each side, as in OnScreen, keeps things from popping in at the
        // edge.
        return maxX >= ox - 90 && minX <= ox + w + 90 && maxY >= oy - 90 && minY <= oy + h + 90;
    }

    private void DrawHouse(StructureDefinition definition, string key, int cx, int cz, int rotation, Action lift, float baseY)
    {
        // Detail is given only while the facets drawn so far plus this house's last known cost
        // stay within budget; a house never drawn yet counts as costing nothing.
        bool detailed = _facets.Count + _houseCost.GetValueOrDefault(key) <= PieceDetailBudget &&
            _facets.Count < PieceDetailBudget;
        int cost = PoiPieces.AddBuilding(Pieces, _ghost, definition, key,
            () => new AuthoredPrefab(definition, BuildStyle.ForBiome(Biome.Plains)),
            cx, cz, rotation, lift, detailed, baseY, 0);
        // The cost is remembered only from detailed draws, because a plain draw's count would
        // understate the next detailed one.
        if (detailed)
            _houseCost[key] = cost;
    }

    /// <summary>Takes a house off the draft; a standing one goes back into the hand.</summary>
    private void LiftBuilding(PlacedBuilding building)
    {
        // A house not in the draft is ignored, so no undo step is taken for it.
        if (!_work.Buildings.Contains(building))
            return;
        // The snapshot is taken before the removal so undo restores the house.
        Snapshot();
        _work.Buildings.Remove(building);
        Changed();
        // Only a standing house goes back into the hand with its plan and facing; a suspended one
        // is just dropped.
        if (!building.Suspended)
        {
            _planChosen = building.Plan ?? "";
            _rotation = building.Rotation & 3;
            SetTool(EditTool.Building);
        }
        _houseGhostFor = null;
    }

    private PlacedBuilding CandidateBuilding(int cellX, int cellZ) => new()
    {
        Plan = _planChosen,
        X = cellX - FounderX,
        Z = cellZ - FounderZ,
        Rotation = (byte)(_rotation & 3),
    };

    private bool PlaceBuilding(int cellX, int cellZ)
    {
        HouseSessionCheck();
        // Outside a live edit this refuses without a banner; inside one it asks for a plan.
        if (!EditLive || _planChosen.Length == 0)
        {
            if (EditLive)
                Banner("CHOOSE A PLAN FROM YOUR LIST FIRST", 6);
            return false;
        }
        // The chosen plan is checked again against the current holdings, since it may have been
        // chosen before they changed.
        if (!PlansNow().Any(p => string.Equals(p.Id, _planChosen, StringComparison.Ordinal)))
        {
            Banner("YOU DO NOT HOLD THAT PLAN", 6);
            return false;
        }
        // A failed road survey blocks all placing until the screen is reopened.
        if (_strokesFailed)
        {
            Banner("THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED - CLOSE THIS AND OPEN IT AGAIN", 6);
            return false;
        }
        PlacedBuilding candidate = CandidateBuilding(cellX, cellZ);
        string? refused = HomesteadPlacement.CheckBuildingCandidate(IndexNow(), _work, candidate);
        if (refused is not null)
        {
            Banner(refused, 6);
            return false;
        }
        // Snapshot comes only after every check passes, so a refused place leaves no empty undo
        // step.
        Snapshot();
        _work.Buildings.Add(candidate);
        Changed();
        _houseGhostFor = null;
        return true;
    }

    internal IReadOnlyList<(string Id, string Name, bool Drafted)> PlansForChecks =>
        [.. PlansNow().Select(p => (p.Id, p.Name, p.Drafted))];

    internal float HouseBaseForChecks(int index) => HouseBase(_work.Buildings[index]);
}
