/*
 * Runs the layout checks that cover village edits and adds up what each Check call returns into
 * one failure count. Each check is a lambda that stands a fresh village from seed 4242 through
 * VillageEditHarness, installs edits with the SetEdit helper, and reads the site back through
 * SiteOf, because a site object fetched earlier keeps the edit it had then. A check answers true
 * when it passes, or with the result of Say carrying the reason it failed. The checks cover, in
 * turn, copying an edit over its base, suspending an edit against another base, the ground's
 * square following the edit, the envelope refusing a hostile edit, and the rim, gates and cliffs
 * staying frozen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class VillageEditSelfTest
{
    // The layout checks: an edit is laid over the village's base as a copy that
    // belongs to its own world, an edit against another base is suspended, the
    // village ground's square follows what the village stands, and the envelope
    // refuses every part of a hostile edit that would reach past the rim without
    // ever moving the rim, the reach, the clearance or the gates.
    private static int RunLayoutChecks
        (
    )
    {
        // The five Check results are added here and returned at the end, so one failing check does
        // not stop the rest from running.
        int failures = 0;

        failures += Check
            (
                "LayoutOf lays the site's edit over the village it was drawn from and BaseLayoutOf never does: a village nobody changed answers the very same layout both ways; an edit is a COPY, belongs to ITS world (another world's village in the same place, and the site as it was handed out before, stand as the base), is lifted by SetEdit(null), and the base layout is never touched",
                (
                ) =>
                {
                    // Stand can give back null when no village stands at this seed with the pinned
                    // rules, so every check guards against that before it touches the site.
                    var standing = VillageEditHarness.Stand(4242, Pinned);

                    if (standing is null)
                    {
                        return Say("    no village");
                    }

                    // The text dump is a snapshot of the base taken before any edit exists. The
                    // comparison after the edit uses it to prove that laying the edit over the
                    // base did not write into the base.
                    SettlementSite site = SiteOf(standing);
                    SettlementLayout baseLayout = SettlementLayouts.BaseLayoutOf(site);
                    string dump = Dump(baseLayout);

                    // Reference equality rather than equal content: with no edit, LayoutOf must
                    // hand back the very object BaseLayoutOf gives, and a second BaseLayoutOf must
                    // give that same object too.
                    if (site.Edit is not null
                        || ! ReferenceEquals(SettlementLayouts.LayoutOf(site), baseLayout)
                        || ! ReferenceEquals(SettlementLayouts.BaseLayoutOf(site), baseLayout))
                    {
                        return Say("    a village nobody changed does not answer the very same layout both ways");
                    }

                    if (SettlementLayouts.EditStateOf(site) != VillageEditState.None)
                    {
                        return Say("    a village nobody changed reports an edit");
                    }

                    // The edit names a place one voxel east of the village, so the table's SetEdit
                    // at the village's own place must answer false, keep EditCount at 0, and leave
                    // the site without an edit.
                    VillageEdit foreign = VillageEdit.Against(baseLayout, site.X + 1, site.Z, 0);

                    if (standing.Generator.Settlements.SetEdit(site.X, site.Z, foreign)
                        || standing.Generator.Settlements.EditCount != 0
                        || SiteOf(standing).Edit is not null)
                    {
                        return Say("    an edit made for another village was taken");
                    }

                    // The edit itself fits the village, but its 129 removals are expected to be
                    // refused as out of bounds. The table's SetEdit must answer false and store
                    // nothing.
                    var oversized = VillageEdit.Against(baseLayout, site.X, site.Z, 0);

                    oversized.Removed =
                        Enumerable.Range(0, 129)
                                   .Select(i => Building("cottage_small", i, 0, 0))
                                   .ToList();

                    if (standing.Generator.Settlements.SetEdit(site.X, site.Z, oversized)
                        || standing.Generator.Settlements.EditCount != 0)
                    {
                        return Say("    an edit out of its bounds was taken");
                    }

                    // First throws if the base has no cottage_small, so this check relies on the
                    // pinned village having at least one.
                    SettlementLayoutBuilding cottage =
                        baseLayout.Buildings.First(b => b.Structure == "cottage_small");
                    // Revision 3 is stored here so the later EditOf test can tell the table's own
                    // copy (still 3) from a changed handout (99).
                    var edit = VillageEdit.Against(baseLayout, site.X, site.Z, 3);

                    // One cottage out and one blacksmith in, so the edited layout must have
                    // exactly as many buildings as the base.
                    edit.Removed = [ Building(cottage.Structure, cottage.X, cottage.Z, cottage.Rotation) ];
                    edit.Added =
                    [
                        Building("blacksmith", 10, 70, 2)
                    ];
                    // A run at z 0 starting at x -20 and 41 cells long covers x -20 to 20. The
                    // street test below treats exactly those cells as the edit's own.
                    edit.Roads = [ new RoadRun(0, -20, 41) ];
                    edit.Balloon = Cell(-30, 30);
                    // The lists are cleared right after the edit is handed over. If the table kept
                    // this object instead of a copy, the blacksmith would vanish from the edited
                    // layout and the building test would fail.
                    SetEdit(standing, edit);
                    edit.Added.Clear();
                    edit.Removed.Clear();
                    // The site must be fetched again to carry the edit. Comparing it to the
                    // earlier site with != checks that wearing an edit does not make it compare as
                    // another site.
                    SettlementSite worn = SiteOf(standing);
                    SettlementLayout layout = SettlementLayouts.LayoutOf(worn);

                    if (worn.Edit is null || worn != site)
                    {
                        return Say("    the site does not carry its edit, or the edit made it another site");
                    }


                    if (SettlementLayouts.EditStateOf(worn) != VillageEditState.Applied)
                    {
                        return Say("    the edit is not reported as applied");
                    }

                    // The edited layout must be a new object, and BaseLayoutOf on the edited site
                    // must still give the original base object.
                    if (ReferenceEquals(layout, baseLayout)
                        || ! ReferenceEquals(SettlementLayouts.BaseLayoutOf(worn), baseLayout))
                    {
                        return Say("    LayoutOf gave the base back, or BaseLayoutOf gave something else");
                    }

                    // Asking twice, and asking through a freshly fetched site, must give the same
                    // object, so the edited layout is worked out once and kept.
                    if ( ! ReferenceEquals(SettlementLayouts.LayoutOf(worn), layout)
                        || ! ReferenceEquals(SettlementLayouts.LayoutOf(SiteOf(standing)), layout))
                    {
                        return Say("    the village as its mayor left it is worked out again at every ask");
                    }

                    // Three conditions must hold together: the count is unchanged because one
                    // building came out and one went in, no building matches the removed cottage
                    // in structure, place and rotation, and a blacksmith stands at 10,70 with
                    // rotation 2.
                    if (layout.Buildings.Count != baseLayout.Buildings.Count
                        || layout.Buildings.Any(b => b.Structure == "cottage_small"
                                                  && b.X == cottage.X
                                                  && b.Z == cottage.Z
                                                  && b.Rotation == cottage.Rotation)
                        || ! layout.Buildings.Any(b => b is not null
                                                    && b.Structure == "blacksmith"
                                                    && b.X == 10
                                                    && b.Z == 70
                                                    && b.Rotation == 2))
                    {
                        return Say("    the edit's buildings are not laid over the base");
                    }

                    // Any street cell the envelope admits must be one of the edit's own, at z 0
                    // with x from -20 to 20. A street from the base still showing inside the
                    // envelope would mean the edit's streets were merged with the base's, not put
                    // in their place.
                    SettlementLayoutCell? balloon = layout.BalloonStation;

                    if (balloon is null
                        || balloon.X != -30
                        || balloon.Z != 30
                        || ! layout.Roads.Any(c => c.X == 0 && c.Z == 0)
                        || layout.Roads.Any(c => VillageEnvelope.AdmitsStreet(worn, worn.X + c.X, worn.Z + c.Z)
                                                 && (c.Z != 0 || c.X < -20 || c.X > 20)))
                    {
                        return Say("    the balloon or the streets are not the edit's");
                    }

                    // The dump is compared as text with the one taken before the edit, so any
                    // change a shared reference let into the base shows up here.
                    if (Dump(baseLayout) != dump)
                    {
                        return Say("    the base layout was changed by the edit");
                    }

                    // The site object fetched before SetEdit still answers the base, so the edit
                    // travels on the site handed out after it, not on sites already handed out.
                    if ( ! ReferenceEquals(SettlementLayouts.LayoutOf(site), baseLayout))
                    {
                        return Say("    a site handed out before the edit wears it");
                    }

                    // A second Stand with the same seed is another world with a village in the
                    // same place. It must have no edit, the base's building count, and state None.
                    SettlementSite other = SiteOf(VillageEditHarness.Stand(4242, Pinned));

                    if (other.Edit is not null
                        || other.X != site.X
                        || SettlementLayouts.LayoutOf(other).Buildings.Count != baseLayout.Buildings.Count
                        || SettlementLayouts.EditStateOf(other) != VillageEditState.None)
                    {
                        return Say("    another world's village in the same place wears this world's edit");
                    }

                    // EditOf hands out a copy: changing what it gives leaves the
                    // table's own edit as it was.
                    standing.Generator.Settlements.EditOf(site.X, site.Z)!.Revision = 99;

                    // The table still holds revision 3 and exactly one edit after the handout was
                    // changed to 99.
                    if (standing.Generator.Settlements.EditOf(site.X, site.Z)!.Revision != 3
                        || standing.Generator.Settlements.EditCount != 1)
                    {
                        return Say("    EditOf hands out the table's own edit");
                    }

                    // Handing null to the helper lifts the edit. The freshly fetched site must
                    // then wear no edit, answer the base object itself, and leave the table empty.
                    SetEdit(standing, null);
                    SettlementSite unchanged = SiteOf(standing);

                    return unchanged.Edit is null
                        && ReferenceEquals(SettlementLayouts.LayoutOf(unchanged), baseLayout)
                        && standing.Generator.Settlements.EditCount == 0
                        || Say("    taking the edit away leaves the village changed");
                }
            );

        // An edit that no longer fits the base it was made against is SUSPENDED, not
        // applied: the village stands as its base, the planner builds it as its base,
        // the edit is kept, and it is applied again the moment the base is the one it
        // names.
        failures += Check
            (
                "a base that has moved on SUSPENDS an edit (decisions R6): an edit made against a layout that is not this one (another fingerprint, another id) is not applied - the village stands as its base, the planner builds it as its base, nothing is deleted - and it is applied again the moment the base matches",
                (
                ) =>
                {
                    // A fresh world, so nothing from the first check's edits carries over.
                    var standing = VillageEditHarness.Stand(4242, Pinned);

                    if (standing is null)
                    {
                        return Say("    no village");
                    }

                    // The planner's lines for the unedited village are the yardstick: while an
                    // edit is suspended, the plan must read line for line the same.
                    SettlementSite site = SiteOf(standing);
                    SettlementLayout baseLayout = SettlementLayouts.BaseLayoutOf(site);
                    List<string> baseLines = Lines(PlanOf(standing));
                    SettlementLayoutBuilding cottage = baseLayout.Buildings.First(b => b.Structure == "cottage_small");

                    // An edit against another base: the same village with one building
                    // moved a step - another fingerprint, so the edit does not fit the
                    // layout the site draws.
                    var moved = baseLayout.Copy();

                    // The copy is moved so the base stays untouched. Moving its third building one
                    // voxel in X gives another fingerprint, and the index throws if the base has
                    // fewer than three buildings.
                    ++moved.Buildings[2].X;

                    // The edit is made against the moved copy but placed at the real village, so
                    // only its base does not match.
                    var elsewhere = VillageEdit.Against(moved, site.X, site.Z, 0);

                    elsewhere.Removed =
                    [
                        Building(cottage.Structure, cottage.X, cottage.Z, cottage.Rotation)
                    ];

                    // The helper installs it even though it does not fit. The following tests show
                    // it is stored, reported Suspended, not applied to LayoutOf, and not built by
                    // the planner.
                    SetEdit(standing, elsewhere);

                    if (SettlementLayouts.EditStateOf(SiteOf(standing)) != VillageEditState.Suspended)
                    {
                        return Say("    an edit made against another base is not reported suspended");
                    }

                    if ( ! ReferenceEquals(SettlementLayouts.LayoutOf(SiteOf(standing)), baseLayout))
                    {
                        return Say("    a suspended edit is applied");
                    }

                    if ( ! Enumerable.SequenceEqual(Lines(PlanOf(standing)), baseLines))
                    {
                        return Say("    the planner builds a suspended edit");
                    }

                    if (standing.Generator.Settlements.EditOf(site.X, site.Z) is null)
                    {
                        return Say("    a suspended edit was deleted");
                    }

                    // The same fingerprint under another id is still not this base.
                    var elsewhereId = VillageEdit.Against(baseLayout, site.X, site.Z, 0);

                    // The edit is made against the real base, so the fingerprint matches, and only
                    // its id is replaced. The id alone must be enough to keep it suspended.
                    elsewhereId.BaseId = "another-layout";
                    // The same removal list object is shared with the first edit. It is only read
                    // after this, so sharing it is enough here.
                    elsewhereId.Removed = elsewhere.Removed;
                    SetEdit(standing, elsewhereId);

                    if (SettlementLayouts.EditStateOf(SiteOf(standing)) != VillageEditState.Suspended
                        || ! ReferenceEquals(SettlementLayouts.LayoutOf(SiteOf(standing)), baseLayout))
                    {
                        return Say("    an edit made against another layout's id is applied");
                    }

                    // … and the same edit is the village's again the moment its base is.
                    var backInPlace = VillageEdit.Against(baseLayout, site.X, site.Z, 0);

                    // Against the true base with its id left as is, the same single removal must
                    // now apply: the state turns Applied and the layout has one building fewer
                    // than the base.
                    backInPlace.Removed = elsewhere.Removed;
                    SetEdit(standing, backInPlace);

                    return SettlementLayouts.EditStateOf(SiteOf(standing)) == VillageEditState.Applied
                        && SettlementLayouts.LayoutOf(SiteOf(standing)).Buildings.Count
                           == baseLayout.Buildings.Count - 1
                           || Say("    the edit does not come back when the base matches");
                }
            );

        // The village ground's SQUARE follows the buildings the village stands, filed
        // under the edit, so THIS world's village and not another's in the same place:
        // a cottage added out past the plaza changes the ground's height where it
        // stands, and the other world's village keeps its own ground.
        failures += Check
            (
                "the village ground's SQUARE follows the buildings the village stands, filed under the edit: a building put on the square holds its level flat, in a world that has the edit, and not in another world's village in the same place, in either order of asking",
                (
                ) =>
                {
                    // Both worlds use the same seed with no rules, so both have the same drawn
                    // village, and any difference in ground height between them comes from the
                    // edit alone.
                    var standing = VillageEditHarness.Stand(4242, rules: null);
                    var other = VillageEditHarness.Stand(4242, rules: null);

                    if (standing is null || other is null)
                    {
                        return Say("    no village");
                    }

                    SettlementSite site = SiteOf(standing);

                    // The village must be drawn by the world, with Drawn set and Layout null,
                    // rather than carry a layout of its own.
                    if (site.Layout is not null || site.Drawn is null)
                    {
                        return Say("    the village is not drawn by the world");
                    }

                    SettlementLayout baseLayout = SettlementLayouts.BaseLayoutOf(site);
                    // The search starts at the plaza radius, since a cottage inside the plaza is
                    // not expected to change the square.
                    int radius = SettlementSites.PlazaRadiusFor(site);
                    VillageEdit? chosen = null;

                    // The loop walks a cottage out along +X in steps of 2, from the radius to 40
                    // past it. With a radius of 24 it tries x 24, 26 and so on up to 64. Each
                    // trial replaces the last edit through SetEdit, and the loop stops right after
                    // the first one that lengthens the square, so the world keeps wearing the
                    // chosen edit.
                    for (int distance = radius; distance <= radius + 40 && chosen is null; distance += 2)
                    {
                        var trial = VillageEdit.Against(baseLayout, site.X, site.Z, 0);

                        trial.Added =
                        [
                            Building("cottage_small", distance, 0, 1)
                        ];
                        SetEdit(standing, trial);

                        SettlementSite alteredSite = SiteOf(standing);

                        // The square is compared by array length: a longer square for the edited
                        // site means the added cottage put entries into it.
                        if (VillageGroundFeature.BuildSquare(alteredSite,
                                                             SettlementLayouts.LayoutOf(SiteOf(standing))).Length
                            > VillageGroundFeature.BuildSquare(site, baseLayout).Length)
                        {
                            chosen = trial;
                        }
                    }

                    // If no distance lengthened the square, the check has nothing to show and
                    // fails rather than passing by default.
                    if (chosen is null)
                    {
                        return Say("    no cottage reached the square (the check has nothing to tell)");
                    }

                    SettlementSite edited = SiteOf(standing);
                    SettlementSite pristine = SiteOf(other);
                    var flat = new List<(int x, int z)>();

                    // The scan covers 61 rows of z and 71 columns of x, starting 10 short of the
                    // plaza radius east of the well. It collects every column whose height differs
                    // between the edited world and the pristine one.
                    for (int dz = -30; dz <= 30; dz++)
                    {
                        for (int dx = radius - 10; dx <= radius + 60; dx++)
                        {
                            int wx = site.X + dx;
                            int wz = site.Z + dz;

                            if (VillageGroundFeature.HeightAt(standing.Generator, edited, wx, wz)
                                != VillageGroundFeature.HeightAt(other.Generator, pristine, wx, wz))
                            {
                                flat.Add((wx, wz));
                            }
                        }
                    }

                    if (flat.Count == 0)
                    {
                        return Say("    the square does not hold a cottage's plot flat (the check has nothing to tell)");
                    }

                    // … and it is THIS world's: the pristine village holds its own
                    // ground everywhere the edited one changed.
                    foreach ((int wx, int wz) in flat.Take(40))
                    {
                        int beforeOurs = VillageGroundFeature.HeightAt(other.Generator, pristine, wx, wz);
                        int afterOurs = VillageGroundFeature.HeightAt(standing.Generator, edited, wx, wz);
                        int afterTheirs = VillageGroundFeature.HeightAt(other.Generator, pristine, wx, wz);

                        if (beforeOurs == afterOurs || beforeOurs != afterTheirs)
                        {
                            return Say($"    at {wx},{wz} the square was handed from one world to the other ({beforeOurs}, {afterOurs}, {afterTheirs})");
                        }
                    }

                    // Passing needs both a real difference from the edit and the pristine world
                    // holding its own ground at each column sampled.
                    return true;
                }
            );

        // THE FROZEN ENVELOPE HOLDS a hostile edit: the envelope is a square round the
        // well, and of the edit's buildings only the one the envelope admits is built -
        // not one far off, one at the square's edge, one just past the rim on its
        // shortest bearing, or one whose walls are inside the rim but whose yard is not.
        // The edit's streets are kept only where the envelope admits them while the
        // base's own streets at and past the rim stay, and a balloon past the rim is
        // ignored.
        failures += Check
            (
                "the FROZEN ENVELOPE holds a hostile edit to the CLIFF LINE AS DRAWN (decisions R2): a building whose footprint and yard would reach the rim - far off, at the square's edge, or just past the rim on its shortest bearing though still inside the square round the village - is not built; the streets the edit draws are kept only where all they write lies inside the rim, while the base's own streets at and past it stay; a balloon past the rim is ignored, even inside the square - the same on every machine",
                (
                ) =>
                {
                    // The extra arguments to Stand differ from the other checks and are passed as
                    // they are. The synthetic village gives the envelope and rim measurements that
                    // follow.
                    var standing = VillageEditHarness.Stand(4242, null, 0, Synthetic());

                    if (standing is null)
                    {
                        return Say("    no village");
                    }

                    SettlementSite plain = SiteOf(standing);
                    SettlementLayout baseLayout = SettlementLayouts.BaseLayoutOf(plain);
                    RectI envelope = VillageEnvelope.Of(plain);
                    // Margin is how far the envelope reaches east of the well, half the square's
                    // width. ShortestRim gives a bearing as dx and dz, whose multiples by a
                    // distance are offsets from the well, and the rim distance along it.
                    int margin = envelope.MaxX - plain.X;

                    (float dx, float dz, float rim) = ShortestRim(plain);

                    // The measurements are printed so that a failure can be read against the
                    // actual square, the furthest rim and the nearest rim.
                    Console.WriteLine
                        (
                            $"    (the square round this village reaches {margin} voxels from its well; its rim {VillageGroundFeature.MaxRim(plain):F0} at the furthest, {rim:F0} at the nearest, on ({dx:F2},{dz:F2}))"
                        );

                    // The centre must be the well's X, and each axis must reach equally far on
                    // both sides of the well.
                    if (envelope.CentreX != plain.X
                        || envelope.MaxX - plain.X != plain.X - envelope.MinX
                        || envelope.MaxZ - plain.Z != plain.Z - envelope.MinZ)
                    {
                        return Say("    the envelope is not a square round the well");
                    }

                    // The one building the edit keeps: the first of these spots whose
                    // cottage the envelope admits.
                    SettlementLayoutBuilding? fitting =
                        new[] { (20, 70), (-20, -30), (0, 40), (30, 30), (-40, 10), (10, -60) }
                            .Select(p => Building("cottage_wide", p.Item1, p.Item2, 1))
                            .FirstOrDefault(b => VillageEnvelope.AdmitsBuilding
                                                     (
                                                         plain,
                                                         VillageEnvelope.FootprintOf(plain, b, StructureLibrary.Find(b.Structure)!)
                                                     ));

                    // The fitting cottage is the first of the six spots whose cottage_wide
                    // footprint the envelope admits. If none is admitted, the check cannot show
                    // that the one good building survives.
                    if (fitting is null)
                    {
                        return Say("    FLOOR: no spot inside the rim for the cottage the edit keeps");
                    }

                    // A cottage just PAST the rim on its shortest bearing, still inside
                    // the square round the village.
                    int past = (int)rim + 8;
                    // Past is the rim truncated plus 8. For example, a rim of 37.6 and a bearing
                    // of (0.6, -0.8) give past 45 and a cottage at 27, -36.
                    var planwise = Building("cottage_small",
                                            (int)MathF.Round(dx * past),
                                            (int)MathF.Round(dz * past), 0);

                    // The cottage past the rim must still lie inside the square, so it is the rim
                    // that refuses it and not the square.
                    if ( ! envelope.Contains(plain.X + planwise.X, plain.Z + planwise.Z))
                    {
                        return Say("    FLOOR: the cottage past the rim is not inside the square");
                    }

                    // A cottage whose walls are inside the rim but whose footprint the
                    // envelope does not admit: walk out along the shortest bearing until
                    // there is one.
                    StructureDefinition cottage = StructureLibrary.Find("cottage_small")!;
                    SettlementLayoutBuilding? yarded = null;

                    // The walk goes out one voxel at a time from the well up to the truncated rim.
                    // It keeps the first cottage whose footprint InsideRim accepts but the
                    // envelope does not admit: walls inside the rim, yard reaching past it.
                    for (int i = 0; i <= (int)rim && yarded is null; i++)
                    {
                        var trial = Building("cottage_small",
                                             (int)MathF.Round(dx * i),
                                             (int)MathF.Round(dz * i), 0);
                        RectI reach = VillageEnvelope.FootprintOf(plain, trial, cottage);

                        if (VillageGroundFeature.InsideRim(plain, reach)
                            && ! VillageEnvelope.AdmitsBuilding(plain, reach))
                        {
                            yarded = trial;
                        }
                    }

                    // If no such spot exists on this bearing, the yard case cannot be shown, so
                    // the check fails with FLOOR.
                    if (yarded is null)
                    {
                        return Say("    FLOOR: no spot where a cottage's walls are inside the rim and its yard is not");
                    }

                    // Six buildings go in. One is far off at 250,250, one 8 short of the square's
                    // east edge, a blacksmith 20 short of its north edge on the minus side, then
                    // the cottage past the rim, the yarded cottage, and the fitting cottage. Only
                    // the fitting one may be built.
                    var edit = VillageEdit.Against(baseLayout, plain.X, plain.Z, 0);

                    edit.Added =
                    [
                        Building("cottage_small", 250, 250, 0),
                        Building("cottage_small", margin - 8, 0, 0),
                        Building("blacksmith", 0, -(margin - 20), 1),
                        planwise,
                        yarded,
                        fitting
                    ];

                    // Streets: one through the well, three rows at and past the
                    // square's edges, and one out along the shortest bearing.
                    var cells = new List<SettlementLayoutCell>();

                    // The street through the well runs x -20 to 20 at z 0, and it must survive.
                    for (int along = -20; along <= 20; along++)
                    {
                        cells.Add(Cell(along, 0));
                    }

                    // Three rows run x -50 to 49: one 20 past the square's edge, one a cell inside
                    // it, and one two cells inside the opposite edge. These must not survive.
                    for (int step = -50; step < 50; step++)
                    {
                        cells.Add(Cell(step, margin + 20));
                        cells.Add(Cell(step, margin - 1));
                        cells.Add(Cell(step, -(margin - 2)));
                    }

                    // The bearing street runs from distance 10 to 3 short of the margin. Only its
                    // cells inside the rim are expected to survive.
                    for (int distance = 10; distance <= margin - 3; distance++)
                    {
                        cells.Add(Cell((int)MathF.Round(dx * distance), (int)MathF.Round(dz * distance)));
                    }

                    // RunsOf packs the loose cells into road runs, the form the edit stores.
                    edit.Roads = VillageEdit.RunsOf(cells);

                    // The balloon past the rim, on the shortest bearing.
                    edit.Balloon = Cell((int)MathF.Round(dx * (rim + 4)), (int)MathF.Round(dz * (rim + 4)));

                    // The edit itself is well formed: only the envelope refuses its parts.
                    string? problem = edit.Problem();

                    // Problem gives null for a well-formed edit. Passing it proves that any
                    // refusal below comes from the envelope and not from the edit's own bounds.
                    if (problem is not null)
                    {
                        return Say($"    the hostile edit is out of bounds ({problem}); the check cannot use it");
                    }

                    SetEdit(standing, edit);
                    SettlementLayout layout = SettlementLayouts.LayoutOf(SiteOf(standing));

                    // What came of it: the one building the envelope admits, in its place.
                    var surviving = layout.Buildings.Skip(baseLayout.Buildings.Count).ToList();

                    // The added buildings are expected after the base's, and no building is
                    // removed, so everything past the base's count is what the edit added. Exactly
                    // one must remain, and it must be the fitting cottage at its spot.
                    if (surviving.Count != 1
                        || surviving[0].Structure != fitting.Structure
                        || surviving[0].X != fitting.X
                        || surviving[0].Z != fitting.Z)
                    {
                        return Say
                            (
                                "    the buildings added are ["
                                + string.Join(", ",
                                              surviving.Select(b => b.Structure
                                                                    + "@"
                                                                    + b.X
                                                                    + ","
                                                                    + b.Z))
                                + "], not the one inside the rim"
                            );
                    }

                    // A lingering street is a layout cell not found in the base that the envelope
                    // does not admit. Any such cell fails the check.
                    SettlementLayoutCell? lingered =
                        layout.Roads.FirstOrDefault(c => baseLayout.Roads.All(d => d.X != c.X || d.Z != c.Z)
                                                      && ! VillageEnvelope.AdmitsStreet(plain, plain.X + c.X, plain.Z + c.Z));

                    if (lingered is not null)
                    {
                        return Say($"    the edit drew a street at {lingered.X},{lingered.Z}, where what it writes reaches the rim");
                    }

                    // The base's own streets that the envelope does not admit are kept aside. If
                    // there are none, nothing would show that they survive.
                    var mayors =
                        baseLayout.Roads.Where(c => ! VillageEnvelope.AdmitsStreet(plain, plain.X + c.X, plain.Z + c.Z))
                           .ToList();

                    if (mayors.Count == 0)
                    {
                        return Say("    FLOOR: the base has no street at or past the rim, so there is nothing to keep");
                    }

                    // Each of those base streets at or past the rim must still be in the edited
                    // layout.
                    if (mayors.Any(c => layout.Roads.All(d => d.X != c.X || d.Z != c.Z)))
                    {
                        return Say("    a street of the base at or past the rim was taken away");
                    }

                    if ( ! layout.Roads.Any(c => c.X == 0 && c.Z == 0))
                    {
                        return Say("    the edit's own street at the well is not what the layout holds");
                    }

                    // The edit's cells off the well street that are not in the base and that
                    // survived are counted. At least 10 must remain, so the inner part of the
                    // bearing street is kept and not thrown out with the rest.
                    int alongTheBearing = layout.Roads
                                              .Count(c => (c.Z != 0 || c.X < -20 || c.X > 20)
                                                       && cells.Any(d => d.X == c.X && d.Z == c.Z)
                                                       && baseLayout.Roads.All(d => d.X != c.X || d.Z != c.Z));

                    if (alongTheBearing < 10)
                    {
                        return Say($"    the part of the street out along the shortest bearing that lies inside the rim was not kept ({alongTheBearing} cells)");
                    }

                    // The balloon past the rim must leave the station as the base had it: both
                    // null, or both at the same X and Z.
                    SettlementLayoutCell? kept = layout.BalloonStation;
                    SettlementLayoutCell? mayorsStation = baseLayout.BalloonStation;

                    if (kept is not null && mayorsStation is not null
                                         ? kept.X != mayorsStation.X || kept.Z != mayorsStation.Z
                                         : kept is not null || mayorsStation is not null)
                    {
                        return Say("    a balloon past the rim moved the station");
                    }

                    // The streets' cells are in one order, each once.
                    for (int i = 1; i < layout.Roads.Count; i++)
                    {
                        // Cells are compared as (Z, X) pairs, so they must strictly increase by Z
                        // and then by X. For example, (0, 5) followed by (1, -3) is in order, and
                        // a repeat of either is not.
                        if ((layout.Roads[i].Z, layout.Roads[i].X)
                            .CompareTo((layout.Roads[i - 1].Z, layout.Roads[i - 1].X)) <= 0)
                        {
                            return Say("    the cells of the streets are not in one order, each once");
                        }
                    }

                    // And a balloon inside the rim is the edit's at once.
                    var inhabited = VillageEdit.Against(baseLayout, plain.X, plain.Z, 0);

                    // Unlike the balloon past the rim, a balloon at -20,25 is expected to be
                    // admitted and to move the station at once.
                    inhabited.Balloon = Cell(-20, 25);
                    SetEdit(standing, inhabited);

                    // A fresh site is fetched again, because the site held before carries the
                    // earlier hostile edit.
                    SettlementLayoutCell? worn = SettlementLayouts.LayoutOf(SiteOf(standing)).BalloonStation;

                    if (worn is null || worn.X != -20 || worn.Z != 25)
                    {
                        return Say("    a balloon inside the rim was not moved");
                    }

                    // And the floor's own test: the square holds a rectangle a little
                    // way inside it, and not one a step further out.
                    int step2 = 12;
                    // Two 10 by 10 rectangles sit 12 in from the envelope's corner, the second
                    // shifted one voxel west. Holds must accept the first and refuse the second,
                    // so its boundary falls exactly between them.
                    var inside = RectI.FromSize(envelope.MinX + step2, envelope.MinZ + step2, 10, 10);
                    var reaching = RectI.FromSize(envelope.MinX + step2 - 1, envelope.MinZ + step2, 10, 10);

                    return VillageEnvelope.Holds(envelope, inside)
                           && ! VillageEnvelope.Holds(envelope, reaching)
                           || Say("    Holds is not exact at the margin");
                }
            );

        // Nothing an edit does moves the rim, the reach, the road planner's clearance,
        // the envelope, the gates or the cliff line. The proof is taking down the edge
        // building, which does change the rim a layout of the village as it stands
        // would give - so the check's floor is a real difference.
        failures += Check
            (
                "NOTHING AN EDIT DOES MOVES THE RIM, THE GATES OR A ROAD'S WAY IN (decisions R2): taking the edge building down changes the rim a layout of the village as it stands would give - the check's own floor - and changes none of the village ground's rim, its reach, the road planner's clearance, the envelope, or the layout the roads aim at",
                (
                ) =>
                {
                    // The pinned village's base has a building whose walls push the
                    // rim out.
                    var standing = VillageEditHarness.Stand(4242, Pinned);

                    // The pinned village is used because its base has a building that pushes the
                    // rim out, and removing it has a measurable effect.
                    if (standing is null)
                    {
                        return Say("    no village");
                    }

                    SettlementSite baked = SiteOf(standing);
                    SettlementLayout baseLayout = SettlementLayouts.BaseLayoutOf(baked);
                    // If EdgeBuilding finds no such building, the frozen rim cannot be told apart
                    // from one that follows the edit, so the check fails.
                    SettlementLayoutBuilding? edge = EdgeBuilding(baked, baseLayout);

                    if (edge is null)
                    {
                        return Say("    no building pushes this village's rim out");
                    }

                    // The edge building is removed and one street runs from x -50 over 101 cells,
                    // to x 50 at z 0, so both the buildings and the streets differ from the base.
                    var edit = VillageEdit.Against(baseLayout, baked.X, baked.Z, 0);

                    edit.Removed =
                    [
                        Building(edge.Structure, edge.X, edge.Z, edge.Rotation)
                    ];
                    edit.Roads = [ new RoadRun(0, -50, 101) ];
                    SetEdit(standing, edit);

                    SettlementSite effective = SiteOf(standing);
                    SettlementLayout layout = SettlementLayouts.LayoutOf(effective);
                    // Both rims are built from the same site, one with the base layout and one
                    // with the edited layout. They must differ, or the rest of the check would
                    // pass without proving anything.
                    float[] rimNow = VillageGroundFeature.BuildRim(baked, baseLayout);
                    float[] rimThen = VillageGroundFeature.BuildRim(baked, layout);

                    if (rimThen.SequenceEqual(rimNow))
                    {
                        return Say($"    FLOOR: taking {edge.Structure}@{edge.X},{edge.Z} down does not change the rim the effective village would give - the check could not tell an unfrozen rim");
                    }

                    // From here the edited site and the unedited site must agree on every measure
                    // the village ground, the roads and the envelope use.
                    if (VillageGroundFeature.MaxRim(effective) != VillageGroundFeature.MaxRim(baked))
                    {
                        return Say("    the village's furthest rim moved with the edit");
                    }

                    // Thirty-two bearings are tested at 100 voxels out. For example, i = 8 gives
                    // an angle of pi/2 and a point of (0, 100). The rim toward each must be the
                    // same whether asked for the edited site or the unedited one.
                    for (int i = 0; i < 32; i++)
                    {
                        float angle = i * (2f * MathF.PI / 32f);
                        float px = MathF.Cos(angle) * 100f;
                        float pz = MathF.Sin(angle) * 100f;

                        if (VillageGroundFeature.RimToward(effective, px, pz)
                            != VillageGroundFeature.RimToward(baked, px, pz))
                        {
                            return Say($"    the rim on bearing {i} moved with the edit");
                        }
                    }

                    // The road planner's trunk clearance must be the same for the edited and the
                    // unedited site.
                    if (RoadSource.TrunkClearance(effective) != RoadSource.TrunkClearance(baked))
                    {
                        return Say("    the road planner's clearance round the village moved with the edit");
                    }

                    // The envelope is compared with !=, so the edited site's envelope must equal
                    // the unedited one.
                    if (VillageEnvelope.Of(effective) != VillageEnvelope.Of(baked))
                    {
                        return Say("    the envelope moved with the edit");
                    }

                    // The gates and the cliff line are the base's, whatever the edit holds.
                    if ( ! ReferenceEquals(SettlementLayouts.BaseLayoutOf(effective), baseLayout)
                         || ! baseLayout.Gates.Select(g => (g.X, g.Z))
                                        .SequenceEqual(layout.Gates.Select(g => (g.X, g.Z))))
                    {
                        // The gates are compared as (X, Z) pairs in order. The gates the roads aim
                        // at must come out of the edited layout exactly as the base has them.
                        return Say("    the gates the roads aim at moved with the edit");
                    }

                    // The cliff line is compared the same way as the gates. It must match the
                    // base's in order and place, even though the edit removed the edge building.
                    return layout.Cliffs.Select(c => (c.X, c.Z))
                                 .SequenceEqual(baseLayout.Cliffs.Select(c => (c.X, c.Z)))
                           || Say("    the cliff line moved with the edit");
                }
            );

        // The total counts the failed checks across the layout checks above.
        return failures;
    }
}
