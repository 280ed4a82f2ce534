using System.Collections.Generic;
using System.Linq;
using Belnozo.World;

namespace Belnozo.Audio.Nature;

/// <summary>The life and the air of each biome the player can stand in: the beds that
/// run under everything and the calls that come and go over them.</summary>
public static class NatureSoundscapes
{
    /// <summary>
    /// The table is built once, when the class is first touched, by running Build to the end.
    /// ToDictionary throws on a repeated key, so two entries in Build for the same Biome fail that
    /// first access with a type initialization error, and every later use of the class fails the
    /// same way. Each biome must therefore appear at most once. Adding a biome means adding exactly
    /// one new yield, not a second entry for an existing one. The dictionary is never written after
    /// this point, so lookups from several threads only read it.
    /// </summary>
    private static readonly Dictionary<Biome, BiomeSoundscape> Table =
        Build().ToDictionary(s => s.Biome);

    /// <summary>
    /// Any biome with no entry in Build gets the meadow soundscape instead of failing. A newly
    /// added Biome value therefore sounds like the meadow until it is given its own entry. The
    /// fallback indexes the table directly, so it relies on Build always yielding a Biome.Plains
    /// entry. Without that entry, an unknown biome throws KeyNotFoundException here instead of
    /// falling back, while known biomes keep working. That makes the fault easy to miss. The result
    /// is the shared instance stored in the table, not a new one per call, so callers see the same
    /// object for a given biome.
    /// </summary>
    public static BiomeSoundscape For(Biome biome) => Table.TryGetValue(biome, out var s) ? s : Table[Biome.Plains];

    /// <summary>
    /// Exposes the dictionary's live value collection rather than a copy. Nothing writes the table
    /// after it is built, so the set is fixed. Dictionary does not promise an enumeration order, so
    /// callers should not rely on the order in which biomes come back, nor expect it to match the
    /// order in Build. Every entry appears exactly once, since the keys are unique.
    /// </summary>
    public static IEnumerable<BiomeSoundscape> All => Table.Values;

    /// <summary>Where a species sings from, for an emitter with nothing better to say:
    /// the songbird from the trees, the owl from above them, the crow overhead, a bat
    /// out of the dark roof.</summary>
    public static (float Min, float Max) PerchOf(string family) => family switch
    {
        "songbird" or "dove" => (3f, 8f),
        "thrush" or "cicada" or "woodpecker" => (4f, 10f),
        "barn_owl" or "cuckoo" or "owl" => (5f, 12f),
        "crow" or "raven" => (5f, 14f),
        "bat" or "wings" => (3f, 12f),
        // A meadowlark sings from the grass tops. A bee works the flowers.
        "meadowlark" => (1f, 3f),
        "bee" => (0.3f, 1.5f),
        // Ground life and voices with no body in the place (drips, creaks, the wind) stay
        // near the ground.
        _ => (0f, 0.5f),
    };

