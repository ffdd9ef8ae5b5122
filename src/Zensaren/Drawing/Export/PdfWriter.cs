/*
 * Builds a complete PDF file in memory from paper pages given in millimetres. Write first renders
 * each page into an operator string through Content and Text. Callbacks handed to Content register
 * images and distinct opacities on first use and give each a resource index. Write then deflates
 * every page stream. File lays out numbered objects in a fixed order: catalog, page tree, two
 * Helvetica fonts, page/content pairs, image XObjects with their soft masks, the optional info and
 * outline objects, then the Times and Symbol fonts. Every reference number is computed
 * arithmetically in advance, so that order must match the counts used to compute them.
 */
using System.Globalization;
using System.Text;
using Zensaren.Drawing.Documents;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;

namespace Zensaren.Drawing.Export;

/// <summary>Paper pages as PDF: one compressed content stream per page with vector
/// paths, images and text laid out in millimetres (× 72/25.4 to points), the standard
/// Helvetica / Times / Symbol fonts (WinAnsi coding), and optional /Info metadata
/// with a bookmark outline.</summary>
public static class PdfWriter
{
    /// <summary>
    /// Worked example: an A4 width of 210 mm times 72/25.4 gives 595.276 pt.
    /// </summary>
    private const double Pt = 72 / 25.4;   // 1 mm in PDF points

    /// <summary>
    /// Pictures and opacities are collected across all pages, and every page's resource dictionary
    /// points at the whole set. The image callback is consulted only for ids that have no inline
    /// data.
    /// </summary>
    public static byte[] Write(IReadOnlyList<PaperPage> pages,
        Func<string, byte[]>? image = null, PdfInfo? info = null)
    {
        var pictures = new List<Raster>();
        // Maps an image id to its picture index, or to -1 when no raster could be obtained, so a
        // miss is cached and never looked up again.
        var index = new Dictionary<string, int>();  // image id → picture index
        var alphas = new List<double>();            // distinct fill/stroke opacities → ExtGState

        // Inline data wins over the callback; TryAdd keeps the first data seen for a repeated id.
        var inline = new Dictionary<string, byte[]>();
        foreach (var im in pages.SelectMany(p => p.Pens).SelectMany(p => p.Images))
            if (im.Data is not null) inline.TryAdd(im.ImageId, im.Data);
        // ToList forces every page's Content to run here, so pictures and alphas are complete
        // before File numbers their objects; /Im{k} and /GS{k} are positions in those lists.
        var streams = pages.Select(p => Deflate(Encoding.Latin1.GetBytes(Content(p, id =>
        {
            if (!index.TryGetValue(id, out var i))
            {
                // Looks in the inline bytes first, then the callback's bytes; if neither yields
                // data the raster stays null.
                var raster = inline.TryGetValue(id, out var local) ? Raster.Read(local)
                    : image?.Invoke(id) is { } data ? Raster.Read(data) : null;
                // A missing raster maps to -1 and Content receives null, so that image is skipped
                // on every page.
                i = raster is not null ? pictures.Count : -1;
                if (raster is not null) pictures.Add(raster);
                index[id] = i;
            }
            return i < 0 ? null : i;
        }, a =>
        {
            // Opacities within 0.001 share one ExtGState, e.g. 0.5 and 0.5004 both become /GS0.
            var i = alphas.FindIndex(x => Math.Abs(x - a) < 1e-3);
            if (i < 0) { alphas.Add(a); i = alphas.Count - 1; }
            return i;
        })))).ToList();
        // The Times and Symbol font objects are emitted only when some label needs them; Text
        // selects F3/F4 and F5 under the same conditions.
        var times = pages.Any(p => p.Pens.Any(p => p.Texts.Any(t => t.Font == "times")));
        var symbols = pages.Any(p => p.Pens.Any(p => p.Texts.Any(t => t.Text.Any(Greek.ContainsKey))));
        return File(pages, streams, pictures, alphas, info, times, symbols);
    }

    /// <summary>
    /// Rounds to at most three decimals with invariant culture: 2.83464 becomes "2.835" and 1.0
    /// becomes "1"; NaN and infinities become "0".
    /// </summary>
    private static string F(double v) =>
        double.IsFinite(v) ? v.ToString("0.###", CultureInfo.InvariantCulture) : "0";

