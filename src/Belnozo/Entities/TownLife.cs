using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
namespace Belnozo.Entities;

/// <summary>The town: its people. By day they go out to the town's gatherings and move
/// between them; at night they go to a free bed, or indoors through the hall's door, and
/// come back out in the morning. They walk routes found by search, through doors the desk
/// lets them through. Guards hold their posts and strike hostile creatures that come
/// near.</summary>
public sealed class TownLife
{
    /// <summary>How far from home someone will wander, in voxels.</summary>
    public const int Wander = 110;

    /// <summary>How many search nodes a route may cost in all, and how many are worked per
    /// update, so the cost is spread over several updates.</summary>
    public const int SearchBudget = 20000;
    public const int SearchSlice = 2500;

    /// <summary>Nothing further off than this will draw a guard off post.</summary>
    public static readonly float GuardNotice = WorldScale.ToVoxels(12f);

    /// <summary>How far a guard follows after someone before turning home.</summary>
    public static readonly float GuardLeash = WorldScale.ToVoxels(9f);

    /// <summary>A walk, and a guard's run.</summary>
    public static readonly float Stroll = WorldScale.ToVoxels(1.3f);
    public static readonly float GuardRun = WorldScale.ToVoxels(3.6f);

    /// <summary>Close enough to hit.</summary>
    public static readonly float GuardReach = WorldScale.ToVoxels(2.1f);

    /// <summary>Seconds between a guard's blows, how long one blow takes, and the share of
    /// the target's health it takes away.</summary>
    public const float GuardBlowEvery = 1.1f;
    public const float GuardBlowTakes = 0.45f;
    public const float GuardBlowShare = 0.2f;

    private readonly SettlementSite _site;
    private readonly NpcTypeBlueprint _type;
    private readonly ulong _seed;
    private readonly System.Random _random;
    private readonly StructureFeature _hall;
    private readonly List<(Bystanders.Plan Plan, bool Yet)> _plans;

    /// <summary>The guards, each at his post.</summary>
    private readonly List<Duty> _guards = new();

    /// <summary>Makes the guard for the post with the given number. Returns null where
    /// there is nobody to stand there.</summary>
    private readonly System.Func<int, Villager> _guardMaker;
    private readonly List<(StructureFeature Posts, bool Yet)> _guardedBuildings;

    /// <summary>Every structure in the place, kept for finding its door regions.</summary>
    private readonly IReadOnlyList<StructureFeature> _buildings;
    private readonly List<Gathering> _gatherings = new();
    private readonly List<Bed> _beds = new();
    private readonly List<Agent> _agents = new();
    private readonly List<Vector3> _ahead = new();
    private bool _bedsLooked, _hallGuardLooked;

    /// <summary>What walking to bed ends at when there is no bed: the spot just outside
    /// the hall's door, and the cell just inside it.</summary>
    private Vector3? _hallDoor, _hallInside;
    private float _hallFacing;

    /// <summary>The hall's stairwell, once a route to an upstairs bed has shown it: the
    /// route's points from the foot of the flight to the bed's floor.</summary>
    private List<Vector3> _stairsUp;
    private float _settleClock, _rescueClock;
    public IEnumerable<Villager> People => _agents.Select(a => a.Person);
    public Villager HallGuard => _guards.Count > 0 ? _guards[0].Person : null;
    public IEnumerable<Villager> Guards => _guards.Select(g => g.Person);
    public Vector3? PostOf(Villager guard) => _guards.FirstOrDefault(g => g.Person == guard)?.Post;

    /// <summary>What each guard is doing, for a log line: who, standing where, swinging at
    /// what, how many blows struck.</summary>
    public IEnumerable<GuardReport> Reports() => _guards.Select(d =>
        new GuardReport(d.Person, d.Post, d.Target, d.Person.SwingProgress, d.Blows));
    public readonly record struct GuardReport(Villager Guard, Vector3 Post, Mob Target, float Swing, int Blows);
    public IReadOnlyList<Gathering> Gatherings => _gatherings;
    public IReadOnlyList<Bed> Beds => _beds;

    /// <summary>How many searches were given up, by what was being walked to.</summary>
    public Dictionary<string, int> GaveUpFor { get; } = new();
    public int Arrivals { get; private set; }
    public int GivenUp { get; private set; }
    public int Snapped { get; private set; }
    public int FoundDownstairs { get; private set; }

    /// <summary>Waited at a door too long and walked away from it.</summary>
    public int DoorGaveUp { get; private set; }
    public int Unburied { get; private set; }
    public NpcDoorDesk Doors
    {
        get => _manners?.Desk;
        set => _manners = value == null ? null : new NpcDoorManners(value, DoorRegionAt);
    }
    public NpcDoorManners Manners => _manners;

    private NpcDoorManners _manners;
    private Dictionary<(int, int, int), DoorRegion> _regions;

    /// <summary>Which world _planWorld and _walkWorld were built over.</summary>
    private IVoxelSource _readFor;

    private DoorRegion DoorRegionAt(int x, int y, int z)
    {
        if (_regions == null)
        {
            // Every door's block to its door's region.
            _regions = new Dictionary<(int, int, int), DoorRegion>();
            foreach (var f in _buildings)
                if (f.Prefab is AuthoredPrefab p)
                    foreach (var d in p.Definition.Doors)
                    {
                        var r = StructureDoorRegions.ToRegion(f, d);
                        foreach (var (cx, cy, cz) in StructureDoorRegions.LocalCells(d))
                        {
                            var (wx, wz) = f.ToWorldCell(cx, cz);
                            _regions[(wx, f.GroundY + 1 + cy, wz)] = r;
                        }
                    }
        }
        return _regions.TryGetValue((x, y, z), out var found) ? found : null;
    }

