/*
 * Builds a Game with no window and fills its private fields by reflection: screens, world, entity
 * manager, and the bot keyboard and mouse. It then calls the private HearInput, last, after every
 * field is set. Each test strikes keys through Rig.Strike and reads the screen or state back
 * through the same reflection helpers. RidingTests builds on this Rig for its frames, so changing
 * which fields it sets changes both suites.
 */
using System.Reflection;
using Belnozo.Core;
using Belnozo.Core.StoryBot;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Online.Voice;
using Belnozo.Rendering;
using Belnozo.World;
using LiteNetLib.Utils;
using Silk.NET.Input;
using Xunit;

namespace Belnozo.Tests;

/// <summary>The keys the game's texts name, struck on the story bot's keyboard and heard through the
/// game's own <c>HearInput</c> and key handler, with no window: a game standing in its world with
/// the screens those keys reach.</summary>
public class KeysTests
{
    /// <summary>
    /// Game keeps the fields and methods the rig reaches as private instance members, so every
    /// lookup uses these flags.
    /// </summary>
    const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>A mouse (and its cursor) that does nothing, for the handler's cursor captures.</summary>
    public class NoDevice : DispatchProxy
    {
        /// <summary>
        /// Any call on the proxied interface gets a fresh NoDevice cursor if it returns ICursor. If
        /// it returns a value type, it gets that type's default (0, false). For void and reference
        /// returns it gets null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.ReturnType == typeof(ICursor) ? Create<ICursor, NoDevice>()
            : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType)
            : null;
    }

    /// <summary>
    /// Owns one Game and the parts it plugs into it. A new Rig per test keeps key state, screens
    /// and the temporary item library from leaking between tests.
    /// </summary>
    internal sealed class Rig
    {
        /// <summary>
        /// The same 4242 is given to Game, VoxelWorld and EntityManager, so the parts the rig joins
        /// are built from one number.
        /// </summary>
        public readonly Game Game = new(4242);
        public readonly BotKeyboard Keys = new(null!);
        /// <summary>
        /// The handler's cursor captures land on the NoDevice proxy and get defaults back instead
        /// of needing a real mouse.
        /// </summary>
        public readonly BotMouse Mouse = new(DispatchProxy.Create<IMouse, NoDevice>());
        public readonly ReportScreen Report;
        public readonly PauseMenu Pause;
        public readonly SettingsPage Settings;
        public readonly Player Player;
        public readonly Widgets Widgets;
        public readonly ItemDatabase Items;
        public readonly VoxelWorld World = new(null, 4242);

        public Rig()
        {
            var ui = new UiRenderer();
            var widgets = Widgets = new Widgets(ui);
            // Each rig gets its own temporary folder, so ItemDatabases of tests running side by
            // side never share files.
            string library = Path.Combine(Path.GetTempPath(), "belnozo_keys_" + Guid.NewGuid().ToString("N"));
            var items = Items = new ItemDatabase(library);
            Settings = new SettingsPage(widgets);
            Pause = new PauseMenu(widgets, Settings);
            Report = new ReportScreen(widgets);
            // The Player is the one the Game constructor made, read back rather than replaced, so
            // equipping or moving it changes what the game sees.
            Player = Get<Player>("_player");
            Set("_ui", ui);
            Set("_widgets", widgets);
            Set("_report", Report);
            Set("_amount", new AmountScreen(widgets));
            Set("_salvage", new SalvageScreen(widgets));
            Set("_homestead", new HomesteadScreen(widgets));
            Set("_settingsPage", Settings);
            Set("_pause", Pause);
            Set("_portal", new Portal(items, ui));
            Set("_entities", new EntityManager(World, items, 4242));
            Set("_keyboard", Keys);
            Set("_mouse", Mouse);
            Set("_worldStarted", true);
            // Every test starts with no screen open, whatever the Game constructor chose.
            Show("None");
            // HearInput is invoked only after _keyboard, _mouse and the screens are in place.
            typeof(Game).GetMethod("HearInput", Hidden)!.Invoke(Game, null);
        }

        /// <summary>
        /// A renamed or missing Game field fails with its own name instead of a null reference
        /// further on.
        /// </summary>
        static FieldInfo Field(string name) => typeof(Game).GetField(name, Hidden) ?? throw new MissingFieldException(name);
        public void Set(string field, object value) => Field(field).SetValue(Game, value);
        public T Get<T>(string field) => (T)Field(field).GetValue(Game)!;
        /// <summary>
        /// The name is parsed against Game's private nested Screen enum, so an unknown name such as
        /// "Pauze" throws from Enum.Parse.
        /// </summary>
        public void Show(string screen) => Set("_screen", Enum.Parse(typeof(Game).GetNestedType("Screen", BindingFlags.NonPublic)!, screen));
        /// <summary>
        /// Returns the current Screen as its enum name, for example "Portal" or "None", for
        /// comparison with strings.
        /// </summary>
        public string Screen => Field("_screen").GetValue(Game)!.ToString()!;

        /// <summary>One struck key, with the modifiers held down around it, as the bot strikes it.</summary>
        public void Strike(Key key, params Key[] held)
        {
            // Modifiers go down before the tap so they are held when the key arrives. For example,
            // Strike(Key.F12, Key.ControlLeft, Key.ShiftLeft) is Ctrl+Shift+F12.
            foreach (Key k in held) Keys.Press(k);
            Keys.Tap(key);
            // Releasing everything means the next strike starts with no key held.
            Keys.ReleaseAll();
            // An exception thrown inside the game's key handling surfaces through Faulted, and
            // this makes that strike fail the test.
            Assert.Null(Game.Faulted);
        }
    }

    [Fact]
    public void GOpensTheGamemakersPortal()
    {
        var rig = new Rig();
        rig.Strike(Key.G);
        Assert.Equal("Portal", rig.Screen);
        // And from the pause menu, whose footer names it.
        rig.Show("Pause");
        rig.Strike(Key.G);
        Assert.Equal("Portal", rig.Screen);
    }

    [Fact]
    public void F4OpensTheSpotReportAndTypingFilesIt()
    {
        var rig = new Rig();
        rig.Strike(Key.F4);
        Assert.True(rig.Report.IsOpen);
        string? filed = null;
        // Only the note argument is kept, so the check at the end compares the typed text alone.
        rig.Report.Submitted += (kind, verdict, note) => filed = note;
        foreach (char c in "the bridge crosses dry ground") rig.Keys.Type(c);
        // Enter, Escape, then Enter twice: the first Escape steps back without closing, and the
        // later pair walks review and confirm again before the note is filed.
        rig.Strike(Key.Enter);    // REVIEW
        rig.Strike(Key.Escape);   // BACK  ESC: the note is kept
        Assert.True(rig.Report.IsOpen);
        rig.Strike(Key.Enter);    // REVIEW
        rig.Strike(Key.Enter);    // CONFIRM
        Assert.Equal("the bridge crosses dry ground", filed);
    }

    [Fact]
    public void CtrlF12StartsAFilmAndF12AloneDoesNot()
    {
        var rig = new Rig();
        // The old BW_FFMPEG value is kept so the finally block can put it back for other tests in
        // the process.
        string? was = Environment.GetEnvironmentVariable("BW_FFMPEG");
        // An ffmpeg that cannot start: the film says what is missing instead of starting.
        Environment.SetEnvironmentVariable("BW_FFMPEG", Path.Combine(Path.GetTempPath(), "belnozo_keys_no_ffmpeg"));
        try
        {
            // F12 without modifiers and F9 must both leave the recording note empty.
            rig.Strike(Key.F12);
            rig.Strike(Key.F9);
            Assert.Equal("", rig.Get<string>("_recordingNote"));
            // With Ctrl and Shift held, F12 tries to start a film, and the unstartable program
            // turns into this exact note.
            rig.Strike(Key.F12, Key.ControlLeft, Key.ShiftLeft);
            Assert.Equal("FFMPEG COULD NOT MAKE A FILM ON THIS MACHINE", rig.Get<string>("_recordingNote"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("BW_FFMPEG", was);
        }
    }

    [Fact]
    public void RLoadsTheMusketInHand()
    {
        var rig = new Rig();
        // The musket goes into the main hand so R has a loadable weapon in hand.
        rig.Player.Equipment.Equip(new ItemDefinition { Id = "keys_musket", Category = ItemCategory.Weapon, Archetype = Archetype.Musket, Slot = EquipSlot.MainHand });
        // One bullet in the inventory gives the reload something to draw; TryAdd must succeed or
        // the check on R means nothing.
        Assert.True(rig.Player.Inventory.TryAdd(ItemDefinition.NewAmmo(AmmoKind.Bullet)));
        rig.Strike(Key.R);
        Assert.True(rig.Player.IsReloading);
    }

    [Fact]
    public void EscapeOnTheSettingsPageGoesBackToThePauseMenu()
    {
        var rig = new Rig();
        // From no screen, Escape opens the pause menu.
        rig.Strike(Key.Escape);
        Assert.Equal("Pause", rig.Screen);
        // The settings page is opened on top of the pause menu, so the next Escape must close only
        // the page.
        rig.Settings.Open();
        rig.Strike(Key.Escape);
        Assert.Equal("Pause", rig.Screen);
        Assert.False(rig.Settings.Showing);
        rig.Strike(Key.Escape);
        Assert.Equal("None", rig.Screen);
    }

    [Fact]
    public void EAndTheNumbersAnswerAStorySceneAsTheBotStrikesThem()
    {
        var rig = new Rig();
        var scene = new Belnozo.Core.Intro.Cutscene("mayor");
        // Two lines: the first offers YES and, through Other, NOT YET; the second offers GO.
        var talk = scene.Talk = new StoryTalk(
            [new StoryLine("MAYOR", "Ready?", "YES") { Other = "NOT YET" }, new StoryLine("MAYOR", "Go on, then.", "GO")],
            Gender.Male, 1f, 1);
        rig.Set("_cutscene", scene);
        // E ends the typing of the current line at once, which the check below confirms.
        rig.Strike(Key.E);
        Assert.False(talk.Typing);
        talk.Update(1f);
        // Number2 picks the second answer. The check reads Chosen 1 (zero-based, NOT YET) and At 1
        // (the talk has moved to the second line).
        rig.Strike(Key.Number2);
        Assert.Equal((1, 1), (talk.Chosen, talk.At));
        talk.Update(1f);
        talk.Update(1f);
        // After the second line is given time, Enter answers it and the talk is over.
        rig.Strike(Key.Enter);
        Assert.True(talk.Over);
    }

    /// <summary>A party quest invitation pending online waits for Y or N: W walks on and sends no
    /// answer, and Y accepts it.</summary>
    [Fact]
    public void APendingPartyInvitationWaitsForYOrN()
    {
        var rig = new Rig();
        // The session is never connected: JoinForChecks marks it joined, and SentForChecks catches
        // every outgoing message as bytes in sent.
        var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "", "ann"), new RemotePlayers());
        var sent = new List<byte[]>();
        session.SentForChecks = sent.Add;
        session.JoinForChecks();
        // WREN's invitation heard as the server sends it, and the online world in play around it.
        var invite = new NetDataWriter();
        // The invitation is written and fed through ReceiveForChecks as it would arrive from the
        // server, so the party holds a pending invite.
        new GqInvited { Open = true, Host = "WREN", HostNetId = 9, Quest = "bandit_raid", Title = "RELENTLESS", Seconds = 30f, Credit = "", Clamp = "" }.Write(invite);
        session.ReceiveForChecks(new NetDataReader(invite));
        rig.Set("_online", session);
        rig.Set("_onlineStarted", true);
        // Voice chat and the dungeon keeper are set too, so the online key handling has every
        // field it reaches.
        rig.Set("_voice", new VoiceChat(new VoiceSettings(null), new RemotePlayersRoster(new RemotePlayers()), null, null, true));
        rig.Set("_dungeons", new DungeonKeeper(rig.World, rig.Get<EntityManager>("_entities"), rig.Items, null!, 4242));

        // W only walks: nothing is sent and the invitation is still pending at the session clock.
        rig.Strike(Key.W);
        Assert.Empty(sent);
        Assert.NotNull(session.Party.InviteAt(session.ClockNow));
        rig.Strike(Key.Y);
        // Y sends exactly one message: a leading GqMsg.Command byte, then a GqCommand whose Kind
        // is Accept.
        var command = new NetDataReader(Assert.Single(sent));
        Assert.Equal(GqMsg.Command, (Msg)command.GetByte());
        Assert.Equal(GqCommandKind.Accept, GqCommand.Read(command).Kind);
    }
}
