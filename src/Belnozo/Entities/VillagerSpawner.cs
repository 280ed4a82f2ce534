using System.Numerics;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Entities;

/// <summary>
/// The people a village stands: each trade in the building its type names, each street stall's
/// keeper at his stall, the mayor in the hall - or his assistant in his place where the player
/// holds the seat - and, through the village's <see cref="TownLife"/>, its townsfolk and guards.
/// Who stands where is worked out from the world's own buildings and the village's tier, so a
/// village is the same every time it is stood. <see cref="Populate"/> stands the villages near a
/// point and lets go of those left behind.
/// </summary>
public sealed class VillagerSpawner
{
    /// <summary>How near a village's well a point must come for its people to stand.</summary>
    public const float Range = 192f;

    private readonly TerrainGenerator _generator;
    private readonly ItemDatabase _items;
    private readonly MobDatabase _mobs;
    private readonly NpcTypeDatabase _types;

    /// <summary>The villages stood now, by site, with who they were stood as.</summary>
    private readonly Dictionary<(int X, int Z), Stood> _stood = new();

    private sealed class Stood(SettlementSite site, TownLife life, bool mayored, int tier)
    {
        public SettlementSite Site { get; } = site;
        public TownLife Life { get; } = life;
        public bool Mayored { get; set; } = mayored;
        public int Tier { get; set; } = tier;
    }

    public VillagerSpawner(TerrainGenerator generator, ItemDatabase items, MobDatabase mobs, NpcTypeDatabase types)
    {
        _generator = generator;
        _items = items;
        _mobs = mobs;
        _types = types;
    }

    /// <summary>Whether the player holds the seat at a village's well; null is nobody's.</summary>
    public Func<int, int, bool>? Mayored { get; set; }

    /// <summary>Told of the people a village let go of when it was stood again.</summary>
    public Action<List<Villager>>? TookOut { get; set; }

    /// <summary>The door desk the villages' people pass doors through.</summary>
    public NpcDoorDesk? Doors
    {
        get => _doors;
        set
        {
            _doors = value;
            foreach (Stood stood in _stood.Values) stood.Life.Doors = value;
        }
    }

    private NpcDoorDesk? _doors;

    /// <summary>The day of every village stood now.</summary>
    public IEnumerable<TownLife> Lives => _stood.Values.Select(s => s.Life);

    /// <summary>A type of the library by id.</summary>
    public NpcTypeBlueprint? TypeOf(string id) => _types.Find(id);

    /// <summary>Whether the people roster holds a design for a type.</summary>
    public bool HasDesign(NpcTypeBlueprint type) => _mobs.ForVillager(type.Id) != null;

    /// <summary>
    /// The buildings of a village as the world reads them: every structure whose footprint meets
    /// the village's disc, or its whole keep-out with <paramref name="wholeVillage"/>, nearest the
    /// well first.
    /// </summary>
    public static List<StructureFeature> BuildingsIn(TerrainGenerator generator, SettlementSite site, bool wholeVillage)
    {
        int reach = wholeVillage && float.IsFinite(site.KeepOut) ? (int)MathF.Ceiling(site.KeepOut) : site.Radius;
        var found = new List<WorldFeature>();
        generator.Features.Collect(new RectI(site.X - reach, site.Z - reach, site.X + reach, site.Z + reach), found);
        return found.OfType<StructureFeature>()
            .Where(b => b.Village == (site.X, site.Z) || b.Footprint.DistanceSquaredTo(site.X, site.Z) <= (long)reach * reach)
            .Distinct()
            .OrderBy(b => b.Footprint.DistanceSquaredTo(site.X, site.Z))
            .ThenBy(b => b.Name, StringComparer.Ordinal)
            .ThenBy(b => b.OriginX).ThenBy(b => b.OriginZ)
            .ToList();
    }

    /// <summary>Whether the mayor's assistant stands in the hall: where the player holds the seat and the library has him.</summary>
    public static bool AssistantStandsIn(NpcTypeDatabase types, bool mayored) =>
        mayored && (types.Find(LandDeeds.AssistantTypeId) != null
                    || NpcTypeDatabase.Shipped().Any(t => t.Id == LandDeeds.AssistantTypeId));

    /// <summary>Whether a type stands down: the mayor while his assistant stands in, the assistant otherwise.</summary>
    public static bool StandsDown(string typeId, bool assistantStandsIn) =>
        string.Equals(typeId, LandDeeds.MayorTypeId, StringComparison.OrdinalIgnoreCase) ? assistantStandsIn
        : string.Equals(typeId, LandDeeds.AssistantTypeId, StringComparison.OrdinalIgnoreCase) && !assistantStandsIn;

