/*
 * Sums five sine partials per channel, each scaled by its own slowly drifting gain, and adds a
 * quiet filtered-noise shimmer shared by both channels. The constructor derives every partial
 * frequency and drift from one seed. Render then steps the drifts once per 32-frame block and the
 * phases once per frame, so all voice state carries across calls.
 */
using System;
using Belnozo.Audio;

namespace Belnozo.Audio.Nature;

// A faint, beautiful bed - a few soft partials whose amplitudes breathe slowly and
// independently, over a whisper of airy shimmer.
internal sealed class CrystalHumBed : NatureBed
{
	private readonly NatureRandom _random;
	private Drift _air;
	private OnePole _shimmerHp;
	private readonly float[] _phaseL = new float[5], _phaseR = new float[5];
	private readonly float[] _hzL = new float[5], _hzR = new float[5];
	private readonly Drift[] _breath = new Drift[5];

	private static readonly float[] Ratios = { 1.0f, 2.756f, 5.404f, 8.933f, 13.340f };
	private static readonly float[] Weights = { 1.0f, 0.55f, 0.32f, 0.18f, 0.10f };

	public CrystalHumBed( ulong seed )
	{
		_random = new NatureRandom( seed );
		float root = _random.Range( 196.0f, 262.0f );
		for ( int p = 0; p < 5; p++ )
		{
			_hzL[p] = root * Ratios[p];
			// Right partials sit 0.08–0.25% sharp, so with a root of 220 Hz the right fundamental
			// differs from the left by about 0.2–0.55 Hz, giving a slow stereo beat.
			_hzR[p] = root * Ratios[p] * (1.0f + _random.Range( 0.0008f, 0.0025f ));
			_breath[p] = new Drift( 0.0f, _random.Range( 5.0f, 14.0f ), 0.8f );
		}

		_air = new Drift( 0.0f, 6.0f, 0.5f );
		_shimmerHp.Set( 5200.0f, 44100 );
	}

	public override void Render( float[] left, float[] right, int frames, float intensity )
	{
		const int block = 32;
		Span<float> breathGain = stackalloc float[5];
		for ( int start = 0; start < frames; start += block )
		{
			int end = Math.Min( frames, start + block );
			float dt = (end - start) / 44100.0f;
			for ( int p = 0; p < 5; p++ )
				breathGain[p] = Weights[p] * (0.5f + 0.5f * MathF.Tanh( _breath[p].Step( dt, _random ) ));
			float shimmerGain = MathF.Max( 0.0f, 0.40f + _air.Step( dt, _random ) );
			for ( int i = start; i < end; i++ )
			{
				float l = 0.0f, r = 0.0f;
				for ( int p = 0; p < 5; p++ )
				{
					_phaseL[p] += _hzL[p] / 44100.0f;
					_phaseR[p] += _hzR[p] / 44100.0f;
					// Even the highest partial advances under 0.08 per frame (262 × 13.34 × 1.0025
					// / 44100), so one subtraction keeps the phase within [0, 1].
					if ( _phaseL[p] > 1.0f ) _phaseL[p] -= 1.0f;
					if ( _phaseR[p] > 1.0f ) _phaseR[p] -= 1.0f;
					l += MathF.Sin( 2.0f * MathF.PI * _phaseL[p] ) * breathGain[p];
					r += MathF.Sin( 2.0f * MathF.PI * _phaseR[p] ) * breathGain[p];
				}

				float shimmer = _shimmerHp.High( _random.Signed() ) * shimmerGain * 0.05f;
				left[i] = l * 0.06f + shimmer;
				right[i] = r * 0.06f + shimmer;
			}
		}
	}
}
