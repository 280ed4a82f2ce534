/*
 * Voice chat types: the gate's edge states, capture and roster hooks, jitter-buffer results, fixed
 * audio format values and the talk mode.
 */
using System.Numerics;

namespace Belnozo.Online.Voice;

public enum GateEdge
{
    Silent = 0,
    Start = 1,
    Talking = 2,
    Stop = 3,
}

public interface IVoiceCapture : IDisposable
{
    event Action<short[]> Frame;
    bool Running { get; }
    string Failure { get; }
    bool Start(string device);
    void Stop();
}

public interface IVoiceRoster
{
    bool TryGet(int netId, out string name, out Vector3 position);
}

public enum JitterKind
{
    Nothing = 0,
    Frame = 1,
    Lost = 2,
    End = 3,
}

public static class VoiceFormat
{
    /// <summary>
    /// The values agree: 48000 samples a second in 20 ms frames gives 960 samples a frame and 50
    /// frames a second, and 40 metres at 2 voxels a metre gives SilentVoxels 80.
    /// </summary>
    public const int SampleRate = 48000;
    public const int FrameMs = 20;
    public const int FrameSamples = 960;
    public const int FramesPerSecond = 50;
    public const int Bitrate = 24000;
    public const int MaxFrameBytes = 160;
    public const int MaxFramesPerSecond = 60;
    public const int BurstFrames = 15;
    public const float VoxelsPerMetre = 2f;
    public const float FullVolumeMetres = 8f;
    public const float SilentMetres = 40f;
    public const float SilentVoxels = 80f;
    public const float SpeakingHoldSeconds = 0.3f;
}

public enum VoiceMode
{
    PushToTalk = 0,
    OpenMic = 1,
}
