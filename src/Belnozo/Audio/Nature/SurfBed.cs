using System;

namespace Belnozo.Audio.Nature;

internal sealed record SurfVoice(
	string Name,
	float MeanGapSeconds, float MinGapSeconds,
	float BuildLow, float BuildHigh, float WashLow, float WashHigh,
	float CutLow, float CutPeak,
	float Roar, float Hush, float HushHz, float Fizz, float Level)
{
	public static readonly SurfVoice Sea = new("sea", 6.5f, 3.4f, 1.6f, 3.2f, 4.5f, 8.5f, 260f, 1900f, 0.30f, 0.16f, 520f, 0.10f, 0.50f);
	public static readonly SurfVoice Lap = new("lap", 1.3f, 0.45f, 0.18f, 0.45f, 0.35f, 1.1f, 500f, 3200f, 0.04f, 0.03f, 900f, 0.25f, 0.30f);
}

/// <summary>
/// A surf baseline and its independent wave events. Unlike rain (one gusting sheet) or campfire (one
/// envelope), a beach has two things going on at once: a quiet continuous baseline of far roar and
/// hush, and discrete waves arriving over it at rates that wander with the sets.
///
/// Each wave is pink noise through a low-pass that opens from the voice's low cutoff to the wave's
/// peak while its gain swells, and closes again as the wave washes out, which is the picture of a
/// wave breaking. The gain envelope alone is not enough: a swell without the filter sweep sounds like
/// volume, not like water.
/// </summary>
internal sealed class SurfBed : NatureBed
{
	private readonly SurfVoice _voice;
	private readonly NatureRandom _random;
	private Brown _roarL, _roarR;
	private Biquad _roarLowL, _roarLowR, _hushL, _hushR;
	private Pink _pinkL, _pinkR, _hushPinkL, _hushPinkR;
	private OnePole _dcL, _dcR;
	private Drift _sets, _breath;

	private float _nextWave;

	// At most six waves are in flight; an arrival with no free slot is dropped.
	private readonly Wave[] _waves = new Wave[6];

	private float _intensity = 0.40f;

	public SurfBed(SurfVoice voice, ulong seed)
	{
		_voice = voice;
		_random = new NatureRandom(seed);
		// Sets drift on a 25-second time constant: the tide does not slow down because the user
		// paused, and a short constant would make surf audibly breathe.
		_sets = new Drift(0f, 25f, 0.40f);
		_breath = new Drift(0f, 7f, 0.30f);

		// The far-off roar sits below 200 Hz: no matter how much air is in the image, the waves a
		// listener is about to hear are never the low rumble of the distance.
		_roarLowL.Lowpass(170, 0.60f, 44100);
		_roarLowR.Lowpass(185, 0.60f, 44100);
		_hushL.Lowpass(voice.HushHz, 0.60f, 44100);
		_hushR.Lowpass(voice.HushHz * 1.06f, 0.60f, 44100);
		_dcL.Set(25, 44100);
		_dcR.Set(25, 44100);
		_nextWave = _random.Range(0.2f, 1.5f) * voice.MinGapSeconds;
	}

	public override void Render(float[] left, float[] right, int frames, float intensity)
	{
		for (int start = 0; start < frames; start += 32)
		{
			int end = Math.Min(frames, start + 32);
			float dt = (end - start) / 44100f;
			// Surf intensity follows at dt*0.5, eight times slower than the stream, so a change
			// takes roughly two seconds to settle.
			_intensity += (Math.Clamp(intensity, 0f, 1f) - _intensity) * MathF.Min(1f, dt * 0.5f);
			float swell = MathF.Exp(_sets.Step(dt, _random));

			_nextWave -= dt;
			// At most one wave launches per 32-frame block; Launch always sets a new
			// positive-or-zero wait, so arrivals cannot pile up within a block.
			if (_nextWave <= 0f)
			{
				Launch(swell);
			}

			// A wave sweeps its low-pass CUTOFF as well as its gain: as it builds the cutoff opens up
			// and the noise gets brighter, and then the high end closes again as it spends itself.
			for (int n = 0; n < _waves.Length; n++)
			{
				ref Wave wave = ref _waves[n];
				if (wave.Live)
				{
					wave.T += dt;
					// Filter cutoffs update once per block using T at block start, while the
					// envelope below uses per-sample time, so gain is smoother than the sweep.
					float cut = wave.T < wave.Build
						? float.Lerp(_voice.CutLow, wave.Peak, MathF.Pow(wave.T / wave.Build, 1.6f))
						: float.Lerp(_voice.CutLow, wave.Peak, MathF.Exp(-(wave.T - wave.Build) / (wave.Wash * 0.35f)));
					wave.LowL.Lowpass(cut, 0.8f, 44100);
					wave.LowR.Lowpass(cut * 1.04f, 0.8f, 44100);
					if (wave.T > wave.Build + wave.Wash)
					{
						wave.Live = false;
					}
				}
			}

			// The roar and the hush are deliberately level over the whole block. They are the FAR sea,
			// and they only follow how big the sea is.
			float roar = _voice.Roar * (0.80f + 0.4f * _intensity);
			float hush = _voice.Hush * (0.85f + 0.3f * MathF.Tanh(_breath.Step(dt, _random))) * (0.8f + 0.6f * _intensity);

			for (int sample = start; sample < end; sample++)
			{
				float noiseL = _pinkL.Next(_random.Signed());
				float noiseR = _pinkR.Next(_random.Signed());
				// One white sample is shared by every live wave's fizz filter for this sample.
				float white = _random.Signed();
				float l = _roarLowL.Process(_roarL.Next(_random.Signed())) * roar + _hushL.Process(_hushPinkL.Next(_random.Signed())) * hush;
				float r = _roarLowR.Process(_roarR.Next(_random.Signed())) * roar + _hushR.Process(_hushPinkR.Next(_random.Signed())) * hush;

				for (int n = 0; n < _waves.Length; n++)
				{
					ref Wave wave = ref _waves[n];
					if (wave.Live)
					{
						// Sample offset within the block is added because wave.T is only advanced
						// once per block.
						float t = wave.T + (sample - start) / 44100f;
						float envelope = Envelope(t, wave.Build, wave.Wash) * wave.Amp;

						// Once the wave has broken it gets a crackle of bright, high-passed hiss that
						// fades in quickly and dies away over the wash.
						float fizz = 0f;
						if (t > wave.Build)
						{
							float u = Math.Clamp((t - wave.Build) / wave.Wash, 0f, 1f);
							float attack = NatureDsp.Smooth((t - wave.Build) / 0.25f);
							float weight = MathF.Exp(-u * 2.5f) * (1f - u * u) * attack * _voice.Fizz * wave.Amp;
							// About 35% of samples pass at full weight and the rest at 0.3, which
							// gives the fizz its crackle rather than a steady hiss.
							fizz = wave.FizzHp.High(white) * weight * (_random.Float() < 0.35f ? 1f : 0.3f);
						}

						l += (wave.LowL.Process(noiseL) * envelope + fizz) * wave.PanL;
						r += (wave.LowR.Process(noiseR) * envelope + fizz) * wave.PanR;
					}
				}

				left[sample] = _dcL.High(l) * _voice.Level;
				right[sample] = _dcR.High(r) * _voice.Level;
			}
		}
	}

