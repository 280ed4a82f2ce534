using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>The weather everyone's standing under, simulated once.</summary>
/// <remarks>
///   <para>
///   Each tick it runs every occupied cell. It handles the cell's tornado funnel, its lightning,
///   acid rain and the funnel's grip on the players it catches.
///   </para>
///   <para>
///   The cell's verdict comes from the <see cref="WeatherCellBook"/>. Every random draw comes from
///   the <see cref="Random"/> that is passed in. <see cref="Forget"/> drops cells that nobody has
///   visited for a while.
///   </para>
/// </remarks>
public sealed class AreaWeather
{
    public const int SpawnTries = 12;
    public const double IdleForgetSeconds = 600;

    private readonly WeatherCellBook _book;
    private readonly IVoxelSource _ground;
    private readonly WeatherTerrain _terrain;
    private readonly Random _random;
    private long _tick;

    private const float SpringPerSecond = 1.5f;
    private const float MaxSpringMetresPerSecond = 20f;
    private const int PinnedFrames = 2;

    internal sealed class FunnelHazard(WeatherCell cell)
    {
        public WeatherCell Cell { get; } = cell;
        public TornadoState Funnel;
        public Vector3 Foot;
        public float Intensity;
        public float Strength;

        /// <summary>
        /// The episode that is ruled out from spawning a funnel here. It is -1 while no episode
        /// has been ruled out.
        /// </summary>
        public int LiftedEpisode = -1;

        /// <summary>When a player was last in this cell.</summary>
        public double LastActive;
    }

    private readonly Dictionary<WeatherCell, FunnelHazard> _hazards = [];
    private readonly Dictionary<WeatherCell, List<WeatherBody>> _byCell = [];
    private readonly List<WeatherBody> _active = [];
    private readonly List<WeatherBody> _leaders = [];
    private readonly List<FunnelReport> _funnels = [];

    /// <summary>The lightning the rule says fell this tick.</summary>
    public List<WeatherStrike> Strikes { get; } = [];

    /// <summary>What caught, shook or burned anyone this tick.</summary>
    public List<WeatherEffect> Effects { get; } = [];

    private readonly List<WeatherStrike> _queued = [];

    public AreaWeather(WeatherCellBook book, IVoxelSource ground, Random random)
    {
        _book = book;
        _ground = ground;
        _terrain = book.Terrain;
        _random = random;
    }

    public WeatherCellBook Book => _book;

    /// <summary>Whether a player is flying or on another body's back — <c>(false,false)</c> unless wired.</summary>
    public Func<Player, (bool Flying, bool Mounted)>? Riders { get; set; }

    /// <summary>Kicks a player off its machine, since World owns that state; a no-op unless wired.</summary>
    public Action<Player>? ThrowFromMachine { get; set; }

    public IReadOnlyList<FunnelReport> Funnels => _funnels;

    /// <summary>How many lightning strikes the rule has thrown.</summary>
    public int StrikesMade { get; private set; }

    /// <summary>How many funnels have touched down since startup.</summary>
    public int FunnelsMade { get; private set; }

    /// <summary>What the sky says about this cell, with a lifted tornado read as its fallback kind.</summary>
    public WeatherReport ReportAt(WeatherCell cell, double time) =>
        Told(_book.Get(cell, time), _hazards.GetValueOrDefault(cell));

    private static WeatherReport Told(CellWeather weather, FunnelHazard? hazard)
    {
        var report = weather.Report();
        if (!Lifted(weather, hazard)) return report;
        report.Kind = WeatherGates.Fallback(report.Kind);
        return report;
    }

    private static bool Lifted(CellWeather weather, FunnelHazard? hazard) =>
        hazard is not null && weather.Kind == WeatherKind.Tornado && hazard.LiftedEpisode == weather.Episode;

