/*
 * Runs the online mayor's self-checks in groups. Each group sums the fail counts that `Check`
 * returns for its named cases. `MirrorChecks` and `LiveChecks` hand most of their cases to the
 * `OnlineVillageSwaps` self-tests. `PodiumChecks` draws the town board's podium card on a bare
 * renderer through `Card`, reads the drawn text runs back through `Texts`, and some cases also
 * scan the game's own sources found by `SourceRoot`. Cases that open a `TownNeedDatabase` give it
 * a fresh temp directory and delete it in `finally`. `Desk` seats the player through a server Desk
 * word stamped at `ServerClock` and returns a bench over the host's view after one frame.
 */
namespace Belnozo.Core;

using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

// The online mayor's checks: the server's village words on the mirror, the podium
// card, the overflow shown only on the podium, and the map card's mayor name.
public static partial class OnlineMayorSelfTest
{
  /// <summary>
  /// The one server time `Desk` uses, both as the Desk word's clock and as the stamp on the seat it
  /// carries, so the two agree.
  /// </summary>
  const long ServerClock = 1_900_000_000L;

  /// <summary>
  /// Gathers the world features inside a window reaching 220 each way from (x, z). With x = 1000
  /// and z = 500 that is 780..1220 by 280..720. It then keeps only the structures whose `Village`
  /// is exactly (x, z).
  /// </summary>
  static List<StructureFeature> Standing(TerrainGenerator generator, int x, int z)
  {
    List<WorldFeature> found = new();
    generator.Features.Collect(new RectI(x - 220, z - 220, x + 220, z + 220), found);
    // A structure with no village, or one belonging to a different village inside the same window,
    // is dropped by this filter.
    return found.OfType<StructureFeature>()
      .Where(s => s.Village is { } v && v.Item1 == x && v.Item2 == z)
      .ToList();
  }

  // Straight-line checks - the per-version pieces and their free proofs.
  static int MirrorChecks()
  {
    // Each `Check` adds its count to this running total, so the caller gets one figure for the
    // whole group.
    int fails = 0;
    fails += Check("THE JOIN'S BOOK IS ON THE MIRROR BEFORE ANY GROUND IS PLANNED (decisions R34): the prices, the tier table and the edit book that come before the Character wait in the told book - the prices are the game's at once - the Character's empty restore leaves a mirror as it was, and putting the book on the mirror (one adopt a town, as Arrival.Shaping does) tells the village-changed door once, so the ground planned AFTER it stands the village as its mayors left it - the church gone, the tier bought - where an unedited world's stands whole",
      OnlineVillageSwaps.SelfTest);
    fails += Check("THE INTRO'S WORLD IS REPLANNED (decisions R34, the keeper's online trap): a world planned BEFORE the book was in hand - the boat intro's real world - has the book put on its mirror and the village swapped in place: the church comes down (the swap names its footprint gone), the ground there is made again, and a block of the player's inside it is forgotten; a village the book does not name is untouched",
      OnlineVillageSwaps.IntroSelfTest);
    fails += Check("A TIER IS ADOPTED ON THE SPOT AND A SEAT'S REVISION SILENTLY: a tier the server's table says was bought goes onto the mirror in one frame - no plan is made off the frame for it, since the planner reads the tier the keeper holds - and tells the village-changed door once; a revision that moved because a SEAT changed hands raises nothing at all (the village's people are not stood up again for a seat), never goes down, and creates the town's record when it had none",
      OnlineVillageSwaps.TierSelfTest);
    fails += Check("A DAMAGED, OUT-OF-ORDER OR RESET WORD NEVER ENDS ANYTHING: a diff of the book or the tiers before any Replace is applied as the diff it is; a record that is not a village edit never displaces the town's good one; the Gamemaker's reset (a removal) and an empty book put the village back as drawn and the mirror's edit away; and a reply that comes when there is no host is let go and counted",
      OnlineVillageSwaps.WordsSelfTest);
    fails += Check("A WORD OLDER THAN THE LAST OF ITS KIND NEVER TAKES THE TOWN BACK (decisions R32; the fixer's F2): an edit, a tier or a book entry whose revision is below the last word of its own kind for the town is not taken - in a later frame, in the same frame (the session's edit book) or folded past the queue's bound - so the mirror never wears an older village under a newer revision; a word of ANOTHER kind is not judged by it (a seat's Book word moves the revision alone); and a Replace starts its table afresh",
      OnlineVillageSwaps.OldWordsSelfTest);
    fails += Check("A SEAT TAKEN OR LOST IS NEWS, ONCE, FROM THE SERVER'S DESK WORD: the first Desk word of a session is the baseline and makes none; a seat that appears is gained and one that goes is lost, in the order of the towns; the notices say YOU ARE MAYOR OF X and X IS NO LONGER YOURS; and the same line the server told as a notice of its own is not told again within its echo",
      ClientSeats);
    fails += Check("THE MAYOR'S ASSISTANT FOLLOWS THE PUBLIC BOOK: where the server's town book says a PLAYER holds the seat the village stands the mayor's assistant in the mayor's place - never the mayor - and where the seat was vacated in a town a player has held (the book's Assistant) the assistant STAYS (R38 amended); where no player ever held it, the mayor; the story's town never; and the question is safe to ask from the thread that builds a village while the book is being rewritten",
      OnlineMayorSelfTest.AssistantSelfTest);
    return fails;
  }

