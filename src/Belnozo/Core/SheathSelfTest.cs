using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
///   Checks the rules for carrying weapons: which slot on the body a weapon goes to by how much of its grid
///   it fills, how H puts it away and takes it out and when H is refused, how it lies on the back and at the
///   belt, how the arms reach for it, how it glides between hand and body, and that a weapon left idle is
///   put away by itself.
/// </summary>
public static class SheathSelfTest
{
   /// <summary>A flat stone floor whose surface is at height 64.</summary>
   static readonly Floor Ground = new Floor();

   sealed class Floor : IVoxelSource
   {
      public BlockType GetBlock(int wx, int wy, int wz) => wy >= 64 ? BlockType.Air : BlockType.Stone;
      public bool IsLoaded(int wx, int wy, int wz)      => true;
   }

   public static int Run()
   {
      int failures = 0;

      failures += Check("a weapon longer than seven tenths of its grid goes on the back, one no longer goes in the belt", SlotByLength);
      failures += Check("a musket is measured along its grid's width, the way a gun is long",                              MusketAlongItsWidth);
      failures += Check("a weapon is as long as the rows it spans, wherever on its grid it is drawn",                     SpanNotTopRow);
      failures += Check("a stock shape is measured on its own canvas",                                                     StockShapes);
      failures += Check("nothing that is not a weapon has a place on the body",                                            OnlyWeapons);

      failures += Check("H puts the weapon away, and it moves once, when the hand reaches its place",   PutAwayMovesOnce);
      failures += Check("H again takes it back out",                                                    HAgainTakesItOut);
      failures += Check("attacking with it put away draws it and swings in the same press",             AttackDrawsAndSwings);
      failures += Check("a bow put away comes out on a click, ready to aim",                            ClickDrawsABow);
      failures += Check("taking aim, raising a guard and ramming a ball each take it out first",        UsesTakeItOut);
      failures += Check("a move takes it out; an emote leaves it where it is",                          MovesTakeItOut);
      failures += Check("H is refused with nothing to put away and while the hands are busy",           RefusedWhileBusy);
      failures += Check("a meal is never put away, and the sword is still away after one",              MealKeepsTheChoice);
      failures += Check("a weapon put away is not drawn in the hand",                                   NotInTheHand);

      failures += Check("the big sword on the back: hilt over the right shoulder, pointing down across to the left", BackSlung);
      failures += Check("a sword and an axe on the back lie turned half round, their other face to the back",        TurnedOnTheBack);
      failures += Check("the longest sword on the back stays off the ground and under the flagpole line",            LongestOffTheGround);
      failures += Check("a gun goes barrel up, and an axe head up on the back but haft first through the belt",       RaisedEnds);
      failures += Check("the belt carries it along the left hip, raised end forward and a little up",                 HipCarried);
      failures += Check("the longest belt weapon's tail stays off the ground",                                         LongestHipOffTheGround);
      failures += Check("the left hand rests on the hilt of a weapon at the belt",                                     HandOnHilt);
      failures += Check("the reach goes up over the shoulder for the back and across the body for the belt",          ReachGoesToTheSlot);
      failures += Check("a weapon on the back turns with the body and goes over with it in a flip",                    RidesTheTrunk);
      failures += Check("the weapon glides between the hand and its place, and is there when it changes owner",       Glides);

      failures += Check("a weapon left out fifteen seconds with nothing done is put away by itself",   IdlePutsItAway);
      failures += Check("a step or a blow starts the fifteen seconds again",                           ActivityKeepsItOut);
      failures += Check("the fifteen seconds start when the weapon comes out, and one already away stays away", IdleCountsOnlyWhileOut);
      failures += Check("the mount slot says B, the key that summons it now H puts a weapon away",     MountSaysB);

      Console.WriteLine(failures == 0 ? "All sheathing checks passed." : $"{failures} sheathing check(s) FAILED.");
      return failures;
   }

   static int Check(string what, Func<bool> check)
   {
      bool passed;
      try
      {
         passed = check();
      }
      catch (Exception e)
      {
         Console.WriteLine($"  FAIL  {what} - threw {e.GetType().Name}: {e.Message}");
         return 1;
      }
      Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
      return passed ? 0 : 1;
   }

   static bool Fail(string why)
   {
      Console.WriteLine("    " + why);
      return false;
   }

   /// <summary>
   ///   A weapon whose forge drawing is a single run of wood cells from <paramref name="from"/> through
   ///   <paramref name="to"/> (inclusive) - along its grid's height in the grip column, or along its width for
   ///   a musket.  <paramref name="reach"/>, when above zero, sets its Reach stat.
   /// </summary>
   static ItemDefinition Forged(ForgeWeaponKind kind, int from, int to, float reach = 0f)
   {
      ItemDefinition item = ItemDefinition.NewWeapon(kind.ToArchetype());
      (int width, int height) = ForgeDesign.GridOf(kind);

      ForgeBlueprint blueprint = new ForgeBlueprint { Kind = kind, Width = width, Height = height };
      // Every cell sits in one column (X), or for a musket in one row (Y = height / 2), so the
      // weapon's length is simply to − from + 1 cells.
      for (int i = from; i <= to; i++)
         blueprint.Cells.Add(kind != ForgeWeaponKind.Musket
                                ? new ForgeCellData { X = ForgeDesign.GripColumn(kind, width), Y = i,              Layer = ForgeLayer.Middle, Material = ForgeMaterial.Wood }
                                : new ForgeCellData { X = i,                                    Y = height / 2,    Layer = ForgeLayer.Middle, Material = ForgeMaterial.Wood });

      item.Forge = blueprint;
      // A reach of zero or less leaves the stat unset, so the item keeps whatever NewWeapon gave
      // it.
      if (reach > 0f) item.SetStat(StatKind.Reach, reach);
      // Resolve runs after the forge drawing and the stat are set, so the finished item reflects
      // both.
      item.Resolve();
      return item;
   }

   /// <summary>A weapon whose forge drawing spans the whole length of its grid.</summary>
   static ItemDefinition Full(ForgeWeaponKind kind, float reach = 0f)
   {
      (int width, int height) = ForgeDesign.GridOf(kind);
      // A musket is measured along its width and every other kind along its height. So "full"
      // means every cell along that axis, index 0 through length − 1.
      return Forged(kind, 0, (kind == ForgeWeaponKind.Musket ? width : height) - 1, reach);
   }

