
namespace Belnozo.Audio.Nature;

/// <summary>Synthesised nature calls: birds, animals and small ambient sounds, each a short
/// clip. Every family renders its variants from a seed derived from the family name and the
/// variant number, so the same variant always sounds the same.</summary>
internal static class NatureCalls
{
	public const int Rate = 44100;
	public const float Peak = 0.8f;

	private static readonly float[] BirdTone = { 1.0f, 0.12f, 0.04f }; // fundamental plus two weak partials

	public sealed record Family(string Name, int Variants, Func<NatureRandom, float[]> Render);

	/// <summary>
	/// The seed depends only on the name text and the variant, so renaming a family changes every
	/// one of its clips even if its render code stays the same.
	/// </summary>
	public static ulong SeedFor(string family, int variant)
	{
		// FNV-1a over the UTF-16 chars of the family name: xor each char in, then multiply by the
		// FNV prime, with 64-bit wraparound.
		ulong hash = 1469598103934665603UL;
		foreach (var c in family) hash = (hash ^ c) * 1099511628211UL;
		// Operator precedence makes this hash ^ ((variant + 1) * multiplier), so the variant is
		// scrambled before it is mixed into the name hash; the +1 keeps variant 0 from leaving the
		// name hash unchanged.
		return hash ^ (ulong)(variant + 1) * 11400714819323198485UL;
	}

	/// <summary>
	/// Each entry gives the name used in the seed, the number of variants and the renderer;
	/// changing a name or reordering random draws inside a renderer changes the sound of every
	/// variant.
	/// </summary>
	public static readonly Family[] All =
	[
		new("songbird", 6, Songbird), new("meadowlark", 4, Meadowlark), new("skylark", 3, Skylark),
		new("thrush", 5, Thrush), new("dove", 3, Dove), new("cuckoo", 3, Cuckoo),
		new("woodpecker", 3, Woodpecker), new("gull", 5, Gull), new("hawk", 3, Hawk),
		new("crow", 6, Crow), new("raven", 4, Raven), new("wings", 3, Wings),
		new("owl", 4, Owl), new("barn_owl", 3, BarnOwl), new("heron", 3, Heron),
		new("frog", 4, Frog), new("bat", 3, Bat), new("bee", 2, Bee), new("cicada", 3, Cicada),
		new("drip", 5, Drip), new("spore_puff", 4, SporePuff), new("beetle", 4, Beetle),
		new("fungus_creak", 3, FungusCreak), new("salt_crackle", 4, SaltCrackle),
		new("crystal_chime", 6, CrystalChime), new("crystal_crack", 4, CrystalCrack),
		new("ember", 5, Ember), new("steam", 3, Steam), new("lava_gloop", 4, LavaGloop),
		new("rock_trickle", 4, RockTrickle), new("ice_creak", 4, IceCreak),
		new("ice_crack", 4, IceCrack), new("static", 4, Static),
	];

	/// <summary>
	/// Renders a variant, then applies the shared high-pass, edge fades and peak normalisation in
	/// place; the variant is not range-checked against Variants.
	/// </summary>
	public static float[] Make(Family family, int variant)
	{
		// Each clip gets its own generator seeded afresh, so a family's output never depends on
		// which clips were rendered before it.
		var clip = family.Render(new NatureRandom(SeedFor(family.Name, variant)));
		Finish(clip);
		return clip;
	}

	/// <summary>
	/// Always at least one sample, so a zero or negative length still gives a buffer that Finish
	/// and Trim can work with.
	/// </summary>
	private static float[] Buffer(float seconds) => new float[Math.Max(1, (int)(seconds * Rate))];

	/// <summary>One written-out note: a sum of harmonics of a gliding frequency under an
	/// envelope, added into the buffer.</summary>
	private static void Note(float[] buffer, float at, float length,
		Func<float, float> hz, Func<float, float> env,
		ReadOnlySpan<float> harmonics, float gain = 1.0f)
	{
		// Samples that fall outside the buffer are skipped, but i keeps counting, so a note that
		// runs off the end is cut short rather than moved.
		int start = (int)(at * Rate);
		int n = (int)(length * Rate);
		double phase = 0;
		for (int i = 0; i < n; i++)
		{
			int k = start + i;
			if (k < 0 || k >= buffer.Length) continue;
			// u runs from 0 up to just under 1 across the note; hz and env are both written in
			// terms of u, not seconds.
			float u = (float)i / n;
			// Phase is summed from the instantaneous frequency, so a glide stays continuous
			// without jumps.
			phase += 2.0 * Math.PI * hz(u) / Rate;
			float tone = 0;
			for (int h = 0; h < harmonics.Length; h++)
				if (harmonics[h] != 0) tone += harmonics[h] * (float)Math.Sin(phase * (h + 1));
			buffer[k] += tone * env(u) * gain;
		}
	}

	/// <summary>
	/// rise and fall are fractions of the note; with rise 0.15, the first 15% of the note ramps up
	/// through Smooth. A zero value turns that edge off.
	/// </summary>
	private static Func<float, float> Edges(float rise, float fall) => u =>
		(rise > 0 ? NatureDsp.Smooth(u / rise) : 1.0f) * (fall > 0 ? NatureDsp.Smooth((1 - u) / fall) : 1.0f);

	/// <summary>A glide from one frequency to another, shaped by the curve exponent.</summary>
	private static Func<float, float> Slide(float from, float to, float curve = 1.0f) => u =>
		from + (to - from) * MathF.Pow(u, curve);

	/// <summary>Breakpoints spread evenly over the note, joined by smoothed steps.</summary>
	private static Func<float, float> Path(params float[] points) => u =>
	{
		// A single point is a constant; without this the index would go to -1.
		if (points.Length == 1) return points[0];
		// For three points, u = 0.75 gives span 1.5, so this sits halfway between points[1] and
		// points[2].
		float span = Math.Clamp(u, 0, 1) * (points.Length - 1);
		// Holding i at Length - 2 keeps u = 1 on the last segment with t = 1, not reading past the
		// array.
		int i = Math.Min(points.Length - 2, (int)span);
		float t = NatureDsp.Smooth(span - i);
		return points[i] + (points[i + 1] - points[i]) * t;
	};

