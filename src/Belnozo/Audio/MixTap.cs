using System.Diagnostics;
using NAudio.Wave;

namespace Belnozo.Audio;

/// <summary>
/// A tap on the device's mix: passes it through, keeps its last few seconds
/// once asked to, and works out when each of its frames was heard.
/// </summary>
public sealed class MixTap : ISampleProvider
{
    private ISampleProvider _source;
    public const int KeptSeconds = 4;

    private const double DeviceGoneSeconds = 0.2;

    private readonly object _gate;
    private float[] _kept;
    private long _keptFrom;
    private long _mixed;                // frames mixed so far
    private readonly double[] _asked;
    private int _askedCount;
    private int _askedNext;
    private double _lastAsked;
    private double _origin;
    /// <summary>
    /// The clock reads are timed with, in seconds.
    /// </summary>
    internal Func<double> WallClock;

    /// <summary>Tap <paramref name="source"/>.</summary>
    public MixTap(ISampleProvider source)
    {
        _source = source;
        _gate = new object();
        _asked = new double[32];
        _lastAsked = double.NaN;
        _origin = double.NaN;
        WallClock = () => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
    }

    /// <summary>The mix's format.</summary>
    public NAudio.Wave.WaveFormat WaveFormat => _source.WaveFormat;

    private static double Rate => AudioEngine.Format.SampleRate;

    private int Channels => _source.WaveFormat.Channels;

    private int KeptFrames => KeptSeconds * (int)Rate;

    /// <summary>
    /// Read the mix for the device, keeping what it reads and when it asked.
    /// </summary>
    public int Read(float[] buffer, int offset, int count)
    {
        var armedAt = WallClock();

        var wanted = _source.Read(buffer, offset, count);

        var channels = Channels;

        var frames = wanted / channels;

        lock (_gate)
        {
            NoteBlockAsked(armedAt);

            var kept = _kept;

            if (kept is not null)
            {
                // The ring is indexed by absolute frame number, so a read that runs past its end
                // wraps round to the start.
                var at = (int)(_mixed * channels % kept.Length);

                var samples = frames * channels;

                var first = Math.Min(samples, kept.Length - at);

                var mixed = buffer.AsSpan(offset, samples);

                mixed[..first].CopyTo(kept.AsSpan(at));

                if (first < samples)
                    mixed[first..].CopyTo(kept);
            }

            _mixed += frames;

            // Wakes the writer waiting in WaitFor now that more mix exists.
            Monitor.PulseAll(_gate);
        }

        return wanted;
    }

    /// <summary>Start keeping the mix's frames (see <see cref="Copy"/>).</summary>
    public void Keep()
    {
        lock (_gate)
        {
            if (_kept is not null) return;
            _kept = new float[KeptFrames * Channels];
            _keptFrom = _mixed;
        }
    }

    /// <summary>The mix frame heard at wall time <paramref name="wallSeconds"/> - or NaN if nothing has been heard yet.</summary>
    public double FrameHeardAt(double wallSeconds)
    {
        lock (_gate) return double.IsNaN(_origin) ? double.NaN : (wallSeconds - _origin) * Rate;
    }

    /// <summary>Copy <paramref name="frames"/> kept frames of the mix from <paramref name="from"/> into <paramref name="into"/>.</summary>
    public Kept Copy(long from, float[] into, int frames)
    {
        lock (_gate)
        {
            var kept = _kept;

            // Frames older than the ring holds, or from before Keep was called, are already
            // overwritten or were never kept.
            if (kept is null || from < Math.Max(_keptFrom, _mixed - KeptFrames))
                return Kept.Gone;

            if (from + frames > _mixed)
                return Kept.NotYet;

            var channels = Channels;

            var at = (int)(from * channels % kept.Length);

            var need = frames * channels;

            var first = Math.Min(need, kept.Length - at);

            Array.Copy(kept, at, into, 0, first);

            if (first < need)
                Array.Copy(kept, 0, into, first, need - first);

            return Kept.Copied;
        }
    }

    /// <summary>
    /// Wait up to <paramref name="limitSeconds"/> until the mix has reached
    /// <paramref name="frame"/>; gives up at once when the device has stopped asking.
    /// </summary>
    public bool WaitFor(long frame, double limitSeconds)
    {
        var limit = WallClock() + limitSeconds;

        lock (_gate)
        {
            while (_mixed < frame)
            {
                var now = WallClock();

                // Waiting gives up once the device has not read for 0.2 s, because the mix only
                // moves forward when the device reads.
                if (double.IsNaN(_lastAsked) || now - _lastAsked > DeviceGoneSeconds || now >= limit)
                    return false;

                Monitor.Wait(_gate, TimeSpan.FromMilliseconds(Math.Clamp((limit - now) * 1000, 1, 50)));
            }

            return true;
        }
    }

    /// <summary>Note when the device asked for more, and from that when the mix's first frame was heard.</summary>
    private void NoteBlockAsked(double now)
    {
        // A read coming more than 50 ms after the last one counts as a device restart, so older
        // timings are forgotten.
        if (!double.IsNaN(_lastAsked) && now - _lastAsked > 0.05)
        {
            _askedCount = 0;
            _askedNext = 0;
        }

        _lastAsked = now;
        // Each read's time, minus the length of mix already read, estimates when frame 0 was asked
        // for; the earliest of the last 32 is the least delayed by scheduling.
        _asked[_askedNext] = now - _mixed / Rate;
        _askedNext = (_askedNext + 1) % _asked.Length;
        _askedCount = Math.Min(_askedCount + 1, _asked.Length);

        var origin = double.MaxValue;

        for (var i = 0; i < _askedCount; i++)
            origin = Math.Min(origin, _asked[i]);

        // The read-ahead is added because a frame is heard that long after it is asked for.
        _origin = origin + SoundStage.ReadAheadSeconds;
    }

    /// <summary>What <see cref="Copy"/> found.</summary>
    public enum Kept { Copied, NotYet, Gone }
}