    private static (double R, double G, double B) Rgb(string css) =>
        HexColor.Unit(css, (0, 0, 0));

    /// <summary>Whether the base-14 fonts (WinAnsi) can encode ch: bare Unicode
    /// characters would otherwise reach the content streams as Latin-1 bytes —
    /// a Cyrillic letter becomes a Latin one, a Greek one an umlaut — with no
    /// signal to the caller. Losing text at export must be visible at it.</summary>
    public static bool CanEncode(char ch) =>
        ch < 256 || Extra.ContainsKey(ch) || Greek.ContainsKey(ch);

    /// <summary>
    /// Greek letters never reach this method, because Text routes them to EncodeGreek. Worked
    /// example: 'ș' maps to 143 and is written as the octal escape \217, while '(' becomes \(.
    /// </summary>
    private static string Encode(string s)
    {
        var bytes = new StringBuilder();
        foreach (var ch in s)
        {
            int c;
            if (ch < 256) c = ch;
            else if (!Extra.TryGetValue(ch, out c)) c = '?';
            if (c is '(' or ')' or '\\') bytes.Append('\\').Append((char)c);
            else if (c is < 32 or > 126) bytes.Append('\\')
                .Append(Convert.ToString(c, 8).PadLeft(3, '0'));
            else bytes.Append((char)c);
        }
        return bytes.ToString();
    }

    // WinAnsi has no comma-below letters or breves: the font's Differences array
    // remaps the slots used for ș ț ă and their capitals. Any other character
    // outside Latin-1 and this table becomes '?'.
    private static readonly Dictionary<char, int> Extra = new()
    {
        ['ă'] = 129, ['Ă'] = 141, ['ș'] = 143, ['ş'] = 143, ['Ș'] = 144, ['Ş'] = 144,
        ['ț'] = 157, ['ţ'] = 157, ['Ț'] = 127, ['Ţ'] = 127, ['„'] = 132, ['”'] = 148,
        ['“'] = 147, ['’'] = 146, ['‘'] = 145, ['–'] = 150, ['—'] = 151, ['…'] = 133,
        ['•'] = 149, ['€'] = 128, ['−'] = '-', ['·'] = 183, ['×'] = 215,
    };

    /// <summary>
    /// The 0.55 fallback does not arise from Text, which calls this only on Symbol runs, and those
    /// contain Greek keys alone.
    /// </summary>
    private static double GreekWidth(char ch) => Greek.TryGetValue(ch, out var g) ? g.Width : 0.55;

    /// <summary>
    /// Estimates a Helvetica advance in em from a few width classes. Example: "Ab1" gives 0.68 +
    /// 0.53 + 0.556 = 1.766 em, and 1.872 em when bold (× 1.06).
    /// </summary>
    public static double Advance(string s, bool bold)
    {
        double w = 0;
        foreach (var c in s)
            w += c switch
            {
                ' ' => 0.278,
                'I' or 'i' or 'j' or 'l' or ',' or '.' or ':' or ';' or '|' or '!' => 0.24,
                'f' or 'r' or 't' => 0.32,
                'm' or 'w' or 'M' or 'W' => 0.85,
                >= '0' and <= '9' => 0.556,
                '-' or '−' => 0.333,
                >= 'A' and <= 'Z' => 0.68,
                _ => 0.53,
            };
        return w * (bold ? 1.06 : 1);
    }

