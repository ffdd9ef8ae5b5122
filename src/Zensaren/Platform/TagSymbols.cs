using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Tags drawn as a project symbol (a ZensarenSymbol, named by id or by name) in place of a box.</summary>
public static class TagSymbols
{
    /// <summary>The symbol laid at the point, turned; null when the project has no such symbol with strokes.</summary>
    public static (SymbolDrawing, SymbolXf)? Lay(ViewContext c, string symbol, Vec2 at, double rad, Entity e, IReadOnlyDictionary<string, string>? values = null)
    {
        var s = c.Model.Get(symbol) is { Class: SymbolSlots.SymbolClass } byId ? byId
            : c.Model.OfClass(SymbolSlots.SymbolClass).FirstOrDefault(x => x.Name.Equals(symbol, StringComparison.OrdinalIgnoreCase));
        return s is not null && SymbolDef.From(s.Attrs["def"]) is { } def ? (new SymbolDrawing(s.Id, def), new SymbolXf(at, rad, c.Mm)) : null;
    }

    /// <summary>Draws the laid symbol into the mark; its box's centre (unturned, in the view) and half sizes.</summary>
    public static (Vec2 Basepoint, double Hw, double Hh) Into(ViewContext c, ViewMark mark, (SymbolDrawing D, SymbolXf X) laid, Vec2 at, double rad, string layer, string color)
    {
        var xf = laid.X with { At = at, Rad = rad };
        foreach (var p in laid.D.Def.Paths)
            mark.Polyline([.. p.Points.Select(xf.Of)], p.Closed, layer, Pens.Default.Seen, color);
        var flat = laid.D.Def.Paths.SelectMany(p => p.Points).Select(xf.Flat).ToList();
        double x0 = flat.Min(q => q.X), x1 = flat.Max(q => q.X), y0 = flat.Min(q => q.Y), y1 = flat.Max(q => q.Y);
        return (new Vec2((x0 + x1) / 2, (y0 + y1) / 2), Math.Max((x1 - x0) / 2, 1e-6), Math.Max((y1 - y0) / 2, 1e-6));
    }
}
