/*
 * Builds the per-frame list of props to draw, starts personal instances of dungeons, POIs and
 * villages on unclaimed ground, connects the forge screens' events to the world, and opens
 * crafting benches and settles what is made at them. The instance starters share one pattern: they
 * pick a site far to the east of the player, check that no feature is planned nearby, register a
 * manual placement, and then ask the generator for the feature at exactly that site. OpenBench
 * opens a BenchSession that MadeAtBench spends and CloseScreen ends. The Guarded wrappers send any
 * exception a handler throws to Fault, which keeps the first one and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>
    /// Returns the shared buffer itself, not a copy. Once it is filled, the same contents are
    /// returned until _visiblePropsFresh is cleared, and each rebuild starts from an empty list.
    /// </summary>
    private List<(string Key, Vector3 Base, bool Open, int Seed)> VisibleProps()
    {
        if (_visiblePropsFresh) return _visiblePropsBuffer;
        _visiblePropsBuffer.Clear();
        // Inside a dungeon only the dungeon and the graves are drawn; out in the world the
        // surface gatherers are.
        if (_dungeons?.Inside != null)
        {
            _visiblePropsBuffer.AddRange(_dungeons.VisibleProps());
            // Graves within 256 of the player are drawn in both branches, along with the online
            // graves.
            _visiblePropsBuffer.AddRange(_graves.Props(_player.Position, 256f));
            _visiblePropsBuffer.AddRange(OnlineGraveProps());
        }
        else
        {
            if (_pois != null) _visiblePropsBuffer.AddRange(_pois.VisibleProps(_player.Position));
            if (_wildFlax != null) _visiblePropsBuffer.AddRange(_wildFlax.VisibleProps(_player.Position));
            if (_farm != null) _visiblePropsBuffer.AddRange(_farm.VisibleProps(_player.Position));
            _visiblePropsBuffer.AddRange(_buildingFurniture.Near(_player.Position, _pois?.OpenInteriorChestCells(_player.Position), _pois?.HiddenInteriorChestCells(_player.Position)));
            _visiblePropsBuffer.AddRange(_villageProps.Near(_player.Position));
            // Every deed's house, not only the one the player stands at.
            _visiblePropsBuffer.AddRange(_homes.Props());
            _visiblePropsBuffer.AddRange(_graves.Props(_player.Position, 256f));
            _visiblePropsBuffer.AddRange(OnlineGraveProps());
            // The wreck's chest, unless the wreck is hidden.
            if (!WreckHidden) { var w = WreckChestProp(); if (w != null) _visiblePropsBuffer.Add(w.Value); }
        }
        // Kept relics win over the world's own draw of the same site.
        if (_relics.Count > 0) _visiblePropsBuffer.RemoveAll(p => _relics.Hides(p.Asset, p.Position, _dungeons?.Inside));
        _visiblePropsFresh = true;
        return _visiblePropsBuffer;
    }

    /// <summary>
    /// The success flag is not needed here, because a failed start has already shown its own
    /// notice.
    /// </summary>
    private void StartDungeonInstance(string dungeonId) => StartDungeonInstanceAt(dungeonId);

    /// <summary>A personal dungeon instance, steered to start at the boss's door. Falls back to
    /// the antechamber when no way into the boss room is found.</summary>
    private void StartDungeonBossFight(string dungeonId)
    {
        // No instance was started, and StartDungeonInstanceAt has already shown the reason.
        if (!StartDungeonInstanceAt(dungeonId)) return;
        if (!_dungeons.StartAtBoss(_player))
            _entities.AddText(_player.Position + new Vector3(0f, Player.Height + 0.6f, 0f),
                "NO WAY INTO THE BOSS ROOM - STARTED AT THE ANTECHAMBER", new Vector4(1f, 0.85f, 0.45f, 1f));
    }

    private bool StartDungeonInstanceAt(string dungeonId)
    {
        // Makes up to 64 tries. The counter is kept on the game, so each try, and each later call,
        // moves the site another 1100 further east. For example, with the player at X=100 and the
        // counter going to 1, siteX = 100+1600+1100 = 2800.
        for (int attempt = 0; attempt < 64; attempt++)
        {
            _dungeonInstances++;
            int siteX = (int)_player.Position.X + 1600 + _dungeonInstances * 1100;
            int siteZ = (int)_player.Position.Z;
            int cellX = FeaturePlanner.CellOf(siteX);
            int cellZ = FeaturePlanner.CellOf(siteZ);
            bool fresh = true;
            // Checks the 3x3 block of feature cells around the site's cell. If any cell is already
            // planned, the site is rejected, and the `&& fresh` conditions stop the loops at the
            // first hit.
            for (int dz = -1; dz <= 1 && fresh; dz++)
                for (int dx = -1; dx <= 1 && fresh; dx++)
                    fresh = !_world.Generator.Features.IsPlanned(cellX + dx, cellZ + dz);
            if (!fresh) continue;
            // The placement is registered before Collect, so the generator can plan the dungeon at
            // this exact site when the area is collected.
            DungeonPlacementSource.Manual.Add((siteX, siteZ, dungeonId));
            var found = new List<WorldFeature>();
            // Searches a 17x17 rectangle centred on the site and matches only a dungeon whose site
            // coordinates are equal to it.
            _world.Generator.Features.Collect(new RectI(siteX - 8, siteZ - 8, siteX + 8, siteZ + 8), found);
            var dungeon = found.OfType<DungeonFeature>().FirstOrDefault(f => f.SiteX == siteX && f.SiteZ == siteZ);
            // The generator produced no dungeon here, so the loop goes on to the next site.
            if (dungeon == null) continue;
            CloseScreen();
            _dungeons.Enter(dungeon, _player);
            return true;
        }
        // All 64 sites were taken or produced nothing.
        _dungeonForge.ShowNotice("NO FRESH GROUND FOR AN INSTANCE - MOVE AND TRY AGAIN");
        return false;
    }

    private void StartPoiInstance(string poiId)
    {
        // Uses the same search as the dungeon starter, but with its own counter and with the site
        // shifted 550 along Z.
        for (int attempt = 0; attempt < 64; attempt++)
        {
            _poiInstances++;
            int siteX = (int)_player.Position.X + 1600 + _poiInstances * 1100;
            int siteZ = (int)_player.Position.Z + 550;
            int cellX = FeaturePlanner.CellOf(siteX);
            int cellZ = FeaturePlanner.CellOf(siteZ);
            bool planned = false;
            for (int dz = -1; dz <= 1 && !planned; dz++)
                for (int dx = -1; dx <= 1 && !planned; dx++)
                    planned = _world.Generator.Features.IsPlanned(cellX + dx, cellZ + dz);
            if (planned) continue;
            // The addition is made under a lock on the list itself, so other code that locks the
            // same list never sees it change midway.
            lock (PoiPlacementSource.Manual)
            {
                PoiPlacementSource.Manual.Add((siteX, siteZ, poiId));
            }
            var found = new List<WorldFeature>();
            _world.Generator.Features.Collect(new RectI(siteX - 8, siteZ - 8, siteX + 8, siteZ + 8), found);
            var poi = found.OfType<PoiFeature>().FirstOrDefault(f => f.SiteX == siteX && f.SiteZ == siteZ);
            if (poi == null) continue;
            CloseScreen();
            // The player stands on the low-Z side, six beyond the content's reach. For example,
            // siteZ 600 with ContentReach 20 gives standZ 574. The +0.5 offsets centre the player
            // in the voxel column, and the +2 lifts them above the ground height.
            int standZ = siteZ - poi.ContentReach - 6;
            int height = _world.Generator.GetHeight(siteX, standZ);
            _player.TeleportTo(new Vector3(siteX + 0.5f, height + 2f, standZ + 0.5f));
            return;
        }
        _poiForge.ShowNotice("NO FRESH GROUND FOR AN INSTANCE - MOVE AND TRY AGAIN");
    }

    private void StartVillageInstance(string layoutId)
    {
        // The layout id is looked up in the library, and an unknown id ends the request with a
        // notice.
        var layout = _settlementLayouts.All.FirstOrDefault(l => l.Id == layoutId);
        if (layout == null)
        {
            _settlementForge.ShowNotice("THAT LAYOUT IS NOT IN THE LIBRARY");
            return;
        }
        // Plant returns null when it finds no ground. The counter is passed by ref so Plant can
        // advance it across calls.
        if (VillageInstance.Plant(_world.Generator, _player.Position, layout, ref _villageInstances) is not { } planted)
        {
            _settlementForge.ShowNotice("NO FRESH GROUND FOR AN INSTANCE - MOVE AND TRY AGAIN");
            return;
        }
        CloseScreen();
        _player.TeleportTo(planted.Stand);
        _camera.Yaw = planted.Yaw;
        // The yaw comes from the planted village, and the pitch tilts the view slightly down.
        _camera.Pitch = -0.1f;
    }

    /// <summary>The ways into the forges and their buttons that reach the world: the Portal's tab strip,
    /// START INSTANCE, the POI interiors, SUMMON, the mob forge's SAVE, SPAWN and painter.</summary>
    private void WireForgeWaysIn()
    {
        // An event runs its handler once for each subscription, so calling this method twice would
        // make every handler run twice.
        _portal.TabPicked += PickTab;
        _poiForge.StartInstanceRequested += StartPoiInstance;
        // FURNISH INTERIORS: the plot's room opens in the building forge, and comes back to the POI.
        _poiForge.FurnishInteriorRequested += plot =>
        {
            // A plot whose structure has no design opens nothing.
            if (BuildingDesign.ResolveDesign(plot.Structure) is not { } design) return;
            _buildingForge.OpenPoiInterior(plot, design);
            OpenScreen(Screen.BuildingForge);
        };
        _buildingForge.PoiInteriorClosed += plot =>
        {
            // The chests are synced before the POI forge is reopened, so it shows the interior as
            // it was just furnished.
            _poiForge.SyncInteriorChests(plot);
            OpenScreen(Screen.PoiForge);
        };
        _dungeonForge.CloseRequested += LeaveForge;
        _dungeonForge.BackRequested += LeaveForge;
        _dungeonForge.StartInstanceRequested += StartDungeonInstance;
        _dungeonForge.StartBossFightRequested += StartDungeonBossFight;
        _settlementForge.StartInstanceRequested += StartVillageInstance;
        // SUMMON ON THE SPOT: the weather comes over the captain, and the bench closes.
        _biomeForge.SummonRequested += kind =>
        {
            _weather.Summon(kind, _player.Position, _camera.Forward);
            CloseScreen();
        };
        // Saved blueprints are queued for a model refresh and are not rebuilt here.
        _mobForge.Saved += print => _mobModelRefreshes.Add(print);
        // SPAWN: the saved creature stands a stride ahead, ready to be tried.
        _mobForge.SpawnRequested += print =>
        {
            // The spawn point is 4 world units ahead along the flat forward direction, converted
            // to voxels and snapped to the centre of its voxel column, at the player's height. For
            // example, ahead.X 12.7 becomes 12.5.
            Vector3 ahead = _player.Position + _camera.FlatForward * WorldScale.ToVoxels(4);
            Mob mob = _entities.SpawnAt(MobKind.FromBlueprint(print), new Vector3(MathF.Floor(ahead.X) + 0.5f, _player.Position.Y, MathF.Floor(ahead.Z) + 0.5f), 1, true);
            _entities.ApplyDesign(mob, print);
            LeaveForge();
        };
        _mobForge.PersonChanged += () => _scene.ForgetDesignRig(MobForgeScreen.PersonRigKey);
    }

    /// <summary>
    /// The tier comes only from the villager's site coordinates.
    /// </summary>
    private static int TierOf(Villager person) => VillageTiers.Of(person.Site.Item1, person.Site.Item2);

    /// <summary>
    /// Returns true only when the item was given without anything spilling.
    /// </summary>
    private bool GiveToPlayer(ItemDefinition item) => !_player.GiveOrDrop(item).Spilled;

    private void OpenBench(BenchKind bench)
    {
        // The drafting table must first pass the online homestead check. A non-null message means
        // it is shut, and that message is shown.
        if (bench == BenchKind.Drafting)
        {
            string shut = PlayerPlans.ShutOnline(Online, HomesteadBook.Current.OnlineOpen);
            if (shut != null)
            {
                Told(shut);
                return;
            }
        }
        // Every bench, the drafting table included, must also pass the training gate.
        if (!Trainings.BenchOpen(bench, _player))
        {
            Told(Trainings.ShutMessage(bench));
            return;
        }
        // The session opens before any screen does, so a craft made on the screen finds it active.
        BenchSession.Open(bench, _player);
        StandAtOwnBench(bench);
        switch (bench)
        {
            case BenchKind.Office:
                // Each deed is paired with the name of the settlement at its spot, or "open
                // country", and with its natural biome's name.
                _properties.Open(_homes.Deeds.Select(deed =>
                    (deed,
                     _world.Generator.Settlements.SiteAt(deed.X, deed.Z)?.Name ?? "open country",
                     _world.Generator.NaturalBiome(deed.X, deed.Z).ToString())), _player.Coins);
                HomesteadOfficeOpened();
                OpenScreen(Screen.Properties);
                break;
            case BenchKind.Armour:
                OpenScreen(Screen.ArmourForge);
                break;
            case BenchKind.Carpenter:
                _assetForge.OpenedFromPortal();
                OpenScreen(Screen.AssetForge);
                break;
            case BenchKind.Drafting:
                _buildingForge.OpenedAtTable();
                OpenScreen(Screen.BuildingForge);
                break;
            case BenchKind.Vehicle:
                _vehicleForge.OpenedFromPortal();
                OpenScreen(Screen.Vehicles);
                break;
            case BenchKind.Oven:
            {
                // The reachable bench's position is used if there is one, otherwise the player's.
                // That spot picks the oven, the site and the place name.
                var spot = _benches.Reachable(_player.Position)?.Item2 ?? _player.Position;
                var site = SiteUnder(spot);
                var oven = _player.OpenOvenAt(OvenPlace(spot), LegacyOvenPlace(site));
                // The place name is the settlement's name in upper case. Otherwise it is BRAMBLE
                // HILL within 60 of the story farm's centre, and otherwise THE WILDS. The mill and
                // furnace also try a homestead name before THE WILDS.
                string place = site?.Name.ToUpperInvariant()
                    ?? (_storyFarm != null && WolfPack.FlatMetres(_storyFarm.Centre, spot) < 60f ? "BRAMBLE HILL" : "THE WILDS");
                _ovenScreen.Open(oven, place);
                _ovenScreen.EndLesson();
                OvenOpenedForTheStory(oven);
                OpenScreen(Screen.Oven);
                break;
            }
            case BenchKind.Mill:
            case BenchKind.SmallMill:
            {
                var spot = _benches.Reachable(_player.Position)?.Item2 ?? _player.Position;
                // The mill's duration depends on which of the two mill benches this is.
                var mill = _player.MillAt(MillPlace(spot), Benches.MillSeconds(bench));
                var site = SiteUnder(spot);
                string place = site?.Name.ToUpperInvariant()
                    ?? (_storyFarm != null && WolfPack.FlatMetres(_storyFarm.Centre, spot) < 60f
                        ? "BRAMBLE HILL"
                        : HomesteadNameAt(spot) ?? "THE WILDS");
                _millScreen.Open(mill, bench == BenchKind.Mill ? "THE GREAT WINDMILL" : "THE SMALL WINDMILL", place);
                OpenScreen(Screen.Mill);
                break;
            }
            case BenchKind.Furnace:
            {
                var spot = _benches.Reachable(_player.Position)?.Item2 ?? _player.Position;
                var furnace = _player.FurnaceAt(MillPlace(spot));
                var site = SiteUnder(spot);
                string place = site?.Name.ToUpperInvariant()
                    ?? (_storyFarm != null && WolfPack.FlatMetres(_storyFarm.Centre, spot) < 60f
                        ? "BRAMBLE HILL"
                        : HomesteadNameAt(spot) ?? "THE WILDS");
                _furnaceScreen.Open(furnace, "THE SMELTING FURNACE", place);
                OpenScreen(Screen.Furnace);
                break;
            }
            case BenchKind.Altar:
                OpenAltar();
                break;
            // Every other kind of bench shares the generic forge screen.
            default:
                OpenScreen(Screen.Forge);
                break;
        }
    }

    private bool MadeAtBench(ItemDefinition item)
    {
        // Returns false only when no session is open. Every other path returns true, even on a
        // shortfall, to mean the request was handled here.
        if (!BenchSession.Active) return false;
        // Read before HandOver runs and used later for the craft xp.
        bool brought = BenchSession.Ledger.Brought;
        var bill = BenchSession.HandOver(_player, item);
        // A null bill means the player lacks the materials, so the screen closes without crafting.
        if (bill == null)
        {
            Told("YOU ARE SHORT OF MATERIALS FOR THAT");
            CloseScreen();
            return true;
        }
        string billText = BenchRequests.BillText(bill);
        if (Online)
        {
            var consumed = BenchSession.TakeConsumed();
            // The rename is empty when the consumed piece's name matches the item's name exactly
            // (ordinal); otherwise, including when nothing was consumed, it is the item's name.
            string rename = consumed is { } piece && string.Equals(piece.Name, item.Name, StringComparison.Ordinal)
                ? ""
                : item.Name;
            // Online crafts become orders: the armour form when the item has ArmourForge, and the
            // weapon form otherwise. No achievement or xp is granted locally.
            OnlineBenchOrder(item.ArmourForge != null
                ? BenchRequests.ArmourOrder(item, consumed, rename)
                : BenchRequests.WeaponOrder(item, consumed, rename));
            CloseScreen();
            return true;
        }
        // Offline, the achievement, the xp and the forging skill all use the items in the bill's
        // lines (Item1), and the xp also uses the brought flag.
        _achievements.OnCrafted(_player, item, bill.Select(line => line.Item1));
        int xp = PlayXp.ForCraft(_playXp.Rules, item, bill.Select(line => line.Item1), brought, 0);
        // The screen is closed, and the session ended, before the xp is granted and the line is
        // shown.
        CloseScreen();
        GrantPlayXp(xp);
        _player.GainSkillXp(Attribute.Forging, LifeSkillXp.ForCraft(xp));
        Told(BenchRequests.Line(item, billText, xp));
        return true;
    }

    private void CloseScreen()
    {
        // Each screen-specific close runs only for the matching screen. Leaving the bench and
        // closing the session happen on every call, whatever screen is open.
        if (_screen == Screen.Portal) _portal.Close();
        if (_screen == Screen.Map) _map.StopPicking();
        if (AtOwnBench) LeaveBench();
        BenchSession.Close();
        if (_screen == Screen.HomeDeed) _deed.Close();
        if (_screen == Screen.BedNote) _bedNote.Close();
        if (_screen == Screen.Settler) _settlerScreen.Close();
        if (_screen == Screen.Storage) _storageScreen.Close();
        if (_screen == Screen.Mayor) _mayorForge.CloseDesk();
        if (_screen == Screen.UpdateNotes) _notesScreen.Close();
        if (_screen == Screen.TownBoard) _townBoard.Close();
        if (_screen == Screen.Homestead) _homestead.Close();
        // The closed screen is kept before the reset so HomesteadClosed can tell which screen just
        // shut.
        var closed = _screen;
        _screen = Screen.None;
        SetMouseCaptured(true);
        HomesteadClosed(closed);
    }

    /// <summary>The exception that stopped the game, if any.</summary>
    public Exception Faulted { get; private set; }

    private void Fault(Exception ex)
    {
        // Only the first exception is recorded, and later faults are ignored, so Faulted always
        // holds the first one.
        if (_faulted) return;
        _faulted = true;
        Faulted = ex;
        try
        {
            // The close is wrapped so that a throw from it cannot escape into the handler that
            // caught the original exception.
            _window.Close();
        }
        catch (Exception)
        {
            // The fault is already recorded; a window that fails to close changes nothing.
        }
    }

    /// <summary>
    /// Wraps a two-argument handler so that any exception goes to Fault instead of back to whatever
    /// raised the event. The overloads differ only in how many arguments they pass.
    /// </summary>
    private Action<T1, T2> Guarded<T1, T2>(Action<T1, T2> handler) => (first, second) =>
    {
        try
        {
            handler(first, second);
        }
        catch (Exception ex)
        {
            Fault(ex);
        }
    };

    /// <summary>
    /// The three-argument form of the same guard.
    /// </summary>
    private Action<T1, T2, T3> Guarded<T1, T2, T3>(Action<T1, T2, T3> handler) => (first, second, third) =>
    {
        try
        {
            handler(first, second, third);
        }
        catch (Exception ex)
        {
            Fault(ex);
        }
    };

    /// <summary>
    /// The one-argument form of the same guard.
    /// </summary>
    private Action<T1> Guarded<T1>(Action<T1> handler) => first =>
    {
        try
        {
            handler(first);
        }
        catch (Exception ex)
        {
            Fault(ex);
        }
    };
}
