/*
 * Holds a table's layout choices and turns them into a pipe-separated stamp kept on the drawing,
 * then reads that stamp back. TableSpec folds the stamp into a signature together with the table's
 * type, form, scope and columns. Parse reads the first three fields by position and the rest by
 * word, ignoring words it does not know. An empty stamp gives the current defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Tables
{
    /// <summary>The way a table is set out, as words, so it can be saved on the drawing.</summary>
    public sealed class TableLook
    {
        public double TextMm = 2.5;
        public PictureFit Fit;
        public bool Total = true;
        public bool TrueTiles;
        public TableColour Colour;
        public int Version = 2;     // 2 = the redesign; 1 = the original, kept so old drawings keep theirs
        public bool Heads = true;   // the redesign always shows headings
        public bool Sc2 { get { return Version >= 2; } }

        public TableLook Copy()
        {
            return new TableLook { TextMm = TextMm, Fit = Fit, Total = Total, TrueTiles = TrueTiles, Colour = Colour, Version = Version, Heads = Heads };
        }

        public bool Same(TableLook o)
        {
            // TextMm is compared within 1e-6 rather than exactly; every other field must match
            // exactly.
            return o != null && Math.Abs(o.TextMm - TextMm) < 1e-6 && o.Fit == Fit && o.Total == Total && o.TrueTiles == TrueTiles && o.Colour == Colour && o.Version == Version && o.Heads == Heads;
        }

        public string Stamp()
        {
            string s = TextMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "|" + TableRules.FitWord(Fit) + "|" + (Total ? "1" : "0");
            bool anyway = Colour != 0 || Version >= 2 || Heads;
            // With tiles off, "hatch" is written only when a colour, version or headings token
            // follows. Parse never looks for it and reads tiles only from "tiles". The defaults
            // give "2.5|<fit word>|1|hatch|v2|heads".
            if (TrueTiles) s += "|tiles"; else if (anyway) s += "|hatch";
            if (Colour != 0) s += "|" + TableFace.ColourWord(Colour);
            if (Version >= 2) s += "|v" + Version.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (Heads) s += "|heads";
            return s;
        }

        /// <summary>Holds whichever parts it understands, so a drawing newer than this build still leaves its look in place.</summary>
        public static TableLook Parse(string s)
        {
            var l = new TableLook();
            if (string.IsNullOrEmpty(s)) return l;
            // A stamp without "v" or "heads" tokens therefore parses as version 1 without
            // headings.
            l.Version = 1; l.Heads = false;    // a drawing drawn before the tokens existed
            string[] p = s.Split('|');
            double mm;
            // A size that fails to parse, or is not above zero, leaves the size at 2.5 mm.
            if (p.Length > 0 && double.TryParse(p[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out mm) && mm > 0) l.TextMm = mm;
            if (p.Length > 1) l.Fit = TableRules.FitOf(p[1]);
            if (p.Length > 2) l.Total = p[2] != "0";
            for (int i = 3; i < p.Length; i++)
            {
                // Tokens from the fourth field on can come in any order. "v3" sets version 3,
                // while "v0" or a bare "v" is skipped.
                string w = p[i].Trim();
                if (w == "tiles") l.TrueTiles = true;
                else if (w == "heads") l.Heads = true;
                else if (w == "pale" || w == "full") l.Colour = TableFace.ColourOf(w);
                else { int v; if (w.Length > 1 && w[0] == 'v' && int.TryParse(w.Substring(1), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0) l.Version = v; }
            }
            return l;
        }
    }

    public struct RowQty
    {
        public double N, A, L, V;
        public RowQty(double n, double a, double l) { N = n; A = a; L = l; V = 0; }
        public RowQty(double n, double a, double l, double v) { N = n; A = a; L = l; V = v; }
        /// <summary>
        /// Only a value above zero counts, so a row whose values are all zero or negative has
        /// nothing.
        /// </summary>
        public bool Any { get { return N > 0 || A > 0 || L > 0 || V > 0; } }
    }

    public sealed class UnitTotal { public string Unit; public double Value; public bool Count; }

    public sealed class TableSpec
    {
        public ScheduleBuilder.ScheduleType Type;
        public TableAs As;
        public TableScope Scope;
        public List<string> Cols = new List<string>();
        public TableLook Look = new TableLook();

        // A board splits across more than one of these.  Page is 0 for a
        // whole table.
        public int Page, Pages;

        public TableSpec Copy()
        {
            // Cols and Look are copied rather than shared, so editing the copy leaves this spec
            // unchanged.
            return new TableSpec { Type = Type, As = As, Scope = Scope, Cols = new List<string>(Cols ?? new List<string>()), Look = (Look ?? new TableLook()).Copy(), Page = Page, Pages = Pages };
        }

        public string Signature()
        {
            // Page and Pages are added only for a board, so each page of one board gets its own
            // signature.
            return Type + "|" + As + "|" + Scope + "|" + string.Join(",", Cols ?? new List<string>()) + "|" + (Look ?? new TableLook()).Stamp() + (As == TableAs.Board ? "|" + Page + "/" + Pages : "");
        }
    }
}
