/*
 * Builds a new play session and offers the prompts for props near the player. BeginWorld tears
 * down any previous world, then creates the voxel world, LOD field, entity manager, weather and
 * the many keepers, and wires their events and callbacks to each other and to the player.
 * FinishWorld must run after it, because it fills those keepers from a save, or places a fresh
 * player with a starter weapon, and then starts background feature planning. Planning runs under
 * the token source in _planningAhead, which every new plan cancels first. Blueprint posts and
 * mayor podiums are found by scanning VisibleProps for the first one within 4.5 units of the
 * player.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core
{
    public sealed partial class Game : System.IDisposable
    {
        /// <summary>
        /// World source precedence: a title stage's world, then a standing world, then a world
        /// built from the given generator, else one built from the seed. The LOD field follows the
        /// same order, and a new field gets a null thread count when LodThreads is zero or below.
        /// </summary>
        private void BeginWorld(int seed, SaveData save, Belnozo.World.TerrainGenerator? generator = null, TitleStage? stage = null,
            (VoxelWorld World, Belnozo.World.Lod.LodField Lod)? standing = null)
        {
            RemoveTitleCreatures();
            _wreckage?.Dispose(); _wreckage = null;
            // Teardown runs only after an earlier world was started, because it disposes the
            // previous _world and _lodField and silences loops that belong to them.
            if (_worldStarted)
            {
                _weather.StopBeds();
                Belnozo.Audio.Sfx.StopAllLoops();
                _natureKeeper?.Silence();
                StopPlanningAhead();
                // Village tiers and building detail are cleared before the old world is disposed,
                // so they do not carry over into the new world.
                VillageTiers.Clear(); _scene.ForgetBuildingDetail();
                _world.Dispose(); _lodField?.Dispose(); _lodField = null;
            }
            _worldStarted = true; _seed = seed; _viewChunks = ViewDistance.Opening(GraphicsTuning.Current.ViewChunks, save?.ViewChunks);
            _world = stage != null ? stage.World : (standing.HasValue ? standing.Value.World : (generator == null ? new VoxelWorld(_gl, seed, _viewChunks) : new VoxelWorld(_gl, generator, _viewChunks)));
            _lodField = stage?.Lod ?? standing?.Lod
                ?? new Belnozo.World.Lod.LodField(new Belnozo.World.Lod.LodSource(_world.Generator), (GraphicsTuning.Current.LodThreads <= 0) ? null : GraphicsTuning.Current.LodThreads);
            // Any block edit in the world marks that column dirty in the LOD field, which keeps
            // the distant view in step with edits.
            _world.OnEdited = (x, z) => _lodField?.MarkDirty(x, z);
            ApplyViewDistance(_viewChunks);
            Belnozo.World.WorldRings.BiomeAt = _world.Generator.NaturalBiome;
            _entities = new Belnozo.Entities.EntityManager(_world, _items, seed, _mobDatabase);
            // Offline, mobs and weather may tear the ground. Online, both get false here.
            _entities.TearsTheGround = !this.Online;
            _entities.MoveAllowed = RaidAllowsMove;
            _entities.MoveStarted = RaidMoveStarted;
            _player.FightProbe = () => ScriptedFightOn;
            // XOR-ing the seed gives weather its own random stream that repeats for the same seed.
            _weather = new WeatherKeeper(_world, new System.Random(seed ^ 24231), WeatherTerrain.Of(_world.Generator));
            _weather.TearsTheGround = !this.Online;
            BeginOnlineWeather();
            _weather.RenderRadiusChunks = _world.RenderRadius;
            _weather.Announce += Told;
            // The unchecked cast lets a negative seed become a uint before it is mixed with the
            // constant.
            _natureKeeper = new NatureKeeper(_nature, new TerrainNatureWorld(_world.Generator), unchecked((uint)seed ^ 0x4E415455ul));
            _weatherPass.Reset(); _carry = Belnozo.World.WeatherCarry.ForNewWorld(WeatherTuning.Current);
            // Slam recoil falls off linearly with distance. A slam at half the reach adds half its
            // strength to _recoilKick, and one at or beyond the reach adds nothing.
            _entities.SlamLanded += (at, strength) => { float reach = Belnozo.World.WorldScale.ToVoxels(12f); float d = System.Numerics.Vector3.Distance(at, _player.Position); if (d < reach) _recoilKick += strength * (1f - d / reach); };
            _entities.MuzzleLocator = _scene.RangedMuzzleWorld; _dungeons = new Belnozo.Entities.DungeonKeeper(_world, _entities, _items, _mobDatabase, seed);
            _dungeons.Announce += line => _entities.AddText(_player.Position + new System.Numerics.Vector3(0, Player.Height + 0.6f, 0), line, new System.Numerics.Vector4(1f, DazeMuffleShare, GrabBegins, 1f));
            _dungeons.Card += _titleCard.Show;
            // The shared Manual placement list is locked on itself while it is cleared, so that
            // other users of the lock never see it half cleared.
            lock (Belnozo.World.Features.PoiPlacementSource.Manual) Belnozo.World.Features.PoiPlacementSource.Manual.Clear();
            _pois = new Belnozo.Entities.PoiKeeper(_world, _entities, _items, _mobDatabase, seed);
            _pois.PackWoke = ArmTheCampBandit; _pois.PacksStood = ArmTheCampsBandits;
            _pois.HoldsThePacksDown = PaybackHoldsTheCampDown; _pois.BringsTheBossesBack = PaybackBringsTheChiefBack;
            _pois.WakesEarly = PaybackWakesTheCamp; _pois.HidesChests = PaybackHidesTheChests;
            _pois.WaitsToWake = PaybackWaitsForItsCamp; _pois.BossStaged += OnPaybackBossStaged; _pois.BossFelled += OnPaybackBossFelled;
            _pois.RulesSource = () => _areaClearing.Rules;
            _pois.Villagers = _villagers;
            _pois.AreaCleared += OnAreaCleared;
            _travel = new Belnozo.Entities.TravelKeeper(_world.Generator, _npcTypes); _travel.Announce += Told;
            _resources = new Belnozo.Entities.ResourceKeeper(_world);
            _resources.Announce += Told;
            _resources.Harvested += FlaxPulled;
            _resources.Harvested += GearFlaxPulled;
            _resources.Puff = (at, colour, size) => _entities.SpawnGatherPuff(at, colour, size);
            _pois.Resources = _resources;
            _dungeons.Resources = _resources;
            _wildFlax = new Belnozo.Entities.WildFlax(_world) { Resources = _resources };
            _farm = new Belnozo.Entities.FarmKeeper(_world, _world.Generator.Features, _items);
            _farm.Announce += Told; _farm.Puff = (at, colour, size) => _entities.SpawnGatherPuff(at, colour, size);
            _farm.Sown += shared => { if (shared) _tutorials.Finish("public_farm"); };
            _resources.Miner = StartMining; _resources.Held = () => _player.Hotbar.Selected;
            // Unsubscribing before subscribing keeps the persistent _player from gaining a second
            // handler each time a world begins. The same pattern is used for the vehicle and
            // player events below.
            _player.SnackEaten -= OnSnackEaten; _player.SnackEaten += OnSnackEaten;
            ResourceSpots.ClearPatience();
            // Homes, vault and chests are recreated, and the chest store is handed to the new
            // HomeKeeper before its events are wired.
            _homes = new HomeKeeper(_world); _vault = new Vault(); _chests = new ChestStore(); _chestGround.Clear(); _homes.Chests = _chests;
            _homes.ChestsLifted += ReleaseChests;
            BeginOnlineHomes();
            _buildingFurniture = new Belnozo.Entities.BuildingFurniture(_world, _buildingDatabase);
            _villageProps = new Belnozo.Entities.VillageProps(_world); _buildingDetail = new Belnozo.Entities.BuildingDetail(_world); _windmills = new Belnozo.Entities.Windmills(_world);
            _doorRegistry = new Belnozo.Entities.BuildingDoorRegistry(_world);
            _homes.Announce += Told; _homes.PurchaseRequested += OpenDeed; _homes.ManageRequested += OpenDeed;
            BeginHomesteads();
            _boards = new TownBoardKeeper(_world, _townNeeds);
            _boards.Authoritative = this.Online; _boards.Announce += Told; _boards.BoardRequested += OpenTownBoard;
            MayorBook.Adopt(MayorBook.Load(Paths.TownNeeds));
            AdoptTheToldMayorRules();
            // Mayors are authoritative only offline, while town boards are authoritative only
            // online.
            _mayors = new MayorKeeper { Authoritative = !this.Online };
            _mayors.TownChanged += (x, z) => { VillageTiers.Touch(); Belnozo.Entities.VillageChanges.Raise(x, z); };
            // Village tiers read the mayors' stored tier, and a restore or a town change touches
            // them so they are looked up again.
            VillageTiers.Use(_mayors.StoredTier, MayorTierSteps);
            _mayors.Restored += VillageTiers.Touch;
            WireTheMayorSeat();
            BeginVillageEdits();
            BeginMayorOffice();
            // Mob kills and cleared sites feed the town boards, and the boards read which sites
            // the POI keeper holds.
            _entities.MobKilled += _boards.OnMobKilled; _pois.SiteCleared += _boards.OnPoiCleared; _boards.Holds = _pois.Held;
            _achievements = new Belnozo.Entities.AchievementKeeper(_achievementBook) { Mirror = this.Online };
            // _progressStatesTaken is reset to zero with the new achievement keeper.
            _progressStatesTaken = 0;
            _entities.MobKilled += _achievements.OnMobKilled;
            _dungeons.BossFelled += _achievements.OnBossFelled;
            _dungeons.Completed += _achievements.OnDungeonCompleted;
            _dungeons.Entering += AutosaveEnteringDungeon;
            _achievements.Unlocked += OnAchievementUnlocked; _achievementToasts.Clear();
            ResetQuests();
            // Reputation and buying are one thing to a customer, so every shop
            // answers to the same ledger word of mouth writes.
            _homes.StandingAt = _boards.PercentNear;
            _homes.Bought += _boards.OnPropertyBought;
            _villageReports = new VillageReports(_world.Generator, _npcTypes, _boards, _homes);
            _map.VillageReport = (x, z) => _villageReports.For(x, z);
            // Restoring from an empty list drops every vehicle left from the previous world.
            // FinishWorld restores saved vehicles afterwards.
            _vehicles.RestoreFrom(new System.Collections.Generic.List<SavedVehicle>());
            _online?.Machines.Clear();
            _travel.Clear(); _vehicles.Announce -= Told; _vehicles.Announce += Told;
                _vehicles.Splashed -= OnBoatSplashed; _vehicles.Splashed += OnBoatSplashed;
            _pois.Announce += line => _entities.AddText(_player.Position + new System.Numerics.Vector3(0, Player.Height + 0.6f, 0), line, new System.Numerics.Vector4(1f, DazeMuffleShare, GrabBegins, 1f));
            _player.Stepped -= OnPlayerStepped; _player.Stepped += OnPlayerStepped;
            _player.Kicked -= OnPlayerKicked; _player.Kicked += OnPlayerKicked;
            _player.LevelledUp -= OnPlayerLevelledUp; _player.LevelledUp += OnPlayerLevelledUp;
            _player.SkillLevelled -= OnSkillLevelled; _player.SkillLevelled += OnSkillLevelled;
            // The villager list is emptied before the new spawner is built, and the POI keeper
            // draws its NPCs from that spawner.
            _villagers.Clear(); _villagerSpawner = new VillagerSpawner(_world.Generator, _items, _mobDatabase, _npcTypes);
            _pois.NpcLibrary = _villagerSpawner;
            BeginVillagePeople();
            BeginNpcDoors();
            // Without a save, the merchant counters get null and a clock of zero.
            _trade.Counters.RestoreFrom(save?.Merchants, save?.MerchantClock ?? 0f);
        }

        void OnPlayerLevelledUp()
            => _entities.SpawnLevelUpBurst(_player.Position, Player.Height);

        void OnSkillLevelled(Attribute skill, int level)
        {
            _entities.AddText(_player.Position + new System.Numerics.Vector3(0f, Player.Height + 1.9f, 0f),
                $"{PlayerAttributes.NameOf(skill)} LEVEL {level}", XpInk, 3f);
            Belnozo.Audio.Sfx.Play("level_up", 0.35f, 1f);
        }

        /// <summary>
        /// An override spawns at the centre of that column, two world units above the terrain
        /// height. Without one, the world picks its own spawn.
        /// </summary>
        static System.Numerics.Vector3 SpawnPoint(VoxelWorld world, (int x, int z)? spawnOverride)
            => spawnOverride is (var x, var z)
                ? new System.Numerics.Vector3(x + 0.5f, world.Generator.GetHeight(x, z) + WorldScale.ToVoxels(2f), z + 0.5f)
                : world.FindSpawn();

        /// <summary>
        /// Collects the features in a square of half-side ArrivalPlanReach around x,z. The result
        /// list is not kept, so the call is made only for its effect on Features.
        /// </summary>
        static void PlanRound(VoxelWorld world, int x, int z)
        {
            world.Generator.Features.Collect(new RectI(x - ArrivalPlanReach, z - ArrivalPlanReach, x + ArrivalPlanReach, z + ArrivalPlanReach), new());
        }

        /// <summary>
        /// Only the first site that relays without throwing is used, and later sites are skipped
        /// once shared is set. A failure is logged and the next site is tried. An empty list, or
        /// one where every site fails, returns null.
        /// </summary>
        static StoryFarm RelayStory(VoxelWorld world, IReadOnlyList<SavedStorySite> sites)
        {
            StoryFarm shared = null;
            foreach (SavedStorySite site in sites)
            {
                try
                {
                    if (shared == null) shared = StoryFarmstead.Relay(world.Generator, site);
                }
                catch (System.Exception ex)
                {
                    System.Console.WriteLine("Story: the farm could not be laid again: " + ex.GetBaseException().Message);
                }
            }
            return shared;
        }

        /// <summary>
        /// Relies on the keepers that BeginWorld created. spawnAt is used only when there is no
        /// save, and it defaults to the origin.
        /// </summary>
        void FinishWorld(SaveData save, string savePath, System.Numerics.Vector3 spawnAt = default, bool planAhead = true, bool starter = true)
        {
            TakeUpdateNotes(save, savePath);
            if (save != null)
            {
                SaveSystem.FollowLibrary(save, _items);
                SaveSystem.Restore(save, _player);
                // One stowed piece is named on its own. Two or more are reported as a count.
                if (SaveSystem.StowedOnLoad.Count > 0)
                    Told(SaveSystem.StowedOnLoad.Count == 1
                        ? SaveSystem.StowedOnLoad[0].Name.ToUpperInvariant() + " CAME OFF - YOU HAVE NOT LEARNT TO USE IT"
                        : $"{SaveSystem.StowedOnLoad.Count} PIECES CAME OFF - YOU HAVE NOT LEARNT TO USE THEM");
                _camera.Yaw = save.Camera.Yaw; _facingYaw = _camera.Yaw; _camera.Pitch = save.Camera.Pitch;
                foreach (SavedDrop stored in save.Drops) _entities.RestoreDrop(stored.Item, new System.Numerics.Vector3(stored.X, stored.Y, stored.Z));
                foreach (SavedSpear spear in save.Spears) _entities.RestoreSpear(spear.Item, new System.Numerics.Vector3(spear.X, spear.Y, spear.Z), new System.Numerics.Vector3(spear.DirX, spear.DirY, spear.DirZ));
                // Saved block edits go into the world's override layer at their coordinates.
                foreach (SavedBlock edit in save.Blocks) _world.Overrides.Set(edit.X, edit.Y, edit.Z, edit.Block);
                _dungeons.RestoreFrom(save.Dungeons, _player);
                _pois.RestoreFrom(save.Pois); _homes.RestoreFrom(save.Homes, save.HomesBought); _vault.Restore(save.Vault); _chests.Restore(save.Chests);
                RestoreDeath(save); RestoreMillBeat(save); RestoreMapMarker(save); _travel.RestoreFrom(save.Travel); _explored.RestoreFrom(save.Explored);
                // The farm lesson flag is reset, so the lesson can be shown again in this session.
                _posts.RestoreFrom(save.Posts); _relics.Replace(save.Relics); _tutorials.Load(save.Learned); _farmLessonShown = false; _resources.RestoreFrom(save.Resources); _farm.RestoreFrom(save.Crops);
                _boards.RestoreFrom(save.TownBoards, save.TownJobs, save.PlayedSeconds); _mayors.RestoreFrom(save.VillageTowns, save.MayorHoldings);
                _achievements.RestoreFrom(save.Achievements, save.AchievementCounts, save.BossesFelled);
                RestoreQuests(save);
                FirstSightOfTheMayors();
                foreach (var (material, held) in save.Player.Satchel) _player.GiveMaterial(material, held);
                // _homes.Restore runs after RestoreFrom has filled it. Priming the autosave comes
                // last, after every piece of state is in place.
                _homes.Restore(); _vehicles.RestoreFrom(save.Vehicles); _slot.Loaded(save, savePath); PrimeAutosave();
            }
            else
            {
                _slot.Begin();
                _player.Position = spawnAt;
                // A new game faces a fixed yaw of 0.6 with the camera tilted slightly down.
                _camera.Yaw = 0.6f; _facingYaw = _camera.Yaw; _camera.Pitch = -0.18f;
                // The starter blade is the wooden sword when it is released;
                // failing that, the first released weapon the ring allows, then
                // the flint-edged sword, then any weapon the ring allows, then
                // the first weapon listed.
                ItemDefinition starterBlade = _items.Weapons.FirstOrDefault(w => w.Id == "wooden_sword" && IsReleased(w))
                    ?? _items.Weapons.FirstOrDefault(w => Belnozo.Items.RingGear.Allowed(w) && IsReleased(w))
                    ?? _items.Find("flint_edged_sword")
                    ?? _items.Weapons.FirstOrDefault(w => Belnozo.Items.RingGear.Allowed(w))
                    ?? _items.Weapons.FirstOrDefault();
                // Nothing is given when starter is false or no weapon qualifies, for example when
                // the item list has no weapons.
                if (starter && starterBlade != null) _player.TakeStarterWeapon(starterBlade);
            }
            // Planning starts around wherever the player ended up, whether that came from the save
            // or from spawnAt.
            if (planAhead) PlanAheadOf(_player.Position);
            System.Console.WriteLine($"Seed {_seed}. Spawned at {_player.Position:F0}.");
            System.Console.WriteLine("WASD move, mouse look, LMB attack, 1-6 or scroll for hotbar.");
            System.Console.WriteLine("E opens a door you are looking at. M opens the world map. Hold RMB to aim a bow or musket, LMB fires, R reloads. Esc pauses, Tab opens inventory, G opens the Gamemaker's Portal, F12 takes a screenshot, Ctrl+F12 starts and stops a recording (Ctrl+Shift+F12: the scenery alone, no HUD and no captain).");
        }

        /// <summary>
        /// Flooring rather than truncating keeps negative positions in the right column. For
        /// example, -0.5 becomes -1, not 0.
        /// </summary>
        void PlanAheadOf(System.Numerics.Vector3 at) => PlanAheadOf((int)System.MathF.Floor(at.X), (int)System.MathF.Floor(at.Z));

        /// <summary>
        /// Any earlier plan is cancelled before the new one starts, so only one plan is ever live.
        /// The plan covers a reach of 3 around the point.
        /// </summary>
        void PlanAheadOf(int worldX, int worldZ)
        {
            StopPlanningAhead();
            _planningAhead = new System.Threading.CancellationTokenSource();
            _world.Generator.Features.PlanAhead(worldX, worldZ, 3, _planningAhead.Token);
        }

        void StopPlanningAhead()
        {
            // Cancelling and dropping the source lets a running plan see its token and stop.
            // Calling this with no plan does nothing.
            _planningAhead?.Cancel();
            _planningAhead = null;
        }

        string? BookPostPrompt()
        {
            // Returns null when no unread blueprint post is in reach.
            if (NearBookPost() is not (_, var kind)) return null;
            return "TAKE A " + Blueprints.Display(kind) + " BLUEPRINT  E";
        }

        (System.Numerics.Vector3 at, BlueprintKind kind)? NearBookPost()
        {
            System.Numerics.Vector3 eye = _player.Position;
            foreach (var (name, at, _, _) in VisibleProps())
            {
                // A prop name is looked up in the shared asset database first, then in the
                // player's own assets. Props found in neither are skipped.
                if ((_assetDatabase.Find(name) ?? _playerAssets.Find(name)) is not { } blueprint) continue;
                // Posts whose item does not map to a blueprint kind, and posts already read, are
                // ignored.
                if (Blueprints.KindOf(blueprint.Gives) is not { } kind || _posts.WasRead(at)) continue;
                float x = at.X - eye.X, y = at.Y - eye.Y, z = at.Z - eye.Z;
                // 20.25 is 4.5 squared, so the reach is 4.5 units in 3D. The first matching post
                // in VisibleProps order wins, not the nearest one.
                if (x * x + y * y + z * z <= 20.25f) return (at, kind);
            }
            return null;
        }

        bool ReadBookPost()
        {
            if (NearBookPost() is not (var at, var kind)) return false;
            // The post's tier comes from the settlement at its floored-toward-zero position, so
            // better villages can offer higher-tier designs.
            int tier = VillageTiers.At(_world.Generator.Settlements, (int)at.X, (int)at.Z);
            ItemDefinition design = Blueprints.Pick(_items.All, _playerItems, kind, tier);
            // Returns true even when nothing is left to learn, so the key press is handled. The
            // post is not marked read, though, and keeps offering the message.
            if (design == null)
            {
                Told("YOU HAVE LEARNED ALL OF THE " + Blueprints.Display(kind) + " BLUEPRINTS AT THIS TIER");
                return true;
            }
            Blueprints.Grant(_playerItems, design);
            _posts.MarkRead(at);
            Told(design.Name.ToUpperInvariant() + " - THE DESIGN IS YOURS TO BUILD");
            Belnozo.Audio.Sfx.Play("pickup", 0.6f, 1f);
            return true;
        }

        void MarkBookPosts()
        {
            // _postGives caches, per kind and tier, whether any design is still on offer, so Pick
            // runs at most once per pair on each call.
            _hud.BlueprintMarks.Clear(); _postGives.Clear();
            foreach (var (name, at, _, _) in VisibleProps())
            {
                if ((_assetDatabase.Find(name) ?? _playerAssets.Find(name)) is not { } blueprint || Blueprints.KindOf(blueprint.Gives) is not { } kind || _posts.WasRead(at)) continue;
                int postTier = VillageTiers.At(_world.Generator.Settlements, (int)at.X, (int)at.Z);
                if (!_postGives.TryGetValue((kind, postTier), out bool anyOffered)) _postGives[(kind, postTier)] = anyOffered = Blueprints.Pick(_items.All, _playerItems, kind, postTier) != null;
                if (anyOffered)
                {
                // The mark floats above the prop's tallest cell. If cells reach Y=7, the height is
                // 8 and the mark sits 8 × 0.25 = 2 units up. A prop with no cells gets its mark at
                // the post itself.
                int height = blueprint.Cells.Count > 0 ? blueprint.Cells.Max(c => c.Y) + 1 : 0;
                _hud.BlueprintMarks.Add(at + System.Numerics.Vector3.UnitY * (height * 0.25f));
                }
            }
        }

        void MarkTownBoards()
        {
            _hud.BoardMarks.Clear();
            // A mark goes on the top of each board that the keeper returns around the player.
            foreach (var board in _boards.Around(_player.Position)) _hud.BoardMarks.Add(board.Top);
        }

        /// <summary>
        /// Offers the prompt only while a readable wall map is found.
        /// </summary>
        string? WallMapPrompt() => ReadableWallMap().HasValue ? "READ THE MAP  E" : null;

        string? PodiumPrompt()
        {
            if (NearPodium() is not { } at) return null;
            // Offline, the board keeper words the prompt for the podium's floored column. Online,
            // the prompt comes from OnlinePodiumLine.
            return !this.Online
                ? _boards.PodiumPrompt((int)System.MathF.Floor(at.X), (int)System.MathF.Floor(at.Z))
                : OnlinePodiumLine(at);
        }

        System.Numerics.Vector3? NearPodium()
        {
            System.Numerics.Vector3 eye = _player.Position;
            foreach (var (name, at, _, _) in VisibleProps())
            {
                // Uses the same 4.5-unit reach as blueprint posts and returns the first podium
                // found.
                if (!Podium.Is(name)) continue;
                float x = at.X - eye.X, y = at.Y - eye.Y, z = at.Z - eye.Z;
                if (x * x + y * y + z * z <= 20.25f) return at;
            }
            return null;
        }

        (SettlementSite site, IReadOnlyList<string> jobs, List<SavedTownJob> taken)? WorkFrom(Villager person)
        {
            NpcTypeBlueprint blueprint = person.Type;
            // A villager whose type has no jobs, or has no type at all, yields null.
            if (blueprint?.Jobs == null || blueprint.Jobs.Count == 0) return null;
            System.Numerics.Vector3 body = person.Feet;
            // Uses the settlement that holds the villager's feet, else the nearest one. The result
            // is null only when neither exists.
            SettlementSite? site = _world.Generator.Settlements.SiteAt((int)body.X, (int)body.Z)
                ?? _world.Generator.Settlements.Nearest((int)body.X, (int)body.Z);
            if (site == null) return null;
            // The taken list is whatever the boards hold for this person's name, jobs and site.
            return (site.Value, blueprint.Jobs, _boards.PersonJobs(person.Name, blueprint.Jobs, site.Value));
        }

        bool StandForMayor()
        {
            if (NearPodium() is not { } at) return false;
            // A town that keeps its mayor ends the request as handled before any election or
            // online path runs.
            if (SayTheTownKeepsItsMayor(at)) return true;
            if (this.Online) return OnlinePodium(at);
            // Offline, a podium that the boards refuse returns false, so the press is not
            // consumed.
            if (!_boards.CanStand((int)System.MathF.Floor(at.X), (int)System.MathF.Floor(at.Z))) return false;
            TownBoardKeeper.Election turnout = _boards.Stand(at);
            Told(TownBoardKeeper.Says(turnout));
            // A win plays the level-up sound. Any other outcome plays the deny sound.
            Belnozo.Audio.Sfx.Play(turnout.Outcome == TownBoardKeeper.Ballot.Won ? "level_up" : "ui_deny", 0.8f, 1f);
            return true;
        }
    }
}
