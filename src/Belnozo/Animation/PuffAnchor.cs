namespace Belnozo.Animation;

/// <summary>Where a clip's dust puff rises: a ring about the caster's feet, its chest, its target, or its feet.</summary>
public enum PuffAnchor
{
    Ring,
    Chest,
    Target,
    Feet,
}
