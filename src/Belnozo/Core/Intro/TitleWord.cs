using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core.Intro;

/// <summary>
/// The word the funnel spells, flown into place a block at a time.
/// Each lit pixel of a letter is a cube that leaves the funnel, arcs over
/// and lands in its slot in the word.
/// </summary>
public sealed class TitleWord
{
    public const float FlightSeconds = 0.55f;
    public const float RowSeconds = 0.085f;

    readonly List<Block> _blocks = new();
    readonly float[] _letterStart;
    readonly Vector3[] _letterFrom;
    readonly float[] _letterLeft;

    public TitleWord(string text, Vector3 baseCentre, Vector3 along, float pixel)
    {
        Text = text.ToUpperInvariant();
        BaseCentre = baseCentre;
        Along = Vector3.Normalize(new Vector3(along.X, 0, along.Z));
        Pixel = pixel;
        // One empty cell between letters and none after the last: three letters of width 5 give
        // 3*6-1 = 17 cells.
        int cells = Text.Length * (BitmapFont.Width + 1) - 1;
        Length = cells * pixel;
        Height = BitmapFont.Height * pixel;

        _letterStart = new float[Text.Length];
        _letterFrom = new Vector3[Text.Length];
        _letterLeft = new float[Text.Length];
        // NaN marks a letter the funnel has not reached yet; Started, CompleteAt and PoseOf all
        // test for it.
        Array.Fill(_letterStart, float.NaN);
        // A fixed seed keeps the small landing jitter the same on every run.
        var random = new Random(1822);

        for (int letter = 0; letter < Text.Length; letter++)
        {
            float left = -Length * 0.5f + letter * (BitmapFont.Width + 1) * pixel;
            _letterLeft[letter] = left;
            for (int row = 0; row < BitmapFont.Height; row++)
            {
                for (int column = 0; column < BitmapFont.Width; column++)
                {
                    if (!BitmapFont.Lit(Text[letter], column, row))
                        continue;
                    // Font rows count down from the top, so the bottom row becomes up 0 and lands
                    // first.
                    int up = (BitmapFont.Height - 1) - row;
                    float along3d = left + (column + 0.5f) * pixel;
                    var slot = baseCentre + Along * along3d
                             + Vector3.UnitY * ((up + 0.5f) * pixel - pixel * 0.33f);
                    // Lower rows leave first, then columns left to right, plus up to 0.05 s of
                    // jitter: up 2, column 3 gives 0.17 + 0.054 + jitter.
                    float delay = up * RowSeconds + column * 0.018f + (float)random.NextDouble() * 0.05f;
                    _blocks.Add(new Block(letter, column, up, slot, delay));
                }
            }
        }
    }

    public string Text { get; }
    public Vector3 BaseCentre { get; }
    public Vector3 Along { get; }
    public float Pixel { get; }
    public float Length { get; }
    public float Height { get; }
    public IReadOnlyList<Block> Blocks => _blocks;

    /// <summary>Where the middle of a letter sits along the word.</summary>
    public float LetterMiddle(int letter) => _letterLeft[letter] + BitmapFont.Width * Pixel * 0.5f;

    public bool Started(int letter) => !float.IsNaN(_letterStart[letter]);

    /// <summary>
    /// The funnel moved along the word. A letter it has reached takes its pixels
    /// from the funnel, so the word leaves in the same order it is spelt.
    /// </summary>
    public void Pass(Vector3 funnel, float time)
    {
        // Distance of the funnel along the word from its centre, in the same units as the letter
        // lefts.
        float march = Vector3.Dot(funnel - BaseCentre, Along);
        for (int letter = 0; letter < Text.Length; letter++)
            if (!Started(letter) && march >= _letterLeft[letter])
            {
                _letterStart[letter] = time;
                _letterFrom[letter] = funnel;
            }
    }

    /// <summary>
    /// Any letter the funnel never reached is started anyway, already landed,
    /// so the word is finished rather than cut in half.
    /// </summary>
    public void Finish(float time)
    {
        for (int letter = 0; letter < Text.Length; letter++)
            if (!Started(letter))
            {
                // Ten seconds back is past any block's delay plus flight, so every pixel of these
                // letters is already seated.
                _letterStart[letter] = time - 10f;
                _letterFrom[letter] = BaseCentre;
            }
    }

    /// <summary>When the last pixel has landed - the word is complete from here.</summary>
    public float CompleteAt
    {
        get
        {
            float latest = float.NegativeInfinity;
            foreach (var block in _blocks)
            {
                float start = _letterStart[block.Letter];
                // While any letter has not started, there is no completion time yet.
                if (float.IsNaN(start))
                    return float.NaN;
                latest = MathF.Max(latest, start + block.Delay + FlightSeconds);
            }
            return latest;
        }
    }

    public Pose PoseOf(int index, float time)
    {
        var block = _blocks[index];
        float start = _letterStart[block.Letter];
        if (float.IsNaN(start))
            return default;
        // Flight progress for this block: 0 as it leaves the funnel, 1 as it lands.
        float u = (time - start - block.Delay) / FlightSeconds;
        if (u <= 0)
            return default;
        if (u >= 1)
        {
            // landed: a small thump, so each pixel is felt seating
            float s = MathF.Max(0, u - 1) * FlightSeconds;
            // Scale starts at 1.07 on landing and falls back to 1 over 0.14 s.
            return new Pose(block.Slot,
                1f + (s < 0.14f ? 0.07f * (1 - s / 0.14f) : 0),
                Quaternion.Identity,
                Shown: true);
        }

        var from = _letterFrom[block.Letter];
        // Higher pixels start higher, so the stream from the funnel keeps some of the letter's
        // shape.
        from.Y = from.Y + (block.Slot.Y - BaseCentre.Y) * 0.35f;   // rough grouping by height
        // Ease-out: fast from the funnel, slowing into the slot; t=0.75 at u=0.5.
        float t = 1 - (1 - u) * (1 - u);
        var centre = Vector3.Lerp(from, block.Slot, t)
                   + Vector3.UnitY * (MathF.Sin(MathF.PI * u) * Pixel * 1.6f);
        // Spin falls to nothing as the block arrives, so it lands square.
        float spin = (1 - t) * 5f;
        var turn = Quaternion.CreateFromYawPitchRoll(spin * 1.3f, spin, spin * 0.7f);
        return new Pose(centre, float.Lerp(0.35f, 1f, t), turn, Shown: true);
    }

    /// <summary>One pixel of the word. <see cref="Slot"/> is where it belongs.</summary>
    public readonly record struct Block(int Letter, int Column, int Row, Vector3 Slot, float Delay);

    public readonly record struct Pose(Vector3 Centre, float Scale, Quaternion Turn, bool Shown);
}
