namespace Zensaren.Platform;

/// <summary>A symbol as a tag lays it: the project symbol's strokes, in paper mm about its insertion point.</summary>
public sealed record SymbolDrawing(string Id, SymbolDef Def)
{
    /// <summary>The box round its strokes, in paper mm about its insertion point.</summary>
    public (Geometry.Vec2 Lo, Geometry.Vec2 Hi) Bounds()
    {
        var pts = Def.Paths.SelectMany(p => p.Points).ToList();
        return pts.Count == 0 ? default : (new(pts.Min(q => q.X), pts.Min(q => q.Y)), new(pts.Max(q => q.X), pts.Max(q => q.Y)));
    }
}
