namespace Zensaren.Platform;

/// <summary>A module's own marks in a view: levels, labels, symbols.</summary>
public interface IViewAnnotations
{
    IEnumerable<ViewMark> Marks(ViewContext c);
}
