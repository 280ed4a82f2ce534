using System.Numerics;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The client's part of the world's weather, server-decided: each cell's report (and
/// the shell's funnels, and the strikes from them) come off the socket, the weather's
/// look and audio come from this client's own <see cref="WeatherKeeper"/>, and — the
/// same seam the timeline told — a <c>--timeline</c> run leaves all of it alone, the
/// session forgetting anything it heard so the scripted sky stands.
/// </summary>
public sealed class OnlineSky
{
    /// <summary>The "sky struck" show: the lightning seen, the acid's sear with or
    /// without its hiss, and being caught.</summary>
    public interface IShow
    {
        void Struck();
        void Seared(bool hiss);
        void Caught();
    }

    WxState? _state;                    // the newest server sky
    WeatherCell? _given;                // the cell the player's version was last derived from
    bool _dirty;                        // a new sky: re-derive now
    bool _heard;                        // a report has been heard (the first one lands instantly)
    /// <summary>
    /// Starting at 99 makes the first sear audible for any AcidHissSeconds up to 99.
    /// </summary>
    float _sinceHiss = 99f;             // the gap that makes an acid's hiss audible again

    /// <summary>The server sky last taken, if the world's online (else null).</summary>
    public WxState? State => _state;

    /// <summary>The last cell whose report the player's version was derived from.</summary>
    public WeatherCell? Given => _given;

    /// <summary>Back to no sky — a fresh simulation's world.</summary>
    public void Begin()
    {
        _state = null;
        _given = null;
        _dirty = false;
        _heard = false;
        _sinceHiss = 99f;
    }

    /// <summary>
    /// One frame's part: take the freshest sky and its funnels, re-derive while the
    /// player's cell turns, hear the strikes, show the ends. A scripted run forgets
    /// everything heard and leaves this client's own sky — the seam the timeline told.
    /// </summary>
    public void Tick(OnlineSession session, WeatherKeeper keeper, Vector3 feet,
        Vector3 listener, bool scripted, float dt, IShow show)
    {
        // Advances even during scripted frames, so the hiss gap keeps counting through a replay.
        _sinceHiss += dt;
        if (scripted)
        {
            // Dropping what the session holds keeps a stale server sky from landing once scripting
            // ends; _heard survives, so that later report does not land instantly.
            session.ForgetSky();
            _state = null;
            _given = null;
            _dirty = false;
            return;
        }

        if (session.TakeSky() is { } sky)
        {
            _state = sky;               // a new sky: re-derive now
            _dirty = true;
        }

        if (_state is { } owner)
        {
            var cell = WeatherCell.At(feet);
            // Re-derives when a new sky arrived or the player's cell changed; if the sky has no
            // report for the cell, _given and _dirty stay, so the next frame tries again.
            if (_dirty || _given != cell)
                if (owner.For(cell) is { } report)
                {
                    // Only the first report since Begin lands instantly; later ones go to the
                    // keeper with instant false, including after a scripted stretch, which leaves
                    // _heard set.
                    keeper.HearServer(report, instant: !_heard);
                    _heard = true;
                    _given = cell;
                    _dirty = false;
                }
        }

        if (session.TakeFunnels() is { } funnels)
            keeper.HearFunnels(funnels, feet);

        // Drains every queued strike this frame so none carry into a later one.
        while (session.Bolts.TryDequeue(out var strike))
            keeper.HearStrike(strike.Foot, strike.Seed, listener);

        var cfg = WeatherTuning.Current;
        while (session.WeatherEffects.TryDequeue(out var fx))
            switch (fx.Kind)
            {
                case WeatherEffectKind.Struck: show.Struck(); break;
                case WeatherEffectKind.Seared:
                    // Sears arriving within AcidHissSeconds of the last audible hiss are shown
                    // silently; only an audible one restarts the gap, so a steady stream hisses at
                    // most once per that interval.
                    bool hiss = _sinceHiss >= cfg.AcidHissSeconds;
                    if (hiss) _sinceHiss = 0;
                    show.Seared(hiss);
                    break;
                case WeatherEffectKind.Caught: show.Caught(); break;
            }
    }
}
