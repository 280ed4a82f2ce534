using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Entities;

/// <summary>
/// Keeps the holds' garrisons, bosses and residents. A hold's resident is seated when the
/// player comes within waking range and put down again once the player is past sleeping range.
/// </summary>
public sealed partial class PoiKeeper
{
    // The holds' bosses, for the completion checks.
    internal List<Mob> BossesForChecks(PoiFeature feature) =>
        _bossesUp.TryGetValue((feature.SiteX, feature.SiteZ), out List<(int Marker, Mob Mob)> up)
            ? up.Where(u => u.Mob.IsAlive).Select(u => u.Mob).ToList()
            : [];
    internal bool AwakeForChecks(PoiFeature feature) =>
        _awake.ContainsKey((feature.SiteX, feature.SiteZ));

    /// <summary>The residents seated at each hold right now. Read-only - the completion checks
    /// look at what the hold has.</summary>
    internal IReadOnlyDictionary<(int X, int Z), Villager> ResidentsForChecks => _residents;

    /// <summary>The bait sold at a tier: tiers up to 2 take the first bait, up to 4 the second,
    /// anything higher the third.</summary>
    public static string BaitFor(int tier) => Tackle.BaitIds[tier <= 2 ? 0 : tier <= 4 ? 1 : 2];

    /// <summary>What a fisherman carries: a fishing pole and the bait for his tier.</summary>
    public static List<string> FishermanStock(int tier) => ["fishing_pole", BaitFor(tier)];

    /// <summary>The fisherman's NPC type: his lines, and a merchant who buys anything and is
    /// stocked for the tier.</summary>
    public static NpcTypeBlueprint FishermanType(int tier)
    {
        NpcTypeBlueprint type = new NpcTypeBlueprint { Id = FishermanTypeId, Name = "Fisherman" };
        type.Dialogue = ["THE RIVER FEEDS ME, AND IT CAN FEED YOU. A POLE, SOME BAIT, AND PATIENCE.", "CAST FROM THE END OF MY DOCK. KEEP THE LURE STILL, THEN GIVE IT A LITTLE TWITCH.", "BETTER BAIT, BETTER FISH. THE FARTHER FROM HOME, THE FINER THE BAIT I CAN GET.", "FINER BAIT TAKES A STEADY HAND. LEVEL YOUR FISHING TO CAST WITH IT.", "BRING ME WHAT YOU CATCH, IF YOU LIKE. I PAY FAIR FOR FISH."];
        type.Merchant = new MerchantSpec { Kind = MerchantKind.Anything, Stock = FishermanStock(tier) };
        return type;
    }

    /// <summary>Seats a hold's resident at the spot its first building names.</summary>
    private void SeatResident(PoiFeature feature)
    {
        (int, int) key = (feature.SiteX, feature.SiteZ);
        // A hold already seated is left alone, so calling this every frame within waking range
        // never adds a second resident.
        if (_residents.ContainsKey(key) || Villagers == null) return;
        // Only the fisherman is a resident the keepers know; any other name is not seated.
        if (!string.Equals(feature.Blueprint.Resident, Fisherman, StringComparison.OrdinalIgnoreCase))
            return;
        (Vector3 spot, float facing)? at = ResidentSpot(feature);
        // Without a spot there is nothing to seat, and the key stays absent so a later visit tries
        // again.
        if (at is not (Vector3 spot, float facing)) return;     // no spot mapped - no one settles
        // Mixes both site coordinates into one seed, so each hold always yields the same name and
        // look across sessions; the casts to uint keep negative coordinates from sign-extending.
        ulong seed = (uint)feature.SiteX * 0x9E3779B97F4A7C15UL ^ (uint)feature.SiteZ * 0xC2B2AE3D27D4EB4FUL ^ 0xF15BUL;
        string folk = VillagerBodies.FolkKey(seed >> 7, Gender.Male);    // his region's 2D look
        int tier = WorldRings.TierAt(feature.SiteX, feature.SiteZ);
        // A library body takes precedence; otherwise he is built from the seed.
        NpcTypeBlueprint boss = Kept(FishermanType(tier));
        // The seed with its low bit forced to 1 is never zero, and it is the same seed the look
        // uses, so name and look stay paired for a site.
        Villager resident = FromTheLibrary(boss, feature, spot, facing) ?? new Villager(
            boss, FishermanTypeId, PersonNames.From(seed | 1UL, Gender.Male), feature.Blueprint.Name,
            key, spot, facing, folk, Gender.Male);
        Villagers.Add(resident);
        _residents[key] = resident;
    }

