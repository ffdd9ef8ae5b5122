using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Cost;

public static class Costing
{
    public const string Class = "IfcCostSchedule";

    // One chapter per discipline, derived from what kind of thing an element is (its class).
    public static string ChapterOf(string cls) => cls switch
    {
        "ZensarenPlatform" or "ZensarenTerrain" or "IfcEarthworksCut" or "IfcEarthworksFill" => "Earthworks",
        "IfcFooting" or "IfcPile" or "ZensarenRetainingWall" => "Foundations",
        "IfcColumn" or "IfcBeam" or "IfcSlab" or "IfcMember" or "IfcPlate" or "IfcStair" or "IfcStairFlight"
            or "IfcRamp" or "IfcRampFlight" or "IfcReinforcingBar" or "ZensarenRebar" or "ZensarenSteelNode"
            or "ZensarenSteelMember" => "Structure",
        "IfcWall" or "IfcCurtainWall" or "ZensarenWallSweep" => "Walls",
        "IfcRoof" => "Roof",
        "IfcDoor" or "IfcWindow" => "Doors and windows",
        "IfcCovering" or "ZensarenCeiling" or "ZensarenSkirting" or "IfcRailing" or "ZensarenRailing"
            or "ZensarenRoomFinish" or "ZensarenFinishZone" => "Finishes and insulation",
        "ZensarenFormwork" or "ZensarenScaffold" => "Site works",
        _ when IfcSchema.IsDistribution(cls) || Mep.Any(x => cls.Contains(x, StringComparison.Ordinal)) => "Installations",
        _ => "Other",
    };

    public static readonly string[] Chapters =
        ["Demolition", "Earthworks", "Foundations", "Structure", "Walls", "Roof", "Doors and windows",
         "Finishes and insulation", "Installations", "Site works", "Other"];
    private static readonly string[] Mep =
        ["Pipe", "Duct", "Cable", "Flow", "Sanitary", "Light", "Valve", "Pump", "Boiler", "SpaceHeater",
         "Distribution", "Electric", "Fire", "Tank", "Fan", "AirTerminal", "Outlet", "Switch"];

    // ---------------------------------------------------------------------- what is on the estimate

    /// The element's own material — the attribute, then its IfcRelAssociatesMaterial, then the
    /// attribute on its type and finally the type's IfcRelAssociatesMaterial. Used when no
    /// article rule matched: the article is found from the material alone.
    public static string? OwnMaterial(IModelView m, string id)
    {
        var e = m.Get(id);
        if (e == null) return null;
        var own = e.Str("material");
        // A material attribute that does not resolve to an IfcMaterial is ignored, and the search
        // moves on to the association.
        if (own != null && m.Get(own)?.Class == "IfcMaterial") return own;
        var assoc = m.RelatingOf(id, "IfcRelAssociatesMaterial");
        if (assoc?.Class == "IfcMaterial") return assoc.Id;
        var type = TypeOf(m, e);
        if (type != null)
        {
            var t = type.Str("material");
            if (t != null && m.Get(t)?.Class == "IfcMaterial") return t;
            var ta = m.RelatingOf(type.Id, "IfcRelAssociatesMaterial");
            if (ta?.Class == "IfcMaterial") return ta.Id;
        }
        return null;
    }

    /// The IfcTypeObject an element defines itself by.
    public static Entity? TypeOf(IModelView m, Entity e) => Types.Of(m, e);

    // The phase kinds of the project's phase sequence, by phase id; a default sequence when none
    // is saved.
    public static Dictionary<string, string> PhaseKinds(IModelView m)
    {
        var kinds = new Dictionary<string, string>();
        var project = Spatial.Project(m);
        if (project?.Attrs["phases"] is JsonObject cfg && cfg["phases"] is JsonArray arr)
            foreach (var o in arr.OfType<JsonObject>())
                if ((string?)o["id"] is { Length: > 0 } id)
                    kinds[id] = (string?)o["kind"] ?? "construction";
        // When no phase has a usable id, two phases are assumed: "existing" of kind existing and
        // "new-construction" of kind construction.
        if (kinds.Count == 0) kinds = new() { ["existing"] = "existing", ["new-construction"] = "construction" };
        return kinds;
    }

    // Where an element stands in the phasing: Existing when it was created in an
    // existing-condition phase (no new work to price), Remove when it is demolished in a phase
    // other than the one it was created in (an element created and demolished in the same phase
    // is "Not in Project").
    public static (bool Existing, bool Remove) WorkOn(Entity e, IReadOnlyDictionary<string, string> kinds)
    {
        var created = e.Str("phaseCreated");
        var demolished = e.Str("phaseDemolished");
        // An element created and demolished in the same phase is not counted as removed. It can
        // still count as existing when that phase is an existing one.
        var notInProject = created != null && created == demolished;
        return (created != null && kinds.GetValueOrDefault(created) == "existing", demolished != null && !notInProject);
    }

