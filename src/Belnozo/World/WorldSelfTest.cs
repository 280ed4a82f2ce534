/*
 * Self-checks for how roads leave and enter villages. Each fault method places settlement sites on
 * plain, dry or level land with the fixed WrapSeed, picks a fixture village and partner with
 * FindWrap or FindPartnerAt, then builds a RoadSource over altered land and reads the ramp it
 * draws. The altered land is a flooded pond, a raised ridge or range, or a dip by the gate.
 * Because the sites come from the unaltered land while the road source sees the altered one, the
 * village and its gate stay put and only the road can respond. Each method returns its fault
 * messages, empty on a pass, returns early with a fault when its fixture does not set up the case,
 * and prints its measurements.
 */
using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.World;
public static partial class WorldSelfTest
{
    // The two-portal mechanic in miniature: among the villages within `cellRadius` cells,
    // the pair whose partner bearing wraps furthest round from the gate while still leaving
    // room to flood either way round without touching the other, the portal or the gate's run.
    static Wrap? FindWrap(SettlementSites sites, int cellRadius = 3)
    {
        // Both clearance tests use a 54-voxel margin: a flood centre at a way's mid-point must lie
        // more than that from the other way's path, from the gate's run or from the portal.
        bool ClearOfLine(Vector2 pond, IReadOnlyList<Vector2> line) => DistanceToPolyline(pond, line) > 54f;
        bool ClearOfPoint(Vector2 pond, Vector2 point) => Vector2.Distance(pond, point) > 54f;
        // best and bestTurn hold the widest qualifying wrap so far. bestTurn starts at zero, but
        // the 1.5 radian floor below means it only matters once a candidate has been kept.
        Wrap? best = null;
        float bestTurn = 0f;
        // One list is reused across every village and handed to NeighboursOf on each pass.
        var neighbour = new List<SettlementSite>();
        // Scans a square of (2*cellRadius+1)^2 cells, z outer and x inner; cells with no village
        // are skipped.
        for (int cz = -cellRadius; cz <= cellRadius; cz++)
        for (int cx = -cellRadius; cx <= cellRadius; cx++)
        {
            var home = sites.In(cx, cz);
            if (home is null) continue;
            var h = home.Value;
            var centre = new Vector2(h.X, h.Z);
            // The bubble is the trunk clearance radius round the village. OnRim places the portal
            // and both mid-points on this circle.
            var bubble = RoadSource.TrunkClearance(in h);
            Vector2 OnRim(float angle) => centre + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * bubble;
            // The gate sits a fixed 132 voxels toward negative Z of every centre, so its bearing
            // is atan2(-132, 0) = -pi/2 for every village here.
            var gateOffset = new Vector2(0f, -132f);
            var gate = centre + gateOffset;
            sites.NeighboursOf(h, neighbour);
            foreach (var partner in neighbour)
            {
                var outward = new Vector2(partner.X, partner.Z) - centre;
                // A partner whose centre is no further away than both clearances plus 64 is
                // skipped, so the two bubbles keep a gap between them.
                if (outward.Length() <= bubble + RoadSource.TrunkClearance(in partner) + 64f) continue;
                var toward = Vector2.Normalize(outward);
                float bearing = MathF.Atan2(toward.Y, toward.X);
                // turn is how far round it is from the partner's bearing to the gate's, brought
                // into [-pi, pi] by the loops below. For a partner at bearing 0.8 rad, turn =
                // -1.571 - 0.8 = -2.371.
                float turn = MathF.Atan2(gateOffset.Y, gateOffset.X) - bearing;
                while (turn > MathF.PI) turn -= 2 * MathF.PI;
                while (turn < -MathF.PI) turn += 2 * MathF.PI;
                var size = MathF.Abs(turn);
                // Only turns between 1.5 and 2.7 radians (about 86 to 155 degrees) count, and only
                // when wider than the best so far. A partner dead opposite the gate gives 3.14 and
                // is rejected. Ties keep the first wrap found in scan order.
                if (size < 1.5f || size > 2.7f || size <= bestTurn) continue;
                // otherTurn reaches the same end point the other way round: for turn = -2.371 it
                // is -2.371 + 6.283 = 3.912.
                float otherTurn = turn - MathF.Sign(turn) * (2 * MathF.PI);
                // The portal sits on the rim at the partner's bearing, and each mid-point sits
                // half its turn round from it. With bearing 0.8, one lies at 0.8 - 1.186 = -0.386
                // rad and the other at 0.8 + 1.956 = 2.756 rad. The two WrapPath calls differ only
                // in their last flag.
                var wrap = new Wrap(h, partner, centre, bubble, gate, OnRim(bearing),
                    RoadSource.WrapPath(centre, bubble, -toward, gateOffset, false),
                    RoadSource.WrapPath(centre, bubble, -toward, gateOffset, true),
                    OnRim(bearing + turn * 0.5f), OnRim(bearing + otherTurn * 0.5f));
                // The gate's run is the straight segment from the rim at the gate's bearing out to
                // the gate itself.
                var gateRun = new[] { OnRim(MathF.Atan2(gateOffset.Y, gateOffset.X)), gate };
                // Each way's mid-point must be clear of the other way's path, the gate's run and
                // the portal, so that flooding it later wets that way alone.
                if (ClearOfLine(wrap.ShortMid, wrap.LongWay) && ClearOfLine(wrap.LongMid, wrap.ShortWay)
                    && ClearOfLine(wrap.ShortMid, gateRun) && ClearOfLine(wrap.LongMid, gateRun)
                    && ClearOfPoint(wrap.ShortMid, wrap.Portal) && ClearOfPoint(wrap.LongMid, wrap.Portal))
                {
                    best = wrap;
                    bestTurn = size;
                }
            }
        }
        // Null when no village in range has a partner that lands in the turn window and also
        // passes the clearance tests.
        return best;
    }