    /// <summary>
    /// The name a trade has always gone by at a village: its design's own where it names one,
    /// else one drawn from the village and the trade.
    /// </summary>
    public static string NameFor(NpcTypeBlueprint type, MobBlueprint? design, (int X, int Z) site)
    {
        if (design?.PersonName is { Length: > 0 } named && named.Trim().Length > 0) return named.Trim();
        return PersonNames.From(SeedOf(site, type.Id) | 1ul, design?.Gender ?? Gender.Male);
    }

    /// <summary>A trade stood plainly from its design: named as it always was, dressed in its kit.</summary>
    public static Villager Stand(NpcTypeBlueprint type, MobBlueprint? design, (int X, int Z) site, string village,
        Vector3 feet, float facing)
    {
        string name = NameFor(type, design, site);
        return new Villager(type, type.Id, name, village, site, feet, facing,
            design?.Id ?? "", design?.Gender ?? Gender.Male, name);
    }

    /// <summary>
    /// A trade's person at a village: stood from his design and dressed, and where the shop's look
    /// varies, given the village's own look for him - named as that look's gender is, while his
    /// counter keeps the name the trade always gave there.
    /// </summary>
    public Villager PersonFor(NpcTypeBlueprint type, (int X, int Z) site, string village, Vector3 feet, float facing)
    {
        MobBlueprint? design = _mobs.ForVillager(type.Id);
        string trade = NameFor(type, design, site);
        Villager person;
        if (design != null && MerchantLooks.Varies(type, design))
        {
            var look = MerchantLooks.For((site.X, site.Z), type.Id);
            string name = PersonNames.From(SeedOf(site, type.Id) | 1ul, look.Gender);
            person = new Villager(type, type.Id, name, village, site, feet, facing,
                MerchantLooks.KeyOf(design.Id, look), look.Gender, trade);
            MobDatabase.Dress(person.Equipment, design, _items);
            MerchantLooks.Dress(person.Equipment, look);
            return person;
        }
        person = new Villager(type, type.Id, trade, village, site, feet, facing, design?.Id ?? "",
            design?.Gender ?? Gender.Male, trade);
        if (design != null) MobDatabase.Dress(person.Equipment, design, _items);
        return person;
    }

    /// <summary>
    /// Every person a village stands, by its buildings, its tier and its seat, in the order the
    /// buildings stand from the well: the same people, names and places on every call.
    /// </summary>
    public List<Villager> For(SettlementSite site)
        => For(site, Mayored?.Invoke(site.X, site.Z) ?? false);

    /// <summary>The people a village stands with its mayor's seat held, or not, as asked.</summary>
    public List<Villager> For(SettlementSite site, bool mayored)
        => People(site, VillageTiers.Of(site.X, site.Z), AssistantStandsIn(_types, mayored));

    private List<Villager> People(SettlementSite site, int tier, bool assistant)
    {
        var people = new List<Villager>();
        var stallsTaken = new HashSet<string>(StringComparer.Ordinal);
        // One person of a trade a village: his name is drawn from the village and the trade, so a
        // second building of the same kind (the nearest the well stands first) would stand his twin.
        var typesStood = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stallKeepers = _types.All.Where(t => t.Building.Trim().Length == 0 && t.Merchant.Trades).ToList();
        var generator = _generator;
        foreach (StructureFeature building in BuildingsIn(generator, site, false))
        {
            Vector3 feet = SpotOf(building);
            float facing = FacingOf(building);
            foreach (NpcTypeBlueprint type in _types.All)
            {
                if (!string.Equals(type.Building.Trim(), building.Name, StringComparison.OrdinalIgnoreCase)) continue;
                if (PoiKeeper.KeepsAPlace(type.Id)) continue;
                if (!Appears(type, tier)) continue;
                if (!typesStood.Add(type.Id)) continue;
                if (StandsDown(type.Id, assistant))
                {
                    // The assistant stands in the mayor's place, under the mayor's name.
                    if (assistant && string.Equals(type.Id, LandDeeds.MayorTypeId, StringComparison.OrdinalIgnoreCase)
                        && TypeOf(LandDeeds.AssistantTypeId) is { } stand)
                        people.Add(StandIn(stand, type, site, feet, facing));
                    continue;
                }
                if (string.Equals(type.Id, LandDeeds.AssistantTypeId, StringComparison.OrdinalIgnoreCase)) continue;
                people.Add(PersonFor(type, (site.X, site.Z), site.Name, feet, facing));
            }

            // A street stall is kept by a trade that lives at any stall: the one whose goods the
            // stall sells, else one drawn for the village.
            if (!SettlementSource.StallNames().Contains(building.Name) || stallKeepers.Count == 0) continue;
            var free = stallKeepers.Where(t => !stallsTaken.Contains(t.Id) && !PoiKeeper.KeepsAPlace(t.Id) && Appears(t, tier)).ToList();
            if (free.Count == 0) continue;
            NpcTypeBlueprint keeper = free.FirstOrDefault(t => SellsAt(t.Merchant.Kind, building.Name))
                ?? free[(int)(SeedOf((site.X, site.Z), building.Name) % (ulong)free.Count)];
            stallsTaken.Add(keeper.Id);
            people.Add(PersonFor(keeper, (site.X, site.Z), site.Name, feet, facing));
        }
        return people;
    }

