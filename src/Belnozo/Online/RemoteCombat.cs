using System;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>
/// One remote character's combat look, packed into single bytes: swing,
/// aim, recoil, reload, throw, guard, eating and sheath reach, plus an
/// optional swing cue that only rides when one is set.
/// </summary>
public struct RemoteCombat
{
    public bool Swinging;

    /// <summary>Aim mode.</summary>
    public bool Aiming;

    public SwingStyle Style;

    /// <summary>The swing's progress, 0..1.</summary>
    public float SwingProgress;

    /// <summary>Aim pitch, radians.</summary>
    public float AimPitch;

    public float AimBlend;

    /// <summary>The decaying recoil after a shot, 0..1.</summary>
    public float FireRecoil;

    /// <summary>Reload and throw progress, 0..1.</summary>
    public float Reload;

    public float Throw;

    /// <summary>The shield's raise, 0..1.</summary>
    public float Guard;

    public float Eat;

    public float SheathReach;

    /// <summary>
    /// <see cref="SwingCue"/>, byte-packed, GATED -- a frame with no cue
    /// carries zero extra bytes.
    /// </summary>
    public SwingCue? Cue;

    /// <summary>The most bytes one message takes, every optional field set.</summary>
    public const int MaxBytes = 64;

    /// <summary>Bound on the pitch field, radians (a little over a quarter turn).</summary>
    private const float PitchRange = 1.5807964f;

    /// <summary>Lead and hold durations' declared bounds, seconds.</summary>
    private const float LeadMax = 3f;
    private const float HeldMax = 4f;

    /// <summary>True when the look and the cue both carry nothing: the state stream's cheap frame.</summary>
    public static bool IsIdle(in CharacterState st) =>
        !st.IsSwinging && !st.IsAiming && st.FireRecoil <= 0f && st.ReloadProgress <= 0f && st.ThrowProgress <= 0f &&
        st.BlockGuard <= 0f && st.EatProgress <= 0f && st.SheathReach <= 0f &&
        CueIsIdle(st.Cue);

    /// <summary>
    /// A default cue counts as idle; otherwise the cue is idle only once it is inactive and
    /// resting, no guard value is set, and any lead has run out.
    /// </summary>
    private static bool CueIsIdle(in SwingCue cue) => cue.Equals(default(SwingCue)) || (!cue.Active &&
        cue.Smash == SmashPhase.None && cue.DrawGlide <= 0f && cue.GuardHeld == null && cue.GuardGrip == null &&
        (cue.LeadSeconds <= 0f || cue.LeadAge >= cue.LeadSeconds));

    public static RemoteCombat Of(in CharacterState st) => new()
    {
        Swinging = st.IsSwinging,
        Aiming = st.IsAiming,
        Style = st.SwingStyle,
        SwingProgress = st.SwingProgress,
        AimPitch = st.AimPitch,
        AimBlend = st.AimBlend,
        FireRecoil = st.FireRecoil,
        Reload = st.ReloadProgress,
        Throw = st.ThrowProgress,
        Guard = st.BlockGuard,
        Eat = st.EatProgress,
        SheathReach = st.SheathReach,
        Cue = st.Cue.Equals(default(SwingCue)) ? null : st.Cue,
    };

    /// <summary>Overlays this look on a record's state (they ride the same frame).</summary>
    public readonly CharacterState ApplyTo(CharacterState st)
    {
        CharacterState o = st;
        o.IsSwinging = Swinging;
        o.SwingProgress = SwingProgress;
        o.SwingStyle = Style;
        o.IsAiming = Aiming;
        o.AimPitch = AimPitch;
        o.AimBlend = AimBlend;
        o.FireRecoil = FireRecoil;
        o.ReloadProgress = Reload;
        o.ThrowProgress = Throw;
        o.BlockGuard = Guard;
        o.EatProgress = Eat;
        o.SheathReach = SheathReach;
        // A null cue resets the state's cue to default, not to the cue the record held before.
        o.Cue = Cue ?? default;
        return o;
    }

