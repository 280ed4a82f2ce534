using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// Where a person's design squares stand in a bench's well, and which one a pointer is on. The
/// figure is shown side-true and upright, its full height filling most of the well and standing
/// on the well's floor, turned by the bench's facing and tipped by its tilt; the brush hits the
/// nearest square under the pointer that it is aimed at.
/// </summary>
public static class CharacterBrush
{
    /// <summary>What the brush may paint: anything, the body alone, or the arms and legs.</summary>
    public enum Reach { Everything, Body, Limbs }

    /// <summary>Design rows the figure stands, soles to crown.</summary>
    const float FigureRows = 22f;

    /// <summary>The share of the well's height the figure fills.</summary>
    const float Fill = 0.86f;

    /// <summary>A design cell's centre, in design units, moved off the canvas onto the figure the way the avatar's cells are (x - 32, z - 16); the figure's columns stand either side of x 0, so across it is the column itself.</summary>
    public static Vector3 At(int x, int y, int z) => new(x - 32, y + 0.5f, z - 16 + 0.5f);

    /// <summary>Which part of the body a design cell (on the canvas) belongs to.</summary>
    public static VillagerBodies.Part PartOf(int x, int y, int z) => VillagerBodies.PartOf(x - 32, y, z - 16);

    /// <summary>Where a square's centre lands on screen.</summary>
    public static Vector2 SquarePoint(int x, int y, int s, (float X, float Y, float W, float H) well, float facing, float tip)
    {
        var (point, _) = Project(At(x, y, s), well, facing, tip);
        return point;
    }

    /// <summary>
    /// The square a pointer is on: of the squares the brush is aimed at, the nearest whose
    /// square on screen holds the pointer; null when none does.
    /// </summary>
    public static (int, int, int)? SquareAt(IEnumerable<(int X, int Y, int S)> cells, Vector2 pointer,
        (float X, float Y, float W, float H) well, float facing, float tip, Reach reach)
    {
        float half = UnitOf(well) * 0.5f;
        (int, int, int)? best = null;
        float nearest = float.NegativeInfinity;
        foreach (var (x, y, s) in cells)
        {
            var part = PartOf(x, y, s);
            if (reach == Reach.Body && part != VillagerBodies.Part.Body || reach == Reach.Limbs && part == VillagerBodies.Part.Body)
            {
                continue;
            }
            var (point, depth) = Project(At(x, y, s), well, facing, tip);
            if (MathF.Abs(pointer.X - point.X) <= half && MathF.Abs(pointer.Y - point.Y) <= half && depth > nearest)
            {
                nearest = depth;
                best = (x, y, s);
            }
        }
        return best;
    }

    /// <summary>Screen pixels to one design unit in this well.</summary>
    static float UnitOf((float X, float Y, float W, float H) well) => well.H * Fill / FigureRows;

    /// <summary>
    /// A design point on screen, with its nearness to the viewer. The figure's depth (design z)
    /// is its forward; at a facing of a quarter turn it faces the viewer.
    /// </summary>
    static (Vector2 Point, float Depth) Project(Vector3 design, (float X, float Y, float W, float H) well, float facing, float tip)
    {
        var body = new Vector3(design.Z, design.Y - FigureRows * 0.5f, design.X);
        var seen = Vector3.Transform(body, Matrix4x4.CreateRotationY(-facing) * Matrix4x4.CreateRotationX(tip));
        float unit = UnitOf(well);
        float middleY = well.Y + well.H - well.H * (1f - Fill) * 0.5f - FigureRows * 0.5f * unit;
        return (new Vector2(well.X + well.W * 0.5f + seen.X * unit, middleY - seen.Y * unit), seen.Z);
    }
}
