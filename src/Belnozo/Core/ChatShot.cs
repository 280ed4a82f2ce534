using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

// ---- ChatShot: the conversation box and its speech bubbles ------------------------------------------------

// Draws RemoteShot's scene of other players with the chat box and its bubbles over it -
// "/chatshot [path] [width] [height] [empty|typing|closed]", the mode being the last argument:
//
//   (other)  - the box open, a handful of lines across every channel, and a SAY line being typed after /s
//   empty    - the box open and nothing typed
//   typing   - open and scrolled back, a /w to Ashfell-9 half typed
//   closed   - just the collapsed strip

internal static class ChatShot
{
    public static int Run(string[] args)
    {
        string path = args.Length > 1 ? args[1] : "chatshot.png";
        // Width and height are read only when both are given, so with three arguments both keep
        // 1920 x 1080. The ranges are 320-3840 by 200-2160.
        int width  = args.Length > 3 && int.TryParse(args[2], out var w) ? Math.Clamp(w, 320,  3840) : 1920;
        int height = args.Length > 3 && int.TryParse(args[3], out var h) ? Math.Clamp(h, 200, 2160) : 1080;
        // The last argument is read as the mode.
        string mode = args.Length > 0 ? args[^1].ToLowerInvariant() : "";

        var items = new ItemDatabase(Paths.Items);
        items.Load();
        var mobs = new MobDatabase(Paths.Mobs);
        mobs.Load();
        Hairstyles.Load(Paths.Hairstyles);
        var wardrobe = new CharacterWardrobe();
        wardrobe.Load(mobs);

        var scene = RemoteShot.Cast(items, wardrobe, width, height, out string look);
        var raster = RemoteShot.DrawFigures(scene, out var seen);

        // The UI on its own frame.
        var ui = new UiRenderer();
        var hud = new Hud(ui);

        // An unopened world so the entity manager can be built at all - no server, nothing replicated or
        // simulated, and the seed is the shot's own.
        var world = new VoxelWorld(gl: null, seed: 4242);
        // A fresh GUID folder gives this item database a scratch directory of its own, so the shot
        // never writes into the real item files. The folder is removed after the image is written.
        string scratch = Path.Combine(Path.GetTempPath(), "belnozo_chatshot_" + Guid.NewGuid());
        // SuppressWildSpawns keeps creatures from appearing, so the frame holds only the scene's
        // players.
        var entities = new EntityManager(world, new ItemDatabase(scratch, true), seed: 7)
            { SuppressWildSpawns = true };

        var me = new Player();
        // A couple of conditions so the player's own overlay has something to show.
        me.AddStatus(StatusKind.Poisoned, 1f, 18f);
        me.AddStatus(StatusKind.Digesting, 1f, 40f);

        ui.Begin(width, height);
        hud.DrawWorldOverlays(width, height, scene.Camera, entities, villagers: Array.Empty<Villager>(),
                              others: scene.Players);
        hud.DrawIntro(width, height, me);

        // The real chat box, driven through the same input methods a frame uses: OnKeyDown for Enter,
        // OnCharacter for typed text, OnScroll for the scrollback.
        var chat = Conversation();
        // A closed box is never opened with Enter, so only the collapsed strip is drawn.
        bool closed = mode == "closed";
        if (!closed)
        {
            // Opened with Enter, as in the game.
            chat.OnKeyDown(Silk.NET.Input.Key.Enter, false, false, null);
            if (mode != "empty")
            {
                if (mode == "typing")
                {
                    // Scrolled back, then a whisper typed glyph by glyph.
                    chat.OnScroll(wheel: 2f);
                    foreach (char c in "/w ashfell-9 meet me at the well by the old mill - bring the flax, "
                                     + "and the spare cart if you can find it")
                        chat.OnCharacter(c);
                }
                else
                {
                    // "/s" and Enter switch the box to SAY, then the words are typed.
                    foreach (char c in "/s")
                        chat.OnCharacter(c);
                    // Enter sends "/s" as a bare channel command. That only switches the box to
                    // SAY, and then the words are typed onto the new channel.
                    chat.OnKeyDown(Silk.NET.Input.Key.Enter, false, false, null);
                    foreach (char c in "watch the wolves on the road")
                        chat.OnCharacter(c);
                }
            }
        }
        // A short beat, so the box has run one update before it is drawn.
        chat.Update(0.2f);
        chat.Draw(ui, width, height);
        // Bubbles are placed only over a net id found among the scene's players. Returning null
        // leaves that owner without an anchor.
        chat.DrawBubbles(ui, width, height, scene.Camera.ViewProjection, owner =>
        {
            var player = scene.Players.FirstOrDefault(p => p.NetId == owner);
            return player == null ? null : (Hud.RemotePlateAnchor(player.Feet), true);
        });

        UiShot.Write(ui, width, height, path, raster.Rgb);
        // An IOException while deleting the scratch folder is swallowed, so a leftover temp folder
        // never fails the shot.
        try { if (Directory.Exists(scratch)) Directory.Delete(scratch, recursive: true); }
        catch (IOException) { }

        string shape = closed ? "closed" : mode switch
        {
            "typing" => "open, scrolled back, a whisper being typed",
            "empty"  => "open, nothing typed",
            _        => "open, a SAY line being typed",
        };
        Console.WriteLine($"wrote {path} ({width} x {height}, {shape}); {chat.Count} lines, "
            + $"bubbles over {string.Join(", ", chat.BubbleOwners.Order())}");
        return 0;
    }

