using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Entities;

/// <summary>Balloon fast travel: settlements you come near become known stops, and those in range
/// get a scenery balloon with a pilot beside it. Homestead lands get theirs from their stations.</summary>
public sealed class TravelKeeper
{
    /// <summary>What a ride costs, in coins.</summary>
    public const int Fare = 10;

    public event Action<string>? Announce;

    /// <summary>
    /// Returns true only when the fare was taken. On false nothing is spent and the reason is
    /// announced.
    /// </summary>
    public bool Pay(Player player)
    {
        // Checked before spending, so no coins leave during a fight.
        if (player.FightHolds)
        {
            Announce?.Invoke("NOT NOW - THE FIGHT IS ON");
            return false;
        }
        // TrySpend is expected to take nothing when the player has too few coins.
        if (player.TrySpend(Fare)) return true;
        Announce?.Invoke($"THE BALLOONIST WANTS {Fare} COINS");
        return false;
    }
    /// <summary>
    /// Towns only, keyed by site spot. Homestead stops are never stored here; LandStops builds them
    /// fresh from Stations() on each read.
    /// </summary>
    private readonly Dictionary<(int X, int Z), SavedTravelPoint> _known = new();
    private static readonly float ArrivalRange = WorldScale.ToVoxels(120f);
    /// <summary>
    /// Stations are built only as far out as villagers spawn, so a pilot appears together with the
    /// other villagers.
    /// </summary>
    private static readonly float StationRange = VillagerSpawner.Range;
    private readonly Dictionary<(int X, int Z), Vector3> _stations = new();
    /// <summary>
    /// Sites whose scenery balloon has been placed. It stops a second balloon from being placed on
    /// each Update.
    /// </summary>
    private readonly HashSet<(int X, int Z)> _moored = new();
    /// <summary>
    /// Reused by Update and Landing to avoid allocating. Both clear it first, so neither may run
    /// while the other is iterating it.
    /// </summary>
    private readonly List<SettlementSite> _scratch = new();
    private Belnozo.World.TerrainGenerator _generator;
    private Belnozo.Items.NpcTypeDatabase _types;

    /// <summary>How far along X the pilot stands from the station.</summary>
    public const int PilotOffset = 3;

    /// <summary>How far the station stands to the side of where the first approach meets the
    /// settlement's edge.</summary>
    internal const int StationOffset = 14;

    /// <summary>
    /// Compared without regard to case in IsPilot.
    /// </summary>
    public const string PilotType = "balloonist";

    /// <summary>The homestead stations as the game knows them. When unset,
    /// <see cref="StationsOfTheGame"/> is asked instead.</summary>
    public Func<IReadOnlyList<HomesteadStation>>? Homesteads { get; set; }

    /// <summary>Every land's stations for a generator, used when <see cref="Homesteads"/> is unset.</summary>
    public static Func<Belnozo.World.TerrainGenerator, IReadOnlyList<HomesteadStation>>? StationsOfTheGame { get; set; }

    /// <summary>The lands actually being looked at: <see cref="Homesteads"/>, else
    /// <see cref="StationsOfTheGame"/>, else none.</summary>
    private IReadOnlyList<HomesteadStation> Stations() =>
        Homesteads?.Invoke() ?? StationsOfTheGame?.Invoke(_generator) ?? System.Array.Empty<HomesteadStation>();

    public TravelKeeper(Belnozo.World.TerrainGenerator generator, Belnozo.Items.NpcTypeDatabase types)
    { _generator = generator; _types = types; }

    /// <summary>Every destination you know, for the travel screen to pick from.</summary>
    public IEnumerable<SavedTravelPoint> Known => _known.Values.Concat(LandStops());

    /// <summary>The towns you know, without your own lands' stops.</summary>
    public IEnumerable<SavedTravelPoint> KnownTowns => _known.Values;

    /// <summary>Your own lands' stations, as stops on the travel board.</summary>
    public IEnumerable<SavedTravelPoint> LandStops()
    {
        foreach (var station in Stations())
            if (station.Mine)
                yield return new SavedTravelPoint
                {
                    X = station.X, Z = station.Z, Name = station.StopName,
                    Kind = TravelStopKind.Homestead, Homestead = station.Id
                };
    }
    /// <summary>
    /// Lands are searched on each call. Each call runs Stations() again.
    /// </summary>
    public bool Knows(int x, int z) => _known.ContainsKey((x, z)) || LandStops().Any(p => p.X == x && p.Z == z);

