namespace Belnozo.Core;

/// <summary>A POI a title spot pins at a place of its own, turned by Turn quarter turns.</summary>
public sealed record TitlePin(string Poi, int X, int Z, int Turn);
