/*
 * Registers the session's core queries and commands, closing over the Session for quantities,
 * geometry and the class registry. Several entries hand the work straight to other code: move,
 * split, linework conversion, table import, mesh export and IFC import and export. The rest build
 * their JSON replies here. view.marks is the involved one. It resolves a view, applies the
 * request's temporary hiding, and draws the view to obtain its frame and line-work. It then
 * gathers marks from every IViewAnnotations service and turns each into JSON through ToJson.
 */
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The session's own queries: an element's quantities, the marks the modules draw in a
/// view (or in the plan of a storey), the classes the modules describe, and their catalogs.</summary>
public static class CoreQueries
{
    public static void Register(IModuleRegistry r, Session s)
    {
        r.Command("move", "Move", Placement.Move);
        r.Command("split", "Split", PolylineEdits.Split);
        LineworkConversion.Register(r);
        TableImport.Register(r);
        r.Query("quantities", (q, a) =>
        {
            // A missing id and an id that names no element are both refused before the session is
            // asked for quantities.
            string id = (string?)a["id"] ?? throw new CommandException("Which element? (id)");
            if (q.Model.Get(id) is null) throw new CommandException($"There is no {id}.");
            return new JsonArray([.. s.Quantities(id).Select(set => (JsonNode)new JsonObject
            {
                ["name"] = set.Name, ["key"] = set.Key, ["label"] = set.Label,
                ["quantities"] = new JsonArray([.. set.Quantities.Select(x => (JsonNode)new JsonObject
                {
                    // Each value is rounded to 6 decimals, so 2.4000000001 goes out as 2.4.
                    ["name"] = x.Name, ["value"] = Math.Round(x.Value, 6), ["kind"] = x.Kind, ["label"] = x.Label,
                })]),
            })]);
        });

        r.Query("view.marks", (q, a) =>
        {
            // With no id, the storey's own plan (the first storey's where none is named), at the scale asked.
            var storeyId = (string?)a["storeyId"] ?? Spatial.Storeys(q.Model).FirstOrDefault()?.Id;
            // With an id, the view is looked up through Views.Find first and then as any entity
            // with that id. Without an id, the storey's "plan:" view is used, rescaled if a scale
            // was sent. Failing that, an unsaved plan entity with an empty id is built at the
            // requested scale, or 100.
            var view = (string?)a["id"] is { } id
                ? Views.Find(q.Model, id) ?? q.Model.Get(id) ?? throw new CommandException($"There is no view {id}.")
                : Views.Find(q.Model, "plan:" + storeyId) is { } own ? Scaled(own)
                    : new Entity("", "ZensarenView", "Plan", new JsonObject
                {
                    ["kind"] = "plan",
                    ["storeyId"] = storeyId,
                    ["scale"] = Zensaren.Model.Json.Number(a["scale"]) ?? 100,
                });
            // The attributes are cloned before the scale is set, so the stored view entity is
            // never altered. When the request has no scale, the view is returned untouched.
            Entity Scaled(Entity v)
            {
                if (Zensaren.Model.Json.Number(a["scale"]) is not { } scale) return v;
                var attrs = v.CloneAttrs();
                attrs["scale"] = scale;
                return v.With(attrs: attrs);
            }
            // What the request hides is left out of its marks too, as of its drawing.
            view = ViewHiding.Temporary(q.Model, view, a);
            // The marks are drawn against the view's own drawing: its frame, and the extent of its line-work.
            Views.Drawn? drawn = null;
            // 3D views and paper views are not drawn. A drawing that throws CommandException is
            // ignored, and the marks are then made against the plain plan frame and an empty
            // drawing.
            if (view.Str("kind") is not "3d" && !PaperViews.Is(view))
                try { drawn = Views.Render(q, view); } catch (CommandException) { }
            // A paper view counts as kind "sheet" at scale 1. Any other view uses its own kind,
            // defaulting to "plan", and its scale, defaulting to 100.
            var c = new ViewContext
            {
                Frame = drawn?.Spec.Frame ?? Zensaren.Drawing.Views.ViewFrame.Plan, Drawing = drawn?.Generated ?? new([], [], null, null, null),
                Model = q.Model, View = view, Kind = PaperViews.Is(view) ? "sheet" : view.Str("kind") ?? "plan",
                Book = DraftingResources.Book(q.Model),
                Scale = PaperViews.Is(view) ? 1 : view.NumOrNull("scale") ?? 100, Args = a, Services = q.Services, Query = q, Geometry = s.Geometry,
            };
            // Each registered IViewAnnotations service contributes marks, concatenated in the
            // order that All returns the services.
            return new JsonArray([.. q.Services.All<IViewAnnotations>().SelectMany(x => x.Marks(c)).Select(ToJson)]);
        });

        // Each class descriptor goes out with the module that registered it. Field options and
        // conditions are written as null when a field has none.
        r.Query("classes", (q, a) => new JsonArray([.. s.Registry.Classes.Values.Select(d => (JsonNode)new JsonObject
        {
            ["class"] = d.Class, ["label"] = d.Label, ["color"] = d.Color, ["group"] = d.Group, ["module"] = s.Registry.ModuleOf(d.Class),
            ["fields"] = new JsonArray([.. d.Fields.Select(f => (JsonNode)new JsonObject
            {
                ["key"] = f.Key, ["label"] = f.Label, ["type"] = f.Type, ["min"] = f.Min, ["max"] = f.Max,
                ["options"] = f.Options is null ? null : new JsonArray([.. f.Options.Select(o => (JsonNode)o)]),
                ["drilldown"] = f.Drilldown,
                ["when"] = f.Condition is { } w ? new JsonObject { ["key"] = w.Key, ["value"] = w.Value, ["not"] = w.Not } : null,
            })]),
        })]));

        r.Query("export.mesh", MeshExport.Run);
        r.Command("import.ifc", "Import IFC", Zensaren.Ifc.IfcImport.Run);
        r.Query("export.ifc", (q, a) => Zensaren.Ifc.IfcExport.Query(s, q, a));

        // Every rule check the modules registered, each finding with its module, element, severity and message.
        r.Query("rules.check", (q, a) => new JsonArray([.. q.Services.All<IRuleCheck>().SelectMany(x => x.Check(q)).Select(f => (JsonNode)new JsonObject
        {
            ["module"] = f.Module, ["id"] = f.Id, ["severity"] = f.Severity, ["message"] = f.Message,
        })]));

        r.Query("catalog", (q, a) =>
        {
            string name = (string?)a["name"] ?? throw new CommandException("Which catalog? (name)");
            // The catalog is deep-cloned because a JsonNode can have only one parent, and the
            // registry's copy must not be attached to the reply.
            return s.Registry.Catalogs.GetValueOrDefault(name)?.DeepClone() ?? throw new CommandException($"There is no catalog „{name}”.");
        });
    }

