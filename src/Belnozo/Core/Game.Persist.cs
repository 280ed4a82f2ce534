using System.Numerics;
using System.Text.Json;
using Belnozo.Audio;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.OpenGL;
using Silk.NET.Input;
using Silk.NET.Windowing;

namespace Belnozo.Core;

public sealed partial class Game
{
    // The wall chart within reach that still has country to show, if any.
    private Vector3? ReadableWallMap() { var spot = NearWallMap(); return spot is { } s && WallMap.WorthReading(_explored, s) ? s : null; }
    private Vector3? NearWallMap()
    {
        Vector3 eye = _player.Position;
        foreach (var (asset, wall, _, _) in VisibleProps())
        {
            if (!WallMap.Is(asset)) continue;
            float dx = wall.X - eye.X, dy = wall.Y - eye.Y, dz = wall.Z - eye.Z;
            // Distance is compared squared against a reach of 4.5 units, so no square root is
            // taken. The first chart found in reach wins.
            if (dx * dx + dy * dy + dz * dz <= 4.5f * 4.5f) return wall;
        }
        return null;
    }
    // The tutorial prompts that may show this frame: pending, within their radius and in sight of the eye.
    private IReadOnlyList<LiveTutorial> LiveTutorials()
    {
        // The list is built only when the first prompt qualifies. With none, the shared empty
        // array is returned and no allocation happens each frame.
        List<LiveTutorial> list = null;
        Vector3 eye = DoorEye;
        foreach (var (asset, wall, _, _) in VisibleProps())
        {
            Tutorial? pending = _tutorials.Pending(asset);
            if (pending is not { } tutorial) continue;
            float radius = tutorial.Radius;
            float dx = wall.X - eye.X, dy = wall.Y - eye.Y, dz = wall.Z - eye.Z;
            if (dx * dx + dy * dy + dz * dz > radius * radius) continue;
            var (height, footprint) = PropBounds(asset);
            // The prompt sits at the prop's computed height, and the sight test aims at that
            // raised point rather than the prop's base.
            Vector3 center = wall + new Vector3(0f, height, 0f);
            // A prompt hidden behind solid blocks is skipped, so tips never show through walls.
            if (!EntityManager.Sighted(eye, Tutorials.SightTarget(center, eye, IsleJumpSnap), (x, y, z) => Blocks.IsSolid(_world.GetBlock(x, y, z)))) continue;
            // A wall map with nothing left to show gets no prompt.
            if (WallMap.Is(asset) && !WallMap.WorthReading(_explored, wall)) continue;
            (list ??= new()).Add(new(center, footprint, tutorial));
        }
        // The farm lesson is added apart from the props, since it does not come from a visible
        // structure.
        if (FarmLessonNow() is { } farm) (list ??= new()).Add(farm);
        return list ?? (IReadOnlyList<LiveTutorial>)Array.Empty<LiveTutorial>();
    }
    // How tall and how wide one structure is, in world units, from its asset's cells. The footprint
    // is halved to a radius from the middle.
    private (float Height, System.Numerics.Vector2 Footprint) PropBounds(string assetId)
    {
        Items.AssetBlueprint asset = BuildingDesign.ResolveAsset.Invoke(assetId);
        // An asset that can't be resolved, or one with no cells, still gets a half-unit bound at
        // ground level. That keeps the Max and Min calls off an empty set.
        if (asset == null || asset.Cells.Count == 0) return (0f, new(0.5f, 0.5f));
        // The footprint side is the wider of the X and Z extents, so a long prop gets a square
        // bound big enough for either turn. The Y extent is the height in cells. Each cell is a
        // quarter unit. For example, X 0..3, Z 0..1, Y 0..7 with MountCells 2 gives spanX 4 and
        // spanZ 8. That makes the height (2 + 4) × 0.25 = 1.5 and the footprint (0.5, 1.0).
        int spanX = System.Math.Max(
            asset.Cells.Max(c => c.X) - asset.Cells.Min(c => c.X) + 1,
            asset.Cells.Max(c => c.Z) - asset.Cells.Min(c => c.Z) + 1);
        int spanZ = asset.Cells.Max(c => c.Y) - asset.Cells.Min(c => c.Y) + 1;
        return ((asset.MountCells + spanZ * 0.5f) * 0.25f, new(spanX * 0.5f * 0.25f, spanZ * 0.5f * 0.25f));
    }

