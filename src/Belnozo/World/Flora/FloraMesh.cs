namespace Belnozo.World.Flora;

/// <summary>A piece's mesh: packed vertices, and six indices a quad.</summary>
public sealed record FloraMesh(uint[] Vertices, uint[] Indices)
{
    /// <summary>
    /// Two triangles of three indices make a quad, e.g. 12 indices are 2 quads.
    /// </summary>
    public int Quads => Indices.Length / 6;
}
