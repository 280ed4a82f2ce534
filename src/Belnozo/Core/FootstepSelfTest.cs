using Belnozo.Audio;
using Belnozo.World;
using System.Numerics;

namespace Belnozo.Core
{
    /// <summary>
    /// Offline soak for sounds asked for ahead of time: does a step land with its foot, and, the
    /// negative, is a sound called back before it is heard silently dropped.
    ///
    /// A simulated device reads the SoundStage in fixed blocks on a clock of its own. The player is
    /// stepped over simulated ground, and the moments its feet land are compared with the moments its
    /// steps are heard.
    /// </summary>
    public static class FootstepSelfTest
    {
        public static int Run()
        {
            var failures = 0;

            failures += Check("a sound is heard exactly the latency after it is asked for, wherever in a block the ask falls", PlacedOnItsSample);
            failures += Check("a sound sent ahead is heard on its moment; one sent too late, the latency after the ask", SentAheadLandsOnTime);
            failures += Check("a sound called back before it begins is never heard; one already sounding plays out", CallBack);
            failures += Check("a device that went quiet does not hold a sound for as long as it was gone, and is followed again after", StaleClockHoldsNothing);
            failures += Check("every walking step is heard as its foot lands, none twice and none missed", WalkLandsOnFeet);
            failures += Check("every sprinting step is heard as its foot lands, none twice and none missed", SprintLandsOnFeet);
            failures += Check("on a ragged frame rate too", RaggedFramesLandOnFeet);
            failures += Check("the steps come as evenly as the stride, with no beat of their own", EvenAsTheStride);
            failures += Check("a step on stone rings on the same moment it thuds; one on grass only thuds", StoneRingsWithTheThud);
            failures += Check("a jump takes the coming step with it, and the steps after the landing are heard", JumpCallsTheStepBack);
            failures += Check("a rider's feet are on the machine: no step is heard while riding, and every one on foot again", RiderTakesNoSteps);
            failures += Check("the first steps from standing, and into and out of a sprint, are heard near their feet", ChangesOfPace);

            Console.WriteLine(failures == 0 ? "All footstep checks passed." : $"{failures} footstep check(s) FAILED.");
            return failures;
        }

        private static int Check(string what, Func<bool> check)
        {
            bool ok;
            // A check that throws counts as failed and the run goes on to the next.
            try { ok = check(); }
            catch (Exception ex)
            {
                Console.WriteLine($"    threw {ex.GetType().Name}: {ex.Message}");
                ok = false;
            }
            finally { Sfx.Override = null; Sfx.LeadOverride = null; }
            Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + what);
            return ok ? 0 : 1;
        }

        private static bool Fail(string why)
        {
            Console.WriteLine("    " + why);
            return false;
        }

        /// <summary>
        /// Every frame count and moment below derives from this rate, so the checks follow whatever
        /// format the engine plays at.
        /// </summary>
        private static readonly int Rate = AudioEngine.Format.SampleRate;
        /// <summary>
        /// One block is 20 ms of frames; at 48000 Hz that would be 960 frames.
        /// </summary>
        private static readonly int BlockFrames = Rate * 20 / 1000;
        private static double BlockSeconds => 0.02;
        /// <summary>
        /// A frame read now leaves the speaker three blocks later, so HeardAt adds this to a
        /// frame's read moment.
        /// </summary>
        private static double ReadAhead => 3 * BlockSeconds;

        /// <summary>
        /// A listener with a clock of its own: it can be asked for a block at any moment of it, and
        /// whatever sits under a moment stands for what came out while it was awake.
        /// </summary>
        private sealed class Device
        {
            public readonly SoundStage Stage;
            public double Now;

            /// <summary>
            /// The clock this device has: the moment of the frame at <see cref="StartFrame"/>.
            /// </summary>
            public double Start;

            public long StartFrame;
            private readonly List<float> _heard = new();

            public Device(string sound = "click")
            {
                // The sound is a single sample at full level, so its first heard frame is exactly
                // the frame it was placed on.
                var click = new float[48];
                click[0] = 1f;
                Stage = new SoundStage(new SoundBank([(sound, click)]));
                Stage.WallClock = () => Now;
            }

            public long Frames => _heard.Count;

