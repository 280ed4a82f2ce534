using System.Numerics;
using Belnozo.Audio;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Entities;

/// <summary>
/// The town's ambient people and where they gather: a ring round the well, benches along the
/// square, a wall to lean on by a house. Everything is worked out from the site's seed and the
/// buildings, so a town's gatherings and its people are the same on every visit; where they stand
/// is read off the loaded ground once it is there. A <see cref="Group"/> is the talk at one
/// gathering: its members take turns, and their babble is sung to whoever is near.
/// </summary>
public static class Bystanders
{
    /// <summary>The townsfolk's own type: no trade, no counter.</summary>
    public static NpcTypeBlueprint Shipped { get; } = new()
    {
        Id = "townsperson",
        Dialogue =
        [
            "FINE WEATHER FOR IT.",
            "HAVE YOU SEEN THE BOARD BY THE HALL? THERE IS ALWAYS WORK.",
            "THE ROADS ARE SAFER THAN THEY WERE. NOT BY MUCH.",
        ],
    };

    /// <summary>The hall's guard: he holds his post and strikes what comes too near.</summary>
    public static NpcTypeBlueprint Guard { get; } = new()
    {
        Id = "hall_guard",
        Name = "Guard",
        Dialogue = ["KEEP YOUR BLADE SHEATHED IN TOWN.", "ALL QUIET. FOR NOW."],
    };

    /// <summary>Somewhere a few people stop: where it is anchored, and the roll it is laid out from.</summary>
    public abstract record Plan((int X, int Y, int Z) Anchor, ulong Seed);

    /// <summary>A ring of people standing round a point and talking.</summary>
    public sealed record Circle((int X, int Y, int Z) Anchor, ulong Seed, float Radius, int Seats) : Plan(Anchor, Seed);

    /// <summary>A bench or two facing the square, someone sitting on each.</summary>
    public sealed record BenchSeats((int X, int Y, int Z) Anchor, ulong Seed, float Facing, int Seats) : Plan(Anchor, Seed);

    /// <summary>One person leaning on a wall by himself.</summary>
    public sealed record LoneSpot((int X, int Y, int Z) Anchor, ulong Seed, float Facing) : Plan(Anchor, Seed);

    /// <summary>
    /// One place at a gathering: where the feet go and which way they face, where someone walking
    /// there ends his walk, how he is held, the seat under him and the point the group gathers
    /// round.
    /// </summary>
    public sealed record Place(Vector3 Feet, float Facing, Vector3 Approach, Repose Repose, Vector3? Seat, Vector3? Gather);

    /// <summary>A town's roll, from its place alone.</summary>
    public static ulong SeedOf(SettlementSite site) =>
        Mix((ulong)(uint)site.X * 0x9E3779B97F4A7C15ul ^ (ulong)(uint)site.Z * 0xC2B2AE3D27D4EB4Ful ^ 0x5EED_B7A1_0000_0001ul);

    /// <summary>A 64-bit mix of a roll, the same in every process.</summary>
    public static ulong Mix(ulong v)
    {
        v = (v ^ v >> 30) * 0xBF58476D1CE4E5B9ul;
        v = (v ^ v >> 27) * 0x94D049BB133111EBul;
        return v ^ v >> 31;
    }

