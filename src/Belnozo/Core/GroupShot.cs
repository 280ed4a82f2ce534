using System.Numerics;
using System.Runtime.InteropServices;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>Offline probes that render the group interface without a session: the chat box with a
/// conversation and the party column, or the Social tab with its roster and the invitation card.
/// The arguments are the output path, then width and height, with a mode as the last argument.</summary>
internal static class GroupShot
{
    /// <summary>The chat box and the party column over a rendered scene, with a conversation in the log.</summary>
    /// <param name="args">the probe's arguments: output path, width, height and mode.</param>
    public static int RunParty(string[] args)
    {
        string outPath = args.Length > 1 ? args[1] : "partyshot.png";
        // Width and height are read only when at least four arguments are given, so a mode can
        // still follow them; a bad or missing number falls back to 1920 by 1080, and parsed values
        // are clamped, so 5000 becomes 3840.
        int width = args.Length > 3 && int.TryParse(args[2], out int w) ? Math.Clamp(w, 320, 3840) : 1920;
        int height = args.Length > 3 && int.TryParse(args[3], out int h) ? Math.Clamp(h, 200, 2160) : 1080;
        // The mode: "open" opens the chat input line, "dead" shows one member dead, "quest" adds an
        // objective card; anything else leaves the chat box idle.
        string mode = args.Length > 0 ? args[^1].ToLowerInvariant() : "";
        ItemDatabase items = new ItemDatabase(Paths.Items, true);
        items.Load();
        MobDatabase mobs = new MobDatabase(Paths.Mobs);
        mobs.Load();
        Hairstyles.Load(Paths.Hairstyles);
        CharacterWardrobe wardrobe = new CharacterWardrobe();
        wardrobe.Load(mobs);
        RemoteShot.Scene scene = RemoteShot.Cast(items, wardrobe, width, height, out string _);
        SoftRaster figures = RemoteShot.DrawFigures(scene, out RemoteShot.Seen[] _);

        UiRenderer ui = new UiRenderer();
        Hud hud = new Hud(ui);
        VoxelWorld world = new VoxelWorld(null, 4242);
        // A fresh folder under the temp path for each run, so two probes running at once never
        // share item files; it is deleted once the image is written.
        string contentPath = Path.Combine(Path.GetTempPath(), "belnozo_partyshot_" + Guid.NewGuid());
        EntityManager entities = new EntityManager(
            world,
            new ItemDatabase(contentPath, true),
            seed: 7)
        { SuppressWildSpawns = true };
        Player bystander = new Player();
        ui.Begin(width, height);
        hud.DrawWorldOverlays(width, height, scene.Camera, entities, Array.Empty<Villager>(), scene.Players, null);
        // The intro strip over the world as well.
        hud.DrawIntro(width, height, bystander);

        ChatBox chat = ChatShot.Conversation();
        if (mode == "open")
        {
            // Enter opens the input line before the update below, so the drawn box shows it open.
            chat.OnKeyDown(Silk.NET.Input.Key.Enter, false, false, null, true);
        }

        // One short update lets the chat box settle its state before it is drawn.
        chat.Update(0.2f);
        chat.Draw(ui, width, height);

        // The party column beneath it: named, leveled, with HP bars and each member's state.
        List<PartyRow> frames = PartyRows(mode == "dead");
        PartyFrames.Draw(ui, width, height, frames);
        if (mode == "quest")
        {
            // An objective card with a single goal and its distance.
            Quest quest = new Quest("probe_quest", "BACK ON YOUR FEET",
                new List<QuestObjective> { new QuestObjective("probe_goal", "FIND THE LANDING CHEST", 0) },
                75, "");
            QuestCards card = new QuestCards();
            card.Restore(quest, quest.Objectives[0]);
            card.Draw(ui, width, height, 32f, "120 M AWAY");
        }

        // The party rows are written over the figures' pixels, so the scene, overlays and
        // interface end up in one image.
        UiShot.Write(ui, width, height, outPath, figures.Rgb);
        try { if (Directory.Exists(contentPath)) { Directory.Delete(contentPath, true); } }
        catch (IOException) { }
        // The layout is computed again only for the console summary; it uses the same width,
        // height and row count as the drawn frames.
        PartyLayout layout = PartyLayout.For(width, height, frames.Count);
        Console.WriteLine($"wrote {outPath} ({width} x {height}, {(mode == "open" ? "chat box open" : mode == "dead" ? "a member dead" : mode == "quest" ? "objective card up" : "chat box idle")}); {frames.Count} frames from y {layout.Top:F0} to {layout.Bottom:F0}, {layout.RowHeight:F0} high each");
        return 0;
    }