            /// <summary>
            /// Reads blocks back to back until the next one the device needed would begin after the given
            /// moment, which is where the wait between reads lands.
            /// </summary>
            public void PumpTo(double t)
            {
                while (OnTime(Frames) <= t) Ask();
                // The wall clock is left at the asked moment, which may fall part way into the
                // next block.
                Now = t;
            }

            /// <summary>
            /// Asks for the next block, the given time after the moment it was due.
            /// </summary>
            public void Ask(double late = 0)
            {
                Now = OnTime(Frames) + late;
                // The block is interleaved stereo, two floats a frame, so its length is twice the
                // frame count.
                var block = new float[BlockFrames * 2];
                Stage.Read(block, 0, block.Length);
                // Only the left sample of each frame is kept, so one entry of _heard is one frame.
                for (var i = 0; i < block.Length; i += 2) _heard.Add(block[i]);
            }

            /// <summary>
            /// The device's moment for a frame counts from StartFrame at Start, so moving both
            /// models a clock that jumped.
            /// </summary>
            public double OnTime(long frame) => Start + (frame - StartFrame) / (double)Rate;
            public double HeardAt(long frame) => OnTime(frame) + ReadAhead;

            public void Click(double at, float seconds = 0)
            {
                Now = at;
                Stage.Update(0.05f);
                if (seconds > 0f) Stage.PlayIn("click", seconds); else Stage.Play("click");
            }

            public int ClickIn(double at, float seconds)
            {
                Now = at;
                Stage.Update(0.05f);
                return Stage.PlayIn("click", seconds);
            }

            /// <summary>
            /// Where the audible clicks of the whole run begin, as frames: the first frame of each run
            /// of heard samples.
            /// </summary>
            public List<long> Clicks()
            {
                var at = new List<long>();
                for (var i = 0; i < _heard.Count; i++)
                    if (_heard[i] > 0.0001f && (i == 0 || _heard[i - 1] <= 0.0001f)) at.Add(i);
                return at;
            }
        }

        private sealed class Ears : ISoundSink
        {
            public readonly List<(string Name, double At, int Ticket)> Asked = new();
            public readonly HashSet<int> CalledBack = new();
            public double Now;
            private int _tickets;

            public void Play(string name, float volume = 1, float pitch = 1)
                => Asked.Add((name, Now + Sfx.Lead, 0));

            public void PlayAt(string name, Vector3 position, float volume = 1f, float pitch = 1)
                => Asked.Add((name, Now + Sfx.Lead, 0));

            public int PlayIn(string name, float seconds, float volume = 1f, float pitch = 1)
            {
                // A sound asked for sooner than the lead is heard a lead after the ask. Tickets
                // start at 1, so ticket 0 always marks a plain Play.
                Asked.Add((name, Now + Math.Max(seconds, Sfx.Lead), ++_tickets));
                return _tickets;
            }

            public void Cancel(int ticket)
            {
                foreach (var (_, at, stamp) in Asked)
                    if (stamp == ticket && ticket != 0 && at > Now) CalledBack.Add(ticket);
            }

            /// <summary>The moments a sound was heard, ordered, those called back unheard excepted.</summary>
            public List<double> Heard(string name)
                => Asked.Where(a => a.Name == name && !CalledBack.Contains(a.Ticket)).Select(a => a.At).OrderBy(a => a).ToList();
        }

        /// <summary>Ground the player walks on: air above a level, then a block the tests choose, stone below.</summary>
        private sealed class Ground : IVoxelSource
        {
            private readonly BlockType _top;
            public Ground(BlockType top) => _top = top;
            public BlockType GetBlock(int wx, int wy, int wz) => wy > 63 ? BlockType.Air : wy == 63 ? _top : BlockType.Stone;
            public bool IsLoaded(int wx, int wy, int wz) => true;
        }

        /// <summary>
        /// What the player was asked to do this frame.
        /// </summary>
        private readonly record struct Ask(bool Move, bool Sprint, bool Jump = false, bool Ride = false);

