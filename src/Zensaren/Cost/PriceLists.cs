using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Export;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Cost;

/// <summary>
/// The price lists <em>bought or taken from the builder</em>.
///
/// <para>
/// A <see cref="List"/> is a standard entity told apart by its <see cref="Class"/>; its rows are kept under the entity's
/// `rows` attribute, with the currency and the indicative tick beside them.
/// </para>
/// </summary>
public static class PriceLists
{
    /// <summary>The element class that makes a standard entity a price list.</summary>
    public const string Class = "ZensarenPriceList";

    /// <summary>A price list, resolved: the entity, and its rows read into the strong type.</summary>
    /// <param name="Entity">The standard entity, <c>class: ZensarenPriceList</c>.</param>
    /// <param name="Currency">The document currency, coded ISO 4217 (RON, EUR, USD…).</param>
    /// <param name="Rows">The rows, in the order they are set down — a code may appear twice.</param>
    /// <param name="Indicative">Whether the numbers are marked as indicative.</param>
    public sealed record List(Entity Entity, string Currency, IReadOnlyList<PriceRow> Rows, bool Indicative)
    {
        /// <summary>The entity's id.</summary>
        public string Id => Entity.Id;

        /// <summary>The entity's name — what the price list is called on the drawing.</summary>
        public string Name => Entity.Name;

        /// <summary>
        /// The articles of the list, by code, the first of each code when a code is set down twice. Cached.
        /// </summary>
        public IReadOnlyDictionary<string, PriceRow> Articles =>
            _articles ??= Rows.Where(r => !r.IsResource).GroupBy(r => r.Code, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Filled on first read from Rows and then kept for the life of this instance.
        /// </summary>
        private IReadOnlyDictionary<string, PriceRow>? _articles;

        /// <summary>The resources of each article, grouped by the article they cost.</summary>
        public ILookup<string, PriceRow> Resources => _resources ??= Rows.Where(r => r.IsResource)
            .ToLookup(r => r.Article!, StringComparer.OrdinalIgnoreCase);

        private ILookup<string, PriceRow>? _resources;
    }

    /// <summary>Reads a price list from its entity — the rows under the `rows` key, the rest being defaulted.</summary>
    public static List Read(Entity e)
    {
        var currency = e.Str("currency");
        // A missing or non-array rows attribute reads as an empty list. Elements PriceRow.Read
        // cannot turn into a row are dropped, not thrown on.
        var rows = (e.Attrs["rows"] as JsonArray)?.Select(PriceRow.Read).OfType<PriceRow>().ToList() ?? [];
        // A missing or empty currency is taken as RON.
        return new List(e, currency is { Length: > 0 } ? currency : "RON", rows, e.Bool("indicative"));
    }

    /// <summary>Every price list on the board — the standard entities of <c>class: ZensarenPriceList</c>.</summary>
    public static List<List> All(IModelView m) => m.OfClass(Class).Select(Read).ToList();

    /// <summary>The attributes of a price list: the currency, the rows, the source and the indicative tick.</summary>
    public static JsonObject Attrs(IReadOnlyList<PriceRow> rows, string currency, string? source, bool indicative)
    {
        var a = new JsonObject
        {
            ["currency"] = currency,
            ["rows"] = new JsonArray(rows.Select(r => (JsonNode?)r.ToJson()).ToArray())
        };
        // Source and the indicative tick are written only when set, so a plain list carries just
        // currency and rows.
        if (source is not null) a["source"] = source;
        if (indicative) a["indicative"] = true;
        return a;
    }