    /// <summary>
    /// A point becomes a two-element array [x, y], each coordinate rounded to 6 decimals.
    /// </summary>
    private static JsonArray P(Vec2 p) => new(Math.Round(p.X, 6), Math.Round(p.Y, 6));

    /// <summary>
    /// A missing dash stays null rather than becoming an empty array. The mark's data is
    /// deep-cloned for the same single-parent reason as catalogs.
    /// </summary>
    private static JsonNode ToJson(ViewMark m) => new JsonObject
    {
        ["element"] = m.Element,
        ["under"] = m.Under,
        ["lines"] = new JsonArray([.. m.Lines.Select(l => (JsonNode)new JsonObject
        {
            ["a"] = P(l.A), ["b"] = P(l.B), ["layer"] = l.Layer, ["width"] = l.Width, ["color"] = l.Color,
            ["dash"] = l.Dash is null ? null : new JsonArray([.. l.Dash.Select(d => (JsonNode)d)]),
        })]),
        ["fills"] = new JsonArray([.. m.Fills.Select(f => (JsonNode)new JsonObject
        {
            ["rings"] = new JsonArray([.. f.Rings.Select(r => (JsonNode)new JsonArray([.. r.Select(p => (JsonNode)P(p))]))]),
            ["color"] = f.Color,
        })]),
        ["texts"] = new JsonArray([.. m.Texts.Select(t => (JsonNode)new JsonObject
        {
            ["at"] = P(t.Text.At), ["text"] = t.Text.Text, ["height"] = t.Text.Height, ["angle"] = Math.Round(t.Text.Angle, 6),
            ["anchor"] = t.Text.Anchor, ["baseline"] = t.Text.Baseline, ["bold"] = t.Text.Bold, ["font"] = t.Text.Font, ["color"] = t.Color,
        })]),
        ["images"] = new JsonArray([.. m.Images.Select(i => (JsonNode)new JsonObject
        {
            ["src"] = i.Src, ["corners"] = new JsonArray([.. i.Corners.Select(p => (JsonNode)P(p))]), ["opacity"] = i.Opacity,
        })]),
        ["snaps"] = new JsonArray([.. m.Snaps.Select(p => (JsonNode)P(p))]),
        ["data"] = m.Data?.DeepClone(),
    };
}
