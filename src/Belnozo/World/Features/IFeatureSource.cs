/*
 * Contract for sources that fill a caller-supplied list with planned world features.
 */
namespace Belnozo.World.Features;

public interface IFeatureSource
{
    int StreamId { get; }
    void Plan(PlanContext context, System.Collections.Generic.List<WorldFeature> into);
}
