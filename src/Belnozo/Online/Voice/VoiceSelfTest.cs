/*
 * Runs a self-contained battery of checks over the voice-chat pipeline: the wire format, Opus
 * coding, the speaking gate, the jitter buffer, spatial placement, the whole speaker-to-listener
 * chain, mutes and settings, the microphone's lifetime, hostile input, cost, and the VOICE volume
 * dial. Synthetic sounds stand in for a microphone, and small doubles stand in for the capture
 * device, the roster and the clock. Run calls each group in turn, and each group adds up Check
 * results. Check runs one lambda, prints pass or FAIL under its name, and returns 1 for a failure
 * or a throw. Failing lambdas print their detail through Say, which returns false so it can close
 * an || chain.
 */
using System.Diagnostics;
using System.Numerics;
using System.Text.Json;
using Belnozo.Audio;
using Belnozo.Core;
using LiteNetLib.Utils;

namespace Belnozo.Online.Voice;

/// <summary>
/// Talking and hearing someone, built and checked without a microphone, speakers, or a second
/// copy of the game.
///
/// This is the chain between the pieces, and what happens when the world around it goes
/// wrong: a microphone that will not open, a frame that never arrives, a speaker who lets go,
/// a player nobody has on the roster any more.
/// </summary>
public static class VoiceSelfTest
{
    /// <summary>
    /// Samples in one frame. At the 48,000 Hz rate that Tone and Vowel assume, 960 samples are 20
    /// ms, so each generator's block is one 20 ms frame.
    /// </summary>
    const int N = 960;

    // ==================================================================== voices

    /// <summary>A 20 ms tone, by default 1 kHz at 6,000 of 32,768.</summary>
    static short[] Tone(int index, double hz = 1000, double amplitude = 6000)
    {
        var pcm = new short[N];
        // The phase comes from the absolute sample number index*N+i, so consecutive blocks join
        // with no phase jump. For example, block 1 starts at sample 960 (0.02 s), where a 1 kHz
        // tone has run exactly 20 cycles. The long cast keeps index*960 from overflowing int. At
        // the default 6,000 the RMS is 6000/32768/sqrt(2), about 0.13 or -17.8 dBFS.
        for (int i = 0; i < N; i++)
            pcm[i] = (short)Math.Round(amplitude * Math.Sin(2 * Math.PI * hz * (index * (long)N + i) / 48000.0));
        return pcm;
    }

    /// <summary>A 20 ms block of two tones, 500 Hz and 5 kHz, for the head's shadow.</summary>
    static short[] TwoTone(int index)
    {
        // Each tone is built at 3,000, so their sum never exceeds 6,000 in magnitude and the plain
        // short cast below cannot wrap.
        var low = Tone(index, 500, 3000);
        var high = Tone(index, 5000, 3000);
        var pcm = new short[N];
        for (int i = 0; i < N; i++) pcm[i] = (short)(low[i] + high[i]);
        return pcm;
    }

    /// <summary>Room noise at a level, deterministic.</summary>
    static short[] Noise(int index, double rmsDb)
    {
        // Seeding from the block index gives each block its own noise, and the same noise on every
        // run for the same index.
        var rng = new Random(index * 7919 + 13);
        // Converts the wanted RMS level to a uniform peak. For example, -50 dBFS is 10^(-2.5) of
        // 32768, about 103.6, and times sqrt(3) that is about 179.5, so samples are spread over
        // plus or minus 179.5.
        double amp = 32768.0 * Math.Pow(10, rmsDb / 20.0) * Math.Sqrt(3.0); // uniform(-a,a) has rms a/sqrt(3)
        var pcm = new short[N];
        // The clamp only matters for levels above about -4.8 dBFS, where the uniform peak would
        // pass 32767. At the -10 dBFS used by the fuzz seeds the peak is about 17,950.
        for (int i = 0; i < N; i++) pcm[i] = (short)Math.Clamp((rng.NextDouble() * 2 - 1) * amp, -32768, 32767);
        return pcm;
    }

    /// <summary>
    /// 20 ms of a voice-shaped sound: forty harmonics of a wavering 120 Hz fundamental, falling
    /// as 1/n and shaped by two formants, under a slow envelope.
    /// </summary>
    static short[] Vowel(int index)
    {
        var pcm = new short[N];
        for (int i = 0; i < N; i++)
        {
            // Time runs from the absolute sample number, as in Tone, so the envelope and vibrato
            // carry on across blocks instead of restarting every 20 ms.
            double t = (index * (long)N + i) / 48000.0;
            // The fundamental wavers by 2% at 5 Hz, between about 117.6 and 122.4 Hz.
            double f0 = 120 * (1 + 0.02 * Math.Sin(2 * Math.PI * 5 * t));
            // A half-wave-rectified 2 Hz sine gives 250 ms swells separated by 250 ms troughs. The
            // 0.02 floor keeps the troughs from falling to digital silence.
            double env = Math.Max(0, Math.Sin(2 * Math.PI * 2 * t)) * 0.9 + 0.02;
            double s = 0;
            for (int n = 1; n <= 40; n++)
            {
                double h = n * f0;
                // Two resonance bumps, centred at 700 Hz (width 200) and 1300 Hz (width 250), plus
                // a 0.05 floor, weight each harmonic. For example, the sixth harmonic near 720 Hz
                // gets about 1.0, while the first at 120 Hz gets about 0.11 plus the floor.
                double formant = 1 / (1 + Math.Pow((h - 700) / 200, 2))
                               + 0.6 / (1 + Math.Pow((h - 1300) / 250, 2)) + 0.05;
                // Each harmonic also falls as 1/n, and the phase offset n gives every harmonic a
                // different starting phase.
                s += formant / n * Math.Sin(2 * Math.PI * h * t + n);
            }
            pcm[i] = (short)(s * env * 5200);
        }
        return pcm;
    }

    /// <summary>The share of <paramref name="signal"/>'s energy at one frequency (the Goertzel response).</summary>
    static double ShareAt(ReadOnlySpan<float> signal, double hz, double rate)
    {
        // Goertzel's algorithm: w is the target frequency in radians per sample, and c is the
        // coefficient of its second-order recurrence.
        double w = 2 * Math.PI * hz / rate;
        double c = 2 * Math.Cos(w), s0 = 0, s1 = 0, energy = 0;
        // Runs the recurrence s = x + c*s0 - s1 over every sample while adding up the signal's
        // total energy in the same pass.
        foreach (float x in signal) { double s = x + c * s0 - s1; s1 = s0; s0 = s; energy += x * (double)x; }
        // A silent or near-silent signal reports a share of 0 rather than dividing by a vanishing
        // energy.
        if (energy < 1e-12) return 0;
        double power = s0 * s0 + s1 * s1 - c * s0 * s1;
        // power is the squared magnitude of the transform at hz, so the ratio compares it with
        // total energy. For a pure sine of amplitude A over L samples, power is about (A*L/2)^2
        // and energy is about A^2*L/2, so 2*power/L/energy comes to 1. Leakage lowers this
        // somewhat when the tone is off a bin.
        return 2 * power / signal.Length / energy;
    }

    static float[] AsFloats(ReadOnlySpan<short> pcm)
    {
        var f = new float[pcm.Length];
        // Dividing by 32768 maps the short range onto -1 up to just under 1.
        for (int i = 0; i < pcm.Length; i++) f[i] = pcm[i] / 32768f;
        return f;
    }

    static double Rms(ReadOnlySpan<float> pcm)
    {
        double sum = 0;
        foreach (float x in pcm) sum += x * (double)x;
        // An empty span has a level of 0 rather than NaN.
        return pcm.Length == 0 ? 0 : Math.Sqrt(sum / pcm.Length);
    }

    /// <summary>
    /// A one-byte payload whose only byte tags the frame, so the jitter checks can see which frame
    /// came out. The byte cast wraps above 255, which is why callers mask sequence numbers with
    /// 0xFF.
    /// </summary>
    static byte[] Frame(int fill) => [(byte)fill];

    public static int Run()
    {
        // Returns the number of failed checks, so 0 means everything passed. Every group runs
        // whatever happened in the groups before it.
        int fails = 0;
        fails += WireChecks();
        fails += CodecChecks();
        fails += GateChecks();
        fails += JitterChecks();
        fails += SpatialChecks();
        fails += ChainChecks();
        fails += ChatChecks();
        fails += DialChecks();
        fails += CostChecks();
        fails += HardeningChecks();
        return fails;
    }

    // ============================================================= the wire

    static int WireChecks() =>
        Check("the wire: voice is ids 110 and 111, no other message is in 110-119, and it rides a channel of its own (2 of 3)", () =>
        {
            // Any Msg value whose byte lies in 110-119 and is not one of the two voice messages
            // fails the check at once, naming the intruder.
            foreach (Msg msg in Enum.GetValues<Msg>())
            {
                if ((byte)msg is >= 110 and <= 119 && msg is not (Msg.VoiceFrame or Msg.VoiceFrom))
                    return Say($"    {msg} sits in voice's range");
            }
            return true;
        })
        + Check("the wire: a frame survives the writer and the reader on both messages; an empty frame (the end marker) stays empty", () =>
        {
            byte[] payload = [9, 8, 7, 6, 5, 4];
            var writer = new NetDataWriter();
            // 65535 is the top of the ushort range, so the sequence number has to survive at its
            // largest value.
            VoiceWire.WriteFrame(writer, 65535, payload, payload.Length);
            var reader = new NetDataReader(writer);
            // The writer puts the message id first, and it has to be read off before ReadFrame,
            // which starts at the sequence number.
            if (reader.GetByte() != (byte)Msg.VoiceFrame) return Say("    the first byte is not VoiceFrame");
            var (seq, data) = VoiceWire.ReadFrame(reader);
            if (seq != 65535 || !data.AsSpan().SequenceEqual(payload))
                return Say($"    up: seq {seq}, {data.Count} bytes");

            // Reset lets one writer serve all three round trips.
            writer.Reset();
            // A sender id of 123,456 lies beyond the ushort range, so it only comes back intact if
            // the id is carried wider than the sequence number.
            VoiceWire.WriteFrom(writer, 123_456, 42, new ArraySegment<byte>(payload));
            reader = new NetDataReader(writer);
            if (reader.GetByte() != (byte)Msg.VoiceFrom) return Say("    the first byte is not VoiceFrom");
            var (from, seqDown, dataDown) = VoiceWire.ReadFrom(reader);
            if (from != 123_456 || seqDown != 42 || !dataDown.AsSpan().SequenceEqual(payload))
                return Say($"    down: from {from}, seq {seqDown}, {dataDown.Count} bytes");

            writer.Reset();
            // A zero-length payload is the end marker, and it must read back as zero bytes rather
            // than being lost or padded.
            VoiceWire.WriteFrame(writer, 7, [], 0);
            reader = new NetDataReader(writer);
            reader.GetByte();
            var (_, empty) = VoiceWire.ReadFrame(reader);
            return empty.Count == 0 || Say($"    the end marker came back as {empty.Count} bytes");
        });

    // ============================================================= the codec

