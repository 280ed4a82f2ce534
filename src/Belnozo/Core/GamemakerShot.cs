using System.Numerics;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// A still of the Portal opened locally, on its online pages. It opens the page for real
/// and photographs what it draws.
///
/// The portal is opened over a throwaway catalogue: a copy of the game's own items folder,
/// so none of the maker's working files are touched. A ready answer is planted so the
/// SENT page has a line to print.
/// </summary>
internal static class GamemakerShot
{
    public static int Run(string[] args)
    {
        // The mode is compared in lower case, so "ANSWER" and "answer" choose the same page. Any
        // other mode shows the page the portal opens on.
        string mode = args.Length > 1 ? args[1].ToLowerInvariant() : "send";
        string path = args.Length > 2 ? args[2] : "gamemaker.png";

        // A fresh GUID folder per run keeps two runs at once from sharing or deleting each other's
        // copy.
        string scratch = Path.Combine(Path.GetTempPath(), "belnozo_gmshot_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        try
        {
            // A copy of the shipped items, so the maker's working files are not touched.
            foreach (string file in Directory.GetFiles(Path.Combine(Paths.ContentRoot, "items"), "*.json"))
                File.Copy(file, Path.Combine(scratch, Path.GetFileName(file)));
            // The catalogue is loaded from the scratch copy, so anything the portal writes lands
            // in the copy and not in the shipped items folder.
            ItemDatabase items = new(scratch, false);
            items.Load();
            UiRenderer ui = new();
            Widgets widgets = new(ui);
            ShotLink link = new();
            Portal portal = new(items, ui);
            // With no weapon in the items, FirstOrDefault passes null to Open.
            portal.Open(items.All.FirstOrDefault(i => i.Category == ItemCategory.Weapon));
            portal.GoLive(link);
            switch (mode)
            {
                case "start":
                    // Each Press draws a frame first, so the button it looks for is laid out from
                    // the state the previous press left.
                    Press("TAB START", ref ui, ref portal);
                    Press("CREATURE", ref ui, ref portal);
                    Press("WOLF", ref ui, ref portal);
                    break;
                case "players":
                    Press("TAB PLAYERS", ref ui, ref portal);
                    break;
                case "popup":
                case "answer":
                case "refused":
                    Press("SEND TO...", ref ui, ref portal);
                    Press("PLAYER WREN_2", ref ui, ref portal);
                    // The popup mode stops once the player is chosen; the other two go on to send
                    // and to plant an answer.
                    if (mode != "popup")
                    {
                        Portal(ref ui, ref portal); // its recentred list, so the line is in reach
                        // The label must start with "SEND TO " but not be the "SEND TO..." opener,
                        // so this picks the confirm button. If none is drawn, First throws.
                        Press(portal.LiveButtons.First(b => b.Label.StartsWith("SEND TO ") && b.Label != "SEND TO...").Label, ref ui, ref portal);
                        // The answer is planted only after the send is pressed, and Update then
                        // reads it. Seq 1 matches the 1 every ShotLink send returns.
                        link.Answer = mode == "answer"
                            ? new GmResult { Seq = 1, What = GmWhat.Send, Status = 200, Text = "SENT 1 WOODEN REINFORCED AXE TO WREN_2" }
                            : new GmResult { Seq = 1, What = GmWhat.Send, Status = 409, Text = "BAG FULL" };
                        portal.Update(0.1f);
                    }
                    break;
            }
            // The help banner waits for a hover before it draws, so it is not a flicker.
            // The portal is created fresh here, so this drives the hover trigger and captures
            // the SECOND frame: the banner a maker sees after resting on the button a moment.
            Widgets.TipDelay = 0; portal.OnMouseMove(new Vector2(-1, -1)); // off every button first
            // Two frames are drawn because the banner draws on the second, once the hover has been
            // seen.
            for (int i = 0; i < 2; i++) { Portal(ref ui, ref portal); widgets.DrawTip(1920, 1080); }
            UiShot.Write(ui, 1920, 1080, path);
            Console.WriteLine($"Wrote {path}: the online Portal on its {portal.LivePageName} page.");
        }
        finally
        {
            // The scratch copy is removed even when the shot throws. An exception still ends the
            // run, as no catch follows.
            Directory.Delete(scratch, true);
        }
        return 0;
    }

    /// <summary>One frame of the Portal at its rest.</summary>
    private static void Portal(ref UiRenderer ui, ref Portal portal)
    {
        GmTools.Layout(1920, 1080);
        ui.Begin(1920, 1080);
        portal.Draw(1920, 1080);
    }

    /// <summary>A click and a release on a button by its label. When the label appears more than once, index picks which one.</summary>
    private static void Press(string label, ref UiRenderer ui, ref Portal portal, int index = 0)
    {
        Portal(ref ui, ref portal);
        List<(string Label, float X, float Y, float W, float H)> buttons = portal.LiveButtons.Where(b => b.Label == label).ToList();
        // A missing button is only reported, so the shot is still written, showing the page as it
        // stands.
        if (index >= buttons.Count)
        {
            Console.WriteLine("no button " + label);
            return;
        }
        (string _, float bx, float by, float bw, float bh) = buttons[index];
        // The button is clicked at its centre, so the press lands inside the button.
        Vector2 at = new(bx + bw * 0.5f, by + bh * 0.5f);
        portal.OnClick(at);
        portal.OnRelease(at);
    }

    /// <summary>
    /// What the still's Gamemaker reads from: a six-name list, the seven kinds, and whatever
    /// answer the still plants.
    /// </summary>
    private sealed class ShotLink : IGamemakerLink
    {
        public IReadOnlyList<GmPlayer> Players { get; } =
        [
            new() { Name = "KESTREL", Level = 31, X = 1204, Y = 71, Z = -880, Phase = "WORLD", PingMs = 22, Alive = true, You = true, Playing = true },
            new() { Name = "WREN_2", Level = 7, X = 212, Y = 66, Z = 508, Phase = "WORLD", PingMs = 48, Alive = true, Playing = true },
            new() { Name = "BRAMBLE", Level = 14, X = -340, Y = 80, Z = 91, Phase = "WORLD", PingMs = 61, Alive = true, VoiceMuted = true, Playing = true },
            new() { Name = "HOLLOWMERE", Level = 3, X = 215, Y = 67, Z = 510, Phase = "BOAT INTRO", PingMs = 95, Alive = true, Playing = true },
            new() { Name = "ASHFELL-9", Level = 22, X = 5120, Y = 90, Z = 733, Phase = "WORLD", PingMs = 130, Alive = false, Playing = true },
            new() { Name = "NEWCOMER", Level = 1, X = 0, Y = 0, Z = 0, Phase = "JOINING", PingMs = 200, Alive = true, Playing = false },
        ];
        /// <summary>
        /// A fixed version tells the portal the player list never changes during the shot.
        /// </summary>
        public int PlayersVersion => 1;
        public IReadOnlyList<GmKind> Kinds { get; } =
        [
            new() { Kind = "dungeon", Label = "DUNGEON", Button = "START INSTANCE", Online = false, Note = "NOT YET ONLINE - DUNGEONS COME AS GROUP INSTANCES (STEP 7 OF THE BUILD)",
                Entries = [new("sunken_vault", "Sunken Vault", "TIER 3")] },
            new() { Kind = "poi", Label = "POINT OF INTEREST", Button = "START INSTANCE", Online = true, Note = "MAKES THE NEAREST COPY OF THE PLACE WITHIN 70 M OF THE PLAYER FRESH - ITS FIGHT STARTS AT ONCE",
                Entries = [new("poi_redfang_camp", "Redfang Camp", "TIER 2"), new("poi_ironbark_camp", "Ironbark Camp", "TIER 1"), new("poi_hollowdeep_mine", "Hollowdeep Mine", "TIER 3")] },
            new() { Kind = "village", Label = "VILLAGE", Button = "START INSTANCE", Online = true, Note = "SENDS THE PLAYER TO THE NEAREST VILLAGE BUILT FROM THAT LAYOUT - THE REAL ONE THE SEED GIVES EVERY GAME, SEEN FROM THE SQUARE SOUTH OF ITS WELL",
                Entries = [new("village-layout-1", "Village Layout 1", "VILLAGE")] },
            new() { Kind = "boss", Label = "WORLD BOSS", Button = "START THE FIGHT", Online = true, Note = "BEGINS THE FIGHT FOR THE PLAYER IN A SCENE OF THEIR OWN - THE GUNSHIP, THE ISLAND, THE BOSS - AND PAYS THE WIN ONCE",
                Entries = [new("hollow_tempest", "Hollow Tempest", "WORLD BOSS")] },
            new() { Kind = "creature", Label = "CREATURE", Button = "SPAWN", Online = true, Note = "STANDS THE CREATURE A FEW BLOCKS IN FRONT OF THE PLAYER (A PERSON WHO DOES NOT FIGHT IS NOT ONLINE YET)",
                Entries = [new("wolf", "Wolf", "CREATURE"), new("boar", "Boar", "CREATURE"), new("skeleton", "Skeleton", "CREATURE"), new("yeti", "Yeti", "CREATURE"), new("bandit", "Bandit", "PERSON"), new("merchant", "Merchant", "PERSON")] },
            new() { Kind = "vehicle", Label = "VEHICLE", Button = "SPAWN IT", Online = false, Note = "NOT YET ONLINE - VEHICLES ARE NOT ONLINE YET",
                Entries = [new("car", "Car", "CAR"), new("balloon", "Balloon", "BALLOON")] },
            new() { Kind = "weather", Label = "WEATHER", Button = "SUMMON", Online = true, Note = "BEGINS THE WEATHER OVER THE PLAYER (THE SQUARE KILOMETRE THEY STAND IN) FOR EVERYONE THERE; CLEAR ENDS IT",
                Entries = [new("Storm", "Storm", ""), new("Tornado", "Tornado", ""), new("Clear", "Clear", "ENDS THE WEATHER")] },
        ];
        public double Now => 0;
        public void AskPlayers() { }
        public void AskOptions() { }
        /// <summary>
        /// Every send returns sequence 1, and ResultFor ignores the sequence, so the one planted
        /// answer serves any request.
        /// </summary>
        public ushort SendItem(string player, string itemId, int count) => 1;
        public ushort SendCoins(string player, int amount) => 1;
        public ushort SendLevels(string player, int levels) => 1;
        public ushort Start(string kind, string id, string player) => 1;
        public ushort Mute(string player, bool mute) => 1;
        public GmResult? Answer { get; set; }
        /// <summary>
        /// Answer stays null until the shot plants it, so the portal sees no reply until then.
        /// </summary>
        public GmResult? ResultFor(ushort seq) => Answer;
    }
}