	/// <summary>A harsh voice: an asymmetric pulse (a quick rise, a slow fall) with jittered
	/// cycle lengths, mixed with breath noise and band-passed through several formants, with
	/// optional rough amplitude flutter and a weakened alternate cycle.</summary>
	private static void Harsh(float[] buffer, float at, float length,
		Func<float, float> hz, Func<float, float> env,
		ReadOnlySpan<float> formants, ReadOnlySpan<float> widths,
		float breath, float jitter, NatureRandom random, float gain = 1.0f,
		float roughHz = 0, float roughDepth = 0, float subharmonic = 0)
	{
		int start = (int)(at * Rate);
		int n = (int)(length * Rate);
		var filters = new Biquad[formants.Length];
		// The formants and widths spans must be the same length; widths is indexed by the formant
		// index.
		for (int f = 0; f < formants.Length; f++) filters[f].Bandpass(formants[f], widths[f], Rate);

		double phase = 0;
		// The cycle length is redrawn at each wrap, so the jitter changes period by period and not
		// sample by sample.
		float cycleLength = 1.0f + jitter * random.Gauss();
		float ruffle = 0;
		// every other cycle is scaled down by the subharmonic amount
		bool halfCycle = false;
		for (int i = 0; i < n; i++)
		{
			int k = start + i;
			if (k < 0 || k >= buffer.Length) continue;
			float u = (float)i / n;
			// phase counts in whole cycles from 0 to 1 here, not radians, so the pulse shape below
			// can be read off it directly.
			phase += hz(u) / Rate / cycleLength;
			if (phase >= 1)
			{
				phase -= 1;
				cycleLength = 1.0f + jitter * random.Gauss();
				halfCycle = !halfCycle;
			}
			// 0.12 of the cycle up, then an exponential fall, offset downward
			float p = (float)phase;
			// The 0.12 rise is a fixed fraction of the cycle; subtracting 0.28 pulls the mean of
			// the pulse towards zero before filtering.
			float reed = (p < 0.12f ? p / 0.12f : MathF.Exp(-(p - 0.12f) * 7f)) - 0.28f;
			if (halfCycle) reed *= 1f - subharmonic;
			float breathed = reed * (1f - breath) + random.Signed() * breath;
			if (roughHz > 0)
			{
				ruffle += roughHz / Rate * (1f + 0.3f * random.Signed());
				// The depth moves the level between 1 and 1 - roughDepth; the ruffle rate is
				// jittered by ±30% on each sample.
				breathed *= 1f - roughDepth * 0.5f * (1f + MathF.Sin(2f * MathF.PI * ruffle));
			}
			float value = 0;
			for (int f = 0; f < formants.Length; f++)
				value += filters[f].Process(breathed) * (f == 0 ? 1 : 0.7f);
			buffer[k] += value * env(u) * gain;
		}
	}

	/// <summary>A struck object: a set of decaying partials, each with its own decay and
	/// weight, plus a short burst of noise at the onset.</summary>
	private static void Strike(float[] buffer, float at, float level,
		ReadOnlySpan<float> hz, ReadOnlySpan<float> decay, ReadOnlySpan<float> weight,
		NatureRandom random, float click = 0.3f)
	{
		int start = (int)(at * Rate);

		for (int p = 0; p < hz.Length; p++)
		{
			float step = 2f * MathF.PI * hz[p] / Rate;
			// Per-sample decay factor for a time constant of decay[p] seconds; the partial is cut
			// after seven time constants, by which point it has fallen to about 0.09% of its
			// start.
			float falloff = MathF.Exp(-1 / (decay[p] * Rate));
			float amp = level * weight[p];
			// A small random starting phase so that repeated strikes at one pitch do not start
			// identically.
			double phase = random.Float() * 0.2;
			int n = (int)(decay[p] * Rate * 7);
			for (int i = 0; i < n; i++)
			{
				int k = start + i;
				// Samples are written in time order, so once past the end nothing more can land in
				// the buffer and the loop stops.
				if (k >= buffer.Length) break;
				if (k < 0) continue;
				// A 24-sample ramp (about 0.5ms) softens the start of each partial.
				float edge = i < 24 ? i / 24f : 1;
				buffer[k] += (float)Math.Sin(phase + step * i) * amp * edge;
				amp *= falloff;
			}
		}

		// 110 samples, about 2.5ms of noise, falling linearly to silence.
		const int clickLength = 110;
		for (int i = 0; i < clickLength; i++)
		{
			int k = start + i;
			if (k >= 0 && k < buffer.Length)
				buffer[k] += random.Signed() * click * level * (1f - (float)i / clickLength);
		}
	}

	/// <summary>High-passed, low-passed noise over an envelope.</summary>
	private static void Noise(float[] buffer, float at, float length, Func<float, float> env,
		Func<float, float> lowHz, float highpassHz, NatureRandom random, float gain = 1.0f)
	{
		int start = (int)(at * Rate);
		int n = (int)(length * Rate);
		Biquad low = new();
		OnePole high = new();
		high.Set(highpassHz, Rate);
		for (int i = 0; i < n; i++)
		{
			int k = start + i;
			if (k < 0 || k >= buffer.Length) continue;
			float u = (float)i / n;
			// The lowpass is recomputed only every 32 samples, which saves work while still
			// following lowHz; its state is kept across each change.
			if ((i & 31) == 0) low.Lowpass(lowHz(u), 0.7f, Rate);
			float value = low.Process(high.High(random.Signed()));
			buffer[k] += value * env(u) * gain;
		}
	}

	/// <summary>A decaying sine whose pitch rises as it rings, the sound of a bubble or a drop.
	/// The dampingScale changes how quickly it dies away.</summary>
	private static void Bubble(float[] buffer, float at, float hz, float level, float rise,
		float dampingScale = 1)
	{
		int start = (int)(at * Rate);
		// Damping grows faster than linearly with pitch, so high bubbles die away much sooner;
		// dampingScale multiplies the whole term.
		float damping = (0.043f * hz + 0.0014f * hz * MathF.Sqrt(hz)) * dampingScale;
		float falloff = MathF.Exp(-damping / Rate);
		float amp = level;
		double phase = 0;
		float f = hz;
		// The frequency rises by the same amount each sample; rise scales this, and 0 gives a
		// steady pitch.
		float sweep = hz * rise * damping / Rate;
		// Eight time constants, e^-8 ≈ 0.00034; for 1000Hz with dampingScale 1, damping is about
		// 86/s, so this runs for about 0.093s.
		int n = (int)(8 / damping * Rate); // to about 0.03% of its start
		for (int i = 0; i < n; i++)
		{
			int k = start + i;
			if (k >= buffer.Length) break;
			if (k < 0) continue;
			phase += 2.0 * Math.PI * f / Rate;
			buffer[k] += (float)Math.Sin(phase) * amp;
			amp *= falloff;
			f += sweep;
		}
	}

	private static void Finish(float[] clip)
	{
		// An 18Hz high-pass removes DC offset, which Harsh's -0.28 pulse offset and Strike's
		// summed partials can leave behind.
		var cut = new OnePole();
		cut.Set(18, Rate);
		for (int i = 0; i < clip.Length; i++) clip[i] = cut.High(clip[i]);

		// Both fades are capped at a quarter of the clip, so on short clips they never overlap or
		// run past the ends; at 44100Hz the attack is 176 samples and the release 1323.
		int attack = Math.Min(clip.Length / 4, (int)(Rate * 0.004f));
		int release = Math.Min(clip.Length / 4, (int)(Rate * 0.03f));
		for (int i = 0; i < attack; i++) clip[i] *= (float)i / attack;
		// clip[^(1 + i)] counts back from the end, so the last sample is scaled by 0 and the fade
		// rises towards the middle.
		for (int i = 0; i < release; i++) clip[^(1 + i)] *= (float)i / release;

		float peak = 0;
		foreach (var v in clip) peak = MathF.Max(peak, MathF.Abs(v));
		// A near-silent clip is left as it is instead of being blown up to full level by dividing
		// by a tiny peak.
		if (peak < 1e-6f) return;
		// Every clip ends with its largest sample at exactly Peak, 0.8, whatever the renderer's
		// levels were.
		float scale = Peak / peak;
		for (int i = 0; i < clip.Length; i++) clip[i] *= scale;
	}

