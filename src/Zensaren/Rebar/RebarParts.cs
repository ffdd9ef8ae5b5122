using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>
/// When a host is split, each of its bars goes to the piece its drawn
/// position falls in: by its place along the path where the host has one,
/// otherwise by the piece's outline.
/// </summary>
internal sealed class RebarParts : ISplitFollower {
    public void Parts(ICommandContext ctx, Entity was, System.Collections.Generic.IReadOnlyList<PathPiece> pieces) {
        // With fewer than two pieces there is nothing to redistribute.
        if (pieces.Count < 2) return;
        var m = ctx.Model;
        // A host with both start and end has a path; bars are placed along it rather than by
        // outline.
        var hostPath = was.Attrs["start"] is JsonArray && was.Attrs["end"] is JsonArray
            ? PathCurve.Of(was) : null;
        foreach (var b in m.OfClass("ZensarenRebar").Where(b => b.Str("host") == was.Id).ToList()) {
            var frame = Rebar3D.FrameOf(m, ctx.Services, Views.Find(m, b.Str("viewId") ?? ""));
            if (frame == null) continue;
            var xy = Rebars.At(b);
            // The bar's drawn 2D point is lifted into model space through its view's frame before
            // testing against pieces.
            var w = frame.Origin + frame.Right * xy.X + frame.Up * xy.Y;
            string? home = null;
            if (hostPath is { } path) {
                var s = PathEdits.Along(path, w.Xy);
                // Piece ranges get a small tolerance so a bar exactly on a cut still lands in a
                // piece; the first match wins.
                home = pieces.Where(p => s >= p.S0 - 1e-6 && s <= p.S1 + 1e-6)
                    .Select(p => p.Id).FirstOrDefault();
            } else
                home = pieces.Select(p => p.Id).FirstOrDefault(id => {
                    var e = m.Get(id);
                    if (e == null) return false;
                    var outline = ArcOutline.BuiltOf(e, "contour", "arcs");
                    return outline != null && outline.Count >= 3 && Polygon2.Contains(outline, w.Xy);
                });
            // A bar that falls in no piece, or back in the original, keeps its host.
            if (home == null || home == was.Id) continue;
            var attrs = b.CloneAttrs();
            attrs["host"] = home;
            ctx.Replace(b.With(attrs: attrs));
        }
    }
}