    public void Tick(float dt, double time, IReadOnlyList<WeatherBody> bodies)
    {
        var cfg = WeatherTuning.Current;
        _tick++;
        Strikes.Clear();
        Effects.Clear();
        _funnels.Clear();
        // Groups are cleared, not removed, so the lists are reused from tick to tick. An empty
        // group marks a cell nobody stands in. Forget prunes those cells later.
        foreach (var group in _byCell.Values) group.Clear();
        _active.Clear();

        foreach (var body in bodies)
        {
            // A body that is out of the world or underground lets go of whatever held it.
            if (!body.InWorld || body.Underground)
            {
                // A cooldown of zero lets the body be grabbed again as soon as it is back above
                // ground.
                body.Release(0);
                continue;
            }

            body.Cell = WeatherCell.At(body.Player.Position);
            if (!body.Arrived || !body.Player.IsAlive)
            {
                // A body that is dead but still in the world starts the full grab cooldown. A body
                // that has merely not arrived keeps whatever cooldown it has.
                if (!body.Player.IsAlive) body.Release(cfg.TornadoGrabCooldownSeconds);
                continue;
            }

            _active.Add(body);
            if (!_byCell.TryGetValue(body.Cell, out var group))
                _byCell[body.Cell] = group = [];
            group.Add(body);
        }

        // Queued debug strikes are applied after this tick's active list is built, so they hurt
        // only the bodies that are active now. They also land before this tick's own rolls.
        foreach (var strike in _queued) StrikeAt(strike.Cell, strike.Foot, strike.Seed, cfg);
        _queued.Clear();

        foreach (var (cell, here) in _byCell)
        {
            // Groups left over from earlier ticks can be empty. Skipping them keeps LastActive
            // from being refreshed for a cell nobody stands in.
            if (here.Count == 0) continue;
            var weather = _book.Get(cell, time);
            var hazard = HazardOf(cell);
            hazard.LastActive = time;
            hazard.Intensity = weather.Intensity;
            hazard.Strength = weather.Strength;
            TickFunnel(dt, weather, hazard, here, cfg);
            TickStrikes(dt, weather, hazard, here, cfg);
        }

        // Acid rain reads the held sky at each active body's cell.
        foreach (var body in _active)
        {
            var held = _book.Held(body.Cell);
            if (held is null) continue;
            var around = Told(held, _hazards.GetValueOrDefault(body.Cell));
            if (body.Acid.Tick(dt, _ground, body.Player, around.Kind, around.Strength, false, cfg))
                Effects.Add(new WeatherEffect(body, WeatherEffectKind.Seared,
                    cfg.AcidDamagePerSecond * cfg.AcidTickSeconds * around.Strength));
        }

        // Every body is ticked, not only the active ones, so that cooldowns keep running and
        // stale grips are released.
        foreach (var body in bodies) TickGrip(dt, body, cfg);

        foreach (var (cell, hazard) in _hazards)
            if (hazard.Funnel.Alive) _funnels.Add(new FunnelReport(cell,
                hazard.Funnel.Ground.X, hazard.Funnel.Ground.Y, hazard.Funnel.GroundY,
                hazard.Funnel.Heading, hazard.Funnel.Spin, hazard.Funnel.Age, hazard.Funnel.Life, hazard.Strength));

        // A cell with nobody in it this tick has its funnel killed. Bodies still held by that
        // funnel are released on the next tick, because their grip check sees the dead funnel.
        foreach (var (cell, hazard) in _hazards)
            if (!_byCell.TryGetValue(cell, out var g) || g.Count <= 0)
                hazard.Funnel.Alive = false;

        // Every 900 ticks the idle cells are swept. The sweep runs after the funnels are reported
        // and the unvisited cells' funnels are killed, so a forgotten cell never leaves a live
        // funnel behind.
        if (_tick % 900 == 0) Forget(time);
    }

    /// <summary>Forgets the spent list and any cell nobody has visited for a while.</summary>
    public void Forget(double time)
    {
        _book.Forget(time - IdleForgetSeconds);
        // A held cell is kept.
        foreach (var cell in _hazards
                     .Where(h => time - h.Value.LastActive > IdleForgetSeconds && _book.Held(h.Key) is null)
                     .Select(h => h.Key).ToList())
            _hazards.Remove(cell);
        // Only cells whose group is empty at the time of the sweep are removed. An occupied cell
        // keeps its list.
        foreach (var cell in _byCell.Where(c => c.Value.Count == 0).Select(c => c.Key).ToList())
            _byCell.Remove(cell);
    }

