namespace Belnozo.Core.Intro;

/// <summary>The supper's stages. Start (her words at the door) is Due; Dinner and Wren name the two stages that play at the farm.</summary>
public enum SupperStage
{
    Due,
    Talk,
    Wood,
    Cook,
    Done,
    Start = Due,
    Dinner = Due,
    Wren = Talk,
}