    /// <summary>
    /// Two ways round the village from its portal to its gate: flood the short way, the long
    /// way, or both, and check that the ramp takes the dry way, keeps to the rim and stays off
    /// the town's own ground.
    /// </summary>
    static List<string> WayRoundFaults()
    {
        var faults = new List<string>();
        var dry = new PondLand();
        // Sites are placed on dry land, so the fixture village is the same whichever way is
        // flooded later.
        var dryWorld = new SettlementSites(WrapSeed, dry);
        if (FindWrap(dryWorld) is not { } wrap)
        {
            faults.Add("no village on the fixture's land is approached by a wrap wide enough to have two ways round with room to flood one: nothing was tested");
            return faults;
        }
        Console.WriteLine($"    the fixture's village at ({wrap.Home.X},{wrap.Home.Z}) r={wrap.Home.Radius}, bubble {wrap.Bubble:0.#}, gate at ({wrap.Gate.X:0},{wrap.Gate.Y:0}), portal at ({wrap.Portal.X:0},{wrap.Portal.Y:0}); the short way round passes ({wrap.ShortMid.X:0},{wrap.ShortMid.Y:0}) and the long way ({wrap.LongMid.X:0},{wrap.LongMid.Y:0})");
        var home = wrap.Home;
        (string name, Vector2[] flooded, bool? shortWay)[] settings =
        [
            ("the short way round in the water", new[] { wrap.ShortMid }, true),
            ("the long way round in the water", new[] { wrap.LongMid }, false),
            ("both ways round in the water", new[] { wrap.ShortMid, wrap.LongMid }, null),
        ];
        // shortWay names the way being flooded. It is null in the both-ways case, where only the
        // town-ground check applies.
        foreach (var (name, flooded, shortWay) in settings)
        {
            var pond = new PondLand();
            // Each setting builds a fresh pond, so water from earlier settings is not carried
            // over.
            foreach (var centre in flooded) pond.Flood(centre, PondRadius);
            // A way reads wet when WetRun gives at least 24 along it. These checks first confirm
            // that the fixture flooded exactly the intended arcs before the road is judged.
            var wetShort = WetRun(pond, wrap.ShortWay) >= 24;
            var wetLong = WetRun(pond, wrap.LongWay) >= 24;
            // Contains compares exact Vector2 values against the flooded array, so it reads which
            // mid-points this setting used.
            bool expectShort = flooded.Contains(wrap.ShortMid), expectLong = flooded.Contains(wrap.LongMid);
            if (wetShort != expectShort || wetLong != expectLong)
            {
                faults.Add($"{name}: the fixture flooded the wrong arcs - the short way reads {(wetShort ? "wet" : "dry")} and the long way {(wetLong ? "wet" : "dry")}");
                continue;
            }
            // The road source gets the dry-placed sites but the flooded land.
            var mesh = new RoadSource(dryWorld, pond, WrapSeed);
            var ramp = mesh.RampLineFor(wrap.Home, wrap.Partner);
            if (ramp == null)
            {
                faults.Add($"{name}: no ramp was drawn at all, so nothing was tested");
                continue;
            }
            // The distance from each mid-point to the ramp shows which way round it went; passing
            // close to a mid-point means the ramp used that way.
            var passShortWay = DistanceToPolyline(wrap.ShortMid, ramp);
            var passLongWay = DistanceToPolyline(wrap.LongMid, ramp);
            int offRim = 0, onTown = 0;
            // threshold is where the gate's bearing meets the bubble. Ramp points within 16 of the
            // chord from there to the gate belong to the run in and are left out of both counts.
            var threshold = wrap.Centre + Vector2.Normalize(wrap.Gate - wrap.Centre) * wrap.Bubble;
            foreach (var point in WalkLine(ramp))
            {
                if (DistanceToChord(point, threshold, wrap.Gate) <= 16f) continue;
                var outward = point - wrap.Centre;
                var drift = MathF.Abs(outward.Length() - wrap.Bubble);
                // A point more than 8 voxels inside or outside the bubble radius counts as off the
                // rim.
                if (drift > 8f) offRim++;
                var local = outward.Length();
                // A point nearer the centre than the village's rim in that direction, plus
                // PondRadius, counts as on the town's ground.
                if (local < VillageGroundFeature.RimToward(in home, outward.X, outward.Y) + PondRadius) onTown++;
            }
            Console.WriteLine($"    {name}: the ramp runs {Length(ramp):0} voxels, passing {passShortWay:0} from the short way round and {passLongWay:0} from the long way, {offRim} voxel(s) off the rim and {onTown} on the town's own ground");
            if (shortWay is { } short_)
            {
                // When the short way is flooded the ramp should pass the long mid-point, and the
                // reverse. chosen is the distance to the dry way and other the distance to the wet
                // one. The setting fails when the dry way is more than PondRadius + 2 away or the
                // wet way is no further than it.
                var chosen = short_ ? passLongWay : passShortWay;
                var other = short_ ? passShortWay : passLongWay;
                if (chosen > PondRadius + 2 || other <= chosen)
                    faults.Add($"{name}: the ramp took the {(short_ ? "short" : "long")} way round - {passShortWay:0} from the short way, {passLongWay:0} from the long");
                else if (offRim >= 24)
                    faults.Add($"{name}: the ramp took the {(short_ ? "long" : "short")} way round but left the rim for {offRim} voxels instead of following it");
            }
            // Checked in all three settings: 24 or more points on town ground is a fault.
            if (onTown >= 24) faults.Add($"{name}: the ramp runs {onTown} voxels across the village, off its run in to the gate");
        }
        return faults;
    }

