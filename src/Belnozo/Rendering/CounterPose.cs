using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Rendering;

/// <summary>
/// How a thing for sale stands on a counter and in a card's still: long guns and spears lie on
/// their side, everything else stands; it turns about its pivot, the two halves of a pair set
/// apart; and how big it comes out, so the counter can give it room.
/// </summary>
public static class CounterPose
{
    /// <summary>The gap either half of a pair stands from the middle.</summary>
    static readonly float PairApart = WorldScale.ToVoxels(SceneRenderer.PairApartMetres);

    /// <summary>The turn a still is shown at: a little round, so a flat thing shows some depth.</summary>
    const float StillTurn = 0.4f;

    /// <summary>Whether the thing lies on its side: the long guns and the spears.</summary>
    public static bool Laid(ItemDefinition item) =>
        DualPairs.Drawn(item)!.Archetype is Archetype.Musket or Archetype.Spear
        && item.Category == ItemCategory.Weapon;

    /// <summary>The turn a card's still holds the thing at; a laid thing is shown side on, armour
    /// turned a quarter round to show its front.</summary>
    public static float StillYaw(ItemDefinition item) => Laid(item) ? 0f
        : item.Category == ItemCategory.Armour ? StillTurn - MathF.PI * 0.5f : StillTurn;

    /// <summary>Where a half of a pair stands from the middle, turned with the spin, at the drawn scale.</summary>
    public static Vector3 Apart(float turn, float spin, float scale) =>
        Vector3.Transform(new Vector3(0f, 0f, turn * PairApart * scale), Matrix4x4.CreateRotationY(spin));

    /// <summary>
    /// A model's placement on the counter: about its pivot, laid if it lies, spun, moved so
    /// <paramref name="middle"/> (in its own voxels, across and up) comes to the origin, and
    /// scaled.
    /// </summary>
    public static Matrix4x4 Transform(VoxelModel model, bool laid, float spin, float scale, Vector2 middle) =>
        Matrix4x4.CreateTranslation(-model.LocalPivot) * Matrix4x4.CreateScale(model.Scale)
        * Lay(laid) * Matrix4x4.CreateRotationY(spin)
        * Matrix4x4.CreateTranslation(-middle.X, -middle.Y, 0f) * Matrix4x4.CreateScale(scale);

    /// <summary>The thing's models with no GL behind them, each with its half's sign.</summary>
    public static IEnumerable<(VoxelModel Model, float Turn)> HeadlessBlades(ItemDefinition item)
    {
        // As the scene's counter: a placeable's prop design stands for every half, else each half's own model.
        VoxelModel? drawn = item.Category == ItemCategory.Asset ? HeadlessModels.Furniture(item) : null;
        foreach (var (blade, turn) in SceneRenderer.BladesOf(item))
        {
            yield return (drawn ?? HeadlessModels.Item(blade), turn);
        }
    }

    /// <summary>The thing's shape measured from its headless models.</summary>
    public static CounterShape HeadlessShape(ItemDefinition item) =>
        ShapeOf(HeadlessBlades(item), Laid(item), StillYaw(item));

    /// <summary>
    /// The shape of the models as they stand: the widest they sweep as they turn, their own
    /// height, the height they show laid or stood, the lift that centres them, and the outline
    /// of the still at its turn. Nothing to measure gives <see cref="CounterShape.Fallback"/>.
    /// </summary>
    public static CounterShape ShapeOf(IEnumerable<(VoxelModel Model, float Turn)> blades, bool laid, float stillYaw)
    {
        float radius = 0f, height = 0f;
        float low = float.MaxValue, high = float.MinValue;
        var stillLow = new Vector2(float.MaxValue);
        var stillHigh = new Vector2(float.MinValue);
        Matrix4x4 still = Matrix4x4.CreateRotationY(stillYaw);
        bool any = false;
        foreach (var (model, turn) in blades)
        {
            if (model.FilledHigh.Y <= model.FilledLow.Y)
            {
                continue;
            }
            any = true;
            height = MathF.Max(height, (model.FilledHigh.Y - model.FilledLow.Y) * model.Scale);
            Matrix4x4 placed = Matrix4x4.CreateTranslation(-model.LocalPivot) * Matrix4x4.CreateScale(model.Scale) * Lay(laid);
            Vector3 apart = new(0f, 0f, turn * PairApart);
            foreach (Vector3 corner in Corners(model.FilledLow, model.FilledHigh))
            {
                Vector3 at = Vector3.Transform(corner, placed) + apart;
                radius = MathF.Max(radius, MathF.Sqrt(at.X * at.X + at.Z * at.Z));
                low = MathF.Min(low, at.Y);
                high = MathF.Max(high, at.Y);
                Vector3 seen = Vector3.Transform(at, still);
                // The still is looked at along -Z: across is X, up is Y.
                stillLow = Vector2.Min(stillLow, new Vector2(seen.X, seen.Y));
                stillHigh = Vector2.Max(stillHigh, new Vector2(seen.X, seen.Y));
            }
        }
        if (!any)
        {
            return CounterShape.Fallback;
        }
        return new CounterShape(radius, height, high - low, (low + high) * 0.5f, stillLow, stillHigh);
    }

    /// <summary>A laid thing turns a quarter about the view axis, so its length lies across.</summary>
    static Matrix4x4 Lay(bool laid) => laid ? Matrix4x4.CreateRotationZ(-MathF.PI / 2f) : Matrix4x4.Identity;

    static IEnumerable<Vector3> Corners(Vector3 low, Vector3 high)
    {
        foreach (float x in new[] { low.X, high.X })
            foreach (float y in new[] { low.Y, high.Y })
                foreach (float z in new[] { low.Z, high.Z })
                    yield return new Vector3(x, y, z);
    }
}
