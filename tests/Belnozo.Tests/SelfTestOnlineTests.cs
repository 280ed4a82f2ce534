using System.Numerics;
using System.Reflection;
using Belnozo.Core;
using Belnozo.Online.Voice;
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

    /// <summary>Push to talk let go after a stalled frame, when the capture's lease has already let the
    /// key go, still starts the warm period: the microphone closes when it runs out.</summary>
    [Fact]
    public void TheMicrophoneClosesAfterTheTalkKeyIsLetGo()
    {
        double now = 100;
        var mic = (IVoiceCapture)Activator.CreateInstance(typeof(VoiceSelfTest).GetNestedType("FakeCapture", BindingFlags.NonPublic)!)!;
        var voice = new VoiceChat(new VoiceSettings(null), new RemotePlayersRoster(new Belnozo.Online.RemotePlayers()), () => mic, () => now, true);
        voice.SetOnline(true);
        voice.SetTalkKey(true);
        voice.Tick(Vector3.Zero, 0f);
        Assert.True(voice.MicrophoneLive);
        // The game stalls half a second; the next captured frame finds the key's lease run out.
        now += 0.5;
        mic.GetType().GetMethod("Push")!.Invoke(mic, [new short[VoiceFormat.FrameSamples]]);
        voice.SetTalkKey(false);
        now += VoiceChat.WarmSeconds + 1;
        voice.Tick(Vector3.Zero, 0f);
        Assert.False(voice.MicrophoneLive);
    }

    /// <summary>A village edit the host sends ahead of the session's words stays parked through five
    /// ticks, and lands once the words are taken.</summary>
    [Fact]
    public void AnEditWaitsForTheSessionsWords()
    {
        var checks = typeof(OnlineMayorSelfTest).GetNestedType("OnlineChecks", BindingFlags.NonPublic)!;
        var waits = checks.GetMethod("EditWaitsForWords", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.Equal(1, SelfTestRun.Section(() => (bool)waits.Invoke(Activator.CreateInstance(checks, true), null)! ? 1 : 0));
    }
}
