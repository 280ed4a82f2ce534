namespace Belnozo.World.Rivers;

/// <summary>
/// The WP-D1 readings of the planted world: what its audit counted of the places, dungeon pads,
/// dungeon rooms and forts that stand in or open to water.
/// </summary>
public static partial class RiverNetworkSelfTest
{
    /// <summary>The planted world's audit, or null - with the reason printed - when it refused.</summary>
    private static FixtureAudit? Audited(Lazy<FixtureAudit> planted)
    {
        var audit = planted.Value;
        if (audit.Refused is null) return audit;
        Console.WriteLine($"    the planted world was refused: {audit.Refused}");
        return null;
    }

    /// <summary>No piece of a planted point of interest stands on river, lake or sea columns.</summary>
    private static bool PointsOfInterestStayDry(Lazy<FixtureAudit> planted)
    {
        if (Audited(planted) is not { } audit) return false;
        Console.WriteLine($"    audited {audit.Tally}; {audit.WetPlaces} place(s) with a piece in water");
        foreach (var line in audit.WetPoiLines) Console.WriteLine(line);
        if (audit.Tally.Places == 0)
        {
            Console.WriteLine("    no point of interest was planted, so nothing was audited");
            return false;
        }
        return audit.WetPlaces == 0;
    }

    /// <summary>No planted dungeon's entrance pad shapes river, lake or sea columns.</summary>
    private static bool DungeonPadsStayDry(Lazy<FixtureAudit> planted)
    {
        if (Audited(planted) is not { } audit) return false;
        Console.WriteLine($"    {audit.Vaults} dungeon(s) planted, {audit.Mouths} of them wild mouths; {audit.WetPadLines.Count} pad(s) in water");
        foreach (var line in audit.WetPadLines) Console.WriteLine(line);
        if (audit.Vaults == 0)
        {
            Console.WriteLine("    no dungeon was planted, so no pad was audited");
            return false;
        }
        return audit.WetPadLines.Count == 0;
    }

    /// <summary>No planted dungeon has the ground, wet or dry, at or under the roof of any of its rooms.</summary>
    private static bool DungeonRoofsClearLand(Lazy<FixtureAudit> planted)
    {
        if (Audited(planted) is not { } audit) return false;
        Console.WriteLine($"    {audit.Vaults} dungeon(s) planted, the highest room roof at {audit.HighestRoof}; {audit.OpenRoomLines.Count} with the land at or under a roof");
        foreach (var line in audit.OpenRoomLines) Console.WriteLine(line);
        if (audit.Vaults == 0)
        {
            Console.WriteLine("    no dungeon was planted, so no room was audited");
            return false;
        }
        return audit.OpenRoomLines.Count == 0;
    }

    /// <summary>How often a walled point of interest's drawn wall meets river or lake water: read and
    /// told, not held to a bar; it fails only when the planted world could not be audited.</summary>
    private static bool WalledWallsMeetingWater(Lazy<FixtureAudit> planted)
    {
        if (Audited(planted) is not { } audit) return false;
        Console.WriteLine($"    {audit.Forts} walled place(s) planted, {audit.FortsInWater} with drawn wall cells in river or lake water "
            + $"({audit.FortWallCellsInWater} cells), {audit.FortWallsWithAGap} of their walls leaving the water a gap");
        if (audit.WorstFort is not null) Console.WriteLine($"    the worst: {audit.WorstFort}");
        return true;
    }

    /// <summary>The village wall's river skip leaves a gap: the probe of a wall over a river band.</summary>
    private static bool VillageWallLeavesRiverGap() => new Probes().RiverBandLeavesWallOut();

    /// <summary>No wild creature spawns into a river or a lake beside the player: the probe of the
    /// spawns beside a river.</summary>
    private static bool CreaturesNeverSpawnInWater() => new Probes().NoSpawnsInWater();

    /// <summary>A new game begins where the world's own spawn search puts it, and that column holds
    /// no river, lake or sea water: each seed's world built end to end, its rivers published first.</summary>
    private static bool NewGameNeverStartsInWater()
    {
        int worlds = 0, besideWater = 0;
        foreach (int seed in Seeds)
        {
            var generator = new TerrainGenerator(seed);
            generator.PrepareRivers().Wait();
            using var world = new VoxelWorld(null, generator);
            var spawn = world.FindSpawn();
            int x = (int)MathF.Floor(spawn.X), z = (int)MathF.Floor(spawn.Z);
            worlds++;
            if (generator.RiverWithin(x, z, 64f) || generator.IsLake(x, z)) besideWater++;
            Console.WriteLine($"    seed {seed}: a new game begins at ({x},{z}), feet at {spawn.Y:0.0} over ground at {generator.GetHeight(x, z)}");
            if (generator.IsRiver(x, z) || generator.IsLake(x, z) || generator.WaterSurface(x, z) != -1)
            {
                Console.WriteLine($"    seed {seed}: the new game begins in water at ({x},{z})");
                return false;
            }
            if (spawn.Y < generator.GetHeight(x, z) + 1f)
            {
                Console.WriteLine($"    seed {seed}: the new game begins with its feet at {spawn.Y:0.0}, under the ground at {generator.GetHeight(x, z)}");
                return false;
            }
        }
        Console.WriteLine($"    {worlds} world(s) begun, {besideWater} of them within 64 of a river or on a lake");
        return worlds > 0;
    }
}
