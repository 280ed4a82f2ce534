namespace Belnozo.Items;

/// <summary>The master who teaches a lesson; Nobody for a type that teaches none.</summary>
public enum Teacher
{
    Nobody,
    Drafter,
    Engineer,
    Blacksmith,
    Armorer,
    Carpenter,
}
