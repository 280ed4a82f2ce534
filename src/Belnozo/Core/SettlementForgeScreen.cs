using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.Input;

namespace Belnozo.Core
{
    public sealed partial class SettlementForgeScreen : IForgeTab
    {
        // The open mayor's desk; null when the screen is not in mayor mode.
        private Desk _desk;

        // The place whose Answered event we are listening to. Kept so the
        // listener can be taken away when the desk closes.
        private IMayorHost _deskHost;

        private readonly Dictionary<string, Vector2> _seen = new();
        private readonly List<(float X, float Y, float W, float H)> _badgesDrawn = new();
        private bool _drawingPlots;
        private (int X, int Z)? _plotFrom;
        internal const int MaxPlotBox = 1600;
        private bool _placingProps;
        private bool _pickingProp;
        private string _heldProp;
        private int _propTurn;
        private string _propFilter;
        private int _propScroll;
        private const int PropPickRadius = 3;
        private const int PropBoxQuads = 3;
        private const int PropPanelMaxRun = 8;
        private readonly Dictionary<(string, int), (AssetBlueprint Asset, PropPanel[] Panels, Vector3 Size)> _propSurfaces = new();
        private string _savedPrint;
        private readonly Widgets _w;
        private readonly SettlementLayoutDatabase _database;
        private SettlementLayout _layout;
        private string _editingId;
        private string _editingName;
        private bool _showLoadList;
        private int _loadScroll;
        private int _listScroll;
        private (float X, float Y, float W, float H) _listRect;
        private (string Name, int Rotation)? _held;
        private (int X, int Z)? _cursor;
        private readonly TimedNotice _notice;
        private bool _renaming;
        private string _renameText;
        private bool _showChances;
        private const int ChanceStep = 5;
        private const string WellStructure = "well";
        private readonly List<Facet> _facets = new();
        private Vector2 _viewOrigin;
        private float _viewScale;
        private float _zoom;
        private (float X, float Y, float W, float H) _viewport;
        private const float DefaultYaw = 0.8f;
        private const float DefaultPitch = 1f;
        private float _yaw;
        private float _pitch;
        private bool _dragging;
        private bool _dragMoved;
        private Vector2 _dragFrom;
        private const float DragThreshold = 4f;
        private const float MinPitch = 0.25f;
        private bool _drawingRoads;
        private bool _plantingTrees;
        private bool _drawingCliffs;
        private (int X, int Z)? _cliffFrom;
        private bool _drawingWalls;
        private (int X, int Z)? _wallFrom;
        private bool _markingWallGates;
        private bool _markingGates;
        private bool _markingStation;
        private int _brush;
        private (int X, int Z)? _roadFrom;
        private readonly List<UndoStep> _undo = new();
        internal const int UndoDepth = 64;
        private UndoStep _openStep;
        private string _openPrint;
        private bool _liftOpen;
        private const int PickRadius = 3;
        private const int MassingQuads = 16;
        private bool _toldAboutMassing;
        internal const int ChromeQuads = 8000;
        private readonly Dictionary<string, Dictionary<(int, int, int), BlockType>> _ghostCache = new();

        internal bool MayorMode => _desk != null;

        // Open the desk on a village's layout. Returns false when the village
        // cannot be shown. The seeded station stands in for a balloon station
        // the village does not have yet.
        public bool OpenForMayor(IMayorHost host, MayorSiteView view, SettlementLayoutCell seededStation = null)
        {
            // The old desk is dropped and its listener removed first, so a failed open never
            // leaves the screen answering for a village it is no longer showing.
            _desk = null;
            ListenNoMore();
            // A refused view or a missing layout means nothing can be drawn; the desk stays null
            // so MayorMode reads false.
            if (view.Refusal != null || view.BaseLayout == null || view.EffectiveLayout == null)
                return false;
            var d = new Desk(host, view)
            {
                Seeded = seededStation == null ? null : new SettlementLayoutCell { X = seededStation.X, Z = seededStation.Z },
            };
            _desk = d;
            LoadDeskView(d, view, keepCamera: false);
            _notice.Clear();
            _deskHost = host;
            // The listener is added last, after the desk and host are stored, so an answer
            // arriving during the load cannot reach a half-built desk.
            host.Answered += HostAnswered;
            return true;
        }