    /// <summary>Writes one label as a text object: Times or Helvetica by the pen's
    /// font, with Greek runs switched to the Symbol font.</summary>
    private static void Text(StringBuilder c, PenText t, Func<double, string> X, Func<double, string> Y)
    {
        // Font size in mm; a 2.5 mm height gives 3.482 mm, which is 9.87 pt once multiplied by Pt.
        var size = t.Height / 0.718;
        var times = t.Font == "times";
        var runs = Runs(t.Text);
        // Width in mm is the sum of the run advances in em times the size.
        var width = runs.Sum(r => r.Symbol
            ? r.Text.Sum(c => GreekWidth(c))
            : times
            ? TimesMetrics.Advance(r.Text, t.Bold)
            : Advance(r.Text, t.Bold)) * size;
        var a = t.Angle * Math.PI / 180;
        var (cos, sin) = (Math.Cos(a), Math.Sin(a));
        // Shifts back along the text direction by half the width or the whole width; the vertical
        // shift is applied only for a middle baseline.
        double x = t.Anchor switch { "middle" => -width / 2, "end" => -width, _ => 0 };
        double y = t.Baseline == "middle" ? -t.Height / 2 : 0;   // otherwise the anchor is on the baseline
        // Rotates the offset by the angle. py subtracts because page y runs downwards in mm before
        // Y flips it. Example: angle 90°, anchor end, width 10 gives px = At.X and py = At.Y + 10.
        var px = t.At.X + x * cos - y * sin;
        var py = t.At.Y - (x * sin + y * cos);
        // tan 12° ≈ 0.2126.
        var shear = t.Italic ? Math.Tan(12 * Math.PI / 180) : 0;  // oblique for italic
        var textFont = times ? (t.Bold ? "F4" : "F3") : t.Bold ? "F2" : "F1";
        // The text matrix is the shear followed by the rotation; with no italic and angle 0 it is
        // [1 0 0 1 px py]. The first font follows the first run, so a label that opens with a
        // Greek letter starts in F5.
        c.Append("BT /").Append(runs.Count > 0 && runs[0].Symbol ? "F5" : textFont)
            .Append(' ').Append(F(size * Pt)).Append(" Tf ")
            .Append(F(cos)).Append(' ').Append(F(sin)).Append(' ')
            .Append(F(shear * cos - sin)).Append(' ').Append(F(shear * sin + cos)).Append(' ')
            .Append(X(px)).Append(' ').Append(Y(py)).Append(" Tm");
        for (int k = 0; k < runs.Count; k++)
        {
            // Neighbouring runs always differ in kind, so each later run switches font at the same
            // size.
            if (k > 0) c.Append(" /").Append(runs[k].Symbol ? "F5" : textFont)
                .Append(' ').Append(F(size * Pt)).Append(" Tf");
            c.Append(" (").Append(runs[k].Symbol ? EncodeGreek(runs[k].Text)
                : Encode(runs[k].Text)).Append(") Tj");
        }
        c.Append(" ET\n");
    }

    /// <summary>
    /// Splits s into maximal runs of Greek and non-Greek characters. Example: "α=2β" gives ("α",
    /// true), ("=2", false), ("β", true). An empty string gives no runs, and Text then emits a text
    /// object with no Tj.
    /// </summary>
    private static List<(string Text, bool Symbol)> Runs(string s)
    {
        var runs = new List<(string, bool)>();
        var cur = new StringBuilder();
        var symbol = false;
        foreach (var ch in s)
        {
            var g = Greek.ContainsKey(ch);
            if (cur.Length > 0 && g != symbol) { runs.Add((cur.ToString(), symbol)); cur.Clear(); }
            symbol = g;
            cur.Append(ch);
        }
        if (cur.Length > 0) runs.Add((cur.ToString(), symbol));
        return runs;
    }

    /// <summary>Greek letters drawn on the Symbol font: its character code and
    /// glyph width (em) for each.</summary>
    private static readonly Dictionary<char, (char Code, double Width)> Greek = new()
    {
        ['α'] = ('a', 0.631), ['β'] = ('b', 0.549), ['γ'] = ('g', 0.411),
        ['δ'] = ('d', 0.494), ['ε'] = ('e', 0.439), ['η'] = ('h', 0.603),
        ['θ'] = ('q', 0.521), ['λ'] = ('l', 0.549), ['μ'] = ('m', 0.576),
        ['ν'] = ('n', 0.521), ['π'] = ('p', 0.549), ['ρ'] = ('r', 0.549),
        ['σ'] = ('s', 0.603), ['τ'] = ('t', 0.439), ['φ'] = ('f', 0.521),
        ['ψ'] = ('y', 0.686), ['ω'] = ('w', 0.686), ['Δ'] = ('D', 0.612),
        ['Σ'] = ('S', 0.592), ['Φ'] = ('F', 0.763), ['Ω'] = ('W', 0.768),
    };

    /// <summary>
    /// The indexer throws for any non-Greek character, so this must only receive Symbol runs. The
    /// codes are plain letters and need no escaping.
    /// </summary>
    private static string EncodeGreek(string s) =>
        new(s.Select(ch => Greek[ch].Code).ToArray());

