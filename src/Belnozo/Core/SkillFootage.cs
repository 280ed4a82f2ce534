using System.Runtime.InteropServices;
using Belnozo.Rendering;
using NAudio.MediaFoundation;

namespace Belnozo.Core;

/// <summary>
/// A recorded film as the picture on the skill card: Windows Media Foundation decodes
/// the ability's MP4. A machine without the decoder, or an ability without its film,
/// shows the sketch instead - footage never turns the game off.
/// </summary>
internal static class SkillFootage
{
    private static readonly object StartLock = new();
    private static bool _started;
    private static bool _unavailable;

    /// <summary>The ability's finished film, if one was recorded for this tier.</summary>
    public static string? PathOf(string ability, int tier)
    {
        // The name is the ability in lowercase, a dash, then the tier, as in a tier-2 file ending
        // in "-2.mp4".
        var path = Path.Combine(Paths.SkillFootage, $"{ability.ToLowerInvariant()}-{tier}.mp4");
        return File.Exists(path) ? path : null;
    }

    /// <summary>The decoder, started the first time anything plays a film.</summary>
    internal static bool Start()
    {
        // The lock makes the startup run at most once across threads; a failure is remembered, so
        // it is never tried again.
        lock (StartLock)
        {
            if (_started) return true;
            if (_unavailable) return false;
            try
            {
                MediaFoundationApi.Startup();
                _started = true;
            }
            catch (Exception ex)
            {
                _unavailable = true;
                Console.WriteLine($"Skill footage: Media Foundation would not start ({ex.GetType().Name}: {ex.Message}) - the sketches are shown.");
            }
            return _started;
        }
    }

    /// <summary>
    /// The picture at the given second of a finished film: the frame the film runs to
    /// then, looping - and the last frame it reads if the film ends before then. The
    /// caller releases it when it is done.
    /// </summary>
    public static UiPicture? FrameAt(string path, float seconds)
    {
        using var reader = FootageReader.TryOpen(path);
        if (reader is null) return null;

        var picture = new UiPicture(reader.Width, reader.Height);
        var duration = reader.Duration;
        // The time wraps within the film: 7.5 s into a 3 s film reads the frame at 1.5 s. Under
        // 0.1 s of length, the time is used unwrapped.
        var at = duration > 0.1 ? seconds % duration : seconds;
        var got = false;
        // Every frame up to the time is read into the same picture, so a film shorter than the
        // time leaves its last frame there.
        while (reader.ReadNext(picture.Rgba, out var pos))
        {
            got = true;
            if (pos >= at) break;
        }
        if (!got) return null;
        // Version 1 marks the picture as holding a frame.
        picture.Version = 1;
        return picture;
    }
}

/// <summary>
/// One file and its picture, decoded to RGBA frames on demand: Media Foundation's
/// source reader, with its video processing on.
/// </summary>
internal sealed class FootageReader : IDisposable
{
    private static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid SubType = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid VideoMajor = new("73646976-0000-0010-8000-00aa00389b71");
    private static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00aa00389b71");
    private static readonly Guid FrameSizeKey = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid DefaultStrideKey = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private static readonly Guid EnableVideoProcessing = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
    private static readonly Guid DurationKey = new("6c990d33-bb8e-477a-8598-0d5d96fcd88a");

    /// <summary>MF_SOURCE_READER_FIRST_VIDEO_STREAM: the video stream, whatever its index.</summary>
    private const int FirstVideoStream = -4;
    private const int AllStreams = -2;
    private const int MediaSource = -1;

    private IMFSourceReader? _reader;
    private bool _bottomUp;

    public int Width { get; private set; }

    public int Height { get; private set; }

    /// <summary>The film's length in seconds.</summary>
    public double Duration { get; private set; }

    private FootageReader() { }

    public static FootageReader? TryOpen(string path)
    {
        if (!SkillFootage.Start()) return null;
        var reader = new FootageReader();
        try
        {
            reader.Open(path);
            return reader;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Skill footage: {Path.GetFileName(path)} would not open ({ex.GetType().Name}: {ex.Message}).");
            reader.Dispose();
            return null;
        }
    }

