/*
 * Runs the binary's screen-picture tools as a shell would and reads back each PNG without a PNG
 * library. The signature and the width and height fields are checked straight from the bytes. The
 * IDAT chunks are joined and inflated to count the distinct byte values in the rows, so a screen
 * that drew nothing fails. Refusal cases must exit with their own code, say why, and leave no PNG
 * in the run folder.
 */
using System.IO.Compression;
using Xunit;

namespace Belnozo.Tests;

/// <summary>The headless screen pictures of Program.cs (jobs.md section 5), run as a shell runs
/// them: each builds its screen on the GL-less UiRenderer and writes a PNG, no window.</summary>
public class ToolsScreenshotTests
{
    /// <summary>
    /// Each row gives the picture file, its width and height, and a fragment the output must
    /// contain; the rest are the tool's arguments.
    /// </summary>
    [Theory]
    [InlineData("shot.png", 1920, 1080, "Wrote shot.png", "--storageshot", "bank", "shot.png")]
    [InlineData("shot.png", 1920, 1080, "lines, panel from", "--talk", "banker", "greeting", "1", "120", "", "shot.png")]
    [InlineData("shot.png", 1920, 1080, "the counter says 'NOT NOW - THE FIGHT IS ON'", "--fightshot", "counter-fight", "shot.png")]
    [InlineData("shot.png", 1920, 1080, "Wrote shot.png", "--questshot", "held", "shot.png")]
    [InlineData("skills_shriek_0.png", 1920, 1080, "Wrote skills_shriek_0.png", "--skillshot")]
    [InlineData("shot.png", 1400, 1970, "Wrote shot.png", "--skillicons", "shot.png")]
    [InlineData("pv.png", 1920, 720, "Wrote pv.png", "--skillpreview", "shriek", "5", "pv")]
    [InlineData("shot.png", 1920, 1080, "shot.png", "--journal", "achievements", "shot.png")]
    [InlineData("forge_mill-small_block.png", 1920, 1080, "quads", "--forgeshot", "mill-small", "block")]
    [InlineData("weaponforge_wooden-dagger.png", 1920, 1080, "forge says Sword, item says Sword", "--weaponforge")]
    [InlineData("npc_forge.png", 1920, 1080, "on the bench", "--npcshot")]
    [InlineData("bag_drag.png", 1920, 1080, "the drag is live", "--bagshot", "drag")]
    [InlineData("levels_fresh.png", 1920, 1080, "fresh, reading Forging", "--levelsshot", "fresh")]
    [InlineData("shot.png", 1750, 560, "14 materials", "--materialshot", "shot.png")]
    [InlineData("shot.png", 1920, 1080, "2 merchants", "--merchantshot", "shot.png", "2")]
    [InlineData("shot.png", 1920, 1080, "1 people, 2 views", "--personshot", "shot.png", "merchant")]
    [InlineData("crops.png", 354, 724, "4 crops in 3 forms", "--cropshot")]
    [InlineData("portal.png", 1920, 1080, "on the bench", "--portalshot")]
    [InlineData("shot.png", 1240, 440, "five crop dials", "--farmcardshot", "shot.png")]
    [InlineData("shot.png", 1240, 180, "four mining dials", "--miningdialshot", "shot.png")]
    [InlineData("shot.png", 1920, 1080, "jobs in hand", "--board", "shot.png")]
    [InlineData("mayor_default.png", 1920, 1080, "default - mode place", "--mayor", "default")]
    [InlineData("podium_incumbent.png", 1920, 1080, "incumbent - mayor", "--podium", "incumbent")]
    [InlineData("loading_launch.png", 1920, 1080, "loading_launch.png", "--loading", "launch")]
    [InlineData("shot.png", 1920, 1080, "shot.png", "--notes", "shot.png")]
    [InlineData("shot.png", 640, 360, "shot.png", "--menu", "main", "shot.png", "640", "360")]
    [InlineData("shot.png", 800, 450, "shot.png", "--settings", "graphics", "shot.png", "800", "450")]
    [InlineData("armour_helmet.png", 1920, 1080, "Helmet", "--armourshot", "helmet")]
    [InlineData("shot.png", 1920, 1080, "places in the temporary library", "--poiforgeshot", "choose", "shot.png")]
    public void ScreenToolWritesItsPicture(string file, int width, int height, string says, params string[] args)
    {
        ToolResult run = ToolRun.Run(args);

        Assert.True(run.Code == 0, run.Output);
        Assert.Contains(says, run.Output);
        byte[] png = File.ReadAllBytes(run.File(file));
        // Every PNG begins with byte 0x89 followed by "PNG".
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        // The IHDR chunk comes right after the 8-byte signature, 4-byte length and 4-byte type, so
        // its width sits at byte 16 and its height at byte 20.
        Assert.Equal(width, BigEndian(png, 16));
        Assert.Equal(height, BigEndian(png, 20));
        // A screen that drew nothing leaves one flat colour, whose rows hold a handful of byte values.
        Assert.True(DistinctPixelBytes(png) > 16, $"{file} is one flat colour");
    }