    /// <summary>Sends a hold's living garrison away and puts its bosses down.</summary>
    internal void SleepForChecks(PoiFeature feature)
    {
        (int, int) key = (feature.SiteX, feature.SiteZ);
        // Only a hold that was awake has a garrison to dismiss; dead members are skipped since
        // they are already gone.
        if (_awake.Remove(key, out List<(int Marker, Mob Mob)> up))
        {
            foreach ((int Marker, Mob Mob) entry in up.Where(p => p.Mob.IsAlive))
                _entities.Dismiss(entry.Mob);
        }
        // Bosses are put down even when the hold was not awake, so a stray boss list is still
        // cleared.
        PutTheBossesDown(key);
    }

    private void PutTheResidentDown((int, int) key)
    {
        // Removing from the map first means a second call for the same key does nothing and the
        // villager list is untouched.
        if (_residents.Remove(key, out Villager resident))
            Villagers?.Remove(resident);
    }

    /// <summary>Where the resident stands and which way he faces: the first building's NPC spawn
    /// cell if it has one, else two cells out from its door. A one-storey building's floor height
    /// wins when the spot's own ground is more than two blocks off it.</summary>
    internal static (Vector3 Spot, float Facing)? ResidentSpot(PoiFeature feature)
    {
        if (feature.Blueprint.Buildings.Count == 0) return null;
        PoiBuilding building = feature.Blueprint.Buildings[0];
        StructureDefinition definition = StructureLibrary.Find(building.Structure);
        if (definition == null) return null;
        (int originX, int originZ, _, _) = StructureFeature.Anchor(
            feature.SiteX + building.X, feature.SiteZ + building.Z, definition.SizeX, definition.SizeZ, building.Rotation);

        (int X, int Z) Cell(int lx, int lz) =>
            StructureFeature.Cell(originX, originZ, definition.SizeX, definition.SizeZ, building.Rotation, lx, lz);

        (int X, int Z) stand, look;
        if (definition.NpcSpawnX is int spawnX && definition.NpcSpawnZ is int spawnZ)
        {
            stand = Cell(spawnX, spawnZ);
            // Faces one cell further along X at the building's middle row, clamped so the look
            // cell never leaves the footprint.
            look = Cell(Math.Min(spawnX + 1, definition.SizeX - 1), definition.SizeZ / 2);
        }
        else
        {
            // Only the door is needed here, so the plains style is used for every biome; a null
            // prefab or missing door leaves no spot.
            IPrefab prefab = StructureLibrary.Prefab(building.Structure, BuildStyle.ForBiome(Biome.Plains));
            if (prefab == null) return null;
            var door = StructureFeature.DoorWorld(prefab, originX, originZ, building.Rotation);
            if (door is not { } d) return null;
            // Item3 and Item4 are taken as the door's outward step, so the resident stands two
            // cells outside it and faces back at the door.
            stand = (d.Item1 + d.Item3 * 2, d.Item2 + d.Item4 * 2);
            look = (d.Item1, d.Item2);
        }

        // A negative lift is treated as zero, so the spot is never sunk below the ground.
        int lift = Math.Max(0, building.Lift ?? 0);
        int y = feature.StandsAt(stand.X, stand.Z) + lift;
        if (definition.Storeys <= 1)
        {
            (int centreX, int centreZ) = Cell(definition.SizeX / 2, definition.SizeZ / 2);
            int floor = feature.StandsAt(centreX, centreZ) + lift;
            // On a one-storey building a slope under the stand cell is corrected to the floor:
            // ground at 12 against a floor at 9 puts him at 9.
            if (Math.Abs(y - floor) > 2) y = floor;
        }
        Vector3 spot = new Vector3(stand.X + 0.5f, y, stand.Z + 0.5f);
        // Atan2 takes Z first, so the angle is measured from +X toward +Z.
        float facing = MathF.Atan2(look.Z - stand.Z, look.X - stand.X);
        return (spot, facing);
    }

