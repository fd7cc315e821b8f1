/*
 * Holds the boxes of one title block as TbTaught entries, plus counts of how many are taught,
 * guessed or asked, and a stored JSON form. A teaching is built either from a TbCameIn through
 * From or from bare TbBox items through FromBoxes. Both hand each box to FromBox, which sets its
 * starting sitting, decides what it prints and, for pictures, asks HostOf whose logo it is. From
 * then runs OneLogoAParty across the finished list. ToBoxes turns the boxes back into TbBox items,
 * and ToJson and FromJson store and restore everything under short keys, with FromNode filling
 * defaults for anything absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LandscapeSuite.Core.TitleBlocks
{
    /// <summary>What you teach about your paper's title block: every box, what it
    /// prints, and the questions still open about it.</summary>
    public sealed class TbTeaching
    {
        public string Block = "";
        public string Paper = "";
        // The raw path of the source document; empty when unknown.
        public string Source = "";
        // The drawing's own file name, when it has one.
        public string BlockName = "";
        /// <summary>
        /// From replaces a non-positive StripW, together with StripH, by the extent of the boxes;
        /// FromBoxes always uses that extent.
        /// </summary>
        public double StripW, StripH;   // mm, the strip's own scale

        public List<TbTaught> Boxes = new List<TbTaught>();

        /// <summary>
        /// These counts compare State literally, so a box with any other state is counted by none
        /// of them, and the three can sum to less than Boxes.Count.
        /// </summary>
        public int Taught { get { int n = 0; foreach (var b in Boxes) if (b.State == "taught") n++; return n; } }
        public int Guessed { get { int n = 0; foreach (var b in Boxes) if (b.State == "guess") n++; return n; } }
        public int AskedCount { get { int n = 0; foreach (var b in Boxes) if (b.State == "asked") n++; return n; } }
        public TbTaught Find(string id) { foreach (var b in Boxes) if (b.Id == id) return b; return null; }

        // Both kinds of open question: guesses and boxes that were asked about.
        public int ToAnswer { get { return Guessed + AskedCount; } }
        public string ReadLine()
        {
            int n = Boxes.Count;
            // With 5 boxes, 3 taught, 1 guess and 1 asked, this gives "3 of 5 read · 2 to answer";
            // with nothing open it reports every box as taught.
            return ToAnswer == 0 ? n + " of " + n + " taught"
                : Taught + " of " + n + " read · " + ToAnswer + " to answer";
        }

        public string Count()
        {
            // Zero taught still reads "0 boxes taught"; the guessed and asked parts are appended
            // only when non-zero.
            string r = Taught + (Taught == 1 ? " box" : " boxes") + " taught";
            if (Guessed > 0) r += " · " + Guessed + " guessed";
            if (AskedCount > 0) r += " · " + AskedCount + " asked";
            return r;
        }

        public string NewId()
        {
            // Starting at Count + 1 and climbing past taken ids: boxes d1 and d3 give n = 3, which
            // is taken, so the result is d4. Ids not of the form "d" plus a number never block.
            int n = Boxes.Count + 1;
            while (Boxes.Any(b => b.Id == "d" + n)) n++;
            return "d" + n;
        }

        public TbTeaching Copy()
        {
            var c = (TbTeaching)MemberwiseClone();
            // MemberwiseClone would share the Boxes list, so it is replaced with a list of box
            // copies, each carrying its own copied Sit.
            c.Boxes = Boxes.Select(b => b.Copy()).ToList();
            return c;
        }

        // ─────────────── from what the block said

        public static TbTeaching From(TbCameIn came)
        {
            var t = new TbTeaching();
            // A null input yields an empty teaching with zero strip size.
            if (came == null) return t;
            t.Block = System.IO.Path.GetFileNameWithoutExtension(came.FileName ?? "");
            t.Paper = came.Paper ?? "";
            t.StripW = came.StripW; t.StripH = came.StripH;
            // FromBox gets the whole list so HostOf can look for party labels around each picture.
            foreach (var b in came.Boxes) t.Boxes.Add(FromBox(b, came.Boxes));
            // This has to run after every box is built, because it compares logos across boxes.
            OneLogoAParty(t);
            // no strip scale given: take the extent of the boxes
            if (t.StripW <= 0 && t.Boxes.Count > 0)
            {
                // The extent is the largest right edge and the largest bottom edge; a box at X =
                // 150 with W = 30 makes StripW at least 180.
                t.StripW = t.Boxes.Max(b => b.X + b.W);
                t.StripH = t.Boxes.Max(b => b.Y + b.H);
            }
            return t;
        }

        // Within one party only the largest logo keeps that party; the others are
        // guessed to be your office's.
        private static void OneLogoAParty(TbTeaching t)
        {
            // Office logos are left out; every other logo is grouped by its party.
            foreach (var g in t.Boxes.Where(b => b.IsLogo && b.LogoOf != TbTaught.LogoOffice)
                                     .GroupBy(b => b.LogoOf).ToList())
            {
                // Sorted by area, the largest keeps its party: owner logos of 40×20 (800) and
                // 30×15 (450) leave the smaller one guessed as the office's. On equal areas the
                // earlier box keeps it, since the sort is stable.
                foreach (var b in g.OrderByDescending(x => x.W * x.H).Skip(1))
                {
                    b.LogoOf = TbTaught.LogoOffice;
                    b.Note = "Your Office's Logo, Always the Same";
                    b.State = "guess";
                }
            }
        }

        // Builds a teaching straight from boxes; the strip's scale is the extent of the boxes.
        public static TbTeaching FromBoxes(IEnumerable<TbBox> boxes, string block, string paper)
        {
            // A null sequence counts as no boxes; Source and BlockName stay empty here.
            var got = (boxes ?? new TbBox[0]).ToList();
            var s = new TbTeaching { Block = block ?? "", Paper = paper ?? "" };
            foreach (var b in got) s.Boxes.Add(FromBox(b, got));

            if (s.Boxes.Count > 0)
            {
                s.StripW = s.Boxes.Max(b => b.X + b.W);
                s.StripH = s.Boxes.Max(b => b.Y + b.H);
            }
            return s;
        }

        // What the block thinks each box is, and how its text sits to begin with.
        public static TbTaught FromBox(TbBox b, IList<TbBox> all)
        {
            // Null fields fall back to the same defaults TbTaught uses, and an empty name becomes
            // "Box".
            var x = new TbTaught
            {
                Id = b.Id, Name = string.IsNullOrEmpty(b.Name) ? "Box" : b.Name,
                Label = b.Label ?? "", Value = b.Value ?? "", Kind = b.Kind ?? "words",
                Cell = b.Cell, Group = b.Group ?? "project",
                X = b.X, Y = b.Y, W = b.W, H = b.H, From = b.ComesFrom ?? ""
            };
            var s = x.Sit;
            // A negative SitAlign means none was given; numbers default to 7 (Bottom Centre) and
            // everything else to 6 (Bottom Left).
            s.Align = b.SitAlign >= 0 ? b.SitAlign : (x.Kind == "number" ? 7 : 6);
            // A given height is snapped to the ladder, so 2.46 becomes 2.5; TextMm is used as it
            // stands, and 2.5 is the last fallback.
            s.Height = b.SitHeight > 0 ? TbSit.Snap(b.SitHeight) : (b.TextMm > 0 ? b.TextMm : 2.5);
            s.Style = b.SitStyle ?? ""; s.Width = b.SitWidth > 0 ? b.SitWidth : 1;
            // A positive edge is written into all five distances, so the sitting is the same
            // whether EachSide is on or off.
            if (b.SitEdge > 0) s.Edge = s.Left = s.Right = s.Top = s.Bottom = b.SitEdge;
            var words = (b.Value ?? "").Trim();
            // Caps is on only when the default has a letter and is already upper case: "A-101"
            // turns it on, "123" does not.
            s.Caps = words.Any(char.IsLetter) && words == words.ToUpperInvariant();
            // Numbers that run too wide step down the ladder; all other text wraps to two lines.
            s.Past = x.Kind == "number" ? TbSit.PastSmaller : TbSit.PastTwo;

            // the sheet's title is set large and in capitals unless the block says otherwise
            if (x.From == "The Sheet ▸ Its Title" && b.SitHeight <= 0)
            { s.Height = 5; s.Caps = true; }

            // Pictures become logos, and the later branches are skipped for them. The state is
            // taught only when a party label encloses the logo's centre and the owner is not the
            // office.
            if (x.Kind == "picture") { x.Prints = TbTaught.Logo;
                bool inside; x.LogoOf = HostOf(b, all, out inside);
                x.From = ""; x.State = inside && x.LogoOf != TbTaught.LogoOffice ? "taught" : "guess";
                x.Note = TbTaught.LogoName(x.LogoOf) + "'s Logo"
                    + (x.LogoOf == TbTaught.LogoOffice ? ", Always the Same" : ""); }

            // "Empty Space" = Prints "same" with no words
            else if (x.From == "Empty Space" || (x.Name == "Empty Space" && words.Length == 0))
            { x.Prints = TbTaught.Same; x.SameWords = ""; x.From = ""; }
            else if (b.AskKey == "copy")
            { x.Prints = TbTaught.Same; x.SameWords = words; x.From = "";
              // Fixed words are kept as SameWords and marked as a guess to confirm.
              x.State = "guess"; x.Note = "Always the Same"; }
            else if (b.AskKey == "cons")
            { x.From = "Parties ▸ Main Consultant"; x.State = "guess";
              x.Note = "Team ▸ Main Consultant, plain text lines"; }
            else if ((b.Asked ?? "").Length > 0) { x.State = "asked"; x.Note = b.Asked;
              if (x.From == "asked") x.From = "Your Words"; }
            return x;
        }

        // Whose logo: a party label around the logo's centre answers for sure; else the
        // nearest party label above it in the same column; else the office.
        private static string HostOf(TbBox b, IList<TbBox> all, out bool inside)
        {
            // First pass: the first non-picture box in list order whose area contains the logo's
            // centre, edges included, decides. OWNER is tested before CONSULTANT.
            inside = false;
            double cx = b.X + b.W / 2, cy = b.Y + b.H / 2;
            foreach (var h in all)
            {
                if (ReferenceEquals(h, b) || h.Kind == "picture") continue;
                if (cx < h.X || cx > h.X + h.W || cy < h.Y || cy > h.Y + h.H) continue;
                var t = TbLoose.Norm(h.Label);
                if (t.Contains("OWNER")) { inside = true; return TbTaught.LogoOwner; }
                if (t.Contains("CONSULTANT")) { inside = true; return TbTaught.LogoConsultant; }
            }
            // Second pass: among labelled boxes starting at or above the logo's top and spanning
            // its centre horizontally, the greatest Y is the nearest one above.
            var above = all
                .Where(h => !ReferenceEquals(h, b) && h.Kind != "picture" && h.Label.Length > 0
                         && h.Y <= b.Y && cx >= h.X && cx <= h.X + h.W)
                .OrderByDescending(h => h.Y)
                .FirstOrDefault();
            if (above != null)
            {
                var t = TbLoose.Norm(above.Label);
                // The width floors push small logos to the office: an 18 mm wide logo under an
                // OWNER label returns office.
                if (t.Contains("OWNER") && b.W > 20) return TbTaught.LogoOwner;
                if (t.Contains("CONSULTANT") && b.W > 15) return TbTaught.LogoConsultant;
            }
            // Only the nearest label is checked, so a mismatch there falls straight through to the
            // office.
            return TbTaught.LogoOffice;
        }

        public List<TbBox> ToBoxes()
        {
            var outList = new List<TbBox>();
            foreach (var x in Boxes)
            {
                // Same boxes hand back SameWords as their value. A box that was a picture but no
                // longer prints a logo becomes "words". The edge distances, Caps and Past are not
                // carried into the TbBox.
                var b = new TbBox
                {
                    Id = x.Id, Name = x.Name, Label = x.Label,
                    Value = x.Prints == TbTaught.Same ? x.SameWords : x.Value,
                    Kind = x.IsLogo ? "picture"
                         : (x.Kind == "picture" ? "words" : x.Kind),
                    Cell = x.Cell, Group = x.Group,
                    X = x.X, Y = x.Y, W = x.W, H = x.H, TextMm = x.Sit.Height,
                    // where the words come from, as a caption
                    ComesFrom = x.IsLogo ? "Parties ▸ " + TbTaught.LogoRole(x.LogoOf)
                        : x.Prints == TbTaught.Same
                            ? (x.SameWords.Length == 0 ? "Empty Space" : "Your Words")
                        : (x.From.Length == 0 ? "Your Words" : x.From),
                    Must = x.Prints != TbTaught.Same || x.SameWords.Length != 0,
                    SitAlign = x.Sit.Align,
                    SitHeight = x.Sit.Height,
                    SitStyle = x.Sit.Style,
                    SitWidth = x.Sit.Width
                };
                outList.Add(b);
            }
            return outList;
        }

        // ─────────────── the stored form

        public string ToJson()
        {
            var s = new StringBuilder("{");
            // Num always appends a trailing comma, so the "past" property, written without one,
            // closes each sit object.
            Json.Prop(s, "v", "1", true);
            Json.Prop(s, "block", Block ?? "", true);
            Json.Prop(s, "paper", Paper ?? "", true);
            // src and bname are written only when set; reading them back defaults to empty.
            if (!string.IsNullOrEmpty(Source)) Json.Prop(s, "src", Source, true);
            if (!string.IsNullOrEmpty(BlockName)) Json.Prop(s, "bname", BlockName, true);
            // Values are rounded to 4 places and written round-trip in invariant culture, so
            // 12.3456789 is stored as 12.3457 with a decimal point in any locale.
            Num(s, "sw", StripW); Num(s, "sh", StripH);
            s.Append("\"boxes\":[");
            for (int i = 0; i < Boxes.Count; i++)
            {
                var x = Boxes[i]; var sit = x.Sit;
                if (i > 0) s.Append(',');
                s.Append('{');
                Json.Prop(s, "id", x.Id ?? "", true); Json.Prop(s, "n", x.Name ?? "", true);
                Json.Prop(s, "lab", x.Label ?? "", true); Json.Prop(s, "val", x.Value ?? "", true);
                Json.Prop(s, "k", x.Kind ?? "words", true);
                Json.PropNum(s, "cell", x.Cell, true); Json.Prop(s, "g", x.Group ?? "", true);
                Json.Prop(s, "p", x.Prints ?? "words", true); Json.Prop(s, "from", x.From ?? "", true);
                Json.Prop(s, "logo", x.LogoOf ?? "", true);
                Json.Prop(s, "same", x.SameWords ?? "", true);
                Num(s, "x", x.X); Num(s, "y", x.Y); Num(s, "w", x.W); Num(s, "h", x.H);
                Json.Prop(s, "st", x.State ?? "taught", true); Json.Prop(s, "note", x.Note ?? "", true);
                // Booleans go out as bare literals, which B reads back by comparing the text with
                // "true".
                s.Append("\"drawn\":").Append(x.Drawn ? "true" : "false").Append(',');
                s.Append("\"sit\":{");
                Json.PropNum(s, "a", sit.Align, true);
                s.Append("\"each\":").Append(sit.EachSide ? "true" : "false").Append(',');
                Num(s, "e", sit.Edge); Num(s, "l", sit.Left); Num(s, "r", sit.Right);
                Num(s, "t", sit.Top); Num(s, "b", sit.Bottom);
                Num(s, "ht", sit.Height); Json.Prop(s, "style", sit.Style ?? "", true);
                Num(s, "wf", sit.Width);
                s.Append("\"caps\":").Append(sit.Caps ? "true" : "false").Append(',');
                Json.Prop(s, "past", sit.Past ?? TbSit.PastTwo, false);  // past always written last
                s.Append("}}");
            }
            s.Append("]}");
            return s.ToString();
        }

        public static TbTeaching FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            Json.Node n;
            // Blank or unparsable text returns null rather than an empty teaching, and parse
            // errors are swallowed here.
            try { n = Json.Parse(json); } catch { return null; }
            return FromNode(n);
        }

        internal static TbTeaching FromNode(Json.Node n)
        {
            // A root that is not an object also gives null.
            if (n == null || n.Kind != Json.Kind.Obj) return null;
            var t = new TbTeaching
            {
                Block = S(n, "block", ""), Paper = S(n, "paper", ""),
                Source = S(n, "src", ""), BlockName = S(n, "bname", ""),
                StripW = D(n, "sw", 0), StripH = D(n, "sh", 0)
            };
            // Without a boxes list the teaching simply has no boxes.
            var list = n["boxes"];
            if (list != null && list.Items != null)
            {
                foreach (var item in list.Items)
                {
                    // Items that are not objects are skipped, so the surviving boxes close up in
                    // order.
                    if (item == null || item.Kind != Json.Kind.Obj) continue;
                    // Cell is truncated from the stored number, so 3.9 becomes 3; each missing key
                    // takes the field's usual default.
                    var x = new TbTaught
                    {
                        Id = S(item, "id", ""), Name = S(item, "n", ""),
                        Label = S(item, "lab", ""), Value = S(item, "val", ""),
                        Kind = S(item, "k", "words"), Cell = (int)D(item, "cell", -1),
                        Group = S(item, "g", "project"), Prints = S(item, "p", "words"),
                        From = S(item, "from", ""), LogoOf = S(item, "logo", TbTaught.LogoOwner),
                        SameWords = S(item, "same", ""),
                        X = D(item, "x", 0), Y = D(item, "y", 0), W = D(item, "w", 0), H = D(item, "h", 0),
                        State = S(item, "st", "taught"), Note = S(item, "note", ""),
                        Drawn = B(item, "drawn", false)
                    };
                    // Without a sit object the box keeps the defaults of a new TbSit.
                    var sn = item["sit"];
                    if (sn != null && sn.Kind == Json.Kind.Obj)
                    {
                        var sit = x.Sit;
                        // Only Align is clamped, so 12 becomes 8 and -1 becomes 0; heights,
                        // distances and width are taken as stored.
                        sit.Align = Math.Max(0, Math.Min(8, (int)D(sn, "a", 6)));
                        sit.EachSide = B(sn, "each", false);
                        sit.Edge = D(sn, "e", 1.5); sit.Left = D(sn, "l", 1.5); sit.Right = D(sn, "r", 1.5);
                        sit.Top = D(sn, "t", 1.5); sit.Bottom = D(sn, "b", 1.5);
                        sit.Height = D(sn, "ht", 2.5); sit.Style = S(sn, "style", "");
                        sit.Width = D(sn, "wf", 1);
                        sit.Caps = B(sn, "caps", false);
                        var past = S(sn, "past", TbSit.PastTwo);
                        // Any unknown past value falls back to two lines.
                        sit.Past = past == TbSit.PastSmaller || past == TbSit.PastStop ? past : TbSit.PastTwo;
                    }
                    t.Boxes.Add(x);
                }
            }
            return t;
        }

        private static void Num(StringBuilder sb, string k, double v)
        { Json.Str(sb, k); sb.Append(':').Append(Math.Round(v, 4).ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(','); }
        /// <summary>
        /// A null node, a missing key, a JSON null, or a value with no string form all give the
        /// default.
        /// </summary>
        private static string S(Json.Node n, string k, string d)
        { var v = n == null ? null : n[k]; return v != null && v.Kind != Json.Kind.Null ? v.AsString ?? d : d; }
        private static double D(Json.Node n, string k, double d)
        { var v = n == null ? null : n[k];
          // The text is parsed as an invariant-culture float; anything unparsable, such as "abc",
          // gives the default.
          return v != null && v.Kind != Json.Kind.Null && double.TryParse(v.Text ?? "", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var r) ? r : d; }
        private static bool B(Json.Node n, string k, bool d)
        { var v = n == null ? null : n[k]; return v != null ? v.Text == "true" : d; }
    }
}
