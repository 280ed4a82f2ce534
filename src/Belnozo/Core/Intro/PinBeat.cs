namespace Belnozo.Core.Intro;

/// <summary>Which emote the key is acting in the raid's pin.</summary>
public enum PinBeat
{
    None,
    Done,
}
