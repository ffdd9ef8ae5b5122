using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A module's answer to the IFC export: an element's body as a sweep, where it is one.</summary>
public interface IIfcSweptBodies
{
    IfcSweptBody? BodyOf(IModelView m, Entity e);
}
