using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

/// <summary>Resolves building plans by name.</summary>
public interface IPlanResolver
{
    /// <summary>
    /// Looks up a plan by its name.
    /// </summary>
    StructureDefinition Structure(string plan);
}
