using System.Numerics;
using System.Text.Json;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.Online;

namespace Belnozo.Core;

/// <summary>
/// What belongs one square into the lesson: the relics an ABILITY BOSS leaves in his church, one of each
/// power he teaches - a kept thing in the world, taken once, carried by its card, the altar's rule on what
/// each one does and the bench the altar is.
/// </summary>
public static partial class RelicSelfTest
{
  /// <summary>
  /// Each check adds 1 when it fails or throws and 0 when it passes, so the sum is the number of
  /// failed checks and zero means all passed. Every check runs even after one fails.
  /// </summary>
  public static int Run()
    => Check("RL1 THE RELIC: a stool-sized SPECIAL drawn whole in the canvas with no emitting block, never stock, standing no collision - and in the bag it stacks to 99 and its card says the altar takes it", TheRelic)
     + Check("RL2 WHICH RELIC: a column in the world whatever its height, a place in a dungeon copy wherever the copy stands - text the client and the server both make", Keys)
     + Check("RL3 TAKEN ONCE: into the bag, or refused when it is full; remembered and hidden from the world for that player, and the memory survives a save", TakenOnce)
     + Check("RL4 THE ALTAR'S RULE: one relic raises one known ability one tier at ANY tier; none at the top, none for an ability no boss taught, none without a relic", AltarRule)
     + Check("RL5 THE ALTAR BENCH: appended to the benches, drawn whole with no flame, on the BENCHES shelf, ungated, no trade, no bill, and Game.OpenBench opens its screen", AltarBench)
     + Check("RL6 THE ALTAR'S SCREEN: a row per ability known with its tier, a gold RAISE for each a relic can raise, the raise on a click, HIGHEST TIER at the top and a grey button with no relic", AltarScreenDraws)
     + Check("RL7 THE WIRE: ids 60-63 a block no other family uses, every message round-trips, the version is 42 or later, and the client and the server route them", Wire)
     + Check("RL8 THE CHURCH: its desk is an altar facing the nave, the design and the published structure agree on it, and nothing else in the church moved", Church);

  // ---------------- RL1: THE RELIC ----------------

