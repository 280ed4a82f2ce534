namespace Belnozo.Items;

/// <summary>A face of an armour layer, as the shell view paints it.</summary>
public enum ArmourFace
{
    Front,
    Back,
    Left,
    Right,
    Top,
}
