using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

// DEATH: graves, the spawn you wake at, and the scripted fights that hold trade shut.

public sealed partial class Game
{
    // Online, combat is the server's: its vitals, then its hits, cues, floating text, shots and spears as they arrive.
    void ShowServerCombat(OnlineSession session)
    {
        if (session.TakeVitals() is { } vitals)
            _player.ApplyServerVitals(in vitals);
        // Every queued event is drained in one call, so hits, cues and shots all land in the frame
        // they are read.
        while (session.CombatEvents.TryDequeue(out var combat))
        {
            if (combat.Hit is { } hit) _entities.ShowServerHit(in hit, _player);
            else if (combat.Cues is { } cues) foreach (Cue cue in cues)
                { if (OnlineTrace && cue.Kind == CueKind.Hurt && cue.IsSelf) { _traceHurtCues++;
                    // The low seven bits of the flags carry the hurt kind; the top bit is masked
                    // off before the cast.
                    Console.WriteLine($"Online trace: hurt cue told for this captain " +
                        $"({(HurtKind)(byte)(cue.Flags & 127)})"); }
                  // Every cue is shown whether or not it was traced.
                  _entities.ShowCue(in cue, _player); }
            else if (combat.Said is { } said) _entities.AddText(said.At, said.Text, said.Colour);
            else if (combat.Shot is { } shot) ShowServerShot(shot);
            else if (combat.Spear is { } spear) ShowServerSpear(spear, session);
        }
    }

    // A shot from the server is mirrored as its kind: spears and boulders only from the hostile, anything else an arrow.
    // Only a friendly shot is heard here.
    void ShowServerShot(Shot shot)
    {
        var kind = shot.Kind switch
        {
            1 => ProjectileKind.Bullet,
            2 when shot.Hostile => ProjectileKind.Spear,
            3 when shot.Hostile => ProjectileKind.Boulder,
            _ => ProjectileKind.Arrow,
        };
        ItemDefinition? thrown = shot.Hostile && kind == ProjectileKind.Spear
            ? MobMessages.UnpackItem(shot.Item) : null;
        // A hostile spear whose item does not unpack falls back to an arrow, so a spear is never
        // mirrored without its item.
        if (kind == ProjectileKind.Spear && thrown == null) kind = ProjectileKind.Arrow;
        _entities.AddMirroredShot(kind, shot.Position, shot.Velocity, shot.Gravity,
            shot.MaxAge, shot.Hostile, thrown);
        // Hostile shots are mirrored silently and get no muzzle flash.
        if (shot.Hostile) return;
        Sfx.PlayVariedAt(kind == ProjectileKind.Bullet ? "musket_fire" : "bow_release",
            shot.Position, 0.8f, 0.05f);
        // A moving bullet gets a muzzle flash.
        if (kind == ProjectileKind.Bullet && shot.Velocity.LengthSquared() > 1e-6f)
            _entities.ShowCue(Cue.Muzzle(shot.Position, Vector3.Normalize(shot.Velocity)));
    }

    // The spear across the wire, by the server's id: flying (with its item), planted or gone.
    void ShowServerSpear(SpearState spear, OnlineSession session)
    {
        switch (spear.Phase)
        {
            // A flying spear whose item does not unpack matches no case and changes nothing.
            case SpearPhase.Flying when MobMessages.UnpackItem(spear.Item) is { } definition:
                // Any earlier mirror under this id is dropped first, so a repeated flying message
                // never leaves two spears.
                _entities.RemoveMirroredSpear(spear.Id);
                bool mine = spear.Owner == session.Welcome?.NetId; // our own spear is not heard again
                _entities.AddMirroredSpear(spear.Id, definition, spear.Position, spear.Velocity,
                    spear.Direction, mine);
                if (!mine) Sfx.PlayVariedAt("spear_throw", spear.Position, 0.8f, 0.05f);
                break;
            case SpearPhase.Planted:
                // A planted message for a spear not mirrored here is ignored.
                if (_entities.MirroredSpear(spear.Id) is { } thrown) _entities.PlantMirroredSpear(thrown, spear.Position, spear.Direction);
                break;
            case SpearPhase.Gone: _entities.RemoveMirroredSpear(spear.Id); break;
        }
    }