    [Fact]
    public void LevelsShotWordsWritesEveryRungsTooltip()
    {
        ToolResult run = ToolRun.Run("--levelsshot", "words");

        Assert.Equal(0, run.Code);
        // In "words" mode the tool writes the tooltips as text to levels_words.txt instead of a
        // picture.
        string words = File.ReadAllText(run.File("levels_words.txt"));
        Assert.StartsWith("FORGING", words);
        Assert.Contains("LEVEL 10", words);
        Assert.Contains("XP)", words);
    }

    [Theory]
    [InlineData(2, "no place called poi_nowhere", "--poiplaceshot", "poi_nowhere")]
    [InlineData(1, "no settings tab called nowhere", "--settings", "nowhere", "shot.png")]
    [InlineData(1, "no title screen page called nowhere", "--menu", "nowhere", "shot.png")]
    [InlineData(1, "no loading screen called nowhere", "--loading", "nowhere")]
    [InlineData(1, "Usage: --storageshot", "--storageshot", "nowhere", "shot.png")]
    [InlineData(1, "No NPC type 'nobody'", "--talk", "nobody", "greeting")]
    [InlineData(1, "Not a piece: nowhere", "--armourshot", "nowhere")]
    public void ScreenToolRefusesWhatItDoesNotKnow(int code, string says, params string[] args)
    {
        ToolResult run = ToolRun.Run(args);

        Assert.Equal(code, run.Code);
        Assert.Contains(says, run.Output);
        // A refused run must leave no PNG at all in its folder.
        Assert.Empty(Directory.GetFiles(run.Folder, "*.png"));
    }

    /// <summary>
    /// Combines four bytes most significant first, so 00 00 07 80 gives 1920.
    /// </summary>
    private static int BigEndian(byte[] bytes, int at)
        => bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];

    /// <summary>How many byte values the picture's inflated rows hold.</summary>
    private static int DistinctPixelBytes(byte[] png)
    {
        using var chunks = new MemoryStream();
        // Chunks start after the 8-byte signature. Each is a 4-byte length, a 4-byte type, its
        // data and a 4-byte CRC, hence the step of 12 plus the length; the loop stops when fewer
        // than 8 bytes remain.
        for (int at = 8; at + 8 <= png.Length;)
        {
            int length = BigEndian(png, at);
            if (png[at + 4] == 'I' && png[at + 5] == 'D' && png[at + 6] == 'A' && png[at + 7] == 'T')
                chunks.Write(png, at + 8, length);
            at += 12 + length;
        }
        // The stream is rewound so inflating starts at the first IDAT byte.
        chunks.Position = 0;
        // The joined IDAT data forms one zlib stream, which ZLibStream inflates.
        using var inflate = new ZLibStream(chunks, CompressionMode.Decompress);
        // One flag per byte value; the rows' filter bytes are counted along with the pixels, so
        // the result is at most 256.
        var seen = new bool[256];
        var buffer = new byte[65536];
        for (int read; (read = inflate.Read(buffer, 0, buffer.Length)) > 0;)
            for (int i = 0; i < read; i++) seen[buffer[i]] = true;
        return seen.Count(s => s);
    }
}
