namespace Belnozo.Core;

/// <summary>
/// Where the chat box sits on a canvas of a given size: in the bottom-left corner, the lines
/// above the input row. Text grows to scale 2 on a tall canvas. Everything the box draws stays
/// inside X, Y to Right, Bottom.
/// </summary>
public readonly record struct ChatLayout(
    float X, float Y, float Width, float Height, int Scale, float Pad, float Cell, int Cols,
    float LineHeight, int OpenRows, int ClosedRows, float InputY, float InputHeight,
    float LinesTop, float LinesBottom)
{
    public float Right => X + Width;
    public float Bottom => Y + Height;

    public static ChatLayout For(int canvasWidth, int canvasHeight)
    {
        int scale = canvasHeight >= 1000 ? 2 : 1;
        const float pad = 8f;
        // A short canvas opens fewer rows, so the party's four frames still fit above the box.
        int openRows = canvasHeight >= 720 ? 12 : 10;
        const int closedRows = 6;
        float cell = 6f * scale;
        float lineHeight = 7f * scale + 5f;
        float inputHeight = 7f * scale + 12f;
        float width = Math.Clamp(canvasWidth * 0.32f, 320f, 640f);
        int cols = Math.Max(4, (int)((width - pad * 2f) / cell));
        float height = pad + openRows * lineHeight + pad + inputHeight + pad;
        float x = 12f;
        // The box keeps clear of the hotbar's row along the bottom edge.
        float y = canvasHeight - 96f - height;
        float linesTop = y + pad;
        float linesBottom = linesTop + openRows * lineHeight;
        return new ChatLayout(x, y, width, height, scale, pad, cell, cols, lineHeight, openRows, closedRows,
            linesBottom + pad, inputHeight, linesTop, linesBottom);
    }
}
