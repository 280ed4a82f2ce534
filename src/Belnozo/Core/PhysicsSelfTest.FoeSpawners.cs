/*
 * Runs self-checks that each add one to a failure count when they fail. They cover how a mob
 * library splits into creatures and NPC foes, the POI and dungeon benches placing and cycling a
 * foe pack, and what a foe placed from a spawner card carries. The bench checks work by drawing
 * frames into a UiRenderer and Widgets, finding a label's centre, clicking there and drawing
 * again, then reading the blueprint. Helpers load the shipped item and mob library, find the
 * slowest raw food, and run rename checks in a scratch folder whose global settings are put back
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// Self-checks that report how many of them failed.
/// </summary>
public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Spawner checks: which mobs a spawner offers as creatures or as NPC
    /// foes, how the POI and dungeon benches place and cycle a foe pack, and
    /// what a foe placed from a spawner card carries.
    /// </summary>
    public static int RunFoeSpawnerChecks()
    {
        // Each Check returns one when its body returns false, so the total is the number of failed
        // checks, from zero to four here.
        int failures = 0;
        failures += Check("a spawner stands up creatures or NPC foes, and a press walks only its own family", () =>
        {
            MobDatabase mobs = FoeLibrary(true);
            // With the foe library, "wolf" and "wolfish" must be creatures, the two foe ids must
            // be foes, and "baker" must be in neither list.
            List<string> creatures = SpawnerFamilies.Creatures(mobs);
            List<string> foes = SpawnerFamilies.Foes(mobs);
            if (!creatures.Contains("wolf") || !creatures.Contains("wolfish") || creatures.Contains("zz_bandit") || creatures.Contains("aa_raider") || creatures.Contains("baker"))
            {
                Console.WriteLine("    creatures: [" + string.Join(", ", creatures) + "]");
                return false;
            }
            // The expected order, zz_bandit before aa_raider, is not alphabetical by id, so the
            // check pins down an order other than an id sort.
            if (foes.Count != 2 || foes[0] != "zz_bandit" || foes[1] != "aa_raider") { Console.WriteLine("    foes: [" + string.Join(", ", foes) + "]"); return false; }
            if (!SpawnerFamilies.IsFoe(mobs, "aa_raider") || SpawnerFamilies.IsFoe(mobs, "baker") || SpawnerFamilies.IsFoe(mobs, "wolf")) { Console.WriteLine("    a foe, a peaceful person and a wolf were told apart wrongly"); return false; }
            // With two foes, stepping wraps both ways: +1 from zz_bandit gives aa_raider, +1 from
            // aa_raider wraps back to zz_bandit, and -1 from zz_bandit wraps to aa_raider.
            if (SpawnerFamilies.Step(mobs, "zz_bandit", 1) != "aa_raider" || SpawnerFamilies.Step(mobs, "aa_raider", 1) != "zz_bandit" || SpawnerFamilies.Step(mobs, "zz_bandit", -1) != "aa_raider")
            {
                Console.WriteLine("    a press on a foe pack left the foes");
                return false;
            }
            string id = "wolf";
            // Stepping twice as many times as there are creatures goes round the creature cycle at
            // least twice from "wolf", so a step that leaked into the foes or the peaceful "baker"
            // would show.
            for (int i = 0; i < creatures.Count * 2; i++)
            {
                id = SpawnerFamilies.Step(mobs, id, 1);
                if (id == "zz_bandit" || id == "aa_raider" || id == "baker")
                {
                    Console.WriteLine("    pressing through the creatures landed on " + id);
                    return false;
                }
            }
            // Switch goes from a creature to the first foe and from a foe to "wolf", and must give
            // null when the library has no foe to switch to.
            return SpawnerFamilies.Switch(mobs, "wolfish") == "zz_bandit" && SpawnerFamilies.Switch(mobs, "aa_raider") == "wolf" && SpawnerFamilies.Switch(FoeLibrary(false), "wolf") == null;
        });
        failures += Check("the POI bench places a pack of NPC foes: its own rack tool, a card that walks foes, and no SIZE for a person", () =>
        {
            // A Guid in the folder name keeps the scratch libraries of separate runs apart.
            string folder = Path.Combine(Path.GetTempPath(), "belnozo_foes_poi_" + Guid.NewGuid());
            UiRenderer ui = new UiRenderer();
            Widgets widgets = new Widgets(ui);
            PoiForgeScreen screen = ScreenWithAReadyPoi(FoeLibrary(true), ui, widgets, folder);
            screen.Draw(0, 0);
            // Each later frame begins afresh, as the game's own frame does, so no text is drawn twice over itself.
            void Frame() { ui.Begin(TalkWidth, TalkHeight); widgets.BeginFrame(new Vector2(-1f, -1f)); screen.Draw(TalkWidth, TalkHeight); }
            // CentreOf gives null when no drawn text matches, so this proves the rack drew a FOE
            // SPAWNER tool.
            Vector2? spawnerTool = CentreOf(ui, "FOE SPAWNER");
            if (spawnerTool is null)
            {
                Console.WriteLine("    the rack has no FOE SPAWNER");
                return false;
            }
            Shoot(screen, ui, widgets, Frame);

            // Exactly one spawner must be placed, and its mob must be zz_bandit, the first entry
            // Foes returned above.
            PoiBlueprint placed = screen.OpenForChecks;
            if (placed.Spawners.Count != 1 || placed.Spawners[0].Mob != "zz_bandit")
            {
                Console.WriteLine("    a press with FOE SPAWNER placed [" + string.Join(", ", placed.Spawners.Select(s => s.Mob)) + "]");
                return false;
            }
            // Later checks read this same object, so the card's presses are expected to change it
            // in place rather than replace it.
            PoiSpawner pack = placed.Spawners[0];
            string words = string.Join(" | ", ReadBack(ui).Select(w => w.Text));
            // A person has no SIZE row; the card shows "PEOPLE: ONE SIZE" instead.
            if (!words.Contains("FOE SPAWNER 1") || !words.Contains("NPC FOES") || !words.Contains("PEOPLE: ONE SIZE")) { Console.WriteLine("    the foe pack's card reads: " + words); return false; }

            spawnerTool = CentreOf(ui, "BANDIT");
            if (spawnerTool is null) { Console.WriteLine("    the card does not name the bandit"); return false; }
            // The pack is checked after one more frame is drawn, so the press and the redrawn card
            // both show before any check reads them.
            widgets.Click(spawnerTool.Value, false);
            Frame();
            if (pack.Mob != "aa_raider") { Console.WriteLine("    a press on the pack walked from the bandit to " + pack.Mob); return false; }
            // The health override is set before the family is turned back, so the next check can
            // prove the turn keeps numbers the card set.
            pack.Override.HealthPoints = 77f;
            // Pressing the family row, labelled NPC FOES, should turn the pack into creatures,
            // landing on "wolf" as Switch does.
            spawnerTool = CentreOf(ui, "NPC FOES");
            if (spawnerTool is null) { Console.WriteLine("    the card has no SPAWNS row"); return false; }
            widgets.Click(spawnerTool.Value, false);
            Frame();
            words = string.Join(" | ", ReadBack(ui).Select(w => w.Text));
            // The label must lose its FOE prefix: "SPAWNER 1" is present while "FOE SPAWNER 1" is
            // not.
            if (pack.Mob != "wolf" || pack.Override.HealthPoints != 77f || !words.Contains("SPAWNER 1") || words.Contains("FOE SPAWNER 1") || !words.Contains("CREATURES")) { Console.WriteLine($"    turned back, the pack is {pack.Mob} with HP {pack.Override.HealthPoints}: {words}"); return false; }

            // A second bench gets its own renderer and widgets over a library with no foe; Shoot
            // returns without pressing if FOE SPAWNER is not drawn, and either way no spawner may
            // be placed.
            UiRenderer emptyUi = new UiRenderer();
            Widgets emptyWidgets = new Widgets(emptyUi);
            PoiForgeScreen emptyScreen = ScreenWithAReadyPoi(FoeLibrary(false), emptyUi, emptyWidgets, folder);
            Shoot(emptyScreen, emptyUi, emptyWidgets, () => { emptyUi.Begin(TalkWidth, TalkHeight); emptyWidgets.BeginFrame(new Vector2(-1f, -1f)); emptyScreen.Draw(TalkWidth, TalkHeight); });
            if (emptyScreen.OpenForChecks.Spawners.Count != 0) { Console.WriteLine("    FOE SPAWNER placed a pack with no foe in the library"); return false; }
            return true;
        });
        failures += Check("a dungeon spawner card turns its pack into NPC foes and back, and its mob press walks foes only", () =>
        {
            UiRenderer ui = new UiRenderer();
            Widgets widgets = new Widgets(ui);
            string folder = Path.Combine(Path.GetTempPath(), "belnozo_foes_dungeon_" + Guid.NewGuid());
            MobDatabase mobs = FoeLibrary(true);
            DungeonForgeScreen forge = new DungeonForgeScreen(widgets, new DungeonDatabase(Path.Combine(folder, "dungeons")), new DungeonRoomDatabase(Path.Combine(folder, "rooms")), mobs, new ItemDatabase(Path.Combine(folder, "items"), true), new AssetDatabase(Path.Combine(folder, "assets")));
            DungeonBlueprint open = new DungeonBlueprint { Name = "Checked" };
            DungeonSpawner pack = new DungeonSpawner { Mob = "wolf" };
            open.Spawners.Add(pack);
            // The layout is asked for at width 360, the same width PressSpawnerCell draws the card
            // at, and is keyed by cell name; ToDictionary throws if two cells share a name.
            Dictionary<string, (string, float, float, float, float)> cells = DungeonForgeScreen.SpawnerCardLayout(360f).ToDictionary(b => b.Item1);

            // The presses trace wolf, family to zz_bandit, mob to aa_raider, mob wrapping back to
            // zz_bandit, then family back to wolf.
            PressSpawnerCell(ui, widgets, forge, open, pack, cells, "family");
            if (pack.Mob != "zz_bandit") { Console.WriteLine("    CREATURES pressed turned the wolves into " + pack.Mob); return false; }
            PressSpawnerCell(ui, widgets, forge, open, pack, cells, "mob");
            if (pack.Mob != "aa_raider") { Console.WriteLine("    the mob press walked the bandit to " + pack.Mob); return false; }
            PressSpawnerCell(ui, widgets, forge, open, pack, cells, "mob");
            if (pack.Mob != "zz_bandit") { Console.WriteLine("    the mob press walked the raider to " + pack.Mob); return false; }
            PressSpawnerCell(ui, widgets, forge, open, pack, cells, "family");
            return pack.Mob == "wolf";
        });
        failures += Check("an NPC foe placed from a spawner card is a hostile, armed person carrying every number the card set", () =>
        {
            // The design carries a musket, a cap and a sword that the card does not mention, so
            // the check can see which values come from the design and which from the card.
            MobBlueprint bandit = new MobBlueprint { Id = "bandit", Name = "Bandit", IsNpc = true, Hostile = true, Aggressive = true, HealthPoints = 40f, DamagePoints = 5f, ChaseSpeedMetres = 3f, AttackInterval = 1.5f, RangedWeapon = "musket", ArmourItemIds = new List<string> { "leather_cap" }, WeaponItemId = "worn_shortsword" };
            MobStatOverride card = new MobStatOverride { HealthPoints = 77f, DamagePoints = 9f, ChaseSpeedMetres = 5.5f, AttackInterval = 0.9f, SizeMultiplier = 2f, WeaponItemId = "forged_sword_2", Name = "Road Captain" };
            // Place returns the kind the world uses and, through held, the blueprint the foe
            // carries its gear and name on.
            MobKind placed = card.Place(bandit, null, out MobBlueprint held);

            List<string> failure = new List<string>();
            if (!placed.IsNpc || !placed.Hostile) { failure.Add($"placed as npc {placed.IsNpc}, hostile {placed.Hostile}"); }
            if (placed.BaseHealth != 77f) { failure.Add($"health {placed.BaseHealth}"); }
            if (placed.BaseDamage != 9f) { failure.Add($"damage {placed.BaseDamage}"); }
            if (MathF.Abs(placed.ChaseSpeedMetres - 5.5f) > 1e-3f) { failure.Add($"speed {placed.ChaseSpeedMetres}"); }
            if (MathF.Abs(placed.AttackInterval - 0.9f) > 1e-3f) { failure.Add($"swing {placed.AttackInterval}"); }
            // The card asks for SizeMultiplier 2, yet a person must still stand 1.8 m.
            if (placed.HeightMetres != 1.8f) { failure.Add($"a person stood {placed.HeightMetres}m"); }
            // Neither the design nor the card sets a notice range, yet the placed foe must have
            // one above zero.
            if (placed.AggroRangeMetres <= 0f) { failure.Add("no notice at all"); }
            if (held.WeaponItemId != "forged_sword_2") { failure.Add($"holding {held.WeaponItemId}"); }
            // Fields the card leaves unset must come through from the design unchanged.
            if (!held.Hostile || held.RangedWeapon != "musket" || !held.ArmourItemIds.Contains("leather_cap")) { failure.Add("the card dropped what the design is: hostile, its musket, its armour"); }
            if (held.Name != "Road Captain") { failure.Add($"named {held.Name}"); }
            if (failure.Count > 0) { Console.WriteLine("    " + string.Join("; ", failure)); return false; }
            return true;
        });
        return failures;
    }

    /// <summary>A POI bench over scratch libraries in the folder, with a place open on it and a fresh frame begun.</summary>
    private static PoiForgeScreen ScreenWithAReadyPoi(MobDatabase mobs, UiRenderer ui, Widgets widgets, string folder)
    {
        PoiForgeScreen screen = new PoiForgeScreen(widgets,
            new PoiDatabase(Path.Combine(folder, "pois")),
            new DungeonDatabase(Path.Combine(folder, "dungeons")),
            mobs,
            new ItemDatabase(Path.Combine(folder, "items"), true),
            new AssetDatabase(Path.Combine(folder, "assets")));
        // The blueprint is opened at full size so the bench has a place to drop a spawner on.
        screen.EditForChecks(new PoiBlueprint { Id = "foes", Name = "Foes", Size = PoiSize.Full });
        // The frame is begun here so the caller's first draw lands in a frame.
        ui.Begin(TalkWidth, TalkHeight);
        widgets.BeginFrame(new Vector2(-1f, -1f));
        return screen;
    }

    /// <summary>
    /// Arms FOE SPAWNER on the bench's rack and presses the middle of its plane, the way a
    /// pointer does, drawing a frame before each press and one after.
    /// </summary>
    private static void Shoot(PoiForgeScreen screen, UiRenderer ui, Widgets widgets, Action draw)
    {
        // A first frame draws the rack so CentreOf can find the tool's label.
        draw();
        if (CentreOf(ui, "FOE SPAWNER") is not { } tool)
        {
            return;
        }
        widgets.Click(tool, false);
        // A frame after arming lets the bench take the tool before the pointer arrives.
        draw();
        (float x, float y, float w, float h) = screen.ViewportForChecks;
        // For a viewport of (100, 50, 400, 300) the press lands at (300, 200).
        Vector2 middle = new Vector2(x + w * 0.5f, y + h * 0.5f);
        // Move, down and up are sent in that order, as a real pointer gives them.
        screen.OnPointerMove(middle);
        screen.OnPointerDown(middle);
        screen.OnPointerUp(middle);
        draw();
    }

    /// <summary>Draws one spawner card at (100, 200) in a fresh frame and presses the middle of its named cell.</summary>
    private static void PressSpawnerCell(UiRenderer ui, Widgets widgets, DungeonForgeScreen forge, DungeonBlueprint open, DungeonSpawner pack, Dictionary<string, (string, float, float, float, float)> cells, string cell)
    {
        // Each press gets a fresh frame, so earlier presses leave no drawn widgets behind.
        ui.Begin(TalkWidth, TalkHeight);
        widgets.BeginFrame(new Vector2(-1f, -1f));
        forge.DrawSpawnerCardForChecks(100f, 200f, 360f, open, pack);
        (_, float x, float y, float w, float h) = cells[cell];
        // Cell offsets are relative to the card's corner; a cell at (10, 20) sized 60 by 16 is
        // pressed at (140, 228).
        widgets.Click(new Vector2(100f + x + w * 0.5f, 200f + y + h * 0.5f), false);
    }
    #region Pantry

    /// <summary>The whole item and mob library, loaded from the data folder, with food ensured for the mobs.</summary>
    private static (ItemDatabase Db, MobDatabase Mobs) Pantry()
    {
        // Unlike the scratch checks, the pantry reads the game's real data folders.
        MobDatabase mobs = new MobDatabase(Paths.Mobs);
        mobs.Load();
        ItemDatabase items = new ItemDatabase(Paths.Items, true);
        items.Load();
        // Food is ensured only after both libraries have loaded, since it is made for the loaded
        // mobs.
        items.EnsureFood(mobs);
        return (items, mobs);
    }

    private static Oven Stoked()
    {
        // The oven is given 99 fuel before anything is put in it.
        Oven oven = new Oven();
        oven.AddFuel(99);
        return oven;
    }

    /// <summary>The raw food that takes longest to cook at its own cooking level, or null when there is none.</summary>
    private static (ItemDefinition Definition, int Level, float Seconds)? SlowestCut(ItemDatabase items)
    {
        (ItemDefinition Definition, int Level, float Seconds)? slowest = null;
        foreach (ItemDefinition candidate in items.All)
        {
            // Null entries and foods that are not raw are skipped.
            if (candidate?.Food is not { Raw: true } food)
            {
                continue;
            }
            float seconds = Larder.CookSecondsFor(food.CookSeconds, food.CookLevel);
            // Only a strictly longer time replaces the current pick, so on a tie the earlier item
            // wins: times 30, 45, 45 pick the first 45.
            if (slowest is not null && seconds <= slowest.Value.Seconds)
            {
                continue;
            }
            slowest = (candidate, food.CookLevel, seconds);
        }
        return slowest;
    }

    #endregion

    #region Forge names

    /// <summary>
    /// The rename flow on the weapon and armour benches, each run over its
    /// own scratch library.
    /// </summary>
    private static int RunForgeNameChecks()
    {
        int failures = 0;
        // Each rename check runs inside WithNamingScratch, so it starts on an empty library and a
        // closed bench session.
        failures += Check("a name typed at a weapon bench stays with the design it was typed for: nothing put on the bench after it wears it, CLONE names only its copy, and a design left on the bench keeps its own", () =>
            WithNamingScratch((library, ui, widgets) =>
            {
                ForgeScreen forge = new ForgeScreen(widgets, library);
                return NamesStayWithTheirDesigns(new NamingBench
                {
                    Name = "weapon bench",
                    Bench = BenchKind.Weapon,
                    First = "SWORD",
                    Other = "AXE",
                    Taught = new[] { Trainings.For(ForgeWeaponKind.Sword), Trainings.For(ForgeWeaponKind.Axe) },
                    Drawing = (id, name) =>
                    {
                        // Drawing makes a finished library item with the given id and name, a
                        // sword with six wood parts.
                        ForgeDesign design = new ForgeDesign(ForgeWeaponKind.Sword);
                        Fill(design, ForgeMaterial.Wood, 6);
                        ItemDefinition made = design.ToItemDefinition();
                        made.Id = id;
                        made.Name = name;
                        return made;
                    },
                    Tab = forge,
                    ReloadMine = forge.ReloadMine,
                    Draw = (width, height) => forge.Draw(width, height),
                    StartFirst = () => forge.StartDesignForChecks(ForgeWeaponKind.Sword),
                    StartOther = () => forge.StartDesignForChecks(ForgeWeaponKind.Axe),
                    Lay = wanted =>
                    {
                        ForgeDesign? design = forge.DesignForChecks;
                        if (design == null)
                        {
                            // With no design open nothing can be laid, so the count is zero.
                            return 0;
                        }
                        int before = design.FilledCells().Count();
                        // Wood is laid along row 0 on every column right of the core while both
                        // its top and bottom cells belong to the handle, stopping at the first
                        // column that fails.
                        for (int column = design.CoreColumn + 1; column < design.Width && design.IsHandleCell(column, 0) && design.IsHandleCell(column, design.Height - 1); column++)
                        {
                            _ = design.TryPlace(column, 0, ForgeLayer.Middle, ForgeMaterial.Wood);
                        }
                        Fill(design, ForgeMaterial.Wood, wanted);
                        // The count is taken from filled cells before and after, so it includes
                        // the handle cells as well as those Fill laid, and may differ from wanted.
                        return design.FilledCells().Count() - before;
                    },
                    OwnName = () => forge.DesignForChecks?.ToItemDefinition().Name,
                    Pick = (here, wanted) => forge.PickForChecks(here, wanted),
                    Clone = wanted => forge.CloneForChecks(wanted),
                    EditDesign = item => forge.EditDesign(item),
                    Craft = () => forge.CraftForChecks(),
                    SaveDesign = () => forge.SaveDesignForChecks(),
                    Typing = () => forge.IsTyping,
                    Type = letter => forge.OnCharacter(letter),
                    Press = key => forge.OnKeyDown(key),
                    Finished = handler => forge.ForgeCompleted += handler
                }, library, ui, widgets);
            }));

        failures += Check("a name typed at an armour bench stays with the design it was typed for: nothing put on the bench after it wears it, CLONE names only its copy, and a design left on the bench keeps its own", () =>
            WithNamingScratch((library, ui, widgets) =>
            {
                ArmourForgeScreen forge = new ArmourForgeScreen(widgets, library);
                return NamesStayWithTheirDesigns(new NamingBench
                {
                    Name = "armour bench",
                    Bench = BenchKind.Armour,
                    First = "HELMET",
                    Other = "BOOTS",
                    Taught = new[] { Trainings.For(ArmourPieceKind.Helmet), Trainings.For(ArmourPieceKind.Boots) },
                    Drawing = (id, name) =>
                    {
                        ArmourForgeDesign design = new ArmourForgeDesign(ArmourPieceKind.Helmet);
                        // Six parts on the inner shell give the helmet enough to become an item.
                        LayOnInnerShell(design, 6);
                        ItemDefinition made = design.ToItemDefinition();
                        made.Id = id;
                        made.Name = name;
                        return made;
                    },
                    Tab = forge,
                    ReloadMine = forge.ReloadMine,
                    Draw = (width, height) => forge.Draw(width, height),
                    StartFirst = () => forge.StartDesignForChecks(ArmourPieceKind.Helmet),
                    StartOther = () => forge.StartDesignForChecks(ArmourPieceKind.Boots),
                    Lay = wanted => forge.DesignForChecks is { } design ? LayOnInnerShell(design, wanted) : 0,
                    OwnName = () => forge.DesignForChecks?.ToItemDefinition().Name,
                    Pick = (here, wanted) => forge.PickForChecks(here, wanted),
                    Clone = wanted => forge.CloneForChecks(wanted),
                    EditDesign = item => forge.EditDesign(item),
                    Craft = () => forge.CraftForChecks(),
                    SaveDesign = () => forge.SaveDesignForChecks(),
                    Typing = () => forge.IsTyping,
                    Type = letter => forge.OnCharacter(letter),
                    Press = key => forge.OnKeyDown(key),
                    Finished = handler => forge.ForgeCompleted += handler
                }, library, ui, widgets);
            }));
        return failures;
    }

    /// <summary>Lays wood on the front face of an armour design's innermost layer, row by row, until the given many parts are down or the face is full, and returns how many were placed.</summary>
    private static int LayOnInnerShell(ArmourForgeDesign design, int wanted)
    {
        (int X0, int X1, int Y0, int Y1, _, _) = design.LayerBox(0);
        // Box bounds are inclusive: X0 = 2 and X1 = 5 give four columns, x from 0 to 3.
        int placed = 0;
        for (int y = 0; y <= Y1 - Y0 && placed < wanted; y++)
        {
            for (int x = 0; x <= X1 - X0 && placed < wanted; x++)
            {
                (int X, int Y, int Z) = design.FaceCell(ArmourFace.Front, 0, x, y);
                // Only placements TryPlace accepts count, so a full face returns fewer than
                // wanted.
                if (design.TryPlace(X, Y, Z, ForgeMaterial.Wood))
                {
                    placed++;
                }
            }
        }
        return placed;
    }

    /// <summary>
    /// Runs a naming check over an empty library in a scratch folder, then
    /// closes the bench session, puts back the player-items path, clears the
    /// bench line and deletes the folder.
    /// </summary>
    private static bool WithNamingScratch(Func<ItemDatabase, UiRenderer, Widgets, bool> run)
    {
        // The check fails at once if a session is already open, before touching any path or
        // folder.
        if (BenchSession.Active)
        {
            Console.WriteLine("    FLOOR: a bench session was already open, so nothing here would be a fresh bench");
            return false;
        }
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_forgename_" + Guid.NewGuid().ToString("N"));
        // The current override is kept so the finally block can put it back.
        string? restore = Paths.PlayerItemsOverride;
        try
        {
            // Player items go to a shelf inside the scratch folder, away from the real one.
            Paths.PlayerItemsOverride = Path.Combine(folder, "shelf");
            UiRenderer ui = new UiRenderer();
            return run(new ItemDatabase(Path.Combine(folder, "library"), false), ui, new Widgets(ui));
        }
        finally
        {
            // Cleanup runs whether the check passes, fails or throws: the session is closed, the
            // override put back and the bench line cleared before the folder is deleted.
            BenchSession.Close();
            Paths.PlayerItemsOverride = restore;
            ForgeChrome.BenchLine = null;
            ForgeChrome.BenchLineAction = null;
            // Any error deleting the scratch folder is swallowed so it cannot fail the check.
            try { Directory.Delete(folder, true); } catch { }
        }
    }

    #endregion
}
