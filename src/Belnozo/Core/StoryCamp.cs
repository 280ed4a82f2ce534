using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using NumericsVector2 = System.Numerics.Vector2;
using Belnozo;
using Belnozo.Core;
using Belnozo.Core.Intro;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>The states Blackstake Hold stands in: absent, the live camp, and the burned one.</summary>
public enum CampState
{
    /// <summary>No state owned.</summary>
    Absent,
    Live,
    Burned,
}

/// <summary>Blackstake Hold's place.</summary>
public static class StoryCamp
{
    /// <summary>The plan identity of the live camp.</summary>
    public const string LiveId = "poi_blackstake_hold";
    /// <summary>The plan identity of the burned one.</summary>
    public const string BurnedId = "poi_blackstake_hold_burned";
    /// <summary>The layer the camp's features arrive in.</summary>
    public const string LayerKey = "blackstake_hold";

    /// <summary>How close to the player's town the camp may lie, and how far - in metres.</summary>
    public const float NearestMetres = 350f, FarthestMetres = 800f, BestMetres = 500f;
    /// <summary>The compass looks per ring.</summary>
    public const int Bearings = 24;
    /// <summary>How many plans one look is allowed, best ranked first.</summary>
    public const int PlansPerLook = 40;
    /// <summary>The empty space kept off what stands already.</summary>
    public const float KeepOff = 24f;
    /// <summary>What a place cut off on foot costs in the ranking.</summary>
    private const float NoWalk = 400f;

    public const float BurnWaitSeconds = 12f;
    public const float FireOverGroundMetres = 0.4f;
    public const int BurnReadyColumns = 2;

    private static int V(float metres) => (int)MathF.Round(WorldScale.ToVoxels(metres));

    /// <summary>Whether a placed site is the hold.</summary>
    public static bool Owns(string poi) => poi == LiveId;

    /// <summary>The state read from the quest: finished is the burned camp, on the live one, and neither the absent one.</summary>
    public static CampState StateOf(QuestKeeper quests) =>
        !quests.Finished("payback") ? (quests.IsOn("payback") ? CampState.Live : CampState.Absent)
            : CampState.Burned;
    /// <summary>The state a saved world last wore, read from its quest records.</summary>
    public static CampState StateOf(IEnumerable<SavedQuest> saved)
    {
        // The hold is absent unless a payback record says otherwise.
        var state = CampState.Absent;
        foreach (var record in saved ?? Array.Empty<SavedQuest>())
            if (record.Id == "payback" && record.Step != -3)
            {
                // Any other negative step means the quest is finished, and this returns at once,
                // so later records cannot turn a burned camp back to live.
                if (record.Step < 0) return CampState.Burned;
                state = CampState.Live;
            }
        return state;
    }

    /// <summary>The state the world wears right now.</summary>
    public static CampState Standing(CampState own, bool inAPartysScene, bool burning) =>
        !inAPartysScene ? (burning && own == CampState.Live ? CampState.Burned : own) : CampState.Live;

    /// <summary>
    /// Uses non-short-circuit '&amp;', so all three conditions are evaluated every time.
    /// </summary>
    public static bool BurnsUnderTheBlack(PaybackStage stage, bool gunslingerFallen, bool questOn) => stage == PaybackStage.Leaving & gunslingerFallen & questOn;

    /// <summary>The plan identity for a state, or null when none stands.</summary>
    public static string PoiOf(CampState state) => state switch { CampState.Live => LiveId, CampState.Burned => BurnedId, _ => null };

    /// <summary>The place the hold stands on, with its keep reserved; null when there is none.</summary>
    public static SavedStorySite Keep(TerrainGenerator g, SavedStoryTown town, IReadOnlyList<SavedStorySite> saved)
    {
        // Any failure while choosing or reserving is logged and yields null, so the caller sees
        // the same result as having no place.
        try
        {
            // A saved site wins over choosing again, which keeps the hold in one spot across
            // loads.
            var placed = saved.FirstOrDefault(s => Owns(s.Poi));
            if (placed == null && town != null) placed = Choose(g, town);
            if (placed == null)
            {
                Console.WriteLine(town == null ? "Story: no story's town - Blackstake Hold has no place." : $"Story: no place out of {town.Name} will take Blackstake Hold.");
                return null;
            }
            // A saved site is reserved as well as a freshly chosen one, because the cleared
            // features are not kept in the save.
            Reserve(g, placed);
            return placed;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Story: Blackstake Hold's place could not be kept: " + ex.GetBaseException().Message);
            return null;
        }
    }

