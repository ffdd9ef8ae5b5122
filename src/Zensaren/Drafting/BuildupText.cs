/*
 * Turns an element's build-up into tag text, then lays that text out in paper millimetres. Content
 * filters and orders the layers, writes one line per layer through the type's template and keeps a
 * JSON entry per layer. Lay wraps and places those lines and finds each layer's middle height for
 * leaders.
 */
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>The text of a build-up tag: a line a layer written by the type's template (its
/// <c>description</c>, <c>thickness</c>, <c>material</c>, and the material's own fields), between the
/// type's header and footer, in the type's order.</summary>
public static class BuildupText
{
    public static BuildupContent Content(IModelView m, Entity e, TagType type, string units, IServices? services, BuildUp up)
    {
        // Zero-thickness layers are dropped only when ZeroLayers is explicitly false; null keeps
        // them.
        var layers = up.Layers.Where(l => type.ZeroLayers != false || l.Thickness > 0).ToList();
        if (type.Order == "in-out") layers.Reverse();
        // A unit of "project" or empty falls back to the book's units.
        var unit = type.Unit is "project" or "" ? units : type.Unit;
        var lines = new List<string>();
        var roles = new List<string>();
        var entries = new List<BuildupEntry>();
        if (type.Header is { Length: > 0 } head) { lines.Add(head); roles.Add("header"); }
        foreach (var l in layers)
        {
            var values = new Dictionary<string, string>
            {
                ["description"] = l.Name, ["material"] = l.Name,
                ["thickness"] = Standards.FormatDimension(l.Thickness, unit, -1, true),
            };
            // When the material is not in the model, a bare entity named after the layer gives the
            // template something to read.
            var material = m.Get(l.Material) ?? new Entity(l.Material, Materials.Class, l.Name, []);
            // Template lines are joined with spaces, so each layer is one line before wrapping.
            lines.Add(string.Join(" ", TagText.Lines(type.Template, m, material, values, units)));
            roles.Add("layer");
            entries.Add(new BuildupEntry(new JsonObject { ["index"] = l.Index, ["name"] = l.Name, ["thickness"] = l.Thickness, ["material"] = l.Material }));
        }
        if (type.Footer is { Length: > 0 } foot) { lines.Add(foot); roles.Add("footer"); }
        return new([.. lines], [.. entries], [.. roles], up.Stack);
    }

    /// <summary>The lines laid top down at a pitch of 1.5 heights, each layer's bulleted, wrapped at the width.</summary>
    public static BuildupLayout Lay(BuildupContent content, double height, bool bold, string bullet, double width)
    {
        double pitch = height * 1.5, charW = height * (bold ? 0.66 : 0.6);
        var texts = new List<BuildupLine>();
        var mids = new List<double>();
        int entry = 0;
        for (int i = 0; i < content.Lines.Length; i++)
        {
            var role = i < content.Roles.Length ? content.Roles[i] : "text";
            bool layer = role == "layer";
            var mark = !layer ? "" : bullet switch { "bullet" => "• ", "dash" => "– ", "number" => $"{entry + 1}. ", _ => "" };
            double indent = mark.Length * charW;
            var wrapped = TextWrap.Lines(content.Lines[i], charW, width > indent ? width - indent : null);
            double top = texts.Count * pitch;
            for (int k = 0; k < wrapped.Count; k++)
                texts.Add(new(k == 0 ? 0 : indent, -(texts.Count + 1) * pitch + (pitch - height), (k == 0 ? mark : "") + wrapped[k], role, layer ? entry : null));
            // The entry's middle is the centre of its wrapped block. A two-line layer below one
            // earlier line gives -(3.75 + 3.75) = -7.5.
            if (layer) { mids.Add(-(top + wrapped.Count * pitch / 2)); entry++; }
        }
        // The width is estimated as indent plus characters times charW, capped at the wrap width
        // when one is set.
        var widest = texts.Count == 0 ? 0 : texts.Max(t => t.X + t.Text.Length * charW);
        return new(texts.Count * pitch, width > 0 ? Math.Min(widest, width) : widest, texts, mids);
    }
}