    /// <summary>
    /// Pens are drawn in list order, and for each pen the order is images, then fill, then stroke,
    /// then text, so later layers paint over earlier ones.
    /// </summary>
    private static string Content(PaperPage page, Func<string, int?> picture, Func<double, int> alpha)
    {
        string X(double mm) => F(mm * Pt);
        string Y(double mm) => F((page.H - mm) * Pt);   // PDF y is bottom-up

        // "square" selects projecting caps with miter joins; any other value gives round caps and
        // round joins.
        var c = new StringBuilder(page.LineCap == "square" ? "2 J 0 j\n" : "1 J 1 j\n");
        foreach (var pen in page.Pens)
        {
            if (pen.Images.Count > 0)
            {
                // Clip to the pen's box, then place each picture by its corners.
                c.Append("q\n");
                // re takes the lower-left corner plus width and height; after the y flip, Y1 is
                // the bottom edge. The enclosing q…Q limits the clip to this pen's images.
                if (pen.Clip is { } bx)
                    c.Append(X(bx.X0)).Append(' ').Append(Y(bx.Y1)).Append(' ')
                        .Append(F((bx.X1 - bx.X0) * Pt)).Append(' ').Append(F((bx.Y1 - bx.Y0) * Pt))
                        .Append(" re W n\n");
                foreach (var im in pen.Images)
                {
                    // Worked example: bl = (10, 50), br = (40, 50) and tl = (10, 20) give the
                    // matrix [30·Pt 0 0 30·Pt X(10) Y(50)], a 30 mm square. Corner 1 is not read.
                    if (im.Corners.Length != 4) continue;
                    if (picture(im.ImageId) is not { } index) continue;
                    var (tl, br, bl) = (im.Corners[0], im.Corners[2], im.Corners[3]);
                    c.Append("q ");
                    // The graphics state is set inside the image's own q…Q, so the opacity does
                    // not carry over to the next image.
                    if (im.Opacity < 0.999) c.Append("/GS").Append(alpha(im.Opacity)).Append(" gs ");
                    // cm maps the unit image square onto the page: image x runs from
                    // corner 3 to corner 2, image y from corner 3 to corner 0.
                    c.Append(F((br.X - bl.X) * Pt)).Append(' ')
                        .Append(F(-(br.Y - bl.Y) * Pt)).Append(' ')
                        .Append(F((tl.X - bl.X) * Pt)).Append(' ')
                        .Append(F(-(tl.Y - bl.Y) * Pt)).Append(' ')
                        .Append(X(bl.X)).Append(' ').Append(Y(bl.Y))
                        .Append(" cm /Im").Append(index).Append(" Do Q\n");
                }
                c.Append("Q\n");
            }
            // All loops go into one path filled with the even-odd rule, so a loop nested inside
            // another cuts a hole. Loops with fewer than three points are left out.
            if (pen.Fill is not null && pen.Loops.Count > 0)
            {
                var (r, g, b) = Rgb(pen.Fill);
                var fa = HexColor.Alpha(pen.Fill);
                if (fa < 0.999) c.Append("q /GS").Append(alpha(fa)).Append(" gs\n");
                c.Append(F(r)).Append(' ').Append(F(g)).Append(' ').Append(F(b)).Append(" rg\n");
                foreach (var loop in pen.Loops)
                {
                    if (loop.Count < 3) continue;
                    c.Append(X(loop[0].X)).Append(' ').Append(Y(loop[0].Y)).Append(" m\n");
                    foreach (var p in loop.Skip(1)) c.Append(X(p.X)).Append(' ').Append(Y(p.Y)).Append(" l\n");
                    c.Append("h\n");
                }
                c.Append(fa < 0.999 ? "f* Q\n" : "f*\n");
            }
            // Each segment is stroked as its own subpath. Dash lengths are converted from mm, and
            // an empty array gives a solid line.
            if (pen.Stroke is not null && pen.Segments.Count > 0)
            {
                var (r, g, b) = Rgb(pen.Stroke);
                var dash = pen.Dash is { Length: > 0 } d ? string.Join(' ', d.Select(v => F(v * Pt))) : "";
                var sa = HexColor.Alpha(pen.Stroke);
                if (sa < 0.999) c.Append("q /GS").Append(alpha(sa)).Append(" gs\n");
                // Strokes thinner than 0.05 mm are drawn at 0.05 mm.
                c.Append(F(Math.Max(pen.Width, 0.05) * Pt)).Append(" w ").Append(F(r)).Append(' ').Append(F(g)).Append(' ').Append(F(b))
                    .Append(" RG [").Append(dash).Append("] 0 d\n");
                foreach (var (p, q) in pen.Segments)
                {
                    // A segment of zero length gets a 0.01 mm step in x, so the cap still has a
                    // direction to draw along.
                    var s = (q - p).Length < 1e-9 ? q + new Vec2(0.01, 0) : q;
                    c.Append(X(p.X)).Append(' ').Append(Y(p.Y)).Append(" m ")
                        .Append(X(s.X)).Append(' ').Append(Y(s.Y)).Append(" l S\n");
                }
                if (sa < 0.999) c.Append("Q\n");
            }
            if (pen.Texts.Count > 0)
            {
                // Text is filled with the pen's stroke colour and alpha. The dash is reset to
                // solid first.
                var (r, g, b) = Rgb(pen.Stroke);
                var ta = HexColor.Alpha(pen.Stroke);
                if (ta < 0.999) c.Append("q /GS").Append(alpha(ta)).Append(" gs\n");
                c.Append("[] 0 d ").Append(F(r)).Append(' ').Append(F(g)).Append(' ').Append(F(b)).Append(" rg\n");
                foreach (var t in pen.Texts) Text(c, t, X, Y);
                if (ta < 0.999) c.Append("Q\n");
            }
        }
        return c.ToString();
    }