	// --- birds ----------------------------------------------------------------

	/// <summary>One to three held opening notes, a run of varied trills, then a series of quick
	/// falling chips that fade out.</summary>
	private static float[] Songbird(NatureRandom r)
	{
		float[] clip = Buffer(3.2f);
		float t = 0.05f;
		float pitch = r.Range(2600f, 3400f);

		// the held opening
		int opening = 1 + r.Int(3);
		for (int i = 0; i < opening; i++)
		{
			float length = r.Range(0.09f, 0.16f);
			float start = pitch * r.Range(0.95f, 1.12f);
			Note(clip, t, length, Slide(start, start * r.Range(1.02f, 1.1f)),
				 Edges(0.15f, 0.3f), BirdTone, 0.9f);
			t += length + r.Range(0.05f, 0.1f);
		}

		// the answering phrase of trills
		int trills = 3 + r.Int(4);
		for (int i = 0; i < trills; i++)
		{
			float length = r.Range(0.05f, 0.11f);
			float low = pitch * r.Range(0.75f, 0.95f);
			float high = pitch * r.Range(1.2f, 1.55f);
			Func<float, float> hz;
			switch (r.Int(6))
			{
				case 0:
					hz = Slide(low, high, 0.8f);
					break;
				case 1:
					hz = Slide(high, low, 1.3f);
					break;
				case 2:
					hz = Path(low, high, low * 1.05f);
					break;
				case 3:
					length = r.Range(0.014f, 0.028f);
					hz = Slide(pitch * 1.9f, pitch * 1.05f, 0.6f);
					break;
				case 4:
				{
					length = r.Range(0.09f, 0.16f);
					float rate = r.Range(90f, 150f);
					float centre = pitch * r.Range(1.0f, 1.3f);
					// Taking u times length gives seconds, so rate is in Hz across the length
					// picked just above.
					hz = u => centre * (1 + 0.07f * MathF.Sin(2 * MathF.PI * rate * u * length));
					break;
				}
				default:
				{
					// a trill with the vibrato riding the whole of it
					length = r.Range(0.1f, 0.18f);
					float rate = r.Range(28f, 45f);
					float centre = pitch * r.Range(1.05f, 1.35f);
					hz = u => centre * (1 + 0.12f * MathF.Sin(2 * MathF.PI * rate * u * length));
					break;
				}
			}
			var amount = r.Range(0.7f, 1f);
			Note(clip, t, length, hz, Edges(0.12f, 0.25f), BirdTone, amount);
			t += length + r.Range(0.025f, 0.07f);
		}

		int chips = 5 + r.Int(8);
		float chipLength = r.Range(0.045f, 0.07f);
		float chipTop = pitch * r.Range(1.25f, 1.5f);
		float chipBottom = pitch * r.Range(0.8f, 0.95f);
		for (int i = 0; i < chips; i++)
		{
			Note(clip, t, chipLength * 0.72f, Slide(chipTop, chipBottom, 1.2f),
				 Edges(0.1f, 0.3f), BirdTone, Peak * (1 - 0.35f * i / chips));
			t += chipLength;
		}
		// Cut to the last event plus a short tail; Trim never makes a clip longer than its buffer,
		// so later notes past 3.2s are lost.
		return Trim(clip, t + 0.08f);
	}

	/// <summary>Four to six notes that each slide down, every one a little lower than the last,
	/// closed by a fast warbling tail.</summary>
	private static float[] Meadowlark(NatureRandom r)
	{
		float[] clip = Buffer(2.6f);
		float t = 0.05f, falling = r.Range(3200f, 3700f);
		int notes = 4 + r.Int(3);
		for (int i = 0; i < notes; i++)
		{
			float length = r.Range(0.1f, 0.24f);
			float high = falling, low = falling * r.Range(0.78f, 0.95f);
			Note(clip, t, length, Slide(high, low, 0.7f), Edges(0.2f, 0.35f),
				 new float[] { 1, 0.05f });
			t += length + r.Range(0.03f, 0.08f);
			falling *= r.Range(0.84f, 0.97f);
		}
		float tail = r.Range(0.18f, 0.28f);
		float centre = falling * 1.1f;
		// 238.76105 is 2π × 38, so the warble runs at 38Hz over the tail's length in seconds.
		Note(clip, t, tail, u => centre * (1 + 0.18f * MathF.Sin(238.76105f * u * tail)),
			 Edges(0.1f, 0.3f), BirdTone, 0.8f);
		return Trim(clip, t + tail + 0.08f);
	}

	/// <summary>A long stream of quick gliding chips, now and then a slightly longer note with a
	/// fast vibrato, running for four and a half to six seconds.</summary>
	private static float[] Skylark(NatureRandom r)
	{
		float total = r.Range(4.5f, 6f);
		float[] clip = Buffer(total + 0.3f);
		float t = 0.05f;
		// The last note may start just before total; the 0.3s margin in the buffer holds its
		// overrun.
		while (t < total)
		{
			float length = r.Range(0.03f, 0.085f);
			float pitch = r.LogRange(2600f, 5800f);
			float glide = r.Range(0.75f, 1.35f);
			if (r.Chance(0.25f))
			{
				// a held note with the vibrato riding all of it
				float rate = r.Range(60f, 110f), note = length * 1.8f;
				Note(clip, t, note, u => pitch * (1 + 0.12f * MathF.Sin(2 * MathF.PI * rate * u * note)),
					 Edges(0.1f, 0.2f), BirdTone, r.Range(0.4f, Peak));
				t += note + r.Range(0.004f, 0.02f);
			}
			else
			{
				Note(clip, t, length, Slide(pitch, pitch * glide, 1f), Edges(0.12f, 0.2f),
					 BirdTone, r.Range(0.5f, 1f));
				t += length + r.Range(0.004f, 0.025f);
			}
		}
		return Trim(clip, t + 0.1f);
	}

	private static float[] Thrush(NatureRandom r)
	{
		float[] clip = Buffer(2.8f);
		float t = 0.05f, pitch = r.Range(1800f, 2900f);
		float lead = r.Range(0.28f, 0.45f);
		Note(clip, t, lead, Slide(pitch, pitch * r.Range(0.98f, 1.03f)), Edges(0.18f, 0.25f),
			 new float[] { 1f, 0.08f, 0.02f });
		t += lead + r.Range(0.04f, 0.09f);

		int phrases = 5 + r.Int(6);
		float echo = pitch * r.Range(1.15f, 1.4f);
		for (int i = 0; i < phrases; i++)
		{
			// two parallel glides, the quieter one a fixed ratio above the other
			float length = r.Range(0.035f, 0.07f);
			float a = echo * r.Range(0.85f, 1.2f), ratio = r.Range(1.19f, 1.34f);
			Note(clip, t, length, Slide(echo, a), Edges(0.15f, 0.3f), BirdTone, 0.75f);
			Note(clip, t, length, Slide(echo * ratio, a * ratio), Edges(0.15f, 0.3f), BirdTone, 0.35f);
			t += length + r.Range(0.008f, 0.03f);
			// Each phrase starts where the last ended, plus a little drift, clamped to keep the
			// run within 2200–5600Hz.
			echo = Math.Clamp(a * r.Range(0.95f, 1.12f), 2200f, 5600f);
		}
		return Trim(clip, t + 0.1f);
	}

