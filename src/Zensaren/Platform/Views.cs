/*
 * Registers the View entity class and the commands and queries that create views, edit them, and
 * edit the project's drawing settings. The edit commands share one pattern. Each one looks up the
 * target entity, checks its Class and "kind", and edits a clone of its attributes. It then hands
 * the result to ctx.Replace through With. view.create builds the attribute object per kind and
 * decides, before adding the new view, whether to rehome it under its storey. The pen table,
 * object styles, level markers and per-kind hidden-line defaults are written to the project entity
 * rather than to a view.
 */
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using static Zensaren.Model.Json;

namespace Zensaren.Platform;

public static partial class Views
{
    /// <summary>
    /// Every command and query below is registered on the same registry, after the View class
    /// itself.
    /// </summary>
    public static void Register(IModuleRegistry r)
    {
        // Declares the View class and the fields an editor can show, each with a key, a label and
        // a value type ("choice", "number", "length" or "text"); numeric fields carry bounds such
        // as 1 to 10000 for the scale.
        r.Class(new ClassDescriptor(Class, "View",
        [
            new FieldDescriptor("kind", "Kind", "choice", null, null, Kinds, true),
            new FieldDescriptor("scale", "Scale 1:", "number", 1, 10000),
            new FieldDescriptor("cutHeight", "Cut height", "length"),
            new FieldDescriptor("depth", "Depth", "length", 0),
            new FieldDescriptor("direction", "Looking", "choice", null, null, Directions),
            new FieldDescriptor("hiddenLines", "Hidden lines", "choice", null, null, ["auto", "show", "hide"]),
            new FieldDescriptor("discipline", "Discipline", "text"),
            new FieldDescriptor("openingSymbols", "Opening symbols", "choice", null, null, ["show", "hide"]),
            new FieldDescriptor("markerLayer", "Marker layer", "text"),
            new FieldDescriptor("markSize", "Marker size (mm)", "number", 1, 50),
            new FieldDescriptor("markTextSize", "Marker text (mm)", "number", 0.5, 20),
            new FieldDescriptor("planeDepth", "Sketch plane depth", "length"),
            new FieldDescriptor("x", "Origin x", "length"),
            new FieldDescriptor("y", "Origin y", "length"),
            new FieldDescriptor("z", "Origin z", "length"),
            new FieldDescriptor("bearing", "Faces (° from +X)", "number", -360, 360),
            new FieldDescriptor("tilt", "Tilt (°)", "number", -90, 90),
            new FieldDescriptor("spin", "Spin (°)", "number", -360, 360),
            new FieldDescriptor("width", "Drawn width (3D)", "length", 0),
            new FieldDescriptor("height", "Drawn height (3D)", "length", 0)
        ], "#555555", "view"));

        r.Command("view.create", "New view", (ctx, a) =>
        {
            // A missing kind means a plan, so a bare call creates a storey plan.
            var kind = (string?)a["kind"] ?? "plan";
            // The scale falls back from the argument to the drafting standard's default for the
            // kind, then to 100. Some kinds override this below: 20 for a section across an
            // element with no scale given, the argument or 50 for a plane, and none at all for 3D.
            var def = new JsonObject { ["kind"] = kind, ["scale"] = Number(a["scale"]) ?? Standards.DefaultScaleOf(DraftingResources.Book(ctx.Model), kind) ?? 100 };
            // Only a non-empty discipline is stored; an empty string leaves the key absent.
            if ((string?)a["discipline"] is { Length: > 0 } disc) def["discipline"] = disc;
            string name;
            switch (kind)
            {
                case "plan":
                    // Any "site" argument turns the plan into a site or location plan, and the
                    // storey-plan steps that follow are skipped.
                    if ((string?)a["site"] is { } site)
                    {
                        if (!SitePlans.Purposes.Contains(site)) throw new CommandException("A site view is a site plan (situation) or a location plan (location).");
                        // An explicit storeyId must name a storey; otherwise SitePlans.Host picks
                        // one, and a project with no storey is refused.
                        var host = (string?)a["storeyId"] is { Length: > 0 } hostId
                            ? Spatial.Require(ctx.Model, hostId, "IfcBuildingStorey")
                            : SitePlans.Host(ctx.Model) ?? throw new CommandException("The project has no storey.");
                        var (siteAttrs, siteName) = SitePlans.New(site, host.Id, Number(a["scale"]), (string?)a["name"]);
                        // Site attributes win. Only keys the site helper did not set are copied
                        // over from def. Each value is deep-cloned because a JsonNode can have
                        // just one parent.
                        foreach (var (key, value) in def.Where(pair => !siteAttrs.ContainsKey(pair.Key))) siteAttrs[key] = value?.DeepClone();
                        def = siteAttrs;
                        name = siteName;
                        break;
                    }
                    // A storey plan needs a storeyId that names an IfcBuildingStorey.
                    var storey = Spatial.Require(ctx.Model, (string?)a["storeyId"]!, "IfcBuildingStorey");

                    def["storeyId"] = storey.Id;
                    // Cut height is the argument or DefaultCut; a foundation plan replaces it
                    // below.
                    def["cutHeight"] = Number(a["cutHeight"]) ?? DefaultCut;

                    // A foundation plan cuts just below its storey, looks 3 m
                    // down, and shows the storey below alongside its own.
                    if (a["foundation"] is JsonValue f && f.TryGetValue(out bool foundation) && foundation)
                    {
                        def["foundation"] = true;
                        def["cutHeight"] = -0.5;
                        def["viewRange"] = new ViewRange(new RangeEdge("self", 0),
                            new RangeEdge("self", -3), new RangeEdge("self", -3)).ToJson();
                        // The storey shown with a foundation plan is the highest one strictly
                        // below this storey's elevation, with 1e-6 of tolerance. Example: with
                        // storeys at 0, 3 and 6, a foundation plan for 3 shows 0. With nothing
                        // below, no "storeys" entry is written.
                        var level = storey.Num("elevation");
                        if (Spatial.Storeys(ctx.Model).Where(x => x.Num("elevation") < level - 1e-6)
                            .OrderByDescending(x => x.Num("elevation")).FirstOrDefault() is { } below)
                            def["storeys"] = new StoreyDisplay("some", new HashSet<string> { below.Id }, false).ToJson();
                    }

                    // An unnamed storey plan takes the storey's name.
                    name = (string?)a["name"] ?? storey.Name;
                    // Orientation is stored only when an orientation object is passed and
                    // OrientationArg turns its angle or follow-UCS flag into a value.
                    if (a["orientation"] is JsonObject frame && OrientationArg(frame["angle"], frame[FollowUcs]) is { } orientation) def["orientation"] = orientation;
                    break;
                case "section":
                    // An "across" argument makes a section across an element. AcrossSections.Set
                    // writes its own attributes into def and returns the name.
                    if (a["across"] is not null)
                    {
                        if (a["scale"] is null) def["scale"] = 20;
                        name = AcrossSections.Set(ctx, def, a);
                        break;
                    }
                    // Same helper as view.setLine, called with true here and false there; it
                    // writes the section's path into def.
                    SectionPaths.Set(ctx.Model, ctx.Services, def, a, true);
                    if (Number(a["depth"]) is { } sDepth) def["depth"] = sDepth;
                    // Default names count the existing views of this kind. With two sections
                    // already, the new one is "Section 3".
                    name = (string?)a["name"] ?? $"Section {ctx.Model.OfClass(Class).Count(v => v.Str("kind") == "section") + 1}";
                    break;
                case "elevation":
                    // An elevation looks south unless told otherwise, and the direction must be
                    // one of Directions.
                    var direction = (string?)a["direction"] ?? "south";
                    if (!Directions.Contains(direction)) throw new CommandException("An elevation looks north, south, east or west.");
                    def["direction"] = direction;
                    // The name capitalises the direction: "east" gives "East elevation".
                    name = (string?)a["name"] ?? char.ToUpperInvariant(direction[0]) + direction[1..] + " elevation";
                    break;
                case "plane":
                    // A reference plane ignores the standard's default scale and uses the argument
                    // or 50.
                    def["scale"] = Number(a["scale"]) ?? 50;
                    // PlaneFrom supplies the plane's geometry keys; each value is deep-cloned
                    // before it joins def.
                    foreach (var (key, value) in PlaneFrom(ctx, a)) def[key] = value?.DeepClone();

                    if (Number(a["depth"]) is { } pDepth) def["depth"] = pDepth;
                    name = (string?)a["name"] ?? $"Plane {ctx.Model.OfClass(Class).Count(v => v.Str("kind") == "plane") + 1}";
                    break;
                case "3d":
                    // A 3D view has no scale, so the value set on the first line of def is
                    // dropped.
                    def.Remove("scale");
                    // A camera is stored when any camera argument is present; a section box only
                    // when it is an object.
                    if (a["camera"] is not null) def["camera"] = Camera(a["camera"]);
                    if (a["sectionBox"] is JsonObject) def["sectionBox"] = SectionBox(a["sectionBox"]);

                    name = (string?)a["name"] ?? $"3D view {ctx.Model.OfClass(Class).Count(v => v.Str("kind") == "3d") + 1}";
                    break;
                default:
                    throw new CommandException("A view is a plan, a section, an elevation, a reference plane or a 3D view.");
            }
            // Layer style overrides apply to every kind and replace any styleOverrides set above.
            if (a["layers"] is not null)
                def["styleOverrides"] = new JsonObject { ["layers"] = ViewStyles.LayersOf(a["layers"]) };
            // A storey plan whose storey has no plan yet is rehomed under it.
            // A site or foundation plan stays top-level.
            var rehomeStorey = kind == "plan" && def["site"] is null && !def.ContainsKey("foundation")
                && (string?)def["storeyId"] is { } rehome && StoreyPlans.Of(ctx.Model, rehome) is null
                ? rehome : null;
            // The rehome decision was made against the model before this view is added, so
            // StoreyPlans.Of saw only plans that already existed.
            var view = new Entity(ctx.NewId(), Class, name, def);
            ctx.Add(view);
            // Rehoming runs after ctx.Add, once the view's id is in the model.
            if (rehomeStorey is not null) StoreyPlans.Rehome(ctx, rehomeStorey, view.Id);

            return new JsonObject { ["id"] = view.Id };
        });

        // Related view features register their own commands and queries on the same registry.
        Insets.Register(r);
        Callouts.Register(r);
        ElementViews.Register(r);
        ShopDrawings.Register(r);
        ViewBoundaries.Register(r);
        ViewCrops.Register(r);
        ViewHiding.Register(r);
        QuickSelect.Register(r);
        SectionMarkers.Register(r);
        ElevationMarkers.Register(r);
        SectionHeads.Register(r);

        r.Command("view.updateAcross", "Move section", (ctx, a) =>
        {
            // A missing id becomes "" and fails here with the same message as a view of the wrong
            // type.
            var view = ctx.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("Not a section across an element.");
            if (view.Class != Class || !AcrossSections.Is(view)) throw new CommandException("Not a section across an element.");

            // A name that is still the derived default follows the move; a
            // renamed one is kept.
            var attrs = view.CloneAttrs();
            // Re-running Set with only the current across value yields the default name for the
            // section as it stands now.
            var derived = AcrossSections.Set(ctx, attrs, new JsonObject { ["across"] = view.Str("across") });
            var fields = new JsonObject();
            // Only station, marginA and marginB that the caller passed are applied. A key passed
            // as null is forwarded as null.
            foreach (var key in new[] { "station", "marginA", "marginB" })
                if (a.ContainsKey(key)) fields[key] = a[key]?.DeepClone();
            // Both Set calls write into the same cloned attrs; this second one returns the default
            // name for the moved section.
            var named = AcrossSections.Set(ctx, attrs, fields);

            // Example: a view still named with the old default takes the new default, while a view
            // the user renamed keeps its name.
            ctx.Replace(view.With(view.Name == derived ? named : view.Name, attrs));
            return null;
        });

        r.Command("view.setSite", "Site plan", (ctx, a) =>
        {
            // SitePlans.Set does its own checks and writes; this command only forwards the
            // arguments.
            SitePlans.Set(ctx, a);
            return null;
        });

        r.Command("view.fixPlane", "Sketch plane", (ctx, a) =>
        {
            var view = ctx.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("Not a view.");
            if (view.Class != Class) throw new CommandException("Not a view.");
            // The depth is optional; the command echoes the resulting originX and planeDepth to
            // the caller.
            var plane = FixElevationPlane(ctx, view, Number(a["depth"]));
            return new JsonObject { ["originX"] = plane.Num("originX"), ["planeDepth"] = plane.Num("planeDepth") };
        });

        r.Command("view.movePlane", "Move plane", (ctx, a) =>
        {
            var plane = ctx.Model.Get((string?)a["id"] ?? "");
            if (plane is null || plane.Class != Class || plane.Str("kind") != "plane") throw new CommandException("Not a reference plane.");

            // The new point is "by" moved along the plane's normal by "along". Example: by
            // (1,0,0), normal (0,1,0) and along 2 give (1,2,0).
            var point = Vec(a["by"]) + RefPlanes.Of(plane).Normal * (Number(a["along"]) ?? 0);
            // A pivot is used only when "about" is an array; otherwise fix stays null.
            var fix = a["about"] is JsonArray ? (Vec3?)Vec(a["about"]) : null;

            var attrs = plane.CloneAttrs();
            // RefPlanes.Moved returns the changed keys only; they are merged over the existing
            // attributes, with the turn defaulting to 0.
            foreach (var (key, value) in RefPlanes.Moved(plane, point, Number(a["turn"]) ?? 0, fix))
                attrs[key] = value?.DeepClone();

            ctx.Replace(plane.With(default, attrs));
            return null;
        });

        r.Command("view.setCamera", "View camera", (ctx, a) =>
        {
            var id = (string?)a["id"] ?? "";
            // The id "3d" names the project's own 3D view, which is not a saved entity and so has
            // nowhere to store a camera.
            if (id == "3d") throw new CommandException("The project's 3D view keeps no camera: save it as a 3D view of its own first.");
            var v = ctx.Model.Get(id);
            if (v is null || v.Class != Class || v.Str("kind") != "3d") throw new CommandException("Not a 3D view.");

            var attrs = v.CloneAttrs();
            attrs["camera"] = Camera(a["camera"]);
            ctx.Replace(v.With(default, attrs));
            return null;
        });

        r.Command("view.setSectionBox", "Section box", (ctx, a) =>
        {
            var id = (string?)a["id"] ?? "";
            if (id == "3d") throw new CommandException("The project's 3D view keeps no section box: save it as a 3D view of its own first.");
            var v = ctx.Model.Get(id);
            if (v is null || v.Class != Class || v.Str("kind") != "3d") throw new CommandException("Not a 3D view.");

            var attrs = v.CloneAttrs();
            // A missing or non-object box clears the section box instead of failing.
            if (a["box"] is JsonObject) attrs["sectionBox"] = SectionBox(a["box"]);
            else attrs.Remove("sectionBox");

            ctx.Replace(v.With(default, attrs));
            return null;
        });

        r.Command("view.duplicate", "Duplicate view", (ctx, a) =>
        {
            var id = (string?)a["id"] ?? throw new CommandException("Which view?");
            // Detailing is carried only for a JSON boolean true. The reply lists the annotations
            // copied along with the new view.
            var (copy, carried) = Duplicate(ctx, id, (string?)a["name"], (string?)a["discipline"], a["withDetailing"] is JsonValue d && d.TryGetValue(out bool detailing) && detailing);
            return new JsonObject { ["id"] = copy.Id, ["annotations"] = carried };
        });

        r.Command("view.setLine", "Move section", (ctx, a) =>
        {
            var v = ctx.Model.Get((string?)a["id"] ?? "");
            if (v is null || v.Class != Class || v.Str("kind") != "section") throw new CommandException("Not a section.");
            var attrs = v.CloneAttrs();
            // false here where view.create passes true; the section path is rewritten on a clone
            // of the existing attributes.
            SectionPaths.Set(ctx.Model, ctx.Services, attrs, a, false);
            ctx.Replace(v.With(default, attrs));
            return null;
        });

        r.Query("view.range", (q, a) =>
        {
            // Find is used rather than Model.Get, as in view.drawing where ids of the form "plan:"
            // plus a storey id are passed to it. Anything that is not a plan returns null.
            var view = Find(q.Model, (string?)a["id"] ?? "");
            if (view is null || view.Str("kind") != "plan") return null;
            var cut = view.NumOrNull("cutHeight") ?? DefaultCut;
            // A plan without a stored viewRange gets the default built from its cut height;
            // "custom" tells the caller which case applied.
            var range = ViewRange.From(view.Attrs["viewRange"]) ?? ViewRanges.Default(cut);
            // The resolved range gives absolute cut, top, bottom and depth, and the problems are
            // judged on those values.
            var resolved = Range(q.Model, view);
            return new JsonObject
            {
                ["cutHeight"] = cut,
                ["range"] = range.ToJson(),
                ["custom"] = view.Attrs["viewRange"] is not null,
                ["resolved"] = new JsonObject { ["cut"] = resolved.Cut, ["top"] = resolved.Top, ["bottom"] = resolved.Bottom, ["depth"] = resolved.Depth },
                ["problems"] = new JsonArray(ViewRanges.Problems(resolved).Select(p => (JsonNode)p).ToArray())
            };
        });

        r.Command("view.setStoreys", "Storeys shown", (ctx, a) =>
        {
            var id = (string?)a["id"] ?? "";
            // The built-in "3d" view and saved 3D views keep their storey choice in a graphics
            // set, not in the view's "storeys" attribute.
            if (id == "3d" || ctx.Model.Get(id) is { } saved && saved.Class == Class && saved.Str("kind") == "3d")
            {
                var (set, write) = GraphicsSets.Target(ctx, id);
                SetStoreys3d(ctx, a, set, write);
                return null;
            }

            var v = ctx.Model.Get(id);
            if (v is null || v.Class != Class || v.Str("kind") != "plan") throw new CommandException("Not a plan or a 3D view.");
            // Site plans show every storey and take no storey selection.
            if (SitePlans.Of(v) is not null) throw new CommandException("A site plan shows every storey.");

            var shown = Views.StoreyDisplay.Of(v);
            // An omitted mode keeps the current one, so callers can change only the ids or the
            // halftone.
            var mode = (string?)a["mode"] ?? shown.Mode;
            if (!Views.StoreyDisplay.Modes.Contains(mode))
                throw new CommandException($"„{mode}” is not home, some or all.");

            // A passed "ids" array replaces the current set and drops non-string entries; no array
            // keeps the current set.
            var ids = a["ids"] is JsonArray picked
                ? picked.Select(n => (string?)n).OfType<string>().ToHashSet()
                : shown.Storeys.ToHashSet();
            // Every id is checked as a storey before the plan's own storey is removed.
            foreach (var other in ids) Spatial.Require(ctx.Model, other, "IfcBuildingStorey");
            // The plan's home storey is always shown, so it is never kept in the extra set.
            ids.Remove(v.Str("storeyId") ?? "");
            // Fading models is a permanent presentation property of the view,
            // like which storeys show: kept with them.
            var halftone = a["halftone"] is JsonValue h && h.TryGetValue(out bool fade) ? fade : shown.Halftone;

            var attrs = v.CloneAttrs();
            var display = new Views.StoreyDisplay(mode, ids, halftone);
            // The default display (home mode, no extra storeys, no halftone) is stored as the
            // absence of "storeys".
            if (display.Mode == "home" && display.Storeys.Count == 0 && !display.Halftone) attrs.Remove("storeys");
            else attrs["storeys"] = display.ToJson();
            ctx.Replace(v.With(default, attrs));
            return null;
        });

        r.Command("view.setUnderlay", "Reference level", (ctx, a) =>
        {
            var v = ctx.Model.Get((string?)a["id"] ?? "");
            if (v is null || v.Class != Class || v.Str("kind") != "plan") throw new CommandException("Not a plan view.");

            var attrs = v.CloneAttrs();
            // A non-empty storeyId sets the underlay; an empty or missing one removes it.
            if ((string?)a["storeyId"] is { Length: > 0 } under)
            {
                // The plan's own storey is refused before the storey check runs.
                if (under == v.Str("storeyId")) throw new CommandException("A plan cannot reference its own level.");
                attrs["underlay"] = Spatial.Require(ctx.Model, under, "IfcBuildingStorey").Id;
            }
            else attrs.Remove("underlay");

            ctx.Replace(v.With(default, attrs));
            return null;
        });

        r.Command("view.setOrientation", "Rotate view", (ctx, a) =>
        {
            var id = (string?)a["id"] ?? "";
            // A null frame means "no rotation"; for a saved plan it removes the stored
            // orientation.
            var frame = OrientationArg(a["angle"], a[FollowUcs]);

            Entity? view = ctx.Model.Get(id);
            if (view is not null && view.Class == Class)
            {
                // Orientable decides which saved views can turn; sections and elevations are
                // refused.
                if (!Orientable(view)) throw new CommandException("Only a plan is rotated: a section or an elevation looks where its line or side says.");

                var attrs = view.CloneAttrs();
                if (frame is null) attrs.Remove("orientation");
                else attrs["orientation"] = frame;
                ctx.Replace(view.With(default, attrs));
                return new JsonObject { ["id"] = view.Id };
            }

            // A storey's own plan: turning it stores a turned copy, rehomed
            // under its storey when the storey has no plan of its own yet.
            var origin = id.StartsWith("plan:", StringComparison.Ordinal) ? Find(ctx.Model, id) : null;
            if (origin is null) throw new CommandException("There is no such view.");
            // Clearing the rotation of a storey's own plan stores nothing and returns the same id.
            if (frame is null) return new JsonObject { ["id"] = id };

            var storeyId = origin.Str("storeyId")!;
            // Decided before ctx.Add, so the turned copy itself is not seen as the storey's plan.
            var rehome = StoreyPlans.Of(ctx.Model, storeyId) is null;

            var copy = origin.CloneAttrs();
            copy["orientation"] = frame;
            // The turned copy keeps the storey plan's name and attributes, with the orientation
            // added.
            var turned = new Entity(ctx.NewId(), Class, origin.Name, copy);
            ctx.Add(turned);
            if (rehome) StoreyPlans.Rehome(ctx, storeyId, turned.Id);

            return new JsonObject { ["id"] = turned.Id };
        });

        r.Command("view.setRange", "View range", (ctx, a) =>
        {
            var view = ctx.Model.Get((string?)a["id"] ?? "");
            if (view is null || view.Class != Class || view.Str("kind") != "plan") throw new CommandException("Not a plan.");
            if (SitePlans.Of(view) is not null) throw new CommandException("A site plan sees the whole model from above: it has no view range.");

            var attrs = view.CloneAttrs();
            if (a["reset"] is JsonValue on && on.TryGetValue(out bool reset) && reset) attrs.Remove("viewRange");
            else
            {
                // With no stored range, editing starts from a top at the storey above (offset 0)
                // and a bottom and depth at this storey (offset 0). NamedEdge keeps each edge the
                // caller did not pass.
                var edges = ViewRange.From(attrs["viewRange"]) ?? new ViewRange(new RangeEdge("above", 0), new RangeEdge("self", 0), new RangeEdge("self", 0));
                attrs["viewRange"] = new ViewRange(
                    NamedEdge(a["top"], edges.Top, ctx.Model),
                    NamedEdge(a["bottom"], edges.Bottom, ctx.Model),
                    NamedEdge(a["depth"], edges.Depth, ctx.Model)).ToJson();
            }
            // Cut height applies whether the range was reset or edited.
            if (Number(a["cutHeight"]) is { } cut) attrs["cutHeight"] = cut;
            if ((string?)a["look"] is { } look)
            {
                if (look is not ("up" or "down")) throw new CommandException("A plan is seen from above (down) or from below (up).");
                // Looking down is the default and is stored as the absence of "look"; only "up" is
                // written.
                if (look == "up") attrs["look"] = "up";
                else attrs.Remove("look");
            }
            // The written entity is kept so the problems are judged on the new attributes, as the
            // comment below says.
            var written = view.With(default, attrs);
            ctx.Replace(written);

            // Problems are judged on the view as just written.
            return new JsonObject { ["problems"] = new JsonArray(ViewRanges.Problems(Range(ctx.Model, written)).Select(p => (JsonNode)p).ToArray()) };
        });

        r.Command("view.penTable", "Pen table", (ctx, a) =>
        {
            var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
            var attrs = project.CloneAttrs();

            if (a["reset"] is JsonValue on && on.TryGetValue(out bool reset) && reset)
            {
                // A reset removes the custom table, so the default pen table applies again.
                attrs.Remove("penTable");
                ctx.Replace(project.With(default, attrs));
                return null;
            }

            var table = LineStyles.ReadTable(attrs["penTable"])
                ?? LineStyles.DefaultPenTable();
            // Pen and scale are truncated to int: a pen of 2.7 becomes 2. A missing scale becomes
            // 0, which IndexOf looks up in the table's scales.
            var pen = (int)(Number(a["pen"]) ?? 0);
            var at = table.Scales.ToList().IndexOf((int)(Number(a["scale"]) ?? 0));
            var mm = Number(a["width"]) ?? 0;
            if (pen < 1 || pen > 16) throw new CommandException("A pen is 1 to 16.");
            if (at < 0) throw new CommandException($"The pen table has scales {string.Join(", ", table.Scales.Select(s => "1:" + s))}.");
            // Widths must lie in (0, 10] mm; a missing width becomes 0 and is refused.
            if (mm <= 0 || mm > 10) throw new CommandException("A pen's width is more than 0 and at most 10 mm.");

            // Rows are copied into new lists so the edit does not touch the table that was read.
            // Example: pen 3 at the second scale sets widths[2][1].
            var widths = table.Widths.Select(row => row.ToList()).ToList();
            widths[pen - 1][at] = mm;
            attrs["penTable"] = LineStyles.ToJson(new LineStyles.PenTable(table.Scales,
                widths.Select(row => (IReadOnlyList<double>)row).ToList()));

            ctx.Replace(project.With(default, attrs));
            return null;
        });

        // Each entry falls back to a default when the project or its attribute is absent; the
        // patterns list adds the drafting book's line type names to the built-in patterns.
        r.Query("view.objectStyles", (q, _) => new JsonObject
        {
            ["objectStyles"] = Spatial.Project(q.Model)?.Attrs["objectStyles"]?.DeepClone() ?? new JsonObject(),
            ["penTable"] = LineStyles.ToJson(LineStyles.ReadTable(Spatial.Project(q.Model)?.Attrs["penTable"])
                ?? LineStyles.DefaultPenTable()),
            ["customTable"] = Spatial.Project(q.Model)?.Attrs["penTable"] is not null,
            ["hiddenLines"] = Spatial.Project(q.Model)?.Attrs["viewDefaults"]?["hiddenLines"]?.DeepClone() ?? new JsonObject(),
            ["levelMark"] = new JsonObject { ["style"] = LevelMark(Spatial.Project(q.Model)).Style, ["size"] = LevelMark(Spatial.Project(q.Model)).Size },
            ["categories"] = new JsonArray(LineStyles.Categories.Select(c => (JsonNode)c).ToArray()),
            ["roles"] = new JsonArray(LineStyles.Roles.Select(c => (JsonNode)c).ToArray()),
            ["patterns"] = new JsonArray(LineStyles.Patterns.Concat(DraftingResources.Book(q.Model).LineTypes?.Select(l => l.Name) ?? []).Select(c => (JsonNode)c).ToArray())
        });

        // The category style, the level marker and the hidden-line default are independent parts
        // of one call; any combination may be passed and all are written in one replace.
        r.Command("view.objectStyle", "Object styles", (ctx, a) =>
        {
            var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
            var attrs = project.CloneAttrs();

            if ((string?)a["category"] is { } category)
            {
                var role = (string?)a["role"] ?? "";
                if (!LineStyles.Categories.Contains(category) || !LineStyles.Roles.Contains(role))
                    throw new CommandException("An object style is a category and a role (cut, separation: the lines between layers, projection, hidden, overhead, beyond).");
                var styles = attrs["objectStyles"] as JsonObject ?? new JsonObject();
                var row = styles[category] as JsonObject ?? new JsonObject();
                // Passing a spec sets the style for this role; omitting it removes the role's
                // style.
                if (a["spec"] is JsonObject spec)
                {
                    // A pattern must be a built-in one, matched with the default comparer, or a
                    // drafting line type name, matched ignoring case.
                    if ((string?)spec["pattern"] is { } pattern
                        && !LineStyles.Patterns.Contains(pattern)
                        && !Standards.LineTypeNames(DraftingResources.Book(ctx.Model)).Contains(pattern, StringComparer.OrdinalIgnoreCase))
                        throw new CommandException($"„{pattern}” is not a line pattern.");
                    // The pen is range-checked only; a fractional pen inside 1 to 16 is stored as
                    // given.
                    if (Number(spec["pen"]) is { } pen && (pen < 1 || pen > 16))
                        throw new CommandException("A pen is 1 to 16.");
                    row[role] = spec.DeepClone();
                }
                else row.Remove(role);

                // Empty rows and an empty objectStyles object are removed instead of being stored
                // empty.
                if (row.Count > 0) styles[category] = row;
                else styles.Remove(category);
                if (styles.Count > 0) attrs["objectStyles"] = styles;
                else attrs.Remove("objectStyles");
            }

            // Level markers are a project-wide drawing setting.
            if (a["levelMark"] is JsonObject level)
            {
                // Style and size each fall back to the project's current level marker, so either
                // can change alone.
                var style = (string?)level["style"] ?? LevelMark(project).Style;
                if (!LevelMarkStyles.Contains(style))
                    throw new CommandException("A level marker is an open, half or filled triangle, or a tick.");
                var size = Number(level["size"]) ?? LevelMark(project).Size;
                if (size is < 1 or > 20)
                    throw new CommandException("A level marker is 1 to 20 mm on paper.");

                // Other keys under viewDefaults are kept; the hidden-lines step below reads back
                // this same object, so both edits survive one call.
                var keep = attrs["viewDefaults"] as JsonObject ?? new JsonObject();
                keep["levelMark"] = new JsonObject { ["style"] = style, ["size"] = size };
                attrs["viewDefaults"] = keep;
            }

            if ((string?)a["kind"] is { } viewKind)
            {
                // Any mode other than "show" or "hide", including none, removes the kind's entry.
                var mode = (string?)a["hiddenLines"];
                // Per view kind, whether hidden lines draw; other keys under
                // viewDefaults are kept as they are.
                var defaults = attrs["viewDefaults"] as JsonObject ?? new JsonObject();
                var hidden = defaults["hiddenLines"] as JsonObject ?? new JsonObject();
                // The view kind is not checked against the known kinds, so any key can be written
                // here.
                if (mode is "show" or "hide") hidden[viewKind] = mode;
                else hidden.Remove(viewKind);
                defaults["hiddenLines"] = hidden;
                attrs["viewDefaults"] = defaults;
            }

            // The project is replaced once, after all the parts of the call have been applied.
            ctx.Replace(project.With(default, attrs));
            return null;
        });

        r.Query("view.drawing", (q, a) =>
        {
            // A bare storeyId is turned into that storey's "plan:" id.
            var id = (string?)a["id"] ?? ((string?)a["storeyId"] is { } sid ? "plan:" + sid : "");
            var view = Find(q.Model, id) ?? throw new CommandException("There is no such view.");
            // Temporary hiding is taken from the query's arguments and applied to the view before
            // the drawing is built.
            return Drawing(q, ViewHiding.Temporary(q.Model, view, a));
        });
    }
}
