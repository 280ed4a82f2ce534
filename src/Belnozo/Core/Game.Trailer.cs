using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    private void TickTrailer(float dt)
    {
        Trailer.TrailerScene? scene = _trailer;
        if (scene == null) return;

        if (_trailerLabelFor > 0f)
        {
            _trailerLabelFor -= dt;
        }
     
        // Stamina is topped up every tick, so running or flying never runs out during a clip.
        _player.RestoreStamina(1000f);
        // A scene with no pack and no start keeps wild hostiles out of the
        // clip: those are removed outright.
        if (scene.Spawns.Count == 0 && scene.Start == null)
        {
            // The list is copied before dismissing, so the mob collection is not changed while it
            // is being walked.
            foreach (Mob mob in _entities.Mobs.Where(m => m.Kind.Hostile
                                                          && !m.Persistent && !m.Ally
                                                          && !_trailerMobs.Contains(m))
                                                .ToList())
            {
                _entities.Dismiss(mob);
            }
        }
       

        if (!_trailerStaged)
        {
            // A scene that asks for flight is held in the sky from here.
            if (scene.Fly) _player.FlyMode = true;

            // Wait for the play screen and for the jump to settle, then stage.
            if (_arrival != null || _screen != Screen.None) return;
            _trailerSettle += dt;
            // Staging waits until the play screen has been clear and no arrival has been running
            // for IsleJumpSnap seconds. Until then, only the flight request applies.
            if (_trailerSettle < IsleJumpSnap) return;
            _trailerStaged = true;
            StageTrailer(scene, first: true);
            return;
        }
        


        // Hold the sky and the crowd exactly where the clip has them.
        if (scene.FreezeTime && scene.Time is float t && _worldBoss is null)
        {
            _day.SetTime(t);
        }
        if (_trailerSpawnsWait > 0f)
        {
            _trailerSpawnsWait -= dt;
            // The pack is put out once, on the tick the wait crosses zero. The sky is set again
            // first because the start may have changed it.
            if (_trailerSpawnsWait <= 0f)
            {
                SetTrailerSky(scene);
                foreach (Trailer.TrailerSpawn spawn in scene.Spawns)
                {
                    PutOutTrailerPack(spawn);
                }

                Console.WriteLine($"Trailer: {scene.Id} - {_trailerMobs.Count} creature(s) out where the start put the captain.");
            }
        }
        HoldTrailerPack();
        TickTrailerStart(scene);
        TickTrailerLead(scene, dt);
        TickTrailerFlyers(scene, dt);
        TickTrailerDrafting(scene, dt);
        TickTrailerCompanion(scene, dt);
        TickTrailerShot(dt);
    }

    // Put the clip back at its start: its creatures are dismissed and the
    // scene is staged again.
    private void RestageTrailer()
    {
        Trailer.TrailerScene? scene = _trailer;
        if (scene == null) return;
        foreach (Mob mob in _trailerMobs)
        {
            // A creature may already have been killed and removed, so only those still in the
            // world are dismissed.
            if (_entities.Mobs.Contains(mob)) _entities.Dismiss(mob);
        }

        _trailerMobs.Clear();
        _trailerHeld.Clear();
        StageTrailer(scene, first: false);
    }

    private void StageTrailer(Trailer.TrailerScene scene, bool first)
    {
        _trailerLabelFor = 7f;
        _player.Heal(_player.MaxHealth);
        _player.RestoreStamina(1000f);
        // The clean plate and flight are set only on first staging. A restage keeps whatever was
        // toggled during review.
        if (first)
        {
            _hud!.CleanPlate = scene.CleanPlate;
            _player.FlyMode = scene.Fly;
        }
        SetTrailerSky(scene);

        // Nothing wild wanders into a scene that brings its own pack or start.
        _entities.SuppressWildSpawns = scene.Spawns.Count > 0
                                       || scene.Start != null;

        // Grown ripe in the yard around the captain; a bare depth leaves
        // bare tilled strips between the grown ones.
        if (scene.Ripen)
        {
            int ripened = _farm!.RipenAround(
                _player.Position,
                YardHalf,
                [CropKind.Corn, CropKind.Tomato, CropKind.Flax, CropKind.Spinach],
                scene.RipenBare);
            Console.WriteLine($"Trailer: {scene.Id} - {ripened} crop(s) grown ripe"
                              + (scene.RipenBare > 0 ? $", in strips {scene.RipenBare} blocks deep with bare tilled strips between them" : "") + ".");
        }

        // A scene's start is begun only on the first staging. When it takes
        // the captain elsewhere, the pack follows a few seconds later.
        if (first && BeginTrailerStart(scene))
        {
            // The three-second wait gives the start time to move the captain before the pack is
            // placed around the new position.
            if (scene.Spawns.Count > 0) _trailerSpawnsWait = 3f;
            Console.WriteLine($"Trailer: {scene.Id} staged - begun {scene.Start!.Kind} {scene.Start.Id}.");
        }
        else
        {
            foreach (Trailer.TrailerSpawn spawn in scene.Spawns)
            {
                PutOutTrailerPack(spawn);
            }

            Console.WriteLine($"Trailer: {scene.Id} staged - {_trailerMobs.Count} creature(s) out.");
        }
    }
    private void SetTrailerSky(Trailer.TrailerScene scene)
    {
        if (scene.Time is float t) _day!.SetTime(t);
        if (scene.Weather is string name
            && Enum.TryParse(name, true, out WeatherKind kind))
        {
            if (kind == WeatherKind.Clear)
            {
                _weather!.ClearNow(3600f);
            }
            else
            {
                _weather!.Stand(kind, _player.Position, _camera.FlatForward, 3600f);
            }
        }
    }

    // Put a clip's creatures out: the spawn's stat override applied on the
    // chosen blueprint, then `count` of the kind spread over `arc` degrees
    // around a heading turned `turn` degrees off the camera's, `metres` out
    // from the captain. A pack with a wake distance is held in place.
    private void PutOutTrailerPack(Trailer.TrailerSpawn spawn)
    {
        MobBlueprint? blueprint = _mobDatabase!.Find(spawn.Mob);
        MobSpecies? word = null;
        // A name the database does not know is tried as a species name, case ignored. That
        // species' blueprint is then used.
        if (blueprint is null
            && Enum.TryParse(spawn.Mob, true, out MobSpecies named))
        {
            word = named;
            blueprint = _mobDatabase.ForSpecies(named);
        }

        if (blueprint is null)
        {
            Console.WriteLine($"Trailer: no creature '{spawn.Mob}'.");
            return;
        }

        MobBlueprint staged = new MobStatOverride
        {
            HealthPoints = spawn.Health,
            SizeMultiplier = spawn.Size,
            Name = spawn.Name,
            WeaponItemId = spawn.Weapon,
            OffHandItemId = spawn.OffHand,
        }.Apply(blueprint);
        MobKind kind = MobKind.FromBlueprint(staged, word);

        float heading = MathF.Atan2(_camera.FlatForward.Z, _camera.FlatForward.X)
                        + spawn.Turn * MathF.PI / 180f;
        float arc = spawn.Arc * MathF.PI / 180f;
        float metres = WorldScale.ToVoxels(spawn.Metres);
        // A count of zero or less still puts out one creature.
        for (int i = 0; i < Math.Max(1, spawn.Count); i++)
        {
            // Creatures are spread evenly from one end of the arc to the other. With count 3 and
            // arc 60, the fractions are 0, 0.5 and 1, giving -30, 0 and +30 degrees off the
            // heading. A single creature stands on the heading.
            float fraction = spawn.Count <= 1 ? 0.5f : i / (float)(spawn.Count - 1);
            float angle = heading + (fraction - 0.5f) * arc;
            float x = _player.Position.X + MathF.Cos(angle) * metres;
            float z = _player.Position.Z + MathF.Sin(angle) * metres;
            System.Numerics.Vector3 spot = new System.Numerics.Vector3(x, TrailerGround(x, z), z);
            int tier = spawn.Tier ?? _entities.TierFor((int)x, (int)z);
            Mob mob = _entities.SpawnAt(kind, spot, tier, persistent: true);
            _entities.ApplyDesign(mob, staged);
            mob.KinPrint = staged;
            if (spawn.Boss)
            {
                // A boss carries the spawn's named ability cues.
                mob.IsBoss = true;
                foreach (string ability in spawn.Abilities)
                {
                    mob.Abilities.Add(ability);
                }
            }

            _trailerMobs.Add(mob);
            if (spawn.WakeMetres > 0f)
            {
                _trailerHeld.Add((mob, spot, WorldScale.ToVoxels(spawn.WakeMetres)));
            }
            else
            {
                mob.Hunts = true;
            }
        }
    }

    private float TrailerGround(float x, float z)
    {
        int bx = (int)MathF.Floor(x);
        int bz = (int)MathF.Floor(z);
        int around = (int)_player.Position.Y + (int)WorldScale.ToVoxels(8f);
        // The scan runs from 8 metres above the captain down through 30 metres. It looks for a
        // solid block with two air blocks over it, so a creature is not placed inside a wall or
        // under a low roof.
        for (int y = around; y > around - (int)WorldScale.ToVoxels(30f); y--)
        {
            if (_world!.GetBlock(bx, y, bz) != BlockType.Air
                && _world.GetBlock(bx, y + 1, bz) == BlockType.Air
                && _world.GetBlock(bx, y + 2, bz) == BlockType.Air)
            {
                return y + 1f;
            }
        }

        // If no such spot is found, the generator's surface height is used instead.
        return _world!.Generator.GetHeight(bx, bz) + 1f;
    }

    // Keep the pack waiting in place until someone walks into it or hurts it.
    private void HoldTrailerPack()
    {
        if (_trailerHeld.Count == 0) return;
        bool wokeUp = false;
        foreach ((Mob mob, System.Numerics.Vector3 spot, float metres) in _trailerHeld)
        {
            // If any one held creature is hurt, killed, or approached, the whole pack wakes
            // together.
            if (!mob.IsAlive || mob.Health < mob.MaxHealth)
            {
                wokeUp = true;
                break;
            }

            var gap = new System.Numerics.Vector2(_player.Position.X - spot.X,
                                                  _player.Position.Z - spot.Z);
            if (gap.Length() <= metres)
            {
                wokeUp = true;
                break;
            }
        }

        if (wokeUp)
        {
            foreach ((Mob mob, _, _) in _trailerHeld)
            {
                mob.Hunts = true;
            }
            _trailerHeld.Clear();
            return;
        }

        foreach ((Mob mob, System.Numerics.Vector3 spot, _) in _trailerHeld)
        {
            // Held at the spot it was put out on.
            mob.PlaceFeet(spot);
        }
    }

    // Begin a trailer scene's start: a world boss fight, a dungeon boss, the
    // map, a bench, a dungeon, a place of interest or a ride. Returns true
    // when the start took the captain into an instance, so no pack is put
    // out over it.
    private bool BeginTrailerStart(Trailer.TrailerScene scene)
    {
        Trailer.TrailerStart? start = scene.Start;
        if (start is null) return false;
        switch (start.Kind.ToLowerInvariant())
        {
            case "worldboss":
                MobBlueprint? boss = _mobDatabase!.Find(start.Id);
                if (boss is not null && boss.IsWorldBoss)
                {
                    BeginWorldBossFight(boss);
                    // A world boss fight returns false, so the scene's pack is still put out
                    // around the captain.
                    FillTheBarAfterTheKit(scene);
                }
                else
                {
                    Told($"NO WORLD BOSS '{start.Id.ToUpperInvariant()}'");
                }

                break;
            case "dungeonboss":
                StartDungeonBossFight(start.Id);
                return true;
            case "map":
                OpenScreen(Screen.Map);
                break;
            case "bench":
                // The vehicle bench opens here; the drafting table is
                // searched for and walked to over the next frames.
                if (start.Id.Equals("vehicle", StringComparison.OrdinalIgnoreCase))
                {
                    _vehicleForge!.OpenedFromPortal();
                    OpenScreen(Screen.Vehicles);
                }
                else if (start.Id.Equals("drafting", StringComparison.OrdinalIgnoreCase))
                {
                    _trailerDraftingFor = SkippedSettleSeconds;
                }

                break;
            case "dungeon":
                StartDungeonInstanceAt(start.Id);
                return true;
            case "poi":
                // A positive `back` steps the captain that far back along -Z
                // from the stand, onto the ground.
                StartPoiInstance(start.Id);
                if (start.Back > 0f)
                {
                    System.Numerics.Vector3 stand = _player.Position;
                    // Stepping back along -Z uses the generator's height at the new spot. The
                    // captain is placed two blocks above it.
                    float out_ = stand.Z - WorldScale.ToVoxels(start.Back);
                    int ground = _world!.Generator.GetHeight(
                        (int)MathF.Floor(stand.X), (int)MathF.Floor(out_));
                    _player.TeleportTo(new System.Numerics.Vector3(
                        stand.X, ground + 2f, out_));
                }
                return true;
            case "ride":
                // The mount is summoned and the captain put in it.
                SummonMount();
                ItemDefinition? trialMount = _player.Equipment.Get(EquipSlot.Mount);
                if (trialMount?.Vehicle is { Length: > 0 } riddenKind
                    && VehicleDatabase.Resolve(trialMount.Vehicle) is { } rideBlueprint)
                {
                    Entities.Vehicle? placed = _vehicles.Summoned(rideBlueprint.Id);
                    if (placed != null)
                    {
                        _player.TeleportTo(placed.Position);
                        _vehicles.Interact(_player, true, _world!);
                        if (start.Airspeed > 0f && _vehicles.Riding is { Kind: VehicleKind.Plane } ridden)
                        {
                            // A plane starts level, at no more than 38.
                            ridden.Airspeed = Math.Min(start.Airspeed, 38f);
                            ridden.Pitch = 0f;
                        }
                    }
                }

                break;
        }

        return false;
    }

    // Fill the empty hotbar slots, up to six, from the scene's kit; an
    // entry names its item before any '+'.
    private void FillTheBarAfterTheKit(Trailer.TrailerScene scene)
    {
        List<string>? kit = scene.Hotbar;
        if (kit is null) return;
        // Only the first six kit entries are looked at. Slots that already hold an item keep it.
        for (int slot = 0; slot < 6 && slot < kit.Count; slot++)
        {
            if (_player.Hotbar[slot] != null) continue;
            string kitEntry = kit[slot];
            if (kitEntry == null || kitEntry.Length == 0) continue;
            ItemDefinition? blueprint = _items!.Find(kitEntry.Split('+')[0]);
            if (blueprint == null) continue;
            var kitItem = blueprint.Clone();
            kitItem.Resolve();
            _player.Inventory.Place(Inventory.ReserveIndex(slot), kitItem);
        }
    }

    // Once a world boss has arrived, skip its fight ahead once, as the
    // start's `skip` asks: to the grab, to the isle, or on to the fall.
    private void TickTrailerStart(Trailer.TrailerScene scene)
    {
        // The skip runs at most once per scene. The flag is set before the switch, so an unknown
        // skip word also uses up that one try.
        if (_trailerSkipped) return;
        if (scene.Start is not { Kind: var kind, Skip: { } skip }
            || !kind.Equals("worldBoss", StringComparison.OrdinalIgnoreCase)
            || _worldBoss is not { Arrived: true } run) return;
        _trailerSkipped = true;
        switch (skip.ToLowerInvariant())
        {
            case "grab":
                run.Fight.SkipToGrab();
                return;
            case "isle":
                run.Fight.SkipToIsle();
                EndTheGrabIfAny(run);
                return;
            case "stun":
                run.Fight.SkipToIsle();
                EndTheGrabIfAny(run);
                run.Fight.SkipToFall();
                return;
        }
            
    }

    // With a shot folder set, ask for a screenshot every nine seconds of a scene.
    private void TickTrailerShot(float dt)
    {
        if (TrailerShots == null || _trailer == null) return;
        // -1 marks a shot already asked for in this scene. The clock restarts from zero on the
        // next tick, so the next request comes nine seconds later.
        if (_trailerShotClock < 0f) _trailerShotClock = 0f;
        _trailerShotClock += dt;
        if (_trailerShotClock < 9f) return;
        _trailerShotClock = -1f;
        _trailerShotPending = true;
    }

    private void WriteFramePng(string path)
    {
        Vector2D<int> size = _window.FramebufferSize;
        int width = size.X;
        int height = size.Y;
        if (width <= 0 || height <= 0) return;
        byte[] pixels = new byte[width * height * 3];
        // Rows of RGB pixels are width * 3 bytes, which is not always a multiple of 4. Pack
        // alignment 1 stops GL padding each row past the buffer's size. It is put back to 4, the
        // GL default, afterwards.
        _gl.PixelStore(PixelStoreParameter.PackAlignment, 1);
        _gl.ReadPixels(0, 0, (uint)width, (uint)height, PixelFormat.Rgb, PixelType.UnsignedByte, new Span<byte>(pixels));
        _gl.PixelStore(PixelStoreParameter.PackAlignment, 4);
        // GL reads rows from the bottom up, so they are flipped before writing.
        PngFile.Write(path, width, height, ProbeShot.FlipRows(pixels, width, height));
    }

    // Save the asked-for shot, then load the following scenes up to the stop
    // scene; when none of them begins an arrival, the window closes.
    private void TakeTrailerShotIfAsked()
    {
        if (!_trailerShotPending || _trailer is not { } scene) return;
        _trailerShotPending = false;
        Directory.CreateDirectory(TrailerShots);
        // One file per scene id, so a retake overwrites the scene's earlier shot.
        string path = Path.Combine(TrailerShots, scene.Id + ".png");
        WriteFramePng(path);
        Console.WriteLine($"Trailer: {scene.Id} shot to {path}.");
        List<Trailer.TrailerScene> scenes = Trailer.TrailerScenes.All();
        int last;
        if (TrailerStop != null)
        {
            // A stop id that is not found gives -1. That is treated as no stop, so every remaining
            // scene may load.
            int stop = Trailer.TrailerScenes.IndexOf(scenes, TrailerStop);
            last = Math.Min(scenes.Count - 1, stop >= 0 ? stop : scenes.Count - 1);
        }
        else
        {
            last = scenes.Count - 1;
        }

        // Scenes are loaded in turn until one begins an arrival. A scene with no arrival is
        // stepped over at once. If none begins one, the run ends by closing the window.
        for (int next = _trailerIndex + 1; next <= last; next++)
        {
            LoadTrailerScene(next);
            if (_arrival != null) return;
        }

        _window.Close();
    }

    // The scene's label in the corner: its number and title, its song, its
    // shots and the review keys, fading out over its last second.
    private void DrawTrailerLabel(int width, int height)
    {
        Trailer.TrailerScene? scene = _trailer;
        if (scene == null || _trailerLabelFor <= 0f || _screen != Screen.None) return;
        // The label is fully drawn until its last second, then fades. With 0.5 s left, every
        // colour is at half its alpha.
        float fade = Math.Clamp(_trailerLabelFor, 0f, 1f);
        var lines = new List<(string Text, int Scale, System.Numerics.Vector4 Colour)>
        {
            ($"TRAILER {_trailerIndex + 1}/{_trailerCount}  {scene.Title.ToUpperInvariant()}", 2, Widgets.White),
            ("SONG " + scene.Song, 1, Widgets.Accent),
        };
        foreach (string shot in scene.Shots)
        {
            lines.Add(("- " + shot.ToUpperInvariant(), 1, Widgets.White));
        }

        lines.Add(("F10 RETAKE   F6/F7 PREV/NEXT   F9 RESTAGE   F8 CLEAN PLATE", 1, Widgets.Fade(Widgets.White, 0.7f)));
        float boxWidth = lines.Max(l => BitmapFont.Measure(l.Text, l.Scale)) + 28f;
        // The box height is a 14 top margin, plus 7 * scale + 6 for each line, plus 8 below. Two
        // scale-1 lines and one scale-2 line come to 14 + 13 + 13 + 20 + 8 = 68.
        float boxHeight = 14f + lines.Sum(l => 7 * l.Scale + 6f) + 8f;
        float x = ScourMetres;
        float y = ScourMetres;
        _ui.Rect(x, y, boxWidth, boxHeight, Widgets.Fade(Widgets.Panel, 0.78f * fade));
        _ui.RectOutline(x, y, boxWidth, boxHeight, 2f, Widgets.Fade(Widgets.Accent, fade));
        float lineY = y + 14f;
        foreach ((string text, int scale, System.Numerics.Vector4 colour) in lines)
        {
            _ui.Text(x + 14f, lineY, scale, Widgets.Fade(colour, colour.W * fade), text);
            lineY += 7 * scale + 6f;
        }
    }

    private void ClearTheCompanion()
    {
        // The reserved remote slot is freed as well, so the companion's body stops being drawn.
        if (_companionRemote != null) _remotes.Remove(CompanionNetId);
        _companion = null;
        _companionRemote = null;
        _companionStuck = 0f;
    }

    // The companion keeps its place beside the captain: it walks to its spot,
    // runs when far behind, jumps when stuck, and is put back on the ground
    // beside the captain when it falls too far away.
    private void TickTrailerCompanion(Trailer.TrailerScene scene, float dt)
    {
        Trailer.TrailerCompanion? wanted = scene.Companion;
        // A zero dt returns here, because the speed below divides by dt.
        if (wanted == null || dt <= 0f) return;
        if (_companion == null)
        {
            if (_trailerStaged) PutOutTheCompanion(wanted);
            return;
        }

        Player companion = _companion;
        System.Numerics.Vector3 captain = _player.Position;
        var ahead = new System.Numerics.Vector3(MathF.Cos(_player.Facing), 0f, MathF.Sin(_player.Facing));
        var side = new System.Numerics.Vector3(-ahead.Z, 0f, ahead.X);
        System.Numerics.Vector3 target = captain + side * WorldScale.ToVoxels(wanted.Side)
                                         + ahead * WorldScale.ToVoxels(wanted.Lead);
        var toTarget = new System.Numerics.Vector3(target.X - companion.Position.X, 0f, target.Z - companion.Position.Z);
        // The flat voxel distance is halved for the metre thresholds below. It stops within 0.6,
        // runs beyond 2.5, and is put back beside the captain beyond 40 or past a 12 height gap.
        float metres = toTarget.Length() * 0.5f;
        System.Numerics.Vector3 move = metres > 0.6f ? System.Numerics.Vector3.Normalize(toTarget) : System.Numerics.Vector3.Zero;
        bool run = metres > 2.5f;
        float? facing = move == System.Numerics.Vector3.Zero ? _player.Facing : MathF.Atan2(move.Z, move.X);
        System.Numerics.Vector3 before = companion.Position;
        // After a quarter second of trying to move at under one unit per second, the companion
        // jumps. The stuck clock then restarts so it does not jump every frame.
        bool jump = _companionStuck > 0.25f;
        companion.RestoreStamina(1000f);
        companion.Update(_world, dt, move, jump, run, false, facing);
        float speed = new System.Numerics.Vector2(companion.Position.X - before.X, companion.Position.Z - before.Z).Length() / dt * 0.5f;
        _companionStuck = move != System.Numerics.Vector3.Zero && speed < 1f ? _companionStuck + dt : 0f;
        if (jump) _companionStuck = 0f;
        if (metres > 40f || MathF.Abs(companion.Position.Y - captain.Y) * 0.5f > 12f)
        {
            int ground = _world.Generator.GetHeight((int)MathF.Floor(target.X), (int)MathF.Floor(target.Z));
            // It lands two above the generator's ground, but never below the captain, so a cave or
            // overhang cannot bury it.
            companion.TeleportTo(new System.Numerics.Vector3(target.X, Math.Max(ground + 2f, captain.Y), target.Z));
        }

        Pose();
    }

    // The companion is a local Player shown through a reserved remote-player
    // slot: its gear worn, its name, level and look set on the remote.
    private void PutOutTheCompanion(Trailer.TrailerCompanion wanted)
    {
        var companion = new Player();
        var gear = new List<ItemDefinition>();
        foreach (string id in wanted.Gear)
        {
            ItemDefinition? blueprint = _items.Find(id);
            if (blueprint == null)
            {
                Console.WriteLine($"Trailer: the companion's '{id}' is not in the item library.");
                continue;
            }

            ItemDefinition item = blueprint.Clone();
            item.Resolve();
            companion.Equipment.Equip(item);
            gear.Add(item);
        }

        var ahead = new System.Numerics.Vector3(MathF.Cos(_player.Facing), 0f, MathF.Sin(_player.Facing));
        var side = new System.Numerics.Vector3(-ahead.Z, 0f, ahead.X);
        System.Numerics.Vector3 spot = _player.Position + side * WorldScale.ToVoxels(wanted.Side)
                                       + ahead * WorldScale.ToVoxels(wanted.Lead);
        int ground = _world.Generator.GetHeight((int)MathF.Floor(spot.X), (int)MathF.Floor(spot.Z));
        companion.TeleportTo(new System.Numerics.Vector3(spot.X, Math.Max(ground + 2f, _player.Position.Y), spot.Z));
        companion.Facing = _player.Facing;
        var remote = _remotes.GetOrAdd(CompanionNetId);
        remote.Name = wanted.Name;
        remote.Level = wanted.Level;
        remote.Look = wanted.Look is { Length: > 0 } look ? _mobDatabase.Find(look) : null;
        remote.Gear = gear;
        // Bumping the version makes the changed name, look and gear take effect on the remote.
        remote.Version++;
        _companion = companion;
        _companionRemote = remote;
        Pose();
        string missingLook = remote.Look == null && wanted.Look is { Length: > 0 }
            ? " - no look '" + wanted.Look + "' in the library, the default body"
            : "";
        Console.WriteLine($"Trailer: {wanted.Name} (level {wanted.Level}) is at the captain's side, drawn as another player{missingLook}.");
    }

    private void Pose()
    {
        if (_companion is not { } companion || _companionRemote is not { } remote) return;
        remote.State = CharacterState.Of(companion);
        remote.Visible = true;
    }

    // The drafting start: while its search time lasts, look for the nearest
    // drafting table in range; the captain learns drafting, is put at the
    // table and opens it. A start that names a plan then lays that building,
    // half drawn and unsaved, on the board.
    private void TickTrailerDrafting(Trailer.TrailerScene scene, float dt)
    {
        if (_trailerDraftingFor <= 0f)
        {
            return;
        }

        // The search is repeated every frame while its time lasts, because the table may only come
        // into the world a few frames later.
        _trailerDraftingFor -= dt;

        System.Numerics.Vector3? found = null;
        float reached = DraftingSearchBlocks * DraftingSearchBlocks;
        foreach ((string prop, System.Numerics.Vector3 spot, _, _) in VisibleProps())
                {
                    if (Benches.KindOf(prop) == BenchKind.Drafting)
                    {
                        float gap = System.Numerics.Vector3.DistanceSquared(spot, _player.Position);
                        if (gap < reached)
                        {
                            found = spot;
                            reached = gap;
                        }
                    }
                }

        if (found is not { } table)
        {
            // The warning is logged only on the frame the search time runs out, not every frame
            // before it.
            if (_trailerDraftingFor <= 0f)
            {
                Console.WriteLine($"Trailer {scene.Id}: no drafting table came into the world within {DraftingSearchBlocks:F0} blocks - the captain is left on the plaza.");
            }

            return;
        }

        // Zeroing the timer stops the search once a table is found, even if opening it fails.
        _trailerDraftingFor = 0f;

        _player.Learn("learn_draft");
        _player.TeleportTo(table);
        OpenBench(BenchKind.Drafting);
        if (_screen != Screen.BuildingForge!)
        {
            Console.WriteLine($"Trailer {scene.Id}: the drafting table at "
                              + $"{table.X:F0}, {table.Y:F0}, {table.Z:F0} did not open.");
            return;
        }

        string? structure = scene.Start?.Plan;
        if (structure == null || structure.Length <= 0) return;
        BuildingBlueprint? design = _buildingForge.DesignOf(structure);
        if (design == null)
        {
            Console.WriteLine($"Trailer {scene.Id}: no building '{structure}' in the library to draw half of.");
            return;
        }

        FreeBuilding drawing = HalfDrawn(PlayerPlans.Copy(design), scene.Start!.Built);
        string name = HomesteadPlans.Catalogue
                          .Where(l => l.Structure.Equals(structure, StringComparison.OrdinalIgnoreCase))
                          .Select(l => l.Display)
                          .FirstOrDefault()
                      ?? "Home";
        _buildingForge.LayDrawing(drawing, "MY " + name);
        Console.WriteLine($"Trailer {scene.Id}: at the drafting table with {name} half drawn - {drawing.BlockCount} blocks and {drawing.QuarterCount} detail cells on the board, unsaved.");
    }

    // Half a board: the design with its blocks and detail cells at or above a
    // cut removed. The cut stands at the `built` fraction of the design's
    // height (at least a tenth) and slopes two blocks down across its width.
    internal static FreeBuilding HalfDrawn(FreeBuilding design, float built)
    {
        // A design with no bounds (no cells at all) comes back unchanged.
        if (design.Bounds() is not { } bounds) return design;
        (int minimumX, int minimumY, _, int maximumX, int maximumY, _) = bounds;
        // The cut sits at the `built` fraction of the design's height, counted from its lowest
        // row. For rows 0..9 (height 10) and built 0.5, cut = 0 + 10 * 0.5 = 5. The clamp keeps at
        // least a tenth of the height and never goes past the full height.
        float cut = minimumY + (maximumY - minimumY + 1) * Math.Clamp(built, 0.1f, 1f);
        // The top slopes down two blocks from the low-X edge to the high-X edge: with cut 5 it is
        // 5 at minimumX and 3 at maximumX. Math.Max(1, ...) keeps a one-block-wide design from
        // dividing by zero.
        float Top(float x) =>
            cut - 2f * ((x - minimumX)
                        / Math.Max(1, maximumX - minimumX));
        // The keys are copied first because removing cells while enumerating the dictionary itself
        // would throw.
        foreach ((int x, int y, int z) in design.BlockCells.Keys.ToList())
        {
            if (y >= Top(x)) design.RemoveBlock(x, y, z);
        }

        const int scale = 4;
        // Detail cells are counted in quarters of a block, so both coordinates are divided by 4 to
        // compare them against the block-unit top. A cell at y = 20 sits at block height 5.
        foreach ((int x, int y, int z) in design.QuarterCells.Keys.ToList())
        {
            if ((float)y / scale >= Top((float)x / scale))
            {
                design.RemoveQuarter(x, y, z);
            }
        }

        return design;
    }
}
