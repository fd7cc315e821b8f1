using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.SendOut
{
    // The copy bind's own read-back: AutoCAD does not answer a Bind or InsertFrom with a yes or a no; what
    // it leaves is the host's Xrefs collection.  Nothing here reads the database — the package passes in the
    // xref names read before the call and the names left after, and this judges the change.  Names are
    // compared ordinally, ignoring case.
    public static class BindReadBack
    {
        public sealed class Result
        {
            public string Sheet = "";
            public string How = "Bind";            // "Bind" or "Insert"
            public string Threw;                   // AutoCAD's own refusal, read back whole (null when it did not refuse)
            public readonly List<string> Before = new List<string>();    // the xrefs the bind was asked to take in
            public readonly List<string> NotBound = new List<string>();  // those still in the host's Xrefs AFTER it
            /// <summary>
            /// A refusal alone is enough to fail, even when no name was left behind.
            /// </summary>
            public bool Whole => Threw == null && NotBound.Count == 0;
            /// <summary>
            /// Every asked-for xref is still present. A sheet asked to bind none can never count as
            /// "nothing bound".
            /// </summary>
            public bool NothingBound => Before.Count > 0 && NotBound.Count >= Before.Count;
        }

        // the whole judgement — pure
        public static Result Judge(string sheet, bool insert, IEnumerable<string> before, IEnumerable<string> left, string threw = null)
        {
            // A blank or whitespace-only refusal counts as none. Otherwise it is kept trimmed.
            var r = new Result { Sheet = sheet ?? "", How = insert ? "Insert" : "Bind", Threw = string.IsNullOrWhiteSpace(threw) ? null : threw.Trim() };
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string s in before ?? new string[0])
            {
                string n = (s ?? "").Trim();
                // Names are trimmed and deduplicated without regard to case, so " A " and "a"
                // count once. Blank names are dropped.
                if (n.Length > 0 && seen.Add(n)) r.Before.Add(n);
            }
            var left2 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string s in left ?? new string[0])
            {
                string n = (s ?? "").Trim();
                // Every name left after the call is listed as not bound, deduplicated the same
                // way.
                if (n.Length > 0 && left2.Add(n)) r.NotBound.Add(n);
            }
            return r;
        }

        // the one sentence a refused copy says; null when the bind held whole
        public static string Line(Result r)
        {
            if (r == null || r.Whole) return null;
            string what = r.How == "Insert" ? "Inserting" : "Binding";
            string sheet = string.IsNullOrEmpty(r.Sheet) ? "the sheet" : r.Sheet;
            // AutoCAD's own refusal names its own cause in its own words
            if (r.Threw != null) return "AutoCAD refused to " + r.How.ToLowerInvariant() + " " + sheet + " (" + r.Threw + ") — the copy is not sent.";
            string names = string.Join(", ", r.NotBound.ToArray());
            if (r.NothingBound)
                return what + " " + sheet + " bound nothing: " + names
                     + " stayed references, and AutoCAD said nothing — the copy is not sent.";
            // The larger count is used, so the sentence never reads like "3 of 2".
            int of = Math.Max(r.Before.Count, r.NotBound.Count);
            return what + " " + sheet + " left " + r.NotBound.Count + " of " + of + " xref"
                 + (of == 1 ? "" : "s") + " unbound: " + names + " — the copy is not sent half bound.";
        }

        // the judgement as a send-check row — null when the bind held whole
        public static SendCheck.Row Row(Result r)
        {
            if (r == null || r.Whole) return null;
            return new SendCheck.Row
            {
                Kind = SendCheck.Kind.Sheet, Tone = SendCheck.Tone.Stop,
                File = r.Sheet, Path = r.Sheet,
                State = r.Threw != null ? "Refused" : r.NothingBound ? "Nothing Bound" : "Half Bound",
                Will = "Stops: the copy is not sent " + (r.NothingBound ? "unbound" : "half bound"),
                Reason = Line(r),
                AutoCadSaid = r.Threw ?? "nothing: the bind returned without an error"
            };
        }

        // the short line naming where the copy stopped
        public static string StoppedAt(Result r)
        {
            if (r == null || r.Whole) return null;
            string what = r.How == "Insert" ? "inserting" : "binding";
            // Unlike Line, an empty sheet name is not replaced with "the sheet".
            return r.Threw != null
                 ? what + " " + r.Sheet + " was refused"
                 : what + " " + r.Sheet + " left " + string.Join(", ", r.NotBound.ToArray()) + " unbound";
        }
    }
}
