using System.Security.Cryptography;
using Xunit;

namespace Belnozo.Tests;

/// <summary>The content tools of Program.cs (jobs.md sections 12 and 13), run as a shell runs them
/// against the repository's own content/: the maintenance tools in their dry forms only, the checks
/// as they are. No row may change a file under content/, so the class runs alone: the other tools
/// write their own files there.</summary>
[Collection(nameof(ToolsContentTests))]
[CollectionDefinition(nameof(ToolsContentTests), DisableParallelization = true)]
public class ToolsContentTests
{
    /// <summary>Each maintenance tool's dry form: exit 0, its report line, and content/ left as it
    /// was.</summary>
    [Theory]
    [InlineData("farm_windmill            removed    0, kept    28|furnishing blocks WOULD be removed", "--strip-interiors", "--dry")]
    [InlineData("Dry run; nothing written.", "--price-homes", "--dry")]
    [InlineData("mill-small                 left alone (free-form|blocks in 0 buildings WOULD be cleared", "--empty-interiors", "--dry")]
    [InlineData("design(s) would be synced, 0 refused", "--sync-designs", "dry")]
    [InlineData("village-drafters-office: 1 of 1 pieces fit the rules (all 1 kept) (dry - nothing saved)",
        "--refit-design", "drafters_office", "village-drafters-office", "dry")]
    [InlineData("bench_drafting at 3, 5 turned 0", "--furnish-design", "village-drafters-office", "bench_drafting", "dry")]
    [InlineData("weapon", "--reforge")]
    public void DryFormReportsAndWritesNothing(string expect, params string[] args)
    {
        var before = Snapshot();
        var run = ToolRun.Run(args);
        Assert.True(run.Code == 0, run.Output);
        foreach (string line in expect.Split('|'))
            Assert.Contains(line, run.Output);
        Assert.DoesNotContain("Saved design", run.Output);
        Assert.Equal(before, Snapshot());
    }

    /// <summary>Each check: the exit code its own code means for what it found, and a line only
    /// a real run over the content prints.</summary>
    [Theory]
    [InlineData(0, "=== drafters_office: FORGE IMPORT ===", "--elevations", "drafters_office")]
    [InlineData(0, "Smelting Furnace [smelting_furnace] (1702 cells)", "--benches", "furnace")]
    [InlineData(0, "Timber Stack - WORKED OUT (63 cells)", "--pits", "wood")]
    [InlineData(0, "wolf\tWolf\t1.0\tScrap\tWolf/wolf\traw_meat_wolf\tcooked_meat_wolf", "--larder")]
    [InlineData(2, "RULES FAILED: 5056 cells is outside 30k..90k", "--checkboss", "brute")]
    [InlineData(1, "--checkboss: no design 'nosuch'.", "--checkboss", "nosuch")]
    [InlineData(0, "bramble_farmhouse: 3 of 3 pieces stand.", "--furnishcheck", "story_farmstead")]
    [InlineData(1, "No point of interest 'nosuch'.", "--furnishcheck", "nosuch")]
    [InlineData(1, "No point of interest 'nosuch'.", "--poisync", "nosuch")]
    [InlineData(0, "Weather walk of story_farmstead: 1 sites, 3 buildings, 0 dungeon rooms, 2201 standable cells (565 roofed)",
        "--weatherwalk", "story_farmstead")]
    [InlineData(2, "No site of nosuch was walked.", "--weatherwalk", "nosuch")]
    [InlineData(1, "No structure 'nosuch'.", "--design-from-structure", "nosuch", "nosuch-design")]
    public void CheckPrintsItsFinding(int code, string expect, params string[] args)
    {
        var before = Snapshot();
        var run = ToolRun.Run(args);
        Assert.True(run.Code == code, run.Output);
        Assert.Contains(expect, run.Output);
        Assert.Equal(before, Snapshot());
    }

    /// <summary>Every file under the repository's content/ with the hash of its bytes.</summary>
    static SortedDictionary<string, string> Snapshot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!dir.EnumerateFiles("*.slnx").Any()) dir = dir.Parent!;
        string content = Path.Combine(dir.FullName, "content");
        var files = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (string file in Directory.EnumerateFiles(content, "*", SearchOption.AllDirectories))
            files[Path.GetRelativePath(content, file)] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));
        return files;
    }
}
