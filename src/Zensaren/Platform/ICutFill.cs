using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The fill a module paints where a view cuts one of its elements; null leaves the cut to
/// its material.</summary>
public interface ICutFill
{
    string? FillOf(IModelView model, Entity element);
}
