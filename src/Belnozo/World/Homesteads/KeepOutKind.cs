/*
 * Four keep-out shapes: rectangle, disc, stroke and polygon.
 */
namespace Belnozo.World.Homesteads;

public enum KeepOutKind
{
    Rect,
    Disc,
    Stroke,
    Polygon
}