    // Reads the wall chart in reach: the country around it fills in on the map and the log says how much.
    // False when there is none to read.
    private bool ReadWallMap() { if (ReadableWallMap() is not { } Spot) return false;
        int filled = WallMap.Read(_explored, Spot);
        _tutorials.Finish("wall_map");                    // the lesson ends once the chart is read
        Told($"THE CHART FILLS IN {filled} SQUARE(S) OF COUNTRY");
        Sfx.Play("pickup", 0.6f);                            // a page settling flat
        return true;
    }
    private float MountainDrag() => VehicleKeeper.MountainDragFor(_player, _vehicles.Riding, _world);
    // The heights at which footing is gone: on foot, and lower for a ground vehicle.
    private static int FootingLine => 300;
    internal static float FootingDragFor(bool mountainous, bool riding) => !mountainous || riding ? 1f : 0.8f;
    private static int CarFootingLine => 230;

    // The ground itself, applied every frame: the footing the player is walking on and how far they can reach
    // to put a foot up.
    private void ApplyMountainFooting() => ApplyFooting(_player, _world, _vehicles.Riding, _underfoot);

    // The static form, so the footing can be read without standing in a game.
    public static void ApplyFooting(Player player, VoxelWorld world, Vehicle ridingVehicle, System.Collections.Generic.List<Belnozo.World.Features.WorldFeature> underfoot)
    {
        Biome biome = world.Generator.NaturalBiome((int)player.Position.X, (int)player.Position.Z);
        // The tunnel test is passed as a delegate, so the feature lookup runs only when the biome
        // is mountainous.
        bool mountainous = MountainFooting(biome, () => InTunnel(world, player.Position, underfoot));
        // Rimefall ice grips less.
        player.GroundGrip = biome == Biome.Rimefall ? 0.25f : 1f;
        // Off the mountains, reach and drag are set back to full, so values from a climb never
        // carry over onto flat ground.
        if (!mountainous) { player.StepReach = 1f; player.GroundDrag = 1f; return; }
        // A flying machine counts as not riding here, so it climbs under the on-foot line.
        bool riding = ridingVehicle?.Machine is { Flies: false };
        player.GroundDrag = FootingDragFor(mountainous, ridingVehicle != null);
        // Step reach falls off with height above the foot of the slopes, sooner for a ground vehicle.
        int line = riding ? CarFootingLine : FootingLine;
        // Step reach shrinks linearly from full at height 160 to none at the footing line. On foot
        // the line is 300, so Y 230 gives climb 70/140 = 0.5 and reach 0.5. In a ground vehicle
        // the line is 230, so Y 230 gives 70/70 = 1 and reach 0. The clamp keeps reach between 0
        // and 1 below 160 and above the line. The Max(1, …) keeps the divisor positive if a line
        // is ever set at or under 160.
        float climb = (player.Position.Y - 160f) / MathF.Max(1f, line - 160);
        player.StepReach = 1f - Math.Clamp(climb, 0f, 1f);
    }

    // A pass is a mountain wall with a hole in it, so the footing comes off inside a tunnel.
    // The static form, so it can be tested without a whole game running.
    internal static bool MountainFooting(Biome biome, System.Func<bool> inTunnel)
        => (biome == Biome.Mountains || biome == Biome.MegaMountains) && !inTunnel();