    /// <summary>
    /// ZLibStream writes the zlib wrapper that FlateDecode expects. The inner using must dispose
    /// the stream before ToArray so the final block is flushed.
    /// </summary>
    private static byte[] Deflate(byte[] data)
    {
        using var ms = new MemoryStream();
        using (var z = new System.IO.Compression.ZLibStream(ms, System.IO.Compression.CompressionLevel.Optimal))
            z.Write(data);
        return ms.ToArray();
    }

    private static byte[] File(IReadOnlyList<PaperPage> pages, List<byte[]> streams,
        List<Raster> pictures, List<double> alphas, PdfInfo? info, bool times = false, bool symbols = false)
    {
        // Object numbers are 1-based, so index n holds object n + 1.
        var objects = new List<byte[]>();   // object n+1 at index n
        void Obj(string s) => objects.Add(Encoding.ASCII.GetBytes(s));

        // Differences remap WinAnsi slots to the comma-below and breve letters.
        const string Differences = "[127 /Tcommaaccent 129 /abreve 141 /Abreve 143 /scommaaccent 144 /Scommaaccent 157 /tcommaaccent]";
        // The same encoding dictionary is inlined in every text font, so ș, ț and ă render alike
        // in Helvetica and Times.
        var encoding = "<< /Type /Encoding /BaseEncoding /WinAnsiEncoding /Differences " + Differences + " >>";
        // This equals the info object's number. Example: 2 pages and one picture with alpha give 5
        // + 4 + 2 = 11, with objects 9 and 10 for the image and its mask.
        var extObjects = 5 + 2 * pages.Count
            + pictures.Sum(r => r.Alpha is null ? 1 : 2);   // image XObjects follow the pages

        // The info dictionary follows the image XObjects, then the outline nodes.
        var items = info?.Outline?.Where(o => o.Page >= 0 && o.Page < pages.Count).ToList()
            ?? new List<PdfOutline>();
        // The outline root directly follows the info object, which is why an outline requires
        // info.
        var outlineRoot = info is not null ? extObjects + 1 : 0;
        // An outline is referenced, and the viewer told to open the bookmark panel, only when at
        // least one item has a valid page.
        Obj(items.Count > 0 ? $"<< /Type /Catalog /Pages 2 0 R /Outlines {outlineRoot} 0 R /PageMode /UseOutlines >>"
            : "<< /Type /Catalog /Pages 2 0 R >>");
        // Page i is object 5 + 2i and its content stream is 6 + 2i; the outline destinations rely
        // on this.
        Obj($"<< /Type /Pages /Kids [{string.Join(' ', pages.Select((_, i) => $"{5 + 2 * i} 0 R"))}] /Count {pages.Count} >>");
        Obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding " + encoding + " >>");
        Obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding " + encoding + " >>");

        var idOf = new List<int>();
        var objs = 5 + 2 * pages.Count;
        for (int i = 0; i < pictures.Count; i++)
        {
            // An image's soft mask, when it has one, is the next object, at idOf[k] + 1.
            idOf.Add(objs);
            objs += pictures[i].Alpha is null ? 1 : 2;   // image, plus its soft mask
        }
        var xobjects = pictures.Count == 0 ? ""
            : " /XObject << " + string.Join(' ', idOf.Select((id, k) => $"/Im{k} {id} 0 R")) + " >>";
        // Each state sets both fill (ca) and stroke (CA) opacity to the same value.
        var gstates = alphas.Count == 0 ? ""
            : " /ExtGState << " + string.Join(' ', alphas.Select((a, k) => $"/GS{k} << /ca {F(a)} /CA {F(a)} >>")) + " >>";
        // A stream object: its dictionary with /Length, then the data.
        byte[] Stream(string dict, byte[] data)
        {
            // /Length counts the bytes as stored, which for page streams means after compression.
            var head = Encoding.ASCII.GetBytes($"<< /Length {data.Length} {dict} >>\nstream\n");
            var tail = Encoding.ASCII.GetBytes("\nendstream");
            int position = 0;
            var bytes = new byte[head.Length + data.Length + tail.Length];
            head.CopyTo(bytes.AsSpan(position)); position += head.Length;
            data.CopyTo(bytes, position); position += data.Length;
            tail.CopyTo(bytes.AsSpan(position));
            return bytes;
        }

        // The fonts come after info, the outline root and one object per item. Example: with
        // extObjects 11 and 3 items, Times-Roman is 16, Times-Bold 17 and Symbol 18.
        int font0 = extObjects + (info is not null ? 1 + (items.Count > 0 ? 1 + items.Count : 0) : 0);
        var extraFonts = times ? $" /F3 {font0} 0 R /F4 {font0 + 1} 0 R" : "";
        if (symbols)
        {
            // Symbol follows the two Times fonts when both are present, which matches the emission
            // order below.
            extraFonts += $" /F5 {font0 + (times ? 2 : 0)} 0 R";
        }
        for (int i = 0; i < pages.Count; i++)
        {
            // MediaBox is in points; page mm sizes are converted with Pt.
            Obj($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {F(pages[i].W * Pt)} {F(pages[i].H * Pt)}] /Contents {6 + 2 * i} 0 R" +
                $" /Resources << /Font << /F1 3 0 R /F2 4 0 R{extraFonts} >>{xobjects}{gstates} >> >>");
            objects.Add(Stream("/Filter /FlateDecode", streams[i]));
        }
        for (int k = 0; k < pictures.Count; k++)
        {
            var r = pictures[k];
            var head = $"/Type /XObject /Subtype /Image /Width {r.W} /Height {r.H} /ColorSpace /{r.ColorSpace} /BitsPerComponent 8";
            // JPEG data is embedded as-is under DCTDecode. Other rasters are deflated, and their
            // alpha goes into a grayscale soft mask.
            if (r.Jpeg) objects.Add(Stream(head + " /Filter /DCTDecode", r.Data));
            else
            {
                objects.Add(Stream(head + (r.Alpha is null ? "" : $" /SMask {idOf[k] + 1} 0 R") + " /Filter /FlateDecode", Deflate(r.Data)));
                if (r.Alpha is not null)
                    objects.Add(Stream($"/Type /XObject /Subtype /Image /Width {r.W} /Height {r.H} /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /FlateDecode", Deflate(r.Alpha)));
            }
        }

