using System.Numerics;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// One arrival in the world, as a trip bar that throbs: closing -> shaping -> placing -> streaming
/// -> lifting -> done.
///
/// This is what the player sees while the world comes up: a frosted plate, a line for what is going
/// on, and a bar that walks on its own because the time each stage is expected to take was measured
/// on earlier arrivals; while streaming, it follows how much of the country has been placed.
/// </summary>
public sealed class Arrival
{
    public enum Stage { Closing, Shaping, Placing, Streaming, Lifting, Done }

    public string Eyebrow { get; }
    public string Name { get; }
    public bool NewWorld { get; }

    public Stage Now { get; private set; } = Stage.Closing;

    /// <summary>Seconds spent in the current stage.</summary>
    public float StageSeconds { get; private set; }

    /// <summary>Ticks spent in the current stage.</summary>
    public int StageTicks { get; private set; }

    /// <summary>Seconds since the arrival began; the throb that proves the screen is alive.</summary>
    public double Seconds { get; private set; }

    /// <summary>Where the bar is drawn now.</summary>
    public float Shown { get; private set; }

    /// <summary>The part of the country real placement has reached, 0..1, waiting or not.</summary>
    public float Streamed { get; set; }

    private readonly LoadingTimes _times;
    private readonly (float A, float B) _shaping, _placing, _streaming;
    private readonly float _riversExpected, _placingExpected;

    public static Arrival IntoNewWorld(LoadingTimes times) => new("SETTING OUT", "A NEW WORLD", true, times);
    public static Arrival BackTo(string saveName, LoadingTimes times) => new("RETURNING TO", saveName.ToUpperInvariant(), false, times);

    public Arrival(string eyebrow, string name, bool newWorld, LoadingTimes times)
    {
        Eyebrow = eyebrow;
        Name = name;
        NewWorld = newWorld;
        _times = times;
        // The whole arrival is the sum of what is expected to take long, cut into the three stretches
        // the player sees.
        _riversExpected = times.Expect("arrival.rivers");
        _placingExpected = times.Expect(PlacingWait);
        float streamingExpected = times.Expect("arrival.stream");
        // Each stretch of the bar is sized by its share of the expected total: expecting 2 s of
        // rivers, 1 s of placing and 5 s of streaming puts shaping at 0..0.25, placing at
        // 0.25..0.375 and streaming at 0.375..1.
        float total = _riversExpected + _placingExpected + streamingExpected;
        // Closing and lifting take no room on the bar; closing aims at 0 and lifting at 1.
        float a = _riversExpected / total, b = (_riversExpected + _placingExpected) / total;
        _shaping = (0f, a);
        _placing = (a, b);
        _streaming = (b, 1f);
    }

    /// <summary>The key the placing stage's time is kept under: a new world spawns, a saved one unpacks.</summary>
    private string PlacingWait => NewWorld ? "arrival.spawn" : "arrival.unpack";

    /// <summary>Whether the world answers on the ground: always, unless an arrival is shaping or placing.</summary>
    public static bool GroundAnswers(Arrival? arrival) =>
        arrival == null || arrival.Now is not (Stage.Shaping or Stage.Placing);

    /// <summary>The frost has fully come up, so work may be done that the player can see being done.</summary>
    public bool Closed => Now == Stage.Closing && StageSeconds >= CloseSeconds;

    /// <summary>True once there is nothing meaningful left to wait for.</summary>
    public bool MayLift => Now == Stage.Streaming && (Streamed >= 1f || StageSeconds >= StreamCapSeconds);

    public bool Lifted => Now == Stage.Done;

    public const float CloseSeconds = 0.3f;
    public const float LiftSeconds = 0.6f;
    public const float FullHoldSeconds = 0.4f;
    public const float StreamCapSeconds = 12f;

    private float _lifting;

    public string Line => Now switch
    {
        Stage.Closing or Stage.Shaping => "CARVING THE RIVERS",
        Stage.Placing => NewWorld ? "FINDING THE ROAD" : "PUTTING EVERYTHING BACK",
        Stage.Streaming => "BUILDING THE COUNTRY AROUND YOU",
        _ => "READY"
    };

    /// <summary>The plate's opacity: comes up over its first beat, lifts over the last.</summary>
    public float PlateAlpha => Now switch
    {
        Stage.Closing => Math.Clamp(StageSeconds / CloseSeconds, 0f, 1f),
        Stage.Lifting => 1f - Math.Clamp(_lifting / LiftSeconds, 0f, 1f),
        Stage.Done => 0f,
        _ => 1f
    };

    /// <summary>Where the bar is headed, by stage.</summary>
    public float Target => Now switch
    {
        Stage.Closing => 0f,
        Stage.Shaping => Along(_shaping, LoadingPace.Waited(StageSeconds, _riversExpected)),
        Stage.Placing => Along(_placing, LoadingPace.Waited(StageSeconds, _placingExpected)),
        Stage.Streaming => Along(_streaming, Streamed),
        _ => 1f
    };

    /// <summary>
    /// Done is clamped to 0..1, so a stretch is never overshot or run back past its start.
    /// </summary>
    private static float Along((float A, float B) stretch, float done) =>
        stretch.A + ((stretch.B - stretch.A) * Math.Clamp(done, 0f, 1f));

    /// <summary>Moves to the next stage, recording what the one just left cost.</summary>
    public void Reach(Stage next)
    {
        // Stages only go forward; reaching the current stage or an earlier one is ignored and
        // records nothing.
        if (next <= Now) return;
        switch (Now)
        {
            case Stage.Shaping:
                // The cost is recorded under the stage being left, which is why this happens
                // before Now changes.
                _times.Record("arrival.rivers", StageSeconds);
                break;
            case Stage.Placing:
                _times.Record(PlacingWait, StageSeconds);
                break;
            case Stage.Streaming:
                _times.Record("arrival.stream", StageSeconds);
                // Times are saved only after streaming, once the last measured stage has been
                // recorded.
                _times.Save();
                break;
        }
        Now = next;
        StageSeconds = 0;
        StageTicks = 0;
    }

    /// <summary>Advances the clocks and chases the bar toward where the work says it is.</summary>
    public void Tick(float dt)
    {
        // Once done, the clocks and the bar stop.
        if (Now == Stage.Done) return;
        StageSeconds += dt;
        StageTicks++;
        Seconds += dt;
        // The bar is eased toward the target rather than set to it, so a stage change does not
        // make it jump.
        Shown = LoadingPace.Chase(Shown, Target, dt);
        if (Now != Stage.Lifting) return;
        // The plate only starts to lift once the bar has reached full, or after a short hold at most.
        if (Shown >= 0.999f || StageSeconds >= FullHoldSeconds) _lifting += dt;
        if (_lifting >= LiftSeconds) Now = Stage.Done;
    }
}