    private bool InTunnel(Vector3 feet) => InTunnel(_world, feet, _underfoot);
    private static bool InTunnel(VoxelWorld world, Vector3 feet, System.Collections.Generic.List<Belnozo.World.Features.WorldFeature> underfoot)
    {
        int x = (int)MathF.Floor(feet.X), z = (int)MathF.Floor(feet.Z);
        // Features touching the single column under the feet are gathered into the shared list.
        // That list is reused every frame rather than allocated again.
        world.Generator.Features.Collect(new Belnozo.World.Features.RectI(x, z, x, z), underfoot);
        foreach (Belnozo.World.Features.WorldFeature feature in underfoot)
            if (feature is TunnelFeature tunnel && tunnel.Bore.Holds(feet)) return true;
        return false;
    }

    // The village the player is inside of, if any.
    private SettlementSite? SiteUnder(Vector3 at)
        => _world.Generator.Settlements.SiteAt((int)MathF.Floor(at.X), (int)MathF.Floor(at.Z));

    // An oven is keyed like a mill; the legacy key is the village's coordinates.
    internal static string OvenPlace(Vector3 range) => MillPlace(range);
    /// <summary>
    /// Outside a village the legacy key is the empty string.
    /// </summary>
    internal static string LegacyOvenPlace(SettlementSite? site) => site is { } s ? $"{s.X},{s.Z}" : "";

    // Moves the player beside the plaza of the nearest village. Offline only.
    private void TeleportToNearestVillage()
    {
        if (!_worldStarted || Online) return;
        Vector3 at = _player.Position;
        // The search for a village reaches only as far as the last argument allows. Beyond that,
        // nothing happens and no message is shown.
        SettlementSite? site = _world.Generator.Settlements.Nearest((int)MathF.Floor(at.X), (int)MathF.Floor(at.Z), 6);
        if (site is not { } found) return;

        // The player lands east of the village centre, at half the plaza radius, and two blocks
        // above its ground height. That way they arrive on the plaza and not inside the middle
        // building.
        int plaza = SettlementSites.PlazaRadiusFor(found) / 2;
        _player.TeleportTo(new Vector3(found.X + plaza + 0.5f, found.GroundY + 2f, found.Z + 0.5f));
        // Terrain ahead of the new position is planned right after the jump, before any other
        // system reacts to it.
        PlanAheadOf(_player.Position);
        _dungeons.SettleIfLeft(_player);
        _pause.NoteTeleported(found.Name);
        Console.WriteLine($"Teleported to {found.Name} at ({found.X}, {found.Z}).");
    }

    // The screens that sit under the player's tab bar.
    private static bool IsPlayerTab(Screen screen) => screen is Screen.Inventory or Screen.Map or Screen.Levels or Screen.Jobs or Screen.Skills or Screen.Journal or Screen.Social;

    // The tab bar's page for a screen, and back. Anything that isn't one of the tabs maps to the bag.
    private static Screen ScreenOf(PlayerTab tab) => tab switch { PlayerTab.Map => Screen.Map, PlayerTab.Levels => Screen.Levels, PlayerTab.Jobs => Screen.Jobs, PlayerTab.Skills => Screen.Skills, PlayerTab.Journal => Screen.Journal, PlayerTab.Social => Screen.Social, _ => Screen.Inventory };
    private Vector3? JournalNextStart => _hud.QuestGiver is { } giver ? giver.Feet : _hud.QuestMarkAt;
    private static PlayerTab PlayerTabOf(Screen screen) => screen switch { Screen.Map => PlayerTab.Map, Screen.Levels => PlayerTab.Levels, Screen.Jobs => PlayerTab.Jobs, Screen.Skills => PlayerTab.Skills, Screen.Journal => PlayerTab.Journal, Screen.Social => PlayerTab.Social, _ => PlayerTab.Inventory };
    private static string SubtitleOf(Screen screen) => screen switch
    {
        Screen.Map => "DRAG TO PAN - WHEEL TO ZOOM - RIGHT-CLICK TO MARK - CLICK A PLACE YOU HAVE BEEN TO TRAVEL",
        Screen.Levels => "LEVELS GRANT POINTS FOR HEALTH, STAMINA AND DAMAGE - THE LIFE SKILLS LEVEL UP BY DOING",
        Screen.Jobs => "WORK IS TAKEN ON AND HANDED IN AT A TOWN BOARD",
        Screen.Social => "GROUPS AND FRIENDS",
        _ => "",
    };

