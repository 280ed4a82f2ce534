using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// The shipped walk: every shipped building stood on flat ground, and every shipped dungeon room
/// sealed in rock, walked cell by cell at the ears of a body standing there, with the shelter grade
/// weighed at each cell, each stride to the next cell, and each jump on the spot.
/// </summary>
public static partial class WeatherSelfTest
{
    /// <summary>The ground the walk's buildings are stood on.</summary>
    private const int WalkGroundY = 63;

    /// <summary>How far round a building's footprint the walk goes on, so its doorways and eaves
    /// are walked out of as well as into.</summary>
    private const int WalkApron = 3;

    /// <summary>The walk over what the game ships, taken once and held; with <see cref="WalkOnly"/>
    /// set, over that POI site's own buildings alone.</summary>
    private static Walked ShippedWalk()
    {
        if (_shipped is { } held) return held;
        var places = new List<Place>();
        int sites = 0;
        var pois = new PoiDatabase(Paths.Pois);
        pois.Load();
        if (WalkOnly is { } only)
        {
            var poi = pois.Find(only);
            var names = poi?.Buildings.Select(b => b.Structure).Distinct().ToList() ?? new List<string>();
            foreach (var name in names)
                if (StructureLibrary.Find(name) is { } structure) places.Add(BuildingPlace(name, structure));
            if (places.Count > 0) sites = 1;
        }
        else
        {
            foreach (var (name, structure) in StructureLibrary.All.OrderBy(p => p.Key, StringComparer.Ordinal))
                places.Add(BuildingPlace(name, structure));
            // A site counts as walked when every building it stands is among those walked.
            sites = pois.All.Count(p => p.Buildings.Count > 0
                && p.Buildings.All(b => StructureLibrary.Find(b.Structure) is not null));
            foreach (var room in DungeonLibrary.Rooms.All)
                places.Add(RoomPlace(room));
        }
        var walk = WalkPlaces(places, sites);
        _shipped = walk;
        return walk;
    }

    /// <summary>A shipped building stamped on the flat, its footprint and apron to walk.</summary>
    private static Place BuildingPlace(string name, StructureDefinition structure)
    {
        var yard = Stamp(structure, WalkGroundY, SkyCover.ShelterRadius + WalkApron);
        return new Place(name, yard, WalkGroundY, structure.SizeY + 2,
            -WalkApron, structure.SizeX - 1 + WalkApron, -WalkApron, structure.SizeZ - 1 + WalkApron, false);
    }

    /// <summary>A shipped dungeon room: its interior carved out of solid rock deep under the
    /// surface, with its own cells stood in it.</summary>
    private static Place RoomPlace(DungeonRoomBlueprint room)
    {
        int sx = Math.Max(1, room.InteriorX), sy = Math.Max(2, room.InteriorY), sz = Math.Max(1, room.InteriorZ);
        // The floor the room stands on is the rock at floorY; the room's air runs from the next cell up.
        int floorY = 40;
        int reach = SkyCover.ShelterRadius + 1;
        var rock = new Buried(floorY + sy + 24, -reach, sx - 1 + reach, floorY - 2, floorY + sy + 4, -reach, sz - 1 + reach);
        for (int y = floorY + 1; y <= floorY + sy; y++)
            for (int z = 0; z < sz; z++)
                for (int x = 0; x < sx; x++)
                    rock.Put(x, y, z, BlockType.Air);
        foreach (var cell in room.Cells)
            if (cell.X >= 0 && cell.X < sx && cell.Y >= 0 && cell.Y < sy && cell.Z >= 0 && cell.Z < sz)
                rock.Put(cell.X, floorY + 1 + cell.Y, cell.Z, cell.Block);
        return new Place("room " + room.Id, rock, floorY, sy, 0, sx - 1, 0, sz - 1, true);
    }

