/*
 * Reads the text of an ISO 10303-21 file into instances indexed by id and by upper-case type.
 * Parse checks the opening keyword and reads the first schema name after FILE_SCHEMA. It then
 * walks the DATA section one #id=TYPE(args); at a time until ENDSEC or the end of the text. A
 * single Parser holds one cursor, At, over the whole text; Parse moves it to the header and then
 * to the data, and each Parser method starts reading at At and leaves it just past what it read.
 * Values nest through recursive calls of Value, so lists and typed values can be nested to any
 * depth.
 */
using System.Globalization;
using System.Text;

namespace Zensaren.Ifc;

/// <summary>The instances of an ISO 10303-21 (STEP) file, such as an IFC file, by id and by type, with the
/// schema its header names.</summary>
public sealed class StepFile
{
    /// <summary>
    /// Only Parse fills these maps; a repeated id keeps the last instance in the id map, while each
    /// instance is also appended to its type's list.
    /// </summary>
    private readonly Dictionary<int, StepEntity> _byId = [];
    private readonly Dictionary<string, List<StepEntity>> _byType = [];

    /// <summary>The schema of FILE_SCHEMA (IFC4, IFC4X3_ADD2, ...), or "" where the header names none.</summary>
    public string Schema { get; private set; } = "";

    public IEnumerable<StepEntity> Entities => _byId.Values;

    /// <summary>
    /// Word stores types upper-cased, so the lookup upper-cases too: OfType("IfcWall") finds
    /// IFCWALL, and an unknown type gives an empty sequence.
    /// </summary>
    public IEnumerable<StepEntity> OfType(string type) => _byType.GetValueOrDefault(type.ToUpperInvariant()) ?? [];

    /// <summary>The instance a reference (or an id) names, or null.</summary>
    public StepEntity? Get(object? refOrId) => refOrId switch
    {
        StepRef r => _byId.GetValueOrDefault(r.Id),
        int id => _byId.GetValueOrDefault(id),
        _ => null,
    };

    public static StepFile Parse(string text)
    {
        var file = new StepFile();
        // Leading whitespace is allowed before the keyword; the comparison is case-sensitive.
        if (!text.TrimStart().StartsWith("ISO-10303-21", StringComparison.Ordinal))
            throw new InvalidDataException("not a STEP file (ISO-10303-21)");
        var p = new Parser(text);
        // The first FILE_SCHEMA anywhere in the text is used, and the cursor is set just after it
        // to read its parenthesised argument.
        int header = text.IndexOf("FILE_SCHEMA", StringComparison.Ordinal);
        if (header >= 0)
        {
            p.At = header + "FILE_SCHEMA".Length;
            p.Skip();
            // This accepts both FILE_SCHEMA(('IFC4')) and a flat FILE_SCHEMA('IFC4'): the outer
            // list's first item is either a list of names, whose first is taken, or the name
            // itself; anything else leaves Schema empty.
            if (p.Value() is List<object> { Count: > 0 } l && (l[0] is List<object> names ? names.FirstOrDefault() : l[0]) is string s) file.Schema = s;
        }
        int data = text.IndexOf("DATA;", StringComparison.Ordinal);
        if (data < 0) throw new InvalidDataException("the STEP file has no DATA section");
        // 5 is the length of "DATA;", so reading starts just after it.
        p.At = data + 5;
        while (true)
        {
            p.Skip();
            // Skip runs first so that comments and blank lines before ENDSEC are not read as an
            // instance.
            if (p.At >= text.Length || text.AsSpan(p.At).StartsWith("ENDSEC")) break;
            if (text[p.At] != '#') throw new InvalidDataException($"the STEP file is damaged near character {p.At}");
            p.At++;
            // For #12=IFCWALL(...) this gives 12; Int leaves the cursor on the '=' or on
            // whitespace, which Expect skips.
            int id = p.Int();
            p.Expect('=');
            p.Skip();
            if (text[p.At] == '(')
            {
                // A complex instance (several types at once) is skipped: IFC writes few, and none that is read here.
                p.Value();
                p.Expect(';');
                continue;
            }
            // Word upper-cases the type, the form that the type index and OfType rely on.
            string type = p.Word();
            p.Skip();
            // The arguments must be a parenthesised list; a bare value after the type is rejected.
            var args = p.Value() as List<object> ?? throw new InvalidDataException($"#{id} has no arguments");
            p.Expect(';');
            var e = new StepEntity(id, type, args);
            file._byId[id] = e;
            (file._byType.TryGetValue(type, out var list) ? list : file._byType[type] = []).Add(e);
        }
        return file;
    }

    private sealed class Parser(string s)
    {
        /// <summary>
        /// The cursor into the text, which callers may move, as Parse does for the header and the
        /// data.
        /// </summary>
        public int At;

        public void Skip()
        {
            while (At < s.Length)
            {
                if (char.IsWhiteSpace(s[At])) At++;
                else if (s[At] == '/' && At + 1 < s.Length && s[At + 1] == '*')
                {
                    int end = s.IndexOf("*/", At + 2, StringComparison.Ordinal);
                    At = end < 0 ? s.Length : end + 2;
                }
                else break;
            }
        }

        public void Expect(char c)
        {
            Skip();
            if (At >= s.Length || s[At] != c) throw new InvalidDataException($"the STEP file is damaged near character {At}: „{c}” expected");
            At++;
        }