    /// <summary>A workbook or a CSV file, read into rows of cells — an .xlsx the own reader (no library), else CSV.</summary>
    public static List<List<string>> Table(byte[] bytes)
    {
        // Anything that is not a zip archive is read as UTF-8 CSV. The byte order mark is stripped
        // so the first heading folds to a known synonym.
        if (!XlsxReader.IsZip(bytes))
            return Csv(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
        try { return XlsxReader.Read(bytes); }
        catch (Exception ex) when (ex is InvalidDataException or System.Xml.XmlException)
        { throw new CommandException("The workbook could not be read: " + ex.Message); }
    }

    /// <summary>A heading, folded for comparison: lowercased, the diacritics dropped, dots and underscores read as blanks.</summary>
    public static string Fold(string s)
    {
        var sb = new StringBuilder();
        // Lowercasing comes before the mapping, so capital letters with diacritics fold too, as
        // "Ș" → "s". Surrounding quotes from CSV cells are dropped.
        foreach (var c in s.Trim().Trim('"').ToLowerInvariant())
            sb.Append(c switch
            {
                'à' or 'á' or 'â' or 'ã' or 'ä' or 'å' or 'ă' or 'ą' => "a",
                'ì' or 'í' or 'î' or 'ï' => "i",
                'ś' or 'ş' or 'š' or 'ș' => "s",
                'ţ' or 'ț' => "t",
                'è' or 'é' or 'ê' or 'ë' or 'ę' => "e",
                'ò' or 'ó' or 'ô' or 'õ' or 'ö' or 'ø' => "o",
                'ù' or 'ú' or 'û' or 'ü' => "u",
                'ç' or 'ć' or 'č' => "c",
                'ñ' or 'ń' => "n",
                'ł' => "l",
                'ź' or 'ż' or 'ž' => "z",
                'æ' => "ae",
                'ß' => "ss",
                '.' or '_' => " ",
                var ch => ch.ToString()
            });
        // Runs of blanks collapse to one, so "Unit_of.measure" and "unit  of measure" both fold to
        // "unit of measure".
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>The synonyms a heading may carry — Romanian contractors' files, and the field names themselves.</summary>
    private static readonly Dictionary<string, string[]> Heads = new Dictionary<string, string[]>
    {
        ["code"]        = ["code", "cod", "simbol", "symbol", "cod articol", "simbol articol", "articol", "article", "article code", "item code", "id"],
        ["name"]        = ["name", "description", "denumire", "descriere", "denumire articol", "denumirea lucrarii",
                           "denumire lucrare", "lucrare", "item", "work", "text"],
        ["unit"]        = ["unit", "um", "u m", "unitate", "unitatea", "unitate de masura", "uom", "unit of measure"],
        ["material"]    = ["material", "materials", "materiale", "pret material", "material price", "mat"],
        ["labour"]      = ["labour", "labor", "manopera", "pret manopera", "man", "labour price"],
        ["equipment"]   = ["equipment", "plant", "utilaj", "utilaje", "pret utilaj", "util", "machinery"],
        ["transport"]   = ["transport", "transp", "pret transport", "haulage"],
        ["price"]       = ["price", "unit price", "rate", "pret", "pret unitar", "pret total", "total", "valoare unitara", "cost"],
        ["hours"]       = ["hours", "man-hours", "man hours", "manhours", "ore", "ore-om", "ore om", "norma de timp", "norma timp", "ore/um", "h/unit"],
        ["trade"]       = ["trade", "meserie", "meseria", "specialitate", "crew"],
        ["article"]     = ["parent", "parent article", "parent code", "articol parinte", "cod articol parinte",
                           "for article", "pentru articol"],
        ["kind"]        = ["kind", "resource kind", "tip", "tip resursa", "type", "categorie", "category"],
        ["consumption"] = ["consumption", "consum", "consumul", "norma de consum", "quantity per unit", "cantitate pe um"]
    };

    /// <summary>The fields a column can be read as, in the order the guess tries them.</summary>
    public static readonly string[] Fields = ["code", "name", "unit", "material", "labour", "equipment", "transport", "price", "hours", "trade", "article", "kind", "consumption"];

    /// <summary>
    /// The heading row of a table, and the columns read in it — the headings of <see cref="Heads"/> under any case, blanks and
    /// separators, among the first twenty rows; the first row with a code and a price column wins.
    /// </summary>
    public static (int Header, Dictionary<string, int?> Map) Guess(List<List<string>> table)
    {
        // Only the first twenty rows are searched for headings, so title blocks above the table
        // are tolerated up to that depth.
        for (var i = 0; i < Math.Min(20, table.Count); i++)
        {
            var cells = table[i].Select(Fold).ToList();
            var map = new Dictionary<string, int?>();
            var taken = new HashSet<int>();
            // Exact headings first, then a phrase that begins a cell ("Denumire articol (cod, descriere)",
            // "Unitate de masura", "ore/um").
            foreach (var exact in new[] { true, false })
                foreach (var id in Fields)
                {
                    // In the prefix pass, a field already placed by an exact heading keeps its
                    // column.
                    if (map.GetValueOrDefault(id) is not null) continue;
                    for (var c = 0; c < cells.Count; c++)
                    {
                        // Each column is read as one field at most. Once code has taken a column,
                        // no later field can take it.
                        if (taken.Contains(c)) continue;
                        var cell = cells[c];
                        if (!Heads[id].Any(head => exact
                            ? cell == head
                            : cell.StartsWith(head + " ", StringComparison.Ordinal) || cell.StartsWith(head + "(", StringComparison.Ordinal))) continue;
                        map[id] = c;
                        taken.Add(c);
                        break;
                    }
                }
            // Every field ends up with a key, null when unmatched, so map[f] below and the caller
            // can index any field without a missing-key error.
            foreach (var id in Fields) map.TryAdd(id, null);

            // Any one of the five price columns is enough. A table with only a total column still
            // qualifies.
            var hasPrice = new[] { "material", "labour", "equipment", "transport", "price" }.Any(f => map[f] is not null);
            if (map["code"] is null || !hasPrice) continue;
            return (i, map);
        }
        // No row qualified. Header -1 makes Import start at row 0, but the all-null map makes it
        // throw on the missing code column first.
        return (-1, Fields.ToDictionary(f => f, _ => (int?)null));
    }

    /// <summary>The kind a cell names — material, labour, equipment or transport.</summary>
    public static string? KindOf(string s) => Fold(s ?? "") switch
    {
        "mat" or "material" or "materiale" or "materials" or "m" => "material",
        "man" or "manopera" or "labour" or "labor" or "mo" or "l" => "labour",
        "equipment" or "utilaj" or "plant" or "util" or "utilaje" or "e" or "u" => "equipment",
        "transport" or "transp" or "t" => "transport",
        _ => null
    };

    /// <summary>The rows of a table, each amount read by <see cref="XlsxReader.Number"/>.</summary>
    public static ImportResult Import(List<List<string>> table, int header, IReadOnlyDictionary<string, int?> map)
    {
        // Short rows and unmapped or negative columns read as an empty cell rather than throwing.
        string Cell(List<string> r, string id) => map.GetValueOrDefault(id) is { } i && i >= 0 && i < r.Count ? r[i].Trim() : "";
        // An empty cell is null, not 0, so "no price given" stays distinct from a price of zero in
        // the checks below.
        double? Num(List<string> r, string id) => Cell(r, id) is { Length: > 0 } t ? XlsxReader.Number(t) : null;

        if (map.GetValueOrDefault("code") is not { } codeAt)
            throw new CommandException("Say which column holds the code.");

        var rows = new List<PriceRow>();
        var notes = new List<string>();
        var skipped = 0;
        var totalAsMaterial = 0;
        foreach (var line in table.Skip(header + 1))
        {
            // Blank lines are dropped silently and not counted as skipped.
            if (line.All(string.IsNullOrWhiteSpace)) continue;
            var code = codeAt < line.Count ? line[codeAt].Trim() : "";
            var material = Num(line, "material");
            var labour = Num(line, "labour");
            var equipment = Num(line, "equipment");
            var transport = Num(line, "transport");
            var total = Num(line, "price");
            // A resource names, in the article column, the article it belongs to.
            var article = Cell(line, "article");
            // A row is a resource only when its article cell is filled and differs from its own
            // code, ignoring case. A row that names itself as its parent stays an article.
            var parent = article is { Length: > 0 } && !string.Equals(article, code, StringComparison.OrdinalIgnoreCase) ? article : null;

            // A row is skipped when it has no code, or when it has a code but no amount, no parent
            // and no unit. A row with a code and a unit but no prices is kept, at zero.
            if (code.Length == 0 || material is null && labour is null && equipment is null && transport is null && total is null
                && parent is null && Cell(line, "unit").Length == 0)
            {
                skipped++;
                continue;
            }

            if (parent is not null)
            {
                // An explicit kind cell wins. Otherwise the one filled component other than
                // material decides. With material filled, or nothing filled, the kind is material.
                var kind = KindOf(Cell(line, "kind"))
                    ?? (labour is not null && material is null ? "labour"
                        : equipment is not null && material is null ? "equipment"
                        : transport is not null && material is null ? "transport"
                        : "material");
                // The price is the column of the chosen kind, else the total, else 0. Example:
                // kind labour, labour empty, total 50 gives labour 50 and the other three
                // components 0.
                var price = (kind == "labour" ? labour : kind == "equipment" ? equipment : kind == "transport" ? transport : material)
                    ?? total ?? 0;
                rows.Add(new PriceRow(code, Cell(line, "name"), Cell(line, "unit"),
                    kind == "material" ? price : 0, kind == "labour" ? price : 0,
                    kind == "equipment" ? price : 0, kind == "transport" ? price : 0,
                    Num(line, "hours"), Cell(line, "trade") is { Length: > 0 } trade ? trade : null,
                    article, kind, Num(line, "consumption") ?? 1));
            }
            else
            {
                // A row with only a total is taken as material, and that is said in the notes.
                if (material is null && labour is null && equipment is null && transport is null && total is not null)
                {
                    totalAsMaterial++;
                    // Example: material, labour, equipment and transport all empty with total 120
                    // gives material 120, and the row is counted for the note below. If any
                    // component is filled, the total is ignored for that row.
                    material = total;
                }
                rows.Add(new PriceRow(code, Cell(line, "name"), Cell(line, "unit"), material ?? 0, labour ?? 0, equipment ?? 0, transport ?? 0,
                    Num(line, "hours"), Cell(line, "trade") is { Length: > 0 } trade ? trade : null));
            }
        }

        // The error fires when no row survives, resources included, so a table of only skipped
        // rows fails here.
        if (rows.Count == 0)
            throw new CommandException("No price could be read from the table: each row needs a code and a price.");

        if (totalAsMaterial > 0)
            notes.Add($"{totalAsMaterial} row(s) have only a total price: it counts as material.");

        // Units Zensaren has no basis for are named (up to five), since those articles count pieces.
        var unknown = rows.Where(r => !r.IsResource && r.Unit.Length > 0 && Units.BasisOf(r.Unit) is null).Select(r => r.Unit).Distinct().Take(5).ToList();
        if (unknown.Count > 0)
            notes.Add("Zensaren does not measure in " + string.Join(", ", unknown.Select(u => "„" + u + "”"))
                + ": those articles count pieces unless their measure is chosen.");

        return new ImportResult(rows, skipped, notes);
    }

    /// <summary>The rows of a CSV file, read by <see cref="CsvText"/>.</summary>
    public static List<List<string>> Csv(string text) => CsvText.Read(text);

    /// <summary>A rough table for a project with no list at hand — every figure a guess, and the file says so.</summary>
    public static string TemplateCsv()
    {
        // Invariant culture keeps a decimal point, as 6.5, which cannot be confused with the
        // semicolon separator.
        static string N(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        // Semicolons separate the fields because names such as "Excavation, by machine" contain
        // commas.
        var sb = new StringBuilder("code;name;unit;material;labour;equipment;transport;hours;trade\n");
        foreach (var r in Indicative)
            sb.Append($"{r.Code};{r.Name} (indicative, Zensaren's rough value: replace it with your price);{r.Unit};{N(r.Material)};{N(r.Labour)};{N(r.Equipment)};{N(r.Transport)};{N(r.Hours ?? 0)};{r.Trade}\n");
        return sb.ToString();
    }

    /// <summary>The indicative rows in the strong type, each name marked as indicative.</summary>
    /// <remarks>
    /// Read from the same table the template writes, so the two cannot come apart.
    /// </remarks>
    public static List<PriceRow> IndicativeRows() =>
        Indicative.Select(r => r with { Name = r.Name + " (indicative)" }).ToList();

    /// <summary>The result of reading a table: the rows, the skipped count and the notes.</summary>
    public sealed record ImportResult(List<PriceRow> Rows, int Skipped, List<string> Notes);

    /// <summary>
    /// A rough table for a project with no list at hand — every figure a guess.
    /// </summary>
    public static readonly IReadOnlyList<PriceRow> Indicative =
    [
        new("LAP-EXC",  "Excavation, by machine",                 "m3", 0,    8,  22, 6,  0.1, "Labourer"),
        new("LAP-FDN",  "Concrete in foundations",                "m3", 420,  90, 20, 18, 3.5, "Concreter"),
        new("LAP-RC",   "Reinforced concrete in columns, beams and floors", "m3", 480, 140, 25, 20, 6,   "Concreter"),
        new("LAP-FORM", "Formwork, plywood",                      "m2", 35,   48, 4,  2,  1.2, "Carpenter"),
        new("LAP-MAS",  "Masonry, blocks",                        "m3", 380,  85, 6,  14, 4,   "Mason"),
        new("LAP-INS",  "Thermal insulation, boards",             "m2", 75,   30, 1,  3,  0.6, "Insulation fitter"),
        new("LAP-PLA",  "Plaster",                                "m2", 18,   22, 1,  1,  0.5, "Plasterer"),
        new("LAP-PNT",  "Paint, two coats",                       "m2", 9,    12, 0,  0,  0.25, "Painter"),
        new("LAP-SCR",  "Floor screed",                           "m2", 28,   18, 2,  2,  0.35, "Mason"),
        new("LAP-TIL",  "Tiles",                                  "m2", 70,   45, 1,  2,  0.9, "Tiler"),
        new("LAP-ROOF", "Roof covering",                          "m2", 95,   40, 2,  4,  0.8, "Roofer"),
        new("LAP-WIN",  "Window, fitted",                         "m2", 650,  80, 2,  10, 1.5, "Joiner"),
        new("LAP-DOOR", "Door, fitted",                           "pcs", 900, 120, 0, 15, 3,   "Joiner"),
        new("LAP-STEEL","Structural steel, erected",              "kg", 6.5,  2.2, 0.6, 0.3, 0.03, "Steel erector"),
        new("LAP-SCAF", "Scaffolding, facade",                    "m2", 4,    6,  1,  1,  0.2, "Scaffolder"),
        new("LAP-FAN",  "Exhaust fan, fitted with its grille",    "pcs", 260,  70, 0, 5,  1.5, "Electrician"),
        new("LAP-GATE", "Gate with its piers and hardware, fitted", "pcs", 4200, 900, 150, 120, 16, "Locksmith"),
        new("LAP-GATEMOT", "Gate operator (motor), fitted", "pcs", 1900, 350, 0, 20, 4, "Electrician")
    ];
}