    public readonly void Write(NetDataWriter w)
    {
        // Bits 0..2 are flags, bits 3..4 the swing style; bits 5..7 are free.
        byte flags = 0;
        if (Swinging) flags |= 1;
        if (Aiming) flags |= 2;
        if (Cue != null) flags |= 4;
        // Only two bits hold the style, so SwingStyle values above 3 would alias on the wire.
        flags |= (byte)(((int)Style & 3) << 3);
        w.Put(flags);
        w.Put(NetQuant.Unit(SwingProgress));
        // Pitch is sent as a signed byte scaled to ±PitchRange; Read must use the same range.
        w.Put(NetQuant.Signed(AimPitch, PitchRange));
        w.Put(NetQuant.Unit(AimBlend));
        w.Put(NetQuant.Unit(FireRecoil));
        w.Put(NetQuant.Unit(Reload));
        w.Put(NetQuant.Unit(Throw));
        w.Put(NetQuant.Unit(Guard));
        w.Put(NetQuant.Unit(Eat));
        w.Put(NetQuant.Unit(SheathReach));
        if (Cue == null) return;
        SwingCue c = Cue.GetValueOrDefault();
        byte cflags = 0;
        if (c.Active) cflags |= 1;
        if (c.Aloft) cflags |= 2;
        if (c.Air != null) cflags |= 4;
        if (c.GuardHeld != null) cflags |= 8;
        if (c.GuardGrip != null) cflags |= 16;
        w.Put(cflags);
        w.Put((byte)c.Set);
        // Counts are clamped to 0..255 so that they fit in a byte instead of wrapping.
        w.Put((byte)Math.Clamp(c.Blow, 0, 255));
        WriteEntry(w, c.Entry);
        w.Put(NetQuant.Unit(c.EntryWeight));
        WriteEntry(w, c.Last);
        // Durations are divided by their bound before the unit quantising, so for example a 1.5 s
        // lead sends as 0.5, and anything past 3 s saturates.
        w.Put(NetQuant.Unit(c.LeadAge / LeadMax));
        w.Put(NetQuant.Unit(c.LeadSeconds / LeadMax));
        w.Put((byte)c.Smash);
        w.Put(NetQuant.Unit(c.SmashProgress));
        w.Put(NetQuant.Unit(c.GuardRaise));
        w.Put(NetQuant.Unit(c.DrawGlide));
        w.Put((byte)Math.Clamp(c.ChainLength, 0, 255));
        // The optional fields follow in cflags bit order 4, 8, 16, and Read takes them in that
        // same order.
        if (c.Air != null) w.Put(NetQuant.Unit((float)c.Air));
        if (c.GuardHeld != null) w.Put(NetQuant.Unit((float)c.GuardHeld / HeldMax));
        if (c.GuardGrip != null) w.Put(NetQuant.Unit((float)c.GuardGrip));
    }