    /// <summary>Called as the player moves: settlements within ArrivalRange become known stops, and
    /// those within StationRange get a balloon and a pilot. Then the homestead stations are kept in
    /// step.</summary>
    public void Update(Vector3 position, VehicleKeeper vehicles, List<Villager> villagers)
    {
        // Cast truncates toward zero. It only picks the planner cell to search from, so the
        // fractional part does not matter.
        var px = (int)position.X;
        var pz = (int)position.Z;
        _scratch.Clear();
        // Searches the cells within 2 of the player's cell. A site farther out is neither
        // discovered nor given a station until the player comes nearer.
        _generator.Settlements.Collect(FeaturePlanner.CellOf(px), FeaturePlanner.CellOf(pz), 2, _scratch);
        foreach (var site in _scratch)
        {
            float dx = site.X - position.X, dz = site.Z - position.Z;
            float distance = MathF.Sqrt(dx * dx + dz * dz);
            // Two separate checks: a site in both ranges is both discovered and given a station on
            // the same call.
            if (distance <= ArrivalRange) Discover(site);
            if (distance <= StationRange) BuildStation(site, vehicles, villagers);
        }

        // Runs after the settlements so homestead pilots are added to the same villager list in
        // the same step.
        UpdateHomesteads(position, vehicles, villagers);
    }

    /// <summary>Takes down homestead balloons whose station has moved, turned or gone, and builds the
    /// stations within range.</summary>
    private void UpdateHomesteads(Vector3 position, VehicleKeeper vehicles, List<Villager> villagers)
    {
        var lands = Stations();
        // Nothing to add and nothing to take down, so the pass is skipped.
        if (lands.Count == 0 && _landMoored.Count == 0) return;

        // A balloon whose station is no longer where it was placed is taken down with its pilots.
        foreach (var id in _landMoored.Keys.ToList())
        {
            // The keys are copied with ToList because ForgetHomesteadStation removes from
            // _landMoored while this loop runs.
            var mark = _landMoored[id];
            bool here = false;
            foreach (var station in lands)
                if (station.Id == id)
                {
                    // A move or a turn counts as gone. The balloon is rebuilt below at the new
                    // spot or facing.
                    here = station.X == mark.X && station.Z == mark.Z && station.Rotation == mark.Rotation;
                    break;
                }
            // A station missing from lands also leaves here false, so its balloon and pilots are
            // removed.
            if (!here) ForgetHomesteadStation(id, vehicles, villagers);
        }

        foreach (var station in lands)
        {
            // The +0.5 measures from the centre of the station's voxel.
            float dx = station.X + 0.5f - position.X, dz = station.Z + 0.5f - position.Z;
            // Compares squared distances to avoid a square root.
            if (dx * dx + dz * dz > StationRange * StationRange) continue;
            BuildHomesteadStation(station, vehicles, villagers);
        }
    }

    /// <summary>Whether the feature plan covers (x, z) yet.</summary>
    private bool Planned(int x, int z)
    {
        bool planned = _generator.Features.TryCollect(new RectI(x, z, x, z), _probe);
        _probe.Clear();
        return planned;
    }