    /// <summary>Gives back every door pass the town's people and guards hold, and has the
    /// desk's port forget them.</summary>
    public void Dismiss()
    {
        if (_manners == null) return;
        foreach (var p in _agents) _manners.Done(p.Pass);
        foreach (var g in _guards) _manners.Done(g.Pass);
        if (_manners.Desk.Port is { } port)
        {
            foreach (var p in _agents) port.Forget(p.Person);
            foreach (var g in _guards) port.Forget(g.Person);
        }
    }
    public (int, int) Site => (_site.X, _site.Z);

    /// <summary>The town's people and guards for a site and its buildings.</summary>
    public TownLife(SettlementSite site, IReadOnlyList<StructureFeature> buildings, NpcTypeBlueprint type,
        System.Func<int, Villager> guardMaker = null)
        : this(site, buildings, type, guardMaker, false)
    {
    }

    /// <summary>Only the guards, and no people.</summary>
    public static TownLife GuardsOnly(SettlementSite site, IReadOnlyList<StructureFeature> buildings,
        System.Func<int, Villager> guardMaker) => new(site, buildings, Bystanders.Shipped, guardMaker, true);

    private TownLife(SettlementSite site, IReadOnlyList<StructureFeature> buildings, NpcTypeBlueprint type,
        System.Func<int, Villager> guardMaker, bool guardsOnly)
    {
        _site = site; _type = type; _seed = Bystanders.SeedOf(site);
        // Seeded from the site, so a given site yields the same rolls on every run; the mask keeps
        // the seed non-negative when narrowed to int.
        _random = new System.Random((int)(_seed & 0x7FFFFFFF));
        _hall = Bystanders.HallOf(buildings);
        _plans = guardsOnly ? new() : Bystanders.PlansFor(site, buildings).Select(p => (p, false)).ToList();
        _guardMaker = guardMaker ?? (_ => null);
        _guardedBuildings = buildings.Where(b => b.GuardPostsWorld().Count > 0).Select(b => (b, false)).ToList();
        _buildings = buildings;
        if (guardsOnly) return;
        if (_hall?.DoorWorld() is var (hx, hz, nx, nz, _))
        {
            _hallDoor = new Vector3(hx + 0.5f + nx * 2f, _hall.GroundY + 2, hz + 0.5f + nz * 2f);
            _hallInside = new Vector3(hx + 0.5f - nx * 2f, _hall.GroundY + 2, hz + 0.5f - nz * 2f);
            _hallFacing = MathF.Atan2(nz, nx);
        }

        // Eight to twelve residents per town: the seed modulo 5 adds 0 to 4.
        int count = 8 + (int)(_seed % 5);
        for (int i = 0; i < count; i++)
        {
            var villager = Bystanders.Person(site, i, type, new Vector3(site.X, site.GroundY + 2, site.Z));
            // Each resident gets an independent roll from the site seed, offset by index, so
            // bedtimes differ between residents but stay fixed for a site.
            ulong roll = Bystanders.Mix(_seed ^ ((ulong)(i + 7) * 15485907386658061715UL));
            _agents.Add(new Agent(villager)
            {
                Bedtime = 0.78f + (roll % 1000) / 1000f * 0.1f,
                Waketime = 0.22f + ((roll >> 12) % 1000) / 1000f * 0.09f,
                State = State.Unplaced
            });
        }
    }
    public float? BedtimeOf(Villager person) => _agents.FirstOrDefault(a => a.Person == person)?.Bedtime;
    /// <summary>
    /// Night wraps past midnight: it is night from bedtime to the end of the day and from the start
    /// of the day until waketime.
    /// </summary>
    private static bool Night(Agent agent, float timeOfDay) =>
        timeOfDay >= agent.Bedtime || timeOfDay < agent.Waketime;
    public void Update(float dt, float timeOfDay, IVoxelSource world, List<Villager> live,
        IReadOnlyList<Mob> creatures = null)
    {
        // The route views wrap a particular world, so they are rebuilt whenever a different world
        // is passed in; comparison is by reference.
        if (!ReferenceEquals(world, _readFor))
        {
            _readFor = world;
            _planWorld = new DoorsOpen(world, true, false);
            _walkWorld = new DoorsOpen(world, false, false);
        }

        var plan = _planWorld;
        // Until the door desk is ready, walking uses the planning view, where doors read as air,
        // so nobody halts at a door nobody manages.
        var walk = _manners?.Ready == true ? _walkWorld : plan;

        // What has loaded is looked at once a second.
        _settleClock -= dt;
        if (_settleClock <= 0f) { _settleClock = 1f; SettleWhatHasLoaded(world); }
        StandTheGuards(dt, walk, live, creatures);

        foreach (var agent in _agents)
            Step(agent, dt, timeOfDay, walk, plan, live);

        WorkTheSearch(plan, walk);

        // The rescue check runs twice a second and only once the desk is ready; seated, lying or
        // leaning residents are left where their pose put them.
        if (_manners is { Ready: true } manners && (_rescueClock -= dt) <= 0f)
        {
            _rescueClock = 0.5f;
            foreach (var a in _agents)
                if (live.Contains(a.Person) && a.Person.Repose == Repose.Standing
                    && manners.Rescue(a.Person, world))
                    Unburied++;
            foreach (var d in _guards)
                if (live.Contains(d.Person) && manners.Rescue(d.Person, world))
                    Unburied++;
        }
    }

    public void UpdateGuards(float dt, IVoxelSource world, List<Villager> live,
        IReadOnlyList<Mob> creatures = null)
    {
        // The guards-only view treats doors as air and unloaded blocks as stone, and walking
        // shares it, so a guard never steps into unloaded ground.
        if (!ReferenceEquals(world, _readFor))
        {
            _readFor = world;
            _planWorld = new DoorsOpen(world, true, true);
            _walkWorld = _planWorld;
        }
        _settleClock -= dt;
        if (_settleClock <= 0f)
        {
            _settleClock = 1f;
            SettleGuards(world);
        }
        StandTheGuards(dt, _planWorld, live, creatures);
    }