    /// The estimate with the given id, else the model's first one — or null when there is none.
    public static Entity? EstimateOf(IModelView m, string? id = null)
    {
        // An id that names something other than an estimate falls back to the first estimate, just
        // like a missing id.
        if (id != null && m.Get(id) is { Class: Class } e) return e;
        return m.OfClass(Class).FirstOrDefault();
    }

    // ---------------------------------------------------------------------- pricing

    public static List<PriceLists.List> ListsFor(IModelView m, EstimateSettings s)
    {
        var all = PriceLists.All(m);
        if (s.PriceLists.Count == 0) return all;
        // Search in the listed order; unknown ids dropped; an empty result falls back to all.
        var picked = s.PriceLists.Select(id => all.FirstOrDefault(l => l.Id == id)).OfType<PriceLists.List>().ToList();
        return picked.Count > 0 ? picked : all;
    }

    public static (PriceRow Row, PriceLists.List List)? Find(IReadOnlyList<PriceLists.List> lists, string code)
    {
        foreach (var l in lists)
            if (l.Articles.TryGetValue(code, out var r)) return (r, l);
        return null;
    }

    // ---------------------------------------------------------------------- derived gathering

    /// Every element with quantities the engine can compute, in the engine's stable order.
    /// Spaces, openings, annotations and grids never carry an article.
    public static IEnumerable<(Entity E, IReadOnlyList<QuantitySet> Sets)> Measured(IQueryContext q)
    {
        foreach (var e in q.Model.Entities)
        {
            if (e.Class is "IfcSpace" or "IfcOpeningElement" or "IfcAnnotation" or "IfcGrid") continue;
            var d = q.Describe(e.Class);
            // A class the engine cannot describe is still measured; only a described class of
            // another kind is skipped.
            if (d != null && d.Group != "element") continue;
            var sets = q.Quantities(e.Id);
            if (sets.Count > 0) yield return (e, sets);
        }
    }

    // ---------------------------------------------------------------------- the estimate proper