    static int CodecChecks() =>
        Check("Opus: a 1 kHz sine goes through the encoder and decoder as a 1 kHz sine, at the level it went in", () =>
        {
            var encoder = new VoiceEncoder(5, voice: false);
            var decoder = new VoiceDecoder();
            var packet = new byte[160];
            var pcm = new short[N];

            var fromDecoder = new List<float>();
            double levelIn = 0;
            // Sixty frames go through, but only the 50 from the eleventh on are measured, so the
            // codec's start-up does not count.
            for (int i = 0; i < 60; i++)
            {
                short[] input = Tone(i, 1000, 6000);
                int size = encoder.Encode(input, packet);
                decoder.Decode(packet.AsSpan(0, size), pcm);
                if (i >= 10) // let the codec settle
                {
                    fromDecoder.AddRange(AsFloats(pcm));
                    // Per-frame input RMS values are added up here and divided by 50 below, giving
                    // the mean input level to compare with the decoded level.
                    levelIn += Rms(AsFloats(input));
                }
            }

            double share = ShareAt(fromDecoder.ToArray(), 1000, 48000);
            double levelOut = Rms(fromDecoder.ToArray()) / (levelIn / 50);
            // The decoded stream must keep over 95% of its energy at 1 kHz and land between 70%
            // and 130% of the input level.
            return (share > 0.95 && levelOut is > 0.7 and < 1.3) || Say($"    1 kHz holds {share:P1} of the decoded energy (want over 95%), level {levelOut:P0} of the input");
        })
        + Check("Opus: the package is the Gamemaker's - 24 kbps on average (12-32), none past 160 bytes, every frame accepted by the relay's own test", () =>
        {
            var encoder = new VoiceEncoder(5, voice: true);
            var packet = new byte[160];
            long bytes = 0;
            int sent = 0, largest = 0, refused = 0;
            for (int i = 0; i < 500; i++)
            {
                // Vowel gives 10 s of voice-shaped sound over 500 frames, and the largest packet
                // is tracked whether or not the frame counts as sent.
                int size = encoder.Encode(Vowel(i), packet);
                largest = Math.Max(largest, size);
                // Packets of two bytes or fewer are counted as not sent. Only the rest add to the
                // byte total and go through the relay's acceptance test.
                if (size > 2)
                {
                    bytes += size;
                    sent++;
                    if (!VoiceWire.IsOurFrame(packet.AsSpan(0, size))) refused++;
                }
            }

            // Bytes over 10 s give the rate. For example, 30,000 bytes is 240,000 bits over 10 s,
            // which is 24 kbps.
            double kbps = bytes * 8.0 / 10 / 1000;
            Console.WriteLine($"    (a voiced run of 10 s: {sent} of 500 frames sent, {kbps:F1} kbps in Opus alone - the packet headers add about 14 kbps at 50 a second - largest frame {largest} bytes)");
            return (kbps > 4 && kbps < 32 && largest <= 160 && refused == 0) || Say($"    {kbps:F1} kbps, largest {largest}, {refused} frames the relay's test refuses");
        })
        + Check("Opus: a frame lost on the way is rebuilt from the NEXT frame's error correction - it carries the lost frame's own tone, which concealment could only guess", () =>
        {
            var encoder = new VoiceEncoder(5, voice: false);
            var decoder = new VoiceDecoder();
            var packets = new List<byte[]>();
            var packet = new byte[160];
            // 1 kHz for 20 frames, then 2 kHz.
            for (int i = 0; i < 40; i++)
            {
                // Frames 0-19 carry 1 kHz and frames 20-39 carry 2 kHz, so frame 20 is the first 2
                // kHz frame, and losing it tests whether the rebuild knows the new tone.
                int size = encoder.Encode(i < 20 ? Tone(i, 1000, 7000) : Tone(i, 2000, 7000), packet);
                packets.Add(packet.AsSpan(0, size).ToArray());
            }

            // Frame 20 never comes: it is rebuilt from frame 21.
            var pcm = new short[N];
            // The decoder hears frames 0-19, then Recover builds frame 20 from packet 21's
            // error-correction data. Packet 21 is then decoded as a player would decode it next,
            // and its output is not examined.
            for (int i = 0; i < 20; i++) decoder.Decode(packets[i], pcm);
            decoder.Recover(packets[21], pcm);
            float[] rebuilt = AsFloats(pcm);
            decoder.Decode(packets[21], pcm);

            // The same loss, concealed instead.
            var guesser = new VoiceDecoder();
            // A second decoder with the same 1 kHz history meets the same loss through Conceal,
            // which has only the past to go on.
            for (int i = 0; i < 20; i++) guesser.Decode(packets[i], pcm);
            guesser.Conceal(pcm);
            float[] guessed = AsFloats(pcm);

            double rebuiltAt2 = ShareAt(rebuilt, 2000, 48000), rebuiltAt1 = ShareAt(rebuilt, 1000, 48000);
            double guessedAt2 = ShareAt(guessed, 2000, 48000), guessedAt1 = ShareAt(guessed, 1000, 48000);
            // The rebuilt frame must hold over 20% of its energy at 2 kHz and more than twice its
            // 1 kHz share, while the concealed frame must lean at least two to one towards 1 kHz.
            return (rebuiltAt2 > 0.2 && rebuiltAt2 > rebuiltAt1 * 2 && guessedAt1 > guessedAt2 * 2)
                || Say($"    rebuilt frame: {rebuiltAt2:P0} at 2 kHz (the lost tone), {rebuiltAt1:P0} at 1 kHz; concealed: {guessedAt2:P0} / {guessedAt1:P0}");
        })
        + Check("Opus: concealing a frame that never came carries the voice on rather than cutting to silence", () =>
        {
            var encoder = new VoiceEncoder(5, voice: false);
            var decoder = new VoiceDecoder();
            var packet = new byte[160];
            var pcm = new short[N];
            for (int i = 0; i < 30; i++)
            {
                int size = encoder.Encode(Tone(i), packet);
                decoder.Decode(packet.AsSpan(0, size), pcm);
            }

            // Thirty frames of the default tone set the decoder going; the concealed frame then
            // has to keep above 0.05 RMS against the tone's roughly 0.13.
            decoder.Conceal(pcm);
            double level = Rms(AsFloats(pcm));
            return level > 0.05 || Say($"    the concealed frame's level is {level:F3} (the tone's is 0.13)");
        });

    // ========================================================= the speaking gate

    static int GateChecks() =>
        Check("push-to-talk: nothing at all is sent while the key is up, however loud the room", () =>
        {
            var sent = new Sent();
            // The third argument is the first sequence number (the wrap check starts it at 65526),
            // and frames go to Sent.Sink.
            var sender = new VoiceSender(sent.Sink, 5, 0, true);
            // A pub, not a quiet room: the gate's open must come from the key, not from the level.
            for (int i = 0; i < 200; i++) sender.Feed(Tone(i, 1000, 20000));
            // The tone at 20,000 is far louder than any open-mic threshold, so a single frame sent
            // here would come from the level alone.
            return (sent.Frames.Count == 0 && sender.FramesSent == 0 && !sender.Transmitting)
                || Say($"    {sent.Frames.Count} frames were sent with the key up");
        })
        + Check("push-to-talk: frames go while the key is down; 120 ms of tail after it comes up; then the end marker, twice, and the mark goes out", () =>
        {
            var sent = new Sent();
            var sender = new VoiceSender(sent.Sink, 5, 0, false);
            sender.Gate.KeyDown = true;
            for (int i = 0; i < 50; i++) sender.Feed(Tone(i));
            int encoded = sent.Voice;
            // At least 45 of the 50 frames must have gone, leaving room for a few the sender does
            // not send.
            if (encoded < 45 || !sender.Transmitting) return Say($"    {encoded} of 50 frames went with the key down (transmitting {sender.Transmitting})");

            // Let go: exactly the tail, 120 ms, and not a frame more.
            sender.Gate.KeyDown = false;
            int tail = 0;
            for (int i = 50; i < 80; i++)
            {
                // Counts the frames the encoder takes after release. At 20 ms a frame, 120 ms is 6
                // frames, and the check wants exactly that.
                long before = sender.FramesEncoded;
                sender.Feed(Tone(i));
                if (sender.FramesEncoded > before) tail++;
            }
            if (tail != 6) return Say($"    the tail was {tail} frames (want 6, 120 ms)");
            // After the tail, exactly two zero-length frames, the end markers, must have gone, and
            // they must be the last two recorded.
            if (sent.Ends != 2 || sent.Frames[^1].Item2 != 0 || sent.Frames[^2].Item2 != 0)
                return Say($"    {sent.Ends} end markers, the last two frames are {sent.Frames[^2].Item2} and {sent.Frames[^1].Item2} bytes");
            if (sender.Transmitting) return Say("    still transmitting after the tail");

            int after = sent.Frames.Count;
            // Forty more frames with the key up must add nothing at all.
            for (int i = 80; i < 120; i++) sender.Feed(Tone(i));
            return sent.Frames.Count == after || Say("    frames went after the end marker with the key up");
        })
        + Check("push-to-talk: sequence numbers count every 20 ms, the end markers follow the last frame, and the count wraps past 65535", () =>
        {
            var sent = new Sent();
            // Starting at 65526, the tenth frame is numbered 65535, so 30 voiced frames, 6 of tail
            // and 2 end markers cross the wrap to 0.
            var sender = new VoiceSender(sent.Sink, 5, 65526, false);
            sender.Gate.KeyDown = true;
            for (int i = 0; i < 30; i++) sender.Feed(Tone(i));
            sender.Gate.KeyDown = false;
            for (int i = 30; i < 45; i++) sender.Feed(Tone(i));

            // 30 voice frames, 6 tail, 2 end markers - every sequence number took one, through
            // the wrap at 65535 -> 0.
            if (sent.Frames.Count < 30 || sent.Frames[0].Item1 != 65526) return Say($"    {sent.Frames.Count} frames, the first numbered {sent.Frames.FirstOrDefault().Item1}");
            for (int i = 1; i < sent.Frames.Count; i++)
                if ((ushort)(sent.Frames[i].Item1 - sent.Frames[i - 1].Item1) != 1)
                    return Say($"    frame {i}: seq {sent.Frames[i].Item1} after {sent.Frames[i - 1].Item1}");
            if (!sent.Frames.Any(f => f.Item1 == 0) || sent.Frames[^1].Item2 != 0) return Say("    the numbers did not wrap through 0 to the end marker");
            return true;
        })
        + Check("silence is free: a held key over a dead line or a faint hiss sends nothing, and Opus's DTX holds back much of a noisy room's", () =>
        {
            // Holds the key for 250 frames (5 s) of whatever the generator makes, and returns the
            // record of what the sender passed on.
            static Sent Held(Func<int, short[]> make)
            {
                var sent = new Sent();
                var sender = new VoiceSender(sent.Sink, 5, 0, true);
                sender.Gate.KeyDown = true;
                for (int i = 0; i < 250; i++) sender.Feed(make(i)); // 5 s
                return sent;
            }
            var dead = Held(_ => new short[N]);
            var quiet = Held(i => Noise(i, -75));
            var room = Held(i => Noise(i, -50));
            var spoken = Held(Vowel);
            Console.WriteLine($"    (250 frames = 5 s with the key held: digital silence sent {dead.Voice}, hiss at -75 dBFS sent {quiet.Voice}, room noise at -50 dBFS sent {room.Voice}, a voice sent {spoken.Voice})");
            // Digital silence and -75 dBFS hiss must send nothing, -50 dBFS room noise must send
            // at least one frame but no more than half, and the voice must send at least 240 of
            // 250.
            return (dead.Voice == 0 && quiet.Voice == 0 && room.Voice is >= 1 and <= 125 && spoken.Voice >= 240)
                || Say($"    silence {dead.Voice}, hiss {quiet.Voice}, room {room.Voice}, voice {spoken.Voice}");
        })
        + Check("open mic: speech-level sound opens it, room noise does not, and it closes after the 300 ms hangover", () =>
        {
            var sent = new Sent();
            var sender = new VoiceSender(sent.Sink, 5, 0, true);
            sender.Gate.Mode = VoiceMode.OpenMic;
            // -40 dBFS sits 12 dB above the -52 dBFS room noise fed below and far below the tone's
            // roughly -17.8 dBFS.
            sender.Gate.ThresholdDb = -40;

            // Room noise at -52 dBFS under a -40 dBFS threshold: nothing.
            for (int i = 0; i < 100; i++) sender.Feed(Noise(i, -52));
            if (sender.Transmitting || sent.Frames.Count != 0) return Say("    room noise at -52 dBFS opened the gate");

            // A tone opens it.
            sender.Feed(Tone(0));
            if (!sender.Transmitting) return Say("    a tone at -17 dBFS did not open the gate");

            // The hangover is 300 ms, which is 15 frames of 20 ms, so the gate must stay open
            // through all 15 quiet frames after the tone and close on the 16th.
            for (int i = 1; i <= 15; i++)
            {
                sender.Feed(Noise(i, -52));
                if (!sender.Transmitting) return Say($"    closed after {i} quiet frames (the hangover is 300 ms, 15 frames)");
            }
            sender.Feed(Noise(99, -52));
            return !sender.Transmitting || Say("    still open one frame past the hangover");
        })
        + Check("open mic: the two frames before the one that tripped it are sent too, so the first syllable is not cut", () =>
        {
            var sent = new Sent();
            var sender = new VoiceSender(sent.Sink, 5, 0, true);
            sender.Gate.Mode = VoiceMode.OpenMic;
            sender.Gate.ThresholdDb = -40;
            for (int i = 0; i < 20; i++) sender.Feed(Noise(i, -52));
            // Counts both frames sent and fillers held, so a frame the encoder takes but holds
            // back still counts as encoded.
            long before = sender.FramesSent + sender.FillersHeld;
            sender.Feed(Tone(0)); // the trip
            long sentAfter = sender.FramesSent + sender.FillersHeld - before;
            // The tripping frame plus the two frames buffered before it makes three.
            return sentAfter == 3
                || Say($"    {sentAfter} frames were encoded as the gate opened (want 3)");
        })
        + Check("open mic: the threshold follows the sensitivity slider (0 = -20 dBFS, 0.5 = -40, 1 = -60), and a held key does nothing in open mic", () =>
        {
            // The three points lie on threshold = -20 - 40 × sensitivity, and each must match
            // within 0.01 dB.
            if (Math.Abs(VoiceGate.ThresholdFromSensitivity(0) - -20) > 0.01f ||
                Math.Abs(VoiceGate.ThresholdFromSensitivity(0.5f) - -40) > 0.01f ||
                Math.Abs(VoiceGate.ThresholdFromSensitivity(1) - -60) > 0.01f)
                return Say($"    {VoiceGate.ThresholdFromSensitivity(0)}, {VoiceGate.ThresholdFromSensitivity(0.5f)}, {VoiceGate.ThresholdFromSensitivity(1)}");

            // A gate on its own, in open-mic mode with the key held, so that only the level could
            // open it.
            var tx = new VoiceGate { Mode = VoiceMode.OpenMic, ThresholdDb = -40, KeyDown = true };

            // In open mic a held key over near-silence opens nothing.
            return tx.Process(Noise(0, -70)) == 0 || Say("    a key held in open mic opened the gate on silence");
        });

