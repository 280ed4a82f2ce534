using System.Numerics;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using System.Text.Json;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.Audio;
using Belnozo.World.Lod;
using Belnozo.World.Features;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>The game itself.</summary>
public sealed partial class Game : IDisposable
{
  /// <summary>Everyone the story has put on the ground, whatever chapter it is in.</summary>
  List<Mob> StoryCast()
  {
    // Order is fixed by the chapters: pack, skeleton, Wren, supper, journey with its ambush,
    // incident, raid, payback. A mob held by two chapters at once appears twice, because nothing
    // here removes duplicates.
    var cast = new List<Mob>();
    if (_pack is { } pack) cast.AddRange(pack.Wolves);
    if (_skeleton?.Bones is { } bones) cast.Add(bones);
    if (_wren?.Girl is { } wren) cast.Add(wren);
    if (_supper?.Girl is { } supper) cast.Add(supper);
    if (_journey is { } journey)
    {
      if (journey.Girl is { } girl) cast.Add(girl);
      if (journey.Father is { } father) cast.Add(father);
      if (journey.Ambush is { } ambush)
      {
        cast.AddRange(ambush.Runners);
        if (ambush.Rifleman is { } gun) cast.Add(gun);
        cast.AddRange(ambush.Bandits);
        cast.AddRange(ambush.Squad);
        cast.AddRange(ambush.Fled);
        if (ambush.Shooter is { } shooter) cast.Add(shooter);
      }
    }
    if (_incident is { } incident) cast.AddRange(incident.Party);
    if (_raid is { } raid) cast.AddRange(raid.Cast);
    if (_payback is { } pay) cast.AddRange(pay.Cast);
    cast.AddRange(PaybackCampCast());
    return cast;
  }

  /// <summary>Let go of any site states left over from the previous world.</summary>
  void ResetStoryCamp()
  {
    _storyCamp = null;
    _arrivalCamp = null;
    _campLaid = CampState.Absent;
    _campFired = false;
    _campRetell = null;
  }

  /// <summary>What the hold should be now - from the quests, a party member's payback scene, and whether it was fired.</summary>
  CampState CampStateNow()
  {
    var standing = _online?.Party is { State: { Role: GqRole.Member, InScene: true } p } && p.Quest == "payback";
    return StoryCamp.Standing(StoryCamp.StateOf(_quests), standing, _campFired);
  }

  /// <summary>Keep Blackstake Hold as the story needs it - burnt, raided, or lived in.</summary>
  void KeepTheCampLaid(float dt)
  {
    // The timer only counts down while a retell is pending. The assignment inside the condition
    // runs only when _campRetell is set.
    if (_campRetell is { } lit && (_campRetellIn -= dt) <= 0f)
    {
      _lodField?.InvalidateArea(lit);
      _campRetell = null;
    }
    var site = _storyCamp;
    if (site == null) return;
    var state = CampStateNow();
    if (state != _campLaid) LayTheCamp(site, state);
  }

  /// <summary>Lay the hold into the world as <c>state</c> - and back it out of the save.</summary>
  void LayTheCamp(SavedStorySite site, CampState state)
  {
    var old = _campLaid;
    // Read the feature before StoryCamp.Lay runs. Once the new state is laid, CampFeature returns
    // the new layout, and the Burned branch needs the cells the old one had built.
    var previous = CampFeature();              // the hold as laid last time
    // The state is recorded before Lay. If Lay returns null, KeepTheCampLaid still sees the states
    // match and does not retry every frame.
    _campLaid = state;
    if (StoryCamp.Lay(_world.Generator, site, state) is not { } reach) return;
    // A lived-in hold wipes every player edit within ContentReach of the site, measured as a
    // circle, not only the built cells.
    if (state == CampState.Live && CampFeature() is { } lived) ForgetTheCampsEdits(lived, builtOnly: false);
    // Burning clears only the edits on cells the previous layout built, plus scene edits there.
    // Player changes elsewhere in the reach stay.
    if (state == CampState.Burned && previous is { } kept)
    {
      ForgetTheCampsEdits(kept, builtOnly: true);
      _sceneEdits?.Forget((x, _, z) => kept.Built(x, z));
    }
    // The point of interest at the site is released so the regenerated ground can take it up
    // again.
    _pois.LetGo(site.X, site.Z);
    int columns = _world.Regenerate(reach);
    _lodField?.InvalidateArea(reach);
    // The LOD area is invalidated a second time 3 s later, in KeepTheCampLaid. Only one retell is
    // pending at once, so a second lay inside those 3 s replaces the first reach.
    _campRetell = reach;
    _campRetellIn = 3f;
    Console.WriteLine($"Story: Blackstake Hold {old} -> {state} at {site.X}, {site.Z} - {columns} columns of ground made again.");
  }

