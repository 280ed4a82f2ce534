using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The ranged checks that read a shot straight off the game's own projectiles, spears and guns:
/// what a thrown spear does to what it passes through, what a faster arrow carries, what a short
/// barrel makes of a musket, and what a copy of an item keeps.
/// </summary>
public static partial class PhysicsSelfTest
{
    /// <summary>
    /// A spear thrown through a wolf hurts it and flies on past it, slower than it was thrown.
    /// </summary>
    private static bool Check_spear_in_flight_strikes_through()
    {
        var world = new VoxelWorld(null, 4242);
        var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_spear_through_" + Guid.NewGuid()), true);
        var entities = new EntityManager(world, items, 7, null) { SuppressWildSpawns = true };
        var player = new Player { Position = new Vector3(0f, 120f, 0f) };
        var spear = ItemDefinition.NewWeapon(Archetype.Spear);
        player.Inventory.TryAdd(spear);
        player.EquipFromInventory(spear);
        var wolf = new Mob(MobKind.Wolf, new Vector3(6f, 120f, 0f), 1, new Random(5), null);
        entities.AddMobForChecks(wolf);
        float health = wolf.Health;

        // Thrown level at the middle of the wolf's body, so the flight runs straight through it.
        var origin = new Vector3(0f, 120f + wolf.Height * 0.5f, 0f);
        if (!entities.ThrowSpear(player, origin, Vector3.UnitX) || entities.Spears.Count != 1)
        {
            Console.WriteLine("    FLOOR: the spear would not leave the hand");
            return false;
        }
        var flying = entities.Spears[0];
        float thrown = flying.Velocity.X;
        float past = wolf.Feet.X + wolf.Kind.Width * wolf.VisualScale;
        for (int tick = 0; tick < 60 && !flying.Stuck && flying.Position.X <= past; tick++)
            entities.Update(1f / 60f, player);

        if (wolf.Health >= health)
        {
            Console.WriteLine("    the spear passed the wolf and never struck it");
            return false;
        }
        if (flying.Position.X <= past)
        {
            Console.WriteLine($"    the spear stopped at x {flying.Position.X:0.0}, in the wolf, instead of flying on");
            return false;
        }
        if (flying.Velocity.X <= 0f || flying.Velocity.X >= thrown * 0.5f)
        {
            Console.WriteLine($"    past the wolf the spear flies at {flying.Velocity.X:0.0} of the {thrown:0.0} it was thrown at");
            return false;
        }
        return true;
    }

    /// <summary>
    /// The barrel that ends on the grip's half of a forged musket makes a pistol, one block
    /// further is a musket again; the muzzle is where the barrel ends, and a creature's pistol
    /// reloads quicker than its long gun.
    /// </summary>
    private static bool Check_short_barrel_makes_a_pistol()
    {
        // Sixteen wide: a grip of four columns and a barrel of twelve, so a barrel ending at
        // column 8 covers five twelfths of it and one ending at column 9 exactly half.
        ItemDefinition Gun(int tip)
        {
            var print = new ForgeBlueprint { Kind = ForgeWeaponKind.Musket, Width = 16, Height = 8 };
            for (int x = 0; x <= tip; x++)
                print.Cells.Add(new ForgeCellData { X = x, Y = 4, Layer = ForgeLayer.Middle, Material = ForgeMaterial.Iron });
            var gun = ItemDefinition.NewWeapon(Archetype.Musket);
            gun.Forge = print;
            return gun;
        }
        var pistol = Gun(8);
        var musket = Gun(9);
        if (!Guns.IsPistol(pistol) || Guns.IsPistol(musket))
        {
            Console.WriteLine($"    a barrel to column 8 reads pistol {Guns.IsPistol(pistol)}, one to column 9 {Guns.IsPistol(musket)}");
            return false;
        }
        if (Guns.IsPistol(ItemDefinition.NewWeapon(Archetype.Musket)))
        {
            Console.WriteLine("    the stock musket, with no forged barrel, reads as a pistol");
            return false;
        }
        if (Guns.MuzzleUnits(pistol) != 8.5f || Guns.MuzzleUnits(musket) != 9.5f
            || Guns.MuzzleUnits(ItemDefinition.NewWeapon(Archetype.Musket)) != Guns.StockMuzzleUnits)
        {
            Console.WriteLine($"    the muzzles stand at {Guns.MuzzleUnits(pistol)} and {Guns.MuzzleUnits(musket)}, not where the barrels end");
            return false;
        }

        // A spent gun in a creature's hand, reloaded frame by frame until it is loaded again.
        float Reload(ItemDefinition gun)
        {
            var outfit = new Equipment();
            outfit.Equip(gun);
            var mob = new Mob(MobKind.Wolf, Vector3.Zero, 1, new Random(5), null) { Outfit = outfit, MusketSpent = true };
            float seconds = 0f;
            while (mob.MusketSpent && seconds < 10f)
            {
                EntityManager.TickReload(mob, Frame, RangedStyle.Musket);
                seconds += Frame;
            }
            return seconds;
        }
        float quick = Reload(pistol), slow = Reload(musket);
        if (quick >= slow || slow >= 10f)
        {
            Console.WriteLine($"    a creature's pistol reloads in {quick:0.00} s and its musket in {slow:0.00} s");
            return false;
        }
        return true;
    }