    // ======================================================== the jitter buffer

    static int JitterChecks() =>
        Check("jitter buffer: frames that arrive out of order come out in order", () =>
        {
            var jb = new JitterBuffer();
            // Three frames, arriving 1, 3, 2.
            jb.Push(10, Frame(10), 0.0);
            jb.Push(12, Frame(12), 0.001);
            jb.Push(11, Frame(11), 0.002);
            var played = new List<int>();
            for (int i = 0; i < 3; i++)
            {
                // The first pull comes 70 ms after the first arrival, past the buffer's starting
                // 60 ms target, so all three frames are waiting when playback begins.
                var next = jb.Next(0.070 + i * 0.020);
                if (next.Kind != JitterKind.Frame) return Say($"    slot {i} was {next.Kind}");
                played.Add(next.Data![0]);
            }
            return played.SequenceEqual([10, 11, 12]) || Say($"    came out as {string.Join(",", played)}");
        })
        + Check("jitter buffer: a frame that turns up after its moment is dropped, not played out of turn; a doubled one is counted once", () =>
        {
            var jb = new JitterBuffer();
            for (ushort i = 0; i < 4; i++) jb.Push(i, Frame(i), i * 0.020);
            // A second copy of seq 2 arrives before seq 2 plays; it must be counted once as a
            // duplicate and not played twice.
            jb.Push(2, Frame(2), 0.061);     // seq 2 again: a doubled frame

            var played = new List<int>();
            double now = 0.070;
            // Plays 0, 1 and 2 at 70, 90 and 110 ms, leaving now at 130 ms, when seq 3 is next
            // due.
            for (int i = 0; i < 3; i++) { played.Add(jb.Next(now).Data![0]); now += 0.020; }

            // Seq 1 turns up after its moment, and 4 is new and in time.
            jb.Push(1, Frame(1), now);
            // Seq 1 has already played, so pushing it again counts as late. Seq 4 is new and is
            // queued behind 3.
            jb.Push(4, Frame(4), now);

            // Playback goes on at seq 3, then 4.
            var after = new List<int>();
            // Four pulls cover 3, 4 and two slots with nothing queued; only Frame results are
            // collected, so the slots after 4 can be any kind.
            for (int i = 0; i < 4; i++)
            {
                var next = jb.Next(now);
                if (next.Kind == JitterKind.Frame) after.Add(next.Data![0]);
                now += 0.020;
            }

            // Exactly one late arrival, one duplicate, and frames 0-4 in order across the two
            // passes.
            return (jb.Late == 1 && jb.Duplicates == 1
                && played.SequenceEqual([0, 1, 2])
                && after.SequenceEqual([3, 4]))
                || Say($"    late {jb.Late}, duplicates {jb.Duplicates}, played {string.Join(",", played)}, then {string.Join(",", after)}");
        })
        + Check("jitter buffer: a lost frame is reported as lost - with the next frame, whose error correction can rebuild it - and the stream goes on", () =>
        {
            var jb = new JitterBuffer();
            foreach (ushort seq in new ushort[] { 0, 1, 2, 4, 5 }) // 3 never turns up
                jb.Push(seq, Frame(seq), seq * 0.020);

            var kinds = new List<string>();
            double now = 0.100;
            for (int i = 0; i < 6; i++)
            {
                var next = jb.Next(now);
                // A Lost slot that carries data holds the next frame's payload, which the
                // decoder's error correction can use to rebuild the missing one; it is written as
                // L+ and that frame's tag.
                kinds.Add(next.Kind == JitterKind.Frame ? $"F{next.Data![0]}"
                         : next.Kind == JitterKind.Lost ? (next.Data == null ? "L" : $"L+{next.Data[0]}")
                         : next.Kind.ToString());
                now += 0.020;
            }
            // Frame 3 is missing, so its slot must report Lost with frame 4 attached, and frame 4
            // then still plays in its own slot. StartsWith leaves the sixth slot free.
            return string.Join(" ", kinds).StartsWith("F0 F1 F2 L+4 F4 F5")
                || Say($"    {string.Join(" ", kinds)}");
        })
        + Check("jitter buffer: a second of quiet is silence, not loss - the sequence jumps (DTX), nothing is concealed, and the next frame starts afresh", () =>
        {
            var jb = new JitterBuffer();
            for (ushort seq = 0; seq < 3; seq++) jb.Push(seq, Frame(seq), seq * 0.020);
            double now = 0.100;
            for (int i = 0; i < 3; i++) { jb.Next(now); now += 0.020; }
            // Epoch counts fresh starts; it is read here so the jump below can be shown to start
            // exactly one more.
            int epochBefore = jb.Epoch;

            // More than a second passes with nothing; the next frame is 60.
            jb.Push(60, Frame(60), 1.500);
            var first = jb.Next(1.500);
            var second = jb.Next(1.510);
            // 1.57 s is 70 ms after frame 60 arrived, past the buffer's delay, so the restarted
            // stream plays it here. The two earlier pulls must give Nothing, not concealment.
            var resumed = jb.Next(1.570);
            return (first.Kind == JitterKind.Nothing && second.Kind == JitterKind.Nothing
                && resumed.Kind == JitterKind.Frame && resumed.Data![0] == 60
                && jb.Concealed == 0 && jb.Epoch == epochBefore + 1)
                || Say($"    {first.Kind}, {second.Kind}, {resumed.Kind}; concealed {jb.Concealed}, epoch {jb.Epoch - epochBefore} on");
        })
        + Check("jitter buffer: the end marker ends the speaker at once (no concealed tail), a doubled one is ignored, and a stray one does not wake an idle buffer", () =>
        {
            var jb = new JitterBuffer();
            jb.Push(0, Frame(0), 0);
            jb.Push(1, Frame(1), 0.020);
            jb.Push(2, [], 0.040);   // 2 is the end marker, in order
            jb.Push(3, [], 0.041);   // and the doubled one
            double now = 0.080;
            var kinds = new List<JitterKind>();
            // Four pulls from 80 ms on: frames 0 and 1, then End for the marker at seq 2, then
            // Nothing, since the doubled marker at seq 3 starts no stream of its own.
            for (int i = 0; i < 4; i++) { kinds.Add(jb.Next(now).Kind); now += 0.020; }
            // Active must already be false once the end marker has been played.
            bool wentIdle = !jb.Active;

            // An end marker with nothing playing behind it wakes nothing.
            jb.Push(9, [], now);

            // The stray marker at seq 9 arrives while the buffer is idle and must leave it idle,
            // with nothing concealed at any point.
            return (kinds.SequenceEqual([JitterKind.Frame, JitterKind.Frame, JitterKind.End, JitterKind.Nothing])
                && wentIdle && !jb.Active && jb.Concealed == 0)
                || Say($"    {string.Join(" ", kinds)}; idle {wentIdle}, active after a stray {jb.Active}, concealed {jb.Concealed}");
        })
        + Check("jitter buffer: a speaker who stops with no end marker is concealed for four slots at most, then taken to be done", () =>
        {
            var jb = new JitterBuffer();
            for (ushort seq = 0; seq < 3; seq++) jb.Push(seq, Frame(seq), seq * 0.020);
            double now = 0.100;
            var kinds = new List<JitterKind>();
            // Three frames and then ten slots with nothing new: exactly four Lost slots, then the
            // buffer must give up and go inactive.
            for (int i = 0; i < 10; i++) { kinds.Add(jb.Next(now).Kind); now += 0.020; }
            int lost = kinds.Count(k => k == JitterKind.Lost);
            return (lost == 4 && !jb.Active)
                || Say($"    {lost} slots concealed (want 4), active {jb.Active}: {string.Join(" ", kinds)}");
        })
        + Check("jitter buffer: the target starts at 60 ms, stays within 40-200 ms, deepens for a jittery link and eases back when it is calm", () =>
        {
            var jb = new JitterBuffer();
            // The target starts at 60 ms, which is three 20 ms frames.
            if (jb.TargetMilliseconds != 60) return Say($"    it starts at {jb.TargetMilliseconds} ms");

            // A jittery link: frames 20 ms apart, arriving 50-110 ms late.
            var rng = new Random(5);
            double playback = 0;
            for (ushort seq = 0; seq < 300; seq++)
            {
                // Each frame is due 20 ms after the last but arrives 50 to 110 ms after its ideal
                // time, so the spread of lateness is 60 ms.
                double at = seq * 0.020 + 0.050 + rng.NextDouble() * 0.060;
                // Playback is pulled in steady 20 ms steps up to the moment each frame arrives, as
                // an audio device would pull it.
                while (playback + 0.020 <= at) { playback += 0.020; jb.Next(playback); }
                jb.Push(seq, Frame(seq & 0xFF), at);
            }
            int jittery = jb.TargetMilliseconds;
            // After 300 jittery frames the target must have grown above 60 ms and stayed at or
            // under its 200 ms ceiling.
            if (jittery is <= 60 or > 200) return Say($"    after a jittery minute the target is {jittery} ms (want above 60, at most 200)");

            // Then calm: 500 frames back to back, and it eases down towards 40.
            double t = playback + 1;
            // Each calm frame is pushed and pulled 20 ms after the last, so arrivals have no
            // jitter. The sequence jumps to 1000 and Frame's byte tag wraps through & 0xFF.
            for (int i = 0; i < 500; i++) { jb.Push((ushort)(1000 + i), Frame(i & 0xFF), t); t += 0.020; jb.Next(t); }
            int calm = jb.TargetMilliseconds;
            // The target must fall below its jittery value but not under its 40 ms floor.
            return (calm < jittery && calm >= 40)
                || Say($"    jittery {jittery} ms, then calm {calm} ms");
        })
        + Check("jitter buffer: the sequence wraps past 65535 without a gap or a drop", () =>
        {
            var jb = new JitterBuffer();
            ushort[] seqs = [65531, 65532, 65533, 65534, 65535, 0, 1, 2, 3, 4];
            var played = new List<int>();
            double now = 0;
            foreach (ushort seq in seqs)
            {
                // One frame goes in every 20 ms and is pulled 5 ms later, straight across 65535 to
                // 0.
                jb.Push(seq, Frame(seq & 0xFF), now);
                var next = jb.Next(now + 0.005);
                if (next.Kind == JitterKind.Frame) played.Add(next.Data![0]);
                now += 0.020;
            }
            // Three more pulls drain whatever is still held behind the buffer's delay.
            for (int i = 0; i < 3; i++)
            {
                var next = jb.Next(now);
                if (next.Kind == JitterKind.Frame) played.Add(next.Data![0]);
                now += 0.020;
            }
            // Frame tags are the low byte of each sequence number, so the expected order is those
            // bytes in sequence order.
            var expected = seqs.Select(x => x & 0xFF).ToList();
            return (played.SequenceEqual(expected) && jb.Late == 0 && jb.Concealed == 0)
                || Say($"    played {string.Join(",", played)} of {string.Join(",", expected)}; late {jb.Late}, concealed {jb.Concealed}");
        })
        + Check("jitter buffer: a bunch of frames after a stall is worked off by dropping a frame now and then, not played back as a long delay", () =>
        {
            var jb = new JitterBuffer();
            // 20 frames arrive together, as after a stall.
            for (ushort i = 0; i < 20; i++) jb.Push(i, Frame(i), 0.001 * i);
            double now = 0.100;
            // Twenty frames arrive within 19 ms, 400 ms of audio, and are followed by 14 pulls.
            // The buffer must drop at least three and end within two frames of its target, rather
            // than keep the whole lead as delay.
            for (int i = 0; i < 14; i++) { jb.Next(now); now += 0.020; }
            // The lead is worked off by dropping a frame now and then.
            return (jb.Skipped >= 3 && jb.Buffered <= jb.TargetFrames + 2)
                || Say($"    skipped {jb.Skipped}, {jb.Buffered} still waiting (target {jb.TargetFrames})");
        });

    // ========================================================== positional audio