  /// <summary>Has the ground at the hold, and at its gate, been made again and loaded?</summary>
  bool CampGroundMade(PaybackRun run)
  {
    // Regeneration still queued anywhere means the hold's ground may be stale, so nothing counts
    // as ready yet.
    if (_world.RegeneratePending > 0) return false;
    // With no hold feature there is no ground to wait for, so the caller is not held up.
    if (CampFeature() is not { } camp) return true;
    var mouth = new Vector3(camp.SiteX + 0.5f, camp.GroundY, camp.SiteZ + 0.5f);
    // Gate offsets are relative to the site column. Without a gate, the check falls back to the
    // site itself, so both tests look at the same place.
    var line = camp.Blueprint.Gates.FirstOrDefault() is { } gate ? mouth + new Vector3(gate.X, 0f, gate.Z) : mouth;
    // Both spots need every column within 2 loaded, that is a ratio of at least 1.
    return _world.ColumnsReadyAround(mouth, 2) >= 1f && _world.ColumnsReadyAround(line, 2) >= 1f;
  }

  /// <summary>The hold the world is setting up - or null.</summary>
  PoiFeature? CampFeature() =>
    _world.Generator.Features.Layer("blackstake_hold").OfType<PoiFeature>().FirstOrDefault();

  /// <summary>Undo the player's remodelling of the hold - and be told it happened.</summary>
  void ForgetTheCampsEdits(PoiFeature camp, bool builtOnly)
  {
    int reach = camp.ContentReach;
    // Cells are gathered first and forgotten afterwards, so the override store is not changed
    // while InRect walks it.
    var cells = new List<(int, int, int)>();
    _world.Overrides.InRect(new RectI(camp.SiteX - reach, camp.SiteZ - reach,
      camp.SiteX + reach, camp.SiteZ + reach), (x, y, z, _) =>
    {
      // The square from InRect is trimmed to a circle. With reach 10, a cell at dx 6, dz 8 gives
      // 36 + 64 = 100 and is kept; dx 8, dz 8 gives 128 and is not.
      if (builtOnly ? camp.Built(x, z)
        : (x - camp.SiteX) * (x - camp.SiteX) + (z - camp.SiteZ) * (z - camp.SiteZ) <= reach * reach) cells.Add((x, y, z));
    });
    foreach (var (x, y, z) in cells) _world.ForgetOverride(x, y, z);
    if (cells.Count > 0) Console.WriteLine($"Story: {cells.Count} of the player's changes to Blackstake Hold went with it.");
  }

  /// <summary>Keep and lay Blackstake Hold as the saved quests say - once, when the world is made.</summary>
  internal static (SavedStorySite? Camp, CampState State) LayTheStoryCamp(
    VoxelWorld world, SavedStoryTown? town, IReadOnlyList<SavedStorySite> sites, IEnumerable<SavedQuest> quests, bool mayChoose)
  {
    // Without mayChoose no town is passed, so StoryCamp.Keep can only reuse a saved site.
    var camp = StoryCamp.Keep(world.Generator, mayChoose ? town : null, sites);
    if (camp == null) return (null, CampState.Absent);
    var state = StoryCamp.StateOf(quests);
    StoryCamp.Lay(world.Generator, camp, state);
    return (camp, state);
  }

  /// <summary>Wren is talking at the farm door.</summary>
  private bool SupperTalking => _supper is { Stage: SupperStage.Talk };

  /// <summary>Queue the supper beat, unless it is already under way.</summary>
  void QueueSupper()
  {
    if (_supper != null) return;
    _supper = new SupperRun(SupperStage.Due);
  }

  void ResetSupper()
  {
    _supper = null;
  }

  /// <summary>Where the player comes back at the farm while the supper beat is on - or null.</summary>
  System.Numerics.Vector3? FarmRespawnAnchor()
  {
    // There is no farm respawn once back_on_your_feet is finished, when there is no farm, or when
    // the supper beat was never queued.
    if (_supper == null || _storyFarm is not { } farm || _quests.Finished("back_on_your_feet")) return null;
    if (_journey is { Stage: JourneyStage.Riding or JourneyStage.Ambush
        or JourneyStage.Chase }) return null;   // they are up on the cart
    var at = farm.BeforeTheDoor(13.5f, 0f);
    // Height falls back to the door's Y, then the farm centre, when looking up the surface.
    at.Y = SurfaceTopAt(at.X, at.Z, farm.Door?.Item1.Y ?? farm.Centre.Y);
    return at;
  }