    /// <summary>Clears the features around the site by the live camp's reach plus the off-keep.</summary>
    public static void Reserve(TerrainGenerator g, SavedStorySite site)
    {
        PoiBlueprint poi = Blueprint(LiveId);
        // Without a blueprint the reserve still clears a 60-metre reach.
        int reach = poi != null ? poi.Reach() : V(60f);
        g.Features.Clear(site.X, site.Z, site.X, site.Z, (float)reach + KeepOff);
    }

    /// <summary>The compass: which ring, at which bearing, plans and ranks best on walk, relief and distance - or null when none does.</summary>
    public static SavedStorySite Choose(TerrainGenerator g, SavedStoryTown town, Dictionary<string, int> tally = null)
    {
        // The rejection counts go into the caller's tally when one is given, so they can be
        // reported afterwards.
        tally ??= new Dictionary<string, int>();
        // The burned blueprint is looked up only when the live one exists; both are needed to
        // place the hold.
        PoiBlueprint live = Blueprint(LiveId), burned = live == null ? null : Blueprint(BurnedId);
        if (live == null || burned == null || StoryFarmstead.Source(g) is not { } source) return null;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var home = new NumericsVector2(town.X + 0.5f, town.Z + 0.5f);
        int spread = live.Reach();

        var compass = new List<(float Score, int X, int Z, int Turn)>();
        // Rings run from 350 to 800 metres in 25-metre steps, which is 19 rings. The 0.01 lets the
        // 800 ring survive float drift. Across 24 bearings this gives 456 looks.
        for (float ring = NearestMetres; ring <= FarthestMetres + 0.01f; ring += 25f)
            for (int bearing = 0; bearing < Bearings; bearing++)
            {
                float angle = bearing * MathF.PI * 2f / KeepOff;
                var point = home + new NumericsVector2(MathF.Cos(angle), MathF.Sin(angle)) * V(ring);
                int x = (int)MathF.Floor(point.X), z = (int)MathF.Floor(point.Y);
                // Points whose natural height is 94 or lower are rejected before any planning is
                // done.
                if (g.NaturalHeight(x, z) <= 94) { Said("its middle is at the sea's height"); continue; }
                float walk = StoryFarmstead.WalkCost(g, home, point, out string cutOff);
                // A cut-off walk costs a flat 400, so it ranks behind most reachable places
                // without being ruled out.
                if (cutOff != null) walk = NoWalk;
                // A 450-metre ring with relief 3 and a walk cost of 10 scores 50 + 6 + 10 = 66,
                // and lower is better.
                var score = MathF.Abs(ring - BestMetres) + StoryFarmstead.Relief(g, x, z, spread) * 2f + walk;
                compass.Add((score, x, z, StoryFarmstead.TurnFacing(home - point)));
            }

        int planned = 0;
        foreach (var look in compass.OrderBy(s => s.Score))
        {
            int x = look.X, z = look.Z;
            // Only the 40 best-ranked looks are planned, since planning a look is the expensive
            // step.
            if (++planned > PlansPerLook) { Said("the look gave up planning"); break; }
            // The burned camp is planned at the same place, turned the same way.
            List<WorldFeature> liveFeatures = source.PlanStory(live.Turned(look.Turn), x, z, vetted: true, refused: a => Said(a));
            if (liveFeatures == null) continue;
            var liveSite = liveFeatures.OfType<PoiFeature>().FirstOrDefault();
            if (liveSite == null) { Said("it has no ground of its own"); continue; }
            if (StoryFarmstead.SomethingPlanned(g, liveSite)) { Said("something else is planned there"); continue; }
            if (WildWithheld(g, x, z, spread)) { Said("a wild place would be taken away for it"); continue; }
            // The burned camp only has to stand somewhere, so it is planned without strictness,
            // but it must still succeed for the place to be taken.
            if (source.PlanStory(burned.Turned(look.Turn), x, z, vetted: false) == null) { Said("the burned camp will not stand there"); continue; }
            float metres = NumericsVector2.Distance(home, new NumericsVector2(x + 0.5f, z + 0.5f)) * 0.5f;
            Console.WriteLine($"Story: Blackstake Hold's place chosen {metres:F0} m out of {town.Name}, at {x}, {z}, turned {look.Turn} ({watch.Elapsed.TotalSeconds:F1} s).");
            return new SavedStorySite { Poi = LiveId, X = x, Z = z, Turn = look.Turn };
        }
        Console.WriteLine($"Story: no place out of {town.Name} will take Blackstake Hold ({watch.Elapsed.TotalSeconds:F1} s; turned down: {StoryFarmstead.Said(tally)}).");
        return null;

        // A local helper that counts each reason a look was turned down.
        void Said(string why) => tally[why] = tally.GetValueOrDefault(why) + 1;
    }


