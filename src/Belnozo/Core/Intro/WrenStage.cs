namespace Belnozo.Core.Intro;

/// <summary>The stages of Wren coming for the captain and leading them home.</summary>
public enum WrenStage
{
    Due,
    Coming,
    Talk,
    Nod,
    Lead,
    Home,
    Done,
}