    private void StandTheGuards(float dt, IVoxelSource walk, List<Villager> live, IReadOnlyList<Mob> creatures)
    {
        foreach (var duty in _guards)
        {
            // Each guard is added to the live list once, on his first update; afterwards he is
            // acted on only while the caller keeps him in that list.
            if (!duty.Shown) { duty.Shown = true; if (!live.Contains(duty.Person)) live.Add(duty.Person); }
            if (live.Contains(duty.Person)) StandGuard(duty, dt, walk, creatures);
        }
    }

    private void SettleWhatHasLoaded(IVoxelSource world)
    {
        // The gatherings: each waits until the world around its anchor has loaded. A
        // place is only kept where nobody stands already.
        for (int i = 0; i < _plans.Count; i++)
        {
            var (plan, have) = _plans[i];
            // A plan is settled only once; the flag is set before settling, so a plan whose places
            // are all taken is not looked at again.
            if (have || !Bystanders.Ready(plan.Anchor, world)) continue;
            _plans[i] = (plan, true);
            var places = Bystanders.Settle(plan, world)
                .Where(place => !_gatherings.Any(g => g.Places.Any(q =>
                    Vector3.DistanceSquared(q.Feet, place.Feet) < 1.5f * 1.5f)))
                .ToList();
            if (places.Count > 0) _gatherings.Add(new Gathering(plan, places));
        }

        // The beds in the hall, once it has loaded, and spots to sleep on besides.
        if (_hall is { } hall)
        {
            // This early return also skips SettleGuards until the hall has loaded, so no
            // building's guards are placed before then.
            if (!Bystanders.Ready((hall.Footprint.CentreX, hall.GroundY, hall.Footprint.CentreZ), world)) return;
            if (!_bedsLooked)
            {
                _bedsLooked = true;
                foreach (var (hips, facing, approach) in Bystanders.BedsIn(hall, world))
                    _beds.Add(new Bed(hips, facing, approach, true));
                // Sleeping spots come after real beds, so FreeBed, which takes the first free
                // entry, fills furniture first.
                foreach (var (hips, facing) in Bystanders.SleepSpots(hall, world, 16))
                    _beds.Add(new Bed(hips, facing, hips, false));
            }
        }

        SettleGuards(world);
    }

    /// <summary>Where the guards stand: at the hall's guard post, unless the hall has
    /// posts of its own, and at every guard post of every building, once each has
    /// loaded.</summary>
    private void SettleGuards(IVoxelSource world)
    {
        if (_hall is { } hall)
        {
            if (!Bystanders.Ready((hall.Footprint.CentreX, hall.GroundY, hall.Footprint.CentreZ), world)) return;
            if (!_hallGuardLooked)
            {
                _hallGuardLooked = true;
                // A hall with posts of its own is guarded from those, below.
                if (hall.GuardPostsWorld().Count == 0
                    && Bystanders.GuardPost(hall, world) is { } post)
                    Post(post.Feet, post.Facing);
            }
        }
        for (int i = 0; i < _guardedBuildings.Count; i++)
        {
            var (building, have) = _guardedBuildings[i];
            if (have || !Bystanders.Ready((building.Footprint.CentreX, building.GroundY, building.Footprint.CentreZ), world)) continue;
            _guardedBuildings[i] = (building, true);
            foreach (var (x, z, groundDy, sdx, sdz) in building.GuardPostsWorld())
                if (Bystanders.GroundAt(world, x, z, building.GroundY + 1 + groundDy, 3) is { } y)
                    Post(new Vector3(x + 0.5f, y, z + 0.5f), MathF.Atan2(sdz, sdx));
        }
    }

    private void Post(Vector3 feet, float facing)
    {
        // The maker receives the post number, which is the count of guards so far, and returns
        // null to leave a post empty.
        Villager villager = _guardMaker(_guards.Count);
        if (villager == null) return;
        villager.Place(feet, facing);
        _guards.Add(new Duty(villager, feet, facing));
    }