    private void Open(string path)
    {
        var attributes = MediaFoundationApi.CreateAttributes(1);
        // Video processing lets the reader convert the decoded frames to RGB32, the type set
        // below.
        attributes.SetUINT32(EnableVideoProcessing, 1);
        MediaFoundationInterop.MFCreateSourceReaderFromURL(path, attributes, out _reader);

        // All streams are turned off and then the video alone turned back on, so reads return
        // nothing but frames.
        _reader.SetStreamSelection(AllStreams, false);
        _reader.SetStreamSelection(FirstVideoStream, true);

        var kind = MediaFoundationApi.CreateMediaType();
        kind.SetGUID(MajorType, VideoMajor);
        kind.SetGUID(SubType, Rgb32);
        _reader.SetCurrentMediaType(FirstVideoStream, IntPtr.Zero, kind);

        _reader.GetCurrentMediaType(FirstVideoStream, out var current);
        current.GetUINT64(FrameSizeKey, out var packed);
        // The frame size packs the width in the high 32 bits and the height in the low 32.
        Width = (int)(packed >> 32);
        Height = (int)(packed & 0xFFFFFFFF);

        // A negative default stride is how Media Foundation says its picture is
        // bottom-up; pictures here are drawn top-down, so it is flipped on copy.
        _bottomUp = true;
        try
        {
            current.GetUINT32(DefaultStrideKey, out var stride);
            _bottomUp = stride < 0;
        }
        catch (COMException) { }

        Duration = ReadDuration();
        // Duration is read before the size check, but a film with no size still fails to open.
        if (Width <= 0 || Height <= 0) throw new InvalidDataException("the film has no picture size");
    }

    private double ReadDuration()
    {
        // PROPVARIANT, VT_UI8: the stream's 100-nanosecond unit count.
        const int propVariantSize = 24;
        var pointer = Marshal.AllocCoTaskMem(propVariantSize);
        try
        {
            // The PROPVARIANT is zeroed so the value at offset 8 is zero should nothing be written
            // there.
            for (var i = 0; i < propVariantSize; i++) Marshal.WriteByte(pointer, i, 0);
            if (_reader!.GetPresentationAttribute(MediaSource, DurationKey, pointer) < 0) return 0;
            // Hundred-nanosecond units to seconds: 30,000,000 is 3 s.
            return Marshal.ReadInt64(pointer, 8) / 10_000_000.0;
        }
        catch (Exception)
        {
            return 0;
        }
        finally
        {
            Marshal.FreeCoTaskMem(pointer);
        }
    }

    /// <summary>
    /// Reads the next video sample, if the film has one left - the picture as RGBA bytes,
    /// overwriting <paramref name="rgba"/>, and its position in seconds. Empty samples
    /// are skipped; a false return is the end of the film, or an error in it.
    /// </summary>
    public bool ReadNext(byte[] rgba, out double seconds)
    {
        seconds = 0;
        if (_reader is null) return false;

        const int gapLimit = 64;
        MF_SOURCE_READER_FLAG flags = 0;
        ulong timestamp = 0;
        IMFSample? sample = null;
        // At most 64 reads may come back with no sample before this gives up and returns false.
        for (var attempt = 0; attempt < gapLimit; attempt++)
        {
            _reader.ReadSample(FirstVideoStream, 0, out _, out flags, out timestamp, out sample);
            if ((flags & (MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ERROR | MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM)) != 0)
            {
                // A sample that comes with an end or error flag is released here, as the finally
                // below is never reached.
                if (sample is not null) Marshal.ReleaseComObject(sample);
                return false;
            }
            if (sample is null) continue;

            IMFMediaBuffer? buffer = null;
            try
            {
                sample.ConvertToContiguousBuffer(out buffer);
                buffer.Lock(out var data, out _, out var length);
                try
                {
                    CopyFrame(data, length, rgba);
                }
                finally
                {
                    // The buffer is unlocked even when the copy throws, before it is released.
                    buffer.Unlock();
                }
                seconds = timestamp / 10_000_000.0;
                return true;
            }
            finally
            {
                if (buffer is not null) Marshal.ReleaseComObject(buffer);
                Marshal.ReleaseComObject(sample);
            }
        }
        return false;
    }

    private unsafe void CopyFrame(IntPtr data, int length, byte[] rgba)
    {
        var stride = Width * 4;
        // The copy requires the full frame in both the source and the target, four bytes a pixel
        // and no row padding.
        if (length < stride * Height || rgba.Length < stride * Height)
            throw new InvalidDataException("the frame is shorter than its picture");
        var source = (byte*)data;
        fixed (byte* target = rgba)
        {
            for (var y = 0; y < Height; y++)
            {
                // A bottom-up source is read from its last row, so row 0 of the picture is its
                // top.
                var from = source + (_bottomUp ? Height - 1 - y : y) * stride;
                var to = target + y * stride;
                for (var x = 0; x < Width; x++)
                {
                    // RGB32 packs B G R X - the picture here is RGBA, so the red and
                    // blue trade places.
                    to[x * 4 + 0] = from[x * 4 + 2];
                    to[x * 4 + 1] = from[x * 4 + 1];
                    to[x * 4 + 2] = from[x * 4];
                    // Alpha is always 255: the fourth byte of RGB32 is not read.
                    to[x * 4 + 3] = 255;
                }
            }
        }
    }

