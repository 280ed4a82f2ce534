using System;

namespace Belnozo.Core;

/// <summary>
/// One flag's account of whether it is in a scene now, and how long it has said so.
///
/// The server keeps one per flag and steps it; the client keeps one too, stepped per
/// frame. That is why this is a type and not two fields in a switch: the two sides
/// would have the same three-state clock written twice.
/// </summary>
public sealed class StoryPhaseTracker
{
    /// <summary>
    /// Each edge other than None moves Seq on, so callers can tell answers apart.
    /// </summary>
    public enum Edge
    {
        /// <summary>Nothing to say; keep showing what is shown.</summary>
        None,

        /// <summary>A scene began; show it now.</summary>
        Enter,

        /// <summary>One scene ended and the next began without a gap.</summary>
        Switch,

        /// <summary>The scene really ended: put it away.</summary>
        Leave,
    }

    /// <summary>How long a flag says it is out of a scene before it means it.</summary>
    /// <remarks>
    /// When one scene ends and the next begins a moment later, the flag must not
    /// wink off and back on between them.
    /// </remarks>
    public const float GraceSeconds = 6f;

    /// <summary>The shorter grace used when the caller asks for a free stretch.</summary>
    public const float FreeGraceSeconds = 0.5f;

    /// <summary>
    /// Null while no scene is shown, including during a grace gap, which keeps the old scene.
    /// </summary>
    public string? Scene { get; private set; }
    public ushort Seq { get; private set; }

    /// <summary>
    /// Seconds the flag has been out of a scene in a row.
    /// </summary>
    float _out;

    /// <summary>
    /// Steps the tracker on now's account and says what, if anything, to do.
    ///
    /// A gap shorter than the grace is not reported at all, so a caller restarts
    /// nothing.
    /// </summary>
    public Edge Update(string? sceneNow, float dt, bool freeStretch = false)
    {
        if (sceneNow != null)
        {
            // Any report of a scene ends a gap, so two short gaps never add up to a Leave.
            _out = 0;
            if (Scene == null)
            {
                Scene = sceneNow;
                Seq++;
                return Edge.Enter;
            }

            if (Scene != sceneNow)
            {
                Scene = sceneNow;
                Seq++;
                return Edge.Switch;
            }

            return Edge.None;
        }

        if (Scene == null) return Edge.None;

        // Negative dt is treated as zero so the gap never shrinks.
        _out += MathF.Max(0, dt);
        // With the 6 s grace and dt 1, the sixth second out gives Leave.
        if (_out < (freeStretch ? FreeGraceSeconds : GraceSeconds)) return Edge.None;

        Scene = null;
        _out = 0;
        Seq++;
        return Edge.Leave;
    }

    /// <summary>
    /// Clears without moving Seq and without reporting a Leave.
    /// </summary>
    public void Reset()
    {
        Scene = null;
        _out = 0;
    }

    /// <summary>Moves the sequence on, so the next answer for the flag is told about again.</summary>
    public ushort Renew()
    {
        // Wraps from 65535 to 0 through the ushort cast.
        Seq = (ushort)(Seq + 1);
        return Seq;
    }
}