    /// <summary>
    /// The portal's own turn: the fixture's village's straight-on portal is flooded and
    /// nothing else is, so the road must leave from an arc off it, on the bubble.
    /// </summary>
    static List<string> PortalTurnFaults()
    {
        var faults = new List<string>();
        var dry = new PondLand();
        var dryWorld = new SettlementSites(WrapSeed, dry);
        if (FindWrap(dryWorld) is not { } wrap)
        {
            faults.Add("no village on the fixture's land has a partner to leave toward: no portal was tested");
            return faults;
        }
        var pondOnly = new PondLand();
        // Only the straight-on portal is flooded; the rest of the bubble stays dry, so a turn
        // either way is open.
        pondOnly.Flood(wrap.Portal, PondRadius);
        // Guards the fixture: if the pond does not wet the portal, the road has no reason to move.
        if (!pondOnly.Wet(wrap.Portal))
        {
            faults.Add("the fixture's pond does not cover the straight-on portal: nothing would make it turn");
            return faults;
        }
        var mesh = new RoadSource(dryWorld, pondOnly, WrapSeed);
        var moved = mesh.RampLineFor(wrap.Home, wrap.Partner);
        if (moved == null)
        {
            faults.Add("no ramp was drawn from the flooded portal, so where its portal went cannot be read");
            return faults;
        }
        // The ramp's first point is read as the portal the road actually leaves from.
        var movedPortal = moved[0];
        var drift = Vector2.Distance(movedPortal, wrap.Portal);
        var offBubble = MathF.Abs(Vector2.Distance(movedPortal, wrap.Centre) - wrap.Bubble);
        // turned is the angle in degrees between the moved and the original portal, as seen from
        // the centre. The dot product is clamped to [-1, 1] so that rounding cannot drive Acos to
        // NaN.
        var turned = MathF.Acos(Math.Clamp(Vector2.Dot(
            Vector2.Normalize(movedPortal - wrap.Centre),
            Vector2.Normalize(wrap.Portal - wrap.Centre)), -1f, 1f)) * 180f / MathF.PI;
        Console.WriteLine($"    the fixture's village at ({wrap.Home.X},{wrap.Home.Z}) with its straight-on portal at ({wrap.Portal.X:0},{wrap.Portal.Y:0}) under water: " +
            $"its road leaves from ({movedPortal.X:0},{movedPortal.Y:0}), {drift:0} voxels round and {turned:0} degrees off the straight line, {offBubble:0.#} off the bubble, on {(pondOnly.Wet(movedPortal) ? "WATER" : "dry land")}");
        // A pass needs the moved portal dry, turned at least 1 and at most 90 degrees, and within
        // 4 voxels of the bubble radius.
        if (pondOnly.Wet(movedPortal))
            faults.Add($"the road still leaves the village in the water at ({movedPortal.X:0},{movedPortal.Y:0}), with dry bubble either side to turn to");
        if (turned < 1f)
            faults.Add($"the portal did not turn off the straight line at all");
        if (turned > 90f)
            faults.Add($"the portal turned {turned:0} degrees, past the quarter turn it is allowed");
        if (offBubble > 4f)
            faults.Add($"the portal left the bubble by {offBubble:0.#} voxels instead of turning round it");
        return faults;
    }