    /// <summary>The mayor's assistant stood in the mayor's place, under the mayor's name.</summary>
    private Villager StandIn(NpcTypeBlueprint assistant, NpcTypeBlueprint mayor, SettlementSite site, Vector3 feet, float facing)
    {
        MobBlueprint? design = _mobs.ForVillager(assistant.Id);
        string name = NameFor(mayor, _mobs.ForVillager(mayor.Id), (site.X, site.Z));
        var person = new Villager(assistant, assistant.Id, name, site.Name, (site.X, site.Z), feet, facing,
            design?.Id ?? "", design?.Gender ?? Gender.Male, name);
        if (design != null) MobDatabase.Dress(person.Equipment, design, _items);
        return person;
    }

    /// <summary>The wright and the engineer stand only where the village's tier sells machines.</summary>
    private static bool Appears(NpcTypeBlueprint type, int tier) =>
        !(type.Merchant.Kind == MerchantKind.Vehicles || Trainings.TeacherOf(type.Id) == Teacher.Engineer)
        || RingGear.WrightAppears(tier);

    /// <summary>Whether a stall's name says it sells a kind of goods.</summary>
    private static bool SellsAt(MerchantKind kind, string stall) => kind switch
    {
        MerchantKind.Weapons => stall.EndsWith("_weapons", StringComparison.Ordinal),
        MerchantKind.Ammo => stall.EndsWith("_munitions", StringComparison.Ordinal),
        MerchantKind.Assets => stall.EndsWith("_furnishing", StringComparison.Ordinal),
        MerchantKind.Armour => stall.EndsWith("_armour", StringComparison.Ordinal),
        MerchantKind.Vehicles => stall.EndsWith("_vehicles", StringComparison.Ordinal),
        _ => false,
    };

    /// <summary>Where a building's person stands: its design's spawn cell, else in front of its door, else its middle.</summary>
    private static Vector3 SpotOf(StructureFeature building)
    {
        if (building.NpcSpawnWorld() is { } spawn)
            return new Vector3(spawn.X + 0.5f, building.GroundY + 1, spawn.Z + 0.5f);
        if (building.DoorWorld() is { } door)
            return new Vector3(door.X + door.StepX * 2 + 0.5f, building.GroundY + 1, door.Z + door.StepZ * 2 + 0.5f);
        return new Vector3(building.Footprint.CentreX + 0.5f, building.GroundY + 1, building.Footprint.CentreZ + 0.5f);
    }

    private static float FacingOf(StructureFeature building) =>
        building.DoorWorld() is { } door ? MathF.Atan2(door.StepZ, door.StepX) : 0f;

    /// <summary>A village's day: its townsfolk and its guards, the one held while it stands, else a new one.</summary>
    public TownLife LifeOf(SettlementSite site)
    {
        if (_stood.TryGetValue((site.X, site.Z), out Stood? stood)) return stood.Life;
        int made = 0;
        var life = new TownLife(site, BuildingsIn(_generator, site, true), Bystanders.Shipped, _ =>
            new Villager(Bystanders.Guard, Bystanders.Guard.Id, $"Guard {++made}", site.Name, (site.X, site.Z),
                new Vector3(site.X, site.GroundY + 2, site.Z), 0f))
        {
            Doors = _doors,
        };
        return life;
    }

