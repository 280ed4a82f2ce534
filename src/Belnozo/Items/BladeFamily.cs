namespace Belnozo.Items;

/// <summary>The families a dual pair is made within: sword-like blades and axe-like heads.</summary>
public enum BladeFamily
{
    None,
    Sword,
    Axe,
}
