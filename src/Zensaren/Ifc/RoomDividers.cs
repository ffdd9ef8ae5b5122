using Zensaren.Model;

namespace Zensaren.Ifc;

/// <summary>The lines that divide rooms without a body (IfcVirtualElement): the export writes their footprint.</summary>
public static class RoomDividers
{
    public static bool Is(Entity e) => e.Class == "IfcVirtualElement";
}
