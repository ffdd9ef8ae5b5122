/*
 * Moves a project's drafting standards in and out as one JSON library file, and registers the
 * queries and commands that read, compare, edit and import them. Export gathers the drafting book,
 * the hatch pattern text, the symbol definitions, the symbol slots and the project's object
 * styles, pen table and dimension rules. Compare and Rows lay a file against the project as
 * Absent, Same or Conflicting rows, and Import applies the verdicts the caller gave through
 * LibraryMerge.Decide. Line types have their own path: LinFile parses .lin text, OwnName renames
 * entries away from built-in names, and ImportLin merges them. Every write changes the attributes
 * taken from the project entity with CloneAttrs and hands them to ctx.Replace, and the drafting
 * book is always passed through Standards.Read and Standards.ToJson before it is stored.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Import;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The drafting standards, sent around as what they are — a document, not a scattering of style records.</summary>
public static class StandardsLibrary {
    /// <summary>
    /// Format tag given to LibraryFile.Of through Spec, which Export and ReadFile both use, so a
    /// file written here is read back under the same tag.
    /// </summary>
    public const string FileFormat = "zensaren-standards";
    public const int FileVersion = 1;

    /// <summary>The project the standards live on.</summary>
    static Entity Project(IModelView m) =>
        Spatial.Project(m) ?? throw new CommandException("The model has no project.");

    /// <summary>Hands the whole book to the project, keeping what nobody sent.</summary>
    static void WriteBook(ICommandContext ctx, JsonObject raw) {
        // The project is fetched from ctx.Model on each call, and its other attributes carry over
        // unchanged; only the "drafting" key is replaced.
        Entity project = Project(ctx.Model);
        JsonObject a = project.CloneAttrs();
        // raw goes through Standards.Read and back out through Standards.ToJson, so what is stored
        // is the result of that round trip, not raw as the caller built it.
        a["drafting"] = Standards.ToJson(Standards.Read(raw));
        ctx.Replace(project.With(attrs: a));
    }

    /// <summary>
    /// The stored form of a line type gives id and name the def's Name alike, which is why Import
    /// sets a renamed lineType copy's id to its new name; the description key is left out when it
    /// is null.
    /// </summary>
    static JsonObject LineTypeJson(LineTypeDef l) {
        JsonObject o = new() { ["id"] = l.Name, ["name"] = l.Name, ["dashes"] = new JsonArray([.. l.Dashes.Select(d => (JsonNode)d)]) };
        if (l.Description != null) o["description"] = l.Description;
        return o;
    }

    /// <summary>Dashes read as made — a typing mistake is still the drafter's line type, not Zensaren's silent repair.</summary>
    static double[] CheckDashes(JsonNode? n) {
        // Anything that is not an array of 2 to 24 entries is refused; for example [6] and a
        // 25-item array both throw.
        if (n is not JsonArray a || a.Count is < 2 or > 24) throw new CommandException("A line type is dashes and gaps (mm), two to 24 of them.");
        // A non-number entry becomes NaN instead of throwing here, so the range check below
        // rejects it.
        double[] d = [.. a.Select(x => Json.Number(x) ?? double.NaN)];
        // Both bounds are open: 0 and 100 fail, while 0.5 and 99.9 pass. The negated comparisons
        // are what make NaN fail, since NaN > 0 is false.
        if (d.Any(x => !(x > 0) || !(x < 100))) throw new CommandException("Each dash and gap is above 0 and under 100 mm.");
        return d;
    }

    /// <summary>Everything that points at a name says the new one; where the name is gone, layers say "no line type" and the rest fall back to a default.</summary>
    static void Repoint(ICommandContext ctx, JsonObject raw, string from, string? to) {
        // raw is the book JSON being built and is edited in place, so the caller's later WriteBook
        // stores these changes. Matching ignores case, and when to is null a layer's lineType
        // becomes JSON null.
        foreach (JsonObject l in (raw["layers"] as JsonArray ?? []).OfType<JsonObject>())
            if (string.Equals((string?)l["lineType"], from, StringComparison.OrdinalIgnoreCase)) l["lineType"] = to;
        // An axis style whose line type is removed falls back to "dashdot".
        foreach (JsonObject a in (raw["axisStyles"] as JsonArray ?? []).OfType<JsonObject>())
            if (string.Equals((string?)a["lineType"], from, StringComparison.OrdinalIgnoreCase)) a["lineType"] = to ?? "dashdot";
        // Draft layers and object styles live on the project's own attributes, not in the book, so
        // they are changed here and written with their own Replace.
        Entity project = Project(ctx.Model);
        JsonObject p = project.CloneAttrs();
        if (p["draftLayers"] is JsonArray layers)
            foreach (JsonObject d in layers.OfType<JsonObject>())
                if (string.Equals((string?)d["lineType"], from, StringComparison.OrdinalIgnoreCase)) d["lineType"] = to ?? "continuous";
        // Object styles are walked two levels deep, from each group to each rule, and only a rule
        // whose "pattern" names the line type is touched.
        if (p["objectStyles"] is JsonObject os)
            foreach (var (_, v) in os)
                if (v is JsonObject c) foreach (var (_, r) in c)
                        if (r is JsonObject rule && string.Equals((string?)rule["pattern"], from, StringComparison.OrdinalIgnoreCase)) {
                            // On removal the pattern key is dropped entirely instead of being set
                            // to a fallback name.
                            if (to == null) rule.Remove("pattern");
                            else rule["pattern"] = to;
                        }
        // This Replace comes before the caller's WriteBook, which fetches the project again
        // through Project(ctx.Model) instead of reusing this entity.
        ctx.Replace(project.With(attrs: p));
    }

    // ---- the file: everything on the project that says what the drawing looks like ----

    /// <summary>The project's standards as a file: the drafting book, the hatch patterns, the symbols and their slots, and the
    /// project's object styles, pen table and dimension rules.</summary>
    public static JsonObject Export(IModelView m, string? name) {
        Entity project = Project(m);
        JsonObject b = new();
        // An empty or null name leaves the "name" key out, and standards.readPack then reports a
        // null name.
        if (name is { Length: > 0 }) b["name"] = name;
        // The book comes from DraftingResources.Book, the same source that setLineType and Compare
        // read.
        b["drafting"] = Standards.ToJson(DraftingResources.Book(m));
        // Hatch patterns are carried as their text, copied verbatim; an empty string means there
        // are none, and the key is omitted.
        string patterns = project.Str("hatchPatterns") ?? "";
        if (patterns.Length > 0) b["hatchPatterns"] = patterns;
        // The project's symbols, as they are drawn, in order of name.
        var symbols = m.OfClass("ZensarenSymbol").OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Each "def" is deep-cloned because a JsonNode that already sits under the entity's
        // attributes cannot be placed in a second parent.
        if (symbols.Count > 0) b["symbols"] = new JsonArray(symbols.Select(e =>
            (JsonNode)new JsonObject { ["name"] = e.Name, ["def"] = e.Attrs["def"]?.DeepClone() }).ToArray());
        // Project slot values are either built-in symbol names or, as Import writes them, symbol
        // entity ids. Symbols.NameOf turns the ids back into names, so the file means the same
        // thing in another project, where Import resolves each name to that project's id.
        if (project.Attrs["symbolSlots"] is JsonObject slots) b["symbolSlots"] = new JsonObject(
            slots.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)(BuiltinSymbols.Is((string?)kv.Value) ? (string?)kv.Value
                                                                           : Symbols.NameOf(m, (string?)kv.Value)))));
        if (project.Attrs["objectStyles"] is JsonObject os) b["objectStyles"] = os.DeepClone();
        if (project.Attrs["penTable"] is JsonObject pt) b["penTable"] = pt.DeepClone();
        if (project.Attrs["dimensionRules"] is JsonObject dr) b["dimensionRules"] = dr.DeepClone();
        // LibraryFile.Write wraps the body with the format spec and a source taken from the model;
        // ReadFile takes the body back out through Root.
        return LibraryFile.Write(Spec, b, LibraryFile.SourceOf(m));
    }

    /// <summary>The format the standards files are written and read in.</summary>
    public static LibraryFile.Spec Spec => LibraryFile.Of(FileFormat);

    /// <summary>
    /// Every reader of a standards file goes through here: the standards.readPack query, the
    /// standards.importFrom command and the registered library format all get the body that Export
    /// built.
    /// </summary>
    static JsonObject ReadFile(string text) => LibraryFile.Read(text, Spec).Root;

    /// <summary>The file's entries as merge rows, each against the project's own — what shows in the menu, before anything is written.</summary>
    static List<LibraryMerge.Row> Rows(IModelView m, JsonObject file) =>
        Compare(m, file).Select(e => new LibraryMerge.Row(e.kind + ":" + e.id, e.kind, e.name,
            !e.exists ? LibraryMerge.Match.Absent : e.same ? LibraryMerge.Match.Same : LibraryMerge.Match.Conflicting)).ToList();

    /// <summary>
    /// The key is the kind and the id joined by a colon, for example "layer:A-WALL". Not found
    /// gives Absent, found and equal gives Same, and found but different gives Conflicting.
    /// Import's Choose builds its row here, so its keys match those that Rows offered the caller.
    /// </summary>
    static LibraryMerge.Row Row(string kind, string id, string name, bool exists, bool same) =>
        new(kind + ":" + id, kind, name, !exists ? LibraryMerge.Match.Absent : same ? LibraryMerge.Match.Same : LibraryMerge.Match.Conflicting);

    /// <summary>A .lin's line types against the project's — the menu's rows before anything is written; a file's name the library
    /// answers to is its own, and a name the same is the same line type whoever sent it.</summary>
    static List<LibraryMerge.Row> LinRows(IModelView m, string text) {
        // A project without its own line types compares against an empty list, so every file entry
        // shows as Absent.
        var own = DraftingResources.Book(m).LineTypes ?? [];
        // Parsing uses scale 1 and no skipped list, unlike standards.readLin, which honours a
        // units argument and reports skipped entries.
        return LinFile.Parse(text, 1, null).Select(l => {
            // The lookup uses the renamed form, so a file entry that clashes with a built-in is
            // compared against an earlier "(file)" import and not against the built-in.
            string name = OwnName(l.Name);
            LineTypeDef? have = own.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // The row's key stays the file's own name, while the name shown is the renamed one.
            // Dashes match only when every value is exactly equal and in the same order.
            return new LibraryMerge.Row(l.Name, "lineType", name, have == null ? LibraryMerge.Match.Absent
                : have.Dashes.SequenceEqual(l.Dashes) ? LibraryMerge.Match.Same : LibraryMerge.Match.Conflicting, ["dashes"]);
        }).ToList();
    }

    /// <summary>Zensaren's own patterns answer to their own names — a file's DASHED is a different line type under it, never a replacement.</summary>
    static string OwnName(string name) =>
        Standards.LineTypes.Contains(name, StringComparer.OrdinalIgnoreCase) || LineStyles.Patterns.Contains(name, StringComparer.OrdinalIgnoreCase)
            ? name + " (file)" : name;

    /// <summary>Every chosen thing against the project, in order — a drop-down of rows and verdicts before anything is written.</summary>
    static List<(string kind, string id, string name, bool exists, bool same)> Compare(IModelView m, JsonObject file) {
        // Rows come out in a fixed order: the nine book lists in the order of Lists, then hatch
        // patterns, then symbols.
        var rows = new List<(string kind, string id, string name, bool exists, bool same)>();
        // Both sides go through Standards.ToJson first, so DeepEquals compares like with like.
        var theirs = Standards.ToJson(Standards.Read(file["drafting"]));
        var mine = Standards.ToJson(DraftingResources.Book(m));
        foreach (var (kind, field) in Lists) {
            foreach (JsonObject item in (theirs[field] as JsonArray ?? []).OfType<JsonObject>()) {
                // An entry is identified by its id, else its name, else the empty string; the
                // project side uses the same fallback and matches without regard to case.
                string id = (string?)item["id"] ?? (string?)item["name"] ?? "";
                JsonObject? have = (mine[field] as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(
                    x => string.Equals((string?)x["id"] ?? (string?)x["name"], id, StringComparison.OrdinalIgnoreCase));
                // Tag rules are shown as "class: when → tagType" instead of by name.
                string name = kind == "tagRule" ? $"{(string?)item["class"]}: {(string?)item["when"]} → {(string?)item["tagType"]}" : (string?)item["name"] ?? id;
                // same compares the whole object, so any differing field, even one the user never
                // sees, makes the row Conflicting.
                rows.Add((kind, id, name, have != null, have != null && JsonNode.DeepEquals(have, item)));
            }
        }
        // Hatch patterns are compared by their written form.
        IReadOnlyList<Zensaren.Drawing.Hatch.HatchPattern> ownPatterns = DraftingResources.Patterns(m);
        string pat = (string?)file["hatchPatterns"] ?? "";
        if (pat.Length > 0) foreach (var np in Zensaren.Drawing.Hatch.Pat.Parse(pat).Patterns) {
            var have = ownPatterns.FirstOrDefault(x => string.Equals(x.Name, np.Name, StringComparison.OrdinalIgnoreCase));
            // Two patterns count as the same when each, serialized alone, gives identical text.
            rows.Add(("pattern", np.Name, np.Name, have != default,
                have != default && Zensaren.Drawing.Hatch.Pat.Serialize([have]) == Zensaren.Drawing.Hatch.Pat.Serialize([np])));
        }
        // The symbols the file sends, against the project's: the same definition, or a different one that is a choice to make.
        if (file["symbols"] is JsonArray syms) foreach (JsonObject s in syms.OfType<JsonObject>()) {
            string name = (string?)s["name"] ?? "";
            // The first project symbol whose name matches, ignoring case, stands for the project's
            // side.
            var have = m.OfClass("ZensarenSymbol").FirstOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // A symbol is the same only when both definitions parse through SymbolDef.From and
            // their re-serialized forms are equal; if either fails to parse, an existing symbol
            // shows as Conflicting.
            rows.Add(("symbol", name, name, have != null, have != null
                                                            && SymbolDef.From(have.Attrs["def"]) is { } ours && SymbolDef.From(s["def"]) is { } sent
                                                            && JsonNode.DeepEquals(ours.ToJson(), sent.ToJson())));
        }
        return rows;
    }

    /// <summary>A name and id behind every one the project already has — none of the theirs is covered up, and a name stays
    /// unique, as the drawing asks of it.</summary>
    static (string id, string name) Free(JsonArray list, string? id, string name) {
        // Missing ids and names count as the empty string, so they never block a numbered
        // candidate.
        var ids = list.OfType<JsonObject>().Select(x => (string?)x["id"] ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
        var names = list.OfType<JsonObject>().Select(x => (string?)x["name"] ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The loop tries n = 2, 3, … until both the id and the name are free. For example, id
        // "hidden" and name "Hidden", with "Hidden (2)" already taken, give ("hidden-3", "Hidden
        // (3)").
        for (int n = 2; ; n++)
            if (!ids.Contains($"{id}-{n}") && !names.Contains($"{name} ({n})")) return ($"{id}-{n}", $"{name} ({n})");
    }

    /// <summary>
    /// Queries only read q.Model; commands change the project through ctx, by way of WriteBook or
    /// ctx.Replace.
    /// </summary>
    public static void Register(IModuleRegistry r) {
        r.Query("standards.lineTypes", (q, _) => {
            // The built-ins are the union of both name lists with exact-case duplicates dropped,
            // and "continuous" and "solid" are left out by exact match. Each name's dashes come
            // from Dashes.Of.
            JsonArray builtin = new([.. Standards.LineTypes.Concat(LineStyles.Patterns).Distinct().Where(n => n is not ("continuous" or "solid"))
                .Select(n => (JsonNode)new JsonObject { ["name"] = n, ["dashes"] = new JsonArray([.. Dashes.Of(n).Select(d => (JsonNode)d)]) })]);
            // The project's own line types, in stored order and in the shape LineTypeJson gives
            // them.
            JsonArray own = new([.. (DraftingResources.Book(q.Model).LineTypes ?? []).Select(l => (JsonNode)LineTypeJson(l))]);
            return new JsonObject { ["builtin"] = builtin, ["own"] = own };
        });
        r.Command("standards.setLineType", "Line type", (ctx, a) => {
            string? raw = ((string?)a["name"])?.Trim();
            // The name is trimmed and must then be 1 to 64 characters long.
            string name = raw is { Length: > 0 and <= 64 } ? raw : throw new CommandException("A line type needs a name (64 characters at most).");
            string? given = ((string?)a["newName"])?.Trim();
            // A blank or over-long newName is treated as no rename, and the line type keeps its
            // name.
            string newName = given is { Length: > 0 and <= 64 } ? given : name;
            // Both the old and the new name are checked, so a built-in can be neither edited nor
            // taken as a rename target.
            foreach (string n in new[] { name, newName })
                if (Standards.LineTypes.Contains(n, StringComparer.OrdinalIgnoreCase) || LineStyles.Patterns.Contains(n, StringComparer.OrdinalIgnoreCase))
                    throw new CommandException("„" + n + "” is one of Zensaren's own line types.");
            JsonObject d = Standards.ToJson(DraftingResources.Book(ctx.Model));
            JsonArray list = d["lineTypes"] as JsonArray ?? new JsonArray();
            // mine is null when the name is new, and the command then creates the entry.
            JsonObject? mine = list.OfType<JsonObject>().FirstOrDefault(x => string.Equals((string?)x["name"], name, StringComparison.OrdinalIgnoreCase));
            // Only a real rename checks for a clash, since a kept name would otherwise match the
            // entry itself.
            if (newName != name && list.OfType<JsonObject>().Any(x => string.Equals((string?)x["name"], newName, StringComparison.OrdinalIgnoreCase)))
                throw new CommandException("There is a line type „" + newName + "” already.");
            // Dashes given in the call replace the old ones. Otherwise the existing entry's dashes
            // are checked again and reused, and a new entry without dashes is refused.
            double[] dashes = a["dashes"] != null ? CheckDashes(a["dashes"])
                : mine?["dashes"] is JsonArray m ? CheckDashes(m) : throw new CommandException("A new line type needs its dashes.");
            // A non-blank description replaces the old one; otherwise the existing description, if
            // any, is kept.
            JsonNode v = LineTypeJson(new LineTypeDef(newName, newName, dashes, ((string?)a["description"])?.Trim() is { Length: > 0 } description ? description : (string?)mine?["description"]));
            // An edited entry keeps its position, so renaming does not reorder the library.
            if (mine != null) list[list.IndexOf(mine)] = v; else list.Add(v);
            d["lineTypes"] = list;
            // References move to newName, in d and on the project, before WriteBook stores d, so
            // the layers and axis styles in the written book already carry the new name.
            if (newName != name) Repoint(ctx, d, name, newName);
            WriteBook(ctx, d);
            return new JsonObject { ["name"] = newName };
        });
        r.Command("standards.removeLineType", "Remove line type", (ctx, a) => {
            // Matching ignores case, like every other line type lookup here.
            string name = (string?)a["name"] ?? throw new CommandException("Which line type?");
            JsonObject d = Standards.ToJson(DraftingResources.Book(ctx.Model));
            JsonArray list = d["lineTypes"] as JsonArray ?? new JsonArray();
            if (!list.OfType<JsonObject>().Any(x => string.Equals((string?)x["name"], name, StringComparison.OrdinalIgnoreCase)))
                throw new CommandException("The project has no such line type.");
            // The surviving entries are deep-cloned because nodes still held by list cannot be
            // added to a new JsonArray; System.Text.Json throws for a node that already has a
            // parent.
            d["lineTypes"] = new JsonArray(list.OfType<JsonObject>().Where(x => !string.Equals((string?)x["name"], name, StringComparison.OrdinalIgnoreCase))
                .Select(x => (JsonNode)x.DeepClone()).ToArray());
            // With null, Repoint clears layer references and sends axis styles, draft layers and
            // object-style patterns to their fallbacks.
            Repoint(ctx, d, name, null);
            WriteBook(ctx, d);
            return null;
        });
        r.Query("standards.readLin", (q, a) => {
            // LinFile.Parse fills this list with entries it could not read, and it is returned so
            // the user sees what was left out.
            List<string> skipped = [];
            var reads = LinFile.Parse((string?)a["text"] ?? "", UnitScale(a), skipped);
            var own = DraftingResources.Book(q.Model).LineTypes ?? [];
            return new JsonObject {
                ["lineTypes"] = new JsonArray(reads.Select(l => {
                    // exists and same compare against the project's entry under OwnName, which is
                    // the name ImportLin would write; builtin, though, tests the file's own name.
                    LineTypeDef? have = own.FirstOrDefault(x => x.Name.Equals(OwnName(l.Name), StringComparison.OrdinalIgnoreCase));
                    return (JsonNode)new JsonObject { ["name"] = l.Name, ["description"] = l.Description, ["complex"] = l.Complex,
                        ["builtin"] = Standards.LineTypes.Contains(l.Name, StringComparer.OrdinalIgnoreCase) || LineStyles.Patterns.Contains(l.Name, StringComparer.OrdinalIgnoreCase),
                        ["dashes"] = new JsonArray([.. l.Dashes.Select(d => (JsonNode)d)]),
                        ["exists"] = have != null, ["same"] = have != null && have.Dashes.SequenceEqual(l.Dashes) };
                }).ToArray()),
                ["skipped"] = new JsonArray([.. skipped.Select(s => (JsonNode)s)]) };
        });
        r.Command("standards.importLin", "Import line types", (ctx, a) => {
            // A "names" array limits the import to those file names, ignoring case and any
            // non-string items; with no array, every line type in the file is imported.
            HashSet<string>? only = a["names"] is JsonArray p ? p.Select(x => (string?)x).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase) : null;
            return ImportLin(ctx, (string?)a["text"] ?? "", UnitScale(a), a["choices"] as JsonObject, (string?)a["all"], only);
        });
        r.Query("standards.exportLin", (q, a) => {
            HashSet<string>? only = a["names"] is JsonArray n ? n.Select(x => (string?)x).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase) : null;
            // Only entries from the book's lineTypes list are written, and a filter that names
            // none of them throws.
            var rows = DraftingResources.Book(q.Model).LineTypes?.Where(l => only == null || only.Contains(l.Name)).ToList() ?? [];
            if (rows.Count == 0) throw new CommandException("The project has no line types of its own to write.");
            // LinFile.Write gets the name, description and dashes; no id is passed, since the
            // stored id equals the name.
            return new JsonObject { ["text"] = LinFile.Write(rows.Select(l => (l.Name, l.Description, l.Dashes))), ["file"] = "zensaren.lin" };
        });
        r.Query("standards.export", (q, a) => {
            JsonObject json = Export(q.Model, (string?)a["name"]);
            // The file name is the given name plus the extension, or a fixed default when no name
            // is given.
            return new JsonObject { ["text"] = json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                ["file"] = (string?)a["name"] is { Length: > 0 } n ? n + ".lapinstandards" : "standards.lapinstandards" };
        });
        r.Query("standards.readPack", (q, a) => {
            JsonObject file = ReadFile((string?)a["text"] ?? "");
            return new JsonObject {
                ["name"] = (string?)file["name"],
                ["entries"] = new JsonArray(Compare(q.Model, file).Select(e => (JsonNode)new JsonObject {
                    ["kind"] = e.kind, ["id"] = e.id, ["name"] = e.name, ["exists"] = e.exists, ["same"] = e.same }).ToArray()),
                ["options"] = file["objectStyles"] != null || file["penTable"] != null || file["symbolSlots"] != null || file["dimensionRules"] != null };
        });
        r.Command("standards.importFrom", "Import drafting standards", (ctx, a) => {
            JsonObject file = ReadFile((string?)a["text"] ?? "");
            // options counts only when it is a JSON boolean true; a string "true" or a number
            // leaves it false.
            return Import(ctx, file, a["choices"] as JsonObject, (string?)a["all"], a["options"] is JsonValue v && v.TryGetValue<bool>(out var o) && o);
        });
        // The generic library format always imports with options, so a file opened this way also
        // brings its settings, object styles, pen table, dimension rules and symbol slots.
        r.Service<ILibraryFormat>(new LibraryFormat(Spec,
            (q, text) => Rows(q.Model, ReadFile(text)),
            (ctx, text, choices, all) => Import(ctx, ReadFile(text), choices, all, true)));
        // The .lin format reads and imports at scale 1 with no name filter, leaving the choices
        // and all verdicts to decide each entry.
        r.Service<ILibraryFormat>(new LibraryFormat(LibraryFile.Of("autocad-lin"),
            (q, text) => LinRows(q.Model, text),
            (ctx, text, choices, all) => ImportLin(ctx, text, 1, choices, all, null)));

        // A .lin written in inches is scaled to millimetres.
        static double UnitScale(JsonObject args) {
            string? u = (string?)args["units"];
            // Only these exact lower-case spellings select inches (1 in = 25.4 mm); anything else,
            // null included, gives scale 1.
            return u is "in" or "inch" or "inches" ? 25.4 : 1;
        }
    }

    /// <summary>A .lin's line types into the project's own library at the given unit scale; where names are given, only those.</summary>
    static JsonObject ImportLin(ICommandContext ctx, string text, double unit, JsonObject? choices, string? all,
                                IReadOnlySet<string>? only) {
        // The empty check runs before the name filter, so a filter that matches nothing still
        // writes the book back and returns an all-zero tally.
        List<LinFile.Read> reads = LinFile.Parse(text, unit, null);
        if (reads.Count == 0) throw new CommandException("The file has no line types Zensaren can read (a .lin file: *NAME, then A, dash, -gap, …).");
        JsonObject d = Standards.ToJson(DraftingResources.Book(ctx.Model));
        JsonArray list = d["lineTypes"] as JsonArray ?? [];
        var tally = new LibraryMerge.Tally();
        foreach (LinFile.Read l in reads) {
            if (only != null && !only.Contains(l.Name)) continue;
            string name = OwnName(l.Name);
            // The lookup uses the renamed name, so importing the same file again finds the earlier
            // import instead of adding a second copy.
            JsonObject? have = list.OfType<JsonObject>().FirstOrDefault(x => string.Equals((string?)x["name"], name, StringComparison.OrdinalIgnoreCase));
            JsonObject made = LineTypeJson(new LineTypeDef(name, name, l.Dashes, l.Description));
            // Equality is judged on dashes alone, so a changed description still counts as Same.
            // The verdict comes from choices or all through LibraryMerge.Decide.
            switch (LibraryMerge.Decide(new LibraryMerge.Row(l.Name, "lineType", name,
                have == null ? LibraryMerge.Match.Absent : JsonNode.DeepEquals(have["dashes"], made["dashes"]) ? LibraryMerge.Match.Same : LibraryMerge.Match.Conflicting), choices, all)) {
            case "add": list.Add(made); tally.Added++; break;
            case "same": tally.Kept++; break;
            case "skip": tally.Skipped++; break;
            case "both":
                // Free gives a numbered name such as "Name (2)", which serves as both id and name,
                // as LineTypeJson requires; the numbered id Free also returns is dropped.
                string nm = Free(list, name, name).name;
                list.Add(LineTypeJson(new LineTypeDef(nm, nm, l.Dashes, l.Description))); tally.Added++; tally.Renamed.Add(nm); break;
            // Any other verdict replaces the project's entry at its position with the file's.
            default: list[list.IndexOf(have!)] = made; tally.Updated++; break;
            }
        }
        d["lineTypes"] = list;
        // The whole list is written once after the loop, through the same Read and ToJson round
        // trip as every other book write.
        WriteBook(ctx, d);
        return tally.ToJson();
    }

    /// <summary>
    /// Pairs each row kind with the book field that holds that list; Compare and Import walk these
    /// nine pairs in this order.
    /// </summary>
    static readonly (string kind, string field)[] Lists = [("text", "textStyles"), ("dim", "dimStyles"), ("axis", "axisStyles"),
        ("tag", "tagTypes"), ("layer", "layers"), ("layerGroup", "layerGroups"), ("lineType", "lineTypes"), ("tagRule", "tagRules"), ("table", "tableStyles")];

    /// <summary>Everything the file asks for: the library installed behind what the project has not, under a name nothing of the
    /// project's is covered up by, and the drawing's standards themselves as the drafter asked.</summary>
    static JsonObject Import(ICommandContext ctx, JsonObject file, JsonObject? choices, string? all, bool withOptions) {
        // One entry's verdict, as the caller chose for it.
        string Choose(string kind, string id, bool exists = true, bool same = false)
            => LibraryMerge.Decide(Row(kind, id, id, exists, same), choices, all);

        // Counters summed over the book lists, the hatch patterns and the symbols.
        int added = 0, updated = 0, kept = 0, skipped = 0;
        List<string> renamed = [];
        // The file's book goes through Standards.Read and ToJson exactly as in Compare, so an
        // entry judged Same there is kept here.
        var theirs = Standards.ToJson(Standards.Read(file["drafting"]));
        JsonObject d = Standards.ToJson(DraftingResources.Book(ctx.Model));

        foreach (var (kind, field) in Lists) {
            JsonArray list = d[field] as JsonArray ?? [];
            foreach (JsonObject item in (theirs[field] as JsonArray ?? []).OfType<JsonObject>()) {
                string id = (string?)item["id"] ?? (string?)item["name"] ?? "";
                JsonObject? old = list.OfType<JsonObject>().FirstOrDefault(x =>
                    string.Equals((string?)x["id"] ?? (string?)x["name"], id, StringComparison.OrdinalIgnoreCase));
                // Entries the project lacks are added without consulting choices: a caller can
                // decline a conflicting entry but not a new one.
                if (old == null) { list.Add(item.DeepClone()); added++; continue; }
                // Identical entries are counted as kept and need no verdict.
                if (JsonNode.DeepEquals(old, item)) { kept++; continue; }
                // Choose only runs for conflicts, so its row always says the entry exists and
                // differs.
                switch (Choose(kind, id, same: false)) {
                    case "skip": skipped++; break;
                    case "both":
                        JsonObject copy = (JsonObject)item.DeepClone();
                        // Free numbers the copy past everything in the list, including copies
                        // added earlier in this same loop.
                        var (newId, newName) = Free(list, id, (string?)item["name"] ?? id);
                        // Line types keep their id equal to their name, as LineTypeJson writes
                        // them; other kinds get the numbered id.
                        copy["id"] = kind == "lineType" ? newName : newId; copy["name"] = newName;
                        list.Add(copy); added++; renamed.Add(newName); break;
                    // A replacement keeps the old entry's position in the list.
                    default: list[list.IndexOf(old)] = item.DeepClone(); updated++; break;
                }
            }
            // The list is put back even when the project had none, which creates the field.
            d[field] = list;
        }
        // With options, each of these book-wide settings that the file carries overwrites the
        // project's whole, whether or not it differs; without options they are left alone.
        if (withOptions) foreach (string k in new[] { "units", "lineCap", "areaRounding", "suppressZeros", "levelDecimals", "levelZeros", "dimAutoText", "dimTextLeader",
                 "sectionMarkSize", "sectionMarkText", "elevationMarkSize", "elevationMarkText", "scales", "planScale", "sectionScale", "elevationScale", "defaultAxisStyle" })
            if (theirs[k] != null) d[k] = theirs[k]!.DeepClone();
        // A callout / inset-view frame stroke and gap: the size of the mark as drawn is drafter's choice, not Zensaren's default.
        if (withOptions) foreach (string k in new[] { "calloutLine", "insetFrame" })
            if (theirs[k] != null) d[k] = theirs[k]!.DeepClone();
        // The book is written before the hatch patterns, symbols and options, and each of those
        // steps fetches the project again and replaces it on its own.
        WriteBook(ctx, d);

        // Hatch patterns live on the project — one kept beside a different one of the same name gets a numbered name.
        string txt = (string?)file["hatchPatterns"] ?? "";
        if (txt.Length > 0) {
            // The project's patterns are merged in a working list and written back in one go at
            // the end.
            var mine = DraftingResources.Patterns(ctx.Model).ToList();
            foreach (var np in Zensaren.Drawing.Hatch.Pat.Parse(txt).Patterns) {
                int i = mine.FindIndex(x => string.Equals(x.Name, np.Name, StringComparison.OrdinalIgnoreCase));
                if (i < 0) { mine.Add(np); added++; continue; }
                // Same test as in Compare: identical text when the two are serialized one at a
                // time.
                if (Zensaren.Drawing.Hatch.Pat.Serialize([mine[i]]) == Zensaren.Drawing.Hatch.Pat.Serialize([np])) { kept++; continue; }
                string verdict = Choose("pattern", np.Name, same: false); if (verdict == "skip") { skipped++; continue; }
                if (verdict == "both") {
                    // Pattern copies are numbered with an underscore, unlike the " (n)" form from
                    // Free; a conflicting BRICK, with BRICK_2 already present, becomes BRICK_3.
                    int n = 2;
                    while (mine.Any(x => string.Equals(x.Name, $"{np.Name}_{n}", StringComparison.OrdinalIgnoreCase))) n++;
                    mine.Add(np with { Name = $"{np.Name}_{n}" }); added++; renamed.Add($"{np.Name}_{n}"); continue;
                }
                // Any other verdict overwrites the project's pattern at its position.
                mine[i] = np; updated++;
            }
            Entity pr = Project(ctx.Model);
            JsonObject pa = pr.CloneAttrs();
            // The whole merged list is serialized back, so every pattern, untouched ones included,
            // is rewritten from its parsed form.
            pa["hatchPatterns"] = Zensaren.Drawing.Hatch.Pat.Serialize(mine);
            ctx.Replace(pr.With(attrs: pa));
        }

        // Symbols the file carries come into the project's own library — a name under which another's form already stands is a choice to make.
        if (file["symbols"] is JsonArray syms && syms.Count > 0) {
            // The file's symbols are wrapped as a standalone symbols file, format
            // "zensaren-symbols" version 1, so that Symbols.Rows and Symbols.Import can take them
            // as they are.
            string json = new JsonObject { ["format"] = "zensaren-symbols", ["version"] = 1, ["symbols"] = syms.DeepClone() }.ToJsonString();
            JsonObject choose = new();
            // Only conflicting rows get a verdict from this import's choices, keyed by the row's
            // key; the other rows are left to Symbols.Import.
            foreach (LibraryMerge.Row r in Symbols.Rows(ctx.Model, Symbols.Read(json), ""))
                if (r.Conflict) choose[r.Key] = Choose("symbol", r.Key);
            JsonObject res = Symbols.Import(ctx, json, choose);
            // A count missing from the result adds zero.
            added += (int)(res["added"] ?? 0); updated += (int)(res["updated"] ?? 0); kept += (int)(res["kept"] ?? 0); skipped += (int)(res["skipped"] ?? 0);
            renamed.AddRange((res["renamed"] as JsonArray ?? []).Select(x => (string?)x).OfType<string>());
        }
        // This block runs after the symbols import, so slots can point at symbols that this import
        // has just brought in.
        if (withOptions) {
            Entity pr = Project(ctx.Model);
            JsonObject a2 = pr.CloneAttrs();
            // Object styles, pen table and dimension rules are replaced wholesale, not merged.
            if (file["objectStyles"] is JsonObject os) a2["objectStyles"] = os.DeepClone();
            if (file["penTable"] is JsonObject pt) a2["penTable"] = pt.DeepClone();
            if (file["dimensionRules"] is JsonObject dr) a2["dimensionRules"] = dr.DeepClone();
            if (file["symbolSlots"] is JsonObject slots) {
                // Slots, by contrast, are merged into the project's existing ones.
                JsonObject mine = a2["symbolSlots"] is JsonObject s ? (JsonObject)s.DeepClone() : new JsonObject();
                foreach (var (slot, named) in slots)
                    if (SymbolSlots.Known(slot) && (string?)named is { Length: > 0 } sn) {
                        string? target = BuiltinSymbols.Is(sn) ? sn
                            : ctx.Model.OfClass("ZensarenSymbol").FirstOrDefault(e => e.Name.Equals(sn, StringComparison.OrdinalIgnoreCase))?.Id;
                        if (target != null) mine[slot] = target;
                    }
                // An empty merged map is not written, so a project without slots does not gain an
                // empty object.
                if (mine.Count > 0) a2["symbolSlots"] = mine;
            }
            // The Replace runs under options even when the file carried none of these keys.
            ctx.Replace(pr.With(attrs: a2));
        }
        // renamed lists the new name of each numbered copy made, from the book lists, the patterns
        // and the symbols.
        return new JsonObject { ["added"] = added, ["updated"] = updated, ["kept"] = kept, ["skipped"] = skipped,
                                ["renamed"] = new JsonArray([.. renamed.Select(x => (JsonNode)x)]) };
    }
}
