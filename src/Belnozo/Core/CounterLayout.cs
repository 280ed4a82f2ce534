using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// One shape rendered large and the room the set comes to hold it
/// (docs/counter.md §1). It is separate from the per-shape scale the counter picks on its own
/// so the framed caps and the crates under the counter come out the same size, which is what
/// the catalogue relies on (§1.4).
///
/// Pure arithmetic on the model's radius and height, so the picture it sizes to is the model
/// rather than a guess at it.
/// </summary>
public static class CounterLayout
{
    // A product brick is 52 with an 8 gap, so bricks sit every 60.
    public const float Brick = 52f, Gap = 8f, Pitch = 60f;

    /// <summary>The strip a product's name is set into above its brick.</summary>
    public const float NameStrip = 18f;

    /// <summary>Room for the price and the button below it, so a brick can be tall enough to hold
    /// them rather than have the text settle across the frame (docs/counter.md §1.9).</summary>
    public const float Foot = 22f;

    /// <summary>Clear air between the shape and the brick's frame, so the piece is not framed
    /// edge to edge where its outer voxels would blur into the border (§1.1).</summary>
    public const float Inset = 6f;

    /// <summary>A well's edge-to-edge extent in bricks, gaps between them included.</summary>
    public static float Extent(int bricks)
        => bricks * Pitch - Gap;

    /// <summary>How many bricks of 60 a width holds, never fewer than two.</summary>
    public static int ColumnsFor(float width)
        => Math.Max(2, (int)((width + Gap) / Pitch));

    /// <summary>The strip at the top of a product's well that the shape does not use.</summary>
    public const float ChromeHeight = 52f;

    /// <summary>The trim and shadow along the well's right edge.</summary>
    public const float ChromeWidth = 12f;

    /// <summary>A module's scale at the measure (§1.4).</summary>
    public const float PxPerVoxel = 96f;

    /// <summary>The share of a model's extent at the measure that a span has to hold.</summary>
    public const float Slack = 0.88f;

    /// <summary>The fewest bricks a span takes either way.</summary>
    public const int MinSpan = 2;

    /// <summary>The widest span anyone will declare.</summary>
    public const int MaxColumns = 6;

    /// <summary>The tallest span anyone will declare.</summary>
    public const int MaxRows = 6;

    /// <summary>The height of the shape as it is seen on the counter.</summary>
    public static float SeenHeight(CounterShape shape)
        => shape.Seen;

    /// <summary>How many bricks across and down a shape takes at the measure: at least two each
    /// way, no wider than the counter's columns or the widest span, and no taller than the tallest
    /// span (§1.1).</summary>
    public static (int Columns, int Rows) Span(CounterShape shape, int columns)
    {
        // The model's full width is twice its radius; at the measure a radius of 1 with slack 0.88
        // asks for 168.96 pixels across.
        var across = 2f * shape.Radius * PxPerVoxel * Slack;
        var down = SeenHeight(shape) * PxPerVoxel * Slack;
        // Chrome and one gap are added before dividing by the 60 pitch because a span of n bricks
        // is n*60-8 wide; 168.96+12+8 over 60 rounds up to 4 columns.
        var wide = (int)MathF.Ceiling((across + ChromeWidth + Gap) / Pitch);
        var high = (int)MathF.Ceiling((down + ChromeHeight + Gap) / Pitch);

        // The upper bound is raised to at least MinSpan so that Clamp never sees a maximum below
        // its minimum on a counter narrower than two columns.
        return (Math.Clamp(wide, MinSpan, Math.Max(MinSpan, Math.Min(MaxColumns, columns))),
                Math.Clamp(high, MinSpan, MaxRows));
    }

    /// <summary>What a product's well gives the shape to come to: its extent less the chrome
    /// across and down.</summary>
    public static (float Width, float Height) Well(int columns, int rows)
        => (Extent(columns) - ChromeWidth, Extent(rows) - ChromeHeight);

    /// <summary>The scale a shape is drawn at in a well: the measure, or less where the shape
    /// would not otherwise fit the well across or down; never negative.</summary>
    public static float Scale(CounterShape shape, float wellWidth, float wellHeight)
    {
        var scale = PxPerVoxel;

        // A zero radius or height sets no limit that way, which also keeps the division from
        // running by zero.
        if (shape.Radius > 0f)
            scale = MathF.Min(scale, wellWidth / (2f * shape.Radius));

        var height = SeenHeight(shape);
        if (height > 0f)
            scale = MathF.Min(scale, wellHeight / height);

        // A well smaller than its chrome gives a negative extent, and this floor turns that into a
        // zero scale.
        return MathF.Max(0f, scale);
    }

    // ------------------------------------------------------------------
    // Packing
    // ------------------------------------------------------------------

    /// <summary>A brick's place on the counter: which row and column it opens on and how far it
    /// runs across and down.</summary>
    public readonly record struct Placed(int Column, int Row, int Columns, int Rows);

    /// <summary>
    /// Lays a product's bricks down the counter in order and returns where each lands and how
    /// many rows the counter came to. A run that does not fit across the rows still open goes to
    /// the first row below where it does fit, and the rows it skipped go on filling behind it
    /// (§1.0).
    /// </summary>
    public static (Placed[] Bricks, int Rows) Pack(IReadOnlyList<(int Columns, int Rows)> spans, int columns)
    {
        // A counter narrower than one column is treated as one column, so each run is clamped to a
        // width that fits on some row.
        columns = Math.Max(1, columns);

        var taken = new List<bool[]>();
        bool Free(int row, int column, int across, int down)
        {
            for (var r = row; r < row + down; r++)
            {
                // Rows past the end of the grid have not been claimed yet, so the rest of the run
                // is free there.
                if (r >= taken.Count)
                    return true;

                for (var c = column; c < column + across; c++)
                    if (taken[r][c])
                        return false;
            }

            return true;
        }

        var placed = new Placed[spans.Count];
        var used = 0;
        var open = 0;

        for (var i = 0; i < spans.Count; i++)
        {
            // Runs wider than the counter are narrowed to fit it, and zero or negative sizes
            // become one cell, so the search below always ends.
            var across = Math.Clamp(spans[i].Columns, 1, columns);
            var down = Math.Max(1, spans[i].Rows);

            // Find a row of unclaimed cells the run fits on. The search always ends, because a
            // row below every row taken so far is empty and a model no wider than the counter
            // fits a row of its own.
            var row = open;
            while (true)
            {
                var column = -1;

                // The first column that fits is taken, scanning left to right, so runs pack
                // leftward within a row.
                for (var c = 0; c + across <= columns; c++)
                    if (Free(row, c, across, down))
                    {
                        column = c;
                        break;
                    }

                if (column >= 0)
                {
                    // The grid only grows when a run claims rows, so the grid length tracks the
                    // lowest claimed row.
                    while (taken.Count < row + down)
                        taken.Add(new bool[columns]);

                    for (var r = row; r < row + down; r++)
                        for (var c = column; c < column + across; c++)
                            taken[r][c] = true;

                    placed[i] = new Placed(column, row, across, down);
                    // The row count is the lowest edge of any run rather than the grid length,
                    // though here both come out the same.
                    used = Math.Max(used, row + down);
                    break;
                }

                row++;
            }

            // Rows that are now wholly claimed are no longer searched.
            while (open < taken.Count && Array.TrueForAll(taken[open], cell => cell))
                open++;
        }

        return (placed, used);
    }
}
