using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace Belnozo.Audio;

/// <summary>
/// The soundtrack of a dump: the game's mix, written to a named pipe the
/// encoder reads as sound - the thing <see cref="MixTap"/> exists to hand over.
/// </summary>
public sealed class FilmSound
{
    /// <summary>How far the mix may run behind a frame's position before the sound jumps to it, in seconds.</summary>
    internal const double LagSlackSeconds = 0.012;

    /// <summary>How far the mix may run ahead of a frame's position before the sound jumps to it, in seconds.</summary>
    internal const double LeadSlackSeconds = 0.01;

    /// <summary>The crossfade's length, about 10 ms at 44.1 kHz.</summary>
    internal const int FadeFrames = 441;

    /// <summary>The longest one wait for frames the mix has not mixed yet.</summary>
    private const double WaitLimitSeconds = 0.3;

    private static int _made;
    private readonly FilmSound.Placer _placer;
    private readonly System.Threading.Thread _writer;
    private readonly MixTap _tap;
    private readonly NamedPipeServerStream _pipe;
    /// <summary>The wall time of each frame the video has, waiting for its sound.</summary>
    private readonly System.Collections.Concurrent.BlockingCollection<double> _frames = [];
    private readonly CancellationTokenSource _abandon = new();
    private volatile string? _error;
    private readonly int _rate = AudioEngine.Format.SampleRate;
    private readonly int _channels = AudioEngine.Format.Channels;
    /// <summary>The pipe the encoder reads the sound from.</summary>
    public string PipePath { get; } = $@"\\.\pipe\belnozo-film-{Environment.ProcessId}-{Interlocked.Increment(ref _made)}";

    /// <summary>Frames written to the pipe.</summary>
    public long FramesWritten { get; private set; }

    /// <summary>Frames written that were silence because the mix never reached them.</summary>
    public long SilentFrames { get; private set; }

    /// <summary>The encoder's arguments for reading the sound from <see cref="PipePath"/>.</summary>
    public string[] InputArgs => ["-f", "f32le", "-ar", _rate.ToString(CultureInfo.InvariantCulture), "-ac", _channels.ToString(CultureInfo.InvariantCulture), "-i", PipePath];

    /// <summary>The encoder's arguments for the sound it writes.</summary>
    public static readonly string[] OutputArgs = ["-c:a", "aac", "-b:a", "256k", "-ar", "48000"];

    /// <returns>What went wrong, if anything.</returns>
    public string Error => _error;

