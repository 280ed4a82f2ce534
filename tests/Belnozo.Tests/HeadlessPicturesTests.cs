using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Rendering;
using Xunit;

namespace Belnozo.Tests;

/// <summary>The headless pictures draw what their modes say: the map's panels over the plate, each
/// counter good as the scene resolves its kind, centred text on whole texels, and a four-footed
/// creature's legs swinging in its walk.</summary>
public class HeadlessPicturesTests
{
    [Fact]
    public void MapShotCardDrawsTheLegendFilterAndCard()
    {
        ToolResult run = ToolRun.Run("--mapshot", "card@1280x720", "card.png");

        Assert.True(run.Code == 0, run.Output);
        // The legend, the FIND list and the village's card.
        Assert.Contains("3 panels", run.Output);
        Assert.Equal((1280, 720), ToolRun.PngSize(run.File("card.png")));
    }

    [Fact]
    public void CounterGoodsTakeTheModelOfTheirKind()
    {
        var items = new ItemDatabase(Paths.Items, false);
        items.Load();
        ItemDefinition coat = items.All.First(i => i.ArmourForge != null);
        ItemDefinition food = items.All.First(i => i.Category == ItemCategory.Food);

        VoxelModel onCounter = CounterPose.HeadlessBlades(coat).Single().Model;
        var forged = VoxelModel.Bake(canvas => ArmourForgeModelBuilder.Build(coat.ArmourForge!)(canvas.SoleChunk), 1, 1, 1);
        Assert.Equal(forged.Low, onCounter.FilledLow);
        Assert.Equal(forged.High, onCounter.FilledHigh);
        Assert.NotSame(HeadlessModels.Stock(food.Archetype), CounterPose.HeadlessBlades(food).Single().Model);
    }

    [Fact]
    public void CentredTextOnAHalfPixelReadsWholeTexels()
    {
        const string word = "ARMORER'S";
        var white = new Vector4(1f, 1f, 1f, 1f);
        var centred = new UiRenderer();
        centred.Begin(400, 200);
        var whole = new UiRenderer();
        whole.Begin(400, 200);
        // Odd-width text centred on whole pixels starts on half pixels, row after row across the frame.
        for (int row = 0; row < 20; row++)
        {
            float centre = 40f + row * 17f, left = centre - BitmapFont.Measure(word, 1) * 0.5f;
            Assert.NotEqual(MathF.Floor(left), left);
            centred.TextCentred(centre, row * 10f, 1, white, word);
            whole.TextShadowed(MathF.Floor(left), row * 10f, 1, white, word);
        }

        Assert.Equal(UiShot.Paint(whole, 400, 200), UiShot.Paint(centred, 400, 200));
    }

    [Fact]
    public void ShippedWolfWalksOnFourSwingingLegs()
    {
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_mobs_" + Guid.NewGuid().ToString("N"));
        var mobs = new MobDatabase(folder);
        mobs.Load();
        MobBlueprint wolf = mobs.Find("wolf")!;

        var legs = MobParts.Split(wolf).Where(p => p.Kind == MobPartKind.Leg).ToList();
        Assert.Equal(4, legs.Count);
        float SwingAt(MobPart leg, float phase) => CreatureHold.PoseLimb(MobPartKind.Leg, leg.Order, null,
            new CreatureHold.ShooterState(0f, 1f, phase, 1f, false, null, false, 0f, 0f, 0f, default, 0f, false, false, 0f,
                SwingStyle.Stab, null, 0f)).Swing;
        // A quarter of a stride on, two legs reach forward and two back; half a stride on, each has swung the other way.
        var quarter = legs.Select(l => SwingAt(l, MathF.PI * 0.5f)).ToList();
        Assert.Equal(2, quarter.Count(s => s > 0.05f));
        Assert.Equal(2, quarter.Count(s => s < -0.05f));
        Assert.All(legs, l => Assert.Equal(-SwingAt(l, MathF.PI * 0.5f), SwingAt(l, MathF.PI * 1.5f), 3));
        Directory.Delete(folder, true);
    }
}