    private void BuildHomesteadStation(HomesteadStation station, VehicleKeeper vehicles, List<Villager> villagers)
    {
        bool hasPilot = false;
        foreach (var v in villagers)
            if (IsPilot(v) && HomesteadPilots.TryGetValue(v, out var id) && id == station.Id)
            { hasPilot = true; break; }

        _landMoored.TryGetValue(station.Id, out var mark);
        // Both the balloon and the pilot exist, so there is nothing to build.
        if (mark != null && hasPilot) return;

        // Nothing is placed where the plan has not reached yet.
        int pilotX = station.X + PilotOffset, pilotZ = station.Z;
        // Both the station cell and the pilot cell must be planned. Otherwise the heights read
        // here could change once the features arrive.
        if (!Planned(station.X, station.Z) || !Planned(pilotX, pilotZ)) return;

        if (mark == null)
        {
            var feet = new Vector3(station.X + 0.5f, _generator.GetHeight(station.X, station.Z) + 1f, station.Z + 0.5f);
            // Rotation counts quarter turns, so 1 gives π/2 radians.
            var balloon = vehicles.Place(VehicleKind.Balloon, feet, station.Rotation * (MathF.PI / 2f), true);
            if (balloon != null) HomesteadBalloons.AddOrUpdate(balloon, station.Id);
            // Recorded even when Place returned null, so a failed placement is not retried until
            // the station moves or is forgotten.
            _landMoored[station.Id] = new Moored(station.X, station.Z, station.Rotation, balloon);
        }
        // The balloon already stood but its pilot was missing. Only the pilot is rebuilt.
        if (hasPilot) return;

        var pilotSpot = new Vector3(pilotX + 0.5f, _generator.GetHeight(pilotX, pilotZ) + 1f, pilotZ + 0.5f);
        var pilot = new Villager(_types.Find(PilotType), PilotType,
            $"{station.Name} Balloonist", station.Name,
            new System.ValueTuple<int, int>(station.X, station.Z),
            pilotSpot, MathF.PI, PilotType, Gender.Male);
        // The pilot is tagged before it is added, so IsHomesteadPilot already holds for it once it
        // is in the list.
        HomesteadPilots.AddOrUpdate(pilot, station.Id);
        villagers.Add(pilot);
    }

    // Homestead pilots and balloons, tagged with their station's Id. Held by reference and weakly,
    // so one that is removed drops out on its own.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Villager, string> HomesteadPilots = new();
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Vehicle, string> HomesteadBalloons = new();

    /// <summary>Takes down a homestead station's balloon and its pilots.</summary>
    public void ForgetHomesteadStation(string id, VehicleKeeper vehicles, List<Villager> villagers)
    {
        // The pilots are removed even when no balloon was recorded.
        if (_landMoored.Remove(id, out var mark) && mark?.Balloon != null)
            vehicles.Remove(mark.Balloon);
        // Matches by tag, so village pilots and other lands' pilots stay.
        villagers.RemoveAll(v => IsPilot(v) && HomesteadPilots.TryGetValue(v, out var owner) && owner == id);
    }

    /// <summary>Is this one of a homestead's pilots, as opposed to a village's own?</summary>
    public static bool IsHomesteadPilot(Villager villager) => IsPilot(villager) && HomesteadPilots.TryGetValue(villager, out _);

    /// <summary>
    /// Any balloonist not tagged by a homestead counts as a village pilot.
    /// </summary>
    public static bool IsVillagePilot(Villager villager) => IsPilot(villager) && !IsHomesteadPilot(villager);

    /// <summary>The nearest village pilot by <paramref name="distance"/>, or null if there is none.</summary>
    public static Villager? NearestVillagePilot(IEnumerable<Villager> villagers, Func<Villager, float> distance)
        => villagers.Where(IsVillagePilot).MinBy(distance);

    public static bool IsHomesteadBalloon(Vehicle vehicle) => HomesteadBalloons.TryGetValue(vehicle, out _);

    private void Discover(SettlementSite site)
    {
        // Each site is announced only once, the first time it is found.
        if (_known.ContainsKey((site.X, site.Z))) return;
        _known[(site.X, site.Z)] = new SavedTravelPoint { X = site.X, Z = site.Z, Name = site.Name };
        Announce?.Invoke($"{site.Name.ToUpperInvariant()} - FAST TRAVEL UNLOCKED");
    }