	/// <summary>A dove's cooing: two low notes on curved pitch paths, then a run of two or three
	/// level notes, with a little breath.</summary>
	private static float[] Dove(NatureRandom r)
	{
		float[] clip = Buffer(3.0f);
		float pitch = r.Range(430f, 520f);
		var warmth = new[] { 1f, 0.14f, 0.03f };

		Note(clip, 0.05f, 0.32f, Path(pitch * 0.9f, pitch * 1.22f, pitch * 1.1f),
			 Edges(0.3f, 0.3f), warmth, 0.9f);
		Note(clip, 0.52f, 0.55f, Path(pitch * 1.2f, pitch * 1.25f, pitch * 1.08f),
			 Edges(0.25f, 0.4f), warmth);

		float t = 1.2f;
		int run = 2 + r.Int(2);
		for (int i = 0; i < run; i++)
		{
			Note(clip, t, 0.34f, Slide(pitch * 1.05f, pitch * 0.98f), Edges(0.3f, 0.4f), warmth, 0.8f);
			t += 0.34f + r.Range(0.1f, 0.18f);
		}

		// Added after all the notes so that its follower tracks the finished clip.
		AddBreath(clip, 0.04f, r);
		return Trim(clip, t + 0.05f);
	}

	/// <summary>"Cuc-koo": a short note followed by a longer, lower one.</summary>
	private static float[] Cuckoo(NatureRandom r)
	{
		float[] clip = Buffer(0.9f);
		float pitch = r.Range(640f, 760f);
		var warmth = new[] { 1f, 0.08f, 0.02f };
		Note(clip, 0.03f, r.Range(0.17f, 0.22f), Slide(pitch, pitch * 0.99f), Edges(0.2f, 0.35f), warmth);
		Note(clip, 0.36f, r.Range(0.26f, 0.34f), Slide(pitch * 0.84f, pitch * 0.82f), Edges(0.2f, 0.45f), warmth, 0.95f);
		AddBreath(clip, 0.03f, r);
		return clip;
	}

	/// <summary>Tap transients in a decaying run, the gaps shortening slightly towards the end.</summary>
	private static float[] Woodpecker(NatureRandom r)
	{
		int taps = 12 + r.Int(16);
		float interval = r.Range(0.045f, 0.06f);
		float[] clip = Buffer(taps * interval + 0.4f);

		float scale = r.Range(0.85f, 1.2f), at = 0.02f;
		for (int i = 0; i < taps; i++)
		{
			float decline = 1 - 0.6f * i / taps;
			Strike(clip, at, decline * r.Range(0.8f, 1f),
				stackalloc float[] { 520 * scale, 1180 * scale, 2350 * scale },
				stackalloc[] { 0.012f, 0.008f, 0.005f }, stackalloc[] { 1f, 0.7f, 0.4f }, r, 0.6f);
			at += interval * (1 - 0.12f * i / taps) * r.Range(0.96f, 1.04f);
		}
		return Trim(clip, at + 0.2f);
	}

	/// <summary>Either one long harsh cry, sometimes answered by a second, or a series of short
	/// descending harsh calls that weaken as they go.</summary>
	private static float[] Gull(NatureRandom r)
	{
		float[] clip = Buffer(2.2f);
		float pitch = r.Range(1150f, 1450f);
		var formants = new[] { 1900f, 3000f };
		var widths = new[] { 2.5f, 3f };

		if (r.Chance(0.5f))
		{
			// one long cry, sometimes followed by a shorter one
			float first = r.Range(0.3f, 0.45f);
			Harsh(clip, 0.03f, first, Path(pitch * 1.1f, pitch * 1.35f, pitch * 0.8f),
				  Edges(0.1f, 0.35f), formants, widths, 0.08f, 0.008f, r, 1.0f, subharmonic: 0.12f);
			if (r.Chance(0.6f))
				Harsh(clip, first + 0.18f, first * 0.8f, Path(pitch * 1.05f, pitch * 1.3f, pitch * 0.85f),
					  Edges(0.1f, 0.35f), formants, widths, 0.08f, 0.008f, r, 0.8f, subharmonic: 0.12f);
			// Trimmed to cover the second cry even when it did not sound.
			return Trim(clip, first * 1.8f + 0.3f);
		}

		float t = 0.03f;
		int calls = 4 + r.Int(4);
		for (int i = 0; i < calls; i++)
		{
			float length = r.Range(0.1f, 0.14f), root = pitch * (1 - 0.04f * i);
			Harsh(clip, t, length, Slide(root * 1.1f, root * 0.9f), Edges(0.15f, 0.4f),
				  formants, widths, 0.1f, 0.01f, r, 1f - 0.05f * i,
				  subharmonic: 0.2f);
			t += length + r.Range(0.05f, 0.09f);
		}
		return Trim(clip, t + 0.1f);
	}

	/// <summary>A long falling cry: a tone on a pitch path plus band-passed noise that follows
	/// the same path with a wavering level.</summary>
	private static float[] Hawk(NatureRandom r)
	{
		float length = r.Range(1.1f, 1.7f);
		float[] clip = Buffer(length + 0.3f);
		float root = r.Range(2700f, 3200f);
		Note(clip, 0.03f, length, Path(root * 0.92f, root, root * 0.8f, root * 0.6f),
			 Edges(0.12f, 0.45f), new float[] { 1f, 0.25f, 0.1f }, 0.6f);
		// and some breath riding the cry
		var air = new Biquad();
		var glide = Path(root * 0.92f, root, root * 0.8f, root * 0.6f);
		var taper = Edges(0.12f, 0.45f);
		float warble = 0;
		// The noise is written straight into clip[start + i] with no bounds check; this only works
		// because the buffer is length + 0.3s and the start is 0.03s in.
		int start = (int)(0.03f * Rate), n = (int)(length * Rate);
		for (int i = 0; i < n; i++)
		{
			float u = (float)i / n;
			// The band-pass follows the same pitch path as the tone, updated every 32 samples.
			if ((i & 31) == 0) air.Bandpass(glide(u), 5f, Rate);
			warble += r.Range(35f, 70f) / Rate;
			float wobble = 0.6f + 0.4f * MathF.Sin(2f * MathF.PI * warble);
			clip[start + i] += air.Process(r.Signed()) * taper(u) * wobble * 1.6f;
		}
		return clip;
	}

