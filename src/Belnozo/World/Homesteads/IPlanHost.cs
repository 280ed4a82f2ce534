using System.Collections.Generic;
using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

/// <summary>
/// A thing that holds building plans.
/// </summary>
public interface IPlanHost : IPlanResolver
{
    /// <summary>
    /// Takes the plan by name, as IPlanResolver does.
    /// </summary>
    bool Holds(string plan);
    IReadOnlyList<HeldPlan> Held();
    /// <summary>The height an answering claim's keel is built at, or null for its own floor.</summary>
    int? KeelOver(RectI area);
}