    // The mountain's version of the portal-turn check: one village's straight-on portal is
    // raised and nothing else is, so the ramp's portal is the only thing that could leave it
    // against the mountain, and must turn an arc off it - on the bubble, toward the gate.
    static List<string> PortalMountainFaults()
    {
        var faults = new List<string>();
        var dry = new PondLand();
        var dryWorld = new SettlementSites(WrapSeed, dry);
        if (FindWrap(dryWorld) is not { } wrap)
        {
            faults.Add("no village on the fixture's land has a partner to leave toward: no portal was tested");
            return faults;
        }
        // GateAngle gives the degrees between a point and the gate, as seen from the centre. A
        // smaller value after the move means the portal turned toward the gate.
        float GateAngle(Vector2 point) => MathF.Acos(Math.Clamp(Vector2.Dot(
            Vector2.Normalize(point - wrap.Centre),
            Vector2.Normalize(wrap.Gate - wrap.Centre)), -1f, 1f)) * 180f / MathF.PI;
        var ridge = new MountainLand();
        // The ridge is raised over the portal with the same radius the pond checks flood with.
        ridge.Raise(wrap.Portal, PondRadius);
        if (!ridge.High(wrap.Portal))
        {
            faults.Add("the fixture's ridge does not cover the straight-on portal: nothing would make it turn");
            return faults;
        }
        // As in the pond check, the sites come from dry land and only the road source sees the
        // ridge.
        var mesh = new RoadSource(dryWorld, ridge, WrapSeed);
        var moved = mesh.RampLineFor(wrap.Home, wrap.Partner);
        if (moved == null)
        {
            faults.Add("no ramp was drawn from the raised portal, so where its portal went cannot be read");
            return faults;
        }
        var movedPortal = moved[0];
        var drift = Vector2.Distance(movedPortal, wrap.Portal);
        var offBubble = MathF.Abs(Vector2.Distance(movedPortal, wrap.Centre) - wrap.Bubble);
        var turned = MathF.Acos(Math.Clamp(Vector2.Dot(
            Vector2.Normalize(movedPortal - wrap.Centre),
            Vector2.Normalize(wrap.Portal - wrap.Centre)), -1f, 1f)) * 180f / MathF.PI;
        // towardGate compares the gate angles before and after the move. It only becomes a fault
        // below when the portal actually turned by at least a degree.
        var towardGate = GateAngle(movedPortal) < GateAngle(wrap.Portal);
        Console.WriteLine($"    the fixture's village at ({wrap.Home.X},{wrap.Home.Z}) with its straight-on portal at ({wrap.Portal.X:0},{wrap.Portal.Y:0}) on the mountain: " +
            $"its road leaves from ({movedPortal.X:0},{movedPortal.Y:0}), {drift:0} voxels round and {turned:0} degrees off the straight line {(towardGate ? "toward" : "AWAY FROM")} the gate, {offBubble:0.#} off the bubble, on {(ridge.High(movedPortal) ? "THE MOUNTAIN" : "clear ground")}; its ramp {Length(moved):0} long");
        if (ridge.High(movedPortal))
            faults.Add($"the road still leaves the village on the mountain at ({movedPortal.X:0},{movedPortal.Y:0}), with clear bubble either side to turn to");
        if (turned < 1f)
            faults.Add("the portal did not turn off the straight line at all");
        if (turned > 90f)
            faults.Add($"the portal turned {turned:0} degrees, past the quarter turn it is allowed");
        if (offBubble > 4f)
            faults.Add($"the portal left the bubble by {offBubble:0.#} voxels instead of turning round it");
        if (turned >= 1f && !towardGate)
            faults.Add($"the portal turned away from the gate, leaving a ramp {Length(moved):0} long round the town, where turning toward the gate left the short way round clear");
        return faults;
    }

