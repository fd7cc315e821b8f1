/*
 * Turns the Out of Date conflicts on laid patterns into rows and words, folding each band (border)
 * row into the field row of the same variant so one area shows one row. Reads decides which
 * conflicts a row answers, Fold merges the grouped rows, and Count, Subject, Sentence and Headline
 * build the row's text from the merged counts and reasons. The remaining members only build fixed
 * tip and button words.
 */
namespace LandscapeSuite.Core.Laying
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The words of the Out of Date rows for laid patterns: the field and the
    /// band of one area fold into one row.
    /// </summary>
    public static class LaidAreaRow
    {
        /// <summary>
        /// The kind strings that Folds, Reads and Fold compare ordinally; a null kind is read as
        /// the empty string.
        /// </summary>
        public const string Field = "lay";
        public const string Band = "border";

        /// <summary>Does this conflict fold into the field's row?</summary>
        public static bool Folds(string kind) => string.Equals(kind ?? "", Band, StringComparison.Ordinal);

        /// <summary>Does a rule row read this conflict? Its own kind, and the
        /// field row reads the band's too.</summary>
        public static bool Reads(string rowKind, string conflictKind)
        {
            // A row always reads its own kind; the field row also reads band conflicts, because
            // the band row is folded into it.
            if (string.Equals(rowKind ?? "", conflictKind ?? "", StringComparison.Ordinal)) return true;
            return string.Equals(rowKind ?? "", Field, StringComparison.Ordinal) && Folds(conflictKind);
        }

        /// <summary>
        /// Band rows fold into the field row of the same variant; the rest
        /// keep their own rows.
        /// </summary>
        public static List<List<T>> Fold<T>(List<List<T>> groups, Func<T, string> kind, Func<T, string> itemVariant)
        {
            // Fold appends band rows into the field's own inner list, so the caller's lists are
            // changed in place and the field row keeps its position in the output.
            var outGroups = new List<List<T>>();
            if (groups == null) return outGroups;
            // The first field row of each variant takes the folded rows.
            var field = new Dictionary<string, List<T>>(StringComparer.Ordinal);
            // The first pass finds the first non-empty field group of each variant; a later field
            // group of the same variant stays a row of its own and takes no band rows.
            foreach (List<T> rows in groups)
            {
                if (rows == null || rows.Count == 0) continue;
                if (!string.Equals(kind(rows[0]) ?? "", Field, StringComparison.Ordinal)) continue;
                string v = itemVariant(rows[0]) ?? "";
                if (!field.ContainsKey(v)) field[v] = rows;
            }
            foreach (List<T> rows in groups)
            {
                if (rows == null || rows.Count == 0) continue;
                // A band group with no field group of its variant is kept as its own row, and null
                // or empty groups are dropped from the output.
                if (Folds(kind(rows[0])) && field.TryGetValue(itemVariant(rows[0]) ?? "", out var target))
                {
                    target.AddRange(rows);
                    continue;
                }
                outGroups.Add(rows);
            }
            return outGroups;
        }

        /// <summary>
        /// Field and band count the same areas, so the larger count is taken rather than the sum,
        /// and negatives count as zero: Count(3, 5) gives 5 and Count(-1, 2) gives 2.
        /// </summary>
        public static int Count(int fieldN, int bandN) => Math.Max(Math.Max(fieldN, 0), Math.Max(bandN, 0));

        public static string Subject(bool field, bool band)
            => field && band ? BothSubject : field ? FieldSubject : BandSubject;

        public const string BothSubject = "Out of Date (Field + Band)";
        public const string FieldSubject = "Laid Pattern Out of Date";
        public const string BandSubject = "Border Out of Date";
        public const string BandWhy = "the band: the outline has moved since it was laid";
        public const string ReLayWord = "Re-Lay";
        public const string ReLayHead = "drelay:";

        public static string Sentence(string head, int n, IList<string> fieldWhy, bool band)
        {
            var why = new List<string>();
            // With fieldWhy ["size changed"], band true and n = 2, this gives "… — Out of Date
            // (Field + Band): 2 areas — the field: size changed; the band: the outline has moved
            // since it was laid.".
            if (fieldWhy != null && fieldWhy.Count > 0) why.Add((band ? "the field: " : "") + string.Join("; ", fieldWhy));
            if (band) why.Add(fieldWhy != null && fieldWhy.Count > 0 ? BandWhy : "the outline has moved since the border was laid");
            // The subject names the field whenever there are field reasons, and also when there is
            // no band, so a row with neither still reads as the field's.
            return head + " — " + Subject(fieldWhy != null && fieldWhy.Count > 0 || !band, band)
                + ": " + n + (n == 1 ? " area" : " areas") + " — " + string.Join("; ", why) + ".";
        }

        /// <summary>One headline for a pattern's Out of Date rows: the first
        /// change said, the rest counted.</summary>
        public static string Headline(string item, int n, IList<string> clauses)
        {
            var spoken = new List<string>();
            if (clauses != null)
                foreach (string s in clauses) if (!string.IsNullOrEmpty(s)) spoken.Add(s);
            // The subject ends in a space so the first clause follows it directly: "Setts", n = 3
            // and clauses ["a", "", "b", "c"] give "Setts · 3 areas a · and 2 more changes", with
            // empty clauses skipped.
            string subject = (item ?? "").Trim() + " · " + n + (n == 1 ? " area " : " areas ");
            if (spoken.Count == 0) return subject + (n == 1 ? "is" : "are") + " out of date";
            int extra = spoken.Count - 1;
            return subject + spoken[0] + (extra > 0 ? " · and " + extra + (extra == 1 ? " more change" : " more changes") : "");
        }

        // The band's clause: its outline moved since it was laid.
        public static string BandClause(bool one)
            => (one ? "has a band" : "have bands") + " whose outline moved since " + (one ? "it was" : "they were") + " laid";

        /// <summary>
        /// asTheCard picks between laying with the card's current settings and laying again as the
        /// area was laid, on the outline as it stands now.
        /// </summary>
        public static string ReLayLine(bool one, bool asTheCard)
            => asTheCard
                ? "lays " + (one ? "it" : "them") + " as the card says"
                : "lays " + (one ? "it" : "them") + " again as laid, on the outline as it stands";

        public static string ReLayTip(int n, bool band, bool back)
            => "Opens the laying run on " + (n == 1 ? "that area" : "those areas")
               + (band ? ", field and band both shown Out of Date" : ", shown Out of Date")
               + (back ? " — As a Hatch is there too" : "")
               + ": Lay re-lays " + (band ? "both" : "it") + ", one Ctrl+Z, under LSLAY.";

        public static string ReLayNowTip(int n, bool band, bool back)
            => (band ? "Lays the band again on the outline as it stands, then re-lays the field inside it" : "Re-lays " + (n == 1 ? "it" : "them"))
               + " as " + (n == 1 ? "it was" : "they were") + " laid, with the variant as it is now"
               + (back ? " (back to its hatch where it no longer lays at true size)" : "")
               + " — one Ctrl+Z, under LSLAY; the row goes.";

        public static string KeepWords(int n, bool open, bool band)
            => (open ? "" : "Opens it, then ") + "keeps the " + n + " as you left " + (n == 1 ? "it" : "them")
               + (band ? ", field and band" : "")
               + " — your own edit: the row goes, and comes back only when the area or the variant changes again. Nothing is redrawn.";
    }
}