    /// <summary>Whether a wild place of the world's own would be taken away for a story place to stand here.</summary>
    private static bool WildWithheld(TerrainGenerator g, int x, int z, int reach)
    {
        float keep = reach + KeepOff;
        // The search square reaches 256 past the keep, so wild sites lying outside it whose own
        // reach comes back inside are still found.
        int near = (int)keep + 256;
        var placed = new List<WorldFeature>();
        g.Features.Collect(new RectI(x - near, z - near, x + near, z + near), placed);
        foreach (var wild in placed)
        {
            if (wild.WildPoi is not { } site) continue;
            float dx = site.X - x, dz = site.Z - z, block = keep + site.Reach;
            // Blocked when the distance is at most the sum of both reaches: with reaches 40 and
            // 30, a site at (60, 80) is 100 away against a limit of 70, so it is not blocked.
            if (dx * dx + dz * dz <= block * block) return true;
        }
        return false;
    }

    /// <summary>
    /// Keyed weakly by generator, so the plans are dropped when their generator is.
    /// </summary>
    private static readonly ConditionalWeakTable<TerrainGenerator, Dictionary<(int X, int Z, int Turn, CampState State), WorldFeature[]>> Planned = new();

    /// <summary>One version's features at the hold - planned once per (spot, turn, state).</summary>
    public static IReadOnlyList<WorldFeature> FeaturesFor(TerrainGenerator g, SavedStorySite site, CampState state)
    {
        string poi = PoiOf(state);
        if (poi == null) return Array.Empty<WorldFeature>();
        // The lock is taken on this generator's dictionary, so threads planning for the same world
        // wait for each other.
        Dictionary<(int, int, int, CampState), WorldFeature[]> at = Planned.GetValue(g, _ => new Dictionary<(int, int, int, CampState), WorldFeature[]>());
        lock (at)
        {
            var key = (site.X, site.Z, site.Turn, state);
            if (at.TryGetValue(key, out WorldFeature[] placed)) return placed;
            PoiBlueprint blueprint = Blueprint(poi);
            var source = blueprint != null ? StoryFarmstead.Source(g) : null;
            placed = blueprint == null || source == null ? Array.Empty<WorldFeature>()
                : (source.PlanStory(blueprint.Turned(site.Turn), site.X, site.Z, vetted: false) ?? new List<WorldFeature>()).ToArray();
            if (placed.Length == 0) Console.WriteLine($"Story: {poi} could not be planned at {site.X}, {site.Z}.");
            // Empty results are cached too, so a spot that failed to plan is neither planned nor
            // logged again.
            at[key] = placed;
            return placed;
        }
    }

    /// <summary>Sets the hold's layer to a state's features.</summary>
    /// <returns>What the call changed; null when the content is identical.</returns>
    public static RectI? Lay(TerrainGenerator g, SavedStorySite site, CampState state) => g.Features.SetLayer(LayerKey, FeaturesFor(g, site, state));

    /// <summary>The bounds of both versions' features together.</summary>
    public static RectI? Area(TerrainGenerator g, SavedStorySite site) => FeaturePlanner.BoundsOf(FeaturesFor(g, site, CampState.Live).Concat(FeaturesFor(g, site, CampState.Burned)));

    private static PoiBlueprint Blueprint(string id)
    {
        PoiBlueprint poi = PoiPlacementSource.Pois.Find(id);
        if (poi is not { Story: true }) { Console.WriteLine($"Story: the POI library holds no story place '{id}'."); return null; }
        return poi;
    }
}

/// <summary>Blackstake Hold's version grounds: the chunks each version changes over the shared ground.</summary>
public sealed class StoryCampGround
{
    public SavedStorySite Site { get; }
    public RectI Area { get; }

    private readonly Dictionary<ChunkPos, BlockType[]> _live = new();
    private readonly Dictionary<ChunkPos, BlockType[]> _burned = new();

    /// <summary>How many chunks the state changes.</summary>
    public int Chunks(CampState state) => state switch { CampState.Live => _live.Count, CampState.Burned => _burned.Count, _ => 0 };

    private StoryCampGround(SavedStorySite site, RectI area) { Area = area; Site = site; }