    private void Step(Agent agent, float dt, float timeOfDay, IVoxelSource world, IVoxelSource plan, List<Villager> live)
    {
        var person = agent.Person;

        // A door pass is only held while walking.
        if (agent.State != State.Walking && agent.Pass.Active) _manners?.Done(agent.Pass);

        // Talking holds them still.
        if (person.TalkingWith is { } talking)
        {
            if (person.Walking) person.Halt();
            if (agent.Pass.Active) _manners?.Keep(agent.Pass, person); // the talk, not the door, keeps them here
            return;
        }

        bool night = Night(agent, timeOfDay);

        switch (agent.State)
        {
            case State.Unplaced:
                if (night)
                {
                    // At night, nobody is placed until the hall's beds have been looked for;
                    // otherwise everyone would go indoors before the beds loaded.
                    if (!_bedsLooked && _hall != null) { return; }
                    if (FreeBed() is { } free) LieDown(agent, free, live);
                    else GoIndoors(agent, live);
                }
                else if (Choose(agent) is var (gathering, slot))
                {
                    TakeUp(agent, gathering, slot, live, false);
                    // Nobody begins at the start of their stay.
                    agent.Timer *= (float)_random.NextDouble();
                }
                break;

            case State.Resting:
                agent.Timer -= dt;
                if (night) { Leave(agent); GoToBed(agent); }
                else if (agent.Timer <= 0f)
                {
                    var left = agent.At;
                    Leave(agent);
                    if (Choose(agent, left) is var (to, slot)) Head(agent, to, slot);
                    else agent.Timer = 5f + (float)_random.NextDouble() * 10f;
                }
                break;

            case State.Idle:
                agent.Timer -= dt;
                if (night) GoToBed(agent);
                else if (agent.Timer <= 0f)
                {
                    if (Choose(agent) is var (to, slot)) Head(agent, to, slot);
                    else agent.Timer = 5f + (float)_random.NextDouble() * 10f;
                }
                break;

            case State.Walking:
                // Someone not in the live list is not drawn, so they walk through the planning
                // view and ignore the desk.
                var open = _manners is { Ready: true } && !live.Contains(person);
                Walk(agent, dt, open ? plan : world, live, !open && person.OpensDoors);
                break;

            case State.Asleep:
                if (!night) WakeUp(agent);
                break;

            case State.Indoors:
                agent.Timer -= dt;
                if (!night && agent.Timer <= 0f && _hallDoor is { } door)
                {
                    // With the desk ready, a resident who opens doors starts just inside and walks
                    // out through the door; Replans starts at 1, so getting stuck puts them at the
                    // door at once instead of searching again.
                    if (_manners is { Ready: true } m && person.OpensDoors && _hallInside is { } spot)
                    {
                        person.Place(spot, _hallFacing);
                        if (!live.Contains(person)) live.Add(person);
                        agent.Route.Clear(); agent.Next = 0;
                        agent.Goal = agent.Destination = door;
                        agent.Stuck = 0f;
                        agent.Replans = 1;
                        agent.Emerging = true;
                        agent.State = State.Walking;
                    }
                    else
                    {
                        // No way out through the door: they appear outside it.
                        person.Place(door, person.Facing);
                        if (!live.Contains(person)) live.Add(person);
                        agent.State = State.Idle;
                        agent.Timer = 0f;
                    }
                }
                break;

            case State.Planning:
                break; // Waiting on the search; see WorkTheSearch
        }
    }
    private void Walk(Agent agent, float dt, IVoxelSource world, List<Villager> live, bool keepManners)
    {
        var person = agent.Person;
        // Once past the last route point, the walk heads for the destination itself.
        var waypoint = agent.Next < agent.Route.Count ? agent.Route[agent.Next] : agent.Destination;

        // A closed door is passed only when the desk says so; waiting too long walks
        // them away from it.
        if (keepManners && _manners is { Ready: true } man)
        {
            AheadOf(agent);
            if (!man.MayGo(agent.Pass, person, world, _ahead, dt))
            {
                person.Halt();
                if (NpcDoorManners.WaitedTooLong(agent.Pass)) { man.Done(agent.Pass); WalkAwayFromDoor(agent); }
                return;
            }
        }

        float moved = person.WalkToward(world, waypoint, Stroll, dt);

        var toward = waypoint - person.Feet;
        // A point counts as reached within 0.35 voxels across and 2.5 up or down, so stairs and
        // slopes do not hold them short of it.
        if ((toward.X * toward.X + toward.Z * toward.Z) < 0.35f * 0.35f && MathF.Abs(toward.Y) < 2.5f)
        {
            agent.Stuck = 0;
            if (agent.Next < agent.Route.Count) agent.Next++;
            else Arrive(agent, live);
            return;
        }

        // Moving under a quarter of the expected stride adds to Stuck and good progress takes it
        // back off, so only a lasting block builds to 2.5 seconds.
        agent.Stuck = moved < Stroll * dt * 0.25f ? agent.Stuck + dt : MathF.Max(0f, agent.Stuck - dt);
        if (agent.Stuck > 2.5f)
        {
            agent.Stuck = 0;
            // Stuck: once with a fresh route, and after that put at the destination.
            if (++agent.Replans <= 1)
            {
                person.Halt();
                agent.Route.Clear(); agent.Next = 0;
                agent.State = State.Planning;
            }
            else
            {
                Snapped++;
                person.Place(agent.Destination, person.Facing);
                Arrive(agent, live);
            }
        }
    }
    private void AheadOf(Agent agent)
    {
        _ahead.Clear();
        // The desk is shown at most 14 points ahead: the rest of the route, then the destination
        // if there is room.
        for (int i = agent.Next; i < agent.Route.Count && _ahead.Count < 14; i++) _ahead.Add(agent.Route[i]);
        if (_ahead.Count < 14) _ahead.Add(agent.Destination);
    }
    private void WalkAwayFromDoor(Agent agent)
    {
        DoorGaveUp++;
        // Gives up the slot and the bed so others can take them; the resident idles 3 to 9 seconds
        // before choosing again.
        if (agent.Bound is var (gathering, slot)) gathering.Taken[slot] = null;
        agent.Bound = null;
        if (agent.Bed is { } bed) bed.Taken = null;
        agent.Bed = null;
        agent.ToDoor = agent.Emerging = agent.Descend = false;
        agent.Person.Halt();
        agent.State = State.Idle;
        agent.Timer = 3f + (float)_random.NextDouble() * 6f;
    }