    private FunnelHazard HazardOf(WeatherCell cell)
    {
        if (!_hazards.TryGetValue(cell, out var hazard)) _hazards[cell] = hazard = new FunnelHazard(cell);
        return hazard;
    }

    /// <summary>
    /// Asks the sky for a change at a body's cell. A tornado asked for over mountains becomes a
    /// storm. The outcome names the cell and both kinds. Nothing here consumes a charge.
    /// </summary>
    public WeatherSummonOutcome Summon(WeatherBody target, WeatherKind kind, double time)
    {
        var cfg = WeatherTuning.Current;
        var cell = WeatherCell.At(target.Player.Position);
        var effective = kind;
        bool mountain = false;
        if (kind == WeatherKind.Tornado)
        {
            int ax = (int)MathF.Floor(target.Player.Position.X);
            int az = (int)MathF.Floor(target.Player.Position.Z);
            if (WeatherGates.IsMountain(_terrain.BiomeAt(ax, az), _terrain.NaturalHeight(ax, az)))
            {
                effective = WeatherKind.Storm;
                mountain = true;
            }
        }

        _book.Summon(cell, effective, cfg.SummonSeconds, time);
        _book.TrimLog();
        var hazard = HazardOf(cell);
        // Dropping the funnel releases its held bodies with no cooldown.
        DropFunnel(hazard); // a summon drops any standing funnel
        // Clearing the ruled-out episode lets the summoned weather spawn a new funnel on a later
        // tick.
        hazard.LiftedEpisode = -1; // no episode is ruled out any more

        int present = 0;
        // The count uses last tick's cell for each active body. A target that was not active this
        // tick is still counted once, so the count is at least 1 for a target standing in the
        // cell.
        foreach (var b in _active) if (b.Cell == cell) present++;
        // For example, two active bodies in the cell plus an inactive target give a count of 3.
        if (!_active.Contains(target)) present++;
        return new WeatherSummonOutcome(cell, kind, effective, mountain, present);
    }

    private void DropFunnel(FunnelHazard hazard)
    {
        hazard.Funnel.Alive = false;
        foreach (var b in _active)
            if (ReferenceEquals(b.HeldBy, hazard)) b.Release(0);
    }

    /// <summary>
    /// Keeps the cell's funnel. While a tornado episode runs, it spawns a funnel and steers it
    /// towards the visitor nearest to it. When the funnel's life runs out, it is lifted for the
    /// rest of the episode.
    /// </summary>
    private void TickFunnel(float dt, CellWeather weather, FunnelHazard hazard, List<WeatherBody> here,
                            WeatherConfig cfg)
    {
        // Whether this episode has already been ruled out here.
        bool lifted = hazard.LiftedEpisode == weather.Episode;

        // A funnel stands only on a tornado cell with time left whose episode is not ruled out.
        if (weather.Kind != WeatherKind.Tornado || weather.Remaining <= 0 || lifted)
        {
            hazard.Funnel.Alive = false;
            return;
        }

        // When TrySpawn fails, it rules out the episode, so the next tick returns early at the
        // lifted check instead of retrying.
        if (!hazard.Funnel.Alive) TrySpawn(weather, hazard, here, cfg);
        if (!hazard.Funnel.Alive) return;

        var focus = hazard.Funnel.Ground;
        // This is the seed for the nearest visitor. The caller only passes non-empty groups, so
        // index 0 exists.
        var nearest = new Vector2(here[0].Player.Position.X, here[0].Player.Position.Z);
        float best = float.MaxValue;
        foreach (var b in here)
        {
            var p = new Vector2(b.Player.Position.X, b.Player.Position.Z);
            // Squared distance is enough for picking the nearest visitor and avoids a square root.
            float d = Vector2.DistanceSquared(p, focus);
            if (d < best) { best = d; nearest = p; }
        }

        TornadoMotion.Step(ref hazard.Funnel, dt, nearest,
            (x, z) => MountainAt(x, z), _terrain.SurfaceHeight,
            WorldScale.ToVoxels(cfg.TornadoLeashMetres), _random, cfg);

        if (hazard.Funnel.Age >= hazard.Funnel.Life) hazard.Funnel.Alive = false;

        // Foot is updated even on the tick the funnel dies, so it keeps the funnel's last ground
        // position.
        hazard.Foot = new Vector3(hazard.Funnel.Ground.X, hazard.Funnel.GroundY, hazard.Funnel.Ground.Y);

        // A funnel that ran out lifts for the rest of the episode.
        if (!hazard.Funnel.Alive)
        {
            // Ruling out the episode before DropFunnel stops the next tick from spawning a new
            // funnel in the same episode.
            hazard.LiftedEpisode = weather.Episode;
            DropFunnel(hazard);
        }
    }