        public int Int()
        {
            int start = At;
            while (At < s.Length && char.IsDigit(s[At])) At++;
            // Reads the longest run of digits; no sign is accepted here.
            return int.Parse(s.AsSpan(start, At - start), CultureInfo.InvariantCulture);
        }

        public string Word()
        {
            int start = At;
            while (At < s.Length && (char.IsLetterOrDigit(s[At]) || s[At] == '_')) At++;
            // An empty word means the cursor sits on punctuation where a type name was due.
            if (At == start) throw new InvalidDataException($"the STEP file is damaged near character {At}");
            return s[start..At].ToUpperInvariant();
        }

        /// <summary>One parameter: a list, a string, a number, a reference, an enumeration, $ or *, or a typed value.</summary>
        public object? Value()
        {
            Skip();
            if (At >= s.Length) throw new InvalidDataException("the STEP file ends too soon");
            char c = s[At];
            switch (c)
            {
                case '(':
                    At++;
                    var list = new List<object>();
                    Skip();
                    if (s[At] == ')') { At++; return list; }
                    while (true)
                    {
                        // An element written as $ or * is stored as a null entry, so list
                        // positions stay aligned with the arguments.
                        list.Add(Value()!);
                        Skip();
                        if (At >= s.Length) throw new InvalidDataException("the STEP file ends too soon");
                        if (s[At] == ',') { At++; continue; }
                        if (s[At] == ')') { At++; return list; }
                        throw new InvalidDataException($"the STEP file is damaged near character {At}");
                    }
                // Both $ (unset) and * (derived) become null.
                case '$': case '*': At++; return null;
                case '\'': return Text();
                case '#': At++; return new StepRef(Int());
                case '.':
                    {
                        // The enumeration runs to the next dot, so .T. gives StepEnum("T").
                        int end = s.IndexOf('.', At + 1);
                        if (end < 0) throw new InvalidDataException("the STEP file ends too soon");
                        var v = new StepEnum(s[(At + 1)..end]);
                        At = end + 1;
                        return v;
                    }
                case '"':
                    {
                        int end = s.IndexOf('"', At + 1);
                        var v = s[(At + 1)..end];
                        At = end + 1;
                        return v;
                    }
            }
            // A number starts with a sign or a digit; the scan then takes digits, dots, exponent
            // letters and signs, so -0.25 and 1.5E-3 both parse, and integers come back as double
            // too.
            if (c is '-' or '+' || char.IsDigit(c))
            {
                int start = At++;
                while (At < s.Length && (char.IsDigit(s[At]) || s[At] is '.' or 'E' or 'e' or '-' or '+')) At++;
                return double.Parse(s.AsSpan(start, At - start), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            // A typed value, IFCLABEL('x'): its inner value.
            Word();
            // Whitespace may sit between a type name and its parenthesis, as in IFCLABEL ('x').
            Skip();
            Expect('(');
            var inner = Value();
            Expect(')');
            return inner;
        }

        /// <summary>A quoted string, its escapes decoded: '' for a quote, \\ for a backslash, \X\hh for a
        /// Latin-1 byte, \X2\hhhh...\X0\ and \X4\hhhhhhhh...\X0\ for Unicode, \S\c for a high Latin-1 letter.</summary>
        private string Text()
        {
            var b = new StringBuilder();
            // Steps past the opening quote; the loop ends only on a lone closing quote.
            At++;
            while (true)
            {
                if (At >= s.Length) throw new InvalidDataException("a STEP string is not closed");
                char c = s[At];
                if (c == '\'')
                {
                    // A doubled quote inside the string is one literal quote, so 'it''s' reads as
                    // it's.
                    if (At + 1 < s.Length && s[At + 1] == '\'') { b.Append('\''); At += 2; continue; }
                    At++;
                    return b.ToString();
                }
                // A backslash as the last character, or one that starts no known escape, is copied
                // as itself.
                if (c == '\\' && At + 1 < s.Length)
                {
                    var rest = s.AsSpan(At);
                    if (rest.StartsWith("\\\\")) { b.Append('\\'); At += 2; continue; }
                    if (rest.StartsWith("\\X2\\") || rest.StartsWith("\\X4\\"))
                    {
                        // \X2\ packs four hex digits per character and \X4\ packs eight, decoded
                        // up to the \X0\ terminator; a trailing group shorter than the width is
                        // dropped.
                        int width = rest[2] == '2' ? 4 : 8;
                        int end = s.IndexOf("\\X0\\", At + 4, StringComparison.Ordinal);
                        if (end < 0) throw new InvalidDataException("a STEP string's \\X2\\ is not closed");
                        for (int i = At + 4; i + width <= end; i += width)
                            b.Append(char.ConvertFromUtf32(int.Parse(s.AsSpan(i, width), NumberStyles.HexNumber, CultureInfo.InvariantCulture)));
                        // The 4 skips the four-character \X0\ terminator.
                        At = end + 4;
                        continue;
                    }
                    if (rest.StartsWith("\\X\\") && rest.Length >= 5)
                    {
                        // Two hex digits give one character code from 0 to 255, used as is.
                        b.Append((char)int.Parse(rest.Slice(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        At += 5;
                        continue;
                    }
                    if (rest.StartsWith("\\S\\") && rest.Length >= 4)
                    {
                        // The character after \S\ is shifted up by 128, so \S\A (65) becomes code
                        // 193.
                        b.Append((char)(rest[3] + 128));
                        At += 4;
                        continue;
                    }
                }
                b.Append(c);
                At++;
            }
        }
    }
}