    /// <summary>Somewhere to go from here, weighted by its kind and by whether anyone is
    /// there already.</summary>
    private (Gathering, int)? Choose(Agent agent, Gathering leaving = null)
    {
        double total = 0;
        var viable = new List<(Gathering gathering, double weight)>();
        foreach (var gathering in _gatherings)
        {
            if (gathering == leaving) continue;
            // A gathering with every slot taken is never chosen.
            if (gathering.FreeSlot() < 0) continue;

            // Once placed, only gatherings within reach.
            if (agent.State != State.Unplaced)
            {
                var near = gathering.Places[0];
                var toNear = near.Approach - agent.Person.Feet;
                // Once placed, a gathering whose first place is more than 110 voxels away across
                // is skipped; this matches the Wander distance.
                if (toNear.X * toNear.X + toNear.Z * toNear.Z > 110f * 110f) continue;
            }

            bool someoneHere = gathering.Taken.Any(t => t != null);
            // Gatherings already in use weigh more than empty ones, so people cluster; a lone spot
            // weighs the same either way.
            double weight = gathering.Plan switch
            {
                Bystanders.LoneSpot => 1.2,
                Bystanders.BenchSeats => someoneHere ? 3.0 : 1.6,
                _ => someoneHere ? 4.0 : 1.4
            };
            viable.Add((gathering, weight));
            total += weight;
        }
        if (viable.Count == 0) return null;

        // Weighted pick: with weights 1.2 and 4.0 the roll runs from 0 to 5.2, and the second is
        // chosen when it exceeds 1.2.
        double roll = _random.NextDouble() * total;
        foreach (var (gathering, weight) in viable)
        {
            roll -= weight;
            if (roll <= 0) return (gathering, gathering.FreeSlot());
        }
        // Rounding may leave the roll just above zero after the last weight; the last gathering is
        // taken then.
        return (viable[^1].gathering, viable[^1].gathering.FreeSlot());
    }
    private void Head(Agent agent, Gathering gathering, int slot)
    {
        // The slot is claimed before the search, so nobody else picks it during planning.
        gathering.Taken[slot] = agent;
        agent.Bound = (gathering, slot);
        agent.Bed = null;
        agent.ToDoor = false;
        var place = gathering.Places[slot];
        // A leaning pose is searched for from a spot in front of the wall; everything
        // else from its approach.
        Vector3 spot = place.Repose == Repose.Leaning
            ? place.Feet + new Vector3(MathF.Cos(place.Facing), 0, MathF.Sin(place.Facing)) * 1.2f
            : place.Approach;

        Plan(agent, spot, place.Approach);
    }
    private void GoToBed(Agent agent)
    {
        agent.Bound = null;
        if (FreeBed() is { } bed)
        {
            bed.Taken = agent;
            agent.Bed = bed;
            agent.ToDoor = false;
            Plan(agent, bed.Approach, bed.Approach);
        }
        // No bed: the hall's doorway, and indoors from there.
        else if (_hallDoor is { } door)
        {
            agent.Bed = null;
            agent.ToDoor = true;
            // Someone who opens doors walks through to the cell just inside.
            var spot = _manners is { Ready: true } man && agent.Person.OpensDoors
                && _hallInside is { } c ? c : door;
            Plan(agent, spot, spot);
        }
        else
        {
            // With no bed and no hall door there is nowhere to sleep, so they wait 30 seconds and
            // try again.
            agent.State = State.Idle;
            agent.Timer = 30f;
        }
    }
    private Bed FreeBed() => _beds.FirstOrDefault(b => b.Taken == null && !b.Unreachable);
    private void Plan(Agent agent, Vector3 goal, Vector3 destination)
    {
        agent.Goal = goal;
        agent.Replans = 0;
        agent.Destination = destination;
        agent.Route.Clear();
        agent.Next = 0;
        agent.State = State.Planning;
    }
    /// <summary>The one agent whose route is being searched, a slice of search nodes per
    /// update.</summary>
    private Agent _searching;
    private MobPath.Search _search;
    private DoorsOpen _planWorld, _walkWorld;

    private void WorkTheSearch(IVoxelSource open, IVoxelSource plain)
    {
        if (_searching == null)
        {
            // Only one search runs at a time; a resident in conversation is skipped until the
            // conversation ends.
            _searching = _agents.FirstOrDefault(a => a.State == State.Planning && a.Person.TalkingWith == null);
            if (_searching == null) return;
            // A resident who cannot open doors searches the view where doors are solid, so their
            // route never passes through one.
            MobPath.ReadBlock read = _manners is { Ready: true } man && !_searching.Person.OpensDoors
                ? plain.GetBlock : open.GetBlock; // see DoorsOpen
            _search = new MobPath.Search(read, _searching.Person.Feet, _searching.Goal, Villager.Height, Villager.Width,
                SearchBudget, 150);
        }
        var agent = _searching;
        // Advance returns false while the search still has nodes left to work; the same agent is
        // carried to the next update.
        if (!_search.Advance(SearchSlice)) return;
        _searching = null;

        // No route: the nearest point reached will do if it is close enough to the goal.
        var route = _search.Route;
        if (route == null && _search.Nearest is { Count: > 0 } nearest)
        {
            var off = nearest[^1] - agent.Goal;
            // 5.29 is 2.3 squared: the nearest point must be within 2.3 voxels across and 2.5 up
            // or down of the goal.
            if (off.X * off.X + off.Z * off.Z <= 5.29f && MathF.Abs(off.Y) <= 2.5f)
                route = nearest;
        }
        _search = null;
        // The state may have changed while searching, for example by a door give-up; a finished
        // route is then dropped.
        if (agent.State == State.Planning)
        {
            // The first route to a bed that climbs shows where the hall's stairs are.
            if (route != null && agent.Bed is { } climbing && _stairsUp == null)
                _stairsUp = StairsIn(route, climbing.Approach.Y);
            if (route != null)
            {
                agent.Route.AddRange(route);
                agent.Next = 0;
                agent.Stuck = 0f;
                agent.Fails = 0;
                agent.State = State.Walking;
            }
            else GiveUp(agent);
        }
    }

    /// <summary>No route to the goal. A bed on furniture that cannot be reached is taken
    /// out of use and another one tried; after three failures a bed or the hall's door is
    /// taken anyway; anything else is let go and tried again later.</summary>
    private void GiveUp(Agent agent)
    {
        GivenUp++;
        agent.Fails++;
        var key = agent.Bed != null ? "bed" : agent.ToDoor ? "indoors" : agent.Descend ? "stairs"
            : agent.Bound != null ? "place" : "other";
        GaveUpFor[key] = GaveUpFor.GetValueOrDefault(key) + 1;
        // A real bed that could not be reached is marked and never tried again, and Fails resets
        // so the next bed gets its own three tries.
        if (agent.Bed is { OnFurniture: true } halfABed)
        {
            halfABed.Unreachable = true;
            halfABed.Taken = null;
            agent.Bed = null;
            agent.Fails = 0; // a fresh bed, not the same one again
            GoToBed(agent);
            return;
        }

        // After three failures the resident is put straight into the bed, or indoors, instead of
        // walking there.
        if (agent.Bed is { } badBed && agent.Fails >= 3)
        {
            LieDown(agent, badBed, null);
            return;
        }
        if (agent.ToDoor && agent.Fails >= 3)
        {
            GoIndoors(agent, null);
            return;
        }

        // Anything else releases the slot and the bed, and the resident retries 3 to 9 seconds
        // later.
        if (agent.Bound is var (gathering, slot)) gathering.Taken[slot] = null;
        agent.Bound = null;
        if (agent.Bed is { } bed) bed.Taken = null;
        agent.Bed = null;
        agent.ToDoor = false;
        agent.Person.Halt();
        agent.State = State.Idle;
        agent.Timer = 3f + (float)_random.NextDouble() * 6f;
    }

