using Belnozo.Core;
using Xunit;

namespace Belnozo.Tests;

/// <summary>
/// The `--selftest` suites of the title, the settings, the window, the online bag, voice, the story bot and the updates,
/// run in this process through the methods Program.cs calls at their gates: each returns the
/// number of its checks that failed.
/// </summary>
[Collection(nameof(SelfTestRun))]
public class SelfTestOnlineTests
{
    [Fact]
    public void TitleCardNotesAreDrawableWrappedAndHeldLongEnough() =>
        Assert.Equal(0, SelfTestRun.Section(MakerNoteSelfTest.Run));

    [Fact]
    public void FullscreenCoversItsDisplayAndGivesTheWindowBack() =>
        Assert.Equal(0, SelfTestRun.Section(FullscreenSelfTest.Run));

    [Fact]
    public void QuietRunsFeedSilenceAndStayOffTheTaskbar() =>
        Assert.Equal(0, SelfTestRun.Section(QuietRunsSelfTest.Run));

    [Fact]
    public void AmbientOcclusionKeepsItsRules() =>
        Assert.Equal(0, SelfTestRun.Section(AmbientOcclusionSelfTest.Run));

    [Fact]
    public void SettingsTabsAnswerOnlyTheirOwnSettings() =>
        Assert.Equal(0, SelfTestRun.Section(SettingsTabsSelfTest.Run));

    [Fact]
    public void DlssJittersAndMapsOntoStreamline() =>
        Assert.Equal(0, SelfTestRun.Section(Belnozo.Rendering.Upscale.UpscaleSelfTest.Run));

    [Fact]
    public void SettingsPageChoicesAreKeptAcrossALaunchAndOutOfSaves() =>
        Assert.Equal(0, SelfTestRun.Section(SettingsKeptSelfTest.Run));

    [Fact]
    public void OnlineBagRequestsConserveEveryThingAndTheServerOwnsItsGround() =>
        Assert.Equal(0, SelfTestRun.Section(OnlineItemsSelfTest.Run));

    [Fact]
    public void VoiceCarriesInOrderOverALossyLinkAndFallsSilentWhenTheSpeakerLetsGo() =>
        Assert.Equal(0, SelfTestRun.Section(Belnozo.Online.Voice.VoiceSelfTest.Run));

    [Fact]
    public void StoryBotHoldsGrudgesGivesUpAndKeepsItsCadence() =>
        Assert.Equal(0, SelfTestRun.Section(StoryBotSelfTest.Run));

    [Fact]
    public void GameUpdateOffersOnlyANewerReleaseToAnOfficialCopy() =>
        Assert.Equal(0, SelfTestRun.Section(GameUpdateSelfTest.Run));

    [Fact]
    public void TestBuildChannelNeedsAStampAndAnHttpsManifest() =>
        Assert.Equal(0, SelfTestRun.Section(GameUpdateSelfTest.RunTestBuilds));

    [Fact]
    public void MusicAndTheSoundBankPlayWhatTheGameAsksFor() =>
        Assert.Equal(0, SelfTestRun.Section(PhysicsSelfTest.RunMusicChecks));
}