        private void ListenNoMore()
        {
            // Removing the handler matters: without it a closed or replaced desk would keep
            // receiving answers from the old host.
            if (_deskHost != null) _deskHost.Answered -= HostAnswered;
            _deskHost = null;
        }

        public void CloseDesk()
        {
            ListenNoMore();
            _desk = null;
            _layout = null;
            _held = null;
            _drawingRoads = false;
            _markingStation = false;
            ForgetEdits();
        }

        private void LoadDeskView(Desk d, MayorSiteView view, bool keepCamera)
        {
            d.View = view;
            var oldYaw = _yaw;
            var oldPitch = _pitch;
            var oldZoom = _zoom;
            var oldScroll = _listScroll;
            // The layout is copied twice: one copy is edited, the other is kept as the baseline
            // that fingerprints are compared against to decide whether the plan has changed.
            var copy = view.EffectiveLayout.Copy();
            // The seeded station is added before the baseline is taken, so a seeded station alone
            // never makes the plan look dirty.
            if (copy.BalloonStation == null && d.Seeded != null)
                copy.BalloonStation = new SettlementLayoutCell { X = d.Seeded.X, Z = d.Seeded.Z };
            d.Baseline = copy.Copy();
            _layout = copy;
            _editingId = copy.Id;
            _editingName = view.Village;
            ClearTools();
            _markingStation = false;
            ResetView();
            d.FitZoom = FitZoomOf(copy);
            _zoom = d.FitZoom;
            // ResetView and the fit zoom run first, and the old camera and list scroll are put
            // back afterwards only when asked, so a reload after keeping a plan does not move the
            // view.
            if (keepCamera) { _yaw = oldYaw; _pitch = oldPitch; _zoom = oldZoom; _listScroll = oldScroll; }
            d.Judged = d.Prior = null;
            d.DiscretePending = false;
            d.Dirty = false;
            d.RoadsRedrawn = false;
            d.Selected = -1;
            d.Asking = MayorAsk.None;
            d.Discrete = false;
            d.LeaveArmed = false;
        }

        internal static float FitZoomOf(SettlementLayout layout)
        {
            // Reach starts at 60 blocks, so small villages are never zoomed in past the 72/60
            // ratio, which the clamp then caps at 1.
            var reach = 60f;
            foreach (var b in layout.Buildings)
            {
                var def = StructureLibrary.Find(b.Structure);
                // A structure missing from the library is counted as 12 wide, so half its size is
                // 6.
                var half = def == null ? 6f : Math.Max(def.SizeX, def.SizeZ) * 0.5f;
                reach = MathF.Max(reach, MathF.Sqrt((float)b.X * b.X + (float)b.Z * b.Z) + half);
            }
            foreach (var list in new[] { layout.Roads, layout.Cliffs, layout.Walls, layout.Gates })
                foreach (var c in list)
                    reach = MathF.Max(reach, MathF.Sqrt((float)c.X * c.X + (float)c.Z * c.Z));
            // Example: a building reaching 144 blocks out gives 72/144 = 0.5; reach is capped at
            // 192, so zoom never goes below 0.375, and the clamp keeps it between 0.3 and 1.
            return Math.Clamp(72f / MathF.Min(reach, 192f), 0.3f, 1f);
        }

        // Read the village again from the host. When it can no longer be shown
        // the desk is shut; when the plan is to be kept and the village is
        // unchanged, the plan is judged again; otherwise the village is loaded
        // afresh with the camera where it was.
        private void ReloadView(bool keepPlan)
        {
            var d = _desk;
            var view = d.Host.ViewOf(d.View.SiteX, d.View.SiteZ);
            // Only the view is updated here and the desk is shut, not closed, so the caller still
            // sees the refusal through d.View.
            if (view.Refusal != null || view.EffectiveLayout == null || view.BaseLayout == null)
            {
                d.View = view;
                ShutDesk(d);
                return;
            }
            // Unless the village is unchanged, the edits would belong to a layout that no longer
            // exists, so the plan is thrown away and the village is loaded afresh.
            if (keepPlan && SameVillage(view, d))
            {
                // The village is the one the plan was drawn on: judge the
                // plan again against the fresh view.
                d.View = view;
                Rejudge();
                return;
            }
            LoadDeskView(d, view, keepCamera: true);
        }

        // The village can no longer be shown: put the tools down and forget
        // the selection and any open question.
        private void ShutDesk(Desk d)
        {
            ClearTools();
            _markingStation = false;
            d.Selected = -1;
            d.Asking = MayorAsk.None;
            d.LeaveArmed = false;
        }