        // Document information dictionary, then the outline tree.
        if (info is not null)
        {
            // Text strings are written as UTF-16BE hex through TextString.
            var dict = new StringBuilder("<< /Producer (Zensaren)");
            if (info.Title.Length > 0) dict.Append(" /Title ").Append(TextString(info.Title));
            if (info.Author.Length > 0) dict.Append(" /Author ").Append(TextString(info.Author));
            if (info.Subject.Length > 0) dict.Append(" /Subject ").Append(TextString(info.Subject));
            Obj(dict.Append(" >>").ToString());
            // The outline is emitted straight after info so that its objects land at outlineRoot
            // and the numbers that follow.
            if (items.Count > 0) Outline(items, outlineRoot, pages, Obj);
        }

        // These objects must come last, and in this order, for font0 to point at them.
        if (times)
        {
            Obj("<< /Type /Font /Subtype /Type1 /BaseFont /Times-Roman /Encoding " + encoding + " >>");
            Obj("<< /Type /Font /Subtype /Type1 /BaseFont /Times-Bold /Encoding " + encoding + " >>");
        }
        if (symbols)
            Obj("<< /Type /Font /Subtype /Type1 /BaseFont /Symbol >>");

        // Header, objects, cross-reference table and trailer.
        using var f = new MemoryStream();
        void W(string s) => f.Write(Encoding.ASCII.GetBytes(s));
        W("%PDF-1.4\n");
        // A comment line of bytes above 127 marks the file as binary.
        f.Write([0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A]);
        var offsets = new List<long>();
        for (int i = 0; i < objects.Count; i++)
        {
            // The byte offset of each object is recorded for the cross-reference table.
            offsets.Add(f.Position);
            W($"{i + 1} 0 obj\n");
            f.Write(objects[i]);
            W("\nendobj\n");
        }
        var xref = f.Position;
        // Every xref entry must be exactly 20 bytes, hence the space before each newline. Entry 0
        // heads the free list.
        W($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) W($"{o:D10} 00000 n \n");
        W($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R{(info is not null ? $" /Info {extObjects} 0 R" : "")} >>\nstartxref\n{xref}\n%%EOF\n");
        return f.ToArray();
    }

