/*
 * Holds named shape formulas, such as the seat counts for straight and ring edges, and evaluates
 * formula text against a dictionary of measured values with a small recursive-descent parser. Eval
 * builds a Parser, calls Expr and then End, so text left over after a complete expression is
 * rejected. Any FormulaError, NaN result or infinite result becomes NaN, with a message in why.
 * Precedence runs from a single comparison (lowest), through + and −, then × and ÷, then unary
 * signs, to brackets, numbers, names and calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Carries a formula's expression text together with its name, unit and source words; nothing
    /// here checks that Expr parses.
    /// </summary>
    public sealed class ShapeFormulaDef
    {
        public string Name, Unit, Expr;
        public bool PerSeatEdge;
        public string Source;
        public bool Yours;
    }

    /// <summary>
    /// The figure behind a shape: a named formula with its unit and source, and a small evaluator that works it out
    /// from the shape's measured numbers. Pure so it tests.
    /// </summary>
    public static class ShapeFormula
    {
        /// <summary>The width of one seat along a seat edge, in mm.</summary>
        public const double SeatMm = 600;

        // A ring gets the ring's seat formula; anything else the straight one.
        public static ShapeFormulaDef SeatsFor(string kind)
        {
            // The match ignores case, and a null kind gets Seats. Example with Segments 4 and
            // SeatEdge 4700: the straight formula gives rounddown(7.83) = 7, while the ring
            // formula gives 4 × rounddown(1175 / 600) = 4 × 1 = 4.
            return string.Equals(kind, "ring", StringComparison.OrdinalIgnoreCase) ? RingSeats : Seats;
        }

        /// <summary>
        /// Example: SeatEdge 2450 gives 2450 / 600 = 4.083, which rounds down to 4.
        /// </summary>
        public static readonly ShapeFormulaDef Seats = new ShapeFormulaDef
        {
            Name = "Seats", Unit = "no.", Expr = "rounddown(SeatEdge / 600)", PerSeatEdge = true, Source = SeatSource, Yours = true
        };

        /// <summary>
        /// A RING divides its seat edge into segments and counts whole seats in each.
        /// </summary>
        public static readonly ShapeFormulaDef RingSeats = new ShapeFormulaDef
        {
            Name = "Seats", Unit = "no.",
            Expr = "Segments * rounddown(SeatEdge / Segments / 600)", PerSeatEdge = true, Source = SeatSource, Yours = true
        };

        /// <summary>
        /// Where the seat figure comes from.
        /// </summary>
        public const string SeatSource = "600 mm a seat · a planning figure (Inclusive Mobility 2021 asks at least 500 a person); source still to find · yours";

        /// <summary>
        /// One expression, one way to write it — × and ÷ spaced, joined names split before their capitals.
        /// </summary>
        public static string Display(string expr)
        {
            if (string.IsNullOrEmpty(expr)) return "";
            // The result is for showing only. Splitting "SeatEdge" into "Seat Edge" makes the
            // parser read two names, so "rounddown(SeatEdge / 600)" displays as "rounddown(Seat
            // Edge ÷ 600)" and cannot be evaluated.
            string s = expr.Replace("*", " × ").Replace("/", " ÷ ");
            s = Regex.Replace(Regex.Replace(s, "([a-z])([A-Z])", "$1 $2"), "\\s+", " ");
            // Removes the space that the replacements leave just inside brackets.
            return s.Replace("( ", "(").Replace(" )", ")").Trim();
        }

        public static double Eval(string expr, IDictionary<string, double> vars, out string why)
        {
            why = null;
            try
            {
                var p = new Parser(expr ?? "", vars);
                double v = p.Expr();
                // Without this check, "2 3" would quietly give 2.
                p.End();
                if (double.IsNaN(v) || double.IsInfinity(v)) { why = "The formula gives no number."; return double.NaN; }
                return v;
            }
            catch (FormulaError e) { why = e.Message; return double.NaN; }
        }

        private sealed class FormulaError : Exception { public FormulaError(string m) : base(m) { } }

        /// <summary>
        /// The grammar: the four arithmetic operators in their usual order, unary minus, brackets, numbers, names (case
        /// blind), comparisons giving 1 or 0, and rounddown/roundup/min/max/if.
        /// </summary>
        private sealed class Parser
        {
            private readonly string _s;
            private int _i;
            private readonly Dictionary<string, double> _vars;

            public Parser(string s, IDictionary<string, double> vars)
            {
                _s = s;
                // Copying into a case-blind dictionary lets "seatedge" find "SeatEdge"; keys that
                // differ only by case overwrite each other, and the last one wins.
                _vars = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                if (vars != null) foreach (var kv in vars) _vars[kv.Key] = kv.Value;
            }

            private void Skip() { while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++; }
            private char Peek() { Skip(); return _i < _s.Length ? _s[_i] : '\0'; }
            private bool Eat(string t)
            {
                Skip();
                if (_i + t.Length > _s.Length) return false;
                if (string.CompareOrdinal(_s, _i, t, 0, t.Length) == 0) { _i += t.Length; return true; }
                return false;
            }
            public void End()
            {
                Skip();
                if (_i < _s.Length) throw new FormulaError("Something after the end: \"" + _s.Substring(_i) + "\".");
            }

            public double Expr()
            {
                // At most one comparison is read, so "1 < 2 < 3" leaves "< 3" behind and End
                // rejects it.
                double v = Add();
                // A comparison gives one or zero.
                if (Eat("<=")) return v <= Add() ? 1 : 0;
                // The two-character operators are tried before "<" and ">"; otherwise "<=" would
                // take "<" and then fail on "=".
                if (Eat(">=")) return v >= Add() ? 1 : 0;
                // "<>" and "=" compare within 1e-9, so float noise does not flip the answer.
                if (Eat("<>")) return Math.Abs(v - Add()) > 1e-9 ? 1 : 0;
                if (Eat("<")) return v < Add() ? 1 : 0;
                if (Eat(">")) return v > Add() ? 1 : 0;
                if (Eat("=")) return Math.Abs(v - Add()) <= 1e-9 ? 1 : 0;
                return v;
            }

            private double Add()
            {
                // The loop makes + and − left-associative: 10 − 3 − 2 gives 5, not 9.
                double v = Mul();
                while (true)
                {
                    if (Eat("+")) v += Mul();
                    else if (Eat("-") || Eat("−")) v -= Mul();
                    else break;
                }
                return v;
            }

            private double Mul()
            {
                double v = Unary();
                while (true)
                {
                    // A divisor within 1e-12 of zero throws, so Eval returns NaN with "Divided by
                    // 0." instead of an infinity.
                    if (Eat("*") || Eat("×")) v *= Unary();
                    else if (Eat("/") || Eat("÷")) { double d = Unary(); if (Math.Abs(d) < 1e-12) throw new FormulaError("Divided by 0."); v /= d; }
                    else break;
                }
                return v;
            }

            private double Unary()
            {
                // Signs bind tighter than × and ÷, so "-2*3" is (−2) × 3, and the recursion lets
                // "--2" give 2.
                if (Eat("-") || Eat("−")) return -Unary();
                if (Eat("+")) return Unary();
                return Primary();
            }

            private double Primary()
            {
                char c = Peek();
                if (c == '(')
                {
                    // Peek has already skipped whitespace, so _i points at the bracket being
                    // consumed.
                    _i++;
                    double v = Expr();
                    if (!Eat(")")) throw new FormulaError("A bracket is not closed.");
                    return v;
                }
                // A number is a run of digits and points with no exponent: ".5" parses, while
                // "1.2.3" is gathered whole and fails TryParse.
                if (char.IsDigit(c) || c == '.')
                {
                    int start = _i;
                    while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.')) _i++;
                    double d;
                    if (!double.TryParse(_s.Substring(start, _i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                        throw new FormulaError("Not a number: \"" + _s.Substring(start, _i - start) + "\".");
                    return d;
                }
                if (char.IsLetter(c) || c == '_')
                {
                    int start = _i;
                    while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_')) _i++;
                    string name = _s.Substring(start, _i - start);
                    // A name followed by "(", even after spaces, is a function call; otherwise it
                    // is looked up as a variable.
                    if (Peek() == '(')
                    {
                        _i++;
                        var args = new List<double>();
                        // "max()" gets no arguments here and then fails in Need.
                        if (Peek() != ')')
                        {
                            do { args.Add(Expr()); } while (Eat(","));
                        }
                        if (!Eat(")")) throw new FormulaError(name + "( is not closed.");
                        return Call(name, args);
                    }
                    double v;
                    if (_vars.TryGetValue(name, out v)) return v;
                    throw new FormulaError("No number called " + name + ".");
                }
                // Peek returns '\0' at the end of the text, which means an operand was expected
                // but the formula stopped.
                throw new FormulaError(c == 0 ? "The formula ends too soon." : "Not understood: \"" + c + "\".");
            }

            private static double Call(string name, List<double> a)
            {
                switch (name.ToLowerInvariant())
                {
                    // The 1e-9 nudges keep float noise from moving the result:
                    // rounddown(2.9999999999) gives 3, and roundup(3.0000000001) gives 3.
                    case "roundup": Need(name, a, 1, 1); return Math.Ceiling(a[0] - 1e-9);
                    case "rounddown": Need(name, a, 1, 1); return Math.Floor(a[0] + 1e-9);
                    // min and max take 1 to 99 arguments and fold over all of them, starting from
                    // the first.
                    case "min": Need(name, a, 1, 99); double m = a[0]; foreach (var x in a) m = Math.Min(m, x); return m;
                    case "max": Need(name, a, 1, 99); double M = a[0]; foreach (var x in a) M = Math.Max(M, x); return M;
                    // All three arguments are evaluated before one is chosen, so a division by
                    // zero in the unused branch still fails the whole formula.
                    case "if": Need(name, a, 3, 3); return Math.Abs(a[0]) > 1e-12 ? a[1] : a[2];
                    default: throw new FormulaError("No function called " + name + " (roundup, rounddown, min, max, if).");
                }
            }

            private static void Need(string name, List<double> a, int lo, int hi)
            {
                // Messages read like "if takes 3 numbers.", "roundup takes 1 number." or "min
                // takes 1 or more numbers."
                if (a.Count < lo || a.Count > hi)
                    throw new FormulaError(name + " takes " + (lo == hi ? lo.ToString(CultureInfo.InvariantCulture) : lo + " or more") + " number" + (hi == 1 ? "" : "s") + ".");
            }
        }
    }
}