        // True when the desk is open but locked.
        private bool DeskShut => _desk is { Locked: true };

        private static bool SameVillage(MayorSiteView view, Desk d)
        {
            // The same station seeding is done here as in LoadDeskView; without it a village with
            // no station would never match the baseline, and every reload would drop the plan.
            var layout = view.EffectiveLayout.Copy();
            // A village without a station gets the seeded one, as it did when
            // the desk opened.
            if (layout.BalloonStation == null && d.Seeded != null)
                layout.BalloonStation = new SettlementLayoutCell { X = d.Seeded.X, Z = d.Seeded.Z };
            return VillageEdit.Fingerprint(layout) == VillageEdit.Fingerprint(d.Baseline);
        }

        private VillageEdit PlanOf(SettlementLayout wanted)
        {
            var d = _desk;
            return MayorRequests.Propose(d.View.BaseLayout, wanted,
                d.View.SiteX, d.View.SiteZ, d.View.Revision, d.Seeded);
        }

        private bool PlanUnchanged() => _layout == null
            || VillageEdit.Fingerprint(_layout) == VillageEdit.Fingerprint(_desk.Baseline);

        // Ask the host to judge the plan as it now stands. An answer that is
        // still on its way does not replace the prior answer.
        private void Rejudge()
        {
            var d = _desk;
            // While an answer is still on its way, the older settled answer stays as Prior.
            // Without this, the refusal checks would compare against a result that has no outcome
            // yet.
            d.Prior = d.Judged is { Waiting: true } ? d.Prior : d.Judged;
            d.Dirty = !PlanUnchanged();
            var wanted = d.Dirty ? PlanOf(_layout) : null;
            // This only records whether the roads differ as sets of cells, so stroke order and
            // duplicate cells do not count.
            d.RoadsRedrawn = wanted != null && !SameRoadCells(_layout.Roads, d.Baseline.Roads);
            // An unchanged plan is not sent to the host at all, and Judged becomes null.
            d.Judged = wanted == null ? null : d.Host.Judge(d.View.SiteX, d.View.SiteZ, wanted);
        }

        // Hear what the host has said about this village: a judgment, a kept
        // plan or a bought tier.
        private void HostAnswered(MayorCall call, int siteX, int siteZ, MayorResult result)
        {
            var d = _desk;
            if (d == null || d.View.SiteX != siteX || d.View.SiteZ != siteZ) return;
            switch (call)
            {
                case MayorCall.Judge:
                    // A judgment that arrives after the plan went back to its baseline is ignored.
                    if (!d.Dirty) break;
                    d.Judged = result;
                    // A refused single step is taken back, unless the plan
                    // was refused already before it.
                    if (d.DiscretePending && result is { Ok: false, Outcome: MayorOutcome.Refused })
                    {
                        var said = result;
                        // If the plan was already refused before this step, the step is not what
                        // caused the refusal, so it stays.
                        if (d.Prior is not { Outcome: MayorOutcome.Refused })
                        {
                            // Judged is cleared after the step is taken back because the result
                            // judged the plan that included that step.
                            RevertLast();
                            d.Judged = null;
                            d.Dirty = !PlanUnchanged();
                            MayorSay(said.Line, MayorTone.Refusal);
                            d.DiscretePending = false;
                            // After the step is undone the plan may match the baseline; it is
                            // judged again only when something is still changed.
                            if (!d.Dirty) break;
                            Rejudge();
                            return;
                        }
                    }
                    d.DiscretePending = false;
                    break;

                case MayorCall.Commit:
                    d.Busy = false;
                    Heard(result, false);
                    // A failed keep or purchase that arrived while a judgment was still pending is
                    // judged again, because Heard may have reloaded the view under it.
                    if (!result.Ok && !d.Locked && d.Dirty && d.Judged is { Waiting: true })
                        Rejudge();
                    break;

                case MayorCall.BuyTier:
                    d.Busy = false;
                    Heard(result, true);
                    if (!result.Ok && !d.Locked && d.Dirty && d.Judged is { Waiting: true })
                        Rejudge();
                    break;
            }
        }

        internal void HostChanged()
        {
            var d = _desk;
            if (d == null || d.Locked) return;
            ReloadView(keepPlan: true);
        }