  /// <summary>
  /// The live counterpart of `MirrorChecks`: these cases drive frames through off-frame planning
  /// and on-frame swapping, and each one is delegated to an `OnlineVillageSwaps` self-test.
  /// </summary>
  static int LiveChecks()
  {
    int fails = 0;
    fails += Check("A CHANGE ANOTHER MAYOR MADE IS PLANNED OFF THE FRAME AND SWAPPED ON IT: the edit word is taken into the told book and nothing is put on the mirror that frame - the plan is made on a worker (OnlineVillageSwaps) - and when it is ready the mirror adopts the town ONCE and the engine's entry point takes the prepared plan and swaps the village: the church's footprint gone, the player's block in it forgotten, the church not standing",
      OnlineVillageSwaps.LiveSelfTest);
    fails += Check("A CHANGE TOLD DURING A SCENE OR A DUNGEON WAITS FOR IT (decisions R34): the host's answers and the seat news go on, but the towns the server's words changed are not put on the mirror and no plan is made while the world is aside - they wait in the told book, and the first frame the world is the player's again the village is changed",
      OnlineVillageSwaps.AsideSelfTest);
    fails += Check("A DONE ANSWER THAT COMES AFTER ITS EDIT IS RAISED AT ONCE: the server's words may come in either order - when the edit of a commit (or the tier table's word of a tier) is on the mirror before the Result is, the answer is not held for anything, and a Result that names a revision the mirror holds is raised in the frame it comes",
      OnlineVillageSwaps.ResultOrderSelfTest);
    fails += Check("A NEWER EDIT SUPERSEDES AN OLDER ONE STILL BEING PLANNED: a second word for the town while the first is in flight is not planned beside it (two workers on one village would race) - the first plan is let go, the second is made, and the village is swapped ONCE from the village as it stood to the village the second says, the first never put on the mirror",
      OnlineVillageSwaps.SupersedeSelfTest);
    fails += Check("A PLAN THE TOWN NO LONGER WANTS LEAVES NO EDIT IN THE WORLD (the fixer's F5): while a village's plan is being made off the frame - its worker installs the edit in the world's table - the town is held; when the server took the edit back meanwhile (the Gamemaker's reset) the finished plan is let go and the world's table put back, so the mirror, the world's table and the desk's view all stand the village as drawn at the new revision, nothing swapped; and a tier told while a plan is in flight lets that plan go too (it was made with the old tier) and the village is planned on the frame with both",
      OnlineVillageSwaps.BorderWithdrawSelfTest);
    fails += Check("A PLAN THAT IS NO LONGER OF THE VILLAGE AS IT STANDS IS NOT SWAPPED (the engine's staleness test): a swap planned against a village that has been swapped since says it is not current and the planner refuses it - the newer village is not undone - and a plan prepared off the frame that has gone stale is let go and counted, never handed to the engine",
      OnlineVillageSwaps.StalenessSelfTest);
    return fails;
  }