    /// <summary>At the end of the route: out of the hall, into bed, down the stairs,
    /// indoors, or into the place they were bound for.</summary>
    private void Arrive(Agent agent, List<Villager> live)
    {
        Arrivals++;
        agent.Person.Halt();
        _manners?.Done(agent.Pass);
        // Walking out of the hall ends at the door as an idle resident with no timer, so they
        // choose somewhere at once.
        if (agent.Emerging)
        {
            agent.Emerging = false;
            agent.State = State.Idle;
            agent.Timer = 0;
            return;
        }

        if (agent.Bed is { } bed)
        {
            LieDown(agent, bed, null);
            return;
        }

        // Down the stairs: the remembered flight walked backwards to its foot.
        if (agent.Descend && _stairsUp is { Count: >= 2 } stairs)
        {
            agent.Descend = false;
            agent.Route.Clear();
            for (int i = stairs.Count - 2; i >= 1; i--) agent.Route.Add(stairs[i]);
            agent.Next = 0;
            agent.Destination = stairs[0];
            agent.Stuck = 0;
            agent.State = State.Walking;
            return;
        }

        if (agent.ToDoor)
        {
            GoIndoors(agent, live);
            return;
        }

        if (agent.Bound is var (gathering, slot))
        {
            TakeUp(agent, gathering, slot, live, true);
            return;
        }

        agent.State = State.Idle;
        agent.Timer = 5f;
    }
    private void TakeUp(Agent agent, Gathering gathering, int slot, List<Villager> live, bool walked)
    {
        var place = gathering.Places[slot];
        var person = agent.Person;
        gathering.Taken[slot] = agent;
        agent.Bound = (gathering, slot);
        agent.At = gathering;
        person.Place(place.Feet, place.Facing);
        person.Repose = place.Repose;
        person.Seat = place.Seat;
        person.Gather = place.Gather;

        // Conversation runs through the gathering: everyone at it is in its group.
        if (!gathering.Talk.Members.Contains(person)) gathering.Talk.Members.Add(person);
        person.Chat = gathering.Talk;

        // Someone walked here is already live; only a resident placed straight into the gathering
        // is added here.
        if (!walked && !live.Contains(person)) live.Add(person); // already here, no walk to catch up with
        agent.Timer = gathering.Plan switch
        {
            Bystanders.LoneSpot => 15 + (float)_random.NextDouble() * 25f,
            Bystanders.BenchSeats => 40 + (float)_random.NextDouble() * 60f,
            _ => 30 + (float)_random.NextDouble() * 60f
        };
        agent.State = State.Resting;
    }
    private static void Leave(Agent agent)
    {
        var person = agent.Person;
        if (agent.At is { } gathering)
        {
            gathering.Talk.Members.Remove(person);
            // A resident is stood up at the approach only if the gathering they sit at is the one
            // they hold a slot in.
            if (agent.Bound is var (g, slot) && g == gathering)
            {
                // Stood up at the place's approach.
                person.Place(gathering.Places[slot].Approach, person.Facing);
                gathering.Taken[slot] = null;
            }
        }
        agent.At = null;
        agent.Bound = null;
        person.Chat = null;
        person.Repose = Repose.Standing;
        person.Seat = null;
        person.Gather = null;
        person.Gesture = 0;
    }
    private void LieDown(Agent agent, Bed bed, List<Villager> live)
    {
        _manners?.Done(agent.Pass); // nobody is walking anywhere now
        bed.Taken = agent;
        agent.Bed = bed;
        var person = agent.Person;
        person.Place(bed.Hips, bed.Facing);
        person.Repose = Repose.Lying;
        person.Seat = bed.Hips;
        person.Gather = null;
        person.Chat = null;
        // A null live list means no change to visibility, for callers such as the give-up paths.
        if (live != null && !live.Contains(person)) live.Add(person);
        agent.State = State.Asleep;
    }
    private void WakeUp(Agent agent)
    {
        var person = agent.Person;
        if (agent.Bed is { } bed)
        {
            person.Place(bed.Approach, bed.Facing);
            bed.Taken = null;
        }
        agent.Bed = null;
        person.Repose = Repose.Standing;
        person.Seat = null;
        agent.State = State.Idle;
        agent.Timer = 2f + (float)_random.NextDouble() * 8f;

        // Woken upstairs: down the stairs if they are known, otherwise put just inside
        // the hall's door.
        if (_hall is { } hall && person.Feet.Y > hall.GroundY + 5f)
        {
            if (_stairsUp is { Count: >= 2 } down)
            {
                agent.Descend = true;
                // Descend makes Arrive at the top of the flight turn the walk down it.
                Plan(agent, down[^1], down[^1]);
                return;
            }
            if (_hallInside is { } at)
            {
                FoundDownstairs++;
                person.Place(at, person.Facing);
            }
        }
    }

