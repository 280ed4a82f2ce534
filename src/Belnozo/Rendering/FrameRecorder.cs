using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Belnozo.Audio;
using Belnozo.Core;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// <summary>
/// Writes the game to a film as the game runs it.
///
/// Every frame is copied out of OpenGL, an asynchronous pixel pack back into
/// main memory, while the game goes on with its own work on the next one; the
/// frames are then handed over a pipe to an encoder running in another
/// process, which writes the file. The game is not held back while a frame is
/// put to disk.
/// </summary>
public sealed class FrameRecorder
{
    /// <summary>The encoders, best first.</summary>
    private static readonly Encoder[] Encoders =
    [
        new("h264_nvenc",
            "-c:v", "h264_nvenc", "-preset", "p4", "-tune", "hq",
            "-rc", "vbr", "-cq", "18", "-b:v", "0", "-profile:v", "high"),
        new("h264_amf",
            "-c:v", "h264_amf", "-quality", "quality",
            "-rc", "cqp", "-qp_i", "18", "-qp_p", "20", "-qp_b", "22",
            "-profile:v", "high"),
        new("h264_qsv",
            "-c:v", "h264_qsv", "-preset", "medium", "-global_quality", "20",
            "-profile:v", "high"),
        new("libx264",
            "-c:v", "libx264", "-preset", "veryfast", "-crf", "18",
            "-pix_fmt", "yuv420p"),
    ];

    /// <summary>
    /// Which of <see cref="Encoders"/> each ffmpeg has been asked to make, so
    /// that asking again asks nothing: once each.
    /// </summary>
    private static readonly Dictionary<string, Encoder?> Chosen = [];

    /// <summary>
    /// How many bytes of frames may wait for the pipe. A film of 1080p is
    /// 3.1MB of nv12 a frame; the queue holds no fewer than eight frames and
    /// no more than a second of them.
    /// </summary>
    private const long QueueBytes = 400L << 20;

    /// <summary>
    /// How many frames may be in flight between the graphics card and main
    /// memory: a <c>GL_PIXEL_PACK_BUFFER</c> and a fence for each.
    /// </summary>
    private const int Ring = 3;

    /// <summary>The OpenGL context the game draws into, set to what it drew last when a frame is taken.</summary>
    private readonly GL _gl;
    /// <summary>The size of the game's framebuffer, which a frame is copied from into <see cref="_frameTex"/>, the texture read by the two shaders.</summary>
    private readonly int _frameWidth;
    private readonly int _frameHeight;
    private readonly int _frameBytes;
    private ShaderProgram? _luma;
    private ShaderProgram? _chroma;
    private uint _vao;
    private uint _frameFbo;
    private uint _frameTex;
    private uint _lumaFbo;
    private uint _lumaTex;
    private uint _chromaFbo;
    private uint _chromaTex;
    private readonly uint[] _pbos = new uint[Ring];
    private readonly nint[] _fences = new nint[Ring];
    private long _issued;
    private long _collected;
    private bool _checkedGl;

    /// <summary>How many frames have been taken.</summary>
    public long Frames => _issued;

    /// <summary>Where the film went; the sound is of the same length.</summary>
    public string Path { get; }

    /// <summary>The picture the film is of; the game's, rounded down to even, which an encoder's nv12 needs.</summary>
    public int Width { get; }
    public int Height { get; }
    /// <summary>The picture's frame rate, chosen when the film began.</summary>
    public int Fps { get; }
    public string EncoderName { get; }

    /// <summary>Whether the film has the sound of the game running as well as its picture.</summary>
    public bool HasSound => _sound != null;

    /// <summary>What the sound is made of, for the report; the picture is unaffected.</summary>
    public string SoundReport => _sound?.Report ?? "no sound (the game has no sound device)";

    /// <summary>
    /// How many frames have been handed to the encoder; below <see cref="Frames"/>
    /// while frames are still on the graphics card or waiting in the queue.
    /// </summary>
    public long FramesWritten { get; private set; }

    /// <summary>Why the last frames of a film are not all there, if they are not; the frames that are there still make one.</summary>
    public string? Error => _error;