    public static EstimateResult Compute(IQueryContext q, Entity? estimate)
    {
        var m = q.Model;
        var s = EstimateSettings.Of(estimate);
        var lists = ListsFor(m, s);
        var rules = ArticleRule.All(m, estimate);
        var lines = new Dictionary<string, EstimateLine>();          // key → line
        // Missing codes are reported once each, regardless of case, and in sorted order.
        var missing = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // Elements nothing priced, gathered per type (or class) with their instance ids.
        var unpriced = new Dictionary<string, (string? Type, string Class, string Name, List<string> Ids)>();

        // Chapters sort storey-major: the storey's elevation order (none first), then the
        // chapter's place in Chapters, unknown chapters after them in order of first use.
        var storeyOrder = Spatial.Storeys(m).Select((st, i) => (st.Id, i)).ToDictionary(x => x.Id, x => x.i);
        var chapterOrder = new Dictionary<string, int>();
        int rank(string chapter, string? storey)
        {
            var ci = Array.IndexOf(Chapters, chapter);
            if (ci < 0)
                ci = Chapters.Length + (chapterOrder.TryGetValue(chapter, out var co) ? co : chapterOrder[chapter] = chapterOrder.Count);
            // Storey-major rank is (storey position + 1) × 1000 + chapter position; an element on
            // no known storey gets 0. For example Walls (position 4) on the second storey
            // (position 1) ranks 2004, and Walls with no storey ranks 4. This only stays
            // storey-major while there are fewer than 1000 chapters.
            return ((storey != null && storeyOrder.TryGetValue(storey, out var si) ? si + 1 : 0) * 1000) + ci;
        }
        var chapterRanks = new Dictionary<string, int>();

        var phases = PhaseKinds(m);
        if (s.Derive)
        {
            foreach (var (e, sets) in Measured(q))
            {
                var type = TypeOf(m, e);
                var articles = ArticleRef.Of(type);
                var (existing, remove) = WorkOn(e, phases);
                // A demolished element prices its demolition articles over the whole element,
                // under their own chapter or Demolition.
                if (remove)
                    foreach (var a in articles.Where(x => x.Part == "demolition"))
                        Add(e, a with { Part = null, Chapter = a.Chapter ?? "Demolition" }, Parts.Select(m, e.Id, sets, null), true);
                // Demolition has already been priced above, so an existing element that is
                // demolished still carries its demolition work. It is skipped only for new work.
                if (existing) continue;
                var built = articles.Where(x => x.Part != "demolition").ToList();
                // An element-level rule, one with no part, suppresses pricing of the remaining
                // parts by their material.
                var elementRule = false;                  // an element-level rule was in the estimate
                var covered = new HashSet<string>();
                var any = false;
                foreach (var a in built)
                {
                    var picked = Parts.Select(m, e.Id, sets, a.Part);
                    // Only a layer part is checked against the layer stack. Other named parts are
                    // never core and go to the finishes chapter unless the rule names a chapter.
                    var core = a.Part is null or "core" || (a.Part.StartsWith("layer:", StringComparison.Ordinal) && IsCoreLayer(m, e.Id, a.Part));
                    // A material measure: the rule's article is priced per quantity set, each
                    // line tied to that material.
                    if (a.Part?.StartsWith("material:", StringComparison.Ordinal) == true
                        && MaterialMeasure.Of(m.Get(a.Part["material:".Length..])) is not null)
                    {
                        foreach (var mset in picked)
                            Add(e, a, new[] { mset }, core, a.Part["material:".Length..]);
                    }
                    else Add(e, a, picked, core);
                    any |= picked.Count > 0;
                    if (a.Part == null) elementRule = true;
                    foreach (var set in picked) if (set.Key != null) covered.Add(set.Key);
                }
                // Parts the element's rules did not cover are priced by the rule for their
                // material, one line each.
                if (!elementRule && rules.Count > 0)
                {
                    var uncovered = sets.Where(x => x.Key != null && x.Material != null && !covered.Contains(x.Key)).ToList();
                    var layerSets = Zensaren.Platform.LayerSets.BandsOf(m, e.Id);
                    // With no core band, coreIdx is null and no layer counts as core, so such
                    // layers go to the finishes chapter.
                    int? coreIdx = layerSets?.FirstOrDefault(b => b.Core) is { Core: true } coreBand ? coreBand.Index : null;
                    foreach (var set in uncovered)
                    {
                        var rule = RuleFor(m, rules, set.Material!);
                        if (rule == null) continue;
                        // A layer counts as core when it is the core band; other parts when they
                        // are zones or surfaced parts (covering, deck, dormer roofs).
                        var coreZone = Parts.LayerIndex(set.Key) is { } li
                            ? li == coreIdx
                            : set.Key!.StartsWith("zone:", StringComparison.Ordinal)
                              || set.Key is "covering" or "deck" or "dormer-roofs";
                        Add(e, rule.Article, new[] { set }, core: coreZone, material: set.Material);
                        any = true;
                    }
                }
                // No article and no parts at all: the element prices by its own material.
                if (rules.Count > 0 && built.Count == 0 && !sets.Any(x => x.Key != null))
                {
                    var own = OwnMaterial(m, e.Id);
                    if (own != null && RuleFor(m, rules, own) is { } article)
                    { Add(e, article.Article, Parts.Select(m, e.Id, sets, null), true, own); any = true; }
                }
                // Nothing priced this element — gathered per type (or class), name as the
                // label, each entry carrying its instance ids.
                if (!any && built.Count == 0)
                {
                    var key = type?.Id ?? "class:" + e.Class;
                    if (!unpriced.TryGetValue(key, out var u))
                        unpriced[key] = u = (type?.Id, e.Class, type != null ? ReferenceTypes.Name(type) is { Length: > 0 } n ? n : e.Class : e.Class, new List<string>());
                    u.Ids.Add(e.Id);
                }
            }
        }

        // Manual BOQ rows: priced from the lists by code, unless the row pins its own figures
        // or has no code.
        var rows = estimate?.Attrs["lines"] as JsonArray;
        if (rows != null)
            foreach (var o in rows.OfType<JsonObject>())
            {
                var id = (string?)o["id"] ?? "";
                var chapter = ((string?)o["chapter"])?.Trim() is { Length: > 0 } c ? c : "Other";
                var code = ((string?)o["code"])?.Trim() ?? "";
                var line = new EstimateLine("manual:" + id, chapter, code)
                {
                    Manual = id, Name = (string?)o["name"] ?? "",
                    Unit = (string?)o["unit"] ?? "",
                    Quantity = Json.Number(o["qty"]) ?? 0,
                };
                // Any of the m, l, e or t keys, or an empty code, pins the row's own figures.
                // Absent figures count as 0, and the price lists are not consulted.
                if (new[] { "m", "l", "e", "t" }.Any(k => o[k] != null) || code.Length == 0)
                {
                    line.M = Json.Number(o["m"]) ?? 0; line.L = Json.Number(o["l"]) ?? 0;
                    line.E = Json.Number(o["e"]) ?? 0; line.T = Json.Number(o["t"]) ?? 0;
                    line.Hours = Json.Number(o["hours"]);
                    line.Priced = true;
                }
                else ResolveLine(line, code);
                if (o["elements"] is JsonArray es)
                    foreach (var v in es.Select(x => (string?)x).OfType<string>()) line.Elements.Add(v);
                if (o["tasks"] is JsonArray ts)
                    line.Tasks.AddRange(ts.Select(x => (string?)x).OfType<string>().Distinct());
                // The key is "manual:" plus the id, so rows with the same id, or rows with no id,
                // overwrite one another.
                lines[line.Key] = line;
                chapterRanks.TryAdd(chapter, rank(chapter, null));
            }

        var chapters = lines.Values.GroupBy(l => l.Chapter)
            .Select(ChapterFrom)
            .OrderBy(c => c.Order).ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        var totals = Totals.Of(Sums.Of(chapters.SelectMany(c => c.Lines)), s);
        return new EstimateResult(estimate, s, chapters, totals,
            unpriced.Values.Select(u => new Unpriced(u.Type, u.Class, u.Name, u.Ids.Count, u.Ids))
                .OrderByDescending(u => u.Count).ToList(),
            [.. missing]);

        // Resolve a code against the lists: structure, prices and verbatim resources.
        // An unknown code flags (Missing); basis and consumptions still show from the code.
        void ResolveLine(EstimateLine line, string code)
        {
            if (Find(lists, code) is (var row, var list))
            {
                line.Name = row.Name;
                line.Unit = row.Unit.Length > 0 ? row.Unit : Units.UnitOf(line.Basis);
                double matPrice = row.Material, labPrice = row.Labour, equPrice = row.Equipment, traPrice = row.Transport;
                var rs = list.Resources[row.Code].ToList();
                // The article's own total is authoritative; without one, the resource lines
                // (consumption × price per kind) are the figures' composition.
                if (row.Total == 0 && rs.Count > 0)
                {
                    // A resource without a consumption counts as one unit per unit of the article.
                    static double C(PriceRow r) => r.Consumption ?? 1d;
                    matPrice = rs.Where(r => r.Kind == "material").Sum(r => C(r) * r.ResourcePrice);
                    labPrice = rs.Where(r => r.Kind == "labour").Sum(r => C(r) * r.ResourcePrice);
                    equPrice = rs.Where(r => r.Kind == "equipment").Sum(r => C(r) * r.ResourcePrice);
                    traPrice = rs.Where(r => r.Kind == "transport").Sum(r => C(r) * r.ResourcePrice);
                }
                // Each component is converted from the list's currency and rounded on its own.
                line.M = Money.Round(s.Convert(matPrice, list.Currency));
                line.L = Money.Round(s.Convert(labPrice, list.Currency));
                line.E = Money.Round(s.Convert(equPrice, list.Currency));
                line.T = Money.Round(s.Convert(traPrice, list.Currency));
                line.Hours = row.Hours; line.Trade = row.Trade; line.Priced = true;
                line.Resources.Clear();
                foreach (var r in rs)
                    line.Resources.Add(new LineResource(r.Kind ?? "material", r.Code, r.Name, r.Unit,
                        r.Consumption ?? 1d, Money.Round(s.Convert(r.ResourcePrice, list.Currency)), r.Trade));
            }
            else { line.Name = line.Name.Length > 0 ? line.Name : code; line.Unit = line.Unit.Length > 0 ? line.Unit : Units.UnitOf(line.Basis); missing.Add(code); }
        }

        // One work: which lines the member's quantities (per the article's part) make — the
        // element joins the matching line(s); nothing measured on that part, nothing in the estimate.
        void Add(Entity e, ArticleRef a, IReadOnlyList<QuantitySet> sets, bool core, string? material = null)
        {
            var hit = Find(lists, a.Code);
            var basis = Measures.BasisFor(a, hit?.Row);
            string? thickness = null;
            if (material != null
                && MaterialMeasures.For(m.Get(material), sets) is (var mb, var mset, var mt)) { if (a.Basis == "auto") basis = mb; sets = mset; thickness = mt; }
            // A null or zero quantity adds nothing, so the element joins no line and the chapter
            // gets no entry.
            if (Measures.Quantity(sets, basis, a, hit?.Row) is not { } qty || qty == 0) return;
            var chapter = a.Chapter ?? (core ? ChapterOf(e.Class) : "Finishes and insulation");
            string? storeyId = null;
            if (s.Grouping == "storey")
            {
                storeyId = Spatial.StoreyOf(m, e.Id)?.Id;
                // Elements on no storey are grouped under "—".
                chapter = ((storeyId != null ? m.Get(storeyId)?.Name : null) ?? "—") + " · " + chapter;
            }
            // The key joins chapter, upper-cased code and any thickness with the unit-separator
            // character. Codes that differ only in case therefore merge into one line, while each
            // material thickness gets a line of its own.
            var key = chapter + "\u001F" + a.Code.ToUpperInvariant() + (thickness != null ? "\u001F" + thickness : "");
            if (!lines.TryGetValue(key, out var line))
            {
                line = new EstimateLine(key, chapter, a.Code) { Basis = basis };
                ResolveLine(line, a.Code);
                if (thickness != null) line.Name += " · " + thickness + " mm";
                lines[key] = line;
                // The rank uses the bare chapter, not the storey-prefixed key, so it finds its
                // place in Chapters. The first line of a chapter fixes its rank.
                chapterRanks.TryAdd(chapter, rank(a.Chapter ?? (core ? ChapterOf(e.Class) : "Finishes and insulation"), storeyId));
            }
            line.Quantity += qty;
            line.Elements.Add(e.Id);
            // With one set or none, the whole quantity is a single share. With several, it is
            // split in proportion to each set's own quantity: qty 10 over sets measuring 3 and 1
            // gives shares 7.5 and 2.5. When the sets sum to 0, the split is even.
            if (sets.Count <= 1) { line.Shares.Add(new LineShare(e.Id, sets.Count == 1 ? sets[0].Key : null, qty)); return; }
            var per = sets.Select(x => (Part: x.Key, Q: Measures.Quantity(new[] { x }, basis, a, hit?.Row) ?? 0)).ToList();
            var sum = per.Sum(x => x.Q);
            foreach (var (part, v) in per)
                line.Shares.Add(new LineShare(e.Id, part, sum > 0 ? qty * v / sum : qty / per.Count));
        }

        // A chapter of the estimate: its lines, derived ones first, by code.
        EstimateChapter ChapterFrom(IGrouping<string, EstimateLine> g)
            => new(g.Key, chapterRanks.GetValueOrDefault(g.Key),
                g.OrderBy(l => l.Manual != null).ThenBy(l => l.Code, StringComparer.OrdinalIgnoreCase).ToList());
    }

