using System;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// The exporting side's answer, offered to the register: the solid a
/// member stands for when it stands for one in the frame's own
/// vocabulary. Columns sweep along Z; beams sweep along the span
/// direction. A member with stored bodies or fitted steel ends has no
/// solid here.
internal sealed class FrameIfcBodies : IIfcSweptBodies {
    public IfcSweptBody? BodyOf(IModelView m, Entity e) {
        if (e.Class is not "IfcColumn" and not "IfcBeam"
            || StoredBodies.Has(e) || e.Attrs["steelEnds"] is JsonObject) return null;
        if (e.Class == "IfcColumn") {
            if (e.Attrs["at"] == null) return null;
            var (s, _, h) = Columns.Spec(m, e);
            // The negated test also rejects a NaN height, which a plain h <= 0 check would let
            // through.
            if (!(h > 0)) return null;
            var at2 = Place.Point(e, "at");
            // Rotation is stored in degrees; 90 turns the section's x axis from (1,0,0) to
            // (0,1,0).
            double a = e.Num("rotation") * Math.PI / 180;
            return new IfcSweptBody(
                s.Sweep(m, at2.At(Place.Elevation(m, e) + e.Num("baseOffset")),
                    new Vec3(Math.Cos(a), Math.Sin(a), 0), Vec3.UnitZ,
                    h), Array.Empty<IfcClip>(), Array.Empty<IfcSweep>());
        }
        if (e.Attrs["start"] == null || Beams.Frame(e, m) == null) return null;
        var sp = Beams.SpanOf(m, e);
        if (sp.Curve.IsArc || sp.Empty) return null; // curved spans get no sweep body
        var sec = Beams.Spec(m, e).Section;
        var t = (sp.End - sp.Start).Normalized();          // span direction in plan
        // The top elevation minus half the depth puts the sweep origin at mid-depth, so a 400 deep
        // section under a top at 3000 sweeps at 2800.
        var at = sp.Start.At(Beams.Top(m, e) - sec.Depth / 2);
        // The section's x axis lies perpendicular to the span in plan, and the sweep runs the full
        // span length.
        return new IfcSweptBody(sec.Sweep(
                 m, at, new Vec3(-t.Y, t.X, 0), new Vec3(t.X, t.Y, 0),
                 (sp.End - sp.Start).Length, e.Bool("flipped")),
                Array.Empty<IfcClip>(), Array.Empty<IfcSweep>());
    }
}
