/*
 * Draws one named title-screen page into an image file from fixed sample data, with no window and
 * no input. Run builds the renderer, widgets, settings page and main menu, then seeds the load
 * list with fourteen made-up saves. PlateFor is checked first: four names become an online overlay
 * drawn over the plain menu. Any other name is tried as a load page, then an online-screen page
 * (OnlinePage), then a settings tab, then an update page (UpdatePage). A name that matches none of
 * these, and is not "main", prints every valid name and returns 1. Otherwise one frame is begun,
 * drawn and written, and Run returns 0.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Online;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// Renders the title screen and its pages to a png without opening a window.
/// </summary>
internal static class MenuShot
{
    /// <summary>
    /// The release number the shot's own game reports to the online screen.
    /// </summary>
    internal const int ShotRelease = 3;

    /// <summary>
    /// The release number the shot's server is taken to run.
    /// </summary>
    internal const int ShotServerRelease = 5;

    /// <summary>
    /// Returns a process exit code: 0 once the image has been written, 1 for an unknown page name,
    /// in which case nothing is drawn or written. The width and height are used for both the layout
    /// and the written image, so one call keeps them matched.
    /// </summary>
    public static int Run(string page, string path, int width = 1920, int height = 1080)
    {
        // The settings page and the menu share these widgets, so everything lands in the one
        // UiRenderer that is written out at the end.
        UiRenderer ui = new UiRenderer();
        Widgets widgets = new Widgets(ui);
        SettingsPage settings = new SettingsPage(widgets);

        // The online screen built here is reached later as menu.Online, which OnlinePage sets up
        // for the online pages.
        MainMenu menu = new MainMenu(widgets, settings, OnlineUiSelfTest.QuietScreen(widgets));
        // Saves are seeded for every page, not only the load pages, so the menu's state does not
        // depend on which page is asked for.
        List<(string File, SaveData Data)> seeded = Saves(14);
        menu.ShowSaves(seeded);
        // When this is an overlay mode, the whole page switch below is skipped, and the menu is
        // drawn in its default state under the plate.
        OnlineOverlayMode plate = PlateFor(page);
        // Lowercased so that "LOAD" or "Load-Older" reach the same cases.
        string key = page.ToLowerInvariant();

        if (plate == OnlineOverlayMode.None)
        {
            switch (key)
            {
                case "load":
                case "load-older":
                    menu.BrowseSaves();
                    // Only "load" and "load-older" reach here, so this test just separates the
                    // two. SavePage is set after BrowseSaves has run.
                    if (page.EndsWith("older", StringComparison.OrdinalIgnoreCase))
                    {
                        menu.SavePage = 1;
                    }
                    break;
                default:
                {
                    // The screens drawn over the title menu. A page that is none of these is
                    // reported with a message that names every one of them.
                    if (!OnlinePage(menu.Online, page))
                    {
                        // This runs only after OnlinePage returned false. OnlinePage still sets
                        // the online screen's release and protocol numbers on every call,
                        // including calls for names it does not know.
                        SettingsTab? tab = SettingsShot.TabCalled(page);
                        if (tab is not null)
                        {
                            settings.Open(tab.Value);
                        }
                        else
                        {
                            // A null result means the name is not an update page either, so only
                            // "main" is left as a valid name.
                            GameUpdate? update = UpdatePage(page);
                            if (update is not null)
                            {
                                menu.Updater = update;
                            }
                            else if (page.ToLowerInvariant() != "main")
                            {
                                // The online names come from OnlinePages, so a new case added to
                                // OnlinePage is named here only if it is also added to that array.
                                // The other names are written out by hand.
                                Console.WriteLine($"no title screen page called {page} - main, load, " +
                                    $"load-older, graphics, sound, update, update-same, update-download, " +
                                    $"update-unpacking, update-failed, updated, update-test, update-test-download, " +
                                    $"updated-test, {string.Join(", ", OnlinePages)}, online-connecting, " +
                                    $"online-joining, online-lost or online-lost-world");
                                // Returning before ui.Begin means an unknown name never leaves a
                                // partly drawn or stale image at the path.
                                return 1;
                            }
                        }
                    }
                    break;
                }
            }
        }

        // Begin is called first, then BeginFrame, then the menu. The overlay is drawn after the
        // menu so it lies on top of it.
        ui.Begin(width, height);
        widgets.BeginFrame(new Vector2(-1f, -1f));
        menu.Draw(width, height, "Upper Dunwood", 16, 384);
        if (plate != OnlineOverlayMode.None)
        {
            // The message depends on the mode: FailedInGame gets the text about the server no
            // longer answering, and every other mode gets the unreachable text. The second line is
            // filled only for Joining. The two actions do nothing because a still image has no
            // buttons to press.
            OnlineOverlay.Draw(widgets, width, height, plate,
                "play.gamehost.example", "Wren_2",
                plate == OnlineOverlayMode.FailedInGame ? "THE SERVER STOPPED ANSWERING"
                    : "CANNOT REACH THE SERVER",
                plate == OnlineOverlayMode.Joining ? "THE GROUND IS BEING MADE" : "",
                () => { }, () => { });
        }
        // Writes whatever the renderer has gathered since Begin, at the same size the frame was
        // laid out for.
        UiShot.Write(ui, width, height, path);
        Console.WriteLine($"wrote {path}");
        return 0;
    }

    /// <summary>
    /// Maps the four overlay names to their modes. Every other name, including similar ones such as
    /// "online-connecting-reach", gives None, because cases match the whole lowercased string.
    /// </summary>
    private static OnlineOverlayMode PlateFor(string page)
    {
        switch (page.ToLowerInvariant())
        {
            case "online-connecting": return OnlineOverlayMode.Connecting;
            case "online-joining": return OnlineOverlayMode.Joining;
            case "online-lost": return OnlineOverlayMode.FailedAtTitle;
            case "online-lost-world": return OnlineOverlayMode.FailedInGame;
        }
        return OnlineOverlayMode.None;
    }

    /// <summary>
    /// Sets the online screen up as the named page shows it, with sample servers, names and
    /// failures. Returns false when the page is not one of the online screen's pages.
    /// </summary>
    internal static bool OnlinePage(OnlineScreen online, string page)
    {
        // The sample protocol number used for the screen, the sample statuses and the failure
        // facts. The "online-failed-wire" case reads wire + 1, giving 43, to show a server one
        // protocol step ahead of this game.
        int wire = 42;
        // These two assignments run before the switch, so they also happen when the name is not an
        // online page and false is returned.
        online.MyRelease = MenuShot.ShotRelease;
        online.MyProtocol = wire;
        // The three entries are listed in a fixed order, and the server-list cases pass them in
        // that order.
        ServerEntry official = ServerDirectory.Official;
        ServerEntry weekend = new ServerEntry("weekend", "WEEKEND WORLD", "A SMALL SERVER FOR FRIENDS: " +
            "A FRESH WORLD EVERY SEASON, RUN BY A FRIEND OF THE MAKER.", "EUROPE", "weekend.example.org", 24642, 1);
        ServerEntry proving = new ServerEntry("proving", "THE PROVING GROUND", "WHERE NEW THINGS ARE TRIED FIRST. " +
            "THE WORLD MAY BE REBUILT AT ANY TIME, SO NOTHING HERE LASTS.", "UNITED STATES - WEST",
            "proving.example.org", 24642, 2);
        // Both statuses carry the same wire number as the screen. The proving server's status is
        // marked UpdateRequired, so the server list shows one entry that needs an update.
        ServerStatus officialStatus = new ServerStatus(ServerState.Online, 3, 20, 3, wire, true);
        ServerStatus provingStatus = new ServerStatus(ServerState.UpdateRequired, 7, 20, 5, wire, true);
        // The end of the ban the banned page shows.
        DateTimeOffset restart = new DateTimeOffset(2026, 10, 14, 18, 30, 0, TimeSpan.Zero);
        // Each case hands ForShot the step plus only the fields that page needs. Server-list pages
        // pass the entries with their statuses, and connecting and failed pages pass null for the
        // list.
        switch (page.ToLowerInvariant())
        {
            case "online-servers":
                online.ForShot(OnlineStep.Servers, new[] { (official, officialStatus),
                    (weekend, ServerStatus.Offline), (proving, provingStatus) });
                return true;
            case "online-servers-one":
                online.ForShot(OnlineStep.Servers, new[] { (official, officialStatus) });
                return true;
            case "online-servers-update":
                // Set before ForShot so the offer is already in place when the step is set up.
                online.UpdateOffered = true;
                online.ForShot(OnlineStep.Servers, new[] { (official, officialStatus),
                    (weekend, ServerStatus.Offline), (proving, provingStatus) },
                    selected: 2);
                return true;
            case "online-servers-checking":
                // Every entry is in the Checking state, to show the list while answers are still
                // awaited.
                online.ForShot(OnlineStep.Servers, new[] { (official, ServerStatus.Checking),
                    (weekend, ServerStatus.Checking) });
                return true;
            case "online-confirm":
                online.ForShot(OnlineStep.Confirm, new[] { (official, officialStatus) });
                return true;
            case "online-confirm-holding":
                // The hold value 0.6 is passed straight to ForShot as a fraction.
                online.ForShot(OnlineStep.Confirm, new[] { (official, officialStatus) }, hold: 0.6f);
                return true;
            case "online-name":
                online.ForShot(OnlineStep.Name, new[] { (official, officialStatus) });
                return true;
            case "online-name-typing":
                online.ForShot(OnlineStep.Name, new[] { (official, officialStatus) }, name: "Wre");
                return true;
            case "online-name-free":
                online.ForShot(OnlineStep.Name, new[] { (official, officialStatus) },
                    name: "Wren_2", nameState: NameStatus.Free);
                return true;
            case "online-name-taken":
                online.ForShot(OnlineStep.Name, new[] { (official, officialStatus) },
                    name: "Wren", nameState: NameStatus.Taken,
                    nameReason: "THAT NAME IS TAKEN");
                return true;
            case "online-name-notallowed":
                online.ForShot(OnlineStep.Name, new[] { (official, officialStatus) },
                    name: "Gamemaker", nameState: NameStatus.NotAllowed,
                    nameReason: "THAT NAME IS NOT ALLOWED");
                return true;
            case "online-name-invalid":
                // No nameState is given, so the page shows whatever state ForShot uses by default
                // for a name that contains a space.
                online.ForShot(OnlineStep.Name, new[] { (official, officialStatus) },
                    name: "a b");
                return true;
            case "online-name-unchecked":
                online.ForShot(OnlineStep.Name, new[] { (official, officialStatus) },
                    name: "Wren_2", nameState: NameStatus.NotAsked);
                return true;
            case "online-name-limit":
                online.ForShot(OnlineStep.Name, new[] { (official, officialStatus) },
                    name: "Wren_2", nameState: NameStatus.Free,
                    note: OnlineAccounts.Voice("This address has made all the new characters it may for today - try again tomorrow."));
                return true;
            case "online-name-working":
                online.ForShot(OnlineStep.Name, new[] { (official, officialStatus) },
                    name: "Wren_2", nameState: NameStatus.Free, working: true);
                return true;
            case "online-carry":
                online.ForShot(OnlineStep.Carry, new[] { (official, officialStatus) }, legacyName: "Wren_2");
                return true;
            case "online-carry-wrong":
                online.ForShot(OnlineStep.Carry, new[] { (official, officialStatus) },
                    note: "THAT IS NOT THE PASSWORD FOR WREN_2", legacyName: "Wren_2");
                return true;
            case "online-connecting-reach":
                // Connecting pages have no server list, so the status and sign-in name are passed
                // directly.
                online.ForShot(OnlineStep.Connecting, null,
                    stage: OnlineStage.Reach, note: "",
                    status: ServerStatus.Checking, identityName: "Wren_2");
                return true;
            case "online-connecting-version":
                online.ForShot(OnlineStep.Connecting, null,
                    stage: OnlineStage.Version,
                    status: officialStatus, identityName: "Wren_2");
                return true;
            case "online-connecting-signin":
                online.ForShot(OnlineStep.Connecting, null,
                    stage: OnlineStage.SignIn,
                    status: officialStatus, identityName: "Wren_2");
                return true;
            case "online-connecting-character":
                online.ForShot(OnlineStep.Connecting, null,
                    stage: OnlineStage.Character, note: "THE GROUND IS BEING MADE",
                    status: officialStatus, identityName: "Wren_2");
                return true;
            case "online-connecting-migrating":
                // The only page that passes migrating: true. Its status is Checking rather than
                // the online status.
                online.ForShot(OnlineStep.Connecting, null,
                    stage: OnlineStage.Upgrade, note: "",
                    migrating: true,
                    status: ServerStatus.Checking, identityName: "Wren_2");
                return true;
            case "online-failed-unreachable":
                online.ForShot(OnlineStep.Failed, null,
                    failure: OnlineFailure.Unreachable,
                    facts: Plate());
                return true;
            case "online-failed-update":
                // Set before ForShot, just as on "online-servers-update", so the failure page can
                // offer an update.
                online.UpdateOffered = true;
                online.ForShot(OnlineStep.Failed, null,
                    failure: OnlineFailure.ClientOutdated,
                    facts: Plate());
                return true;
            case "online-failed-update-site":
                online.ForShot(OnlineStep.Failed, null,
                    failure: OnlineFailure.UpdateAtSite,
                    facts: Plate());
                return true;
            case "online-failed-updating":
                online.ForShot(OnlineStep.Failed, null,
                    failure: OnlineFailure.ServerOutdated,
                    facts: Plate() with { ServerRelease = 2, MyRelease = 3 });
                return true;
            case "online-failed-wire":
                online.ForShot(OnlineStep.Failed, null,
                    failure: OnlineFailure.ProtocolTooOld,
                    facts: Plate() with { ServerRelease = 0, MyRelease = 0, ServerProtocol = wire + 1 });
                return true;
            case "online-failed-devbuild":
                online.ForShot(OnlineStep.Failed, null,
                    failure: OnlineFailure.VersionMismatch,
                    facts: Plate() with { MyRelease = 0 });
                return true;
            case "online-failed-banned":
                online.ForShot(OnlineStep.Failed, null, failure: OnlineFailure.Banned,
                    facts: Plate() with { Reason = "SPAMMING THE WORLD CHAT", Until = restart });
                return true;
            case "online-failed-unknown":
                online.ForShot(OnlineStep.Failed, null,
                    failure: OnlineFailure.UnknownCharacter,
                    facts: Plate());
                return true;
            case "online-failed-full":
                online.ForShot(OnlineStep.Failed, null,
                    failure: OnlineFailure.Full,
                    facts: Plate());
                return true;
            case "online-failed-restarting":
                online.ForShot(OnlineStep.Failed, null,
                    failure: OnlineFailure.Restarting,
                    facts: Plate());
                return true;
            case "online-failed-elsewhere":
                online.ForShot(OnlineStep.Failed, null,
                    failure: OnlineFailure.SignedInElsewhere,
                    facts: Plate());
                return true;
            case "online-failed-kicked":
                online.ForShot(OnlineStep.Failed, null,
                    failure: OnlineFailure.Kicked,
                    facts: Plate());
                return true;
            case "online-failed-busy":
                online.ForShot(OnlineStep.Failed, null,
                    failure: OnlineFailure.ShuttingDown,
                    facts: Plate());
                return true;
            case "online-failed-unreadable":
                online.ForShot(OnlineStep.Failed, null,
                    failure: OnlineFailure.LocalIdentityUnreadable,
                    facts: Plate() with { Detail = "CONTENT/SAVES/ONLINE/IDENTITY.JSON: IT IS NOT READABLE" });
                return true;
            case "online-failed-cannotsave":
                online.ForShot(OnlineStep.Failed, null,
                    failure: OnlineFailure.LocalIdentityUnsaveable,
                    facts: Plate() with { Detail = "ACCESS TO THE PATH IS DENIED" });
                return true;
            case "online-failed-notsaved":
                online.ForShot(OnlineStep.Failed, null,
                    failure: OnlineFailure.LocalIdentityDiskFull,
                    facts: Plate() with { Detail = "THERE IS NOT ENOUGH SPACE ON THE DISK" });
                return true;
            case "online-failed-oldserver":
                online.ForShot(OnlineStep.Failed, null,
                    failure: OnlineFailure.IdentityTooOld,
                    facts: Plate());
                return true;
            case "online-failed-changed":
                online.ForShot(OnlineStep.Failed, null,
                    failure: OnlineFailure.IdentityChanged,
                    facts: Plate());
                return true;
            case "online-failed-generic":
                online.ForShot(OnlineStep.Failed, null, failure: OnlineFailure.Other,
                    facts: Plate() with { Said = "THE SERVER STOPPED ANSWERING" });
                return true;
            default:
                return false;
        }

        // The facts a failure page shows, for a server running this page's wire number.
        PlateFacts Plate(string server = "BELNOZO OFFICIAL ALPHA") =>
            new PlateFacts(server, "Wren_2", 5, wire, 3, wire, 20);
    }

    /// <summary>
    /// Every page the online screen can be set to, named in the message for an unknown page.
    /// </summary>
    internal static readonly string[] OnlinePages =
    {
        "online-servers", "online-servers-one", "online-servers-update",
        "online-servers-checking",
        "online-confirm", "online-confirm-holding",
        "online-name", "online-name-typing", "online-name-free", "online-name-taken",
        "online-name-notallowed", "online-name-invalid", "online-name-unchecked",
        "online-name-limit", "online-name-working",
        "online-carry", "online-carry-wrong",
        "online-connecting-reach", "online-connecting-version",
        "online-connecting-signin", "online-connecting-character", "online-connecting-migrating",
        "online-failed-unreachable", "online-failed-update", "online-failed-update-site",
        "online-failed-updating", "online-failed-wire", "online-failed-devbuild",
        "online-failed-banned", "online-failed-unknown", "online-failed-full",
        "online-failed-restarting", "online-failed-elsewhere", "online-failed-kicked",
        "online-failed-busy", "online-failed-unreadable", "online-failed-cannotsave",
        "online-failed-notsaved", "online-failed-oldserver", "online-failed-changed",
        "online-failed-generic"
    };

    /// <summary>
    /// Builds an update state for the update pages and returns null for any other name. That null
    /// tells Run to treat the name as unknown unless it is "main".
    /// </summary>
    private static GameUpdate? UpdatePage(string page)
    {
        // The offered manifest has release 4 and version "0.25", while the default installed
        // release below is 3 with "0.23", so the plain "update" page offers a newer game.
        UpdateManifest available = new UpdateManifest(4, "0.25", 1420, "ab12cd34ef56",
            "https://gamehost.example/update/Belnozo-win64.zip", 105212866L, new string('a', 64),
            "2026-10-04");
        GameUpdate update = new GameUpdate(new ReleaseInfo(3, "0.23", 1300, "01ab23cd45ef", "2026-10-01"));
        switch (page.ToLowerInvariant())
        {
            case "update":
                update.ForShot(UpdatePhase.Offered, available, 0L, "");
                return update;
            case "update-same":
                // Same version text as the manifest, "0.25", but still release 3, so this shows
                // the offer when only the release numbers differ.
                update = new GameUpdate(new ReleaseInfo(3, "0.25", 1300, "01ab23cd45ef", "2026-10-01"));
                update.ForShot(UpdatePhase.Offered, available, 0L, "");
                return update;
            case "update-download":
                // Shows 42,100,000 of the manifest's 105,212,866, about 40 percent of the way
                // through.
                update.ForShot(UpdatePhase.Downloading, available, 42_100_000L, "");
                return update;
            case "update-unpacking":
                // Passes the full manifest Size, so the download reads as finished while
                // unpacking.
                update.ForShot(UpdatePhase.Unpacking, available, available.Size, "");
                return update;
            case "update-failed":
                update.ForShot(UpdatePhase.Failed, available, 0L,
                    "THE GAME FOLDER IS READ-ONLY - MOVE BELNOZO TO A FOLDER YOU CAN WRITE TO " +
                    "(YOUR DOCUMENTS OR DESKTOP) AND TRY AGAIN.");
                return update;
            case "updated":
                // The installed release now matches the manifest exactly, and no manifest is
                // passed, because nothing is left to offer.
                update = new GameUpdate(new ReleaseInfo(4, "0.25", 1420, "ab12cd34ef56", "2026-10-04"));
                update.ForShot(UpdatePhase.Updated, (UpdateManifest?)null, 0L, "");
                return update;
            case "update-test":
            case "update-test-download":
            case "updated-test":
                // The three test pages share one channel. The installed test release 439,820 is
                // below the manifest's 440,000, so the test build is offered.
                TestChannel channel = new TestChannel(
                    new ReleaseInfo(439_820, "TEST 3220 OCT 31 0905", 3220, "c7f7cbd9", "2026-10-31"),
                    "https://gamehost.example/update/t-0123456789abcdef0123456789abcdef/test.json");
                UpdateManifest test = new UpdateManifest(440_000, "TEST 3223 NOV 1 1105", 3223, "3ab3de40",
                    "https://gamehost.example/update/t-0123456789abcdef0123456789abcdef/" +
                    "Belnozo-test-copy.zip", 172_400_000L, new string('a', 64), "2026-11-01");
                // Built from the channel's own identity, so the installed release is the channel's
                // 439,820.
                update = new GameUpdate(channel.Identity, channel);
                switch (page.ToLowerInvariant())
                {
                    case "update-test":
                        update.ForShot(UpdatePhase.Offered, test, 0L, "");
                        break;
                    case "update-test-download":
                        // Shows 61,300,000 of 172,400,000, about 36 percent.
                        update.ForShot(UpdatePhase.Downloading, test, 61_300_000L, "");
                        break;
                    // Only "updated-test" can reach this default, because the outer case lets in
                    // just the three test names. The installed release is rebuilt as 440,000 to
                    // match the manifest.
                    default:
                        update = new GameUpdate(new ReleaseInfo(440_000, "TEST 3223 NOV 1 1105", 3223,
                            "3ab3de40", "2026-11-01"), channel);
                        update.ForShot(UpdatePhase.Updated, (UpdateManifest?)null, 0L, "");
                        break;
                }
                return update;
            default:
                return null;
        }
    }

    /// <summary>
    /// A run of remembered worlds for the load page, so it comes up filling its pane
    /// rather than one card with the rest of the screen empty.
    /// </summary>
    internal static List<(string File, SaveData Data)> Saves(int count)
    {
        // An empty list comes back when count is zero or less, since the loop never runs.
        List<(string, SaveData)> saves = new List<(string, SaveData)>();
        DateTime start = new DateTime(2026, 9, 26, 18, 40, 0);
        // Index 0 gets the highest number and the latest time, so the list runs from newest to
        // oldest. With count 14, i = 0 gives "Save 14" in save_14.json and i = 13 gives "Save 1"
        // in save_1.json.
        for (int i = 0; i < count; i++)
        {
            // SavedAt goes back 5 hours for each step, so with count 14 the last save is 65 hours
            // before the start time. Each seed differs from the one before by 7919.
            SaveData data = new SaveData
            {
                Name = $"Save {count - i}",
                Seed = 1721463370 + i * 7919,
                SavedAt = start.AddHours(-5 * i)
            };
            // The level cycles downward and repeats: i = 0 gives 12, i = 8 gives 4, and i = 9
            // returns to 12, so levels always stay between 4 and 12.
            data.Player.Level = 12 - (i % 9);
            saves.Add(($"save_{count - i}.json", data));
        }
        return saves;
    }
}