    /// <summary>The stair run within a route up to a bed: from the last point on the
    /// hall's ground floor before the first point on the bed's floor, to that point.
    /// Null where the route has no such run.</summary>
    private List<Vector3> StairsIn(List<Vector3> route, float bedFloor)
    {
        if (_hall is not { } hall) return null;
        // Top is the first point within half a voxel of the bed's floor; it must not be the first
        // point of the route.
        int top = route.FindIndex(p => p.Y >= bedFloor - 0.5f);
        if (top < 1) return null;
        // Low is the last ground-floor point before top; the flight must hold at least three
        // points, so a step or two is not taken for stairs.
        int low = route.FindLastIndex(top, p => p.Y <= hall.GroundY + 2.5f);
        if (low < 0 || top - low < 2) return null;
        return route.GetRange(low, top - low + 1);
    }
    private void GoIndoors(Agent agent, List<Villager> live)
    {
        _manners?.Done(agent.Pass);
        // Going indoors takes the resident out of the live list, so they are not shown until they
        // come out again.
        live?.Remove(agent.Person);
        agent.Person.Halt();
        agent.ToDoor = false;
        agent.State = State.Indoors;
        agent.Timer = 2f + (float)_random.NextDouble() * 20f;
    }
    /// <summary>A guard's blow has landed: the guard, what he struck, and the damage.</summary>
    public event System.Action<Villager, Mob, float> GuardStruck;

    /// <summary>
    /// Only living, visible, hostile creatures that are neither allies nor defenders nor residents
    /// are chased.
    /// </summary>
    public static bool Quarry(Mob mob) =>
        mob.IsAlive && !mob.Unseen && !mob.Ally && !mob.Defends && mob.Kind.Aggressive && !mob.Kind.IsNpc;

    /// <summary>Whether <paramref name="creatures"/> still holds <paramref name="mob"/>, by
    /// reference.</summary>
    private static bool Listed(IReadOnlyList<Mob> creatures, Mob mob)
    {
        if (creatures == null) return false;
        for (int i = 0; i < creatures.Count; i++) if (ReferenceEquals(creatures[i], mob)) return true;
        return false;
    }

    private void StandGuard(Duty duty, float dt, IVoxelSource world, IReadOnlyList<Mob> creatures)
    {
        var person = duty.Person;

        // The swing lands halfway through.
        if (person.SwingProgress > 0f)
        {
            float was = person.SwingProgress;
            person.SwingProgress += dt / GuardBlowTakes;
            // Damage lands once, when the swing crosses its halfway point, and only if the target
            // is still valid and listed and within reach plus 0.6.
            if (was < 0.5f && person.SwingProgress >= 0.5f
                && duty.Target is { } struck && Quarry(struck) && Listed(creatures, struck)
                && Flat(struck.Position - person.Feet) <= GuardReach + 0.6f)
            {
                var shove = struck.Position - person.Feet;
                shove.Y = 0;
                if (shove.LengthSquared() > 1e-4f) shove = Vector3.Normalize(shove);
                // Takes a fifth of the target's maximum health but never less than 1; a target
                // with 30 maximum loses 6.
                float amount = System.MathF.Max(1f, struck.MaxHealth * GuardBlowShare);
                // The knockback is away from the guard across the ground, plus a lift upward.
                struck.ApplyDamage(amount, shove * WorldScale.ToVoxels(4f) + new Vector3(0, WorldScale.ToVoxels(2f), 0), null);
                GuardStruck?.Invoke(person, struck, amount);
            }
            if (person.SwingProgress >= 1f) person.SwingProgress = 0f;
        }
        duty.Cooldown -= dt;

        // Talking holds him still.
        if (person.TalkingWith is { } talking)
        {
            if (person.Walking) person.Halt();
            if (duty.Pass.Active) _manners?.Keep(duty.Pass, person);
            return;
        }
        // A target is dropped once it is no longer quarry, no longer listed, or more than leash
        // plus reach from the post.
        if (duty.Target is { } held && (!Quarry(held) || !Listed(creatures, held)
            || Flat(held.Position - duty.Post) > GuardLeash + GuardReach))
            duty.Target = null;

        // With nothing to chase, the nearest quarry within notice.
        duty.Target ??= Nearest(duty.Post, creatures);

        if (duty.Target is { } chasing)
        {
            var toward = chasing.Position - person.Feet;
            if (Flat(toward) > GuardReach)
            {
                // Not past the leash.
                var onward = person.Feet;
                var pace = toward; pace.Y = 0;
                // A step that would carry the guard beyond the leash is not taken; he stops and
                // faces the target instead.
                if (Flat(onward + Vector3.Normalize(pace) * GuardRun * dt - duty.Post) > GuardLeash)
                {
                    person.Halt();
                    person.Face(chasing.Position);
                    return;
                }
                if (!GuardMayGo(duty, chasing.Position, dt, out bool abandon))
                {
                    // A door wait that ran too long drops the target, so the guard stops chasing
                    // it.
                    if (abandon) duty.Target = null;
                    return;
                }
                person.WalkToward(world, chasing.Position, GuardRun, dt);
            }
            else
            {
                person.Halt();
                person.Face(chasing.Position);
                if (duty.Pass.Active) _manners?.Done(duty.Pass);
                // The blow is struck from standing.
                if (person.SwingProgress <= 0f && duty.Cooldown <= 0f)
                {
                    duty.Cooldown = GuardBlowEvery;
                    person.SwingStyle = SwingStyles.InCombo(person.Equipment.MainHand?.Archetype, duty.Blows++);
                    person.SwingProgress = 0.001f;
                }
            }
        }
        else if (Flat(duty.Post - person.Feet) > 0.35f)
        {
            // Walks home at 1.4 times the stroll; Home is cleared so the facing is set on arrival.
            if (GuardMayGo(duty, duty.Post, dt, out bool gaveUp)) { person.WalkToward(world, duty.Post, Stroll * 1.4f, dt); duty.Home = false; }
            else if (gaveUp) duty.Home = false;
        }
        else
        {
            if (duty.Pass.Active) _manners?.Done(duty.Pass); // back at his post
            // Arrival snaps to the post and its facing once, keeping the current height.
            if (!duty.Home) { duty.Home = true; person.Place(duty.Post with { Y = person.Feet.Y }, duty.Facing); }
        }
    }

