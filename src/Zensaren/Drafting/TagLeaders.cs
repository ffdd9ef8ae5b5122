using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>Elbow tags: the text sits on a shelf that runs away from the element, and the leader comes
/// to the shelf's knee.</summary>
public static class TagLeaders
{
    /// <summary>The leader's shape: the tag's own, else its type's, else straight.</summary>
    public static string ShapeOf(Entity tag, TagType? type) =>
        tag.Str("leaderShape") is { } own && own is "straight" or "elbow" ? own : type?.LeaderShape ?? "straight";

    /// <summary>An elbow tag laid at its knee <paramref name="at"/>: its lines shelved on the side away
    /// from the leader's end (1 right, -1 left), underlined as the type says, and the leader to the knee.</summary>
    public static (ViewMark Mark, Vec2 Knee, int Side) Plain(string id, IReadOnlyList<string> lines, TextStyle style, TagType? type,
        double mm, Vec2 at, Vec2? end, bool leader, string color, double swing)
    {
        var turn = new Turn(at, swing);
        int side = end is { } e && turn.Inv(e).X > at.X ? -1 : 1;
        double h = style.Height * mm, pitch = 1.7 * h, gap = 0.5 * h;
        double width = Math.Max(1, lines.Max(l => l.Length)) * h * 0.62 + 2 * gap;
        var mark = new ViewMark(id);
        var underline = type?.Underline ?? "first";
        for (int i = 0; i < lines.Count; i++)
        {
            var y = at.Y + gap + (lines.Count - 1 - i) * pitch;
            mark.Text(turn.Text(new Vec2(at.X + side * gap, y), lines[i], style, side > 0 ? "start" : "end", "bottom"), color);
            if (underline == "each" || underline == "first" && i == lines.Count - 1 || underline == "last" && i == 0)
                mark.Line(turn.P(new Vec2(at.X, y - gap)), turn.P(new Vec2(at.X + side * width, y - gap)), "TAG", Pens.Default.Overhead, color);
        }
        if (leader && end is { } p)
        {
            mark.Line(p, at, "TAG", Pens.Default.Overhead, color);
            mark.Polyline(ViewMark.Circle(p, h / 5), true, "TAG", Pens.Default.Seen, color);
        }
        return (mark, at, side);
    }
}