   static Player Armed(ItemDefinition weapon)
   {
      Player player = new Player();
      player.Equipment.Equip(weapon);
      return player;
   }

   /// <summary>A player holding the weapon, with H pressed and the put-away run to its end.</summary>
   static Player PutAway(ItemDefinition weapon)
   {
      Player player = Armed(weapon);
      if (!player.TryToggleSheathe()) throw new InvalidOperationException("H refused a weapon in an idle hand");
      // 0.46 s is a little more than the two steps PutAwayMovesOnce walks through (0.2025 + 0.045
      // = 0.2475 s to the change of owner). It is meant to cover the whole reach as well, so any
      // weapon ends up stowed.
      player.TickTimers(0.46f);
      if (!player.WeaponStowed) throw new InvalidOperationException("the weapon did not go away");
      return player;
   }

   static ItemDefinition Meal() => new ItemDefinition { Id = "check_meal", Name = "Meal", Category = ItemCategory.Food, Slot = EquipSlot.MainHand, Food = new FoodBlueprint() };

   // ----------------------------------------------- where it goes, by how long it is ----

   /// <summary>
   ///   Seven tenths of its grid is the line: a sword or an axe just over it goes on the back, one just under
   ///   it in the belt, and a short one in the belt too.
   /// </summary>
   static bool SlotByLength()
   {
      (ItemDefinition weapon, SheathSlot want)[] cases =
      {
         (Forged(ForgeWeaponKind.Sword, 0, 19), SheathSlot.Back),
         (Forged(ForgeWeaponKind.Sword, 0, 18), SheathSlot.Hip),
         (Forged(ForgeWeaponKind.Axe,   0, 16), SheathSlot.Back),
         (Forged(ForgeWeaponKind.Axe,   0, 15), SheathSlot.Hip),
         (Forged(ForgeWeaponKind.Sword, 0, 5),  SheathSlot.Hip)
      };
      foreach ((ItemDefinition weapon, SheathSlot want) in cases)
      {
         SheathSlot slot = Sheaths.SlotFor(weapon);
         if (slot != want) return Fail($"a {weapon.Forge.Kind} filling {Sheaths.LengthFraction(weapon):0.000} of its grid went to {slot}, not {want}");
      }
      return true;
   }

   /// <summary>A gun is measured along its grid's width, so 17 columns of 24 is most of one and 16 of 24 is not.</summary>
   static bool MusketAlongItsWidth()
   {
      // Columns 0 through 16 make 17 of 24, which is 0.708 and goes on the back. Columns 0 through
      // 15 make 16 of 24, which is 0.667 and goes in the belt. The two sit on either side of the
      // 0.7 line.
      ItemDefinition long_  = Forged(ForgeWeaponKind.Musket, 0, 16);
      ItemDefinition short_ = Forged(ForgeWeaponKind.Musket, 0, 15);
      if (Sheaths.SlotFor(long_)  != SheathSlot.Back) return Fail($"17 of 24 columns measured {Sheaths.LengthFraction(long_):0.000} and went to {Sheaths.SlotFor(long_)}");
      return Sheaths.SlotFor(short_) == SheathSlot.Hip || Fail($"16 of 24 columns went to {Sheaths.SlotFor(short_)}");
   }

   /// <summary>
   ///   An 18-row bow drawn at the top of its 28-row grid spans 18 of its rows, 0.643 of the grid, and goes in
   ///   the belt.  Measured from the top row it would go on the back.
   /// </summary>
   static bool SpanNotTopRow()
   {
      // Rows 10 through 27 make 18 rows, and 18 / 28 = 0.643, which is under the 0.7 line.
      // Measured from row 0 to the top row 27 it would count as 28 / 28 and go on the back.
      ItemDefinition bow = Forged(ForgeWeaponKind.Bow, 10, 27);
      return Sheaths.SlotFor(bow) == SheathSlot.Hip || Fail($"an 18-row bow at the top of its grid measured {Sheaths.LengthFraction(bow):0.000}");
   }

   /// <summary>
   ///   A weapon with no forge drawing is drawn by its stock shape, and that shape is measured on its own
   ///   canvas: the stock dagger goes in the belt and the stock greatsword on the back.
   /// </summary>
   static bool StockShapes()
   {
      ItemDefinition dagger     = ItemDefinition.NewWeapon(Archetype.Dagger);
      ItemDefinition greatsword = ItemDefinition.NewWeapon(Archetype.Greatsword);
      // Neither stock weapon may carry a forge drawing, otherwise SlotFor would measure the
      // drawing and not the stock shape this check is about.
      if (dagger.Forge != null || greatsword.Forge != null) return Fail("a new stock weapon came with a forge drawing - this check needs the stock shapes");

      if (Sheaths.SlotFor(dagger) != SheathSlot.Hip) return Fail($"the stock dagger measured {Sheaths.LengthFraction(dagger):0.000} and went to {Sheaths.SlotFor(dagger)}");
      return Sheaths.SlotFor(greatsword) == SheathSlot.Back || Fail($"the stock greatsword measured {Sheaths.LengthFraction(greatsword):0.000} and went to {Sheaths.SlotFor(greatsword)}");
   }

   /// <summary>An empty hand, a meal, arrows and armour have no place on the body.</summary>
   static bool OnlyWeapons()
   {
      if (Sheaths.SlotFor(null)                                       != SheathSlot.None) return Fail("an empty hand has a place on the body");
      if (Sheaths.SlotFor(Meal())                                     != SheathSlot.None) return Fail("a meal has a place on the body");
      if (Sheaths.SlotFor(ItemDefinition.NewAmmo(AmmoKind.Arrow))     != SheathSlot.None) return Fail("a sheaf of arrows has a place on the body");
      return Sheaths.SlotFor(ItemDefinition.NewArmour(EquipSlot.Chest)) == SheathSlot.None || Fail("a breastplate has a place on the body");
   }

   // ----------------------------------------------- H, and the hand that serves it ------

