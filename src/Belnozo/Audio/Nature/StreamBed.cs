using System;

namespace Belnozo.Audio.Nature;

/// <summary>
/// Running water. The trick is two INDEPENDENT stereo branches rather than one mono voice: each ear
/// hears its own bubble cloud and its own pink wash. A single voice panned would collapse into a
/// point when monophonically summed, which is what most amateur water patches do.
///
/// The source is honest "pink noise through a bandpass": water's spectrum really is a broad bump
/// centred on a few hundred hertz, and modulating that centre together with the bubble brightness is
/// what reads as flow. The mechanical layer beneath it is brown noise low-passed at 240 Hz, which is
/// the rock-on-gravel texture of a shallow rapid; without it the stream sounds like it is happening in
/// the same room as the listener's speaker.
/// </summary>
internal sealed class StreamBed : NatureBed
{
	private const float Level = 0.30f;

	// Two clouds rather than one, for the same reason there are two noise branches: a single cloud
	// summed back to mono would re-converge into one rhythm, which is exactly the point-source
	// picture this class spends everything else fighting. Each ear gets its own stream of bursts.
	private readonly BubbleCloud _left, _right;
	private readonly NatureRandom _random;
	private Pink _pinkL, _pinkR;
	private Brown _brown;
	private Biquad _washL, _washR, _bodyLow, _topL, _topR;
	private OnePole _dcL, _dcR;
	private Drift _flow, _colour;

	private float _intensity = 0.35f;

	public StreamBed(ulong seed)
	{
		_random = new NatureRandom(seed);
		// Both clouds share the same size weighting; only their seeds differ.
		_left = new BubbleCloud(seed * 31ul + 1) { SizeWeight = 0.55f };
		_right = new BubbleCloud(seed * 31ul + 2) { SizeWeight = 0.55f };
		// Slow drifts: a river does not start and stop on human timescales.
		_flow = new Drift(0f, 3.5f, 0.35f);
		_colour = new Drift(0f, 6f, Level);

		// Body tops out at 240 Hz: above it the rapid is bubbles, and bubbles are the other layer's job.
		_bodyLow.Lowpass(240, 0.60f, 44100);

		// Top is flat to 6.5 kHz. A stream is not sibilant, and 8 kHz would put its grain and its
		// bubble-caused HF beats on the same octave, where hearing is dizzyingly high-definition.
		_topL.Lowpass(6500, 0.60f, 44100);
		_topR.Lowpass(6500, 0.60f, 44100);
		_dcL.Set(45, 44100);
		_dcR.Set(45, 44100);
	}

	public override void Render(float[] left, float[] right, int frames, float intensity)
	{
		// Control values are recomputed every 32 frames, about 0.73 ms at 44.1 kHz; the final
		// block may be shorter than 32 when frames is not a multiple of it.
		for (int start = 0; start < frames; start += 32)
		{
			int end = Math.Min(frames, start + 32);
			float dt = (end - start) / 44100f;
			// Smoothing rate is dt*4 per block, a time constant near a quarter second: a 32-frame
			// block moves about 0.3% of the way to the clamped target. Blocks shorter than 32
			// frames at the end move proportionally less.
			_intensity += (Math.Clamp(intensity, 0f, 1f) - _intensity) * MathF.Min(1f, dt * 4f);
			float i = _intensity;
			// The drift is used as an exponent, so flow always stays positive and scales the
			// bubble rate multiplicatively.
			float flow = MathF.Exp(_flow.Step(dt, _random));
			float colourDb = _colour.Step(dt, _random);

			// The bubble cloud carries the movement here, so it drifts less than the wash: two sources
			// that both surged would be obviously the same model.
			float rate = 90f + 460f * i * i;
			_left.Rate = _right.Rate = rate * flow;
			_left.HighHz = _right.HighHz = 3300f + 900f * i;
			_left.LowHz = _right.LowHz = 520f - 260f * i;

			// Wash centre 1150-1750 Hz, drifting with the colour. The right channel sits 7% higher, so
			// what the user hears is parallax: the same river seen from two slightly different angles,
			// never one thing moving.
			float wash = (1150f + 600f * i) * MathF.Exp(Level * colourDb);
			_washL.Bandpass(wash, 0.5f, 44100);
			_washR.Bandpass(wash * 1.07f, 0.5f, 44100);

			float washAmount = 0.16f + 0.50f * i * i;
			float bodyAmount = 0.015f + 0.55f * i * i * i;

			float solo = 0.70f + 0.2f * i;
			// Gain falls as the layers grow louder with intensity: 0.30 at i=0, about 0.13 at i=1.
			float gain = Level / (1f + 1.3f * i * i);

			for (int n = start; n < end; n++)
			{
				// Each ear's level blends mostly-its-own cloud with a trickle of the other. The cross is
				// modest because the wash already does the crossing, and too much bubble crossfeed
				// collapses the picture back towards mono.
				float onL = _left.Next(), onR = _right.Next();
				// Level is reused as the crossfeed fraction, so each ear gets 30% of the opposite
				// cloud.
				float l = (onL + onR * Level) * solo;
				float r = (onR + onL * Level) * solo;

				l += _washL.Process(_pinkL.Next(_random.Signed())) * washAmount;
				r += _washR.Process(_pinkR.Next(_random.Signed())) * washAmount;

				// One brown source through one low-pass, shared by both sides: that is what makes the
				// two sides rumble together rather than as two unrelated quantities.
				float brown = _brown.Next(_random.Signed());
				float rumble = _bodyLow.Process(brown) * bodyAmount;

				// The 45 Hz high-pass runs after the 6.5 kHz low-pass and before gain, removing
				// offset that brown noise and bubble bursts can accumulate.
				left[n] = _dcL.High(_topL.Process(l + rumble)) * gain;
				right[n] = _dcR.High(_topR.Process(r + rumble)) * gain;
			}
		}
	}
}
