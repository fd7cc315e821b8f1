using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Which parts of a tag's style differ from the way the project reads —
    /// one row per part, each with its two sides: what the saved style reads
    /// now and what the project would write.
    ///
    /// Pure — no drawing type reaches here. <see cref="Rows"/> takes the two
    /// unified field strings, plus a name lookup for each recorded bubble.
    /// </summary>
    public static class TagStyleWords
    {
        /// <summary>
        /// Everything here expects exactly four fields split on this separator: three style parts,
        /// then the bubble field, which is kept whole.
        /// </summary>
        private const char S = '\u001F';                // the style's unified field separator

        /// <summary>The named parts, in the order the fields are written.</summary>
        public static readonly string[] FieldNames = { "landing distance", "arrowhead", "arrowhead size", "bubble block" };

        /// <summary>
        /// The label of the row a difference in the bubble's identity gets.
        /// </summary>
        public const string BubbleLabel = "bubble block";

        /// <summary>
        /// The unified fields with every bubble identity's file half dropped
        /// and its ID kept.
        /// </summary>
        public static string BubblePathNeutral(string fields)
        {
            if (string.IsNullOrEmpty(fields)) return fields;
            // The split is limited to four pieces, so any separator inside the bubble field stays
            // in the last piece.
            var parts = fields.Split(new[] { S }, 4);
            // A string with fewer than four fields is returned as it came, not half-rewritten.
            if (parts.Length < 4) return fields;
            return parts[0] + "\u001F" + parts[1] + "\u001F" + parts[2] + "\u001F" + BubbleIdsOnly(parts[3]);
        }

        /// <summary>
        /// The bubble field with every identity's file half dropped and its
        /// ID kept: the first entry whole, the rest as "kind=identity".
        /// Plain identities carry no file half and are kept whole.
        /// </summary>
        public static string BubbleIdsOnly(string field)
        {
            if (string.IsNullOrEmpty(field)) return field;
            var kinds = field.Split(new[] { ';' });
            for (int i = 0; i < kinds.Length; i++)
            {
                // The first entry is the label's bare identity; every later entry is
                // "kind=identity" and keeps its "kind=" part.
                if (i == 0) kinds[0] = IdOf(kinds[0]);
                else
                {
                    int eq = kinds[i].IndexOf('=');
                    // An entry with no "=", or with "=" first, is left as it is.
                    if (eq > 0) kinds[i] = kinds[i].Substring(0, eq + 1) + IdOf(kinds[i].Substring(eq + 1));
                }
            }
            return string.Join(";", kinds);
        }

        /// <summary>
        /// The library ID half of one identity — "id|file" and the bare "id"
        /// both. Empty and "authored:" pass through whole (the plain box has
        /// no ID half).
        /// </summary>
        public static string IdOf(string ident)
        {
            // A null identity comes back as "" rather than null.
            if (string.IsNullOrEmpty(ident) || IsPlain(ident)) return ident ?? "";
            int bar = ident.IndexOf('|');
            return bar < 0 ? ident : ident.Substring(0, bar);
        }

        /// <summary>
        /// The file half of an identity, or "" when it has none: empty,
        /// "authored:" and a bare ID all have none.
        /// </summary>
        public static string FileOf(string ident)
        {
            if (string.IsNullOrEmpty(ident) || IsPlain(ident)) return "";
            int bar = ident.IndexOf('|');
            return bar < 0 ? "" : ident.Substring(bar + 1);
        }

        /// <summary>
        /// The "authored:" prefix is matched case-sensitively, so any other casing is read as a
        /// library identity.
        /// </summary>
        private static bool IsPlain(string ident)
            => ident.StartsWith("authored:", StringComparison.Ordinal);

        /// <summary>
        /// The rows — one per differing part. An empty list means there is
        /// nothing per-part to say (no unified strings to compare on, or
        /// every field agrees). Never throws: a shape it does not expect
        /// reads as "no rows".
        /// </summary>
        /// <param name="got">The unified fields the saved style reads now.</param>
        /// <param name="want">The unified fields the project would write.</param>
        /// <param name="nameOfId">Display-name lookup for a bubble's library ID.</param>
        public static List<string[]> Rows(string got, string want, Func<string, string> nameOfId)
        {
            var rows = new List<string[]>();
            try
            {
                // Both sides must read as four fields, or no row is said at all.
                if (string.IsNullOrEmpty(got) || string.IsNullOrEmpty(want)) return rows;
                var a = got.Split(new[] { S }, 4);
                var b = want.Split(new[] { S }, 4);
                if (a.Length < 4 || b.Length < 4) return rows;
                // Only the first three fields are compared here; the bubble field gets its own
                // rows below.
                for (int i = 0; i < 3; i++)
                {
                    if (string.Equals(a[i], b[i], StringComparison.Ordinal)) continue;
                    string gf = Field(a[i], i), wf = Field(b[i], i);
                    // Apart is handed the raw strings too, so two fields that print the same but
                    // differ raw still read as different.
                    var kept = Apart(gf, wf, a[i], b[i]);
                    rows.Add(new[] { FieldNames[i], kept[0], kept[1] });
                }
                if (!string.Equals(a[3], b[3], StringComparison.Ordinal))
                    rows.AddRange(BubbleRows(a[3], b[3], nameOfId));
            }
            catch { }   // pure presentation — a surprise here never throws past the boundary
            return rows;
        }

        /// <summary>One field's words, ready to print — an empty field is
        /// said as its default, so the row never prints a blank.</summary>
        public static string Field(string raw, int field)
        {
            if (raw == null) return "?";
            if (raw.Length == 0)
                return field == 1 ? "closed filled (default)" : "(not set)";
            return raw;
        }

        /// <summary>
        /// Where the bubble part differs, said: a row for the label's
        /// identity when it changed, then a row for every kind whose
        /// identity changed, unless that kind's change is exactly the
        /// label's.
        /// </summary>
        public static List<string[]> BubbleRows(string was, string now, Func<string, string> nameOfId)
        {
            var rows = new List<string[]>();
            // An empty kind asks for the label's identity; a null from IdentOf is read as "".
            string bw = BubbleKinds.IdentOf(was ?? "", "") ?? "", bn = BubbleKinds.IdentOf(now ?? "", "") ?? "";
            if (!string.Equals(bw, bn, StringComparison.Ordinal))
                rows.Add(BubbleLine(BubbleLabel, bw, bn, nameOfId));
            foreach (string kind in BubbleKinds.Kinds)
            {
                string a = BubbleKinds.IdentOf(was ?? "", kind) ?? "", b = BubbleKinds.IdentOf(now ?? "", kind) ?? "";
                if (!string.Equals(a, b, StringComparison.Ordinal)
                    && (!string.Equals(a, bw, StringComparison.Ordinal) || !string.Equals(b, bn, StringComparison.Ordinal)))
                    rows.Add(BubbleLine(BubbleKinds.NameOf(kind) + " bubble", a, b, nameOfId));
            }
            return rows;
        }

        /// <summary>Shared by the label row and the per-kind rows: both sides
        /// by name, and where the names agree, what still tells them apart.</summary>
        public static string[] BubbleLine(string label, string was, string now, Func<string, string> nameOfId)
        {
            string a = Say(was, nameOfId), b = Say(now, nameOfId);
            if (string.Equals(a, b, StringComparison.Ordinal))
            {
                // Equal names with equal IDs mean the same entry read from two files; equal names
                // with different IDs mean one side is an older entry.
                if (string.Equals(IdOf(was), IdOf(now), StringComparison.Ordinal))
                {
                    // Same library entry, read from different files: name the files.
                    string wf = FileOf(was), nf = FileOf(now);
                    if (!string.Equals(wf, nf, StringComparison.Ordinal))
                    {
                        a = a + ", from " + (wf.Length > 0 ? wf : "no file");
                        b = b + ", from " + (nf.Length > 0 ? nf : "no file");
                    }
                }
                else a = a + ", an older library entry";
            }
            var kept = Apart(a, b, was, now);
            return new[] { label, kept[0], kept[1] };
        }

        /// <summary>One identity read by what it means: the suite's plain
        /// box, the name the library entry it names carries now, or "a bubble
        /// no longer in the library" when the library has no name for it.</summary>
        public static string Say(string ident, Func<string, string> nameOfId)
        {
            if (string.IsNullOrEmpty(ident)) return "(none)";
            if (IsPlain(ident))
            {
                string p = ident.Substring("authored:".Length);
                return p.Length == 0 || p == "rect" ? "the suite's plain box" : "the suite's plain " + p;
            }
            string nm = null;
            // A lookup that throws or has no name is read as a bubble gone from the library, never
            // as an error.
            try { nm = nameOfId == null ? null : nameOfId(IdOf(ident)); } catch { nm = null; }
            return string.IsNullOrEmpty(nm) ? "a bubble no longer in the library" : nm;
        }

        /// <summary>
        /// Two sides, kept apart where a reader could believe they agree:
        /// differing words stay as they are; equal words get their raw field
        /// strings added when those differ, else "older" and "current".
        /// </summary>
        public static string[] Apart(string was, string now,
            string rawWas = null, string rawNow = null)
        {
            was = was ?? "?";
            now = now ?? "?";
            if (!string.Equals(was, now, StringComparison.Ordinal))
                return new[] { was, now };
            if (rawWas != null && rawNow != null
                && !string.Equals(rawWas, rawNow, StringComparison.Ordinal)
                && !string.Equals(rawWas, was, StringComparison.Ordinal))
                return new[] { was + " (" + rawWas + ")", now + " (" + rawNow + ")" };
            return new[] { was + ", older", now + ", current" };
        }

        /// <summary>
        /// A bubble's two sides, kept apart: when they read alike, the first
        /// is named as an older library entry.
        /// </summary>
        public static string[] WornApart(string worn, string now)
        {
            // Unlike Apart, this compares case-blind, matching KeepApart's test.
            if (string.Equals(worn ?? "", now ?? "", StringComparison.OrdinalIgnoreCase))
                return new[] { (worn ?? "?") + ", an older library entry", now ?? "?" };
            return new[] { worn ?? "?", now ?? "?" };
        }

        /// <summary>
        /// Makes sure no row's two sides read word-identical: a bubble label
        /// row is told apart as an older library entry, any other row as
        /// older and current.
        /// </summary>
        public static void KeepApart(List<string[]> rows)
        {
            if (rows == null) return;
            foreach (var row in rows)
            {
                if (row == null || row.Length < 3) continue;
                // Rows whose sides differ only by letter case count as identical and are set apart
                // here.
                if (!string.Equals(row[1] ?? "", row[2] ?? "", StringComparison.OrdinalIgnoreCase)) continue;
                var kept = string.Equals(row[0], BubbleLabel, StringComparison.Ordinal)
                    ? WornApart(row[1], row[2])
                    : Apart(row[1], row[2], null, null);
                row[1] = kept[0];
                row[2] = kept[1];
            }
        }

        /// <summary>
        /// Which bubble kinds differ between the two unified field strings
        /// ("" stands for the label). A string that cannot be read, or a
        /// changed arrowhead, counts every kind as different.
        /// </summary>
        public static HashSet<string> KindsOf(string got, string want)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);   // kind keys: "" (label) and BubbleKinds.Kinds
            if (string.IsNullOrEmpty(got) || string.IsNullOrEmpty(want)) return set;
            var a = got.Split(new[] { S }, 4); var b = want.Split(new[] { S }, 4);
            var all = new List<string> { "" }; all.AddRange(BubbleKinds.Kinds);
            // A string that cannot be read as four fields marks every kind, the label included, as
            // different.
            if (a.Length < 4 || b.Length < 4) { foreach (var k in all) set.Add(k); return set; }
            // The arrowhead or its size changing alters every bubble, so every kind is marked.
            if (!string.Equals(a[1], b[1], StringComparison.Ordinal) || !string.Equals(a[2], b[2], StringComparison.Ordinal))
            { foreach (var k in all) set.Add(k); return set; }
            foreach (var k in all)
                if (!string.Equals(BubbleKinds.IdentOf(a[3], k), BubbleKinds.IdentOf(b[3], k), StringComparison.Ordinal))
                    set.Add(k);
            return set;
        }

        /// <summary>
        /// The closing caption's sentence: the count of lit tags, plus the
        /// group lines when there are any.
        /// </summary>
        public static string LitLine(int tags, int lines, string sheet)
        {
            if (tags < 0) tags = 0;
            string word = tags == 1 ? "tag" : "tags";
            if (lines > 0) word = word + " and " + lines + " group line" + (lines == 1 ? "" : "s");
            return ShowLaw.LitLine(tags, word, sheet);
        }
    }
}