    /// <summary>
    /// Open the pipe and start the writer; the mix is kept from now on.
    /// </summary>
    public FilmSound(MixTap tap, int fps)
    {
        _tap = tap;
        _placer = new Placer(_rate, fps);
        tap.Keep();
        // The server is created with the name after the \\.\pipe\ prefix; the path keeps the
        // process id and a counter so two dumps never share a pipe.
        _pipe = new NamedPipeServerStream(PipePath[@"\\.\pipe\".Length..], PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 1 << 20);
        _writer = new System.Threading.Thread(Write) { IsBackground = true, Name = "Film sound writer" };
        _writer.Start();
    }

    /// <summary>
    /// One line on how the sound came out.
    /// </summary>
    public string Report => _error is null
        ? $"sound: {FramesWritten} frames from the game's mix" +
          $"{(_placer.Jumps > 0 ? $", {_placer.Jumps} jump(s) to keep in step" : ", in step throughout")}" +
          $"{(SilentFrames > 0 ? $", {SilentFrames} silent (no mix to take)" : "")}"
        : "sound: " + _error;

    /// <summary>
    /// A video frame was taken at wall time <paramref name="wallSeconds"/>: write its sound.
    /// </summary>
    public void Frame(double wallSeconds) { if (!_frames.IsAddingCompleted) _frames.Add(wallSeconds); }

    /// <summary>
    /// Give up: stop waiting for the encoder and take no more frames.
    /// </summary>
    public void Abandon() { _abandon.Cancel(); Finish(); }

    /// <summary>
    /// Say that is all the frames there will be, so the writer stops and
    /// sees to the pipe.
    /// </summary>
    public void Finish() { _frames.CompleteAdding(); }

    /// <summary>
    /// Wait up to <paramref name="limit"/> for the writer to finish.
    /// </summary>
    public bool WaitUntilDone(TimeSpan limit) => _writer.Join(limit);

    /// <summary>
    /// Write each frame's sound to the pipe; an encoder that died - pipe
    /// closed at the other end - cuts the take short.
    /// </summary>
    private void Write()
    {
        try
        {
            // Abandon cancels this wait; an encoder that never connects ends the writer without
            // writing anything.
            try { _pipe.WaitForConnectionAsync(_abandon.Token).GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { _error ??= "the encoder never opened the sound"; return; }
            var frame = new float[_placer.MostFrames * _channels];
            var probe = new float[FadeFrames * _channels];
            foreach (var wall in _frames.GetConsumingEnumerable())
            {
                var (at, frames, resumeAt) = _placer.Next(_tap.FrameHeardAt(wall + SoundStage.Latency));
                var count = frames * _channels;
                var kept = false;
                if (at != long.MinValue)
                {
                    var due = at + frames;
                    // A jump also needs FadeFrames past the old position to be mixed before the
                    // crossfade can read them.
                    if (resumeAt != long.MinValue) due = Math.Max(due, resumeAt + FadeFrames);
                    _tap.WaitFor(due, WaitLimitSeconds);
                    kept = _tap.Copy(at, frame, frames) == MixTap.Kept.Copied;
                    // Join a jump's two pieces with a short crossfade from where the sound was.
                    if (kept && resumeAt != long.MinValue && _tap.Copy(resumeAt, probe, FadeFrames) == MixTap.Kept.Copied)
                        Crossfade(probe, frame, Math.Min(FadeFrames, frames), _channels);
                }
                // Missing, late or expired sound is written as silence so the pipe still gets
                // exactly one frame's worth per video frame and the encoder's timing holds.
                if (!kept)
                {
                    Array.Clear(frame, 0, count);
                    SilentFrames++;
                }
                _pipe.Write(MemoryMarshal.AsBytes(frame.AsSpan(0, count)));
                FramesWritten++;
            }
            // The pipe is drained before closing so the encoder receives the last frames.
            _pipe.Flush();
            _pipe.WaitForPipeDrain();
        }
        catch (IOException io) { _error ??= $"the encoder stopped taking the sound ({io.Message})"; }
        catch (Exception e) { _error ??= e.Message; }
        finally { try { _pipe.Dispose(); } catch (IOException) { } }
    }

    /// <summary>Fade <paramref name="into"/> in over its first <paramref name="frames"/> frames while <paramref name="from"/> fades out.</summary>
    internal static void Crossfade(float[] from, float[] into, int frames, int channels)
    {
        for (var i = 0; i < frames; i++)
        {
            // Sampling at bin centres means neither end is exactly 0 or 1; sine and cosine gains
            // keep the total power constant through the fade.
            var angle = ((i + .5) / frames) * (Math.PI / 2);

            var gain = (float)Math.Sin(angle);

            var hold = (float)Math.Cos(angle);

            for (var c = 0; c < channels; c++)
            {
                var at = (i * channels) + c;

                into[at] = into[at] * gain + from[at] * hold;
            }
        }
    }

    /// <summary>
    /// Where each video frame's sound comes from in the mix: frames in a row
    /// follow on, and the position jumps when the mix drifts too far from it.
    /// </summary>
    internal sealed class Placer(int rate, int fps)
    {
        private readonly int rate = rate;
        private readonly int fps = fps;
        private long _frame;           // frames placed so far

        private long _position = long.MinValue;   // the mix position of the next frame's sound

        /// <summary>How many times the position jumped to keep in step.</summary>
        public int Jumps { get; private set; }

        /// <summary>The most sound frames one video frame takes.</summary>
        public int MostFrames => (int)Math.Ceiling((double)rate / fps);

        public (long at, int length, long jumped) Next(double heard)
        {
            // Integer rounding spreads the sample frames evenly: at 44100 Hz and 30 fps every
            // frame gets 1470, and at 60 fps they alternate so no sample is lost.
            var frames = (int)((_frame + 1) * rate / fps - _frame * rate / fps);
            _frame++;

            var jump = long.MinValue;

            if (!double.IsNaN(heard))
            {
                var now = (long)Math.Round(heard);

                // The first heard position fixes where the sound starts; after that frames follow
                // on without a gap unless the drift passes about 529 frames behind or 441 ahead at
                // 44.1 kHz.
                if (_position == long.MinValue)
                    _position = now;
                else if (now - _position > FilmSound.LagSlackSeconds * rate ||
                         _position - now > FilmSound.LeadSlackSeconds * rate)
                {
                    // Where the sound would have gone on is handed back so the writer can
                    // crossfade from it into the new position.
                    jump = _position;
                    _position = now;
                    Jumps++;
                }
            }

            // Until the mix has been heard there is no position, so the caller writes silence.
            if (_position == long.MinValue)
                return (long.MinValue, frames, jump);
            var at = _position;
            _position += frames;
            return (at, frames, jump);
        }
    }
}
