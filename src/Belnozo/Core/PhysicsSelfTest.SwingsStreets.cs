/*
 * Helpers for the physics self-test's checks on swings, weapons, streets and buildings. Each
 * helper builds a small scenario, such as a character state, a 32-cube chunk, a forge or building
 * design, a prefab volume or a village road feature. It then samples or runs that scenario and
 * reduces it to a number, a bounds tuple, a cell set or a pass flag. Failing checks print one
 * indented console line and return false, NaN or a negative sentinel. The private helpers take
 * their inputs through the ref structs at the end, one struct per calling check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    internal static (int MinX, int MaxX, int MinY, int MaxY, int MinZ, int MaxZ) BoundsOf(
        IEnumerable<int[]> boxes)
    {
        // Each box is read as [minX, maxX, minY, maxY, minZ, maxZ]. The sequence is materialised
        // once because it is scanned six times. An empty sequence makes Min throw.
        var all = boxes.ToList();
        return (all.Min(b => b[0]), all.Max(b => b[1]), all.Min(b => b[2]),
            all.Max(b => b[3]), all.Min(b => b[4]), all.Max(b => b[5]));
    }
    /// <summary>The fraction of the blended walk/sprint top speed.</summary>
    internal static float SpeedFraction(float metresPerSecond, float sprintBlend)
    {
        // The top speed runs linearly from 3.1 m/s at blend 0 to 4.6 m/s at blend 1. At blend 0.5
        // the top is 3.85, so 3.85 m/s gives a fraction of 1.0 and 1.925 m/s gives 0.5.
        var top = float.Lerp(3.1f, 4.6f, sprintBlend);
        return metresPerSecond / top;
    }

    internal static Rendering.CharacterState SwingingState(SwingStyle style, float t)
    {
        // Only the swinging flag, progress t and style are set; every other field is zero, false,
        // None or default. The pose then reflects the swing alone, with no movement, mount,
        // overlay or weapon.
        return new Rendering.CharacterState(
            Vector3.Zero, 0f, 0f, 0f, 0f, true, t, style, 0f, false,
            default(Archetype?), 0f, 0f, 0f, false, 0f, 0f, RidePose.None, 0f, 0f,
            default(AnimationOverlay), 0f, 0f, SheathSlot.None, false, 0f, 1f, false, 0f,
            Repose.Standing, 0f, default(SwingCue), false, default(SwimPose), false, 1f, false);
    }

    internal static float WaistTwistAt(SwingStyle style, float t)
    {
        var state = SwingingState(style, t);
        // The rig pose is built from the bare swinging state, so the twist depends only on style
        // and t.
        return Rendering.CharacterRig.PoseFor(state, true).WaistTwist;
    }
    /// <summary>The fighting yaw at swing progress t.</summary>
    internal static float FightingYawAt(SwingStyle style, float t)
    {
        var state = SwingingState(style, t);
        // The `!.Value` assumes FightingPose returns a pose for a swinging state; a null result
        // throws.
        return Rendering.CharacterRig.FightingPose(state, true)!.Value.Yw;
    }

    internal static bool InsideClip(Vector3 ndc)
    {
        // All three bounds are inclusive, and any NaN component fails because its comparisons are
        // false.
        return ndc.X is >= -1f and <= 1f
            && ndc.Y is >= -1f and <= 1f
            && ndc.Z is >= -1f and <= 1f;
    }
    /// <summary>The swing length a weapon's speed now implies.</summary>
    internal static float SwingDuration(ItemDefinition weapon)
    {
        // Reads the live tuning, so results follow CombatTuning.Current at call time.
        var config = CombatTuning.Current;
        // Speed is floored at 0.2, so a zero or negative stat gives 1 / 0.2 = 5 scaled seconds
        // instead of dividing by zero.
        var speed = MathF.Max(0.2f, weapon.Stat(StatKind.AttackSpeed));
        // For example, speed 2 gives 0.5 × SwingSpeedScale, and the result is capped at
        // MaxSwingDurationSeconds.
        return MathF.Min(config.MaxSwingDurationSeconds,
            1f / speed * config.SwingSpeedScale);
    }
    internal static int ColumnOfRow(ForgeDesign design, int row)
    {
        // The design is rasterised into a fresh chunk so its voxels can be scanned across the 32 ×
        // 32 layer at height row.
        var voxels = new Belnozo.World.Chunk(new Belnozo.World.ChunkPos(0, 0, 0));
        ForgeModelBuilder.Build(design)(voxels);
        var col = -1;
        for (var x = 0; x < 32; x++)
        for (var z = 0; z < 32; z++)
        {
            // Skips empty cells, meaning cells equal to the default block.
            if (voxels.Get(x, row, z) == default(BlockType)) continue;
            // Several filled z cells at one x are allowed, but filled cells at a second x give -2.
            if (col >= 0 && col != x) return -2;
            col = x;
        }
        // -1 means the row is empty; otherwise this is the single x that the row occupies.
        return col;
    }
    internal static (float Bottom, float Top) WeaponSpan(Archetype archetype)
    {
        var voxels = new Chunk(new Belnozo.World.ChunkPos(0, 0, 0));
        ModelLibrary.Weapon(archetype)(voxels);
        // The sentinels stay in place when the model is empty, so such a weapon returns (MaxValue,
        // MinValue).
        var bottom = float.MaxValue;
        var top = float.MinValue;
        for (var x = 0; x < 32; x++)
        for (var y = 0; y < 32; y++)
        for (var z = 0; z < 32; z++)
        {
            if (voxels.Get(x, y, z) == default(BlockType)) continue;
            bottom = MathF.Min(bottom, y);
            // Adds 1 so that top is the upper face of the highest filled voxel. A model filling y
            // 2..9 spans 2 to 10.
            top = MathF.Max(top, y + 1f);
        }
        return (bottom, top);
    }
    private static (float Angle, float PostDraw) ArmNow(ref cpg a)
    {
        return DrawnArm(a.player);
    }

    private static Belnozo.Rendering.CharacterRig.Pose PoseAt(float fraction, ref cpg a)
    {
        // Advances the player in 1/60 s frames until progress reaches fraction or the swing ends,
        // then poses whatever frame it stopped on. The player is fed no movement or input flags.
        while (a.player.IsSwinging && a.player.SwingProgress < fraction)
            a.player.Update(a.world, 1f / 60f,
                Vector3.Zero, false, false, false, null);
        return Rendering.CharacterRig.PoseFor(a.player, true);
    }
    private static float ArmAngle(ref cph a) { return DrawnArm(a.player).Item1; }

    private static float PostDrawAt(SwingStyle style, ref cpi a)
    {
        // NaN marks a swing that could not start with this style.
        if (!SwingWithStyle(a.player, a.world, style))
            return float.NaN;
        var cue = Rendering.CharacterState.Of(a.player).Cue;
        // The wind fraction comes from the cue's set and blow, so each style is sampled at its own
        // wind point.
        var wind = SwingContact.WindFraction(cue.Set, cue.Blow);
        while (a.player.IsSwinging && a.player.SwingProgress < wind)
        {
            // Steps at 1/240 s, finer than a display frame, so the check stops close after the
            // wind fraction.
            a.player.Update(a.world, 0.004166667f,
                Vector3.Zero, false, false, false, null);
        }
        return DrawnArm(a.player).Item2;
    }

    internal static ForgeDesign WoodenSword(float fraction)
    {
        var design = new ForgeDesign(ForgeWeaponKind.Sword);
        var x = design.Width / 2;
        // The top row is round(fraction × Height) − 1, floored at 0. With a Height of 20 and a
        // fraction of 0.5, top is 9, so rows 0..9 get wood. A fraction of 0 still places row 0.
        var top = Math.Max(0, (int)MathF.Round(fraction * design.Height) - 1);
        for (var y = 0; y <= top; y++)
            design.TryPlace(x, y, ForgeLayer.Middle, ForgeMaterial.Wood);
        return design;
    }

    private static float SpeedRatio(ForgeWeaponKind kind, Archetype archetype, ref cpj a)
    {
        var design = new ForgeDesign(kind);
        var x = design.Width / 2;
        // Builds the same centre column of wood as WoodenSword(0.2), but for the given weapon
        // kind.
        var top = Math.Max(0, (int)MathF.Round(0.2f * design.Height) - 1);
        for (var y = 0; y <= top; y++)
            design.TryPlace(x, y, ForgeLayer.Middle, ForgeMaterial.Wood);
        // The ratio is only meaningful while the sample sits in the first height band; a taller
        // sample is reported and gives NaN.
        if (design.ComputeHeightFraction() > a.tuning.SwingHeightBands[0])
        {
            Console.WriteLine($"    the {kind} sample grew past the first band: {design.ComputeHeightFraction():P0}");
            return float.NaN;
        }
        // Compares the forged item's attack speed with the stock weapon of the archetype. A value
        // below 1 means the forged sample swings slower.
        return design.ToItemDefinition().Stat(StatKind.AttackSpeed)
            / ItemDefinition.NewWeapon(archetype).Stat(StatKind.AttackSpeed);
    }

    internal static bool StreetHoldsBand(BuildStyle style)
    {
        var slope = new Slope(60, 1);
        var site = new SettlementSite(0, 0, 60, 100, "Test",
            Biome.Plains, float.PositiveInfinity, null, null, null, 0);
        // The street is a strip two cells wide, on rows z = 0 and z = 1, running from x = 0 to
        // GroundY.
        var cells = new List<(int, int)>();
        for (var x = 0; x <= GroundY; x++)
        {
            cells.Add((x, 0));
            cells.Add((x, 1));
        }
        var street = new VillageRoadFeature(site, cells, style, slope, null);

        for (var x = 0; x <= GroundY; x++)
        {
            // First rule: along the street, every graded height stays within 2 of the site's
            // ground level.
            var height = StreetHeight(x, 0, slope, street);
            if (Math.Abs(height - site.GroundY) > 2)
            {
                Console.WriteLine($"    the street left the village band: {height} at x={x}");
                return false;
            }
        }
        // Second rule: at x = 38 the street sits exactly 2 above ground level, on the edge of that
        // band.
        if (StreetHeight(38, 0, slope, street) != site.GroundY + 2)
        {
            Console.WriteLine($"    the street is not riding the band edge: {StreetHeight(38, 0, slope, street)} at x=38");
            return false;
        }
        int? previous = null;
        // Third rule: neighbouring street cells differ by at most 2 voxels, so the grade has no
        // cliffs.
        for (var x = 0; x <= GroundY; x++)
        {
            var height = StreetHeight(x, 0, slope, street);
            if (previous is not null && Math.Abs(height - previous.Value) > 2)
            {
                Console.WriteLine($"    the street steps {Math.Abs(height - previous.Value)} voxels at x={x}");
                return false;
            }
            previous = height;
        }

        // The column at (20, 4) lies off the two street rows and must keep its natural height.
        var onTheHills = slope.NaturalHeight(20, 4);
        if (StreetHeight(20, 4, slope, street) != onTheHills)
        {
            Console.WriteLine($"    the shoulder ends at {StreetHeight(20, 4, slope, street)}, not the entry height {onTheHills}");
            return false;
        }

        // A column already claimed by another feature must keep both its height and its surface.
        var claimed = new ColumnShape { Height = 99, Claimed = true, Surface = BlockType.Cobble };
        street.ShapeColumn(20, 0, ref claimed);
        if (claimed.Height != 99)
        {
            Console.WriteLine("    the street re-graded ground something else had claimed");
            return false;
        }
        if (claimed.Surface != BlockType.Cobble)
        {
            Console.WriteLine($"    the street repainted claimed ground as {claimed.Surface}");
            return false;
        }

        // This second road gets a reserved rectangle from (18, -4) to (22, 4) that covers (20, 0).
        // That street column must stay ungraded and unclaimed.
        var reserved = new VillageRoadFeature(site, cells, style, slope, new[] { new RectI(18, -4, 22, 4) });
        var inAYard = new ColumnShape { Height = 77, Surface = BlockType.Dirt };
        reserved.ShapeColumn(20, 0, ref inAYard);
        if (inAYard.Height != 77 || inAYard.Claimed)
        {
            Console.WriteLine($"    the street cut through a building's yard: height {inAYard.Height}");
            return false;
        }
        return true;
    }

    private static int StreetHeight(int x, int z, Slope slope, VillageRoadFeature street)
    {
        // Starts from the slope's natural height with a plains grass surface, so the result is
        // exactly what ShapeColumn makes of untouched ground.
        var column = new ColumnShape { Height = slope.NaturalHeight(x, z), Surface = BlockType.GrassPlains };
        street.ShapeColumn(x, z, ref column);
        return column.Height;
    }
    internal static SettlementSite PlainsSiteAt(int x, int z)
    {
        return new SettlementSite { X = x, Z = z, Radius = 100, GroundY = GroundY, Biome = Biome.Plains, Name = "Test" };
    }
    internal static SettlementSite TestSiteAt(int x, int z)
    {
        return new SettlementSite { X = x, Z = z, Radius = 100, GroundY = GroundY, Biome = Biome.Plains, Name = "Test" };
    }
    internal static Dictionary<(int, int, int), BlockType> BuiltCells(BuildingBlueprint print)
    {
        var built = new Dictionary<(int, int, int), BlockType>();
        var design = new BuildingDesign(print);
        // The shell is built first and interior cells are written afterwards, so an interior block
        // replaces a shell block at the same cell.
        design.Build((x, y, z, block) => built[(x, y, z)] = block, true);
        foreach (var ((x, y, z), block) in design.InteriorCells)
            built[(x, y, z)] = block;
        var minX = int.MaxValue;
        var minY = int.MaxValue;
        var minZ = int.MaxValue;
        // Finds the minimum corner of all built cells. If nothing was built, the loops are skipped
        // and the result is empty.
        foreach (var ((x, y, z), _) in built)
        {
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            minZ = Math.Min(minZ, z);
        }
        var shifted = new Dictionary<(int, int, int), BlockType>();
        // Shifts every cell by that corner, so the lowest x, y and z become 0. This lets designs
        // placed anywhere be compared cell by cell.
        foreach (var ((x, y, z), block) in built)
            shifted[(x - minX, y - minY, z - minZ)] = block;
        return shifted;
    }
    /// <summary>
    /// Collects the drawn cells of an authored prefab, shifted so its
    /// foundation starts at the origin, and the NPC spawn in the same frame.
    /// </summary>
    private static HashSet<(int, int, int)> PrefabCells(StructureDefinition def,
        out (int X, int Z)? spawn, ref cpv a)
    {
        // Samples the prefab through the importer's volume, so the cells match what the importer
        // sees.
        var volume = new VillageBuildingImport.PrefabVolume(new AuthoredPrefab(def, a.style));
        var claimed = new List<(int X, int Y, int Z)>();
        for (var y = 0; y < def.SizeY; y++)
        for (var z = 0; z < def.SizeZ; z++)
        for (var x = 0; x < def.SizeX; x++)
            if (Blocks.Draws(volume.Get(x, y, z)))
                claimed.Add((x, y, z));

        // The frame is anchored on drawn cells at y = 0; a prefab drawing nothing on that layer
        // makes Min throw.
        var foundation = claimed.Where(c => c.Y == 0).ToList();
        var minX = foundation.Min(c => c.X);
        var minZ = foundation.Min(c => c.Z);

        (int X, int Z)? spawn0 = def.NpcSpawnX is { } sx && def.NpcSpawnZ is { } sz
            ? (sx - minX, sz - minZ)
            : null;

        // The spawn is set only when both spawn coordinates are present, and it is shifted by the
        // same foundation offset as the cells.
        spawn = spawn0;
        return claimed.Select(c => (c.X - minX, c.Y, c.Z - minZ)).ToHashSet();
    }
    internal static HashSet<(int, int, int)> DerivedCells(StructureDefinition definition, BuildStyle style)
    {
        var volume = new VillageBuildingImport.PrefabVolume(new AuthoredPrefab(definition, style));

        // Uses the same y = 0 anchoring as PrefabCells so the two sets line up. With an empty
        // footprint there is no shift.
        var footprint = new List<(int, int)>();
        for (var z = 0; z < definition.SizeZ; z++)
        for (var x = 0; x < definition.SizeX; x++)
            if (Blocks.Draws(volume.Get(x, 0, z)))
                footprint.Add((x, z));

        var minX = footprint.Count == 0 ? 0 : footprint.Min(c => c.Item1);
        var minZ = footprint.Count == 0 ? 0 : footprint.Min(c => c.Item2);

        var result = new HashSet<(int, int, int)>();
        for (var y = 0; y < definition.SizeY; y++)
        for (var z = 0; z < definition.SizeZ; z++)
        for (var x = 0; x < definition.SizeX; x++)
            if (Blocks.IsDerived(volume.Get(x, y, z)))
                result.Add((x - minX, y, z - minZ));
        return result;
    }
    private static int BandedWallTop(bool band, ref cpy a)
    {
        var prefab = new BandedHousePrefab(a.style, band);
        var volume = new VillageBuildingImport.PrefabVolume(prefab);

        var design = new BuildingDesign();
        // Each solid cell on the prefab's ground layer is painted as a one-cell foundation
        // rectangle.
        for (var z = 0; z < prefab.SizeZ; z++)
        for (var x = 0; x < prefab.SizeX; x++)
            if (Blocks.IsSolid(volume.Get(x, 0, z)))
                design.PaintFoundationRect(x, z, x, z, true);
        // -1 marks a footprint that the design rejects as a foundation.
        if (!design.FoundationValid()) return -1;
        design.ConfirmFoundation(BuildingMaterial.Plank);

        var elevations = new List<(int, int)>();
        // Collects only the foundation cells that lie on the wall lattice at the ground wall
        // bottom; these are the elevations WallTop measures.
        foreach (var (x, z) in design.FoundationCells)
            if (design.OnWallLattice(x, BuildingDesign.GroundWallBottom, z))
                elevations.Add((x, z));

        return VillageBuildingImport.WallTop(volume, prefab, design, elevations, a.style, 1);
    }
    internal static BuildingDesign RoofedDesign(BuildingRoofStyle style, BuildingCondition roofCond, int roofVar,
        BuildingCondition wallCond, int wallVar)
    {
        var design = new BuildingDesign();
        // A fixed rectangle from (4, 4) to (17, 23) in plaster, so roof and wall variants are
        // compared on one footprint.
        design.PaintFoundationRect(4, 4, 17, 23, true);
        design.ConfirmFoundation(BuildingMaterial.Plaster);
        design.RoofStyle = style;
        design.RoofCondition = roofCond;
        design.RoofVariant = roofVar;
        design.WallCondition = wallCond;
        design.WallVariant = wallVar;
        return design;
    }
    private static int ThatchTop(int x, int z, ref cqa a)
    {
        // Scans down from roofBase + 8 to roofBase and returns the highest thatch y, or -1 when
        // the column has no thatch in that range.
        for (var y = a.roofBase + 6 + 2; y >= a.roofBase; y--)
            if (a.voxels.TryGetValue((x, y, z), out var block) && block == BlockType.Thatch)
                return y;
        return -1;
    }
    private static int HipThatchTop(int x, int z, ref cqa a)
    {
        // Same scan as ThatchTop, but over the second roof's voxels.
        for (var y = a.roofBase + 6 + 2; y >= a.roofBase; y--)
            if (a.hipVoxels.TryGetValue((x, y, z), out var block) && block == BlockType.Thatch)
                return y;
        return -1;
    }
    internal static int ExtraCount(StructureDefinition definition, BuildStyle style, string name)
    {
        var blueprint = VillageBuildingImport.Convert(definition, style, "extras-test", name);
        // -1 means the conversion returned no blueprint, which keeps it apart from a blueprint
        // with zero extras.
        return blueprint?.Extras.Count ?? -1;
    }
    private static bool WallRowFilled(int y, ref cpo a, ref cpp b)
    {
        var lattice = 0;
        var filled = 0;
        // Scans a fixed 48 × 48 area at height y and counts lattice cells and the ones holding a
        // wall.
        for (var z = 0; z < 48; z++)
        for (var x = 0; x < 48; x++)
        {
            if (!b.design.OnWallLattice(x, y, z)) continue;
            lattice++;
            if (b.design.WallAt(x, y, z) is not null) filled++;
        }
        // A row with no lattice cells passes. Otherwise at least half must be filled, so 5 of 10
        // passes and 4 of 10 fails.
        if (lattice == 0) return true;
        if (filled * 2 >= lattice) return true;
        Console.WriteLine($"    {a.name}: wall row y={y} is only {filled}/{lattice} filled");
        return false;
    }
    internal static int Gcd(int a, int b)
    {
        // Euclid's algorithm: Gcd(12, 18) goes to Gcd(18, 12), then Gcd(12, 6), then Gcd(6, 0),
        // which returns 6.
        return b == 0 ? a : Gcd(b, a % b);
    }
    internal static int CommonDivisor(int a, int b)
    {
        return b == 0 ? a : CommonDivisor(b, a % b);
    }
    internal static float PeakMagnitude(float[] bins)
    {
        // Starts at 0, so an empty array gives 0.
        var peak = 0f;
        foreach (var bin in bins) peak = MathF.Max(peak, MathF.Abs(bin));
        return peak;
    }
    internal static bool SongHolds(bool was, float m)
    {
        return Game.FarmSongHolds(was, m);
    }
    private static bool ArrowHits(MobKind kind, float offset, ref cqi a)
    {
        var items = a.items;
        // A fresh entity manager holds only this one foe and its projectiles.
        var entities = new EntityManager(a.world, items, 7, null);
        var player = new Player { Position = new Vector3(0, 120f, 0) };
        var bow = ItemDefinition.NewWeapon(Archetype.Bow);
        player.Inventory.TryAdd(bow);
        // The player carries an equipped bow and exactly one arrow, so only one shot can fly.
        player.EquipFromInventory(bow);
        var arrow = ItemDefinition.NewAmmo(AmmoKind.Arrow);
        arrow.Id = "arrow";
        arrow.Count = 1;
        player.Inventory.TryAdd(arrow);

        // The foe stands at (40, 119, 40), and the fixed Random seed of 11 keeps its behaviour
        // repeatable. The shot starts 6 units short of it in z, moved sideways by offset, and
        // flies along +Z.
        var foe = new Mob(kind, new Vector3(40, 119f, 40), 1, new Random(11), null);
        entities.AddMobForChecks(foe);
        var before = foe.Health;
        var fired = entities.FireRanged(player, new Vector3(40 + offset, 120f, 34),
            Vector3.UnitZ, out _);
        if (!fired)
        {
            Console.WriteLine("    the player could not fire");
            return false;
        }
        // Runs 1/60 s frames until the projectile is gone or the frame limit is reached.
        for (var i = 0; i < GroundY && entities.Projectiles.Count > 0; i++)
            entities.Update(1f / 60f, player);
        // A hit is judged only by lost health.
        return foe.Health < before;
    }
    internal static Belnozo.Rendering.CreatureHold.ShooterState SwordShooter(SwingStyle style, float t)
    {
        var state = ShooterFrame(Archetype.Sword, false,
            0.8f, 0f, 0f, 0.7f, 1f, 1f, false);
        // Takes the standing sword frame and turns it into a swing at progress t with the given
        // style.
        state.Swinging = true;
        state.SwingProgress = t;
        state.SwingStyle = style;
        return state;
    }

    internal static Belnozo.Entities.BlowPose SwordBlow(SwingStyle style, float t)
    {
        // Like SwingingState, but holding a sword with the arguments 0.8 and 0.7 set, so the blow
        // is posed with a weapon in hand.
        var state = new Rendering.CharacterState(
            Vector3.Zero, 0.8f, 0f, 0.7f, 1f, true, t, style, 0f, false,
            Archetype.Sword, 0f, 0f, 0f, false, 0f, 0f, RidePose.None, 0f, 0f,
            default(AnimationOverlay), 0f, 0f, SheathSlot.None, false, 0f, 1f, false, 0f,
            Repose.Standing, 0f, default(SwingCue), false, default(SwimPose), false, 1f, false);
        return CharacterRig.FightingPose(state, true)!.Value;
    }

    private static Belnozo.Entities.BlowPose WalkingBlow(SwingStyle style, float t, ref cqu a)
    {
        var drawn = SwordShooter(style, t);
        // The stride is taken from the swinging frame itself. That stride drives the torso's walk
        // swing, which is then folded into the blow.
        var stride = CreatureHold.StrideOf(SwordShooter(style, t));
        var strode = CreatureHold.WalkSwing(MobPartKind.Torso, a.grip.ArmOrder, 0.7f, stride);
        return CreatureHold.BlowOf(drawn, strode, CharacterRig.HeldStyle.Standard, false);
    }

    private static float LimbYaw(SwingStyle style, float t, ref cqu a)
    {
        // Poses the torso limb with the grip's arm order against the swinging sword frame and
        // keeps only its yaw.
        return CreatureHold.PoseLimb(MobPartKind.Torso, a.grip.ArmOrder, a.grip,
            SwordShooter(style, t)).Yaw;
    }

    internal static CreatureHold.ShooterState SwordShooterFrame(SwingStyle blow, float t)
    {
        var state = ShooterFrame(Archetype.Sword, false, 0.8f, 0f, 0f, 0.7f, 1f,
            1f, false);
        state.Swinging = true;
        state.SwingProgress = t;
        state.SwingStyle = blow;
        return state;
    }

    // The locals each split check hands to its pieces above, one struct a check.

    /// <summary>The thrust check's captain and ground.</summary>
    internal struct cpg
    {
        public Player player;
        public IVoxelSource world;
    }

    /// <summary>The overhead chop's captain.</summary>
    internal struct cph
    {
        public Player player;
    }

    /// <summary>The opposite cuts' captain and ground.</summary>
    internal struct cpi
    {
        public Player player;
        public IVoxelSource world;
    }

    /// <summary>The small-swing check's tuning.</summary>
    internal struct cpj
    {
        public CombatConfig tuning;
    }

    /// <summary>The wall-fill check's building name, for its report.</summary>
    internal struct cpo
    {
        public string name;
    }

    /// <summary>The wall-fill check's design.</summary>
    internal struct cpp
    {
        public BuildingDesign design;
    }

    /// <summary>The publish check's building style.</summary>
    internal struct cpv
    {
        public BuildStyle style;
    }

    /// <summary>The eaves-band check's building style.</summary>
    internal struct cpy
    {
        public BuildStyle style;
    }

    /// <summary>The thatch check's roof base and the two roofs' voxels.</summary>
    internal struct cqa
    {
        /// <summary>
        /// The lowest y that ThatchTop and HipThatchTop scan; they search up to 8 voxels above it.
        /// </summary>
        public int roofBase;
        public Dictionary<(int, int, int), BlockType> voxels;
        public Dictionary<(int, int, int), BlockType> hipVoxels;
    }

    /// <summary>The arrow check's library and ground.</summary>
    internal struct cqi
    {
        public ItemDatabase items;
        public VoxelWorld world;
    }

    /// <summary>The walking blow check's grip.</summary>
    internal struct cqu
    {
        public MobGrip grip;
    }
}