    /// <summary>Where <paramref name="site"/>'s balloon stands: the station its layout marks, or else
    /// <see cref="StationOffset"/> voxels to the side of where the first approach meets the site's
    /// edge.</summary>
    public static Vector3 StationAt(Belnozo.World.TerrainGenerator generator, SettlementSite site)
    {
        // A station marked in the layout wins over the approach rule below.
        if (SettlementLayouts.LayoutOf(generator.Settlements.Handed(site))?.BalloonStation is { } marked)
        {
            int mx = site.X + marked.X, mz = site.Z + marked.Z;
            // Once an applied edit has moved the station, the balloon sits on the current surface.
            // Otherwise it sits on the untouched natural ground.
            int height = MovedByMayor(generator.Settlements.Handed(site), marked)
                ? generator.GetHeight(mx, mz)
                : generator.VillageGround.NaturalHeight(mx, mz);   // what the balloon RESTS on
            return new Vector3(mx + 0.5f, height + 1f, mz + 0.5f);
        }
        var (ax, az) = SettlementSource.FirstApproach(generator.Settlements, site);
        // Worked example: approach (1, 0), site (0, 0), radius 20. The edge is (20, 0). Stepping
        // 14 to the side, along (-az, ax) = (0, 1), gives (20, 14).
        float edgeX = site.X + ax * site.Radius, edgeZ = site.Z + az * site.Radius;
        int x = (int)(edgeX + -az * StationOffset), z = (int)(edgeZ + ax * StationOffset);
        // The balloon rests on the natural ground.
        return new Vector3(x + 0.5f, generator.VillageGround.NaturalHeight(x, z) + 1f, z + 0.5f);
    }

    /// <summary>Whether the site's edit has moved its balloon station onto the marked cell and that
    /// edit has been applied.</summary>
    private static bool MovedByMayor(SettlementSite site, SettlementLayoutCell marked)
    {
        if (site.Edit?.Balloon is not { } moved || moved.X != marked.X || moved.Z != marked.Z)
            return false;
        return SettlementLayouts.EditStateOf(site) == VillageEditState.Applied;
    }

    /// <summary>Where the balloonist stands: <see cref="PilotOffset"/> voxels along X from the
    /// station, on the same ground the station uses.</summary>
    public static Vector3 PilotStandAt(Belnozo.World.TerrainGenerator generator, SettlementSite site)
    {
        var station = StationAt(generator, site);
        // The station is 0.5 past the voxel. The int cast drops that 0.5, so the pilot's voxel is
        // station voxel + 3.
        int x = (int)(station.X + PilotOffset), z = (int)station.Z;
        var village = generator.Settlements.Handed(site);
        bool moved = SettlementLayouts.LayoutOf(village)?.BalloonStation is { } marked
            && MovedByMayor(village, marked);
        return new Vector3(x + 0.5f, (moved ? generator.GetHeight(x, z) : generator.VillageGround.NaturalHeight(x, z)) + 1f, z + 0.5f);
    }

    /// <summary>Takes down a settlement's station: the scenery balloon standing at it and its
    /// pilot.</summary>
    public void ForgetStation(int siteX, int siteZ, VehicleKeeper vehicles, List<Villager> villagers)
    {
        // Balloons within 3 on both X and Z of the recorded spot are removed. ToList is needed
        // because Remove changes vehicles.All.
        if (_stations.Remove((siteX, siteZ), out var was))
            foreach (var vehicle in vehicles.All
                .Where(v => v.Scenery && v.Kind == VehicleKind.Balloon
                    && MathF.Abs(v.Position.X - was.X) < 3f && MathF.Abs(v.Position.Z - was.Z) < 3f)
                .ToList())
                vehicles.Remove(vehicle);
        // Cleared even when no spot was recorded, so the next BuildStation places a balloon again.
        _moored.Remove((siteX, siteZ));
        // Pilots are matched by site, so a homestead pilot at another spot stays.
        villagers.RemoveAll(v => IsPilot(v) && v.Site == (siteX, siteZ));
    }

    private void BuildStation(SettlementSite site, VehicleKeeper vehicles, List<Villager> villagers)
    {
        // The spot is worked out again on every call, so a layout edit moves the recorded spot.
        var spot = StationAt(_generator, site);
        _stations[(site.X, site.Z)] = spot;

        // Add returns false when the site is already moored, so only one balloon is placed per
        // site.
        if (_moored.Add((site.X, site.Z)))
            vehicles.Place(VehicleKind.Balloon, spot, 0f, true);

        // One pilot per site. Any balloonist already tied to this site stops a second from being
        // made.
        foreach (var v in villagers)
            if (IsPilot(v) && v.Site == (site.X, site.Z))
                return;

        var pilotType = _types.Find(PilotType);
        var pos = PilotStandAt(_generator, site);
        villagers.Add(new Villager(pilotType, PilotType, $"{site.Name} Balloonist",
            site.Name, (site.X, site.Z), pos, MathF.PI, PilotType, Gender.Male));
    }

