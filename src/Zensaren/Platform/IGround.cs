using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The ground's height at a plan point, for what stands on it; null off the ground.</summary>
public interface IGround
{
    double? ElevationAt(IModelView model, double x, double y);
}
