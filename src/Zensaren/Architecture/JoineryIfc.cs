using Zensaren.Geometry;
using Zensaren.Ifc;
using Zensaren.Model;

namespace Zensaren.Architecture;

/// <summary>Doors and windows as the IFC export asks for them: where each stands (the foot of its opening on the
/// wall's axis, facing the face it opens to) and whether it is its type's mirror image, its type's operation, and
/// the shape each opening cuts out of its wall or floor.</summary>
public sealed class JoineryIfc : IJoineryIfc, IVoidShapes
{
    public JoineryPlacement? Place(IModelView m, Entity e)
    {
        if (Openings.OpeningOf(m, e.Id) is not { } o || Openings.WallOf(m, o.Id) is not { } wall) return null;
        var p = Openings.Place(m, o);
        var f = Openings.FrameOf(m, wall, p.Along);
        bool side = e.Bool("flipSide");
        // Turned to the other face, a door is turned round; turned in hand or in side alone, it is mirrored.
        var x = new Vec3(f.Dir.X, f.Dir.Y, 0) * (side ? -1 : 1);
        return new JoineryPlacement(f.At(p.Along, f.Centre, p.Sill), x, new Vec3(0, 0, 1), side != e.Bool("flipHand"));
    }

    /// <summary>A door swings on one leaf (its mirror image on the other hand), a garage door is sectional, a window
    /// is one panel: the spec knows no more.</summary>
    public IfcJoineryType? Type(IModelView m, Entity type, bool mirrored)
    {
        if (JoinerySpec.From(type.Attrs["spec"]) is not { } spec) return null;
        if (GarageDoors.Of(spec)) return new("USERDEFINED", "USERDEFINED", "SECTIONAL");
        if (!spec.IsDoor) return new("SINGLE_PANEL", "SINGLE_PANEL", null);
        var swing = mirrored ? "SINGLE_SWING_RIGHT" : "SINGLE_SWING_LEFT";
        return new(swing, swing, null);
    }

    public Solid? ShapeOf(IModelView m, Entity opening)
    {
        if (Openings.WallOf(m, opening.Id) is { } wall)
        {
            var p = Openings.Place(m, opening);
            return Openings.Cutter(Openings.FrameOf(m, wall, p.Along), p);
        }
        return m.RelatingOf(opening.Id, Openings.Voids) is { Class: "IfcSlab" } slab ? Slabs.OpeningSolid(m, slab, opening) : null;
    }
}