    /// <summary>
    /// A range raised round the gate also covers the straight-on portal of a partner nearly
    /// dead ahead: the portal must stay where it is rather than turn off onto a ramp that has
    /// the whole range to cross back to the gate.
    /// </summary>
    static List<string> PortalHeldFaults()
    {
        var faults = new List<string>();
        // Sites are placed on a PondLand with nothing flooded, so the range raised later cannot
        // move them.
        var anchorWorld = new SettlementSites(WrapSeed, new PondLand());
        // An angle of 0 asks for a partner nearly dead ahead of the gate, so the straight-on
        // portal lies close to the gate's bearing.
        if (FindPartnerAt(anchorWorld, 0) is not { } pair)
        {
            faults.Add("no village on the fixture's land has a partner nearly dead ahead of its gate: nothing was tested");
            return faults;
        }
        var (home, partner, centre, bubble, gate) = pair;
        var gateDir = Vector2.Normalize(gate - centre);
        var portalMaker = Vector2.Normalize(new Vector2(partner.X, partner.Z) - centre);
        // The straight-on portal is where the line to the partner crosses the bubble.
        var portal = centre + portalMaker * bubble;

        var land = new MountainLand();
        // The range is an arc raised round the centre along the gate's direction, sized by the
        // HeldRange constants.
        land.RaiseArc(centre, HeldRangeAt, gateDir, HeldRangeHalfDegrees, HeldRangeRadius);
        // The nearest bearing either side of the portal whose rim is clear of the range.
        float? entry = null;
        // Steps out 5 degrees at a time up to 90, trying +a before -a at each step. The break
        // leaves the inner loop and the entry test ends the outer one, so entry holds the first
        // clear bearing found.
        for (float a = 5; a <= 90 && entry is null; a += 5)
            foreach (var sign in new float[] { a, -a })
            {
                var here = Rotated(portalMaker, sign);
                if (land.ClearAt(centre + here * bubble, here)) { entry = sign; break; }
            }
        // The case needs the portal itself blocked and some clear bearing within a quarter turn;
        // otherwise the fixture reports that nothing was tested.
        if (land.ClearAt(portal, portalMaker) || entry is not { } off)
        {
            faults.Add("the fixture's range " + (land.ClearAt(portal, portalMaker)
                ? "does not cover the straight-on portal" : "leaves no clear bearing within a quarter turn") + ": nothing was tested");
            return faults;
        }

        var mesh = new RoadSource(anchorWorld, land, WrapSeed);
        var moved = mesh.RampLineFor(home, partner);
        if (moved == null)
        {
            faults.Add("no ramp was drawn from the portal on the range, so where its portal went cannot be read");
            return faults;
        }
        var movedPortal = moved[0];
        var turned = MathF.Acos(Math.Clamp(Vector2.Dot(
            Vector2.Normalize(movedPortal - centre),
            portalMaker), -1f, 1f)) * 180f / MathF.PI;
        // high counts ramp points over raised land. It is only printed, never judged.
        int high = 0;
        foreach (var point in WalkLine(moved))
            if (land.High(point)) high++;
        Console.WriteLine($"    the fixture's village at ({home.X},{home.Z}), its gate at ({gate.X:0},{gate.Y:0}) and its straight-on portal at ({portal.X:0},{portal.Y:0}) {Vector2.Distance(portal, centre + gateDir * bubble):0} voxels round the rim from it, both behind a range; the nearest clear bearing {off:0} degrees round: " +
            $"its road leaves from ({movedPortal.X:0},{movedPortal.Y:0}), {turned:0} degrees off the straight line, its ramp {Length(moved):0} long with {high} column(s) over the mountain line");
        // Any turn of a degree or more fails here: the portal must hold.
        if (turned >= 1f)
            faults.Add($"the portal turned {turned:0} degrees off the range - moving the climb onto a ramp that has the whole range to cross back to the gate, not taking it off the road");
        return faults;
    }

