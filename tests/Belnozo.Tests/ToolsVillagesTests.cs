using System.Text.RegularExpressions;
using Xunit;

namespace Belnozo.Tests;

/// <summary>The village and building tools of Program.cs that read the shipped cottage, designs and
/// layout, run as a shell runs them. They only read content/, so the class runs with the content
/// tools, which leave it as it was.</summary>
[Collection(nameof(ToolsContentTests))]
public class ToolsVillagesTests
{
    /// <summary>--forgeshot with no arguments opens its default design, the village's small cottage,
    /// in the building forge and pictures it.</summary>
    [Fact]
    public void ForgeshotPicturesTheDefaultCottage()
    {
        var run = ToolRun.Run("--forgeshot");
        Assert.True(run.Code == 0, run.Output);
        Assert.Matches(@"Wrote forge_village-cottage-small_block\.png\. [1-9]\d* quads\.", run.Output);
        Assert.Equal((1920, 1080), ToolRun.PngSize(run.File("forge_village-cottage-small_block.png")));
    }

    /// <summary>--check-buildings measures every design, free-form ones by the columns their blocks
    /// stand on: each row names a plan, and the run exits 0 only when no design is suspect.</summary>
    [Fact]
    public void CheckBuildingsMeasuresEveryDesignByItsPlan()
    {
        var run = ToolRun.Run("--check-buildings");
        var rows = Regex.Matches(run.Output, @"\n(\S+)\s+(\d+)\s+\d+\s+\S+\s+(\d+)  (.*)");
        Assert.Contains(rows, r => r.Groups[1].Value == "village-cottage-small" && int.Parse(r.Groups[2].Value) == 63);
        Assert.All(rows, r => Assert.True(int.Parse(r.Groups[2].Value) > 0, r.Value));
        bool suspect = rows.Any(r => r.Groups[4].Value.Trim().Length > 0);
        Assert.Equal(suspect ? 1 : 0, run.Code);
        Assert.Contains(suspect ? "designs are suspect." : "designs build.", run.Output);
    }

    /// <summary>--drafters check finds the shipped all-buildings layout's office where the rules
    /// ask: the last building, its door on a street that joins the village.</summary>
    [Fact]
    public void DraftersCheckPassesTheShippedOffice()
    {
        var run = ToolRun.Run("--drafters", "check");
        Assert.True(run.Code == 0, run.Output);
        Assert.Contains("large--all-buildings", run.Output);
        Assert.Contains("has an office, as the rules ask", run.Output);
        Assert.Matches(@"[1-9]\d* of \d+ layouts hold an office; 0 wrong\.", run.Output);
    }

    /// <summary>--villagers stands the people of every village near the origin from its buildings:
    /// each village its one mayor, and never two people of one trade (a trade's name is drawn from
    /// the village, so a second would be his twin).</summary>
    [Fact]
    public void VillagersToolStandsOneOfEachTradeAVillage()
    {
        var run = ToolRun.Run("--villagers", "4242", "2");
        Assert.True(run.Code == 0, run.Output);
        var villages = Regex.Split(run.Output.Replace("\r\n", "\n"), @"\n\s*\n")
            .Where(block => Regex.IsMatch(block, @"^\S.* \(-?\d+, -?\d+\)\n"))
            .ToList();
        Assert.NotEmpty(villages);
        foreach (var village in villages)
        {
            var trades = Regex.Matches(village, @"\n  (\S+)\s").Select(m => m.Groups[1].Value).ToList();
            Assert.True(trades.Count(t => t == "mayor") == 1, village);
            Assert.True(trades.Distinct().Count() == trades.Count, village);
        }
        Assert.Matches(@"\n[1-9]\d* villagers\.", run.Output);
    }
}

/// <summary>The `--selftest` suites of the building pieces, of free-form buildings in the world and
/// of the mayor's village, run in this process through the methods Program.cs calls at their gates.</summary>
[Collection(nameof(SelfTestRun))]
public class SelfTestVillagesTests
{
    [Fact]
    public void BuildingPiecesBuildWhatTheirDialsAsk() =>
        Assert.Equal(0, SelfTestRun.Section(Belnozo.Core.BuildingPiecesSelfTest.Run));

    [Fact]
    public void FreeFormBuildingsStandInTheWorldAtEveryTurn() =>
        Assert.Equal(0, SelfTestRun.Section(Belnozo.Core.FreeBuildingWorldSelfTest.Run));

    [Fact]
    public void AMayorsVillageLoadsItsBooksKeepsItsSeatAndRefusesASecondStall() =>
        Assert.Equal(0, SelfTestRun.Section(Belnozo.Core.MayorIntegrationSelfTest.Run));

    [Fact]
    public void TheMayorsBookPricesEachBuildingAndRungAndHoldsAHostileFileToItsBounds() =>
        Assert.Equal(0, SelfTestRun.Section(Belnozo.Core.MayorContractSelfTest.Run));

    [Fact]
    public void TheMayorsDeskAnswersOnlyItsMayorAndStandsAsOnePiece() =>
        Assert.Equal(0, SelfTestRun.Section(Belnozo.Core.MayorDeskSelfTest.Run));

    [Fact]
    public void TheMayorsWireCarriesAsksAndPlansBackAsWrittenAndRefusesABrokenMessage() =>
        Assert.Equal(0, SelfTestRun.Section(Belnozo.Core.MayorWireSelfTest.Run));

    [Fact]
    public void AVillageBanksOnlyWholeDaysOfItsLevyAndNeverPastTheChestsCap() =>
        Assert.Equal(0, SelfTestRun.Section(Belnozo.Core.MayorTaxesSelfTest.Run));
    /// <summary>Every street home and corner building the villages stand has a doorway the captain
    /// fits through, as it is built in the world.</summary>
    [Fact]
    public void EveryVillageDoorwayIsTallAndWideEnoughToWalkThrough()
    {
        var style = Belnozo.World.Features.BuildStyle.ForBiome(Belnozo.World.Biome.Plains);
        int doorways = 0;
        foreach (string name in Belnozo.World.Features.SettlementSource.StreetHomes.Concat(Belnozo.World.Features.SettlementSource.CornerBuildings))
        {
            if (Belnozo.World.Features.StructureLibrary.Prefab(name, style) is not { } prefab) continue;
            var buffer = new Belnozo.World.Chunk(new Belnozo.World.ChunkPos(0, 0, 0));
            prefab.Build(new Belnozo.World.Features.StructureWriter(buffer, prefab, 0, 0, 0, 0, new Belnozo.World.Features.StructureRandom(1)));
            var doors = (from x in Enumerable.Range(0, 32) from y in Enumerable.Range(0, 32) from z in Enumerable.Range(0, 32)
                         where buffer.Get(x, y, z) == Belnozo.World.BlockType.Door select (X: x, Y: y, Z: z)).ToList();
            if (doors.Count == 0) continue;
            doorways++;
            int tall = doors.Max(d => d.Y) - doors.Min(d => d.Y) + 1;
            int wide = Math.Max(doors.Max(d => d.X) - doors.Min(d => d.X), doors.Max(d => d.Z) - doors.Min(d => d.Z)) + 1;
            Assert.True(tall >= MathF.Ceiling(Belnozo.Core.Player.Height) && wide >= MathF.Ceiling(Belnozo.Core.Player.Width), $"{name}: {wide} wide, {tall} tall");
        }
        Assert.True(doorways > 0);
    }
}