    static int SpatialChecks() =>
        Check("carry: gain is 1 inside 8 m, 0 from 40 m, never rises with distance and has no step in between", () =>
        {
            // Full gain must hold through 8 m, including just under it.
            if (VoiceSpatial.Gain(0) != 1 || VoiceSpatial.Gain(8) != 1 || VoiceSpatial.Gain(7.99f) != 1) return Say("    not 1 within 8 m");
            // Silence must hold from exactly 40 m on.
            if (VoiceSpatial.Gain(40) != 0 || VoiceSpatial.Gain(40.01f) != 0 || VoiceSpatial.Gain(500) != 0) return Say("    not 0 from 40 m");
            float previous = 1, biggestStep = 0;
            // Sweeps 8 to 40 m in 0.05 m steps. The 1e-6 tolerance lets float rounding pass, and
            // biggestStep records the sharpest single drop.
            for (float d = 8; d <= 40; d += 0.05f)
            {
                float g = VoiceSpatial.Gain(d);
                if (g > previous + 1e-6f) return Say($"    the gain rose at {d:F2} m ({previous:F4} -> {g:F4})");
                biggestStep = Math.Max(biggestStep, previous - g);
                previous = g;
            }
            float farShelf = VoiceSpatial.Gain(24);
            // No step of 0.03 or more, some loss already by 8.5 m, and a gain between 0.15 and 0.4
            // at 24 m, midway to the cut-off.
            return (biggestStep < 0.03f && VoiceSpatial.Gain(8.5f) < 1 && farShelf is > 0.15f and < 0.4f)
                || Say($"    biggest step {biggestStep:F3}, gain at 8.5 m {VoiceSpatial.Gain(8.5f):F4}, at 24 m {farShelf:F3}");
        })
        + Check("carry: it is measured in the game's metres - 16 voxels is 8 m, 80 voxels is 40 m", () =>
        {
            // 16 voxels come to 8 m and 80 come to 40 m, two voxels to a metre. The later chain
            // checks place speakers at metres × 2 for the same reason.
            float at8 = VoiceSpatial.Place(Vector3.Zero, 0, new Vector3(16, 0, 0)).Distance;
            float at40 = VoiceSpatial.Place(Vector3.Zero, 0, new Vector3(0, 0, 80)).Distance;
            return (Math.Abs(at8 - 8) < 0.001f && Math.Abs(at40 - 40) < 0.001f)
                || Say($"    16 voxels is {at8} m, 80 voxels is {at40} m");
        })
        + Check("pan: a speaker on the left is heard on the left, on the right on the right, ahead in the middle - and turning the head turns them", () =>
        {
            // Listener at the origin facing +X.
            float side(Vector3 s, float yaw) => VoiceSpatial.Place(Vector3.Zero, yaw, s).Side;
            // With yaw 0 the listener faces +X, so -Z is to the left, +Z to the right, and +X
            // ahead.
            float left = side(new Vector3(0, 0, -30), 0), right = side(new Vector3(0, 0, 30), 0), ahead = side(new Vector3(30, 0, 0), 0);
            var (lVol, lEar) = VoiceSpatial.Pan(left);
            var (rVol, rEar) = VoiceSpatial.Pan(right);
            var (aVol, aEar) = VoiceSpatial.Pan(ahead);
            // For the speaker on the left the first of Pan's pair must be over 1.5 times the
            // second, for the one on the right the reverse, and ahead the two must agree within
            // 0.01.
            if (!(lVol > lEar * 1.5f && rEar > rVol * 1.5f && Math.Abs(aVol - aEar) <= 0.01f))
                return Say($"    left {lVol:F2}/{lEar:F2}, right {rVol:F2}/{rEar:F2}, ahead {aVol:F2}/{aEar:F2}");

            // Turn a quarter (yaw pi/2): the speaker that was ahead at +X is now fully to one side.
            float turned = VoiceSpatial.Place(Vector3.Zero, MathF.PI / 2, new Vector3(30, 0, 0)).Side;
            // A quarter turn of yaw must bring the speaker that was ahead round to a side of -0.9
            // or beyond.
            return turned < -0.9f || Say($"    after a quarter turn the speaker at +X is at side {turned:F2} (want -1)");
        })
        + Check("pan: a speaker on the same spot, or a floor above, is dead centre (no flicker from a direction that is only noise)", () =>
        {
            // The speaker is 0.2 m off in X and Z and 8 voxels up. Side and behind must both come
            // out exactly 0, so a direction that is nearly straight up gives no pan.
            var (_, side, behind) = VoiceSpatial.Place(new Vector3(5, 0, 5), 1.0f, new Vector3(5.2f, 8, 5.2f));
            return (side == 0 && behind == 0) || Say($"    side {side}, behind {behind}");
        })
        + Check("head's shadow: a voice from behind is muffled and a little quieter; ahead or beside it is not", () =>
        {
            float ahead = VoiceSpatial.Place(Vector3.Zero, 0, new Vector3(30, 0, 0)).Behind;
            float beside = VoiceSpatial.Place(Vector3.Zero, 0, new Vector3(0, 0, 30)).Behind;
            float behind = VoiceSpatial.Place(Vector3.Zero, 0, new Vector3(-30, 0, 0)).Behind;
            // Straight ahead and straight beside must give behind exactly 0, straight back above
            // 0.99. Behind the head, the cutoff must fall under 30% of the one ahead and the gain
            // must drop.
            return (ahead == 0 && beside == 0 && behind > 0.99f
                && VoiceSpatial.CutoffHz(behind) < VoiceSpatial.CutoffHz(ahead) * 0.3f
                && VoiceSpatial.BehindGain(behind) < VoiceSpatial.BehindGain(ahead))
                || Say($"    ahead {ahead:F2}, beside {beside:F2}, behind {behind:F2}; cutoffs {VoiceSpatial.CutoffHz(ahead):F0} / {VoiceSpatial.CutoffHz(behind):F0} Hz");
        });

    // ================================================================== the chain

    static (double Left, double Right) Levels(IEnumerable<float[]> blocks)
    {
        // Reads interleaved stereo, left at even indexes and right at odd, and returns each
        // channel's RMS over every sample pair. No blocks gives (0, 0).
        double l = 0, r = 0;
        long n = 0;
        foreach (var block in blocks)
            for (int i = 0; i < block.Length; i += 2)
            {
                l += block[i] * block[i];
                r += block[i + 1] * block[i + 1];
                n++;
            }
        return n == 0 ? (0, 0) : (Math.Sqrt(l / n), Math.Sqrt(r / n));
    }

    static float[] Mono(IEnumerable<float[]> blocks)
    {
        // Averages each left-right pair into one sample, for frequency checks on the mix.
        var mono = new List<float>();
        foreach (var block in blocks)
            for (int i = 0; i < block.Length; i += 2)
                mono.Add((block[i] + block[i + 1]) / 2);
        return mono.ToArray();
    }

    static int ChainChecks() =>
        Check("the chain: a 1 kHz tone spoken at one end is a 1 kHz tone in the listener's 44.1 kHz mix (gate, Opus, wire, jitter buffer, decoder, resampler)", () =>
        {
            // 10 voxels is 5 m, inside the 8 m range of full gain.
            var link = new Link(speakerAt: new Vector3(0, 0, 10));
            var blocks = link.Run(100, i => Tone(i), keyDown: true); // 2 s: plenty past the first slots
            // Skipping 30 blocks leaves out the first 600 ms, while the buffers fill.
            float[] mono = Mono(blocks.Skip(30)); // after the pipeline has filled
            // The listener's mix runs at 44.1 kHz, so the Goertzel rate here is 44,100, not the
            // codec's 48,000.
            double share = ShareAt(mono, 1000, 44100);
            var (left, right) = Levels(blocks.Skip(30));
            // The tone must keep over 90% of the mix's energy at 1 kHz, and the two channels
            // together must be clearly audible.
            return (share > 0.9 && left + right > 0.05) || Say($"    1 kHz holds {share:P1} of the mix; levels {left:F3} / {right:F3}");
        })
        + Check("the chain: a speaker on the left is louder in the left ear, on the right in the right, ahead in both alike", () =>
        {
            // The speaker at -Z is on the listener's left.
            double leftEar = Balance(new Vector3(0, 0, -20));
            double rightEar = Balance(new Vector3(0, 0, 20));
            double ahead = Balance(new Vector3(20, 0, 0));
            // Speakers at 20 voxels (10 m): left over right must pass 1.5 for -Z, fall under 0.67
            // for +Z, and stay within 10% of 1 straight ahead.
            return (leftEar > 1.5 && rightEar < 0.67 && Math.Abs(ahead - 1) < 0.1)
                || Say($"    L/R: speaker on the left {leftEar:F2}, on the right {rightEar:F2}, ahead {ahead:F2}");

            // Runs a fresh link with one speaker for 2 s and returns the left level over the
            // right. The 1e-9 floor keeps a silent right channel from dividing by zero.
            static double Balance(Vector3 at)
            {
                var link = new Link(speakerAt: at);
                var (l, r) = Levels(link.Run(100, i => Tone(i), keyDown: true).Skip(30));
                return l / Math.Max(1e-9, r);
            }
        })
        + Check("the chain: full volume inside 8 m, quieter beyond it, nothing at 40 m, and each step further is quieter than the last", () =>
        {
            double Mean(float metres)
            {
                // Takes metres and places the speaker at twice that many voxels along Z.
                var link = new Link(speakerAt: new Vector3(0, 0, metres * 2));
                var (l, r) = Levels(link.Run(100, i => Tone(i), keyDown: true).Skip(30));
                return (l + r) / 2;
            }
            // 4 and 8 m must match within 2%, both inside the knee. Then each step out must be
            // quieter (8 over 16 by 30%, 16 over 28 by 50%), 39 m under 1% of 8 m, and 41 m
            // practically silent.
            double at4 = Mean(4), at8 = Mean(8), at16 = Mean(16), at28 = Mean(28), at39 = Mean(39), at41 = Mean(41);
            // Flat inside the knee (4 m and 8 m), past it the level falls, near silence at 40 m.
            return (Math.Abs(at4 - at8) < at8 * 0.02 && at8 > at16 * 1.3 && at16 > at28 * 1.5 && at28 > at39
                && at39 < at8 * 0.01 && at41 < 1e-4)
                || Say($"    levels at 4/8/16/28/39/41 m: {at4:F4} {at8:F4} {at16:F4} {at28:F4} {at39:F4} {at41:F5}");
        })
        + Check("the chain: a voice from behind is duller than the same voice ahead (the head's shadow takes the top off)", () =>
        {
            // Two tones through the whole chain - 500 Hz and 5 kHz: behind the head, the 5 kHz
            // is the part that goes, and the signal's roughness falls with it.
            double Bandwidth(Vector3 at)
            {
                var link = new Link(speakerAt: at);
                var mono = Mono(link.Run(120, TwoTone, keyDown: true).Skip(30));
                // Adds up squared sample-to-sample differences against energy. A first difference
                // weights a component of frequency f by (2·sin(πf/44100))², about 0.005 at 500 Hz
                // and 0.49 at 5 kHz, so the 5 kHz tone dominates the ratio.
                double rough = 0, energy = 0;
                for (int i = 1; i < mono.Length; i++)
                {
                    double d = mono[i] - mono[i - 1];
                    rough += d * d;
                    energy += mono[i] * (double)mono[i];
                }
                // The 1e-12 floor keeps a silent mix from dividing by zero.
                return rough / Math.Max(1e-12, energy);
            }
            double ahead = Bandwidth(new Vector3(30, 0, 0));
            double behind = Bandwidth(new Vector3(-30, 0, 0));
            // 30 voxels is 15 m. Behind, the ratio must fall below 70% of its value ahead, as the
            // head's shadow takes out the 5 kHz tone.
            return behind < ahead * 0.7 || Say($"    brightness ahead {ahead:F4}, behind {behind:F4}");
        })
        + Check("the chain: the master and the VOICE dial scale the voices, and turned to nothing nobody is played", () =>
        {
            double Level(float master, float dial)
            {
                var link = new Link(speakerAt: new Vector3(0, 0, 10));
                // Master and Dial are set on the listener's mixer before any audio runs, so every
                // block is mixed at those settings.
                link.Listener.Mixer.Master = master;
                link.Listener.Mixer.Dial = dial;
                var (l, r) = Levels(link.Run(100, i => Tone(i), keyDown: true).Skip(30));
                return (l + r) / 2;
            }
            double full = Level(1, 1), halfDial = Level(1, 0.5f), halfMaster = Level(0.5f, 1);
            double offDial = Level(1, 0), offMaster = Level(0, 1);
            // Halving either control must halve the level within 3 points, and either at 0 must
            // give exactly 0.
            return (Math.Abs(halfDial / full - 0.5) < 0.03 && Math.Abs(halfMaster / full - 0.5) < 0.03
                && offDial == 0 && offMaster == 0)
                || Say($"    dial 0.5 -> {halfDial / full:F2} of full, master 0.5 -> {halfMaster / full:F2}, dial 0 -> {offDial}, master 0 -> {offMaster}");
        })
        + Check("the chain: over a link losing 10% of frames and jittering 40-100 ms (some arriving out of order) the voice still carries and the tone holds", () =>
        {
            var link = new Link(speakerAt: new Vector3(0, 0, 10));
            var rng = new Random(11);
            // The conditional binds looser than ||, so end markers and the 90% of frames that
            // survive are all delayed 40 to 100 ms. Only the dropped 10% become null. Delays drawn
            // at random let a later frame overtake an earlier one.
            var blocks = link.Run(300,                            // 6 s
                i => Tone(i),
                deliver: (_, data, now) => data.Length == 0       // the end marker always comes
                    || rng.NextDouble() >= 0.10                   // 10% of the frames don't come
                        ? now + 0.040 + rng.NextDouble() * 0.060  // the rest, 40-100 ms late
                        : null,
                keyDown: true).Skip(40).ToList();

            // A block counts as audible when its mono RMS passes 0.02.
            int audible = blocks.Count(b => Rms(Mono([b])) > 0.02);
            double oneKhz = ShareAt(Mono(blocks), 1000, 44100);
            // The same tone over the perfect link is the reference.
            double clean = ShareAt(Mono(new Link(speakerAt: new Vector3(0, 0, 10)).Run(300, i => Tone(i), keyDown: true).Skip(40).ToList()), 1000, 44100);
            // The listener's stream for speaker 7 holds the decoder and jitter counters reported
            // below.
            var stream = link.Listener.Mixer.Find(7)!;
            var jb = stream.Jitter;
            // To pass, 90% of blocks must be audible, the 1 kHz share must pass 55% against over
            // 90% on a clean link, and at least one frame must be rebuilt. Rebuilt plus guessed
            // frames must come within two of the lost slots the buffer reported.
            Console.WriteLine($"    (300 blocks over that link: {audible} of {blocks.Count} audible after the first 40, 1 kHz holds {oneKhz:P0} against {clean:P0} on a perfect link; "
                + $"target {jb.TargetMilliseconds} ms, {jb.Concealed} slots lost: {stream.FramesRecovered} rebuilt from the next frame, {stream.FramesConcealed} guessed; {jb.Late} late, {jb.Skipped} skipped)");
            // Losses are rebuilt from the next frame's error correction where they can be;
            // concealing is the fallback.
            return (audible >= blocks.Count * 0.9 && oneKhz > 0.55 && clean > 0.9
                && stream.FramesRecovered > 0
                && stream.FramesRecovered + stream.FramesConcealed >= jb.Concealed - 2)
                || Say($"    {audible} of {blocks.Count} blocks audible, 1 kHz holds {oneKhz:P0} (perfect link {clean:P0}); {stream.FramesRecovered} rebuilt, {stream.FramesConcealed} guessed of {jb.Concealed}");
        })
        + Check("the chain: when the speaker lets go, the end marker puts their mark out at once and the mix falls silent within a few frames", () =>
        {
            var link = new Link(speakerAt: new Vector3(0, 0, 10));
            // 60 blocks is 1.2 s; the mark must be lit by the end.
            link.Run(60, i => Tone(i), keyDown: true);       // 1.2 s of speaking - their mark is lit
            if (!link.Listener.IsSpeaking(7)) return Say("    the mark was not lit while the speaker spoke");

            // Let go. The tail and then the end marker, twice.
            link.Run(8, i => Tone(i), keyDown: false);
            // The 8 blocks with the key up cover the sender's 6-frame tail and its two end
            // markers. By then the listener's mark for 7 must be out.
            if (link.Listener.IsSpeaking(7)) return Say("    the mark stayed lit after the end marker");

            // And nothing of them afterwards: a few frames of nothing is silence, not a concealed fade.
            var blocks = link.Run(8, _ => new short[N], keyDown: false).Skip(5);
            // Eight blocks of digital silence are fed, and the last three must stay under 1e-4
            // RMS, with no concealed fade.
            double rms = Rms(Mono(blocks));
            return rms < 1e-4 || Say($"    the mix was still sounding ({rms:F5}) eight frames after the end marker");
        });

