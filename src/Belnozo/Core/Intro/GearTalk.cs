namespace Belnozo.Core.Intro;

/// <summary>How far the talk about the full set of gear has got.</summary>
public enum GearTalk
{
    None,
    Asked,
    Returned,
}
