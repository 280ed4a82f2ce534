using Belnozo;
using Silk.NET.OpenGL;


namespace Belnozo.Core;

/// <summary>One cell's self-report: its <see cref="Row"/> and <see cref="Frame"/>,
/// its <see cref="View"/> polygon key, and its <see cref="VisiblePixels"/>.</summary>
/// <param name="Row">Cell identity — the sim instance it comes from.</param>
/// <param name="Frame">Frame this cell was reported at.</param>
/// <param name="View">Polygon key of the view transform.</param>
/// <param name="VisiblePixels">Pixels of what it sees.</param>
public sealed record CellReport(string Row, int Frame, string View, int[] VisiblePixels);