	/// <summary>Two to four harsh calls through three formants, the last one lower and sometimes
	/// shorter.</summary>
	private static float[] Crow(NatureRandom r)
	{
		float[] clip = Buffer(2.2f);
		int calls = 2 + r.Int(3);
		float root = r.Range(470f, 600f);
		var formants = new[] { r.Range(1050f, 1300f), r.Range(1750f, 2150f), r.Range(2800f, 3300f) };
		var widths = new[] { 3.5f, 4.5f, 5f };

		// caw-caw-caw: the last one drops in pitch
		float t = 0.03f;
		for (int i = 0; i < calls; i++)
		{
			bool last = i == calls - 1;
			float length = r.Range(0.26f, 0.38f) * (last && r.Chance(0.5f) ? 0.7f : 1f);
			float pitch = root * r.Range(0.95f, 1.05f) * (last ? 0.94f : 1f);
			Harsh(clip, t, length, Path(pitch * 0.92f, pitch * 1.12f, pitch * 0.9f),
				  Edges(0.08f, 0.3f), formants, widths, 0.15f, 0.015f, r,
				  subharmonic: 0.35f);
			t += length + r.Range(0.22f, 0.42f);
		}
		return Trim(clip, t);
	}

	/// <summary>Lower than a crow, through two formants, with a rough amplitude flutter.</summary>
	private static float[] Raven(NatureRandom r)
	{
		float[] clip = Buffer(1.8f);
		int calls = 1 + r.Int(3);
		float root = r.Range(290f, 370f);
		var formants = new[] { r.Range(700f, 880f), r.Range(1300f, 1600f) };
		var widths = new[] { 3f, 4f };

		float t = 0.03f;
		for (int i = 0; i < calls; i++)
		{
			float length = r.Range(0.2f, 0.34f);
			Harsh(clip, t, length, Path(root * 0.95f, root * 1.08f, root * 0.88f),
				  Edges(0.06f, 0.3f), formants, widths, 0.15f, 0.02f, r,
				  roughHz: r.Range(24f, 36f), roughDepth: 0.45f,
				  subharmonic: 0.25f);
			t += length + r.Range(0.18f, 0.35f);
		}
		return Trim(clip, t);
	}

	/// <summary>Several overlapping bursts of wing beats, each a run of short noise puffs that
	/// fade out over the burst.</summary>
	private static float[] Wings(NatureRandom r)
	{
		float[] clip = Buffer(2.2f);
		int bursts = 4 + r.Int(5);
		for (int b = 0; b < bursts; b++)
		{
			float rate = r.Range(7f, 12f);                 // beats per second
			float brightLag = r.Range(0f, 0.25f), end = r.Range(0.8f, 1.9f);
			float width = r.Range(0.4f, 1f);
			float t = brightLag;
			while (t < end)
			{
				// The level falls from full at the burst's start to nothing at its end and is then
				// squared.
				float decline = 1 - (t - brightLag) / (end - brightLag);
				float freedom = r.Range(0.02f, 0.04f);
				Noise(clip, t, freedom, u => MathF.Sin(MathF.PI * u),
					 _ => 2600f, 500f, r, width * decline * decline);
				t += 1f / rate * r.Range(0.9f, 1.1f);
			}
		}
		return clip;
	}

	/// <summary>A hoot, two shorter notes after a pause, then a long falling note with a slow
	/// quaver, with a little breath.</summary>
	private static float[] Owl(NatureRandom r)
	{
		float[] clip = Buffer(3.4f);
		float pitch = r.Range(360f, 460f);
		var warmth = new[] { 1f, 0.1f, 0.02f };

		Note(clip, 0.05f, 0.34f, Slide(pitch * 1.02f, pitch * 0.97f), Edges(0.25f, 0.35f), warmth, 0.9f);

		float t = 0.05f + 0.34f + r.Range(0.45f, 0.65f);          // the gap after the first hoot
		for (int note = 0; note < 2; note++)
		{
			Note(clip, t, 0.17f,
				 Slide(pitch * 1.04f, pitch * 0.99f), Edges(0.25f, 0.4f), warmth, 0.75f);
			t += 0.27f;
		}

		t += r.Range(0.35f, 0.55f);
		// the long note: a slow quaver, falling slightly
		float length = r.Range(0.6f, 0.9f), quaver = r.Range(5f, 8f);
		Note(clip, t, length, u => pitch * (1 - 0.04f * u)
			* (1 + 0.012f * MathF.Sin(2 * MathF.PI * quaver * u * length)), Edges(0.2f, 0.45f), warmth);

		AddBreath(clip, 0.05f, r);
		return Trim(clip, t + length + 0.05f);
	}

	/// <summary>The screech: over a second of falling band-passed noise with a whistle band above
	/// it and a fluttering level.</summary>
	private static float[] BarnOwl(NatureRandom r)
	{
		float length = r.Range(1.2f, 1.9f);
		float[] clip = Buffer(length + 0.2f);
		float pitch = r.Range(2800f, 3600f);
		var air = new Biquad();
		var narrow = new Biquad();
		var envelope = Edges(0.22f, 0.3f);
		float warble = 0;
		// A 0.02s start inside a buffer 0.2s longer than the screech keeps the unchecked index
		// within bounds.
		int start = (int)(0.02f * Rate), n = (int)(length * Rate);
		for (int i = 0; i < n; i++)
		{
			float u = (float)i / n;
			if ((i & 31) == 0)
			{
				float f = pitch * (1 - 0.18f * u);
				air.Bandpass(f, 2.2f, Rate);
				narrow.Bandpass(f * 1.9f, 3f, Rate);      // the whistle riding the hiss
			}
			warble += r.Range(28f, 55f) / Rate;
			float flutter = 0.55f + 0.45f * MathF.Sin(2 * MathF.PI * warble);
			float white = r.Signed();
			clip[start + i] += (air.Process(white) + narrow.Process(white) * 0.5f)
				* envelope(u) * flutter;
		}
		return clip;
	}

	/// <summary>A single low, rough croak through two formants.</summary>
	private static float[] Heron(NatureRandom r)
	{
		float[] clip = Buffer(1.1f);
		float pitch = r.Range(240f, 310f), t = 0.03f;
		float croak = r.Range(0.38f, 0.55f);
		Harsh(clip, t, croak, Path(pitch * 1.05f, pitch * 1.12f, pitch * 0.82f),
			  Edges(0.06f, 0.35f), stackalloc[] { r.Range(600f, 720f), r.Range(1400f, 1650f) },
			  stackalloc[] { 3f, 4f }, 0.25f, 0.03f, r, roughHz: r.Range(40f, 60f), roughDepth: 0.4f,
			  subharmonic: 0.4f);
		return Trim(clip, t + croak + 0.15f);
	}

