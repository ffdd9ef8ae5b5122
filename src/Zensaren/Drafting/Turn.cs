using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;

namespace Zensaren.Drafting;

/// <summary>A turn of <c>rad</c> radians about a point: what swings a tag's box, text and leader together.</summary>
public readonly struct Turn(Vec2 at, double rad)
{
    readonly double cos = Math.Cos(rad), sin = Math.Sin(rad);

    /// <summary>A direction turned.</summary>
    public Vec2 V(Vec2 v) => new(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);

    /// <summary>A point turned about the centre.</summary>
    public Vec2 P(Vec2 p) => at + V(p - at);

    /// <summary>A turned point back where it was before the turn.</summary>
    public Vec2 Inv(Vec2 p) { var d = p - at; return at + new Vec2(d.X * cos + d.Y * sin, -d.X * sin + d.Y * cos); }

    /// <summary>A text written at an unturned point, turned with the rest.</summary>
    public PenText Text(Vec2 p, string s, TextStyle style, string anchor, string baseline) =>
        new(P(p), s, style.Height, rad * 180 / Math.PI, anchor, baseline, style.Bold, style.Font, style.Italic);

    /// <summary>An angle (degrees) folded so that text along it never reads upside down.</summary>
    public static double Readable(double deg) => Standards.ReadableDeg(deg);
}
