using System;
using System.Numerics;
using LiteNetLib.Utils;

namespace Belnozo.Online;

// One-off world-space feedback - sounds, floating text, particles, marks on
// the ground - that the server sends to clients in a Msg.CombatSays message, so
// every screen shows the same thing.
public struct Cue
{
	// Hurt, Daze: the cue is about the receiving player.
	public const byte SelfFlag = 128;
	/// <summary>
	/// RingFlag, TwoHandsFlag and CrescentFlag share bits, so a flag's meaning depends on Kind.
	/// Only the SelfFlag bit (128) means the same for every kind.
	/// </summary>
	public const byte RingFlag = 1;   // Puff: spread as a ring
	public const byte TwoHandsFlag = 1;   // Smash: a two-handed smash
	public const byte CrescentFlag = 2;   // Wail: a crescent rather than a cone

	public CueKind Kind;
	public byte Flags;
	public Vector3 At;
	public string Name;            // Sound/SoundSelf: the clip. Text: the words
	public float A;                // Sound/SoundSelf: volume. Otherwise the cue's first number
	public float B;                // Sound/SoundSelf: pitch. Otherwise the cue's second number
	public float C;                // Sound/SoundSelf: spread. Otherwise the cue's third number
	public byte Count;             // Puff / Dust: how many
	public Vector4 Colour;         // Text: rgba. Puff: rgb, alpha always 1
	public Vector3 Along;          // Crack, Muzzle, Wail: the direction
	/// <summary>What the SelfFlag bit means once read: the local player's own cue.</summary>
	public readonly bool IsSelf => (Flags & SelfFlag) != 0;

	// Caps match the other wire messages so one hostile datagram cannot ask
	// for a huge allocation or a long-lived, spammy UI label.
	public const int MaxText = 48;
	/// <summary>
	/// This is the per-cue byte budget that CueMessages.MaxBytes is sized from.
	/// </summary>
	public const int MaxBytes = 70;

	/// <summary>
	/// A plain Sound leaves B, the pitch, at 0.
	/// </summary>
	public static Cue Sound(string name, Vector3 at, float volume, float spread = 0.08f) =>
		new() { Kind = CueKind.Sound, Name = name, At = at, A = volume, C = spread };

	/// <summary>A positional sound played at the given pitch.</summary>
	public static Cue SoundPitched(string name, Vector3 at, float volume, float pitch) =>
		new() { Kind = CueKind.Sound, Name = name, At = at, A = volume, B = pitch };

	/// <summary>A sound for the receiving player only, not placed in the world. A positive `spread` leaves the pitch
	/// at 0.</summary>
	public static Cue SoundSelf(string name, float volume, float pitch = 1f, float spread = 0f) =>
		new() { Kind = CueKind.SoundSelf, Name = name, A = volume, B = spread > 0 ? 0 : pitch, C = spread };

	public static Cue Text(Vector3 at, string text, Vector4 colour) => new()
	{
		Kind = CueKind.Text, At = at, Name = text, Colour = colour,
	};

	public static Cue Puff(
		Vector3 at, int count, Vector3 colour, float spread, float gravity, float size, bool ring
	) => new()
	{
		Kind = CueKind.Puff,
		At = at,
		Count = (byte)Math.Clamp(count, 0, 255),
		Colour = new Vector4(colour, 1f),
		A = spread,
		B = gravity,
		C = size,
		Flags = ring ? RingFlag : (byte)0,
	};

	/// <summary>A mark on the ground of the given radius that lasts `life` seconds.</summary>
	public static Cue Mark(Vector3 at, float radius, float life) =>
		new() { Kind = CueKind.Mark, At = at, A = radius, B = life };

	/// <summary>The ground taking a strong hit, radiating from the point of impact.</summary>
	public static Cue Crack(Vector3 from, Vector3 along, float length, float halfWidth, float life) => new()
	{
		Kind = CueKind.Crack,
		At = from,
		Along = along,
		A = length,
		B = halfWidth,
		C = life,
	};

