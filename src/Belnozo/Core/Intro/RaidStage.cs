namespace Belnozo.Core.Intro;

/// <summary>The raid's stages; they rise in story order, since the code compares them by value.</summary>
public enum RaidStage
{
    Fight,
    Rout,
    Shock,
    Hall,
    Map,
    More,
    Won,
    Done,
}