    /// <summary>
    /// Tries to put a funnel down on standable ground. The spot lies within the spawn range of one
    /// visitor, who is picked at random. If none of the <see cref="SpawnTries"/> tries finds a spot,
    /// the episode is lifted for this cell.
    /// </summary>
    private void TrySpawn(CellWeather weather, FunnelHazard hazard, List<WeatherBody> here, WeatherConfig cfg)
    {
        // One anchor is drawn per attempt, and all SpawnTries tries circle that same visitor.
        var anchor = here[_random.Next(here.Count)].Player.Position;
        var anchorGround = new Vector2(anchor.X, anchor.Z);

        for (int t = 0; t < SpawnTries; t++)
        {
            float a = (float)(_random.NextDouble() * 2 * MathF.PI);
            // Lerp with a uniform draw picks a distance evenly between the minimum and maximum
            // spawn range in metres. That distance is then turned into voxels.
            float metres = float.Lerp(cfg.TornadoSpawnMinMetres, cfg.TornadoSpawnMaxMetres,
                (float)_random.NextDouble());
            var spot = anchorGround + new Vector2(MathF.Cos(a), MathF.Sin(a)) * WorldScale.ToVoxels(metres);

            if (Standable(spot)) { TouchDown(weather, hazard, spot, cfg); return; }
        }

        hazard.LiftedEpisode = weather.Episode; // this episode had its chance here
    }

    private void TouchDown(CellWeather weather, FunnelHazard hazard, Vector2 spot, WeatherConfig cfg)
    {
        // These names are misleading: floor is the spot's X column and bottom is its Z column,
        // because the Vector2 stores Z in Y.
        var floor = (int)MathF.Floor(spot.X);
        var bottom = (int)MathF.Floor(spot.Y);
        var heading = (float)(_random.NextDouble() * 2 * MathF.PI);
        float spin = _random.NextDouble() < 0.5 ? -cfg.TornadoSpinRadiansPerSecond : cfg.TornadoSpinRadiansPerSecond;
        // The top of the ground under the spot.
        float groundY = _terrain.SurfaceHeight(floor, bottom);
        // The funnel lives for what is left of the episode, and for at least a second.
        hazard.Funnel = TornadoState.TouchDown(spot, groundY, heading, MathF.Max(1, weather.Remaining), spin);
        hazard.Foot = new Vector3(spot.X, groundY, spot.Y);
        FunnelsMade++;
    }

    /// <summary>
    /// Debug command: touches a funnel down at a chosen spot. It goes through the same
    /// <see cref="TouchDown"/> that the spawn uses. It does not consume a budget.
    /// </summary>
    public void TouchDownForChecks(WeatherCell cell, Vector2 spot, double time)
    {
        var weather = _book.Get(cell, time);
        var hazard = HazardOf(cell);
        // Clearing the ruled-out episode keeps the next tick's TickFunnel from killing the forced
        // funnel on sight. That only holds while the cell's weather is a tornado with time left.
        hazard.LiftedEpisode = -1;
        TouchDown(weather, hazard, spot, WeatherTuning.Current);
    }

    /// <summary>Ground a funnel may stand on: not mountain, not beyond the world's rings, and
    /// with no water on top.</summary>
    private bool Standable(Vector2 spot)
    {
        var x = (int)MathF.Floor(spot.X);
        var z = (int)MathF.Floor(spot.Y);
        if (MountainAt(x, z)) return false;
        if (WorldRings.Beyond(x, z)) return false;
        var bottom = _terrain.SurfaceHeight(x, z);
        // Only the block directly on top of the surface is checked for water.
        var above = _ground.GetBlock(x, bottom + 1, z);
        return above != BlockType.Water && above != BlockType.WaterBlock;
    }