   /// <summary>
   ///   H starts the hand moving to the weapon's place on the body: the weapon stays in the hand until the
   ///   hand has nearly reached its place, then goes there at once, and the arm says how far along it is.
   /// </summary>
   static bool PutAwayMovesOnce()
   {
      Player player = Armed(Full(ForgeWeaponKind.Sword));
      if (!player.TryToggleSheathe() || !player.Sheathed) return Fail("H did not put the sword away");

      if (player.WeaponStowed) return Fail("the sword was on the back the moment H was pressed");

      // 0.2025 s is far enough along for the arm to read 0.9 or more, yet the weapon has not yet
      // changed owner. A longer first step would pass the handover and the next check could not
      // tell that it moved only once.
      player.TickTimers(0.2025f);
      if (player.WeaponStowed) return Fail("the sword left the hand before the hand got there");
      if (player.SheathReach < 0.9f) return Fail($"the arm was only {player.SheathReach:0.00} of the way there near the top");

      // A further 0.045 s brings the total to 0.2475 s, which is past the handover. Splitting the
      // time in two shows the weapon changes place at one moment and not earlier.
      player.TickTimers(0.045f);
      if (!player.WeaponStowed) return Fail("the sword was still in the hand after the hand reached the back");

      // Running 0.45 s more finishes the reach. After that the arm has to be back at a reach of
      // zero and no longer moving, with the weapon left on the back.
      player.TickTimers(0.45f);
      return player is { WeaponStowed: true, Sheathing: false, SheathReach: 0f } ||
             Fail($"after the reach: stowed {player.WeaponStowed}, still moving {player.Sheathing}, reach {player.SheathReach:0.00}");
   }

   /// <summary>H again takes it back out, the weapon moving once again when the hand reaches it.</summary>
   static bool HAgainTakesItOut()
   {
      Player player = PutAway(Full(ForgeWeaponKind.Sword));
      if (!player.TryToggleSheathe() || player.Sheathed) return Fail("H did not take the sword back out");
      if (!player.WeaponStowed) return Fail("the sword left the back before the hand reached it");

      player.TickTimers(0.46f);
      return !player.WeaponStowed || Fail("the sword was still on the back after H and the reach");
   }

   /// <summary>
   ///   A click while the weapon is away draws it and swings with it on that same press - the weapon has to
   ///   be in the hand for there to be a strike.
   /// </summary>
   static bool AttackDrawsAndSwings()
   {
      Player swordsman = PutAway(Full(ForgeWeaponKind.Sword));
      if (!swordsman.TryAttack()) return Fail("a click with the sword put away did not swing");
      if (!swordsman.IsSwinging) return Fail("no swing is running");
      return swordsman is { WeaponStowed: false, Sheathed: false } || Fail("the blow started with the sword still on the back");
   }

   static bool ClickDrawsABow()
   {
      Player bowman = PutAway(Full(ForgeWeaponKind.Bow));
      bowman.TryAttack();
      return !bowman.WeaponStowed || Fail("a click left the bow on the back");
   }

   /// <summary>Aiming, guarding and reloading with the weapon away each draw it first and only then work with it.</summary>
   static bool UsesTakeItOut()
   {
      Player bowman = PutAway(Full(ForgeWeaponKind.Bow));
      bowman.SetAiming(true);
      if (bowman.WeaponStowed) return Fail("taking aim left the bow on the back");

      Player guard = PutAway(Full(ForgeWeaponKind.Sword));
      guard.HoldBlock(true);
      if (!guard.Blocking) return Fail("the guard did not go up");
      if (guard.WeaponStowed) return Fail("the guard went up with the sword still on the back");

      Player gunner = PutAway(Full(ForgeWeaponKind.Musket));
      // Reloading needs a ball in the bag. Without one it would be refused before the draw could
      // be seen.
      if (!gunner.Inventory.TryAdd(ItemDefinition.NewAmmo(AmmoKind.Bullet))) return Fail("could not hand the gunner a ball");
      string refused = gunner.TryBeginReload();
      if (refused != null)    return Fail("the reload was refused: " + refused);
      if (!gunner.IsReloading) return Fail("no reload is running");
      return !gunner.WeaponStowed || Fail("the ball was rammed with the musket still on the back");
   }

