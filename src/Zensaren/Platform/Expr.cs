/*
 * Evaluates formulas by recursive descent, one method per level of precedence: Compare, then Join
 * (&), Sum, Product, Power, Unary and Atom, loosest first. Brackets and function arguments start
 * again at Compare, so they may hold any formula. All levels share one cursor, At, and skip
 * whitespace before each token. Eval wants a number from the result, while TryEvalValue keeps
 * texts and truths and returns the error message instead of throwing.
 */
using System.Globalization;
using System.Text;

namespace Zensaren.Platform;

/// <summary>A formula that a measure or a parameter is written as: numbers, "texts", names read
/// through a resolver (such as attr.height or qty.NetVolume), + - * / ^, & (joins texts), the
/// comparisons = &lt;&gt; &lt; &gt; &lt;= &gt;=, brackets and a few functions.</summary>
public static class Expr
{
    /// <summary>
    /// These are the names the switch in Call accepts; names are matched case-sensitively.
    /// </summary>
    public static readonly string[] FunctionNames = ["abs", "min", "max", "round", "floor", "ceil", "sqrt", "if"];

    /// <summary>The formula's value; a name the resolver does not know, or a formula that does not
    /// read, is an <see cref="ExprException"/>.</summary>
    public static double Eval(string text, Func<string, double?> resolve)
    {
        // The numeric resolver is wrapped so that a name it returns null for fails in Atom with
        // "has no value".
        XValue v = Value(text, n => resolve(n) is { } d ? XValue.Of(d) : null);
        return v.Numeric ?? throw new ExprException($"„{v.Text}” is a text, not a number.");
    }

    /// <summary>The formula's value, a number, a text or a truth, or the sentence that says why it has none.</summary>
    public static (XValue? Result, string? Error) TryEvalValue(string text, Func<string, XValue?> resolve)
    {
        // Only ExprException is turned into an error message; any other exception still
        // propagates.
        try { return (Value(text, resolve), null); }
        catch (ExprException x) { return (null, x.Message); }
    }

    private static XValue Value(string text, Func<string, XValue?> resolve)
    {
        var p = new Parser(text, resolve);
        XValue v = p.Compare();
        p.Skip();
        // Text left after a full formula is an error with a 1-based position: "1<2<3" reads 1<2,
        // stops at the second "<" and reports "Unexpected „<” at 4.".
        if (p.At < text.Length) throw new ExprException($"Unexpected „{text[p.At]}” at {p.At + 1}.");
        // Operators never check their results, so 1/0 or sqrt(-1) are caught here as having no
        // finite value.
        if (v.Number is { } n && !double.IsFinite(n)) throw new ExprException("The formula has no finite value.");
        return v;
    }

    private sealed class Parser(string s, Func<string, XValue?> resolve)
    {
        public int At;

        public void Skip() { while (At < s.Length && char.IsWhiteSpace(s[At])) At++; }

        /// <summary>
        /// Skip runs before the test, so a failed Eat still leaves At past any whitespace.
        /// </summary>
        private bool Eat(char c) { Skip(); if (At < s.Length && s[At] == c) { At++; return true; } return false; }

        private bool Eat(string op)
        {
            Skip();
            if (string.CompareOrdinal(s, At, op, 0, op.Length) != 0) return false;
            At += op.Length;
            return true;
        }

        private static double Num(XValue v) => v.Numeric ?? throw new ExprException($"„{v.Text}” is a text, not a number.");

        public XValue Compare()
        {
            XValue a = Join();
            // Two-character operators are tried first so that "<=" is not read as "<" followed by
            // "=". At most one comparison is read per level.
            foreach (string op in new[] { "<=", ">=", "<>", "=", "<", ">" })
                if (Eat(op))
                {
                    XValue b = Join();
                    // Two values that read as numbers compare as numbers; anything else as texts, ignoring case.
                    int c = a.Numeric is { } x && b.Numeric is { } y ? x.CompareTo(y) : string.Compare(a.AsText, b.AsText, StringComparison.OrdinalIgnoreCase);
                    return XValue.Of(op switch { "<=" => c <= 0, ">=" => c >= 0, "<>" => c != 0, "=" => c == 0, "<" => c < 0, _ => c > 0 });
                }
            return a;
        }

        private XValue Join()
        {
            // Join sits above Sum, so each side of & is added up before being joined as text.
            XValue v = Sum();
            while (Eat('&')) v = XValue.Of(v.AsText + Sum().AsText);
            return v;
        }