  /// <summary>Put the supper beat back as a save says - nothing if it was not under way yet.</summary>
  /// <remarks>The quest marker goes back with it: the woodpile at WOOD, the range at COOK.</remarks>
  void RestoreSupper()
  {
    _supper = Supper.Restored(_quests);
    if (_supper is { Stage: SupperStage.Wood }) _quests.Target = _storyFarm?.Woodpile;
    if (_supper is { Stage: SupperStage.Cook }) _quests.Target = _storyFarm?.HousePiece(RangeAsset)?.Item1;
  }

  /// <summary>The supper beat's frame.</summary>
  void TickSupper(float dt)
  {
    if (_supper is not { } run) return;
    run.Clock += dt;
    switch (run.Stage)
    {
      case SupperStage.Due:  TickSupperDue(run); break;
      case SupperStage.Talk: TickSupperTalk(run, dt); break;
      case SupperStage.Wood: TickSupperWood(run); break;
      case SupperStage.Cook: TickSupperCook(); break;
    }
  }

  /// <summary>Wren's gift, once the story is free for it and no lesson or cutscene is in the way.</summary>
  void TickSupperDue(SupperRun run)
  {
    // The gift waits IntroFunnelBoost seconds of beat time first, and Clock runs from the moment
    // the beat is queued.
    if (run.Clock < IntroFunnelBoost) return;
    if (!FreeForTheStory() || LessonHeld || _cutscene != null) return;
    BeginSupperTalk(run);
  }

  void BeginSupperTalk(SupperRun run)
  {
    var wren = _wren?.Girl;
    if (wren == null)
    {
      var known = FarmFolk("WREN");
      // Where Wren stands, in order: a known farm villager's feet, 10.5 out from the farm door,
      // then 2.4 m ahead of the player.
      var at = known?.Feet ?? _storyFarm?.BeforeTheDoor(10.5f, 2f) ?? _player.Position + _camera.FlatForward * WorldScale.ToVoxels(2.4f);
      at.Y = SurfaceTopAt(at.X, at.Z, _player.Position.Y);
      // The villager copy is removed so two Wrens never stand at the door.
      if (FarmFolk("WREN") is { } taken) _villagers.Remove(taken);
      wren = SpawnWren(at, WrenScene.Flat(_player.Position - at));
      if (_wren is { } claim)
      {
        claim.Girl = wren;
        // A finished Wren chapter is sent back to Home, so her own chapter does not drive the
        // newly spawned girl.
        if (claim.Stage == WrenStage.Done) claim.Enter(WrenStage.Home);
      }
    }
    run.Girl = wren;
    var player = _player.Position;
    var stand = wren?.Feet ?? player + _camera.FlatForward * WorldScale.ToVoxels(2.4f);
    var (_, pose) = WrenScene.Shots(player, stand, stand,
      (x, z, y) => SurfaceTopAt(x, z, y), IsCameraBlocked);
    run.Shot = pose;
    var talk = OpenCutscene("supper");
    talk.Talk = new StoryTalk(Supper.Lines, Gender.Female,
      DialogueScreen.VoiceOf("WREN", "BRAMBLE HILL"), DialogueScreen.PersonOf("WREN", "BRAMBLE HILL"));
    talk.Pose = run.Shot;
    talk.Subject = wren?.Position;
    run.Enter(SupperStage.Talk);
    Console.WriteLine($"Quest: at the farm door - Wren's gift, {(wren == null ? "without her (her design is gone)" : "her words")}.");
  }

  void TickSupperTalk(SupperRun run, float dt)
  {
    var player = _player.Position;
    if (run.Girl is { } wren)
    {
      wren.Halt();
      wren.TurnToward(player, dt, 8f);
      _facingYaw = MathF.Atan2(wren.Feet.Z - player.Z, wren.Feet.X - player.X);
    }
    if (_cutscene is not { Name: "supper" } talk)
    {
      // Any other cutscene, or none, means the talk was cut off. The beat returns to Due and is
      // offered again when the story is free.
      run.Enter(SupperStage.Due);                  // the beat broke off - it goes back on offer
      return;
    }
    talk.Pose = run.Shot;
    // The meat is handed over once the first line has moved on (At > 0), not when the talk opens.
    if (!run.Gifted && talk.Talk is { At: > 0 }) GiveTheMeat(run);
    if (talk.Talk is not { Over: true }) return;
    // A talk closed at its first line still gives the meat, so the Wood step never starts
    // empty-handed.
    if (!run.Gifted) GiveTheMeat(run);             // the talk ended before the gift was given
    talk.Close();
    run.Girl = null;
    run.Enter(SupperStage.Wood);
    if (_quests.Next?.Id == "gather_wood") _quests.Give();
    _quests.Target = _storyFarm?.Woodpile;
    Console.WriteLine($"Quest: gather wood - the woodpile {(_quests.Target is { } m ? $"{WolfPack.FlatMetres(m, player):F0} m" : "nowhere")} away.");
  }