    /// <summary>Whether the encoder has let go of the file, with every frame there that there is to write.</summary>
    public bool Done => _done;

    private readonly Process _encoder;
    /// <summary>Where <see cref="_encoder"/> reads a frame; standard input's own stream, which, unlike the writer object, has no buffer behind it, so a frame reaches the pipe as written.</summary>
    private readonly Stream _pipe;
    /// <summary>The sound that goes into the film, null for a game with no sound device to hear.</summary>
    private readonly FilmSound? _sound;
    /// <summary>Nv12 frames waiting for the pipe, put there by <see cref="Collect"/> and written by <see cref="WriteFrames"/>.</summary>
    private readonly BlockingCollection<byte[]> _queue;
    /// <summary>Re-used buffers, so a film does not allocate a frame a frame and so spend the game's time collecting them.</summary>
    private readonly ConcurrentBag<byte[]> _spare = [];
    private readonly Thread _writer;
    /// <summary>The last thing the encoder said on standard error, to say why if it fails.</summary>
    private volatile string? _lastEncoderLine;
    private volatile string? _error;
    private volatile bool _done;
    private bool _finishing;

    private FrameRecorder(
        GL gl, int frameWidth, int frameHeight, int fps, string path, Process encoder,
        string encoderName, FilmSound? sound)
    {
        _gl = gl;
        _sound = sound;
        _frameWidth = frameWidth;
        _frameHeight = frameHeight;
        // Rounding down to even drops at most one column or row, so a 1921x1081 framebuffer films
        // as 1920x1080, and the chroma plane is exactly half each way.
        Width = frameWidth & ~1;
        Height = frameHeight & ~1;
        // An nv12 frame is a full-size byte of luma per pixel plus interleaved chroma at a quarter
        // the size, so 1920x1080 takes 1920*1080*3/2 = 3,110,400 bytes. Every buffer in the ring,
        // the queue and the spare bag is exactly this long.
        _frameBytes = Width * Height * 3 / 2;
        Fps = fps;
        Path = path;
        EncoderName = encoderName;
        // The queue's capacity counts frames. 400MB / 3,110,400 is 134 frames at 1080p, clamped to
        // between 8 and fps, so at 60 fps it holds 60. Once it is full, adding to it blocks the
        // game's thread until the writer catches up.
        _queue = new((int)Math.Clamp(QueueBytes / _frameBytes, 8, fps));
        _encoder = encoder;
        _pipe = encoder.StandardInput.BaseStream;
        _encoder.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            _lastEncoderLine = e.Data.Trim();
            Console.WriteLine("ffmpeg: " + e.Data);
        };
        _encoder.BeginErrorReadLine();
        _writer = new(WriteFrames) { IsBackground = true, Name = "Film writer" };
        _writer.Start();
    }

    /// <summary>
    /// Starts an encoder and makes the objects needing to turn the game into
    /// frames for it, which have to be made from the OpenGL context the game
    /// draws into.
    ///
    /// <c>frameWidth</c> and <c>frameHeight</c> are the size of the game's
    /// framebuffer; the video's own size is that rounded down to even, which
    /// nv12 needs.
    /// <c>fps</c> is the film's frame rate.
    /// <c>path</c> is where the written file goes; it is overwritten, and if
    /// the run fails part way the file is as much of the film as was captured.
    /// <c>sound</c> is the sound to go into the file.
    /// </summary>
    /// <exception cref="InvalidOperationException">the window is too small to film, or the graphics card would not make a target</exception>
    /// <exception cref="System.ComponentModel.Win32Exception">ffmpeg could not be run</exception>
    public static FrameRecorder Start(
        GL gl,
        int frameWidth,
        int frameHeight,
        int fps,
        string path,
        string ffmpeg,
        Encoder encoder,
        FilmSound? sound = null)
    {
        int width = frameWidth & ~1;
        int height = frameHeight & ~1;
        // Sound that was handed in is let go on every failure path, since no recorder exists yet
        // to finish it.
        if (width < 16 || height < 16)
        {
            sound?.Abandon();
            throw new InvalidOperationException("the window is too small to film");
        }
        ProcessStartInfo startInfo = new(ffmpeg)
        {
            RedirectStandardInput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        string fpsArgument = fps.ToString(CultureInfo.InvariantCulture);
        string[] soundIn = sound?.InputArgs ?? [];
        // With sound, the picture is mapped from input 0 and the sound from input 1. Without it,
        // -an keeps any audio out of the file.
        string[] soundOut =
            sound != null
                ? ["-map", "0:v:0", "-map", "1:a:0", .. FilmSound.OutputArgs]
                : ["-an"];
        string[] arguments =
        [
            "-y",
            "-hide_banner",
            "-loglevel", "error",
            // The frames, on standard input.
            "-f", "rawvideo", "-pix_fmt", "nv12", "-s", $"{width}x{height}",
            "-framerate", fpsArgument, "-i", "-",
            // The sound, if there is any.
            ..soundIn,
            ..encoder.Args,
            // A key frame every second.
            "-g", fpsArgument,
            ..soundOut,
            // The film is tagged with the colours it was converted to.
            "-vf", "setparams=color_primaries=bt709:color_trc=bt709:colorspace=bt709:range=tv",
            path,
        ];
        // Using ArgumentList passes each argument whole, so a path containing spaces needs no
        // quoting.
        foreach (string argument in arguments) startInfo.ArgumentList.Add(argument);
        Process process;
        try { process = Process.Start(startInfo) ?? throw new InvalidOperationException("ffmpeg did not start"); }
        catch
        {
            sound?.Abandon();
            throw;
        }
        FrameRecorder recorder = new(gl, frameWidth, frameHeight, fps, path, process, encoder.Name, sound);
        try { recorder.BuildTargets(); }
        catch { recorder.Finish(); throw; }
        return recorder;
    }

    /// <summary>
    /// Takes a frame of what the game last drew, to be shown at wallSeconds
    /// into the film.
    ///
    /// The conversion into nv12 and the copy back happen while the game goes
    /// on drawing the frame that follows this one, so filming the game does
    /// not set its pace to how long a convert and a transfer take.
    /// </summary>
    public unsafe void Capture(double wallSeconds)
    {
        // Once finishing has begun or an error is set, no further frames are issued, so Frames
        // stops growing.
        if (_finishing || _error != null) return;
        long took = Stopwatch.GetTimestamp();
        GlState state = SaveState();
        try
        {
            // The game's default framebuffer is copied into a texture first, because the shaders
            // can only sample a texture. Nearest filtering at the same size makes the copy exact.
            _gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, 0);
            _gl.BindFramebuffer(FramebufferTarget.DrawFramebuffer, _frameFbo);
            _gl.BlitFramebuffer(0, 0, _frameWidth, _frameHeight, 0, 0, _frameWidth, _frameHeight,
                (uint)ClearBufferMask.ColorBufferBit, BlitFramebufferFilter.Nearest);
            // Any depth, cull, blend, scissor or wireframe state the game left on could clip or
            // alter the conversion draws. It is switched off here and put back by RestoreState.
            _gl.Disable(EnableCap.DepthTest);
            _gl.Disable(EnableCap.CullFace);
            _gl.Disable(EnableCap.Blend);
            _gl.Disable(EnableCap.ScissorTest);
            _gl.PolygonMode(TriangleFace.FrontAndBack, PolygonMode.Fill);
            _gl.BindVertexArray(_vao);
            _gl.ActiveTexture(TextureUnit.Texture0);
            _gl.BindTexture(TextureTarget.Texture2D, _frameTex);
            _gl.BindFramebuffer(FramebufferTarget.DrawFramebuffer, _lumaFbo);
            _gl.Viewport(0, 0, (uint)Width, (uint)Height);
            _luma!.Use();
            _luma.SetInt("uFrame", 0);
            // Both shaders are given the framebuffer's full height, which can be one more than
            // Height when that was odd.
            _luma.SetInt("uFrameHeight", _frameHeight);
            _gl.DrawArrays(PrimitiveType.Triangles, 0, 3);
            _gl.BindFramebuffer(FramebufferTarget.DrawFramebuffer, _chromaFbo);
            _gl.Viewport(0, 0, (uint)(Width / 2), (uint)(Height / 2));
            _chroma!.Use();
            _chroma.SetInt("uFrame", 0);
            _chroma.SetInt("uFrameHeight", _frameHeight);
            _gl.DrawArrays(PrimitiveType.Triangles, 0, 3);

            // Every transfer buffer is in use: the oldest frame is waited
            // for before its buffer is used again.
            if (_issued - _collected >= Ring) Collect(wait: true);
            // Issuing and collecting both take their count modulo Ring. Frames therefore come back
            // in the order they were taken, as long as no more than Ring are outstanding.
            int slot = (int)(_issued % Ring);
            _gl.BindBuffer(BufferTargetARB.PixelPackBuffer, _pbos[slot]);
            // Pack alignment 1 keeps rows from being padded to four bytes. A width that is even
            // but not a multiple of four would otherwise leave gaps that the encoder would read as
            // picture.
            _gl.PixelStore(PixelStoreParameter.PackAlignment, 1);
            _gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, _lumaFbo);
            // With a pack buffer bound, the pointer argument is an offset into that buffer. The
            // luma plane goes at offset 0.
            _gl.ReadPixels(0, 0, (uint)Width, (uint)Height, PixelFormat.Red, PixelType.UnsignedByte, (void*)0);
            _gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, _chromaFbo);
            // The chroma plane starts right after the Width*Height bytes of luma, which is the
            // layout nv12 expects on the pipe. Its rows are Width/2 pixels of two bytes each, so
            // they are exactly Width bytes long.
            _gl.ReadPixels(0, 0, (uint)(Width / 2), (uint)(Height / 2), PixelFormat.RG, PixelType.UnsignedByte,
                (void*)(Width * Height));
            // The fence marks when both reads have landed in the buffer, and Collect waits on it
            // before mapping.
            _fences[slot] = _gl.FenceSync(SyncCondition.SyncGpuCommandsComplete, SyncBehaviorFlags.None);

            _issued++;
            // The sound is told the frame's time only once the frame has been issued.
            _sound?.Frame(wallSeconds);

            // What the graphics card has already handed back is taken now,
            // without waiting, leaving no more than the frame just issued in
            // flight where it can.
            do { } while (_issued - _collected > 1 && Collect(wait: false));
            if (!_checkedGl)
            {
                _checkedGl = true;
                GLEnum glError = _gl.GetError();
                if (glError != GLEnum.NoError)
                    // The picture is still written; this only reports it, once.
                    Console.WriteLine($"Film: GL error after the first frame was taken: {glError}");
            }
        }
        catch (Exception exception)
        {
            // Only the first error is kept. Later frames return early at the top of this method.
            if (_error == null)
                _error = "a frame could not be taken: " + exception.Message;
        }
        finally
        {
            RestoreState(state);
            double spentMs = Stopwatch.GetElapsedTime(took).TotalMilliseconds;
            _captureMs += spentMs;
            _captureWorstMs = Math.Max(_captureWorstMs, spentMs);
        }
    }

    /// <summary>What taking a frame costs, for the report.</summary>
    public string Cost =>
        _issued > 0
            ? $"taking a frame cost the game {_captureMs / _issued:0.00} ms on average, " +
              $"{_captureWorstMs:0.0} ms at worst"
            : "no frames taken";

    /// <summary>How long <see cref="Capture"/> held the game, in all and at worst, over the whole film.</summary>
    private double _captureMs;
    private double _captureWorstMs;

    /// <summary>
    /// Takes the oldest frame in flight off the graphics card into the queue,
    /// waiting for it if <c>wait</c> is set; false if there was none, it was
    /// not ready, or it could not be taken.
    /// </summary>
    private unsafe bool Collect(bool wait)
    {
        if (_collected >= _issued) return false;
        int slot = (int)(_collected % Ring);
        GLEnum result = _gl.ClientWaitSync(
            _fences[slot],
            wait ? SyncObjectMask.Bit : 0,
            wait ? 2_000_000_000UL : 0UL);
        // A poll that finds the frame not ready leaves the fence and the count untouched, so the
        // same frame is tried again next time.
        if (result == GLEnum.TimeoutExpired && !wait) return false;
        if (result is GLEnum.TimeoutExpired or GLEnum.WaitFailed)
            // 2 seconds to make and download a frame: the device has an
            // error, and what reading the transfer buffer back would give
            // is either nothing or half a frame.
            _error ??= "the graphics card did not hand a frame back";
        // The fence is freed and the count moves on even after an error. This frees the slot, so
        // Capture's wait for a free buffer cannot spin on a frame that will never be copied.
        _gl.DeleteSync(_fences[slot]);
        _fences[slot] = 0;
        _collected++;
        // After an error, frames are only let go, not copied.
        if (_error != null) return false;

        // Every buffer, spare or new, is _frameBytes long, so a spare one can take any frame.
        byte[] frame = _spare.TryTake(out byte[]? spare) ? spare : GC.AllocateUninitializedArray<byte>(_frameBytes);
        _gl.BindBuffer(BufferTargetARB.PixelPackBuffer, _pbos[slot]);
        void* mapped = _gl.MapBufferRange(BufferTargetARB.PixelPackBuffer, 0, (nuint)_frameBytes, MapBufferAccessMask.ReadBit);
        if ((nuint)mapped == 0)
        {
            _error ??= "a frame could not be read off the graphics card";
            return false;
        }
        new ReadOnlySpan<byte>(mapped, _frameBytes).CopyTo(frame);
        _gl.UnmapBuffer(BufferTargetARB.PixelPackBuffer);
        // This can block while the queue is full. Waiting here is what holds the game back when
        // the encoder falls behind.
        _queue.Add(frame);
        return true;
    }

    /// <summary>
    /// Takes the frames still on the graphics card, frees the OpenGL objects
    /// made for the film, ends the queue so that the writer can finish the
    /// file, and finishes the sound.
    /// </summary>
    public void Finish()
    {
        // A second call does nothing. Start calls this itself when the targets cannot be made.
        if (_finishing) return;
        _finishing = true;
        try
        {
            // Collect binds the transfer buffers, so the game's pack buffer binding is put back
            // afterwards.
            int savedBinding = _gl.GetInteger(GetPName.PixelPackBufferBinding);
            while (_collected < _issued)
            {
                // An error is already decided: the fence is only let go, and
                // the frame not copied.
                if (_error != null)
                {
                    int slot = (int)(_collected % Ring);
                    _gl.DeleteSync(_fences[slot]);
                    _fences[slot] = 0;
                    _collected++;
                }
                else
                {
                    // There is no game left to hold up, so each frame is
                    // waited for.
                    Collect(wait: true);
                }
            }
            _gl.BindBuffer(BufferTargetARB.PixelPackBuffer, (uint)savedBinding);
        }
        catch (Exception exception)
        {
            _error ??= "the last frames could not be taken: " + exception.Message;
        }
        // The graphics objects are freed on the game's thread, which owns the context, before the
        // writer is released.
        DeleteTargets();
        // Ending adding lets the writer's loop finish once the queue is empty, which is what leads
        // to the pipe being closed.
        _queue.CompleteAdding();
        _sound?.Finish();
    }

    /// <summary>
    /// Waits, for at most the given time, for the frames to reach the encoder
    /// and for the encoder to finish the file.
    /// </summary>
    public bool WaitUntilDone(TimeSpan limit) => _writer.Join(limit);

    // Runs on the writer thread, which touches no graphics state.
    private void WriteFrames()
    {
        try
        {
            foreach (byte[] frame in _queue.GetConsumingEnumerable())
            {
                // After an error, frames are still taken off the queue and returned to the spare
                // bag. This stops Collect from blocking on a full queue that nobody is emptying.
                if (_error == null)
                {
                    // FramesWritten is only counted after a write has fully succeeded.
                    try { _pipe.Write(frame, 0, _frameBytes); FramesWritten++; }
                    catch (IOException writeError)
                    {
                        // The encoder quits when it cannot make the output,
                        // which surfaces here.
                        _error ??= "the encoder stopped taking frames (" +
                            (_lastEncoderLine ?? writeError.Message) + ")";
                    }
                }
                _spare.Add(frame);
            }
            // End the stream, so that the encoder can finish the file.
            try { _pipe.Close(); }
            catch (IOException) { } // it has been told enough to stop waiting

            // The two-minute limit covers the encoder flushing its buffered frames and finishing
            // the file. Kill follows only when the limit runs out.
            if (!_encoder.WaitForExit(120_000))
            {
                _error ??= "the encoder did not finish the file";
                try { _encoder.Kill(); }
                catch (InvalidOperationException) { } // it exited just now
            }
            else
            {
                // The call with no limit also waits for the redirected standard error to be fully
                // read, so _lastEncoderLine holds the encoder's final word before ExitCode is
                // looked at.
                _encoder.WaitForExit();
                if (_encoder.ExitCode != 0 && _error == null)
                    _error = "the encoder failed (" + (_lastEncoderLine ?? $"exit {_encoder.ExitCode}") + ")";
            }
            // Once the encoder has stopped reading, the sound is let go.
            _sound?.Abandon();
            if (_sound != null && !_sound.WaitUntilDone(TimeSpan.FromSeconds(10)))
                Console.WriteLine("Film: the sound's writer did not finish.");

            if (FramesWritten == 0)
            {
                // A file with no video stream is of no use, and is the thing
                // left behind when the window closes before a frame is taken.
                if (_error == null) _error = "no frames were taken";
                // Only these two exceptions are swallowed here. Anything else goes to the outer
                // catch and becomes the error.
                try { File.Delete(Path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        catch (Exception exception)
        {
            _error ??= exception.Message;
        }
        finally
        {
            _encoder.Dispose();
            // Done is set last, after the encoder has been disposed and any empty file deleted.
            _done = true;
        }
    }

    private unsafe void BuildTargets()
    {
        string shaders = Paths.Shaders;
        _luma = new(_gl, System.IO.Path.Combine(shaders, "post.vert"), System.IO.Path.Combine(shaders, "record.frag"));
        _chroma = new(_gl, System.IO.Path.Combine(shaders, "post.vert"), System.IO.Path.Combine(shaders, "record.frag"), ["CHROMA"]);
        _vao = _gl.GenVertexArray();

        // The game's bindings are put back as they were once the targets
        // are made.
        int drawFbo = _gl.GetInteger(GetPName.DrawFramebufferBinding);
        int readFbo = _gl.GetInteger(GetPName.ReadFramebufferBinding);
        int texture = _gl.GetInteger(GetPName.TextureBinding2D);
        int pack = _gl.GetInteger(GetPName.PixelPackBufferBinding);

        (_frameFbo, _frameTex) = Target(InternalFormat.Rgba8, PixelFormat.Rgba, _frameWidth, _frameHeight);
        (_lumaFbo, _lumaTex) = Target(InternalFormat.R8, PixelFormat.Red, Width, Height);
        (_chromaFbo, _chromaTex) = Target(InternalFormat.RG8, PixelFormat.RG, Width / 2, Height / 2);

        for (int i = 0; i < Ring; i++)
        {
            _pbos[i] = _gl.GenBuffer();
            _gl.BindBuffer(BufferTargetARB.PixelPackBuffer, _pbos[i]);
            // Passing null data only reserves _frameBytes of storage. StreamRead marks the buffer
            // as written by the card and read back by the program.
            _gl.BufferData(BufferTargetARB.PixelPackBuffer, (nuint)_frameBytes, null, BufferUsageARB.StreamRead);
        }
        _gl.BindBuffer(BufferTargetARB.PixelPackBuffer, (uint)pack);
        _gl.BindTexture(TextureTarget.Texture2D, (uint)texture);
        _gl.BindFramebuffer(FramebufferTarget.DrawFramebuffer, (uint)drawFbo);
        _gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, (uint)readFbo);
    }

    private unsafe (uint Fbo, uint Texture) Target(
        InternalFormat format, PixelFormat layout, int width, int height)
    {
        uint texture = _gl.GenTexture();
        _gl.BindTexture(TextureTarget.Texture2D, texture);
        _gl.TexImage2D(TextureTarget.Texture2D, 0, format, (uint)width, (uint)height, 0,
            layout, PixelType.UnsignedByte, (void*)0);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
        uint fbo = _gl.GenFramebuffer();
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
        _gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D, texture, 0);
        if (_gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer) != GLEnum.FramebufferComplete)
            throw new InvalidOperationException($"the graphics card would not make a {format} target of {width}x{height}");
        return (fbo, texture);
    }

    private void DeleteTargets()
    {
        try
        {
            _luma?.Dispose();
            _chroma?.Dispose();
            _luma = _chroma = null;
            foreach (uint fbo in new[] { _frameFbo, _lumaFbo, _chromaFbo })
                if (fbo != 0) _gl.DeleteFramebuffer(fbo);
            foreach (uint texture in new[] { _frameTex, _lumaTex, _chromaTex })
                if (texture != 0) _gl.DeleteTexture(texture);
            foreach (uint buffer in _pbos)
                if (buffer != 0) _gl.DeleteBuffer(buffer);
            if (_vao != 0) _gl.DeleteVertexArray(_vao);
            _frameFbo = _lumaFbo = _chromaFbo = _frameTex = _lumaTex = _chromaTex = _vao = 0;
            Array.Clear(_pbos);
        }
        catch (Exception exception)
        {
            // The file is written either way; what could not be let go does
            // not reach it.
            Console.WriteLine("Film: the graphics card's targets were not let go cleanly: " + exception.Message);
        }
    }

    /// <summary>
    /// What <see cref="Capture"/> changes, put back afterwards rather than
    /// trusting that nothing draws by state left this way.
    /// </summary>
    private GlState SaveState()
    {
        // The polygon mode query returns two values, front and back. Only the first is saved and
        // put back for both faces.
        Span<int> viewport = stackalloc int[4];
        _gl.GetInteger(GetPName.Viewport, viewport);
        Span<int> polygon = stackalloc int[2];
        _gl.GetInteger(GetPName.PolygonMode, polygon);
        int activeTexture = _gl.GetInteger(GetPName.ActiveTexture);
        // The active unit is switched to 0 before the 2D texture binding is read. The texture
        // saved is therefore unit 0's, which is the one Capture rebinds.
        _gl.ActiveTexture(TextureUnit.Texture0);
        return new(
            DrawFbo: _gl.GetInteger(GetPName.DrawFramebufferBinding),
            ReadFbo: _gl.GetInteger(GetPName.ReadFramebufferBinding),
            X: viewport[0], Y: viewport[1], W: viewport[2], H: viewport[3],
            Program: _gl.GetInteger(GetPName.CurrentProgram),
            Vao: _gl.GetInteger(GetPName.VertexArrayBinding),
            ActiveTexture: activeTexture,
            Texture: _gl.GetInteger(GetPName.TextureBinding2D),
            Pack: _gl.GetInteger(GetPName.PixelPackBufferBinding),
            PackAlignment: _gl.GetInteger(GetPName.PackAlignment),
            Depth: _gl.IsEnabled(EnableCap.DepthTest),
            Cull: _gl.IsEnabled(EnableCap.CullFace),
            Blend: _gl.IsEnabled(EnableCap.Blend),
            Scissor: _gl.IsEnabled(EnableCap.ScissorTest),
            Polygon: polygon[0]);
    }

    private void RestoreState(GlState s)
    {
        _gl.BindFramebuffer(FramebufferTarget.DrawFramebuffer, (uint)s.DrawFbo);
        _gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, (uint)s.ReadFbo);
        _gl.Viewport(s.X, s.Y, (uint)s.W, (uint)s.H);
        _gl.UseProgram((uint)s.Program);
        _gl.BindVertexArray((uint)s.Vao);
        // Unit 0's texture is put back first, and then the game's own active unit, matching the
        // order in which SaveState read them.
        _gl.ActiveTexture(TextureUnit.Texture0);
        _gl.BindTexture(TextureTarget.Texture2D, (uint)s.Texture);
        _gl.ActiveTexture((TextureUnit)s.ActiveTexture);
        _gl.BindBuffer(BufferTargetARB.PixelPackBuffer, (uint)s.Pack);
        _gl.PixelStore(PixelStoreParameter.PackAlignment, s.PackAlignment);
        Toggle(EnableCap.DepthTest, s.Depth);
        Toggle(EnableCap.CullFace, s.Cull);
        Toggle(EnableCap.Blend, s.Blend);
        Toggle(EnableCap.ScissorTest, s.Scissor);
        _gl.PolygonMode(TriangleFace.FrontAndBack, (PolygonMode)s.Polygon);
    }

    private void Toggle(EnableCap cap, bool on)
    {
        if (on) _gl.Enable(cap);
        else _gl.Disable(cap);
    }

    /// <summary>The first ffmpeg of the places one is looked for, or null if there is none.</summary>
    public static string? FindFfmpeg()
    {
        // A non-empty BW_FFMPEG is returned without checking that the file exists. A wrong value
        // only surfaces when the process fails to start.
        string? fromEnvironment = Environment.GetEnvironmentVariable("BW_FFMPEG");
        if (fromEnvironment is { Length: > 0 }) return fromEnvironment;
        string name = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        foreach (string place in new[] { System.IO.Path.Combine(AppContext.BaseDirectory, name), System.IO.Path.Combine(AppContext.BaseDirectory, "tools", name) })
            if (File.Exists(place)) return place;
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try
            {
                string candidate = System.IO.Path.Combine(dir, name);
                if (File.Exists(candidate)) return candidate;
            }
            catch (ArgumentException) { } // a PATH entry that is not a filesystem path
        }
        return null;
    }

    /// <summary>
    /// The first encoder the ffmpeg can make. Each is asked for a fraction of
    /// a second of picture rather than being taken on trust; the answer is
    /// remembered for each ffmpeg for the rest of the run.
    /// </summary>
    public static Encoder? ChooseEncoder(string ffmpeg)
    {
        // A null result is cached too, so an ffmpeg that can make none of the encoders is not
        // tried again during the run.
        if (Chosen.TryGetValue(ffmpeg, out Encoder? remembered)) return remembered;
        Encoder? found = null;
        foreach (Encoder encoder in Encoders)
            if (Encodes(ffmpeg, encoder)) { found = encoder; break; }
        Chosen[ffmpeg] = found;
        Console.WriteLine(found != null
            ? $"Film: encoding with {found.Name}."
            : $"Film: {ffmpeg} could not encode with any of {string.Join(", ", Encoders.Select(e => e.Name))}.");
        return found;
    }

    private static bool Encodes(string ffmpeg, Encoder encoder)
    {
        ProcessStartInfo startInfo = new(ffmpeg)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        string[] arguments =
        [
            "-hide_banner", "-loglevel", "error",
            "-f", "lavfi", "-i", "color=black:s=320x240:r=60:d=0.2",
            "-pix_fmt", "nv12", .. encoder.Args, "-f", "null", "-",
        ];
        foreach (string argument in arguments) startInfo.ArgumentList.Add(argument);
        try
        {
            using Process? process = Process.Start(startInfo);
            if (process == null) return false;
            // Both outputs are drained so that a chatty encoder cannot fill a pipe and block
            // before it exits.
            process.StandardOutput.ReadToEndAsync();
            process.StandardError.ReadToEndAsync();
            // 15 seconds covers a hardware encoder that is slow to open. A probe that takes longer
            // counts as unable to encode.
            if (!process.WaitForExit(15_000))
            {
                process.Kill();
                return false;
            }
            return process.ExitCode == 0;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>An encoder for ffmpeg, and the arguments that make one.</summary>
    /// <param name="Name">The encoder's name, which ffmpeg is told to use with -c:v.</param>
    /// <param name="Args">The arguments that choose this encoder and set it up.</param>
    public sealed record Encoder(string Name, params string[] Args);

    /// <summary>
    /// What <see cref="Capture"/> changes on the graphics card, put back
    /// afterwards.
    /// </summary>
    private readonly record struct GlState(
        int DrawFbo,
        int ReadFbo,
        int X,
        int Y,
        int W,
        int H,
        int Program,
        int Vao,
        int ActiveTexture,
        int Texture,
        int Pack,
        int PackAlignment,
        bool Depth,
        bool Cull,
        bool Blend,
        bool Scissor,
        int Polygon);
}