    /// <summary>A believable day's conversation for the shot: every channel, a system voice, a refused send,
    /// and more lines than the open strip is tall so the scrollback has somewhere to be.</summary>
    internal static ChatBox Conversation()
    {
        // The box's own net id is 99, and the whisper from KESTREL uses it too, so that line comes
        // from the local player.
        const int me = 99;
        var chat = new ChatBox { Self = "KESTREL", SelfNetId = me };
        void Line(ChatChannel channel, int id, string from, string to, string text)
            => chat.Hear(new ChatLine { Channel = channel, FromNetId = id, From = from, To = to, Text = text });

        // Lines are added oldest first, and there are more of them than the open strip is tall, so
        // "typing" has somewhere to scroll.
        chat.Notice("THE SERVER RESTARTS IN 10 MINUTES");
        Line(ChatChannel.World,   3, "Ashfell-9", "", "ANYONE UP FOR THE BANDIT CAMP AT REDFANG?");
        Line(ChatChannel.World,   2, "BRAMBLE", "", "SELLING IRON INGOTS, 40C EACH - WELL STREET, NEAR THE MILL");
        Line(ChatChannel.Say,     1, "WREN_2", "", "ANYONE SEEN MY DOG?");
        Line(ChatChannel.World,   4, "Hollowmere", "", "THE WINDMILL ROAD IS CLEAR TO THE COAST NOW, WOLVES "
                                                      + "ARE ALL GONE BUT TAKE TORCHES AFTER DARK, THE CAVES ARE FULL OF SKELETONS");
        Line(ChatChannel.Group,   2, "BRAMBLE", "", "PULLING THE BOSS IN TEN SECONDS");
        Line(ChatChannel.Whisper, 3, "Ashfell-9", "KESTREL", "CAN YOU SPARE A HEALING POTION?");
        Line(ChatChannel.Whisper, me, "KESTREL", "Ashfell-9", "SURE, COMING TO THE WELL");
        // A refused send, as the server reports it back.
        chat.Hear(new ChatNote { Kind = ChatNoteKind.Refused, Text = "SLOW DOWN" });
        Line(ChatChannel.Say,     2, "BRAMBLE", "", "CAREFUL, THERE ARE WOLVES ON THE ROAD");
        Line(ChatChannel.World,   3, "Ashfell-9", "", "THANKS ALL - SEE YOU AT THE CAMP");
        return chat;
    }
}
