using Belnozo.Audio;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The footsteps: each foot's sound is sent ahead to the moment the stride wheel says it lands, so
/// it is heard with the foot and not a device's latency after it.
/// </summary>
public sealed partial class Player
{
    // The step in flight: its thud's ticket, its ring's (on hard ground), and when it was sent to
    // land on the body's own clock. A ticket of 0 is no step in flight.
    int _stepTicket, _ringTicket;
    double _stepDue;

    // Seconds of Update the body has lived; the step's moments are counted on it.
    double _stepClock;

    /// <summary>
    /// Sends the coming step ahead, once the stride wheel has turned this frame from
    /// <paramref name="wasPhase"/>: a foot on the ground sends its thud (and a ring on hard ground)
    /// for the moment the wheel reaches its next half turn, sends it again while a change of pace
    /// moves that moment and there is still time, and calls it back when the feet leave the
    /// ground, the saddle takes them or the water does.
    /// </summary>
    void SendFootsteps(IVoxelSource world, float wasPhase, float dt)
    {
        _stepClock += dt;
        float walked = WalkPhase - wasPhase;
        if (walked < 0f) walked += MathF.Tau;
        // A foot that landed this frame was the step in flight: it is heard, not called back.
        if (walked > 0f && MathF.Floor(wasPhase / MathF.PI) != MathF.Floor(WalkPhase / MathF.PI))
            _stepTicket = _ringTicket = 0;

        bool afoot = OnGround && !Riding && !Sliding && !IsSwimming && walked > 0f && walked < MathF.PI;
        if (!afoot)
        {
            CallStepBack();
            return;
        }

        // The wheel turns at this frame's rate until the next half turn, where the foot lands.
        float divider = (MathF.Floor(WalkPhase / MathF.PI) + 1f) * MathF.PI;
        double ahead = (divider - WalkPhase) / (walked / dt);
        double due = _stepClock + ahead;
        if (_stepTicket != 0)
        {
            // One already played can't be taken back; half a millisecond is as near as the foot
            // needs; and a step closer than the lead can no longer be sent again in time, so it
            // stands.
            if (_stepTicket < 0 || Math.Abs(due - _stepDue) < 0.0005 || _stepDue - _stepClock <= Sfx.Lead) return;
            CallStepBack();
        }

        float volume = AudioTuning.Current.FootstepVolume;
        _stepDue = due;
        _stepTicket = Sfx.PlayIn("step_soft", (float)ahead, volume);
        BlockType under = world.GetBlock((int)MathF.Floor(Position.X), (int)MathF.Floor(Position.Y - 0.05f), (int)MathF.Floor(Position.Z));
        if (RingsUnderfoot(under)) _ringTicket = Sfx.PlayIn("step_hard", (float)ahead, volume);
        // A sink that cannot hold a sound back played it at once; there is nothing to send again.
        if (_stepTicket == 0) _stepTicket = -1;
    }

    // Withdraws the step in flight, its ring with it.
    void CallStepBack()
    {
        if (_stepTicket > 0) Sfx.Cancel(_stepTicket);
        if (_ringTicket > 0) Sfx.Cancel(_ringTicket);
        _stepTicket = _ringTicket = 0;
    }
}