  // The podium card, drawn bare on the town board and read back.
  static List<PhysicsSelfTest.Written> Card(PodiumIs info)
  {
    // A new renderer and widget set on every call, so nothing drawn or hovered on one card carries
    // over into the next.
    UiRenderer ui = new();
    Widgets widgets = new(ui);
    // The town board, built only to open its podium card.
    TownBoardScreen desk = new(widgets);
    // The card must be opened before the frame is drawn, or `Draw` would show the board rather
    // than the podium card.
    desk.OpenPodium(info);
    // The frame size here matches the size passed to `Draw`, so the layout being read back is the
    // one the card actually lays out at 1920 by 1080.
    ui.Begin(1920, 1080);
    // Begins the widget frame with (-1, -1), a point above and to the left of the whole surface.
    widgets.BeginFrame(new Vector2(-1f, -1f));
    desk.Draw(1920, 1080);
    // Each run read back carries its text, vertical position, scale and colour, and the checks
    // below test all four.
    return PhysicsSelfTest.ReadBack(ui);
  }

  /// <summary>
  /// Keeps the runs in read-back order. Checks that care about screen order sort the runs by Y
  /// themselves.
  /// </summary>
  static string[] Texts(List<PhysicsSelfTest.Written> runs)
  {
    return runs.Select(r => r.Text).ToArray();
  }