    /// <summary>
    /// Stands every village whose well lies within <see cref="Range"/> of a point into
    /// <paramref name="into"/>, lets go of the villages left behind, and follows a seat or a tier
    /// that moved under a village already stood.
    /// </summary>
    public void Populate(Vector3 centre, List<Villager> into, IVoxelSource? world = null)
    {
        var near = new List<SettlementSite>();
        _generator.Settlements.Collect(FeaturePlanner.CellOf((int)centre.X), FeaturePlanner.CellOf((int)centre.Z), 1, near);
        var wanted = near.Where(s => Vector2.Distance(new Vector2(s.X, s.Z), new Vector2(centre.X, centre.Z)) <= Range + s.Radius)
            .Select(s => _generator.Settlements.Handed(s))
            .ToDictionary(s => (s.X, s.Z));

        // The villages left behind go, their people with them.
        foreach (var key in _stood.Keys.Where(k => !wanted.ContainsKey(k)).ToList())
            Forget(key.X, key.Z, into);

        foreach (var (key, site) in wanted)
        {
            int tier = VillageTiers.Of(key.X, key.Z);
            bool mayored = Mayored?.Invoke(site.X, site.Z) ?? false;
            if (_stood.TryGetValue(key, out Stood? stood))
            {
                if (stood.Tier != tier)
                {
                    // A bought tier changes who stands: the village is stood again from what it is now.
                    var gone = Forget(site.X, site.Z, into);
                    if (gone.Count > 0) TookOut?.Invoke(gone);
                }
                else
                {
                    if (stood.Mayored != mayored)
                    {
                        var gone = SwapTheSeat(site.X, site.Z, into, mayored);
                        if (gone.Count > 0) TookOut?.Invoke(gone);
                    }
                    continue;
                }
            }
            into.AddRange(For(site));
            _stood[key] = new Stood(site, LifeOf(site), mayored, tier);
        }
    }

    /// <summary>Runs the day of every village stood now.</summary>
    public void Live(float dt, float timeOfDay, IVoxelSource world, List<Villager> villagers, IReadOnlyList<Mob>? creatures)
    {
        foreach (Stood stood in _stood.Values.ToList())
            stood.Life.Update(dt, timeOfDay, world, villagers, creatures);
    }

    /// <summary>
    /// Lets one village go, so the next <see cref="Populate"/> stands it from what it is now: its
    /// people leave the list, its day is dismissed, and exactly who was taken out is handed back.
    /// </summary>
    public List<Villager> Forget(int siteX, int siteZ, List<Villager> villagers)
    {
        var gone = villagers.Where(v => v.Site == (siteX, siteZ)).ToList();
        villagers.RemoveAll(v => v.Site == (siteX, siteZ));
        if (_stood.Remove((siteX, siteZ), out Stood? stood))
            stood.Life.Dismiss();
        return gone;
    }

    /// <summary>
    /// Swaps the mayor for his assistant (<paramref name="taken"/>) or the assistant back for the
    /// mayor, live, in the very place he held in the list; hands back who was swapped out, or
    /// nothing where there was nobody to swap.
    /// </summary>
    public List<Villager> SwapTheSeat(int siteX, int siteZ, List<Villager> villagers, bool taken)
    {
        string outgoing = taken ? LandDeeds.MayorTypeId : LandDeeds.AssistantTypeId;
        int at = villagers.FindIndex(v => v.Site == (siteX, siteZ)
            && string.Equals(v.TypeId, outgoing, StringComparison.OrdinalIgnoreCase));
        if (at < 0) return [];
        Villager old = villagers[at];
        NpcTypeBlueprint? mayor = TypeOf(LandDeeds.MayorTypeId);
        NpcTypeBlueprint? assistant = TypeOf(LandDeeds.AssistantTypeId);
        if (mayor == null || assistant == null) return [];
        var site = _stood.TryGetValue((siteX, siteZ), out Stood? stood)
            ? stood.Site
            : new SettlementSite(siteX, siteZ, (int)old.Feet.Y, 0, old.Village, Biome.Plains, float.PositiveInfinity);
        villagers[at] = taken
            ? StandIn(assistant, mayor, site, old.Feet, old.Facing)
            : PersonFor(mayor, (siteX, siteZ), site.Name, old.Feet, old.Facing);
        if (stood != null) stood.Mayored = taken;
        return [old];
    }

    /// <summary>A roll of a village and a name, the same in every process.</summary>
    private static ulong SeedOf((int X, int Z) site, string name)
    {
        ulong h = 0xCBF29CE484222325UL;
        foreach (char c in name.ToLowerInvariant()) { h ^= c; h *= 0x100000001B3UL; }
        return Bystanders.Mix(h ^ (uint)site.X * 0x9E3779B97F4A7C15UL ^ (uint)site.Z * 0xC2B2AE3D27D4EB4FUL);
    }
}
