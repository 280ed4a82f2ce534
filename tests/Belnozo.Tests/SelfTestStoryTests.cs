using Belnozo.Core;
using Xunit;

namespace Belnozo.Tests;

/// <summary>
/// The `--selftest` suites of the story - PAYBACK's camp and arena, the camp that burns after it,
/// the title's cards and screen, the intro, the gear errand, a fight resumed from a save, play
/// experience, a villager's babble - and the bag window, nature's sounds and the gear's shine run
/// in this process through the methods Program.cs calls at their gates: each returns the number of
/// its checks that failed.
/// </summary>
[Collection(nameof(SelfTestRun))]
public class SelfTestStoryTests
{
    [Fact]
    public void PaybacksCampIsArmedHeldAndRestoredByItsQuests() =>
        Assert.Equal(0, SelfTestRun.Section(PaybackSelfTest.Run));

    [Fact]
    public void TheHoldBurnsOnlyOnceThePaybackIsWon() =>
        Assert.Equal(0, SelfTestRun.Section(BurnedCampSelfTest.Run));

    [Fact]
    public void TheMakersNoteIsDrawableWrappedAndHeldLongEnoughToRead() =>
        Assert.Equal(0, SelfTestRun.Section(MakerNoteSelfTest.Run));

    [Fact]
    public void TheTitleScreenAnswersOnlyThePageOverItAndPagesEverySave() =>
        Assert.Equal(0, SelfTestRun.Section(TitleScreenSelfTest.Run));

    [Fact]
    public void TheIntroFollowsItsSongAndMakesAHandEditedFileSane() =>
        Assert.Equal(0, SelfTestRun.Section(IntroSelfTest.Run));

    [Fact]
    public void TheBagWindowMovesStoresAndDropsWhatIsDragged() =>
        Assert.Equal(0, SelfTestRun.Section(InventoryWindowSelfTest.Run));

    [Fact]
    public void TheGearErrandWalksItsStepsInOrderAndCountsOnlyWhatIsAsked() =>
        Assert.Equal(0, SelfTestRun.Section(GearSelfTest.Run));

    [Fact]
    public void ASavedFightComesBackAsItsQuestsSayAndADeathRestartsItAfterItsFade() =>
        Assert.Equal(0, SelfTestRun.Section(FightResumeSelfTest.Run));

    [Fact]
    public void PlayExperienceFollowsItsLadderAndItsBookKeepsOnlyWhatDiffers() =>
        Assert.Equal(0, SelfTestRun.Section(PlayXpSelfTest.Run));

    [Fact]
    public void AVillagersBabbleSingsOnTheirOwnScaleTheSameWayEveryTime() =>
        Assert.Equal(0, SelfTestRun.Section(BabbleSelfTest.Run));

    [Fact]
    public void NaturesBedsAndCallsRenderTheSameFromOneSeedAndNeverSilent() =>
        Assert.Equal(0, SelfTestRun.Section(NatureSelfTest.Run));

    [Fact]
    public void GearShinesBackTheSkyAsItsMetalWould() =>
        Assert.Equal(0, SelfTestRun.Section(Belnozo.Rendering.GearShineSelfTest.Run));
    /// <summary>A fight's kit read back from a save gives the hand the very sword in its bar cell,
    /// so putting the kit back never hands the captain a second one.</summary>
    [Fact]
    public void AFightKitReadBackFromASaveHandsTheBarCellsSwordBackOnce()
    {
        var captain = new Player();
        var sword = Belnozo.Items.ItemDefinition.NewWeapon(Belnozo.Items.Archetype.Sword);
        captain.Inventory.Place(0, sword);
        captain.Equipment.Equip(sword);
        var saved = Belnozo.Core.Intro.CaptainsKit.Take(captain).ToSaved("probe");
        // A save read back from disk holds the worn sword as a copy of its own.
        foreach (var worn in saved.Worn) worn.Item = worn.Item.Clone();

        var back = new Player();
        Belnozo.Core.Intro.CaptainsKit.FromSaved(saved).PutBack(back);

        Assert.Same(back.Inventory.At(0), back.Equipment.MainHand);
    }
}