	/// <summary>Either three rising warbles or double-croak bursts.</summary>
	private static float[] Frog(NatureRandom r)
	{
		float[] clip = Buffer(1.4f);
		if (r.Int(3) == 0)
		{
			// warble: a rising, pulsing tone
			float pitch = r.Range(2500f, 3000f), t = 0.03f;
			for (int i = 0; i < 3; i++)
			{
				// A single-element harmonic array gives a pure sine.
				Note(clip, t, 0.12f, Slide(pitch, pitch * 1.14f), Edges(0.3f, 0.35f), new[] { 1f });
				t += r.Range(0.3f, 0.42f);
			}
			return Trim(clip, t);
		}

		{

			// double-croak burst: two harsh croaks ~0.15s apart, repeated
			float pulse = r.Range(90f, 135f);
			var formants = new[] { r.Range(600f, 1000f), r.Range(1500f, 2000f) };
			float t = 0.03f;
			int bursts = 1 + r.Int(3);
			for (int b = 0; b < bursts; b++)
			{
				Harsh(clip, t, 0.08f, _ => pulse, Edges(0.2f, 0.4f), formants,
					  stackalloc[] { 5f, 6f }, 0.05f, 0.02f, r);
				Harsh(clip, t + 0.15f, 0.1f, _ => pulse * 0.95f, Edges(0.2f, 0.4f), formants,
					  stackalloc[] { 5f, 6f }, 0.05f, 0.02f, r);
				t += 0.35f;
			}
			return Trim(clip, t);
		}
	}

	/// <summary>A chatter of short downward chirps near 10kHz.</summary>
	private static float[] Bat(NatureRandom r)
	{
		float[] clip = Buffer(1.2f);
		int chips = 4 + r.Int(7);
		float t = 0.03f;
		for (int i = 0; i < chips; i++)
		{
			float length = r.Range(0.006f, 0.011f);
			float top = r.Range(9500f, 11500f);
			Note(clip, t, length, Slide(top, top * 0.62f), Edges(0.2f, 0.4f), new[] { 1f },
				 r.Range(0.6f, 1f));
			t += r.Range(0.05f, 0.13f);
		}
		return Trim(clip, t + 0.05f);
	}

	/// <summary>Two to three seconds of flight: a band-passed sawtooth near 220Hz with a slow
	/// wobble, rising and falling in level.</summary>
	private static float[] Bee(NatureRandom r)
	{
		float length = r.Range(2.0f, 2.8f);
		float[] clip = Buffer(length + 0.1f);
		float root = r.Range(205f, 235f);
		var filter = new Biquad();
		// Peak is used here as the band-pass width argument, so changing Peak also changes this
		// filter.
		filter.Bandpass(1100f, Peak, Rate);
		int n = (int)(length * Rate);
		double slide = 0;
		for (int i = 0; i < n; i++)
		{
			float u = (float)i / n;
			// a gentle downward glide over the flight
			float glide = 1f + 0.035f * MathF.Tanh((0.5f - u) * 6f);
			// 87.9646 is 2π × 14, a 14Hz wobble of ±2% in pitch.
			float wings = 1f + 0.02f * MathF.Sin(87.9646f * u * length);

			slide += root * glide * wings / Rate;
			// The fractional part of the running phase, scaled to a sawtooth from -1 to 1.
			float sawtooth = (float)(slide - Math.Floor(slide)) * 2 - 1;
			// an arch: the bee comes close and goes away again
			float envelope = MathF.Pow(MathF.Sin(MathF.PI * u), 2);
			// Written with =, not +=; this loop covers only the first n samples, and the tail
			// stays at zero.
			clip[i] = filter.Process(sawtooth) * envelope;
		}
		return clip;
	}

	/// <summary>Band-passed noise at 4 to 6kHz with a weaker band at 7 to 8.5kHz, gated at 170
	/// to 300Hz; some variants add a slower syllabic pulse.</summary>
	private static float[] Cicada(NatureRandom r)
	{
		float length = r.Range(4f, 6.5f);
		float[] clip = Buffer(length + 0.2f);
		float tremolo = r.Range(170f, 300f);
		bool syllabic = r.Chance(0.4f);
		float syllable = r.Range(3f, 6f);
		float carrier = r.Range(4200f, 6200f);
		var body = new Biquad();
		body.Bandpass(carrier, 2.5f, Rate);
		var top = new Biquad();
		top.Bandpass(r.Range(7000f, 8500f), 3f, Rate);
		int n = (int)(length * Rate);
		for (int i = 0; i < n; i++)
		{
			float u = (float)i / n;
			float seconds = u * length;
			// Half-wave rectified, so the noise is silent for half of every tremolo cycle.
			float gate = MathF.Max(0, MathF.Sin(2 * MathF.PI * tremolo * seconds));
			// fade in and out over the clip
			float envelope = NatureDsp.Smooth(u / 0.35f) * NatureDsp.Smooth((1 - u) / 0.3f);
			float pulse = syllabic ? 0.35f + 0.65f
				* MathF.Max(0, MathF.Sin(2 * MathF.PI * syllable * seconds)) : 1f;
			float hiss = r.Signed();
			clip[i] = (body.Process(hiss) + top.Process(hiss) * 0.4f) * gate * envelope * pulse;
		}
		return clip;
	}

	/// <summary>One to three drops: each a tiny burst of noise followed by a rising bubble
	/// plink, with a pause between drops.</summary>
	private static float[] Drip(NatureRandom r)
	{
		float[] clip = Buffer(1.4f);
		int drops = 1 + r.Int(3);
		float t = 0.02f;
		for (int i = 0; i < drops; i++)
		{
			float ping = r.Range(900f, 2400f);
			// the strike: a very short burst of noise
			Noise(clip, t, 0.002f, _ => 1f, _ => 9000f, 2000f, r, 0.25f);
			Bubble(clip, t + 0.001f, ping, r.Range(0.6f, 1f), r.Range(0.25f, 0.5f),
				   dampingScale: 0.7f);
			t += r.Range(0.18f, 0.55f);
		}
		return Trim(clip, t + 0.3f);
	}

	/// <summary>A short spore puff: a burst of noise whose lowpass closes as it fades, over a
	/// low thump.</summary>
	private static float[] SporePuff(NatureRandom r)
	{
		float length = r.Range(0.4f, 0.8f);
		float[] clip = Buffer(length + 0.1f);
		float top = r.Range(2000f, 3200f);
		// the lowpass falls along a log ramp to an eighth of its start
		Noise(clip, 0f, length, u => MathF.Exp(-u * 5f) * NatureDsp.Smooth(u / 0.04f),
			u => top * MathF.Pow(0.12f, u), 60f, r);
		Bubble(clip, 0.005f, r.Range(80f, 120f), 0.4f, 0f, dampingScale: 3f);
		return clip;
	}