        private static bool PlacedOnItsSample()
        {
            var device = new Device();
            var asked = new List<double>();
            var worst = 0.0;
            // Every third block is asked for 10 ms late, so the wall clock and the device's clock
            // drift apart between reads.
            for (var i = 0; i < 12; i++) device.Ask(i % 3 == 1 ? 0.01 : 0);
            for (var n = 0; n < 40; n++)
            {
                // Stepping by 0.37 of a block spreads the asks through it: 0, 0.37, 0.74, 0.11 and
                // so on.
                var into = n * 0.37 % 1.0;
                var at = device.OnTime(device.Frames) - BlockSeconds + into * BlockSeconds;
                // The ask is never earlier than the clock already stands, so no click is placed in
                // the past.
                if (at < device.Now) at = device.Now;
                device.Click(at);
                asked.Add(at);
                for (var i = 0; i < 8; i++) device.Ask(i % 2 == 1 ? 0.01 : 0);
            }

            var clicks = device.Clicks();
            if (clicks.Count != asked.Count) return Fail($"{asked.Count} clicks asked for, {clicks.Count} heard");
            for (var k = 0; k < asked.Count; k++)
                worst = Math.Max(worst, Math.Abs(device.HeardAt(clicks[k]) - (asked[k] + SoundStage.Latency)));

            Console.WriteLine($"    {asked.Count} clicks, worst {worst * 1000:0.000} ms from ask + {SoundStage.Latency * 1000:0} ms");
            // One and a half samples allows for rounding to a frame and nothing more.
            return worst <= 1.5 / Rate || Fail($"a click was heard {worst * 1000:0.00} ms off its moment");
        }

        private static bool SentAheadLandsOnTime()
        {
            var device = new Device();
            for (var i = 0; i < 12; i++) device.Ask();
            // 300 ms is more than the latency, so that click must land on the asked moment itself.
            var early = device.Now + 0.007;
            device.Click(early, 0.3f);
            for (var i = 0; i < 25; i++) device.Ask(i % 3 == 0 ? 0.01 : 0);
            // 10 ms is less than the latency, so this one can only land the latency after its ask.
            var late = device.Now + 0.013;
            device.Click(late, 0.01f);
            for (var i = 0; i < 25; i++) device.Ask();

            var clicks = device.Clicks();
            if (clicks.Count != 2) return Fail($"2 clicks asked for, {clicks.Count} heard");
            var ahead = device.HeardAt(clicks[0]) - (early + 0.3);
            var behind = device.HeardAt(clicks[1]) - (late + SoundStage.Latency);
            Console.WriteLine($"    sent 300 ms ahead: {ahead * 1000:+0.000;-0.000} ms; sent 10 ms ahead: heard {behind * 1000:+0.000;-0.000} ms from the latency");
            return Math.Abs(ahead) <= 1.5 / Rate && Math.Abs(behind) <= 1.5 / Rate;
        }

        private static bool CallBack()
        {
            var device = new Device();
            for (var i = 0; i < 12; i++) device.Ask();
            var ticket = device.ClickIn(device.Now + 0.002, 0.2f);
            // One 20 ms block passes, well short of the 0.2 s the click was sent ahead, so it is
            // still unbegun when called back.
            device.Ask();
            device.Stage.Cancel(ticket);
            for (var i = 0; i < 20; i++) device.Ask();
            if (device.Clicks().Count != 0) return Fail("a click called back before it began was heard");

            var sounding = device.ClickIn(device.Now + 0.002, 0.1f);
            // Six blocks, 120 ms, pass the 0.1 s this click was sent ahead, so it has begun before
            // the call back.
            for (var i = 0; i < 6; i++) device.Ask();
            device.Stage.Cancel(sounding);
            for (var i = 0; i < 6; i++) device.Ask();
            return device.Clicks().Count == 1 || Fail("a click called back after it began was cut off, or doubled");
        }

        private static bool StaleClockHoldsNothing()
        {
            var device = new Device();
            for (var i = 0; i < 50; i++) device.Ask();
            var gone = device.Frames;
            var wentQuiet = device.Now;
            // This click falls inside the stretch the device is about to be gone for.
            device.Click(wentQuiet + 0.5);
            // The device comes back two seconds later on its clock but at the same frame, as if it
            // had slept.
            device.Start = wentQuiet + 2.0;
            device.StartFrame = gone;
            for (var i = 0; i < 10; i++) device.Ask(i % 2 == 1 ? 0.01 : 0);
            var next = device.Now + 0.004;
            device.Click(next);
            for (var i = 0; i < 12; i++) device.Ask();

            var clicks = device.Clicks();
            if (clicks.Count != 2) return Fail($"2 clicks asked for, {clicks.Count} heard");
            // Counted in frames from the device's return; more than three blocks means the click
            // waited out the gap.
            var held = clicks[0] - gone;
            var off = device.HeardAt(clicks[1]) - (next + SoundStage.Latency);
            Console.WriteLine($"    the held click came {held * 1000.0 / Rate:0.0} ms into the device's return; the next is {off * 1000:+0.000;-0.000} ms off");
            if (held > 3 * BlockFrames) return Fail("the click waited out the device's absence");
            return Math.Abs(off) <= 1.5 / Rate || Fail("the stage did not follow the device onto its new timeline");
        }

