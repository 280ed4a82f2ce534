using System.Text.Json.Serialization;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Items;

/// <summary>One marker: what happens, and where - relative to the room's own cell grid (x, z) and
/// ground line (y).</summary>
public sealed class RoomMarker
{
    /// <summary>
    /// Kinds are matched without regard to case elsewhere in the code.
    /// </summary>
    public string Kind { get; set; } = "spawner";   // chest | spawner | resource
    public string Asset { get; set; } = "";
    public int X { get; set; }                      // cell along x
    public int Y { get; set; }                      // height above the ground line
    public int Z { get; set; }                      // cell along z
    public int Rotation { get; set; }               // quarter turns
}

/// <summary>A doorway on the room's boundary.</summary>
public sealed class RoomSocket
{
    public string Wall { get; set; } = "north";     // north | south | east | west
    public int Offset { get; set; }                 // along the wall, in cells
}

/// <summary>A reusable room: a layout on the cell grid, the furniture inside it, its sockets,
/// and markers for chests, spawners and resource nodes.</summary>
public sealed class DungeonRoomBlueprint
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Type and SizeClass are free strings. The listed values are conventions, not checked here.
    /// </summary>
    public string Type { get; set; } = "fight";          // fight | waiting | boss | treasure | rest | empty
    public string SizeClass { get; set; } = "small";     // small | medium | large
    /// <summary>
    /// Interior sizes are in voxels. SizeWarning treats InteriorY as height at half a metre per
    /// voxel.
    /// </summary>
    public int InteriorX { get; set; } = 14;             // inside the walls
    public int InteriorY { get; set; } = 10;
    public int InteriorZ { get; set; } = 14;
    public List<AssetCellData> Cells { get; set; } = new();
    public List<BuildingFurnitureItem> Furniture { get; set; } = new();
    public List<RoomSocket> Sockets { get; set; } = new();
    public List<RoomMarker> Markers { get; set; } = new();
    public string Notes { get; set; } = "";
    /// <summary>Shows in the builder's saved-rooms list.</summary>
    public bool InSavedRooms { get; set; } = true;
    /// <summary>The room this one is a copy of.</summary>
    public string CopyOf { get; set; } = "";
    /// <summary>When the room was saved.</summary>
    public DateTime? SavedAt { get; set; }
    /// <summary>The room's traps; left out of the file when null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<RoomTrap>? Traps { get; set; }

    /// <summary>The markers of one kind, in the order the room was laid out.</summary>
    public IEnumerable<RoomMarker> MarkersOf(string kind) =>
        Markers.Where(m => string.Equals(m.Kind, kind, StringComparison.OrdinalIgnoreCase));
}

/// <summary>One line in a chest or boss-drop table.</summary>
public sealed class LootEntry
{
    public string ItemId { get; set; } = "rolled";        // a catalogue id, or "rolled" for a generated item
    /// <summary>
    /// Values outside 0-100 are clamped when rolled, so 150 always drops and -5 never does.
    /// </summary>
    public float Chance { get; set; } = 100f;             // percent
    /// <summary>
    /// When CountMin is at least CountMax, exactly Max(1, CountMin) items drop. Otherwise the count
    /// is uniform from Max(1, CountMin) to CountMax, inclusive.
    /// </summary>
    public int CountMin { get; set; } = 1;
    public int CountMax { get; set; } = 1;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Rarity? Rarity { get; set; }                   // a rolled item's rarity; null = the tier rule
}

