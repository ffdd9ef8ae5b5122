using Zensaren.Architecture.Roofs;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>The build-ups a tag writes of the elements with no layered type: a wall of a thickness is one layer,
/// a roof its covering over its structure, a room's finish the layers its type lays on that part.</summary>
internal sealed class ElementBuildUps : IBuildUps
{
    public BuildUp? Of(IModelView m, Entity e) => e.Class switch
    {
        "IfcWall" => new(false, [.. Walls.Section(m, e).Select((b, i) => new BuildupLayer(i, b.To - b.From, b.Material, m.Get(b.Material)?.Name ?? b.Name))]),
        "IfcRoof" when Roof.Resolve(e, m) is { } r => new(true,
        [
            new(0, r.Covering.Thickness, RoofCoverings.MaterialOf(e, m) ?? "", RoofCoverings.NameOf(e)),
            new(1, r.StructureDepth, RoofCoverings.DeckMaterialOf(e, m) ?? "", r.Framed ? "Rafters and battens" : RoofCoverings.DeckNameOf(e)),
        ]),
        RoomFinishes.Class when RoomFinishes.SpecOf(m, e) is { } spec && (e.Str("part") switch { "floor" => spec.Floor, "walls" => spec.Walls, _ => spec.Ceiling }) is { } layers
            => new(e.Str("part") != "walls", [.. layers.Select((l, i) => new BuildupLayer(i, l.Thickness, Materials.Find(m, l.Material)?.Id ?? "", l.Material))]),
        _ => null,
    };
}