    /// <summary>Walk every place and gather the figures the checks read.</summary>
    private static Walked WalkPlaces(List<Place> places, int sites)
    {
        int earsAbove = (int)MathF.Floor(1f + Player.Height);
        int clearAbove = (int)MathF.Ceiling(Player.Height);
        var disc = new DiscScope
        {
            discWeight = DiscWeight(),
            here = new ColumnVerdict[SkyCover.ShelterColumns],
            there = new ColumnVerdict[SkyCover.ShelterColumns],
            verdicts = new ColumnVerdict[SkyCover.ShelterColumns],
            nearColumns = NearColumns(),
            unheardAt = "nowhere",
            worthAsking = OutdoorsMayClaim,
        };
        float worstFlat = 0f, worstStep = 0f, worstUp = 0f, worstGate = 0f;
        string flatAt = "nowhere", stepAt = "nowhere", upAt = "nowhere", gateAt = "nowhere";
        float loudestOpen = 0f, loudestJumped = 0f, worstRise = 0f, quietestRoom = 1f;
        string openAt = "nowhere", jumpedAt = "nowhere", riseAt = "nowhere", roomAt = "nowhere";
        int cells = 0, roofed = 0, steps = 0, jumps = 0, buildings = 0, rooms = 0;

        foreach (var place in places)
        {
            if (place.IsRoom) rooms++; else buildings++;
            var yard = new YardScope { yard = place.Ground };
            var world = place.Ground;
            // Every standable cell of the place: the block stood on, with the grade at the ears.
            var grades = new Dictionary<(int X, int Y, int Z), float>();
            for (int z = place.MinZ; z <= place.MaxZ; z++)
                for (int x = place.MinX; x <= place.MaxX; x++)
                    for (int y = place.FloorY; y <= place.FloorY + place.SizeY; y++)
                    {
                        if (!Blocks.IsSolid(world.GetBlock(x, y, z))) continue;
                        bool clear = true;
                        for (int up = 1; up <= clearAbove && clear; up++)
                            clear = !Blocks.IsSolid(world.GetBlock(x, y + up, z));
                        if (!clear) continue;
                        grades[(x, y, z)] = SkyCover.Shelter(world, x, y + earsAbove, z);
                    }

            foreach (var ((x, y, z), grade) in grades)
            {
                int ears = y + earsAbove;
                string where = $"{place.Name} at {x},{ears},{z}";
                cells++;
                if (SkyCover.Roofed(world, x, ears, z)) roofed++;
                if (place.IsRoom && grade < quietestRoom) { quietestRoom = grade; roomAt = where; }
                if (OpenSky(x, ears, z, ref yard) && grade > loudestOpen) { loudestOpen = grade; openAt = where; }
                WeighUnheard(x, ears, z, grade, where, ref disc, ref yard);

                // A jump on the spot: the ears a voxel up, where the air above the head is clear.
                if (!Blocks.IsSolid(world.GetBlock(x, y + clearAbove + 1, z)))
                {
                    jumps++;
                    float apex = SkyCover.Shelter(world, x, ears + 1, z);
                    string apexAt = $"a jump in {place.Name} at {x},{ears + 1},{z}";
                    if (MathF.Abs(apex - grade) > worstUp) { worstUp = MathF.Abs(apex - grade); upAt = apexAt; }
                    if (OpenSky(x, ears + 1, z, ref yard))
                    {
                        if (apex > loudestJumped) { loudestJumped = apex; jumpedAt = apexAt; }
                        if (apex - grade > worstRise)
                        {
                            worstRise = apex - grade;
                            riseAt = $"{apexAt} rises from {grade:0.000} at the ground into the open rain at {apex:0.000}";
                        }
                    }
                    WeighUnheard(x, ears + 1, z, apex, apexAt, ref disc, ref yard);
                }

                // Strides to the next column along each axis: level, or onto a block a voxel up or down.
                foreach (var (sx, sz) in new[] { (1, 0), (0, 1) })
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        if (!grades.TryGetValue((x + sx, y + dy, z + sz), out float next)) continue;
                        float moved = MathF.Abs(next - grade);
                        string stride = $"a stride in {place.Name} from {x},{ears},{z} to {x + sx},{ears + dy},{z + sz}";
                        if (dy == 0)
                        {
                            if (moved > worstFlat) { worstFlat = moved; flatAt = stride; }
                        }
                        else
                        {
                            steps++;
                            if (moved > worstStep) { worstStep = moved; stepAt = stride; }
                        }
                        float gate = StepSlack(world, x, ears, z, x + sx, ears + dy, z + sz, moved, ref disc);
                        if (gate > worstGate) { worstGate = gate; gateAt = stride; }
                    }
            }
        }

        return new Walked(worstFlat, flatAt, worstStep, stepAt, worstUp, upAt, worstGate, gateAt, disc.weighed,
            earsAbove, clearAbove, loudestOpen, openAt, loudestJumped, jumpedAt, worstRise, riseAt, cells, roofed,
            steps, jumps, buildings, sites, rooms, quietestRoom, roomAt, disc.worstUnheard, disc.unheardAt, disc.owing);
    }

    /// <summary>The disc's columns within three voxels of the head, the head's own left out, each
    /// with its weight and the columns its sight line to the head crosses.</summary>
    private static (int dx, int dz, float weight, (int, int)[] screens)[] NearColumns()
    {
        var near = new List<(int, int, float, (int, int)[])>();
        for (var k = 1; k < SkyCover.ShelterColumns; k++)
        {
            var (dx, dz) = SkyCover.ColumnOffset(k);
            if (dx * dx + dz * dz <= 9) near.Add((dx, dz, SkyCover.ColumnWeight(k), SightLine(dx, dz).ToArray()));
        }
        return near.ToArray();
    }
}