  private static bool TheRelic()
  {
    AssetBlueprint relic = Relics.Build();
    if (relic.Id != "relic" || relic.Cells.Count == 0) return Say("the relic is not drawn");

    // A stool's size: 4 to 8 cells across, 6 to 10 tall.
    int x = relic.Cells.Max(c => c.X) - relic.Cells.Min(c => c.X) + 1;
    int y = relic.Cells.Max(c => c.Y) - relic.Cells.Min(c => c.Y) + 1;
    int z = relic.Cells.Max(c => c.Z) - relic.Cells.Min(c => c.Z) + 1;
    if (x is < 4 or > 8 || z is < 4 or > 8 || y is < 6 or > 10)
      return Say($"the relic is {x} x {y} x {z} cells - not a stool's size");

    // Every cell must lie between 0 and 31 on each axis, the canvas of the Asset Forge.
    if (relic.Cells.Any(c => c.X < 0 || c.Y < 0 || c.Z < 0 || c.X >= 32 || c.Y >= 32 || c.Z >= 32))
      return Say("a cell of the relic is outside the canvas the Asset Forge keeps");

    // The reason a furnishing is no STRUCTURE: a building bakes the light of every block it holds.
    if (relic.Cells.Any(c => Blocks.Emission(c.Block) > 0))
      return Say("the relic carries an emitting block: a building would bake light under it that outlives it");

    // Cells are compared by position only, so two blocks laid on one spot count as a duplicate
    // even when their block types differ.
    if (relic.Cells.Select(c => (c.X, c.Y, c.Z)).Distinct().Count() != relic.Cells.Count)
      return Say("the relic lays a cell twice");

    // SPECIALS: never stock, so a server and a client can never map one id differently.
    if (AssetCatalogue.CategoryOf(relic) != "SPECIALS")
      return Say("the relic files under " + AssetCatalogue.CategoryOf(relic) + ", not SPECIALS");
    if (ItemDatabase.Shelvable(relic)) return Say("the relic is shop stock");

    // Walked over: the relic stands no collision a building would bake.
    if (!BuildingDesign.WalkedOver(relic))
      return Say("the relic stands collision a building would bake");

    if (relic.IsChest || relic.IsOre || relic.IsPost || Benches.KindOf(relic.Id) != null)
      return Say("the relic is a chest, a pit, a post or a bench");

    // By the asset's id alone, in any case: not as a substring, not by a display name.
    if (Relics.Is("my_relic") || Relics.Is("Relic Stand") || !Relics.Is("RELIC"))
      return Say("Relics.Is answers by more than the asset's id");

    // A fresh library under a unique temporary name, so the run starts from an empty library and
    // never touches the game's own assets. The folder is deleted afterwards whether the check
    // passes or fails.
    string lib = Path.Combine(Path.GetTempPath(), "bw_relic_assets_" + Guid.NewGuid().ToString("N"));
    try
    {
      Directory.CreateDirectory(lib);
      AssetDatabase assets = new(lib);
      assets.Load();

      // Stood up once, and once only: a Gamemaker's relic of the same id is no longer a Belnozo one.
      if (Relics.Ensure(assets) != 1 || assets.Find("relic") == null)
        return Say("Ensure did not stand the relic up in an empty library");
      // The saved relic has one cell fewer than the built one. If Ensure redrew it, the count
      // would go back up, and this is how the check sees that it did not.
      AssetBlueprint dented = Relics.Build();
      dented.Cells.RemoveAt(0);
      assets.Save(dented);
      if (Relics.Ensure(assets) != 0 || assets.Find("relic")!.Cells.Count != dented.Cells.Count)
        return Say("Ensure drew over the Gamemaker's relic");

      // The item MINTED with the furnishings, sized and shelved and carded as a special.
      ItemDatabase items = new(lib, false);
      items.EnsureAssetItems(assets);
      ItemDefinition? made = items.Find("asset_relic");
      if (made == null) return Say("no relic item is minted with the furnishings");
      if (made.MaxStack != 99 || made.Category != ItemCategory.Asset || made.Asset != "relic")
        return Say($"the relic item stacks to {made.MaxStack}, is {made.Category}, draws {made.Asset}");
      if (!ItemCard.Lines(made).Any(l => l.Text.Contains("ALTAR", StringComparison.Ordinal)))
        return Say("the relic's card does not say the altar takes it");
    }
    finally { try { Directory.Delete(lib, true); } catch (IOException) { } }

    // Never offered as furniture by the home forge's shelf.
    if (!Read("Core", "HomeForgeScreen.cs").Contains("if (Items.Relics.Is(print.Id)) continue;", StringComparison.Ordinal))
      return Say("the home forge's shelf would offer a relic carried in the bag");

    Console.WriteLine($"    the relic is {x} x {y} x {z} cells, {relic.Cells.Count} of them; SPECIALS; no light, no collision; the item stacks to {99}");
    return true;
  }

  // ---------------- RL2: THE KEY ----------------

  private static bool Keys()
  {
    // The key floors each coordinate and leaves out the height: 10.4 floors to 10 and -3.2 floors
    // to -4, giving "w:10,-4". Rounding toward zero would give -3 and a different key.
    if (Relics.KeyOf(new Vector3(10.4f, 70, -3.2f)) != "w:10,-4")
      return Say("a relic at (10.4, 70, -3.2) is '" + Relics.KeyOf(new Vector3(10.4f, 70, -3.2f)) + "'");

    // A COLUMN: the height does not enter the key.
    if (Relics.KeyOf(new Vector3(10.9f, 12, -3.9f)) != Relics.KeyOf(new Vector3(10.1f, 99, -3.1f)))
      return Say("one relic is two keys at two heights");
    if (Relics.KeyOf(new Vector3(11, 70, -3f)) == Relics.KeyOf(new Vector3(10, 70, -3f)))
      return Say("two columns are one relic");

    // In a copy it keys by the dungeon and the place within the copy: every copy of one dungeon shares
    // the key, and none is a key in the world. One key text the client and the server both make.
    string? any = Directory.GetFiles(Paths.Dungeons, "*.json")
      .Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.Ordinal).FirstOrDefault();
    // The two copies stand at different sites, 200000,200000 and 300000,196000, so a key that held
    // the site's world position would differ between them.
    DungeonFeature? copy = DungeonCopies.Build(any ?? "", 200_000, 200_000, 60, 0, 0, 0, 0, false, out string why);
    DungeonFeature? next = DungeonCopies.Build(any ?? "", 300_000, 196_000, 60, 0, 0, 0, 0, false, out _);
    if (copy == null || next == null) return Say("no copy of " + any + " to read keys in: " + why);
    if (!copy.IsCopy) return Say("a copy is not a copy");

