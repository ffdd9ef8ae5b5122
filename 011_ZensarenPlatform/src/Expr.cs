using System.Globalization;

namespace Zensaren.Platform;

/// <summary>A formula that a measure or a parameter is written as: numbers, names read through a
/// resolver (such as attr.height or qty.NetVolume), + - * / ^, brackets and a few functions.</summary>
public static class Expr
{
    public static readonly string[] FunctionNames = ["abs", "min", "max", "round", "floor", "ceil", "sqrt"];

    /// <summary>The formula's value; a name the resolver does not know, or a formula that does not
    /// read, is an <see cref="ExprException"/>.</summary>
    public static double Eval(string text, Func<string, double?> resolve)
    {
        var p = new Parser(text, resolve);
        double v = p.Sum();
        p.Skip();
        if (p.At < text.Length) throw new ExprException($"Unexpected „{text[p.At]}” at {p.At + 1}.");
        if (!double.IsFinite(v)) throw new ExprException("The formula has no finite value.");
        return v;
    }

    private sealed class Parser(string s, Func<string, double?> resolve)
    {
        public int At;

        public void Skip() { while (At < s.Length && char.IsWhiteSpace(s[At])) At++; }

        private bool Eat(char c) { Skip(); if (At < s.Length && s[At] == c) { At++; return true; } return false; }

        public double Sum()
        {
            double v = Product();
            for (; ; )
                if (Eat('+')) v += Product();
                else if (Eat('-')) v -= Product();
                else return v;
        }

        private double Product()
        {
            double v = Power();
            for (; ; )
                if (Eat('*')) v *= Power();
                else if (Eat('/')) v /= Power();
                else return v;
        }

        private double Power()
        {
            double b = Unary();
            return Eat('^') ? Math.Pow(b, Power()) : b;
        }

        private double Unary() => Eat('-') ? -Unary() : Eat('+') ? Unary() : Atom();

        private double Atom()
        {
            Skip();
            if (Eat('('))
            {
                double v = Sum();
                if (!Eat(')')) throw new ExprException("A bracket is not closed.");
                return v;
            }
            int start = At;
            if (At < s.Length && (char.IsDigit(s[At]) || s[At] == '.'))
            {
                while (At < s.Length && (char.IsDigit(s[At]) || s[At] == '.')) At++;
                if (At < s.Length && s[At] is 'e' or 'E')
                {
                    At++;
                    if (At < s.Length && s[At] is '+' or '-') At++;
                    while (At < s.Length && char.IsDigit(s[At])) At++;
                }
                return double.TryParse(s[start..At], NumberStyles.Float, CultureInfo.InvariantCulture, out double n)
                    ? n : throw new ExprException($"„{s[start..At]}” is not a number.");
            }
            while (At < s.Length && (char.IsLetterOrDigit(s[At]) || s[At] is '_' or '.')) At++;
            if (At == start)
                throw new ExprException(At < s.Length ? $"Unexpected „{s[At]}” at {At + 1}." : "The formula ends too soon.");
            string name = s[start..At];
            if (Eat('(')) return Call(name);
            return resolve(name) ?? throw new ExprException($"„{name}” has no value.");
        }

        private double Call(string name)
        {
            var args = new List<double>();
            if (!Eat(')'))
            {
                do args.Add(Sum()); while (Eat(','));
                if (!Eat(')')) throw new ExprException($"{name}( is not closed.");
            }
            double One() => args.Count == 1 ? args[0] : throw new ExprException($"{name} takes one value.");
            return name switch
            {
                "abs" => Math.Abs(One()),
                "sqrt" => Math.Sqrt(One()),
                "floor" => Math.Floor(One()),
                "ceil" => Math.Ceiling(One()),
                "round" => args.Count == 2 ? Math.Round(args[0], (int)args[1]) : Math.Round(One()),
                "min" when args.Count > 0 => args.Min(),
                "max" when args.Count > 0 => args.Max(),
                _ => throw new ExprException($"There is no function „{name}”."),
            };
        }
    }
}

/// <summary>A formula that cannot be read or has no value.</summary>
public sealed class ExprException(string message) : Exception(message);