    /// <summary>The town's hall among its buildings, or null where it has none.</summary>
    public static StructureFeature? HallOf(IReadOnlyList<StructureFeature> buildings) =>
        buildings.FirstOrDefault(b => string.Equals(b.Name, SettlementSites.TownHallStructure, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Where a town's people gather: a ring at the well, a bench or two on the square's edge, and a
    /// lone spot by a few houses, each kept off the buildings.
    /// </summary>
    public static IEnumerable<Plan> PlansFor(SettlementSite site, IReadOnlyList<StructureFeature> buildings)
    {
        ulong seed = SeedOf(site);
        int plaza = SettlementSites.PlazaRadiusFor(site);
        var plans = new List<Plan>();

        // The ring stands off the well's own stones.
        plans.Add(new Circle((site.X, site.GroundY, site.Z), Mix(seed ^ 1), 4.5f, 4 + (int)(seed % 2)));

        // Benches on the square's edge, facing in.
        int benches = 1 + (int)(Mix(seed ^ 2) % 2);
        for (int i = 0; i < benches; i++)
        {
            float angle = (Mix(seed ^ (ulong)(10 + i)) % 3600) / 3600f * MathF.Tau;
            int bx = site.X + (int)MathF.Round(MathF.Cos(angle) * (plaza - 3));
            int bz = site.Z + (int)MathF.Round(MathF.Sin(angle) * (plaza - 3));
            if (Blocked(bx, bz, buildings)) continue;
            plans.Add(new BenchSeats((bx, site.GroundY, bz), Mix(seed ^ (ulong)(20 + i)), angle + MathF.PI, 2));
        }

        // A lone spot against the side of a few houses, in front of the wall away from the door.
        int lone = 0;
        foreach (StructureFeature building in buildings.OrderBy(b => b.Footprint.CentreX).ThenBy(b => b.Footprint.CentreZ))
        {
            if (lone >= 3 || ReferenceEquals(building, HallOf(buildings))) continue;
            ulong roll = Mix(seed ^ (ulong)(uint)building.OriginX * 31ul ^ (ulong)(uint)building.OriginZ);
            if (roll % 3 != 0) continue;
            RectI foot = building.Footprint;
            // The side facing the town's centre, one block out from the wall.
            int dx = Math.Sign(site.X - foot.CentreX), dz = Math.Sign(site.Z - foot.CentreZ);
            (int x, int z, float facing) = Math.Abs(site.X - foot.CentreX) >= Math.Abs(site.Z - foot.CentreZ)
                ? (dx >= 0 ? foot.MaxX + 1 : foot.MinX - 1, foot.CentreZ, dx >= 0 ? 0f : MathF.PI)
                : (foot.CentreX, dz >= 0 ? foot.MaxZ + 1 : foot.MinZ - 1, dz >= 0 ? MathF.PI / 2f : -MathF.PI / 2f);
            if (Blocked(x, z, buildings)) continue;
            plans.Add(new LoneSpot((x, building.GroundY, z), roll, facing));
            lone++;
        }
        return plans;
    }

    private static bool Blocked(int x, int z, IReadOnlyList<StructureFeature> buildings) =>
        buildings.Any(b => b.Footprint.Expanded(1).Contains(x, z));

    /// <summary>Whether the world has loaded round a point, so what stands there can be read.</summary>
    public static bool Ready((int X, int Y, int Z) anchor, IVoxelSource world) =>
        world.IsLoaded(anchor.X, anchor.Y, anchor.Z)
        && world.IsLoaded(anchor.X + 8, anchor.Y, anchor.Z + 8)
        && world.IsLoaded(anchor.X - 8, anchor.Y, anchor.Z - 8);

    /// <summary>The places of a plan, stood on the loaded ground; a place with no footing is left out.</summary>
    public static IEnumerable<Place> Settle(Plan plan, IVoxelSource world)
    {
        var (ax, ay, az) = plan.Anchor;
        switch (plan)
        {
            case Circle circle:
            {
                var centre = new Vector3(ax + 0.5f, ay + 1, az + 0.5f);
                float turn = (plan.Seed % 360) / 360f * MathF.Tau;
                for (int i = 0; i < circle.Seats; i++)
                {
                    float angle = turn + i * MathF.Tau / circle.Seats;
                    float x = centre.X + MathF.Cos(angle) * circle.Radius, z = centre.Z + MathF.Sin(angle) * circle.Radius;
                    if (GroundAt(world, (int)MathF.Floor(x), (int)MathF.Floor(z), ay + 1, 3) is not { } y) continue;
                    var feet = new Vector3(x, y, z);
                    float facing = MathF.Atan2(centre.Z - z, centre.X - x);
                    yield return new Place(feet, facing, feet, Repose.Standing, null, centre with { Y = y });
                }
                break;
            }
            case BenchSeats bench:
            {
                var side = new Vector2(-MathF.Sin(bench.Facing), MathF.Cos(bench.Facing));
                for (int i = 0; i < bench.Seats; i++)
                {
                    float along = i - (bench.Seats - 1) / 2f;
                    float x = ax + 0.5f + side.X * along, z = az + 0.5f + side.Y * along;
                    if (GroundAt(world, (int)MathF.Floor(x), (int)MathF.Floor(z), ay + 1, 3) is not { } y) continue;
                    var feet = new Vector3(x, y, z);
                    var front = feet + new Vector3(MathF.Cos(bench.Facing), 0, MathF.Sin(bench.Facing)) * 1.2f;
                    yield return new Place(feet, bench.Facing, front, Repose.Seated, feet + new Vector3(0, 0.45f, 0),
                        new Vector3(ax + 0.5f, y, az + 0.5f) + new Vector3(MathF.Cos(bench.Facing), 0, MathF.Sin(bench.Facing)) * 4f);
                }
                break;
            }
            case LoneSpot spot:
            {
                if (GroundAt(world, ax, az, ay + 1, 3) is not { } y) break;
                var feet = new Vector3(ax + 0.5f, y, az + 0.5f);
                // He leans with his back to the wall, so he faces away from it.
                yield return new Place(feet, spot.Facing, feet + new Vector3(MathF.Cos(spot.Facing), 0, MathF.Sin(spot.Facing)) * 1.2f,
                    Repose.Leaning, null, null);
                break;
            }
        }
    }

    /// <summary>
    /// The height feet stand at in a column near <paramref name="nearY"/>: the first open cell over
    /// a solid one, within <paramref name="reach"/> either way, with headroom over it; null where
    /// there is none or the column is not loaded.
    /// </summary>
    public static int? GroundAt(IVoxelSource world, int x, int z, int nearY, int reach)
    {
        for (int d = 0; d <= reach; d++)
            foreach (int y in d == 0 ? new[] { nearY } : new[] { nearY + d, nearY - d })
            {
                if (!world.IsLoaded(x, y, z) || !world.IsLoaded(x, y - 1, z)) continue;
                if (Blocks.IsSolid(world.GetBlock(x, y - 1, z)) && !Blocks.IsSolid(world.GetBlock(x, y, z))
                    && !Blocks.IsSolid(world.GetBlock(x, y + 1, z)))
                    return y;
            }
        return null;
    }

    /// <summary>
    /// The hall's beds: bedding (wool or linen laid one over the floor, two long) inside its
    /// footprint, each with the hips over it, the way it faces and the spot beside it to walk to.
    /// </summary>
    public static IEnumerable<(Vector3 Hips, float Facing, Vector3 Approach)> BedsIn(StructureFeature hall, IVoxelSource world)
    {
        RectI foot = hall.Footprint;
        var taken = new HashSet<(int, int, int)>();
        for (int y = hall.GroundY; y <= hall.GroundY + 16; y++)
            for (int z = foot.MinZ; z <= foot.MaxZ; z++)
                for (int x = foot.MinX; x <= foot.MaxX; x++)
                {
                    if (taken.Contains((x, y, z)) || !world.IsLoaded(x, y, z) || !Bedding(world.GetBlock(x, y, z))) continue;
                    foreach (var (dx, dz) in new[] { (1, 0), (0, 1) })
                    {
                        if (!world.IsLoaded(x + dx, y, z + dz) || !Bedding(world.GetBlock(x + dx, y, z + dz))) continue;
                        taken.Add((x, y, z));
                        taken.Add((x + dx, y, z + dz));
                        var hips = new Vector3(x + 0.5f + dx * 0.5f, y + 1, z + 0.5f + dz * 0.5f);
                        float facing = MathF.Atan2(dz, dx);
                        // Beside the bed, on the first side with open floor.
                        var approach = hips;
                        foreach (var (sx, sz) in new[] { (-dz, dx), (dz, -dx) })
                            if (GroundAt(world, x + sx, z + sz, y, 1) is { } floor)
                            {
                                approach = new Vector3(x + sx + 0.5f, floor, z + sz + 0.5f);
                                break;
                            }
                        yield return (hips, facing, approach);
                        break;
                    }
                }
    }

    private static bool Bedding(BlockType block) =>
        block is BlockType.WoolRust or BlockType.WoolBlue or BlockType.WoolGreen or BlockType.LinenCream or BlockType.ClothBolt;

    /// <summary>Open floor inside the hall to lie on for want of a bed, at most <paramref name="most"/>, two apart.</summary>
    public static IEnumerable<(Vector3 Hips, float Facing)> SleepSpots(StructureFeature hall, IVoxelSource world, int most)
    {
        RectI inside = hall.Footprint.Expanded(-2);
        int found = 0;
        for (int z = inside.MinZ; z <= inside.MaxZ && found < most; z += 2)
            for (int x = inside.MinX; x <= inside.MaxX && found < most; x += 2)
            {
                if (GroundAt(world, x, z, hall.GroundY + 1, 2) is not { } y) continue;
                found++;
                yield return (new Vector3(x + 0.5f, y + 0.25f, z + 0.5f), ((x + z) & 2) == 0 ? 0f : MathF.PI / 2f);
            }
    }

    /// <summary>Where the hall's guard stands: beside its door, outside, facing out; null where the hall has no door or no ground there.</summary>
    public static (Vector3 Feet, float Facing)? GuardPost(StructureFeature hall, IVoxelSource world)
    {
        if (hall.DoorWorld() is not { } door) return null;
        var (x, z, nx, nz, _) = door;
        // Two out from the door and two to its side, clear of the way in.
        int px = x + nx * 2 - nz * 2, pz = z + nz * 2 + nx * 2;
        if (GroundAt(world, px, pz, hall.GroundY + 1, 3) is not { } y) return null;
        return (new Vector3(px + 0.5f, y, pz + 0.5f), MathF.Atan2(nz, nx));
    }

    /// <summary>The <paramref name="index"/>th townsperson of a site, named and voiced from its roll.</summary>
    public static Villager Person(SettlementSite site, int index, NpcTypeBlueprint type, Vector3 at)
    {
        ulong roll = Mix(SeedOf(site) ^ (ulong)(index + 1) * 0x9E3779B97F4A7C15ul);
        Gender gender = (roll & 1) == 0 ? Gender.Male : Gender.Female;
        return new Villager(type, type.Id, PersonNames.From(roll | 1ul, gender), site.Name, (site.X, site.Z),
            at, (roll >> 8) % 360 / 360f * MathF.Tau, "", gender);
    }

    /// <summary>
    /// The talk at one gathering: its members take turns, the speaker gesturing and the rest
    /// turned to him, and each turn's babble is sung to a listener near enough to hear it.
    /// </summary>
    public sealed class Group(ulong seed)
    {
        /// <summary>How near a listener must be to hear the talk.</summary>
        private const float Earshot = 24f;

        /// <summary>Seconds a letter of a line takes to say, and the pause between turns.</summary>
        private const float LetterSeconds = 0.07f, Between = 2.5f;

        private ulong _roll = Mix(seed);
        private Villager? _speaker;
        private List<Babble.Note> _notes = [];
        private float _clock = Between, _said;
        private int _next;

        public List<Villager> Members { get; } = [];

        public void Update(float dt, Vector3 listener, Func<Villager, bool> stillHere, bool hushed,
            Action<string, Vector3, float, float> sing)
        {
            Members.RemoveAll(m => !stillHere(m) || m.Chat != this);
            if (Members.Count < 2)
            {
                Quiet();
                return;
            }

            if (_speaker == null || !Members.Contains(_speaker))
            {
                _clock -= dt;
                if (_clock > 0) return;
                Begin();
            }

            Villager speaker = _speaker!;
            _said += dt;
            speaker.Gesture = 0.5f + 0.5f * MathF.Sin(_said * 5f);
            foreach (Villager member in Members)
                member.TalkingWith = ReferenceEquals(member, speaker) ? Centre() : speaker.Feet;

            // Each syllable is sung as its time comes, unless a dialogue with the player is on.
            bool near = Vector3.DistanceSquared(listener, speaker.Feet) <= Earshot * Earshot;
            while (_next < _notes.Count && _notes[_next].At * LetterSeconds <= _said)
            {
                Babble.Note note = _notes[_next++];
                if (near && !hushed)
                {
                    float fade = 1f - Vector3.Distance(listener, speaker.Feet) / Earshot;
                    float voice = 0.9f + (float)(seed % 200) / 1000f;
                    sing(Babble.Sound(note.Vowel, speaker.Gender), speaker.Feet + Vector3.UnitY * Villager.Height,
                        note.Weight * fade, Babble.Pitch(voice, note.Step, speaker.Gender) / Babble.HomeHz(speaker.Gender));
                }
            }
            if (_next >= _notes.Count && (_notes.Count == 0 || _said >= _notes[^1].At * LetterSeconds + 0.4f))
                Quiet();
        }

        /// <summary>The next member takes his turn, with one of his lines.</summary>
        private void Begin()
        {
            _roll = Mix(_roll + 0x9E3779B97F4A7C15ul);
            var speaker = Members[(int)(_roll % (ulong)Members.Count)];
            IReadOnlyList<string> lines = speaker.Type?.Dialogue is { Count: > 0 } own ? own : Shipped.Dialogue;
            string line = lines[(int)((_roll >> 16) % (ulong)lines.Count)];
            _speaker = speaker;
            _notes = Babble.Tune([line], (uint)(_roll >> 32));
            _said = 0f;
            _next = 0;
        }

        private void Quiet()
        {
            if (_speaker != null) _speaker.Gesture = 0f;
            foreach (Villager member in Members) member.TalkingWith = null;
            _speaker = null;
            _clock = Between + (float)(_roll % 1000) / 1000f * Between;
        }

        private Vector3 Centre()
        {
            var sum = Vector3.Zero;
            foreach (Villager member in Members) sum += member.Feet;
            return sum / Members.Count;
        }
    }
}
