/*
 * Three kinds of homestead claim: first homestead, add-on and new homestead.
 */
namespace Belnozo.World.Homesteads;


public enum ClaimKind
{
    FirstHomestead,
    AddOn,
    NewHomestead
}
