using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A class's geometry: an element's bodies from its attributes.</summary>
public delegate ElementGeometry? GeometryProducer(Entity e, IModelView m, IServices? services);