    /// <summary>Bakes both versions, keeping only the chunks each version changes against the bare ground.</summary>
    public static StoryCampGround Make(TerrainGenerator g, SavedStorySite site)
    {
        RectI? where = StoryCamp.Area(g, site);
        // Without bounds there is no ground to bake, and the result is null.
        if (where is not { } area) return null;
        var toward = new StoryCampGround(site, area);
        var live = StoryCamp.FeaturesFor(g, site, CampState.Live);
        var burned = StoryCamp.FeaturesFor(g, site, CampState.Burned);
        // Chunks are 32 voxels wide; FloorDiv keeps negative coordinates in the right chunk.
        int cx0 = VoxelWorld.FloorDiv(area.MinX, 32), cx1 = VoxelWorld.FloorDiv(area.MaxX, 32);
        int cz0 = VoxelWorld.FloorDiv(area.MinZ, 32), cz1 = VoxelWorld.FloorDiv(area.MaxZ, 32);
        for (int cz = cz0; cz <= cz1; cz++)
            for (int cx = cx0; cx <= cx1; cx++)
            {
                Chunk[] bare = Column(g, cx, cz), on;
                // The layer is applied only on this thread and only while the column generates, so
                // the shared features are left alone.
                using (g.Features.WithLayerOnThisThread("blackstake_hold", live)) on = Column(g, cx, cz);
                Keep(toward._live, bare, on);
                // Each version is compared against the same bare column, never against the other
                // version.
                using (g.Features.WithLayerOnThisThread("blackstake_hold", burned)) on = Column(g, cx, cz);
                Keep(toward._burned, bare, on);
            }
        return toward;
    }

    private static Chunk[] Column(TerrainGenerator g, int cx, int cz)
    {
        // A column is 16 chunks of 32 voxels, which is the 512 height limit checked when a block
        // is read.
        var column = new Chunk[16];
        var pad = g.ShapePad(cx * 32, cz * 32);
        try { for (int cy = 0; cy < column.Length; cy++) { column[cy] = new Chunk(new ChunkPos(cx, cy, cz)); g.GenerateFromPad(column[cy], pad); } }
        finally { pad.Return(); }
        return column;
    }

    private static void Keep(Dictionary<ChunkPos, BlockType[]> into, Chunk[] bare, Chunk[] version)
    {
        for (int h = 0; h < version.Length; h++)
            if (!version[h].IsEmpty || !bare[h].IsEmpty)
            {
                var raw = version[h].Raw;
                // Only differing chunks are kept, and they are cloned so the kept blocks stand
                // apart from the generated chunk.
                if (!raw.AsSpan().SequenceEqual(bare[h].Raw)) into[version[h].Pos] = (BlockType[])raw.Clone();
            }
    }

    /// <summary>The version's block where its chunk was kept; otherwise nothing.</summary>
    /// <returns>Whether the version answered at this block.</returns>
    public bool Differs(CampState state, int x, int y, int z, out BlockType block)
    {
        block = BlockType.Air;
        Dictionary<ChunkPos, BlockType[]> bed = state switch { CampState.Live => _live, CampState.Burned => _burned, _ => null };
        // Reads outside the area, outside heights 0 to 511, or for the absent state are left to
        // the shared ground.
        if (bed == null || !Area.Contains(x, z) || y < 0 || y >= 512) return false;
        var pos = new ChunkPos(VoxelWorld.FloorDiv(x, 32), VoxelWorld.FloorDiv(y, 32), VoxelWorld.FloorDiv(z, 32));
        if (!bed.TryGetValue(pos, out var bakedAt)) return false;
        // Masking with 31 gives the position within the chunk, and it stays correct for negative
        // coordinates because chunk positions are floored.
        block = bakedAt[Chunk.Index(x & 31, y & 31, z & 31)];
        return true;
    }

    /// <summary>What a version stands in over the shared ground: the shared ground itself when no state is owned.</summary>
    public IVoxelSource Over(IVoxelSource shared, CampState state) => state == CampState.Absent ? shared : new VersionGround(shared, this, state);

    private sealed class VersionGround : IVoxelSource
    {
        private readonly IVoxelSource shared;
        private readonly StoryCampGround camp;
        private readonly CampState state;

        public VersionGround(IVoxelSource shared, StoryCampGround camp, CampState state) { this.shared = shared; this.camp = camp; this.state = state; }

        /// <summary>
        /// Blocks the version does not hold fall through to the shared ground, while loading is
        /// always answered by the shared ground.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz) => camp.Differs(state, wx, wy, wz, out var block) ? block : shared.GetBlock(wx, wy, wz);
        public bool IsLoaded(int wx, int wy, int wz) => shared.IsLoaded(wx, wy, wz);
    }
}

/// <summary>A story place as the save keeps it.</summary>
public sealed class SavedStorySite
{
    public int X { get; set; }
    public int Z { get; set; }
    public int Turn { get; set; }
    public int? RestX { get; set; }
    public int? RestZ { get; set; }
    public string Poi { get; set; } = "";
}