    /// <summary>Mountain by biome and natural height.</summary>
    private bool MountainAt(int x, int z) =>
        WeatherGates.IsMountain(_terrain.BiomeAt(x, z), _terrain.NaturalHeight(x, z));

    /// <summary>
    /// Lightning for one cell. The visitors are taken in id order. A visitor within the strike
    /// radius of an earlier leader is shadowed, and its clock stays frozen. Every other visitor
    /// becomes a leader, and its storm clock may throw a strike around it.
    /// </summary>
    private void TickStrikes(float dt, CellWeather weather, FunnelHazard hazard, List<WeatherBody> here,
                             WeatherConfig cfg)
    {
        // A lifted tornado reads as its fallback sky.
        var sky = Told(weather, hazard);
        float mean = cfg.StrikeMeanSeconds.Of(sky.Kind);
        float radius = cfg.StrikeRadiusMetres.Of(sky.Kind);
        // Kinds with no radius of their own still need a shadow range for the leaders, so they
        // borrow the storm's.
        if (radius <= 0) radius = cfg.StrikeRadiusMetres.Storm; // fall back to the storm's radius

        _leaders.Clear();
        // Sorting by id makes the choice of leaders repeatable for a given set of bodies. The sort
        // also reorders the shared group list itself.
        here.Sort((a, b) => a.Id.CompareTo(b.Id));
        foreach (var body in here)
        {
            bool shadowed = false;
            foreach (var leader in _leaders)
            {
                var d = body.Player.Position - leader.Player.Position;
                // Multiplying by 0.5 converts voxels to metres, the same scale used for grab reach
                // and hurt radius.
                if (MathF.Sqrt(d.X * d.X + d.Z * d.Z) * 0.5f <= radius) { shadowed = true; break; }
            }

            // The clock is created lazily from the shared Random, so every draw stays on the one
            // seed.
            body.Storm ??= new StormClock(_random);

            if (shadowed)
            {
                // Frozen, not reset.
                body.Storm.MeanSeconds = 0;
                body.Storm.Tick(dt);
                continue;
            }

            _leaders.Add(body);
            // Stronger sky flashes more often.
            body.Storm.MeanSeconds = mean <= 0 ? 0 : mean / MathF.Max(0.05f, sky.Strength);
            // The strike is centred on the leader, so it can also hit the shadowed visitors
            // nearby.
            if (body.Storm.Tick(dt)) Strike(body, weather, sky, radius, cfg);
        }
    }

    private void Strike(WeatherBody centre, CellWeather weather, WeatherReport sky, float radiusMetres,
                        WeatherConfig cfg)
    {
        // A lightning storm lands a share of its strikes near the leader. All other strikes land
        // anywhere within the radius.
        float reach = sky.Kind == WeatherKind.LightningStorm && _random.NextDouble() < cfg.StrikeNearShare
            ? 12f
            : radiusMetres;
        float a = (float)(_random.NextDouble() * 2 * MathF.PI);
        // The square root of a uniform draw spreads strikes evenly over the disc's area instead of
        // bunching them at the centre.
        float rMetres = reach * MathF.Sqrt((float)_random.NextDouble());

        // One voxel above the top of the ground at the strike point.
        float ox = centre.Player.Position.X + MathF.Cos(a) * WorldScale.ToVoxels(rMetres);
        float oz = centre.Player.Position.Z + MathF.Sin(a) * WorldScale.ToVoxels(rMetres);
        float groundY = _terrain.SurfaceHeight((int)MathF.Floor(ox), (int)MathF.Floor(oz)) + 1;

        StrikeAt(weather.Cell, new Vector3(ox, groundY, oz), _random.Next(), cfg);
    }

    /// <summary>
    /// Debug command: queues a strike at a chosen foot. It is applied at the start of the next
    /// tick, before that tick's own rolls.
    /// </summary>
    public void QueueStrikeForChecks(WeatherCell cell, Vector3 foot, int seed) => _queued.Add(new WeatherStrike(cell, foot, seed));