	/// <summary>A beetle's stridulation: either a fast buzz of many small ticks or a few
	/// slower, heavier pulses.</summary>
	private static float[] Beetle(NatureRandom r)
	{
		float[] clip = Buffer(1.2f);
		float pitch = r.Range(2200f, 4200f);
		float at = 0.02f;
		if (r.Chance(0.35f))
		{
			// the buzz: many closely spaced ticks
			int pulses = 10 + r.Int(10);
			for (int i = 0; i < pulses; i++)
			{
				Strike(clip, at, r.Range(0.5f, 1f), stackalloc[] { pitch, pitch * 1.7f },
					   stackalloc[] { 0.0015f, 0.001f }, stackalloc[] { 1f, 0.5f }, r, Peak);
				at += r.Range(0.012f, 0.02f);
			}
		}
		else
		{
			// a few slower pulses
			int pulses = 3 + r.Int(6);
			for (int i = 0; i < pulses; i++)
			{
				Strike(clip, at, r.Range(0.6f, 1f), stackalloc[] { pitch, pitch * 1.6f, 900f },
					   stackalloc[] { 0.002f, 0.0014f, 0.004f }, stackalloc[] { 1f, 0.5f, 0.3f }, r, Peak);
				at += r.Range(0.035f, 0.13f);
			}
		}
		return Trim(clip, at + 0.05f);
	}

	/// <summary>A creak: a run of low strikes whose rate and level arc up to the middle of the
	/// clip and back down.</summary>
	private static float[] FungusCreak(NatureRandom r)
	{
		float length = r.Range(0.8f, 1.6f);
		float[] clip = Buffer(length + 0.2f);
		float pitch = r.Range(170f, 260f);
		float minRate = r.Range(14f, 24f);
		float maxRate = r.Range(45f, 75f);
		float onset = 0.02f;
		while (onset < length)
		{
			float u = onset / length;
			float arc = MathF.Sin(MathF.PI * u);
			float rate = float.Lerp(minRate, maxRate, arc);
			float level = arc * r.Range(0.6f, 1f);
			Strike(clip, onset, level, stackalloc[] { pitch, pitch * 2.1f, pitch * 4.4f },
				   stackalloc[] { 0.02f, 0.012f, 0.006f }, stackalloc[] { 1f, 0.55f, 0.3f }, r, click: 0.1f);
			onset += 1f / rate * r.Range(0.85f, 1.15f);
		}
		return clip;
	}

	/// <summary>Salt-crackle: a scatter of short high cracks, bunched towards the start of the
	/// clip.</summary>
	private static float[] SaltCrackle(NatureRandom r)
	{
		float length = r.Range(0.6f, 1.4f);
		float[] clip = Buffer(length + 0.1f);
		// 8 to 25 cracks
		int cracks = 8 + r.Int(18);
		for (int i = 0; i < cracks; i++)
		{
			// Multiplying two draws pulls the onsets towards the start of the clip.
			float onset = r.Range(0f, length) * r.Range(0.3f, 1f), pitch = r.Range(4800f, 7500f);
			Strike(clip, onset, r.Range(0.2f, 1f), stackalloc[] { pitch },
				   stackalloc[] { 0.0012f }, stackalloc[] { 1f }, r, click: 1f);
		}
		return clip;
	}

	/// <summary>Crystal-chime: two to five overlapping bell-like strikes with inharmonic partials
	/// and long decays, their fundamentals picked from a set of ratios over one base pitch.</summary>
	private static float[] CrystalChime(NatureRandom r)
	{
		float[] clip = Buffer(4.2f);
		var modes = new[] { 1f, 1.125f, 1.25f, 1.5f, 1.667f, 2f, 2.25f, 2.5f };
		float chord = r.Range(1300f, 1900f);
		int voices = 2 + r.Int(4);
		float at = 0.02f;
		for (int i = 0; i < voices; i++)
		{
			float fundamental = chord * modes[r.Int(modes.Length)];
			Strike(clip, at, r.Range(0.5f, 1f),
				   stackalloc[] { fundamental, fundamental * 2.32f, fundamental * 4.25f, fundamental * 6.63f },
				   stackalloc[] { 1.6f, 0.9f, 0.5f, 0.3f },
				   stackalloc[] { 1f, 0.45f, 0.25f, 0.12f }, r, click: 0.15f);
			at += r.Range(0.08f, 0.45f);
		}
		// At most the full 4.2s buffer; otherwise the last strike's 3s ring is kept.
		return Trim(clip, System.Math.Min(4.2f, at + 3f));
	}

	/// <summary>A single crack: a very short burst of bright noise and a ringing strike of three
	/// high partials.</summary>
	private static float[] CrystalCrack(NatureRandom r)
	{
		float[] clip = Buffer(1.2f);
		float peak = r.Range(3800f, 6200f);
		Noise(clip, 0f, 0.004f, _ => 1f, _ => 12000f, 1500f, r, gain: 1.2f);
		Strike(clip, 0.001f, 0.6f, stackalloc[] { peak, peak * 1.41f, peak * 0.37f },
			   stackalloc[] { 0.18f, 0.1f, 0.3f }, stackalloc[] { 1f, 0.5f, 0.35f }, r, click: 0.4f);
		return Trim(clip, 1.0f);
	}

	/// <summary>Ember: a stream of tiny hot cracks at 1.8 to 6kHz with 1 to 4ms decays, mostly
	/// quiet with the odd loud one, over a faint hiss.</summary>
	private static float[] Ember(NatureRandom r)
	{
		float length = r.Range(1f, 2f);
		float[] clip = Buffer(length + 0.1f);
		// the stream: crack transients at random intervals
		float at = 0.01f;
		while (at < length)
		{
			// Cubing a uniform value makes most cracks quiet: only about one in eight is above
			// half level.
			float u = r.Float(), crackled = u * u * u;     // mostly quiet, now and then loud
			float hz = r.Range(1800f, 6000f);
			Strike(clip, at, 0.2f + Peak * crackled, stackalloc[] { hz },
				   stackalloc[] { r.Range(0.001f, 0.004f) }, stackalloc[] { 1f }, r, click: 1.2f);
			// now and then a longer pause
			at += r.Wait(r.Chance(0.2f) ? 0.12f : 0.035f);
		}
		// a low heat hiss under it all
		Noise(clip, 0f, length, u => 0.08f * MathF.Sin(MathF.PI * u), _ => 7000f, 2500f, r);
		return clip;
	}

	/// <summary>Steam: band-limited hiss plus a high-passed noise floor and low rumble, opening
	/// with a burst, then decaying, with a slowly drifting level.</summary>
	private static float[] Steam(NatureRandom r)
	{
		float length = r.Range(2f, 3.4f);
		float[] clip = Buffer(length + 0.1f);
		float burstLength = r.Range(0.35f, 0.6f);
		var hiss = new Biquad();
		hiss.Bandpass(r.Range(3000f, 5000f), 1.2f, Rate);
		var floor = new OnePole();
		floor.Set(1500f, Rate);

		var turbulence = new Biquad();
		turbulence.Lowpass(160f, 0.7f, Rate);
		var brown = new Brown();
		var levelling = new Drift(0f, 0.08f, 0.5f);
		int n = (int)(length * Rate);
		for (int i = 0; i < n; i++)
		{
			float u = (float)i / n;
			// a short attack for the onset burst, a sustained middle, a release at the end
			float envelope = u < 0.12f ? NatureDsp.Smooth(u / 0.12f)
						   : u < burstLength ? 1f
						   : MathF.Exp(-(u - burstLength) * 4.5f) * NatureDsp.Smooth((1 - u) / 0.1f);

			// The drift takes one step of 64 samples every 64 samples, so it moves in real time at
			// a lower cost.
			if ((i & 63) == 0) levelling.Step(64f / Rate, r);
			float swell = 0.75f + 0.25f * MathF.Tanh(levelling.Value);
			float white = r.Signed();
			clip[i] = (hiss.Process(white) * 0.9f + floor.High(white) * 0.35f)
			  * envelope * swell + turbulence.Process(brown.Next(r.Signed())) * envelope * 0.5f;
		}
		return clip;
	}

