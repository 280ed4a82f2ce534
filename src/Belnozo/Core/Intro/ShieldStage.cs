namespace Belnozo.Core.Intro;

/// <summary>The shield lesson's stages. A lesson held back waits at Due.</summary>
public enum ShieldStage
{
    Due,
    Bag,
    Done,
    Waiting = Due,
}
