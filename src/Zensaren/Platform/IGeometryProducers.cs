namespace Zensaren.Platform;

/// <summary>The geometry each class registered, for a module that builds on another's bodies.</summary>
public interface IGeometryProducers
{
    GeometryProducer? Geometry(string cls);
}