        /// <summary>
        /// Walks the player over the ground for a number of seconds and records the moments its feet
        /// land, each time the walk phase passes a multiple of pi.
        /// <paramref name="frame"/> may supply a frame length per frame, for the ragged one.
        /// <paramref name="each"/> watches every frame after the walker took it. <paramref name="device"/>
        /// is handed the steps instead of the ears, for the run to be heard out of it.
        /// </summary>
        private static (List<double> Landed, Ears Sink) Walk(IVoxelSource ground, double seconds,
            Func<double, Ask> asked, Func<int, float> frame = null, Action<int, Player, Ears> each = null, Device device = null)
        {
            var ears = new Ears();
            var sink = device != null ? (ISoundSink)device.Stage : ears;
            Sfx.Override = sink;
            Sfx.LeadOverride = SoundStage.Latency;

            var player = new Player();
            player.Respawn(new Vector3(8.5f, 64, 8.5f));
            // Forty standing frames let the player fall onto the ground; whatever those frames
            // asked for is cleared so it is not taken for a step.
            for (var warm = 0; warm < 40; warm++) player.Update(ground, 1 / 60f, Vector3.Zero, false, false, false, 0f);
            if (!player.OnGround) throw new InvalidOperationException("the player never settled on the ground");
            ears.Asked.Clear();

            var landed = new List<double>();
            var t = 0.0;
            var phase = player.WalkPhase;
            for (var n = 0; t < seconds; n++)
            {
                var dt = frame != null ? frame(n) : 1 / 60f;
                var input = asked(t);
                // Time moves on before the ears read it, so a sound asked for this frame is
                // stamped at the frame's end.
                t += dt;
                ears.Now = t;
                if (device != null)
                {
                    // The device is brought up to the frame's moment before the stage updates, as
                    // a real device would have kept reading.
                    device.PumpTo(t);
                    device.Stage.Update(dt);
                }

                player.Riding = input.Ride;
                player.Update(ground, dt, input.Move ? Vector3.UnitX : Vector3.Zero, input.Jump, input.Sprint, false, 0f);

                var walked = player.WalkPhase - phase;
                // The walk phase wraps at two pi; adding it back keeps the distance walked this
                // frame positive.
                if (walked < 0) walked += 2 * MathF.PI;
                // The next multiple of pi above the old phase is where a foot lands.
                var divider = (MathF.Floor(phase / MathF.PI) + 1) * MathF.PI;
                // A phase of zero, or a jump of pi or more in one frame, is not taken as a step,
                // so a reset phase adds no foot.
                if (player.WalkPhase != 0 && walked > 0 && walked < MathF.PI && phase + walked >= divider)
                    landed.Add(t - dt + (divider - phase) / walked * dt);
                phase = player.WalkPhase;

                each?.Invoke(n, player, ears);
            }
            // The device keeps reading 0.4 s past the end, so steps still queued come out of it.
            device?.PumpTo(t + 0.4);
            return (landed, ears);
        }