        // The world's holding changed under the desk. Show it, so what the mayor costs is
        // not a number read out of date.
        internal void RefreshPurse(int coins)
        {
            var d = _desk;
            // A record copy with only the new Purse, so WhyNotBuyable and the cost line read the
            // current coins without a reload.
            if (d != null && d.View.Purse != coins)
                d.View = d.View with { Purse = coins };
        }

        private static bool SameRoadCells(
            List<SettlementLayoutCell> a, List<SettlementLayoutCell> b)
        {
            var left = a.Select(c => (c.X, c.Z)).ToHashSet();
            return left.SetEquals(b.Select(c => (c.X, c.Z)));
        }

        // The plan was just changed. Judge it again; a single step that the
        // mayor refuses is taken back at once.
        private void MayorEdited()
        {
            var d = _desk;
            d.Said = "";
            d.LeaveArmed = false;
            var discrete = d.Discrete;
            d.Discrete = false;
            Rejudge();
            // This covers the case where the host answers at once; a deferred answer is handled in
            // HostAnswered through DiscretePending instead.
            if (discrete && d.Judged is { Ok: false, Outcome: MayorOutcome.Refused })
            {
                if (d.Prior is not { Outcome: MayorOutcome.Refused })
                {
                    // The plan was fine before this step, so the step is what
                    // was refused: take it back and say why.
                    var said = d.Judged;
                    RevertLast();
                    // The answer from before the step is put back, since it matches the plan now
                    // restored.
                    d.Judged = d.Prior;
                    d.Dirty = !PlanUnchanged();
                    MayorSay(said.Line, MayorTone.Refusal);
                }
            }
            // DiscretePending is set only when the answer is still to come, so HostAnswered knows
            // a later refusal belongs to a single step.
            d.DiscretePending = discrete && d.Judged is { Waiting: true };
        }

        // After an undo, drop the selection and the held building and judge
        // the plan again.
        private void MayorUndone()
        {
            var d = _desk;
            d.Selected = -1;
            _held = null;
            d.Discrete = false;
            MayorEdited();
        }

        // Take the last step off the undo list and put the plan back as it
        // was before it.
        private void RevertLast()
        {
            // With an empty undo list this does nothing, and the refused plan stays as it is.
            if (_undo.Count == 0) return;
            var step = _undo[^1];
            _undo.RemoveAt(_undo.Count - 1);
            _layout = step.Layout;
            _roadFrom = null;
            _liftOpen = false;
        }

        // Hang the mayor's answer by the door.
        private void MayorSay(string line, MayorTone tone)
        {
            var d = _desk;
            d.Said = line;
            d.SaidTone = tone;
            // An empty refusal line plays no sound.
            if (tone == MayorTone.Refusal && line.Length > 0) Sfx.Play("ui_deny", 0.6f, 1f);
        }

        // What the plan costs: the mayor's figure once she has said yes,
        // otherwise the catalogue's reckoning.
        private int PlanCost()
        {
            var d = _desk;
            if (!d.Dirty || _layout == null) return 0;
            // Before the mayor says yes, or while her answer is pending, the catalogue's estimate
            // is shown instead.
            if (d.Judged is not { Ok: true } j) return VillageCatalogue.Cost(d.Baseline, _layout);
            return j.Spent;
        }

        // What is being asked, and how it reads.
        private (string, MayorTone) KeptLine()
        {
            var d = _desk;
            if (d.Said.Length > 0) return (d.Said, d.SaidTone);
            // An answer still on its way is shown as it stands.
            if (d.Judged is { Waiting: true })
                return (d.Judged.Line, MayorTone.Info);
            // Outcomes that are about timing or money are shown as warnings, and the rest as
            // refusals; an Unchanged outcome shows nothing.
            if (d.Judged is { Ok: false } j && j.Outcome != MayorOutcome.Unchanged && j.Line.Length > 0)
                return (j.Line, j.Outcome is MayorOutcome.NotNow or MayorOutcome.Short
                    or MayorOutcome.TooSoon
                    or MayorOutcome.Suspended ? MayorTone.Warn : MayorTone.Refusal);
            return ("", MayorTone.None);
        }

        // ---- The keeping ----

        // The plan can be kept when it has changed, nothing is waiting or
        // being asked, and the mayor's judgment of it is a yes.
        private bool CanConfirm()
        {
            var d = _desk;
            // A plan whose judgment is still pending has Ok false, so it cannot be kept until the
            // answer arrives.
            return d is { Locked: false, Dirty: true, Busy: false, Asking: MayorAsk.None, Judged: { } j } && j.Ok;
        }