    /// <summary>Four member frames spanning the states: one near, one dead when asked for, one far and
    /// one elsewhere.</summary>
    internal static List<PartyRow> PartyRows(bool dead)
    {
        int n = 4;
        List<PartyRow> list = new List<PartyRow>(n);
        // SetCount sizes the list to four default rows so the span can fill them in place; every
        // slot is overwritten below.
        CollectionsMarshal.SetCount(list, n);
        Span<PartyRow> span = CollectionsMarshal.AsSpan(list);
        span[0] = new PartyRow(2, "ASHFELL-9", 14, 142f, 180f, true, true, true, FrameState.Near);
        // Only the second member changes with the mode, so the "dead" shot differs from the idle
        // one in a single frame.
        span[1] = new PartyRow(3, "BRAMBLE", 12, 38f, 150f, true, false, false, dead ? FrameState.Dead : FrameState.Settled);
        span[2] = new PartyRow(4, "HOLLOWMERE", 17, 210f, 210f, true, false, false, FrameState.Far);
        span[3] = new PartyRow(5, "WREN_2", 9, 96f, 120f, true, false, false, FrameState.Elsewhere);
        return list;
    }

    /// <summary>The Social tab: the roster, the tab strip and, depending on the mode, an invitation card.
    /// The roster is fed through the same message decoding the client uses.</summary>
    public static int RunSocial(string[] args)
    {
        string outPath = args.Length > 1 ? args[1] : "socialshot.png";
        int width = args.Length > 3 && int.TryParse(args[2], out int w) ? Math.Clamp(w, 320, 3840) : 1920;
        int height = args.Length > 3 && int.TryParse(args[3], out int h) ? Math.Clamp(h, 200, 2160) : 1080;
        string mode = args.Length > 0 ? args[^1].ToLowerInvariant() : "";
        // These two modes return before the roster is built, so the card is drawn alone with no
        // Social tab behind it.
        if (mode == "card" || mode == "scene")
        {
            // The invitation card on its own: "card" draws it in its card form, "scene" as it appears
            // over the world.
            UiRenderer uiCard = new UiRenderer();
            Widgets wardens = new Widgets(uiCard);
            // The widgets take the pointer position before the renderer begins; a zero pointer
            // leaves nothing hovered.
            wardens.BeginFrame(Vector2.Zero);
            uiCard.Begin(width, height);
            GroupInvitePopup.Draw(wardens, width, height, "ASHFELL-9", 44, false,
                () => { }, () => { }, mode == "card");
            UiShot.Write(uiCard, width, height, outPath, null);
            Console.WriteLine($"wrote {outPath} ({width} x {height}, the invitation card{(mode == "scene" ? " over a scene: no O" : "")}).");
            return 0;
        }
        UiRenderer ui = new UiRenderer();
        Widgets westring = new Widgets(ui);
        SocialScreen screen = new SocialScreen(westring);
        HashSet<string> muted = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "HOLLOWMERE" };
        // Mute state lives in this set, compared without case, and the toggle removes a present
        // name or adds an absent one.
        screen.IsMuted = muted.Contains;
        screen.ToggleMute = name => { if (!muted.Remove(name)) { muted.Add(name); } };