    /// <summary>
    /// An arrow loosed at twice the baseline speed flies twice as fast, and carries twice the
    /// damage and twice the shove of one loosed at the baseline.
    /// </summary>
    private static bool Check_faster_arrow_hits_harder()
    {
        var plain = Loosed(EntityManager.ArrowBaselineVelocity);
        var fast = Loosed(EntityManager.ArrowBaselineVelocity * 2f);
        if (plain is not { } a || fast is not { } b)
        {
            Console.WriteLine("    FLOOR: the bow would not loose an arrow");
            return false;
        }
        bool Twice(float one, float two) => one > 0f && MathF.Abs(two - one * 2f) <= one * 0.001f;
        if (!Twice(a.Speed, b.Speed) || !Twice(a.Damage, b.Damage) || !Twice(a.Knock, b.Knock))
        {
            Console.WriteLine($"    at the baseline: speed {a.Speed:0.##}, damage {a.Damage:0.##}, shove {a.Knock:0.##}; " +
                $"at twice it: speed {b.Speed:0.##}, damage {b.Damage:0.##}, shove {b.Knock:0.##}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// An arrow at the top of its velocity stat, kept in the library and handed out again as a
    /// copy, flies exactly as fast as the arrow that was kept.
    /// </summary>
    private static bool Check_portal_arrow_flies_full_speed()
    {
        string dir = Path.Combine(Path.GetTempPath(), "belnozo_portal_arrow_" + Guid.NewGuid());
        float top = StatCatalog.MetaFor(StatKind.Velocity).Max;
        var kept = new ItemDatabase(dir, true);
        var arrow = ItemDefinition.NewAmmo(AmmoKind.Arrow);
        arrow.Id = "probe_fast_arrow";
        arrow.Stats[StatKind.Velocity.ToString()] = top;
        arrow.Resolve();
        kept.Save(arrow);

        // Read back from disk, as the portal hands it out: a copy of what the library holds.
        var library = new ItemDatabase(dir, true);
        library.Load();
        var granted = library.Find(arrow.Id)?.Clone();
        if (granted is null)
        {
            Console.WriteLine("    the arrow never came back out of the library");
            return false;
        }
        if (granted.Stat(StatKind.Velocity) != top)
        {
            Console.WriteLine($"    the copy carries velocity {granted.Stat(StatKind.Velocity):0.##}, not the {top:0.##} kept");
            return false;
        }
        var full = Loosed(top);
        var copy = Loosed(granted.Stat(StatKind.Velocity));
        if (full is not { } f || copy is not { } c || c.Speed != f.Speed)
        {
            Console.WriteLine($"    the copy flies at {(copy?.Speed ?? 0f):0.##}, the arrow kept at {(full?.Speed ?? 0f):0.##}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// A copy of a forged item reads every stat the original reads, and editing the copy leaves
    /// the original as it was.
    /// </summary>
    private static bool Check_cloned_item_keeps_stats()
    {
        var design = new ForgeDesign(ForgeWeaponKind.Bow);
        var bow = ItemDefinition.NewWeapon(Archetype.Bow);
        design.ApplyTo(bow);
        bow.Stats[StatKind.Velocity.ToString()] = 44f;
        bow.Resolve();
        var copy = bow.Clone();
        foreach (StatKind kind in Enum.GetValues<StatKind>())
            if (copy.Stat(kind) != bow.Stat(kind))
            {
                Console.WriteLine($"    the copy reads {kind} {copy.Stat(kind):0.##}, the original {bow.Stat(kind):0.##}");
                return false;
            }
        if (bow.Stat(StatKind.Damage) <= 0f)
        {
            Console.WriteLine("    FLOOR: the forged bow carries no damage, so the copy proves nothing");
            return false;
        }
        copy.Stats[StatKind.Damage.ToString()] = bow.Stat(StatKind.Damage) + 10f;
        copy.Resolve();
        if (bow.Stat(StatKind.Damage) == copy.Stat(StatKind.Damage))
        {
            Console.WriteLine("    editing the copy changed the original");
            return false;
        }
        return true;
    }

    /// <summary>
    /// One arrow of the given velocity loosed level from a plain bow: the speed, damage and
    /// shove it leaves the bow with, or null when no arrow left.
    /// </summary>
    private static (float Speed, float Damage, float Knock)? Loosed(float velocity)
    {
        var world = new VoxelWorld(null, 4242);
        var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_loosed_" + Guid.NewGuid()), true);
        var entities = new EntityManager(world, items, 7, null) { SuppressWildSpawns = true };
        var player = new Player { Position = new Vector3(0f, 120f, 0f) };
        var bow = ItemDefinition.NewWeapon(Archetype.Bow);
        player.Inventory.TryAdd(bow);
        player.EquipFromInventory(bow);
        var arrow = ItemDefinition.NewAmmo(AmmoKind.Arrow);
        arrow.Id = "arrow";
        arrow.Count = 1;
        arrow.Stats[StatKind.Velocity.ToString()] = velocity;
        arrow.Resolve();
        player.Inventory.TryAdd(arrow);
        if (!entities.FireRanged(player, new Vector3(0f, 121f, 0f), Vector3.UnitX, out _) || entities.Projectiles.Count != 1)
            return null;
        var shot = entities.Projectiles[0];
        return (shot.Velocity.Length(), shot.Damage, shot.KnockbackBlocks);
    }

    /// <summary>
    /// A creature with a hand on its arm fires its musket from where the renderer says the barrel
    /// ends, and the same creature with no hand marked never fires at all.
    /// </summary>
    private static bool Check_creature_shooter_fires_from_muzzle()
    {
        var world = new VoxelWorld(null, 909);
        var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_muzzle_fire_" + Guid.NewGuid()), true);
        var entities = new EntityManager(world, items, 11, null) { SuppressWildSpawns = true };
        var player = new Player { Position = new Vector3(0f, 120f, 0f) };

        // The two differ only in the hand; the same musket and the same temper go on both.
        Mob Shooter(bool hand, float z)
        {
            var body = HandedCreature(rightHand: hand);
            body.Hostile = true;
            body.Aggressive = true;
            body.DamagePoints = 5f;
            body.AggroRangeMetres = 40f;
            body.RangedWeapon = "musket";
            body.RangedRangeMetres = 30f;
            body.RangedInterval = 2f;
            var mob = new Mob(MobKind.FromBlueprint(body), new Vector3(14f, 120f, z), 1, new Random(3));
            entities.ApplyDesign(mob, body);
            entities.AddMobForChecks(mob);
            EntityManager.SetStateForChecks(mob, MobState.Chase);
            return mob;
        }
        var handed = Shooter(true, 0f);
        var handless = Shooter(false, 6f);

        // The barrel's end is put off the line the approximation would give, so a ball leaving
        // it shows the shot was taken from the barrel and not from a guess.
        Vector3 tip = EntityManager.MobEye(handed) + new Vector3(-2.5f, -0.4f, 1.75f);
        entities.MuzzleLocator = mob => mob == handed ? tip : null;
        // Where the ball stood the frame it was first seen, and how far it flies in a frame.
        (Vector3 At, float Tick)? ball = null;
        bool handlessFired = false;
        for (int tick = 0; tick < 240; tick++)
        {
            entities.Update(1f / 60f, player);
            if (ball is null && entities.Projectiles.FirstOrDefault(p => p.Shooter == handed) is { } shot)
                ball = (shot.Position, shot.Velocity.Length() / 60f);
            handlessFired |= entities.Projectiles.Any(p => p.Shooter == handless);
        }
        if (ball is not { } first)
        {
            Console.WriteLine("    the creature with a hand never fired");
            return false;
        }
        // One tick of flight at the fixed step, with half a tick to spare.
        if (Vector3.Distance(first.At, tip) > first.Tick * 1.5f + 0.01f)
        {
            Console.WriteLine($"    the ball started {Vector3.Distance(first.At, tip):0.##} voxels off the barrel's end");
            return false;
        }
        if (handlessFired)
        {
            Console.WriteLine("    a creature with no hand fired a musket");
            return false;
        }
        return true;
    }
}