	public static Cue Kick(Vector3 at, float strength) =>
		new() { Kind = CueKind.Kick, At = at, A = strength };

	/// <summary>A hurt of the given kind and stun length; `self` marks it as the receiving player's own.</summary>
	public static Cue Hurt(byte kind, Vector3 at, float stunSeconds, bool self) =>
		new() { Kind = CueKind.Hurt, At = at, A = stunSeconds, Flags = (byte)((kind & 127) | (self ? SelfFlag : 0)) };
	/// <summary>
	/// Only the receiving player's own copy carries the stun length. Everyone else gets 0.
	/// </summary>
	public static Cue Hurt(in Core.HurtReport report, Vector3 at, bool self) =>
		Hurt((byte)report.Kind, at, self ? report.StunSeconds : 0f, self);
	public static Cue Dust(Vector3 at, int count) =>
		new() { Kind = CueKind.Dust, At = at, Count = (byte)Math.Clamp(count, 0, 255) };

	public static Cue Smash(Vector3 feet, bool twoHanded) =>
		new() { Kind = CueKind.Smash, At = feet, Flags = twoHanded ? TwoHandsFlag : (byte)0 };

	public static Cue Muzzle(Vector3 at, Vector3 direction) =>
		new() { Kind = CueKind.Muzzle, At = at, Along = direction };

	public static Cue Wail(Vector3 mouth, Vector3 forward, float reach, float spread = 0f) =>
		new() { Kind = CueKind.Wail, At = mouth, Along = forward, A = reach, B = spread };

	public static Cue Crescent(Vector3 from, Vector3 forward, float reach, float width) => new()
	{
		Kind = CueKind.Wail, At = from, Along = forward, A = reach, B = width,
		Flags = CrescentFlag,
	};

	/// <summary>The receiving player cannot use their tools for `seconds`.</summary>
	public static Cue Daze(float seconds) => new() { Kind = CueKind.Daze, A = seconds, Flags = SelfFlag };

	/// <summary>A ring of spikes around `centre`: its radius, how many seconds it stands and the spacing of the
	/// spikes.</summary>
	public static Cue Spikes(Vector3 centre, float radius, float seconds, float spacing) =>
		new() { Kind = CueKind.Spikes, At = centre, A = radius, B = seconds, C = spacing };

	public readonly void Write(NetDataWriter w)
	{
		// Kind goes first so the reader can pick the field layout. Every case below must write its
		// fields in the same order as the matching case in TryRead.
		w.Put((byte)Kind);
		w.Put(Flags);
		switch (Kind)
		{
			case CueKind.Sound:
				// Clip keeps the name within MaxText, the most that TryRead accepts.
				w.Put(Clip(Name), 0);
				NetVectors.PutVector(w, At);
				// One byte each. At scale 100, volume and pitch cover 0 to 2.55 in steps of 0.01.
				// At scale 1000, spread covers 0 to 0.255, so the default 0.08 goes out as 80 and
				// reads back as 0.08. Anything outside these ranges is clamped, and a non-finite
				// value is sent as 0.
				PutScaled(w, A, 100f);
				PutScaled(w, B, 100f);
				PutScaled(w, C, 1000f);
				break;
			case CueKind.SoundSelf:
				w.Put(Clip(Name), 0); PutScaled(w, A, 100f); PutScaled(w, B, 100f); PutScaled(w, C, 1000f);
				break;
			case CueKind.Text:
				w.Put(Clip(Name), 0);
				NetVectors.PutVector(w, At);
				// Colour channels are quantised to one byte each by NetQuant.Unit.
				w.Put(NetQuant.Unit(Colour.X)); w.Put(NetQuant.Unit(Colour.Y));
				w.Put(NetQuant.Unit(Colour.Z)); w.Put(NetQuant.Unit(Colour.W));
				break;
			case CueKind.Puff:
				NetVectors.PutVector(w, At);
				w.Put(Count);
				// Puff sends no alpha. The reader sets it back to 1.
				w.Put(NetQuant.Unit(Colour.X)); w.Put(NetQuant.Unit(Colour.Y)); w.Put(NetQuant.Unit(Colour.Z));
				w.Put(A); w.Put(B); w.Put(C);
				break;
			case CueKind.Mark:
				NetVectors.PutVector(w, At); w.Put(A); w.Put(B); break;
			case CueKind.Crack:
				NetVectors.PutVector(w, At); NetVectors.PutVector(w, Along);
				w.Put(A); w.Put(B); w.Put(C);
				break;
			case CueKind.Kick:
				NetVectors.PutVector(w, At); w.Put(A); break;
			case CueKind.Hurt:
				NetVectors.PutVector(w, At); w.Put(A); break;
			case CueKind.Dust:
				NetVectors.PutVector(w, At); w.Put(Count); break;
			case CueKind.Smash:
				NetVectors.PutVector(w, At); break;
			case CueKind.Muzzle:
				NetVectors.PutVector(w, At); NetVectors.PutVector(w, Along);
				break;
			case CueKind.Wail:
				NetVectors.PutVector(w, At); NetVectors.PutVector(w, Along); w.Put(A); w.Put(B);
				break;
			case CueKind.Spikes:
				NetVectors.PutVector(w, At); w.Put(A); w.Put(B); w.Put(C);
				break;
			case CueKind.Daze:
				w.Put(A); break;
		}
	}