	/// <summary>
	/// The level shape of one wave: rises smoothly from nothing and decays to nothing. A smooth rise
	/// rather than a linear one, because a linear rise has a corner the ear hears, and the decay is
	/// exponential since that is what a spent wash does.
	/// </summary>
	private static float Envelope(float t, float build, float wash)
	{
		if (t <= 0f)
		{
			return 0f;
		}
		if (t < build)
		{
			float u = t / build;
			// Smoothstep multiplied by a ramp from 0.35 to 1: at u=0.5 this is 0.5 × 0.675 ≈ 0.34,
			// and it reaches exactly 1 at the end of the build.
			return u * u * (3f - 2f * u) * (0.35f + 0.65f * u);
		}
		float decay = (t - build) / wash;
		// The (1 - decay²) factor forces the tail to zero at decay=1, where exp(-3.2) alone would
		// still leave about 0.04.
		return decay >= 1f ? 0f : MathF.Exp(-decay * 3.2f) * (1f - decay * decay);
	}

	/// <summary>Start a wave in a free slot and schedule the next arrival.</summary>
	private void Launch(float swell)
	{
		int slot = -1;
		for (int n = 0; n < _waves.Length; n++)
		{
			if (!_waves[n].Live)
			{
				slot = n;
				break;
			}
		}
		float intensity = _intensity;

		if (slot >= 0)
		{
			ref Wave w = ref _waves[slot];
			w.Live = true;
			w.T = 0f;
			w.Build = _random.Range(_voice.BuildLow, _voice.BuildHigh);

			// A heavier sea washes out for longer.
			w.Wash = _random.Range(_voice.WashLow, _voice.WashHigh) * (0.9f + 0.4f * intensity);

			// The wave's size follows the current set swell, and the clamp keeps one wave from
			// towering.
			w.Amp = Math.Clamp(_random.Range(0.45f, 1f) * swell, 0.3f, 1.4f) * (0.8f + 0.3f * intensity);
			w.Peak = _voice.CutPeak * (0.75f + 0.5f * _random.Float()) * (0.85f + 0.5f * intensity);

			(float panL, float panR) = NatureDsp.Pan(_random.Signed() * 0.7f);
			// 1.41 restores roughly unity per side for a centred wave, assuming Pan returns
			// equal-power gains near 0.707 at centre.
			w.PanL = panL * 1.41f;
			w.PanR = panR * 1.41f;
			// Filter state is cleared because the slot struct is reused and may still hold the
			// previous wave's residue.
			w.LowL.Reset();
			w.LowR.Reset();
			w.FizzHp.Set(2600, 44100);
		}

		// The arrival is consumed even when no slot was free. The next gap is the minimum plus a
		// random wait, shortened by big sets and by a rougher sea.
		float gap = _voice.MinGapSeconds + _random.Wait(MathF.Max(0.1f, _voice.MeanGapSeconds - _voice.MinGapSeconds)) / MathF.Max(0.5f, swell);
		// Rough sea shortens the gap: factor 1.1 at intensity 0, 0.75 at intensity 1.
		_nextWave = gap * (1.1f - 0.35f * intensity);
	}

	private struct Wave
	{
		public bool Live;

		public float T, Build, Wash, Amp, PanL, PanR;
		public float Peak;
		public Biquad LowL, LowR;
		public OnePole FizzHp;
	}
}