        // Keep the plan. The host either answers at once or later through
        // HostAnswered.
        private void DoConfirm()
        {
            if (!CanConfirm()) return;
            var d = _desk;
            // The revision is sent so the host can tell the plan was drawn on an older village,
            // which comes back as Stale.
            var answer = d.Host.Commit(d.View.SiteX, d.View.SiteZ, PlanOf(_layout),
                d.View.Revision);
            if (answer.Waiting) { d.Busy = true; MayorSay(answer.Line, MayorTone.Info); return; }
            Heard(answer, upgrade: false);
        }

        // ---- Raising your hand for a better mayor ----

        // Ask the village for the next tier, one step at a time. The answer
        // comes at once or later through HostAnswered.
        private void DoUpgrade()
        {
            var d = _desk;
            // Busy blocks a second purchase while the first answer is still pending. A NextTier of
            // 0 or less means there is no tier left to buy.
            if (d.Locked || d.Busy || d.View.NextTier <= 0) return;
            var answer = d.Host.BuyTier(d.View.SiteX, d.View.SiteZ, d.View.Revision);
            if (answer.Waiting) { d.Busy = true; d.TierSaid = answer.Line; d.TierTone = MayorTone.Info; return; }
            Heard(answer, upgrade: true);
        }

        // The host's answer to keeping the plan or buying a tier.
        private void Heard(MayorResult result, bool upgrade)
        {
            var d = _desk;
            if (result.Ok)
            {
                // After a purchase the plan is kept and judged again against the new tier; after a
                // kept plan the village is reloaded, which becomes the new baseline.
                ReloadView(keepPlan: upgrade);
                if (upgrade) { d.TierSaid = result.Line; d.TierTone = MayorTone.Good; }
                else MayorSay(result.Line, MayorTone.Good);
                Sfx.Play(upgrade ? "level_up" : "coins", 0.8f, 1f);
                return;
            }
            // The view the desk shows is out of date: read the village again.
            if (result.Outcome is MayorOutcome.Stale or MayorOutcome.Short or MayorOutcome.Spoiled)
                ReloadView(keepPlan: false);
            var tone = result.Outcome is MayorOutcome.Stale or MayorOutcome.NotNow or MayorOutcome.Short
                or MayorOutcome.TooSoon or MayorOutcome.Suspended ? MayorTone.Warn : MayorTone.Refusal;
            if (upgrade)
            {
                d.TierSaid = result.Line;
                d.TierTone = tone;
                Sfx.Play("ui_deny", 0.6f, 1f);
                return;
            }
            MayorSay(result.Line, tone);
        }

        private void DiscardPlan()
        {
            var d = _desk;
            if (d.Locked || d.Busy) return;
            _layout = d.Baseline.Copy();
            _held = null;
            _roadFrom = null;
            ForgetEdits();
            d.Judged = d.Prior = null;
            d.DiscretePending = false;
            d.Dirty = false;
            d.RoadsRedrawn = false;
            d.Selected = -1;
            d.Asking = MayorAsk.None;
            d.Said = "";
            d.LeaveArmed = false;
        }

        // Take up a building from the offered list, ready to be placed.
        private void PickRow(OfferedBuilding row)
        {
            var d = _desk;
            if (d.Locked || d.Asking != MayorAsk.None) return;
            ClearTools();
            _markingStation = false;
            d.Selected = -1;
            d.Said = "";
            _held = (row.Structure, 0);
        }

        // Select a building of the plan by its index (-1: none).
        private void Select(int index)
        {
            var d = _desk;
            if (d.Locked || d.Asking != MayorAsk.None) return;
            d.Selected = _layout != null && index >= 0 && index < _layout.Buildings.Count ? index : -1;
            d.Said = "";
        }

        // What would stop the mayor taking this one out of the village.
        private string WhyNotRemovable(SettlementLayoutBuilding building)
            => string.Equals(building.Structure, "town_hall", StringComparison.OrdinalIgnoreCase)
                ? "THE TOWN HALL CANNOT BE REMOVED"
                : _desk.View.Offered.Any(o => string.Equals(o.Structure, building.Structure,
                    StringComparison.Ordinal)) ? null
                : "THAT CANNOT BE REMOVED";

