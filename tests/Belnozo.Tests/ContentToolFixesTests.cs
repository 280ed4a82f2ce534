using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Belnozo.World.Features;
using Xunit;

namespace Belnozo.Tests;

/// <summary>The content tools that write, each run as a shell runs it on a copy of the
/// repository's content/: the binary beside a Belnozo.slnx of its own, so it finds the copy and
/// never the repository's files.</summary>
[Collection(nameof(ToolsContentTests))]
public class ContentToolFixesTests
{
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>A fresh copy of the repository's content/ with the binary under it, removed
    /// when the test ends.</summary>
    sealed class Copy : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "belnozo_copy_" + Guid.NewGuid().ToString("N"));
        public string Content => Path.Combine(Root, "content");

        public Copy()
        {
            var repo = new DirectoryInfo(AppContext.BaseDirectory);
            while (!repo.EnumerateFiles("*.slnx").Any()) repo = repo.Parent!;
            CopyTree(Path.Combine(repo.FullName, "content"), Content);
            CopyTree(AppContext.BaseDirectory, Path.Combine(Root, "bin"));
            System.IO.File.WriteAllText(Path.Combine(Root, "Belnozo.slnx"), "<Solution />");
        }

        public string File(string relative) => Path.Combine(Content, relative);

        public void Dispose() => Directory.Delete(Root, true);

        public ToolResult Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(Root, "bin", "Belnozo.dll"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            Task<string> output = process.StandardOutput.ReadToEndAsync(), errors = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(TimeSpan.FromMinutes(5)))
            {
                process.Kill(entireProcessTree: true);
                throw new TimeoutException(string.Join(' ', args) + " ran past five minutes");
            }
            return new ToolResult(process.ExitCode, output.Result + errors.Result, Root);
        }

        static void CopyTree(string from, string to)
        {
            foreach (string dir in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
            Directory.CreateDirectory(to);
            foreach (string file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
                System.IO.File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)));
        }
    }

    /// <summary>A number set in one file by hand: the tool compares the file, not the loaded item
    /// the forge already numbered, and writes the file back as it was.</summary>
    [Fact]
    public void ReforgeWritesBackAHandEditedWeapon()
    {
        using var copy = new Copy();
        string bow = copy.File("items/ashfell_bow.json");
        string shipped = File.ReadAllText(bow);
        var edited = JsonNode.Parse(shipped)!.AsObject();
        edited["stats"]!["Damage"] = 99f;
        File.WriteAllText(bow, edited.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + (shipped.EndsWith('\n') ? "\n" : ""));

        var run = copy.Run("--reforge", "write");

        Assert.True(run.Code == 0, run.Output);
        Assert.Contains("1 weapon(s) rewritten:", run.Output);
        Assert.Contains("Ashfell Bow", run.Output);
        Assert.Equal(shipped, File.ReadAllText(bow));
    }

    /// <summary>Two one-storey street homes of different footprints priced from zero: each by the
    /// columns it stands on, so they differ.</summary>
    [Fact]
    public void PriceHomesPricesAFreeFormHomeByItsFootprint()
    {
        using var copy = new Copy();
        foreach (string id in new[] { "village-cottage-small", "village-cottage-wide" })
        {
            string path = copy.File($"buildings/{id}.json");
            var design = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            design["price"] = 0;
            File.WriteAllText(path, design.ToJsonString());
        }

        var run = copy.Run("--price-homes");

        Assert.True(run.Code == 0, run.Output);
        var small = System.Text.RegularExpressions.Regex.Match(run.Output, @"village-cottage-small\s+(\d+) cells, 1 storey -> (\d+)");
        var wide = System.Text.RegularExpressions.Regex.Match(run.Output, @"village-cottage-wide\s+(\d+) cells, 1 storey -> (\d+)");
        Assert.True(small.Success && wide.Success, run.Output);
        Assert.Equal("63", small.Groups[1].Value);
        Assert.NotEqual(small.Groups[2].Value, wide.Groups[2].Value);
    }

    /// <summary>The town hall refitted from its structure: the structure's own collision under the
    /// desk and the chest is taken up, so both stand again.</summary>
    [Fact]
    public void RefitDesignTakesUpTheCollisionUnderItsPieces()
    {
        using var copy = new Copy();

        var run = copy.Run("--refit-design", "town_hall", "village-town-hall", "dry");

        Assert.True(run.Code == 0, run.Output);
        Assert.Contains("took up", run.Output);
        Assert.Contains("village-town-hall: 3 of 3 pieces fit the rules", run.Output);
    }

    /// <summary>A refresh adds designs only for structures that have none, under whatever id the
    /// shipped design for a structure is kept.</summary>
    [Fact]
    public void RefreshBuildingsAddsNoCopyOfADesignedBuilding()
    {
        using var copy = new Copy();
        var before = Directory.GetFiles(copy.File("buildings"), "*.json").ToHashSet();
        var designed = before.Select(f => JsonNode.Parse(File.ReadAllText(f))!["source"]?.GetValue<string>()).ToHashSet();

        var run = copy.Run("--refresh-buildings");

        Assert.True(run.Code == 0, run.Output);
        var added = Directory.GetFiles(copy.File("buildings"), "*.json").Where(f => !before.Contains(f)).ToList();
        Assert.NotEmpty(added);
        Assert.All(added, f => Assert.DoesNotContain(JsonNode.Parse(File.ReadAllText(f))!["source"]?.GetValue<string>(), designed));
        Assert.DoesNotContain("(no source)", run.Output);
    }

    /// <summary>Publishing every shipped design leaves every structure's blocks as they were: the
    /// town hall keeps the desk's and chest's collision, the others gain no light.</summary>
    [Fact]
    public void PublishDesignsChangesNoShippedStructure()
    {
        using var copy = new Copy();
        string folder = copy.File("structures");
        var before = Directory.GetFiles(folder, "*.json").ToDictionary(f => f, Blocks);

        var run = copy.Run("--publish-designs");

        Assert.True(run.Code == 0, run.Output);
        foreach (var (file, blocks) in before)
        {
            var after = Blocks(file);
            var changed = blocks.Keys.Union(after.Keys).Where(c => blocks.GetValueOrDefault(c) != after.GetValueOrDefault(c)).ToList();
            Assert.True(changed.Count == 0, $"{Path.GetFileName(file)}: {changed.Count} blocks changed, first {string.Join(" ", changed.Take(3).Select(c => $"{c}={blocks.GetValueOrDefault(c)}->{after.GetValueOrDefault(c)}"))}");
        }
    }

    static IReadOnlyDictionary<(int, int, int), string> Blocks(string file)
    {
        var structure = JsonSerializer.Deserialize<StructureDefinition>(File.ReadAllText(file), Json)!;
        return StructureCells.Evaluate(structure.Ops, structure.QuarterOps).Blocks;
    }

    /// <summary>The thumbnail checks draw the library's effect sword, which ships.</summary>
    [Fact]
    public void ThumbShotChecksFindTheEffectSword()
    {
        using var copy = new Copy();

        var run = copy.Run("--thumbshot", Path.Combine(copy.Root, "thumbs"), "iron_cuirass", "flint_spear", "checks");

        Assert.True(run.Code == 0, run.Output);
        Assert.Contains("pass  a blade with a visual effect is the same picture whenever it is drawn", run.Output);
        Assert.Contains("All thumbshot checks passed.", run.Output);
    }
}