    /// <summary>
    /// Finds the village and partner whose bearing from the village lies nearest
    /// `degreesFromGate` off its gate's, within 20 degrees, among the villages within
    /// `cellRadius` cells.
    /// </summary>
    static (SettlementSite Home, SettlementSite Partner, Vector2 Centre, float Bubble, Vector2 Gate)? FindPartnerAt(
        SettlementSites sites, float degreesFromGate, int cellRadius = 4)
    {
        (SettlementSite Home, SettlementSite Partner, Vector2 Centre, float Bubble, Vector2 Gate)? best = null;
        // Starting at 20 means only partners strictly within 20 degrees of the wanted angle are
        // accepted. Strict less-than keeps the first of equal matches in scan order.
        float bestOff = 20f;
        var neighbour = new List<SettlementSite>();
        for (int cz = -cellRadius; cz <= cellRadius; cz++)
        for (int cx = -cellRadius; cx <= cellRadius; cx++)
        {
            var home = sites.In(cx, cz);
            if (home is null) continue;
            var h = home.Value;
            var centre = new Vector2(h.X, h.Z);
            var bubble = RoadSource.TrunkClearance(in h);
            // Uses the same fixed gate offset as FindWrap, so gateDir is (0, -1).
            var gate = centre + new Vector2(0, -132);
            var gateDir = Vector2.Normalize(gate - centre);
            sites.NeighboursOf(h, neighbour);
            foreach (var partner in neighbour)
            {
                var outward = new Vector2(partner.X, partner.Z) - centre;
                // Same rule as FindWrap: partners too close to leave a gap between the bubbles are
                // skipped.
                if (outward.Length() <= bubble + RoadSource.TrunkClearance(in partner) + 64f) continue;
                // off is how far the angle between the partner's direction and the gate's, in
                // degrees, lies from degreesFromGate. A partner 12 degrees off the gate with
                // degreesFromGate 0 gives off = 12.
                var off = MathF.Abs(MathF.Acos(Math.Clamp(Vector2.Dot(
                    Vector2.Normalize(outward), gateDir), -1f, 1f)) * 180f / MathF.PI - degreesFromGate);
                if (off < bestOff) { bestOff = off; best = (h, partner, centre, bubble, gate); }
            }
        }
        return best;
    }