   /// <summary>A move is something the hands do, so it draws the weapon; an emote such as a jump leaves it away.</summary>
   static bool MovesTakeItOut()
   {
      SoundBank sounds = new SoundBank(Paths.Sfx);
      AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), sounds.Has);
      VoxelWorld world = new VoxelWorld(null, 4242);
      ItemDatabase itemsA = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_sheath_" + Guid.NewGuid()), true);
      EntityManager entitiesA = new EntityManager(world, itemsA, 7, null);

      Player jumper = PutAway(Full(ForgeWeaponKind.Sword));
      jumper.Position = new Vector3(0, 120, 0);
      jumper.LearnAbility("leap");
      if (!entitiesA.TryCast(jumper, "jump")) return Fail("the jump did not start");
      // A jump counts as an emote, so the sword stays on the back. The leap after it is a move and
      // has to draw the sword.
      if (!jumper.WeaponStowed) return Fail("an emote took the sword off the back");

      // The jump's animation is stopped first, so the leap can start.
      jumper.Animation.Stop();
      if (!entitiesA.TryCast(jumper, "leap")) return Fail("the leap did not start");
      return !jumper.WeaponStowed || Fail("the leap was made with the sword still on the back");
   }

   /// <summary>
   ///   H fails when there is nothing in the hand, mid-swing, at the aim, under the guard, or while a weapon is
   ///   already being put away.
   /// </summary>
   static bool RefusedWhileBusy()
   {
      if (new Player().TryToggleSheathe()) return Fail("H put away an empty hand");

      Player swinging = Armed(Full(ForgeWeaponKind.Sword));
      if (!swinging.TryAttack()) return Fail("the swing did not start");
      if (swinging.TryToggleSheathe()) return Fail("H put the sword away mid-swing");

      Player aiming = Armed(Full(ForgeWeaponKind.Bow));
      aiming.SetAiming(true);
      if (aiming.TryToggleSheathe()) return Fail("H put the bow away at the aim");

      Player guarding = Armed(Full(ForgeWeaponKind.Sword));
      guarding.HoldBlock(true);
      if (guarding.TryToggleSheathe()) return Fail("H put the sword away under the guard");

      Player twice = Armed(Full(ForgeWeaponKind.Sword));
      // The first H starts the put-away, and the second press has to be refused while that reach
      // is still under way.
      twice.TryToggleSheathe();
      return !twice.TryToggleSheathe() || Fail("H started a second put-away over the first");
   }

   /// <summary>
   ///   A meal in the hand is never put away and does not count as a weapon put away, and equipping the sword
   ///   again after it finds the sword still on the back.
   /// </summary>
   static bool MealKeepsTheChoice()
   {
      ItemDefinition sword = Full(ForgeWeaponKind.Sword);
      Player player = PutAway(sword);

      player.Equipment.Equip(Meal());
      if (player.WeaponStowed) return Fail("a meal in the hand counts as a weapon put away");
      if (player.TryToggleSheathe()) return Fail("H put a meal away");

      player.Equipment.Equip(sword);
      // Equipping the sword again after the meal has to bring back its stowed state, so the meal
      // never cleared the choice to keep it away.
      return player.WeaponStowed || Fail("the sword came back out of the bag in the hand, not on the back");
   }

   /// <summary>
   ///   A weapon put away is no longer drawn in the hand, and the body is told it is stowed and in which slot.
   /// </summary>
   static bool NotInTheHand()
   {
      ItemDefinition sword = Full(ForgeWeaponKind.Sword);
      Player player = new Player();
      if (!player.Inventory.TryAdd(sword) || !player.Hotbar.Store(0, sword)) return Fail("could not put the sword on the hotbar");
      player.UseHotbarSlot(0);
      if (!ReferenceEquals(player.Equipment.MainHand, sword)) return Fail("the hotbar did not put the sword in the hand");
      // Here the check has to see the sword drawn in the hand. Otherwise a renderer that never
      // shows a weapon would make the later "not in the hand" check pass without testing anything.
      if (!SceneRenderer.ShowsWeapon(player)) return Fail("a sword in the hand is not shown in the hand - the check cannot see anything");

      player.TryToggleSheathe();
      player.TickTimers(0.46f);
      if (SceneRenderer.ShowsWeapon(player)) return Fail("the sword put away is still drawn in the hand");

      CharacterState state = CharacterState.Of(player);
      return state is { Stowed: true, Sheath: SheathSlot.Back } || Fail($"the body is told stowed {state.Stowed}, slot {state.Sheath}");
   }

   // ----------------------------------------------- what the weapon looks like carried ---

   /// <summary>
   ///   The weapon as its model is drawn in the 32-voxel playspace: its model, scaled to the body, and the
   ///   playspace cells it fills.
   /// </summary>
   static (SheathModel model, List<Vector3> cells) Drawn(ItemDefinition item)
   {
      MicroCanvas canvas = new MicroCanvas(1, 1, 1);
      if (item.Forge != null) ForgeModelBuilder.Build(item.Forge)(canvas.SoleChunk);
      else ModelLibrary.Weapon(item.Archetype)(canvas.SoleChunk);

      List<Vector3> cells = new List<Vector3>();
      Vector3 low  = new Vector3(float.MaxValue);
      Vector3 high = new Vector3(float.MinValue);
      for (int y = 0; y < 32; y++)
         for (int z = 0; z < 32; z++)
            for (int x = 0; x < 32; x++)
               if (canvas.Get(x, y, z) != BlockType.Air)
               {
                  Vector3 corner = new Vector3(x, y, z);
                  cells.Add(corner);
                  low  = Vector3.Min(low,  corner);
                  // High is the far corner of each cell (cell + 1), so Low to High covers the full
                  // extent of the cells and not only their starting corners.
                  high = Vector3.Max(high, corner + Vector3.One);
               }

      // The 32-cell canvas spans one world unit in voxels. ItemScaleFor then scales it, so the
      // cell corners and the bounds go through the same transform as the carried model.
      float scale = WorldScale.ToVoxels(1f) / 32f * RangedHold.ItemScaleFor(item);
      return (new SheathModel(VoxelModel.Pivot, scale, low, high), cells);
   }

   static Matrix4x4 Laid(ItemDefinition item, SheathModel model)
   {
      SheathSlot slot = Sheaths.SlotFor(item);
      return SheathHold.Local(slot, Sheaths.TopRaised(item.Archetype, slot), model, Player.Height, 0f,
                              Sheaths.Turned(item.Archetype, slot));
   }

   /// <summary>The two ends of the weapon's outline, in the body's voxels.</summary>
   static (Vector3 grip, Vector3 tip) Ends(SheathModel model, Matrix4x4 laid)
   {
      // Both ends are taken on the pivot X line and at the middle of the model's depth, so Ends
      // gives the centre of the hilt and of the point, not an outer face.
      float across = (model.Low.Z + model.High.Z) * 0.5f;
      return (Vector3.Transform(new Vector3(model.Pivot.X, model.Low.Y,  across), laid),
              Vector3.Transform(new Vector3(model.Pivot.X, model.High.Y, across), laid));
   }

   /// <summary>Every corner of every drawn cell, in the body's voxels.</summary>
   static IEnumerable<Vector3> Corners(List<Vector3> cells, Matrix4x4 laid)
   {
      foreach (Vector3 cell in cells)
         for (int corner = 0; corner < 8; corner++)
            yield return Vector3.Transform(cell + new Vector3(corner & 1, (corner >> 1) & 1, (corner >> 2) & 1), laid);
   }

   static float Degrees(float radians) => radians * 180f / MathF.PI;

   /// <summary>The shoulders' height on a body stood on the ground, in the body's voxels.</summary>
   static float ShoulderHeight => CharacterRig.DesignVoxelAt(0, 12, 0, Player.Height).Y;

   /// <summary>
   ///   The hilt sits over the right shoulder and the point down across to the left at a diagonal, and no
   ///   corner of the sword comes forward of the back plane into the body.
   /// </summary>
   static bool BackSlung()
   {
      ItemDefinition item = Full(ForgeWeaponKind.Sword);
      (SheathModel model, List<Vector3> cells) = Drawn(item);
      Matrix4x4 laid = Laid(item, model);

      (Vector3 grip, Vector3 tip) = Ends(model, laid);

      if (grip.Y <= ShoulderHeight) return Fail($"the hilt is at {grip.Y:0.00}, not over the shoulder at {ShoulderHeight:0.00}");
      if (grip.Z <= 0f)             return Fail($"the hilt is on the left ({grip.Z:0.00}), not over the RIGHT shoulder");
      if (tip.Z  >= 0f)             return Fail($"the point is on the right ({tip.Z:0.00}), not across to the left");
      if (tip.Y  >= grip.Y)         return Fail("the point is not below the hilt - it does not point down");

      // The lean is the angle from upright: the sideways span measured against the vertical drop.
      // Under 25° is close to upright and over 65° is close to level.
      float lean = Degrees(MathF.Atan2(MathF.Abs(grip.Z - tip.Z), grip.Y - tip.Y));
      if (lean is < 25f or > 65f)   return Fail($"the sword leans {lean:0} degrees off upright - that is not a diagonal");

      float plane = SheathHold.BackPlane(Player.Height);
      // The largest X among all corners is the point closest to the body, so a single corner past
      // the back plane fails the check.
      float nearest = Enumerable.Max(Corners(cells, laid), corner => corner.X);
      if (nearest > plane + 0.001f) return Fail($"the sword reaches {nearest:0.000} forward of the back plane at {plane:0.000} - it is in the body");
      return true;
   }

   /// <summary>
   ///   A sword and an axe on the back are turned half round, so their drawn face points along +X; a musket is
   ///   not turned, and nothing in the belt is.
   /// </summary>
   static bool TurnedOnTheBack()
   {
      static float Facing(ItemDefinition item)
      {
         SheathModel model = Drawn(item).model;
         // UnitZ is the drawn face of the model. After it is laid, +X means the face turned toward
         // the back and −X means it was not turned, which is what the musket check expects.
         return Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ, Laid(item, model))).X;
      }

      foreach (ForgeWeaponKind kind in new[] { ForgeWeaponKind.Sword, ForgeWeaponKind.Axe })
      {
         ItemDefinition item = Full(kind);
         if (Sheaths.SlotFor(item) != SheathSlot.Back) return Fail($"a full {kind} is not on the back");
         if (Facing(item) < 0.99f) return Fail($"the {kind}'s drawn face points {Facing(item):0.00} along +X - it is not turned to the back");
      }

      ItemDefinition gun = Full(ForgeWeaponKind.Musket);
      if (Facing(gun) > -0.99f) return Fail($"the musket turned too ({Facing(gun):0.00})");

      return !Sheaths.Turned(Archetype.Sword, SheathSlot.Hip) &&
             !Sheaths.Turned(Archetype.Axe, SheathSlot.Hip)   || Fail("a weapon in the belt turns");
   }

   /// <summary>The full-length greatsword with a 3.7 reach stays above the ground and below the allowed height.</summary>
   static bool LongestOffTheGround()
   {
      ItemDefinition item = Full(ForgeWeaponKind.Sword, reach: 3.7f);
      (SheathModel model, List<Vector3> cells) = Drawn(item);

      float lowest  = Enumerable.Min(Corners(cells, Laid(item, model)), corner => corner.Y);
      float highest = Enumerable.Max(Corners(cells, Laid(item, model)), corner => corner.Y);
      if (lowest  < 0f) return Fail($"the greatblade's low end is {lowest:0.00} voxels into the ground");

      // The ceiling is 1.85 + 0.25 world units, converted to voxels.
      float limit = WorldScale.ToVoxels(1.85f) + WorldScale.ToVoxels(0.25f);
      return highest <= limit || Fail($"the greatblade stands to {highest:0.00} voxels, over the {limit:0.00} it is allowed");
   }

   /// <summary>A gun goes barrel up, and an axe head up on the back but haft first through the belt.</summary>
   static bool RaisedEnds()
   {
      ItemDefinition gun = Full(ForgeWeaponKind.Musket);
      (SheathModel gunModel, List<Vector3> _) = Drawn(gun);
      (Vector3 stock, Vector3 muzzle) = Ends(gunModel, Laid(gun, gunModel));
      if (muzzle.Y <= stock.Y || muzzle.Z <= stock.Z)
         return Fail($"the musket's muzzle is at ({muzzle.Y:0.00} up, {muzzle.Z:0.00} across) and its butt at ({stock.Y:0.00}, {stock.Z:0.00})");

      ItemDefinition axeOnBack = Full(ForgeWeaponKind.Axe, reach: 3.5f);
      (SheathModel backModel, List<Vector3> _) = Drawn(axeOnBack);
      (Vector3 backHaft, Vector3 backHead) = Ends(backModel, Laid(axeOnBack, backModel));
      if (backHead.Y <= backHaft.Y) return Fail("the axe on the back hangs head down");

      ItemDefinition axeOnHip = Forged(ForgeWeaponKind.Axe, 0, 12);
      (SheathModel hipModel, List<Vector3> _) = Drawn(axeOnHip);
      (Vector3 hipHaft, Vector3 hipHead) = Ends(hipModel, Laid(axeOnHip, hipModel));
      // At the belt the hilt end lies toward +X, as HipCarried checks, so a haft that is forward
      // of the head means the haft goes through the belt first.
      return hipHaft.X > hipHead.X || Fail("the hand axe goes through the belt head first");
   }

   /// <summary>
   ///   At the belt the hilt is forward of the hip and of the point and raised above the point by a few
   ///   degrees, and the sword lies outside the left hip.
   /// </summary>
   static bool HipCarried()
   {
      ItemDefinition item = Forged(ForgeWeaponKind.Sword, 0, 15);
      (SheathModel model, List<Vector3> cells) = Drawn(item);
      Matrix4x4 laid = Laid(item, model);
      (Vector3 grip, Vector3 tip) = Ends(model, laid);

      if (grip.X <= 0f || grip.X <= tip.X) return Fail($"the hilt ({grip.X:0.00}) is not forward of the hip and the point ({tip.X:0.00}) behind it");
      if (grip.Y <= tip.Y)                 return Fail("the hilt is not raised above the point");

      Vector2 across = new Vector2(grip.X - tip.X, grip.Z - tip.Z);
      // The lift is the climb from point to hilt measured against their distance along the ground.
      // Between 5° and 30° reads as a little up.
      float lift = Degrees(MathF.Atan2(grip.Y - tip.Y, across.Length()));
      if (lift is < 5f or > 30f) return Fail($"the sword is tilted {lift:0} degrees - not level and not a little up");

      // The outer face of the left hip.
      float leg   = CharacterRig.DesignVoxelAt(-4, 9, 0, Player.Height).Z - CharacterRig.DesignVoxelSize(Player.Height) * 0.5f;
      // Z is largest toward the body's middle, so the largest Z among the corners is the sword's
      // inner face, and it has to stay outside the outer face of the hip.
      float right = Enumerable.Max(Corners(cells, laid), corner => corner.Z);
      return right < leg || Fail($"the sword's inner face is at {right:0.00}, inside the left hip at {leg:0.00}");
   }

   /// <summary>The longest sword that still goes in the belt, with a 3.7 reach, keeps its tail off the ground.</summary>
   static bool LongestHipOffTheGround()
   {
      ItemDefinition item = Forged(ForgeWeaponKind.Sword, 0, 18, reach: 3.7f);
      if (Sheaths.SlotFor(item) != SheathSlot.Hip) return Fail("the check's falchion does not go in the belt");

      (SheathModel model, List<Vector3> cells) = Drawn(item);
      float lowest = Enumerable.Min(Corners(cells, Laid(item, model)), corner => corner.Y);
      return lowest >= 0f || Fail($"the falchion's tail is {lowest:0.00} voxels into the ground");
   }

   /// <summary>Standing with a weapon at the belt, the left hand rests on its hilt.</summary>
   static bool HandOnHilt()
   {
      ItemDefinition item = Forged(ForgeWeaponKind.Sword, 0, 15);
      // The sheath slot is set to Hip with the flag after it true, the same way RidesTheTrunk
      // passes it for a stowed weapon. Every other value is the neutral one, so the left arm shows
      // only the resting-hand pose.
      CharacterState standing = new CharacterState(
         Vector3.Zero, 0f, 0f, 0f, 0f, false, 0f, SwingStyle.Stab, 0f, false,
         Archetype.Sword, 0f, 0f, 0f, false, 0f, 0f, RidePose.None, 0f, 0f,
         default, 0f, 0f, SheathSlot.Hip, true, 0f, 1f, false, 0f, Repose.Standing,
         0f, default, false, default, false, 1f, false);

      CharacterRig.Pose rest = CharacterRig.PoseFor(standing, false);
      // 0.38 is the left arm's resting value on the hilt, and the walking check below measures its
      // swing from the same value.
      if (MathF.Abs(rest.ArmLeft - 0.38f) > 0.0001f)
         return Fail($"standing with a sword at the belt, the left arm is at {rest.ArmLeft:0.00}, not resting on it");

      // Walking, the resting hand may swing, but not far off the hilt.
      CharacterState walking = standing;
      walking.WalkIntensity = 1f;
      // At a quarter of the walk cycle the swing is taken at intensity 1, the setting the check
      // uses as the swing's fullest.
      walking.WalkPhase     = MathF.PI * 0.5f;
      CharacterRig.Pose swinging = CharacterRig.PoseFor(walking, false);
      if (MathF.Abs(swinging.ArmLeft - 0.38f) > 0.35f)
         return Fail($"walking, the resting hand swings to {swinging.ArmLeft:0.00} - off the hilt");

      // The resting left wrist lies on the weapon's line, near its hilt.
      SheathModel model = Drawn(item).model;
      (Vector3 gripPoint, Vector3 tip) = Ends(model, Laid(item, model));

      Vector3 wrist  = CharacterRig.LeftWristAt(rest.ArmLeft, Player.Height);
      Vector3 axis   = Vector3.Normalize(tip - gripPoint);
      // The nearest point is clamped to the segment between hilt and point, so a wrist past either
      // end is measured to that end and not to the line beyond it.
      float   along  = Math.Clamp(Vector3.Dot(wrist - gripPoint, axis), 0f, (tip - gripPoint).Length());
      float   off    = Vector3.Distance(wrist, gripPoint + axis * along);
      // The wrist has to lie within 0.08 world units of the weapon's line. The failure message
      // turns voxels back into metres by dividing by ToVoxels(1).
      return off <= WorldScale.ToVoxels(0.08f) || Fail($"the resting hand is {off / WorldScale.ToVoxels(1f):0.00} m from the hilt");
   }

   /// <summary>
   ///   At the full reach the right wrist has gone up and back over the shoulder for a weapon on the back, and
   ///   down, forward and across the body for one at the belt; a reach of nothing leaves the pose unchanged.
   /// </summary>
   static bool ReachGoesToTheSlot()
   {
      CharacterState plain = new CharacterState(
         Vector3.Zero, 0f, 0f, 0f, 0f, false, 0f, SwingStyle.Stab, 0f, false,
         Archetype.Sword, 0f, 0f, 0f, false, 0f, 0f, RidePose.None, 0f, 0f,
         default, 0f, 0f, SheathSlot.None, false, 0f, 1f, false, 0f, Repose.Standing,
         0f, default, false, default, false, 1f, false);

      CharacterState state = plain;
      state.Sheath      = SheathSlot.Back;
      state.SheathReach = 1f;
      CharacterRig.Pose back = CharacterRig.PoseFor(state, false);
      Vector3 fromBack = CharacterRig.WristOffset(back.ArmRight, back.ArmYaw);
      if (fromBack.Y <= 0f || fromBack.X >= 0f) return Fail($"at the top of the reach for the back the hand is {fromBack.Y:0.0} up and {fromBack.X:0.0} forward of the shoulder");

      state = plain;
      state.Sheath      = SheathSlot.Hip;
      state.SheathReach = 1f;
      CharacterRig.Pose belt = CharacterRig.PoseFor(state, false);
      Vector3 fromBelt = CharacterRig.WristOffset(belt.ArmRight, belt.ArmYaw);
      if (fromBelt.Z >= 0f || fromBelt.Y >= 0f || fromBelt.X <= 0f)
         return Fail($"at the top of the reach for the belt the hand is at {fromBelt} from the shoulder - not down, forward and across");

      // And not at all at the start, so a body that never put a weapon away stands exactly as it did.
      state = plain;
      state.Sheath      = SheathSlot.Back;
      state.SheathReach = 0f;
      CharacterRig.Pose idle = CharacterRig.PoseFor(state, false);
      CharacterRig.Pose still = CharacterRig.PoseFor(plain, false);
      return idle == still || Fail("a reach of nothing moved the arm");
   }

   /// <summary>
   ///   A weapon on the back rides the trunk: whichever way the body faces, the sword stays behind it with the
   ///   hilt over the right shoulder, and a flip turns it over with the body.
   /// </summary>
   static bool RidesTheTrunk()
   {
      ItemDefinition item = Full(ForgeWeaponKind.Sword);
      SheathModel model = Drawn(item).model;
      Matrix4x4 local = Laid(item, model);
      // The hip height in the model's units is converted to the body's voxels using the same
      // Player.Height / PlayerUnits ratio the rig uses.
      float hipHeight = ModelLibrary.HipLeft.Y * (Player.Height / ModelLibrary.PlayerUnits);
      Vector3 middle  = new Vector3(model.Pivot.X, (model.Low.Y + model.High.Y) * 0.5f, (model.Low.Z + model.High.Z) * 0.5f);

      foreach (float yaw in new[] { 0f, 1.1f, 2.6f, -2f })
      {
         CharacterState state = new CharacterState(
            Vector3.Zero, yaw, 0f, 0f, 0f, false, 0f, SwingStyle.Stab, 0f, false,
            Archetype.Sword, 0f, 0f, 0f, false, 0f, 0f, RidePose.None, 0f, 0f,
            default, 0f, 0f, SheathSlot.Back, true, 0f, 1f, false, 0f, Repose.Standing,
            0f, default, false, default, false, 1f, false);
         CharacterRig.Pose pose = CharacterRig.PoseFor(state, false);
         Matrix4x4 world = local * CharacterRig.TrunkTransform(state, pose, hipHeight);

         // These are the body's backward and right directions at this yaw. At yaw 0 they are +X
         // and +Z, matching the laid sword (back plane on +X, hilt over +Z).
         Vector3 backward = new Vector3(MathF.Cos(yaw), 0f, MathF.Sin(yaw));
         Vector3 right    = new Vector3(-MathF.Sin(yaw), 0f, MathF.Cos(yaw));
         Vector3 hilt     = Ends(model, world).grip;
         if (Vector3.Dot(Vector3.Transform(middle, world), backward) >= 0f)
            return Fail($"facing {yaw:0.0}, the sword is in front of the body, not on its back");
         if (Vector3.Dot(hilt, right) <= 0f) return Fail($"facing {yaw:0.0}, the hilt is over the left shoulder");
      }

      // And a flip turns the weapon over with the body, so its hilt drops below the hips.
      CharacterState flipping = new CharacterState(
         Vector3.Zero, 0f, 0f, 0f, 0f, false, 0f, SwingStyle.Stab, 0f, false,
         Archetype.Sword, 0f, 0f, 0f, false, 0f, 0f, RidePose.None, 0f, 0f,
         new AnimationOverlay(new ChannelValues { [Channel.Flip] = MathF.PI }, 1f, BlendMode.Replace, true, 0f),
         0f, 0f, SheathSlot.Back, true, 0f, 1f, false, 0f, Repose.Standing,
         0f, default, false, default, false, 1f, false);
      Matrix4x4 upsideDown = local * CharacterRig.TrunkTransform(flipping, CharacterRig.PoseFor(flipping, false), hipHeight);
      Vector3   flippedHilt = Ends(model, upsideDown).grip;
      return flippedHilt.Y < hipHeight || Fail($"mid-flip the hilt is at {flippedHilt.Y:0.00}, still over the hips at {hipHeight:0.00}");
   }

   /// <summary>
   ///   The weapon glides between the hand and its place on the body over the 0.2 seconds either side of the
   ///   moment it changes owner, never turning back, and the blend between the two placings moves it rigidly.
   /// </summary>
   static bool Glides()
   {
      const float span = 0.2f;

      // Putting away: the glide starts at the hand and reaches the body as it changes owner.
      if (SheathHold.Glide(0.5f - span - 0.01f, true) is not null) return Fail("the glide set off early");

      if (SheathHold.Glide(0.5f - span, true) is not <= 0.0001f)  return Fail("the glide did not set off from the hand");

      if (SheathHold.Glide(0.4999f, true) is not >= 0.999f)       return Fail("the weapon was not in its place when it changed owner");

      // At 0.5, and also just past the end when taking out, Glide returns null again, so the hand
      // or the body holds the weapon without blending.
      if (SheathHold.Glide(0.5f, true) is not null)               return Fail("still gliding after it changed owner");

      // Taking out: the glide starts at the body and ends in the hand.
      if (SheathHold.Glide(0.5f, false) is not >= 0.999f)         return Fail("taken out, the weapon was not still in its place as the hand took it");
      if (SheathHold.Glide(0.5f + span - 0.0001f, false) is not <= 0.001f)
         return Fail("taken out, the weapon was not in the hand by the end of the glide");
      if (SheathHold.Glide(0.5f + span, false) is not null)       return Fail("still gliding after reaching the hand");

      float previous = -1f;
      // Stepping by 0.005 s gives about 40 samples across the 0.2 s window.
      for (float at = 0.5f - span; at < 0.5f; at += 0.005f)
      {
         // Null is counted as fully arrived (1), so a glide that ends early inside the loop still
         // reads as moving forward and not as turning back.
         float amount = SheathHold.Glide(at, true) ?? 1f;
         if (amount < previous) return Fail($"the glide turned back at {at:0.000}");
         previous = amount;
      }

      SheathModel model = Drawn(Full(ForgeWeaponKind.Sword)).model;
      Matrix4x4 hip   = SheathHold.Local(SheathSlot.Hip, false, model, Player.Height, 0f, false);
      Matrix4x4 shelf = SheathHold.Local(SheathSlot.Back, false, model, Player.Height, 0f, false);
      // Both placings are given the middle of the weapon as the pivot, so the halfway and length
      // checks below measure a rigid move about that point.
      Vector3 pivot = new Vector3(model.Pivot.X, (model.Low.Y + model.High.Y) * 0.5f, (model.Low.Z + model.High.Z) * 0.5f);
      Vector3 tip   = new Vector3(model.Pivot.X, model.High.Y, pivot.Z);

      if (!Same(SheathHold.Between(hip, shelf, pivot, 0f), hip))     return Fail("a glide of nothing moved the weapon");
      if (!Same(SheathHold.Between(hip, shelf, pivot, 1f), shelf))   return Fail("a whole glide did not arrive");

      Matrix4x4 halfway = SheathHold.Between(hip, shelf, pivot, 0.5f);
      Vector3 middle    = Vector3.Lerp(Vector3.Transform(pivot, hip), Vector3.Transform(pivot, shelf), 0.5f);
      if (Vector3.Distance(Vector3.Transform(pivot, halfway), middle) > 0.001f)
         return Fail("half a glide is not halfway");

      // The weapon keeps its length mid-glide.
      float tipHip = Vector3.Distance(Vector3.Transform(tip, hip), Vector3.Transform(pivot, hip));
      float tipMid = Vector3.Distance(Vector3.Transform(tip, halfway), Vector3.Transform(pivot, halfway));
      // If the tip-to-pivot distance stays the same halfway through, Between moved the weapon
      // rigidly and did not just blend the matrices, which can shrink or shear it.
      return MathF.Abs(tipHip - tipMid) <= 0.001f || Fail($"the weapon stretched from {tipHip:0.000} to {tipMid:0.000} mid-glide");

      static bool Same(Matrix4x4 a, Matrix4x4 b)
      {
         for (int row = 0; row < 4; row++)
            for (int col = 0; col < 4; col++)
               if (MathF.Abs(a[row, col] - b[row, col]) > 0.0001f) return false;
         return true;
      }
   }

   // ----------------------------------------------- idle: put itself away ---------------

   static Player StandingWith(ItemDefinition weapon)
   {
      Player player = Armed(weapon);
      player.Position = new Vector3(0.5f, 64f, 0.5f);
      return player;
   }

   /// <param name="walking">Pushes the player along +X on every tick.</param>
   static void Stand(Player player, float seconds, bool walking = false)
   {
      // Ticks are fixed at a thirtieth of a second, so a span is rounded to whole ticks: 14.9 s is
      // 447 ticks, 0.2 s is 6 ticks and 0.55 s is 17 (16.5 rounded to even gives 16). Spans that
      // fall between tick boundaries land on the nearest one.
      int ticks = (int)MathF.Round(seconds / (1f / 30f));
      for (int tick = 0; tick < ticks; tick++)
         player.Update(Ground, 1f / 30f, walking ? Vector3.UnitX : Vector3.Zero, false, false, false, null);
   }

   /// <summary>A weapon left out with nothing done is put away by itself after fifteen seconds.</summary>
   static bool IdlePutsItAway()
   {
      Player player = StandingWith(Full(ForgeWeaponKind.Sword));

      // Stopping just short of fifteen seconds, at 447 ticks, shows the weapon is not put away
      // early. The next 6 ticks carry the total past fifteen seconds.
      Stand(player, 14.9f);
      if (player.Sheathed) return Fail($"put away after only {14.9f:0.0} seconds");

      Stand(player, 0.2f);
      if (!player.Sheathed)  return Fail("still out after fifteen seconds with nothing done");
      // Sheathing has to be true right after the idle put-away starts. This proves the idle path
      // runs the same reach as H and does not stow the weapon at once.
      if (!player.Sheathing) return Fail("it went away without the reach");

      Stand(player, 0.55f);
      return player.WeaponStowed || Fail("the put-away did not end on the body");
   }

   /// <summary>A step and a blow each start the fifteen seconds again.</summary>
   static bool ActivityKeepsItOut()
   {
      Player walker = StandingWith(Full(ForgeWeaponKind.Sword));
      // Ten idle seconds followed by fourteen more adds up to more than fifteen. So if the step in
      // between did not restart the count, the weapon would already be away when Sheathed is
      // checked.
      Stand(walker, 10f);
      // Three ticks (0.1 s) of walking along +X count as the step that restarts the idle count.
      Stand(walker, 0.1f, walking: true);
      Stand(walker, 14f);
      if (walker.Sheathed) return Fail("a step did not start the fifteen seconds again");

      Player fighter = StandingWith(Full(ForgeWeaponKind.Sword));
      Stand(fighter, 10f);
      if (!fighter.TryAttack()) return Fail("the blow did not start");
      // The same 10 + 14 s rule applies, only with a blow restarting the count instead of a step.
      // Those fourteen seconds also include the time the swing takes to play out.
      Stand(fighter, 14f);
      if (fighter.Sheathed) return Fail("a blow did not start the fifteen seconds again");

      // Three more seconds brings the time since the blow to seventeen, which is past fifteen, so
      // the idle put-away has to have started by now.
      Stand(fighter, 3f);
      return fighter.Sheathed || Fail("fifteen seconds after the blow, the weapon was still out");
   }

   /// <summary>
   ///   The idle count runs only while the weapon is out: one already away stays away, and one just taken out
   ///   is not put straight back.
   /// </summary>
   static bool IdleCountsOnlyWhileOut()
   {
      Player player = StandingWith(Full(ForgeWeaponKind.Sword));
      if (!player.TryToggleSheathe()) return Fail("H refused the sword");
      // Thirty seconds is twice the idle limit. An idle clock that kept running while the weapon
      // was away would have had time to act here, for example by taking the weapon out.
      Stand(player, 30f);
      if (!player.WeaponStowed) return Fail("the idle clock took a weapon out that was already away");

      if (!player.TryToggleSheathe()) return Fail("H did not take it out");
      // 0.55 s, rounded to 16 ticks, is enough to finish the draw, so the one idle second after it
      // starts from a weapon already in the hand.
      Stand(player, 0.55f);
      if (player.WeaponStowed) return Fail("the draw did not finish");
      Stand(player, 1f);
      // A clock still carrying the 30 s wait would put the weapon away during this one second.
      // Passing here means the count starts over when the weapon comes out.
      return !player.Sheathed || Fail("taken out after a long wait, it was put straight back");
   }

   /// <summary>The mount slot is labelled with B, since H now puts a weapon away.</summary>
   static bool MountSaysB()
      => EquipSlots.DisplayName(EquipSlot.Mount).Contains("(B)")
      || Fail($"the mount slot is labelled '{EquipSlots.DisplayName(EquipSlot.Mount)}'");
}
