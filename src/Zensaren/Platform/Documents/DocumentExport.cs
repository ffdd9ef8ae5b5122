/*
 * Turns a document entity into a downloadable file. Export normalises the format, decodes the
 * pictures sent with the request, and fills the document into an ordered list of DocAct steps. The
 * steps are then either laid out page by page and written by PdfWriter, or written as HTML. Lay
 * keeps a running y, measured in mm down from the top of the page, and starts a new page when the
 * next piece does not fit. Tables repeat their header row on every page they span. An image whose
 * picture is missing becomes a drawn frame plus a warning.
 */
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Documents;
using Zensaren.Drawing.Export;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform.Documents;

/// <summary>A filled document as a file: PDF, laid out on its page size, or HTML. The pictures of its images
/// come with the request (images: {src: base64}), since views are drawn by the clients.</summary>
public static class DocumentExport
{
    public static readonly string[] Formats = ["pdf", "html"];

    /// <summary>{name, mime, data (base64), warnings}; PDF adds its number of pages.</summary>
    public static JsonNode? Export(IQueryContext q, Entity doc, string? format, JsonNode? images)
    {
        // A missing format means pdf. Case and surrounding spaces are ignored, so " PDF " becomes
        // "pdf".
        format = (format ?? "pdf").Trim().ToLowerInvariant();
        if (!Formats.Contains(format))
            throw new CommandException($"A document exports as {string.Join(" or ", Formats)}, not „{format}”.");
        var pictures = Pictures(images);
        var (acts, warnings) = DocumentFill.Fill(q, doc);
        // Every character that is invalid in a file name, and '/', becomes '_'. The extension is
        // added below.
        string file = string.Concat(doc.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '/' ? '_' : c));
        var result = new JsonObject();
        byte[] bytes;
        if (format == "pdf")
        {
            // The outline receives one entry per heading, holding its page index and y position.
            var pages = Lay(acts, Page(doc), pictures, warnings, out var outline);
            var info = new PdfInfo(doc.Name, Spatial.Project(q.Model)?.Name ?? "", doc.Str("templateTitle") ?? "", outline);
            bytes = PdfWriter.Write(pages, null, info);
            result["pages"] = pages.Count;
            // The check scans the text of every act, plus the column headings and cells of tables,
            // for characters the PDF fonts cannot encode. Each such character is reported once.
            var lost = acts.SelectMany(a => a.Table is { } t ? (IEnumerable<string>)[a.Text, .. t.Columns, .. t.Rows.SelectMany(r => r)] : [a.Text])
                .SelectMany(t => t).Where(c => !PdfWriter.CanEncode(c)).Distinct().ToList();
            if (lost.Count > 0)
                warnings.Add($"The PDF's fonts have no {string.Concat(lost)}: they are written as '?'.");
        }
        else bytes = Encoding.UTF8.GetBytes(Html(doc, acts, pictures));
        result["name"] = file + "." + format;
        result["mime"] = format == "pdf" ? "application/pdf" : "text/html";
        result["data"] = Convert.ToBase64String(bytes);
        result["warnings"] = new JsonArray([.. warnings.Select(w => (JsonNode)w)]);
        return result;
    }

    /// <summary>The pictures sent, by name: base64, or a data: URL.</summary>
    private static Dictionary<string, byte[]> Pictures(JsonNode? images)
    {
        var pictures = new Dictionary<string, byte[]>();
        if (images is null) return pictures;
        if (images is not JsonObject o) throw new CommandException("The images are an object: {src: base64}.");
        foreach (var (src, node) in o)
        {
            string text = (string?)node ?? "";
            // A data URL loses everything up to its first comma, so "data:image/png;base64,AAA"
            // becomes "AAA".
            if (text.StartsWith("data:") && text.IndexOf(',') is var comma and > 0) text = text[(comma + 1)..];
            try { pictures[src] = Convert.FromBase64String(text); }
            catch (FormatException) { throw new CommandException($"The picture „{src}” is not base64."); }
        }
        return pictures;
    }

    /// <summary>
    /// A width or height of 50 mm or less falls back to A4 (210 by 297). A negative margin falls
    /// back to 20. The margin is capped at a quarter of the shorter side, so a 60 by 80 page with
    /// margin 30 ends up with margin 15.
    /// </summary>
    private static (double W, double H, double Margin) Page(Entity doc)
    {
        var p = doc.Attrs["page"] as JsonObject;
        double w = Json.Number(p?["width"]) is > 50 and var x ? x : 210;
        double h = Json.Number(p?["height"]) is > 50 and var y ? y : 297;
        double margin = Json.Number(p?["margin"]) is >= 0 and var mg ? mg : 20;
        return (w, h, Math.Min(margin, Math.Min(w, h) / 4));
    }

    /// <summary>
    /// Body is the text height of paragraphs and list lines, in mm. Cell is the text height of
    /// table cells.
    /// </summary>
    private const double Body = 2.5, Cell = 2.2;

    /// <summary>Text runs, tables and images laid out top down, a new page when the next one does not fit.</summary>
    private static List<PaperPage> Lay(List<DocAct> acts, (double W, double H, double Margin) page,
        Dictionary<string, byte[]> pictures, List<string> warnings, out List<PdfOutline> outline)
    {
        var (pw, ph, margin) = page;
        double width = pw - 2 * margin, y = margin;
        var pages = new List<PaperPage>();
        var marks = new List<PdfOutline>();
        // The pens are assigned by the NewPage call just below, before any step is laid out.
        Pen texts = null!, lines = null!;
        List<Pen> pens = null!;
        // Each page gets fresh pens. Image pens are later inserted ahead of these.
        void NewPage()
        {
            texts = new Pen("TEXT", "#000000", 0.25);
            lines = new Pen("LINES", "#000000", 0.2);
            pens = [lines, texts];
            pages.Add(new PaperPage(pw, ph, pens));
            y = margin;
        }
        // A break happens only when the page already holds something (y beyond the top margin). A
        // piece taller than a whole page is therefore placed once, instead of opening blank page
        // after blank page.
        void Room(double need) { if (y + need > ph - margin && y > margin) NewPage(); }
        NewPage();
        foreach (var act in acts)
        {
            switch (act.Kind)
            {
                case "heading":
                    // Level 1 headings are 5 mm high, level 2 headings 3.8 mm, and all others 3
                    // mm. A level 1 heading gets a full height of space above it unless it is at
                    // the top of the page; other headings get half.
                    double hh = act.Level switch { 1 => 5, 2 => 3.8, _ => 3 };
                    Room(hh * 3);
                    y += act.Level == 1 && y > margin ? hh : hh * 0.5;
                    // The outline entry records the y position before the heading's own lines are
                    // added.
                    marks.Add(new PdfOutline(act.Text, pages.Count - 1, act.Level, y));
                    foreach (var line in Wrap(act.Text, hh, true, width)) { y += hh * 1.5; texts.Texts.Add(new PenText(new Vec2(margin, y), line, hh, bold: true)); }
                    y += hh * 0.6;
                    break;
                // Each line of the text is wrapped separately, and each wrapped line advances y by
                // 4.25 mm (Body times 1.7). A list item's bullet is put only before each source
                // line, not before the lines that wrap from it. A paragraph adds 2 mm after
                // itself, while list items add nothing, so the lines of a list stay close
                // together.
                case "paragraph" or "item":
                    string lead = act.Kind == "item" ? "• " : "";
                    foreach (var part in act.Text.Split('\n'))
                        foreach (var line in Wrap(lead + part, Body, false, width))
                        {
                            Room(Body * 1.7);
                            y += Body * 1.7;
                            texts.Texts.Add(new PenText(new Vec2(margin, y), line, Body));
                        }
                    y += act.Kind == "item" ? 0 : Body * 0.8;
                    break;
                case "table":
                    Table(act.Table!);
                    break;
                case "image":
                    Image(act.Image!);
                    break;
                case "pageBreak":
                    NewPage();
                    break;
            }
        }
        outline = marks;
        return pages;

        void Table(ScheduleGrid grid)
        {
            int n = grid.Columns.Count;
            if (n == 0) return;
            double fs = Cell / 0.718;
            // A column's natural width is the wider of its bold heading and its widest cell,
            // converted at the same ratio as in Wrap, plus 3 mm. Rows shorter than the header add
            // 0 for the missing columns.
            var natural = Enumerable.Range(0, n).Select(i => Math.Max(PdfWriter.Advance(grid.Columns[i], true),
                grid.Rows.Select(r => i < r.Count ? PdfWriter.Advance(r[i], false) : 0).DefaultIfEmpty(0).Max()) * fs + 3).ToList();
            // The scale shrinks all columns in proportion and never widens them. A natural total
            // of 200 mm on a 170 mm text width gives 0.85.
            double scale = Math.Min(1, width / natural.Sum());
            var xs = new List<double> { margin };
            foreach (var w in natural) xs.Add(xs[^1] + w * scale);
            double rowH = Cell * 2.2;
            // Room is made for the title and two rows, so a title never stands alone at the foot
            // of a page.
            Room(Cell * 2 + rowH * 2);
            y += Cell * 1.5;
            texts.Texts.Add(new PenText(new Vec2(margin, y), grid.Title, Cell * 1.1, bold: true));
            y += Cell;
            double top = y;
            // Row draws a rule along the top of the row. Each cell sits 1.5 mm inside its column
            // and is centred in the row's 4.84 mm height. Cells beyond the number of columns are
            // dropped.
            void Row(IReadOnlyList<string> cells, bool bold)
            {
                lines.Segments.Add((new Vec2(xs[0], y), new Vec2(xs[^1], y)));
                for (int i = 0; i < n && i < cells.Count; i++)
                    texts.Texts.Add(new PenText(new Vec2(xs[i] + 1.5, y + rowH / 2), cells[i], Cell, 0, "start", "middle", bold));
                y += rowH;
            }
            // Close draws the bottom rule and the column lines from the top of this page's part of
            // the table down to y.
            void Close()
            {
                lines.Segments.Add((new Vec2(xs[0], y), new Vec2(xs[^1], y)));
                foreach (var x in xs) lines.Segments.Add((new Vec2(x, top), new Vec2(x, y)));
            }
            Row(grid.Columns, true);
            foreach (var r in grid.Rows)
            {
                // Before each body row, a row that would overflow closes the table on this page,
                // opens a new page, resets top, and repeats the header row.
                if (y + rowH > ph - margin)
                {
                    // The table goes on on the next page, under its headings again.
                    Close();
                    NewPage();
                    top = y;
                    Row(grid.Columns, true);
                }
                Row(r, false);
            }
            Close();
            y += Cell * 1.5;
        }

        void Image(DocImage img)
        {
            // The width is the set width, or the full text width, and never more than the text
            // width. The height is the set height, or 0.6 of the width, capped so the image plus 8
            // mm fits between the margins. On A4 with 20 mm margins the default is 170 by 102.
            double w = Math.Min(img.Width ?? width, width);
            double h = Math.Min(img.Height ?? w * 0.6, ph - 2 * margin - 8);
            Room(h + 8);
            y += 2;
            var pen = new Pen("IMAGES", "#000000", 0.2) { Clip = (margin, y, margin + w, y + h) };
            // A picture is drawn only when Raster.Read recognises its bytes. Otherwise its
            // four-sided frame is drawn instead and a warning is added.
            if (pictures.TryGetValue(img.Src, out var data) && Raster.Read(data) is not null)
                pen.Images.Add(new PenImage(img.Src, [new(margin, y), new(margin + w, y), new(margin + w, y + h), new(margin, y + h)], 1, data));
            else
            {
                warnings.Add($"No picture was sent for the image „{img.Src}” (PNG or JPEG): its frame stands in its place.");
                pen.Segments.AddRange([(new(margin, y), new(margin + w, y)), (new(margin + w, y), new(margin + w, y + h)),
                    (new(margin + w, y + h), new(margin, y + h)), (new(margin, y + h), new(margin, y))]);
            }
            // The image pen is inserted at the front of the current page's pens, ahead of the text
            // and line pens.
            pens.Insert(0, pen);
            y += h;
            if (img.Caption is { Length: > 0 } caption)
            {
                y += Body * 1.7;
                texts.Texts.Add(new PenText(new Vec2(margin, y), caption, Body * 0.9, italic: true));
            }
            y += Body;
        }
    }

    /// <summary>The text broken into lines no wider than the width, at word boundaries.</summary>
    public static List<string> Wrap(string text, double height, bool bold, double width)
    {
        // Wrapping is greedy and splits on single spaces. The first word of a line is always kept,
        // even if it alone is wider than the width. Empty text gives one empty line.
        double fs = height / 0.718;
        var lines = new List<string>();
        var line = "";
        foreach (var word in text.Split(' '))
        {
            var next = line.Length == 0 ? word : line + " " + word;
            if (line.Length > 0 && PdfWriter.Advance(next, bold) * fs > width) { lines.Add(line); line = word; }
            else line = next;
        }
        lines.Add(line);
        return lines;
    }

    /// <summary>
    /// Every text goes through DocText.Xml. Consecutive items are grouped into a single ul, which
    /// closes at the first step that is not an item, or at the end.
    /// </summary>
    private static string Html(Entity doc, List<DocAct> acts, Dictionary<string, byte[]> pictures)
    {
        var h = new StringBuilder("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>")
            .Append(DocText.Xml(doc.Name)).Append("</title></head><body>\n");
        bool inList = false;
        foreach (var a in acts)
        {
            if (inList && a.Kind != "item") { h.Append("</ul>\n"); inList = false; }
            switch (a.Kind)
            {
                case "heading": h.Append($"<h{a.Level}>").Append(DocText.Xml(a.Text)).Append($"</h{a.Level}>\n"); break;
                case "paragraph": h.Append("<p>").Append(DocText.Xml(a.Text).Replace("\n", "<br>")).Append("</p>\n"); break;
                case "item":
                    if (!inList) { h.Append("<ul>\n"); inList = true; }
                    h.Append("<li>").Append(DocText.Xml(a.Text)).Append("</li>\n");
                    break;
                case "table":
                    var t = a.Table!;
                    h.Append("<table border=\"1\"><caption>").Append(DocText.Xml(t.Title)).Append("</caption>\n<tr>");
                    foreach (var c in t.Columns) h.Append("<th>").Append(DocText.Xml(c)).Append("</th>");
                    h.Append("</tr>\n");
                    foreach (var r in t.Rows) h.Append("<tr>").Append(string.Concat(r.Select(c => "<td>" + DocText.Xml(c) + "</td>"))).Append("</tr>\n");
                    h.Append("</table>\n");
                    break;
                case "image":
                    var img = a.Image!;
                    h.Append("<figure>");
                    // An image without a sent picture gets a figure holding only its caption. Data
                    // that Raster does not report as JPEG is labelled image/png.
                    if (pictures.TryGetValue(img.Src, out var data))
                        h.Append("<img src=\"data:").Append(Raster.Read(data) is { Jpeg: true } ? "image/jpeg" : "image/png")
                            .Append(";base64,").Append(Convert.ToBase64String(data)).Append("\">");
                    if (img.Caption is not null) h.Append("<figcaption>").Append(DocText.Xml(img.Caption)).Append("</figcaption>");
                    h.Append("</figure>\n");
                    break;
                case "pageBreak": h.Append("<div style=\"page-break-after: always\"></div>\n"); break;
            }
        }
        if (inList) h.Append("</ul>\n");
        return h.Append("</body></html>\n").ToString();
    }
}