    /// <summary>Seats the residents of holds within waking range and puts down those past
    /// sleeping range.</summary>
    public void SeatResidentsNear(Vector3 position)
    {
        foreach (PoiFeature feature in Nearby(position))
        {
            if (!string.Equals(feature.Blueprint.Resident, Fisherman, StringComparison.OrdinalIgnoreCase))
                continue;
            float dx = feature.SiteX - position.X;
            float dz = feature.SiteZ - position.Z;
            // Squared distances avoid a square root; this is a flat check in X and Z that ignores
            // height.
            float distanceSq = dx * dx + dz * dz;
            // Between waking and sleeping range nothing changes, so a player pacing near the edge
            // does not seat and remove him over and over.
            if (distanceSq <= WakeRange * WakeRange)
                SeatResident(feature);
            else if (distanceSq > SleepRange * SleepRange)
                PutTheResidentDown((feature.SiteX, feature.SiteZ));
        }
    }

    public void PutAllResidentsDown()
    {
        // The keys are copied first because removing entries while walking the live key set would
        // throw.
        foreach ((int, int) key in _residents.Keys.ToList())
            PutTheResidentDown(key);
    }

    private static readonly float WakeRange = WorldScale.ToVoxels(70f);
    /// <summary>
    /// Sleeping range is 1.6 times waking range, the gap that makes the band above.
    /// </summary>
    internal static readonly float SleepRange = WakeRange * 1.6f;
    private static readonly float GatherArrivedVoxels = WorldScale.ToVoxels(0.6f);
    private static readonly AreaClearingRules DefaultRules = AreaClearingRules.Default;
    internal static readonly string[] PersonDesigns = ["carpenter", "engineer", "armorer", "mayor", "merchant"];

    private sealed class Hold
    {
        public Villager Trader;
        public Mob TraderMob;
        public PoiFeature Feature;
        public bool SiegeStood;
        public bool Told;

        // The garrison's people, plus the trader's mob when he has one.
        public IEnumerable<Mob> Fighters =>
            People.Select(p => p.Mob).Concat(TraderMob != null ? new[] { TraderMob } : Array.Empty<Mob>());

        public readonly List<(int Marker, Mob Mob)> People = new();
        public readonly List<(int Marker, Mob Mob)> Besiegers = new();
        public readonly Dictionary<Mob, Vector3> Bound = new();
        public readonly Dictionary<Mob, float> Rest = new();
        public readonly Dictionary<Mob, float> Strolling = new();
        public readonly Dictionary<Mob, Mob> FoeOf = new();
        public readonly Dictionary<Mob, (Vector3, Vector3)> Gathered = new();
        public List<Vector3> Spots = [];
        // Every fighter's base health, captured once when the hold wakes.
        public readonly Dictionary<Mob, float> BaseHealth = new();
        public readonly Dictionary<Mob, float> BlowFactor = new();
    }

    private sealed class Crowd
    {
        public readonly List<(int, Mob)> Live;
        public readonly Dictionary<object, double> Counted;
        public readonly HashSet<object> Inside;
        public readonly HashSet<object> Mates;
        public Player Waker;
        public object WakerId;
        public int Steps;
        public int Grown;
        public Crowd(List<(int, Mob)> live)
        {
            Live = live;
            Counted = new Dictionary<object, double>();
            Inside = new HashSet<object>();
            Mates = new HashSet<object>();
        }
    }
}