        // Ask whether the selected building should be removed, unless it
        // cannot be or the mayor would refuse it.
        private void AskRemove()
        {
            var d = _desk;
            if (d.Locked || d.Asking != MayorAsk.None || _layout == null) return;
            if (d.Selected < 0 || d.Selected >= _layout.Buildings.Count) return;
            var building = _layout.Buildings[d.Selected];
            if (WhyNotRemovable(building) is { } why) { MayorSay(why, MayorTone.Refusal); return; }
            // Try the plan without the building first; a refusal is only
            // news when the plan as it stands was not refused already.
            var after = _layout.Copy();
            // The removal is first tried on a copy with Peek, so the mayor can refuse it before
            // the player is asked to confirm.
            after.Buildings.RemoveAt(d.Selected);
            var refused = d.Host.Peek(d.View.SiteX, d.View.SiteZ, PlanOf(after));
            if (refused is { Ok: false, Outcome: MayorOutcome.Refused }
                && d.Judged is not { Outcome: MayorOutcome.Refused })
            { MayorSay(refused.Line, MayorTone.Refusal); return; }
            d.Asking = MayorAsk.Remove; d.AskIndex = d.Selected; d.AskName = DeskName(building.Structure); d.Said = "";
        }

        private void ConfirmRemove()
        {
            var d = _desk;
            var index = d.AskIndex;
            // The question is cleared before the index is checked, so a plan that changed
            // meanwhile still closes the dialog.
            d.Asking = MayorAsk.None; d.AskIndex = -1;
            if (_layout == null || index < 0 || index >= _layout.Buildings.Count) return;
            var name = Title(_layout.Buildings[index].Structure);
            d.Selected = -1;
            // Discrete is set only around Edit, so MayorEdited treats this removal as a single
            // step that can be taken back.
            d.Discrete = true;
            Edit("REMOVING " + name, () => _layout.Buildings.RemoveAt(index));
            d.Discrete = false;
        }

        private void AskClearRoads()
        {
            var d = _desk;
            if (d.Locked || d.Asking != MayorAsk.None || _layout == null || _layout.Roads.Count == 0) return;
            d.Asking = MayorAsk.ClearRoads; d.Said = "";
        }

        private void ConfirmClearRoads()
        {
            _desk.Asking = MayorAsk.None;
            if (_layout == null || _layout.Roads.Count == 0) return;
            Edit("CLEARING THE ROADS", () => _layout.Roads.Clear());
        }

        private void KeepAsking()
        {
            _desk.Asking = MayorAsk.None;
        }

        // Mark the station, paint a road stroke, or place the held building
        // where the cursor is. Marking the station and placing a building
        // are single steps, taken back at once if the mayor refuses them.
        private void MayorPlace()
        {
            var d = _desk;
            if (d.Locked || d.Asking != MayorAsk.None || _layout == null) return;
            if (_markingStation)
            {
                if (_cursor is not { } c) return;
                d.Discrete = true;
                Edit("THE BALLOON STATION", () => MarkStation(false));
                d.Discrete = false;
                return;
            }
            if (_drawingRoads) { Edit("A ROAD STROKE", () => PaintRoad(false)); return; }
            // A click without a held building or a cursor cell clears the selection instead.
            if (_held is not { } held || _cursor is not { } spot) { Select(-1); return; }
            var row = d.View.Offered.FirstOrDefault(o
                => string.Equals(o.Structure, held.Item1, StringComparison.Ordinal));
            if (row == null) { _held = null; return; }
            if (WhyNotBuyable(row) is { } why) { MayorSay(why, MayorTone.Refusal); _held = null; return; }
            var was = _layout.Buildings.Count;
            // Placing is a single step.
            d.Discrete = true;
            Edit("PLACING " + Title(held.Item1), () =>
                _layout.Buildings.Add(new SettlementLayoutBuilding
                {
                    Structure = held.Item1, X = spot.Item1, Z = spot.Item2, Rotation = held.Item2,
                }));
            d.Discrete = false;
            // The building stays held only if the placement did not add it, for example when the
            // step was refused and taken back.
            _held = _layout.Buildings.Count > was ? null : held;
        }