/// <summary>Rolls a loot table into real items. A 'rolled' entry generates a piece at the tier being
/// generated: plain 'rolled' rolls any gear, 'rolled:helmet' narrows it to a slot or line.</summary>
public static class LootTable
{
    public static List<ItemDefinition> Roll(IReadOnlyList<LootEntry> table, ItemDatabase items,
        int tier, Random random)
    {
        var drops = new List<ItemDefinition>();
        foreach (var entry in table)
        {
            // NextDouble*100 is in [0, 100), so Chance 100 always passes and Chance 0 never does.
            // Chance 25 passes about a quarter of the time.
            if (random.NextDouble() * 100.0 >= Math.Clamp(entry.Chance, 0f, 100f)) continue;
            int count = entry.CountMin >= entry.CountMax ? Math.Max(1, entry.CountMin)
                : random.Next(Math.Max(1, entry.CountMin), entry.CountMax + 1);
            string? wildcard = Wildcard(entry.ItemId);
            if (wildcard is not null)
            {
                for (int n = 0; n < count; n++)
                {
                    var piece = LootGenerator.Roll(items, tier, random,
                        wildcard.Length == 0 ? null : wildcard, entry.Rarity);
                    if (piece is not null) drops.Add(piece);
                }
                continue;
            }
            var def = items.Find(entry.ItemId);
            // Unknown ids and items not allowed at this tier drop nothing, and no error is raised.
            if (def is null || !RingGear.Allowed(def, tier)) continue;
            var stack = def.Clone();
            // A stackable item drops as one stack capped at MaxStack, and any excess is lost.
            // Count 10 with MaxStack 4 gives one stack of 4.
            if (stack.MaxStack > 1) { stack.Count = Math.Min(count, stack.MaxStack); drops.Add(stack); }
            else
            {
                drops.Add(stack);
                // Unstackable items drop as separate clones, one per count.
                for (int n = 1; n < count; n++) drops.Add(def.Clone());
            }
        }
        return drops;
    }

    /// <summary>Whether a rolled line is a wildcard, and what slot or line it is narrowed to:
    /// '' for any gear, or a slot/line/"armour"/"weapon" name.</summary>
    public static string? Wildcard(string itemId)
    {
        // Plain "rolled" gives the empty string, which means any gear. A null result means the
        // line is not a wildcard.
        if (string.Equals(itemId, "rolled", StringComparison.OrdinalIgnoreCase)) return "";
        if (!itemId.StartsWith("rolled:", StringComparison.OrdinalIgnoreCase)) return null;
        // The text after "rolled:" is trimmed, so "rolled: helmet" gives "helmet". A bare
        // "rolled:" gives "", the same as plain "rolled".
        return itemId[("rolled".Length + 1)..].Trim();
    }

    /// <summary>The wildcard id for a slot/line/"armour"/"weapon" category - 'rolled:boots'.</summary>
    public static string WildcardFor(string category) => "rolled:" + category;

    /// <summary>Whether a row's item will be GENERATED when the table rolls - the one case where its
    /// rarity does anything.</summary>
    public static bool TakesRarity(LootEntry entry) => Wildcard(entry.ItemId) is not null;

    /// <summary>The slot/line a rolled row is scoped to, for labelling - null = any gear.</summary>
    public static string? KindOf(LootEntry entry)
        => Wildcard(entry.ItemId) is { Length: > 0 } kind ? kind : null;

    /// <summary>Steps a row's rarity cycle: not rolled > each rarity in turn > not rolled again.</summary>
    public static Rarity? StepRarity(Rarity? rarity, int step)
    {
        // Cycle positions are every Rarity plus one extra for "not rolled" (null) at position 0.
        int positions = Enum.GetValues<Rarity>().Length + 1;
        int at = (rarity is { } r ? (int)r + 1 : 0) + step;
        // The double modulo keeps negative steps in range. With 5 rarities and null, stepping -1
        // gives position 5, the last rarity.
        at = ((at % positions) + positions) % positions;
        return at == 0 ? null : (Rarity)(at - 1);
    }

    /// <summary>The word shown for a rarity; "ANY" when none is set.</summary>
    public static string RarityName(Rarity? rarity) => rarity?.ToString().ToUpperInvariant() ?? "ANY";
}

/// <summary>One spawner marker: a mob, a count, a respawn rule, and optional stat overrides on top.
/// No overrides means the mob's own numbers.</summary>
public sealed class DungeonSpawner
{
    public int Room { get; set; }                       // dungeon.Rooms index
    /// <summary>
    /// An ordinal among spawner markers, not an index into Markers. DungeonBindings relies on this.
    /// </summary>
    public int Marker { get; set; }                     // index among THAT room's spawner-kind markers, in list order
    public string Mob { get; set; } = "wolf";           // species or a custom mob kind
    public int Count { get; set; } = 2;
    public string Respawn { get; set; } = "onReEntry";  // the respawn rule, by name
    public MobStatOverride Override { get; set; } = new();
}