	/// <summary>False if the message does not describe a known cue or its
	/// numbers are not finite and in range. `readable` is false only for an
	/// unknown kind, after which the rest of the message cannot be read.</summary>
	public static bool TryRead(NetDataReader r, out Cue cue, out bool readable)
	{
		cue = default;
		readable = true;
		// An unknown Kind byte is still stored here. The default case below is what rejects it.
		CueKind kind = (CueKind)r.GetByte();
		cue.Kind = kind;
		cue.Flags = r.GetByte();
		// Kinds that carry no text still get a non-null Name.
		cue.Name = "";
		switch (kind)
		{
			case CueKind.Sound:
				cue.Name = r.GetString(MaxText);
				cue.At = NetVectors.GetVector(r);
				cue.A = GetScaled(r, 100f); cue.B = GetScaled(r, 100f); cue.C = GetScaled(r, 1000f);
				break;
			case CueKind.SoundSelf:
				cue.Name = r.GetString(MaxText);
				cue.A = GetScaled(r, 100f); cue.B = GetScaled(r, 100f); cue.C = GetScaled(r, 1000f);
				break;
			case CueKind.Text:
				cue.Name = r.GetString(MaxText);
				cue.At = NetVectors.GetVector(r);
				cue.Colour = new Vector4(
					NetQuant.Unit(r.GetByte()), NetQuant.Unit(r.GetByte()), NetQuant.Unit(r.GetByte()), NetQuant.Unit(r.GetByte())
				);
				break;
			case CueKind.Puff:
				cue.At = NetVectors.GetVector(r);
				cue.Count = r.GetByte();
				cue.Colour = new Vector4(NetQuant.Unit(r.GetByte()), NetQuant.Unit(r.GetByte()), NetQuant.Unit(r.GetByte()), 1f);
				cue.A = r.GetFloat(); cue.B = r.GetFloat(); cue.C = r.GetFloat();
				break;
			case CueKind.Mark:
				cue.At = NetVectors.GetVector(r);
				cue.A = r.GetFloat();
				cue.B = r.GetFloat();
				break;
			case CueKind.Crack:
				cue.At = NetVectors.GetVector(r);
				cue.Along = NetVectors.GetVector(r);
				cue.A = r.GetFloat(); cue.B = r.GetFloat(); cue.C = r.GetFloat();
				break;
			case CueKind.Kick:
				cue.At = NetVectors.GetVector(r);
				cue.A = r.GetFloat();
				break;
			case CueKind.Hurt:
				cue.At = NetVectors.GetVector(r);
				cue.A = r.GetFloat();
				break;
			case CueKind.Dust:
				cue.At = NetVectors.GetVector(r);
				cue.Count = r.GetByte();
				break;
			case CueKind.Smash:
				cue.At = NetVectors.GetVector(r);
				break;
			case CueKind.Muzzle:
				cue.At = NetVectors.GetVector(r);
				cue.Along = NetVectors.GetVector(r);
				break;
			case CueKind.Wail:
				cue.At = NetVectors.GetVector(r); cue.Along = NetVectors.GetVector(r);
				cue.A = r.GetFloat(); cue.B = r.GetFloat();
				break;
			case CueKind.Spikes:
				cue.At = NetVectors.GetVector(r); cue.A = r.GetFloat(); cue.B = r.GetFloat(); cue.C = r.GetFloat();
				break;
			case CueKind.Daze:
				cue.A = r.GetFloat();
				break;
			default:
				// The reader cannot tell how many bytes an unknown kind uses, so nothing after it
				// can be lined up.
				readable = false;
				return false;
		}
		// Fields a kind does not send stay at zero, and zero passes Sane.
		return Sane(in cue);
	}

