using NAudio.Wave;

namespace Belnozo.Online.Voice;

/// <summary>
/// Captures the microphone with WaveIn and hands 20 ms frames to the pipeline.
/// It stops at the microphone: encoding, gating, and sending are separate
/// pieces.
/// </summary>
public sealed class WaveInCapture : IVoiceCapture
{
    /// <summary>Frames on the capture device's thread, so the receiver must copy or use them at once.</summary>
    public event Action<short[]>? Frame;

    readonly FrameChunker _chunker = new();
    WaveInEvent? _device;

    public bool Running { get; private set; }
    public string? Failure { get; private set; }

    public static IReadOnlyList<string> Devices()
    {
        var names = new List<string>();
        try
        {
            // Device numbers are list positions, read in order.
            for (var i = 0; i < WaveInEvent.DeviceCount; i++)
                names.Add(WaveInEvent.GetCapabilities(i).ProductName);
        }
        catch (Exception) { /* no audio stack; say no devices */ }
        return names;
    }

    /// <summary>
    /// An empty name asks for the system default, since WaveIn numbers devices
    /// in a list that reappears and disappears with the hardware.
    /// </summary>
    public bool Start(string device)
    {
        Stop();

        try
        {
            // Match by the prefix the operating system gives the name, since
            // it truncates; trailing information differs between platforms.
            var number = -1;
            // With an empty name, the number stays -1, which WaveIn treats as the default device.
            // It also stays -1 if nothing matches.
            if (device.Length > 0)
                for (var i = 0; i < WaveInEvent.DeviceCount; i++)
                {
                    var name = WaveInEvent.GetCapabilities(i).ProductName;
                    // A match either way round covers both a truncated system name and a truncated
                    // saved name.
                    if (name.StartsWith(device, StringComparison.OrdinalIgnoreCase) ||
                        device.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                    { number = i; break; }
                }

            // This check runs after matching, so an empty device list fails plainly instead of
            // opening -1.
            if (WaveInEvent.DeviceCount == 0)
            {
                Failure = "NO MICROPHONE FOUND";
                return false;
            }

            _chunker.Clear();
            // 20 ms at 48 kHz mono is 960 samples, or 1920 bytes per buffer, matching the
            // chunker's frame.
            _device = new WaveInEvent
            {
                DeviceNumber = number,
                WaveFormat = new WaveFormat(48000, 16, 1),
                BufferMilliseconds = 20,
                NumberOfBuffers = 4,
            };
            _device.DataAvailable += OnData;
            // A clean stop leaves Failure alone. Only a stop with an exception reports one.
            _device.RecordingStopped += (_, e) => { if (e.Exception != null) Failure = "THE MICROPHONE STOPPED"; Running = false; };
            _device.StartRecording();
            Running = true;
            Failure = null;
            return true;
        }
        catch (Exception)
        {
            Failure = "THE MICROPHONE WOULD NOT OPEN";
            Running = false;
            DisposeDevice();
            return false;
        }
    }

    void OnData(object? sender, WaveInEventArgs e)
    {
        try
        {
            // Only the bytes actually recorded are passed in, not the whole buffer.
            _chunker.Add(e.Buffer.AsSpan(0, e.BytesRecorded), frame => Frame?.Invoke(frame));
        }
        catch (Exception) { /* a bad buffer is not worth ending the session */ }
    }

    public void Stop()
    {
        Running = false;
        DisposeDevice();
    }

    void DisposeDevice()
    {
        var device = _device;
        _device = null;
        if (device == null) return;
        // The handler is detached before stopping, so no late buffer reaches the chunker.
        try { device.DataAvailable -= OnData; device.StopRecording(); } catch (Exception) { }
        try { device.Dispose(); } catch (Exception) { }
    }

    public void Dispose() => Stop();
}
