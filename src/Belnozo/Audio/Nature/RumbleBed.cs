/*
 * Builds a low rumble. Each channel passes its own noise through Brown, then two cascaded
 * low-passes near 90 Hz, then a swell gain recomputed every 32 frames. A separately seeded bubble
 * layer, low-passed at 600 Hz, is added to both channels. Each side then goes through an 18 Hz
 * OnePole high-pass.
 */
using System;
using Belnozo.Audio;

namespace Belnozo.Audio.Nature;

// A warm, comforting low presence - two filtered brown-noise beds with a slow stereo swell
// under a sparse bubble layer.
internal sealed class RumbleBed : NatureBed
{
	private readonly NatureRandom _random;
	private readonly BubbleCloud _gloop;
	private Brown _brownL, _brownR;
	private Biquad _low1L, _low2L, _low1R, _low2R, _gloopLow;
	private OnePole _dcL, _dcR;
	private Drift _swell;

	public RumbleBed( ulong seed )
	{
		_dcL.Set( 18.0f, 44100 );
		_dcR.Set( 18.0f, 44100 );
		_random = new NatureRandom( seed );
		_gloop = new BubbleCloud( seed * 7UL + 3UL ) { Rate = 0.35f, LowHz = 70.0f, HighHz = 190.0f, SizeWeight = 0.4f, RiseLow = 0.20f, RiseHigh = 0.45f };
		_swell = new Drift( 0.0f, 9.0f, 0.35f );

		_low1L.Lowpass( 95.0f, 0.7f, 44100 );
		_low2L.Lowpass( 95.0f, 0.7f, 44100 );
		_low1R.Lowpass( 88.0f, 0.7f, 44100 );
		_low2R.Lowpass( 88.0f, 0.7f, 44100 );
		_gloopLow.Lowpass( 600.0f, 0.7f, 44100 );
	}

	public override void Render( float[] left, float[] right, int frames, float intensity )
	{
		const int block = 32;
		for ( int start = 0; start < frames; start += block )
		{
			int end = Math.Min( frames, start + block );
			float dt = (end - start) / 44100.0f;
			// Exp keeps the swell positive. The clamped intensity scales it by 0.7 at 0, 1.0 at
			// 0.5 and 1.3 at 1.
			float swell = MathF.Exp( _swell.Step( dt, _random ) ) * (0.7f + 0.6f * Math.Clamp( intensity, 0.0f, 1.0f ));
			for ( int i = start; i < end; i++ )
			{
				float l = _low2L.Process( _low1L.Process( _brownL.Next( _random.Signed() ) ) ) * 0.50f * swell;
				float r = _low2R.Process( _low1R.Process( _brownR.Next( _random.Signed() ) ) ) * 0.50f * swell;
				float g = _gloopLow.Process( _gloop.Next() ) * 0.30f;
				left[i] = _dcL.High( l + g );
				right[i] = _dcR.High( r + g );
			}
		}
	}
}
