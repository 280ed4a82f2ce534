namespace Belnozo.World.Farlands;

/// <summary>
/// The far lands' sites, bound to one layout together with the field and the height map they
/// stand on (see <see cref="FarGround"/>).
/// </summary>
internal sealed class FarlandsSites
{
}
