namespace Belnozo.Core;

/// <summary>What the HUD's corner says of the voice chat: nothing, talking, or a microphone that failed.</summary>
public enum VoiceMark
{
    None,
    Transmitting,
    MicrophoneFailed,
}
