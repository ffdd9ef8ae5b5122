using Zensaren.Model;

namespace Zensaren.Ifc;

/// <summary>A module's answer to the IFC export for doors and windows: where one is placed (and whether
/// mirrored), and what its type's operation is.</summary>
public interface IJoineryIfc
{
    JoineryPlacement? Place(IModelView m, Entity e);
    IfcJoineryType? Type(IModelView m, Entity type, bool mirrored);
}