/// <summary>One chest marker: what it looks like, and what it pays out.</summary>
public sealed class DungeonChest
{
    public int Room { get; set; }
    public int Marker { get; set; }
    /// <summary>
    /// An explicit Asset wins, then the marker's own asset, then loot_chest_common. This applies
    /// when the marker is null or has no asset.
    /// </summary>
    public string Asset { get; set; } = "";             // "" = the marker's own asset, else loot_chest_common
    public List<LootEntry> Loot { get; set; } = new();

    public string AssetFor(RoomMarker? marker) => Asset.Length > 0 ? Asset
        : !string.IsNullOrEmpty(marker?.Asset) ? marker!.Asset : "loot_chest_common";
}

/// <summary>One resource marker's node.</summary>
public sealed class DungeonResource
{
    public int Room { get; set; }
    public int Marker { get; set; }
    public string Asset { get; set; } = "";             // "" = the pit asset of Kind
    public ResourceKind Kind { get; set; } = ResourceKind.Copper;
    public float RespawnSeconds { get; set; }

    public string AssetFor() => Asset.Length > 0 ? Asset : ResourceSpots.PitAsset(Kind);
}

/// <summary>The boss of a boss room: a species or a named custom mob kind, enlarged, with its stats
/// overridden and its loot table attached.</summary>
public sealed class DungeonBoss
{
    public int Room { get; set; }
    public string Mob { get; set; } = "brute";          // species or a named custom mob kind
    public float SizeMultiplier { get; set; } = 2.5f;
    public MobStatOverride Override { get; set; } = new();
    public List<string> Abilities { get; set; } = new();
    /// <summary>The distance it keeps from its target.</summary>
    public float KeepsAwayMetres { get; set; }
    /// <summary>Shots per load; at least 1 when armed.</summary>
    public int ShotsPerLoad { get; set; } = 1;
    public bool SlapsInReach { get; set; }
    public int FlipsBackAfterHits { get; set; }
    public bool SlamsAfterChains { get; set; }
    /// <summary>Percent chance that it stuns. 0 = never.</summary>
    public float StunPercent { get; set; }
    public float StunWindowSeconds { get; set; }
    public string Teaches { get; set; } = "";
    public Dictionary<string, AbilityTuning> AbilityTuning { get; set; } = new();
    public List<LootEntry> Loot { get; set; } = new();

    /// <summary>Sets the boss's combat tuning straight onto the spawned mob.</summary>
    public void ArmTheGunslinger(Entities.Mob mob)
    {
        mob.KeepsAwayMetres = MathF.Max(0f, KeepsAwayMetres);
        // ShotsPerLoad is floored at 1, so a stored value of 0 still fires.
        mob.ShotsPerLoad = Math.Max(1, ShotsPerLoad);
        mob.SlapsInReach = SlapsInReach;
        mob.FlipsBackAfterHits = Math.Max(0, FlipsBackAfterHits);
        mob.SlamsAfterChains = SlamsAfterChains;
        // A StunPercent of 0 or less clears the stun (null) rather than setting it to zero. 25
        // becomes 0.25.
        mob.StunFraction = StunPercent > 0 ? StunPercent / 100f : null;
        mob.StunWindowSeconds = StunWindowSeconds > 0 ? StunWindowSeconds : null;
    }