    /// <summary>Writes the document outline (bookmark) tree: items nest by level in
    /// document order; only nodes with children get /First, /Last and /Count.</summary>
    private static void Outline(List<PdfOutline> items, int root,
        IReadOnlyList<PaperPage> pages, Action<string> obj)
    {
        // Item i is object root + 1 + i; the pseudo-parent -1 is the root.
        int node(int i) => i >= 0 ? root + 1 + i : root;
        var parent = new int[items.Count];
        var stack = new List<int> { -1 };
        // An item's parent is the nearest earlier item with a lower Level. Example: levels [0, 1,
        // 1, 0] give parents [-1, 0, 0, -1]. The first item always gets -1, so the root always has
        // a first child.
        for (var i = 0; i < items.Count; i++)
        {
            while (stack.Count > 1 && items[stack[^1]].Level >= items[i].Level) stack.RemoveAt(stack.Count - 1);
            parent[i] = stack[^1];
            stack.Add(i);
        }
        // Both helpers rescan every item on each call, so cost grows quadratically with the item
        // count.
        List<int> sibs(int p) => Enumerable.Range(0, items.Count).Where(i => parent[i] == p).ToList();
        int count(int p) => sibs(p).Sum(c => 1 + count(c));

        // A positive /Count equal to the total item count shows every node open.
        obj($"<< /Type /Outlines /First {node(sibs(-1)[0])} 0 R /Last {node(sibs(-1)[^1])} 0 R /Count {items.Count} >>");
        for (var i = 0; i < items.Count; i++)
        {
            var siblings = sibs(parent[i]);
            var at = siblings.IndexOf(i);
            var kids = sibs(i);
            var dict = new StringBuilder($"<< /Title {TextString(items[i].Title)} /Parent {node(parent[i])} 0 R");
            if (at > 0) dict.Append($" /Prev {node(siblings[at - 1])} 0 R");
            if (at < siblings.Count - 1) dict.Append($" /Next {node(siblings[at + 1])} 0 R");
            if (kids.Count > 0)
                dict.Append($" /First {node(kids[0])} 0 R /Last {node(kids[^1])} 0 R /Count {count(i)}");
            var page = pages[items[i].Page];
            // The destination keeps the current zoom, puts the left edge at 0 and the top at the
            // item's Y, flipped into points.
            dict.Append($" /Dest [{5 + 2 * items[i].Page} 0 R /XYZ 0 {F((page.H - items[i].Y) * Pt)} null] >>");
            obj(dict.ToString());
        }
    }

    /// <summary>
    /// Example: "Aă" becomes &lt;FEFF00410103&gt;: the byte-order mark followed by UTF-16BE hex.
    /// </summary>
    private static string TextString(string s) =>
        "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(s)) + ">";
}
