// Stand-in for Windows: the WQL query language of WMI (System.Management), used by the
// ManagementObjectSearcher stand-in in Management.cs. A small evaluator of
//   SELECT * | Prop[, Prop...] FROM Class [WHERE condition]
// condition: comparisons joined by AND / OR (AND binds tighter) and grouped by parentheses;
// a comparison is  operand op operand  with op one of = <> != < > <= >=, an operand a property
// name, a string literal ('...' or "...", backslash escapes the next character) or a number.
// Keywords and property names are case-insensitive. Comparison rules:
//   - NULL (a property the instance lacks) on either side: false;
//   - a number on one side and a value that reads as a number on the other: numeric;
//   - two DMTF datetimes (yyyymmddHHMMSS.ffffff+zzz): compared as points in time (the same as a
//     lexical comparison when the offsets agree);
//   - otherwise strings, compared case-insensitively.
// A text that does not follow this grammar throws ManagementException("Invalid query").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Text;

namespace WindowsStandIn
{
    internal sealed class WqlQuery
    {
        /// <summary>The class after FROM.</summary>
        public string ClassName;

        /// <summary>The selected properties; null for SELECT *.</summary>
        public List<string> Properties;

        /// <summary>The WHERE condition over a property look-up (null when the instance lacks it); null when there is no WHERE.</summary>
        public Func<Func<string, object>, bool> Where;

        public bool Matches(Func<string, object> property)
        {
            return Where == null || Where(property);
        }
    }

    internal static class Wql
    {
        private enum Kind { Word, Text, Number, Symbol, End }

        private struct Token
        {
            public Kind Kind;
            public string Value;
            public override string ToString() { return Value; }
        }

        public static WqlQuery Parse(string text)
        {
            var parser = new Parser(Tokenize(text ?? ""), text);
            return parser.Query();
        }

        private static ManagementException Invalid(string text, string why)
        {
            return new ManagementException("Invalid query: " + why + " in \"" + text + "\"");
        }