    /// <summary>Explains a chosen boss multiplier that the game cannot deliver, or "" when it can:
    /// a person boss stops at X4, the stature ceiling is 30m, and a room stops it at its interior
    /// height, half a metre per voxel.</summary>
    public static string SizeWarning(MobBlueprint? design, float multiplier, int interiorVoxelsTall)
    {
        // Multipliers at or below 1, and a missing design, never warn. The 0.0001 margins absorb
        // float rounding.
        if (design is null || multiplier <= 1.0001f) return "";
        const float PersonBossMaxScale = 4f;
        if (design.IsNpc && multiplier > PersonBossMaxScale + 0.0001f)
            return $"A PERSON BOSS STOPS AT X{PersonBossMaxScale:0} - THIS WILL STAND X{PersonBossMaxScale:0.0}, NOT X{multiplier:0.0}";
        // A person is taken as 1.8 m tall regardless of HeightMetres. A 1.8 m design at x4 stands
        // 7.2 m.
        float stature = (design.IsNpc ? 1.8f : design.HeightMetres) * multiplier;
        if (stature > 30.0001f)
        {
            // The largest multiplier that fits under 30 m. A 4 m design gives x7.5. The 0.05 floor
            // guards against a near-zero height.
            float max = 30f / MathF.Max(0.05f, design.HeightMetres);
            return $"THE GAME STOPS AT {30f:0}M - THIS WILL STAND X{max:0.0}, NOT X{multiplier:0.0}";
        }
        const float LayoutMetresPerVoxel = 0.5f;
        float ceiling = interiorVoxelsTall * LayoutMetresPerVoxel;
        // An interior of 0 or less skips the room check. An interior of 10 voxels is 5 m, so a 3 m
        // mob at x2 (6 m) warns.
        if (interiorVoxelsTall > 0 && stature > ceiling + 0.0001f)
            return $"THIS ROOM IS {ceiling:0.#}M TALL AND THE BOSS WOULD STAND {stature:0.#}M - "
                + "RAISE THE ROOM OR LOWER THE SIZE";
        return "";
    }
}

/// <summary>Per-spawner stat overrides. A null field keeps the mob blueprint's own value, so a designer
/// changes one number and leaves the rest to the mob.</summary>
public sealed class MobStatOverride
{
    public float? HealthPoints { get; set; }
    public float? DamagePoints { get; set; }
    public float? WalkSpeedMetres { get; set; }
    public float? ChaseSpeedMetres { get; set; }
    public float? AttackRangeMetres { get; set; }
    public float? AttackInterval { get; set; }
    public float? AggroRangeMetres { get; set; }
    public int? ExperienceReward { get; set; }
    public float? DropChance { get; set; }
    public bool? Aggressive { get; set; }
    public Entities.MobTemper? Temper { get; set; }
    public float? SizeMultiplier { get; set; }
    public List<LootEntry>? LootTable { get; set; }
    public string? WeaponItemId { get; set; }
    public string? Name { get; set; }
    public string? OffHandItemId { get; set; }
    public bool? Jumps { get; set; }