    private void DrawPlayerBar(int uiWidth)
    {
        PlayerChrome.ShowSocial = Online;
        PlayerChrome.DrawTabs(_widgets, uiWidth, PlayerTabOf(_screen), SubtitleOf(_screen), tab =>
        {
            Screen screen = ScreenOf(tab);
            // Tab clicks and the close button do nothing while the bag lesson holds the screen.
            // Picking the tab already open does not reopen it.
            if (screen != _screen && !BagLessonHolds) OpenScreen(screen);
        }, () => { if (!BagLessonHolds) CloseScreen(); });
    }
    // The world holds still for the overlays that replace it, and isn't in play on the title.
    private bool Paused => !WorldInPlay || LessonHeld;
    // False while the title is up. Menu Vista is a demo seat, not a square in the quest.
    private bool WorldInPlay => _worldStarted && !_menuVista && _screen != Screen.MainMenu && (uint)((int)_screen - YardBehind) > 1u;

    // Which screens close with the character's death: the benches and prompts of the world, and the
    // player's own tabs.
    private static bool ShutsOnDeath(Screen screen) => screen switch
    {
        Screen.Pause or Screen.Dialogue or Screen.Trade or Screen.HomeDeed or Screen.Properties
            or Screen.TownBoard or Screen.JobBench or Screen.Oven or Screen.Mill or Screen.BedNote
            or Screen.UpdateNotes or Screen.Settler or Screen.Mayor or Screen.Storage or Screen.Homestead or Screen.Furnace
            or Screen.Altar => true,
        // The Building Forge only while a bench session has it.
        Screen.BuildingForge when Items.BenchSession.Active => true,
        _ when IsPlayerTab(screen) => true,
        _ => false,
    };

    // A window is up over the game that takes the input.
    private bool ModalOpen => _report?.IsOpen == true || _amount.IsOpen || _salvage.IsOpen || ChatOpen || ForgePromptUp || OfficialWindowUp;
    // Switches to a screen and readies it.
    private void OpenScreen(Screen screen)
    {
        // Online, only a gamemaker can open the portal.
        if (Online && screen == Screen.Portal && !OnlineGamemaker) return;
        if (!Online && screen == Screen.Social) return;          // no groups on your own save
        // Jobs is not a screen of its own here. It opens the journal at the town board page, which
        // is why the Jobs case below is never reached.
        if (screen == Screen.Jobs) { _journal.Show(JournalScreen.Page.TownBoard); screen = Screen.Journal; }
        // Map picking is stopped when leaving the map, so a pick can't carry over to another
        // screen.
        if (_screen == Screen.Map && screen != Screen.Map) _map.StopPicking();
        _screen = screen;
        switch (screen)
        {
            case Screen.Forge: _forge.ReloadMine(); break;
            case Screen.ArmourForge: _armourForge.ReloadMine(); break;
            case Screen.Pause: _pause.Reset(); break;
            case Screen.Inventory: _inventory.Reset(); break;
            case Screen.Levels: _levels.Reset(); break;
            case Screen.Character: _character.Open(); break;
            case Screen.Portal: _portal.Open(_player.Equipment.MainHand); OpenedPortal(); break;
            case Screen.Map:
                _map.Open(_world.Generator, _player.Position, [.. _homes.Deeds.Select(d => (d.X, d.Z))], _explored, _player.Level);
                _map.Graves = GraveMarks(); _map.ClearedPlaces = ClearedPlaceMarks(); _map.Homesteads = HomesteadMarks();
                break;
            case Screen.Jobs: _jobs.Reset(); break;
            case Screen.Skills: _skills.Reset(); break;
            case Screen.Social: OpenedSocial(); break;
            // The items are loaded before the journal is reset, because the Your items page counts
            // the bag.
            case Screen.Journal: _playerItems.Load(); _journal.Reset(); _scene?.WarmStructure("town_hall"); break;    // the Your items page counts the bag
            case Screen.QuestForge: _questForge.Open(); break;
            case Screen.QuestParty: break;
            case Screen.Settler: break;     // its own page, nothing to seed
            case Screen.Mayor: break;
            case Screen.Storage: break;
            case Screen.Homestead: break;   // what this settlement holds, as of when it was opened
            default: break;
        }
        // A bench takes the cursor: opened from the bag it frees the mouse, which the first click would
        // otherwise turn straight back into mining.
        SetMouseCaptured(screen == Screen.None);
    }

