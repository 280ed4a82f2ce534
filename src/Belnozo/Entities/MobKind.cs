using Belnozo.Audio;
using Belnozo.Items;
using Belnozo.World;
using System;
using System.Collections.Generic;

namespace Belnozo.Entities;

/// <summary>A creature species: its body, its speeds, its combat numbers, its voice and its loot.
///
/// A plain mob is one of ten built-in <see cref="MobSpecies"/> kinds. A designed mob
/// carries its own design id, boosts, meat, voice and loot.</summary>
public sealed record MobKind(
    MobSpecies Species,
    string Name,
    float HeightMetres,
    float WidthMetres,
    float BaseHealth,
    float BaseDamage,
    float WalkSpeedMetres,
    float ChaseSpeedMetres,
    float AttackRangeMetres,
    float AttackInterval,
    float AggroRangeMetres,
    int ExperienceReward = 0,
    float DropChance = 0f)
{
    /// <summary>The design this kind was built from; empty for a plain species.</summary>
    public string DesignId { get; init; } = "";

    /// <summary>
    /// Boosts is copied as-is by `with`, so a resized person keeps its boosts.
    /// </summary>
    public MobBoost Boosts { get; init; }

    /// <summary>The meat cut the designer gave this kind.</summary>
    public MeatCut? DrawnMeat { get; init; }

    /// <summary>The meat a dead mob leaves: a design's own, else a cut sized on the
    /// species's height where the species is flesh.</summary>
    public MeatCut? Meat => DesignId.Length > 0
        ? DrawnMeat
        : Belnozo.Items.Meat.IsFlesh(Species) ? Larder.CutFor(HeightMetres) : null;

    /// <summary>Which source the meat is named after: the design, else the species.</summary>
    public string MeatSourceId => DesignId.Length > 0 ? DesignId : Species.ToString().ToLowerInvariant();

    /// <summary>
    /// Only when IsNpc is set do PersonSized scale the body and StrideMetres grow the stride; it
    /// also routes the voice, hurt and death cries to PersonVoice.
    /// </summary>
    public bool IsNpc { get; init; }

    // ── Person-heights ──────────────────────────────────────────────────

    public const float PersonHeightMetres = 1.8f;

    /// <summary>The tallest a person is allowed to grow: four adult heights.</summary>
    public const float PersonMaxSize = 4f;

    /// <summary>The stride of the walk cycle at a person's height.</summary>
    public const float StrideMetresOfOld = 5.7119865f;

    /// <summary>The stride of the quicker walk cycle.</summary>
    public const float QuickStrideMetres = 3.807991f;

    /// <summary>The stride a body lays out, scaled up for a person taller than the norm.</summary>
    public float StrideMetres
        => (Species is MobSpecies.Wolf or MobSpecies.Skeleton ? QuickStrideMetres : StrideMetresOfOld)
            * (IsNpc ? MathF.Max(1f, HeightMetres / PersonHeightMetres) : 1f);

    /// <summary>Size a person by <paramref name="size"/>; only above 1 is it scaled up, and never past <see cref="PersonMaxSize"/>.</summary>
    public static MobKind PersonSized(MobKind kind, float size)
        => kind.IsNpc && size > 1.0001f
            ? kind with
            {
                HeightMetres = PersonHeightMetres * MathF.Min(size, PersonMaxSize),
                WidthMetres = kind.WidthMetres * MathF.Min(size, PersonMaxSize),
            }
            : kind;

    // ── A species, told apart by joints ─────────────────────────────────

    public bool Hostile { get; init; }
    /// <summary>
    /// Gender is read only for a person's cries.
    /// </summary>
    public Gender Gender { get; init; }
    public bool CanHoldWeapon { get; init; }
    public int Fists { get; init; }
    public bool BigLeaps { get; init; }
    public bool AllFours { get; init; }
    public SerpentPlan Serpent { get; init; }

    /// <summary>The sound name a designed creature cries with; empty when it has none.</summary>
    public string OwnVoice { get; init; } = "";

    /// <summary>The way a mob shoots, where it has one.</summary>
    public RangedStyle Ranged { get; init; } = RangedStyle.None;

    /// <summary>How far it looses, over ground, in metres.</summary>
    public float RangedRangeMetres { get; init; } = 18f;

    /// <summary>The seconds between two looses.</summary>
    public float RangedInterval { get; init; } = 2.4f;

    /// <summary><see cref="RangedRangeMetres"/> in tiles this saved world measures by.</summary>
    public float RangedRange => WorldScale.ToVoxels(RangedRangeMetres);

    /// <summary>How a mob greets a stranger once seen.</summary>
    public MobTemper Temper { get; init; } = MobTemper.Aggressive;

    /// <summary>Whether it fights outright. Reading only what <see cref="Temper"/> decides.</summary>
    public bool Aggressive
    {
        // Aggressive has no field of its own; it reads and writes Temper. Setting Aggressive =
        // true gives Aggressive, and false gives Skittish, never any other temper. Whichever of
        // Temper and Aggressive comes last in an initializer wins.
        get => Temper == MobTemper.Aggressive;
        init => Temper = value ? MobTemper.Aggressive : MobTemper.Skittish;
    }

    /// <summary>The special attacks this kind uses. Empty for a kind without any.</summary>
    public IReadOnlyList<MobSpecialAttack> SpecialAttacks { get; init; } = Array.Empty<MobSpecialAttack>();

    /// <summary>The creator's own settings for an ability, keyed by its name. Empty for a mob without one.</summary>
    public IReadOnlyDictionary<string, AbilityTuning> AbilityTuning { get; init; }
        = new Dictionary<string, AbilityTuning>();

    /// <summary>The set a mob drops when it dies — its own, else its species's
    /// (<see cref="MobDrops.For"/>).</summary>
    public IReadOnlyList<LootEntry> Loot
    {
        // A null backing field means no loot list was given, so the species table is used. An
        // empty list that is given stays empty, so that kind drops nothing.
        get => _loot ?? MobDrops.For(Species);
        init => _loot = value;
    }

    /// <summary>
    /// This stays null unless Loot is set in an initializer. Because `with` copies the field, it
    /// carries over onto derived kinds.
    /// </summary>
    private readonly IReadOnlyList<LootEntry> _loot;

    /// <summary>The tallest a designed body may be, in metres.</summary>
    public const float MaxDesignedHeightMetres = 30f;

    /// <summary>
    /// The kind a design stands up as: its own numbers, its stature held to the ceiling (a person always
    /// at a person's height), its width from how its cells are laid out, and its moves, loot and voice.
    /// <paramref name="species"/> names the plain species it stands for, where it is one; left out, a
    /// design under a plain species' own id (the body that species spawns from) stands for that species.
    /// </summary>
    public static MobKind FromBlueprint(MobBlueprint print, MobSpecies? species = null)
    {
        foreach (MobSpecies plain in Enum.GetValues<MobSpecies>())
            if (species is null && plain != MobSpecies.Designed && string.Equals(plain.ToString(), print.Id, StringComparison.OrdinalIgnoreCase))
                species = plain;
        float height = print.IsNpc ? PersonHeightMetres : Math.Clamp(print.HeightMetres, 0.1f, MaxDesignedHeightMetres);
        float width = print.IsNpc ? 0.6f : height * 0.5f;
        if (!print.IsNpc && print.Cells.Count > 0)
        {
            int minX = int.MaxValue, maxX = int.MinValue, minY = int.MaxValue, maxY = int.MinValue;
            foreach (MobCellData cell in print.Cells)
            {
                minX = Math.Min(minX, cell.X); maxX = Math.Max(maxX, cell.X);
                minY = Math.Min(minY, cell.Y); maxY = Math.Max(maxY, cell.Y);
            }
            // The body is as wide, against its height, as its cells are.
            float across = maxX - minX + 1, up = maxY - minY + 1;
            width = Math.Clamp(height * across / up, 0.3f, MathF.Max(0.3f, height * 1.5f));
        }
        var parts = MobParts.Split(print);
        // Only a body that can hold a weapon shoots one.
        bool canHold = MobArms.CanHoldWeapon(print);
        var ranged = canHold ? RangedOf(print.RangedWeapon) : RangedStyle.None;
        // A person who is not hostile is disarmed: no blow, no notice of anyone, never aggressive.
        bool disarmed = print.IsNpc && !print.Hostile;
        return new MobKind(species ?? MobSpecies.Designed, print.Name, height, width,
            print.HealthPoints, disarmed ? 0f : print.DamagePoints, print.WalkSpeedMetres, print.ChaseSpeedMetres,
            print.AttackRangeMetres, print.AttackInterval, disarmed ? 0f : print.AggroRangeMetres, print.ExperienceReward, print.DropChance)
        {
            DesignId = print.Id,
            DrawnMeat = Belnozo.Items.Meat.CutFrom(print),
            IsNpc = print.IsNpc,
            Temper = disarmed ? MobTemper.Peaceful : print.Nature,
            Hostile = print.Hostile,
            Gender = print.Gender,
            CanHoldWeapon = canHold,
            Fists = MobParts.FloatingFists(parts),
            BigLeaps = print.BigLeaps,
            AllFours = print.WalksOnAllFours,
            Serpent = print.Serpent,
            OwnVoice = print.Voice ?? "",
            Ranged = ranged,
            RangedRangeMetres = print.RangedRangeMetres,
            RangedInterval = print.RangedInterval,
            SpecialAttacks = print.SpecialAttacks.ToList(),
            AbilityTuning = new Dictionary<string, AbilityTuning>(print.AbilityTuning),
            Loot = print.Loot.ToList(),
        };
    }

    /// <summary>The number a kind goes on the wire by: its species's.</summary>
    public static explicit operator byte(MobKind kind) => (byte)kind.Species;

    /// <summary>The ranged style a named weapon stands for.</summary>
    private static RangedStyle RangedOf(string weapon) => weapon.ToLowerInvariant() switch
    {
        "bow" => RangedStyle.Bow,
        "musket" => RangedStyle.Musket,
        "spear" => RangedStyle.Spear,
        _ => RangedStyle.None,
    };

    /// <summary>The ranged style an archetype stands for.</summary>
    internal static RangedStyle RangedOf(Archetype archetype) => archetype switch
    {
        Archetype.Bow => RangedStyle.Bow,
        Archetype.Musket => RangedStyle.Musket,
        Archetype.Spear => RangedStyle.Spear,
        _ => RangedStyle.None,
    };

    /// <summary>The cry a body makes: its own voice, a person's, its species's, or
    /// one matched from its design and name.</summary>
    public string Voice => OwnVoice.Length > 0 ? OwnVoice
        : IsNpc ? PersonVoice.Cry(Gender)
        : Species switch
        {
            MobSpecies.Wolf => "wolf_snarl",
            MobSpecies.Slime => "slime_squelch",
            MobSpecies.Skeleton => "skeleton_rattle",
            MobSpecies.Brute => "brute_roar",
            _ => (DesignId + " " + Name).ToLowerInvariant() switch
            {
                var n when n.Contains("wolf") || n.Contains("hound") => "wolf_snarl",
                var n when n.Contains("slime") || n.Contains("ooze") => "slime_squelch",
                var n when n.Contains("skeleton") || n.Contains("bone") => "skeleton_rattle",
                var n when n.Contains("brute") || n.Contains("ogre") || n.Contains("giant") => "brute_roar",
                _ => "mob_hurt",
            },
        };

    /// <summary>
    /// A person takes its hurt cry from its gender. Anything else tries OwnVoice + "_hurt" and
    /// falls back to the shared "mob_hurt" when that sound does not exist.
    /// </summary>
    public string Hurt => IsNpc ? PersonVoice.Hurt(Gender)
        : OwnCryFor("_hurt") ?? "mob_hurt";
    /// <summary>
    /// A person has no death cry, and neither does a mob without an own voice that has a "_die"
    /// sound. Callers must handle null.
    /// </summary>
    public string? Death => IsNpc ? null : OwnCryFor("_die");

    /// <summary>The own voice with <paramref name="suffix"/>, if that sound exists.</summary>
    private string? OwnCryFor(string suffix)
        => OwnVoice.Length > 0 && Sfx.Has(OwnVoice + suffix) ? OwnVoice + suffix : null;

    /// <summary>
    /// These properties are the metre fields converted into world tiles through WorldScale. They
    /// are recomputed on every read, so the base records always hold metres.
    /// </summary>
    public float Height => WorldScale.ToVoxels(HeightMetres);
    public float Width => WorldScale.ToVoxels(WidthMetres);
    public float WalkSpeed => WorldScale.ToVoxels(WalkSpeedMetres);
    public float ChaseSpeed => WorldScale.ToVoxels(ChaseSpeedMetres);
    public float AttackRange => WorldScale.ToVoxels(AttackRangeMetres);
    public float AggroRange => WorldScale.ToVoxels(AggroRangeMetres);

    /// <summary>Where a plain species belongs: Sheep never on the Beach or in the
    /// Forest, every other species anywhere.</summary>
    public static bool SpawnsIn(MobSpecies species, Biome biome)
        => species != MobSpecies.Sheep || biome is not (Biome.Beach or Biome.Forest);

    /// <summary>The kind a point of interest's spawner is given when it stands a boss rather
    /// than a pack (<see cref="Belnozo.Items.PoiSpawner.Kind"/>).</summary>
    public const string SpawnerBoss = "boss";

    /// <summary>
    /// Repeating a kind in a biome's list gives it more weight. If a draw picks uniformly, Forest
    /// rolls Wolf 2 times in 6. A biome left out of the switch still gets a one-entry list, so a
    /// caller never sees an empty array. These lists do not consult SpawnsIn, so each list must
    /// keep Sheep out of any biome that rule excludes.
    /// </summary>
    public static MobKind[] ForBiome(Biome biome) => biome switch
    {
        Biome.Forest => new[] { Wolf, Wolf, Slime, Skeleton, Boar, Stag },
        Biome.Desert => new[] { Skeleton, Skeleton, Slime, Scorpion, Vulture },
        Biome.Tundra => new[] { Wolf, Skeleton, Brute, Sheep, Yeti },
        Biome.Mountains => new[] { Brute, Skeleton, Wolf, Yeti, Vulture },
        Biome.Plains => new[] { Slime, Slime, Wolf, Sheep, Boar },
        Biome.MegaMountains => new[] { Yeti, Yeti, Brute, Vulture },
        Biome.WickedPlains => new[] { Wolf, Wolf, Skeleton, Slime },
        Biome.Sporewood => new[] { Skeleton, Skeleton, Slime, Brute },
        Biome.Scourlands => new[] { Wolf, Wolf, Skeleton, Scorpion },
        Biome.Whitepan => new[] { Scorpion, Scorpion, Vulture, Brute },
        Biome.Glasswaste => new[] { Wolf, Skeleton, Skeleton, Brute },
        Biome.Ashpeaks => new[] { Wolf, Wolf, Vulture, Brute },
        Biome.Rimefall => new[] { Wolf, Wolf, Stag, Yeti },
        Biome.Stormcrown => new[] { Skeleton, Skeleton, Vulture, Brute },
        Biome.Shallows => new[] { Slime, Slime, Stag, Wolf },
        Biome.Hollows => new[] { Boar, Wolf, Skeleton, Brute },
        Biome.FloatingIslands => new[] { Sheep, Sheep, Stag, Vulture, Wolf },
        _ => new[] { Slime },
    };

    /// <summary>
    /// The arguments follow the record's order: height and width in metres, health, damage, walk
    /// and chase speed in metres per second, attack range, attack interval in seconds, aggro range,
    /// experience, and drop chance from 0 to 1.
    /// </summary>
    public static readonly MobKind Slime = new(MobSpecies.Slime, "Slime", 0.9f, 0.9f, 26f, 5f, 1.4f, 2.6f, 1.8f, 1.4f, 12f, 8, 0.18f);
    public static readonly MobKind Wolf = new(MobSpecies.Wolf, "Wolf", 1f, 0.8f, 38f, 9f, 2.2f, 6.4f, 2.1f, 1f, 22f, 14, 0.22f);
    public static readonly MobKind Skeleton = new(MobSpecies.Skeleton, "Skeleton", 1.8f, 0.6f, 55f, 13f, 1.8f, 4.2f, 2.6f, 1.3f, 20f, 22, 0.35f);
    public static readonly MobKind Brute = new(MobSpecies.Brute, "Brute", 2.6f, 1.1f, 140f, 26f, 1.5f, 3.8f, 3.2f, 1.9f, 24f, 60, 0.75f);
    /// <summary>
    /// Sheep sets Temper directly. Going through Aggressive would give the same result, because
    /// Aggressive = false maps to Skittish. A damage of 0 and a drop chance of 0 mean it neither
    /// harms nor drops by chance.
    /// </summary>
    public static readonly MobKind Sheep = new(MobSpecies.Sheep, "Sheep", 1f, 0.9f, 22f, 0f, 1.2f, 6.8f, 1.6f, 2f, 14f, 6, 0f) { Temper = MobTemper.Skittish };
    public static readonly MobKind Boar = new(MobSpecies.Boar, "Boar", 1f, 1f, 46f, 11f, 1.6f, 5.6f, 2f, 1.2f, 14f, 16, 0f);
    public static readonly MobKind Stag = new(MobSpecies.Stag, "Stag", 1.8f, 0.9f, 40f, 7f, 1.8f, 8.6f, 2.2f, 1.6f, 20f, 18, 0f) { Temper = MobTemper.Skittish };
    public static readonly MobKind Scorpion = new(MobSpecies.Scorpion, "Scorpion", 0.7f, 1.2f, 34f, 14f, 1.5f, 4.6f, 2.2f, 1.1f, 16f, 20, 0f);
    public static readonly MobKind Vulture = new(MobSpecies.Vulture, "Vulture", 1.1f, 1.4f, 30f, 10f, 2f, 6f, 2.2f, 1.1f, 26f, 18, 0f);
    public static readonly MobKind Yeti = new(MobSpecies.Yeti, "Yeti", 2.8f, 1.3f, 165f, 30f, 1.4f, 4f, 3.4f, 1.8f, 26f, 75, 0f);

    /// <summary>
    /// Holds each plain species once, in a fixed order. Anything that walks every built-in kind, or
    /// that stores a kind by its place in this array, depends on that order, so add a new species
    /// at the end.
    /// </summary>
    public static readonly MobKind[] All = { Slime, Wolf, Skeleton, Brute, Sheep, Boar, Stag, Scorpion, Vulture, Yeti };
}
