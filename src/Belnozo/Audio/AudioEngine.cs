using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Belnozo.Audio;

/// <summary>Owns the device and a master mix. Voices are added/removed as whole clips,
/// which suits Belnozo' mostly one-shot sound design without the complexity of a
/// streaming channel graph.</summary>
public sealed class AudioEngine : IDisposable
{
    /// <summary>How many device buffers are in flight.</summary>
    public const int DeviceBuffers = 4;

    /// <summary>Callback period in milliseconds.</summary>
    public const int DeviceBufferMilliseconds = 20;

    private readonly IWavePlayer _output;
    private readonly MixingSampleProvider _mixer;
    private readonly MuffleSampleProvider _master;
    private readonly MixTap? _tap;

    public static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

    /// <summary>BW_MUTE=1: the whole session plays into silence, with the output chain
    /// otherwise unchanged.</summary>
    public static bool Muted { get; } = Environment.GetEnvironmentVariable("BW_MUTE") == "1";

    /// <summary>The capture mirror of the final mix, after the soft limiter. Null when the
    /// device didn't open.</summary>
    public MixTap? Tap => Available ? _tap : null;

    /// <summary>Over the mix, between it and the limiter: 0 unmuffled .. 1 as muffled as it
    /// gets - see <see cref="MuffleSampleProvider"/>. 0 when the device didn't open.</summary>
    public float Muffle
    {
        // _master stays null when construction failed before it was assigned, so reading falls
        // back to 0.
        get => _master?.Amount ?? 0f;
        // Non-finite values become 0 and the rest are clamped to 0..1; the setter does nothing
        // when the chain was never built.
        set { if (_master != null) _master.Amount = Math.Clamp(float.IsFinite(value) ? value : 0f, 0f, 1f); }
    }

    /// <summary>Wires a source into the chain - straight, or behind a silencing volume
    /// (BW_MUTE). Pure, so the wiring - not <see cref="AudioEngine"/> - is what gets tested.</summary>
    public static ISampleProvider Feed(ISampleProvider mix, bool muted)
    {
        if (!muted) return mix;
        // Muting keeps the whole chain, tap included, running and only zeroes the volume at the
        // very end, so the device sees the same feed either way.
        ISampleProvider only = new VolumeSampleProvider(mix) { Volume = 0f };
        return only;
    }

    public bool Available { get; }

    public AudioEngine()
    {
        try
        {
            // ReadFully makes the mixer return full buffers of silence when it has no inputs,
            // which keeps the device playing rather than ending.
            _mixer = new MixingSampleProvider(Format) { ReadFully = true };
            _master = new MuffleSampleProvider(_mixer);
            _output = new WaveOutEvent { DesiredLatency = 80, NumberOfBuffers = DeviceBuffers };
            // Soft-limit the summed mix so stacked voices can never hard-clip in float,
            // and give the capture mirror its read source.
            _tap = new MixTap(new SoftLimiter(_master));
            // The device reads through the tap, so the capture mirror sees the limited mix before
            // the mute volume is applied.
            _output.Init(Feed(_tap, Muted));
            _output.Play();
            Available = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Audio disabled: " + ex.Message);
            Available = false;
        }
    }

    public void AddInput(ISampleProvider provider)
    {
        if (!Available) return;
        _mixer.AddMixerInput(provider);
    }

    /// <summary>Detach a finished voice so the mixer drops it.</summary>
    public void RemoveInput(ISampleProvider provider)
    {
        if (!Available) return;
        _mixer.RemoveMixerInput(provider);
    }

    public void Dispose()
    {
        // Null-conditional because _output can remain unassigned if construction threw before it
        // was created.
        _output?.Stop();
        _output?.Dispose();
    }
}
