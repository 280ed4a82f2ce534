using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The Gamemaker's rulings on the wild: how much of a species a biome keeps of its draws, and how much of
/// its notice range a species keeps there. The biome tables themselves are never edited - a ruled draw is
/// thrown back on a roll, and the biome holds that much less room round a player.
/// </summary>
public sealed class WildBalance
{
    private readonly Dictionary<(Biome, MobSpecies), float> _kept;
    private readonly Dictionary<(Biome, MobSpecies), float> _sight;

    private WildBalance(Dictionary<(Biome, MobSpecies), float> kept, Dictionary<(Biome, MobSpecies), float> sight)
    {
        _kept = kept;
        _sight = sight;
    }

    /// <summary>The rulings the game ships: a forest keeps 0.85 of its wolves and a forest wolf 0.8 of its notice range; a tundra keeps half of its brutes and of its yetis.</summary>
    public static WildBalance Shipped { get; } = new(
        new() { [(Biome.Forest, MobSpecies.Wolf)] = .85f, [(Biome.Tundra, MobSpecies.Brute)] = .5f, [(Biome.Tundra, MobSpecies.Yeti)] = .5f },
        new() { [(Biome.Forest, MobSpecies.Wolf)] = .8f });

    /// <summary>No rulings: the wild as the tables make it.</summary>
    public static WildBalance None { get; } = new(new(), new());

    /// <summary>The share of a species's draws a biome keeps.</summary>
    public float Kept(Biome biome, MobSpecies species) => _kept.GetValueOrDefault((biome, species), 1f);

    /// <summary>The share of its notice range a species keeps in a biome.</summary>
    public float SightKept(Biome biome, MobSpecies species) => _sight.GetValueOrDefault((biome, species), 1f);

    /// <summary>Whether a draw is kept. Only a ruled draw rolls, once; an unruled one never touches the generator.</summary>
    public bool Keeps(Biome biome, MobSpecies species, Random random)
    {
        float kept = Kept(biome, species);
        return kept >= 1f || random.NextDouble() < kept;
    }

    /// <summary>A species's share of a biome's table.</summary>
    public static float TableShare(Biome biome, MobSpecies species)
    {
        var table = MobKind.ForBiome(biome);
        return table.Length == 0 ? 0f : table.Count(k => k.Species == species) / (float)table.Length;
    }

    /// <summary>The room a biome keeps: what its rulings take out of its table.</summary>
    public float Room(Biome biome)
    {
        float room = 1f;
        foreach (MobSpecies species in Enum.GetValues<MobSpecies>())
            room -= (1f - Kept(biome, species)) * TableShare(biome, species);
        return room;
    }

    /// <summary>How many wild creatures a biome holds round a player under a cap: its room of it, to the whole creature, never none.</summary>
    public int CapIn(Biome biome, int cap) => Math.Max(1, (int)MathF.Round(cap * Room(biome), MidpointRounding.AwayFromZero));

    /// <summary>A species's share of what a biome's kept draws make.</summary>
    public float Share(Biome biome, MobSpecies species)
    {
        float room = Room(biome);
        return room <= 0f ? 0f : TableShare(biome, species) * Kept(biome, species) / room;
    }

    /// <summary>How many of a species stand round a player at a cap, with no rulings.</summary>
    public static float ExpectedBefore(Biome biome, MobSpecies species, int cap) => cap * TableShare(biome, species);

    /// <summary>How many of a species stand round a player at a cap, under these rulings.</summary>
    public float Expected(Biome biome, MobSpecies species, int cap) => CapIn(biome, cap) * Share(biome, species);

    /// <summary>The creature a biome makes of a kind: its notice range ruled; an unruled kind is the very kind it was.</summary>
    public MobKind Adjusted(Biome biome, MobKind kind)
    {
        float sight = SightKept(biome, kind.Species);
        return sight == 1f ? kind : kind with { AggroRangeMetres = kind.AggroRangeMetres * sight };
    }
}