        // Why one more of this building cannot be taken on, or null when it
        // can: the row's own reason, the catalogue's rules, then the purse.
        private string WhyNotBuyable(OfferedBuilding row)
        {
            var d = _desk;
            // "The village has one" rules are skipped here because the catalogue checks them
            // against the plan instead.
            if (row.Reason is { } standing && !IsStandingRule(row)) return standing;
            var present = _layout.Buildings.Select(b => b.Structure ?? "");
            if (VillageCatalogue.WhyNot(row.Structure, d.View.EffectiveTier, present) is { } why)
                return why;
            // The purse has to cover everything already in the plan plus this building; for
            // example, 40 planned plus a price of 15 needs 55 coins.
            var kept = PlanCost() + row.Price;
            if (kept <= d.View.Purse) return null;
            return "YOU NEED " + MayorTaxes.Money(kept) + " COINS";
        }

        // A row reason about the village already having one, which the
        // catalogue judges against the plan instead.
        private static bool IsStandingRule(OfferedBuilding row)
            => row.Reason is { } w && w.StartsWith("THE VILLAGE HAS ONE", StringComparison.Ordinal);

        // ---- Ending it ----

        // Whether the plan holds changes that have not been kept.
        internal bool MayorDirty => _desk is { Dirty: true };

        // Leave the desk. With unkept changes the first request only warns.
        private void RequestLeave()
        {
            var d = _desk;
            // The first leave with unkept changes only arms the warning. Any edit disarms it
            // again, in MayorEdited.
            if (d.Dirty && !d.Locked && !d.LeaveArmed)
            {
                d.LeaveArmed = true;
                MayorSay("CHANGES NOT CONFIRMED - LEAVE AGAIN TO DROP THEM", MayorTone.Warn);
                return;
            }
            CloseRequested?.Invoke();
        }

        // Escape drops the open question, then the held building, then asks
        // to leave.
        private void MayorKeyDown(Key key)
        {
            var d = _desk;
            if (key == Key.Escape)
            {
                if (d.Asking != MayorAsk.None) { KeepAsking(); return; }
                if (_held != null) { _held = null; return; }
                RequestLeave();
                return;
            }
            if (d.Asking != MayorAsk.None || d.Locked) return;
            // R turns the held building a quarter.
            if (key == Key.R && _held != null)
                _held = (_held.Value.Item1, _held.Value.Item2 + 1 & 3);
            // Delete asks to remove the selected building.
            if (key == Key.Delete && d.Selected >= 0) AskRemove();
        }

        private bool AskingNow => _desk is { Asking: not MayorAsk.None };

        internal static string DeskName(string structure)
        {
            const string stall = "MERCHANT STALL ";
            var label = VillageCatalogue.LabelOf(structure);
            // A label that is only the stall prefix is returned whole, so the name is never empty.
            if (!label.StartsWith(stall, StringComparison.Ordinal) || label.Length <= stall.Length)
                return label;
            return label.Substring(stall.Length);
        }

        internal static string DeskBadgeOf(string structure)
        {
            var trade = TradeOf(structure);
            if (trade == null) return null;
            if (trade == "MAYOR") return "TOWN HALL";
            var name = DeskName(structure);
            // Only merchant stalls whose name was shortened get the name-plus-STALL badge;
            // everything else shows its trade.
            if (!structure.StartsWith("merchant_stall", StringComparison.Ordinal)
                || name == VillageCatalogue.LabelOf(structure))
                return trade;
            return name + " STALL";
        }

        private string KindOf(SettlementLayoutBuilding building)
        {
            if (string.Equals(building.Structure, "town_hall", StringComparison.OrdinalIgnoreCase))
                return "TOWN HALL";
            var row = _desk.View.Offered.FirstOrDefault(o
                => string.Equals(o.Structure, building.Structure, StringComparison.Ordinal));
            if (row == null) return "SCENERY";
            return row.Class switch
            {
                VillageClass.Home => "HOME",
                VillageClass.Special => "SPECIAL BUILDING",
                VillageClass.Stall => "MERCHANT STALL",
                _ => "SCENERY",
            };
        }

        internal MayorDeskSnapshot DeskForChecks()
        {
            var d = _desk;
            if (d == null) return null;
            var (line, tone) = KeptLine();
            return new MayorDeskSnapshot(d.View, d.Judged, d.Dirty, d.Selected, d.Asking, d.AskName,
                d.TierPanel, line, tone, d.TierSaid, d.LeaveArmed, _held, ModeName(), _layout,
                d.Baseline, d.Busy, CanConfirm());
        }
    }
}