        RemoteGroup group = Sample(mode);
        // The same clock feeds the status line and the view, so the message said one second
        // earlier shows as fresh.
        double now = 100.0;
        screen.Say(mode == "alone" ? "YOU INVITED MIRELLE" : mode == "full" ? "YOUR GROUP IS FULL"
            : mode == "invite" ? "THORNBACK DECLINED" : "BRAMBLE JOINED THE GROUP", mode == "full", now - 1.0);
        // In the "full" shot the pointer rests near the right edge of the screen.
        westring.BeginFrame(mode == "full" ? new Vector2(width * 0.31f + width * 0.27f + width * 0.42f - 150f, 188f)
            : Vector2.Zero);
        ui.Begin(width, height);
        screen.Draw(width, height, new SocialView(group, 99, "KESTREL", now, Vector3.Zero, null, null));
        // The tab strip above it, with the Social tab shown and selected.
        PlayerChrome.ShowSocial = true;
        PlayerChrome.DrawTabs(westring, width, PlayerTab.Social, "GROUPS AND FRIENDS", _ => { }, () => { });
        PlayerChrome.ShowSocial = false;
        if (mode == "invite")
        {
            GroupInvitePopup.Draw(westring, width, height, "ASHFELL-9", 44, true, () => { }, () => { }, true);
        }
        UiShot.Write(ui, width, height, outPath, null);
        Console.WriteLine($"wrote {outPath} ({width} x {height}, " +
            $"{(mode == "alone" ? "in no group" : mode == "invite" ? "an invitation open" : mode == "full" ? "leading a full group" : "in a group of three")}).");
        return 0;
    }

    /// <summary>An invented roster, friend list, group and vitals, each written as a message and decoded
    /// by the client's group. "alone" and "invite" have no group, "invite" with an invitation open;
    /// "full" leads a group of five.</summary>
    internal static RemoteGroup Sample(string mode)
    {
        RemoteGroup group = new RemoteGroup();
        List<PlayerEntry> players = new List<PlayerEntry>
        {
            new PlayerEntry(99, "KESTREL", 15, PlayerFlags.Self)
        };
        // ASHFELL-9 stays a friend in every mode; only the group flags depend on whether the shot
        // has a group.
        players.Add(new PlayerEntry(2, "ASHFELL-9", 14, (mode is "alone" or "invite" ? PlayerFlags.None : PlayerFlags.Grouped | PlayerFlags.YourGroup) | PlayerFlags.Friend));
        players.Add(new PlayerEntry(3, "BRAMBLE", 12, mode is "alone" or "invite" ? PlayerFlags.None : PlayerFlags.Grouped | PlayerFlags.YourGroup));
        // In the "full" shot these join the group as well.
        players.Add(new PlayerEntry(4, "HOLLOWMERE", 17, mode == "full" ? PlayerFlags.Grouped | PlayerFlags.YourGroup : PlayerFlags.None));
        players.Add(new PlayerEntry(5, "WREN_2", 9, mode == "full" ? PlayerFlags.Grouped | PlayerFlags.YourGroup : PlayerFlags.None));
        players.Add(new PlayerEntry(6, "MIRELLE", 18, PlayerFlags.Friend));
        // THORNBACK is grouped but never in your group, so the roster shows a player in another
        // group.
        players.Add(new PlayerEntry(7, "THORNBACK", 31, PlayerFlags.Grouped));
        players.Add(new PlayerEntry(8, "OSKAR-THE-SECOND", 6, mode == "full" ? PlayerFlags.Grouped | PlayerFlags.YourGroup : PlayerFlags.None));
        players.Add(new PlayerEntry(9, "PIPKIN", 3, PlayerFlags.None));
        players.Add(new PlayerEntry(10, "SABLE_77", 22, PlayerFlags.None));
        Deliver(w => new PlayerList { Players = players }.Write(w));
        Deliver(w => new FriendList
        {
            Friends = new List<FriendInfo>
            {
                new FriendInfo("ASHFELL-9", true, 14),
                new FriendInfo("MIRELLE", true, 18),
                new FriendInfo("LUNA", false, 6),
                new FriendInfo("OSKAR-THE-SECOND", mode == "full", 11)
            }
        }.Write(w));
        // Without a group no roster or vitals are sent, so the client's group stays empty apart
        // from an optional invitation.
        if (mode is "alone" or "invite")
        {
            if (mode == "invite")
            {
                Deliver(w => new GroupInvite { Open = true, From = "ASHFELL-9", FromNetId = 2, Seconds = 60f }.Write(w));
            }
            return group;
        }
        (int, string, int)[] names = mode == "full"
            ? new[] { (2, "ASHFELL-9", 14), (99, "KESTREL", 15), (3, "BRAMBLE", 12), (4, "HOLLOWMERE", 17), (5, "WREN_2", 9) }
            : new[] { (2, "ASHFELL-9", 14), (99, "KESTREL", 15), (3, "BRAMBLE", 12) };
        if (mode == "full")
        {
            // In the "full" shot KESTREL is listed first, ahead of the other four.
            names = new[] { (99, "KESTREL", 15), (2, "ASHFELL-9", 14), (3, "BRAMBLE", 12), (4, "HOLLOWMERE", 17), (5, "WREN_2", 9) };
        }
        Deliver(w => new GroupRoster { Members = names.Select(n => new GroupMemberInfo(n.Item1, n.Item2, n.Item3)).ToList() }.Write(w));
        List<GroupVital> vitals = new List<GroupVital>
        {
            new GroupVital(99, 15, 160f, 200f, GroupFlags.None, Vector3.Zero),
            new GroupVital(2, 14, 142f, 180f, GroupFlags.None, new Vector3(60f, 0f, 20f)),
            new GroupVital(3, 12, 38f, 150f, mode == "full" ? GroupFlags.Dead : GroupFlags.None, new Vector3(-30f, 0f, 90f)),
            new GroupVital(4, 17, 210f, 210f, GroupFlags.None, new Vector3(900f, 0f, 400f)),
            new GroupVital(5, 9, 96f, 120f, GroupFlags.OtherPhase, new Vector3(10f, 0f, 10f))
        };
        // Vitals are filtered to the roster's ids, so in a group of three the entries for ids 4
        // and 5 are never sent.
        Deliver(w => new GroupPulse { Members = vitals.Where(v => names.Any(n => n.Item1 == v.NetId)).ToList() }.Write(w));
        return group;

        // Writes a message, reads its type byte back and hands the payload to the group's Receive, so the
        // probe goes through the same decoding the wire does.
        void Deliver(Action<LiteNetLib.Utils.NetDataWriter> write)
        {
            LiteNetLib.Utils.NetDataWriter writer = new LiteNetLib.Utils.NetDataWriter();
            write(writer);
            LiteNetLib.Utils.NetDataReader reader = new LiteNetLib.Utils.NetDataReader(writer);
            // The first byte written is the message type, read back here before the payload is
            // handed on.
            Msg type = (Msg)reader.GetByte();
            group.Receive(type, reader, 100.0);
        }
    }
}