        private static List<Token> Tokenize(string text)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (char.IsLetter(c) || c == '_')
                {
                    int start = i;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
                    tokens.Add(new Token { Kind = Kind.Word, Value = text.Substring(start, i - start) });
                }
                else if (char.IsDigit(c) || ((c == '-' || c == '+') && i + 1 < text.Length && char.IsDigit(text[i + 1])))
                {
                    int start = i++;
                    while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.')) i++;
                    tokens.Add(new Token { Kind = Kind.Number, Value = text.Substring(start, i - start) });
                }
                else if (c == '\'' || c == '"')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= text.Length) throw Invalid(text, "unterminated string");
                        char d = text[i++];
                        if (d == c) break;
                        if (d == '\\' && i < text.Length) d = text[i++];
                        sb.Append(d);
                    }
                    tokens.Add(new Token { Kind = Kind.Text, Value = sb.ToString() });
                }
                else
                {
                    string two = i + 1 < text.Length ? text.Substring(i, 2) : "";
                    if (two == "<>" || two == "!=" || two == "<=" || two == ">=")
                    {
                        tokens.Add(new Token { Kind = Kind.Symbol, Value = two });
                        i += 2;
                    }
                    else if ("=<>(),*".IndexOf(c) >= 0)
                    {
                        tokens.Add(new Token { Kind = Kind.Symbol, Value = c.ToString() });
                        i++;
                    }
                    else
                    {
                        throw Invalid(text, "unexpected '" + c + "'");
                    }
                }
            }
            tokens.Add(new Token { Kind = Kind.End, Value = "" });
            return tokens;
        }

        private sealed class Parser
        {
            private readonly List<Token> tokens;
            private readonly string text;
            private int pos;

            public Parser(List<Token> tokens, string text)
            {
                this.tokens = tokens;
                this.text = text;
            }

            private Token Peek { get { return tokens[pos]; } }

            private bool IsKeyword(string word)
            {
                return Peek.Kind == Kind.Word && string.Equals(Peek.Value, word, StringComparison.OrdinalIgnoreCase);
            }

            private bool IsSymbol(string symbol)
            {
                return Peek.Kind == Kind.Symbol && Peek.Value == symbol;
            }

            private void Expect(bool ok, string what)
            {
                if (!ok) throw Invalid(text, "expected " + what + " at '" + Peek.Value + "'");
                pos++;
            }

            private string Name()
            {
                string name = Peek.Value;
                Expect(Peek.Kind == Kind.Word, "a name");
                return name;
            }

            public WqlQuery Query()
            {
                var query = new WqlQuery();
                // Only SELECT queries parse here. Windows also accepts the ASSOCIATORS OF and
                // REFERENCES OF forms of WQL, which throw Invalid query in this evaluator.
                Expect(IsKeyword("SELECT"), "SELECT");
                if (IsSymbol("*"))
                {
                    pos++;
                }
                else
                {
                    query.Properties = new List<string> { Name() };
                    while (IsSymbol(","))
                    {
                        pos++;
                        query.Properties.Add(Name());
                    }
                }
                Expect(IsKeyword("FROM"), "FROM");
                query.ClassName = Name();
                if (IsKeyword("WHERE"))
                {
                    pos++;
                    query.Where = Or();
                }
                Expect(Peek.Kind == Kind.End, "the end of the query");
                return query;
            }

            private Func<Func<string, object>, bool> Or()
            {
                var left = And();
                while (IsKeyword("OR"))
                {
                    pos++;
                    var l = left;
                    var r = And();
                    left = p => l(p) || r(p);
                }
                return left;
            }

            private Func<Func<string, object>, bool> And()
            {
                var left = Primary();
                while (IsKeyword("AND"))
                {
                    pos++;
                    var l = left;
                    var r = Primary();
                    left = p => l(p) && r(p);
                }
                return left;
            }

            private Func<Func<string, object>, bool> Primary()
            {
                if (IsSymbol("("))
                {
                    pos++;
                    var inner = Or();
                    Expect(IsSymbol(")"), "')'");
                    return inner;
                }
                var left = Operand();
                string op = Peek.Value;
                // Only these seven symbols are accepted between two operands. The WQL operators
                // LIKE, ISA, IS NULL and IS NOT NULL, which Windows accepts, throw Invalid query
                // here.
                Expect(Peek.Kind == Kind.Symbol && (op == "=" || op == "<>" || op == "!=" || op == "<" || op == ">" || op == "<=" || op == ">="), "a comparison operator");
                var right = Operand();
                return p => Compare(left(p), op, right(p));
            }

            private Func<Func<string, object>, object> Operand()
            {
                Token t = Peek;
                // Any word other than AND or OR is read as a property name. So TRUE, FALSE, NULL
                // and NOT are looked up as properties here, while Windows treats them as WQL
                // keywords.
                if (t.Kind == Kind.Word && !IsKeyword("AND") && !IsKeyword("OR"))
                {
                    pos++;
                    return p => p(t.Value);
                }
                if (t.Kind == Kind.Text)
                {
                    pos++;
                    return p => t.Value;
                }
                if (t.Kind == Kind.Number)
                {
                    pos++;
                    decimal number = decimal.Parse(t.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
                    return p => number;
                }
                throw Invalid(text, "expected a property or a literal at '" + t.Value + "'");
            }
        }

        private static bool Compare(object left, string op, object right)
        {
            if (left == null || right == null) return false;
            int order;
            decimal l, r;
            DateTime dl, dr;
            if ((IsNumber(left) || IsNumber(right)) && ToNumber(left, out l) && ToNumber(right, out r))
            {
                order = l.CompareTo(r);
            }
            else if (left is string && right is string && Wmi.TryParseDmtf((string)left, out dl) && Wmi.TryParseDmtf((string)right, out dr))
            {
                order = dl.CompareTo(dr);
            }
            else
            {
                order = string.Compare(Text(left), Text(right), StringComparison.OrdinalIgnoreCase);
            }
            switch (op)
            {
                case "=": return order == 0;
                case "<>":
                case "!=": return order != 0;
                case "<": return order < 0;
                case ">": return order > 0;
                case "<=": return order <= 0;
                default: return order >= 0;
            }
        }

        private static bool IsNumber(object value)
        {
            return value is byte || value is sbyte || value is short || value is ushort || value is int || value is uint
                || value is long || value is ulong || value is float || value is double || value is decimal;
        }

        private static bool ToNumber(object value, out decimal number)
        {
            if (IsNumber(value))
            {
                number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                return true;
            }
            return decimal.TryParse(Text(value), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }

        private static string Text(object value)
        {
            if (value is bool) return (bool)value ? "TRUE" : "FALSE";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