    // The Forge's tab for a screen, or null when the screen isn't one of them.
    private static ForgeTab? TabOf(Screen screen) => screen switch
    {
        Screen.Portal => ForgeTab.Portal, Screen.AssetForge => ForgeTab.Assets, Screen.DungeonForge => ForgeTab.Dungeons,
        Screen.PoiForge => ForgeTab.Pois, Screen.BiomeForge => ForgeTab.Biomes, Screen.MobForge => ForgeTab.Mobs,
        Screen.Vehicles => ForgeTab.Vehicles, Screen.Settlements => ForgeTab.Settlements, Screen.BuildingForge => ForgeTab.Buildings,
        Screen.ArmourForge => ForgeTab.Armour, Screen.Forge => ForgeTab.Weapons, Screen.QuestForge => ForgeTab.Quests, _ => null,
    };
    private static Screen ScreenOf(ForgeTab tab) => tab switch
    {
        ForgeTab.Assets => Screen.AssetForge, ForgeTab.Dungeons => Screen.DungeonForge, ForgeTab.Pois => Screen.PoiForge,
        ForgeTab.Biomes => Screen.BiomeForge, ForgeTab.Mobs => Screen.MobForge, ForgeTab.Vehicles => Screen.Vehicles,
        ForgeTab.Settlements => Screen.Settlements, ForgeTab.Buildings => Screen.BuildingForge, ForgeTab.Armour => Screen.ArmourForge,
        ForgeTab.Weapons => Screen.Forge, ForgeTab.Quests => Screen.QuestForge, _ => Screen.Portal,
    };

    // The bench that's open right now, by its tab, or null when the Forge isn't up.
    private IForgeTab CurrentTab => _screen switch
    {
        Screen.AssetForge => _assetForge, Screen.DungeonForge => _dungeonForge, Screen.PoiForge => _poiForge,
        Screen.BiomeForge => _biomeForge, Screen.MobForge => _mobForge, Screen.Vehicles => _vehicleForge,
        Screen.Settlements => _settlementForge, Screen.BuildingForge => _buildingForge, Screen.ArmourForge => _armourForge,
        Screen.Forge => _forge, Screen.QuestForge => _questForge, _ => null,
    };

    // The caption over every bench, so the same screen reads as whichever tool it's working for.
    private static string BenchTitle(Screen screen) => screen switch
    {
        Screen.AssetForge => "Asset Forge", Screen.DungeonForge => "Dungeon Forge", Screen.PoiForge => "POI Builder",
        Screen.BiomeForge => "World Control", Screen.Vehicles => "Vehicles", Screen.MobForge => "Mob Forge", Screen.Settlements => "Settlements", Screen.BuildingForge => "Building Forge", Screen.ArmourForge => "Armour Forge", Screen.Forge => "The Forge", Screen.QuestForge => "Town Needs", _ => "Item Stats",
    };
    private static string WhatIsOpen(Screen screen) => screen switch
    {
        Screen.AssetForge => "an asset is part-built", Screen.DungeonForge => "a dungeon is part-strung",
        Screen.PoiForge => "a point of interest is part-built", Screen.BiomeForge => "a biome setting is unsaved",
        Screen.Vehicles => "a machine is part-built", Screen.MobForge => "a creature is part-built", Screen.Settlements => "a village layout is part-drawn",
        Screen.BuildingForge => Items.BenchSession.Active ? "a plan is part-drawn" : "a building is part-built", Screen.ArmourForge => "a piece of armour is part-forged", _ => "a weapon is part-forged",
    };

