using System;

namespace Belnozo.Core;

/// One row of the party column.
internal readonly record struct PartyRow(
    int NetId,
    string Name,
    int Level,
    float Health,
    float MaxHealth,
    bool HasNumbers,
    bool Leader,
    bool Speaking,
    FrameState State)
{
    /// <summary>
    /// Zero when numbers are hidden, max health is not positive, or the member is dead, so division
    /// by zero never happens.
    /// </summary>
    public float Fraction => HasNumbers && MaxHealth > 0f && State != FrameState.Dead
        ? Math.Clamp(Health / MaxHealth, 0f, 1f)
        : 0f;
}

/// The party column's rectangles: one per row, RowGap apart.
internal readonly record struct PartyLayout(
    float X, float Top, float Width, float RowHeight, float Gap, int Rows)
{
    public const float Left = 32f;
    public const float FirstY = 112f;
    public const float FrameWidth = 292f;
    public const float MaxRow = 52f;
    public const float MinRow = 34f;
    public const float RowGap = 8f;

    /// <summary>
    /// Gaps sit only between rows: three rows of 52 with gap 8 give Top + 172.
    /// </summary>
    public float Bottom => Top + Rows * RowHeight + Math.Max(0, Rows - 1) * Gap;

    public (float X, float Y, float W, float H) Rect(int row)
        => (X, Top + row * (RowHeight + Gap), Width, RowHeight);

    /// Up to four rows share the space between FirstY and ten pixels above
    /// the chat box, each between MinRow and MaxRow tall.
    public static PartyLayout For(int canvasWidth, int canvasHeight, int rows)
    {
        float floor = ChatLayout.For(canvasWidth, canvasHeight).Y - 10f;
        float space = Math.Max(0f, floor - FirstY);
        rows = Math.Clamp(rows, 0, 4);
        // Example: 400 pixels of space with four rows gives (400 - 24) / 4 = 94, clamped to 52.
        float rowHeight = rows == 0
            ? MaxRow
            : Math.Clamp((space - Math.Max(0, rows - 1) * RowGap) / rows, MinRow, MaxRow);

        return new PartyLayout(Left, FirstY, FrameWidth, rowHeight, RowGap, rows);
    }
}