  /// <summary>The cut of meat in the bag, and the bag on the quest - wolf meat you do NOT eat, you cook.</summary>
  void GiveTheMeat(SupperRun run)
  {
    run.Gifted = true;
    // If the gather_wood step is already paid, the meat was given in an earlier session and is not
    // given twice.
    if (_quests.StepPaid("shipwrecked", "gather_wood")) return;   // the bag is already there
    var meat = _items.Find(Supper.RawId);
    if (meat == null) return;
    var gift = meat.Clone();
    gift.Count = 2;                                // a cut for each of them
    _player.GiveOrDrop(gift);
    _entities.AddText(_player.Position + Vector3.UnitY * Player.Height,
      $"+{gift.Count} {meat.Name.ToUpperInvariant()}", new Vector4(1f, 0.92f, 0.72f, 1f));
    Sfx.Play("pickup", 0.8f);
  }

  /// <summary>Wood gathered: once there is any in the bag, on to the oven.</summary>
  void TickSupperWood(SupperRun run)
  {
    if (_quests.Objective?.Id != "gather_wood") return;
    if (_quests.Target == null) _quests.Target = _storyFarm?.Woodpile;

    // Any single unit of wood is enough to complete the step.
    var wood = _player.MaterialCount(ForgeMaterial.Wood);
    if (wood < 1) return;
    _quests.Complete("gather_wood");
    _quests.Target = _storyFarm?.HousePiece(RangeAsset)?.Item1;   // now the oven
    run.Enter(SupperStage.Cook);
    Console.WriteLine($"Quest: wood in the bag - now the oven, {(_quests.Target is { } m ? $"{WolfPack.FlatMetres(m, _player.Position):F0} m" : "nowhere")} away.");
  }

  /// <summary>Cooking: keep the marker on the range - the oven finishes the step.</summary>
  void TickSupperCook()
  {
    if (_quests.Objective?.Id != "cook_the_meat") return;
    if (_quests.Target == null) _quests.Target = _storyFarm?.HousePiece(RangeAsset)?.Item1;
  }

  /// <summary>The oven opened while the quest asks for cooking - the lesson begins, with a cut if none was brought.</summary>
  void OvenOpenedForTheStory(Items.Oven oven)
  {
    if (_quests.Objective?.Id != "cook_the_meat") return;
    // Meat counts as brought if it is in the bag, on the fire, queued, or already cooked on the
    // tray.
    bool cooking =
      _player.Inventory.Items.Any(i => i.Id == Supper.RawId) ||
      oven.OnTheFire?.RawId == Supper.RawId ||
      oven.Waiting.Any(u => u.RawId == Supper.RawId) ||
      oven.Tray.Contains(Supper.CookedId);
    // If the player has no raw meat anywhere, one cut is given so the lesson can still run.
    if (!cooking)                                // they came without the meat - bring a cut
    {
      var meat = _items.Find(Supper.RawId);
      if (meat != null)
      {
        var one = meat.Clone();
        one.Count = 1;
        _player.GiveOrDrop(one);
      }
    }
    _ovenScreen.BeginLesson(Supper.RawId, Supper.CookedId);
    Console.WriteLine("Quest: the oven lesson is up.");
  }

  /// <summary>The meat OUT of the oven finishes the quest - a cooked cut in the bag is not enough.</summary>
  void OvenTookForTheStory(string cookedId)
  {
    if (cookedId != Supper.CookedId) return;
    if (_quests.Objective?.Id != "cook_the_meat") return;
    _quests.Complete("cook_the_meat");
    // Finish runs straight after Complete, so the quest closes without a turn-in.
    _quests.Finish();                              // a dinner's quest - it does not wait on turn-ins
    _ovenScreen.EndLesson();
    // Shutting at 0 starts the close timer in TickOvenLesson. A negative value means no timer is
    // running.
    if (_supper is { } run) { run.Enter(SupperStage.Done); run.Shutting = 0f; }
    Console.WriteLine("Quest: the wolf meat is cooked and in the bag - SHIPWRECKED is over.");
  }

  /// <summary>Shut the oven screen a moment after the supper's meat came out.</summary>
  void TickOvenLesson(float dt)
  {
    if (_supper is not { Shutting: >= 0f } run) return;   // no supper closing - the ordinary oven
    run.Shutting += dt;
    if (run.Shutting < GravesLookAside) return;
    // Set back to -1 so the screen is shut once only, and later oven use is left alone.
    run.Shutting = -1f;
    if (_screen == Screen.Oven) CloseScreen();
  }
}