        /// <summary>
        /// Every step lands where its foot landed and none is missed or doubled: the interval in which
        /// steps count at all is that in which both feet kept landing, inside which the counts must
        /// agree foot for foot.
        /// </summary>
        private static bool Matched(List<double> landed, List<double> heard, double from, double to, double tolerance, string what)
        {
            // Only feet between from and to count, which keeps out the start of the walk and
            // whatever follows the window.
            var feet = landed.Where(l => l >= from && l <= to).ToList();
            if (feet.Count < 6) return Fail($"{what}: only {feet.Count} feet landed");

            var worst = 0.0;
            foreach (var foot in feet)
            {
                var near = heard.Where(h => Math.Abs(h - foot) <= tolerance).ToList();
                // Each foot needs exactly one step near it: none is a missed step, two a doubled
                // one.
                if (near.Count != 1)
                {
                    var nearest = heard.Count > 0 ? heard.Min(h => Math.Abs(h - foot)) : double.NaN;
                    return Fail($"{what}: the foot at {foot:0.000} s has {near.Count} steps within {tolerance * 1000:0.0} ms (nearest {nearest * 1000:0.0} ms)");
                }
                worst = Math.Max(worst, Math.Abs(near[0] - foot));
            }
            // The other way round too: a step with no foot near it inside the window is heard
            // where no foot landed.
            foreach (var step in heard.Where(h => h >= from && h <= to))
                if (!feet.Any(l => Math.Abs(l - step) <= tolerance))
                    return Fail($"{what}: a step at {step:0.000} s has no foot within {tolerance * 1000:0.0} ms");

            Console.WriteLine($"    {what}: {feet.Count} steps, worst {worst * 1000:0.000} ms from its foot");
            return true;
        }

        private static bool WalkLandsOnFeet()
        {
            var (landed, ears) = Walk(new Ground(BlockType.GrassPlains), 5.0, _ => new Ask(true, false));
            return Matched(landed, ears.Heard("step_soft"), 1.5, 4.75, 0.001, "walking");
        }

        private static bool SprintLandsOnFeet()
        {
            var (landed, ears) = Walk(new Ground(BlockType.GrassPlains), 4.0, _ => new Ask(true, true));
            return Matched(landed, ears.Heard("step_soft"), 1.5, 3.75, 0.001, "sprinting");
        }

        private static bool RaggedFramesLandOnFeet()
        {
            var frames = new[] { 1 / 60f, 1 / 75f, 1 / 50f, 1 / 144f, 1 / 60f, 1 / 40f };
            var (landed, ears) = Walk(new Ground(BlockType.GrassPlains), 6.0, t => new Ask(true, t > 3.0),
                frame: i => frames[i % frames.Length]);
            var heard = ears.Heard("step_soft");
            return Matched(landed, heard, 1.0, 3.0, 0.001, "walking") && Matched(landed, heard, 4.3, 5.75, 0.001, "sprinting");
        }

        /// <summary>
        /// Taken out of the device rather than the stage: the steps heard out of the speaker must come
        /// as evenly as the stride and land with their feet, walking and sprinting.
        /// </summary>
        private static bool EvenAsTheStride()
        {
            foreach (var sprint in new[] { false, true })
            {
                var device = new Device("step_soft");
                var (landed, _) = Walk(new Ground(BlockType.GrassPlains), 5.0, _ => new Ask(true, sprint), device: device);
                var heard = device.Clicks().Select(device.HeardAt).ToList();

                // Gaps are taken only after 1.5 s, once the player is up to speed.
                var gaps = heard.Where(h => h >= 1.5).Zip(heard.Where(h => h >= 1.5).Skip(1), (a, b) => b - a).ToList();
                if (gaps.Count < 5) return Fail("too few steps to measure");
                var mean = gaps.Average();
                var swing = gaps.Max() - gaps.Min();
                Console.WriteLine($"    {(sprint ? "sprint" : "walk")}: out of the speaker a step every {mean * 1000:0.0} ms, gaps within {swing * 1000:0.000} ms of each other");
                // Steps must keep the stride to within 1 ms; a wider swing means they are
                // following blocks or frames instead of feet.
                if (swing > 0.001) return Fail("the steps keep a beat of their own");

                if (!Matched(landed, heard, 1.5, 4.75, 0.001, sprint ? "sprinting, heard" : "walking, heard")) return false;
            }
            return true;
        }

        /// <summary>
        /// A step on something solid rings the same moment it thuds, both of them asked for; a step on
        /// grass only thuds.
        /// </summary>
        private static bool StoneRingsWithTheThud()
        {
            var (_, ears) = Walk(new Ground(BlockType.Stone), 4.0, _ => new Ask(true, false));
            var thud = ears.Heard("step_soft").Where(h => h >= 1.0).ToList();
            var ring = ears.Heard("step_hard").Where(h => h >= 1.0).ToList();
            if (thud.Count < 6 || ring.Count != thud.Count) return Fail($"on stone: {thud.Count} thuds, {ring.Count} rings");
            // Rings and thuds are paired by order, which holds only because the counts matched
            // above.
            if (thud.Zip(ring, (a, b) => Math.Abs(a - b)).Max() > 1e-6) return Fail("a ring and its thud came apart");

            var (_, grass) = Walk(new Ground(BlockType.GrassPlains), 3.0, _ => new Ask(true, false));
            return grass.Heard("step_hard").Count == 0 || Fail("grass rang like stone");
        }