    /// <summary>The blueprint this spawner spawns: the mob's own, with the overrides on top. The body and
    /// mark lists are copied; their entries are shared.</summary>
    public MobBlueprint Apply(MobBlueprint design)
    {
        var b = new MobBlueprint { Id = design.Id };
        // A blank or whitespace name keeps the design's name. A set name is trimmed.
        b.Name = string.IsNullOrWhiteSpace(Name) ? design.Name : Name.Trim();
        b.IsNpc = design.IsNpc;
        b.Cells = design.Cells.ToList();
        b.Feet = design.Feet.ToList();
        b.Hands = design.Hands.ToList();
        b.Joints = design.Joints.ToList();
        b.CanvasVersion = design.CanvasVersion;
        // Temper wins over Aggressive, and Aggressive wins over the design's own nature.
        b.Nature = Temper ?? (Aggressive is { } aggressive
            ? (aggressive ? MobTemper.Aggressive : MobTemper.Peaceful) : design.Nature);
        b.HealthPoints = HealthPoints ?? design.HealthPoints;
        b.DamagePoints = DamagePoints ?? design.DamagePoints;
        b.HeightMetres = design.HeightMetres;
        b.WalkSpeedMetres = WalkSpeedMetres ?? design.WalkSpeedMetres;
        b.ChaseSpeedMetres = ChaseSpeedMetres ?? design.ChaseSpeedMetres;
        b.AttackRangeMetres = AttackRangeMetres ?? design.AttackRangeMetres;
        b.AttackInterval = AttackInterval ?? design.AttackInterval;
        b.AggroRangeMetres = AggroRangeMetres ?? design.AggroRangeMetres;
        b.ExperienceReward = ExperienceReward ?? design.ExperienceReward;
        b.DropChance = DropChance ?? design.DropChance;
        b.SpecialAttacks = design.SpecialAttacks.ToList();
        b.NpcType = design.NpcType;
        b.PersonName = design.PersonName;
        b.Gender = design.Gender;
        b.Hostile = design.Hostile;
        b.RangedWeapon = design.RangedWeapon;
        b.RangedRangeMetres = design.RangedRangeMetres;
        b.RangedInterval = design.RangedInterval;
        b.Loot = design.Loot.ToList();
        b.ArmourItemIds = design.ArmourItemIds.ToList();
        // A blank or whitespace item id keeps the design's item. A set id is used untrimmed.
        b.WeaponItemId = string.IsNullOrWhiteSpace(WeaponItemId) ? design.WeaponItemId : WeaponItemId;
        b.OffHandItemId = string.IsNullOrWhiteSpace(OffHandItemId) ? design.OffHandItemId : OffHandItemId;
        b.HairStyle = design.HairStyle;
        b.HairColour = design.HairColour;
        b.BigLeaps = design.BigLeaps;
        b.Voice = design.Voice;
        b.Gait = design.Gait;
        // The serpent is cloned because its Scale is changed below, and that must not reach the
        // design.
        b.Serpent = design.Serpent?.Clone();
        // Size scales stature, attack range and the serpent body; attack and aggro range never fall
        // below what the stature needs.
        if (SizeMultiplier is { } scale && scale > 0f)
        {
            // Stature is clamped to 0.4-30 m, so the real ratio can differ from scale. A 2 m mob
            // at x20 reaches 30 m, a ratio of 15.
            b.HeightMetres = Math.Clamp(design.HeightMetres * scale, 0.4f, 30f);
            // Range scales by the ratio after clamping, not by the raw multiplier. The 0.01 floor
            // guards against dividing by zero.
            b.AttackRangeMetres *= b.HeightMetres / MathF.Max(0.01f, design.HeightMetres);
            if (b.Serpent is not null) b.Serpent.Scale = design.Serpent!.Scale * b.HeightMetres / MathF.Max(0.01f, design.HeightMetres);
        }
        // These floors apply even without a size override, so a small stored attack or aggro range
        // can be raised. A 4 m mob gets at least 2.4 m reach and 10 m aggro.
        b.AttackRangeMetres = MathF.Max(b.AttackRangeMetres, b.HeightMetres * 0.6f);
        b.AggroRangeMetres = MathF.Max(b.AggroRangeMetres, b.HeightMetres * 2.5f);
        return b;
    }

    /// <summary>The kind this spawner places, with the boosts it has over the unmodified design.</summary>
    public MobKind Place(MobBlueprint design, MobSpecies? species, out MobBlueprint applied)
    {
        applied = Apply(design);
        var made = MobKind.FromBlueprint(applied, species);
        // Boosts are measured against the design passed through an empty override. That way the
        // same height floors apply to both sides, and only the real overrides show.
        return made with { Boosts = MobBoosts.Between(made, MobKind.FromBlueprint(new MobStatOverride().Apply(design), species)) };
    }

    /// <summary>
    /// A shallow copy: LootTable is shared with the original.
    /// </summary>
    public MobStatOverride Clone() => (MobStatOverride)MemberwiseClone();
}

/// <summary>A lever mounted on a wall of a room.</summary>
public sealed class DungeonLever
{
    public int Room { get; set; }               // dungeon.Rooms index of the room the lever is mounted in
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
    /// <summary>
    /// -1 means the lever works no door.
    /// </summary>
    public int Door { get; set; } = -1;         // which door this works
    public int Rotation { get; set; }           // quarter turns on the wall
}

/// <summary>One room in a dungeon. Ref is a room blueprint id, or "any" for a slot that fits anything.</summary>
public sealed class DungeonRoomRef
{
    public string Ref { get; set; } = "any";
    public string Type { get; set; } = "";
    public string SizeClass { get; set; } = "";
    public int Rotation { get; set; }                   // quarter turns at fit
    /// <summary>
    /// The keys are wall names and the values are what this ref's socket on that wall says.
    /// </summary>
    public Dictionary<string, int> Sockets { get; set; } = new();  // "north":3 = this ref's north socket says 3

    public int ShiftY { get; set; }
    public int ShiftLateral { get; set; }
}