	private static bool Sane(in Cue c)
	{
		// Every kind is checked against the same limits: the numbers A, B and C must be finite and
		// under 100000 in size, and each coordinate of At must be finite and under 10000000. Along
		// is only checked for being finite.
		return Finite(c.At) && Finite(c.Along) && float.IsFinite(c.A) && float.IsFinite(c.B) && float.IsFinite(c.C)
			   && Math.Abs(c.A) < 100000f && Math.Abs(c.B) < 100000f && Math.Abs(c.C) < 100000f
			   && Math.Abs(c.At.X) < 10000000f && Math.Abs(c.At.Y) < 10000000f
			   && Math.Abs(c.At.Z) < 10000000f;
	}

	private static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
	// Names longer than MaxText are cut; null goes out as empty.
	private static string Clip(string s) => (s ?? "") is { Length: > MaxText } c ? c[..MaxText] : s ?? "";

	// Real sound volume and pitch needs a little more resolution than colours,
	// but still only one byte.
	private static void PutScaled(NetDataWriter w, float v, float scale) =>
		w.Put((byte)Math.Clamp(MathF.Round(float.IsFinite(v) ? v * scale : 0f), 0f, 255f));

	/// <summary>
	/// The result is always finite and between 0 and 255/scale, so scaled fields always pass Sane.
	/// </summary>
	private static float GetScaled(NetDataReader r, float scale) => r.GetByte() / scale;
}

public static class CueMessages
{
	public const int MaxPerMessage = 16;
	/// <summary>
	/// 2 + 16 * 70 = 1122 bytes.
	/// </summary>
	public const int MaxBytes = 2 + MaxPerMessage * Cue.MaxBytes;

	public static void Write(NetDataWriter w, System.Collections.Generic.IReadOnlyList<Cue> cues, int start, int count)
	{
		// This clamps count but does not check start. The caller must make sure start + count
		// stays inside cues.
		count = Math.Clamp(count, 0, MaxPerMessage);
		w.Put((byte)Msg.CombatSays);
		w.Put((byte)count);
		for (int i = 0; i < count; i++)
			cues[start + i].Write(w);
	}

	public static System.Collections.Generic.List<Cue> Read(NetDataReader r)
	{
		var cues = new System.Collections.Generic.List<Cue>();
		try
		{
			// A count above MaxPerMessage is cut down to it, so hostile data cannot make the loop
			// run longer.
			int count = Math.Min((int)r.GetByte(), MaxPerMessage);
			// The loop also stops once the bytes run out, even if the count promised more.
			for (int i = 0; i < count && r.AvailableBytes > 0; i++)
			{
				// A cue that is not sane has still had all its bytes read, so the cues after it
				// can still be read. An unknown kind ends the message.
				if (!Cue.TryRead(r, out Cue cue, out bool readable)) { if (!readable) break; continue; }
				cues.Add(cue);
			}
		}
		catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or InvalidOperationException)
		{
			// The cues read before the corrupt bytes are still worth playing.
		}
		return cues;
	}
}