    /// <summary>Back to the first frame, so the film loops.</summary>
    public void Rewind()
    {
        if (_reader is null) return;

        // A PROPVARIANT, VT_I8 zero: the start of its own timeline.
        var pointer = Marshal.AllocCoTaskMem(24);
        try
        {
            for (var i = 0; i < 24; i++) Marshal.WriteByte(pointer, i, 0);
            // Type 20 is VT_I8; the position is the zero written at offset 8.
            Marshal.WriteInt16(pointer, 0, 20);
            Marshal.WriteInt64(pointer, 8, 0);
            // An empty GUID sets the position in the reader's own time format, 100-nanosecond
            // units.
            _reader.SetCurrentPosition(Guid.Empty, pointer);
        }
        finally
        {
            Marshal.FreeCoTaskMem(pointer);
        }
    }

    public void Dispose()
    {
        if (_reader is not null) Marshal.ReleaseComObject(_reader);
        _reader = null;
    }
}

/// <summary>
/// A finished film played on its own thread, looping, at its own pace. It stops by
/// itself once nothing has asked for a frame for a while.
/// </summary>
internal sealed class FootagePlayer : IDisposable
{
    private const double IdleSeconds = 1.5;

    private readonly string _path;
    private readonly Thread _thread;
    private volatile bool _stop;
    private volatile bool _failed;
    private byte[]? _newest;
    private int _width;
    private int _height;
    private int _version;
    private double _seconds;
    private double _duration;
    private readonly object _gate = new();
    private long _lastAsked = System.Diagnostics.Stopwatch.GetTimestamp();

    public FootagePlayer(string path)
    {
        _path = path;
        _thread = new Thread(Run) { IsBackground = true, Name = "Skill footage" };
        _thread.Start();
    }

    private void Run()
    {
        try
        {
            using var reader = FootageReader.TryOpen(_path);
            if (reader is null)
            {
                _failed = true;
                return;
            }
            var frame = new byte[reader.Width * reader.Height * 4];
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var barren = 0;

            while (!_stop)
            {
                // The thread ends once no TryTake has come for more than 1.5 s.
                if (System.Diagnostics.Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastAsked)).TotalSeconds > IdleSeconds)
                    return;

                if (!reader.ReadNext(frame, out var pos))
                {
                    // Two failed reads in a row, with a rewind between them, mark the film failed
                    // rather than looping forever.
                    if (++barren > 1) { _failed = true; return; }
                    reader.Rewind();
                    clock.Restart();
                    continue;
                }
                barren = 0;

                // The frame is held until its own time on the clock, which restarts at each
                // rewind, so the film plays at its own pace.
                var wait = pos - clock.Elapsed.TotalSeconds;
                if (wait > 0.002) Thread.Sleep((int)(wait * 1000));
                if (_stop) return;

                lock (_gate)
                {
                    (frame, _newest) = (_newest ?? new byte[frame.Length], frame);
                    _width = reader.Width;
                    _height = reader.Height;
                    _seconds = pos;
                    // Without a reported duration, the furthest position reached stands in for the
                    // length.
                    _duration = reader.Duration > 0 ? reader.Duration : Math.Max(_duration, pos);
                    _version++;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Skill footage: {Path.GetFileName(_path)} stopped ({ex.GetType().Name}: {ex.Message}).");
            _failed = true;
        }
    }

    /// <summary>
    /// The newest frame, copied into the caller's picture - which is made anew, the old
    /// one released, when its size is not the film's. False while neither the film nor
    /// the caller has a frame.
    /// </summary>
    public bool TryTake(ref UiPicture? picture, ref int taken)
    {
        // Asking for a frame keeps the thread alive, even when no new one is ready.
        Interlocked.Exchange(ref _lastAsked, System.Diagnostics.Stopwatch.GetTimestamp());
        lock (_gate)
        {
            // With no decoded frame yet, a picture the caller already has still counts as
            // something to show.
            if (_newest is null) return picture is not null;
            if (picture is null || picture.Width != _width || picture.Height != _height)
            {
                picture?.Release();
                picture = new UiPicture(_width, _height);
                // A new picture resets taken, so the newest frame is always copied into it.
                taken = 0;
            }
            if (taken != _version)
            {
                Buffer.BlockCopy(_newest, 0, picture.Rgba, 0, _width * _height * 4);
                picture.Version++;
                taken = _version;
            }
            return true;
        }
    }

    public bool Failed => _failed;

    /// <summary>Whether the decoding thread has stopped.</summary>
    public bool Ended => !_thread.IsAlive;

    /// <summary>How far through the film the decoder is, 0 to 1.</summary>
    public float Progress
    {
        get
        {
            lock (_gate)
                return _duration > 0.05 ? (float)Math.Clamp(_seconds / _duration, 0, 1) : 0f;
        }
    }

    public void Dispose()
    {
        _stop = true;
        // The join waits at most half a second; a thread still in a sleep or a read can outlive
        // Dispose.
        _thread.Join(500);
    }
}