        /// <summary>
        /// A step sent ahead of a jump is called back when the jump leaves the ground, and is not heard
        /// in the air. The steps after the landing are heard where their feet are.
        /// </summary>
        private static bool JumpCallsTheStepBack()
        {
            var jumpAt = double.NaN;
            var sentBefore = 0;
            // The jump is held for 20 ms, one or two frames at 60 per second.
            var (landed, ears) = Walk(new Ground(BlockType.GrassPlains), 5.0, t => new Ask(true, false, Jump: !double.IsNaN(jumpAt) && t >= jumpAt && t < jumpAt + 0.02),
                each: (_, _, e) =>
                {
                    if (!double.IsNaN(jumpAt) || e.Now < 1.5) return;
                    // The jump is asked for as soon as a step is waiting more than 20 ms ahead, so
                    // there is a sent step for the jump to call back.
                    if (e.Asked.Count(c => c.Name == "step_soft" && c.At > e.Now + 0.02) > 0)
                    {
                        jumpAt = e.Now;
                        sentBefore = e.Asked.Count(d => d.Name == "step_soft");
                    }
                });
            if (double.IsNaN(jumpAt)) return Fail("no step was ever sent ahead to jump over");

            // The last step asked for before the jump is the one that should have been called
            // back.
            var sent = ears.Asked.Where(a => a.Name == "step_soft").Take(sentBefore).Last();
            if (!ears.CalledBack.Contains(sent.Ticket)) return Fail("the step sent ahead of the jump was still heard, in the air");

            // Counting starts 1.2 s after the jump, well clear of the landing.
            return Matched(landed, ears.Heard("step_soft"), jumpAt + 1.2, 4.75, 0.001, "after the landing");
        }

        /// <summary>A rider's feet are on the machine: asked for none, and every one after stepping off.</summary>
        private static bool RiderTakesNoSteps()
        {
            var (landed, ears) = Walk(new Ground(BlockType.Stone), 6.0, t => new Ask(true, false, Ride: t > 1.0 && t < 2.5));
            var heardWhileRiding = ears.Heard("step_soft").Concat(ears.Heard("step_hard")).ToList();
            // Steps asked for just before mounting are heard up to the latency later, so the
            // window starts that much after 1 s.
            var heardThere = heardWhileRiding.Where(h => h > 1.001 + SoundStage.Latency && h < 2.5).ToList();
            if (heardThere.Count > 0) return Fail($"{heardThere.Count} steps heard from the saddle, the first at {heardThere[0]:0.000} s");
            // Only feet after 3 s count, half a second after stepping off.
            return Matched(landed.Where(l => l > 3.0).ToList(), ears.Heard("step_soft"), 3.0, 5.75, 0.001, "on foot again");
        }

        /// <summary>
        /// The first step from standing, and the steps into and out of a sprint, must land near their
        /// feet, within a tolerance of their own.
        /// </summary>
        private static bool ChangesOfPace()
        {
            var (landed, ears) = Walk(new Ground(BlockType.GrassPlains), 6.0,
                t => new Ask(true, t > 2.0 && t < 4.0));
            var feet = ears.Heard("step_soft");
            if (landed.Count == 0 || feet.Count == 0) return Fail("no step from standing");
            var first = feet.Min(h => Math.Abs(h - landed[0]));
            Console.WriteLine($"    the first step from standing is {first * 1000:0.0} ms from its foot");

            if (Environment.GetEnvironmentVariable("FOOTSTEP_TRACE") == "1")
                foreach (var foot in landed)
                {
                    var near = feet.MinBy(h => Math.Abs(h - foot));
                    Console.WriteLine($"      foot {foot:0.000}  step {(near - foot) * 1000:+0.0;-0.0} ms");
                }

            // Changes of pace get 37.5 ms rather than 1 ms, across the whole walk from standing.
            return Matched(landed, feet, 0, 5.75, 0.0375, "changing pace");
        }
    }
}
