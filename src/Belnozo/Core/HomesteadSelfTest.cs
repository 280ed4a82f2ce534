using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Audio;
using Belnozo.Rendering;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
  private static int _balloonSkipped;
  private static TerrainGenerator? _balloonWorld;
  private static int _buildingsSkipped;
  private static (int, int, int, int)? _slopeSpot;
  private const string KeyRoute = "if (_screen == Screen.Homestead) { _homestead.OnKeyDown(key, keyboard.IsKeyPressed(Key.ControlLeft) || keyboard.IsKeyPressed(Key.ControlRight), keyboard.IsKeyPressed(Key.ShiftLeft) || keyboard.IsKeyPressed(Key.ShiftRight)); return; }";
  private const float DeedFrame = 1f / 60f;
  private static ItemDatabase? _deedLibrary;
  private const string DeedLeavesHint = "SPACE SKIPS THE TYPING - ESC LEAVES";
  private static UiRenderer? _deedUi;
  private const string DeedBuyLabel = "BUY A LAND DEED";
  private const string DeedSirLabel = "BUY A LAND DEED, SIR";
  private const string DeedCollectLabel = "COLLECT WHAT YOU ARE OWED";
  private const string DeedWalkAway = "SAY NOTHING AND WALK AWAY";
  private static OfficeStage? _stagedOffice;
  private static int _editSkipped;
  private const int EditFounderX = 4000;
  private const int EditFounderZ = -2000;
  private const int EditDeskX = 100;
  private const int EditDeskZ = 100;
  private static Dictionary<BuildStyle, (int, int, Biome)>? _worldStyles;
  private static int _engineSkipped;
  private const int EngineSeed = 4242;
  private static TerrainGenerator? _engineWorld;
  private static List<(WildPoiSite, List<WorldFeature>)>? _wildSites;
  private static (int, int)? _engineSpot;
  private const double TwinFromAbove = 0.85;
  private static int _plotsSkipped;
  private const int PlotsX = 4000;
  private const int PlotsZ = -2000;
  private static int _roadsSkipped;
  private const int AdviceX = 500;
  private const int AdviceZ = 500;
  private const int RoadsSiteX = 1000;
  private const int RoadsSiteZ = 1000;
  private const ulong RoadsPoiGolden = 9358036165731985377UL;
  private static bool _roadsRigTold;
  private static int _specialSkipped;
  private static SpecialTown? _specialRig;
  private static BuildingDatabase? _specialDesigns;
  private static int _wallsSkipped;
  private static (int, int)? _wlRiver;
  private static (int, int)? _wlDesert;
  private static TerrainGenerator? _unused;
  private const int SurfaceFloor = 88;
  private const int WildSeed = 4242;

  internal static int RunAudit() => Stub("Homestead audit", "A1");

  internal static int RunBalloon()
  {
    // All six sections run even when earlier ones fail; failures are summed into one count.
    var failures = BalloonRules() + BalloonOffice() + BalloonKeeper()
                 + BalloonStory() + BalloonScreen() + BalloonWiring();
    if (_balloonSkipped > 0)
      Console.WriteLine($"  (BW_HS_ONLY is set: {_balloonSkipped} checks of this section were SKIPPED - a red-proof run, not a clean one)");
    // Reset after reporting so a later run does not add this run's skip count to its own.
    _balloonSkipped = 0;
    return failures;
  }

  /// <summary>One balloon check, omissible for a red proof (BW_HS_ONLY=token1|token2 runs ONLY
  /// checks whose name contains a token).</summary>
  private static int BalloonCheck(string name, Func<bool> test)
  {
    // Unset or empty runs every check; otherwise a check runs only if its name contains at least
    // one pipe-separated token, matched case-insensitively.
    var tokens = Environment.GetEnvironmentVariable("BW_HS_ONLY");
    // An empty token (from a leading, trailing or doubled pipe) matches every name, so "a||b" runs
    // all checks.
    if (!string.IsNullOrEmpty(tokens) && !tokens.Split('|').Any(
          part => name.Contains(part, StringComparison.OrdinalIgnoreCase)))
    {
      // A skipped check counts as a pass (zero failures), which is why the skip total is reported
      // separately.
      _balloonSkipped++;
      return 0;
    }
    return Check(name, test);
  }

  // ---------------------------------------------------------------------------
  // BALLOON I - the station rule
  private static HomesteadRecord StationRec(int x, int z, params Lattice[] squares)
  {
    var record = EditRec(squares);
    record.Station = new BalloonStation { X = x, Z = z, Rotation = 0 };
    return record;
  }
  private static string StationWords(PlacementContext context, HomesteadPlan plan, int x, int z) =>
    HomesteadPlacement.CheckStation(HomesteadPlacement.IndexOf(context, plan), plan, x, z);
  private static BalloonStation? FirstStation(PlacementContext context, HomesteadPlan plan) =>
    HomesteadPlacement.ChooseStation(HomesteadPlacement.IndexOf(context, plan), plan);

  private static PlacedBuilding HallAt(int x, int z) => new()
  {
    Plan = "pp_hall",
    X = x,
    Z = z,
    Rotation = 0,
  };

  // Empties the host's purse, then fills it with exactly the given coins.
  private static void PurseOf(IHomesteadHost host, int coins)
  {
    // Spending the full current balance first makes the purse hold exactly the given coins
    // afterwards, whatever it held before.
    host.Player.TrySpend(host.Player.Coins);
    host.Player.GiveCoins(coins);
  }

  // ---------------------------------------------------------------------------
  // BALLOON W - the yard the wiring routes to.
  private const int StationAtX = 60;
  private const int StationAtZ = 60;

  private static TerrainGenerator BalloonWorld()
  {
    // The world is built once under the gate and reused by every yard, so concurrent callers never
    // build two.
    lock (BalloonGate)
      return _balloonWorld ??= FreshEngineWorld();
  }

  // One shared world, one hired balloonist + fleet. The purse is set to exactly the hire fee
  // before the balloonist is hired.
  private static StationYard NewYard(bool mine = true, int seed = 0)
  {
    var w = BalloonWorld();
    var rig = NewEditRig(0, 0, seed, w);
    // The purse is set to exactly the hire fee so a successful hire leaves it empty.
    PurseOf(rig.Host, rig.Host.Rules.BalloonHire);
    // A failed hire aborts the whole yard, since every balloon wiring check assumes a hired
    // balloonist.
    if (!HomesteadOffice.Hire(rig.Host, rig.Id, null).Ok)
      throw new InvalidOperationException("the yard's balloonist was not hired");
    var vehicles = new VehicleDatabase(Paths.Vehicles);
    vehicles.Load();
    var yard = new StationYard
    {
      World = w,
      Rig = rig,
      Vehicles = new VehicleKeeper(vehicles),
      Keeper = new TravelKeeper(w, new NpcTypeDatabase(Path.Combine(Path.GetTempPath(),
        "belnozo_npc_" + Guid.NewGuid()))),
      Mine = mine,
    };
    // The keeper lists the yard's station, if the record has one.
    yard.Keeper.Homesteads = () =>
    {
      var record = rig.Host.Keeper.Get(rig.Id);
      var station = record?.Station;
      // No record and a record without a station both give an empty list, never null.
      return record == null || station == null
        ? Array.Empty<HomesteadStation>()
        : new[] { HomesteadStation.Of(record, station, yard.Mine) };
    };
    var (cx, cz) = yard.Cell;
    // Warms the features in a rectangle around the yard's cell, 16 to each side on z and from 16
    // behind to 24 ahead on x, so a cell at (60, 60) warms x 44 to 84 and z 44 to 76.
    w.Features.Warm(new RectI(cx - 16, cz - 16, cx + 24, cz + 16));
    return yard;
  }

  // ---------------------------------------------------------------------------
  // The checks' shared helpers.

  /// <summary>Prints why and returns false, so `ok || Say(...)` fails a check with its reason.</summary>
  internal static bool Say(string why)
  {
    Console.WriteLine(why);
    return false;
  }

  /// <summary>One named check: prints pass or FAIL and gives the failures it adds (0 or 1). A check
  /// that throws is a failure with the exception printed, so the checks after it still run.</summary>
  private static int Check(string name, Func<bool> test)
  {
    bool ok;
    try { ok = test(); }
    catch (Exception e) { Console.WriteLine("    threw " + e.GetType().Name + ": " + e.Message); ok = false; }
    Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
    return ok ? 0 : 1;
  }

  /// <summary>A section with no checks written yet: said so, and counted as one failure, so an
  /// empty section never passes as a clean one.</summary>
  private static int Stub(string section, string id)
  {
    Console.WriteLine($"  FAIL  {section} ({id}): this section has no checks yet");
    return 1;
  }

  /// <summary>The game's source folder (src/Belnozo), found by walking up from the binary to the
  /// solution file; the working folder when there is none, and the source checks then fail on a
  /// missing file.</summary>
  private static string SourceRoot()
  {
    var dir = new DirectoryInfo(AppContext.BaseDirectory);
    while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
      dir = dir.Parent;
    return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
  }

  /// <summary>One source file under src/Belnozo, with its line ends made plain.</summary>
  private static string Read(params string[] parts) =>
    File.ReadAllText(Path.Combine(SourceRoot(), Path.Combine(parts))).Replace("\r\n", "\n");

  /// <summary>Each pin must stand in the source verbatim; the first one missing says its reason
  /// and the text looked for.</summary>
  private static bool Pins(string source, params (string Text, string Why)[] pins)
  {
    foreach (var (text, why) in pins)
      if (!source.Contains(text, StringComparison.Ordinal))
        return Say($"    {why} ({text})");
    return true;
  }

  /// <summary>True when the first `first` stands before the first `then` after it; otherwise says
  /// why (or which of the two is missing).</summary>
  private static bool Ordered(string source, string first, string then, string why)
  {
    int a = source.IndexOf(first, StringComparison.Ordinal);
    if (a < 0) return Say($"    {why} ({first} is missing)");
    int b = source.IndexOf(then, StringComparison.Ordinal);
    if (b < 0) return Say($"    {why} ({then} is missing)");
    return b > a || Say($"    {why} ({then} comes before {first})");
  }

  /// <summary>The text from `from` up to the next `to` after it; empty when `from` is missing, the
  /// rest of the text when `to` is.</summary>
  private static string Between(string source, string from, string to)
  {
    int a = source.IndexOf(from, StringComparison.Ordinal);
    if (a < 0) return "";
    int b = source.IndexOf(to, a + from.Length, StringComparison.Ordinal);
    return b < 0 ? source[a..] : source[a..b];
  }
}
