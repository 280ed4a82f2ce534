using System.Buffers.Binary;
using Xunit;

namespace Belnozo.Tests;

/// <summary>The tools of Program.cs that ask the item library for shipped items by id (content/items:
/// the jacket, the chest's sword and shield, the gambeson set, the trade-in spear, the thumbnail
/// sheet's cuirasses, jerkin and weapons), run as a shell runs them.</summary>
public class ToolsItemsTests
{
    [Theory]
    [InlineData("trade_weapons.png", "6 boxes on the counter, 24 in the bag", "--tradeshot")]
    [InlineData("quest_shield.png", "Wrote quest_shield.png", "--questshot", "shield")]
    [InlineData("bag_refusal.png", "Wrote bag_refusal.png", "--bagshot")]
    public void ItemToolWritesItsPicture(string file, string says, params string[] args)
    {
        ToolResult run = ToolRun.Run(args);

        Assert.True(run.Code == 0, run.Output);
        Assert.Contains(says, run.Output);
        byte[] png = File.ReadAllBytes(run.File(file));
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        Assert.Equal(1920, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        Assert.Equal(1080, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }

    /// <summary>The thumbnail sheet of the shipped steel cuirass and copper sword, with the iron cuirass,
    /// leather jerkin, gambeson coat, flint spear, bearded axe and nocked bow it also asks for.</summary>
    [Fact]
    public void ThumbShotWritesTheShippedPiecesSheet()
    {
        ToolResult run = ToolRun.Run("--thumbshot");

        Assert.True(run.Code == 0, run.Output);
        Assert.Contains("Steel Cuirass and Copper Bladed Sword", run.Output);
        byte[] png = File.ReadAllBytes(run.File("thumb_example.png"));
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        Assert.Equal(1232, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        Assert.Equal(728, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }

    /// <summary>The shipped jacket's drawing, stained: an eighth of its 210 blocks, all on the
    /// front view's right-hand copy.</summary>
    [Fact]
    public void JacketBloodStainsAnEighthOfTheShippedJacket()
    {
        ToolResult run = ToolRun.Run("--jacketblood");

        Assert.True(run.Code == 0, run.Output);
        Assert.Contains("26 of 210 blocks are her blood.", run.Output);
        string[] rows = run.Output.Split('\n').Where(l => l.Contains("      ")).ToArray();
        Assert.NotEmpty(rows);
        Assert.DoesNotContain(rows, r => r[..r.IndexOf("      ", StringComparison.Ordinal)].Contains('x'));
        Assert.Contains(rows, r => r.Contains('x'));
    }
}
