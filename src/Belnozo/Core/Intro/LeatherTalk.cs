namespace Belnozo.Core.Intro;

/// <summary>Who the captain has been sent to about the leather.</summary>
public enum LeatherTalk
{
    None,
    Asking,
    Smith,
    Mayor,
    Armorer,
}
