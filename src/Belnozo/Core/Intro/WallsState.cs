namespace Belnozo.Core.Intro;

/// <summary>The party's walls: down, up with the gate open, or up with it shut.</summary>
public enum WallsState
{
    Down,
    Open,
    Shut,
}
