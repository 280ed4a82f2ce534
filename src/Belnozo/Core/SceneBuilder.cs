using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>Where a dressing prop sits on the ground.</summary>
internal sealed record SceneProp(string Asset, float X, float BaseY, float Z, int Rotation, Vector4? Tint, bool Faint);

/// <summary>One house's place: its definition, where it stands, which way round, and any tint.</summary>
internal sealed record SceneHouse(StructureDefinition Definition, string Key, int CentreX, int CentreZ, int Rotation, float BaseY, Vector4? Tint, bool Massing, bool Faint = false);
