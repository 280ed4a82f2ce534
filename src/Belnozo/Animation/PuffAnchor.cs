namespace Belnozo.Animation;

/// <summary>Where a clip's dust puff rises: a ring about the caster's feet, its chest, or its target.</summary>
public enum PuffAnchor
{
    Ring,
    Chest,
    Target,
}
