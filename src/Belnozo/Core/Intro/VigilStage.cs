namespace Belnozo.Core.Intro;

/// <summary>The vigil's stages.</summary>
public enum VigilStage
{
    Waiting,
    Fighting,
    Leaving,
}