        private XValue Sum()
        {
            // The loop makes subtraction left-associative: 8-3-2 gives 3.
            XValue v = Product();
            for (; ; )
                if (Eat('+')) v = XValue.Of(Num(v) + Num(Product()));
                else if (Eat('-')) v = XValue.Of(Num(v) - Num(Product()));
                else return v;
        }

        private XValue Product()
        {
            XValue v = Power();
            for (; ; )
                if (Eat('*')) v = XValue.Of(Num(v) * Num(Power()));
                else if (Eat('/')) v = XValue.Of(Num(v) / Num(Power()));
                else return v;
        }

        private XValue Power()
        {
            // The exponent recurses into Power, so 2^3^2 is 2^9 = 512, while the base comes from
            // Unary, so -2^2 reads as (-2)^2 = 4.
            XValue b = Unary();
            return Eat('^') ? XValue.Of(Math.Pow(Num(b), Num(Power()))) : b;
        }

        private XValue Unary() => Eat('-') ? XValue.Of(-Num(Unary())) : Eat('+') ? XValue.Of(Num(Unary())) : Atom();

        private XValue Atom()
        {
            Skip();
            if (Eat('('))
            {
                XValue v = Compare();
                if (!Eat(')')) throw new ExprException("A bracket is not closed.");
                return v;
            }
            int start = At;
            if (At < s.Length && s[At] == '"')
            {
                var text = new StringBuilder();
                // The loop starts past the opening quote; a lone closing quote ends the text.
                for (At++; ; At++)
                {
                    if (At >= s.Length) throw new ExprException("A text is not closed with \".");
                    // A doubled quote stands for one quote inside the text.
                    if (s[At] == '"' && !(At + 1 < s.Length && s[At + 1] == '"')) { At++; return XValue.Of(text.ToString()); }
                    // Of a doubled quote, the first is skipped and the second appended.
                    if (s[At] == '"') At++;
                    text.Append(s[At]);
                }
            }
            // A number starts with a digit or a dot, so a name cannot start with a digit. The scan
            // takes any dots, and TryParse rejects a run such as 1.2.3.
            if (At < s.Length && (char.IsDigit(s[At]) || s[At] == '.'))
            {
                while (At < s.Length && (char.IsDigit(s[At]) || s[At] == '.')) At++;
                // An optional exponent follows, so 1.5e-3 reads as 0.0015.
                if (At < s.Length && s[At] is 'e' or 'E')
                {
                    At++;
                    if (At < s.Length && s[At] is '+' or '-') At++;
                    while (At < s.Length && char.IsDigit(s[At])) At++;
                }
                return double.TryParse(s[start..At], NumberStyles.Float, CultureInfo.InvariantCulture, out double n)
                    ? XValue.Of(n) : throw new ExprException($"„{s[start..At]}” is not a number.");
            }
            while (At < s.Length && (char.IsLetterOrDigit(s[At]) || s[At] is '_' or '.')) At++;
            // Nothing was consumed: either a character no rule accepts, or the end of the text.
            if (At == start)
                throw new ExprException(At < s.Length ? $"Unexpected „{s[At]}” at {At + 1}." : "The formula ends too soon.");
            string name = s[start..At];
            // Since Eat skips whitespace, "min (1, 2)" is still a call. A name followed by a
            // bracket is never looked up with the resolver.
            if (Eat('(')) return Call(name);
            return resolve(name) ?? throw new ExprException($"„{name}” has no value.");
        }

        private XValue Call(string name)
        {
            var args = new List<XValue>();
            // Arguments are all evaluated before the name is checked, so both branches of if are
            // computed.
            if (!Eat(')'))
            {
                do args.Add(Compare()); while (Eat(','));
                if (!Eat(')')) throw new ExprException($"{name}( is not closed.");
            }
            double One() => args.Count == 1 ? Num(args[0]) : throw new ExprException($"{name} takes one value.");
            return name switch
            {
                "abs" => XValue.Of(Math.Abs(One())),
                "sqrt" => XValue.Of(Math.Sqrt(One())),
                "floor" => XValue.Of(Math.Floor(One())),
                "ceil" => XValue.Of(Math.Ceiling(One())),
                "round" => XValue.Of(args.Count == 2 ? Math.Round(Num(args[0]), (int)Num(args[1])) : Math.Round(One())),
                "min" when args.Count > 0 => XValue.Of(args.Min(Num)),
                "max" when args.Count > 0 => XValue.Of(args.Max(Num)),
                "if" => args.Count == 3 ? (args[0].Truth ? args[1] : args[2]) : throw new ExprException("if takes a condition and two values."),
                _ => throw new ExprException($"There is no function „{name}”."),
            };
        }
    }
}

/// <summary>A formula that cannot be read or has no value.</summary>
public sealed class ExprException(string message) : Exception(message);