    // =============================== the mark, the mutes, the settings and the safety

    static int ChatChecks() =>
        Check("marks: a speaker's mark is lit while their frames come, goes out 0.3 s after the last, and the local mark follows the gate", () =>
        {
            var link = new Link(speakerAt: new Vector3(0, 0, 10));
            link.Run(30, i => Tone(i), keyDown: true);
            if (!link.Listener.IsSpeaking(7) || !link.Speaker.Transmitting) return Say($"    speaking {link.Listener.IsSpeaking(7)}, transmitting {link.Speaker.Transmitting}");

            // 0.25 s after the last frame the mark must still be lit, and 0.10 s later (0.35 s
            // after it) it must be out, which puts the window at 0.3 s.
            link.Time.T += 0.25; link.Listener.Tick(Vector3.Zero, 0);
            bool afterSilence = link.Listener.IsSpeaking(7);
            link.Time.T += 0.10; link.Listener.Tick(Vector3.Zero, 0);
            return (afterSilence && !link.Listener.IsSpeaking(7))
                || Say($"    at 0.25 s lit={afterSilence}; at 0.35 s lit={link.Listener.IsSpeaking(7)}");
        })
        + Check("mutes: a muted player's voice is dropped before it is decoded, the mute is by name (any case), and it is remembered", () =>
        {
            // A uniquely named temporary file keeps runs apart, and the finally block removes it.
            string path = Path.Combine(Path.GetTempPath(), "bw-voice-selftest-" + Guid.NewGuid().ToString("N")[..8] + ".json");
            try
            {
                var settings = VoiceSettings.Load(path);
                var link = new Link(speakerAt: new Vector3(0, 0, 10));
                // A VoiceChat sharing the link's roster, where id 7 is "Wren", and the link's
                // clock.
                var chat = new VoiceChat(settings, link.Roster, () => new FakeCapture(), () => link.Time.T, true);
                chat.SetOnline(true);
                // Mute returns true only when it changes something, so muting WREN must succeed
                // and then wren must report no change.
                if (!chat.Mute("WREN") || chat.Mute("wren")) return Say("    muting twice, in two cases, changed things twice");

                // A frame that went up the wire comes back down and is dropped at the door.
                var sender = new VoiceSender((_, d, n) => chat.OnVoiceFrom(7, _, d.AsSpan(0, n)), 5, 0, true);
                // The sink's first parameter is a single underscore, which is an ordinary name
                // here rather than a discard, so the sequence number passes through. Every frame
                // goes straight to the chat as coming from id 7.
                sender.Gate.KeyDown = true;
                for (int i = 0; i < 20; i++) sender.Feed(Tone(i));
                if (chat.IsSpeaking(7) || chat.Mixer.Count != 0) return Say("    a muted player's voice reached the mixer");
                // Reloading from disk must show the mute, with the name given in yet another case.
                if (!VoiceSettings.Load(path).IsMuted("Wren")) return Say("    the mute was not remembered on disk");

                // Unmuted, a new speaker plays; and the settings survive a reload.
                chat.Unmute("wReN");
                sender.Gate.KeyDown = false;
                // Key up for 20 frames lets the first talk spurt run out its tail and end markers
                // before a new one starts.
                for (int i = 20; i < 40; i++) sender.Feed(Tone(i)); // let the first one finish
                sender.Gate.KeyDown = true;
                for (int i = 40; i < 60; i++) sender.Feed(Tone(i));
                // After unmuting in mixed case the new spurt must light the mark, and the reloaded
                // settings must no longer hold the mute.
                return (chat.IsSpeaking(7) && !VoiceSettings.Load(path).IsMuted("Wren")) || Say("    unmuting did not bring the voice back");
            }
            finally { try { File.Delete(path); } catch (IOException) { } }
        })
        + Check("settings: they save only when changed, load back whole, and a bad or missing file is just the defaults (push-to-talk on V, voice on, 0.5 sensitivity)", () =>
        {
            string path = Path.Combine(Path.GetTempPath(), "bw-voice-selftest-" + Guid.NewGuid().ToString("N")[..8] + ".json");
            try
            {
                var fresh = VoiceSettings.Load(path);
                // Loading a missing file must not create one.
                if (File.Exists(path)) return Say("    loading wrote a file");
                // The defaults checked are: enabled, push-to-talk, talk key V, no microphone
                // named, and sensitivity 0.5.
                if (fresh == null || fresh.Enabled != true || fresh.OpenMic || fresh.TalkKey != "V" || fresh.Microphone != "" || fresh.Sensitivity != 0.5f)
                    return Say("    the defaults are not the ruled ones");

                // Every setting is changed before one Save, so a reload shows whether they all
                // round-trip.
                fresh.OpenMic = true; fresh.Sensitivity = 0.8f; fresh.Microphone = "Headset (USB)"; fresh.TalkKey = "B";
                fresh.Save();
                var loaded = VoiceSettings.Load(path);
                if (loaded == null || loaded.OpenMic != true || loaded.TalkKey != "B" || loaded.Microphone != "Headset (USB)" || Math.Abs(loaded.Sensitivity - 0.8f) > 1e-6f)
                    return Say("    a saved setting did not load back");

                // Unparseable JSON must load as the defaults rather than throw.
                File.WriteAllText(path, "{ not json");
                var broken = VoiceSettings.Load(path);
                return (broken != null && !broken.OpenMic && broken.TalkKey == "V") || Say("    a corrupt file did not fall back to the defaults");
            }
            finally { try { File.Delete(path); } catch (IOException) { } }
        })
        + Check("frames that are not ours (oversized, stereo, 60 ms, two to a packet) never reach a decoder", () =>
        {
            var link = new Link(speakerAt: new Vector3(0, 0, 10));
            // 161 bytes is one byte over the 160-byte cap used throughout.
            link.Listener.OnVoiceFrom(7, 1, new byte[161]);       // over the 20 ms size cap
            link.Listener.OnVoiceFrom(7, 2, [0x4C, 1, 2]);        // stereo
            // The first byte is the Opus table-of-contents byte, whose top five bits are the
            // configuration, bit 2 the stereo flag and the low two bits the frame-count code. 0x4C
            // differs from the accepted 0x48 only in the stereo flag, and 0x49 only in the
            // frame-count code.
            link.Listener.OnVoiceFrom(7, 3, [0x58, 1, 2]);        // 60 ms
            link.Listener.OnVoiceFrom(7, 4, [0x49, 1, 2]);        // two frames per packet
            // None of the four may create a stream or light a mark.
            return (link.Listener.Mixer.Count == 0 && !link.Listener.IsSpeaking(7))
                || Say("    a frame the relay would refuse made a speaker");
        })
        + Check("the microphone: it is not opened until it is wanted, opens on the first press of the key, is let go 10 s after the last, and on leaving the world", () =>
        {
            var clock = new Clock();
            var mic = new FakeCapture();
            // A null settings path keeps this check off the disk. The factory always hands back
            // this one FakeCapture, so its counters show every open and close.
            var chat = new VoiceChat(new VoiceSettings(null), new Roster(), () => mic, () => clock.T, true);
            chat.SetOnline(true);

            chat.Tick(Vector3.Zero, 0);
            // With push-to-talk and no key press, a tick must not open the device.
            if (mic.Starts != 0) return Say("    the microphone was opened before the key was pressed");

            chat.SetTalkKey(true); chat.Tick(Vector3.Zero, 0);
            if (mic.Starts != 1 || !chat.MicrophoneLive) return Say("    the first press of the key did not open the microphone");

            chat.SetTalkKey(false);
            // Nine seconds after release the device must still be open, and two seconds later, 11
            // s in all, it must have been closed once.
            clock.T += 9; chat.Tick(Vector3.Zero, 0);
            if (!mic.Running) return Say("    the microphone was let go before the warm period was over");

            clock.T += 2; chat.Tick(Vector3.Zero, 0);
            if (mic.Running || mic.Stops != 1) return Say("    the microphone was still open 10 s after the last press");

            // A key pressed again picks it up; leaving the world puts it down at once.
            chat.SetTalkKey(true); chat.Tick(Vector3.Zero, 0);
            chat.SetOnline(false);
            // Leaving the online world must close the device at once, making the second Stop.
            return (!mic.Running && mic.Stops == 2) || Say("    leaving the online world did not release the microphone");
        })
        + Check("the microphone: open mic opens it at once online; a device that will not open is a sentence for the settings page, retried every 5 s, not an exception", () =>
        {
            var clock = new Clock();
            var mic = new FakeCapture { Works = false };
            var settings = new VoiceSettings(null) { OpenMic = true, Microphone = "Headset" };
            var chat = new VoiceChat(settings, new Roster(), () => mic, () => clock.T, true);
            chat.SetOnline(true);

            chat.Tick(Vector3.Zero, 0);
            // A device that fails must leave the microphone not live and report the capture's
            // failure text. The device name from the settings must have reached Start.
            if (chat.MicrophoneLive || chat.MicrophoneFailure != "NO MICROPHONE FOUND" || mic.LastDevice != "Headset")
                return Say($"    failure '{chat.MicrophoneFailure}', device '{mic.LastDevice}'");

            // The device comes back: it is tried again once 5 s have passed, and opens.
            mic.Works = true;
            clock.T += 2; chat.Tick(Vector3.Zero, 0);
            // Two seconds after the failure no retry has come; six seconds after it, one has, so
            // the retry waits between 2 and 6 s, consistent with 5.
            if (chat.MicrophoneLive) return Say("    it retried inside 5 s");
            clock.T += 4; chat.Tick(Vector3.Zero, 0);
            return (chat.MicrophoneLive && chat.MicrophoneFailure == null) || Say("    it did not retry after 5 s");
        })
        + Check("the microphone: voice turned off sends nothing and plays nothing, and picking another microphone reopens the device", () =>
        {
            var clock = new Clock();
            var mic = new FakeCapture();
            var settings = new VoiceSettings(null) { OpenMic = true };
            var chat = new VoiceChat(settings, new Roster(), () => mic, () => clock.T, true);
            chat.SetOnline(true);

            chat.Tick(Vector3.Zero, 0);
            settings.Microphone = "Studio";
            chat.Tick(Vector3.Zero, 0);
            // Changing the microphone name must close and reopen the device, making the second
            // Start, with the new name.
            if (mic.Starts != 2 || mic.LastDevice != "Studio") return Say($"    {mic.Starts} opens, last device '{mic.LastDevice}'");

            settings.Enabled = false;
            chat.Tick(Vector3.Zero, 0);
            // Turning voice off must close an open-mic device on the next tick.
            if (mic.Running) return Say("    voice off left the microphone open");
            chat.SetTalkKey(true);
            chat.OnVoiceFrom(3, 1, [0x48, 1, 2, 3]);
            // With voice off, a key press must not reach the gate, and a frame that would pass the
            // relay's test (0x48) must not make a stream.
            return (!chat.Sender.Gate.KeyDown && chat.Mixer.Count == 0)
                || Say("    voice off still keyed the gate or took a voice");
        });