    /// <summary>
    /// A strike at a chosen ground foot. It hurts every active player within the strike's hurt
    /// radius who is alive, is not flying and has open sky above.
    /// </summary>
    /// <param name="config">Already read by the tick above, so a native strike does not read it again.</param>
    private void StrikeAt(WeatherCell cell, Vector3 foot, int seed, WeatherConfig? config = null)
    {
        var cfg = config ?? WeatherTuning.Current;
        StrikesMade++;
        Strikes.Add(new WeatherStrike(cell, foot, seed));
        // A zero damage setting still records and counts the strike for display, but hurts nobody.
        if (cfg.StrikeDamage <= 0) return;

        foreach (var body in _active)
        {
            var player = body.Player;
            var at = player.Position;
            if (Vector2.Distance(new Vector2(at.X, at.Z), new Vector2(foot.X, foot.Z))
                * 0.5f > cfg.StrikeHurtRadiusMetres) continue;
            if (!player.IsAlive || player.FlyMode) continue;

            // Only a player with open sky above is struck.
            var feetX = (int)MathF.Floor(at.X);
            // The roof is probed from the voxel at head height, not at the feet.
            var feetY = (int)MathF.Floor(at.Y + Player.Height);
            var feetZ = (int)MathF.Floor(at.Z);
            // 512 is how far up the sky probe looks for cover.
            if (SkyCover.Probe(_ground, feetX, feetY, feetZ, 512,
                               Overhead.AnythingSolid) != Cover.Open) continue;

            player.ApplyDamage(cfg.StrikeDamage, new Vector3(0, WorldScale.ToVoxels(6), 0),
                null, criticalHit: true, playHurtSound: false);
            Effects.Add(new WeatherEffect(body, WeatherEffectKind.Struck, cfg.StrikeDamage));
        }
    }

    /// <summary>The grab, the hold and the throw.</summary>
    /// <remarks>
    ///   <para>
    ///   A body that is already held stays held until it leaves the world, dies or the funnel dies.
    ///   Otherwise a free body off cooldown is checked against every live funnel within grab range.
    ///   The funnel's carry sets how far up the roof over the body is looked for.
    ///   </para>
    ///   <para>
    ///   The decision itself is made by <see cref="TornadoGrab"/>. If it says eject-then-grab, the
    ///   body is first thrown from its machine.
    ///   </para>
    /// </remarks>
    private void TickGrip(float dt, WeatherBody body, WeatherConfig cfg)
    {
        // The cooldown counts down for every body, held or not, and is clamped at zero.
        if (body.GrabCooldown > 0) body.GrabCooldown = MathF.Max(0, body.GrabCooldown - dt);

        bool underneath = body.InWorld && !body.Underground && body.Arrived;
        var hazard = body.HeldBy;

        // Held: leaving the world, dying or the funnel vanishing releases the body, and its
        // cooldown starts.
        if (hazard is not null)
        {
            if (!underneath || !body.Player.IsAlive || !hazard.Funnel.Alive)
                body.Release(cfg.TornadoGrabCooldownSeconds);
            else Hold(dt, body, hazard, cfg);
            return;
        }

        // A free body needs to be above ground, alive and off cooldown before any funnel is tried.
        if (!underneath || !body.Player.IsAlive || body.GrabCooldown > 0) return;

        foreach (var hazard2 in _hazards.Values)
        {
            if (!hazard2.Funnel.Alive) continue;
            // Measured on the ground plane.
            var at = body.Player.Position;
            float reach = Vector2.Distance(new Vector2(at.X, at.Z), hazard2.Funnel.Ground) * 0.5f;
            if (reach > cfg.TornadoGrabRadiusMetres) continue;

            var carry = TornadoLaunch.CarryFor(hazard2.Intensity, cfg);

            // The roof over the player's own column, searched only as far up as the carry reaches.
            var feetX = (int)MathF.Floor(at.X);
            var feetY = (int)MathF.Floor(at.Y + Player.Height);
            var feetZ = (int)MathF.Floor(at.Z);
            int? roof = SkyCover.RoofAbove(_ground, feetX, feetY, feetZ,
                                           feetY + WorldScale.ToVoxelsInt(carry), Overhead.AnythingSolid);
            // The gap to the roof is given in metres. With no roof within the carry range, the
            // column reads as unbounded.
            float column = roof.HasValue ? MathF.Max(0f, (roof.Value - feetY) * 0.5f)
                                         : float.PositiveInfinity;

            // When Riders is not wired, the body reads as neither flying nor mounted.
            var riders = Riders?.Invoke(body.Player) ?? (false, false);
            var decision = TornadoGrab.Decide(new GrabSite(body.Player.IsAlive, body.Player.FlyMode,
                riders.Flying, riders.Mounted, column,
                reach, false, body.GrabCooldown, hazard2.Intensity, at.Y), cfg);
            if (decision.Verdict == GrabVerdict.Skip)
                continue; // the next funnel may still take them

            if (decision.Verdict == GrabVerdict.EjectThenGrab)
                ThrowFromMachine?.Invoke(body.Player);

            body.HeldBy = hazard2;
            body.HeldSeconds = 0f;
            body.HeldFrames = 0;
            body.Sinking = 0;
            body.CarryMetres = decision.CarryMetres;
            body.GrabY = at.Y;
            Effects.Add(new WeatherEffect(body, WeatherEffectKind.Caught, decision.CarryMetres));
            // A body is caught by at most one funnel per tick. The first funnel that does not
            // decline keeps it.
            return;
        }
    }

