using Zensaren.Drawing;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Which marker type a tag wears, and how a tag that is switched off still shows.</summary>
public static class TagRules
{
    /// <summary>The tag's own type (its <c>tagType</c>, else its <c>kind</c> where that names one); else
    /// the first rule of the element's class whose condition holds; else the class's first type.</summary>
    public static TagType? TypeOf(IModelView m, StyleBook book, Entity tag, Entity? e) =>
        (tag.Str("tagType") ?? tag.Str("kind")) is { } id && Standards.TagTypeOf(book, id) is { } own ? own
        : e is null ? null
        : RuleType(m, book, e) ?? Standards.TagTypeOf(book, null, e.Class);

    /// <summary>The type the book's first rule for the element's class gives while its condition holds.</summary>
    public static TagType? RuleType(IModelView m, StyleBook book, Entity e) =>
        (book.TagRules ?? []).Where(r => r.Class == e.Class && Holds(r.When, e))
            .Select(r => Standards.TagTypeOf(book, r.TagType)).FirstOrDefault(t => t is not null);

    static bool Holds(string when, Entity e)
    {
        try { return Expr.Eval(when, name => e.NumOrNull(name)) != 0; }
        catch (ExprException) { return false; }
    }

    /// <summary>Whether the tag is switched off: it keeps its place, drawn ghosted.</summary>
    public static bool Off(Entity tag) => tag.Bool("off");

    /// <summary>The mark in pale grey, its lines dashed a paper millimetre on and off.</summary>
    public static ViewMark Ghost(ViewMark mark, double mm)
    {
        var g = new ViewMark(mark.Element) { Data = mark.Data };
        foreach (var l in mark.Lines) g.Line(l.A, l.B, l.Layer, l.Width, "#b0b0b0", [mm, mm]);
        foreach (var t in mark.Texts) g.Text(t.Text, "#b0b0b0");
        g.Snaps.AddRange(mark.Snaps);
        return g;
    }
}
