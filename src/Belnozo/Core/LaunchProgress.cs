using static Belnozo.Core.LoadingPace;

namespace Belnozo.Core;

/// <summary>
/// The prep ahead of the title: what it is doing, and how far through the list.
///
/// Each step carries its share of the content wait; the content as a whole and the
/// title world split the bar by their expected lengths (learned in
/// <see cref="LoadingTimes"/>), and the world's part is paced on the clock against
/// its expected length.
/// </summary>
public sealed class LaunchProgress
{
    /// <summary>In the order it runs.</summary>
    public enum Step
    {
        /// <summary>
        /// Plan is indexed by these values, so this order and Plan's rows must match one for one.
        /// </summary>
        WakingUp, Shaders, Items, Sound, Renderers, Props, Buildings, Creatures, Benches, World,
    }

    /// <summary>
    /// Shares are relative weights, not fractions: they sum to 2.38 and Begin divides by the total.
    /// </summary>
    public static readonly (Step Step, string Line, float Share)[] Plan =
    {
        (Step.WakingUp, "WAKING UP", 0.47f),
        (Step.Shaders, "COMPILING THE SHADERS", 0.08f),
        (Step.Items, "READING THE ITEM LIBRARY", 0.18f),
        (Step.Sound, "TUNING THE SOUND", 0.20f),
        (Step.Renderers, "PREPARING THE RENDERERS", 0.10f),
        (Step.Props, "UNPACKING THE FURNITURE", 0.45f),
        (Step.Buildings, "LAYING OUT THE BUILDINGS", 0.25f),
        (Step.Creatures, "WAKING THE CREATURES", 0.45f),
        (Step.Benches, "SETTING OUT THE BENCHES", 0.20f),
        (Step.World, "RAISING THE TITLE WORLD", 0f),
    };

    /// <summary>What is being done -- the line shown with the bar.</summary>
    public string Line { get; private set; } = Plan[0].Line;

    /// <summary>Through all of it, 0 through 1 -- the share the bar draws.</summary>
    public float Done { get; private set; }

    /// <summary>Seconds on this progress's clock.</summary>
    public double Seconds => _now();

    /// <summary>
    /// The same times this records into and saves through in Finish.
    /// </summary>
    readonly LoadingTimes _times;
    readonly string _worldWait;
    readonly float _stepsShare;
    readonly float _worldExpected;
    readonly Func<double> _now;

    /// <summary>When the world wait started; negative until it has.</summary>
    double _worldFrom = -1;

    /// <summary>
    /// A clock may be injected so tests drive the pacing without real time passing.
    /// </summary>
    public LaunchProgress(LoadingTimes times, string worldWait = LoadingTimes.LaunchWorld, Func<double>? clock = null)
    {
        _times = times;
        _worldWait = worldWait;
        // With the defaults, 3 s of content and 1 s of world give the steps 3 / 4 = 0.75 of the
        // bar; a seeded world at 10 s gives 3 / 13, about 0.23.
        var steps = times.Expect(LoadingTimes.LaunchContent);
        _worldExpected = times.Expect(worldWait);

        // The content's share of the whole expected wait; the world takes the rest.
        _stepsShare = steps / (steps + _worldExpected);

        if (clock is null)
        {
            // The stopwatch starts here, so the content wait is timed from construction.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            clock = () => watch.Elapsed.TotalSeconds;
        }
        _now = clock;
    }

    /// <summary>Record <paramref name="step"/> as what is now being done.</summary>
    public void Begin(Step step)
    {
        Line = Plan[(int)step].Line;
        if (step == Step.World)
        {
            // Only the first Begin(World) records the content wait; a repeated call only moves the
            // bar.
            if (_worldFrom < 0)
            {
                // Everything before the world is the content wait: learn how long it took.
                _worldFrom = Seconds;
                _times.Record(LoadingTimes.LaunchContent, (float)_worldFrom);
            }
            // The world starts where the steps end; Waiting moves it on from there.
            Advance(_stepsShare);
            return;
        }
        var downloaded = 0f;
        var whole = 0f;
        foreach (var (item, _, share) in Plan)
        {
            // Only steps before this one count, so a step's own share fills once the next begins.
            if (item < step) downloaded += share;
            whole += share;
        }
        // WakingUp, the first step, therefore draws 0.
        Advance(_stepsShare * downloaded / whole);
    }

    /// <summary>
    /// The world is being raised and no part of it can be named: the bar moves
    /// through the world's part on the clock, paced against its expected length.
    /// </summary>
    public void Waiting(string line)
    {
        Line = line;
        // Before Begin(World) no world time has passed, so the bar holds at the steps' share.
        var waited = _worldFrom < 0 ? 0f : (float)(Seconds - _worldFrom);
        Advance(_stepsShare + (1 - _stepsShare) * Waited(waited, _worldExpected));
    }

    /// <summary>Finished, whichever way it went: learn what the world took, then draw the last of it.</summary>
    public void Finish()
    {
        // The world wait is learned only if it started; a failed launch still saves the content
        // time.
        if (_worldFrom >= 0) _times.Record(_worldWait, (float)(Seconds - _worldFrom));
        _times.Save();
        Advance(1f);
    }

    /// <summary>
    /// The bar never goes back: a smaller target is ignored, and every target is kept within 0 to
    /// 1.
    /// </summary>
    void Advance(float to) => Done = Math.Max(Done, Math.Clamp(to, 0f, 1f));
}