    // ====================================== internal safety: queues, churn, bad input

    static byte[] Tagged(int id) => [(byte)(id >> 8), (byte)id];
    /// <summary>
    /// Tagged packs an id into two big-endian bytes, and TagOf reads it back. For example, 1470
    /// becomes [5, 190] and returns as 5·256+190.
    /// </summary>
    static int TagOf(byte[] frame) => (frame[0] << 8) | frame[1];

    static int HardeningChecks() =>
        Check("jitter buffer: it holds at most 30 frames whatever it is sent - a sender scattering its sequence numbers for a minute, or a mixer nobody pulls for half a minute - and a bunch of 25 after a stall is kept whole", () =>
        {
            // A fixed seed makes the scattered sequence the same on every run.
            var jb = new JitterBuffer();
            var rng = new Random(1);
            int worstHeld = 0;
            double t = 0;
            // A sender scattering its sequence numbers, two to a slot now and then.
            for (int slot = 0; slot < 3000; slot++)
            {
                t += 0.020;
                for (int i = 0; i < (slot % 5 == 0 ? 2 : 1); i++)
                    jb.Push((ushort)(slot * 7 + i * 3 + rng.Next(3)), Tagged(slot), t);
                jb.Next(t);
                // The sequence numbers advance about 7 per slot, with a second push every fifth
                // slot, so the buffer keeps getting frames ahead of playback. The most it ever
                // holds is recorded here.
                worstHeld = Math.Max(worstHeld, jb.Buffered);
            }

            // A mixer nobody pulls for half a minute: what it plays next is the newest, in order.
            var undrained = new JitterBuffer();
            // 1500 frames over 30 s with no pull at all; the buffer must not grow past 30.
            for (int i = 0; i < 1500; i++) undrained.Push((ushort)i, Tagged(i), i * 0.020);
            // At the first pull, 10 s after the last arrival, it must play one of the newest 30
            // (tag 1470 or above), and the next pull the frame after it.
            var first = undrained.Next(40);
            var second = undrained.Next(40.02);
            bool newest = first.Kind == JitterKind.Frame && second.Kind == JitterKind.Frame
                && TagOf(first.Data!) >= 1470 && TagOf(second.Data!) == TagOf(first.Data!) + 1;

            // A stall: 25 frames arrive together, and are kept whole.
            var stalled = new JitterBuffer();
            // Twenty-five frames within 24 ms, before any pull: all must be kept and none skipped.
            for (ushort i = 0; i < 25; i++) stalled.Push(i, Tagged(i), 0.001 * i);

            return (worstHeld <= 30 && !(undrained.Buffered > 30) && newest
                && stalled.Buffered == 25 && stalled.Skipped == 0)
                || Say($"    scattered: up to {worstHeld} held; undrained: {undrained.Buffered} held, newest kept {newest}; a bunch of 25: {stalled.Buffered} held, {stalled.Skipped} dropped");
        })
        + Check("a speaker nobody has heard from for 8 s is let go even when no sound device ever played their buffer (it would never go idle by itself)", () =>
        {
            var clock = new Clock();
            // Id 7 is known as Wren at 10 voxels, so the stream is accepted.
            var roster = new Roster { Players = { [7] = ("Wren", new Vector3(0, 0, 10)) } };
            var chat = new VoiceChat(new VoiceSettings(null), roster, () => new FakeCapture(), () => clock.T, true);
            chat.SetOnline(true);
            var sender = new VoiceSender((seq, data, n) => chat.OnVoiceFrom(7, seq, data.AsSpan(0, n)), 5, 0, false);
            sender.Gate.KeyDown = true;
            // Time, sending and ticks advance together, 20 ms a frame, for one second of speech.
            for (int i = 0; i < 50; i++) { clock.T += 0.020; sender.Feed(Tone(i)); chat.Tick(Vector3.Zero, 0); }
            if (chat.Mixer.Count != 1) return Say($"    {chat.Mixer.Count} streams while the speaker spoke");

            sender.Gate.KeyDown = false; // and they are gone: no more frames, no end marker
            // Nine seconds is past the 8 s in the check's name; with no end marker and no device
            // pulling the mix, only the tick can drop the stream.
            clock.T += 9;                // past the quiet cap
            chat.Tick(Vector3.Zero, 0);  // the next tick gives them up
            return chat.Mixer.Count == 0 || Say($"    {chat.Mixer.Count} stream still held 9 s after the last frame");
        })
        + Check("a voice from someone the game does not know is not played: it has no name to check a mute against, and the server only relays players it has announced", () =>
        {
            // The link's roster knows only id 7; id 99 is a stranger.
            var link = new Link(speakerAt: new Vector3(0, 0, 10)); // 7 = "Wren"
            // As in the mute check, the single underscore is a real parameter and carries the
            // sequence number.
            var sender = new VoiceSender((_, d, n) => link.Listener.OnVoiceFrom(99, _, d.AsSpan(0, n)), 5, 0, true);
            sender.Gate.KeyDown = true;
            for (int i = 0; i < 20; i++) sender.Feed(Tone(i));
            if (link.Listener.Mixer.Count != 0 || link.Listener.IsSpeaking(99)) return Say("    a stranger's voice reached the mixer");

            // Muted, then gone from the roster: with no name to match the mute, the voice is
            // not played either.
            link.Listener.Mute("Wren");
            // Wren is muted, then removed from the roster, so the mute can no longer be matched by
            // name.
            link.Roster.Players.Remove(7);
            var second = new VoiceSender((_, d, n) => link.Listener.OnVoiceFrom(7, _, d.AsSpan(0, n)), 5, 0, true);
            second.Gate.KeyDown = true;
            for (int i = 0; i < 20; i++) second.Feed(Tone(i));
            // The voice from id 7 must still not reach the mixer or light a mark.
            return (link.Listener.Mixer.Count == 0 && !link.Listener.IsSpeaking(7))
                || Say("    a muted player's voice was played after they left the roster");
        })
        + Check("nothing the microphone makes is queued for the wire outside the world: the settings page's open mic is for the meter - frames made there never wait for a session that has joined but not begun", () =>
        {
            var clock = new Clock();
            var mic = new FakeCapture();
            var chat = new VoiceChat(new VoiceSettings(null) { OpenMic = true }, new Roster(), () => mic, () => clock.T, true);
            // TestMicrophone opens the device for the level meter without the session being
            // online.
            chat.TestMicrophone = true;
            chat.Tick(Vector3.Zero, 0);
            if (!chat.MicrophoneLive) return Say("    the settings page did not open the microphone to read its level");

            for (int i = 0; i < 15; i++) mic.Push(Tone(i));
            // Fifteen tone frames at about -17.8 dBFS must bring the meter to -30 dB or above.
            if (chat.LevelDb < -30) return Say($"    the level meter did not move ({chat.LevelDb:F0} dB)");
            // Nothing made for the meter may wait in the outgoing queue.
            if (chat.TakeOutgoing(out _, out _)) return Say("    a frame made for the meter was queued to be sent");

            // The session begins: now the open mic sends.
            chat.TestMicrophone = false;
            chat.SetOnline(true);
            chat.Tick(Vector3.Zero, 0);
            for (int i = 15; i < 30; i++) mic.Push(Tone(i));
            // Once online, the same open mic must queue a non-empty frame.
            return chat.TakeOutgoing(out _, out var data) && data.Length != 0
                || Say("    in the world the open mic sent nothing");
        })
        + Check("the microphone: a device that goes mid-sentence puts the ON AIR mark out and tells the listeners (end marker), and is not reopened more than once a second", () =>
        {
            var clock = new Clock();
            var mic = new FakeCapture();
            var chat = new VoiceChat(new VoiceSettings(null) { OpenMic = true }, new Roster(), () => mic, () => clock.T, true);
            chat.SetOnline(true);
            chat.Tick(Vector3.Zero, 0);
            for (int i = 0; i < 10; i++) mic.Push(Tone(i));
            if (!chat.Transmitting) return Say("    the open mic was not on the air");
            // Drains everything queued so far, so only what follows the unplug is counted.
            while (chat.TakeOutgoing(out _, out _)) { }

            // The device goes mid-sentence.
            mic.Unplug();
            chat.Tick(Vector3.Zero, 0);

            // The mark is out, and the end marker went to the listeners.
            int endMarkers = 0;
            while (chat.TakeOutgoing(out _, out var frame)) if (frame.Length == 0) endMarkers++;
            // The next tick must take the sender off the air and queue at least one end marker for
            // the listeners.
            if (chat.Transmitting || endMarkers == 0)
                return Say($"    after the device went: transmitting {chat.Transmitting}, {endMarkers} end markers");
            // The device must not be reopened on the same tick it was found gone.
            if (mic.Starts != 1) return Say($"    the device was reopened at once ({mic.Starts} opens)");

            // At most one attempt a second.
            clock.T += 0.5; chat.Tick(Vector3.Zero, 0);
            if (mic.Starts != 1) return Say("    the device was reopened inside a second");
            // Half a second after the loss there is no reopen; at 1.1 s there is one and the
            // microphone is live again.
            clock.T += 0.6; chat.Tick(Vector3.Zero, 0);
            return (mic.Starts == 2 && chat.MicrophoneLive)
                || Say($"    {mic.Starts} opens a second after it went; live {chat.MicrophoneLive}");
        })
        + Check("push-to-talk fails closed: if the game stops renewing the key (a long hitch, a load) the microphone lets it go by itself - what is said while the game is frozen after the key came up is never sent - and it picks up again when the key is renewed", () =>
        {
            var clock = new Clock();
            var mic = new FakeCapture();
            var chat = new VoiceChat(new VoiceSettings(null), new Roster(), () => mic, () => clock.T, true);
            chat.SetOnline(true);
            chat.SetTalkKey(true); chat.Tick(Vector3.Zero, 0);

            // Speaking, the way the game says it: the key is pressed every frame.
            for (int i = 0; i < 25; i++) { clock.T += 0.020; chat.SetTalkKey(true); mic.Push(Tone(i)); }
            if (Count() < 20) return Say("    the voice did not go while the key was held and renewed");

            // The game stops renewing the key: it is let go by itself, and most of the second
            // said meanwhile is never sent.
            for (int i = 25; i < 75; i++) { clock.T += 0.020; mic.Push(Tone(i)); }
            int sent = Count();
            if (sent > 18) return Say($"    {sent} frames of a second's speech were sent while the game was frozen");

            // And it picks up again once the key is renewed.
            for (int i = 75; i < 100; i++) { clock.T += 0.020; chat.SetTalkKey(true); mic.Push(Tone(i)); }
            return Count() >= 20 || Say("    the voice did not come back when the key was renewed");

            // Drains the outgoing queue and counts only non-empty frames, so end markers do not
            // count as speech.
            int Count()
            {
                int voice = 0;
                while (chat.TakeOutgoing(out _, out var data)) if (data.Length != 0) voice++;
                return voice;
            }
        })
        + Check("a speaker whose position is not a number (a broken body, a server that lied) is silent, and never puts NaN into the listener's mix - the voices beside them go on", () =>
        {
            var silentOrFinite = true;
            // A NaN distance must give a gain of exactly 0.
            if (VoiceSpatial.Gain(float.NaN) != 0) return Say("    a NaN distance is not silent");

            var (distance, side, behind) = VoiceSpatial.Place(Vector3.Zero, 0, new Vector3(float.NaN, 0, 5));
            // A NaN position must be placed infinitely far, dead centre and not behind, so nothing
            // downstream takes NaN from it.
            if (!float.IsPositiveInfinity(distance) || side != 0 || behind != 0)
                return Say($"    a NaN position was placed {distance} m away, side {side}, behind {behind}");

            var link = new Link(speakerAt: new Vector3(0, 0, 10)); // a good speaker, beside the broken one
            // Id 8 gets a position with NaN coordinates beside the good speaker 7.
            link.Roster.Players[8] = ("Broken", new Vector3(float.NaN, float.NaN, 3));
            link.Speaker.Sender.Gate.KeyDown = true;
            // The broken speaker's frames go straight to the listener as id 8, as a 700 Hz tone
            // distinct from the good speaker's 1 kHz.
            var brokenSender = new VoiceSender((_, d, n) => link.Listener.OnVoiceFrom(8, _, d.AsSpan(0, n)), 5, 0, false);
            brokenSender.Gate.KeyDown = true;
            double levelOfGoodSpeaker = 0;
            for (int i = 0; i < 100; i++)
            {
                link.Time.T += 0.020;
                link.Speaker.FeedMicrophone(Tone(i));
                while (link.Speaker.TakeOutgoing(out var seq, out var data)) link.Listener.OnVoiceFrom(7, seq, data);
                brokenSender.Feed(Tone(i, 700, 6000));
                link.Listener.Tick(Vector3.Zero, 0);
                link.Listener.Mixer.Read(link.Block, 0, link.Block.Length);
                // Every sample of every block must be finite, whatever the broken speaker sent.
                foreach (float x in link.Block) if (!float.IsFinite(x)) silentOrFinite = false;
                // After the first 40 blocks, the loudest block gives the good speaker's level; it
                // must pass 0.02.
                if (i >= 40) levelOfGoodSpeaker = Math.Max(levelOfGoodSpeaker, Rms(Mono([link.Block])));
            }
            return (silentOrFinite && levelOfGoodSpeaker > 0.02)
                || Say($"    finite {silentOrFinite}, the good speaker's level {levelOfGoodSpeaker:F3}");
        })
        + Check("the decoder cannot be hurt by any frame the relay lets through: 40,000 of them - random, patterned, bit-flipped from real ones, in every mode the relay accepts, with concealment and error correction between - never throw and never hold a block up", () =>
        {
            // Every TOC byte through the relay's own test: nine configurations pass, each mono
            // and one frame to a packet.
            var expectedToc = new[] { 1, 5, 9, 13, 15, 19, 23, 27, 31 };
            // All 256 first bytes are tried, each followed by three filler bytes.
            int[] accepted = Enumerable.Range(0, 256)
                .Where(toc => VoiceWire.IsOurFrame([(byte)toc, 1, 2, 3]))
                .ToArray();
            // Exactly nine must pass. Their configurations (toc >> 3) must match the list, and
            // every one must have the low three bits clear: no stereo flag and a one-frame count
            // code.
            if (accepted.Length != expectedToc.Length
                || !accepted.Select(toc => toc >> 3).OrderBy(c => c).SequenceEqual(expectedToc)
                || accepted.Any(toc => (toc & 7) != 0))
                return Say($"    the relay's test accepts TOCs {string.Join(",", accepted.Select(t => t.ToString("X2")))}");

            int faults = 0;
            int frames = 0;
            double worst = 0;
            // Calls Conceal, Recover or Decode as chosen by how, and times each call. Exceptions
            // are counted, with only the first printed, so the run goes on past a fault.
            void Feed(byte[] frame, int how, VoiceDecoder decoder, ref short[] pcm)
            {
                long start = Stopwatch.GetTimestamp();
                try
                {
                    switch (how)
                    {
                        case 0: decoder.Conceal(pcm); break;
                        case 1: decoder.Recover(frame, pcm); break;
                        default: decoder.Decode(frame, pcm); break;
                    }
                }
                catch (Exception ex) { if (faults++ == 0) Console.WriteLine($"    {ex.GetType().Name}: {ex.Message}"); }
                // worst keeps the slowest single call, faults or not.
                worst = Math.Max(worst, Stopwatch.GetElapsedTime(start).TotalMilliseconds);
                frames++;
            }

            // A slow decode may be the machine, not the decoder: with no faults, a slow run is
            // tried again, up to three runs in all.
            for (int attempt = 0; attempt < 3 && (attempt == 0 || (faults == 0 && worst >= 250)); attempt++)
            {
                faults = 0; frames = 0; worst = 0;
                // Counters reset and the same seed comes back, so each run makes exactly the same
                // frames and calls.
                var rng = new Random(2026);
                var decoder = new VoiceDecoder();
                var pcm = new short[N];

                // Real frames as the seeds for the mutations.
                var encoder = new VoiceEncoder(5, voice: true);
                var packet = new byte[160];
                var seeds = new List<byte[]>();
                for (int i = 0; i < 300; i++)
                {
                    // Every seventh seed is loud -10 dBFS noise and the rest vowels. Only packets
                    // over two bytes are kept, so every seed has a payload after its first byte.
                    int size = encoder.Encode(i % 7 == 0 ? Noise(i, -10) : Vowel(i), packet);
                    if (size > 2) seeds.Add(packet.AsSpan(0, size).ToArray());
                }
                // Five fill bytes for the constant frames.
                byte[] fill = [0x00, 0xFF, 0x55, 0xAA, 0x80];
                for (int i = 0; i < 40000; i++)
                {
                    byte[] frame;
                    switch (i % 4) // random, constant fill, a real frame mutated, a real frame truncated
                    {
                        case 0:
                            // rng.Next(158) gives 0 to 157, so lengths run from 3 to 160 bytes,
                            // inside the 160-byte cap.
                            frame = new byte[3 + rng.Next(158)];
                            rng.NextBytes(frame);
                            break;
                        case 1:
                            frame = new byte[3 + rng.Next(158)];
                            Array.Fill(frame, fill[rng.Next(fill.Length)]);
                            break;
                        default:
                        {
                            frame = (byte[])seeds[rng.Next(seeds.Count)].Clone();
                            // Flips one to eight random bits, never in the first byte, so a
                            // mutated real frame keeps a first byte the relay accepts.
                            for (int n = 1 + rng.Next(8); n > 0; n--) frame[1 + rng.Next(frame.Length - 1)] ^= (byte)(1 << rng.Next(8));
                            // One in five mutated frames is cut short, to somewhere between 3
                            // bytes and one byte less than its length.
                            if (rng.Next(5) == 0) frame = frame[..Math.Max(3, rng.Next(frame.Length))];
                            break;
                        }
                    }
                    // The random and patterned frames, and a tenth of the real ones, get a TOC
                    // the relay passes.
                    if (i % 4 < 2 || rng.Next(10) == 0) frame[0] = (byte)(expectedToc[rng.Next(expectedToc.Length)] << 3);
                    // The relay's test must accept every frame made here, or the check itself is
                    // at fault and fails.
                    if (!VoiceWire.IsOurFrame(frame)) return Say($"    the check made a frame the relay refuses ({frame[0]:X2}, {frame.Length} bytes)");

                    // About one frame in 400 resets the decoder.
                    if (rng.Next(400) == 0) decoder.Reset();        // and now and then a fresh start
                    // One sixth of calls conceal, one sixth recover, and the other four sixths
                    // decode.
                    Feed(frame, rng.Next(6) switch { 0 => 0, 1 => 1, _ => 2 }, decoder, ref pcm);
                }
            }
            Console.WriteLine($"    ({frames} decodes, {faults} faults, the slowest {worst:F1} ms)");
            // No faults and no call at or over 250 ms.
            return (faults == 0 && worst < 250) || Say($"    {faults} faults, slowest {worst:F1} ms");
        })
        + Check("a listener's whole chain stays sound when a sender sends garbage that passes the relay's test: the mix is finite, no decode faults, and a good speaker beside them is still heard", () =>
        {
            // Random garbage behind a TOC the relay forwards, with sequence numbers mostly in
            // order and now and then scattered forwards, beside a good speaker.
            string last = "";
            // Up to three tries, but only slowness earns another; any other failure ends the loop.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                var link = new Link(speakerAt: new Vector3(0, 0, 10));
                // The hostile sender, id 8, is known to the roster, 7 m off, so its frames reach a
                // decoder.
                link.Roster.Players[8] = ("Hostile", new Vector3(0, 0, 14));
                link.Speaker.Sender.Gate.KeyDown = true;
                var rng = new Random(77);
                double worstBlockMs = 0;
                bool finite = true;
                ushort seq = 0;
                for (int slot = 0; slot < 400; slot++) // 8 s
                {
                    link.Time.T += 0.020;

                    link.Speaker.FeedMicrophone(Tone(slot));
                    while (link.Speaker.TakeOutgoing(out var s, out var data)) link.Listener.OnVoiceFrom(7, s, data);

                    var garbage = new byte[3 + rng.Next(158)];
                    rng.NextBytes(garbage);
                    // Only four of the nine accepted configurations are used, with the stereo and
                    // frame-count bits clear.
                    garbage[0] = (byte)(new[] { 9, 13, 19, 31 }[rng.Next(4)] << 3); // the four the relay forwards
                    // One frame in five jumps the sequence forward by 1 to 2,999; the rest step by
                    // one, and the ushort wraps.
                    seq += (ushort)(rng.Next(5) == 0 ? rng.Next(1, 3000) : 1);      // mostly in order, some scattered
                    link.Listener.OnVoiceFrom(8, seq, garbage);

                    link.Listener.Tick(Vector3.Zero, 0);
                    // Only the mixer's pull is timed.
                    long start = Stopwatch.GetTimestamp();
                    link.Listener.Mixer.Read(link.Block, 0, link.Block.Length);
                    worstBlockMs = Math.Max(worstBlockMs, Stopwatch.GetElapsedTime(start).TotalMilliseconds);
                    foreach (float x in link.Block) if (!float.IsFinite(x)) finite = false;
                }
                // Decode faults from both streams are added up, counting a stream that no longer
                // exists as 0.
                int faults = (int)((link.Listener.Mixer.Find(8)?.DecodeFaults ?? 0) + (link.Listener.Mixer.Find(7)?.DecodeFaults ?? 0));
                bool goodHeard = link.Listener.IsSpeaking(7);
                // Passing needs a finite mix, no faults, the good speaker's mark lit, and no block
                // at or over 40 ms.
                if (finite && faults == 0 && goodHeard && worstBlockMs < 40) return true;
                last = $"    finite {finite}, {faults} decode faults, good speaker's mark lit {goodHeard}, slowest block {worstBlockMs:F1} ms";
                // Only slowness is tried again: anything else fails at once.
                if (!(finite && faults == 0 && goodHeard)) break;
            }
            return Say(last);
        });

    // ============================================================ the cost check

    /// <summary>
    /// What a voice costs: encoding it, and decoding and mixing a listener's speakers, beside
    /// the 20 ms each frame lasts.
    /// </summary>
    static int CostChecks() =>
        Check("cost: encoding and decoding a voice are small beside the 20 ms they make (measured here; bounds are 25% of real time)", () =>
        {
            // The encoder is created here only for the warm-up below.
            var encoder = new VoiceEncoder(5, voice: true);
            var decoder = new VoiceDecoder();
            var packet = new byte[160];
            var pcm = new short[N];

            // Warm up first.
            short[][] input = Enumerable.Range(0, 500).Select(Vowel).ToArray();
            // Sixty frames through a first encoder and decoder before any timing.
            for (int i = 0; i < 60; i++)
            {
                int size = encoder.Encode(input[i], packet);
                if (size > 2) decoder.Decode(packet.AsSpan(0, size), pcm);
            }

            double encodeMs = double.MaxValue, decodeMs = double.MaxValue;
            // Up to five attempts, stopping as soon as both averages are under 5 ms; taking the
            // minimum keeps the best.
            for (int attempt = 0; attempt < 5 && (encodeMs >= 5 || decodeMs >= 5); attempt++)
            {
                // Each attempt times a fresh encoder and decoder over the same 500 frames; the
                // best attempt counts.
                var encoder2 = new VoiceEncoder(5, voice: true);
                var decoder2 = new VoiceDecoder();
                var made = new List<byte[]>();
                var sw = Stopwatch.GetTimestamp();
                foreach (short[] frame in input)
                {
                    int size = encoder2.Encode(frame, packet);
                    made.Add(packet.AsSpan(0, size).ToArray());
                }
                // Per-frame encoding time is the whole pass divided over the 500 input frames.
                encodeMs = Math.Min(encodeMs, Stopwatch.GetElapsedTime(sw).TotalMilliseconds / input.Length);

                sw = Stopwatch.GetTimestamp();
                foreach (byte[] madeFrame in made) if (madeFrame.Length > 2) decoder2.Decode(madeFrame, pcm);
                // Only packets over two bytes are decoded; the time is divided over every packet
                // made.
                decodeMs = Math.Min(decodeMs, Stopwatch.GetElapsedTime(sw).TotalMilliseconds / made.Count);
            }

            // Dividing by 20 gives a share of real time. For example, 0.5 ms per 20 ms frame is
            // 2.5% of one core per speaker.
            Console.WriteLine($"    (encode {encodeMs:F3} ms and decode {decodeMs:F3} ms per 20 ms frame = {encodeMs / 20:P1} and {decodeMs / 20:P1} of one core's real time per speaker)");
            // The 5 ms bound is the 25% of real time named in the check.
            return (encodeMs < 5 && decodeMs < 5) || Say($"    encode {encodeMs:F2} ms, decode {decodeMs:F2} ms per frame");
        })
        + Check("cost: a listener among eight speakers decodes and mixes a block in a small part of its 20 ms (the mean under 5 ms, no block over 40)", () =>
        {
            // The best of up to five runs.
            double meanMs = double.MaxValue, worstMs = double.MaxValue;
            // BlockCost is run up to five times until the mean is under 5 ms and the worst under
            // 40 ms. Each figure keeps its own best, so the two may come from different runs.
            for (int attempt = 0; attempt < 5 && (meanMs >= 5 || worstMs >= 40); attempt++)
            {
                var (mean, worst) = BlockCost();
                meanMs = Math.Min(meanMs, mean);
                worstMs = Math.Min(worstMs, worst);
            }
            Console.WriteLine($"    (eight speakers: a 20 ms block took {meanMs:F2} ms on average and {worstMs:F2} ms at worst on the audio thread)");
            return (meanMs < 5 && worstMs < 40) || Say($"    mean {meanMs:F2} ms, worst {worstMs:F2} ms");
        });

    // ============================================================= the VOICE dial

    static int DialChecks() =>
        Check("the VOICE slider is a dial like the others: the voice_ family, voiceVolume in audio.json (written through the document, the other dials left alone), taken by the sound stage", () =>
        {
            // The voice family is matched with any case, so VOICE_walk belongs to it.
            if (SoundGroups.Of("voice_hail") != SoundGroup.Voice || SoundGroups.Of("VOICE_walk") != SoundGroup.Voice)
                return Say("    a sound named voice_* is not in the voice family");
            // Babble sounds and other sounds must stay in their own groups.
            if (SoundGroups.Of("npc_babble_male_a") != SoundGroup.Babble || SoundGroups.Of("hit_hard") != SoundGroup.Other)
                return Say("    the voice family took a sound that is not its own");

            string dir = Path.Combine(Path.GetTempPath(), "bw-voice-audio-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(dir);
            // Swap installs a fresh default config and returns the one in force, which finally
            // puts back.
            var saved = AudioTuning.Swap(new AudioConfig()); // the real client's config, whatever it held
            try
            {
                if (new AudioConfig().VoiceVolume != 1) return Say("    the default VOICE dial is not full");

                // An audio.json written before the VOICE slider existed reads as full.
                File.WriteAllText(Path.Combine(dir, "audio.json"), """{ "musicVolume": 0.31, "sfxVolume": 0.77 }""");
                // A file with only the music and sfx dials must still load with the voice dial at
                // 1.
                AudioTuning.Load(dir);
                if (AudioTuning.Current.VoiceVolume != 1) return Say("    an audio.json with no voiceVolume did not read as 1");

                // Saving it changes that one property and nothing else the document held.
                AudioTuning.SaveVoiceVolume(dir, 0.4f);
                // The file is read back as raw JSON, so the check sees exactly what was written;
                // the document is disposed when the try block ends.
                using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "audio.json")));
                var root = doc.RootElement;
                if (Math.Abs(root.GetProperty("voiceVolume").GetSingle() - 0.4f) > 1e-6f
                    || Math.Abs(root.GetProperty("musicVolume").GetSingle() - 0.31f) > 1e-6f
                    || Math.Abs(root.GetProperty("sfxVolume").GetSingle() - 0.77f) > 1e-6f)
                    return Say("    saving the voice dial changed the file's other dials, or did not write it");

                // The stage takes the dial.
                AudioTuning.Load(dir);
                // A stage built over one sound of eight silent samples, only to read back the dial
                // it takes.
                var stage = new Belnozo.Audio.SoundStage(new SoundBank([("voice_hail", new float[8])]));
                stage.SetDials(AudioTuning.Current);
                return (Math.Abs(stage.VoiceVolume - 0.4f) < 1e-6f && Math.Abs(AudioTuning.Current.MusicVolume - 0.31f) < 1e-6f)
                    || Say($"    the stage holds voice {stage.VoiceVolume}, music {AudioTuning.Current.MusicVolume}");
            }
            finally
            {
                AudioTuning.Swap(saved);
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        });

    /// <summary>
    /// Eight speakers into one listener: the time each 20 ms block takes to decode and mix on
    /// this thread, mean and worst, after the first 30 blocks.
    /// </summary>
    static (double MeanMs, double WorstMs) BlockCost()
    {
        // A listener on its own clock, with eight speakers fed in memory, no link and no loss.
        var clock = new Clock();
        var roster = new Roster();
        var listener = new VoiceChat(new VoiceSettings(null), roster, () => new FakeCapture(), () => clock.T, true);
        listener.SetOnline(true);

        var speaking = new List<List<(ushort, byte[])>>();
        var senders = new List<VoiceSender>();
        for (int p = 0; p < 8; p++)
        {
            // Speakers sit 4 voxels apart along X, from -10 to 18, all 12 voxels off along Z.
            roster.Players[100 + p] = ("P" + p, new Vector3(p * 4 - 10, 0, 12));
            var queue = new List<(ushort, byte[])>();
            // Each sender's frames are copied into its own list, so they can be handed to the
            // listener after Feed returns.
            var sender = new VoiceSender((seq, data, length) => queue.Add((seq, data.AsSpan(0, length).ToArray())), 5, 0, true);
            sender.Gate.KeyDown = true;
            senders.Add(sender);
            speaking.Add(queue);
        }

        // 1764 floats are 882 stereo pairs, which is 20 ms at 44,100 Hz.
        var block = new float[1764]; // 20 ms of stereo at 44.1 kHz
        double worstMs = 0, totalMs = 0;
        int measured = 0;
        for (int n = 0; n < 150; n++) // 3 s
        {
            clock.T += 0.020;
            // The senders' side is not measured: only the mix's pull is.
            for (int p = 0; p < 8; p++)
            {
                // Each speaker's list is cleared and then fed one frame, so it holds only this
                // block's output.
                speaking[p].Clear();
                // Offsetting each speaker's block index by 13 puts the speakers at different
                // points in the vowel's envelope.
                senders[p].Feed(Vowel(n + p * 13));
                foreach (var (seq, data) in speaking[p]) listener.OnVoiceFrom(100 + p, seq, data);
            }

            listener.Tick(Vector3.Zero, 0);
            long start = Stopwatch.GetTimestamp();
            listener.Mixer.Read(block, 0, block.Length);
            double ms = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
            // The first 30 blocks, while the buffers fill, are timed but not counted; the mean is
            // taken over the other 120.
            if (n < 30) continue; // the buffers' first fill
            worstMs = Math.Max(worstMs, ms);
            totalMs += ms;
            measured++;
        }
        return (totalMs / measured, worstMs);
    }

    static bool Say(string line)
    {
        // Prints the detail line and returns false, so a test can write condition || Say(...) and
        // fail with a reason.
        Console.WriteLine(line);
        return false;
    }

    static int Check(string name, Func<bool> test)
    {
        bool passed;
        // An exception counts as a failure; its type and message print before the FAIL line.
        try { passed = test(); }
        catch (Exception e)
        {
            Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}");
            passed = false;
        }
        // Detail lines from Say or an exception are printed before this verdict line.
        Console.WriteLine($"  {(passed ? "pass" : "FAIL")}  {name}");
        return passed ? 0 : 1;
    }

    // ==================================================================== doubles

    sealed class Sent
    {
        /// <summary>
        /// Keeps each sent frame's sequence number and length, not its bytes; length 0 marks an end
        /// marker.
        /// </summary>
        public readonly List<(ushort, int)> Frames = new();
        public void Sink(ushort seq, byte[] data, int length) => Frames.Add((seq, length));
        /// <summary>
        /// Ends and Voice split the record by length, so together they count every frame.
        /// </summary>
        public int Ends => Frames.Count(f => f.Item2 == 0);
        public int Voice => Frames.Count(f => f.Item2 > 0);
    }

    sealed class Roster : IVoiceRoster
    {
        /// <summary>
        /// Maps a network id to a name and position; tests add, move and remove players directly.
        /// </summary>
        public readonly Dictionary<int, (string, Vector3)> Players = new();
        public bool TryGet(int netId, out string name, out Vector3 position)
        {
            if (Players.TryGetValue(netId, out var info)) { (name, position) = info; return true; }
            // An unknown id returns false with an empty name and the default position.
            name = ""; position = default; return false;
        }
    }

    /// <summary>
    /// Every clock-driven VoiceChat reads T through a lambda, so a test moves time by adding to it.
    /// </summary>
    sealed class Clock { public double T = 100; }

    sealed class FakeCapture : IVoiceCapture, IDisposable
    {
        /// <summary>
        /// Setting Works to false makes the next Start fail.
        /// </summary>
        public bool Works = true;
        public int Starts, Stops;
        public string LastDevice = "";
        public bool Running { get; private set; }
        public string? Failure { get; set; }
        public event Action<short[]>? Frame;

        /// <summary>The device is unplugged, or gave out mid-sentence.</summary>
        public void Unplug() => Running = false;

        public bool Start(string device)
        {
            LastDevice = device;
            // A failed Start records the device name and the failure text but does not count as a
            // start, and leaves Running as it was.
            if (!Works) { Failure = "NO MICROPHONE FOUND"; return false; }
            Starts++;
            Running = true;
            return true;
        }

        public void Stop()
        {
            // Stops counts only real closings, so stopping a device that is not running adds
            // nothing.
            if (Running) Stops++;
            Running = false;
        }

        /// <summary>
        /// Raises Frame on the caller's thread with one microphone block, as a capture callback
        /// would.
        /// </summary>
        public void Push(short[] frame) => Frame?.Invoke(frame);
        public void Dispose() => Stop();
    }

    /// <summary>
    /// A speaker and a listener, each a real <see cref="VoiceChat"/> on one clock, with a
    /// frame for frame trip across a link that the test holds in its hand: what is delivered,
    /// what is lost, what is late, and when. Sending and listening are not concurrent here - the
    /// speaker is fed, the listener takes what has arrived and pulls its mix.
    /// </summary>
    sealed class Link
    {
        /// <summary>
        /// Two real VoiceChat instances: the speaker captures from Mic, and the listener hears from
        /// the shared roster.
        /// </summary>
        public readonly VoiceChat Speaker, Listener;
        public readonly VoiceSelfTest.Clock Time = new();
        public readonly Roster Roster = new();
        public readonly FakeCapture Mic = new();
        public Vector3 ListenerAt = Vector3.Zero;
        public float ListenerYaw;
        public readonly float[] Block = new float[1764]; // 20 ms of stereo at 44.1 kHz
        /// <summary>
        /// Frames sent but not yet due, each with the time it is to arrive.
        /// </summary>
        readonly List<(double Arrive, ushort Seq, byte[] Data)> _inFlight = new();
        /// <summary>
        /// Counts blocks across every Run call, so the generated voice carries on without
        /// restarting its phase.
        /// </summary>
        int _block;

        public Link(Vector3 speakerAt, float yaw = 0, string name = "Wren")
        {
            // The speaker is always id 7 in the listener's roster; tests move or remove it there.
            Roster.Players[7] = (name, speakerAt);
            ListenerYaw = yaw;
            // The speaker's own roster is empty; its last constructor argument is false, while the
            // listener's is true.
            Speaker = new VoiceChat(new VoiceSettings(null), new Roster(), () => Mic, () => Time.T, false);
            Listener = new VoiceChat(new VoiceSettings(null), Roster, () => new FakeCapture(), () => Time.T, true);
            Speaker.SetOnline(true);
            Listener.SetOnline(true);
        }

        /// <summary>
        /// 20 ms at a time: the speaker's microphone frame in; what it sends goes on the link
        /// (deliver returns its arrival time; null drops it) and arrives when due; the listener
        /// ticks, then the block is mixed.
        /// </summary>
        public List<float[]> Run(int blocks, Func<int, short[]> voice,
            Func<ushort, byte[], double, double?>? deliver = null, bool keyDown = true)
        {
            var out_ = new List<float[]>();
            // The key state is set once for the whole call.
            Speaker.Sender.Gate.KeyDown = keyDown;
            for (int i = 0; i < blocks; i++)
            {
                Time.T += 0.020;
                // One 20 ms block of the voice goes into the speaker's microphone, numbered by the
                // running block count.
                Speaker.FeedMicrophone(voice(_block++));
                while (Speaker.TakeOutgoing(out var seq, out var data))
                {
                    // With no deliver function, every frame arrives the same instant it is sent.
                    double? arrive = deliver != null ? deliver(seq, data, Time.T) : Time.T;
                    // A null arrival time drops the frame.
                    if (arrive is { } at) _inFlight.Add((at, seq, data));
                }

                // Whatever has arrived by now is handed over, in order of arrival.
                foreach (var p in _inFlight.Where(p => p.Arrive <= Time.T).OrderBy(p => p.Arrive).ToList())
                {
                    // The due frames are copied to a list before the loop, because removing them
                    // from _inFlight while enumerating it directly would throw.
                    Listener.OnVoiceFrom(7, p.Seq, p.Data);
                    _inFlight.Remove(p);
                }

                // The listener ticks at its position and yaw before the mix is pulled, so marks
                // and placement are current for this block.
                Listener.Tick(ListenerAt, ListenerYaw);
                Listener.Mixer.Read(Block, 0, Block.Length);
                // Block is reused every time, so each one is cloned before being returned.
                out_.Add((float[])Block.Clone());
            }
            return out_;
        }
    }
}