    // A ramp built into a gate has to end at the village's ground there, not at the land
    // beside it, or a body walking in stops on a step in front of the gate. The fixture's
    // land dips just inside the rim toward the gate, so the village's ground at the gate
    // stands over the land it is built on.
    static List<string> RampMeetsGateFaults()
    {
        var faults = new List<string>();
        // A village squarely ahead of its gate, so its road leaves from the gate
        // itself rather than turning off it - the face case.
        var levelWorld = new SettlementSites(WrapSeed, StepLand.Level(GateHigh));
        if (FindPartnerAt(levelWorld, 0) is not { } pair)
        {
            faults.Add("no village on the fixture's land has a partner nearly dead ahead of its gate: nothing was tested");
            return faults;
        }
        var (home, partner, centre, bubble, gate) = pair;
        var gateDir = Vector2.Normalize(gate - centre);
        var stepLand = new StepLand(GateHigh, centre, gateDir, Vector2.Distance(gate, centre) - GateDipInside, GateDip);
        // IsCanonicalPair decides which site goes first, so WholeRoadsFor gets the pair in that
        // order whichever way FindPartnerAt returned it.
        var homeSite = RoadSource.IsCanonicalPair(home, partner) ? home : partner;
        var otherSite = RoadSource.IsCanonicalPair(home, partner) ? partner : home;
        var mesh = new RoadSource(levelWorld, stepLand, WrapSeed);
        // Of the roads between the pair, the ramp whose last point lies nearest the gate is taken.
        // It must end within 4 voxels of the gate to count as built into it.
        var ramp = mesh.WholeRoadsFor(homeSite, otherSite).Where(r => r.IsRamp)
            .MinBy(r => Vector2.Distance(r.Points[^1], gate));
        if (ramp is null || Vector2.Distance(ramp.Points[^1], gate) > 4f)
        {
            faults.Add("no ramp was built into the fixture village's gate: nothing was tested");
            return faults;
        }
        var end = ramp.Points[^1];
        // The end point is cast to int column coordinates before both heights are read.
        int ex = (int)end.X, ez = (int)end.Y;
        int gateGround = VillageGroundFeature.HeightAt(stepLand, in home, ex, ez);
        int gateNatural = stepLand.NaturalHeight(ex, ez);
        float rampEnd = ramp.Heights[^1];
        Console.WriteLine($"    the fixture's village at ({home.X},{home.Z}) stands at {home.GroundY}; at its gate ({end.X:0},{end.Y:0}) its ground is {gateGround} " +
            $"over land at {gateNatural}; the ramp in, {Length(ramp.Points):0} long, ends at {rampEnd:0.00}");
        // The village's ground must stand at least 2 above the natural land at the gate; otherwise
        // the fixture has not made the two heights differ.
        if (gateGround - gateNatural < 2)
        {
            faults.Add($"the village's ground at the gate ({gateGround}) does not stand over the land there ({gateNatural}): nothing was tested");
            return faults;
        }
        // The ramp's last height must be within 0.5 of the village's ground, not of the land
        // beside it.
        if (MathF.Abs(rampEnd - gateGround) > 0.5f)
            faults.Add($"the ramp ends at {rampEnd:0.00}, {gateGround - rampEnd:0.0} under the village's ground at its gate ({gateGround}) - a step a body walking in stops at");
        return faults;
    }

    /// <summary>
    /// Builds a village layout with one gate at (0, -132), the offset both finders assume, and 96
    /// cliff cells at radius GateRimReach. The cells step round by 2*pi/JoinMountainClear and are
    /// rounded to whole cells with MathF.Round. Chance is set to 100.
    /// </summary>
    static SettlementLayout GateInsideRimVillage()
    {
        var layout = new SettlementLayout
        {
            Id = "selftest_gate_inside_rim",
            Name = "Self-test Gate Inside Rim",
            Kind = "village",
            Chance = 100,
            Gates = [new SettlementLayoutCell { X = 0, Z = -132 }],
        };
        for (int i = 0; i < 96; i++)
        {
            // Cell i sits at angle i times the step, so the cells cover 96 steps of that size
            // round the centre.
            float angle = i * (2 * MathF.PI) / JoinMountainClear;
            layout.Cliffs.Add(new SettlementLayoutCell
            {
                X = (int)MathF.Round(MathF.Cos(angle) * GateRimReach),
                Z = (int)MathF.Round(MathF.Sin(angle) * GateRimReach),
            });
        }
        return layout;
    }
}