  static int PodiumChecks()
  {
    int fails = 0;
    fails += Check("THE PODIUM CARD, AN INCUMBENT (decisions R47): the mayor and since when, the countdown to the next election, the top five - a name and +N POINTS in the order of the board, the asker's own row in the accent - the asker's rank and overflow, the last election; and no percent column anywhere (the only % on the card is the board's own heading)",
      () =>
      {
        // Starts from the shot's incumbent case. Setting `NextElection` pins both the countdown
        // and the election date that the expected texts name.
        PodiumIs info = PodiumShot.Info("incumbent");
        info.NextElection = 1792369800L;
        List<PhysicsSelfTest.Written> runs = Card(info);
        string[] texts = Texts(runs);
        bool seat = texts.Contains("FAR MORWOOD - THE PODIUM")
          && texts.Contains("MIRA")
          && texts.Contains("IN OFFICE SINCE 2026-10-05 - 10 DAYS")
          && texts.Contains("NEXT ELECTION")
          && texts.Contains("3D 12H")
          && texts.Contains("MONDAY 2026-10-19 - 00:00 UTC");
        // The board's rows are the runs that start with '+' and end in " POINTS". Sorting them by
        // Y tests the order on screen, not the order they were drawn in.
        List<PhysicsSelfTest.Written> rows = runs.Where(r => r.Text.EndsWith(" POINTS", StringComparison.Ordinal) && r.Text.StartsWith('+'))
          .OrderBy(r => r.Y).ToList();
        bool order = rows.Select(r => r.Text)
          .SequenceEqual(new[] { "+455 POINTS", "+301 POINTS", "+212 POINTS", "+97 POINTS", "+30 POINTS" });
        // MIRA is also drawn as the seated mayor. Only the run at scale 2 is taken as her board
        // row, so she appears exactly once in the names.
        List<string> names = runs.Where(r => r.Text is "ODO" or "WREN" or "HALE" or "TAMSIN"
            || (r.Text == "MIRA" && r.Scale == 2))  // the asker's own row, by name
          .OrderBy(r => r.Y).Select(r => r.Text).ToList();
        bool order2 = names.SequenceEqual(new[] { "ODO", "WREN", "MIRA", "HALE", "TAMSIN" });
        // The asker is third on the board, so only row index 2 may wear the accent. Rows 0 and 3
        // are sampled to make sure the accent is not on every row.
        bool yours = rows.Count == 5
          && rows[2].Colour == Widgets.Accent
          && rows[0].Colour != Widgets.Accent && rows[3].Colour != Widgets.Accent;
        // The asker has a rank, so the "YOU ARE AT" line meant for players short of the board must
        // be absent.
        bool asker = texts.Contains("YOU ARE 3RD ON THE BOARD WITH +212 POINTS")
          && texts.Contains("THE LAST ELECTION SEATED MIRA")
          && texts.Contains("BACK")
          && !texts.Any(t => t.StartsWith("YOU ARE AT", StringComparison.Ordinal));
        // Every text containing a percent sign is collected, and the list must be exactly the
        // board's heading. A percent column anywhere would add to it.
        bool pastHundred = texts.Where(t => t.Contains('%')).SequenceEqual(new[] { "POINTS PAST 100%" });
        // The flags are joined with `&`, so all of them are evaluated. `Say` runs only when one
        // fails, printing each flag, the rows and the names it saw, and every text on the card.
        return seat & order & order2 & yours & asker & pastHundred
          || Say($"    seat {seat}, rows {order} [{string.Join(", ", rows.Select(p => p.Text))}], order {order2} [{string.Join(", ", names)}], yours {yours}, asker {asker}, no percent {pastHundred}\n    {string.Join(" | ", texts)}");
      });
    fails += Check("THE PODIUM CARD, THE ASKER SHORT OF THE BOARD: a player at or below 100% is not on it and is told YOU ARE AT 74% - PASS 100% TO ENTER THE BOARD (and no rank line); with nobody past 100% the board says so and the mayor is nobody's - the town's own stands; and a player who leads the board is told so in the green",
      () =>
      {
        // The "below" case still shows a board of three rows; only the asker is off it, so no rank
        // line may appear.
        string[] below = Texts(Card(PodiumShot.Info("below")));
        bool pass = below.Contains("YOU ARE AT 74% - PASS 100% TO ENTER THE BOARD")
          && !below.Any(t => t.StartsWith("YOU ARE 1ST", StringComparison.Ordinal) || t.Contains("ON THE BOARD WITH"))
          && below.Count(t => t.EndsWith(" POINTS", StringComparison.Ordinal)) == 3;
        // With nobody past 100%, no run may start with '+', which means no points row of any kind.
        string[] empty = Texts(Card(PodiumShot.Info("empty")));
        bool nobody = empty.Contains("NOBODY YET")
          && empty.Contains("THE TOWN'S OWN MAYOR STANDS")
          && empty.Contains("NOBODY IS PAST 100% HERE YET - HAND IN WORK AT THE TOWN BOARD")
          && empty.Contains("YOU ARE AT 13% - PASS 100% TO ENTER THE BOARD")
          && empty.Contains("THE LAST ELECTION FOUND NOBODY ON THE BOARD - NOTHING CHANGED")
          && !empty.Any(t => t.StartsWith('+'));
        // The asker at the head of the board is told so in the green.
        List<PhysicsSelfTest.Written> leads = Card(PodiumShot.Info("climbing"));
        // Looks up the first run with the exact leading line and compares its colour with
        // `GoodText`.
        bool ahead = leads.FirstOrDefault(r => r.Text == "YOU ARE 1ST ON THE BOARD WITH +480 POINTS").Colour
          == Widgets.GoodText;
        return pass & nobody & ahead || Say($"    short {pass}, nobody {nobody}, leads {ahead}\n    {string.Join(" | ", below)}");
      });
    fails += Check("THE PODIUM CARD, THE TOWN THAT KEEPS ITS OWN MAYOR: THIS TOWN KEEPS ITS OWN MAYOR and why - no mayor, no countdown, no board, no election block, no points - and BACK; and a word for no town at all is THERE IS NO TOWN HERE",
      () =>
      {
        // A town that keeps its own mayor shows the reason and BACK, but none of the election
        // furniture.
        string[] reserved = Texts(Card(PodiumShot.Info("reserved")));
        bool line = reserved.Contains("THIS TOWN KEEPS ITS OWN MAYOR")
          && reserved.Contains("NO ELECTION IS HELD HERE")
          && reserved.Contains("BACK");
        // Any one of these texts would mean a piece of the mayor, countdown, board or election
        // block leaked onto the reserved card.
        bool noBlock = !reserved.Any(t => t == "MAYOR" || t == "NEXT ELECTION" || t == "THE LEADERBOARD"
          || t == "POINTS PAST 100%" || t.StartsWith("IN OFFICE", StringComparison.Ordinal)
          || t.StartsWith("MONDAY", StringComparison.Ordinal) || t.Contains("POINTS")
          || t.Contains("EVERY MONDAY") || t.Contains('%'));
        // A `PodiumIs` with only `Found = false` stands for the word for no town at all.
        string[] nothing = Texts(Card(new PodiumIs { Found = false }));
        bool nowhere = nothing.Contains("THERE IS NO TOWN HERE")
          && nothing.Contains("BACK")
          && !nothing.Contains("THE LEADERBOARD");
        return line & noBlock & nowhere || Say($"    line {line}, no block {noBlock}, nowhere {nowhere}\n    {string.Join(" | ", reserved)}");
      });
    // The countdown and the days in office are counted on the server's clock.
    fails += Check("THE COUNTDOWN IS THE SERVER'S: the clock to the next election is the next election less the SERVER's time (the card's own ServerNow) - a server whose clock is years from this machine's still reads two days and five hours - and the days in office are counted on it too",
      () =>
      {
        PodiumIs info = PodiumShot.Info("incumbent");
        // Worked numbers: 1055400 - 864000 = 191400 s, which is 2 days (172800 s) plus 18600 s,
        // about 5 hours 10 minutes, so the card reads "2D 5H" with the minutes dropped.
        info.ServerNow = 864000L;  // day 10 on the server's clock, 2 days 5h off the elections
        info.NextElection = 1055400L;
        // 864000 - 604700 = 259300 s, three days and 100 s, so the card says 3 DAYS. The expected
        // dates go through `DateOf`, so no dates are hard-coded here.
        info.MayorSince = 604700L;
        string[] texts = Texts(Card(info));
        return texts.Contains("2D 5H")
            && texts.Contains($"IN OFFICE SINCE {TownBoardScreen.DateOf(604700L)} - 3 DAYS")
            && texts.Contains($"MONDAY {TownBoardScreen.DateOf(1055400L)} - 00:00 UTC")
          || Say("    " + string.Join(" | ", texts));
      });
    // The overflow is read on the podium only: the map's village card reads 100%, the
    // board's chip caps the points at full while it is authoritative, and in the game's
    // sources the overflow is named only by the wire's messages, the rule that counts it
    // and the podium's card and its picture.
    fails += Check("THE OVERFLOW IS SHOWN ON THE PODIUM AND NOWHERE ELSE (decisions R44, R48): a player far past 100% reads 100% and the band on the map's village card (which has no field for the overflow at all), and the town board's chip says min(points, full) over full online (single player's chip is unchanged: the points as they are); and in the game's own sources the overflow - PodiumRow, YourOverflow, OverflowOf - is named only by the wire's messages, the rule that counts it and the podium's card and its picture, never by the map, the board or the village report",
      () =>
      {
        using OnlineTown town = new();
        // A Guid in the directory name keeps each run's need database apart from any other run's.
        // The `finally` removes it.
        string root = Path.Combine(Path.GetTempPath(), "belnozo_online_mayor_" + Guid.NewGuid().ToString());
        try
        {
          // A fixed building count of 20 at every site makes the points-for-full figure the same
          // on every run.
          TownBoardKeeper keeper = new(town.World, new TownNeedDatabase(root))
          {
            BuildingsForChecks = (_, _) => 20
          };
          int forFull = keeper.PointsForFullAt(town.X, town.Z);
          // A reputation of 1000000 puts the player far past full, so any overflow would be large
          // enough to show.
          keeper.AdoptStanding(town.X, town.Z, town.Site.Name, 1000000, visited: true, mayor: true);
          VillageReport low = new VillageReports(town.Generator, MayorIntegrationSelfTest.Types, keeper,
            new HomeKeeper(town.World)).For(town.X, town.Z);
          // `low` may be null when no report exists for the town, and this check then fails. The
          // reflection test fails if `VillageReport` has any property whose name contains Overflow
          // or Points, case ignored.
          bool map = low is not null && low.Percent == 100 && low.Standing == Reputation.StandingAt(100)
            // And the map's village card has nothing to carry the overflow.
            && !typeof(VillageReport).GetProperties().Any(p =>
                p.Name.Contains("Overflow", StringComparison.OrdinalIgnoreCase)
                  || p.Name.Contains("Points", StringComparison.OrdinalIgnoreCase));
          (TownBoardKeeper deskKeeper, TownBoardFeature board, Player player) = TownBoardShot.Fixture();
          int fullHere = deskKeeper.PointsForFullAt(board.SiteX, board.SiteZ);
          var reader = new BoardScreenReader { keeper = deskKeeper, board = board, player = player, fullHere = fullHere };
          // Sets the town board fixture's reputation to three times full. If full were 40, the
          // points would be 120.
          deskKeeper.StateOf(board.SiteX, board.SiteZ, "Ashby").Reputation = fullHere * 3;
          // Authoritative: the chip's count is capped at full.
          deskKeeper.Authoritative = true;
          // Drawn with the board authoritative, so the chip's points are capped at full.
          string[] chip = reader.DrawTexts();
          // With full at 40, the expected chip text reads "... 100% - 40/40".
          string frame = $"{Reputation.NameAt(100)} 100% - {fullHere}/{fullHere}";
          bool desk = chip.Contains(frame) && !chip.Any(x => x.Contains("LOREFALL"));
          // With no authoritative board the chip reads the points as they are.
          deskKeeper.Authoritative = false;
          string[] local = reader.DrawTexts();
          // With the board not authoritative the points go uncapped: full at 40 reads "... 100% -
          // 120/40".
          bool kept = local.Contains($"{Reputation.NameAt(100)} 100% - {fullHere * 3}/{fullHere}");
          // Both modes are folded into the one chip flag.
          desk &= kept;
          // And the negative - the overflow is shown only on the podium: nothing outside
          // the game's podium sources names it.
          bool podium = true;
          // Gathers the relative path of every file that names the overflow outside the allowed
          // set, for the failure line.
          string outside = "";
          string showRoot = SourceRoot();
          // When no source root is found the scan is skipped and `podium` stays true.
          if (showRoot is not null)
          {
            // The allowed files, built with `Path.Combine`, so they compare equal to
            // `GetRelativePath` results on the running platform.
            string[] inside =
            {
              Path.Combine("Online", "TownMessages.cs"),
              Path.Combine("Items", "Reputation.cs"),
              Path.Combine("Core", "TownBoardScreen.Podium.cs"),
              Path.Combine("Core", "PodiumShot.cs")
            };
            // Scanned bare - a word in a comment is not podium code.
            foreach (string path in Directory.EnumerateFiles(showRoot, "*.cs", SearchOption.AllDirectories))
            {
              string stem = Path.GetRelativePath(showRoot, path);
              // Build output folders and any file whose name contains SelfTest are skipped, so
              // this file's own patterns are not counted.
              if (stem.StartsWith("obj", StringComparison.Ordinal)
                || stem.StartsWith("bin", StringComparison.Ordinal)
                || Path.GetFileName(path).Contains("SelfTest", StringComparison.Ordinal)) continue;
              // Word boundaries keep longer names from matching. `\.Overflow\b` catches member
              // access to an `Overflow` property.
              if (Regex.IsMatch(Bare(File.ReadAllText(path)), @"\bYourOverflow\b|\bPodiumRow\b|\.Overflow\b|\bOverflowOf\b")
                && !inside.Contains(stem))
              {
                podium = false;
                outside += stem + " ";
              }
            }
            // And the chip's count is the keeper's reputation at the village, capped
            // over full while the board is authoritative.
            string bench = Bare(Source(showRoot, "Core", "TownBoardScreen.cs"));
            // The two statements are given in this order: the points are read from the keeper
            // first, then capped only while the board is authoritative.
            podium &= InOrder(bench,
              "int points = keeper.ReputationAt(posting.SiteX, posting.SiteZ);",
              "if (keeper.Authoritative) points = Math.Min(points, forFull);");
          }
          // `&&` binds tighter than `||`, so `Say` runs only when a flag is false or `forFull` is
          // zero.
          return (map & desk & podium) && forFull > 0
            || Say($"    map {map} (percent {low?.Percent}), chip {desk} ('{frame}' of {string.Join(" | ", chip.Where(x => x.Contains('%')))}; single player {kept}: {string.Join(" | ", local.Where(x => x.Contains('%')))}), sources {podium} [{outside}]");
        }
        finally
        {
          // An `IOException` while deleting is swallowed, so a failed cleanup never turns a
          // passing check into a failure.
          try { if (Directory.Exists(root)) Directory.Delete(root, recursive: true); }
          catch (IOException) { }
        }
      });
    fails += Check("THE MAP'S VILLAGE CARD NAMES THE PLAYER WHO IS MAYOR (decisions R40, R48): a town the server's book gives to a player shows that player's name on the card - a name, never a standing; a town given up, and the story's town, name none; and in the game's code the name is wired only online, the story's towns say none, and the card draws a MAYOR row",
      () =>
      {
        using OnlineTown town = new();
        string root = Path.Combine(Path.GetTempPath(), "belnozo_online_mayor_" + Guid.NewGuid().ToString());
        try
        {
          // The same fixed building count as in the overflow case, with its own temp database.
          TownBoardKeeper keeper = new(town.World, new TownNeedDatabase(root)) { BuildingsForChecks = (_, _) => 20 };
          var book = town.Client.Told;
          // This hook is where the map card gets its mayor name: empty for the story town,
          // otherwise whatever the client's told book gives for (x, z).
          VillageReports reports = new(town.Generator, MayorIntegrationSelfTest.Types, keeper,
            new HomeKeeper(town.World))
          { MayorNameOf = (x, z) => town.Story ? "" : book.MayorNameAt(x, z) };
          // A missing card reads as an empty name.
          string MayorName() => reports.For(town.X, town.Z)?.MayorName ?? "";
          // Before any Book word has come, the card must name nobody.
          bool before = MayorName() == "";
          // The server tells a book naming MIRA for the town, and the following frame lets the
          // client take it into its told book.
          town.Server.Book(true, new[] { town.Entry(true, "MIRA", 1) });
          town.Frame();
          string seated = MayorName();
          // Toggling `Story` flips the hook's story branch without changing the book.
          town.Story = true;                 // the story's own town - decisions R19
          string story = MayorName();
          town.Story = false;
          // A second book word for the town, after which the card must again name no one.
          town.Server.Book(false, new[] { town.Entry(false, "TESTER", 1) });
          town.Frame();
          string vacated = MayorName();
          // single player names none (the default)
          string unset = new VillageReports(town.Generator, MayorIntegrationSelfTest.Types, keeper,
            new HomeKeeper(town.World)).For(town.X, town.Z)?.MayorName ?? "<no card>";
          // And in the game's code: the name is wired only online, the story's towns
          // say none, and the card draws a MAYOR row when there is a name.
          bool wired = true;
          string missing = "";
          // As in the overflow case, a null root skips the source checks and `wired` stays true.
          string code = SourceRoot();
          if (code is not null)
          {
            string people = Bare(Source(code, "Core", "GameVillagePeople.cs"));
            string map = Bare(Source(code, "Core", "MapScreen.cs"));
            // The expected statements are matched as exact text after `Bare`, so any change to
            // their wording fails this check.
            if (!people.Contains("if (Online) _villageReports.MayorNameOf = (x, z) => IsStoryTown(x, z) ? \"\" : _mayorTold.MayorNameAt(x, z);", StringComparison.Ordinal))
            {
              wired = false;
              missing += "wiring ";
            }
            if (!map.Contains("bool named = report.MayorName.Length > 0 && !report.Mayor;", StringComparison.Ordinal))
            {
              wired = false;
              missing += "gate ";
            }
            if (!map.Contains("if (named) h += CardRow;", StringComparison.Ordinal))
            {
              wired = false;
              missing += "height ";
            }
            if (!map.Contains("_w.LabelRight(ix + iw, row, 1, report.MayorName.ToUpperInvariant(), CharacterTheme.Text);", StringComparison.Ordinal))
            {
              wired = false;
              missing += "row ";
            }
          }
          // The names are compared with the exact values the scenario expects. `missing` tells
          // which source statements were not found.
          return (before && seated == "MIRA" && story == "" && vacated == "" && unset == "") & wired
            || Say($"    before '{(before ? "" : "NAMED")}', seated '{seated}', story '{story}', vacated '{vacated}', unset '{unset}', code {wired} [{missing}]");
        }
        finally
        {
          try { if (Directory.Exists(root)) Directory.Delete(root, recursive: true); }
          catch (IOException) { }
        }
      });
    return fails;
  }

  // The desk as if the server had given the shot's seat: the player is given coins,
  // the Desk word names the seat at the server's clock, and one frame takes it.
  static DeskBench Desk(OnlineTown t)
  {
    // Gives the player coins before the seat is told.
    t.Player.GiveCoins(50000);
    // The seat takes a rate of 150 and is stamped at the same server clock. One frame is enough
    // for the host to take it before its view is read.
    t.Server.Desk(ServerClock, new[] { t.Seat(0, ServerClock, rate: 150) });
    t.Frame();
    // The bench is built from the host's view of the town after that frame, at the same 1920 by
    // 1080 size as the podium card.
    return new DeskBench(t.Host, t.Host.ViewOf(t.X, t.Z), 1920, 1080, null);
  }
}
