using System;
using Belnozo.World;

namespace Belnozo.Items;

/// <summary>
/// The fish a cast can yield: one sequence, generated from the cast's
/// seed, so the same seed always gives the same fish.
/// </summary>
public sealed class FishSequence
{
    public FishSequence(FishWater water, Biome biome, BaitQuality bait, uint seed, int fishing)
    {
        Water = water;
        Biome = biome;
        Bait = bait;
        Seed = seed;
        Fishing = fishing;
    }

    public FishWater Water { get; }
    public Biome Biome { get; }
    public BaitQuality Bait { get; }
    public uint Seed { get; }
    public int Fishing { get; }

    /// <summary>The index'th fish: hashed from the seed itself, no
    /// stream state, so every index is reproducible on its own.</summary>
    public FishSpecies At(int index)
    {
        // Adding 1 to the index keeps index 0 from leaving the seed unchanged. The multiply wraps
        // on purpose (unchecked), and the shifts and multiplies after it mix the bits so that
        // neighbouring indices diverge.
        uint hash = Seed ^ (uint)((index + 1) * unchecked((int)0x9E3779B1));
        hash ^= hash >> 16;
        hash *= 0x85EBCA6B;
        hash ^= hash >> 13;
        hash *= 0xC2B2AE35;
        hash ^= hash >> 16;
        // A new Random is seeded per fish, so a given seed, index, water, biome, bait and level
        // always picks the same species. Changing any hash constant changes every sequence.
        return FishBook.Pick(Water, Biome, Bait, Fishing, new Random((int)hash));
    }

    /// <summary>Whether that fish is a double: its own hash, off the
    /// same seed.</summary>
    public bool DoubleAt(int index)
    {
        // The extra XOR constant keeps the double roll apart from the species hash for the same
        // index. Without it, the double roll would reuse the species pick's random stream.
        uint hash = Seed ^ (uint)((index + 1) * unchecked((int)0x9E3779B1)) ^ 0x4D2F6A5Bu;
        hash ^= hash >> 16;
        hash *= 0x85EBCA6B;
        hash ^= hash >> 13;
        hash *= 0xC2B2AE35;
        hash ^= hash >> 16;
        return FishingSkill.RollDouble(Fishing, new Random((int)hash));
    }
}