    // As the fight begins the captain's kit is put back, the fight xp refilled, and the leader falls.
    void StandTheKitBack(string fight, CaptainsKit? kit)
    {
        // No kit means nothing happens: no xp refill and the leader does not fall.
        if (kit is null) return;
        kit.PutBack(_player, false);
        RefillFightXp();
        Console.WriteLine($"Quest: {fight}: the captain's kit stood back as the fight began - level {kit.Level}, " +
                          $"{kit.Experience} xp, {kit.Coins} coins.");
        TheLeaderFell();
    }

    bool Napping => _nap is not null;

    // A fresh start: no graves, no spawn, no nap.
    void ResetDeath()
    {
        _graves.Clear();
        _spawn = null;
        _bedsExplained = false;
        _buryPending = false;
        _lastSafeStand = null;
        _diedInTheVoid = false;
        _spawnNoteAge = -1f;
        _nap = null;
    }

    // Graves survive a quit like everything else lost does.
    void RestoreDeath(SaveData save)
    {
        _graves.RestoreFrom(save.Graves);
        _spawn = save.Spawn;
        _bedsExplained = save.BedsExplained;
    }

    void CaptureDeath(SaveData data)
    {
        _graves.CaptureTo(data.Graves);
        data.Spawn = _spawn;
        data.BedsExplained = _bedsExplained;
    }

    // From the first quest until "back_on_your_feet" is finished, a death belongs to the tutorial.
    bool InTheTutorial =>
        (_quests.Active != null || _quests.Finished("shipwrecked")) && !_quests.Finished("back_on_your_feet");

    // The moment of death: where and facing what, and whether the grave, the spot or the kit takes it.
    void NoteTheDeath()
    {
        // Dying mid-nap ends the nap first, so the perch and darkness do not outlast the body.
        if (_nap != null) EndNap();
        // Only the first call per death counts; during the intro a death is never noted.
        if (_buryPending || _intro != null) return;
        _buryPending = true;
        _diedAt = VoidRules.DiedAt(_player.Position, _diedInTheVoid, _lastSafeStand);
        _diedInTheVoid = false;
        _diedFacing = _player.Facing;
        // The dungeon rule below overrides every other on-the-spot rule, and the world boss then
        // overrides the dungeon.
        _diedOnTheSpot = InTheTutorial || AmbushTakesTheDeath || RaidTakesTheDeath;
        _diedKeepingTheKit = RaidTakesTheDeath;
        _diedInADungeon = _dungeons.Inside != null;
        // A dungeon death never wakes on the spot, even in the tutorial.
        if (_diedInADungeon) _diedOnTheSpot = false;
        // The world boss comes last, so its fight both wakes on the spot and keeps the kit,
        // whatever was set before.
        if (WorldBossTakesTheDeath) _diedOnTheSpot = _diedKeepingTheKit = true;
        if (AmbushTakesTheDeath || PaybackTakesTheDeath) _diedKeepingTheKit = true;
    }

    // Solo, what was carried goes into a grave where the player fell - unless a dungeon or the fight keeps it.
    private void BuryTheDeath()
    {
        // Runs once per noted death; the flag is cleared before anything else so an early return
        // cannot bury twice.
        if (!_buryPending) return;
        _buryPending = false;
        // Online the grave is not dug here.
        if (Online) return;
        if (_diedInADungeon)
        {
            _diedInADungeon = false;
            Told("YOUR THINGS ARE KEPT");
            return;
        }
        if (_diedKeepingTheKit) return;
        var items = StripForTheGrave(_player, out int coins);
        // With nothing carried and no coins, no empty grave is dug.
        if (items.Count == 0 && coins <= 0) return;
        // When no floor is found below, the grave sits at the death point itself.
        Vector3 floor = GraveFloorAt(_diedAt) ?? _diedAt;
        Grave? grave = _graves.Dig(floor, GraveRules.TurnOf(_diedFacing), items, coins, _boards.PlayedSeconds);
        if (grave == null) return;
        Console.WriteLine($"Death: a grave dug at {grave.X:F0},{grave.Y:F0},{grave.Z:F0} - {items.Count} things, {coins} coins.");
        Told("YOUR THINGS LIE IN YOUR GRAVE");
    }

    internal static List<GraveItem> StripForTheGrave(Player player, out int coins) => GraveRules.Strip(player, out coins);