    // A pilot is any villager of the balloonist type.
    public static bool IsPilot(Villager villager) => string.Equals(villager.TypeId, PilotType, StringComparison.OrdinalIgnoreCase);

    /// <summary>Where a ride to the stop at (x, z) sets you down: beside the pilot of the homestead
    /// station or of the settlement standing there.</summary>
    public Vector3? Landing(int x, int z)
    {
        // A homestead station on the spot wins over a settlement at the same spot.
        if (LandLanding(x, z) is { } home) return home;
        _scratch.Clear();
        // Radius 1 is enough here, since the site sits at (x, z) itself.
        _generator.Settlements.Collect(FeaturePlanner.CellOf(x), FeaturePlanner.CellOf(z), 1, _scratch);
        foreach (var site in _scratch)
            if (site.X == x && site.Z == z)
                return StationAt(_generator, site) + new Vector3(PilotOffset, 2f, 0f);
        return null;
    }

    /// <summary>The landing point of a homestead station at (x, z), if there is one.</summary>
    private Vector3? LandLanding(int x, int z)
    {
        foreach (var station in Stations())
            if (station.X == x && station.Z == z)
                return new Vector3(station.X + 0.5f + PilotOffset,
                    _generator.VillageGround.NaturalHeight(station.X, station.Z) + 1f + 2f,
                    station.Z + 0.5f);
        return null;
    }

    /// <summary>The station a spot names, if one stands there.</summary>
    public HomesteadStation? StationAtSpot(int x, int z)
    {
        foreach (var station in Stations())
            if (station.X == x && station.Z == z)
                return station;
        return null;
    }

    /// <summary>The homestead station nearest <paramref name="feet"/> within
    /// <paramref name="reach"/>, if any.</summary>
    public HomesteadStation? StationNear(Vector3 feet, float reach)
    {
        HomesteadStation? best = null;
        // Starts at reach squared, so a station farther than reach is never picked. With equal
        // distances the later station wins, because of "<=".
        float bestD = reach * reach;
        foreach (var station in Stations())
        {
            float dx = station.X + 0.5f - feet.X, dz = station.Z + 0.5f - feet.Z;
            float d = dx * dx + dz * dz;
            if (d <= bestD) { bestD = d; best = station; }
        }
        return best;
    }

    /// <summary>Every homestead's station.</summary>
    public IReadOnlyList<HomesteadStation> LandStations => Stations();

    /// <summary>Copies the known towns into a save.</summary>
    public void CaptureTo(List<SavedTravelPoint> into) => into.AddRange(_known.Values);

    public void RestoreFrom(IEnumerable<SavedTravelPoint> saved)
    {
        // Known towns are replaced, not merged.
        _known.Clear();
        foreach (var point in saved)
            if (point.Kind == TravelStopKind.Village)   // homestead stops come from the lands, not the save
                _known[(point.X, point.Z)] = point;
    }

    /// <summary>Sets one stop per (x, z, name) the server hands you; stops already known are
    /// kept.</summary>
    public void AdoptServerStops(IEnumerable<(int x, int z, string name)> stops)
    {
        // A stop given for a spot replaces any stop already known there.
        foreach (var (x, z, name) in stops)
            _known[(x, z)] = new SavedTravelPoint { X = x, Z = z, Name = name, Kind = TravelStopKind.Village };
    }

    /// <summary>World rebuilt - every balloon and pilot is gone with it; what's known persists.</summary>
    public void Clear() { _stations.Clear(); _moored.Clear(); _landMoored.Clear(); }

    /// <summary>Each homestead station's placed balloon, by station Id, with where it was placed.</summary>
    private readonly Dictionary<string, Moored> _landMoored = new();
    private readonly List<WorldFeature> _probe = new();

    private sealed record Moored(int X, int Z, int Rotation, Vehicle? Balloon);
}
