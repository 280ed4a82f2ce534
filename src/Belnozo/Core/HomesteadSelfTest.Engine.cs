using System.Numerics;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

// Homesteading, the commit with the engine present (HR30): a prop set down remakes exactly
// the columns it reaches and hands those rectangles to the far country, nothing changed
// remakes nothing, changes are laid in the order they were asked for, a change of squares
// makes the wild places' ground again, taking a homestead away removes its features, the
// edits a changing footprint leaves are forgotten, and the bodies in a footprint that goes
// or comes are set down or taken out.
internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Each EngineCheck yields a count, and the leading 0 lets every check be joined with the same
    /// "+" so one can be added or dropped without touching the others.
    /// </summary>
    private static int EngineWorks() =>
        0 + EngineCheck(
                "a prop-only commit remakes only the prop's columns (HR30, the union-rect trap): "
                    + "a homestead laid and one prop set down on it is the columns that prop "
                    + "reaches and a chunk round them - counted without the engine's help - "
                    + "handed to Regenerate and the far country as exactly those rectangles; "
                    + "never SetLayer's union of old and new bounds; a commit of nothing remakes "
                    + "nothing and moves no version",
                () =>
                {
                    // A fresh world per check, so no layer, version or clear square from an
                    // earlier check leaks into the counts compared here.
                    var gen = FreshEngineWorld();
                    var record = EngineRecord(11, 2, 20);
                    using var world = new VoxelWorld(null, gen);

                    // Laid: the squares, and the ground round them.
                    var founding = HomesteadWorks.Prepare(gen, record);
                    var home = new List<RectI>();
                    // The told callback collects every rectangle handed to the far country; the
                    // check compares it in order with laid.Ground, so any extra, missing or
                    // reordered rectangle fails.
                    var laid = HomesteadWorks.Commit(world, founding, told: home.Add);
                    if (!laid.Changed || laid.Columns == 0 || !home.SequenceEqual(laid.Ground))
                        return Say(
                            "    the claim's commit remakes no ground, or the far country is not "
                                + "told the rectangles remade"
                        );
                    // The clear squares must be exactly the record's square rectangles at the
                    // current span, in the same order, not merely overlap them.
                    if (
                        !gen.Features.ClearSquaresOf(record.LayerKey).SequenceEqual(
                            record.SquareRects(HomesteadBook.Current.Span)
                        )
                    )
                        return Say(
                            "    the claim did not keep its squares clear of the wilds' places"
                        );

                    // A prop set down on it: the same record but one more prop. Only the
                    // columns under the prop's reach and a chunk round them change.
                    var more = record.Copy();
                    var prop = new PlacedProp
                    {
                        Asset = "crate_stack",
                        X = 150,
                        Z = 130,
                        Rotation = 2,
                    };
                    // The copy differs from the laid record by this one prop alone, so any ground
                    // beyond the prop's reach would have to come from a too-wide diff.
                    more.Plan.Props.Add(prop);
                    var set = HomesteadWorks.Prepare(gen, more);
                    // The prop's reach is worked out in world coordinates, the founder's corner
                    // plus the prop's offset, as the planner would place it. This gives an
                    // expected answer independent of the commit.
                    var reach = new VillagePropFeature.Placed(
                        prop.Asset,
                        record.FounderX + prop.X,
                        record.FounderZ + prop.Z,
                        prop.Rotation
                    );
                    // The 32 widens the reach by one chunk on each side, giving "a chunk round
                    // them"; the ground rectangles later get 0 because they already carry that
                    // margin.
                    var owed = ColumnsOf([VillagePropFeature.ReachOf(reach)], 32);
                    home.Clear();
                    // The version is read before the commit so the check can prove a real change
                    // moved it.
                    var versionBefore = gen.Features.Version;
                    var done = HomesteadWorks.Commit(world, set, told: home.Add);
                    var made = new HashSet<(int X, int Z)>();
                    // FloorDiv rather than "/" keeps negative coordinates in the right chunk: -1
                    // floors to chunk -1, where truncation would give chunk 0 and merge two
                    // columns.
                    foreach (var rect in done.Ground)
                        for (
                            var cz = VoxelWorld.FloorDiv(rect.MinZ, 32);
                            cz <= VoxelWorld.FloorDiv(rect.MaxZ, 32);
                            cz++
                        )
                        for (
                            var cx = VoxelWorld.FloorDiv(rect.MinX, 32);
                            cx <= VoxelWorld.FloorDiv(rect.MaxX, 32);
                            cx++
                        )
                            made.Add((cx, cz));
                    // Set equality proves the right columns; the count check proves Columns counts
                    // each of them once, so overlapping rectangles do not inflate it.
                    if (!made.SetEquals(owed) || done.Columns != owed.Count)
                        return Say(
                            $"    one prop set down remakes {done.Columns} columns, want exactly the "
                                + $"{owed.Count} its reach and a chunk round it touch"
                        );
                    // The far country is told exactly these rectangles - not SetLayer's
                    // union of the old and the new (HR30).
                    if (!home.SequenceEqual(done.Ground))
                        return Say("    the far country is told other rectangles than the ones remade");
                    // One crate stack with a chunk round it should stay within a 4 by 4 block of
                    // columns; a larger number points to the old and new bounds being unioned.
                    if (done.Columns > 16)
                        return Say($"    one prop is {done.Columns} columns");
                    // A commit that changed the layer must raise the version, or caches keyed on
                    // it would keep the old features.
                    if (gen.Features.Version <= versionBefore)
                        return Say("    a commit that changed a layer moved no version");

                    // FLOOR: the whole homestead's ground is far more columns, so the two
                    // counts above differ and are not the same number everywhere by luck.
                    var whole = ColumnsOf(
                        [FeaturePlanner.BoundsOf(set.Features)!.Value],
                        32
                    ).Count;
                    // Without this floor, a homestead no bigger than one prop would let a
                    // union-of-bounds commit pass the exact-columns check by coincidence.
                    // Requiring more than four times the prop's columns keeps the two answers
                    // apart.
                    if (whole <= done.Columns * 4)
                        return Say(
                            $"    FLOOR: the homestead's whole is {whole} columns, not enough more "
                                + $"than one prop's {done.Columns} to tell the two apart"
                        );

                    // Nothing changed: laying the same record again remakes no ground and
                    // moves no version.
                    var again = HomesteadWorks.Prepare(gen, more);
                    // Preparing the record already laid must diff to no change by value; otherwise
                    // the empty-commit check below would test nothing.
                    if (again.Swap.Changes)
                        return Say("    the same record again differs by value from what is laid");
                    versionBefore = gen.Features.Version;
                    home.Clear();
                    // An empty swap must remake nothing, tell the far country nothing and leave
                    // the version untouched.
                    var none = HomesteadWorks.Commit(world, again, told: home.Add);
                    if (
                        none.Changed
                        || none.Columns != 0
                        || none.Ground.Count != 0
                        || home.Count != 0
                        || gen.Features.Version != versionBefore
                    )
                        return Say(
                            "    a commit of nothing remade ground or moved the planner's version"
                        );

                    // Taken away: the homestead's features leave the planner, its squares
                    // stop being clear, nothing is laid.
                    var removal = HomesteadWorks.PrepareRemoval(gen, record.Id);
                    // Removal must be flagged as such and carry a real change; a removal with no
                    // change would let the layer key linger.
                    if (!removal.Removal || !removal.Swap.Changes)
                        return Say("    taking a homestead away is no change");
                    HomesteadWorks.Commit(world, removal);
                    // After removal the layer must be empty, its clear squares released and its
                    // key gone from the planner, not just left as an empty layer.
                    return gen.Features.Layer(record.LayerKey).Count != 0
                        || gen.Features.ClearSquaresOf(record.LayerKey).Count != 0
                        || gen.Features.LayerKeys.Contains(record.LayerKey)
                        ? Say("    a homestead taken away left its layer or its squares behind")
                        : true;
                }
            )
            +
            // Changes go out in the order they were asked for, against what is laid: two
            // changes worked out on one layer, the record as laid worked out before another
            // change landed, an older revision that finishes last, a change worked out in
            // another world, and a change prepared before its homestead was taken away.
            EngineCheck(
                "changes are laid in the order they were asked for, against what is laid (HR30; "
                    + "the K1 review's stale base): two changes worked out on one layer - a lamp "
                    + "set down, then a crate - leave the crate alone and make the lamp's ground "
                    + "again; the record as laid, worked out before another change landed, lifts "
                    + "what that change set down; an older revision finishing last is dropped; a "
                    + "change worked out in another world is dropped; nothing prepared for a "
                    + "homestead is laid once it was taken away",
                () =>
                {
                    var gen = FreshEngineWorld();
                    var record = EngineRecord(17, 1, 4);
                    using var world = new VoxelWorld(null, gen);
                    // The homestead is laid first so both later changes are worked out against the
                    // same laid layer.
                    var laid = HomesteadWorks.Commit(world, HomesteadWorks.Prepare(gen, record));
                    if (!laid.Changed || laid.Refused != null)
                        return Say("    FLOOR: the homestead was not laid");
                    // Two changes BOTH worked out on what is laid (revisions 2 and 3), applied
                    // one at a time in revision order: revision 2's lamp lands on the layer as
                    // laid; revision 3 (a crate alone) is laid against the layer revision 2
                    // left - and says nothing about the lamp revision 2 set down, so the lamp's
                    // ground is made again, never left standing.
                    var lamp = new PlacedProp { Asset = "square_lamp", X = 40, Z = 160 };
                    var crate = new PlacedProp { Asset = "crate_stack", X = 160, Z = 40, Rotation = 1 };
                    // Revisions 2 and 3 are both prepared before either is committed, so each was
                    // worked out on the layer as first laid.
                    var lamps = HomesteadWorks.Prepare(
                        gen,
                        RecordWith(2, [lamp], record)
                    );
                    var crates = HomesteadWorks.Prepare(
                        gen,
                        RecordWith(3, [crate], record)
                    );
                    HomesteadWorks.Commit(world, lamps);
                    // Revision 3 must be laid against the layer revision 2 left, not the one it
                    // was prepared on. Otherwise the lamp, unknown to revision 3, would stay
                    // standing.
                    var done = HomesteadWorks.Commit(world, crates);
                    if (done.Refused != null || !done.Changed)
                        return Say("    the later change was not laid (" + done.Refused + ")");
                    if (!LayerUnchanged(RecordWith(3, [crate], record), record, gen))
                        return Say(
                            "    after both, the layer is not what the later change says (a "
                                +"crate, and no lamp)"
                        );
                    // ColumnsOf with 0 because the ground rectangles already include their chunk
                    // margin.
                    if (
                        !PropColumns(lamp, record).IsSubsetOf(ColumnsOf(done.Ground, 0))
                    )
                        return Say(
                            "    the lamp the first change set down and the later one does not "
                                +"hold is not made again: the later change was laid against the "
                                +"layer it was worked out on, which was gone"
                        );
                    if (!PropColumns(crate, record).IsSubsetOf(ColumnsOf(done.Ground, 0)))
                        return Say("    the crate's ground is not made again");

                    // The record as laid, worked out BEFORE another change landed, is no
                    // change when it is worked out - but it is laid against the layer as it
                    // stands then, which lifts the lamp the other change set down; and the
                    // ground the lamp was made on is made again.
                    var stand = HomesteadWorks.Prepare(gen, RecordWith(4, [crate, lamp], record));
                    // Revision 5 repeats the crate-only layer as it stands now, so at prepare time
                    // it is no change. By the time it is committed, revision 4 has set the lamp
                    // down, and it must lift it.
                    var askedFirst = HomesteadWorks.Prepare(gen, RecordWith(5, [crate], record));
                    if (askedFirst.Swap.Changes)
                        return Say("    FLOOR: the record as laid is a change when it is worked out");
                    // The commit order is the opposite of the prepare order, which is the case
                    // under test.
                    HomesteadWorks.Commit(world, stand);
                    var later = HomesteadWorks.Commit(world, askedFirst);
                    if (
                        !later.Changed
                        || !LayerUnchanged(RecordWith(5, [crate], record), record, gen)
                        || !PropColumns(lamp, record).IsSubsetOf(ColumnsOf(later.Ground, 0))
                    )
                        return Say(
                            "    a change worked out as nothing before another landed left the "
                                +"other's lamp standing (or did not make its ground again)"
                        );

                    // An older revision that finishes last is dropped.
                    var older = HomesteadWorks.Prepare(gen, RecordWith(6, [crate, lamp], record));
                    var newer = HomesteadWorks.Prepare(gen, RecordWith(7, [crate], record));
                    // Newer first, older second: the older revision arrives after a higher one is
                    // laid and must be refused without touching version or layer.
                    HomesteadWorks.Commit(world, newer);
                    var version = gen.Features.Version;
                    var dropped = HomesteadWorks.Commit(world, older);
                    if (
                        dropped.Refused == null
                        || dropped.Changed
                        || dropped.Columns != 0
                        || gen.Features.Version != version
                        || !LayerUnchanged(RecordWith(7, [crate], record), record, gen)
                    )
                        return Say("    an older revision that finished last was laid over the newer one");

                    // A change worked out in ANOTHER world is dropped the same way.
                    var elsewhere = HomesteadWorks.Prepare(EngineWorld(), RecordWith(8, [lamp], record));
                    var stray = HomesteadWorks.Commit(world, elsewhere);
                    if (stray.Refused == null || gen.Features.Version != version
                        || !LayerUnchanged(RecordWith(7, [crate], record), record, gen))
                        return Say("    a change worked out for another world was laid in this one");

                    // And taken away: a change prepared before lays nothing on its layer.
                    var third = HomesteadWorks.Prepare(gen, RecordWith(9, [crate, lamp], record));
                    var removal = HomesteadWorks.PrepareRemoval(gen, record.Id);
                    var gone = HomesteadWorks.Commit(world, removal);
                    if (gone.Refused != null || gen.Features.Layer(record.LayerKey).Count != 0)
                        return Say("    FLOOR: the removal was not laid");
                    // A change prepared before the removal must be refused, leaving no layer and
                    // no clear squares behind.
                    var late = HomesteadWorks.Commit(world, third);
                    return late.Refused != null
                        && gen.Features.Layer(record.LayerKey).Count == 0
                        && gen.Features.ClearSquaresOf(record.LayerKey).Count == 0
                            ? true
                            : Say("    a change prepared before the homestead was taken away laid it again");
                }
            )
            + EngineCheck(
                "a change of squares makes again the ground of every wild place it keeps out or "
                    + "lets back (HR10, HR25; the K1 review): a homestead claimed over a real "
                    + "wild place keeps the whole place out, and its commit makes every piece's "
                    + "ground again and sends the place's buildings away; given up, the place "
                    + "comes back whole, every piece's ground made again and its buildings sent "
                    + "in; a claim clear of every place keeps none out",
                () =>
                {
                    // The real place of the most pieces, and on a fresh world its pieces,
                    // their ground and its buildings' footprints.
                    var (site, pieces) = WildSites()
                        .OrderByDescending(s => s.Item2.Count)
                        .First();
                    // At least three pieces, so a claim that kept out or restored only part of the
                    // place would show.
                    if (pieces.Count < 3)
                        return Say("    FLOOR: no wild place of three pieces");
                    var gen = FreshEngineWorld();
                    using var world = new VoxelWorld(null, gen);
                    var span = HomesteadBook.Current.Span;
                    var area = new RectI(
                        site.X - 300,
                        site.Z - 300,
                        site.X + 300,
                        site.Z + 300
                    );
                    var own = Pieces(gen, area);
                    // The fixture and a fresh world of the same seed must agree on the piece
                    // count, or the comparisons below would measure different places.
                    if (own.Count != pieces.Count)
                        return Say(
                            $"    FLOOR: a fresh world of the seed plans {own.Count} pieces of the "
                                + $"place, the fixture {pieces.Count}"
                        );
                    var place = ColumnsOf(own.Select(p => p.Bounds), 0);
                    var foot = own
                        .OfType<StructureFeature>()
                        .Select(b => b.Footprint)
                        .ToList();
                    // A homestead whose squares lie round the place's centre, with no trees
                    // of its own to clear.
                    var lays = HomesteadCost.Synthetic(
                        53,
                        VoxelWorld.FloorDiv(site.X - span / 2, 8) * 8,
                        VoxelWorld.FloorDiv(site.Z - span / 2, 8) * 8,
                        1,
                        2
                    );
                    // With no trees of its own to clear, every remade column here is owed to the
                    // wild place, not to tree clearing.
                    lays.Plan.TreeClear.Clear();

                    // The claim: prepared, then committed. The squares are laid, the place is
                    // kept out, and the buildings fixed there go away.
                    var claim = HomesteadWorks.Prepare(gen, lays);
                    // Each building's footprint with the 10-block doorstep margin must be in the
                    // changing ground, so its bodies and block edits are dealt with.
                    if (foot.Any(f => !HomesteadWorks.Changing(claim.Swap).Contains(f.Expanded(10))))
                        return Say(
                            "    the claim keeps the place out and does not send its buildings away "
                                + "(the bodies in them, the block edits in them)"
                        );
                    var kept = HomesteadWorks.Commit(world, claim);
                    if (Pieces(gen, area).Count != 0)
                        return Say("    FLOOR: the claimed square does not keep the place out");
                    // Every column of every piece must be remade; remaking only the overlap with
                    // the squares would leave part of the place standing.
                    if (!place.IsSubsetOf(ColumnsOf(kept.Ground, 0)))
                        return Say(
                            $"    the claim keeps the place out and leaves {place.Except(ColumnsOf(kept.Ground, 0)).Count()} of its {place.Count} chunk "
                                + "columns as they were made - half a place stands"
                        );

                    // Given up again: the place is read again, its buildings come in, and the
                    // ground round every piece is made once more.
                    var removal = HomesteadWorks.PrepareRemoval(gen, lays.Id);
                    if (foot.Any(f => !HomesteadWorks.Changing(removal.Swap).Contains(f.Expanded(10))))
                        return Say(
                            "    the give-up lets the place back and does not send its buildings in"
                        );
                    var returned = HomesteadWorks.Commit(world, removal);
                    var back = Pieces(gen, area);
                    // Given up, the place must return with every piece, not only those outside
                    // some remaining rectangle.
                    if (back.Count != pieces.Count)
                        return Say(
                            $"    given up, {back.Count} of the place's {pieces.Count} pieces are read again"
                        );
                    if (!place.IsSubsetOf(ColumnsOf(returned.Ground, 0)))
                        return Say(
                            $"    the give-up lets the place back and leaves {place.Except(ColumnsOf(returned.Ground, 0)).Count()} of its {place.Count} chunk "
                                + "columns as they were made without it - half a place stands"
                        );

                    // A claim clear of every place keeps none out.
                    var free = EngineRecord(54, 2, 12);
                    // The flipped set is checked on the planner without committing; a claim far
                    // from every place must flip none.
                    var flipped = gen.Features.WildPlacesFlippedBy(
                        free.LayerKey,
                        free.SquareRects(span),
                        out _
                    );
                    return flipped.Count != 0 ? Say("    a claim clear of every wild place keeps one out") : true;
                }
            )
            + EngineCheck(
                "regenerate == fresh load (HR30): ground that stood bare, then made a homestead "
                    + "of - the squares, a building, a farm plot, props with lamps, trees cleared "
                    + "- and then changed (the building taken down, the plot moved, props lifted "
                    + "and set down, other trees cleared), is block for block the ground of a "
                    + "world that was laid the finished homestead before a chunk of it was made; "
                    + "and the cleared trees really were trees",
                new Checks().ClearedTreesStayCleared
            )
            + EngineCheck(
                "every kind of change makes again all the ground it changes (HR30; the K1 "
                    + "review's too-tight diff): on ground laid before any chunk of it, a "
                    + "homestead claimed, a building taken down or put up, a farm plot moved, "
                    + "cleared trees moved, a lamp lifted or set down, a square added or given up - "
                    + "each ALONE, through the commit's own path - changes no chunk column the "
                    + "commit does not make again, and each that shapes the ground changes some; "
                    + "the same layer laid again makes the same ground",
                new Checks().ChangesRemakeTheirColumns
            )
            + EngineCheck(
                "the bodies in the way are set down outside (HR30): whoever stands where a "
                    + "building comes or goes - or on its doorstep - is put on clear, loaded "
                    + "ground outside every footprint with the doorstep's margin and stands clear "
                    + "there; whoever is well clear is not touched; with nowhere to go a creature "
                    + "is taken out of the world and a player is left where they are, never thrown "
                    + "away",
                () =>
                {
                    // A cottage laid where nothing stood: the changing ground is its one
                    // footprint with the doorstep's margin.
                    var gen = EngineWorld();
                    var cottage = Cottage(gen, 7000, 7000, 100, 0, "cottage_small");
                    var changing = HomesteadWorks.Changing(
                        FeatureSwap.Diff([], [cottage])
                    );
                    // One new building gives exactly one changing rectangle: its footprint grown
                    // by the 10-block doorstep margin.
                    if (
                        changing.Count != 1 || changing[0] != cottage.Footprint.Expanded(
                            10
                        )
                    )
                        return Say(
                            "    the changing ground is not the footprint and the doorstep's "
                                + "margin"
                        );
                    // Three spots: at the footprint's centre, on the doorstep in front of its
                    // edge, and well clear of both.
                    var foot = cottage.Footprint;
                    // The +0.5 puts the body on a block's centre, and y 101 stands it just above
                    // ground at height 100.
                    var door = new Vector3(foot.CentreX + 0.5f, 101f, foot.CentreZ + 0.5f);
                    // MaxX + 1 is the first column outside the footprint; 5 more lies inside the
                    // 10-block doorstep margin.
                    var onStep = new Vector3(
                        foot.MaxX + 1 + 5 + 0.5f,
                        101f,
                        foot.CentreZ + 0.5f
                    );
                    // 10 + 4 past the edge puts this spot 4 blocks beyond the margin, so it must
                    // count as clear.
                    var wayOut = new Vector3(
                        foot.MaxX + 1 + 10 + 4 + 0.5f,
                        101f,
                        foot.CentreZ + 0.5f
                    );
                    if (
                        !HomesteadWorks.InsideAny(door, changing)
                        || !HomesteadWorks.InsideAny(onStep, changing)
                        || HomesteadWorks.InsideAny(wayOut, changing)
                    )
                        return Say("    FLOOR: the three spots are not inside, on the doorstep and clear");
                    var placed = new Dictionary<string, Vector3>();
                    var taken = 0;
                    var solid = new FlatGround(100, loaded: true);
                    var fixedSolid = HomesteadWorks.SetDownIn(
                        solid,
                        changing,
                        [
                            FixedBody("player", door, Player.Width, Player.Height, false, placed, () => taken++),
                            FixedBody("mob on the doorstep", onStep, 1.2f, 1.8f, true, placed, () => taken++),
                            FixedBody("mob well clear", wayOut, 1.2f, 1.8f, true, placed, () => taken++),
                        ]
                    );
                    // BodiesDone is read in order: inside, set down, removed, left. Two bodies are
                    // in the way, both are moved, and none are removed or left.
                    if (fixedSolid != new HomesteadWorks.BodiesDone(2, 2, 0, 0))
                        return Say(
                            $"    {fixedSolid.Inside} inside, {fixedSolid.SetDown} set down, "
                                + $"{fixedSolid.Removed} removed, {fixedSolid.Left} left " +
                                $"(want 2, 2, 0, 0)"
                        );
                    if (placed.Count != 2 || placed.ContainsKey("mob well clear"))
                        return Say(
                            "    the bodies set down are [" + string.Join(", ", placed.Keys) + "]"
                        );
                    foreach (var (body, at) in placed)
                    {
                        if (HomesteadWorks.InsideAny(at, changing))
                            return Say($"    the {body} was set down at {at}, still in the changing ground");
                        // Each body is checked with its own width and height, so a spot wide
                        // enough for a mob but not for the player would fail.
                        if (
                            !StoryFooting.StandsClear(
                                solid,
                                at,
                                body == "player" ? Player.Width : 1.2f,
                                body == "player" ? Player.Height : 1.8f
                            )
                        )
                            return Say($"    the {body} was set down at {at}, not standing clear");
                    }

                    // With nowhere to go the creature goes and the player stays.
                    placed.Clear();
                    var none = new FlatGround(100, loaded: false);
                    // With ground that is not solid there is nowhere to stand, so the paths for no
                    // place to go are exercised.
                    var cramped = HomesteadWorks.SetDownIn(
                        none,
                        changing,
                        [
                            FixedBody("player", door, Player.Width, Player.Height, false, placed, () => taken++),
                            FixedBody("mob", onStep, 1.2f, 1.8f, true, placed, () => taken++),
                        ]
                    );
                    // taken counted nothing on solid ground, so exactly one here means the mob
                    // alone was taken out and the player stayed.
                    if (
                        cramped != new HomesteadWorks.BodiesDone(2, 0, 1, 1)
                        || taken != 1
                        || placed.Count != 0
                    )
                        return Say(
                            $"    with nowhere to go: {cramped}; {taken} taken out (want 2 inside, 0 "
                                + "set down, 1 removed, 1 left)"
                        );

                    // A body well clear is never counted: not in, not moved.
                    var free = HomesteadWorks.SetDownIn(
                        solid,
                        changing,
                        [FixedBody("mob", wayOut, 1.2f, 1.8f, true, placed, () => taken++)]
                    );
                    return free.Nobody ? true : Say("    a body well clear was counted as in the way");
                }
            )
            + EngineCheck(
                "the block edits in a footprint that goes or comes are forgotten (HR30), the rest "
                    + "kept: a door left open in a building taken down, a rock gathered where one "
                    + "is put up - gone with the commit, in the footprint alone; a homestead's "
                    + "far country is told once now and again after the retell time",
                new Checks().RemovalForgetsFootprintEdits
            );

    /// <summary>
    /// The pieces of the wild place whose centre is the middle of the area, as the planner
    /// reads them there now: a place kept out by a claim reads as none.
    /// </summary>
    private static List<WorldFeature> Pieces(TerrainGenerator g, RectI area)
    {
        var found = new List<WorldFeature>();
        g.Features.Collect(area, found);
        // The area is drawn round the place's centre, so its middle names the place; a
        // neighbouring place that reaches into the area is not counted.
        int midX = (area.MinX + area.MaxX) / 2, midZ = (area.MinZ + area.MaxZ) / 2;
        return found.Where(f => WildPoiSite.For(f) is { } site && site.X == midX && site.Z == midZ).ToList();
    }

    /// <summary>
    /// A body standing at fixed feet: where it is set down is noted under its name, and one that
    /// may be taken out counts on <paramref name="taken"/> when it is.
    /// </summary>
    private static HomesteadWorks.Body FixedBody(string name, Vector3 feet, float width, float height, bool removable,
        Dictionary<string, Vector3> placed, Action taken) =>
        new(name, feet, width, height, at => placed[name] = at, removable ? taken : null);
}
