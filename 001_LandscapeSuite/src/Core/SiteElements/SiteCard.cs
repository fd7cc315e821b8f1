using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Kerbs;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>One row of a card: what it reads, how it shows, and the acts it offers.</summary>
    public sealed class CardRow
    {
        public SiteRowKind Kind;
        public bool ZeroOk;
        public bool Tiles;
        public bool InlineCount;
        public bool Drop;
        public string Field = "";
        public string Field2 = "";
        public string Label = "";
        public string Tip = "";
        public string Unit = "";
        public string[] Values = new string[0];
        public string[] Words = new string[0];
        public string Role = "";
        public string[] Lights = new string[0];
        public string Guide = "";
        public string Inline = "";
        public string InlinePre = "";
        public string InlineUnit = "";
        public string Button = "";           // a Button row's own caption
        public string Amber = "";
        public string[] ActKeys = new string[0];
        public string[] ActWords = new string[0];  // one caption per act key
    }

    /// <summary>One panel of a card: a title, an optional bracket of words, rows in
    /// the order the element reads them.</summary>
    public sealed class CardGroup
    {
        public string Title = "";
        public string Sub = "";
        public List<CardRow> Rows = new List<CardRow>();
        public List<string> Notes = new List<string>();
        public List<string> Warnings = new List<string>();

        public CardGroup(string title, string sub) { Title = title ?? ""; Sub = sub ?? ""; }
        public CardGroup Add(CardRow r) { if (r != null) Rows.Add(r); return this; }
    }

    /// <summary>
    /// A site element's own design: the variant the element resolves, and the
    /// reading of it — what is asked, what can be had, what was worked out.
    /// </summary>
    public abstract class SiteCard
    {
        protected static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public abstract string Title { get; }
        public abstract string Summary { get; }

        public string VariantKey = "";
        public IDictionary<string, string> Vals = new Dictionary<string, string>();

        protected SiteCard() { }

        /// <summary>The card's sections, in the order the element reads them.</summary>
        public abstract System.Collections.Generic.List<CardGroup> Groups();

        /// <summary>A field's worked-out number.</summary>
        public abstract KerbNum Num(string field);

        /// <summary>The fields a family's variants share.</summary>
        public virtual string[] FamilyFields { get { return new string[0]; } }

        public virtual bool ZeroOk(string field) { return false; }

        /// <summary>The family's own default word for a field.</summary>
        public abstract string StartChoice(string field);

        /// <summary>
        /// The field's own word as stored, trimmed; a field the variant does not
        /// answer for reads "".
        /// </summary>
        public string Stored(string field)
        {
            string v;
            if (Vals == null || !Vals.TryGetValue(field ?? "", out v)) return "";
            return (v ?? "").Trim();
        }

        /// <summary>
        /// The choice the inspector opens on: the variant's answer, read through
        /// <see cref="Norm"/>, when it gave one, the family's start word when it did not.
        /// </summary>
        public string Choice(string field, out bool own)
        {
            string v = Stored(field);
            own = v.Length > 0;
            return own ? Norm(field, v) : StartChoice(field);
        }

        /// <summary>A field's stored word, read toward the value the rules take.</summary>
        public virtual string Norm(string field, string stored) { return stored; }

        public string Choice(string field) { bool own; return Choice(field, out own); }
        public bool On(string field) { return Choice(field) == "yes"; }

        /// <summary>
        /// The variant's value for a field, else the catalogue's size, else the named start.
        /// </summary>
        public KerbNum Pick(string field, double fromSize, double start, bool zeroOk = false)
        {
            double v = KerbVals.Num(Vals, field);
            // A variant's zero counts only where zeroOk allows it; otherwise zero or a missing
            // value falls to the catalogue size, then the start.
            if (!double.IsNaN(v) && (v > 0 || (zeroOk && v >= 0))) return new KerbNum(v, "variant");
            if (!double.IsNaN(fromSize) && fromSize > 0) return new KerbNum(fromSize, "size");
            return new KerbNum(start, "start");
        }

        /// <summary>A non-negative count word, or the start.</summary>
        public int Count(string field, int start)
        {
            double v = KerbVals.Num(Vals, field);
            // Rounds to the nearest whole number: 2.5 gives 2 by banker's rounding, 3.5 gives 4.
            return (!double.IsNaN(v) && v >= 0) ? (int)Math.Round(v) : start;
        }

        /// <summary>The size words of the chosen product ("200 × 100 × 150").</summary>
        public string SizeWords
        {
            get { string s, k, m, fn; CountEngine.SplitVariantKey(VariantKey ?? "", out s, out k, out m, out fn); return (s ?? "").Trim(); }
        }

        /// <summary>The catalogue's own key word.</summary>
        public string KeyWord
        {
            get { string s, k, m, fn; CountEngine.SplitVariantKey(VariantKey ?? "", out s, out k, out m, out fn); return (k ?? "").Trim(); }
        }

        public string FinishWord
        {
            get { string s, k, m, fn; CountEngine.SplitVariantKey(VariantKey ?? "", out s, out k, out m, out fn); return (fn ?? "").Trim(); }
        }

        /// <summary>The positive numbers in a size, in order.</summary>
        public static List<double> SizeNums(string size)
        {
            var nums = new List<double>();
            if (string.IsNullOrWhiteSpace(size)) return nums;
            // ×, X and * all split like x, so "200 × 100 × 150" gives 200, 100, 150.
            foreach (var part in size.Replace('×', 'x').Replace('X', 'x').Replace('*', 'x').Split('x'))
            {
                double d;
                // Only the leading digits and dots of each part are kept, so "150mm" reads 150; a
                // part with none is skipped.
                var digits = new string(part.Trim().TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray());
                // Zero sizes are dropped, so every number returned is positive.
                if (double.TryParse(digits, NumberStyles.Float, Inv, out d) && d > 0) nums.Add(d);
            }
            return nums;
        }

        /// <summary>The answers that were worked out, as label and value pairs.</summary>
        public abstract List<KeyValuePair<string, string>> WorkedOut();

        /// <summary>A field's own words, for a card to print.</summary>
        public abstract string Label(string field);
    }
}
