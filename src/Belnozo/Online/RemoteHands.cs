using System;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core;
using Belnozo.Rendering;

namespace Belnozo.Online;

/// <summary>
/// Hears someone else's sword.
///
/// Pure state, fed a pose and a state per visible remote. It plays sounds through
/// <see cref="Sfx"/> but holds no audio device of its own.
/// </summary>
public sealed class RemoteHands
{
    private bool _swinging;
    private float _progress;

    /// <summary>How many blows this client has heard — tests read this.</summary>
    public int BlowsHeard { get; private set; }

    /// <summary>How many dodges this client has seen — tests read this.</summary>
    public int DodgesHeard { get; private set; }

    private string _clip = "";

    /// <paramref name="visible"/> false silences the sword entirely and forgets the
    /// swing and the clip.
    public void Hear(bool visible, in RemotePose pose, in CharacterState state)
    {
        if (!visible)
        {
            // Forgetting the state means a player who comes back mid-swing sounds a fresh whoosh.
            _swinging = false;
            _progress = 0f;
            _clip = "";
            return;
        }

        Vector3 at = pose.Position;

        // A swing begins on the held state turning on, or when its progress falls
        // well back mid-swing. One whoosh per blow, played where it happens.
        if (state.IsSwinging && (!_swinging || state.SwingProgress + 0.25f < _progress))
        {
            BlowsHeard++;
            Sfx.PlayVariedAt("swing", at, CombatTuning.Current.SwingWhooshVolume, 0.09f);
        }

        _swinging = state.IsSwinging;
        // Progress is kept only while swinging, so the next swing is compared against 0.
        _progress = state.IsSwinging ? state.SwingProgress : 0f;

        // A dodge has no sound of its own: any clip whose name starts "dodge" plays a
        // jump and a quieter swing whoosh, once per new clip.
        string clip = pose.Clip ?? "";
        // Comparison is ordinal and only on a change of clip, so one dodge sounds once however
        // many frames it lasts.
        if (clip != _clip && clip.StartsWith("dodge", StringComparison.Ordinal))
        {
            DodgesHeard++;
            Sfx.PlayVariedAt("jump", at, 0.45f, 0.08f);
            Sfx.PlayVariedAt("swing", at, 0.30f, 0.12f);
        }
        _clip = clip;
    }
}