    // Moves to a Forge tab. Picking the tab already open is no move, unless a bench session has the screen.
    private void PickTab(ForgeTab tab)
    {
        // With a bench session active, picking the current tab still goes on, and LeaveOrEnter
        // then closes the screen.
        if (TabOf(_screen) == tab && !Items.BenchSession.Active) return;
        Guarded(() => LeaveOrEnter(tab));
    }

    // Where leaving the Forge goes: back to the world from a player's bench, otherwise to the portal.
    internal static ForgeExit ForgeExitFor(bool atPlayerBench) => atPlayerBench ? ForgeExit.World : ForgeExit.Portal;
    // What leaving does for that exit: open the portal, close the screen still open, or nothing.
    internal static ForgeMove MoveFor(ForgeExit exit, bool screenStillOpen)
        => exit == ForgeExit.Portal ? ForgeMove.OpenPortal : screenStillOpen ? ForgeMove.CloseScreen : ForgeMove.Nothing;

    /// <summary>
    /// The exit is worked out before the guard, so a move that waits on a prompt keeps the session
    /// state from the moment of the click. The screen-open check is made only when the move runs.
    /// </summary>
    private void LeaveForge() { ForgeExit exit = ForgeExitFor(Items.BenchSession.Active); Guarded(() => { ForgeMove move = MoveFor(exit, _screen != Screen.None); if (move == ForgeMove.CloseScreen) CloseScreen(); else if (move == ForgeMove.OpenPortal) OpenScreen(Screen.Portal); }); }

    // Two guards on every move out of a bench. Scrap held by a bench session asks first, from any tab;
    // then unsaved work on the open bench.
    private void Guarded(Action move)
    {
        // Scrap held by a bench session takes the move and stops it here. The unsaved-work check
        // is not reached until that prompt passes the move on.
        if (Items.BenchSession.HasScrap) { _scrapMove = move; return; }
        GuardedUnsaved(move);
    }

    // The unsaved-work check alone.
    private void GuardedUnsaved(Action move)
    {
        // A move blocked by unsaved work is stored along with the words for what would be lost. A
        // later move replaces any that was already waiting.
        if (CurrentTab is { HasUnsavedWork: true }) { _pendingMove = move; _pendingWhat = WhatIsOpen(_screen); return; }
        move();
    }
    /// <summary>
    /// The waiting move is cleared before it runs, so a move that opens another guard can store a
    /// new one without being run twice.
    /// </summary>
    private void GoToPendingMove() { Action move = _pendingMove; _pendingMove = null; move?.Invoke(); }

    // With a bench session up, a tab closes the screen; otherwise the tab opens.
    private void LeaveOrEnter(ForgeTab tab)
    {
        if (Items.BenchSession.Active) { CloseScreen(); return; }
        EnterTab(tab);
    }
    private void EnterTab(ForgeTab tab)
    {
        // Each bench is told it was opened from the portal before its screen shows.
        switch (tab)
        {
            case ForgeTab.Assets: _assetForge.OpenedFromPortal(); break;
            case ForgeTab.Dungeons: _dungeonForge.OpenedFromPortal(); break;
            case ForgeTab.Pois: _poiForge.OpenedFromPortal(); break;
            case ForgeTab.Biomes: _biomeForge.OpenedFromPortal(); break;
            case ForgeTab.Mobs: _mobForge.OpenedFromPortal(); break;
            case ForgeTab.Vehicles: _vehicleForge.OpenedFromPortal(); break;
            case ForgeTab.Settlements: _settlementForge.OpenedFromPortal(); break;
            case ForgeTab.Buildings: _buildingForge.OpenedFromPortal(); break;
        }
        // Weapons, Armour and Quests tabs get no portal notice. They go straight to their screen,
        // where OpenScreen reloads the two forges.
        OpenScreen(ScreenOf(tab));
    }
}