    /// <summary>Whether the desk lets the guard walk on toward <paramref name="toward"/>;
    /// <paramref name="gaveUp"/> says he waited too long at a door.</summary>
    private bool GuardMayGo(Duty duty, Vector3 toward, float dt, out bool gaveUp)
    {
        gaveUp = false;
        // Without a ready desk, or for a guard who cannot open doors, the way is always open.
        if (_manners is not { Ready: true } man || !duty.Person.OpensDoors) return true;

        _ahead.Clear();
        _ahead.Add(toward);
        if (man.MayGo(duty.Pass, duty.Person, _walkWorld, _ahead, dt)) return true;

        duty.Person.Halt();
        if (NpcDoorManners.WaitedTooLong(duty.Pass))
        {
            man.Done(duty.Pass);
            gaveUp = true;
            DoorGaveUp++;
        }
        return false;
    }
    private static Mob Nearest(Vector3 post, IReadOnlyList<Mob> creatures)
    {
        if (creatures == null) return null;
        Mob bestMob = null;
        // Only creatures within the notice range of the post, and within a fixed height of it, are
        // picked.
        float best = GuardNotice;
        foreach (var m in creatures)
        {
            if (!Quarry(m)) continue;
            if (MathF.Abs(m.Position.Y - post.Y) > WorldScale.ToVoxels(4f)) continue;
            float d = Flat(m.Position - post);
            if (d < best) { bestMob = m; best = d; }
        }
        return bestMob;
    }
    private static float Flat(Vector3 v) => MathF.Sqrt(v.X * v.X + v.Z * v.Z);

    /// <summary>One of the town's people: what they are doing, where they are bound, and
    /// their route there.</summary>
    private sealed class Agent
    {
        public Agent(Villager person) { Person = person; Route = new(); Pass = new(); }

        public Villager Person { get; }
        public State State;
        public float Timer;
        public float Stuck;

        /// <summary>The fraction of the day this agent goes to bed at.</summary>
        public float Bedtime;

        /// <summary>The fraction of the day this agent gets up at.</summary>
        public float Waketime;

        /// <summary>Searches failed in a row; the route point to go toward next (once past
        /// the last, the destination); fresh routes asked for on this walk.</summary>
        public int Fails, Next, Replans;

        /// <summary>The gathering they are at.</summary>
        public Gathering At;

        /// <summary>The gathering and slot they are bound for or hold.</summary>
        public (Gathering, int)? Bound;
        public Bed Bed;
        public bool ToDoor, Descend, Emerging;
        public Vector3 Goal, Destination;
        public readonly List<Vector3> Route;
        public readonly Passage Pass;
    }

    /// <summary>A guard at his post.</summary>
    private sealed class Duty
    {
        public Duty(Villager person, Vector3 post, float facing) { Person = person; Post = post; Facing = facing; Home = true; Pass = new(); }
        public Villager Person { get; }
        public Vector3 Post { get; }
        public float Facing { get; }
        public Mob Target;
        public float Cooldown;
        public int Blows;
        public bool Shown, Home;
        public readonly Passage Pass;
    }

    private enum State { Unplaced, Resting, Idle, Planning, Walking, Asleep, Indoors }

    /// <summary>A fireside, bench or hearth: somewhere a few people stop and talk.</summary>
    public sealed class Gathering
    {
        internal readonly object[] Taken;

        public Gathering(Bystanders.Plan plan, List<Bystanders.Place> places)
        {
            Plan = plan;
            Places = places;
            Taken = new object[places.Count];

            // Every seat at this place talks to the others sitting at it, and to nobody
            // else anywhere.
            Talk = new Bystanders.Group(plan.Seed);
        }

        public Bystanders.Plan Plan { get; }
        public IReadOnlyList<Bystanders.Place> Places { get; }
        public Bystanders.Group Talk { get; }
        public int Occupied => Taken.Count(t => t != null);
        internal int FreeSlot() => Array.FindIndex(Taken, t => t == null);
    }
    /// <summary>A bed, or a spot someone sleeps on for want of one.</summary>
    public sealed class Bed
    {
        internal object Taken;

        public Bed(Vector3 hips, float facing, Vector3 approach, bool onFurniture)
        {
            Hips = hips; Facing = facing; Approach = approach; OnFurniture = onFurniture;
        }

        /// <summary>Where somebody lying here has their hips.</summary>
        public Vector3 Hips { get; }
        public float Facing { get; }
        public Vector3 Approach { get; }

        /// <summary>A real bed, rather than a spot to sleep on.</summary>
        public bool OnFurniture { get; }

        /// <summary>A search once failed to reach this bed; nobody is sent to it again.</summary>
        public bool Unreachable { get; internal set; }
        public bool InUse => Taken != null;
    }

    /// <summary>A view of the world for route searches: doors can read as air, unloaded
    /// blocks as stone, and the air just above a Clip block as Clip.</summary>
    internal sealed class DoorsOpen : IVoxelSource
    {
        private readonly IVoxelSource _inner;
        private readonly bool _doorsAreAir, _unloadedIsWall;
        public DoorsOpen(IVoxelSource world, bool doorsAreAir = true, bool unloadedIsWall = false)
        { _inner = world; _doorsAreAir = doorsAreAir; _unloadedIsWall = unloadedIsWall; }

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // Unloaded cells read as stone when asked, so searches never route into them.
            if (_unloadedIsWall && !_inner.IsLoaded(wx, wy, wz)) return BlockType.Stone;
            var b = _inner.GetBlock(wx, wy, wz);
            if (_doorsAreAir && b == BlockType.Door) return BlockType.Air;

            // Air up to three above a Clip block reads as Clip.
            if (!Blocks.IsSolid(b))
                for (int up = 1; up <= 3; up++)
                    if (_inner.GetBlock(wx, wy - up, wz) == BlockType.Clip)
                        return BlockType.Clip;
            return b;
        }

        public bool IsLoaded(int wx, int wy, int wz) => _inner.IsLoaded(wx, wy, wz);
    }
}