    public static RemoteCombat Read(NetDataReader r)
    {
        byte flags = r.GetByte();
        RemoteCombat m = new()
        {
            Swinging = (flags & 1) != 0,
            Aiming = (flags & 2) != 0,
            Style = (SwingStyle)((flags >> 3) & 3),
            SwingProgress = NetQuant.Unit(r.GetByte()),
            AimPitch = NetQuant.Signed(r.GetSByte(), PitchRange),
            AimBlend = NetQuant.Unit(r.GetByte()),
            FireRecoil = NetQuant.Unit(r.GetByte()),
            Reload = NetQuant.Unit(r.GetByte()),
            Throw = NetQuant.Unit(r.GetByte()),
            Guard = NetQuant.Unit(r.GetByte()),
            Eat = NetQuant.Unit(r.GetByte()),
            SheathReach = NetQuant.Unit(r.GetByte()),
        };
        // Without flag bit 4 no cue bytes follow, and the cue stays null.
        if ((flags & 4) == 0) return m;
        byte cflags = r.GetByte();
        SwingSet set = (SwingSet)r.GetByte();
        int blow = r.GetByte();
        BlowEntry entry = ReadEntry(r);
        float weight = NetQuant.Unit(r.GetByte());
        BlowEntry last = ReadEntry(r);
        // Both lead values are scaled back by LeadMax, mirroring the two divisions in Write.
        float lead = NetQuant.Unit(r.GetByte()) * LeadMax;
        float held = NetQuant.Unit(r.GetByte()) * LeadMax;
        SmashPhase smash = (SmashPhase)r.GetByte();
        float smashP = NetQuant.Unit(r.GetByte());
        float guardRaise = NetQuant.Unit(r.GetByte());
        float drawGlide = NetQuant.Unit(r.GetByte());
        int chain = r.GetByte();
        float? air = (cflags & 4) != 0 ? NetQuant.Unit(r.GetByte()) : null;
        // The guard hold is scaled by HeldMax, matching its division in Write.
        float? guardHeld = (cflags & 8) != 0 ? NetQuant.Unit(r.GetByte()) * HeldMax : null;
        float? guardGrip = (cflags & 16) != 0 ? NetQuant.Unit(r.GetByte()) : null;
        m.Cue = new SwingCue((cflags & 1) != 0, set, blow, entry, weight, last, lead, held, smash, smashP,
            guardRaise, (cflags & 2) != 0, drawGlide, chain, air, guardHeld, guardGrip);
        return m;
    }

    /// <summary>
    /// Seven single bytes per entry; ReadEntry must take them in the same order.
    /// </summary>
    private static void WriteEntry(NetDataWriter w, in BlowEntry e)
    {
        w.Put((byte)e.Kind);
        w.Put((byte)e.Set);
        w.Put((byte)Math.Clamp(e.Blow, 0, 255));
        w.Put(NetQuant.Unit(e.Progress));
        w.Put((byte)e.Slot);
        w.Put(NetQuant.Unit(e.Tired));
        w.Put(NetQuant.Unit(e.Grip));
    }

    private static BlowEntry ReadEntry(NetDataReader r) => new(
        (EntryKind)r.GetByte(), (SwingSet)r.GetByte(), r.GetByte(), NetQuant.Unit(r.GetByte()),
        (SheathSlot)r.GetByte(), NetQuant.Unit(r.GetByte()), NetQuant.Unit(r.GetByte()));

    /// <summary>
    /// Blends two snapshots of the look: flags and the cue come from the newer
    /// one, the continuous fields are interpolated.
    /// </summary>
    public static RemoteCombat Blend(in RemoteCombat a, in RemoteCombat b, float t)
    {
        // The result starts as the newer snapshot, so its flags, style and cue win.
        RemoteCombat o = b;
        // The t bounds return a snapshot whole, so values outside 0..1 never extrapolate.
        if (t <= 0f) return a;
        if (t >= 1f) return b;
        // A live strike's progress blends only when it is still the SAME strike
        // (progress never shrinks): a new strike's progress starts below the old's,
        // and blending across it would drag the arm backward.
        if (a.Swinging && b.Swinging && b.SwingProgress >= a.SwingProgress)
            o.SwingProgress = Lerp(a.SwingProgress, b.SwingProgress, t);
        // Pitch, blend, recoil, guard and reach always interpolate, falling or rising.
        o.AimPitch = Lerp(a.AimPitch, b.AimPitch, t);
        o.AimBlend = Lerp(a.AimBlend, b.AimBlend, t);
        o.FireRecoil = Lerp(a.FireRecoil, b.FireRecoil, t);
        o.Guard = Lerp(a.Guard, b.Guard, t);
        o.SheathReach = Lerp(a.SheathReach, b.SheathReach, t);
        // Reload, throw and eating blend only while rising; a drop takes the
        // newer value at once.
        if (b.Reload >= a.Reload) o.Reload = Lerp(a.Reload, b.Reload, t);
        if (b.Throw >= a.Throw) o.Throw = Lerp(a.Throw, b.Throw, t);
        if (b.Eat >= a.Eat) o.Eat = Lerp(a.Eat, b.Eat, t);
        return o;
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
}