    // The relic stands 12.5 and -7.5 from the copy's site. Those offsets floor to 12 and -8, which
    // is the "12,-8" the key expects.
    Vector3 at = new(copy.SiteX + 12.5f, 61, copy.SiteZ - 7.5f);
    Vector3 elsewhere = new(next.SiteX + 12.5f, 61, next.SiteZ - 7.5f);
    string here = Relics.KeyOf(at, copy);
    if (here != "d:" + any + ":12,-8")
      return Say($"a relic 12.5, -7.5 into a copy of {any} is '{here}'");
    if (Relics.KeyOf(elsewhere, next) != here)
      return Say("the same relic in two copies is two keys");
    // The same position read without a copy must give a "w:" key, so a relic in a copy can never
    // share a key with one in the world.
    if (Relics.KeyOf(at) == here)
      return Say("a relic in a copy keys as one in the world");

    Console.WriteLine("    w:10,-4 at any height; '" + here + "' in every copy of " + any);
    return true;
  }

  // ---------------- RL3: TAKEN ONCE ----------------

  private static bool TakenOnce()
  {
    ItemDefinition relic = Relics.Item();

    Player pocket = new();
    if (!Relics.GiveOne(pocket, relic) || AltarRules.RelicsCarried(pocket) != 1)
      return Say("the first relic did not go in the bag");
    if (!Relics.GiveOne(pocket, relic) || AltarRules.RelicsCarried(pocket) != 2)
      return Say("a second relic did not go in the bag");
    // Two relics given one at a time must stack into one bag square, since the relic stacks to 99.
    if (pocket.Inventory.Items.Count(Relics.IsItem) != 1)
      return Say("two relics took two bag squares");
    // GiveOne must put a copy in the bag and leave the library item's own count at 1. If it moved
    // that item in, the item would be shared and spent.
    if (relic.Count != 1) return Say("giving a relic spent the library's own copy");

    Player full = new();
    // The bag is filled with items that stack to 1 until TryAdd refuses. The 500 is only a bound
    // on the loop, enough to fill any bag.
    for (int n = 0; n < 500; n++)
    {
      ItemDefinition filler = ItemDefinition.NewAsset("probe_filler_" + n, "Filler", 0);
      filler.MaxStack = 1;
      if (!full.Inventory.TryAdd(filler)) break;
    }
    if (Relics.GiveOne(full, relic) || AltarRules.RelicsCarried(full) != 0)
      return Say("a full bag took a relic");

    // Kept for each player apart: a taken relic is hidden from that player's world alone.
    RelicKeeper apart = new(), other = new();
    Vector3 feet = new(40.5f, 64, 12.5f);
    string key = Relics.KeyOf(feet);

    if (apart.Hides("relic", feet)) return Say("a relic nobody took is hidden");
    // Mark returns true only the first time a key is marked, so a second take of the same relic is
    // refused.
    if (!apart.Mark(key) || apart.Mark(key)) return Say("a relic was taken twice, or not once");
    // Hiding goes by column, so the same place nine blocks higher is hidden too. Only assets with
    // the relic's id are hidden, not a stool standing on that spot.
    if (!apart.Hides("relic", feet) || !apart.Hides("relic", feet + new Vector3(0, 9, 0)))
      return Say("a taken relic is still drawn");
    if (apart.Hides("stool_low", feet)) return Say("a stool where a relic was taken is hidden");
    if (apart.Hides("relic", feet + new Vector3(3, 0, 0))) return Say("the relic beside the taken one is hidden");
    if (other.Hides("relic", feet)) return Say("another player's world lost the relic too");

    // A save remembers it, and a load hides it; a join's list is the server's as it is now.
    SaveData data = new();
    apart.CaptureTo(data.Relics);
    // A round trip through System.Text.Json, so the taken list must survive the SaveData's own
    // serialisation and not only stay in memory.
    SaveData? back = JsonSerializer.Deserialize<SaveData>(JsonSerializer.Serialize(data));
    RelicKeeper loaded = new();
    loaded.Replace(back?.Relics);
    if (!loaded.Taken(key) || loaded.Count != 1) return Say("a save forgot the relic taken");
    // Replace drops everything held before. A joining player's list is the server's, not a merge
    // with the machine's own.
    loaded.Replace(["w:1,1"]);
    if (loaded.Taken(key) || !loaded.Taken("w:1,1")) return Say("the server's list did not replace the machine's");

    // The game routes them: the props hidden, E and the prompt after the book post, a load and a save.
    string game = Read("Core", "Game.cs");
    foreach ((string arm, string what) in new[]
    {
      ("_visiblePropsBuffer.RemoveAll(p => _relics.Hides(p.AssetId, p.Position, _dungeons?.Inside));",
       "the world's props do not drop a taken relic"),
      ("                else if (ReadBookPost()) { }\n\n                // A RELIC (GameRelics.cs)",
       "E does not reach a relic straight after the book post"),
      ("                          ?? BookPostPrompt()\n                          ?? RelicPrompt()",
       "the prompt does not name a relic straight after the book post, as E has it"),
      ("_relics.Replace(save.Relics);", "a load does not restore the relics taken"),
      ("_relics.CaptureTo(data.Relics);", "a save does not keep the relics taken"),
    })
      if (!game.Contains(arm, StringComparison.Ordinal)) return Say(what);

    Console.WriteLine("    two relics in one square; a full bag refused; taken and hidden for one player only; kept by a save, replaced by a join");
    return true;
  }

  // ---------------- RL4: THE RULE ----------------

  private static bool AltarRule()
  {
    ItemDefinition relic = Relics.Item();

    // An ability no boss TAUGHT raises no tier.
    Player bare = new();
    if (AltarRules.Offer(bare, "fissure").Outcome != AltarOutcome.NotKnown)
      return Say("an ability no boss taught was offered for");

    bare.TeachAbility("fissure", 1);
    if (AltarRules.Judge(bare, "fissure") != AltarOutcome.NoRelic ||
        AltarRules.Offer(bare, "fissure").Outcome != AltarOutcome.NoRelic || bare.TierOf("fissure") != 1)
      return Say("an empty bag raised a tier");

    // One relic raises one tier at ANY tier: fissure walks 1 -> 2 -> 3 -> 4 -> 5, one relic a step.
    for (int step = 1; step < 5; step++)
    {
      Relics.GiveOne(bare, relic);
      Relics.GiveOne(bare, relic);
      int before = AltarRules.RelicsCarried(bare);

      (AltarOutcome outcome, int tier) = AltarRules.Offer(bare, "fissure");
      if (outcome != AltarOutcome.Raised || tier != step + 1 || bare.TierOf("fissure") != step + 1)
        return Say($"tier {step}: {outcome}, now tier {bare.TierOf("fissure")}");
      if (AltarRules.RelicsCarried(bare) != before - 1)
        return Say($"tier {step} to {step + 1} took {before - AltarRules.RelicsCarried(bare)} relics, not one");
    }

    // AT the top: any number of relics, the tier, the count all unmoved.
    int carried = AltarRules.RelicsCarried(bare);
    if (carried < 1) return Say("no relic left to test the top with");
    (AltarOutcome topOutcome, int topTier) = AltarRules.Offer(bare, "fissure");
    // At tier 5 the offer must take nothing: the count and the tier are both unchanged.
    if (topOutcome != AltarOutcome.AtMax || AltarRules.RelicsCarried(bare) != carried || bare.TierOf("fissure") != 5)
      return Say("a relic was taken at the highest tier");

    // One relic per ability: a second raises the second, never the first.
    bare.TeachAbility("shriek", 1);
    if (AltarRules.Offer(bare, "shriek").Outcome != AltarOutcome.Raised || bare.TierOf("shriek") != 2 || AltarRules.RelicsCarried(bare) != carried - 1)
      return Say("a second ability was not raised for one relic");

    // The spend leaves no emptied relic stack in the bag.
    while (AltarRules.RelicsCarried(bare) > 0 && AltarRules.Offer(bare, "shriek").Outcome == AltarOutcome.Raised) { }
    if (bare.Inventory.Items.Any(i => Relics.IsItem(i) && i.Count <= 0)) return Say("an emptied relic stack stayed in the bag");

    // Every outcome is SAID.
    if (!AltarRules.Line(AltarOutcome.Raised, "fissure", 3).Contains("TIER 3") ||
        !AltarRules.Line(AltarOutcome.NotKnown, "fissure", 0).Contains("BOSS"))
      return Say("the altar's lines do not say what happened");

    Console.WriteLine($"    one relic a tier from 1 to {5}; none at the top, none untaught, none from an empty bag");
    return true;
  }

  // ---------------- RL5: THE BENCH ----------------

  private static bool AltarBench()
  {
    // The altar must be the last BenchKind. Benches are saved as numbers, and inserting it earlier
    // would shift every later bench's saved number.
    if (Enum.GetValues<BenchKind>()[^1] != BenchKind.Altar)
      return Say("the altar is not APPENDED after the furnace: a saved bench's number would move");
    if (Benches.AssetOf(BenchKind.Altar) != "relic_altar" || Benches.KindOf("relic_altar") != BenchKind.Altar)
      return Say("the altar's asset is not relic_altar");
    if (Benches.Display(BenchKind.Altar) != "ALTAR" || Benches.Verb(BenchKind.Altar) != "OFFER A RELIC" || !Benches.Ready(BenchKind.Altar))
      return Say("the altar's name or verb fell to the oven's");

    // Nothing teaches you your own ground.
    if (Trainings.Gated(BenchKind.Altar) || !Trainings.BenchOpen(BenchKind.Altar, new HashSet<string>()))
      return Say("the altar is gated by a lesson");
    if (TradeJobs.TradeOf(BenchKind.Altar) != null || ForgeChrome.MakesFromMaterials(BenchKind.Altar) ||
        Benches.IsMill(BenchKind.Altar) || BenchStaging.Of(BenchKind.Altar) != null)
      return Say("the altar hires, bills, mills or stages");

    // The asset: drawn whole, no flame, on the BENCHES shelf.
    AssetBlueprint altar = Benches.Build(BenchKind.Altar, "relic_altar");
    if (altar.Cells.Count < 100) return Say("the altar is barely drawn");
    if (altar.Cells.Any(c => Blocks.Emission(c.Block) > 0))
      return Say("the altar carries a flame: every church would bake a new light");
    if (altar.Cells.Any(c => c.X < 0 || c.Y < 0 || c.Z < 0 || c.X >= 32 || c.Y >= 32 || c.Z >= 32))
      return Say("a cell of the altar is outside the canvas");
    if (AssetCatalogue.CategoryOf(altar) != "BENCHES")
      return Say("the altar files under " + AssetCatalogue.CategoryOf(altar));

    // Its cloth hangs on its front.
    int front = altar.Cells.Min(c => c.Z);
    if (!altar.Cells.Any(c => c.Z == front && c.Block == BlockType.VelvetCrimson))
      return Say("the altar's cloth does not hang on its front (-Z)");

    // Drawn as no other bench is.
    foreach (BenchKind other in Enum.GetValues<BenchKind>().Where(k => k != BenchKind.Altar))
      if (Benches.Build(other, Benches.AssetOf(other)).Cells.Select(c => (c.X, c.Y, c.Z, c.Block)).ToHashSet()
          .SetEquals(altar.Cells.Select(c => (c.X, c.Y, c.Z, c.Block))))
        return Say("the altar is drawn exactly as the " + other);

    // And the game opens it: OpenBench has an arm for the altar.
    string game = Read("Core", "Game.cs");
    // Without a case for the altar, OpenBench would fall through to the weapon forge's screen.
    if (!game.Contains("case Items.BenchKind.Altar:", StringComparison.Ordinal) ||
        !game.Contains("OpenAltar();", StringComparison.Ordinal))
      return Say("OpenBench has no arm for the altar (it would be the WEAPON FORGE)");

    Console.WriteLine($"    BenchKind.Altar = {(int)BenchKind.Altar}, relic_altar, {altar.Cells.Count} cells on the BENCHES shelf, no flame");
    return true;
  }

  // ---------------- RL6: THE SCREEN ----------------

  private static bool AltarScreenDraws()
  {
    Player player = new();
    player.TeachAbility("fissure", 1);
    player.TeachAbility("shriek", 5);
    player.TeachAbility("groundslam", 2);

    // Every size the screen is pitched for: a row per ability, the relics carried in words, the buttons
    // live or grey. The raise itself is read on a click below.
    foreach ((int width, int height) in new[] { (1920, 1080), (1280, 720), (800, 600) })
    {
      UiRenderer ui = new(); Widgets widgets = new(ui); AltarScreen screen = new(widgets);
      screen.Open(player, "OAKHOLLOW");

      // A mouse position of (-1, -1) is off the screen, so no button is hovered or pressed in the
      // frame that is read back.
      ui.Begin(width, height); widgets.BeginFrame(new Vector2(-1, -1)); screen.Draw(width, height);
      List<string> lines = PhysicsSelfTest.ReadBack(ui).Select(r => r.Text).ToList();
      string asked = string.Join(" | ", lines), where = $"{width} x {height}";

      if (!lines.Contains("THE ALTAR")) return Say($"{where}: no heading in [{asked}]");
      foreach (string taught in new[] { "fissure", "shriek", "groundslam" })
        if (!lines.Contains(AbilityTiers.NameOf(taught))) return Say($"{where}: no row for {taught} in [{asked}]");

      // The count in words.
      if (!lines.Any(t => t.StartsWith("0 RELICS IN YOUR BAG", StringComparison.Ordinal)))
        return Say($"{where}: the relics carried are not written in [{asked}]");

      // TOP: the tier is told, and no relic can change it - no button there at all.
      if (!lines.Contains("HIGHEST TIER")) return Say($"{where}: an ability at the top does not say HIGHEST TIER");
      // Shriek is taught at tier 5, the top, so it must get no button at all. Fissure at tier 1
      // must get a button that stays grey with no relic in the bag.
      if (screen.ButtonsForChecks.ContainsKey("shriek")) return Say($"{where}: an ability at the top has a RAISE button");

      // The window is inside the screen.
      (float wx, float wy, float w, float h) = screen.WindowForChecks;
      // A margin of 0.01 lets the window's float edge touch the screen's edge without failing the
      // check.
      if (wx < 0 || wy < 0 || wx + w > width + 0.01f || wy + h > height + 0.01f)
        return Say($"{where}: the window is off the screen");

      // No relic: the button is there, and grey - pressed, nothing moves.
      if (!screen.ButtonsForChecks.TryGetValue("fissure", out var button)) return Say($"{where}: no button for fissure");
      // The button's rectangle is taken from the screen and clicked at its middle, so the check
      // uses the same path a player's click takes.
      widgets.Click(new(button.X + button.W * 0.5f, button.Y + button.H * 0.5f));
      if (player.TierOf("fissure") != 1) return Say($"{where}: a grey button raised a tier");
    }

    // Carry one: the button for a tier 1 ability says the tier it raises to.
    Relics.GiveOne(player, Relics.Item());
    UiRenderer carrier = new(); Widgets carried = new(carrier);
    {
      AltarScreen screen = new(carried);
      screen.Open(player, "OAKHOLLOW");
      carrier.Begin(1920, 1080); carried.BeginFrame(new Vector2(-1, -1)); screen.Draw(1920, 1080);

      List<string> lines = PhysicsSelfTest.ReadBack(carrier).Select(r => r.Text).ToList();
      if (!lines.Contains("RAISE TO TIER 2")) return Say("the button for a tier 1 ability does not say RAISE TO TIER 2");

      // The BUTTON, not the command: read the rectangle and click the middle of it.
      var (x, y, w, h) = screen.ButtonsForChecks["fissure"];
      if (!carried.Click(new(x + w * 0.5f, y + h * 0.5f))) return Say("nothing answered a click on a live RAISE");
      // One relic was given, so after the raise the count must be back to 0.
      if (player.TierOf("fissure") != 2 || AltarRules.RelicsCarried(player) != 0)
        return Say($"the click left fissure at tier {player.TierOf("fissure")} with {AltarRules.RelicsCarried(player)} relics");
      if (!screen.Status.Contains("RAISED TO TIER 2")) return Say("the screen says '" + screen.Status + "'");
    }

    // ONLINE the decision is the server's: the perform is asked for, and the client raises nothing.
    {
      AltarScreen online = new(new Widgets(new UiRenderer()));
      string? asked = null;
      // Setting Offer puts the screen in online mode. Raise must pass the ability to Offer and
      // leave the tier alone; only ShowAnswer shows the server's answer.
      online.Offer = ability => { asked = ability; return true; };
      Relics.GiveOne(player, Relics.Item());
      // The empty bench name stands in for any bench, since the online path does not read it.
      online.Open(player, "");
      online.Raise("groundslam");
      if (asked != "groundslam" || player.TierOf("groundslam") != 2)
        return Say("online, the button raised the tier itself instead of asking");

      online.ShowAnswer(AltarOutcome.Raised, "groundslam", 3);
      if (!online.Status.Contains("TIER 3")) return Say("the server's answer is not shown");
    }

    Console.WriteLine($"    rows for three abilities at three sizes; grey without a relic, gold with one; the click raises and says so; online it asks");
    return true;
  }

  // ---------------- RL8: THE CHURCH ----------------

  private static bool Church()
  {
    BuildingDatabase db = new(Paths.Buildings);
    db.Load();
    // Null when no design has the source "church". The null-forgiving operator only quiets the
    // compiler, and the line below still tests for null.
    BuildingBlueprint church = db.All.FirstOrDefault(d => d.Source == "church")!;
    if (church == null) return Say("no design for the church");

    // Its own desk was struck out and the altar stands on its spot, facing the nave.
    var altars = church.Furniture.Where(f => Benches.KindOf(f.AssetId) == BenchKind.Altar).ToList();
    if (altars.Count != 1) return Say($"the church stands {altars.Count} altars");
    if (church.Furniture.Any(f => f.AssetId == "console_table")) return Say("the church's desk is still there beside its altar");

    var altar = altars[0];
    // The altar must stand at 6,8 with rotation 1 on the ground level, the spot and facing of the
    // desk it replaced.
    if (altar.X != 6 || altar.Z != 8 || altar.Rotation != 1 || altar.Upper)
      return Say($"the altar stands at {altar.X},{altar.Z} turned {altar.Rotation}, not where the desk stood");

    // The design and the structure the starter places say the same.
    StructureDefinition? published = StructureLibrary.Find("church");
    if (published == null) return Say("no church in the structures");
    // Only the first four differences are printed, so the failure line stays short.
    List<string> apart = DesignSync.Differences(church, published);
    if (apart.Count > 0) return Say("the church's structure is not its design saved: " + string.Join("; ", apart.Take(4)));

    // Nothing else in the church moved for it.
    if (church.Furniture.Count(f => f.AssetId == "bench_backed") != 12 ||
        church.Furniture.Count(f => f.AssetId == "branding_brazier") != 1 ||
        church.Furniture.Count(f => f.AssetId == "wall_lantern_bracket") != 1)
      return Say("the church's other furniture moved");

    Console.WriteLine($"    the altar at {altar.X},{altar.Z} turned {altar.Rotation}; the church saves back to its structure");
    return true;
  }

  // ---------------- RL7: THE WIRE ----------------

  private static bool Wire()
  {
    // The block: 60 to 63, ending one below the inputs, and no id of the game's own list inside it.
    if (RelicMsg.First != 60 || RelicMsg.Last != 63
        || (byte)RelicMsg.TakeRelic != 60 || (byte)RelicMsg.RelicsTaken != 61
        || (byte)RelicMsg.OfferRelic != 62 || (byte)RelicMsg.AltarAnswer != 63)
      return Say("the relic messages are not ids 60-63 in order");
    var clash = Enum.GetValues<Belnozo.Online.Msg>().Where(m => (byte)m >= RelicMsg.First && (byte)m <= RelicMsg.Last).ToList();
    if (clash.Count > 0) return Say("the game's own ids use the relic block: " + string.Join(", ", clash));

    // Every message comes back as it went, behind its own id.
    static LiteNetLib.Utils.NetDataReader Sent(Action<LiteNetLib.Utils.NetDataWriter> write, Belnozo.Online.Msg id, out bool tagged)
    {
      var w = new LiteNetLib.Utils.NetDataWriter();
      write(w);
      var r = new LiteNetLib.Utils.NetDataReader(w.CopyData());
      tagged = r.GetByte() == (byte)id;
      return r;
    }
    var take = TakeRelic.Read(Sent(new TakeRelic { Key = "w:10,-4", X = 10.5f, Y = 70f, Z = -3.5f }.Write, RelicMsg.TakeRelic, out bool t1));
    if (!t1 || take.Key != "w:10,-4" || take.X != 10.5f || take.Y != 70f || take.Z != -3.5f)
      return Say("TakeRelic does not round-trip");
    var taken = RelicsTaken.Read(Sent(new RelicsTaken { Replace = true, Outcome = RelicOutcome.Taken, Line = "A RELIC", Keys = ["w:1,2", "w:3,4"] }.Write,
      RelicMsg.RelicsTaken, out bool t2));
    if (!t2 || !taken.Replace || taken.Outcome != RelicOutcome.Taken || taken.Line != "A RELIC" || !taken.Keys.SequenceEqual(new[] { "w:1,2", "w:3,4" }))
      return Say("RelicsTaken does not round-trip");
    var offer = OfferRelic.Read(Sent(new OfferRelic { Ability = "Leap" }.Write, RelicMsg.OfferRelic, out bool t3));
    if (!t3 || offer.Ability != "Leap") return Say("OfferRelic does not round-trip");
    var answer = AltarAnswer.Read(Sent(new AltarAnswer { Outcome = AltarOutcome.Raised, Ability = "Leap", Tier = 3, Line = "RAISED" }.Write,
      RelicMsg.AltarAnswer, out bool t4));
    if (!t4 || answer.Outcome != AltarOutcome.Raised || answer.Ability != "Leap" || answer.Tier != 3 || answer.Line != "RAISED")
      return Say("AltarAnswer does not round-trip");

    if (NetProtocol.Version < 42) return Say($"the protocol is version {NetProtocol.Version}, before the relics");

    // The client hears the two answers and nothing it sends; the server hears the two asks.
    if (!RemoteRelics.Handles(RelicMsg.RelicsTaken) || !RemoteRelics.Handles(RelicMsg.AltarAnswer)
        || RemoteRelics.Handles(RelicMsg.TakeRelic) || RemoteRelics.Handles(RelicMsg.OfferRelic))
      return Say("the client's relic routing takes the wrong messages");
    if (!Read("Online", "OnlineSession.cs").Contains("RemoteRelics.Handles(msg)", StringComparison.Ordinal))
      return Say("the client's dispatcher does not route the relic answers");
    string host = ReadServer("GameHost.cs");
    if (!host.Contains("RelicMsg.TakeRelic", StringComparison.Ordinal) || !host.Contains("RelicMsg.OfferRelic", StringComparison.Ordinal))
      return Say("the server's host does not route a take and an offer");
    return true;
  }

  // ---------------- HELPERS ----------------

  /// <summary>A source file of the game, as text; empty when it is not there.</summary>
  private static string Read(params string[] parts)
  {
    // Source files are found relative to the content root, one level up and then under
    // src/Belnozo. When the sources are not beside the content, Read returns empty text and
    // every Contains test on it fails.
    string root = Path.GetFullPath(Path.Combine(Paths.ContentRoot, "..", "src", "Belnozo"));
    string path = Path.Combine(new[] { root }.Concat(parts).ToArray());
    return File.Exists(path) ? File.ReadAllText(path) : "";
  }

  private static string ReadServer(string file)
  {
    // The server's sources are looked for beside the client's, under src/Belnozo.Server, and a
    // missing file reads as empty text.
    string path = Path.GetFullPath(Path.Combine(new[] { Paths.ContentRoot, "..", "src", "Belnozo.Server" }.Concat(new[] { file }).ToArray()));
    return File.Exists(path) ? File.ReadAllText(path) : "";
  }

  /// <summary>
  /// Prints the reason indented under the check's line and returns false, so a failing check can
  /// end with "return Say(...)".
  /// </summary>
  private static bool Say(string why) { Console.WriteLine("    " + why); return false; }

  private static int Check(string name, Func<bool> test)
  {
    bool ok;
    // A check that throws counts as a failure with its exception printed, so one broken check
    // cannot stop the checks after it.
    try { ok = test(); } catch (Exception ex) { Console.WriteLine($"  ERROR  {name}: {ex}"); return 1; }
    Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
    return ok ? 0 : 1;
  }
}
