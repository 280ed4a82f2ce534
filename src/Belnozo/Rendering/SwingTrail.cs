using System.Numerics;

namespace Belnozo.Rendering;

/// <summary>
/// The brush of light behind a swinging blade: a ribbon of the blade's base and tip as they
/// were drawn frame by frame, fading with age. Samples are joined into quads only within one
/// stroke: a frame that adds nothing ends the stroke, so two blows' windows are never bridged.
/// </summary>
public sealed class SwingTrail
{
    /// <summary>One frame of the blade: where its base and tip were, its colour, how old it is, and which stroke it belongs to.</summary>
    public struct Sample
    {
        public Vector3 Base;
        public Vector3 Tip;
        public Vector3 Colour;
        public float Age;
        public int Stroke;
    }

    readonly List<Sample> _samples = new();
    int _stroke;
    bool _added;

    /// <summary>The living samples, oldest first.</summary>
    public IReadOnlyList<Sample> Samples => _samples;

    /// <summary>Records where the blade is this frame.</summary>
    public void Add(Vector3 basePosition, Vector3 tip, Vector3 colour)
    {
        _samples.Add(new Sample { Base = basePosition, Tip = tip, Colour = colour, Stroke = _stroke });
        _added = true;
    }

    /// <summary>
    /// Ends the frame: every sample grows older by <paramref name="dt"/>, those older than
    /// <paramref name="seconds"/> go, and a frame that added nothing closes the stroke.
    /// </summary>
    public void Age(float dt, float seconds)
    {
        if (!_added)
        {
            _stroke++;
        }
        _added = false;
        for (int i = _samples.Count - 1; i >= 0; i--)
        {
            Sample s = _samples[i];
            s.Age += dt;
            if (s.Age > seconds)
            {
                _samples.RemoveAt(i);
                continue;
            }
            _samples[i] = s;
        }
    }

    /// <summary>Whether two neighbouring samples are drawn joined: only when one stroke made both.</summary>
    public static bool Joins(in Sample a, in Sample b) => a.Stroke == b.Stroke;

    /// <summary>Each joined pair of neighbours, the newer first.</summary>
    public IEnumerable<(Sample Head, Sample Prev)> Quads()
    {
        for (int i = _samples.Count - 1; i > 0; i--)
        {
            Sample head = _samples[i], prev = _samples[i - 1];
            if (Joins(in head, in prev))
            {
                yield return (head, prev);
            }
        }
    }
}