    /// <summary>
    /// Holds a caught body. It springs the body onto the funnel's swirl and lifts it. The body is
    /// thrown outward and released, with its cooldown started, in any of four cases: it has
    /// reached its carry height, it keeps sinking, it has been held long enough, or the funnel has
    /// died.
    /// </summary>
    private void Hold(float dt, WeatherBody body, FunnelHazard hazard, WeatherConfig cfg)
    {
        var player = body.Player;

        // Sampled before any push below.
        var fall = player.Velocity.Y;

        body.HeldSeconds += dt;
        body.HeldFrames++;

        // The swirl around the funnel, with a spring towards a bit beyond its radius at the
        // player's height.
        var pos = player.Position;
        var away = new Vector2(pos.X, pos.Z) - hazard.Funnel.Ground;
        float distance = away.Length();
        // A body exactly on the funnel's axis gets an arbitrary +X outward direction, which avoids
        // dividing by zero.
        var outward = distance > 1e-3f ? away / distance : new Vector2(1, 0);
        var swirl = new Vector2(-outward.Y, outward.X) * (hazard.Funnel.Spin < 0 ? -1f : 1f);
        float targetDistance = 1.1f * TornadoShape.RadiusAt(pos.Y, hazard.Funnel.GroundY, cfg);
        float spring = WorldScale.ToVoxels(MaxSpringMetresPerSecond);
        // The spring pulls the body towards 1.1 times the funnel's radius, at SpringPerSecond per
        // voxel of error. It is clamped to ±20 m/s, converted to voxels.
        float inward = System.Math.Clamp((targetDistance - distance) * SpringPerSecond, -spring, spring);
        // The lift runs from 12 m/s at intensity 0 to 24 m/s at intensity 1.
        float lift = WorldScale.ToVoxels(12f + 12f * hazard.Intensity);
        var push = swirl * WorldScale.ToVoxels(12f) + outward * inward;
        player.Hurl(new Vector3(push.X, lift, push.Y));

        // Counts the frames in a row in which the held body was not rising.
        body.Sinking = body.HeldFrames > 1 && fall <= 0f ? body.Sinking + 1 : 0;

        // Height gained is measured in metres from where the body was grabbed.
        bool reached = (pos.Y - body.GrabY) * 0.5f >= body.CarryMetres;
        // Two frames in a row without rising end the hold early.
        bool helpless = body.Sinking >= 2;
        if (!reached && !helpless && body.HeldSeconds < cfg.TornadoHoldSeconds && hazard.Funnel.Alive)
            return;

        // Thrown outward from the funnel, and up.
        var launch = outward * WorldScale.ToVoxels(cfg.TornadoThrowMetresPerSecond);
        player.Hurl(new Vector3(launch.X, WorldScale.ToVoxels(cfg.TornadoThrowUpMetresPerSecond), launch.Y));
        body.Release(cfg.TornadoGrabCooldownSeconds);
        Effects.Add(new WeatherEffect(body, WeatherEffectKind.Thrown, 0f));
    }
}
