using System.Numerics;
using Belnozo.World;

namespace Belnozo.Items;

/// <summary>
/// A ship's lantern: hung on its chain under a block of the boat, two cells square and four
/// tall, swinging from a hook under the middle of that square. Everything about one is read off
/// its anchor block and its chain: the cells it fills, where it hangs from, how far its lamp
/// hangs below the hook, whether the bench lets it hang there, and how far it can swing each way
/// before it knocks on the boat.
/// </summary>
public static class ShipLantern
{
    /// <summary>The lantern's body, below its chain: a cap, two rows of glass and a foot.</summary>
    private const int BodyHeight = 4;

    /// <summary>The full swing: a stop there only halts the lantern, it does not knock.</summary>
    private const float FullSwing = 0.9f;

    /// <summary>The step the swing is tried in when its stops are found.</summary>
    private const float SwingStep = 0.01f;

    /// <summary>How much clear air the glass keeps over the waterline, in cells.</summary>
    private const int WaterClearance = 3;

    /// <summary>How far a lantern may swing each way before it meets the boat, in radians: side is
    /// toward +z, fore toward the bow (+x).</summary>
    public readonly record struct Stops(float SideLow, float SideHigh, float ForeLow, float ForeHigh)
    {
        /// <summary>Nothing in the way: the full swing every way.</summary>
        public static readonly Stops Free = new(-FullSwing, FullSwing, -FullSwing, FullSwing);
    }

    /// <summary>The cells the lantern fills, its chain first, in the boat's own grid.</summary>
    public static IEnumerable<(int X, int Y, int Z, BlockType Block)> Cells(VehicleLanternData lantern)
    {
        for (int y = lantern.Y - 1; y >= lantern.Y - lantern.Chain; y--)
            yield return (lantern.X, y, lantern.Z, BlockType.ForgeIron);
        foreach (var (x, y, z, block) in Body(lantern)) yield return (x, y, z, block);
    }

    /// <summary>The body alone, below the chain: the part that knocks.</summary>
    private static IEnumerable<(int X, int Y, int Z, BlockType Block)> Body(VehicleLanternData lantern)
    {
        int top = lantern.Y - lantern.Chain - 1;
        for (int level = 0; level < BodyHeight; level++)
        {
            var block = level == 0 || level == BodyHeight - 1 ? BlockType.ForgeCopper : BlockType.Lantern;
            for (int x = lantern.X; x <= lantern.X + 1; x++)
            for (int z = lantern.Z; z <= lantern.Z + 1; z++)
                yield return (x, top - level, z, block);
        }
    }

    /// <summary>The point it hangs from: under the middle of its square, on the anchor's underside.</summary>
    public static Vector3 Hook(VehicleLanternData lantern) => new(lantern.X + 1, lantern.Y, lantern.Z + 1);

    /// <summary>How far below the hook the lamp's middle hangs, in cells.</summary>
    public static float Drop(VehicleLanternData lantern) => lantern.Chain + BodyHeight / 2f;

    /// <summary>Whether a cell is kept clear by a lantern hung on the machine.</summary>
    public static bool Occupies(VehicleBlueprint machine, int x, int y, int z) =>
        machine.Lanterns.Any(l => Cells(l).Any(c => c.X == x && c.Y == y && c.Z == z));

    /// <summary>Why the bench will not hang this lantern where it is, or null when it will.</summary>
    public static string? Room(VehicleBlueprint machine, VehicleLanternData lantern)
    {
        var solid = machine.Cells.Select(c => (c.X, c.Y, c.Z)).ToHashSet();
        if (!solid.Contains((lantern.X, lantern.Y, lantern.Z)))
            return "A LANTERN HANGS FROM A BLOCK OF THE BOAT";
        var cells = Cells(lantern).ToList();
        foreach (var other in machine.Lanterns)
        {
            if (ReferenceEquals(other, lantern)) continue;
            if ((other.X, other.Y, other.Z) == (lantern.X, lantern.Y, lantern.Z)
                || Cells(other).Any(o => cells.Any(c => (c.X, c.Y, c.Z) == (o.X, o.Y, o.Z))))
                return "ANOTHER LANTERN HANGS THERE";
        }
        if (cells.Any(c => solid.Contains((c.X, c.Y, c.Z))))
            return "NO ROOM UNDER THERE TO HANG A LANTERN";
        if (machine.Sail is { } sail)
        {
            var frame = SailFrame.Of(sail);
            if (cells.Any(c => frame.KeepOut(c.X, c.Y, c.Z))) return "THE BOOM SWINGS THROUGH THERE";
        }
        if (cells.Min(c => c.Y) < BoatHull.WaterlineOf(machine) + WaterClearance)
            return "IT WOULD HANG IN THE WATER - SHORTEN ITS CHAIN";
        return null;
    }

    /// <summary>
    /// How far the lantern can swing each way from plumb before its body meets a block of the
    /// boat: tried a step at a time out to the full swing, each way on its own.
    /// </summary>
    public static Stops StopsFor(VehicleBlueprint machine, VehicleLanternData lantern)
    {
        var solid = machine.Cells.Select(c => (c.X, c.Y, c.Z)).ToHashSet();
        var hook = Hook(lantern);
        // Each body cell is tried by its corners, drawn a hair inside it, so a block touching the
        // glass face to face is met by the first step toward it and not before.
        const float inset = 1e-3f;
        var corners = new List<Vector3>();
        foreach (var (x, y, z, _) in Body(lantern))
            for (int i = 0; i < 8; i++)
                corners.Add(new Vector3(
                    (i & 1) == 0 ? x + inset : x + 1 - inset,
                    (i & 2) == 0 ? y + inset : y + 1 - inset,
                    (i & 4) == 0 ? z + inset : z + 1 - inset) - hook);

        bool Clear(Matrix4x4 turn)
        {
            foreach (var corner in corners)
            {
                var at = hook + Vector3.Transform(corner, turn);
                if (solid.Contains(((int)MathF.Floor(at.X), (int)MathF.Floor(at.Y), (int)MathF.Floor(at.Z)))) return false;
            }
            return true;
        }

        // The last angle, walking out from plumb, at which the body is still clear.
        float Reach(Func<float, Matrix4x4> turn, float sign)
        {
            float clear = 0f;
            for (float angle = SwingStep; angle <= FullSwing + 1e-4f; angle += SwingStep)
            {
                if (!Clear(turn(sign * angle))) return sign * clear;
                clear = angle;
            }
            return sign * FullSwing;
        }

        // The same turns the lantern is drawn with (LanternPose.Turn): side about x, fore about z.
        Matrix4x4 Side(float side) => Matrix4x4.CreateRotationX(-side);
        Matrix4x4 Fore(float fore) => Matrix4x4.CreateRotationZ(fore);
        return new Stops(Reach(Side, -1f), Reach(Side, 1f), Reach(Fore, -1f), Reach(Fore, 1f));
    }
}