    private static IEnumerable<BiomeSoundscape> Build()
    {
        // Meadow — songbirds and meadowlarks, a skylark overhead, a dawn chorus, a bee by
        // day, crickets and a far owl at night.
        yield return new BiomeSoundscape(Biome.Plains,
            "Happy birds: songbirds and meadowlarks all day, a skylark overhead, a dawn chorus; crickets and a far owl at night.",
            [new BedSpec(NatureBedKind.BreezeGrass, 1f, new Activity(1f, 1f, 0.9f, 0.7f), 0.5f, false),
             new BedSpec(NatureBedKind.CricketsField, 0.9f, new Activity(0.15f, 0f, 0.7f, 1f), 0.9f, true)],
            [
                new("songbird", 3.5f, Activity.Chorus, 12f, 45f, 0.9f, 3, 6, 3f, 7f, 0.9f, 0f, 0f, 0.04f, 0f),
                new("meadowlark", 1.1f, new Activity(1.8f, 1f, 0.4f, 0f), 15f, 70f, 0.9f, 2, 4, 5f, 9f, 0.9f, 0f, 0f, 0.04f, 0f),
                new("skylark", 0.4f, new Activity(1.5f, 1f, 0.2f, 0f), 20f, 60f, 0.7f, 1, 2, 3f, 6f, 0.9f, 35f, 0f, 0.04f, 0f),
                new("dove", 0.5f, new Activity(1.2f, 0.8f, 0.6f, 0f), 15f, 60f, 0.6f, 1, 3, 6f, 12f, 0.9f, 0f, 0f, 0.04f, 0f),
                new("bee", 0.35f, new Activity(0f, 1f, 0.2f, 0f), 3f, 7f, 0.3f, 1, 1, 2f, 6f, 1f, 0f, 0f, 0.06f, 0f),
                new("crow", 0.12f, new Activity(0.8f, 1f, 0.8f, 0f), 50f, 110f, 0.7f, 1, 2, 2f, 6f, 0.9f, 0f, 0f, 0.04f, 0f),
                new("owl", 0.5f, Activity.Nighttime, 30f, 100f, 0.7f, 2, 4, 6f, 14f, 0.9f, 0f, 0.3f, 0.04f, 0f),
            ],
            NatureSpace.Open);

        // Forest — leaves whispering, thrushes and songbirds, a woodpecker drumming, a
        // cuckoo calling far off; owls hooting at night.
        yield return new BiomeSoundscape(Biome.Forest,
            "Leaves in the wind; thrushes, songbirds, a woodpecker drumming and a cuckoo far off; owls calling to each other at night.",
            [new BedSpec(NatureBedKind.BreezeLeaves, 1f, new Activity(1f, 1f, 0.9f, 0.7f), 0.5f, false),
             new BedSpec(NatureBedKind.CricketsWoodland, 0.8f, new Activity(0.1f, 0f, 0.6f, 1f), 0.9f, true)],
            [
                new("thrush", 2.1f, new Activity(2.5f, 1f, 1.3f, 0f), 15f, 60f, 0.9f, 3, 6, 5f, 9f, 0.9f, 0f, 0f, 0.04f, 0f),
                new("songbird", 1.75f, Activity.Chorus, 12f, 40f, 0.8f, 2, 5, 3f, 7f, 0.9f, 0f, 0f, 0.04f, 0f),
                new("woodpecker", 0.6f, new Activity(1f, 1f, 0.3f, 0f), 25f, 80f, 0.8f, 1, 3, 4f, 10f, 0.9f, 0f, 0f, 0.04f, 0f),
                new("cuckoo", 0.35f, new Activity(1.5f, 1f, 0.5f, 0f), 40f, 120f, 0.8f, 3, 7, 0.9f, 1.6f, 0.9f, 0f, 0f, 0.01f, 0f),
                new("dove", 0.5f, new Activity(1.2f, 0.8f, 0.6f, 0f), 15f, 60f, 0.6f, 1, 3, 6f, 12f, 0.9f, 0f, 0f, 0.04f, 0f),
                new("owl", 1.2f, Activity.Nighttime, 25f, 90f, 0.75f, 2, 4, 6f, 14f, 0.9f, 0f, 0.5f, 0.04f, 0f),
            ],
            NatureSpace.Woodland);

        // Beach — distant waves, a sea breeze, gulls crying, small birds chirping.
        yield return new BiomeSoundscape(Biome.Beach,
            "Distant waves always, a sea breeze, gulls crying by day; only the surf at night.",
            [new BedSpec(NatureBedKind.Surf, 0.7f, Activity.Always, 0f, false),
             new BedSpec(NatureBedKind.BreezeSea, 0.9f, Activity.Always, 0.5f, false)],
            [
                new("gull", 3f, new Activity(1f, 1f, 0.6f, 0.05f), 15f, 90f, 0.8f, 1, 3, 2f, 6f, 0.9f, 12f, 0.25f, 0.04f, 0f),
                new("songbird", 0.3f, Activity.Chorus, 40f, 80f, 0.6f, 1, 3, 4f, 8f, 0.9f, 0f, 0f, 0.04f, 0f),
            ],
            NatureSpace.Open);

        // Ocean — waves all around, the sea wind, gulls far off by day.
        yield return new BiomeSoundscape(Biome.Ocean,
            "Surf all around and a sea wind; a gull or two far off by day.",
            [new BedSpec(NatureBedKind.Surf, 1f, Activity.Always, 0f, false),
             new BedSpec(NatureBedKind.BreezeSea, 1f, Activity.Always, 0.4f, false)],
            [
                new("gull", 1f, Activity.Daytime, 30f, 120f, 0.7f, 1, 2, 2f, 6f, 0.9f, 15f, 0f, 0.04f, 0f),
            ],
            NatureSpace.Open);

        // Desert — dry wind ticking sand, a hawk's scream high up, cicadas swelling in
        // the heat, an owl and crickets at night.
        yield return new BiomeSoundscape(Biome.Desert,
            "Dry wind and ticking sand; cicadas swelling in the heat, a hawk's scream high up; a few crickets in the cold night.",
            [new BedSpec(NatureBedKind.BreezeDry, 1f, Activity.Always, 0.4f, false),
             new BedSpec(NatureBedKind.CricketsDesert, 0.9f, new Activity(0f, 0f, 0.4f, 1f), 0.9f, true)],
            [
                new("cicada", 1.2f, new Activity(0.2f, 1.3f, 0.4f, 0f), 10f, 50f, 0.6f, 1, 2, 4f, 10f, 0.9f, 0f, 0f, 0.05f, 0f),
                new("hawk", 0.25f, new Activity(0.8f, 1f, 0.5f, 0f), 60f, 160f, 0.9f, 1, 2, 6f, 12f, 0.9f, 45f, 0f, 0.04f, 0f),
                new("owl", 0.15f, Activity.Nighttime, 50f, 120f, 0.6f, 1, 3, 8f, 16f, 0.9f, 0f, 0f, 0.04f, 0f),
            ],
            NatureSpace.Open);

        // Mountain — the wind with its whistle, a hawk echoing off the slopes, a raven,
        // stones trickling, a few small birds.
        yield return new BiomeSoundscape(Biome.Mountains,
            "Wind with a whistle in it; a hawk echoing off the slopes, a raven, stones trickling; a few small birds lower down.",
            [new BedSpec(NatureBedKind.BreezeHigh, 1f, Activity.Always, 0.3f, false)],
            [
                new("hawk", 0.6f, new Activity(0.8f, 1f, 0.5f, 0f), 50f, 150f, 0.9f, 1, 3, 5f, 12f, 0.9f, 40f, 0f, 0.04f, 0f),
                new("raven", 0.3f, new Activity(1f, 1f, 0.8f, 0.1f), 40f, 120f, 0.7f, 1, 2, 3f, 8f, 0.9f, 0f, 0f, 0.04f, 0f),
                new("rock_trickle", 0.3f, Activity.Always, 20f, 80f, 0.6f, 1, 1, 2f, 6f, 0f, 0f, 0f, 0.04f, 0f),
                new("songbird", 0.4f, Activity.Chorus, 20f, 60f, 0.6f, 1, 3, 4f, 8f, 0.9f, 0f, 0f, 0.04f, 0f),
                new("owl", 0.2f, Activity.Nighttime, 40f, 110f, 0.6f, 1, 3, 8f, 16f, 0.9f, 0f, 0f, 0.04f, 0f),
            ],
            NatureSpace.Peaks);

        // Snow — a thin cold wind, ravens crossing, the ground groaning under the ice.
        yield return new BiomeSoundscape(Biome.Tundra,
            "A thin cold wind keening; ravens croaking across the snow, and now and then the frozen ground groaning.",
            [new BedSpec(NatureBedKind.BreezeCold, 1f, Activity.Always, 0.3f, false)],
            [
                new("raven", 0.5f, new Activity(0.8f, 1f, 0.7f, 0.1f), 40f, 130f, 0.75f, 1, 3, 3f, 8f, 0.9f, 0f, 0.3f, 0.04f, 0f),
                new("ice_creak", 0.15f, Activity.Always, 60f, 150f, 0.5f, 1, 1, 2f, 6f, 0f, 0f, 0f, 0.04f, 0f),
            ],
            NatureSpace.Ice);

        // Cliffs — a gale, an eagle's cry, stones falling below.
        yield return new BiomeSoundscape(Biome.MegaMountains,
            "A gale over the high country; an eagle's cry echoing, stones falling somewhere below. Little else lives this high.",
            [new BedSpec(NatureBedKind.BreezeGale, 1f, Activity.Always, 0.2f, false)],
            [
                new("hawk", 0.3f, new Activity(0.8f, 1f, 0.5f, 0f), 60f, 180f, 1f, 1, 2, 6f, 12f, 0.9f, 60f, 0f, 0.08f, 0f),
                new("rock_trickle", 0.4f, Activity.Always, 25f, 90f, 0.7f, 1, 1, 2f, 6f, 0f, 0f, 0f, 0.04f, 0f),
            ],
            NatureSpace.Peaks);

        // Swamp — crows and ravens, a flock lifting off, a barn owl at night.
        yield return new BiomeSoundscape(Biome.WickedPlains,
            "Crows: caws out of the fog, answering each other; ravens, a startled flock lifting off. No songbirds. A screech owl at night.",
            [new BedSpec(NatureBedKind.BreezeDeadGrass, 1f, Activity.Always, 0.4f, false)],
            [
                new("crow", 4f, new Activity(1.4f, 1f, 1.3f, 0.1f), 20f, 90f, 0.9f, 1, 3, 2f, 6f, 0.5f, 0f, 0.55f, 0.04f, 0f),
                new("raven", 0.8f, new Activity(1f, 1f, 1f, 0.1f), 30f, 100f, 0.8f, 1, 2, 3f, 8f, 0.5f, 0f, 0f, 0.04f, 0f),
                new("wings", 0.5f, new Activity(1f, 1f, 1f, 0f), 20f, 70f, 0.6f, 1, 1, 2f, 6f, 0.7f, 0f, 0f, 0.04f, 0f),
                new("barn_owl", 0.5f, new Activity(0f, 0f, 0.3f, 1f), 30f, 100f, 0.7f, 1, 2, 8f, 20f, 0.9f, 0f, 0f, 0.04f, 0f),
            ],
            NatureSpace.Fog);

        // Caves — dripping, spores, something clicking. No birds — there is no sky.
        yield return new BiomeSoundscape(Biome.Sporewood,
            "Still, damp air under the caps; water dripping, spores puffing, something clicking in the stalks, a stalk creaking. No birds - there is no sky.",
            [new BedSpec(NatureBedKind.BreezeStill, 1f, Activity.Always, 0f, false)],
            [
                new("drip", 6f, Activity.Always, 4f, 30f, 0.6f, 1, 4, 1f, 4f, 0f, 0f, 0f, 0.08f, 1f),
                new("spore_puff", 1.2f, Activity.Always, 6f, 30f, 0.5f, 1, 2, 1f, 3f, 0.3f, 0f, 0f, 0.04f, 0f),
                new("beetle", 1f, new Activity(1f, 1f, 1.2f, 1.5f), 3f, 20f, 0.5f, 1, 3, 1f, 3f, 0.3f, 0f, 0f, 0.04f, 0f),
                new("fungus_creak", 0.35f, Activity.Always, 15f, 50f, 0.6f, 1, 1, 2f, 6f, 0f, 0f, 0f, 0.04f, 0f),
            ],
            NatureSpace.Enclosed);

        // Sandstone — a wind that never lets up, sand streaming past, the fins singing.
        yield return new BiomeSoundscape(Biome.Scourlands,
            "Wind as architecture: it never lets up, sand streams past, the fins sing. A hawk, very rarely, is the only thing alive.",
            [new BedSpec(NatureBedKind.BreezeFins, 1f, Activity.Always, 0.2f, false)],
            [
                new("hawk", 0.12f, new Activity(0.8f, 1f, 0.5f, 0f), 80f, 180f, 0.8f, 1, 1, 2f, 6f, 0.9f, 50f, 0f, 0.04f, 0f),
            ],
            NatureSpace.Open);

        // Salt Flats — near-silence and the salt crust ticking as it heats and cools.
        yield return new BiomeSoundscape(Biome.Whitepan,
            "Near-silence: a faint dry air and the salt crust ticking as it heats and cools. Nothing to hide behind - and nothing to hear coming.",
            [new BedSpec(NatureBedKind.BreezeFaint, 1f, Activity.Always, 0f, false)],
            [
                new("salt_crackle", 1.5f, new Activity(1.2f, 1f, 1.3f, 0.8f), 3f, 25f, 0.5f, 1, 3, 1f, 5f, 0.6f, 0f, 0f, 0.04f, 0f),
                new("hawk", 0.06f, new Activity(0.8f, 1f, 0.5f, 0f), 150f, 250f, 0.8f, 1, 1, 2f, 6f, 0.9f, 60f, 0f, 0.04f, 0f),
            ],
            NatureSpace.Dead);

        // Amethyst geode — a glass chord, crystals chiming and cracking.
        yield return new BiomeSoundscape(Biome.Glasswaste,
            "The ground singing: a faint shifting glass chord, crystals chiming as the air moves over them, one cracking now and then. Nothing alive.",
            [new BedSpec(NatureBedKind.CrystalHum, 1f, Activity.Always, 0f, false),
             new BedSpec(NatureBedKind.BreezeGlassy, 0.6f, Activity.Always, 0f, false)],
            [
                new("crystal_chime", 4f, Activity.Always, 8f, 60f, 0.7f, 1, 3, 2f, 6f, 0f, 0f, 0f, 0f, 0f),
                new("crystal_crack", 0.6f, Activity.Always, 10f, 60f, 0.6f, 1, 1, 2f, 6f, 0f, 0f, 0f, 0.04f, 0f),
            ],
            NatureSpace.Glass);

        // Volcanic — a deep rumble, embers, steam, lava and sliding stones.
        yield return new BiomeSoundscape(Biome.Ashpeaks,
            "The range burning underneath: a deep rumble, embers crackling, steam venting, lava glooping, stones sliding. Nothing sings here.",
            [new BedSpec(NatureBedKind.EarthRumble, 1f, Activity.Always, 0f, false),
             new BedSpec(NatureBedKind.BreezeUpdraft, 0.8f, Activity.Always, 0.3f, false)],
            [
                new("ember", 3f, Activity.Always, 6f, 40f, 0.7f, 1, 3, 1f, 4f, 0.4f, 0f, 0f, 0.04f, 0f),
                new("steam", 0.7f, Activity.Always, 15f, 70f, 0.7f, 1, 1, 2f, 6f, 0f, 0f, 0f, 0.04f, 0.5f),
                new("rock_trickle", 0.6f, Activity.Always, 20f, 90f, 0.6f, 1, 1, 2f, 6f, 0f, 0f, 0f, 0.04f, 0f),
                new("lava_gloop", 1f, Activity.Always, 10f, 50f, 0.7f, 1, 2, 1f, 3f, 0f, 0f, 0f, 0.04f, 0f),
            ],
            NatureSpace.Peaks);

        // Glacier — whiteout wind, the ice groaning and cracking.
        yield return new BiomeSoundscape(Biome.Rimefall,
            "Whiteout wind; the glacier groaning, and ice cracking far out with a whistle that races away across it. Nothing alive.",
            [new BedSpec(NatureBedKind.BreezeCold, 1.1f, Activity.Always, 0f, false)],
            [
                new("ice_creak", 1.2f, Activity.Always, 30f, 120f, 0.7f, 1, 2, 3f, 8f, 0f, 0f, 0f, 0.04f, 0f),
                new("ice_crack", 0.6f, Activity.Always, 40f, 150f, 0.8f, 1, 1, 2f, 6f, 0f, 0f, 0f, 0.08f, 0f),
            ],
            NatureSpace.Ice);

        // Thunderhead — a gale and the air sizzling with static.
        yield return new BiomeSoundscape(Biome.Stormcrown,
            "Inside the thunderhead: a gale, and the air itself sizzling with static. The thunder is the storm's own.",
            [new BedSpec(NatureBedKind.BreezeGale, 1.1f, Activity.Always, 0f, false)],
            [
                new("static", 0.8f, Activity.Always, 10f, 60f, 0.6f, 1, 2, 2f, 6f, 0f, 0f, 0f, 0.04f, 0f),
            ],
            NatureSpace.Open);

        // Marsh — water lapping, frog choruses by night and by day, a heron in the reeds.
        yield return new BiomeSoundscape(Biome.Shallows,
            "Water lapping all around; frogs by the hundred at night and a few by day, a heron croaking from the reeds.",
            [new BedSpec(NatureBedKind.Lapping, 0.9f, Activity.Always, 0f, false),
             new BedSpec(NatureBedKind.FrogsMarsh, 1f, new Activity(0.5f, 0f, 0.7f, 1f), -0.3f, true),
             new BedSpec(NatureBedKind.FrogsMarshDay, 1f, new Activity(0.5f, 1f, 0.3f, 0f), -0.3f, true),
             new BedSpec(NatureBedKind.BreezeSea, 0.4f, Activity.Always, 0.5f, false)],
            [
                new("heron", 0.5f, new Activity(1.3f, 1f, 1f, 0.2f), 25f, 90f, 0.8f, 1, 1, 2f, 6f, 0.6f, 0f, 0f, 0.04f, 0f),
                new("frog", 2f, new Activity(0.6f, 0.5f, 1f, 1.2f), 5f, 30f, 0.6f, 1, 2, 1f, 4f, 0f, 0f, 0f, 0.04f, 1f),
                new("gull", 0.2f, Activity.Daytime, 60f, 120f, 0.6f, 1, 1, 2f, 6f, 0.9f, 15f, 0f, 0.04f, 0f),
                new("owl", 0.2f, Activity.Nighttime, 40f, 110f, 0.6f, 1, 3, 8f, 16f, 0.9f, 0f, 0f, 0.04f, 0f),
            ],
            NatureSpace.Marsh);

        // Sinkholes — scrub wind over the shaft mouths, scrub birds and doves, drips from
        // below, bats at dusk, an owl at night.
        yield return new BiomeSoundscape(Biome.Hollows,
            "Scrub wind moaning over the shaft mouths; scrub birds and doves by day, drips echoing up from below, bats at dusk, a screech owl at night.",
            [new BedSpec(NatureBedKind.BreezeHollow, 1f, Activity.Always, 0.4f, false),
             new BedSpec(NatureBedKind.CricketsSparse, 0.6f, new Activity(0f, 0f, 0.5f, 1f), 0.9f, true)],
            [
                new("songbird", 0.7f, Activity.Chorus, 15f, 50f, 0.7f, 2, 4, 4f, 8f, 0.9f, 0f, 0f, 0.04f, 0f),
                new("dove", 0.8f, new Activity(1.2f, 1f, 0.6f, 0f), 15f, 60f, 0.6f, 1, 3, 6f, 12f, 0.9f, 0f, 0f, 0.04f, 0f),
                new("drip", 1.5f, Activity.Always, 8f, 40f, 0.5f, 1, 3, 1f, 4f, 0f, 0f, 0f, 0.04f, 1f),
                new("bat", 1.5f, new Activity(0.2f, 0f, 1.4f, 0.8f), 6f, 30f, 0.5f, 1, 3, 1f, 3f, 0.9f, 0f, 0f, 0.04f, 0f),
                new("barn_owl", 0.25f, new Activity(0f, 0f, 0.3f, 1f), 30f, 100f, 0.6f, 1, 2, 8f, 20f, 0.9f, 0f, 0f, 0.04f, 0f),
            ],
            NatureSpace.Echoing);

        // Sky — clean high wind, larks overhead, songbirds, a few crickets at night.
        yield return new BiomeSoundscape(Biome.FloatingIslands,
            "Open sky: clean high wind, larks singing overhead all day, songbirds in the meadow; a few crickets at night.",
            [new BedSpec(NatureBedKind.BreezeOpenAir, 1f, Activity.Always, 0.3f, false),
             new BedSpec(NatureBedKind.CricketsSparse, 0.7f, new Activity(0f, 0f, 0.3f, 0.6f), 0.9f, true)],
            [
                new("skylark", 1.4f, new Activity(1.6f, 1f, 0.3f, 0f), 15f, 60f, 0.7f, 1, 2, 3f, 6f, 0.9f, 20f, 0f, 0.04f, 0f),
                new("songbird", 1.05f, Activity.Chorus, 12f, 40f, 0.8f, 2, 5, 3f, 7f, 0.9f, 0f, 0f, 0.04f, 0f),
            ],
            NatureSpace.Open);
    }
}