    // The most specific rule wins: one whose Material is exactly the named one, else one
    // that cares for it and states no material of its own.
    public static ArticleRule? RuleFor(IModelView m, IReadOnlyList<ArticleRule> rules, string? material)
        => material == null ? null
            : rules.FirstOrDefault(r => r.Material == material)
              ?? rules.FirstOrDefault(r => r.Material == null && r.Matches(m, material));

    /// True when part is the core band of its element, derived from the element's own layer stack.
    private static bool IsCoreLayer(IModelView m, string id, string part)
    {
        if (Parts.LayerIndex(part) is not { } i) return false;
        var band = Zensaren.Platform.LayerSets.BandsOf(m, id)?.FirstOrDefault(b => b.Index == i);
        return band is { Core: true };
    }

    // ---------------------------------------------------------------------- distribution

    public static List<(EstimateChapter Chapter, double Net, double Vat, double Total)> Shares(EstimateResult r)
    {
        var list = new List<(EstimateChapter, double, double, double)>();
        var sum = r.Totals.Direct.Direct;
        double takenNet = 0, takenVat = 0;
        for (var i = 0; i < r.Chapters.Count; i++)
        {
            var c = r.Chapters[i];
            double net, vat;
            // The last chapter takes what is left of net and VAT, so the rounded shares add up
            // exactly to the totals. For example, net 100 over three equal chapters gives 33.33,
            // 33.33 and 34.34 − 1.00 = 33.34.
            if (i == r.Chapters.Count - 1) { net = Money.Round(r.Totals.Net - takenNet); vat = Money.Round(r.Totals.Vat - takenVat); }
            else
            {
                // With a zero direct sum, every chapter but the last gets 0 and the last takes the
                // whole amount.
                var k = sum > 0 ? c.Sums.Direct / sum : 0;
                net = Money.Round(r.Totals.Net * k); vat = Money.Round(r.Totals.Vat * k);
            }
            takenNet += net; takenVat += vat;
            list.Add((c, net, vat, Money.Round(net + vat)));
        }
        return list;
    }

}