    internal static void PutBackFromTheGrave(Player player, Grave grave) => GraveRules.PutBack(player, grave);

    BlockType ReadWorld(int x, int y, int z) => _world.GetBlock(x, y, z);

    Vector3? GraveFloorAt(Vector3 at) => GraveRules.FloorAt(_world, at);

    Vector3? BesideTheGrave(Vector3 feet, float face) => GraveRules.BesideTheGrave(_world, feet, face);

    // Waking where you fell: beside the grave on the floor there, or in the water you drowned in.
    Vector3? OnTheSpotAnchor()
    {
        // Null unless a death is still pending and it was flagged to wake on the spot.
        if (!_buryPending || !_diedOnTheSpot) return null;
        // The floor search reaches up to IsleJumpSnap above the death height, with 6 as its last
        // argument.
        if (Underfoot.FloorAt(ReadWorld, _diedAt, _diedAt.Y + IsleJumpSnap, 6) is { } floor)
            return (BesideTheGrave(floor, _diedFacing) ?? floor) + Vector3.UnitY * 0.05f;
        // With no floor, only water lets the player wake at the very point of death.
        return IsWetAt(_diedAt.X, _diedAt.Z) ? _diedAt : null;
    }

    Vector3? SpawnAnchor() => _spawn is { } spawn ? new Vector3(spawn.X, spawn.Y + 0.05f, spawn.Z) : null;

    Vector3? WrensBedAnchor() => BigBed() is { } bed ? BesideTheBed(bed) + Vector3.UnitY * 0.05f : null;

    void SetSpawn(Vector3 at, string kind, bool announce)
    {
        _spawn = new SavedSpawn { X = at.X, Y = at.Y, Z = at.Z, Kind = kind };
        // Online the spawn is reported to the server; solo a bed spawn clears the house respawn.
        if (Online) OnlineSlept(kind);
        else _homes.ClearRespawn();
        if (announce) _spawnNoteAge = 0f;
        Console.WriteLine($"Spawn: {kind} at {at.X:F0},{at.Y:F0},{at.Z:F0}.");
    }

    string? GravePrompt()
    {
        if (Online) return OnlineGravePrompt();
        return _player.IsAlive && _graves.InReach(_player.Position) != null ? "LOOT GRAVE  E" : null;
    }

    private bool LootGrave()
    {
        if (Online) return LootOnlineGrave();
        if (!_player.IsAlive || _graves.InReach(_player.Position) is not { } grave) return false;
        PutBackFromTheGrave(_player, grave);
        // The grave goes only after its contents are back on the player.
        _graves.Remove(grave);
        Sfx.Play("door_open", 0.6f, 1f);
        Told("YOUR THINGS ARE BACK");
        return true;
    }

    // While a scripted fight is on, nothing is bought or sold.
    bool ScriptedFightOn => FightCommerce.Holds(StoryFactsNow(), _worldBoss != null);

    bool FightRefuses()
    {
        if (!ScriptedFightOn) return false;
        Told("NOT NOW - THE FIGHT IS ON");
        return true;
    }

    // On the deed card: the deed is reopened if asked, and the refusal is said there and out loud.
    bool FightRefusesOnTheCard(HomeSignFeature? reopen = null)
    {
        if (!ScriptedFightOn) return false;
        // The deed is reopened before the refusal, so the message is said on a card that is
        // showing.
        if (reopen != null) OpenDeed(reopen);
        _deed.Say("NOT NOW - THE FIGHT IS ON");
        Told("NOT NOW - THE FIGHT IS ON");
        return true;
    }

    // The office says no on its own surface and out loud.
    bool FightRefusesInTheOffice()
    {
        if (!ScriptedFightOn) return false;
        _properties.Say("NOT NOW - THE FIGHT IS ON");
        Told("NOT NOW - THE FIGHT IS ON");
        return true;
    }

    static bool IsAShop(Screen screen) => screen is Screen.Trade or Screen.HomeForge or Screen.Homestead;

    // A fight begun while a counter is open shuts the counter.
    void TickFightCommerce()
    {
        if (!IsAShop(_screen) || !ScriptedFightOn) return;
        CloseScreen();
        Told(FightCommerce.Words);
    }
}
