namespace Belnozo.Online.Voice;

/// <summary>
/// Decides, one 20 ms frame at a time, whether the microphone is speaking. Push-to-talk is open
/// while the key is down and for <see cref="TailFrames"/> after it comes up; open mic is open
/// while the level is at or over <see cref="ThresholdDb"/> and for <see cref="HangoverFrames"/>
/// quiet frames after.
/// </summary>
public sealed class VoiceGate
{
    /// <summary>120 ms after the key comes up, so the last word is not clipped.</summary>
    public const int TailFrames = 6;

    /// <summary>300 ms of quiet before open mic closes, so pauses between words do not.</summary>
    public const int HangoverFrames = 15;

    /// <summary>The level reported for a frame of digital silence.</summary>
    public const float FloorDb = -96f;

    public VoiceMode Mode { get; set; } = VoiceMode.PushToTalk;

    /// <summary>The open-mic threshold in dBFS.</summary>
    public float ThresholdDb { get; set; } = ThresholdFromSensitivity(0.5f);

    /// <summary>The talk key; it means nothing in open mic.</summary>
    public bool KeyDown { get; set; }

    /// <summary>Whether the last frame was let through.</summary>
    public bool Open { get; private set; }

    /// <summary>The last frame's level in dBFS.</summary>
    public float LevelDb { get; private set; } = FloorDb;

    int _left;   // frames the gate stays open without the key or the level

    /// <summary>The slider's 0 to 1 as a threshold: 0 is -20 dBFS, 1 is -60 dBFS.</summary>
    public static float ThresholdFromSensitivity(float sensitivity) => -20f - 40f * Math.Clamp(sensitivity, 0f, 1f);

    /// <summary>The RMS level of a frame in dBFS.</summary>
    public static float Level(ReadOnlySpan<short> frame)
    {
        double sum = 0;
        foreach (short s in frame) sum += (double)s * s;
        double rms = frame.Length == 0 ? 0 : Math.Sqrt(sum / frame.Length) / 32768.0;
        return rms <= 0 ? FloorDb : Math.Max(FloorDb, (float)(20 * Math.Log10(rms)));
    }

    /// <summary>Takes one frame and says how the gate moved on it.</summary>
    public GateEdge Process(ReadOnlySpan<short> frame)
    {
        LevelDb = Level(frame);
        bool open;
        if (Mode == VoiceMode.OpenMic ? LevelDb >= ThresholdDb : KeyDown)
        {
            _left = Mode == VoiceMode.OpenMic ? HangoverFrames : TailFrames;
            open = true;
        }
        else if (_left > 0)
        {
            _left--;
            open = true;
        }
        else open = false;

        var edge = (Open, open) switch
        {
            (false, true) => GateEdge.Start,
            (true, true) => GateEdge.Talking,
            (true, false) => GateEdge.Stop,
            _ => GateEdge.Silent,
        };
        Open = open;
        return edge;
    }

    /// <summary>Closes at once, with no tail.</summary>
    public void Reset()
    {
        _left = 0;
        Open = false;
    }
}