	/// <summary>Lava gloop: one to three low, heavily damped bubbles, each with a short burst of
	/// dull noise after it.</summary>
	private static float[] LavaGloop(NatureRandom r)
	{
		float[] clip = Buffer(1.8f);
		int gloops = 1 + r.Int(3);
		float at = 0.02f;
		for (int i = 0; i < gloops; i++)
		{
			float pitch = r.Range(90f, 210f);
			Bubble(clip, at, pitch, 1f, r.Range(0.35f, 0.6f), dampingScale: 1.4f);
			Noise(clip, at + 0.15f, 0.12f, u => MathF.Exp(-u * 6f), _ => 1400f, 200f, r, 0.25f);
			at += r.Range(0.25f, 0.5f);
		}
		return Trim(clip, at + 0.6f);
	}

	/// <summary>Rock-trickle: a stream of small strikes and noise ticks that grows quieter and
	/// sparser over the clip.</summary>
	private static float[] RockTrickle(NatureRandom r)
	{
		float total = r.Range(1f, 2f);
		float[] clip = Buffer(total + 0.3f);
		float at = 0.02f;
		while (at < total)
		{
			float u = at / total;
			float pitch = r.Range(1500f, 5000f);
			Strike(clip, at, (1 - 0.7f * u) * r.Range(0.4f, 1f), stackalloc[] { pitch, pitch * 1.52f },
				   stackalloc[] { 0.01f, 0.006f }, stackalloc[] { 1f, 0.4f }, r, click: 0.5f);
			Noise(clip, at, 0.012f, _ => 1f, _ => 3000f, 300f, r, 0.2f * (1 - u));
			// the gaps lengthen as the clip goes on
			at += r.Wait(0.03f + 0.18f * u * u);
		}
		return Trim(clip, at + 0.2f);
	}

	/// <summary>Ice-creak: a run of low ringing strikes whose rate drifts and whose level rises
	/// and falls over the clip.</summary>
	private static float[] IceCreak(NatureRandom r)
	{
		float length = r.Range(1.5f, 3f);
		float[] clip = Buffer(length + 0.5f);
		float pitch = r.Range(70f, 130f);
		// a slow random drift sets how dense the strikes are
		var spell = new Drift(0f, 0.6f, 0.5f);
		float t = 0.05f;
		while (t < length)
		{
			float u = t / length;
			spell.Step(1f / 20, r);
			// Smooth of a tanh mapped into 0..1 keeps the density between 6 and 20 strikes per
			// second.
			float density = 6f + 14f * NatureDsp.Smooth(0.5f + 0.5f * MathF.Tanh(spell.Value));
			Strike(clip, t, MathF.Sin(MathF.PI * u) * r.Range(0.5f, 1f),
				   stackalloc[] { pitch, pitch * 2.4f, pitch * 5.1f },
				   stackalloc[] { 0.09f, 0.05f, 0.02f }, stackalloc[] { 1f, 0.5f, 0.2f }, r, click: 0.05f);
			t += 1f / density;
		}
		return clip;
	}

	/// <summary>Ice-crack: a short burst of bright noise, a ringing tone that falls fast, and a
	/// low thump.</summary>
	private static float[] IceCrack(NatureRandom r)
	{
		float[] clip = Buffer(1.4f);
		Noise(clip, 0f, 0.006f, _ => 1f, _ => 11000f, 400f, r, 1.4f);

		// the ringing tone under the burst
		float length = r.Range(0.18f, 0.34f), top = r.Range(3000f, 4200f), bottom = r.Range(350f, 600f);
		Note(clip, 0.004f, length,
			 u => top * MathF.Pow(bottom / top, MathF.Pow(u, 0.6f)),    // a fast fall in pitch
			 u => MathF.Exp(-u * 3f), stackalloc[] { 1f, 0.2f }, 0.6f);

		Bubble(clip, 0.002f, r.Range(55f, 75f), 0.7f, 0f, dampingScale: 2f);
		return Trim(clip, length + 0.6f);
	}

	/// <summary>Static: high-passed noise with rare loud ticks, shaped by one to three evenly
	/// spaced humps and an amplitude modulation at 50 to 120Hz.</summary>
	private static float[] Static(NatureRandom r)
	{
		float length = r.Range(0.4f, 1.2f);
		float[] clip = Buffer(length + 0.1f);
		var air = new OnePole();
		air.Set(2000f, Rate);
		float carrier = r.Range(50f, 120f);
		int thunders = 1 + r.Int(3);
		int n = (int)(length * Rate);
		for (int i = 0; i < n; i++)
		{
			float u = (float)i / n, seconds = u * length;
			float thunder = 0;
			for (int t = 0; t < thunders; t++)
			{
				// Humps are centred at (t + 0.5)/thunders, so with two humps they sit at u = 0.25
				// and u = 0.75; the width shrinks as the count grows.
				float at = (t + 0.5f) / thunders, z = (u - at) * thunders * 2.5f;
				thunder = MathF.Max(thunder, MathF.Exp(-z * z));
			}
			// a rare loud tick
			float tick = r.Float() < 0.02f ? r.Signed() * 3 : 0;
			float envelope = 0.5f + 0.5f * MathF.Sin(2 * MathF.PI * carrier * seconds);
			clip[i] = air.High(r.Signed() * 0.3f + tick) * thunder * (0.4f + 0.6f * envelope);
		}
		return clip;
	}

	// --- shared ---------------------------------------------------------------

	/// <summary>Breath that rides the clip envelope, so it is only ever in the sound.</summary>
	private static void AddBreath(float[] clip, float level, NatureRandom r)
	{
		var smooth = new Biquad(); smooth.Lowpass(1400f, 0.7f, Rate);
		var excite = new OnePole(); excite.Set(30f, Rate);
		for (int i = 0; i < clip.Length; i++)
		{
			// The 30Hz low-pass of the rectified signal follows the clip's loudness, so the breath
			// is silent wherever the clip is silent.
			float env = excite.Low(MathF.Abs(clip[i]));
			clip[i] += smooth.Process(r.Signed()) * env * level * 6f;
		}
	}

	private static float[] Trim(float[] clip, float seconds)
	{
		// Clamped to 1..Length: never empty and never longer than the buffer, so an end time past
		// the buffer keeps the whole clip.
		int n = Math.Clamp((int)(seconds * Rate), 1, clip.Length);
		// When nothing is cut, the same array is returned rather than a copy.
		if (n == clip.Length) return clip;
		var outv = new float[n];
		Array.Copy(clip, outv, n);
		return outv;
	}
}
